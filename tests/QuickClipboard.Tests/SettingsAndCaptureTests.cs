/*
 * Tests the settings store, the logo import and the clipboard capture service, using temporary
 * files and a fake clipboard. The settings test writes into its own temp directory and checks that
 * loading normalizes values, then falls back first to a backup copy and then to defaults. The logo
 * test imports a generated PNG into the application data directory and records each returned file
 * name so Dispose can delete it. The capture tests script the fake clipboard's sequence number and
 * busy count from the test thread, then wait on an event set by the service's TextCaptured
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Xunit;

namespace QuickClipboard.Tests
{
    public sealed class SettingsAndLogoTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own uniquely named
        /// folder.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "qc-settings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// File names returned by ImportSelection, relative to AppLog.DataDirectory rather than to
        /// _directory.
        /// </summary>
        private readonly List<string> _importedFiles = new List<string>();

        public SettingsAndLogoTests()
        {
            Directory.CreateDirectory(_directory);
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
            foreach (string fileName in _importedFiles)
            {
                // Imported logos live outside _directory, so the recursive delete above does not
                // remove them.
                File.Delete(Path.Combine(AppLog.DataDirectory, fileName));
            }
        }

        [Fact]
        public void SavedSettingsLoadNormalizedAndABrokenFileFallsBackToTheBackup()
        {
            string path = Path.Combine(_directory, "settings.json");
            var settings = new AppSettings { MaximumHistoryEntries = 250, Language = "EN-us", Theme = "dark" };
            Assert.True(settings.SaveToPath(path));
            settings.MaximumHistoryEntries = 40;
            // The second save overwrites an existing file, so the backup path can come into play
            // before the reload.
            Assert.True(settings.SaveToPath(path));

            AppSettings loaded = AppSettings.LoadFromPath(path);
            Assert.Equal(40, loaded.MaximumHistoryEntries);
            Assert.Equal("en-US", loaded.Language);
            Assert.Equal("dark", loaded.Theme);

            // Corrupts the main file so the next load has to use something other than it.
            File.WriteAllText(path, "{ not json");
            // The load is expected to return 100, not the 40 written last, which shows the value
            // came from the backup.
            Assert.Equal(100, AppSettings.LoadFromPath(path).MaximumHistoryEntries);

            // With both the main file and the backup unusable, loading must produce defaults and
            // not throw.
            File.Delete(path + ".bak");
            Assert.Equal(AppSettings.DefaultMaximumHistoryEntries, AppSettings.LoadFromPath(path).MaximumHistoryEntries);
        }

        [Fact]
        public void ImportCopiesANewLogoKeepsTheCurrentCopyAndRejectsANonImage()
        {
            string source = Path.Combine(_directory, "logo.png");
            using (var bitmap = new Bitmap(8, 8))
            {
                // A real 8×8 PNG gives the import a valid image to copy.
                bitmap.Save(source, ImageFormat.Png);
            }

            // A null current selection stands for no logo configured yet.
            string imported = AppLogoManager.ImportSelection(source, null);
            _importedFiles.Add(imported);
            string copy = AppLogoManager.ResolveConfiguredPath(imported);

            Assert.NotNull(copy);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(copy));
            // Importing the already-imported copy again returns the same name instead of making a
            // new copy.
            Assert.Equal(imported, AppLogoManager.ImportSelection(copy, imported));
            // A null selection clears the logo even when one is currently set.
            Assert.Null(AppLogoManager.ImportSelection(null, imported));

            string notAnImage = Path.Combine(_directory, "notes.png");
            File.WriteAllText(notAnImage, "text");
            // The file has a .png extension but text content, and the import is still expected to
            // throw.
            Assert.ThrowsAny<Exception>(() => AppLogoManager.ImportSelection(notAnImage, imported));
        }
    }

    public sealed class ClipboardCaptureServiceTests
    {
        private sealed class FakeClipboard : IClipboardSnapshotReader, IClipboardSequenceProvider
        {
            /// <summary>
            /// The test thread writes Sequence and Text while the service's worker may read them,
            /// hence volatile.
            /// </summary>
            internal volatile uint Sequence = 1;
            internal volatile string Text;
            internal int BusyReads;

            public uint GetCurrentSequence()
            {
                return Sequence;
            }

            public ClipboardReadAttempt Read(uint sequenceNumber)
            {
                // Each read decrements first, so with BusyReads = 2 the values are 1 and 0 (Busy,
                // Busy) and then -1 returns the text.
                if (Interlocked.Decrement(ref BusyReads) >= 0)
                {
                    return new ClipboardReadAttempt { Status = ClipboardReadStatus.Busy };
                }
                return new ClipboardReadAttempt { Status = ClipboardReadStatus.Text, Text = Text, Format = "UnicodeText" };
            }
        }

        [Fact]
        public void AChangedSequenceIsCapturedOnceAfterABusyClipboard()
        {
            var clipboard = new FakeClipboard { Text = "copied", BusyReads = 2 };
            var captured = new List<ClipboardTextCapturedEventArgs>();
            using (var capturedEvent = new ManualResetEventSlim())
            using (var service = new ClipboardCaptureService(clipboard, clipboard, 2000, 50, new[] { 10 }, null))
            {
                service.TextCaptured += (sender, args) =>
                {
                    lock (captured)
                    {
                        captured.Add(args);
                    }
                    capturedEvent.Set();
                };

                clipboard.Sequence = 2;
                service.Request(2, "test");

                Assert.True(capturedEvent.Wait(5000));
                // This gives any duplicate capture time to arrive, so Assert.Single also catches a
                // second event for the same sequence.
                Thread.Sleep(300);
                lock (captured)
                {
                    Assert.Single(captured);
                    Assert.Equal("copied", captured[0].Text);
                    Assert.Equal(2u, captured[0].SequenceNumber);
                }
            }
        }

        [Fact]
        public void APausedServiceCapturesNothingAndResumingTakesTheCurrentText()
        {
            var clipboard = new FakeClipboard { Text = "while paused" };
            var captured = new List<string>();
            using (var capturedEvent = new ManualResetEventSlim())
            using (var service = new ClipboardCaptureService(clipboard, clipboard, 2000, 50, new[] { 10 }, null))
            {
                service.TextCaptured += (sender, args) =>
                {
                    lock (captured)
                    {
                        captured.Add(args.Text);
                    }
                    capturedEvent.Set();
                };
                // Disabling before the sequence changes means the request arrives while the
                // service is paused.
                service.Enabled = false;
                clipboard.Sequence = 2;
                service.Request(2, "test");

                // The 400 ms wait is expected to time out because a paused service raises no
                // event.
                Assert.False(capturedEvent.Wait(400));

                // No new Request follows, so the capture that the next wait expects must come from
                // re-enabling alone.
                service.Enabled = true;
                Assert.True(capturedEvent.Wait(5000));
                lock (captured)
                {
                    Assert.Equal(new[] { "while paused" }, captured);
                }
            }
        }
    }
}
