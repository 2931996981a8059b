using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace QuickClipboard
{
    /// <summary>
    /// A running exe cannot overwrite itself, so the downloaded program does the install: the old
    /// one starts it with --install-update and exits, and the new one waits for that exit, copies
    /// itself over the old file and starts it from its usual place.
    /// </summary>
    internal static class UpdateInstaller
    {
        private const string InstallUpdateSwitch = "--install-update";

        /// <summary>
        /// Starts the downloaded program as the installer for the running exe. False with the
        /// reason when it cannot start; the caller then keeps running.
        /// </summary>
        internal static bool Launch(UpdatePackage package, out string error)
        {
            error = null;
            try
            {
                string runningPath = Assembly.GetExecutingAssembly().Location;
                int processId;
                using (Process current = Process.GetCurrentProcess())
                {
                    processId = current.Id;
                }
                ProcessStartInfo startInfo = new ProcessStartInfo(package.FilePath)
                {
                    Arguments = string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" {2}", InstallUpdateSwitch, runningPath, processId),
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(package.FilePath)
                };
                using (Process.Start(startInfo))
                {
                }
                AppLog.WriteDiagnostic("update installer started version=" + package.Version);
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Write("Failed to start the update installer.", ex);
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Handles "--install-update &lt;old exe path&gt; &lt;old process id&gt;" and returns true so Main
        /// ends; any other command line returns false. A malformed install command line is logged
        /// and also ends the process, since this copy is not the installed program.
        /// </summary>
        internal static bool TryHandleCommandLine(string[] args)
        {
            if (args == null || args.Length == 0 || !string.Equals(args[0], InstallUpdateSwitch, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int processId;
            if (args.Length != 3 || string.IsNullOrWhiteSpace(args[1]) ||
                !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out processId))
            {
                AppLog.WriteDiagnostic("update install ignored: invalid command line");
                return true;
            }

            string targetPath = args[1];
            WaitForExit(processId);
            try
            {
                ReplaceTarget(Assembly.GetExecutingAssembly().Location, targetPath);
                AppLog.WriteDiagnostic("update installed into " + targetPath);
            }
            catch (Exception ex)
            {
                AppLog.Write("Failed to install the update.", ex);
            }

            // Started even when the copy failed, so the program comes back either way.
            try
            {
                using (Process.Start(new ProcessStartInfo(targetPath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(targetPath) }))
                {
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("Failed to restart after the update.", ex);
            }
            return true;
        }

        /// <summary>
        /// Process.WaitForExit returns at once on Mono for a process that is not a child, so the
        /// old process is looked up again until it is gone, for at most 30 seconds.
        /// </summary>
        private static void WaitForExit(int processId)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (waited.ElapsedMilliseconds < 30000)
            {
                try
                {
                    using (Process process = Process.GetProcessById(processId))
                    {
                        if (process.HasExited)
                        {
                            return;
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // Already gone.
                    return;
                }
                catch (Exception ex)
                {
                    AppLog.Write("Failed to wait for the old process to exit.", ex);
                    return;
                }
                Thread.Sleep(200);
            }
            AppLog.WriteDiagnostic("update install: old process still running after 30 s");
        }

        /// <summary>
        /// Windows can keep the old exe locked for a moment after its process has ended, so the
        /// copy is retried for a few seconds.
        /// </summary>
        private static void ReplaceTarget(string sourcePath, string targetPath)
        {
            if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    File.Copy(sourcePath, targetPath, true);
                    return;
                }
                catch (IOException) when (attempt < 10)
                {
                    Thread.Sleep(500);
                }
                catch (UnauthorizedAccessException) when (attempt < 10)
                {
                    Thread.Sleep(500);
                }
            }
        }
    }
}
