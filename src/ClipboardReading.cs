namespace QuickClipboard
{
    /// <summary>
    /// The outcome of one clipboard read. Busy and TimedOut are worth a retry; NoText means the
    /// clipboard holds something that is not text, which is not captured.
    /// </summary>
    internal enum ClipboardReadStatus
    {
        Text,
        NoText,
        Busy,
        TimedOut,
        Error
    }

    /// <summary>
    /// Reads the clipboard for the capture service, so the service can be driven without the real
    /// clipboard.
    /// </summary>
    internal interface IClipboardSnapshotReader
    {
        ClipboardReadAttempt Read(uint sequenceNumber);
    }

    /// <summary>
    /// Supplies the clipboard sequence number the capture service compares to notice changes.
    /// </summary>
    internal interface IClipboardSequenceProvider
    {
        uint GetCurrentSequence();
    }

    /// <summary>
    /// A mutable result holder for one clipboard read: Status tells whether Text and Format are
    /// meaningful, and ErrorType and ErrorCode describe a failed read.
    /// </summary>
    internal sealed class ClipboardReadAttempt
    {
        internal ClipboardReadStatus Status;
        internal string Text;
        internal string Format;
        internal int FormatCount;
        internal string ErrorType;
        internal int ErrorCode;
    }

    /// <summary>
    /// Reads the Windows clipboard sequence number, which the system increments whenever the
    /// clipboard content changes; comparing two readings detects a change without opening the
    /// clipboard.
    /// </summary>
    internal sealed class NativeClipboardSequenceProvider : IClipboardSequenceProvider
    {
        public uint GetCurrentSequence()
        {
            // The value is a uint counter and can wrap around, so callers should compare readings
            // only for inequality, not with greater or less than.
            return NativeMethods.GetClipboardSequenceNumber();
        }
    }
}
