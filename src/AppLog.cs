using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace QuickClipboard
{
    /// <summary>
    /// The program's per-user data folder and its two logs: errors with their exceptions, and
    /// diagnostic lines that trace capture and paste. Logging must never become a new failure, so
    /// every write swallows its own errors.
    /// </summary>
    internal static class AppLog
    {
        private static readonly object SyncRoot = new object();
        private static Task _pendingDiagnostics = Task.FromResult(0);

        /// <summary>
        /// Created on first use, so every caller can write into it straight away.
        /// </summary>
        internal static string DataDirectory
        {
            get
            {
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "QuickClipboard");
                Directory.CreateDirectory(directory);
                return directory;
            }
        }

        internal static void Write(string message, Exception error)
        {
            Append("error.log", message + Environment.NewLine + (error == null ? string.Empty : error.ToString()));
        }

        internal static void WriteDiagnostic(string message)
        {
            Append("diagnostics.log", message);
        }

        /// <summary>
        /// Used on the hook and capture paths, which must not wait for the disk. Each write is
        /// chained to the one before, so the lines keep the order they were given in.
        /// </summary>
        internal static void WriteDiagnosticAsync(string message)
        {
            lock (SyncRoot)
            {
                _pendingDiagnostics = _pendingDiagnostics.ContinueWith(
                    delegate { WriteDiagnostic(message); },
                    TaskScheduler.Default);
            }
        }

        private static void Append(string fileName, string text)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + " " + text + Environment.NewLine;
                lock (SyncRoot)
                {
                    File.AppendAllText(Path.Combine(DataDirectory, fileName), line);
                }
            }
            catch
            {
                // A log that cannot be written is given up; the program goes on.
            }
        }
    }
}
