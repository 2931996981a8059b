/*
 * Immutable event payloads that carry a clipboard entry with its sequence or lock change, a
 * reordered entry list, settings values or a pause flag to event subscribers, each filling its
 * properties once in the constructor and exposing them read-only through private setters.
 */
using System;
using System.Collections.Generic;

namespace QuickClipboard
{
    internal sealed class HistoryEntryEventArgs : EventArgs
    {
        /// <summary>
        /// No null check is made, so Entry is null whenever the caller passes null.
        /// </summary>
        internal HistoryEntryEventArgs(ClipboardEntry entry)
        {
            Entry = entry;
        }

        internal ClipboardEntry Entry { get; private set; }
    }

    internal sealed class SequenceNumberChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The number is stored as given with no range check, so zero or negative values reach
        /// handlers unchanged.
        /// </summary>
        internal SequenceNumberChangedEventArgs(ClipboardEntry entry, int sequenceNumber)
        {
            Entry = entry;
            SequenceNumber = sequenceNumber;
        }

        internal ClipboardEntry Entry { get; private set; }

        internal int SequenceNumber { get; private set; }
    }

    internal sealed class SequenceLockChangedEventArgs : EventArgs
    {
        internal SequenceLockChangedEventArgs(ClipboardEntry entry, bool locked)
        {
            Entry = entry;
            Locked = locked;
        }

        internal ClipboardEntry Entry { get; private set; }

        internal bool Locked { get; private set; }
    }

    internal sealed class HistoryOrderChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The list is kept by reference, not copied, so later changes the sender makes to it show
        /// through OrderedUnlockedEntries.
        /// </summary>
        internal HistoryOrderChangedEventArgs(IList<ClipboardEntry> orderedUnlockedEntries)
        {
            OrderedUnlockedEntries = orderedUnlockedEntries;
        }

        internal IList<ClipboardEntry> OrderedUnlockedEntries { get; private set; }
    }

    internal sealed class AppSettingsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// None of the four values is validated; null strings and any integer pass through to
        /// handlers as given.
        /// </summary>
        internal AppSettingsChangedEventArgs(int maximumHistoryEntries, string language, string customLogoFileName, string theme)
        {
            MaximumHistoryEntries = maximumHistoryEntries;
            Language = language;
            CustomLogoFileName = customLogoFileName;
            Theme = theme;
        }

        internal int MaximumHistoryEntries { get; private set; }

        internal string Language { get; private set; }

        internal string CustomLogoFileName { get; private set; }

        internal string Theme { get; private set; }
    }

    internal sealed class PauseChangedEventArgs : EventArgs
    {
        internal PauseChangedEventArgs(bool paused)
        {
            Paused = paused;
        }

        internal bool Paused { get; private set; }
    }
}
