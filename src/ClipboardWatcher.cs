namespace QuickClipboard
{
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
