/*
 * Tests check which keys the hook swallows and which events it raises for Ctrl+V with a digit, a
 * long Ctrl+V, other keys that end the gesture, Ctrl+C with its lock menu, and
 * PasteGestureRepeatGuard on its own. Each test gets a new instance: the constructor shows a
 * foreground window, builds the hook with a predicate that reads _canHandle, wires every event to
 * a log, and takes the private _callback delegate by reflection. Press and Release go through
 * Send, which calls that delegate directly with a marshalled KBDLLHOOKSTRUCT, so no real keyboard
 * input is involved.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QuickClipboard.Tests
{
    /// <summary>
    /// Drives KeyboardHook through its own hook procedure with KBDLLHOOKSTRUCT input, as the
    /// system calls it, while a window of this process is the foreground target.
    /// </summary>
    public sealed class KeyboardHookTests : IDisposable
    {
        private const int VK_A = 0x41;
        private const int VK_2 = 0x32;
        private const int VK_3 = 0x33;

        private readonly Form _target = new Form { ShowInTaskbar = false };
        private readonly List<string> _events = new List<string>();
        private readonly List<QuickSelectEventArgs> _selections = new List<QuickSelectEventArgs>();
        /// <summary>
        /// Read through a lambda on each call, so a test can swap it after the hook is built.
        /// </summary>
        private Func<bool> _canHandle = () => true;
        private readonly KeyboardHook _hook;
        private readonly NativeMethods.LowLevelKeyboardProc _procedure;

        public KeyboardHookTests()
        {
            _target.Show();
            // DoEvents lets the form finish showing before it is made the foreground window, which
            // the menu and selection events report as their target.
            Application.DoEvents();
            NativeMethods.SetForegroundWindow(_target.Handle);
            _hook = new KeyboardHook(() => _canHandle());
            _hook.Enabled = true;
            _hook.ChordStarted += delegate { _events.Add("chord"); };
            _hook.OpenMenuRequested += delegate(object sender, OpenMenuEventArgs args) { _events.Add("menu"); Assert.Equal(_target.Handle, args.TargetWindow); };
            _hook.QuickSelectRequested += delegate(object sender, QuickSelectEventArgs args) { _selections.Add(args); };
            _hook.DismissRequested += delegate { _events.Add("dismiss"); };
            _hook.CopyChordStarted += delegate { _events.Add("copy"); };
            _hook.CopyLockMenuRequested += delegate { _events.Add("lockmenu"); };
            // Calling the stored delegate runs the same procedure the system would call.
            _procedure = (NativeMethods.LowLevelKeyboardProc)typeof(KeyboardHook)
                .GetField("_callback", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(_hook);
        }

        public void Dispose()
        {
            _hook.Dispose();
            _target.Dispose();
        }

        [Fact]
        public void CtrlVAndADigitSelectThatNumberAndTheHeldKeysCannotPasteAgain()
        {
            // The program's own replayed input passes untouched.
            Assert.False(Press(NativeMethods.VK_V, NativeMethods.LLKHF_INJECTED));
            Assert.False(Press(NativeMethods.VK_V, 0, NativeMethods.InjectionMarker));

            // Ctrl alone passes through; V then starts the chord and 3 selects entry 3, both
            // swallowed.
            Assert.False(Press(NativeMethods.VK_LCONTROL));
            Assert.True(Press(NativeMethods.VK_V));
            Assert.True(Press(VK_3));
            QuickSelectEventArgs selection = Assert.Single(_selections);
            Assert.Equal(3, selection.Digit);
            Assert.Equal(VK_3, selection.TriggerVirtualKey);
            Assert.Equal(_target.Handle, selection.TargetWindow);
            Assert.False(selection.UseMenuSnapshot);
            // "dismiss" follows the selection, closing the pending gesture.
            Assert.Equal(new[] { "chord", "dismiss" }, _events);

            // Auto-repeat and a fresh V while Ctrl is still held are swallowed, not pasted again.
            Assert.True(Press(VK_3));
            // All key events for V and 3 stay swallowed while Ctrl is down; only the Ctrl release
            // passes, after which the gesture is over.
            Assert.True(Release(NativeMethods.VK_V));
            Assert.True(Press(NativeMethods.VK_V));
            Assert.True(Release(NativeMethods.VK_V));
            Assert.True(Release(VK_3));
            Assert.False(Release(NativeMethods.VK_LCONTROL));
            Assert.False(_hook.GestureActive);

            // The right Ctrl key works too, and a keypad digit counts like a top-row one:
            // VK_NUMPAD0 + 7 gives digit 7.
            Press(NativeMethods.VK_RCONTROL);
            Assert.True(Press(NativeMethods.VK_V));
            Assert.True(Press(NativeMethods.VK_NUMPAD0 + 7));
            Assert.Equal(7, _selections[1].Digit);
        }

        [Fact]
        public void ALongCtrlVOpensTheMenuWhenVIsReleasedAndTheTimerPathUsesTheMenuList()
        {
            Press(NativeMethods.VK_LCONTROL);
            Press(NativeMethods.VK_V);
            // V is held past LongPressMilliseconds, with 30 ms of margin, so its release opens the
            // menu.
            Thread.Sleep(KeyboardHook.LongPressMilliseconds + 30);
            Assert.True(Release(NativeMethods.VK_V));
            Assert.Equal(new[] { "chord", "menu" }, _events);
            Assert.True(_hook.MenuActive);
            // Ctrl is still down here, so the next V press starts a new gesture.
            _hook.CloseMenuSession();

            // The long-press timer opens the menu while V is held; a digit then picks from it.
            Assert.True(Press(NativeMethods.VK_V));
            // Called directly as the timer would; the digit that follows picks from the menu list,
            // shown by UseMenuSnapshot.
            Assert.True(_hook.TryOpenLongPressMenu());
            Assert.True(Press(VK_2));
            Assert.True(Assert.Single(_selections).UseMenuSnapshot);
        }

        [Theory]
        [InlineData(NativeMethods.VK_ESCAPE, true)]
        [InlineData(VK_A, false)]
        [InlineData(NativeMethods.VK_LSHIFT, false)]
        public void EscapeOrAnotherKeyEndsThePendingPaste(int key, bool swallowed)
        {
            Press(NativeMethods.VK_LCONTROL);
            Press(NativeMethods.VK_V);
            // Escape is swallowed while A and Shift reach the target; either way the gesture ends
            // with "dismiss".
            Assert.Equal(swallowed, Press(key));
            Assert.Equal(new[] { "chord", "dismiss" }, _events);
            Assert.False(_hook.GestureActive);
            // After that a digit is an ordinary key, while V's release stays swallowed, matching
            // its swallowed press.
            Assert.False(Press(VK_3));
            Assert.Empty(_selections);
            Assert.True(Release(NativeMethods.VK_V));
        }

        [Fact]
        public void CtrlVIsLeftAloneWhenTheShortcutCannotBeHandled()
        {
            _canHandle = () => false;
            Press(NativeMethods.VK_LCONTROL);
            // With the predicate false, V passes through.
            Assert.False(Press(NativeMethods.VK_V));
            Release(NativeMethods.VK_V);

            // A predicate that throws is treated like false: V passes and no event is raised.
            _canHandle = () => { throw new InvalidOperationException("history unavailable"); };
            Assert.False(Press(NativeMethods.VK_V));
            Assert.Empty(_events);
        }

        [Fact]
        public void HeldCtrlCOffersTheLockMenuOncePerPressAndEscapeClosesIt()
        {
            Press(NativeMethods.VK_LCONTROL);
            // C presses reach the target; the second one raises no second "copy", as the log holds
            // only one.
            Assert.False(Press(NativeMethods.VK_C));
            Assert.False(Press(NativeMethods.VK_C));
            // The menu opens once per press; a second call returns false.
            Assert.True(_hook.TryOpenCopyLockMenu(true));
            Assert.False(_hook.TryOpenCopyLockMenu(true));
            Assert.True(_hook.MenuActive);
            Assert.True(Press(NativeMethods.VK_ESCAPE));
            Assert.False(_hook.MenuActive);
            Assert.Equal(new[] { "copy", "lockmenu", "dismiss" }, _events);

            // A target that changed cancels the offer for the rest of the press.
            Release(NativeMethods.VK_C);
            Press(NativeMethods.VK_C);
            // After a false call the offer is gone: a later true call in the same press fails too.
            Assert.False(_hook.TryOpenCopyLockMenu(false));
            Assert.False(_hook.TryOpenCopyLockMenu(true));
        }

        [Fact]
        public void RepeatGuardHoldsVAndTheTriggerUntilCtrlVAndTheTriggerAreAllUp()
        {
            var guard = new PasteGestureRepeatGuard();
            // A new guard suppresses nothing, and resetting it reports false since nothing was
            // consumed.
            Assert.False(guard.ShouldSuppressKeyDown(NativeMethods.VK_V));
            Assert.False(guard.ResetIfReleased(false, false, false));

            // Consuming with trigger 3 holds back V and 3 but not other keys such as 2.
            guard.Consume(VK_3);
            Assert.True(guard.ShouldSuppressKeyDown(NativeMethods.VK_V));
            Assert.True(guard.ShouldSuppressKeyDown(VK_3));
            Assert.False(guard.ShouldSuppressKeyDown(VK_2));
            // Reset succeeds only when all three flags are false; any one still true keeps the
            // guard consumed.
            Assert.False(guard.ResetIfReleased(true, false, false));
            Assert.False(guard.ResetIfReleased(false, true, false));
            Assert.False(guard.ResetIfReleased(false, false, true));
            Assert.True(guard.ResetIfReleased(false, false, false));
            Assert.False(guard.IsConsumed);

            // A menu pick has no trigger digit; only V stays held back.
            guard.Consume(0);
            Assert.True(guard.ShouldSuppressKeyDown(NativeMethods.VK_V));
            Assert.False(guard.ShouldSuppressKeyDown(0));
        }

        private bool Press(int virtualKey, uint flags = 0, IntPtr extraInfo = default(IntPtr))
        {
            return Send(NativeMethods.WM_KEYDOWN, virtualKey, flags, extraInfo);
        }

        private bool Release(int virtualKey)
        {
            return Send(NativeMethods.WM_KEYUP, virtualKey, 0x80, IntPtr.Zero);
        }

        /// <summary>True when the procedure swallowed the key (returned 1).</summary>
        private bool Send(int message, int virtualKey, uint flags, IntPtr extraInfo)
        {
            var data = new NativeMethods.KBDLLHOOKSTRUCT
            {
                vkCode = (uint)virtualKey,
                flags = flags,
                dwExtraInfo = extraInfo
            };
            // The procedure reads its data through a pointer, so the struct is copied into
            // unmanaged memory, which the finally block frees even if the procedure throws.
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.KBDLLHOOKSTRUCT)));
            try
            {
                Marshal.StructureToPtr(data, buffer, false);
                // Code 0 with the message in wParam and the struct pointer in lParam, as a
                // low-level keyboard hook receives them; a result of 1 means swallowed, anything
                // else passed on.
                return _procedure(0, new IntPtr(message), buffer) == new IntPtr(1);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
