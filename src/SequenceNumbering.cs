using System;
using System.Collections.Generic;

namespace QuickClipboard
{
    /// <summary>
    /// The numbering rules shared by the history store, the history window, the compact list and
    /// the paste popup, so every view shows the same number for the same entry.
    /// </summary>
    internal static class SequenceNumbering
    {
        private const int MaximumSequenceNumber = 9999999;

        /// <summary>
        /// The same range HistoryStore accepts when it loads or sets a number.
        /// </summary>
        internal static bool IsValid(int? sequenceNumber)
        {
            return sequenceNumber.HasValue && sequenceNumber.Value >= 0 && sequenceNumber.Value <= MaximumSequenceNumber;
        }

        /// <summary>
        /// 0 and 1 are left out because they always follow the newest copies; pinning them would
        /// stop new text from reaching the first numbers.
        /// </summary>
        internal static bool IsLockable(int? sequenceNumber)
        {
            return IsValid(sequenceNumber) && sequenceNumber.Value != 0 && sequenceNumber.Value != 1;
        }

        /// <summary>
        /// Gives every entry its effective number in list order: a valid stored number stays with
        /// the first entry that holds it, and every other entry takes the lowest free number from 1.
        /// The numbers are worked out over the whole list before it is cut to maximum, so a number
        /// means the same entry however many entries a view shows.
        /// </summary>
        internal static IList<QuickListEntry> BuildSnapshot(IList<ClipboardEntry> entries, int maximum)
        {
            var result = new List<QuickListEntry>();
            if (entries == null)
            {
                return result;
            }

            var used = new HashSet<int>();
            foreach (ClipboardEntry entry in entries)
            {
                if (entry != null && IsValid(entry.SequenceNumber))
                {
                    used.Add(entry.SequenceNumber.Value);
                }
            }

            var assigned = new HashSet<int>();
            int nextSequenceNumber = 1;
            foreach (ClipboardEntry entry in entries)
            {
                if (entry == null)
                {
                    continue;
                }

                int? sequenceNumber = IsValid(entry.SequenceNumber) && assigned.Add(entry.SequenceNumber.Value)
                    ? entry.SequenceNumber
                    : null;
                result.Add(new QuickListEntry(entry, sequenceNumber));
            }

            for (int index = 0; index < result.Count; index++)
            {
                if (result[index].SequenceNumber.HasValue)
                {
                    continue;
                }

                while (used.Contains(nextSequenceNumber) || assigned.Contains(nextSequenceNumber))
                {
                    nextSequenceNumber++;
                }

                result[index] = new QuickListEntry(result[index].Entry, nextSequenceNumber);
                assigned.Add(nextSequenceNumber);
                nextSequenceNumber++;
            }

            int count = Math.Min(Math.Max(maximum, 0), result.Count);
            return result.GetRange(0, count);
        }

        /// <summary>
        /// The snapshot ordered by number for the lists the user reads, numberless entries last;
        /// entries keep their list order among equals.
        /// </summary>
        internal static IList<QuickListEntry> BuildDisplaySnapshot(IList<ClipboardEntry> entries, int maximum)
        {
            var ordered = new List<QuickListEntry>(BuildSnapshot(entries, int.MaxValue));
            var positions = new Dictionary<QuickListEntry, int>();
            for (int index = 0; index < ordered.Count; index++)
            {
                positions[ordered[index]] = index;
            }

            ordered.Sort(delegate(QuickListEntry left, QuickListEntry right)
            {
                int? leftNumber = left.SequenceNumber;
                int? rightNumber = right.SequenceNumber;
                if (leftNumber.HasValue != rightNumber.HasValue)
                {
                    return leftNumber.HasValue ? -1 : 1;
                }

                int comparison = leftNumber.HasValue ? leftNumber.Value.CompareTo(rightNumber.Value) : 0;
                return comparison != 0 ? comparison : positions[left].CompareTo(positions[right]);
            });

            int count = Math.Min(Math.Max(maximum, 0), ordered.Count);
            return ordered.GetRange(0, count);
        }
    }
}
