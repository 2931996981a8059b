/*
 * Installs a global low-level keyboard hook that runs paste and copy gestures in a small state
 * machine. When the shortcut predicate allows it, a plain Ctrl+V is swallowed and a paste session
 * begins. Releasing V early replays the system paste. Holding it past the long-press time opens a
 * menu, and a digit pressed while Ctrl and V are held requests a quick select. A fresh Ctrl+C is
 * passed through but remembered so a caller can later open a copy-lock menu. The state, the
 * held-key set and the swallowed-key set are shared by the hook callback and the internal methods
 * the UI calls, and all results reach the UI through events raised synchronously inside the
 * callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;

namespace QuickClipboard
{
    /// <summary>
    /// Carries the foreground window and its focused window captured when a gesture began, so a
    /// menu can act on that target rather than on whatever holds focus later.
    /// </summary>
    internal sealed class OpenMenuEventArgs : EventArgs
    {
        internal OpenMenuEventArgs(IntPtr targetWindow, IntPtr focusWindow)
        {
            TargetWindow = targetWindow;
            FocusWindow = focusWindow;
        }

        internal IntPtr TargetWindow { get; private set; }
        internal IntPtr FocusWindow { get; private set; }
    }

    /// <summary>
    /// Describes a quick-select request: Digit is 0–9 from the top row or the numpad,
    /// TriggerVirtualKey is the digit key that caused it, and UseMenuSnapshot is true only when the
    /// digit came while the long-press menu was already shown.
    /// </summary>
    internal sealed class QuickSelectEventArgs : EventArgs
    {
        internal QuickSelectEventArgs(
            int digit,
            int triggerVirtualKey,
            IntPtr targetWindow,
            IntPtr focusWindow,
            bool useMenuSnapshot)
        {
            Digit = digit;
            TriggerVirtualKey = triggerVirtualKey;
            TargetWindow = targetWindow;
            FocusWindow = focusWindow;
            UseMenuSnapshot = useMenuSnapshot;
        }

        internal int Digit { get; private set; }
        internal int TriggerVirtualKey { get; private set; }
        internal IntPtr TargetWindow { get; private set; }
        internal IntPtr FocusWindow { get; private set; }
        internal bool UseMenuSnapshot { get; private set; }
    }

    /// <summary>
    /// Keeps one hook for its lifetime; Dispose removes it, and after that no events are raised.
    /// </summary>
    internal sealed class KeyboardHook : IDisposable
    {
        /// <summary>
        /// Minimum time in milliseconds between the swallowed V press and its release for
        /// FinishSuppressedVKey to open the menu instead of replaying a paste.
        /// </summary>
        internal const int LongPressMilliseconds = 520;
        internal const int CopyLongPressMilliseconds = 360;

        /// <summary>
        /// Paste-gesture session state; only PendingV and MenuShown make the callback treat digits,
        /// Escape and other keys as part of the gesture.
        /// </summary>
        private enum SessionState
        {
            Idle,
            /// <summary>
            /// Ctrl+V was swallowed and it is not yet known whether this is a short press (replay
            /// paste) or a long press (menu).
            /// </summary>
            PendingV,
            MenuShown,
            /// <summary>
            /// The gesture has been finished or cancelled, but the swallowed V is still expected to
            /// come up; its release returns the state to Idle without replaying.
            /// </summary>
            ConsumedAwaitVUp
        }

        /// <summary>
        /// Kept in a field so the delegate passed to native code stays reachable and is not
        /// garbage-collected while the hook is installed.
        /// </summary>
        private readonly NativeMethods.LowLevelKeyboardProc _callback;
        /// <summary>
        /// Keys whose key-down was swallowed; their auto-repeats and their key-up are swallowed
        /// too, so the target never sees half a keystroke.
        /// </summary>
        private readonly HashSet<int> _suppressedKeys = new HashSet<int>();
        /// <summary>
        /// Keys currently held, built only from non-injected events, so keystrokes this class
        /// replays never count as physical presses.
        /// </summary>
        private readonly HashSet<int> _physicalKeysDown = new HashSet<int>();
        private readonly Func<bool> _canHandleShortcut;
        private readonly PasteGestureRepeatGuard _pasteRepeatGuard = new PasteGestureRepeatGuard();
        private IntPtr _hookHandle;
        private bool _disposed;
        private bool _enabled;
        private bool _menuVisible;
        private SessionState _state;
        private IntPtr _targetWindow;
        private IntPtr _focusWindow;
        /// <summary>
        /// Environment.TickCount at the moment the paste session started; read by
        /// ElapsedMilliseconds.
        /// </summary>
        private int _startedTick;
        /// <summary>
        /// True from a fresh plain Ctrl+C until C is released, another non-modifier key is pressed,
        /// or the copy-lock menu opens.
        /// </summary>
        private bool _copyChordPending;
        private bool _copyLockMenuVisible;
        private IntPtr _copyTargetWindow;
        private IntPtr _copyFocusWindow;

        internal event EventHandler ChordStarted;
        internal event EventHandler CopyChordStarted;
        internal event EventHandler CopyChordReleased;
        internal event EventHandler<OpenMenuEventArgs> OpenMenuRequested;
        internal event EventHandler<OpenMenuEventArgs> CopyLockMenuRequested;
        internal event EventHandler<QuickSelectEventArgs> QuickSelectRequested;
        internal event EventHandler DismissRequested;
        internal event EventHandler PhysicalKeyReleased;

        /// <summary>
        /// Installs the hook right away; the predicate is asked on every plain Ctrl+V to decide
        /// whether that press may start a clipboard-history session.
        /// </summary>
        internal KeyboardHook(Func<bool> canHandleShortcut)
        {
            _canHandleShortcut = canHandleShortcut;
            _callback = HookCallback;
            // Thread id 0 with WH_KEYBOARD_LL makes the hook global, covering keyboard input for
            // every application on the desktop.
            _hookHandle = NativeMethods.SetWindowsHookEx(
                NativeMethods.WH_KEYBOARD_LL,
                _callback,
                NativeMethods.GetModuleHandle(null),
                0);
            // A zero handle means installation failed; the Win32Exception carries the last Win32
            // error code.
            if (_hookHandle == IntPtr.Zero)
            {
                throw new Win32Exception(
                    Marshal.GetLastWin32Error(),
                    "无法注册全局键盘快捷键。");
            }
        }

        internal bool Enabled
        {
            get { return _enabled; }
            // Disabling moves any active session to ConsumedAwaitVUp instead of Idle, so a V still
            // held down is released quietly with no replayed paste, and it clears both menus and
            // the repeat guard before asking the UI to dismiss.
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                if (!value)
                {
                    if (_state != SessionState.Idle)
                    {
                        _state = SessionState.ConsumedAwaitVUp;
                    }
                    _menuVisible = false;
                    _copyChordPending = false;
                    _copyLockMenuVisible = false;
                    _pasteRepeatGuard.Reset();
                    RaiseDismiss();
                }
            }
        }

        internal bool MenuActive
        {
            get { return _menuVisible || _copyLockMenuVisible; }
        }

        /// <summary>
        /// True while a paste session is pending or showing its menu, or while a copy chord or
        /// copy-lock menu is active; ConsumedAwaitVUp alone does not count.
        /// </summary>
        internal bool GestureActive
        {
            get
            {
                return _state == SessionState.PendingV ||
                    _state == SessionState.MenuShown ||
                    _menuVisible ||
                    _copyChordPending ||
                    _copyLockMenuVisible;
            }
        }

        /// <summary>
        /// A trigger of 0 means no digit triggered the gesture, so only V is checked; for example,
        /// after ConsumeMenuSelection the guard holds trigger 0.
        /// </summary>
        internal bool AreChordKeysReleased(int triggerVirtualKey)
        {
            return !_physicalKeysDown.Contains(NativeMethods.VK_V) &&
                (triggerVirtualKey == 0 || !_physicalKeysDown.Contains(triggerVirtualKey));
        }

        /// <summary>
        /// Only a MenuShown session is moved to ConsumedAwaitVUp; a PendingV session is left alone
        /// so its V release can still replay or open the menu.
        /// </summary>
        internal void CloseMenuSession()
        {
            _menuVisible = false;
            if (_state == SessionState.MenuShown)
            {
                _state = SessionState.ConsumedAwaitVUp;
            }
        }

        /// <summary>
        /// Marks the paste gesture as used by a menu choice, so holding Ctrl+V does not start
        /// another one, and clears the guard at once if the keys are already up.
        /// </summary>
        internal void ConsumeMenuSelection()
        {
            // 0 is passed as the trigger key because a menu click has no digit key that has to be
            // released.
            _pasteRepeatGuard.Consume(0);
            _menuVisible = false;
            if (_state != SessionState.Idle)
            {
                _state = SessionState.ConsumedAwaitVUp;
            }
            ResetConsumedPasteGestureIfReleased();
        }

        internal void CloseCopyLockMenuSession()
        {
            _copyChordPending = false;
            _copyLockMenuVisible = false;
        }

        /// <summary>
        /// Cancels the paste and copy gestures without replaying the swallowed paste, since a click
        /// elsewhere means the user abandoned the shortcut.
        /// </summary>
        internal void HandleOutsidePointerInput()
        {
            if (_state == SessionState.PendingV || _state == SessionState.MenuShown)
            {
                _state = SessionState.ConsumedAwaitVUp;
            }

            _menuVisible = false;
            _copyChordPending = false;
            _copyLockMenuVisible = false;
            RaiseDismiss();
        }

        /// <summary>
        /// Lets a caller open the menu while V is still held; it does not check elapsed time
        /// itself, so the caller decides when the hold has lasted long enough.
        /// </summary>
        internal bool TryOpenLongPressMenu()
        {
            if (!_enabled || _state != SessionState.PendingV)
            {
                return false;
            }

            if (!IsPhysicalControlDown() || !_physicalKeysDown.Contains(NativeMethods.VK_V))
            {
                return false;
            }

            // If the foreground or focused window changed since Ctrl+V, the session is dropped
            // rather than showing a menu for the wrong target.
            if (!IsCapturedTargetCurrent())
            {
                _state = SessionState.ConsumedAwaitVUp;
                _menuVisible = false;
                RaiseDismiss();
                return false;
            }

            ShowLongPressMenu();
            return true;
        }

        internal bool TryOpenCopyLockMenu()
        {
            return TryOpenCopyLockMenu(IsCopyTargetCurrent());
        }

        /// <summary>
        /// Succeeds only while the copy chord is pending and both Ctrl and C are still held with
        /// the target unchanged; any failed check also ends the pending chord, so a second call
        /// cannot succeed.
        /// </summary>
        internal bool TryOpenCopyLockMenu(bool targetCurrent)
        {
            if (!_enabled || !_copyChordPending)
            {
                return false;
            }

            if (!IsPhysicalControlDown() ||
                !_physicalKeysDown.Contains(NativeMethods.VK_C) ||
                !targetCurrent)
            {
                _copyChordPending = false;
                return false;
            }

            _copyChordPending = false;
            _copyLockMenuVisible = true;
            RaiseCopyLockMenu(_copyTargetWindow, _copyFocusWindow);
            return true;
        }

        /// <summary>
        /// Repeat calls do nothing; only the first removes the hook.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_hookHandle != IntPtr.Zero)
            {
                NativeMethods.UnhookWindowsHookEx(_hookHandle);
                _hookHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returning a non-zero value swallows the keystroke, and CallNextHookEx passes it on.
        /// Key-ups update tracking before any swallow decision, so the held-key set stays accurate
        /// even for keys the target never sees.
        /// </summary>
        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode < 0)
            {
                return NativeMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
            }

            var data = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
            // Injected input, including this class's own replayed paste, is passed on untouched
            // and never changes the held-key set or the state.
            if ((data.flags & NativeMethods.LLKHF_INJECTED) != 0 ||
                data.dwExtraInfo == NativeMethods.InjectionMarker)
            {
                return NativeMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
            }

            var message = wParam.ToInt32();
            var isKeyDown = message == NativeMethods.WM_KEYDOWN ||
                message == NativeMethods.WM_SYSKEYDOWN;
            var isKeyUp = message == NativeMethods.WM_KEYUP ||
                message == NativeMethods.WM_SYSKEYUP;
            var virtualKey = (int)data.vkCode;
            // Read before the key is added below, so true means an auto-repeat of a key already
            // held, not a new press.
            var isPhysicalRepeat = _physicalKeysDown.Contains(virtualKey);

            if (isKeyDown)
            {
                _physicalKeysDown.Add(virtualKey);
            }
            else if (isKeyUp)
            {
                // Releasing C ends a pending copy chord, and every release lets the repeat guard
                // reset once Ctrl, V and any trigger digit are all up.
                _physicalKeysDown.Remove(virtualKey);
                if (virtualKey == NativeMethods.VK_C)
                {
                    var copySessionEnded = _copyChordPending;
                    _copyChordPending = false;
                    if (copySessionEnded)
                    {
                        RaiseCopyChordReleased();
                    }
                }
                RaisePhysicalKeyReleased();
                ResetConsumedPasteGestureIfReleased();
            }

            // V gets its own branch because its release decides the outcome of the paste session;
            // other swallowed keys are just dropped.
            if (isKeyUp)
            {
                if (virtualKey == NativeMethods.VK_V && _suppressedKeys.Remove(virtualKey))
                {
                    FinishSuppressedVKey();
                    return new IntPtr(1);
                }

                if (_suppressedKeys.Remove(virtualKey))
                {
                    return new IntPtr(1);
                }

                return NativeMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
            }

            if (!isKeyDown)
            {
                return NativeMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
            }

            // A swallowed key that is still held sends repeat key-downs; these are swallowed as
            // well.
            if (_suppressedKeys.Contains(virtualKey))
            {
                return new IntPtr(1);
            }

            if (!_enabled)
            {
                return NativeMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
            }

            // The guard may block keys belonging to a gesture that was just consumed; blocked keys
            // join the swallowed set so their key-up is swallowed too.
            if (_pasteRepeatGuard.ShouldSuppressKeyDown(virtualKey))
            {
                _suppressedKeys.Add(virtualKey);
                return new IntPtr(1);
            }

            if (_copyLockMenuVisible && virtualKey == NativeMethods.VK_ESCAPE)
            {
                _suppressedKeys.Add(virtualKey);
                _copyLockMenuVisible = false;
                RaiseDismiss();
                return new IntPtr(1);
            }

            // During an active paste session a digit selects, Escape cancels, and Ctrl keys pass
            // with no effect. Any other key, or another modifier, cancels the session, and a
            // still-pending paste is replayed first.
            if (_state == SessionState.PendingV || _state == SessionState.MenuShown)
            {
                if (TryGetDigit(virtualKey, out int digit))
                {
                    // A digit counts as a selection only while Ctrl and V are both still held;
                    // otherwise the session is cancelled and the digit goes to the application.
                    if (!IsPhysicalControlDown() ||
                        !_physicalKeysDown.Contains(NativeMethods.VK_V))
                    {
                        CancelForAnotherKey(_state == SessionState.PendingV);
                        return NativeMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
                    }

                    // Read before the state changes below, so the handler learns whether the menu
                    // was open when the digit came.
                    var useMenuSnapshot = _state == SessionState.MenuShown;
                    _suppressedKeys.Add(virtualKey);
                    _pasteRepeatGuard.Consume(virtualKey);
                    _state = SessionState.ConsumedAwaitVUp;
                    _menuVisible = false;
                    RaiseDismiss();
                    RaiseQuickSelect(
                        digit,
                        virtualKey,
                        _targetWindow,
                        _focusWindow,
                        useMenuSnapshot);
                    return new IntPtr(1);
                }

                if (virtualKey == NativeMethods.VK_ESCAPE)
                {
                    _suppressedKeys.Add(virtualKey);
                    _state = SessionState.ConsumedAwaitVUp;
                    _menuVisible = false;
                    RaiseDismiss();
                    return new IntPtr(1);
                }

                if (!IsModifierKey(virtualKey))
                {
                    CancelForAnotherKey(_state == SessionState.PendingV);
                }
                else if (virtualKey != NativeMethods.VK_CONTROL &&
                    virtualKey != NativeMethods.VK_LCONTROL &&
                    virtualKey != NativeMethods.VK_RCONTROL)
                {
                    CancelForAnotherKey(_state == SessionState.PendingV);
                }

                return NativeMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
            }

            // Only a fresh press starts a copy chord, so holding Ctrl+C and repeating does not
            // capture again; the copy keystroke always reaches the application.
            if (IsPlainControlC(virtualKey) && !isPhysicalRepeat)
            {
                // A fresh Ctrl+C while the copy-lock menu is open only closes the menu and does
                // not start a new chord.
                if (_copyLockMenuVisible)
                {
                    _copyLockMenuVisible = false;
                    RaiseDismiss();
                    return NativeMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
                }

                var copyForeground = NativeMethods.GetForegroundWindow();
                if (copyForeground != IntPtr.Zero)
                {
                    _copyTargetWindow = copyForeground;
                    _copyFocusWindow = NativeMethods.GetFocusedWindow(copyForeground);
                    _copyChordPending = true;
                    _copyLockMenuVisible = false;
                    RaiseCopyChordStarted();
                }

                return NativeMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
            }

            // Any other non-modifier key breaks a pending copy chord.
            if (_copyChordPending &&
                !IsModifierKey(virtualKey) &&
                virtualKey != NativeMethods.VK_C)
            {
                _copyChordPending = false;
                RaiseCopyChordReleased();
            }

            // Ctrl+V with a digit already held is left to the application, so a digit held before
            // V cannot start a session.
            if (IsPlainControlV(virtualKey) && !IsAnyDigitDown())
            {
                var canUseClipboardHistory = false;
                try
                {
                    // A throwing predicate is logged and treated as false, so the keystroke passes
                    // through unchanged.
                    canUseClipboardHistory = _canHandleShortcut != null &&
                        _canHandleShortcut();
                }
                catch (Exception ex)
                {
                    AppLog.Write("Failed while checking clipboard history", ex);
                }

                if (!canUseClipboardHistory)
                {
                    return NativeMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
                }

                var foreground = NativeMethods.GetForegroundWindow();
                bool canInject;
                // The paste is left alone if there is no foreground window or if the injection
                // check succeeds and reports that input cannot be injected; if the check itself
                // fails, the session still starts.
                if (foreground == IntPtr.Zero ||
                    (NativeMethods.TryCanInjectIntoWindow(foreground, out canInject) && !canInject))
                {
                    return NativeMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
                }

                _targetWindow = foreground;
                _focusWindow = NativeMethods.GetFocusedWindow(_targetWindow);
                _startedTick = Environment.TickCount;
                _state = SessionState.PendingV;
                // V is swallowed from here on; the window and focus captured above are what the
                // menu, quick select and replay later act on.
                _suppressedKeys.Add(NativeMethods.VK_V);
                RaiseChordStarted();
                return new IntPtr(1);
            }

            return NativeMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
        }

        /// <summary>
        /// Runs on release of the swallowed V. A long hold opens the menu, a short press replays
        /// the paste, and every path ends in Idle.
        /// </summary>
        private void FinishSuppressedVKey()
        {
            // Example: Ctrl held, V pressed at tick 1000 and released at 1600 gives 600 ≥ 520, so
            // the menu opens. A release at 1400 gives 400, so the paste is replayed instead.
            if (_state == SessionState.PendingV &&
                IsPhysicalControlDown() &&
                ElapsedMilliseconds() >= LongPressMilliseconds &&
                IsCapturedTargetCurrent())
            {
                ShowLongPressMenu();
            }

            if (_state == SessionState.PendingV)
            {
                ReplaySystemPaste();
                _state = SessionState.Idle;
                return;
            }

            // The menu stays visible through _menuVisible after the state returns to Idle; only
            // the key-tracking session ends here.
            if (_state == SessionState.MenuShown)
            {
                _state = SessionState.Idle;
                return;
            }

            _state = SessionState.Idle;
        }

        /// <summary>
        /// Replay is requested only from PendingV, because there the application has not yet
        /// received the swallowed paste; from MenuShown the menu was already the response.
        /// </summary>
        private void CancelForAnotherKey(bool replayPaste)
        {
            if (replayPaste)
            {
                ReplaySystemPaste();
            }

            _state = SessionState.ConsumedAwaitVUp;
            _menuVisible = false;
            RaiseDismiss();
        }

        /// <summary>
        /// Does nothing if the captured window or its focus changed, so a paste never lands in a
        /// different window.
        /// </summary>
        private void ReplaySystemPaste()
        {
            if (!IsCapturedTargetCurrent())
            {
                return;
            }

            // If Ctrl is still physically down, its key-down already reached the application, so
            // only V is sent. Otherwise the full paste shortcut is sent.
            var replayed = IsPhysicalControlDown()
                ? NativeMethods.SendVKeyStroke()
                : NativeMethods.SendPasteShortcut();
            if (!replayed)
            {
                AppLog.Write("Unable to replay the system Ctrl+V shortcut", null);
            }
        }

        private void ShowLongPressMenu()
        {
            _state = SessionState.MenuShown;
            _menuVisible = true;
            RaiseOpenMenu(_targetWindow, _focusWindow);
        }

        /// <summary>
        /// Current means the captured window still exists, is still foreground and, if a focused
        /// child was captured, still has that same focus. A zero focus capture skips the focus
        /// check.
        /// </summary>
        private bool IsCapturedTargetCurrent()
        {
            if (_targetWindow == IntPtr.Zero || !NativeMethods.IsWindow(_targetWindow) ||
                NativeMethods.GetForegroundWindow() != _targetWindow)
            {
                return false;
            }

            return _focusWindow == IntPtr.Zero ||
                NativeMethods.GetFocusedWindow(_targetWindow) == _focusWindow;
        }

        private bool IsCopyTargetCurrent()
        {
            if (_copyTargetWindow == IntPtr.Zero || !NativeMethods.IsWindow(_copyTargetWindow) ||
                NativeMethods.GetForegroundWindow() != _copyTargetWindow)
            {
                return false;
            }

            return _copyFocusWindow == IntPtr.Zero ||
                NativeMethods.GetFocusedWindow(_copyTargetWindow) == _copyFocusWindow;
        }

        /// <summary>
        /// With C#'s default unchecked arithmetic, the subtraction stays correct even when
        /// TickCount wraps from positive to negative.
        /// </summary>
        private int ElapsedMilliseconds()
        {
            return Environment.TickCount - _startedTick;
        }

        /// <summary>
        /// Plain means V with Ctrl held and no Shift, Alt (VK_MENU) or Windows key held, judged
        /// from tracked physical keys and not from the OS key state.
        /// </summary>
        private bool IsPlainControlV(int virtualKey)
        {
            return virtualKey == NativeMethods.VK_V &&
                IsPhysicalControlDown() &&
                !IsPhysicalKeyDown(NativeMethods.VK_SHIFT, NativeMethods.VK_LSHIFT, NativeMethods.VK_RSHIFT) &&
                !IsPhysicalKeyDown(NativeMethods.VK_MENU, NativeMethods.VK_LMENU, NativeMethods.VK_RMENU) &&
                !_physicalKeysDown.Contains(NativeMethods.VK_LWIN) &&
                !_physicalKeysDown.Contains(NativeMethods.VK_RWIN);
        }

        private bool IsPlainControlC(int virtualKey)
        {
            return virtualKey == NativeMethods.VK_C &&
                IsPhysicalControlDown() &&
                !IsPhysicalKeyDown(NativeMethods.VK_SHIFT, NativeMethods.VK_LSHIFT, NativeMethods.VK_RSHIFT) &&
                !IsPhysicalKeyDown(NativeMethods.VK_MENU, NativeMethods.VK_LMENU, NativeMethods.VK_RMENU) &&
                !_physicalKeysDown.Contains(NativeMethods.VK_LWIN) &&
                !_physicalKeysDown.Contains(NativeMethods.VK_RWIN);
        }

        private static bool IsModifierKey(int virtualKey)
        {
            return virtualKey == NativeMethods.VK_CONTROL ||
                virtualKey == NativeMethods.VK_LCONTROL ||
                virtualKey == NativeMethods.VK_RCONTROL ||
                virtualKey == NativeMethods.VK_SHIFT ||
                virtualKey == NativeMethods.VK_LSHIFT ||
                virtualKey == NativeMethods.VK_RSHIFT ||
                virtualKey == NativeMethods.VK_MENU ||
                virtualKey == NativeMethods.VK_LMENU ||
                virtualKey == NativeMethods.VK_RMENU ||
                virtualKey == NativeMethods.VK_LWIN ||
                virtualKey == NativeMethods.VK_RWIN;
        }

        /// <summary>
        /// Checks both the top-row and numpad digit ranges, the same keys TryGetDigit accepts.
        /// </summary>
        private bool IsAnyDigitDown()
        {
            for (int key = NativeMethods.VK_0; key <= NativeMethods.VK_9; key++)
            {
                if (_physicalKeysDown.Contains(key))
                {
                    return true;
                }
            }

            for (int key = NativeMethods.VK_NUMPAD0; key <= NativeMethods.VK_NUMPAD9; key++)
            {
                if (_physicalKeysDown.Contains(key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A trigger of 0 counts as not held, so the guard depends only on Ctrl and V in that case.
        /// </summary>
        private void ResetConsumedPasteGestureIfReleased()
        {
            var triggerVirtualKey = _pasteRepeatGuard.TriggerVirtualKey;
            var triggerIsDown = triggerVirtualKey != 0 &&
                _physicalKeysDown.Contains(triggerVirtualKey);
            _pasteRepeatGuard.ResetIfReleased(
                IsPhysicalControlDown(),
                _physicalKeysDown.Contains(NativeMethods.VK_V),
                triggerIsDown);
        }

        private bool IsPhysicalControlDown()
        {
            return IsPhysicalKeyDown(
                NativeMethods.VK_CONTROL,
                NativeMethods.VK_LCONTROL,
                NativeMethods.VK_RCONTROL);
        }

        /// <summary>
        /// Checks the generic, left and right codes together, because low-level hooks usually
        /// report the sided codes.
        /// </summary>
        private bool IsPhysicalKeyDown(int genericKey, int leftKey, int rightKey)
        {
            return _physicalKeysDown.Contains(genericKey) ||
                _physicalKeysDown.Contains(leftKey) ||
                _physicalKeysDown.Contains(rightKey);
        }

        /// <summary>
        /// Maps either digit row to 0–9, for example numpad 7 gives 7 and top-row 0 gives 0. The -1
        /// for other keys is only a placeholder beside the false result.
        /// </summary>
        private static bool TryGetDigit(int virtualKey, out int digit)
        {
            if (virtualKey >= NativeMethods.VK_0 && virtualKey <= NativeMethods.VK_9)
            {
                digit = virtualKey - NativeMethods.VK_0;
                return true;
            }

            if (virtualKey >= NativeMethods.VK_NUMPAD0 &&
                virtualKey <= NativeMethods.VK_NUMPAD9)
            {
                digit = virtualKey - NativeMethods.VK_NUMPAD0;
                return true;
            }

            digit = -1;
            return false;
        }

        /// <summary>
        /// Each Raise method copies the delegate to a local first, so an unsubscribe between the
        /// null check and the call cannot cause a null call; handlers run on the hook's thread
        /// inside the callback.
        /// </summary>
        private void RaiseChordStarted()
        {
            var handler = ChordStarted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void RaiseOpenMenu(IntPtr target, IntPtr focus)
        {
            var handler = OpenMenuRequested;
            if (handler != null)
            {
                handler(this, new OpenMenuEventArgs(target, focus));
            }
        }

        private void RaiseCopyLockMenu(IntPtr target, IntPtr focus)
        {
            var handler = CopyLockMenuRequested;
            if (handler != null)
            {
                handler(this, new OpenMenuEventArgs(target, focus));
            }
        }

        private void RaiseCopyChordStarted()
        {
            var handler = CopyChordStarted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void RaiseCopyChordReleased()
        {
            var handler = CopyChordReleased;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void RaiseQuickSelect(
            int digit,
            int triggerVirtualKey,
            IntPtr target,
            IntPtr focus,
            bool useMenuSnapshot)
        {
            var handler = QuickSelectRequested;
            if (handler != null)
            {
                handler(this, new QuickSelectEventArgs(
                    digit,
                    triggerVirtualKey,
                    target,
                    focus,
                    useMenuSnapshot));
            }
        }

        private void RaiseDismiss()
        {
            var handler = DismissRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void RaisePhysicalKeyReleased()
        {
            var handler = PhysicalKeyReleased;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Serialized with DataContract in Order 1–3–4 after Text and the UTC time; CapturedAtLocal and
    /// the cached preview are not serialized.
    /// </summary>
    [DataContract]
    internal sealed class ClipboardEntry
    {
        private string _text;

        [DataMember(Order = 2)]
        public DateTime CapturedAtUtc { get; set; }

        /// <summary>
        /// Stored under the name ShortcutNumber and omitted when null; IsSequenceLocked below is
        /// likewise stored as SequenceLocked and omitted when false.
        /// </summary>
        [DataMember(Name = "ShortcutNumber", Order = 3, EmitDefaultValue = false)]
        public int? SequenceNumber { get; set; }

        [DataMember(Name = "SequenceLocked", Order = 4, EmitDefaultValue = false)]
        public bool IsSequenceLocked { get; set; }

        public DateTime CapturedAtLocal
        {
            get { return CapturedAtUtc.ToLocalTime(); }
        }

        [DataMember(Order = 1)]
        public string Text
        {
            get { return _text; }
            set
            {
                // Only a different string reference clears the cached preview; assigning the same
                // instance keeps it.
                if (ReferenceEquals(_text, value)) return;
                _text = value;
                _previewSource = null;
                _oneLinePreview = null;
            }
        }

        private string _previewSource, _oneLinePreview;

        /// <summary>
        /// The cache is reused only while Text is the same reference it was built from. Null or
        /// empty text gets a fixed placeholder, and other text becomes one line of at most 220
        /// characters plus an ellipsis.
        /// </summary>
        public string OneLinePreview
        {
            get
            {
                string text = Text;
                if (ReferenceEquals(_previewSource, text) && _oneLinePreview != null) return _oneLinePreview;
                _previewSource = text;
                if (string.IsNullOrEmpty(text))
                {
                    _oneLinePreview = "（空文本）";
                    return _oneLinePreview;
                }

                var result = new StringBuilder(222);
                for (int index = 0; index < text.Length; index++)
                {
                    if (result.Length > 220) break;
                    var character = text[index];
                    // CR LF counts as a single break, so "a\r\nb" becomes "a  b", the same as
                    // "a\nb"; a lone CR, a LF and a tab each also become two spaces.
                    if (character == '\r')
                    {
                        if (index + 1 < text.Length && text[index + 1] == '\n')
                        {
                            index++;
                        }
                        result.Append("  ");
                    }
                    else if (character == '\n' || character == '\t')
                    {
                        result.Append("  ");
                    }
                    else
                    {
                        result.Append(character);
                    }
                }

                // Building stops once the length passes 220, so 300 plain characters give the
                // first 220 plus "…", while exactly 220 give no ellipsis.
                _oneLinePreview = result.Length > 220 ? result.ToString(0, 220) + "…" : result.ToString();
                return _oneLinePreview;
            }
        }
    }

    /// <summary>
    /// Pairs a clipboard entry with a nullable sequence number held separately from the entry's own
    /// SequenceNumber.
    /// </summary>
    internal sealed class QuickListEntry
    {
        internal QuickListEntry(ClipboardEntry entry, int? sequenceNumber)
        {
            Entry = entry;
            SequenceNumber = sequenceNumber;
        }

        internal ClipboardEntry Entry { get; private set; }
        internal int? SequenceNumber { get; private set; }
    }
}
