/*
 * Shows clipboard entries in a small borderless topmost window, one row per entry with a number
 * pill and a one-line preview, plus an optional message row. RefreshEntries and ApplyAppMessage
 * both store their input and call RebuildRows, which rebuilds the list box items from _entries and
 * _appMessage. The list's mouse handlers share the press, drag, drop and ignore-release fields,
 * which ClearRowDrag resets together. They turn presses and releases into a copy, a lock toggle, a
 * reorder or a link open, and the entry changes are only raised as events. A copy from the number
 * column is held on a timer so that a double click can cancel it and toggle the lock instead.
 * ShowCompact places and shows the window, and closing by the user only hides it until
 * CloseForExit sets _allowClose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuickClipboard
{
    /// <summary>
    /// The compact mode: a small topmost list of number and one-line preview that stays beside
    /// other programs. It only asks for changes through its events; the context applies them to
    /// the history and refreshes the list, as it does for HistoryForm.
    /// </summary>
    internal sealed class CompactHistoryForm : Form
    {
        /// <summary>
        /// ScaleValue converts the row height, number column, resize border and window margin at
        /// each use. The width and height only set the starting ClientSize.
        /// </summary>
        private const int LogicalWidth = 360;
        private const int LogicalHeight = 520;
        private const int LogicalRowHeight = 40;
        /// <summary>
        /// A point left of this width, once scaled, counts as on the number (IsOnNumber). The same
        /// width also bounds the pill and the start of the preview text in DrawRow.
        /// </summary>
        private const int LogicalNumberColumnWidth = 60;
        private const int LogicalResizeBorder = 6;
        private const int LogicalWindowMargin = 12;

        /// <summary>
        /// Fields are created once in the constructor. The two StringFormats and the icon are
        /// disposed in Dispose.
        /// </summary>
        private readonly Panel _header;
        private readonly Label _titleLabel;
        private readonly Button _showFullButton;
        private readonly Button _closeButton;
        private readonly ListBox _list;
        private readonly ToolTip _toolTip;
        /// <summary>
        /// A click on the number waits out the double-click time before it copies, because a
        /// copy promotes the entry and renumbers the list under a double-click meant to lock it.
        /// </summary>
        private readonly Timer _numberClickTimer;
        private readonly StringFormat _centerTextFormat;
        private readonly StringFormat _leftTextFormat;
        private AppStringSet _strings;
        /// <summary>
        /// Never null, because RefreshEntries replaces null with an empty list. RebuildRows can
        /// therefore always iterate it.
        /// </summary>
        private IList<QuickListEntry> _entries = new List<QuickListEntry>();
        /// <summary>
        /// The message from the last ApplyAppMessage, or null. RebuildRows adds a row for it only
        /// under the number 5 and number 6 rule.
        /// </summary>
        private AppMessageContent _appMessage;
        /// <summary>
        /// Owned by this form. It is disposed when a new message is applied and in Dispose.
        /// </summary>
        private Image _appMessageBackground;
        /// <summary>
        /// The entry whose copy waits for the timer tick. A second press of a double click sets it
        /// back to null, so the copy never happens.
        /// </summary>
        private ClipboardEntry _pendingNumberClickEntry;
        /// <summary>
        /// The row drawn with the hover background, or -1 for none. It also decides which row's
        /// tooltip is shown.
        /// </summary>
        private int _hoverIndex = -1;
        /// <summary>
        /// The row under the last single left press, or -1. The action runs on release, and the
        /// index is compared with the release row.
        /// </summary>
        private int _pressIndex = -1;
        /// <summary>
        /// The centre of the drag box. The cursor must leave that box before a press becomes a
        /// drag.
        /// </summary>
        private Point _pressPoint;
        /// <summary>
        /// Stays true from the moment the drag box is left until ClearRowDrag, even if the cursor
        /// comes back into the box.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// The row under the cursor during a drag, where DrawRow puts the insertion line.
        /// </summary>
        private int _dropIndex = -1;
        /// <summary>
        /// Set by the second press of a double click, so that the release after it neither copies
        /// nor drops.
        /// </summary>
        private bool _ignoreMouseUp;
        /// <summary>
        /// Only CloseForExit sets this, and OnFormClosing lets a close through when it is set.
        /// </summary>
        private bool _allowClose;

        /// <summary>
        /// The form changes no history itself. Each event is raised on the UI thread, and the
        /// listener applies the change and calls RefreshEntries.
        /// </summary>
        internal event EventHandler<HistoryEntryEventArgs> CopyRequested;
        internal event EventHandler<SequenceLockChangedEventArgs> SequenceLockChangedRequested;
        internal event EventHandler<HistoryOrderChangedEventArgs> HistoryOrderChangedRequested;
        internal event EventHandler ShowFullRequested;
        internal event EventHandler CloseCompactRequested;
        internal event EventHandler<AppMessageChangedEventArgs> AppMessageClicked;

        internal CompactHistoryForm(AppStringSet strings)
        {
            _strings = strings;
            // Shared by every row paint, so they are built once instead of on each DrawItem.
            _centerTextFormat = CreateTextFormat(StringAlignment.Center);
            _leftTextFormat = CreateTextFormat(StringAlignment.Near);

            // Sizes below are written for 96 DPI; Dpi auto-scaling enlarges them on denser screens.
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = UiTheme.Surface;
            ClientSize = new Size(LogicalWidth, LogicalHeight);
            DoubleBuffered = true;
            Font = UiTheme.CreateFont(9.5F, FontStyle.Regular);
            FormBorderStyle = FormBorderStyle.None;
            Icon = UiTheme.CreateAppIcon(false);
            MinimumSize = new Size(240, 200);
            // The padding is the band WndProc reports as resize edges; no child covers it.
            Padding = new Padding(LogicalResizeBorder);
            // The window is placed by ShowCompact through Bounds, so the system is told not to
            // choose a position.
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = _strings.CompactMode;
            TopMost = true;

            _header = new Panel();
            _header.Dock = DockStyle.Top;
            _header.Height = 40;
            _header.Padding = new Padding(8, 4, 2, 4);
            // Draws a one-pixel line along the header's bottom edge to separate it from the list.
            _header.Paint += delegate (object sender, PaintEventArgs args)
            {
                using (var pen = new Pen(UiTheme.Border))
                {
                    args.Graphics.DrawLine(pen, 0, _header.Height - 1, _header.Width, _header.Height - 1);
                }
            };

            _titleLabel = new Label();
            _titleLabel.AutoEllipsis = true;
            _titleLabel.Dock = DockStyle.Fill;
            _titleLabel.Font = UiTheme.CreateFont(10F, FontStyle.Bold);
            _titleLabel.Text = _strings.CompactMode;
            _titleLabel.TextAlign = ContentAlignment.MiddleLeft;

            var buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            buttons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttons.Dock = DockStyle.Right;
            buttons.BackColor = Color.Transparent;
            buttons.Margin = Padding.Empty;
            buttons.WrapContents = false;
            // The header buttons only raise events. Showing the full window or closing compact
            // mode is left to the listener.
            _showFullButton = CreateHeaderButton(_strings.OpenFullVersion);
            _showFullButton.Click += delegate { RaiseEvent(ShowFullRequested); };
            _closeButton = CreateHeaderButton(_strings.CloseCompactMode);
            _closeButton.Click += delegate { RaiseEvent(CloseCompactRequested); };
            buttons.Controls.Add(_showFullButton);
            buttons.Controls.Add(_closeButton);

            // Docking runs from the last control added, so the buttons take the right edge and the
            // title, added first, fills what remains.
            _header.Controls.Add(_titleLabel);
            _header.Controls.Add(buttons);
            // The title label fills most of the header and would swallow the press, so it forwards
            // to the same handler as the header panel.
            _header.MouseDown += HeaderMouseDown;
            _titleLabel.MouseDown += HeaderMouseDown;

            _list = new ListBox();
            _list.BorderStyle = BorderStyle.None;
            _list.Dock = DockStyle.Fill;
            _list.DrawMode = DrawMode.OwnerDrawFixed;
            _list.IntegralHeight = false;
            // Owner-drawn fixed rows take this height in device pixels. ScaleValue turns the
            // logical 40 into the current DPI's size.
            _list.ItemHeight = ScaleValue(LogicalRowHeight);
            // Rows are never selected; the hover and the drag are the only highlights.
            _list.SelectionMode = SelectionMode.None;
            _list.AccessibleName = _strings.HistoryRecords;
            _list.DrawItem += DrawRow;
            _list.MouseDown += ListMouseDown;
            _list.MouseMove += ListMouseMove;
            _list.MouseUp += ListMouseUp;
            _list.MouseLeave += delegate { SetHoverIndex(-1); };
            // Runs on every handle creation, because a recreated handle loses the native theme.
            // ApplyTheme covers a handle that already exists.
            _list.HandleCreated += delegate { UiTheme.ApplyNativeControlTheme(_list.Handle); };

            Controls.Add(_list);
            Controls.Add(_header);

            _toolTip = new ToolTip();
            // The list is used beside other programs, mostly while it is not the active window.
            _toolTip.ShowAlways = true;
            _numberClickTimer = new Timer();
            _numberClickTimer.Interval = SystemInformation.DoubleClickTime;
            // Fires at most once per click: it stops itself first, then takes and clears the
            // pending entry before raising the copy. RaiseCopyRequested ignores a null entry.
            _numberClickTimer.Tick += delegate
            {
                _numberClickTimer.Stop();
                ClipboardEntry entry = _pendingNumberClickEntry;
                _pendingNumberClickEntry = null;
                RaiseCopyRequested(entry);
            };

            // Window chrome is native state, so it is set again whenever the handle is created.
            HandleCreated += delegate
            {
                UiTheme.ApplyWindowChrome(Handle);
                UiTheme.RemoveNativeWindowBorder(Handle);
            };
            // Colours are set before layout resumes, so the first paint already uses the theme.
            ApplyTheme();
            ResumeLayout(true);
        }

        /// <summary>
        /// True when a message row sits right between the rows numbered 5 and 6, which is when the
        /// message counts as shown.
        /// </summary>
        internal bool HasAppMessageBetweenFiveAndSix
        {
            get
            {
                // Starts at 1 and stops before the last item, so that both neighbours exist.
                // Message rows have no Number, so only entry rows can match 5 and 6.
                for (int index = 1; index < _list.Items.Count - 1; index++)
                {
                    if (GetRow(index).Message != null && GetRow(index - 1).Number == 5 && GetRow(index + 1).Number == 6)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        internal void RefreshEntries(IList<QuickListEntry> entries)
        {
            // Any null list is replaced, so later loops can read _entries without a check.
            _entries = entries ?? new List<QuickListEntry>();
            RebuildRows();
        }

        internal void ApplyStrings(AppStringSet strings)
        {
            _strings = strings;
            Text = strings.CompactMode;
            _titleLabel.Text = strings.CompactMode;
            _showFullButton.Text = strings.OpenFullVersion;
            _closeButton.Text = strings.CloseCompactMode;
            _list.AccessibleName = strings.HistoryRecords;
            // The tooltip is written on the next hover, in the new language.
            SetHoverIndex(-1);
        }

        internal void ApplyTheme()
        {
            BackColor = UiTheme.Surface;
            _header.BackColor = UiTheme.Surface;
            _titleLabel.ForeColor = UiTheme.Text;
            _list.BackColor = UiTheme.Surface;
            _list.ForeColor = UiTheme.Text;
            StyleHeaderButton(_showFullButton, true);
            StyleHeaderButton(_closeButton, false);
            if (_list.IsHandleCreated)
            {
                UiTheme.ApplyNativeControlTheme(_list.Handle);
            }
            Invalidate(true);
        }

        internal void ApplyAppMessage(AppMessageContent message)
        {
            _appMessage = message;
            // The previous decoded image is released before the new one is loaded, so only one is
            // held at a time.
            if (_appMessageBackground != null)
            {
                _appMessageBackground.Dispose();
                _appMessageBackground = null;
            }

            // May give null, for example when there is no message or no image. DrawAppMessageRow
            // then paints only the colour.
            _appMessageBackground = HistoryForm.LoadAppMessageBackground(message);
            // Rebuilt because whether a message row exists depends on both the message and the
            // numbers present.
            RebuildRows();
        }

        /// <summary>
        /// Places the list beside where the full window was (right of it, else left of it, else
        /// inside its right edge), or at the right of the working area when the full window was
        /// hidden, and keeps it within the working area.
        /// </summary>
        internal void ShowCompact(Rectangle fullBounds)
        {
            // Empty bounds means the full window was hidden, so the screen under the cursor is
            // used instead.
            Rectangle workingArea = fullBounds.IsEmpty
                ? Screen.FromPoint(Cursor.Position).WorkingArea
                : Screen.FromRectangle(fullBounds).WorkingArea;
            int margin = ScaleValue(LogicalWindowMargin);
            // Width and height shrink to fit the working area minus a margin on each side, and are
            // never below 1. Example at 96 DPI: a 300-pixel-wide working area gives min(360, 300 -
            // 24) = 276.
            int width = Math.Max(1, Math.Min(Width, workingArea.Width - margin * 2));
            int height = Math.Max(1, Math.Min(Height, workingArea.Height - margin * 2));
            int left;
            int top;
            if (fullBounds.IsEmpty)
            {
                left = workingArea.Right - width - margin;
                top = workingArea.Top + (workingArea.Height - height) / 2;
            }
            else
            {
                // Example at 96 DPI with a working area right edge of 1920 and width 360. A full
                // window ending at 1500 gives left 1512, which fits. One ending at 1700 would
                // reach 2072, so the left side is tried. If that also falls off, the list goes to
                // min(1700, 1920) - 372 = 1328, inside the full window's right edge.
                left = fullBounds.Right + margin;
                if (left + width > workingArea.Right)
                {
                    left = fullBounds.Left - width - margin;
                    if (left < workingArea.Left)
                    {
                        left = Math.Min(fullBounds.Right, workingArea.Right) - width - margin;
                    }
                }
                top = fullBounds.Top;
            }
            // Final clamp keeps a margin on every side. Width and height were already shrunk to
            // fit, so the lower bound never passes the upper.
            left = Math.Max(workingArea.Left + margin, Math.Min(left, workingArea.Right - margin - width));
            top = Math.Max(workingArea.Top + margin, Math.Min(top, workingArea.Bottom - margin - height));
            Bounds = new Rectangle(left, top, width, height);

            // Show only when hidden. Activate runs every time, so a list that is already visible
            // is brought to the front.
            if (!Visible)
            {
                Show();
            }
            Activate();
        }

        internal void CloseForExit()
        {
            // Set before Close, which raises the closing events at once.
            _allowClose = true;
            Close();
        }

        /// <summary>
        /// What a click on a row does: an entry is copied, the message row opens its link.
        /// </summary>
        internal void ClickRow(int index)
        {
            // Null for an index out of range, such as -1 from a click below the last row.
            CompactRow row = GetRow(index);
            if (row == null)
            {
                return;
            }
            if (row.Message != null)
            {
                OpenAppMessage(row.Message);
                return;
            }
            // Entry rows only reach here, since message rows returned above. RaiseCopyRequested
            // ignores a null entry.
            RaiseCopyRequested(row.Entry);
        }

        /// <summary>
        /// Asks for the opposite lock state. Only locking is refused for a number that cannot be
        /// locked (0, 1 or none); a locked entry can always be unlocked.
        /// </summary>
        internal void ToggleLockAt(int index)
        {
            CompactRow row = GetRow(index);
            if (row == null || row.Entry == null)
            {
                return;
            }
            // row.Number may be null. IsLockable alone decides whether such a row may be locked.
            if (!row.Entry.IsSequenceLocked && !SequenceNumbering.IsLockable(row.Number))
            {
                return;
            }

            EventHandler<SequenceLockChangedEventArgs> handler = SequenceLockChangedRequested;
            if (handler != null)
            {
                // The form does not flip the flag itself. The listener applies the requested state
                // and the list is rebuilt.
                handler(this, new SequenceLockChangedEventArgs(row.Entry, !row.Entry.IsSequenceLocked));
            }
        }

        /// <summary>
        /// Moves an unlocked row to where the target row is: after it when moving down, before it
        /// when moving up. Locked rows keep their places, so the position is counted among the
        /// unlocked rows only, as HistoryForm does for its drop. Example: rows A, B (locked), C, D
        /// with D dropped on A give the order D, A, C.
        /// </summary>
        internal void MoveRow(int sourceIndex, int targetIndex)
        {
            CompactRow source = GetRow(sourceIndex);
            if (!CanDragRow(source) || GetRow(targetIndex) == null || targetIndex == sourceIndex)
            {
                return;
            }

            List<ClipboardEntry> currentOrder = BuildUnlockedOrder();
            // Moving down counts the target row as well, so the source lands after it. Example:
            // rows A, B (locked), C, D with A dropped on C gives displayTarget 3. Only C is
            // counted, so unlockedTarget is 1, and the order A, C, D becomes C, A, D.
            int displayTarget = targetIndex > sourceIndex ? targetIndex + 1 : targetIndex;
            int unlockedTarget = 0;
            for (int index = 0; index < displayTarget; index++)
            {
                CompactRow row = GetRow(index);
                // The source row is not counted because it is removed before the insert. Locked
                // and message rows are not counted because they are not in the order list.
                if (index != sourceIndex && row.Entry != null && !row.Entry.IsSequenceLocked)
                {
                    unlockedTarget++;
                }
            }

            var newOrder = new List<ClipboardEntry>(currentOrder);
            newOrder.Remove(source.Entry);
            newOrder.Insert(unlockedTarget, source.Entry);
            // Remove then Insert keeps the count, so a position-by-position reference comparison
            // finds any change. A drop that leaves the order as it was raises no event.
            bool changed = false;
            for (int index = 0; index < newOrder.Count; index++)
            {
                changed |= !ReferenceEquals(newOrder[index], currentOrder[index]);
            }

            EventHandler<HistoryOrderChangedEventArgs> handler = HistoryOrderChangedRequested;
            if (changed && handler != null)
            {
                handler(this, new HistoryOrderChangedEventArgs(newOrder));
            }
        }

        /// <summary>
        /// A borderless window gets no resize border from the system, so the padding band along
        /// the edges reports the resize hit codes, as in HistoryForm.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == NativeMethods.WM_NCHITTEST)
            {
                // The base call fills in the normal result first. It stays in force everywhere
                // outside the edge band.
                base.WndProc(ref message);
                Point point = PointToClient(Cursor.Position);
                // The band is at least 4 pixels wide, even if the scaled border is thinner.
                int border = Math.Max(4, ScaleValue(LogicalResizeBorder));
                bool left = point.X >= 0 && point.X < border;
                // Example with a client width of 360 and a border of 6: x from 355 to 360 counts
                // as the right edge.
                bool right = point.X <= ClientSize.Width && point.X > ClientSize.Width - border;
                bool top = point.Y >= 0 && point.Y < border;
                bool bottom = point.Y <= ClientSize.Height && point.Y > ClientSize.Height - border;
                // Corners are tested before single edges, so a point in both the top and left
                // bands resizes diagonally.
                int hit = top && left ? NativeMethods.HTTOPLEFT
                    : top && right ? NativeMethods.HTTOPRIGHT
                    : bottom && left ? NativeMethods.HTBOTTOMLEFT
                    : bottom && right ? NativeMethods.HTBOTTOMRIGHT
                    : left ? NativeMethods.HTLEFT
                    : right ? NativeMethods.HTRIGHT
                    : top ? NativeMethods.HTTOP
                    : bottom ? NativeMethods.HTBOTTOM
                    : 0;
                if (hit != 0)
                {
                    message.Result = new IntPtr(hit);
                }
                return;
            }

            base.WndProc(ref message);
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            base.OnPaint(args);
            args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset puts the one-pixel pen fully inside the client area. The scaled
            // 16 radius matches the region set in OnSizeChanged.
            using (GraphicsPath path = UiTheme.CreateRoundedPath(
                new RectangleF(0.5F, 0.5F, Math.Max(0F, ClientSize.Width - 1F), Math.Max(0F, ClientSize.Height - 1F)),
                ScaleValue(16)))
            using (var pen = new Pen(UiTheme.Border))
            {
                args.Graphics.DrawPath(pen, path);
            }
        }

        protected override void OnSizeChanged(EventArgs eventArgs)
        {
            base.OnSizeChanged(eventArgs);
            // The border path depends on the size, so the whole window is repainted. The region is
            // also rebuilt to the new size.
            Invalidate();
            HistoryForm.ApplyRoundedRegion(this, ScaleValue(16));
        }

        /// <summary>
        /// A close by the user only hides the list, as HistoryForm does; CloseForExit really
        /// closes it.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs args)
        {
            base.OnFormClosing(args);
            // Only a close by the user is turned into a hide. Any other close reason closes the
            // form even without CloseForExit.
            if (!_allowClose && args.CloseReason == CloseReason.UserClosing)
            {
                args.Cancel = true;
                Hide();
                // Raises the same event as the close button, so the listener handles both the same
                // way.
                RaiseEvent(CloseCompactRequested);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _numberClickTimer.Dispose();
                _toolTip.Dispose();
                _centerTextFormat.Dispose();
                _leftTextFormat.Dispose();
                if (_appMessageBackground != null)
                {
                    _appMessageBackground.Dispose();
                    _appMessageBackground = null;
                }
                // The form owns the icon created in its constructor. It is detached first so the
                // form no longer refers to it once disposed.
                Icon icon = Icon;
                Icon = null;
                if (icon != null)
                {
                    icon.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The message row goes right after number 5 and only when a number 6 exists, the same
        /// rule as the history window, so it never shifts a number.
        /// </summary>
        private void RebuildRows()
        {
            // Item indices are about to change, so any press, drag or drop state pointing at old
            // rows is dropped first.
            ClearRowDrag();
            _hoverIndex = -1;
            // A first pass is needed because the message row follows number 5. Whether a number 6
            // exists must be known before 5 is reached.
            bool showMessage = false;
            foreach (QuickListEntry item in _entries)
            {
                showMessage |= _appMessage != null && item != null && item.Entry != null && item.SequenceNumber == 6;
            }

            // Items.Clear resets the scroll position, so it is read before the list is emptied.
            int topIndex = _list.TopIndex;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (QuickListEntry item in _entries)
                {
                    // A null item or an item without an entry gets no row.
                    if (item == null || item.Entry == null)
                    {
                        continue;
                    }
                    _list.Items.Add(new CompactRow(item.Entry, item.SequenceNumber, null));
                    if (showMessage && item.SequenceNumber == 5)
                    {
                        _list.Items.Add(new CompactRow(null, null, _appMessage));
                    }
                }
            }
            finally
            {
                _list.EndUpdate();
            }

            // The scroll position survives the refresh a copy or a lock causes.
            if (topIndex > 0 && topIndex < _list.Items.Count)
            {
                _list.TopIndex = topIndex;
            }
        }

        private CompactRow GetRow(int index)
        {
            // Also null when the item is not a CompactRow.
            return index >= 0 && index < _list.Items.Count ? _list.Items[index] as CompactRow : null;
        }

        private static bool CanDragRow(CompactRow row)
        {
            // Message rows have no entry and locked entries keep their place, so neither can be
            // dragged.
            return row != null && row.Entry != null && !row.Entry.IsSequenceLocked;
        }

        /// <summary>
        /// The draggable entries in display order. This is the list MoveRow rearranges and reports
        /// in full.
        /// </summary>
        private List<ClipboardEntry> BuildUnlockedOrder()
        {
            var order = new List<ClipboardEntry>();
            for (int index = 0; index < _list.Items.Count; index++)
            {
                CompactRow row = GetRow(index);
                if (CanDragRow(row))
                {
                    order.Add(row.Entry);
                }
            }
            return order;
        }

        private bool IsOnNumber(Point location)
        {
            // Tests only x. Callers check that the row has an entry, because message rows span the
            // same column.
            return location.X < ScaleValue(LogicalNumberColumnWidth);
        }

        private void ListMouseDown(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            // IndexFromPoint gives -1 below the last row.
            int index = _list.IndexFromPoint(args.Location);
            if (args.Clicks > 1)
            {
                // The second press of a double click: the first click's copy is still waiting if
                // it was on the number, and is dropped; the release that follows does nothing.
                _numberClickTimer.Stop();
                _pendingNumberClickEntry = null;
                ClearRowDrag();
                _ignoreMouseUp = true;
                if (IsOnNumber(args.Location))
                {
                    // A -1 index or a message row is ignored, because ToggleLockAt needs a row
                    // with an entry.
                    ToggleLockAt(index);
                }
                return;
            }

            // A single press only records where it happened. Copy, link or drop is decided on
            // release.
            _pressIndex = index;
            _pressPoint = args.Location;
        }

        private void ListMouseMove(object sender, MouseEventArgs args)
        {
            int index = _list.IndexFromPoint(args.Location);
            SetHoverIndex(index);
            // A drag is only considered while the left button is held after a press on a row.
            if (_pressIndex >= 0 && (args.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                if (!_dragging && CanDragRow(GetRow(_pressIndex)))
                {
                    Size dragSize = SystemInformation.DragSize;
                    // The system drag box is centred on the press point. A drag starts once the
                    // cursor leaves that box.
                    var dragBox = new Rectangle(
                        _pressPoint.X - dragSize.Width / 2,
                        _pressPoint.Y - dragSize.Height / 2,
                        dragSize.Width,
                        dragSize.Height);
                    _dragging = !dragBox.Contains(args.Location);
                }
                if (_dragging)
                {
                    _list.Cursor = Cursors.SizeAll;
                    // Off every row, the index is -1, so the insertion line disappears until the
                    // cursor is back over a row.
                    SetDropIndex(index);
                    return;
                }
            }

            CompactRow row = GetRow(index);
            // The hand shows only over message rows that have a link, matching OpenAppMessage,
            // which ignores rows without one.
            _list.Cursor = row != null && row.Message != null && row.Message.LinkUri != null ? Cursors.Hand : Cursors.Default;
        }

        private void ListMouseUp(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            // Copied out first because ClearRowDrag resets these fields before the release is
            // handled.
            int pressIndex = _pressIndex;
            bool dragging = _dragging;
            bool ignore = _ignoreMouseUp;
            ClearRowDrag();
            int index = _list.IndexFromPoint(args.Location);
            // A release outside every row does nothing, and a drag released there moves nothing.
            if (ignore || index < 0)
            {
                return;
            }
            if (dragging)
            {
                MoveRow(pressIndex, index);
                return;
            }
            // A press and release on different rows without a drag counts as no click.
            if (index != pressIndex)
            {
                return;
            }

            CompactRow row = GetRow(index);
            if (row.Entry != null && IsOnNumber(args.Location))
            {
                _pendingNumberClickEntry = row.Entry;
                // Restarted so that only the latest number click copies. Example: with a
                // double-click time of 500 ms, the copy is raised 500 ms after release unless a
                // second press comes first.
                _numberClickTimer.Stop();
                _numberClickTimer.Start();
                return;
            }
            // Away from the number, an entry is copied at once and a message row opens its link.
            ClickRow(index);
        }

        private void HeaderMouseDown(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            // The faked caption press hands the move to the system's move loop, as HistoryForm's
            // title bar does.
            NativeMethods.ReleaseCapture();
            // ReleaseCapture runs first because the pressed control holds the mouse capture. The
            // faked caption press would otherwise not start the move.
            NativeMethods.SendMessage(
                Handle,
                NativeMethods.WM_NCLBUTTONDOWN,
                new IntPtr(NativeMethods.HTCAPTION),
                IntPtr.Zero);
        }

        private void SetHoverIndex(int index)
        {
            // Repaint and tooltip change only when the hovered row changes, not on every mouse
            // move.
            if (index == _hoverIndex)
            {
                return;
            }

            InvalidateRow(_hoverIndex);
            _hoverIndex = index;
            InvalidateRow(index);
            CompactRow row = GetRow(index);
            // An empty string hides the tooltip over message rows and empty space. Entry rows get
            // the locked or the shortcut format, filled with the row's number text.
            string toolTip = string.Empty;
            if (row != null && row.Entry != null)
            {
                toolTip = string.Format(
                    row.Entry.IsSequenceLocked ? _strings.LockedSequenceToolTipFormat : _strings.ShortcutToolTipFormat,
                    row.NumberText);
            }
            _toolTip.SetToolTip(_list, toolTip);
        }

        private void SetDropIndex(int index)
        {
            if (index == _dropIndex)
            {
                return;
            }

            InvalidateRow(_dropIndex);
            _dropIndex = index;
            InvalidateRow(index);
        }

        private void ClearRowDrag()
        {
            bool wasDragging = _dragging;
            _pressIndex = -1;
            _dragging = false;
            _ignoreMouseUp = false;
            SetDropIndex(-1);
            _list.Cursor = Cursors.Default;
            // After a drag, the whole list is repainted to clear the dragged row's highlight and
            // the insertion line.
            if (wasDragging)
            {
                _list.Invalidate();
            }
        }

        private void InvalidateRow(int index)
        {
            // Indices out of range, such as -1, are ignored, so callers can pass "none" without a
            // check.
            if (index >= 0 && index < _list.Items.Count)
            {
                _list.Invalidate(_list.GetItemRectangle(index));
            }
        }

        private void RaiseCopyRequested(ClipboardEntry entry)
        {
            EventHandler<HistoryEntryEventArgs> handler = CopyRequested;
            // A null entry is ignored, for example a timer tick whose pending entry was cleared.
            if (entry != null && handler != null)
            {
                handler(this, new HistoryEntryEventArgs(entry));
            }
        }

        private void RaiseEvent(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The click is reported before the link opens, so it counts even if opening fails; a
        /// failure is only logged.
        /// </summary>
        private void OpenAppMessage(AppMessageContent message)
        {
            if (message.LinkUri == null)
            {
                return;
            }

            EventHandler<AppMessageChangedEventArgs> handler = AppMessageClicked;
            if (handler != null)
            {
                handler(this, new AppMessageChangedEventArgs(message));
            }
            try
            {
                // The link was accepted only as an absolute http or https address when the message
                // was read, so shell execute hands it to the default browser.
                Process.Start(new ProcessStartInfo(message.LinkUri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception error)
            {
                AppLog.Write("Desktop message link could not be opened.", error);
            }
        }

        private void DrawRow(object sender, DrawItemEventArgs args)
        {
            CompactRow row = GetRow(args.Index);
            if (row == null)
            {
                return;
            }

            Graphics graphics = args.Graphics;
            Rectangle bounds = args.Bounds;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (row.Message != null)
            {
                DrawAppMessageRow(graphics, bounds, row.Message);
                return;
            }

            // The row being dragged stays highlighted while the cursor is over other rows.
            bool highlighted = args.Index == _hoverIndex || (_dragging && args.Index == _pressIndex);
            bool locked = row.Entry.IsSequenceLocked;
            int numberColumnWidth = ScaleValue(LogicalNumberColumnWidth);
            // Example at 96 DPI with 40-pixel rows: the pill is 42 wide and 26 high. Its radius of
            // half the height makes both ends fully round.
            var pillBounds = new RectangleF(
                bounds.Left + ScaleValue(10),
                bounds.Top + ScaleValue(7),
                numberColumnWidth - ScaleValue(18),
                bounds.Height - ScaleValue(14));
            // The preview starts after the number column and keeps a 10-pixel right gap, never
            // narrower than 1.
            var textBounds = new Rectangle(
                bounds.Left + numberColumnWidth,
                bounds.Top,
                Math.Max(1, bounds.Width - numberColumnWidth - ScaleValue(10)),
                bounds.Height);
            // A locked number is filled with the primary colour, so it stands out from the numbers
            // that move.
            using (var background = new SolidBrush(highlighted ? UiTheme.SurfaceMuted : UiTheme.Surface))
            using (var border = new Pen(UiTheme.Border))
            using (var pillBrush = new SolidBrush(locked ? UiTheme.Primary : UiTheme.PrimarySoft))
            using (var numberBrush = new SolidBrush(locked ? UiTheme.Surface : UiTheme.PrimaryDark))
            using (var textBrush = new SolidBrush(UiTheme.Text))
            using (GraphicsPath pill = UiTheme.CreateRoundedPath(pillBounds, pillBounds.Height / 2F))
            {
                graphics.FillRectangle(background, bounds);
                graphics.DrawLine(border, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
                graphics.FillPath(pillBrush, pill);
                graphics.DrawString(row.NumberText, _list.Font, numberBrush, pillBounds, _centerTextFormat);
                graphics.DrawString(row.Entry.OneLinePreview, _list.Font, textBrush, textBounds, _leftTextFormat);
            }

            // No line is drawn when the drop target is the dragged row itself, because MoveRow
            // would do nothing there.
            if (_dragging && args.Index == _dropIndex && _dropIndex != _pressIndex)
            {
                // The insertion line sits on the side the row will land: below the target when
                // moving down, above it when moving up.
                int thickness = Math.Max(2, ScaleValue(2));
                // Example: dragging row 2 onto row 5 draws the line at row 5's bottom. Dragging it
                // onto row 0 draws the line at row 0's top.
                int y = _dropIndex > _pressIndex ? bounds.Bottom - thickness : bounds.Top;
                using (var brush = new SolidBrush(UiTheme.Primary))
                {
                    graphics.FillRectangle(brush, bounds.Left, y, bounds.Width, thickness);
                }
            }
        }

        /// <summary>
        /// Drawn as in the history window: the message colour (grey when it has none or it cannot
        /// be read), the background image cropped to cover, white text with a shadow, and the
        /// link mark at the right when there is a link.
        /// </summary>
        private void DrawAppMessageRow(Graphics graphics, Rectangle bounds, AppMessageContent message)
        {
            Color color = HistoryForm.ResolveAppMessageColor(message, Color.FromArgb(138, 143, 152));
            using (var brush = new SolidBrush(color))
            {
                graphics.FillRectangle(brush, bounds);
            }
            if (_appMessageBackground != null)
            {
                HistoryForm.DrawImageCover(graphics, _appMessageBackground, bounds);
            }

            // 52 pixels are kept for the link mark. The mark itself is drawn in 42 of them,
            // leaving a gap at the right.
            int linkWidth = message.LinkUri == null ? 0 : ScaleValue(52);
            var textBounds = new RectangleF(
                bounds.Left + ScaleValue(12),
                bounds.Top,
                Math.Max(1, bounds.Width - ScaleValue(24) - linkWidth),
                bounds.Height);
            // The shadow is drawn one pixel down and right first, then the white text over it, so
            // the text stays readable on a light image.
            using (var shadow = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
            using (var text = new SolidBrush(Color.White))
            {
                RectangleF shadowBounds = textBounds;
                shadowBounds.Offset(ScaleValue(1), ScaleValue(1));
                graphics.DrawString(message.Text ?? string.Empty, _list.Font, shadow, shadowBounds, _leftTextFormat);
                graphics.DrawString(message.Text ?? string.Empty, _list.Font, text, textBounds, _leftTextFormat);
                if (message.LinkUri != null)
                {
                    using (Font linkFont = UiTheme.CreateFont(8.4F, FontStyle.Bold))
                    {
                        var linkBounds = new RectangleF(bounds.Right - linkWidth, bounds.Top, ScaleValue(42), bounds.Height);
                        RectangleF linkShadow = linkBounds;
                        linkShadow.Offset(ScaleValue(1), ScaleValue(1));
                        graphics.DrawString("查看 ›", linkFont, shadow, linkShadow, _centerTextFormat);
                        graphics.DrawString("查看 ›", linkFont, text, linkBounds, _centerTextFormat);
                    }
                }
            }
        }

        private static StringFormat CreateTextFormat(StringAlignment alignment)
        {
            // A single line, centred vertically and cut with an ellipsis when it does not fit.
            return new StringFormat
            {
                Alignment = alignment,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            };
        }

        private static Button CreateHeaderButton(string text)
        {
            var button = new Button();
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.Cursor = Cursors.Hand;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.Font = UiTheme.CreateFont(8.8F, FontStyle.Regular);
            button.Margin = new Padding(0, 2, 4, 2);
            button.MinimumSize = new Size(52, 28);
            button.Padding = new Padding(6, 0, 6, 0);
            button.TabStop = false;
            button.Text = text;
            button.UseVisualStyleBackColor = false;
            return button;
        }

        /// <summary>
        /// The home button takes the soft primary look of the history window's compact-mode
        /// button; close stays neutral.
        /// </summary>
        private static void StyleHeaderButton(Button button, bool primary)
        {
            // MouseDownBackColor is the same for both buttons. Only the resting and hover colours
            // differ.
            button.BackColor = primary ? UiTheme.PrimarySoft : UiTheme.Surface;
            button.ForeColor = primary ? UiTheme.PrimaryDark : UiTheme.Text;
            button.FlatAppearance.MouseOverBackColor = primary ? UiTheme.Selection : UiTheme.SurfaceMuted;
            button.FlatAppearance.MouseDownBackColor = UiTheme.Selection;
        }

        private int ScaleValue(int logicalValue)
        {
            // Example: at 144 DPI CurrentAutoScaleDimensions.Width is 144, so 40 becomes round(40
            // × 1.5) = 60. Any result below 1 becomes 1.
            return Math.Max(1, (int)Math.Round(logicalValue * (CurrentAutoScaleDimensions.Width / 96.0)));
        }

        /// <summary>
        /// Either an entry row, with Entry set and Number possibly null, or a message row, with
        /// Entry and Number null and Message set.
        /// </summary>
        private sealed class CompactRow
        {
            internal CompactRow(ClipboardEntry entry, int? number, AppMessageContent message)
            {
                Entry = entry;
                Number = number;
                Message = message;
            }

            internal ClipboardEntry Entry { get; private set; }
            internal int? Number { get; private set; }
            internal AppMessageContent Message { get; private set; }

            internal string NumberText
            {
                // An entry without a number shows a dash in its pill and tooltip.
                get { return Number.HasValue ? Number.Value.ToString() : "—"; }
            }

            /// <summary>
            /// The list box reads this for accessibility and type-ahead.
            /// </summary>
            public override string ToString()
            {
                // Message rows give their text, or empty when it is null. Entry rows give their
                // one-line preview.
                return Message != null ? Message.Text ?? string.Empty : Entry.OneLinePreview;
            }
        }
    }
}
