/*
 * Runs the built program in its smoke-test mode inside a throwaway home directory and checks its
 * exit code and diagnostics log. It also toggles the start-with-Windows setting and puts back
 * whatever state it found.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QuickClipboard.Tests
{
    public sealed class StartupTests
    {
        [Fact]
        public void TheSmokeTestStartRunsThePartsAndExitsByItself()
        {
            string home = Path.Combine(Path.GetTempPath(), "qc-start-" + Guid.NewGuid().ToString("N"));
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuickClipboard.exe");
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            // On Unix the program runs under mono, with the quoted exe path passed as mono's first
            // argument.
            var start = new ProcessStartInfo(unix ? "mono" : exe, (unix ? "\"" + exe + "\" " : string.Empty) + "--exit-smoke-test");
            // Process only applies EnvironmentVariables when shell execution is off.
            start.UseShellExecute = false;
            // Pointing HOME and LOCALAPPDATA at the temp folder, and dropping XDG_DATA_HOME, keeps
            // the program's data and logs under it.
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["LOCALAPPDATA"] = home;
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            try
            {
                using (Process process = Process.Start(start))
                {
                    Assert.True(process.WaitForExit(30000), "the smoke-test start did not exit");
                    Assert.Equal(0, process.ExitCode);
                }

                // Exactly one diagnostics.log must exist anywhere under the temp home.
                string[] logs = Directory.GetFiles(home, "diagnostics.log", SearchOption.AllDirectories);
                string log = File.ReadAllText(Assert.Single(logs));
                Assert.Contains("application start", log);
                Assert.Contains("capture worker started", log);
            }
            finally
            {
                if (Directory.Exists(home))
                {
                    Directory.Delete(home, true);
                }
            }
        }

        [Fact]
        public void StartWithWindowsWritesAndRemovesTheRunValue()
        {
            // The current state is saved so that the finally block leaves the user's setting as it
            // was before the test.
            bool wasEnabled = StartupManager.IsEnabled();
            try
            {
                StartupManager.SetEnabled(true);
                Assert.True(StartupManager.IsEnabled());
                StartupManager.SetEnabled(false);
                Assert.False(StartupManager.IsEnabled());
            }
            finally
            {
                StartupManager.SetEnabled(wasEnabled);
            }
        }
    }
}
