/*
 * Tests run the update and message services against files in a per-test temporary folder reached
 * by file URIs. WriteManifest puts a program and a JSON manifest with version, display version,
 * relative url and SHA-256 there; DownloadIfNewer is checked for version comparison, placement and
 * hash checking. UpdateInstaller is checked for the command line it launches with and the ones it
 * handles, including a full install that waits for a detached process, replaces a file and starts
 * it. AppMessageService tests cover reading text, link, colour and background image, and the
 * inputs that give no message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace QuickClipboard.Tests
{
    /// <summary>
    /// Update and app-message services. The servers are stood in for by files reached through
    /// file:// addresses, which WebClient reads like http ones.
    /// </summary>
    public sealed class ServicesTests : IDisposable
    {
        /// <summary>
        /// Unique per instance, and xUnit makes one instance per test.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qc-services-" + Guid.NewGuid().ToString("N"));

        public ServicesTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // A leftover file that cannot be removed is ignored rather than failing the test.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        private Uri UriOf(string name)
        {
            return new Uri(Path.Combine(_folder, name));
        }

        private string WriteManifest(string version, byte[] program, string sha256)
        {
            File.WriteAllBytes(Path.Combine(_folder, "new.exe"), program);
            // Unless a hash is given, the real one is computed as lowercase hex with
            // BitConverter's dashes stripped; passing one lets a test make it wrong.
            string hash = sha256 ?? BitConverter.ToString(SHA256.Create().ComputeHash(program)).Replace("-", string.Empty).ToLowerInvariant();
            // "url" is relative, so the download has to resolve it against the manifest's
            // location, which the first test confirms by getting the same bytes back.
            Write("update.json", "{\"version\":\"" + version + "\",\"displayVersion\":\"v" + version + "\",\"url\":\"new.exe\",\"sha256\":\"" + hash + "\"}");
            return UriOf("update.json").AbsoluteUri;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Up to 200 checks 50 ms apart, about ten seconds; the final call reports the state
            // after the last wait.
            for (int attempt = 0; attempt < 200 && !condition(); attempt++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        [Fact]
        public void NewerVersionIsDownloadedIntoTheDataFolder()
        {
            byte[] program = Encoding.UTF8.GetBytes("new program");
            string manifest = WriteManifest("1.10", program, null);

            UpdatePackage package = UpdateService.DownloadIfNewer(manifest, new Version(1, 9, 5, 0), Path.Combine(_folder, "data"));

            // The parsed version keeps two parts, so it equals Version(1, 10) rather than
            // 1.10.0.0.
            Assert.Equal(new Version(1, 10), package.Version);
            Assert.Equal("v1.10", package.DisplayVersion);
            Assert.Equal(Path.Combine(_folder, "data"), Path.GetDirectoryName(package.FilePath));
            Assert.Equal(program, File.ReadAllBytes(package.FilePath));
        }

        [Fact]
        public void SameOrOlderVersionIsNotDownloaded()
        {
            string data = Path.Combine(_folder, "data");
            // Missing parts count as zero, and parts compare as numbers (1.2 is older than 1.10).
            Assert.Null(UpdateService.DownloadIfNewer(WriteManifest("1.2", new byte[] { 1 }, null), new Version(1, 2, 0, 0), data));
            Assert.Null(UpdateService.DownloadIfNewer(WriteManifest("1.2", new byte[] { 1 }, null), new Version(1, 10, 0, 0), data));
            // Nothing was downloaded: the data folder is either missing or empty.
            Assert.False(Directory.Exists(data) && Directory.GetFiles(data).Length > 0);
        }

        [Fact]
        public void DownloadWithWrongHashFailsAndLeavesNoFile()
        {
            string data = Path.Combine(_folder, "data");
            // A hash that differs from the file's makes the download throw InvalidDataException.
            string manifest = WriteManifest("2.0", new byte[] { 1, 2, 3 }, new string('0', 64));

            Assert.Throws<InvalidDataException>(() => UpdateService.DownloadIfNewer(manifest, new Version(1, 0, 0, 0), data));
            // GetFiles would throw on a missing folder, so the folder exists here but holds no
            // file.
            Assert.Empty(Directory.GetFiles(data));
        }

        [Fact]
        public void LaunchStartsTheDownloadedProgramAsInstallerOfTheRunningExe()
        {
            string argumentsFile = Path.Combine(_folder, "arguments.txt");
            // The script writes out its arguments; echo joins them with spaces, and Trim later
            // drops the trailing newline.
            string script = Write("update.sh", "#!/bin/sh\necho \"$@\" > '" + argumentsFile + "'\n");
            // The script has to be executable before Launch can start it.
            Process.Start(new ProcessStartInfo("chmod", "+x " + script) { UseShellExecute = false }).WaitForExit();
            string error;

            // Launch passes --install-update, the running assembly's path and this process's id;
            // the script runs on its own, so the test polls for its file.
            Assert.True(UpdateInstaller.Launch(new UpdatePackage(new Version(9, 9), "9.9", script), out error));
            Assert.True(WaitFor(() => File.Exists(argumentsFile) && File.ReadAllText(argumentsFile).Length > 0));
            Assert.Equal(
                "--install-update " + typeof(UpdateInstaller).Assembly.Location + " " + Process.GetCurrentProcess().Id,
                File.ReadAllText(argumentsFile).Trim());

            // A missing file makes Launch return false with a non-empty error instead of throwing.
            Assert.False(UpdateInstaller.Launch(new UpdatePackage(new Version(9, 9), "9.9", Path.Combine(_folder, "missing.exe")), out error));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void OnlyTheInstallCommandLineIsHandled()
        {
            string target = Write("old.exe", "old");
            // No arguments or another switch leave the command line unhandled, so false.
            Assert.False(UpdateInstaller.TryHandleCommandLine(new string[0]));
            Assert.False(UpdateInstaller.TryHandleCommandLine(new[] { "--background" }));
            // A malformed install command line ends the process without touching anything.
            Assert.True(UpdateInstaller.TryHandleCommandLine(new[] { "--install-update", target }));
            // A process id that doesn't parse is handled the same way, and the target keeps its
            // old contents.
            Assert.True(UpdateInstaller.TryHandleCommandLine(new[] { "--install-update", target, "not-a-process-id" }));
            Assert.Equal("old", File.ReadAllText(target));
        }

        [Fact]
        public void InstallWaitsForTheOldProcessThenReplacesTheExeAndStartsIt()
        {
            string target = Write("QuickClipboard.exe", "old");
            string startLog = Path.Combine(_folder, "QuickClipboard", "diagnostics.log");
            // The started program finds its data folder through XDG_DATA_HOME on Mono, so its start
            // is recorded here instead of in the user's data.
            string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The previous value, even null, is put back in the finally block.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
            try
            {
                // As in a real update the old process is not a child of the installer: a shell
                // starts it and leaves.
                Process shell = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 1 > /dev/null & echo $!\"") { UseShellExecute = false, RedirectStandardOutput = true });
                int oldId = int.Parse(shell.StandardOutput.ReadLine());

                // By the time this returns the old process is gone, as GetProcessById throwing for
                // that id right after shows.
                Assert.True(UpdateInstaller.TryHandleCommandLine(new[] { "--install-update", target, oldId.ToString() }));
                Assert.Throws<ArgumentException>(() => Process.GetProcessById(oldId));
                // The installer copies itself over the target: the target now holds the running
                // assembly's bytes.
                Assert.Equal(File.ReadAllBytes(typeof(UpdateInstaller).Assembly.Location), File.ReadAllBytes(target));
                // The started copy writes "application start" to the diagnostics log in the
                // redirected data folder.
                Assert.True(WaitFor(() => File.Exists(startLog) && File.ReadAllText(startLog).Contains("application start")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
                // The started copy keeps running, so every process whose /proc command line
                // mentions the target path is killed; read and kill errors are ignored since
                // processes can end in between.
                foreach (string process in Directory.GetDirectories("/proc").Where(path => File.Exists(Path.Combine(path, "cmdline"))))
                {
                    int id;
                    string commandLine = string.Empty;
                    try { commandLine = File.ReadAllText(Path.Combine(process, "cmdline")); } catch (Exception) { }
                    if (commandLine.Contains(target) && int.TryParse(Path.GetFileName(process), out id))
                    {
                        try { Process.GetProcessById(id).Kill(); } catch (Exception) { }
                    }
                }
            }
        }

        [Fact]
        public void MessageIsReadWithItsLinkColourAndBackgroundImage()
        {
            File.WriteAllBytes(Path.Combine(_folder, "background.png"), new byte[] { 1, 2, 3 });
            Write("message.json", "{\"id\":\"m1\",\"text\":\"Hello\",\"link\":\"https://example.com/a?b=1\",\"backgroundColor\":\"#336699\",\"backgroundImageUrl\":\"background.png\"}");

            // The relative backgroundImageUrl is resolved against the message file and its bytes
            // are read in.
            AppMessageContent message = AppMessageService.ReadMessage(UriOf("message.json"));

            Assert.Equal("m1", message.MessageId);
            Assert.Equal("Hello", message.Text);
            // An https link is kept as an absolute URI.
            Assert.Equal("https://example.com/a?b=1", message.LinkUri.AbsoluteUri);
            Assert.Equal("#336699", message.BackgroundColor);
            Assert.Equal(new byte[] { 1, 2, 3 }, message.BackgroundImageBytes);
        }

        [Fact]
        public void MessageLinkOtherThanHttpIsDroppedAndMissingFieldsStayEmpty()
        {
            Write("message.json", "{\"text\":\"Hello\",\"link\":\"file:///etc/passwd\"}");

            AppMessageContent message = AppMessageService.ReadMessage(UriOf("message.json"));

            Assert.Equal("Hello", message.Text);
            // A file-scheme link is dropped, and fields absent from the JSON come back null.
            Assert.Null(message.LinkUri);
            Assert.Null(message.MessageId);
            Assert.Null(message.BackgroundColor);
            Assert.Null(message.BackgroundImageBytes);
        }

        [Fact]
        public void MessageWithoutTextOrABlankBodyIsNoMessage()
        {
            Write("message.json", "{\"id\":\"m2\",\"link\":\"https://example.com/\"}");
            // A message with no text is no message, whatever other fields it has.
            Assert.Null(AppMessageService.ReadMessage(UriOf("message.json")));
            Write("message.json", " \n");
            // A body of only whitespace also yields null.
            Assert.Null(AppMessageService.ReadMessage(UriOf("message.json")));
        }
    }
}
