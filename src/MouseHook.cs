using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;

namespace QuickClipboard
{
    /// <summary>
    /// A global low-level mouse hook that reports a button press outside the quick-paste popups
    /// while a gesture or popup is active, so a click elsewhere closes them as a menu would. It
    /// only watches: every event is passed on.
    /// </summary>
    internal sealed class MouseHook : IDisposable
    {
        private readonly NativeMethods.LowLevelMouseProc _callback;
        private readonly Func<bool> _gestureActive;
        private readonly Func<Point, bool> _containsPoint;
        private IntPtr _hookHandle;
        private bool _disposed;

        internal event EventHandler OutsideClick;

        internal MouseHook(Func<bool> gestureActive, Func<Point, bool> containsPoint)
        {
            _gestureActive = gestureActive;
            _containsPoint = containsPoint;
            // The delegate is kept in a field so the collector cannot free it while the system
            // still calls it.
            _callback = HookCallback;
            _hookHandle = NativeMethods.SetWindowsHookEx(
                NativeMethods.WH_MOUSE_LL,
                _callback,
                NativeMethods.GetModuleHandle(null),
                0);
            if (_hookHandle == IntPtr.Zero)
            {
                // Like the keyboard hook, the message is the default language's, since no
                // settings are known here.
                throw new Win32Exception(
                    Marshal.GetLastWin32Error(),
                    AppStrings.ForLanguage(null).MouseHookRegistrationFailed);
            }
        }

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
        /// Moves and releases are ignored; only a press can start a click outside. The callbacks
        /// run inside the hook, so a failure is logged rather than let out.
        /// </summary>
        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && IsButtonDown(wParam.ToInt32()))
            {
                try
                {
                    var data = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
                    var point = new Point(data.pt.X, data.pt.Y);
                    if (_gestureActive() && !_containsPoint(point))
                    {
                        var handler = OutsideClick;
                        if (handler != null)
                        {
                            handler(this, EventArgs.Empty);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("Failed while handling a mouse press", ex);
                }
            }

            return NativeMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
        }

        private static bool IsButtonDown(int message)
        {
            return message == NativeMethods.WM_LBUTTONDOWN ||
                message == NativeMethods.WM_RBUTTONDOWN ||
                message == NativeMethods.WM_MBUTTONDOWN ||
                message == NativeMethods.WM_XBUTTONDOWN;
        }
    }
}
