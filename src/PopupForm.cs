/*
 * Shows up to ten clipboard entries as numbered cards in a topmost popup that never takes focus,
 * placed near the target window's caret or the mouse cursor. ShowEntries normalizes and orders the
 * entries, sizes the window for at most five visible cards, builds the cards, positions the window
 * and starts an eight-second auto-close timer. Keyboard navigation, card clicks and
 * ConfirmSelection all end in ChooseIndex. ChooseIndex hides the popup, raises MenuClosed and then
 * EntryChosen with the window handle captured at show time. Dismiss only hides and raises
 * MenuClosed. Two flags, reset by each ShowEntries call, limit every showing to one MenuClosed and
 * one chosen entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuickClipboard
{
    /// <summary>
    /// Pairs the chosen entry with the window handle that was passed to ShowEntries, so the handler
    /// knows which window the popup was opened for.
    /// </summary>
    internal sealed class EntryChosenEventArgs : EventArgs
    {
        internal EntryChosenEventArgs(ClipboardEntry entry, IntPtr targetWindow)
        {
            Entry = entry;
            TargetWindow = targetWindow;
        }

        internal ClipboardEntry Entry { get; private set; }
        internal IntPtr TargetWindow { get; private set; }
    }

    internal sealed class PopupForm : Form
    {
        /// <summary>
        /// Layout sizes are logical 96-DPI values run through ScaleValue. At 144 DPI, for example,
        /// the 48-unit card height becomes 72 pixels.
        /// </summary>
        private const int LogicalPopupWidth = 460;
        private const int LogicalCardHeight = 48;
        private const int LogicalCardGap = 4;
        private const int LogicalOuterPadding = 8;
        /// <summary>
        /// CopyVisibleEntries keeps at most ten entries, and the window is sized for five cards
        /// before the list scrolls.
        /// </summary>
        private const int MaximumEntryCount = 10;
        private const int VisibleEntryCount = 5;

        /// <summary>
        /// These are Win32 style flags. The tool-window and no-activate extended styles keep the
        /// popup out of the taskbar and stop it becoming the foreground window, and the class style
        /// adds a drop shadow.
        /// </summary>
        private const int WsExToolWindow = 0x00000080;
        private const int WsExNoActivate = 0x08000000;
        private const int CsDropShadow = 0x00020000;
        /// <summary>
        /// WM_MOUSEACTIVATE is answered with MA_NOACTIVATE in WndProc, so clicking a card does not
        /// take focus.
        /// </summary>
        private const int WmMouseActivate = 0x0021;
        private const int MaNoActivate = 3;
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpShowWindow = 0x0040;

        private readonly FlowLayoutPanel _entryPanel;
        private readonly Timer _closeTimer;
        private readonly Font _badgeFont;
        private readonly Font _previewFont;
        private readonly List<Panel> _cards = new List<Panel>();
        /// <summary>
        /// Holds the normalized copy built by CopyVisibleEntries, never the caller's list, so its
        /// indexes match _cards one to one.
        /// </summary>
        private IList<QuickListEntry> _entries = new List<QuickListEntry>();
        private AppStringSet _strings = AppStrings.ForLanguage(AppSettings.DefaultLanguage);
        private Pen _borderPen;
        private IntPtr _targetWindow;
        private int _selectedIndex;
        /// <summary>
        /// Each flag is cleared by ShowEntries. _closingRaised limits MenuClosed to once per
        /// showing, and _selectionCommitted limits EntryChosen to once per showing.
        /// </summary>
        private bool _closingRaised;
        private bool _selectionCommitted;

        internal event EventHandler<EntryChosenEventArgs> EntryChosen;
        internal event EventHandler MenuClosed;

        internal PopupForm()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96.0F, 96.0F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = UiTheme.Surface;
            // This client size is only a placeholder until ShowEntries computes the real size from
            // the entry count and screen.
            ClientSize = new Size(LogicalPopupWidth, 64);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            DoubleBuffered = true;
            Icon = UiTheme.CreateAppIcon(false);
            Padding = new Padding(1);
            Text = _strings.RecentListWindowTitle;

            _badgeFont = UiTheme.CreateFont(9F, FontStyle.Bold);
            _previewFont = UiTheme.CreateFont(9.5F, FontStyle.Regular);
            _borderPen = new Pen(UiTheme.Border);

            _entryPanel = new FlowLayoutPanel();
            _entryPanel.AutoScroll = false;
            _entryPanel.BackColor = UiTheme.Surface;
            _entryPanel.Dock = DockStyle.Fill;
            _entryPanel.FlowDirection = FlowDirection.TopDown;
            _entryPanel.Margin = Padding.Empty;
            _entryPanel.Padding = new Padding(LogicalOuterPadding);
            _entryPanel.WrapContents = false;
            // Native theming needs a window handle, so it is applied when the panel's handle is
            // created.
            _entryPanel.HandleCreated += delegate { UiTheme.ApplyNativeControlTheme(_entryPanel.Handle); };
            Controls.Add(_entryPanel);

            // The timer dismisses the popup after eight seconds. RestartCloseTimer pushes that
            // back on every show and navigation step.
            _closeTimer = new Timer();
            _closeTimer.Interval = 8000;
            _closeTimer.Tick += delegate { Dismiss(); };
            ResumeLayout(true);
        }

        /// <summary>
        /// Returning true lets Show() display the form without activating it, so focus stays in the
        /// target window.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= WsExToolWindow | WsExNoActivate;
                parameters.ClassStyle |= CsDropShadow;
                return parameters;
            }
        }

        /// <summary>
        /// The order matters. The target window is stored before GetAnchorPoint reads it. The
        /// window is moved to the anchor's screen before any ScaleValue call. Sizing and
        /// PerformLayout come before BuildCards, because card widths read the panel's client width
        /// and AutoScroll.
        /// </summary>
        internal void ShowEntries(IList<QuickListEntry> entries, IntPtr targetWindow)
        {
            // Stopping and hiding first lets a second call while the popup is visible start a
            // fresh showing.
            _closeTimer.Stop();
            if (Visible)
            {
                Hide();
            }

            _entries = CopyVisibleEntries(entries);
            _targetWindow = targetWindow;
            _selectedIndex = 0;
            _closingRaised = false;
            _selectionCommitted = false;
            if (_entries.Count == 0)
            {
                // An empty or all-null list never shows the window but still raises MenuClosed
                // once.
                Dismiss();
                return;
            }

            Point anchor = GetAnchorPoint();
            Screen screen = Screen.FromPoint(anchor);
            MoveHiddenWindowToScreen(screen);

            int cardHeight = ScaleValue(LogicalCardHeight);
            int cardGap = ScaleValue(LogicalCardGap);
            int panelPadding = ScaleValue(LogicalOuterPadding);
            _entryPanel.Padding = new Padding(panelPadding);
            int visibleCount = Math.Min(_entries.Count, VisibleEntryCount);
            // At 96 DPI with five cards: 2 form padding + 16 panel padding + 5 * 48 + 4 * 4 gaps =
            // 274 pixels.
            int panelHeight = Padding.Vertical + panelPadding * 2
                + visibleCount * cardHeight + (visibleCount - 1) * cardGap;
            Rectangle workingArea = screen.WorkingArea;
            // Width and height are clamped to the working area minus an 8-unit margin on each
            // side, and never drop below 1.
            int safeMargin = ScaleValue(8);
            int availableWidth = Math.Max(1, workingArea.Width - safeMargin * 2);
            int availableHeight = Math.Max(1, workingArea.Height - safeMargin * 2);
            ClientSize = new Size(
                Math.Min(ScaleValue(LogicalPopupWidth), availableWidth),
                Math.Min(panelHeight, availableHeight));
            // Scrolling is enabled when more than five entries exist or when the height had to be
            // clamped below panelHeight.
            _entryPanel.AutoScroll = _entries.Count > visibleCount || panelHeight > ClientSize.Height;
            _entryPanel.AutoScrollPosition = Point.Empty;
            // Forces layout now so the panel's client size already reflects the new window size
            // when CreateCard measures it.
            PerformLayout();

            BuildCards();
            ApplyRoundedRegion();
            PositionNearAnchor(anchor, screen);
            if (!Visible)
            {
                Show();
            }
            // Reasserts the topmost z-order and visibility without activation each time the list
            // is shown.
            NativeMethods.SetWindowPos(
                Handle,
                NativeMethods.HWND_TOPMOST,
                Left,
                Top,
                Width,
                Height,
                SwpNoActivate | SwpShowWindow);
            RestartCloseTimer();
        }

        /// <summary>
        /// A null set is ignored. Only the window title uses these strings, so the cards need no
        /// rebuild.
        /// </summary>
        internal void ApplyStrings(AppStringSet strings)
        {
            if (strings == null)
            {
                return;
            }
            _strings = strings;
            Text = _strings.RecentListWindowTitle;
        }

        internal void ApplyConfiguredLogo()
        {
            // The old icon is disposed only after the new one is assigned, so the form never
            // points at a disposed icon.
            Icon previousIcon = Icon;
            Icon = UiTheme.CreateAppIcon(false);
            if (previousIcon != null)
            {
                previousIcon.Dispose();
            }
        }

        internal void ApplyTheme()
        {
            BackColor = UiTheme.Surface;
            _entryPanel.BackColor = UiTheme.Surface;
            if (_borderPen != null)
            {
                _borderPen.Dispose();
            }
            _borderPen = new Pen(UiTheme.Border);
            // Rebuilding gives the cards colours from the current theme. BuildCards reapplies the
            // highlight for _selectedIndex, so the selection survives.
            if (_entries.Count > 0)
            {
                BuildCards();
            }
            Invalidate(true);
        }

        internal void NavigateSelection(int delta)
        {
            if (!Visible || _entries.Count == 0)
            {
                return;
            }

            // The index wraps around. With four entries, stepping -1 from index 0 gives (0 - 1 +
            // 4) % 4 = 3.
            _selectedIndex = (_selectedIndex + delta + _entries.Count) % _entries.Count;
            UpdateCardStyles();
            EnsureSelectedCardVisible();
            RestartCloseTimer();
        }

        internal void ConfirmSelection()
        {
            ChooseIndex(_selectedIndex);
        }

        internal void ChooseIndex(int index)
        {
            // Once an entry has been chosen, further clicks or confirms in the same showing do
            // nothing until ShowEntries runs again.
            if (_selectionCommitted)
            {
                return;
            }

            // An out-of-range index closes the popup without choosing anything.
            if (index < 0 || index >= _entries.Count || _entries[index] == null)
            {
                Dismiss();
                return;
            }

            // The flag is set before any handler runs, and the popup is hidden and MenuClosed
            // raised first. EntryChosen handlers therefore see a closed popup and cannot re-enter
            // a second choice.
            _selectionCommitted = true;
            ClipboardEntry selectedEntry = _entries[index].Entry;
            _closeTimer.Stop();
            Hide();
            RaiseMenuClosed();
            EventHandler<EntryChosenEventArgs> handler = EntryChosen;
            if (handler != null)
            {
                handler(this, new EntryChosenEventArgs(selectedEntry, _targetWindow));
            }
        }

        internal void Dismiss()
        {
            _closeTimer.Stop();
            if (Visible)
            {
                Hide();
            }
            // Repeated calls raise MenuClosed at most once per showing because RaiseMenuClosed
            // latches.
            RaiseMenuClosed();
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WmMouseActivate)
            {
                message.Result = new IntPtr(MaNoActivate);
                return;
            }

            base.WndProc(ref message);
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            base.OnPaint(args);
            args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is inset by half a pixel so the one-pixel antialiased border falls on
            // whole pixels inside the rounded window region. The 16-unit radius matches that
            // region.
            using (GraphicsPath path = UiTheme.CreateRoundedPath(
                new RectangleF(0.5F, 0.5F, Math.Max(0F, ClientSize.Width - 1F), Math.Max(0F, ClientSize.Height - 1F)),
                ScaleValue(16)))
            {
                args.Graphics.DrawPath(_borderPen, path);
            }
        }

        protected override void OnSizeChanged(EventArgs eventArgs)
        {
            base.OnSizeChanged(eventArgs);
            // The window region must follow every size change. Before the handle exists there is
            // nothing to shape.
            if (IsHandleCreated)
            {
                ApplyRoundedRegion();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cards are disposed before the fonts they share, and the border pen and icon are
                // released here too.
                DisposeCards();
                _closeTimer.Dispose();
                _badgeFont.Dispose();
                _previewFont.Dispose();
                _borderPen.Dispose();
                if (Icon != null)
                {
                    Icon.Dispose();
                    Icon = null;
                }
            }
            base.Dispose(disposing);
        }

        private void BuildCards()
        {
            _entryPanel.SuspendLayout();
            DisposeCards();
            for (int index = 0; index < _entries.Count; index++)
            {
                // Copying the loop variable gives each click delegate its own index rather than
                // the final value of the loop counter.
                int capturedIndex = index;
                QuickListEntry item = _entries[index];
                Panel card = CreateCard(item, index == _entries.Count - 1);
                // The handler is attached to the card and all of its children, because a click on
                // the badge or label does not reach the card's own Click event.
                AttachClickHandler(card, delegate { ChooseIndex(capturedIndex); });
                _cards.Add(card);
                _entryPanel.Controls.Add(card);
            }
            _entryPanel.ResumeLayout(true);
            UpdateCardStyles();
        }

        private void DisposeCards()
        {
            // The controls are copied out and cleared before disposal, so disposing does not
            // change the collection while it is being iterated.
            var controls = new Control[_entryPanel.Controls.Count];
            _entryPanel.Controls.CopyTo(controls, 0);
            _entryPanel.Controls.Clear();
            foreach (Control control in controls)
            {
                control.Dispose();
            }
            _cards.Clear();
        }

        private Panel CreateCard(QuickListEntry item, bool isLast)
        {
            const int logicalBadgeWidth = 34;
            const int logicalBadgeHeight = 28;
            const int logicalBadgeLeft = 10;
            const int logicalPreviewLeft = 54;
            const int logicalTrailingPadding = 10;
            int cardHeight = ScaleValue(LogicalCardHeight);
            int cardGap = ScaleValue(LogicalCardGap);
            int badgeWidth = ScaleValue(logicalBadgeWidth);
            int badgeHeight = ScaleValue(logicalBadgeHeight);
            int badgeLeft = ScaleValue(logicalBadgeLeft);
            int previewLeft = ScaleValue(logicalPreviewLeft);
            int trailingPadding = ScaleValue(logicalTrailingPadding);
            // At 96 DPI with no scroll bar, the docked panel is 458 wide inside the form's 1-pixel
            // padding. That gives 458 - 16 - 0 - 2 = 440 for the card. The preview label then gets
            // 440 - 54 - 10 = 376, with a floor of 80 scaled units.
            int scrollBarWidth = _entryPanel.AutoScroll ? SystemInformation.VerticalScrollBarWidth : 0;
            int cardWidth = _entryPanel.ClientSize.Width - _entryPanel.Padding.Horizontal
                - scrollBarWidth - ScaleValue(2);
            cardWidth = Math.Max(1, cardWidth);
            var card = new Panel();
            card.BackColor = UiTheme.Surface;
            card.Cursor = Cursors.Hand;
            // Every card except the last gets a gap below it, matching the (count - 1) gaps
            // counted in ShowEntries.
            card.Margin = new Padding(0, 0, 0, isLast ? 0 : cardGap);
            card.Size = new Size(cardWidth, cardHeight);
            ApplyRoundedRegion(card, ScaleValue(9));
            card.Paint += delegate (object sender, PaintEventArgs args)
            {
                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = UiTheme.CreateRoundedPath(
                    new RectangleF(0.5F, 0.5F, Math.Max(0F, card.ClientSize.Width - 1F), Math.Max(0F, card.ClientSize.Height - 1F)),
                    ScaleValue(9)))
                using (var pen = new Pen(UiTheme.Border))
                {
                    args.Graphics.DrawPath(pen, path);
                }
            };

            var numberBadge = new NumberBadge();
            numberBadge.Font = _badgeFont;
            numberBadge.Location = new Point(badgeLeft, (cardHeight - badgeHeight) / 2);
            numberBadge.Size = new Size(badgeWidth, badgeHeight);
            // The badge shows the sequence number, or a dash when the entry has none.
            numberBadge.Text = item != null && item.SequenceNumber.HasValue
                ? item.SequenceNumber.Value.ToString()
                : "—";
            numberBadge.TextAlign = ContentAlignment.MiddleCenter;

            var preview = new Label();
            preview.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            preview.AutoEllipsis = true;
            preview.Font = _previewFont;
            preview.ForeColor = UiTheme.Text;
            preview.Location = new Point(previewLeft, 0);
            preview.Size = new Size(Math.Max(ScaleValue(80), cardWidth - previewLeft - trailingPadding), cardHeight);
            preview.Text = item == null || item.Entry == null ? string.Empty : item.Entry.OneLinePreview;
            preview.TextAlign = ContentAlignment.MiddleLeft;

            card.Controls.Add(numberBadge);
            card.Controls.Add(preview);
            return card;
        }

        private void AttachClickHandler(Control control, EventHandler handler)
        {
            control.Click += handler;
            foreach (Control child in control.Controls)
            {
                AttachClickHandler(child, handler);
            }
        }

        private void UpdateCardStyles()
        {
            for (int index = 0; index < _cards.Count; index++)
            {
                // Only the selected card gets the soft primary background. NumberBadge paints
                // transparently, so this highlight shows around the badge's corners.
                _cards[index].BackColor = index == _selectedIndex ? UiTheme.PrimarySoft : UiTheme.Surface;
            }
        }

        private void EnsureSelectedCardVisible()
        {
            if (_selectedIndex < 0 || _selectedIndex >= _cards.Count)
            {
                return;
            }
            // This scrolls the panel only as far as needed to bring the selected card into view.
            _entryPanel.ScrollControlIntoView(_cards[_selectedIndex]);
        }

        /// <summary>
        /// The first pass collects every valid number already in use. The second pass drops null
        /// items, keeps the first holder of each valid number and leaves duplicates and invalid
        /// numbers unset. The third pass gives unset items the smallest numbers from 1 that are
        /// neither used nor assigned. For example, input numbers 3, none, 3, 1 become 3, 2, 4, 1,
        /// which sort to 1, 2, 3, 4. The result is then cut to ten. New QuickListEntry objects are
        /// created, so the caller's list is left unchanged.
        /// </summary>
        internal static IList<QuickListEntry> CopyVisibleEntries(IList<QuickListEntry> entries)
        {
            if (entries == null || entries.Count == 0)
            {
                return new List<QuickListEntry>();
            }

            var result = new List<QuickListEntry>(entries.Count);
            var used = new HashSet<int>();
            var assigned = new HashSet<int>();
            foreach (QuickListEntry item in entries)
            {
                if (item != null && item.Entry != null
                    && SequenceNumbering.IsValid(item.SequenceNumber))
                {
                    used.Add(item.SequenceNumber.Value);
                }
            }
            foreach (QuickListEntry item in entries)
            {
                if (item == null || item.Entry == null)
                {
                    continue;
                }
                int? stableSequenceNumber = SequenceNumbering.IsValid(item.SequenceNumber)
                    && assigned.Add(item.SequenceNumber.Value)
                    ? item.SequenceNumber : null;
                result.Add(new QuickListEntry(
                    item.Entry,
                    stableSequenceNumber));
            }

            int nextSequenceNumber = 1;
            for (int index = 0; index < result.Count; index++)
            {
                QuickListEntry item = result[index];
                if (item.SequenceNumber.HasValue)
                {
                    continue;
                }
                while (used.Contains(nextSequenceNumber) || assigned.Contains(nextSequenceNumber))
                {
                    nextSequenceNumber++;
                }
                result[index] = new QuickListEntry(item.Entry, nextSequenceNumber);
                assigned.Add(nextSequenceNumber);
                nextSequenceNumber++;
            }
            // After the fill pass every item has a distinct number, so the sort order is fully
            // determined.
            result.Sort(CompareBySequenceNumber);

            int visibleCount = Math.Min(result.Count, MaximumEntryCount);
            var visibleResult = new List<QuickListEntry>(visibleCount);
            for (int index = 0; index < visibleCount; index++)
            {
                visibleResult.Add(result[index]);
            }
            return visibleResult;
        }

        private static int CompareBySequenceNumber(QuickListEntry left, QuickListEntry right)
        {
            // Numbered entries sort before unnumbered ones, and null items count as unnumbered.
            int? leftSequence = left == null ? null : left.SequenceNumber;
            int? rightSequence = right == null ? null : right.SequenceNumber;
            if (leftSequence.HasValue && rightSequence.HasValue)
            {
                return leftSequence.Value.CompareTo(rightSequence.Value);
            }
            if (leftSequence.HasValue)
            {
                return -1;
            }
            if (rightSequence.HasValue)
            {
                return 1;
            }
            return 0;
        }

        private Point GetAnchorPoint()
        {
            Point caret;
            // Prefers the target window's text caret and falls back to the mouse cursor when no
            // caret point is available.
            if (NativeMethods.TryGetCaretScreenPoint(_targetWindow, out caret))
            {
                return caret;
            }
            return Cursor.Position;
        }

        private static void ApplyRoundedRegion(Control control, int radius)
        {
            // Controls with no area are skipped, because a rounded path of zero size is
            // meaningless.
            if (control == null || control.Width <= 0 || control.Height <= 0)
            {
                return;
            }
            using (GraphicsPath path = UiTheme.CreateRoundedPath(
                new RectangleF(0.0F, 0.0F, control.Width, control.Height),
                radius))
            {
                // The old region is disposed only after the new one is in place.
                Region previousRegion = control.Region;
                control.Region = new Region(path);
                if (previousRegion != null)
                {
                    previousRegion.Dispose();
                }
            }
        }

        private void MoveHiddenWindowToScreen(Screen screen)
        {
            Rectangle workingArea = screen.WorkingArea;
            // Centers the window at its current size inside the working area. Math.Max keeps the
            // left or top edge at the working-area edge when the window is larger. SwpNoSize keeps
            // the size unchanged.
            int left = workingArea.Left + Math.Max(0, (workingArea.Width - Width) / 2);
            int top = workingArea.Top + Math.Max(0, (workingArea.Height - Height) / 2);
            NativeMethods.SetWindowPos(
                Handle,
                NativeMethods.HWND_TOPMOST,
                left,
                top,
                0,
                0,
                SwpNoActivate | SwpNoSize);
        }

        private void PositionNearAnchor(Point anchor, Screen screen)
        {
            Rectangle workingArea = screen.WorkingArea;
            // Example: with a 1920x1040 working area at 96 DPI, a 460x274 window and the anchor at
            // (1900, 1000), left = 1882 overflows and becomes 1920 - 460 - 8 = 1452. Top = 1012
            // also overflows, so the popup flips above the anchor to 1000 - 274 - 12 = 714.
            int left = anchor.X - ScaleValue(18);
            int top = anchor.Y + ScaleValue(12);

            if (left + Width > workingArea.Right)
            {
                left = workingArea.Right - Width - ScaleValue(8);
            }
            if (left < workingArea.Left)
            {
                left = workingArea.Left + ScaleValue(8);
            }
            if (top + Height > workingArea.Bottom)
            {
                top = anchor.Y - Height - ScaleValue(12);
            }
            if (top < workingArea.Top)
            {
                top = workingArea.Top + ScaleValue(8);
            }
            Location = new Point(left, top);
        }

        private void ApplyRoundedRegion()
        {
            if (Width <= 0 || Height <= 0)
            {
                return;
            }

            int radius = ScaleValue(16);
            // Win32 round-rect regions exclude their right and bottom edges, hence the +1 on width
            // and height. The native handle is deleted in finally after Region.FromHrgn has built
            // the managed region from it.
            IntPtr regionHandle = NativeMethods.CreateRoundRectRgn(0, 0, Width + 1, Height + 1, radius, radius);
            try
            {
                Region previousRegion = Region;
                Region = Region.FromHrgn(regionHandle);
                if (previousRegion != null)
                {
                    previousRegion.Dispose();
                }
            }
            finally
            {
                NativeMethods.DeleteObject(regionHandle);
            }
        }

        private void RestartCloseTimer()
        {
            // Stopping before starting restarts the full eight-second countdown.
            _closeTimer.Stop();
            _closeTimer.Start();
        }

        private void RaiseMenuClosed()
        {
            if (_closingRaised)
            {
                return;
            }
            // The latch is set before invoking handlers, so a handler that calls Dismiss does not
            // raise the event again.
            _closingRaised = true;
            EventHandler handler = MenuClosed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private int ScaleValue(int logicalValue)
        {
            double scale = UiTheme.GetDeviceDpi(this) / 96.0;
            // Math.Round uses round-half-to-even, so at 120 DPI (scale 1.25) a value of 18 gives
            // 22.5, which rounds to 22. Results never go below 1.
            return Math.Max(1, (int)Math.Round(logicalValue * scale));
        }

        /// <summary>
        /// A label painted by hand as a filled, bordered rounded rectangle with centered text. Its
        /// transparent background lets the card's selection colour show at the corners.
        /// </summary>
        private sealed class NumberBadge : Label
        {
            internal NumberBadge()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer
                    | ControlStyles.SupportsTransparentBackColor
                    | ControlStyles.UserPaint, true);
                BackColor = Color.Transparent;
            }

            protected override void OnPaint(PaintEventArgs args)
            {
                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var bounds = new RectangleF(
                    0.5F,
                    0.5F,
                    Math.Max(0F, ClientSize.Width - 1F),
                    Math.Max(0F, ClientSize.Height - 1F));
                // The radius is 24 percent of the height, at least 4. A 28-pixel badge gets about
                // 6.7.
                float radius = Math.Max(4F, ClientSize.Height * 0.24F);
                using (GraphicsPath path = UiTheme.CreateRoundedPath(bounds, radius))
                using (var brush = new SolidBrush(UiTheme.PrimarySoft))
                using (var pen = new Pen(UiTheme.Border))
                {
                    args.Graphics.FillPath(brush, path);
                    args.Graphics.DrawPath(pen, path);
                }
                TextRenderer.DrawText(
                    args.Graphics,
                    Text,
                    Font,
                    ClientRectangle,
                    UiTheme.Primary,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
