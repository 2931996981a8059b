/*
 * Records that a paste gesture has already been used. Consume stores the trigger key.
 * ShouldSuppressKeyDown then swallows further V or trigger key-downs. ResetIfReleased clears the
 * latch only after control, V and the trigger key are all up, so holding the chord cannot paste
 * twice.
 */
namespace QuickClipboard
{
    /// <summary>Latches one paste for ctrl+v repeated while QuickClip still owns a paste gesture.</summary>
    internal sealed class PasteGestureRepeatGuard
    {
        private bool _consumed;
        private int _triggerVirtualKey;

        internal bool IsConsumed
        {
            get { return _consumed; }
        }

        internal int TriggerVirtualKey
        {
            get { return _triggerVirtualKey; }
        }

        internal void Consume(int triggerVirtualKey)
        {
            _consumed = true;
            _triggerVirtualKey = triggerVirtualKey;
        }

        internal bool ShouldSuppressKeyDown(int virtualKey)
        {
            // A stored trigger key of zero means none was recorded, so only V is suppressed.
            return _consumed
                && (virtualKey == NativeMethods.VK_V || (_triggerVirtualKey != 0 && virtualKey == _triggerVirtualKey));
        }

        internal bool ResetIfReleased(bool controlDown, bool vDown, bool triggerDown)
        {
            // Returns false while nothing is latched or any key is still held, which leaves the
            // latch in place.
            if (!_consumed || controlDown || vDown || triggerDown)
            {
                return false;
            }

            Reset();
            return true;
        }

        internal void Reset()
        {
            _consumed = false;
            _triggerVirtualKey = 0;
        }
    }
}
