/*
 * Shows a borderless, topmost row of number chips near the mouse pointer without taking focus from
 * the active window. ShowNumbers builds one clickable chip per number. ShowLockedNumber builds a
 * title and a chip that cannot be clicked. Both clear the old content and then go through
 * ShowContent, which sizes, rounds, places and shows the window and starts the close timer. A chip
 * click, the timer and Dismiss all end in RaiseMenuClosed, and the _closingRaised flag lets each
 * shown popup report MenuClosed at most once. A chip click raises NumberChosen first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuickClipboard
{
    /// <summary>
    /// Carries the clicked chip's number from ChooseNumber to the NumberChosen handlers.
    /// </summary>
    internal sealed class LockNumberChosenEventArgs : EventArgs
    {
        internal LockNumberChosenEventArgs(int sequenceNumber)
        {
            SequenceNumber = sequenceNumber;
        }

        internal int SequenceNumber { get; private set; }
    }

    /// <summary>
    /// The popup of a long Ctrl+C. Like PopupForm it is a topmost tool window that never takes
    /// focus, so the program the text was copied from keeps its focus and selection while the
    /// user picks a number.
    /// </summary>
    internal sealed class SequenceLockPopupForm : Form
    {
        /// <summary>
        /// Sizes in 96-DPI pixels. ScaleValue converts them for the screen's actual DPI each time
        /// the popup is laid out.
        /// </summary>
        private const int LogicalChipSize = 40;
        private const int LogicalChipGap = 6;
        private const int LogicalOuterPadding = 10;
        /// <summary>
        /// The number row closes after the same 8 s as PopupForm; the notice of an already locked
        /// text only needs to be read, so it goes sooner.
        /// </summary>
        private const int NumbersCloseMilliseconds = 8000;
        private const int LockedNumberCloseMilliseconds = 2600;

        /// <summary>
        /// Win32 style bits for CreateParams. The tool-window style keeps the popup out of the
        /// taskbar and Alt+Tab, and the no-activate style stops clicks from activating it.
        /// </summary>
        private const int WsExToolWindow = 0x00000080;
        private const int WsExNoActivate = 0x08000000;
        private const int CsDropShadow = 0x00020000;
        private const int WmMouseActivate = 0x0021;
        private const int MaNoActivate = 3;
        /// <summary>
        /// Flags for the SetWindowPos call in ShowContent.
        /// </summary>
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpShowWindow = 0x0040;

        /// <summary>
        /// Holds the chips of the current Show call. ClearContent empties it and disposes them.
        /// </summary>
        private readonly FlowLayoutPanel _contentPanel;
        /// <summary>
        /// Runs once per Show call. Its Tick calls Dismiss, which stops it.
        /// </summary>
        private readonly Timer _closeTimer;
        private readonly Font _numberFont;
        private readonly Font _titleFont;
        /// <summary>
        /// Not readonly because ApplyTheme swaps in a new pen with the new border colour.
        /// </summary>
        private Pen _borderPen;
        /// <summary>
        /// Starts true because nothing is open yet: a Dismiss before the first Show* has closed
        /// nothing and must not report a close.
        /// </summary>
        private bool _closingRaised = true;

        /// <summary>
        /// Raised only when a chip is clicked while the popup is open.
        /// </summary>
        internal event EventHandler<LockNumberChosenEventArgs> NumberChosen;
        /// <summary>
        /// Raised at most once for each Show call, whether the popup closes by a click, the timer
        /// or Dismiss.
        /// </summary>
        internal event EventHandler MenuClosed;

        internal SequenceLockPopupForm()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96.0F, 96.0F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = UiTheme.Surface;
            // This is only an initial size. ShowContent sets the real client size from the chips.
            ClientSize = new Size(200, 60);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            DoubleBuffered = true;
            Icon = UiTheme.CreateAppIcon(false);
            // Leaves a one-pixel frame around the docked panel so the border that OnPaint draws
            // stays visible.
            Padding = new Padding(1);

            _numberFont = UiTheme.CreateFont(11F, FontStyle.Bold);
            _titleFont = UiTheme.CreateFont(9.5F, FontStyle.Regular);
            _borderPen = new Pen(UiTheme.Border);

            _contentPanel = new FlowLayoutPanel();
            _contentPanel.BackColor = UiTheme.Surface;
            _contentPanel.Dock = DockStyle.Fill;
            _contentPanel.FlowDirection = FlowDirection.LeftToRight;
            _contentPanel.Margin = Padding.Empty;
            // Keeps all chips on one row, which the width sum in ShowContent relies on.
            _contentPanel.WrapContents = false;
            Controls.Add(_contentPanel);

            _closeTimer = new Timer();
            // An unattended popup closes through the same path as an explicit Dismiss, so
            // MenuClosed is still reported.
            _closeTimer.Tick += delegate { Dismiss(); };
            ResumeLayout(true);
        }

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
        /// One chip per free number, in the order given, on a single row.
        /// </summary>
        internal void ShowNumbers(IList<int> numbers)
        {
            // Old chips are removed before the empty check, so an empty or null list also leaves
            // nothing behind. Dismiss then reports a close only if a popup was open.
            ClearContent();
            if (numbers == null || numbers.Count == 0)
            {
                Dismiss();
                return;
            }

            foreach (int number in numbers)
            {
                // Gives each Click handler its own copy of the number.
                int chosenNumber = number;
                var chip = new Button();
                chip.Cursor = Cursors.Hand;
                chip.FlatStyle = FlatStyle.Flat;
                chip.FlatAppearance.BorderColor = UiTheme.Border;
                chip.FlatAppearance.BorderSize = 1;
                chip.FlatAppearance.MouseOverBackColor = UiTheme.Selection;
                chip.FlatAppearance.MouseDownBackColor = UiTheme.Selection;
                // Keeps the chips out of keyboard focus, since the window is never meant to be
                // focused.
                chip.TabStop = false;
                chip.UseVisualStyleBackColor = false;
                chip.Click += delegate { ChooseNumber(chosenNumber); };
                _contentPanel.Controls.Add(StyleChip(chip, chosenNumber));
            }
            ShowContent(NumbersCloseMilliseconds);
        }

        /// <summary>
        /// Nothing can be chosen here; the chip only shows the number the text already holds.
        /// </summary>
        internal void ShowLockedNumber(int number, string title)
        {
            ClearContent();
            var titleLabel = new Label();
            titleLabel.AutoSize = true;
            titleLabel.Font = _titleFont;
            titleLabel.ForeColor = UiTheme.Text;
            titleLabel.Margin = new Padding(0, 0, ScaleValue(LogicalChipGap), 0);
            // Pushes the title text down so it sits beside the chip rather than at the top of the
            // row.
            titleLabel.Padding = new Padding(0, ScaleValue(11), 0, 0);
            // A null title shows an empty label instead of failing.
            titleLabel.Text = title ?? string.Empty;
            _contentPanel.Controls.Add(titleLabel);

            // A Label has no click behaviour here, so this popup closes only by its timer or by
            // Dismiss.
            var chip = new Label();
            chip.TextAlign = ContentAlignment.MiddleCenter;
            _contentPanel.Controls.Add(StyleChip(chip, number));
            ShowContent(LockedNumberCloseMilliseconds);
        }

        internal void Dismiss()
        {
            // Stops the timer first so a pending tick cannot start a second Dismiss. Calling
            // Dismiss again still reports only one close, because RaiseMenuClosed checks the flag.
            _closeTimer.Stop();
            if (Visible)
            {
                Hide();
            }
            RaiseMenuClosed();
        }

        internal void ApplyConfiguredLogo()
        {
            // The old icon is disposed only after the new one is assigned, so the form never holds
            // a disposed icon.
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
            _contentPanel.BackColor = UiTheme.Surface;
            if (_borderPen != null)
            {
                _borderPen.Dispose();
            }
            _borderPen = new Pen(UiTheme.Border);
            // The chips are built afresh by every Show call, so they take the new colours then.
            Invalidate(true);
        }

        protected override void WndProc(ref Message message)
        {
            // Answering MA_NOACTIVATE lets a click reach the chip without activating this window,
            // so focus stays in the other program.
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
            // The half-pixel inset puts the one-pixel pen inside the client area. The radius of 16
            // matches ApplyRoundedRegion.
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
            // The window region needs a handle. Before the handle exists, ShowContent applies the
            // region itself.
            if (IsHandleCreated)
            {
                ApplyRoundedRegion();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes the chips and their regions before the fonts and pen they were drawn
                // with.
                ClearContent();
                _closeTimer.Dispose();
                _numberFont.Dispose();
                _titleFont.Dispose();
                _borderPen.Dispose();
                if (Icon != null)
                {
                    Icon.Dispose();
                    Icon = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// NumberChosen is raised before MenuClosed: the context's MenuClosed handler forgets the
        /// copied entry, and the choice has to lock that entry first.
        /// </summary>
        private void ChooseNumber(int number)
        {
            // If the flag is set, the popup has already closed by the timer or Dismiss, so a late
            // click changes nothing.
            if (_closingRaised)
            {
                return;
            }

            _closeTimer.Stop();
            // The popup is hidden before handlers run, so it is gone by the time they act on the
            // choice.
            Hide();
            EventHandler<LockNumberChosenEventArgs> handler = NumberChosen;
            if (handler != null)
            {
                handler(this, new LockNumberChosenEventArgs(number));
            }
            RaiseMenuClosed();
        }

        /// <summary>
        /// The colours of PopupForm's number badge on a rounded square of the chip size.
        /// </summary>
        private Control StyleChip(Control chip, int number)
        {
            // At 144 DPI, the 40-pixel chip becomes 60 and the gap 6 becomes 9. The corner radius
            // is 60 × 0.24 = 14.4.
            int size = ScaleValue(LogicalChipSize);
            chip.BackColor = UiTheme.PrimarySoft;
            chip.Font = _numberFont;
            chip.ForeColor = UiTheme.Primary;
            chip.Margin = new Padding(0, 0, ScaleValue(LogicalChipGap), 0);
            chip.Size = new Size(size, size);
            chip.Text = number.ToString();
            using (GraphicsPath path = UiTheme.CreateRoundedPath(new RectangleF(0F, 0F, size, size), size * 0.24F))
            {
                // Clips the chip to a rounded square. ClearContent later disposes this Region
                // together with the chip.
                chip.Region = new Region(path);
            }
            return chip;
        }

        private void ClearContent()
        {
            // Copies the controls to an array so they can be disposed after Clear detaches them.
            // Clear alone does not dispose them.
            var controls = new Control[_contentPanel.Controls.Count];
            _contentPanel.Controls.CopyTo(controls, 0);
            _contentPanel.Controls.Clear();
            foreach (Control control in controls)
            {
                // The region is read before Dispose, because the chip is no longer usable
                // afterwards.
                Region region = control.Region;
                control.Dispose();
                if (region != null)
                {
                    region.Dispose();
                }
            }
        }

        private void ShowContent(int closeMilliseconds)
        {
            // Restarts the countdown and re-arms the close flag. A Show call on an already open
            // popup replaces the content without reporting a close.
            _closeTimer.Stop();
            _closingRaised = false;
            int padding = ScaleValue(LogicalOuterPadding);
            _contentPanel.Padding = new Padding(padding);
            // The preferred width includes the padding and every item's right margin.
            Size preferred = _contentPanel.GetPreferredSize(Size.Empty);
            // The last item's right margin is the chip gap, which is dropped from the width.
            ClientSize = new Size(
                Padding.Horizontal + Math.Max(ScaleValue(LogicalChipSize), preferred.Width - ScaleValue(LogicalChipGap)),
                Padding.Vertical + padding * 2 + ScaleValue(LogicalChipSize));
            // The region and position use the final size, so they follow the size change above.
            ApplyRoundedRegion();
            PositionNearCursor();
            if (!Visible)
            {
                Show();
            }
            // Re-asserts topmost order on every show without activating, in case another topmost
            // window has moved above the popup.
            NativeMethods.SetWindowPos(
                Handle,
                NativeMethods.HWND_TOPMOST,
                Left,
                Top,
                Width,
                Height,
                SwpNoActivate | SwpShowWindow);
            // Set on every show because the number row and the locked notice use different delays.
            _closeTimer.Interval = closeMilliseconds;
            _closeTimer.Start();
        }

        /// <summary>
        /// Below and a little left of the pointer, flipped above it or pulled inside when that
        /// would leave the working area, as PopupForm places itself at its anchor.
        /// </summary>
        private void PositionNearCursor()
        {
            Point anchor = Cursor.Position;
            Rectangle workingArea = Screen.FromPoint(anchor).WorkingArea;
            // At 96 DPI with the pointer at (500, 300), the popup starts at (482, 312).
            int left = anchor.X - ScaleValue(18);
            int top = anchor.Y + ScaleValue(12);
            // The checks run in order. If the popup is wider than the working area, the left-edge
            // check wins.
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
                // Flips the popup above the pointer with the same 12-pixel gap.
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
            // Skips the call because a zero-sized window has no region to build.
            if (Width <= 0 || Height <= 0)
            {
                return;
            }

            int radius = ScaleValue(16);
            // CreateRoundRectRgn leaves out the right and bottom edges, so the extra pixel covers
            // the whole window.
            IntPtr regionHandle = NativeMethods.CreateRoundRectRgn(0, 0, Width + 1, Height + 1, radius, radius);
            try
            {
                // The previous Region is disposed only after the new one replaces it.
                Region previousRegion = Region;
                Region = Region.FromHrgn(regionHandle);
                if (previousRegion != null)
                {
                    previousRegion.Dispose();
                }
            }
            finally
            {
                // Deletes the GDI region handle in every case, even if building the Region fails.
                NativeMethods.DeleteObject(regionHandle);
            }
        }

        private void RaiseMenuClosed()
        {
            if (_closingRaised)
            {
                return;
            }
            // The flag is set before handlers run, so a handler that calls Dismiss cannot report
            // the close twice.
            _closingRaised = true;
            EventHandler handler = MenuClosed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Reads the scale from the form's current auto-scale dimensions, which follow the DPI of
        /// the screen the form is on.
        /// </summary>
        private int ScaleValue(int logicalValue)
        {
            // At 144 DPI the scale is 1.5, so ScaleValue(16) is 24. The Max keeps small values
            // from rounding to 0.
            double scale = CurrentAutoScaleDimensions.Width / 96.0;
            return Math.Max(1, (int)Math.Round(logicalValue * scale));
        }
    }
}
