/*
 * Runs one PowerShell script at a time as a hidden child process and returns its captured standard
 * output or a failure text. RunCore claims the single runner slot under ownerGate. RunOwned starts
 * the process and hands each redirected stream to a background drain that appends into a capped
 * PipeCapture, then waits for exit and for both drains to reach end of stream. A process that
 * outlives its timeout stays recorded in ownedProcess and blocks every later call until it has
 * exited and both pipes are drained. Error text, including serialized CLIXML records, is flattened
 * by NormalizeError.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace PaviseApp {
    internal static class PsRunner {
        /// <summary>
        /// State shared between one drain task and the runner thread. Gate guards Text and Capture,
        /// while Ended, Failed and Overflow are 0/1 flags set with Interlocked and read with
        /// Volatile.
        /// </summary>
        private sealed class PipeCapture {
            internal readonly object Gate = new object();
            internal readonly StringBuilder Text = new StringBuilder();
            internal bool Capture = true;
            internal int Ended;
            internal int Failed;
            internal int Overflow;
            /// <summary>
            /// Clears the buffer and stops further appends. The drain keeps reading to end of
            /// stream but discards what it reads, so a process left running after a timeout no
            /// longer grows this buffer.
            /// </summary>
            internal void StopCapture() {
                bool taken = false;
                try { Monitor.Enter(Gate, ref taken); Capture = false; Text.Clear(); }
                finally { if (taken) Monitor.Exit(Gate); }
            }
        }

        /// <summary>
        /// Ties a started process to its two stream captures, so ReleaseExitedOwnerLocked can check
        /// process exit and end of stream together.
        /// </summary>
        private sealed class ScriptOwner {
            internal Process Process;
            internal readonly PipeCapture Output = new PipeCapture();
            internal readonly PipeCapture Error = new PipeCapture();
        }

        /// <summary>
        /// Counted in chars of each stream's StringBuilder, separately for output and error.
        /// </summary>
        internal const int OutputCaptureLimit = 64 * 1024;
        /// <summary>
        /// ownerGate guards both ownedProcess and runnerBusy. runnerBusy covers a call in progress,
        /// while ownedProcess covers a process that may outlive its call.
        /// </summary>
        private static readonly object ownerGate = new object();
        private static ScriptOwner ownedProcess;
        private static bool runnerBusy;

        public static bool Run(string script, string label, int timeoutMs, out string stdout) {
            return Run(script, label, timeoutMs, null, out stdout);
        }

        /// <summary>
        /// Same as RunCore, but a failure text is written with Logger.Warn instead of being
        /// returned.
        /// </summary>
        public static bool Run(string script, string label, int timeoutMs,
            System.Collections.Generic.IDictionary<string, string> args, out string stdout) {
            string failure;
            bool ok = RunCore(script, label, timeoutMs, args, out stdout, out failure);
            if (!ok) Logger.Warn(failure);
            return ok;
        }

        // Returns the failure text to the caller instead of logging it.
        internal static bool RunWithFailure(string script, string label,
            int timeoutMs, out string stdout, out string failure) {
            return RunCore(script, label, timeoutMs, null, out stdout, out failure);
        }

        // Draining concurrently prevents a large child-process output burst from
        // deadlocking against its own exit. Read is used rather than
        // ReadToEndAsync so capped pre-timeout capture cannot grow an
        // unbounded task result.
        private static void StartDrain(StreamReader reader, PipeCapture state) {
            // LongRunning gives the blocking read loop its own thread instead of holding a pool
            // thread for the life of the child process.
            Task.Factory.StartNew(() => {
                char[] buffer = new char[4096];
                int read;
                try {
                    while ((read = reader.Read(buffer, 0, buffer.Length)) != 0) {
                        bool taken = false;
                        try {
                            Monitor.Enter(state.Gate, ref taken);
                            if (!state.Capture) continue;
                            // Appends only up to the limit. Example: with 65,000 chars held and
                            // 4,096 read, keep is 536; the shortfall sets Overflow and turns
                            // Capture off, and later reads are discarded while the loop still
                            // drains the pipe.
                            int keep = Math.Min(read,
                                OutputCaptureLimit - state.Text.Length);
                            if (keep > 0) state.Text.Append(buffer, 0, keep);
                            if (keep != read) {
                                state.Overflow = 1;
                                state.Capture = false;
                            }
                        } finally { if (taken) Monitor.Exit(state.Gate); }
                    }
                    // Ended is set only on a clean end of stream. An exception sets Failed and
                    // leaves Ended at 0, so ReleaseExitedOwnerLocked never frees that owner.
                    Interlocked.Exchange(ref state.Ended, 1);
                } catch { Interlocked.Exchange(ref state.Failed, 1); }
            }, CancellationToken.None, TaskCreationOptions.LongRunning,
               TaskScheduler.Default);
        }

        /// <summary>
        /// Must be called with ownerGate held. Returns true when no process is owned or the owned
        /// one was disposed and cleared. Returns false while it is running, when HasExited throws,
        /// or while either pipe has not reached end of stream.
        /// </summary>
        private static bool ReleaseExitedOwnerLocked() {
            if (ownedProcess == null) return true;
            try { if (!ownedProcess.Process.HasExited) return false; }
            catch { return false; }
            // Do not reuse stdio until both pipes have reached EOF.
            if (Volatile.Read(ref ownedProcess.Output.Ended) == 0 ||
                Volatile.Read(ref ownedProcess.Error.Ended) == 0) return false;
            Process p = ownedProcess.Process;
            ownedProcess = null;
            try { p.Dispose(); } catch { }
            return true;
        }

        private static bool RunCore(string script, string label, int timeoutMs,
            System.Collections.Generic.IDictionary<string, string> args,
            out string stdout, out string failure) {
            stdout = "";
            failure = "";
            // The check and the claim happen under one lock, so two callers cannot both see the
            // runner as free.
            lock (ownerGate) {
                if (runnerBusy || !ReleaseExitedOwnerLocked()) {
                    failure = label + ": previous PowerShell operation still owns the runner";
                    return false;
                }
                runnerBusy = true;
            }
            try {
                return RunOwned(script, label, timeoutMs, args, out stdout, out failure);
            } finally {
                // Releases the process if it has already exited and drained. After a timeout it
                // stays owned, and only runnerBusy is cleared.
                lock (ownerGate) {
                    ReleaseExitedOwnerLocked();
                    runnerBusy = false;
                }
            }
        }

        private static bool RunOwned(string script, string label, int timeoutMs,
            System.Collections.Generic.IDictionary<string, string> args,
            out string stdout, out string failure) {
            stdout = "";
            failure = "";
            ScriptOwner owner = null;
            try {
                // Encode the complete prologue and caller script as UTF-16.
                // Every token below is ASCII; no OEM-code-page command-line
                // text is re-parsed.
                string wrapped = "[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)\r\n" +
                    "$OutputEncoding = [Console]::OutputEncoding\r\n" +
                    "$ProgressPreference = 'SilentlyContinue'\r\n" + (script ?? "") + "\r\n" +
                    "if (!$?) { exit 1 }\r\n";
                // The wrapped script ends with a check of $?, so a failing last statement becomes
                // exit code 1. It is sent as Base64 of UTF-16LE bytes, which the command line
                // decodes back into a script block, so the script text itself never needs
                // command-line quoting.
                string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = "powershell.exe";
                info.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass " +
                    "-OutputFormat Text -Command \"& ([ScriptBlock]::Create([Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('" +
                    encoded + "'))))\"";
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                info.CreateNoWindow = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                // BOM-free UTF-8 for both output and errors; CLIXML error
                // records are normalized below.
                System.Text.Encoding shellUtf8 = new UTF8Encoding(false);
                info.StandardOutputEncoding = shellUtf8;
                info.StandardErrorEncoding = shellUtf8;
                // Pass per-call XML/text as environment data, never as command text.
                if (args != null) foreach (System.Collections.Generic.KeyValuePair<string,string> a in args)
                    info.EnvironmentVariables[a.Key] = a.Value ?? "";
                // A null Process means nothing was started, and no owner is recorded in that case.
                Process p = Process.Start(info);
                if (p == null) { failure = label + ": PowerShell process was not created"; return false; }
                owner = new ScriptOwner();
                owner.Process = p;
                // Recorded before the drains start, so a timeout below leaves this process holding
                // the runner.
                lock (ownerGate) ownedProcess = owner;
                StartDrain(p.StandardOutput, owner.Output);
                StartDrain(p.StandardError, owner.Error);
                // On timeout stdout stays empty, and the finally block stops capture while the
                // drains keep emptying the pipes.
                bool exited = p.WaitForExit(timeoutMs);
                if (!exited) {
                    // The process is not stopped; it keeps ownership of the
                    // runner until it exits and its output has drained.
                    failure = label + Lang.T("log.psrunner.1") + timeoutMs +
                        "ms; process owner retained until exit";
                    return false;
                }
                // After exit, waits up to 3000 ms until both streams reach end of stream or either
                // reader fails, because output still buffered in the pipes can arrive after the
                // exit itself.
                if (!SpinWait.SpinUntil(() => Volatile.Read(ref owner.Output.Ended) != 0 &&
                    Volatile.Read(ref owner.Error.Ended) != 0 ||
                    Volatile.Read(ref owner.Output.Failed) != 0 ||
                    Volatile.Read(ref owner.Error.Failed) != 0, 3000)) {
                    failure = label + ": PowerShell output did not complete after exit";
                    return false;
                }
                // Reader failure is checked before overflow, so a run with both reports the reader
                // failure.
                if (Volatile.Read(ref owner.Output.Failed) != 0 ||
                    Volatile.Read(ref owner.Error.Failed) != 0) {
                    failure = label + ": PowerShell output reader failed; ownership retained";
                    return false;
                }
                // Overflow fails the whole run instead of returning truncated output.
                if (Volatile.Read(ref owner.Output.Overflow) != 0 ||
                    Volatile.Read(ref owner.Error.Overflow) != 0) {
                    failure = label + ": PowerShell output exceeded capture limit";
                    return false;
                }
                bool taken = false;
                try { Monitor.Enter(owner.Output.Gate, ref taken); stdout = owner.Output.Text.ToString(); }
                finally { if (taken) Monitor.Exit(owner.Output.Gate); }
                // A nonzero exit still fills stdout from the capture. The failure text adds the
                // trimmed error stream.
                if (p.ExitCode != 0) {
                    string err;
                    taken = false;
                    try { Monitor.Enter(owner.Error.Gate, ref taken); err = owner.Error.Text.ToString().Trim(); }
                    finally { if (taken) Monitor.Exit(owner.Error.Gate); }
                    failure = label + Lang.T("log.psrunner.2") + p.ExitCode + " " + NormalizeError(err);
                    return false;
                }
                return true;
            } catch (Exception ex) {
                failure = label + Lang.T("log.psrunner.3") + NormalizeError(ex.Message);
                return false;
            } finally {
                // Runs on every path, including success, so neither capture buffer is kept after
                // this call.
                if (owner != null) { owner.Output.StopCapture(); owner.Error.StopCapture(); }
            }
        }

        /// <summary>
        /// Produces single-line error text of at most 2000 chars plus an ellipsis. A missing end
        /// tag, or XML that fails to parse, yields a fixed message instead of raw markup.
        /// </summary>
        internal static string NormalizeError(string text) {
            text = (text ?? "").Replace("#< CLIXML", "").Trim();
            int objectsStart = text.IndexOf("<Objs", StringComparison.Ordinal);
            if (objectsStart >= 0) {
                // The serialized envelope may be surrounded by ordinary output.
                // Extract only that envelope, keep its Error and Warning strings
                // with _xHHHH_ escapes decoded, and preserve surrounding text.
                int objectsEnd = text.IndexOf("</Objs>", objectsStart, StringComparison.Ordinal);
                if (objectsEnd < 0) return "Unrecognized PowerShell error output";
                try {
                    XmlReaderSettings safe = new XmlReaderSettings();
                    safe.DtdProcessing = DtdProcessing.Prohibit;
                    safe.XmlResolver = null;
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    // objectsEnd + 7 covers the seven chars of the closing Objs tag. The parse
                    // runs with DTDs prohibited and no resolver set.
                    using (StringReader sr = new StringReader(text.Substring(
                        objectsStart, objectsEnd + 7 - objectsStart)))
                    using (XmlReader xr = XmlReader.Create(sr, safe)) {
                        doc.Load(xr);
                    }
                    StringBuilder sb = new StringBuilder(text.Substring(0, objectsStart));
                    // Keeps only S elements whose S attribute is Error or Warning. Example:
                    // _x000D__x000A_ decodes to CR and LF, which the whitespace collapse below
                    // then turns into a single space.
                    foreach (XmlNode node in doc.GetElementsByTagName("S")) {
                        XmlAttribute stream = node.Attributes == null ? null : node.Attributes["S"];
                        if (stream == null || (stream.Value != "Error" && stream.Value != "Warning")) continue;
                        sb.Append(' ').Append(Regex.Replace(node.InnerText, "_x([0-9a-fA-F]{4})_",
                            match => ((char)Convert.ToInt32(match.Groups[1].Value, 16)).ToString()));
                    }
                    // Only the first envelope is parsed. Text after it is appended unchanged.
                    sb.Append(' ').Append(text.Substring(objectsEnd + 7));
                    text = sb.ToString();
                } catch (XmlException) { return "Unrecognized PowerShell error output"; }
            }
            // Collapses every run of whitespace into a single space.
            text = Regex.Replace(text, @"\s+", " ").Trim();
            return text.Length > 2000 ? text.Substring(0, 2000) + "…" : text;
        }
    }
}
