using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace QuickClipboard
{
    /// <summary>
    /// Start with Windows through the current user's Run key, which needs no administrator rights.
    /// The program is started with --background so that signing in puts it in the tray only.
    /// </summary>
    internal static class StartupManager
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "QuickClipboard";

        /// <summary>
        /// Only a value that starts this very executable counts, so a value left by a copy
        /// elsewhere shows as off and is rewritten when the user turns it on.
        /// </summary>
        internal static bool IsEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false))
            {
                string value = key == null ? null : key.GetValue(ValueName) as string;
                return string.Equals(value, BuildCommand(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Errors are left to the caller, which tells the user and shows the state that remains.
        /// </summary>
        internal static void SetEnabled(bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (enabled)
                {
                    key.SetValue(ValueName, BuildCommand());
                }
                else
                {
                    key.DeleteValue(ValueName, false);
                }
            }
        }

        private static string BuildCommand()
        {
            return "\"" + Application.ExecutablePath + "\" --background";
        }
    }
}
