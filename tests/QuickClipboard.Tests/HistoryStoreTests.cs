/*
 * Tests build a HistoryStore in a fresh temporary folder with a capacity of 10, feed it copied
 * texts oldest first and read entries back by number, so the last text added is number 1. They
 * cover duplicate copies, rejected input, trimming past capacity, manual numbers, locks that pin a
 * number, reordering and a save and reload. SequenceNumberingTests checks the static rules
 * underneath: the valid and lockable ranges and how snapshots hand out numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace QuickClipboard.Tests
{
    public sealed class HistoryStoreTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder from the
        /// Guid, and Dispose deletes it with its contents.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "qc-history-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_directory))
            {
                Directory.Delete(_directory, true);
            }
        }

        private HistoryStore CreateStore(params string[] oldestFirst)
        {
            Directory.CreateDirectory(_directory);
            // The second argument is the capacity; the trim test shows the count stopping at 10.
            var store = new HistoryStore(_directory, 10);
            foreach (string text in oldestFirst)
            {
                store.AddCopiedText(text);
            }
            return store;
        }

        private static string TextAt(HistoryStore store, int number)
        {
            ClipboardEntry entry = store.ResolveSequenceNumber(number);
            // Null when no entry holds the number.
            return entry == null ? null : entry.Text;
        }

        [Fact]
        public void CopiedTextIsNumberOneAndARepeatMovesUpInsteadOfDoubling()
        {
            using (HistoryStore store = CreateStore("a", "b", "c"))
            {
                Assert.Equal(new[] { "c", "b", "a" }, new[] { TextAt(store, 1), TextAt(store, 2), TextAt(store, 3) });

                // Copying "a" again adds no fourth entry; the existing one moves to number 1 and c
                // and b shift to 2 and 3.
                Assert.Equal(AddEntryResult.Added, store.AddCopiedText("a"));

                Assert.Equal(3, store.Count);
                Assert.Equal(new[] { "a", "c", "b" }, new[] { TextAt(store, 1), TextAt(store, 2), TextAt(store, 3) });
            }
        }

        [Fact]
        public void EmptyAndTooLargeTextsAreIgnored()
        {
            using (HistoryStore store = CreateStore())
            {
                Assert.Equal(AddEntryResult.IgnoredEmpty, store.AddCopiedText(string.Empty));
                // One character over MaximumTextLength is already rejected.
                Assert.Equal(AddEntryResult.IgnoredTooLarge, store.AddCopiedText(new string('x', HistoryStore.MaximumTextLength + 1)));
                Assert.Equal(0, store.Count);
            }
        }

        [Fact]
        public void TrimDropsTheOldestUnlockedEntryButKeepsALockedOne()
        {
            using (HistoryStore store = CreateStore("first", "second", "third"))
            {
                // "first" holds number 3 here, which is lockable, so the lock succeeds.
                Assert.True(store.SetSequenceLocked(store.FindByText("first"), true));
                // Thirteen entries against a capacity of 10: unlocked ones are dropped oldest
                // first, so "second" goes although the locked "first" is older.
                for (int index = 0; index < 10; index++)
                {
                    store.AddCopiedText("new " + index);
                }

                Assert.Equal(10, store.Count);
                Assert.NotNull(store.FindByText("first"));
                Assert.Null(store.FindByText("second"));
                Assert.Equal("new 9", TextAt(store, 1));
            }
        }

        [Fact]
        public void SetNumberMovesTheEntryAndRefusesInvalidOrLockedChanges()
        {
            using (HistoryStore store = CreateStore("a", "b", "c"))
            {
                // 7 is free here, so the entry simply moves to it; -1 is outside the valid range
                // and throws ArgumentOutOfRangeException.
                store.SetSequenceNumber(store.FindByText("a"), 7);
                Assert.Equal("a", TextAt(store, 7));

                Assert.Throws<ArgumentOutOfRangeException>(() => store.SetSequenceNumber(store.FindByText("b"), -1));

                Assert.True(store.SetSequenceLocked(store.FindByText("a"), true));
                // A locked entry's number cannot be changed; the attempt throws instead of
                // returning false.
                Assert.Throws<InvalidOperationException>(() => store.SetSequenceNumber(store.FindByText("a"), 8));
            }
        }

        [Fact]
        public void LockPinsTheShownNumberAndNumbersZeroAndOneCannotBeLocked()
        {
            using (HistoryStore store = CreateStore("a", "b", "c"))
            {
                // "c" is the newest entry and holds number 1, which cannot be locked, so the call
                // returns false.
                Assert.False(store.SetSequenceLocked(store.FindByText("c"), true));
                Assert.True(store.SetSequenceLocked(store.FindByText("a"), true));
                // Once "a" is locked at 3, that number is no longer offered.
                Assert.DoesNotContain(3, store.GetAvailableLockSequenceNumbers());

                // Adding "d" pushes the unlocked entries down, but "a" stays at 3 and "d" takes 1.
                store.AddCopiedText("d");

                Assert.Equal("a", TextAt(store, 3));
                Assert.Equal("d", TextAt(store, 1));
                // For this store the offered numbers run from 2 to 9; 0 and 1 are never lockable
                // and 3 is held by the lock.
                Assert.Equal(new[] { 2, 4, 5, 6, 7, 8, 9 }, store.GetAvailableLockSequenceNumbers());
            }
        }

        [Fact]
        public void ReorderRenumbersUnlockedEntriesAndRejectsAnIncompleteSet()
        {
            using (HistoryStore store = CreateStore("a", "b", "c"))
            {
                ClipboardEntry a = store.FindByText("a");
                ClipboardEntry b = store.FindByText("b");
                ClipboardEntry c = store.FindByText("c");

                // Every unlocked entry must appear; leaving out "c" throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => store.ApplyUnlockedDisplayOrder(new[] { a, b }));
                // The given order becomes numbers 1, 2, 3.
                Assert.True(store.ApplyUnlockedDisplayOrder(new[] { a, c, b }));

                Assert.Equal(new[] { "a", "c", "b" }, new[] { TextAt(store, 1), TextAt(store, 2), TextAt(store, 3) });
            }
        }

        [Fact]
        public void SavedHistoryReloadsWithItsNumbersAndLocks()
        {
            using (HistoryStore store = CreateStore("a", "b", "c"))
            {
                store.SetSequenceLocked(store.FindByText("a"), true);
                // The store is disposed when the using block ends, before a new one opens the same
                // folder.
                store.SaveNow();
            }

            using (var reloaded = new HistoryStore(_directory, 10))
            {
                Assert.Equal(3, reloaded.Count);
                Assert.Equal("c", TextAt(reloaded, 1));
                // The lock and its number survive the reload.
                Assert.True(reloaded.ResolveSequenceNumber(3).IsSequenceLocked);
                Assert.Equal("a", TextAt(reloaded, 3));
            }
        }
    }

    public sealed class SequenceNumberingTests
    {
        private static ClipboardEntry Entry(string text, int? number = null)
        {
            return new ClipboardEntry { Text = text, SequenceNumber = number };
        }

        [Fact]
        public void ValidAndLockableRanges()
        {
            // The valid range is 0 to 9999999 inclusive and null is never valid; a lock needs at
            // least 2.
            Assert.True(SequenceNumbering.IsValid(0));
            Assert.True(SequenceNumbering.IsValid(9999999));
            Assert.False(SequenceNumbering.IsValid(10000000));
            Assert.False(SequenceNumbering.IsValid(-1));
            Assert.False(SequenceNumbering.IsValid(null));
            Assert.False(SequenceNumbering.IsLockable(0));
            Assert.False(SequenceNumbering.IsLockable(1));
            Assert.True(SequenceNumbering.IsLockable(2));
        }

        [Fact]
        public void SnapshotKeepsTheFirstHolderOfANumberAndFillsTheLowestFreeNumbers()
        {
            // Trace with a limit of 4: "b" claims 2 first, "a" takes the lowest free number 1, "c"
            // repeats 2 and takes 3, "d" is above the valid range and takes 4, and "e" is past the
            // limit. Input order is kept.
            var entries = new List<ClipboardEntry> { Entry("a"), Entry("b", 2), Entry("c", 2), Entry("d", 12345678), Entry("e") };

            IList<QuickListEntry> snapshot = SequenceNumbering.BuildSnapshot(entries, 4);

            Assert.Equal(new[] { "a", "b", "c", "d" }, snapshot.Select(item => item.Entry.Text));
            Assert.Equal(new int?[] { 1, 2, 3, 4 }, snapshot.Select(item => item.SequenceNumber));
        }

        [Fact]
        public void DisplaySnapshotIsOrderedByNumber()
        {
            // "c" holds 0 and "a" 5, so "b" gets the lowest free number 1 and the result is sorted
            // by number: c, b, a.
            var entries = new List<ClipboardEntry> { Entry("a", 5), Entry("b"), Entry("c", 0) };

            IList<QuickListEntry> snapshot = SequenceNumbering.BuildDisplaySnapshot(entries, entries.Count);

            Assert.Equal(new[] { "c", "b", "a" }, snapshot.Select(item => item.Entry.Text));
            Assert.Equal(new int?[] { 0, 1, 5 }, snapshot.Select(item => item.SequenceNumber));
        }
    }
}
