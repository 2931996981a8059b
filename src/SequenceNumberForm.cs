/*
 * A modal, borderless dialog with one numeric box and Save and Cancel buttons. The box is limited
 * to 0 to 9999999, and the initial number is clamped into that range. The buttons close the dialog
 * through their DialogResult, and Enter and Escape map to them through AcceptButton and
 * CancelButton. A rounded region is applied on every resize, and a border is painted to match it.
 * The caller shows the dialog and reads SequenceNumber once it returns OK.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuickClipboard
{
    /// <summary>
    /// The Edit number dialog of the history window. It only asks for the number; the caller
    /// reads SequenceNumber after OK and applies it, so Cancel changes nothing.
    /// </summary>
    internal sealed class SequenceNumberForm : Form
    {
        /// <summary>
        /// The range SequenceNumbering.IsValid accepts, so the box cannot produce a number the
        /// history store would refuse.
        /// </summary>
        private const int MinimumSequenceNumber = 0;
        private const int MaximumSequenceNumber = 9999999;

        /// <summary>
        /// Holds the edited number. SequenceNumber reads it back.
        /// </summary>
        private readonly NumericUpDown _numberBox;
        private readonly Pen _borderPen;

        /// <summary>
        /// The strings argument is read immediately for every caption.
        /// </summary>
        internal SequenceNumberForm(int initialSequenceNumber, AppStringSet strings)
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = UiTheme.Surface;
            // Positions and sizes below are in 96-DPI pixels. AutoScaleMode.Dpi scales them to the
            // screen.
            ClientSize = new Size(320, 172);
            Font = UiTheme.CreateFont(9.5F, FontStyle.Regular);
            ForeColor = UiTheme.Text;
            // With no native border, the window chrome is applied once the handle exists.
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = strings.SetSequence;
            Icon = UiTheme.CreateAppIcon(false);
            _borderPen = new Pen(UiTheme.Border);

            var titleLabel = new Label();
            titleLabel.AutoSize = false;
            titleLabel.Font = UiTheme.CreateFont(11F, FontStyle.Bold);
            titleLabel.Location = new Point(20, 16);
            titleLabel.Size = new Size(280, 30);
            titleLabel.Text = strings.SetSequence;
            titleLabel.TextAlign = ContentAlignment.MiddleLeft;

            var valueLabel = new Label();
            valueLabel.AutoSize = false;
            valueLabel.ForeColor = UiTheme.Muted;
            valueLabel.Location = new Point(20, 58);
            valueLabel.Size = new Size(110, 30);
            valueLabel.Text = strings.SequenceValue;
            valueLabel.TextAlign = ContentAlignment.MiddleLeft;

            _numberBox = new NumericUpDown();
            _numberBox.BackColor = UiTheme.SurfaceMuted;
            _numberBox.BorderStyle = BorderStyle.FixedSingle;
            _numberBox.ForeColor = UiTheme.Text;
            _numberBox.Location = new Point(136, 60);
            _numberBox.Minimum = MinimumSequenceNumber;
            _numberBox.Maximum = MaximumSequenceNumber;
            _numberBox.Size = new Size(164, 28);
            // Clamping comes before the assignment because Value throws outside Minimum..Maximum.
            // For example, -5 becomes 0 and 12000000 becomes 9999999.
            _numberBox.Value = Math.Max(MinimumSequenceNumber, Math.Min(MaximumSequenceNumber, initialSequenceNumber));
            // The native theme needs the box's window handle, so it waits until the handle is
            // created.
            _numberBox.HandleCreated += delegate { UiTheme.ApplyNativeControlTheme(_numberBox.Handle); };
            // The whole number is selected so typing replaces it.
            _numberBox.Enter += delegate { _numberBox.Select(0, _numberBox.Text.Length); };

            Button saveButton = CreateButton(strings.Save, true);
            // A button with a DialogResult closes the modal dialog with that result, without a
            // Click handler.
            saveButton.DialogResult = DialogResult.OK;
            saveButton.Location = new Point(116, 116);
            Button cancelButton = CreateButton(strings.Cancel, false);
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(212, 116);

            Controls.Add(titleLabel);
            Controls.Add(valueLabel);
            Controls.Add(_numberBox);
            Controls.Add(saveButton);
            Controls.Add(cancelButton);
            // Enter saves and Escape cancels, even while the numeric box has focus.
            AcceptButton = saveButton;
            CancelButton = cancelButton;
            // Focus starts in the box, which triggers its Enter handler and selects the number.
            ActiveControl = _numberBox;
            // Both chrome calls need the form's window handle, so they run once it is created.
            HandleCreated += delegate
            {
                UiTheme.ApplyWindowChrome(Handle);
                UiTheme.RemoveNativeWindowBorder(Handle);
            };
            ResumeLayout(true);
        }

        /// <summary>
        /// Read after ShowDialog returns OK. Reading the box's Value commits digits still being
        /// typed, so Enter pressed straight from the box returns what was typed.
        /// </summary>
        internal int SequenceNumber
        {
            // The cast cannot overflow because Maximum is within int range.
            get { return (int)_numberBox.Value; }
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            base.OnPaint(args);
            args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset keeps the one-pixel border inside the client area. Its radius
            // of 16 matches the region set in OnSizeChanged.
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
            // Reshapes the window on every size change, including DPI scaling, so its corners
            // follow the painted border.
            HistoryForm.ApplyRoundedRegion(this, ScaleValue(16));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _borderPen.Dispose();
                if (Icon != null)
                {
                    // The icon was created for this form in the constructor, so it is released
                    // here.
                    Icon.Dispose();
                    Icon = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Save uses the history window's primary button colours, Cancel its neutral ones.
        /// </summary>
        private static Button CreateButton(string text, bool primary)
        {
            var button = new Button();
            button.Cursor = Cursors.Hand;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = primary ? UiTheme.Primary : UiTheme.Border;
            button.FlatAppearance.MouseOverBackColor = primary ? UiTheme.PrimaryDark : UiTheme.PrimarySoft;
            button.FlatAppearance.MouseDownBackColor = primary ? UiTheme.PrimaryDark : UiTheme.Selection;
            button.BackColor = primary ? UiTheme.Primary : UiTheme.Surface;
            button.ForeColor = primary ? UiTheme.Surface : UiTheme.Text;
            button.Size = new Size(88, 36);
            button.Text = text;
            button.UseVisualStyleBackColor = false;
            return button;
        }

        /// <summary>
        /// At 120 DPI the scale is 1.25, so ScaleValue(16) is 20. The result is never less than 1.
        /// </summary>
        private int ScaleValue(int logicalValue)
        {
            return Math.Max(1, (int)Math.Round(logicalValue * (CurrentAutoScaleDimensions.Width / 96.0)));
        }
    }
}
