/*
 * Keeps a newest-first list of copied texts in memory, each with an optional sequence number that
 * can be locked, and stores it as JSON in history.json under a storage directory. Each mutating
 * method works under _syncRoot and bumps _changeVersion when something changed. After releasing
 * the lock it raises Changed and restarts a one-shot timer whose tick runs SaveNow; Clear instead
 * deletes the file. Renumbering goes through CompactUnlockedSequenceNumbers, which numbers
 * unlocked entries 1, 2, 3 in a given order and skips numbers held by locked entries.
 * TrimEntriesToMaximum drops the highest-numbered unlocked entries once the cap is exceeded.
 * SaveNow copies the list under the lock and writes it under a second lock, giving up if the
 * version moved on in between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace QuickClipboard
{
    /// <summary>
    /// Tells the caller of AddCopiedText why a text was not added, so a too large text can be
    /// reported to the user while an empty one is passed over silently.
    /// </summary>
    internal enum AddEntryResult
    {
        Added,
        IgnoredEmpty,
        /// <summary>
        /// Returned when the text is longer than HistoryStore.MaximumTextLength characters; the
        /// history is left untouched and Changed is not raised.
        /// </summary>
        IgnoredTooLarge
    }

    /// <summary>
    /// All reads and writes of the entry list, the cap, the version counter and the display cache
    /// happen under _syncRoot. File work happens under _persistenceSyncRoot, so timer-driven saves
    /// and explicit saves or deletes never overlap.
    /// </summary>
    internal sealed class HistoryStore : IDisposable
    {
        /// <summary>
        /// Raised only after a call actually changed something, always after _syncRoot is released,
        /// on the thread that made the change (the caller's thread, not the timer's). Handlers can
        /// therefore call back into the store without holding its lock.
        /// </summary>
        internal event EventHandler Changed;

        internal const int MaximumEntries = AppSettings.MaximumHistoryEntriesLimit;
        /// <summary>
        /// Measured in string.Length units (UTF-16 code units), so the limit is 1,048,576
        /// characters rather than bytes.
        /// </summary>
        internal const int MaximumTextLength = 1024 * 1024;
        private const int DefaultMaximumEntries = AppSettings.DefaultMaximumHistoryEntries;
        /// <summary>
        /// Upper bound for every number handed out while renumbering; running past it throws
        /// InvalidOperationException rather than wrapping.
        /// </summary>
        private const int MaximumSequenceNumber = 9999999;
        private readonly string _historyPath;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Lock order is always _persistenceSyncRoot first, then _syncRoot (see SaveNow). Clear
        /// releases _syncRoot before DeleteHistoryFile takes the persistence lock, so the two locks
        /// are never taken in the opposite order.
        /// </summary>
        private readonly object _persistenceSyncRoot = new object();
        /// <summary>
        /// Created disarmed. NotifyChanged re-arms it for a single tick each time, so a burst of
        /// changes leads to one save after the last of them.
        /// </summary>
        private readonly Timer _saveTimer;
        /// <summary>
        /// Index 0 is the most recently copied or promoted entry, because every insertion goes to
        /// position 0.
        /// </summary>
        private readonly List<ClipboardEntry> _entries;
        private int _maximumEntries;
        private bool _disposed;
        /// <summary>
        /// Set when the file existed but could not be read at load time. While it is set, an empty
        /// history does not delete the file, and the first successful save keeps the old file as
        /// .unread.
        /// </summary>
        private bool _keepUnreadHistory;
        /// <summary>
        /// Incremented on every change. It invalidates the display cache, and it lets SaveNow
        /// detect that its copy of the list went stale.
        /// </summary>
        private long _changeVersion;
        /// <summary>
        /// Starts at -1 so it can never equal _changeVersion, which starts at 0; the first
        /// GetDisplayListSnapshot call always builds the cache.
        /// </summary>
        private long _displaySnapshotVersion = -1;
        private List<QuickListEntry> _displaySnapshotCache;

        internal HistoryStore() : this(AppLog.DataDirectory, DefaultMaximumEntries)
        {
        }

        internal HistoryStore(string storageDirectory) : this(storageDirectory, DefaultMaximumEntries)
        {
        }

        /// <summary>
        /// Reading the file happens synchronously here. A missing file yields an empty history. A
        /// read failure is logged and recorded in _keepUnreadHistory instead of being thrown.
        /// </summary>
        internal HistoryStore(string storageDirectory, int maximumEntries)
        {
            if (string.IsNullOrEmpty(storageDirectory))
            {
                // Only null or empty is rejected. Other invalid paths surface later from
                // Path.Combine or the file calls, and those in LoadEntries are caught and logged.
                throw new ArgumentException("A storage directory is required.", "storageDirectory");
            }

            // The requested cap always passes through AppSettings.NormalizeMaximumHistoryEntries,
            // here and in SetMaximumEntries, so _maximumEntries only ever holds a normalized
            // value.
            _maximumEntries = AppSettings.NormalizeMaximumHistoryEntries(maximumEntries);
            _historyPath = Path.Combine(storageDirectory, "history.json");
            // The loaded list is already trimmed to the cap and has its sequence numbers cleaned,
            // so the store starts in the same state its mutators maintain.
            _entries = LoadEntries(_historyPath, _maximumEntries, out _keepUnreadHistory);
            // A due time and period of Timeout.Infinite leave the timer stopped until
            // NotifyChanged calls Change.
            _saveTimer = new Timer(SaveTimerTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Read under the lock because mutations can run on other threads; the value may be out of
        /// date as soon as the lock is released.
        /// </summary>
        internal int Count
        {
            get
            {
                lock (_syncRoot)
                {
                    return _entries.Count;
                }
            }
        }

        internal string StoragePath { get { return _historyPath; } }

        internal int MaximumEntryCount
        {
            get
            {
                lock (_syncRoot)
                {
                    return _maximumEntries;
                }
            }
        }

        /// <summary>
        /// Returns a new list, so callers can enumerate it without the lock. The ClipboardEntry
        /// objects themselves are shared with the store. A negative maximum gives an empty list,
        /// and a maximum above Count gives every entry.
        /// </summary>
        internal IList<ClipboardEntry> GetSnapshot(int maximum)
        {
            lock (_syncRoot)
            {
                int count = Math.Min(Math.Max(maximum, 0), _entries.Count);
                return _entries.GetRange(0, count);
            }
        }

        internal IList<ClipboardEntry> GetAll()
        {
            lock (_syncRoot)
            {
                return _entries.GetRange(0, _entries.Count);
            }
        }

        /// <summary>
        /// Built fresh on every call from SequenceNumbering.BuildSnapshot, unlike the cached
        /// display snapshot below.
        /// </summary>
        internal IList<QuickListEntry> GetQuickListSnapshot(int maximum)
        {
            lock (_syncRoot)
            {
                return SequenceNumbering.BuildSnapshot(_entries, maximum);
            }
        }

        /// <summary>
        /// The display snapshot is computed over all entries once per _changeVersion and then cut
        /// down per call. For example, two calls with maximum 5 and 20 between changes share one
        /// build. Any change to entries that does not bump _changeVersion would leave this cache
        /// stale.
        /// </summary>
        internal IList<QuickListEntry> GetDisplayListSnapshot(int maximum)
        {
            lock (_syncRoot)
            {
                if (_displaySnapshotCache == null || _displaySnapshotVersion != _changeVersion)
                {
                    _displaySnapshotCache = new List<QuickListEntry>(
                        SequenceNumbering.BuildDisplaySnapshot(_entries, _entries.Count));
                    _displaySnapshotVersion = _changeVersion;
                }

                int count = Math.Min(Math.Max(maximum, 0), _displaySnapshotCache.Count);
                // GetRange hands out a copy, so callers cannot alter the cached list itself.
                return _displaySnapshotCache.GetRange(0, count);
            }
        }

        /// <summary>
        /// Only numbers 0 to 9 are looked up. Anything else returns null without taking the lock.
        /// The result is the first snapshot item that reports the requested number.
        /// </summary>
        internal ClipboardEntry ResolveSequenceNumber(int sequenceNumber)
        {
            if (sequenceNumber < 0 || sequenceNumber > 9)
            {
                return null;
            }

            lock (_syncRoot)
            {
                IList<QuickListEntry> snapshot = SequenceNumbering.BuildSnapshot(_entries, _entries.Count);
                foreach (QuickListEntry item in snapshot)
                {
                    if (item != null && item.SequenceNumber.HasValue && item.SequenceNumber.Value == sequenceNumber)
                    {
                        return item.Entry;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Comparison is ordinal (string ==). The first match in list order wins, which is the
        /// newest entry with that text.
        /// </summary>
        internal ClipboardEntry FindByText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            lock (_syncRoot)
            {
                return _entries.Find(delegate(ClipboardEntry candidate)
                {
                    return candidate != null && candidate.Text == text;
                });
            }
        }

        /// <summary>
        /// Numbers 0 and 1 are marked as taken up front, so the result can only contain numbers 2
        /// to 9. For example, with locks on 3 and 7 the result is 2, 4, 5, 6, 8, 9. Locked numbers
        /// outside 0 to 9 are ignored.
        /// </summary>
        internal IList<int> GetAvailableLockSequenceNumbers()
        {
            bool[] used = new bool[10];
            used[0] = true;
            used[1] = true;
            lock (_syncRoot)
            {
                foreach (ClipboardEntry entry in _entries)
                {
                    if (entry != null && entry.IsSequenceLocked && entry.SequenceNumber.HasValue &&
                        entry.SequenceNumber.Value >= 0 && entry.SequenceNumber.Value < used.Length)
                    {
                        used[entry.SequenceNumber.Value] = true;
                    }
                }
            }

            List<int> available = new List<int>();
            for (int index = 0; index < used.Length; index++)
            {
                if (!used[index])
                {
                    available.Add(index);
                }
            }

            return available;
        }

        /// <summary>
        /// Either clears the entry's number (null) or moves it to a new number, pushing unlocked
        /// entries at or above that number upward. Every change is first collected in updates and
        /// applied only after all checks pass, so a throw leaves every entry untouched.
        /// </summary>
        internal void SetSequenceNumber(ClipboardEntry entry, int? sequenceNumber)
        {
            if (entry == null)
            {
                return;
            }

            if (sequenceNumber.HasValue && !SequenceNumbering.IsValid(sequenceNumber))
            {
                throw new ArgumentOutOfRangeException("sequenceNumber", "Sequence number is outside the supported range.");
            }

            bool changed = false;
            lock (_syncRoot)
            {
                // The entry is matched by reference, or else by equal text and capture time, so a
                // copy of an entry obtained from an earlier snapshot still finds the stored
                // object.
                ClipboardEntry target = _entries.Find(delegate(ClipboardEntry candidate)
                {
                    return object.ReferenceEquals(candidate, entry) ||
                           (candidate.Text == entry.Text && candidate.CapturedAtUtc == entry.CapturedAtUtc);
                });
                if (target == null)
                {
                    return;
                }

                // A locked entry may only be "set" to the number it already has. That request then
                // returns unchanged at the equality check below.
                if (target.IsSequenceLocked &&
                    !(sequenceNumber.HasValue && target.SequenceNumber.HasValue && target.SequenceNumber.Value == sequenceNumber.Value))
                {
                    throw new InvalidOperationException("Unlock the sequence before changing its number.");
                }

                Dictionary<ClipboardEntry, int?> updates = new Dictionary<ClipboardEntry, int?>();
                if (!sequenceNumber.HasValue)
                {
                    updates[target] = null;
                }
                else
                {
                    int targetNumber = sequenceNumber.Value;
                    if (target.SequenceNumber.HasValue && target.SequenceNumber.Value == targetNumber)
                    {
                        return;
                    }

                    // The snapshot's numbers are treated as the current layout. They may include
                    // numbers BuildSnapshot reports for entries that have none stored yet.
                    IList<QuickListEntry> snapshot = SequenceNumbering.BuildSnapshot(_entries, _entries.Count);
                    bool targetOccupied = false;
                    bool targetLocked = false;
                    foreach (QuickListEntry item in snapshot)
                    {
                        if (item == null || item.Entry == null || object.ReferenceEquals(item.Entry, target))
                        {
                            continue;
                        }

                        // Only the first other entry showing targetNumber is considered. If that
                        // entry is locked, the whole request is refused.
                        if (item.SequenceNumber.HasValue && item.SequenceNumber.Value == targetNumber)
                        {
                            targetOccupied = true;
                            targetLocked = item.Entry.IsSequenceLocked;
                            break;
                        }
                    }

                    if (targetLocked)
                    {
                        throw new InvalidOperationException("The target sequence number is locked.");
                    }

                    // Worked example: A1, B2, C3, locked L4, D5, and D is moved to 2. Occupied
                    // becomes {4, 2}. B goes from 2 to 3. C goes from 3 to 4, which is taken, so
                    // it ends at 5. D gets 2. The result is A1, D2, B3, L4, C5.
                    if (targetOccupied)
                    {
                        HashSet<int> occupied = new HashSet<int>();
                        foreach (QuickListEntry item in snapshot)
                        {
                            if (item == null || item.Entry == null || object.ReferenceEquals(item.Entry, target))
                            {
                                continue;
                            }

                            if (item.Entry.IsSequenceLocked && item.SequenceNumber.HasValue)
                            {
                                occupied.Add(item.SequenceNumber.Value);
                            }
                        }

                        // Reserving targetNumber keeps a shifted entry from landing on the
                        // target's new number.
                        occupied.Add(targetNumber);
                        List<QuickListEntry> unlockedToMove = new List<QuickListEntry>();
                        foreach (QuickListEntry item in snapshot)
                        {
                            if (item != null && item.Entry != null &&
                                !object.ReferenceEquals(item.Entry, target) &&
                                !item.Entry.IsSequenceLocked &&
                                item.SequenceNumber.HasValue &&
                                item.SequenceNumber.Value >= targetNumber)
                            {
                                unlockedToMove.Add(item);
                            }
                        }

                        // Moving entries in ascending order means each one is placed after the
                        // ones below it. Their relative order is kept, and each takes the next
                        // free number above its old one.
                        unlockedToMove.Sort(delegate(QuickListEntry left, QuickListEntry right)
                        {
                            return left.SequenceNumber.Value.CompareTo(right.SequenceNumber.Value);
                        });
                        foreach (QuickListEntry item in unlockedToMove)
                        {
                            int number = item.SequenceNumber.Value;
                            do
                            {
                                if (number >= MaximumSequenceNumber)
                                {
                                    throw new InvalidOperationException("The sequence number range is exhausted.");
                                }

                                number++;
                            } while (occupied.Contains(number));

                            occupied.Add(number);
                            updates[item.Entry] = number;
                        }
                    }

                    // Each remaining unlocked entry is pinned to the number the snapshot shows for
                    // it, so numbers that were only shown become stored. Entries already moved
                    // above are skipped.
                    foreach (QuickListEntry item in snapshot)
                    {
                        if (item == null || item.Entry == null || object.ReferenceEquals(item.Entry, target) ||
                            item.Entry.IsSequenceLocked || !item.SequenceNumber.HasValue)
                        {
                            continue;
                        }

                        if (targetOccupied && item.SequenceNumber.Value >= targetNumber)
                        {
                            continue;
                        }

                        updates[item.Entry] = item.SequenceNumber.Value;
                    }

                    updates[target] = targetNumber;
                }

                // Only real differences count. A request that ends up writing the same numbers
                // leaves changed false, so no event is raised and no save is scheduled.
                foreach (KeyValuePair<ClipboardEntry, int?> update in updates)
                {
                    if (update.Key.SequenceNumber != update.Value)
                    {
                        update.Key.SequenceNumber = update.Value;
                        changed = true;
                    }
                }

                // The target is kept out of the running for number 1 unless it already holds 1.
                // Otherwise filling a missing 1 could overwrite the number just assigned. It is
                // still used as a last resort when no other unlocked entry exists.
                ClipboardEntry excludedCandidate = target.SequenceNumber == 1 ? null : target;
                if (EnsureSequenceOnePresentNoLock(_entries, excludedCandidate))
                {
                    changed = true;
                }

                if (changed)
                {
                    _changeVersion++;
                }
            }

            if (changed)
            {
                NotifyChanged(true);
            }
        }

        /// <summary>
        /// Returns true only when the flag actually flipped. Locking fails quietly (false) when the
        /// entry is unknown, already in the requested state, has no number in the snapshot, or that
        /// number is not lockable.
        /// </summary>
        internal bool SetSequenceLocked(ClipboardEntry entry, bool locked)
        {
            if (entry == null)
            {
                return false;
            }

            bool changed = false;
            lock (_syncRoot)
            {
                ClipboardEntry target = _entries.Find(delegate(ClipboardEntry candidate)
                {
                    return object.ReferenceEquals(candidate, entry) ||
                           (candidate.Text == entry.Text && candidate.CapturedAtUtc == entry.CapturedAtUtc);
                });
                if (target == null || target.IsSequenceLocked == locked)
                {
                    return false;
                }

                if (locked)
                {
                    IList<QuickListEntry> snapshot = SequenceNumbering.BuildSnapshot(_entries, _entries.Count);
                    int? slot = null;
                    foreach (QuickListEntry item in snapshot)
                    {
                        if (item != null && object.ReferenceEquals(item.Entry, target))
                        {
                            slot = item.SequenceNumber;
                            break;
                        }
                    }

                    if (!slot.HasValue)
                    {
                        return false;
                    }

                    if (!SequenceNumbering.IsLockable(slot))
                    {
                        return false;
                    }

                    // The number the snapshot reports is written into the entry before locking, so
                    // the lock pins the number the user saw even if it was not yet stored.
                    target.SequenceNumber = slot.Value;
                }

                // Unlocking only clears the flag. The entry keeps its number, and no compaction
                // runs until a later change renumbers unlocked entries.
                target.IsSequenceLocked = locked;
                _changeVersion++;
                changed = true;
            }

            if (changed)
            {
                NotifyChanged(true);
            }

            return changed;
        }

        /// <summary>
        /// The argument must list exactly the unlocked, numbered entries, by reference, each once
        /// and in the new order. Missing, extra, locked or repeated entries throw before anything
        /// is modified. The entries are then renumbered in that order around locked numbers.
        /// </summary>
        internal bool ApplyUnlockedDisplayOrder(IList<ClipboardEntry> orderedUnlockedEntries)
        {
            if (orderedUnlockedEntries == null)
            {
                throw new ArgumentNullException("orderedUnlockedEntries");
            }

            bool changed = false;
            lock (_syncRoot)
            {
                List<ClipboardEntry> unlockedInDisplayOrder = GetUnlockedEntriesInDisplayOrder(_entries);
                if (orderedUnlockedEntries.Count != unlockedInDisplayOrder.Count)
                {
                    throw new InvalidOperationException("The reordered entry set is incomplete.");
                }

                HashSet<ClipboardEntry> expectedEntries = new HashSet<ClipboardEntry>(unlockedInDisplayOrder);
                List<ClipboardEntry> orderedEntries = new List<ClipboardEntry>();
                foreach (ClipboardEntry requestedEntry in orderedUnlockedEntries)
                {
                    ClipboardEntry entry = _entries.Find(delegate(ClipboardEntry candidate)
                    {
                        return object.ReferenceEquals(candidate, requestedEntry);
                    });
                    // expectedEntries.Remove fails on a second appearance of the same entry, so
                    // duplicates are caught even when the count matches.
                    if (entry == null || entry.IsSequenceLocked || !expectedEntries.Remove(entry))
                    {
                        throw new InvalidOperationException("The reordered entry set is invalid.");
                    }

                    orderedEntries.Add(entry);
                }

                if (expectedEntries.Count != 0)
                {
                    throw new InvalidOperationException("The reordered entry set is incomplete.");
                }

                // CompactUnlockedSequenceNumbers checks again against every unlocked entry in the
                // list and throws if the given order does not cover all of them.
                changed = CompactUnlockedSequenceNumbers(_entries, orderedEntries);
                if (changed)
                {
                    _changeVersion++;
                }
            }

            if (changed)
            {
                NotifyChanged(true);
            }

            return changed;
        }

        /// <summary>
        /// A changed cap and a trim each count as a change. Setting the same cap while already
        /// within bounds does nothing.
        /// </summary>
        internal void SetMaximumEntries(int maximumEntries)
        {
            int normalized = AppSettings.NormalizeMaximumHistoryEntries(maximumEntries);
            bool changed = false;
            lock (_syncRoot)
            {
                if (_maximumEntries != normalized)
                {
                    _maximumEntries = normalized;
                    changed = true;
                }

                // The newest unlocked entry (first in list order) is protected from trimming, so
                // lowering the cap never drops the latest copy.
                ClipboardEntry retained = _entries.Find(delegate(ClipboardEntry candidate)
                {
                    return candidate != null && !candidate.IsSequenceLocked;
                });
                if (TrimToMaximum(retained))
                {
                    changed = true;
                }

                if (changed)
                {
                    _changeVersion++;
                }
            }

            if (changed)
            {
                NotifyChanged(true);
            }
        }

        /// <summary>
        /// Empty or too long texts are rejected before the lock is taken. An accepted text either
        /// revives its existing entry or creates a new one at the front, takes the first unlocked
        /// number, and trims the list. Changed is always raised for an accepted text, even when
        /// nothing visible moved.
        /// </summary>
        internal AddEntryResult AddCopiedText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return AddEntryResult.IgnoredEmpty;
            }

            if (text.Length > MaximumTextLength)
            {
                return AddEntryResult.IgnoredTooLarge;
            }

            ClipboardEntry entry;
            lock (_syncRoot)
            {
                // Ordinal comparison, so texts that differ only in case or culture stay separate
                // entries.
                ClipboardEntry existing = _entries.Find(delegate(ClipboardEntry candidate)
                {
                    return string.Equals(candidate.Text, text, StringComparison.Ordinal);
                });

                if (existing != null)
                {
                    // Removes every entry with this text, including the one just found, so it can
                    // be reinserted at the front with no duplicates left. The existing object
                    // keeps its number and lock flag.
                    RemoveMatchingText(existing.Text);
                    existing.CapturedAtUtc = DateTime.UtcNow;
                    _entries.Insert(0, existing);
                    // Moves the entry to the front of the unlocked numbering. A locked existing
                    // entry keeps its locked number because this call does nothing for it.
                    PromoteToEarliestUnlockedSequenceSlotNoLock(existing);
                    entry = existing;
                }
                else
                {
                    // A new entry starts with no stored number. If the snapshot gives it none, the
                    // promotion below finds nothing to move, and numbering is left to the trim and
                    // to later changes.
                    entry = new ClipboardEntry { Text = text, CapturedAtUtc = DateTime.UtcNow };
                    _entries.Insert(0, entry);
                    PromoteToEarliestUnlockedSequenceSlotNoLock(entry);
                }

                // The entry just added is passed as retained, so a full history drops an older
                // unlocked entry instead of the new one.
                TrimToMaximum(entry);
                _changeVersion++;
            }

            NotifyChanged(true);
            return AddEntryResult.Added;
        }

        /// <summary>
        /// Works like reviving an existing text in AddCopiedText, but the entry is identified first
        /// by reference and then by text. If neither matches, the passed object itself is inserted
        /// into the history.
        /// </summary>
        internal void Promote(ClipboardEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Text))
            {
                return;
            }

            lock (_syncRoot)
            {
                ClipboardEntry stored = _entries.Find(delegate(ClipboardEntry candidate)
                {
                    return object.ReferenceEquals(candidate, entry);
                });
                if (stored == null)
                {
                    stored = _entries.Find(delegate(ClipboardEntry candidate)
                    {
                        return string.Equals(candidate.Text, entry.Text, StringComparison.Ordinal);
                    });
                }

                if (stored == null)
                {
                    stored = entry;
                }

                RemoveMatchingText(stored.Text);
                stored.CapturedAtUtc = DateTime.UtcNow;
                _entries.Insert(0, stored);
                PromoteToEarliestUnlockedSequenceSlotNoLock(stored);
                TrimToMaximum(stored);
                _changeVersion++;
            }

            NotifyChanged(true);
        }

        /// <summary>
        /// Moves the entry to the first place among unlocked numbered entries and renumbers them
        /// all. For example, with A1, B2, locked L3 and C4, promoting C gives C1, A2, L3, B4. The
        /// caller must hold _syncRoot.
        /// </summary>
        private bool PromoteToEarliestUnlockedSequenceSlotNoLock(ClipboardEntry targetEntry)
        {
            if (targetEntry == null || targetEntry.IsSequenceLocked)
            {
                return false;
            }

            List<ClipboardEntry> orderedUnlocked = GetUnlockedEntriesInDisplayOrder(_entries);
            int index = orderedUnlocked.IndexOf(targetEntry);
            if (index < 0)
            {
                return false;
            }

            if (index > 0)
            {
                orderedUnlocked.RemoveAt(index);
                orderedUnlocked.Insert(0, targetEntry);
            }

            return CompactUnlockedSequenceNumbers(_entries, orderedUnlocked);
        }

        /// <summary>
        /// Removal is by reference first, then by the first entry with the same text and capture
        /// time. The remaining unlocked entries are compacted so their numbers close the gap.
        /// </summary>
        internal void Remove(ClipboardEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            bool changed;
            lock (_syncRoot)
            {
                changed = _entries.Remove(entry);
                if (!changed)
                {
                    int index = _entries.FindIndex(delegate(ClipboardEntry candidate)
                    {
                        return candidate.Text == entry.Text &&
                               candidate.CapturedAtUtc == entry.CapturedAtUtc;
                    });
                    if (index >= 0)
                    {
                        _entries.RemoveAt(index);
                        changed = true;
                    }
                }

                if (changed)
                {
                    CompactUnlockedSequenceNumbers(_entries, GetUnlockedEntriesInDisplayOrder(_entries));
                    _changeVersion++;
                }
            }

            if (changed)
            {
                NotifyChanged(true);
            }
        }

        /// <summary>
        /// Changed is raised with no save scheduled, because the file is deleted directly. The
        /// pending timer is cancelled so it cannot rewrite the file afterwards. This deletes the
        /// file even when it could not be read at start.
        /// </summary>
        internal void Clear()
        {
            lock (_syncRoot)
            {
                _entries.Clear();
                _changeVersion++;
            }

            _saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            DeleteHistoryFile();
            NotifyChanged(false);
        }

        internal void SaveNow()
        {
            List<ClipboardEntry> snapshot;
            long version;
            lock (_syncRoot)
            {
                // Field-by-field copies let the serializer run outside _syncRoot without seeing
                // entries change while it writes.
                snapshot = _entries.ConvertAll(delegate(ClipboardEntry entry)
                {
                    return new ClipboardEntry
                    {
                        Text = entry.Text,
                        CapturedAtUtc = entry.CapturedAtUtc,
                        SequenceNumber = entry.SequenceNumber,
                        IsSequenceLocked = entry.IsSequenceLocked
                    };
                });
                version = _changeVersion;
            }

            lock (_persistenceSyncRoot)
            {
                lock (_syncRoot)
                {
                    // If the history changed after the copy was taken, this older copy is dropped,
                    // so it can never overwrite a newer state on disk.
                    if (version != _changeVersion)
                    {
                        return;
                    }
                }

                // An empty history removes the file instead of writing an empty list. A file that
                // could not be read at start is not removed: it still holds the stored history.
                if (snapshot.Count == 0)
                {
                    if (!_keepUnreadHistory)
                    {
                        DeleteHistoryFileCore();
                    }

                    return;
                }

                try
                {
                    // Writing to history.json.tmp first and then swapping it in means a failure
                    // mid-write leaves the previous file intact.
                    Directory.CreateDirectory(Path.GetDirectoryName(_historyPath));
                    string temporaryPath = _historyPath + ".tmp";
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(List<ClipboardEntry>));
                    using (FileStream stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        serializer.WriteObject(stream, snapshot);
                        stream.Flush();
                    }

                    if (File.Exists(_historyPath))
                    {
                        // The first save after an unreadable start keeps the old file as
                        // history.json.unread instead of deleting it.
                        string backupPath = _historyPath + (_keepUnreadHistory ? ".unread" : ".bak");
                        // File.Replace swaps the new file in and moves the old one to the backup
                        // path in one call. The .bak copy is deleted right away. The .unread copy
                        // is kept for the stored history that could not be read.
                        File.Replace(temporaryPath, _historyPath, backupPath, true);
                        if (!_keepUnreadHistory && File.Exists(backupPath))
                        {
                            File.Delete(backupPath);
                        }
                    }
                    else
                    {
                        // When there is no existing file, a plain move is enough and no backup is
                        // made.
                        File.Move(temporaryPath, _historyPath);
                    }

                    // Cleared only after a successful write, so a failed first save keeps
                    // protecting the unread file.
                    _keepUnreadHistory = false;
                }
                catch (Exception exception)
                {
                    // Save failures are logged and swallowed, so a timer tick never throws. The
                    // in-memory history stays as it was.
                    AppLog.Write("Failed to save clipboard history", exception);
                }
            }
        }

        /// <summary>
        /// Stops the timer first so no tick starts a competing save, then saves synchronously and
        /// releases the timer. A second call returns immediately.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            SaveNow();
            _saveTimer.Dispose();
        }

        /// <summary>
        /// Entries that are null, empty or too long are dropped. Invalid numbers are cleared, and
        /// locks without a lockable number are lifted. A load failure is logged, and whatever was
        /// read before the failure is kept; <paramref name="unread"/> then tells the store not to
        /// overwrite or remove the file it could not read.
        /// </summary>
        private static List<ClipboardEntry> LoadEntries(string path, int maximumEntries, out bool unread)
        {
            List<ClipboardEntry> entries = new List<ClipboardEntry>();
            unread = false;
            if (!File.Exists(path))
            {
                return entries;
            }

            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(List<ClipboardEntry>));
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // A file that holds something other than a list yields null here, and the
                    // history simply starts empty.
                    List<ClipboardEntry> loaded = serializer.ReadObject(stream) as List<ClipboardEntry>;
                    if (loaded != null)
                    {
                        foreach (ClipboardEntry entry in loaded)
                        {
                            if (entry != null && !string.IsNullOrEmpty(entry.Text) && entry.Text.Length <= MaximumTextLength)
                            {
                                // An invalid number takes the lock with it, because a lock without
                                // a number has no meaning.
                                if (entry.SequenceNumber.HasValue && !SequenceNumbering.IsValid(entry.SequenceNumber))
                                {
                                    entry.SequenceNumber = null;
                                    entry.IsSequenceLocked = false;
                                }

                                if (entry.IsSequenceLocked && !entry.SequenceNumber.HasValue)
                                {
                                    entry.IsSequenceLocked = false;
                                }

                                if (entry.IsSequenceLocked && !SequenceNumbering.IsLockable(entry.SequenceNumber))
                                {
                                    entry.IsSequenceLocked = false;
                                }

                                entries.Add(entry);
                            }
                        }
                    }
                }

                // When two entries carry the same number, the earlier one in the file keeps it.
                // The later one loses both its number and its lock.
                HashSet<int> occupied = new HashSet<int>();
                foreach (ClipboardEntry entry in entries)
                {
                    if (!entry.SequenceNumber.HasValue)
                    {
                        continue;
                    }

                    if (!occupied.Add(entry.SequenceNumber.Value))
                    {
                        entry.SequenceNumber = null;
                        entry.IsSequenceLocked = false;
                    }
                }

                // Enforces the same rule about number 1 that SetSequenceNumber applies after each
                // change.
                EnsureSequenceOnePresentNoLock(entries, null);

                // The newest unlocked entry survives trimming when the stored file holds more
                // entries than the current cap.
                ClipboardEntry retained = entries.Find(delegate(ClipboardEntry candidate)
                {
                    return candidate != null && !candidate.IsSequenceLocked;
                });
                TrimEntriesToMaximum(entries, maximumEntries, retained);
            }
            catch (Exception exception)
            {
                AppLog.Write("Failed to load clipboard history", exception);
                // Entries added before the exception are returned as loaded. The file itself is
                // left alone by SaveNow and by deletion on empty until a write succeeds.
                unread = true;
            }

            return entries;
        }

        /// <summary>
        /// Number 1 must belong to an unlocked entry. A locked holder of 1 is unlocked but keeps
        /// the number. If no entry holds 1, the first unlocked entry in list order other than
        /// excludedCandidate gets it, and excludedCandidate is used only when no such entry exists.
        /// Returns whether anything changed.
        /// </summary>
        private static bool EnsureSequenceOnePresentNoLock(IList<ClipboardEntry> entries, ClipboardEntry excludedCandidate)
        {
            if (entries == null || entries.Count == 0)
            {
                return false;
            }

            foreach (ClipboardEntry entry in entries)
            {
                if (entry != null && entry.SequenceNumber == 1)
                {
                    if (!entry.IsSequenceLocked)
                    {
                        return false;
                    }

                    entry.IsSequenceLocked = false;
                    return true;
                }
            }

            ClipboardEntry target = null;
            foreach (ClipboardEntry entry in entries)
            {
                if (entry != null && !entry.IsSequenceLocked && !object.ReferenceEquals(entry, excludedCandidate))
                {
                    target = entry;
                    break;
                }
            }

            if (target == null && excludedCandidate != null && !excludedCandidate.IsSequenceLocked)
            {
                target = excludedCandidate;
            }

            if (target == null)
            {
                return false;
            }

            target.SequenceNumber = 1;
            return true;
        }

        /// <summary>
        /// Removes all entries with this exact text. The caller must hold _syncRoot.
        /// </summary>
        private void RemoveMatchingText(string text)
        {
            _entries.RemoveAll(delegate(ClipboardEntry candidate)
            {
                return string.Equals(candidate.Text, text, StringComparison.Ordinal);
            });
        }

        private bool TrimToMaximum(ClipboardEntry retainedEntry)
        {
            return TrimEntriesToMaximum(_entries, _maximumEntries, retainedEntry);
        }

        /// <summary>
        /// Repeats until the list fits or only locked and retained entries are left. Each pass
        /// removes the unlocked, non-retained entry that sorts last: entries without a number
        /// first, then the highest number. For example, with a cap of 2 and A1, B2, C3 where A is
        /// retained, C is removed.
        /// </summary>
        private static bool TrimEntriesToMaximum(List<ClipboardEntry> entries, int maximumEntries, ClipboardEntry retainedEntry)
        {
            bool changed = false;
            while (entries.Count > maximumEntries)
            {
                List<QuickListEntry> snapshot = new List<QuickListEntry>(SequenceNumbering.BuildSnapshot(entries, entries.Count));
                // Numbered items come first in ascending order and unnumbered items last.
                // Unnumbered items compare equal to each other, and List.Sort is not stable, so
                // which of them goes first is not fixed.
                snapshot.Sort(delegate(QuickListEntry left, QuickListEntry right)
                {
                    if (!left.SequenceNumber.HasValue)
                    {
                        return right.SequenceNumber.HasValue ? 1 : 0;
                    }

                    if (!right.SequenceNumber.HasValue)
                    {
                        return -1;
                    }

                    return left.SequenceNumber.Value.CompareTo(right.SequenceNumber.Value);
                });

                ClipboardEntry trimTarget = null;
                for (int index = snapshot.Count - 1; index >= 0; index--)
                {
                    ClipboardEntry candidate = snapshot[index].Entry;
                    if (candidate != null && !candidate.IsSequenceLocked &&
                        !object.ReferenceEquals(candidate, retainedEntry))
                    {
                        trimTarget = candidate;
                        break;
                    }
                }

                if (trimTarget == null)
                {
                    break; // Only locked or retained entries remain.
                }

                entries.Remove(trimTarget);
                changed = true;
            }

            if (changed)
            {
                // Compacting once after all removals closes the gaps they left.
                CompactUnlockedSequenceNumbers(entries, GetUnlockedEntriesInDisplayOrder(entries));
            }

            return changed;
        }

        /// <summary>
        /// Lists the unlocked entries that the snapshot gives a number, sorted by that number.
        /// Locked entries and entries without a number are left out. This is the order the
        /// compaction and promotion code rearranges.
        /// </summary>
        private static List<ClipboardEntry> GetUnlockedEntriesInDisplayOrder(IList<ClipboardEntry> entries)
        {
            List<QuickListEntry> snapshot = new List<QuickListEntry>(SequenceNumbering.BuildSnapshot(entries, entries.Count));
            snapshot.Sort(delegate(QuickListEntry left, QuickListEntry right)
            {
                if (!left.SequenceNumber.HasValue)
                {
                    return right.SequenceNumber.HasValue ? 1 : 0;
                }

                if (!right.SequenceNumber.HasValue)
                {
                    return -1;
                }

                return left.SequenceNumber.Value.CompareTo(right.SequenceNumber.Value);
            });

            List<ClipboardEntry> unlocked = new List<ClipboardEntry>();
            foreach (QuickListEntry item in snapshot)
            {
                if (item == null || item.Entry == null)
                {
                    continue;
                }

                if (!item.SequenceNumber.HasValue || item.Entry.IsSequenceLocked)
                {
                    continue;
                }

                unlocked.Add(item.Entry);
            }

            return unlocked;
        }

        /// <summary>
        /// Gives the entries in orderedUnlockedEntries the numbers 1, 2, 3 and so on in that order,
        /// skipping every number a locked entry holds. The list must name each unlocked entry
        /// exactly once, otherwise it throws before any number is written. Returns whether any
        /// number changed.
        /// </summary>
        private static bool CompactUnlockedSequenceNumbers(
            IList<ClipboardEntry> entries,
            IList<ClipboardEntry> orderedUnlockedEntries)
        {
            if (entries == null)
            {
                throw new ArgumentNullException("entries");
            }

            if (orderedUnlockedEntries == null)
            {
                throw new ArgumentNullException("orderedUnlockedEntries");
            }

            HashSet<int> lockedSequenceNumbers = new HashSet<int>();
            HashSet<ClipboardEntry> unvisitedUnlocked = new HashSet<ClipboardEntry>();
            foreach (ClipboardEntry entry in entries)
            {
                if (entry == null)
                {
                    continue;
                }

                // A locked entry with an invalid number reserves nothing and is also not
                // renumbered.
                if (entry.IsSequenceLocked && SequenceNumbering.IsValid(entry.SequenceNumber))
                {
                    lockedSequenceNumbers.Add(entry.SequenceNumber.Value);
                }
                else if (!entry.IsSequenceLocked)
                {
                    unvisitedUnlocked.Add(entry);
                }
            }

            if (orderedUnlockedEntries.Count != unvisitedUnlocked.Count)
            {
                throw new InvalidOperationException("The unlocked entry set is incomplete.");
            }

            Dictionary<ClipboardEntry, int> assignments = new Dictionary<ClipboardEntry, int>();
            // Example: a lock on 2 and unlocked A, B, C in that order give A1, B3, C4.
            int nextNumber = 1;
            foreach (ClipboardEntry entry in orderedUnlockedEntries)
            {
                if (entry == null || !unvisitedUnlocked.Remove(entry))
                {
                    throw new InvalidOperationException("The unlocked entry set is invalid.");
                }

                while (nextNumber <= MaximumSequenceNumber &&
                       lockedSequenceNumbers.Contains(nextNumber))
                {
                    nextNumber++;
                }

                if (nextNumber > MaximumSequenceNumber)
                {
                    throw new InvalidOperationException("The sequence number range is exhausted.");
                }

                assignments.Add(entry, nextNumber);
                nextNumber++;
            }

            if (unvisitedUnlocked.Count != 0)
            {
                throw new InvalidOperationException("The unlocked entry set is incomplete.");
            }

            bool changed = false;
            // Numbers are written only after the whole order has been validated, so a throw above
            // leaves every entry unchanged.
            foreach (KeyValuePair<ClipboardEntry, int> assignment in assignments)
            {
                if (assignment.Key.SequenceNumber != assignment.Value)
                {
                    assignment.Key.SequenceNumber = assignment.Value;
                    changed = true;
                }
            }

            return changed;
        }

        private void NotifyChanged(bool scheduleSave)
        {
            if (scheduleSave)
            {
                // Each call restarts the 350 ms countdown with no period, so only the last change
                // in a quick series leads to a save.
                _saveTimer.Change(350, Timeout.Infinite);
            }

            EventHandler handler = Changed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. SaveNow handles its own locking and logs its own errors.
        /// </summary>
        private void SaveTimerTick(object state)
        {
            SaveNow();
        }

        /// <summary>
        /// Takes the persistence lock so a deletion cannot interleave with a save that is running.
        /// </summary>
        private void DeleteHistoryFile()
        {
            lock (_persistenceSyncRoot)
            {
                DeleteHistoryFileCore();
            }
        }

        /// <summary>
        /// Removes history.json and the .tmp and .bak files. A .unread file kept after a failed
        /// load is left in place. Errors are logged, not thrown.
        /// </summary>
        private void DeleteHistoryFileCore()
        {
            try
            {
                if (File.Exists(_historyPath))
                {
                    File.Delete(_historyPath);
                }

                string temporaryPath = _historyPath + ".tmp";
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }

                string backupPath = _historyPath + ".bak";
                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }
            }
            catch (Exception exception)
            {
                AppLog.Write("Failed to clear clipboard history file", exception);
            }
        }
    }
}
