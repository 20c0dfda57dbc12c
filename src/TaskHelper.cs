using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;

namespace PaviseApp {
    /// <summary>
    /// The autostart task: a logon task of the current user with the highest privileges that starts
    /// the managed copy of the program (StartupPayload) with StartArgument. It is created, queried
    /// and deleted through schtasks.exe.
    /// </summary>
    internal static class TaskHelper {
        internal const string TaskName = "PaviseAuto";

        /// <summary>The start-up argument: the program starts in the tray, its window hidden.</summary>
        internal const string StartArgument = "--autostart";

        /// <summary>Copies executable to its managed path and creates or replaces the task.</summary>
        internal static bool Enable(string executable, out string failure) {
            string definition = Path.Combine(Path.GetTempPath(), "Pavise.task." + Guid.NewGuid().ToString("N") + ".xml");
            try {
                string copy = StartupPayload.Install(executable), ignored;
                File.WriteAllText(definition, Definition(Environment.UserDomainName + "\\" + Environment.UserName, copy), Encoding.Unicode);
                return Run("/Create /TN " + TaskName + " /XML \"" + definition + "\" /F", out ignored, out failure) == 0;
            } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) {
                failure = error.GetType().Name;
                return false;
            } finally {
                try { File.Delete(definition); } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { }
            }
        }

        /// <summary>Deletes the task; true once it is gone, also when there was none.</summary>
        internal static bool Remove(out string failure) {
            string ignored;
            int code = Run("/Delete /TN " + TaskName + " /F", out ignored, out failure);
            return code == 0 || code > 0 && Query(out ignored, out ignored) == false;
        }

        /// <summary>
        /// Whether the task exists, with the program it starts; null when schtasks gave no answer.
        /// </summary>
        internal static bool? Query(out string command, out string failure) {
            command = null;
            string output;
            int code = Run("/Query /TN " + TaskName + " /XML", out output, out failure);
            if (code != 0) return code < 0 ? (bool?)null : false;
            try {
                var document = new XmlDocument();
                document.LoadXml(output);
                XmlNodeList found = document.GetElementsByTagName("Command");
                if (found.Count > 0) command = found[0].InnerText;
                return true;
            } catch (XmlException error) {
                failure = error.GetType().Name;
                return null;
            }
        }

        /// <summary>
        /// At a start: logs when the task starts another copy of the program than this one; the
        /// program goes on as it is.
        /// </summary>
        internal static void CheckStartedCopy(string executable) {
            string command, failure;
            try {
                if (Query(out command, out failure) == true && command != null
                    && !String.Equals(Path.GetFileName(Path.GetDirectoryName(command)), StartupPayload.Hash(executable), StringComparison.OrdinalIgnoreCase))
                    Logger.Info(Lang.T("log.program.1"));
            } catch (Exception error) when (error is IOException || error is ArgumentException || error is UnauthorizedAccessException) { }
        }

        private static string Definition(string user, string command) {
            user = SecurityElement.Escape(user);
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">"
                + "<Triggers><LogonTrigger><UserId>" + user + "</UserId></LogonTrigger></Triggers>"
                + "<Principals><Principal id=\"Author\"><UserId>" + user + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>"
                // Without these the task would not start on battery and would be stopped after 72 h.
                + "<Settings><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>"
                + "<ExecutionTimeLimit>PT0S</ExecutionTimeLimit><Priority>5</Priority></Settings>"
                + "<Actions Context=\"Author\"><Exec><Command>" + SecurityElement.Escape(command) + "</Command><Arguments>" + StartArgument + "</Arguments></Exec></Actions></Task>";
        }

        /// <summary>
        /// Runs %SystemRoot%\System32\schtasks.exe with a 15 s limit: its exit code and output, or
        /// -1 when it could not start or did not finish. failure is set for every code but 0.
        /// </summary>
        private static int Run(string arguments, out string output, out string failure) {
            output = "";
            failure = null;
            var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe"), arguments) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            try {
                using (Process process = Process.Start(info)) {
                    var read = process.StandardOutput.ReadToEndAsync();
                    var error = process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(15000)) {
                        try { process.Kill(); } catch (InvalidOperationException) { }
                        failure = Lang.T("t.taskhelper.15");
                        return -1;
                    }
                    output = read.Result;
                    if (process.ExitCode != 0) failure = "schtasks rc=" + process.ExitCode + " " + error.Result.Trim();
                    return process.ExitCode;
                }
            } catch (Exception error) when (error is System.ComponentModel.Win32Exception || error is InvalidOperationException || error is IOException) {
                failure = error.GetType().Name;
                return -1;
            }
        }
    }
}
