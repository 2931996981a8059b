using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuickClipboard
{
    /// <summary>
    /// Watches Windows clipboard update notifications through the native listener API.
    /// </summary>
    internal sealed class ClipboardMonitor : NativeWindow, IDisposable
    {
        private const int WM_CLIPBOARDUPDATE = 0x031D;

        private bool _disposed;
        private bool _registered;

        internal event EventHandler<ClipboardChangedEventArgs> ClipboardChanged;

        internal ClipboardMonitor()
        {
            CreateParams parameters = new CreateParams();
            parameters.Caption = "QuickClipboard.Listener";
            // A message-only window never shows and gets no broadcast messages, but can still
            // receive the clipboard update notification. Mono's X11 backend takes only its own
            // windows as parents, so there the listener is a hidden top-level window instead.
            parameters.Parent = Environment.OSVersion.Platform == PlatformID.Unix ? IntPtr.Zero : NativeMethods.HWND_MESSAGE;

            CreateHandle(parameters);

            if (!NativeMethods.AddClipboardFormatListener(Handle))
            {
                int error = Marshal.GetLastWin32Error();
                AppLog.WriteDiagnostic("listener registration failed win32Error=" + error);
                // On failure the monitor stays usable but silent, and Dispose skips the removal
                // call because the registered flag stays false.
                return;
            }

            _registered = true;
            AppLog.WriteDiagnostic("listener registered sequence=" + NativeMethods.GetClipboardSequenceNumber());
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WM_CLIPBOARDUPDATE)
            {
                // Copying the event to a local before the null check keeps a handler that
                // unsubscribes on another thread from leaving a null delegate to be invoked.
                EventHandler<ClipboardChangedEventArgs> handler = ClipboardChanged;
                if (handler != null)
                {
                    handler(this, new ClipboardChangedEventArgs(NativeMethods.GetClipboardSequenceNumber()));
                }
            }

            // Every message, the clipboard one included, still goes to the default handling.
            base.WndProc(ref message);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            // The listener is removed before the handle it was registered on is destroyed.
            if (Handle != IntPtr.Zero)
            {
                if (_registered)
                {
                    NativeMethods.RemoveClipboardFormatListener(Handle);
                }

                // Mono's X11 backend cannot destroy a window that belongs to no control (it takes
                // every window for a control's), so there the handle is only let go.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    ReleaseHandle();
                }
                else
                {
                    DestroyHandle();
                }
            }

            AppLog.WriteDiagnostic(_registered ? "listener removed" : "listener window removed");
        }
    }
}
