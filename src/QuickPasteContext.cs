/*
 * Runs a tray application that records copied text into a history store and puts entries back
 * through keyboard chords, a popup menu, a number-lock popup and two history windows. The
 * constructor builds every service, form, timer and hook and wires their events to each other.
 * Hook and service callbacks that may arrive on other threads are passed to the UI thread through
 * Post and the hidden dispatcher control. Writing an entry to the clipboard, and pasting it into a
 * target window when asked, runs as one ClipboardOperation that a 10 ms timer and key-release
 * events move forward. Shutdown goes through ExitThreadCore, which stops timers before disposing
 * hooks, services and forms, and is guarded by a watchdog thread.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace QuickClipboard {
    /// <summary>
    /// Owns the tray icon, every window, hook and timer listed below. Calling ExitThread ends the
    /// message loop through the ExitThreadCore override further down.
    /// </summary>
    internal sealed class QuickPasteContext : ApplicationContext {
        /// <summary>
        /// Hidden control whose handle is the target of BeginInvoke in Post, so delegates queued
        /// from hook or service callbacks run on the thread that created it. It also turns the
        /// registered taskbar message into an event.
        /// </summary>
        private readonly TrayRecoveryControl _dispatcher;
        private readonly HistoryStore _history;
        private readonly ClipboardMonitor _clipboardMonitor;
        private readonly ClipboardCaptureService _clipboardCaptureService;
        private readonly KeyboardHook _keyboardHook;
        private readonly MouseHook _mouseHook;
        private readonly PopupForm _popup;
        private readonly SequenceLockPopupForm _copyLockPopup;
        private readonly CompactHistoryForm _compactHistoryForm;
        private HistoryForm _historyForm;
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _trayMenu;
        private readonly ToolStripMenuItem _pauseItem;
        private readonly ToolStripMenuItem _startupItem;
        private readonly ToolStripMenuItem _openHistoryItem;
        private readonly ToolStripMenuItem _clearHistoryItem;
        private readonly ToolStripMenuItem _dataLocationItem;
        private readonly ToolStripMenuItem _exitItem;
        private readonly Timer _clipboardOperationTimer;
        private readonly Timer _longPressTimer;
        private readonly Timer _copyLongPressTimer;
        private readonly Timer _copyLockWaitTimer;
        private readonly Timer _activationTimer;
        private readonly EventWaitHandle _activationEvent;
        private readonly UpdateService _updateService;
        private readonly AppMessageService _appMessageService;
        /// <summary>
        /// Ten slots indexed by shortcut digit 0 to 9, rebuilt from the display list whenever
        /// history changes. The array is swapped whole, never edited in place, so a reader on the
        /// hook side sees either the old table or the new one.
        /// </summary>
        private volatile ClipboardEntry[] _shortcutEntries = new ClipboardEntry[10];
        /// <summary>
        /// Table frozen at chord start or when the popup opens, so a digit pressed during a menu
        /// session resolves against the numbers the user saw. It is null until the first chord, and
        /// ResolveShortcutEntry then falls back to _shortcutEntries.
        /// </summary>
        private volatile ClipboardEntry[] _menuShortcutEntries;
        private readonly AppSettings _settings;
        private AppStringSet _strings;
        private bool _paused;
        private bool _exiting;
        /// <summary>
        /// True only while HandleSettingsChanged runs, so no refresh is pushed into a history form
        /// that is about to be replaced.
        /// </summary>
        private bool _suppressHistoryFormRefresh;
        /// <summary>
        /// At most one operation is active; null means idle, and BeginClipboardOperation drops any
        /// request made while one is set.
        /// </summary>
        private ClipboardOperation _clipboardOperation;
        /// <summary>
        /// Focused child window captured when the popup opened; PopupEntryChosen checks it again
        /// before pasting.
        /// </summary>
        private IntPtr _popupFocusWindow;
        private ClipboardEntry _copyChordEntry;
        /// <summary>
        /// Clipboard sequence number read when the copy chord started; a capture carrying a
        /// different number came from that copy.
        /// </summary>
        private uint _copyChordBaselineSequence;
        /// <summary>
        /// Tick count at chord start, used only for the elapsed times written to the diagnostic
        /// log.
        /// </summary>
        private int _copyChordStartedTick;
        /// <summary>
        /// Tick count when the long press began waiting for the copied entry; the wait timer gives
        /// up 5500 ms after it.
        /// </summary>
        private int _copyLockWaitStartedTick;
        /// <summary>
        /// True from CopyChordStarted until ResetCopyLockTracking; while set, captures may be tied
        /// to the chord and the queued history-form refresh is skipped.
        /// </summary>
        private bool _copyChordTracking;
        /// <summary>
        /// True after the copy long press fires and before the lock popup opens, is abandoned or
        /// times out.
        /// </summary>
        private bool _copyLockPendingOpen;
        /// <summary>
        /// Lets any number of history Changed events before the posted delegate runs collapse into
        /// a single refresh.
        /// </summary>
        private bool _visibleHistoryRefreshQueued;
        private UpdatePackage _readyUpdate;
        private AppMessageContent _appMessage;
        /// <summary>
        /// Ordinal set of message ids already reported as viewed, so each message sends at most one
        /// view event per run.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _viewedAppMessageIds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// State of one clipboard write, with an optional paste, carried across timer ticks.
        /// TriggerVirtualKey is 0 when the request came from the popup or a history window;
        /// WriteAttempts counts failed writes; ClipboardWritten stops later ticks from writing
        /// again while they wait to paste.
        /// </summary>
        private sealed class ClipboardOperation {
            internal ClipboardEntry Entry;
            internal IntPtr TargetWindow;
            internal IntPtr FocusWindow;
            internal int TriggerVirtualKey;
            internal bool PasteAfterWrite;
            internal int WriteAttempts;
            internal DateTime StartedAtUtc;
            internal bool ClipboardWritten;
        }

        /// <summary>
        /// Loads the saved settings and passes no activation event, so the activation timer is
        /// never started.
        /// </summary>
        internal QuickPasteContext(bool showOnLaunch)
            : this(showOnLaunch, AppSettings.Load(), null) {
        }

        internal QuickPasteContext(bool showOnLaunch, AppSettings settings)
            : this(showOnLaunch, settings, null) {
        }

        /// <summary>
        /// Settings are normalized before anything reads them, and strings and theme are set up
        /// before the forms are built so the forms start with them.
        /// </summary>
        internal QuickPasteContext(bool showOnLaunch, AppSettings settings, EventWaitHandle activationEvent) {
            _activationEvent = activationEvent;
            _settings = settings ?? new AppSettings();
            _settings.Normalize();
            _strings = AppStrings.ForLanguage(_settings.Language);
            UiTheme.ConfigureTheme(_settings.Theme);
            UiTheme.ConfigureAppLogo(_settings.CustomLogoFileName);
            _dispatcher = new TrayRecoveryControl();
            // Reading Handle creates the window now, on the constructing thread. BeginInvoke in
            // Post needs a created handle, and the taskbar message can only arrive once a window
            // exists.
            _ = _dispatcher.Handle;
            // The shell broadcasts TaskbarCreated when the taskbar is created again, and a tray
            // icon added earlier has to be added again after that.
            _dispatcher.TaskbarCreated += delegate { Post(new MethodInvoker(RestoreTrayIcon)); };

            _history = new HistoryStore(AppLog.DataDirectory, _settings.MaximumHistoryEntries);
            _popup = new PopupForm();
            _popup.ApplyStrings(_strings);
            _copyLockPopup = new SequenceLockPopupForm();
            _historyForm = new HistoryForm(_settings);
            _compactHistoryForm = new CompactHistoryForm(_strings);
            WireCompactHistoryForm(_compactHistoryForm);
            _updateService = new UpdateService();
            // Keeps the package for BeginDownloadedUpdate and for any replacement history form;
            // the work is done through Post, and a null package or a shutdown in progress ignores
            // the event.
            _updateService.UpdateReady += delegate(object sender, UpdateReadyEventArgs args) {
                Post(new MethodInvoker(delegate {
                    if (args.Package == null || _exiting) {
                        return;
                    }
                    _readyUpdate = args.Package;
                    _historyForm.ShowUpdateAvailable(args.Package.DisplayVersion);
                }));
            };
            _appMessageService = new AppMessageService();
            // Null args clear the current message. Both windows receive the new message, and the
            // view is reported if one of them is already showing it.
            _appMessageService.MessageChanged += delegate(object sender, AppMessageChangedEventArgs args) {
                Post(new MethodInvoker(delegate {
                    if (_exiting) return;
                    _appMessage = args == null ? null : args.Message;
                    _historyForm.ApplyAppMessage(_appMessage);
                    _compactHistoryForm.ApplyAppMessage(_appMessage);
                    TrackAppMessageViewIfShown();
                }));
            };
            // Ticks every 10 ms while an operation is active, retrying a busy clipboard or waiting
            // for chord keys to be released.
            _clipboardOperationTimer = new Timer();
            _clipboardOperationTimer.Interval = 10;
            _clipboardOperationTimer.Tick += delegate { AdvanceClipboardOperation(); };
            _longPressTimer = new Timer();
            _longPressTimer.Interval = KeyboardHook.LongPressMilliseconds;
            // Stopping first makes each chord fire at most once; the hook then decides whether the
            // menu may still open.
            _longPressTimer.Tick += delegate {
                _longPressTimer.Stop();
                _keyboardHook.TryOpenLongPressMenu();
            };
            _copyLongPressTimer = new Timer();
            _copyLongPressTimer.Interval = KeyboardHook.CopyLongPressMilliseconds;
            _copyLongPressTimer.Tick += delegate {
                _copyLongPressTimer.Stop();
                _keyboardHook.TryOpenCopyLockMenu();
            };
            // Polls every 100 ms while the copy-lock popup waits for the copied entry. For
            // example, a wait started at tick 1000 and checked at tick 6600 is 5600 ms old, at
            // least 5500, so the session is closed and a notice is shown.
            _copyLockWaitTimer = new Timer();
            _copyLockWaitTimer.Interval = 100;
            _copyLockWaitTimer.Tick += delegate {
                if (!_copyLockPendingOpen) {
                    _copyLockWaitTimer.Stop();
                    return;
                }
                if (Environment.TickCount - _copyLockWaitStartedTick >= 5500) {
                    _copyLockWaitTimer.Stop();
                    _copyLockPendingOpen = false;
                    _keyboardHook.CloseCopyLockMenuSession();
                    ShowNotification(_strings.CopyLockUnavailableTitle, _strings.CopyLockCaptureFailed, ToolTipIcon.Info);
                }
            };
            // Polls the activation event every 250 ms without blocking; each time it is signalled
            // the tray icon is added again and the full history window is shown.
            _activationTimer = new Timer();
            _activationTimer.Interval = 250;
            _activationTimer.Tick += delegate {
                if (_activationEvent != null && _activationEvent.WaitOne(0)) {
                    RestoreTrayIcon();
                    ShowHistoryWindow();
                }
            };
            if (_activationEvent != null) _activationTimer.Start();

            _trayMenu = new ContextMenuStrip();
            _trayMenu.Font = UiTheme.CreateFont(9F, FontStyle.Regular);
            _openHistoryItem = new ToolStripMenuItem(_strings.ViewAllHistory);
            _openHistoryItem.Font = UiTheme.CreateFont(9F, FontStyle.Bold);
            _openHistoryItem.Click += delegate { ShowHistoryWindow(); };
            _pauseItem = new ToolStripMenuItem(_strings.PauseRecording);
            _pauseItem.Click += delegate { SetPaused(!_paused); };
            _clearHistoryItem = new ToolStripMenuItem(_strings.ClearHistory);
            _clearHistoryItem.Click += delegate { ConfirmAndClearHistory(); };
            _startupItem = new ToolStripMenuItem(_strings.StartWithWindows);
            // Starts from the actual startup state rather than a saved setting.
            _startupItem.Checked = StartupManager.IsEnabled();
            _startupItem.Click += delegate { ToggleStartup(); };
            _dataLocationItem = new ToolStripMenuItem(_strings.DataLocation);
            // Disabled, so it only shows the storage path as its tooltip.
            _dataLocationItem.ToolTipText = _history.StoragePath;
            _dataLocationItem.Enabled = false;
            _exitItem = new ToolStripMenuItem(_strings.ExitApplication);
            _exitItem.Click += delegate { ExitThread(); };
            _trayMenu.Items.Add(_openHistoryItem);
            _trayMenu.Items.Add(new ToolStripSeparator());
            _trayMenu.Items.Add(_pauseItem);
            _trayMenu.Items.Add(_clearHistoryItem);
            _trayMenu.Items.Add(_startupItem);
            _trayMenu.Items.Add(new ToolStripSeparator());
            _trayMenu.Items.Add(_dataLocationItem);
            _trayMenu.Items.Add(_exitItem);

            _notifyIcon = new NotifyIcon();
            _notifyIcon.ContextMenuStrip = _trayMenu;
            _notifyIcon.Icon = UiTheme.CreateAppIcon(false);
            _notifyIcon.Text = _strings.TrayText;
            _notifyIcon.Visible = true;
            _notifyIcon.DoubleClick += delegate { ShowHistoryWindow(); };

            // Closing either popup must end the matching keyboard-hook session, or the hook keeps
            // treating keys as menu input.
            _popup.EntryChosen += PopupEntryChosen;
            _popup.MenuClosed += delegate { _keyboardHook.CloseMenuSession(); };
            _copyLockPopup.NumberChosen += CopyLockNumberChosen;
            _copyLockPopup.MenuClosed += delegate {
                ResetCopyLockTracking();
                _keyboardHook.CloseCopyLockMenuSession();
            };
            WireHistoryForm(_historyForm);
            // Each change rebuilds the digit table, queues one refresh of the visible windows, and
            // updates the Clear item and the tray text with the new count.
            _history.Changed += delegate {
                RefreshShortcutEntries();
                QueueVisibleHistoryRefresh();
                _clearHistoryItem.Enabled = _history.Count > 0;
                UpdateTrayText();
            };
            // Builds the table once before the keyboard hook exists, so the first quick select has
            // entries to resolve.
            RefreshShortcutEntries();

            _clipboardCaptureService = new ClipboardCaptureService();
            _clipboardCaptureService.TextCaptured += ClipboardTextCaptured;
            _clipboardMonitor = new ClipboardMonitor();
            _clipboardMonitor.ClipboardChanged += ClipboardMonitorChanged;
            // The hook asks CanOpenQuickMenu before it opens a menu.
            _keyboardHook = new KeyboardHook(CanOpenQuickMenu);
            _keyboardHook.Enabled = true;
            _keyboardHook.ChordStarted += delegate {
                // Freezes the digit table for this chord, so a digit pressed before the popup
                // opens uses the numbers as they were at chord start.
                _menuShortcutEntries = _shortcutEntries;
                // Stop then Start restarts the 520 ms long-press countdown from this chord rather
                // than continuing an earlier one. The timer is started on the UI thread, because a
                // hook that runs on another thread (as under Mono) would leave it never ticking.
                Post(new MethodInvoker(delegate {
                    _longPressTimer.Stop();
                    _longPressTimer.Start();
                }));
            };
            // The baseline and flags are written at once in the handler, but the timers are only
            // touched inside Post, on the UI thread. _copyChordEntry is cleared so an entry from
            // an earlier chord cannot be locked by this one.
            _keyboardHook.CopyChordStarted += delegate {
                _copyChordStartedTick = Environment.TickCount;
                _copyChordBaselineSequence = NativeMethods.GetClipboardSequenceNumber();
                _copyChordEntry = null;
                _copyChordTracking = true;
                _copyLockPendingOpen = false;
                Post(new MethodInvoker(delegate {
                    _copyLockWaitTimer.Stop();
                    _copyLongPressTimer.Stop();
                    _copyLongPressTimer.Start();
                }));
            };
            // If no popup is pending or showing, tracking ends on release, so later captures are
            // not tied to this chord.
            _keyboardHook.CopyChordReleased += delegate {
                _copyLongPressTimer.Stop();
                if (!_copyLockPendingOpen && !_copyLockPopup.Visible) {
                    ResetCopyLockTracking();
                }
            };
            // The checks run again on the UI thread because pause state, history and the
            // foreground window may have changed since the hook fired. The digit table is rebuilt
            // from the same snapshot the popup shows, so typed digits match the displayed numbers.
            // Any failed check closes the hook session.
            _keyboardHook.OpenMenuRequested += delegate(object sender, OpenMenuEventArgs args) {
                _longPressTimer.Stop();
                Post(new MethodInvoker(delegate {
                    var snapshot = _history.GetQuickListSnapshot(int.MaxValue);
                    if (!_paused && snapshot.Count > 0 && IsTargetCurrent(args.TargetWindow, args.FocusWindow)) {
                        _menuShortcutEntries = BuildShortcutEntries(snapshot);
                        _popupFocusWindow = args.FocusWindow;
                        _popup.ShowEntries(snapshot, args.TargetWindow);
                    } else {
                        _keyboardHook.CloseMenuSession();
                    }
                }));
            };
            _keyboardHook.CopyLockMenuRequested += delegate {
                _copyLongPressTimer.Stop();
                BeginCopyLockSelection();
            };
            // The entry is resolved before Post, against the tables as they stood at the key
            // press. A digit with no entry shows a notice instead of pasting.
            _keyboardHook.QuickSelectRequested += delegate(object sender, QuickSelectEventArgs args) {
                _longPressTimer.Stop();
                var selectedEntry = ResolveShortcutEntry(args);
                Post(new MethodInvoker(delegate {
                    _popup.Dismiss();
                    if (selectedEntry == null) {
                        ShowNotification(_strings.NoMatchingContentTitle, string.Format(_strings.NoMatchingContentFormat, args.Digit), ToolTipIcon.Info);
                        return;
                    }
                    BeginClipboardOperation(selectedEntry, args.TargetWindow, args.FocusWindow, true, args.TriggerVirtualKey);
                }));
            };
            _keyboardHook.DismissRequested += delegate {
                _longPressTimer.Stop();
                Post(new MethodInvoker(delegate {
                    _popup.Dismiss();
                    _copyLockPopup.Dismiss();
                }));
            };
            // Moves a waiting paste forward as soon as a key is released, instead of waiting up to
            // 10 ms for the next tick.
            _keyboardHook.PhysicalKeyReleased += delegate {
                if (_clipboardOperation != null) {
                    Post(new MethodInvoker(AdvanceClipboardOperation));
                }
            };
            // The mouse hook uses these to tell whether a gesture or popup is active and whether a
            // click falls inside one of the visible popups; only clicks outside count.
            Func<bool> gestureActive = delegate {
                return _keyboardHook.GestureActive || _popup.Visible || _copyLockPopup.Visible;
            };
            Func<Point, bool> containsPoint = delegate(Point point) {
                return (_popup.Visible && _popup.Bounds.Contains(point)) ||
                    (_copyLockPopup.Visible && _copyLockPopup.Bounds.Contains(point));
            };
            _mouseHook = new MouseHook(gestureActive, containsPoint);
            // The keyboard hook decides how an outside click ends its current session.
            _mouseHook.OutsideClick += delegate { _keyboardHook.HandleOutsidePointerInput(); };

            UpdateTrayText();
            _clearHistoryItem.Enabled = _history.Count > 0;
            // Captures whatever is already on the clipboard at startup, tagged with a reason
            // string for the log.
            _clipboardCaptureService.RequestCurrent("startup");
            _updateService.Start();
            _appMessageService.Start();
            if (showOnLaunch) _historyForm.ShowHistory(_history.GetAll());
        }

        /// <summary>
        /// _exiting makes a second call return at once, and it also turns Post, ShowNotification
        /// and RestoreTrayIcon into no-ops. The background watchdog waits 6000 ms for
        /// shutdownCompleted and ends the process with exit code 0 if it was not set by then; being
        /// a background thread, it does not keep the process alive itself.
        /// </summary>
        protected override void ExitThreadCore() {
            if (_exiting) return;
            _exiting = true;
            ManualResetEvent shutdownCompleted = new ManualResetEvent(false);
            Thread watchdog = new Thread(delegate() {
                if (!shutdownCompleted.WaitOne(6000)) {
                    AppLog.WriteDiagnostic("shutdown watchdog forced process exit");
                    Environment.Exit(0);
                }
            });
            watchdog.IsBackground = true;
            watchdog.Name = "DalveRo Shutdown Watchdog";
            watchdog.Start();
            AppLog.WriteDiagnostic("shutdown begin");
            try {
                // Timers stop first so no tick runs against objects disposed below. History is
                // saved before the hooks and capture service are taken down.
                _clipboardOperationTimer.Stop();
                _longPressTimer.Stop();
                _copyLongPressTimer.Stop();
                _copyLockWaitTimer.Stop();
                _activationTimer.Stop();
                _updateService.Dispose();
                _appMessageService.Dispose();
                _keyboardHook.Enabled = false;
                _popup.Dismiss();
                _copyLockPopup.Dismiss();
                _notifyIcon.Visible = false;
                AppLog.WriteDiagnostic("shutdown UI timers stopped");
                _history.SaveNow();
                AppLog.WriteDiagnostic("shutdown history saved");
                _mouseHook.Dispose();
                _keyboardHook.Dispose();
                _clipboardMonitor.Dispose();
                AppLog.WriteDiagnostic("shutdown hooks disposed");
                // Unsubscribing before disposal means a capture that finishes during disposal no
                // longer reaches ClipboardTextCaptured.
                _clipboardCaptureService.TextCaptured -= ClipboardTextCaptured;
                _clipboardCaptureService.Dispose();
                AppLog.WriteDiagnostic("shutdown clipboard capture disposed");
                _history.Dispose();
                AppLog.WriteDiagnostic("shutdown history disposed");
                _historyForm.CloseForExit();
                _compactHistoryForm.CloseForExit();
                _popup.Close();
                _copyLockPopup.Close();
                _trayMenu.Dispose();
                AppLog.WriteDiagnostic("shutdown forms disposed");
                // The icon is detached before the NotifyIcon is disposed and then disposed itself,
                // since icons from CreateAppIcon are owned here.
                Icon icon = _notifyIcon.Icon;
                _notifyIcon.Icon = null;
                _notifyIcon.Dispose();
                if (icon != null) icon.Dispose();
                _clipboardOperationTimer.Dispose();
                _longPressTimer.Dispose();
                _copyLongPressTimer.Dispose();
                _copyLockWaitTimer.Dispose();
                _activationTimer.Dispose();
                _dispatcher.Dispose();
                AppLog.WriteDiagnostic("shutdown components disposed");
            } catch (Exception ex) {
                AppLog.Write("Failed while shutting down", ex);
            }
            // The finally block signals completion even if the base exit throws, so the watchdog
            // does not force an exit.
            try {
                base.ExitThreadCore();
            } finally {
                shutdownCompleted.Set();
            }
            AppLog.WriteDiagnostic("shutdown base exit complete");
        }

        /// <summary>
        /// Blocks the quick menu while paused or when history is empty. It is also blocked while
        /// the full history window is visible and in the foreground, so chords typed there do not
        /// open the menu.
        /// </summary>
        private bool CanOpenQuickMenu() {
            if (_paused || _history.Count == 0) {
                return false;
            }
            return !_historyForm.Visible || NativeMethods.GetForegroundWindow() != _historyForm.Handle;
        }

        /// <summary>
        /// While paused, clipboard changes are dropped before the capture service sees them.
        /// </summary>
        private void ClipboardMonitorChanged(object sender, ClipboardChangedEventArgs args) {
            if (_paused) {
                return;
            }
            _clipboardCaptureService.Request(args.SequenceNumber, "listener");
        }

        /// <summary>
        /// Applied on the UI thread. refreshOpenHistory is worked out before the text is added
        /// because the queued refresh skips the history form while a copy chord is tracked, so this
        /// path posts its own refresh to run after the add. Empty text, a pause or a shutdown drops
        /// the capture.
        /// </summary>
        private void ClipboardTextCaptured(object sender, ClipboardTextCapturedEventArgs args) {
            Post(new MethodInvoker(delegate {
                if (_exiting || _paused || args == null || string.IsNullOrEmpty(args.Text)) return;

                bool refreshOpenHistory = _copyChordTracking && _historyForm.Visible && !_suppressHistoryFormRefresh;
                AddEntryResult result = _history.AddCopiedText(args.Text);
                // A capture belongs to the chord when its sequence number differs from the
                // baseline, or when the long press is already waiting, in which case even an
                // unchanged sequence is accepted. The entry is looked up by text because
                // AddCopiedText only returns a result code.
                if (_copyChordTracking && (
                        args.SequenceNumber != _copyChordBaselineSequence ||
                        _copyLockPendingOpen)) {
                    _copyChordEntry = _history.FindByText(args.Text);
                    TryShowCopyLockPopup();
                }
                if (refreshOpenHistory) {
                    Post(new MethodInvoker(delegate {
                        if (!_exiting && _historyForm.Visible && !_suppressHistoryFormRefresh) {
                            _historyForm.RefreshDisplayEntries(_history.GetDisplayListSnapshot(int.MaxValue));
                        }
                    }));
                }
                AppLog.WriteDiagnosticAsync(string.Format("capture applied sequence={0} result={1} historyCount={2}", args.SequenceNumber, result, _history.Count));
                if (result == AddEntryResult.IgnoredTooLarge) {
                    ShowNotification(_strings.ContentNotRecordedTitle, _strings.ContentTooLargeMessage, ToolTipIcon.Warning);
                }
            }));
        }

        /// <summary>
        /// If the copied entry is already known, the popup opens at once. Otherwise the current
        /// clipboard is requested again and the 100 ms timer starts; the popup then opens from
        /// ClipboardTextCaptured through TryShowCopyLockPopup, or the timer gives up after 5500 ms.
        /// A pause, or a chord no longer tracked, closes the session instead.
        /// </summary>
        private void BeginCopyLockSelection() {
            if (_paused || !_copyChordTracking) {
                ResetCopyLockTracking();
                _keyboardHook.CloseCopyLockMenuSession();
                return;
            }

            _copyLockPendingOpen = true;
            _copyLockWaitStartedTick = Environment.TickCount;
            AppLog.WriteDiagnosticAsync(string.Format(
                "copy-lock long press elapsedMs={0} entryReady={1}",
                GetCopyChordElapsedMilliseconds(),
                _copyChordEntry != null));
            if (TryShowCopyLockPopup()) {
                return;
            }

            _clipboardCaptureService.RequestCurrent("copy-lock");
            _copyLockWaitTimer.Start();
        }

        /// <summary>
        /// Returns false only while still waiting, with nothing pending or no entry yet. Otherwise
        /// the wait ends and returns true in each case: the popup shows the free numbers, an entry
        /// already locked shows its number and ends the session, or an empty number list shows a
        /// notice and ends the session.
        /// </summary>
        private bool TryShowCopyLockPopup() {
            if (!_copyLockPendingOpen || _copyChordEntry == null) {
                return false;
            }

            _copyLockWaitTimer.Stop();
            _copyLockPendingOpen = false;
            AppLog.WriteDiagnosticAsync(string.Format(
                "copy-lock popup ready elapsedMs={0} alreadyLocked={1}",
                GetCopyChordElapsedMilliseconds(),
                _copyChordEntry.IsSequenceLocked));
            if (_copyChordEntry.IsSequenceLocked) {
                _copyLockPopup.ShowLockedNumber(
                    _copyChordEntry.SequenceNumber.GetValueOrDefault(),
                    _strings.CopiedContentAlreadyLockedTitle);
                _keyboardHook.CloseCopyLockMenuSession();
                ResetCopyLockTracking();
                return true;
            }

            var availableNumbers = _history.GetAvailableLockSequenceNumbers();
            if (availableNumbers.Count == 0) {
                ShowNotification(_strings.CopyLockUnavailableTitle, _strings.NoLockNumbersAvailable, ToolTipIcon.Info);
                _keyboardHook.CloseCopyLockMenuSession();
                ResetCopyLockTracking();
                return true;
            }

            _copyLockPopup.ShowNumbers(availableNumbers);
            return true;
        }

        /// <summary>
        /// Drops the choice when there is no entry, when it is already locked, when the number is
        /// not lockable, or when it is above 9, the last slot in the digit table. If the history
        /// store rejects the number with InvalidOperationException, a conflict notice is shown.
        /// </summary>
        private void CopyLockNumberChosen(object sender, LockNumberChosenEventArgs args) {
            var entry = _copyChordEntry;
            if (entry == null
                || entry.IsSequenceLocked
                || !SequenceNumbering.IsLockable(args.SequenceNumber)
                || args.SequenceNumber > 9) {
                return;
            }

            try {
                _history.SetSequenceNumber(entry, args.SequenceNumber);
                _history.SetSequenceLocked(entry, true);
            } catch (InvalidOperationException) {
                ShowNotification(_strings.CopyLockUnavailableTitle, _strings.LockedSequenceConflict, ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Ends copy-lock tracking completely, stopping both copy timers so neither can fire for a
        /// finished chord.
        /// </summary>
        private void ResetCopyLockTracking() {
            _copyLongPressTimer.Stop();
            _copyLockWaitTimer.Stop();
            _copyChordEntry = null;
            _copyChordTracking = false;
            _copyLockPendingOpen = false;
            _copyChordStartedTick = 0;
        }

        /// <summary>
        /// The unchecked cast reads the difference as unsigned, so a TickCount wrap still gives a
        /// small positive span. For example, a start of int.MaxValue - 10 and a current value of
        /// int.MinValue + 9 wrap to 20 ms. Spans past int.MaxValue are clamped, which includes the
        /// case of a start tick reset to 0 while TickCount is negative.
        /// </summary>
        private int GetCopyChordElapsedMilliseconds() {
            uint elapsed = unchecked((uint)(Environment.TickCount - _copyChordStartedTick));
            return elapsed <= int.MaxValue ? (int)elapsed : int.MaxValue;
        }

        /// <summary>
        /// Consuming the selection first ends the hook's menu session even when the paste is then
        /// cancelled. The paste needs the same target and focus that the popup recorded when it
        /// opened; key code 0 means no chord key needs to be released.
        /// </summary>
        private void PopupEntryChosen(object sender, EntryChosenEventArgs args) {
            if (args.Entry == null) return;
            _keyboardHook.ConsumeMenuSelection();
            if (!IsTargetCurrent(args.TargetWindow, _popupFocusWindow)) {
                ShowNotification(_strings.PasteCancelledTitle, _strings.TargetChangedMessage, ToolTipIcon.Warning);
                return;
            }
            BeginClipboardOperation(args.Entry, args.TargetWindow, _popupFocusWindow, true, 0);
        }

        /// <summary>
        /// Copy-only request from a history window: no target and no paste, so the write step
        /// completes the operation.
        /// </summary>
        private void HistoryCopyRequested(object sender, HistoryEntryEventArgs args) {
            BeginClipboardOperation(args.Entry, IntPtr.Zero, IntPtr.Zero, false, 0);
        }

        /// <summary>
        /// Restarting the timer and running one step at once means a free clipboard is written
        /// without waiting a tick; later steps follow on ticks or key releases.
        /// </summary>
        private void BeginClipboardOperation(ClipboardEntry entry, IntPtr targetWindow, IntPtr focusWindow, bool pasteAfterWrite, int triggerVirtualKey) {
            if (_clipboardOperation != null) {
                AppLog.WriteDiagnosticAsync(string.Format("clipboard operation ignored while another operation is active paste={0}", pasteAfterWrite));
                return;
            }
            _clipboardOperation = new ClipboardOperation {
                Entry = entry,
                TargetWindow = targetWindow,
                FocusWindow = focusWindow,
                TriggerVirtualKey = triggerVirtualKey,
                PasteAfterWrite = pasteAfterWrite,
                StartedAtUtc = DateTime.UtcNow
            };
            _clipboardOperationTimer.Stop();
            _clipboardOperationTimer.Start();
            AdvanceClipboardOperation();
        }

        /// <summary>
        /// When pasting, each step first checks that the target still has focus and that all chord
        /// keys are released. It then writes the clipboard once, checks the target again, brings
        /// the target to the front and sends the paste shortcut. Any early return leaves the
        /// operation active for the next tick unless CompleteClipboardOperation ran.
        /// </summary>
        private void AdvanceClipboardOperation() {
            var operation = _clipboardOperation;
            if (operation == null) {
                _clipboardOperationTimer.Stop();
                return;
            }

            if (operation.PasteAfterWrite) {
                if (!IsTargetCurrent(operation.TargetWindow, operation.FocusWindow)) {
                    ShowNotification(_strings.PasteCancelledTitle, _strings.InputTargetChangedMessage, ToolTipIcon.Warning);
                    CompleteClipboardOperation();
                    return;
                }
                // A paste shortcut sent while modifiers or the chord key are still held would
                // combine with them, so the step waits. If they are still held 5 s after the
                // start, for example at 5.01 s, the paste is cancelled.
                if (!AreOperationKeysReleased(operation)) {
                    if ((DateTime.UtcNow - operation.StartedAtUtc).TotalSeconds >= 5) {
                        ShowNotification(_strings.PasteCancelledTitle, _strings.ShortcutStillPressedMessage, ToolTipIcon.Warning);
                        CompleteClipboardOperation();
                    }
                    return;
                }
            }

            // Writing the clipboard throws ExternalException while another process holds it;
            // each tick retries, giving up after 12 failures, about 120 ms at the 10 ms interval.
            // The text goes in as a plain string. Under Mono, a clipboard written through SetText
            // or a DataObject can no longer read what other programs copy afterwards, and a string
            // written with copy set is not served in time for the Ctrl+V sent right after it, so
            // there it is written without copy.
            if (!operation.ClipboardWritten) {
                try {
                    Clipboard.SetDataObject(operation.Entry.Text, Environment.OSVersion.Platform != PlatformID.Unix);
                    // Under Mono the owner change can still wait in Mono's own X connection when the
                    // Ctrl+V sent next reaches the server, and the target would paste the previous
                    // text; reading the clipboard back is a round trip on that connection.
                    if (Environment.OSVersion.Platform == PlatformID.Unix) Clipboard.ContainsText();
                    operation.ClipboardWritten = true;
                    if (!operation.PasteAfterWrite) {
                        _history.Promote(operation.Entry);
                        _historyForm.ShowStatus(_strings.StatusCopied);
                        CompleteClipboardOperation();
                        return;
                    }
                } catch (ExternalException) {
                    operation.WriteAttempts++;
                    if (operation.WriteAttempts >= 12) {
                        ShowNotification(_strings.CopyFailedTitle, _strings.ClipboardBusyMessage, ToolTipIcon.Error);
                        CompleteClipboardOperation();
                    }
                    return;
                }
            }

            if (!operation.PasteAfterWrite) {
                CompleteClipboardOperation();
                return;
            }

            // The clipboard already holds the text at this point, so a focus change turns the
            // paste into a plain copy; the entry is still promoted and the user is told.
            if (!IsTargetCurrent(operation.TargetWindow, operation.FocusWindow)) {
                var entryWithoutPaste = operation.Entry;
                CompleteClipboardOperation();
                _history.Promote(entryWithoutPaste);
                ShowNotification(_strings.CopiedWithoutPasteTitle, _strings.TargetChangedAfterCopyMessage, ToolTipIcon.Warning);
                return;
            }
            NativeMethods.SetForegroundWindow(operation.TargetWindow);
            // A failed send is logged with the last Win32 error. The entry stays on the clipboard
            // and is still promoted.
            if (!NativeMethods.SendPasteShortcut()) {
                AppLog.Write("SendInput failed with error " + Marshal.GetLastWin32Error(), null);
                ShowNotification(_strings.CopiedWithoutAutomaticPasteTitle, _strings.ElevatedTargetMessage, ToolTipIcon.Warning);
            }
            // The entry is copied to a local before the operation is cleared, and is promoted
            // afterwards.
            var entry = operation.Entry;
            CompleteClipboardOperation();
            _history.Promote(entry);
        }

        /// <summary>
        /// Stopping the timer and clearing the field together returns to idle, so the next
        /// BeginClipboardOperation is accepted.
        /// </summary>
        private void CompleteClipboardOperation() {
            _clipboardOperationTimer.Stop();
            _clipboardOperation = null;
        }

        private bool AreOperationKeysReleased(ClipboardOperation operation) {
            return NativeMethods.AreAllModifiersReleased() && _keyboardHook.AreChordKeysReleased(operation.TriggerVirtualKey);
        }

        /// <summary>
        /// A menu-snapshot request falls back to the live table when no snapshot exists yet. Digits
        /// outside 0 to 9 return null, and so does an empty slot.
        /// </summary>
        private ClipboardEntry ResolveShortcutEntry(QuickSelectEventArgs args) {
            var entries = args.UseMenuSnapshot ? _menuShortcutEntries : _shortcutEntries;
            if (entries == null) {
                entries = _shortcutEntries;
            }
            return entries != null && args.Digit >= 0 && args.Digit < entries.Length ? entries[args.Digit] : null;
        }

        private void RefreshShortcutEntries() {
            _shortcutEntries = BuildShortcutEntries(_history.GetDisplayListSnapshot(int.MaxValue));
        }

        /// <summary>
        /// Only one refresh is posted at a time. The delegate reads the latest snapshot when it
        /// runs, so several changes become one refresh. The full form is skipped during settings
        /// replacement and copy-chord tracking; the compact form is refreshed only while visible.
        /// </summary>
        private void QueueVisibleHistoryRefresh() {
            if (_visibleHistoryRefreshQueued || _exiting) {
                return;
            }
            _visibleHistoryRefreshQueued = true;
            Post(new MethodInvoker(delegate {
                if (!_visibleHistoryRefreshQueued) {
                    return;
                }
                _visibleHistoryRefreshQueued = false;
                if (_exiting) {
                    return;
                }
                var snapshot = _history.GetDisplayListSnapshot(int.MaxValue);
                if (_historyForm.Visible && !_suppressHistoryFormRefresh && !_copyChordTracking) {
                    _historyForm.RefreshDisplayEntries(snapshot);
                }
                if (_compactHistoryForm.Visible) {
                    _compactHistoryForm.RefreshEntries(snapshot);
                }
            }));
        }

        /// <summary>
        /// Places each entry at the slot of its sequence number. Entries without a number, or with
        /// a number outside 0 to 9, are skipped, and when two share a number the later one wins.
        /// For example, numbers 1, 3 and 12 fill slots 1 and 3 and leave the rest null. A null
        /// snapshot gives ten empty slots.
        /// </summary>
        private static ClipboardEntry[] BuildShortcutEntries(System.Collections.Generic.IList<QuickListEntry> snapshot) {
            var entries = new ClipboardEntry[10];
            if (snapshot == null) return entries;
            foreach (var item in snapshot) {
                if (item == null
                    || item.Entry == null
                    || !item.SequenceNumber.HasValue
                    || item.SequenceNumber.Value < 0
                    || item.SequenceNumber.Value >= entries.Length) continue;
                entries[item.SequenceNumber.Value] = item.Entry;
            }
            return entries;
        }

        /// <summary>
        /// The target must be a live window that is still in the foreground. A zero focus handle
        /// skips the focus check; otherwise the focused child of the target must be the same one as
        /// before.
        /// </summary>
        private static bool IsTargetCurrent(IntPtr targetWindow, IntPtr focusWindow) {
            if (targetWindow == IntPtr.Zero || !NativeMethods.IsWindow(targetWindow) || NativeMethods.GetForegroundWindow() != targetWindow) return false;
            return focusWindow == IntPtr.Zero || NativeMethods.GetFocusedWindow(targetWindow) == focusWindow;
        }

        /// <summary>
        /// Runs for the first form and for every replacement, so each new form gets the same
        /// handlers. A number taken by a locked entry throws InvalidOperationException and is shown
        /// as a status message. A lock status appears only when the change succeeded and the entry
        /// has a number; a failed unlock stays silent.
        /// </summary>
        private void WireHistoryForm(HistoryForm form) {
            form.CopyRequested += HistoryCopyRequested;
            form.DeleteRequested += delegate(object sender, HistoryEntryEventArgs args) { _history.Remove(args.Entry); };
            form.ClearRequested += delegate { ConfirmAndClearHistory(); };
            form.ExitRequested += delegate { ExitThread(); };
            form.HiddenToTrayRequested += delegate { RestoreTrayIcon(); };
            form.UpdateRequested += delegate { BeginDownloadedUpdate(); };
            form.SequenceNumberChangedRequested += delegate(object sender, SequenceNumberChangedEventArgs args) {
                try {
                    _history.SetSequenceNumber(args.Entry, args.SequenceNumber);
                    form.ShowStatus(string.Format(_strings.ShortcutAssignedFormat, args.SequenceNumber));
                } catch (InvalidOperationException) {
                    form.ShowStatus(_strings.LockedSequenceConflict);
                }
            };
            form.SequenceLockChangedRequested += delegate(object sender, SequenceLockChangedEventArgs args) {
                if (_history.SetSequenceLocked(args.Entry, args.Locked) && args.Entry.SequenceNumber.HasValue) {
                    form.ShowStatus(string.Format(args.Locked ? _strings.SequenceLockedFormat : _strings.SequenceUnlockedFormat, args.Entry.SequenceNumber.Value));
                } else if (args.Locked) {
                    form.ShowStatus(_strings.SequenceNotLockable);
                }
            };
            form.HistoryOrderChangedRequested += delegate(object sender, HistoryOrderChangedEventArgs args) {
                if (_history.ApplyUnlockedDisplayOrder(args.OrderedUnlockedEntries)) {
                    form.ShowStatus(_strings.HistoryOrderUpdated);
                }
            };
            form.SettingsChangedRequested += HandleSettingsChanged;
            form.PauseChangedRequested += delegate(object sender, PauseChangedEventArgs args) { SetPaused(args.Paused); };
            form.CompactModeRequested += delegate { ShowCompactHistoryWindow(); };
            form.Activated += delegate { _appMessageService.RefreshNow(); };
            form.AppMessageClicked += delegate(object sender, AppMessageChangedEventArgs args) {
                if (args != null) _appMessageService.TrackEvent(args.Message, "click");
            };
            // A new form starts with the current pause state.
            form.ApplyPausedState(_paused);
        }

        /// <summary>
        /// The compact form has no status line, so its changes are applied without messages and
        /// null arguments are ignored. Closing it adds the tray icon again so the app stays
        /// reachable.
        /// </summary>
        private void WireCompactHistoryForm(CompactHistoryForm form) {
            form.CopyRequested += HistoryCopyRequested;
            form.SequenceLockChangedRequested += delegate(object sender, SequenceLockChangedEventArgs args) {
                if (args.Entry != null) _history.SetSequenceLocked(args.Entry, args.Locked);
            };
            form.HistoryOrderChangedRequested += delegate(object sender, HistoryOrderChangedEventArgs args) {
                if (args.OrderedUnlockedEntries != null) _history.ApplyUnlockedDisplayOrder(args.OrderedUnlockedEntries);
            };
            form.ShowFullRequested += delegate { ShowHistoryWindow(); };
            form.CloseCompactRequested += delegate {
                form.Hide();
                RestoreTrayIcon();
            };
            form.Activated += delegate { _appMessageService.RefreshNow(); };
            form.AppMessageClicked += delegate(object sender, AppMessageChangedEventArgs args) {
                if (args != null) _appMessageService.TrackEvent(args.Message, "click");
            };
        }

        /// <summary>
        /// Captures the sender's page, window state and bounds first. RestoreBounds is used when
        /// the form is not in the normal state, so the replacement comes back at its normal size.
        /// Settings are normalized, saved and applied to every popup and the tray, and the save
        /// result is passed on. Replacing the form is posted, so the sender finishes raising this
        /// event before it is closed and disposed.
        /// </summary>
        private void HandleSettingsChanged(object sender, AppSettingsChangedEventArgs args) {
            bool showReplacement = true;
            HistoryForm senderForm = sender as HistoryForm;
            string pageKey = senderForm == null ? "history" : senderForm.CurrentPageKey;
            FormWindowState windowState = senderForm == null ? FormWindowState.Normal : senderForm.WindowState;
            Rectangle windowBounds = senderForm == null ? Rectangle.Empty : senderForm.WindowState == FormWindowState.Normal ? senderForm.Bounds : senderForm.RestoreBounds;

            _suppressHistoryFormRefresh = true;
            bool persisted;
            try {
                _settings.MaximumHistoryEntries = args.MaximumHistoryEntries;
                _settings.Language = args.Language;
                _settings.CustomLogoFileName = args.CustomLogoFileName;
                _settings.Theme = args.Theme;
                _settings.Normalize();
                persisted = _settings.Save();
                _strings = AppStrings.ForLanguage(_settings.Language);
                UiTheme.ConfigureTheme(_settings.Theme);
                UiTheme.ConfigureAppLogo(_settings.CustomLogoFileName);
                _history.SetMaximumEntries(_settings.MaximumHistoryEntries);
                _popup.ApplyStrings(_strings);
                _popup.ApplyTheme();
                _popup.ApplyConfiguredLogo();
                _copyLockPopup.ApplyTheme();
                _copyLockPopup.ApplyConfiguredLogo();
                _compactHistoryForm.ApplyStrings(_strings);
                _compactHistoryForm.ApplyTheme();
                if (_compactHistoryForm.Visible) _compactHistoryForm.RefreshEntries(_history.GetDisplayListSnapshot(int.MaxValue));
                UpdateTrayIcon();
                ApplyStrings(false);
                RefreshShortcutEntries();
            } finally {
                _suppressHistoryFormRefresh = false;
            }

            Post(new MethodInvoker(delegate {
                RecreateHistoryForm(showReplacement, pageKey, windowBounds, windowState, persisted);
            }));
        }

        /// <summary>
        /// The new form is wired and stored in _historyForm before the old one is closed, so later
        /// events and refreshes reach the new one. It carries over any ready update and the current
        /// message, and when shown it restores bounds, page, pause state and maximized state before
        /// the old form is closed and disposed.
        /// </summary>
        private void RecreateHistoryForm(bool showWindow, string pageKey, Rectangle windowBounds, FormWindowState windowState, bool settingsPersisted) {
            HistoryForm oldForm = _historyForm;
            HistoryForm newForm = new HistoryForm(_settings);
            WireHistoryForm(newForm);
            _historyForm = newForm;
            if (_readyUpdate != null) {
                newForm.ShowUpdateAvailable(_readyUpdate.DisplayVersion);
            }
            newForm.ApplyAppMessage(_appMessage);

            if (showWindow) {
                if (!windowBounds.IsEmpty) {
                    newForm.StartPosition = FormStartPosition.Manual;
                    newForm.Bounds = windowBounds;
                }
                newForm.ShowHistory(_history.GetAll());
                newForm.ShowPageByKey(pageKey);
                newForm.ApplyPausedState(_paused);
                newForm.ShowSettingsApplied(settingsPersisted);
                if (windowState == FormWindowState.Maximized) {
                    newForm.WindowState = FormWindowState.Maximized;
                }
                TrackAppMessageViewIfShown();
            }

            oldForm.CloseForExit();
            oldForm.Dispose();
        }

        /// <summary>
        /// Hides the compact form and popup first, so only the full window is showing.
        /// </summary>
        private void ShowHistoryWindow() {
            _popup.Dismiss();
            _compactHistoryForm.Hide();
            _appMessageService.RefreshNow();
            _historyForm.ShowHistory(_history.GetAll());
            TrackAppMessageViewIfShown();
        }

        /// <summary>
        /// When the full window is visible, its bounds are passed on so the compact form can be
        /// placed from them; otherwise Rectangle.Empty is passed.
        /// </summary>
        private void ShowCompactHistoryWindow() {
            _popup.Dismiss();
            Rectangle fullBounds = _historyForm.Visible ? _historyForm.Bounds : Rectangle.Empty;
            _appMessageService.RefreshNow();
            _compactHistoryForm.ApplyAppMessage(_appMessage);
            _compactHistoryForm.RefreshEntries(_history.GetDisplayListSnapshot(int.MaxValue));
            _historyForm.Hide();
            _compactHistoryForm.ShowCompact(fullBounds);
            TrackAppMessageViewIfShown();
        }

        /// <summary>
        /// Sends a view event at most once per message id per run, and only when a visible window
        /// reports the message through HasAppMessageBetweenFiveAndSix. A null message or a blank id
        /// sends nothing.
        /// </summary>
        private void TrackAppMessageViewIfShown() {
            if (_appMessage == null || string.IsNullOrWhiteSpace(_appMessage.MessageId) || _viewedAppMessageIds.Contains(_appMessage.MessageId)) {
                return;
            }
            bool shown = (_historyForm.Visible && _historyForm.HasAppMessageBetweenFiveAndSix) ||
                (_compactHistoryForm.Visible && _compactHistoryForm.HasAppMessageBetweenFiveAndSix);
            if (!shown) {
                return;
            }
            _viewedAppMessageIds.Add(_appMessage.MessageId);
            _appMessageService.TrackEvent(_appMessage, "view");
        }

        /// <summary>
        /// Pausing disables the keyboard hook and clipboard capture, closes both popups and ends
        /// any copy-lock tracking. Resuming enables the hook and capture again.
        /// </summary>
        private void SetPaused(bool paused) {
            _paused = paused;
            _pauseItem.Checked = paused;
            _pauseItem.Text = paused ? _strings.ResumeRecording : _strings.PauseRecording;
            _keyboardHook.Enabled = !paused;
            if (paused) {
                _popup.Dismiss();
                _copyLockPopup.Dismiss();
                _longPressTimer.Stop();
                ResetCopyLockTracking();
            }
            _clipboardCaptureService.Enabled = !paused;
            _historyForm.ApplyPausedState(paused);
            UpdateTrayIcon();
            UpdateTrayText();
        }

        /// <summary>
        /// The new icon is set before the old one is disposed, so the tray never holds a disposed
        /// icon.
        /// </summary>
        private void UpdateTrayIcon() {
            Icon oldIcon = _notifyIcon.Icon;
            _notifyIcon.Icon = UiTheme.CreateAppIcon(_paused);
            if (oldIcon != null) oldIcon.Dispose();
        }

        /// <summary>
        /// Hiding and then showing the icon adds it to the tray again, for example after the
        /// taskbar was recreated or a window was hidden to the tray.
        /// </summary>
        private void RestoreTrayIcon() {
            if (_exiting) {
                return;
            }
            _notifyIcon.Visible = false;
            UpdateTrayIcon();
            _notifyIcon.Visible = true;
            UpdateTrayText();
        }

        /// <summary>
        /// On failure the checkbox is set from the actual startup state rather than left at the
        /// requested value.
        /// </summary>
        private void ToggleStartup() {
            bool requested = !_startupItem.Checked;
            try {
                StartupManager.SetEnabled(requested);
                _startupItem.Checked = requested;
            } catch (Exception ex) {
                AppLog.Write("Failed to update startup setting", ex);
                MessageBox.Show(_strings.UnableToChangeStartup, _strings.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _startupItem.Checked = StartupManager.IsEnabled();
            }
        }

        /// <summary>
        /// Cancel is the default button, so pressing Enter does not clear history.
        /// </summary>
        private void ConfirmAndClearHistory() {
            if (_history.Count == 0) return;
            DialogResult result = MessageBox.Show(_strings.ConfirmClearHistory, _strings.ClearHistory, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (result != DialogResult.OK) return;
            _popup.Dismiss();
            _history.Clear();
            _historyForm.ShowStatus(string.Empty);
        }

        private void ApplyStrings(bool rebuildHistoryList) {
            _historyForm.ApplyStrings(_strings, rebuildHistoryList);
            _openHistoryItem.Text = _strings.ViewAllHistory;
            _pauseItem.Text = _paused ? _strings.ResumeRecording : _strings.PauseRecording;
            _clearHistoryItem.Text = _strings.ClearHistory;
            _startupItem.Text = _strings.StartWithWindows;
            _dataLocationItem.Text = _strings.DataLocation;
            _exitItem.Text = _strings.ExitApplication;
            _notifyIcon.Text = _strings.TrayText;
            UpdateTrayText();
        }

        /// <summary>
        /// Text over 63 characters is cut to its first 63, the limit applied to NotifyIcon.Text
        /// here; for example, a 70-character text keeps only its first 63 characters.
        /// </summary>
        private void UpdateTrayText() {
            string text = _paused ? string.Format(_strings.TrayPausedFormat, _history.Count) : string.Format(_strings.TrayNormalFormat, _history.Count);
            _notifyIcon.Text = text.Length <= 63 ? text : text.Substring(0, 63);
        }

        /// <summary>
        /// Notices show for 2600 ms and are dropped once shutdown has started.
        /// </summary>
        private void ShowNotification(string title, string message, ToolTipIcon icon) {
            if (!_exiting) _notifyIcon.ShowBalloonTip(2600, title, message, icon);
        }

        /// <summary>
        /// A missing package only hides the banner. If the installer fails to launch, the error is
        /// shown and the app keeps running; the app exits only after a successful launch.
        /// </summary>
        private void BeginDownloadedUpdate() {
            UpdatePackage package = _readyUpdate;
            if (package == null) {
                _historyForm.HideUpdateAvailable();
                return;
            }
            string launchError;
            if (!UpdateInstaller.Launch(package, out launchError)) {
                MessageBox.Show(
                    string.Format(_strings.UpdateFailedFormat, launchError),
                    _strings.ApplicationName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }
            ExitThread();
        }

        /// <summary>
        /// Queued work is dropped once shutdown has started or the dispatcher is gone. An
        /// InvalidOperationException from BeginInvoke is swallowed, so a delegate queued during
        /// teardown is lost.
        /// </summary>
        private void Post(MethodInvoker action) {
            if (_exiting || _dispatcher.IsDisposed) {
                return;
            }
            try {
                _dispatcher.BeginInvoke(action);
            } catch (InvalidOperationException) {
            }
        }

        /// <summary>
        /// The message id is registered once per process. When that message arrives the event is
        /// raised, and the base handler still processes every message.
        /// </summary>
        private sealed class TrayRecoveryControl : Control {
            private static readonly int TaskbarCreatedMessage = NativeMethods.RegisterWindowMessage("TaskbarCreated");
            internal event EventHandler TaskbarCreated;

            protected override void WndProc(ref Message message) {
                if (message.Msg == TaskbarCreatedMessage) {
                    EventHandler handler = TaskbarCreated;
                    if (handler != null) {
                        handler(this, EventArgs.Empty);
                    }
                }
                base.WndProc(ref message);
            }
        }
    }
}
