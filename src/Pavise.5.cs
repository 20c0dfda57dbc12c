/*
 * Deletes the running program's executable and its managed autostart payload copies once that
 * program has exited, by running a copy of itself from a temp folder. Launch runs in the program
 * being removed. It lists the payload files under the managed root, copies its own executable into
 * a new GUID-named temp folder and checks the copy by SHA-256. It then writes a binary plan beside
 * the copy and starts the copy with --finish-uninstall. Run runs in that copy: it validates its
 * location and the plan, waits for the original process to end, then deletes each listed file only
 * if its hash still matches. Each path is checked for reparse points, and a hidden PowerShell loop
 * later removes the temp folder itself.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PaviseApp {
    internal sealed class UninstallReport {
        public bool Cleared, StartupRemoved, RuntimeStopped;
        public int Files, Leftovers, Warnings;
        public string Failure;
    }

    internal static class UninstallFinalizer {
        /// <summary>
        /// Helper folders are named this prefix plus a 32-digit GUID in "N" format; Launch creates
        /// that name and IsHelperDirectory accepts only that form, so the two must stay in step.
        /// </summary>
        private const string Prefix = "Pavise-Uninstall-";
        private const string HelperName = "Pavise.Uninstall.exe";
        private const string ManifestName = "cleanup.dat";
        /// <summary>
        /// ReadPlan rejects any manifest whose first string differs, so a change to the WritePlan
        /// layout should come with a new value here.
        /// </summary>
        private const string Signature = "Pavise uninstall 1";

        /// <summary>
        /// Returns true once the helper process has started, not when anything has been deleted. On
        /// any failure it reports only the exception type name and removes whatever it had already
        /// written to the temp folder.
        /// </summary>
        internal static bool Launch(string executable, out string failure) {
            failure = null;
            string directory = null;
            try {
                string current = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                string source = Path.GetFullPath(executable);
                // The given path must resolve to the module of the current process, so the helper
                // is always a copy of the program that is actually running.
                if (!Same(source, current) || !SafeFile(source)) {
                    throw new IOException("Executable changed");
                }
                Plan plan = new Plan();
                plan.Executable = source;
                // Process id and UTC start ticks together identify this process. WaitForParent
                // checks both, so a later process that reuses the id is not taken for this one.
                using (System.Diagnostics.Process self = System.Diagnostics.Process.GetCurrentProcess()) {
                    plan.Pid = self.Id;
                    plan.Started = self.StartTime.ToUniversalTime().Ticks;
                }
                plan.ManagedRoot = Path.GetFullPath(StartupPayload.ManagedRoot);
                // Run acts only on this snapshot, not on payloads that appear after the launch.
                plan.Managed = SnapshotManaged(plan.ManagedRoot);
                // The folder name is the prefix followed by 32 lowercase hex digits with no
                // dashes.
                directory = Path.Combine(Path.GetTempPath(), Prefix + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
                RejectRedirects(directory);
                string helper = Path.Combine(directory, HelperName);
                using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    // The hash and the copy come from the same read-only-shared stream, rewound
                    // between the two steps, so the helper holds exactly the bytes that were
                    // hashed.
                    plan.Hash = Hash(input);
                    input.Position = 0;
                    // CreateNew throws if a file already exists at this path, so a file placed
                    // there beforehand is never reused as the helper.
                    using (FileStream output = new FileStream(helper, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        input.CopyTo(output);
                        output.Flush(true);
                    }
                }
                // The copy is hashed again from disk after Flush(true), so a short or altered
                // write is caught before anything runs it.
                if (!string.Equals(HashFile(helper), plan.Hash, StringComparison.OrdinalIgnoreCase)) {
                    throw new IOException("Helper copy failed verification");
                }
                string manifest = Path.Combine(directory, ManifestName);
                WritePlan(manifest, plan);
                // The manifest path is quoted because the temp path may contain spaces. Only a
                // null from Start is treated as a failure; the helper is not waited for.
                using (System.Diagnostics.Process started = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper,
                    "--finish-uninstall " + Quote(manifest)) {
                    UseShellExecute = false, CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    WorkingDirectory = directory })) {
                    if (null == started) {
                        throw new IOException("Helper did not start");
                    }
                }
                return true;
            } catch (Exception error) {
                failure = error.GetType().Name;
                if (null != directory) {
                    // directory is set only after the name is chosen, so a failure before that has
                    // nothing to remove.
                    RemoveLaunchFiles(directory);
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the original executable and every listed payload are gone. Every
        /// failure or rejected check returns false, and the finally block still records the result
        /// and queues removal of the helper folder.
        /// </summary>
        internal static bool Run(string manifest) {
            string helperDirectory = null;
            bool removed = false;
            try {
                string helper = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                helperDirectory = Path.GetDirectoryName(Path.GetFullPath(helper));
                // The helper must be HelperName inside a valid helper folder, and the manifest
                // must be its sibling; any other layout ends the run before the plan is read.
                if (!IsHelperDirectory(helperDirectory) || !Same(helper, Path.Combine(helperDirectory, HelperName))
                    || !Same(manifest, Path.Combine(helperDirectory, ManifestName))) {
                    return false;
                }
                RejectRedirects(helperDirectory);
                RejectRedirects(manifest);
                RejectRedirects(helper);
                Plan plan = ReadPlan(manifest);
                if (!ValidPlan(plan, helper) || !WaitForParent(plan)) {
                    return false;
                }
                // Forty attempts 100 ms apart give the original up to about four seconds to
                // release its file lock after exit.
                removed = DeleteVerified(plan.Executable, plan.Hash, 40, 100);
                foreach (string payload in plan.Managed) {
                    // A payload's expected hash is the name of its parent folder. For root\<64 hex
                    // digits>\PaviseAuto.exe, the file must hash to those 64 digits.
                    string expected = Path.GetFileName(Path.GetDirectoryName(payload));
                    if (!DeleteVerified(payload, expected, 2, 100)) {
                        removed = false;
                    }
                    // Each payload folder is removed only if it is now empty; failures are
                    // ignored.
                    TryRemoveEmpty(Path.GetDirectoryName(payload));
                }
                if (plan.Managed.Count > 0) {
                    TryRemoveEmpty(plan.ManagedRoot);
                }
                return removed;
            } catch {
                return false;
            } finally {
                // Runs on every exit path, including the early returns. The result is written only
                // when the folder still passes the helper-folder check.
                if (null != helperDirectory && IsHelperDirectory(helperDirectory)) {
                    try {
                        File.WriteAllText(Path.Combine(helperDirectory, "result.txt"), removed ? "removed" : "skipped");
                    } catch {
                    }
                    // A running executable cannot delete its own file, so removing the folder is
                    // handed to a separate process.
                    QueueHelperCleanup(helperDirectory);
                }
            }
        }

        /// <summary>
        /// The original and the helper must be different paths yet have the same hash, since Launch
        /// made the helper as a byte copy of the original.
        /// </summary>
        private static bool ValidPlan(Plan plan, string helper) {
            if (plan.Pid <= 0 || plan.Started <= 0 || !IsHash(plan.Hash) || Same(plan.Executable, helper)
                || !SafeFile(plan.Executable) || !string.Equals(plan.Hash, HashFile(helper), StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            // The managed root is rebuilt locally instead of taken from the manifest, so a changed
            // manifest cannot point the deletes at another tree.
            string expectedRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PaviseAuto", "Autostart");
            if (!Same(expectedRoot, plan.ManagedRoot)) {
                return false;
            }
            // Any single payload rejected by StartupPayload rejects the whole plan.
            foreach (string payload in plan.Managed) {
                if (!StartupPayload.IsManagedExecutable(payload, expectedRoot)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true if no process has the id (ArgumentException) or it exits between calls
        /// (InvalidOperationException). Returns false if the start time or executable differs,
        /// which means the id was reused, or on any other error such as denied access.
        /// </summary>
        private static bool WaitForParent(Plan plan) {
            System.Diagnostics.Process parent;
            try { parent = System.Diagnostics.Process.GetProcessById(plan.Pid); }
            catch (ArgumentException) { return true; }
            using (parent) {
                try {
                    DateTime start = parent.StartTime;
                    if (start.ToUniversalTime().Ticks != plan.Started || !Same(parent.MainModule.FileName, plan.Executable)) {
                        return false;
                    }
                    parent.WaitForExit();
                    return true;
                } catch (InvalidOperationException) {
                    return true;
                } catch {
                    return false;
                }
            }
        }

        /// <summary>
        /// Lists root\&lt;subfolder&gt;\PaviseAuto.exe for each direct subfolder that
        /// StartupPayload accepts. Returns an empty list if the root is missing or any error
        /// occurs.
        /// </summary>
        private static List<string> SnapshotManaged(string root) {
            List<string> found = new List<string>();
            try {
                RejectRedirects(root);
                if (!Directory.Exists(root)) {
                    return found;
                }
                foreach (string dir in Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly)) {
                    string file = Path.Combine(dir, "PaviseAuto.exe");
                    if (StartupPayload.IsVerifiedExecutable(file, root)) {
                        found.Add(file);
                    }
                }
            } catch {
            }
            return found;
        }

        /// <summary>
        /// A missing file counts as success. A hash mismatch or unsafe path returns false at once
        /// without retrying, while exceptions such as a locked file are retried. Sleeps happen only
        /// between attempts, so 2 attempts wait at most one delay.
        /// </summary>
        private static bool DeleteVerified(string target, string expectedHash, int attempts, int delay) {
            for (int attempt = 0; attempt < attempts; attempt++) {
                try {
                    RejectRedirects(target);
                    if (!File.Exists(target)) {
                        return true;
                    }
                    if (!SafeFile(target) || !string.Equals(HashFile(target), expectedHash, StringComparison.OrdinalIgnoreCase)) {
                        return false;
                    }
                    FileAttributes attributes = File.GetAttributes(target);
                    // File.Delete fails on read-only files, so that attribute is cleared first.
                    if ((attributes & FileAttributes.ReadOnly) != 0) {
                        File.SetAttributes(target, attributes & ~FileAttributes.ReadOnly);
                    }
                    File.Delete(target);
                    if (!File.Exists(target)) {
                        return true;
                    }
                } catch {
                }
                if (attempt + 1 < attempts) {
                    System.Threading.Thread.Sleep(delay);
                }
            }
            return false;
        }

        /// <summary>
        /// Requires a rooted path ending in .exe with no reparse point along it, and not an
        /// existing directory. The file itself need not exist.
        /// </summary>
        private static bool SafeFile(string path) {
            try {
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || !string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
                RejectRedirects(path);
                return !Directory.Exists(path);
            } catch {
                return false;
            }
        }

        private static void RejectRedirects(string path) {
            // Walks from the full path up to the drive root, for example C:\a\b.exe, C:\a, C:\.
            // GetDirectoryName of the root returns null, which ends the loop. Components that do
            // not exist are skipped.
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                    throw new IOException("Redirected cleanup path");
                }
            }
        }

        private static bool IsHelperDirectory(string directory) {
            try {
                string name = Path.GetFileName(directory);
                Guid id;
                // Also requires the parent to be the temp folder, so a correctly named folder
                // elsewhere is rejected.
                return name.StartsWith(Prefix, StringComparison.Ordinal)
                    && Guid.TryParseExact(name.Substring(Prefix.Length), "N", out id)
                    && Same(Path.GetDirectoryName(directory), Path.GetTempPath());
            } catch {
                return false;
            }
        }

        /// <summary>
        /// BinaryWriter writes strings with a length prefix; the field order must match ReadPlan
        /// exactly.
        /// </summary>
        private static void WritePlan(string file, Plan plan) {
            using (FileStream stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(stream, new System.Text.UTF8Encoding(false))) {
                writer.Write(Signature);
                writer.Write(plan.Pid);
                writer.Write(plan.Started);
                writer.Write(plan.Executable);
                writer.Write(plan.Hash);
                writer.Write(plan.ManagedRoot);
                writer.Write(plan.Managed.Count);
                foreach (string payload in plan.Managed) {
                    writer.Write(payload);
                }
            }
        }

        private static Plan ReadPlan(string file) {
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(stream, new System.Text.UTF8Encoding(false))) {
                // The 64 KB cap is checked before any field is read.
                if (stream.Length > 64 * 1024 || reader.ReadString() != Signature) {
                    throw new IOException("Invalid cleanup plan");
                }
                Plan plan = new Plan();
                plan.Pid = reader.ReadInt32();
                plan.Started = reader.ReadInt64();
                plan.Executable = reader.ReadString();
                plan.Hash = reader.ReadString();
                plan.ManagedRoot = reader.ReadString();
                int count = reader.ReadInt32();
                // A negative or large count is rejected before the list is filled.
                if (count < 0 || count > 64) {
                    throw new IOException("Invalid managed payload count");
                }
                for (int index = 0; index < count; index++) {
                    plan.Managed.Add(reader.ReadString());
                }
                // Trailing bytes after the last payload make the plan invalid.
                if (stream.Position != stream.Length) {
                    throw new IOException("Unexpected cleanup plan data");
                }
                return plan;
            }
        }

        private static string HashFile(string path) {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                return Hash(stream);
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters; callers compare with case ignored.
        /// </summary>
        private static string Hash(Stream input) {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
                byte[] bytes = sha.ComputeHash(input);
                System.Text.StringBuilder text = new System.Text.StringBuilder(bytes.Length * 2);
                foreach (byte value in bytes) {
                    text.Append(value.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                }
                return text.ToString();
            }
        }

        /// <summary>
        /// Accepts either letter case, matching the case-insensitive comparisons.
        /// </summary>
        private static bool IsHash(string text) {
            if (null == text || text.Length != 64) {
                return false;
            }
            foreach (char character in text) {
                if (!Uri.IsHexDigit(character)) {
                    return false;
                }
            }
            return true;
        }

        private static bool Same(string first, string second) {
            try {
                // Trailing separators are trimmed because GetTempPath ends with one; without the
                // trim, C:\Temp\ and C:\Temp would not match in IsHelperDirectory.
                string a = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string b = Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        private static bool IsUnder(string path, string root) {
            try {
                string full = Path.GetFullPath(path);
                string parent = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return full.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        private static string Quote(string value) {
            // Embedded double quotes are escaped with a backslash so the manifest path stays one
            // argument.
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Deletes the folder only when it has no entries, and never recursively; errors are
        /// ignored.
        /// </summary>
        private static void TryRemoveEmpty(string path) {
            try {
                RejectRedirects(path);
                if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0) {
                    Directory.Delete(path, false);
                }
            } catch {
            }
        }

        /// <summary>
        /// Holds the fields that WritePlan and ReadPlan serialize, in this order: Pid, Started,
        /// Executable, Hash, ManagedRoot, then the Managed count and entries.
        /// </summary>
        private sealed class Plan {
            internal int Pid;
            internal long Started;
            internal string Executable, Hash, ManagedRoot;
            internal List<string> Managed = new List<string>();
        }

        /// <summary>
        /// Deletes only the two files Launch may have written, and only inside a valid helper
        /// folder, before trying to remove the now-empty folder.
        /// </summary>
        private static void RemoveLaunchFiles(string directory) {
            if (!IsHelperDirectory(directory)) {
                return;
            }
            string[] names = { ManifestName, HelperName };
            foreach (string name in names) {
                try {
                    RejectRedirects(Path.Combine(directory, name));
                    File.Delete(Path.Combine(directory, name));
                } catch {
                }
            }
            TryRemoveEmpty(directory);
        }

        /// <summary>
        /// Doubles the ASCII apostrophe and the four typographic single quotes, which PowerShell
        /// also accepts as delimiters, so the path stays inside a single-quoted literal.
        /// </summary>
        private static string PowerShellLiteral(string value) {
            return value.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");
        }

        private static void QueueHelperCleanup(string directory) {
            try {
                RejectRedirects(directory);
                int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
                // The script waits for this helper's process to exit. It then makes up to 40
                // passes 100 ms apart, deleting the three known files and the empty folder, and
                // stops once the folder is gone.
                string script = "$p=Get-Process -Id " + pid.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " -ErrorAction SilentlyContinue;if($p){$p.WaitForExit()};"
                    + "for($i=0;$i -lt 40;$i++){@('" + HelperName + "','" + ManifestName + "','result.txt')|ForEach-Object{$f=Join-Path '"
                    + PowerShellLiteral(directory) + "' $_;if(Test-Path -LiteralPath $f -PathType Leaf){Remove-Item -LiteralPath $f -Force -ErrorAction SilentlyContinue}};"
                    + "Remove-Item -LiteralPath '" + PowerShellLiteral(directory) + "' -ErrorAction SilentlyContinue;"
                    + "if(!(Test-Path -LiteralPath '" + PowerShellLiteral(directory) + "')){break};Start-Sleep -Milliseconds 100}";
                // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces.
                string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
                // The full path under the system folder is used instead of a PATH lookup.
                string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "WindowsPowerShell", "v1.0", "powershell.exe");
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(powershell,
                    "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                // The temp folder is the working directory, so the new process does not hold the
                // helper folder open as its current directory.
                psi.WorkingDirectory = Path.GetTempPath();
                // The process object is disposed at once; the helper does not wait for the script.
                using (System.Diagnostics.Process.Start(psi)) {
                }
            } catch {
            }
        }
    }
}
