/*
 * Supplies the owner-drawn controls and small data holders that HistoryForm builds its window
 * from: a padded host that paints a layered soft shadow around one card, caption buttons, an
 * update pill whose width animates on hover, a search magnifier, flat-when-disabled and
 * pill-shaped buttons, a gradient fade strip, a rounded settings menu with its renderer, and a
 * list view that schedules catch-up repaints after scrolling. Each control keeps only its own
 * hover and press flags and takes its colors, fonts, rounded paths and DPI from UiTheme. Sizes
 * given at 96 DPI are scaled by the control's device DPI over 96 at paint or animation time. None
 * of these controls share state with each other.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuickClipboard
{
    internal sealed partial class HistoryForm : Form
    {
        /// <summary>
        /// Hosts exactly one card, docked to fill whatever the padding leaves, and paints the
        /// shadow into the padding band around it; the padding is larger on the right and bottom,
        /// so the shadow reads as falling down and to the right.
        /// </summary>
        private sealed class ShadowHostPanel : Panel
        {
            /// <summary>
            /// Corner radius at 96 DPI; it is scaled on every paint, so a DPI change needs no
            /// rebuild.
            /// </summary>
            private readonly int _logicalCornerRadius;
            /// <summary>
            /// When false, the shadow uses the top-rounded path, so its bottom corners stay square
            /// to match a card that is flush at the bottom.
            /// </summary>
            private readonly bool _roundBottomCorners;

            /// <summary>
            /// A null card throws before any field or property is set, so a half-built panel never
            /// exists.
            /// </summary>
            internal ShadowHostPanel(Control card, int logicalCornerRadius, bool roundBottomCorners = true)
            {
                if (card == null)
                {
                    throw new ArgumentNullException("card");
                }

                _logicalCornerRadius = logicalCornerRadius;
                _roundBottomCorners = roundBottomCorners;
                BackColor = UiTheme.Background;
                DoubleBuffered = true;
                // Dock Fill honours the parent's padding, so these four values are both the card's
                // inset and the only room the shadow has to show.
                Padding = new Padding(4, 3, 7, 8);
                // The whole client is repainted on resize; without this, only newly exposed strips
                // would be drawn and old shadow edges would stay behind.
                ResizeRedraw = true;

                card.Dock = DockStyle.Fill;
                card.Margin = Padding.Empty;
                Controls.Add(card);
            }

            protected override void OnPaint(PaintEventArgs args)
            {
                base.OnPaint(args);
                // Once the padding uses up the client area the card rectangle would have zero or
                // negative size, so nothing is drawn.
                if (ClientSize.Width <= Padding.Horizontal || ClientSize.Height <= Padding.Vertical)
                {
                    return;
                }

                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                float scale = UiTheme.GetDeviceDpi(this) / 96f;
                float cornerRadius = Math.Max(1f, _logicalCornerRadius * scale);
                // The card rectangle is nudged 2 logical px right and 3 down from the padding
                // origin. At 96 DPI on a 200x100 panel with Padding 4,3,7,8 it is x 6, y 6, width
                // 189, height 89.
                RectangleF cardRect = new RectangleF(
                    Padding.Left + (2f * scale),
                    Padding.Top + (3f * scale),
                    ClientSize.Width - Padding.Horizontal,
                    ClientSize.Height - Padding.Vertical);
                Color shadowColor = UiTheme.IsDark
                    ? Color.FromArgb(88, 0, 0, 0)
                    : Color.FromArgb(25, 72, 92, 126);

                // Rings are painted from the widest (spread 4) to the narrowest, so the denser
                // inner rings land on top and build a gradient toward the card. Alpha is
                // A/(spread+2) with a floor of 3: dark A 88 gives 14, 17, 22, 29; light A 25 gives
                // 4, 5, 6, 8.
                for (int spread = 4; spread >= 1; spread--)
                {
                    float offset = spread * scale;
                    RectangleF shadowRect = RectangleF.Inflate(cardRect, offset, offset);
                    int alpha = Math.Max(3, shadowColor.A / (spread + 2));
                    // The radius grows by the same offset as the inflation, so each ring stays
                    // concentric with the card's corners.
                    using (GraphicsPath shadowPath = _roundBottomCorners
                        ? UiTheme.CreateRoundedPath(shadowRect, cornerRadius + offset)
                        : UiTheme.CreateTopRoundedPath(shadowRect, cornerRadius + offset))
                    using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(
                        alpha, shadowColor.R, shadowColor.G, shadowColor.B)))
                    {
                        args.Graphics.FillPath(shadowBrush, shadowPath);
                    }
                }
            }
        }

        /// <summary>
        /// Selects which shape ChromeButton draws; the window switches a button between Maximize
        /// and Restore through the Glyph property.
        /// </summary>
        private enum ChromeGlyph
        {
            Minimize,
            Maximize,
            Restore,
            Close
        }

        /// <summary>
        /// Fully owner-drawn caption button: flat, borderless and out of the tab order. Its hover
        /// and press flags are read only in OnPaint.
        /// </summary>
        private sealed class ChromeButton : Button
        {
            private ChromeGlyph _glyph;
            private bool _hovered;
            private bool _pressed;

            internal ChromeButton(ChromeGlyph glyph)
            {
                _glyph = glyph;
                SetStyle(
                    ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
                BackColor = Color.Transparent;
                Cursor = Cursors.Hand;
                FlatAppearance.BorderSize = 0;
                FlatStyle = FlatStyle.Flat;
                Margin = Padding.Empty;
                TabStop = false;
                UseVisualStyleBackColor = false;
            }

            internal ChromeGlyph Glyph
            {
                get { return _glyph; }
                // Repaints only when the glyph really changes, so repeated sets during
                // window-state updates cost nothing.
                set
                {
                    if (_glyph == value)
                    {
                        return;
                    }
                    _glyph = value;
                    Invalidate();
                }
            }

            protected override void OnMouseEnter(EventArgs eventArgs)
            {
                base.OnMouseEnter(eventArgs);
                _hovered = true;
                Invalidate();
            }

            protected override void OnMouseLeave(EventArgs eventArgs)
            {
                base.OnMouseLeave(eventArgs);
                _hovered = false;
                // Leaving also clears the press, so dragging off the button while holding the
                // mouse does not leave it drawn pressed.
                _pressed = false;
                Invalidate();
            }

            protected override void OnMouseDown(MouseEventArgs eventArgs)
            {
                base.OnMouseDown(eventArgs);
                if (eventArgs.Button == MouseButtons.Left)
                {
                    _pressed = true;
                    Invalidate();
                }
            }

            protected override void OnMouseUp(MouseEventArgs eventArgs)
            {
                base.OnMouseUp(eventArgs);
                // Any button release clears the press, not only the left button that set it.
                _pressed = false;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs args)
            {
                // Clearing to the parent's color makes the button blend into whatever it sits on;
                // with no parent it falls back to Surface.
                Color hostColor = Parent == null ? UiTheme.Surface : Parent.BackColor;
                args.Graphics.Clear(hostColor);

                Color fill = hostColor;
                Color foreground = UiTheme.Muted;
                // The order of checks sets precedence: Close turns red with a white glyph on both
                // hover and press; other glyphs use Selection when pressed, else SurfaceMuted on
                // hover; idle keeps the host color.
                if (_glyph == ChromeGlyph.Close && (_hovered || _pressed))
                {
                    fill = Color.FromArgb(0xE0, 0x44, 0x44);
                    foreground = Color.White;
                }
                else if (_pressed)
                {
                    fill = UiTheme.Selection;
                    foreground = UiTheme.Text;
                }
                else if (_hovered)
                {
                    fill = UiTheme.SurfaceMuted;
                    foreground = UiTheme.Text;
                }

                // Comparing ToArgb checks only the channel values, so a named color equal to the
                // host still counts as equal and the idle state skips the rounded fill.
                if (fill.ToArgb() != hostColor.ToArgb())
                {
                    args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // Fixed, unscaled insets of 3 px at the sides and 5 px top and bottom; a 46x32
                    // button gets a 40x22 highlight at (3,5), with a minimum size of 1x1.
                    RectangleF fillRect = new RectangleF(
                        3f,
                        5f,
                        Math.Max(1, ClientSize.Width - 6),
                        Math.Max(1, ClientSize.Height - 10));
                    using (GraphicsPath path = UiTheme.CreateRoundedPath(fillRect, 9f))
                    using (SolidBrush brush = new SolidBrush(fill))
                    {
                        args.Graphics.FillPath(brush, path);
                    }
                }

                DrawGlyph(args.Graphics, foreground);
            }

            private void DrawGlyph(Graphics graphics, Color color)
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The glyph is 27% of the smaller client side, clamped to 9 to 15 px. A 46x32
                // button gives 32*0.27 = 8.64, raised to 9, with a stroke of max(1.1, 0.945) =
                // 1.1. unit is one eleventh of the glyph.
                float glyphSize = Math.Max(9f, Math.Min(15f, Math.Min(ClientSize.Width, ClientSize.Height) * 0.27f));
                float stroke = Math.Max(1.1f, glyphSize * 0.105f);
                float unit = glyphSize / 11f;
                float x = ClientSize.Width / 2f;
                float y = ClientSize.Height / 2f;
                float left = x - (glyphSize / 2f);
                float top = y - (glyphSize / 2f);

                using (Pen pen = new Pen(color, stroke))
                {
                    // Square caps extend each stroke by half its width, so the ends of the X and
                    // dash look cut off square rather than rounded.
                    pen.StartCap = LineCap.Square;
                    pen.EndCap = LineCap.Square;
                    if (_glyph == ChromeGlyph.Minimize)
                    {
                        // The minimize dash sits below center by 22% of the glyph size instead of
                        // on the centerline.
                        graphics.DrawLine(pen, left, y + (glyphSize * 0.22f), left + glyphSize, y + (glyphSize * 0.22f));
                    }
                    else if (_glyph == ChromeGlyph.Maximize)
                    {
                        graphics.DrawRectangle(pen, left, top, glyphSize, glyphSize);
                    }
                    else if (_glyph == ChromeGlyph.Restore)
                    {
                        // Restore draws two same-size squares offset diagonally by at least 2 px:
                        // with an 11 px glyph, unit is 1, the offset is 2.5 and each square is
                        // 8.5.
                        float offset = Math.Max(2f, 2.5f * unit);
                        graphics.DrawRectangle(pen, left + offset, top, glyphSize - offset, glyphSize - offset);
                        graphics.DrawRectangle(pen, left, top + offset, glyphSize - offset, glyphSize - offset);
                    }
                    else
                    {
                        // Any glyph not matched above, Close included, is drawn as two diagonals
                        // forming an X.
                        graphics.DrawLine(pen, left, top, left + glyphSize, top + glyphSize);
                        graphics.DrawLine(pen, left + glyphSize, top, left, top + glyphSize);
                    }
                }
            }
        }

        // Keep the update notice compact, then reveal its label with a short animation on hover.
        private sealed class UpdateIndicatorButton : Control
        {
            /// <summary>
            /// Both widths are at 96 DPI; AnimateTo scales them, while the constructor uses the
            /// collapsed value as given.
            /// </summary>
            private const int CollapsedWidth = 38;
            private const int ExpandedWidth = 70;
            private readonly Timer _animationTimer;
            private bool _hovered;
            private bool _pressed;
            private int _targetWidth;
            private string _updateText;

            /// <summary>
            /// Starts at 38x34 with the text stored as passed; unlike the UpdateText setter, this
            /// neither maps null to empty nor sets AccessibleName.
            /// </summary>
            internal UpdateIndicatorButton(string updateText)
            {
                _updateText = updateText;
                _targetWidth = CollapsedWidth;
                AccessibleRole = AccessibleRole.PushButton;
                Cursor = Cursors.Hand;
                Size = new Size(CollapsedWidth, 34);
                TabStop = true;
                SetStyle(
                    ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.Selectable |
                    ControlStyles.SupportsTransparentBackColor |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
                BackColor = Color.Transparent;

                _animationTimer = new Timer();
                _animationTimer.Interval = 15;
                // Each tick moves a third of the remaining distance, at least 2 px, never past the
                // target, and stops the timer once there. Expanding 38 to 70 goes 48, 55, 60, 63,
                // 65, 67, 69, 70: eight ticks.
                _animationTimer.Tick += delegate
                {
                    int remaining = _targetWidth - Width;
                    if (remaining == 0)
                    {
                        _animationTimer.Stop();
                        return;
                    }

                    int step = Math.Max(2, Math.Abs(remaining) / 3);
                    Width += Math.Sign(remaining) * Math.Min(Math.Abs(remaining), step);
                    Invalidate();
                };
            }

            internal string UpdateText
            {
                get { return _updateText; }
                set
                {
                    // Null becomes empty and the text is mirrored into AccessibleName, so screen
                    // readers announce the same label that hover shows.
                    _updateText = value ?? string.Empty;
                    AccessibleName = _updateText;
                    Invalidate();
                }
            }

            protected override void OnMouseEnter(EventArgs eventArgs)
            {
                base.OnMouseEnter(eventArgs);
                _hovered = true;
                // Hover widens the pill and leave narrows it, so the label shows only while the
                // pointer is over the control.
                AnimateTo(ExpandedWidth);
            }

            protected override void OnMouseLeave(EventArgs eventArgs)
            {
                base.OnMouseLeave(eventArgs);
                _hovered = false;
                // Clearing the press on leave matches the caption buttons: dragging off never
                // leaves the darker pressed fill.
                _pressed = false;
                AnimateTo(CollapsedWidth);
            }

            protected override void OnMouseDown(MouseEventArgs eventArgs)
            {
                base.OnMouseDown(eventArgs);
                if (eventArgs.Button == MouseButtons.Left)
                {
                    _pressed = true;
                    Invalidate();
                }
            }

            protected override void OnMouseUp(MouseEventArgs eventArgs)
            {
                base.OnMouseUp(eventArgs);
                _pressed = false;
                Invalidate();
            }

            protected override void OnKeyDown(KeyEventArgs eventArgs)
            {
                base.OnKeyDown(eventArgs);
                // The control is Selectable and a tab stop, so Return or Space raise Click to give
                // keyboard users the same action as a mouse click.
                if (eventArgs.KeyCode == Keys.Return || eventArgs.KeyCode == Keys.Space)
                {
                    eventArgs.Handled = true;
                    OnClick(EventArgs.Empty);
                }
            }

            protected override void OnPaint(PaintEventArgs args)
            {
                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Clearing to the parent's color stands in for transparency, since this control
                // paints every pixel itself.
                args.Graphics.Clear(Parent == null ? UiTheme.Surface : Parent.BackColor);
                RectangleF rect = new RectangleF(1f, 1f, Math.Max(1, ClientSize.Width - 2), Math.Max(1, ClientSize.Height - 2));
                Color fill = _pressed ? UiTheme.PrimaryDark : UiTheme.Primary;
                // The radius is half the inner height, at least 8, so the ends are semicircles: a
                // 34 px tall control gives a 32 px rect and a radius of 16.
                using (GraphicsPath path = UiTheme.CreateRoundedPath(rect, Math.Max(8f, rect.Height / 2f)))
                using (SolidBrush brush = new SolidBrush(fill))
                {
                    args.Graphics.FillPath(brush, path);
                }

                // The label appears only once hovering and at least 55 px wide, so early animation
                // frames keep the glyph instead of clipped text; on leave _hovered is false at
                // once, so the glyph returns while the pill is still shrinking.
                if (_hovered && Width >= 55)
                {
                    using (Font font = UiTheme.CreateFont(8.6f, FontStyle.Bold))
                    {
                        TextRenderer.DrawText(
                            args.Graphics,
                            _updateText,
                            font,
                            ClientRectangle,
                            Color.White,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    return;
                }

                DrawDownloadGlyph(args.Graphics);
            }

            protected override void Dispose(bool disposing)
            {
                // The timer is stopped and disposed with the control so no tick runs against a
                // disposed control.
                if (disposing)
                {
                    _animationTimer.Stop();
                    _animationTimer.Dispose();
                }
                base.Dispose(disposing);
            }

            private void AnimateTo(int logicalWidth)
            {
                // The width is given at 96 DPI and scaled like the rest of the window, so the pill
                // keeps its scaled size and the scaled label fits when it expands.
                _targetWidth = (int)Math.Round(logicalWidth * UiTheme.GetDeviceDpi(this) / 96f);
                // Stop then Start restarts the timer whether or not it was running, so changing
                // direction mid-animation continues smoothly from the current width.
                _animationTimer.Stop();
                _animationTimer.Start();
                Invalidate();
            }

            /// <summary>
            /// Draws a downward arrow (shaft from 6 above center to 3 below, two head strokes
            /// meeting 3.5 below) over a tray arc; GDI+ angles run clockwise from the x-axis, so 12
            /// to 168 degrees is the lower part of the ellipse.
            /// </summary>
            private void DrawDownloadGlyph(Graphics graphics)
            {
                float scale = UiTheme.GetDeviceDpi(this) / 96f;
                float x = ClientSize.Width / 2f;
                float y = ClientSize.Height / 2f;
                float stroke = Math.Max(1.4f, 1.65f * scale);
                using (Pen pen = new Pen(Color.White, stroke))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    graphics.DrawLine(pen, x, y - (6f * scale), x, y + (3f * scale));
                    graphics.DrawLine(pen, x - (3.5f * scale), y, x, y + (3.5f * scale));
                    graphics.DrawLine(pen, x + (3.5f * scale), y, x, y + (3.5f * scale));
                    graphics.DrawArc(pen, x - (7f * scale), y - (1f * scale), 14f * scale, 12f * scale, 12f, 156f);
                }
            }
        }

        /// <summary>
        /// Magnifier icon docked to the right edge of its container, 34 px wide, never a tab stop.
        /// </summary>
        private sealed class SearchGlyph : Control
        {
            internal SearchGlyph()
            {
                BackColor = UiTheme.Surface;
                Dock = DockStyle.Right;
                Margin = Padding.Empty;
                TabStop = false;
                Width = 34;
                SetStyle(
                    ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
            }

            protected override void OnPaint(PaintEventArgs args)
            {
                base.OnPaint(args);
                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                float scale = UiTheme.GetDeviceDpi(this) / 96f;
                float diameter = Math.Max(9f, 11.5f * scale);
                float stroke = Math.Max(1.25f, 1.55f * scale);
                // The circle is centered in the width minus the handle's extra 5 logical px, so
                // circle and handle together look centered, and it is lifted one unit above
                // vertical center. At 96 DPI on a 34 px width, x = (34 - 11.5 - 5) / 2 = 8.75.
                float x = Math.Max(1f, ((ClientSize.Width - diameter) - (5f * scale)) / 2f);
                float y = Math.Max(1f, ((ClientSize.Height - diameter) / 2f) - scale);
                using (Pen pen = new Pen(UiTheme.Muted, stroke))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    args.Graphics.DrawEllipse(pen, x, y, diameter, diameter);
                    // The handle starts one unit inside the bottom-right corner of the circle's
                    // bounding box and runs diagonally 4 units beyond it.
                    args.Graphics.DrawLine(
                        pen,
                        x + diameter - scale,
                        y + diameter - scale,
                        x + diameter + (4f * scale),
                        y + diameter + (4f * scale));
                }
            }
        }

        /// <summary>
        /// Windows Forms renders a visible raised border on disabled BUTTON controls,
        /// independent of FlatAppearance.BorderSize. Keep the disabled visual chrome flat
        /// while leaving the pressed and keyboard-focused states native.
        /// </summary>
        private sealed class ThemeButton : Button
        {
            protected override void OnPaint(PaintEventArgs args)
            {
                // Enabled buttons keep the native paint, including pressed and focus visuals.
                if (Enabled)
                {
                    base.OnPaint(args);
                    return;
                }

                // Disabled path: the background, then a one-pixel border in
                // FlatAppearance.BorderColor, then single-line centered text with an ellipsis in
                // ForeColor.
                args.Graphics.Clear(BackColor);
                using (Pen pen = new Pen(FlatAppearance.BorderColor))
                {
                    Rectangle bounds = ClientRectangle;
                    // Width and height shrink by one because DrawRectangle strokes one pixel
                    // beyond the given size; without this the right and bottom edges fall outside
                    // the client area.
                    bounds.Width = Math.Max(0, bounds.Width - 1);
                    bounds.Height = Math.Max(0, bounds.Height - 1);
                    args.Graphics.DrawRectangle(pen, bounds);
                }
                TextRenderer.DrawText(
                    args.Graphics,
                    Text,
                    Font,
                    ClientRectangle,
                    ForeColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Pill-shaped action button that handles the left mouse button itself: it captures on
        /// press and clicks on release only inside its bounds. It shows no focus cues and never
        /// renders as the default button.
        /// </summary>
        private sealed class HeaderActionButton : Button
        {
            private bool _hovered;
            private bool _pressed;

            internal HeaderActionButton()
            {
                SetStyle(
                    ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
                AutoEllipsis = true;
                Padding = Padding.Empty;
                TextAlign = ContentAlignment.MiddleCenter;
                TabStop = false;
            }

            protected override void OnMouseEnter(EventArgs eventArgs)
            {
                base.OnMouseEnter(eventArgs);
                _hovered = true;
                Invalidate();
            }
            protected override void OnMouseLeave(EventArgs eventArgs)
            {
                base.OnMouseLeave(eventArgs);
                _hovered = false;
                _pressed = false;
                Invalidate();
            }
            protected override void OnMouseDown(MouseEventArgs eventArgs)
            {
                // Returning before base keeps Button's own left-button handling out, so Click
                // comes only from the check in OnMouseUp; other buttons go through the base.
                if (eventArgs.Button == MouseButtons.Left)
                {
                    // Capturing the mouse makes sure the release reaches this control even when it
                    // happens outside it.
                    Capture = true;
                    _pressed = true;
                    Invalidate();
                    return;
                }
                base.OnMouseDown(eventArgs);
            }
            protected override void OnMouseUp(MouseEventArgs eventArgs)
            {
                if (eventArgs.Button == MouseButtons.Left)
                {
                    // A click needs a press that began here and a release inside the bounds;
                    // releasing outside cancels without raising Click.
                    bool click = _pressed && ClientRectangle.Contains(eventArgs.Location);
                    Capture = false;
                    _pressed = false;
                    Invalidate();
                    if (click) OnClick(EventArgs.Empty);
                    return;
                }
                base.OnMouseUp(eventArgs);
            }
            protected override void OnPaint(PaintEventArgs args)
            {
                Color host = Parent == null ? UiTheme.SurfaceMuted : Parent.BackColor;
                args.Graphics.Clear(host);
                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                RectangleF rect = new RectangleF(
                    0.5f,
                    0.5f,
                    Math.Max(0f, ClientSize.Width - 1f),
                    Math.Max(0f, ClientSize.Height - 1f));
                // Hover and press share the Selection fill and add a Primary outline; idle uses
                // PrimarySoft with no outline.
                Color fill = _pressed || _hovered ? UiTheme.Selection : UiTheme.PrimarySoft;
                using (GraphicsPath path = UiTheme.CreateRoundedPath(rect, Math.Max(2f, rect.Height / 2f)))
                using (Brush brush = new SolidBrush(fill))
                {
                    args.Graphics.FillPath(brush, path);
                    if (_hovered || _pressed)
                    {
                        using (Pen pen = new Pen(UiTheme.Primary))
                        {
                            args.Graphics.DrawPath(pen, path);
                        }
                    }
                }
                // Text is inset 4 px at the sides and 1 px vertically; NoPrefix shows an ampersand
                // literally instead of as a mnemonic underline.
                Rectangle textBounds = Rectangle.Inflate(ClientRectangle, -4, -1);
                TextRenderer.DrawText(args.Graphics, Text, Font, textBounds, ForeColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            protected override bool ShowFocusCues
            {
                get { return false; }
            }
            public override void NotifyDefault(bool value)
            {
                // Always forwards false, so the button never takes the default-button look even
                // when it is the form's accept button.
                base.NotifyDefault(false);
            }
        }

        /// <summary>
        /// Decorative strip filled left to right from Background to SurfaceMuted; it is disabled
        /// and out of the tab order so it takes no input.
        /// </summary>
        private sealed class ActionOverflowFade : Control
        {
            internal ActionOverflowFade()
            {
                SetStyle(
                    ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
                Enabled = false;
                TabStop = false;
            }

            protected override void OnPaint(PaintEventArgs args)
            {
                Rectangle bounds = ClientRectangle;
                // A zero-size rectangle cannot define a gradient, so collapsed sizes draw nothing.
                if (bounds.Width <= 0 || bounds.Height <= 0)
                {
                    return;
                }

                using (LinearGradientBrush brush = new LinearGradientBrush(
                    bounds, UiTheme.Background, UiTheme.SurfaceMuted,
                    LinearGradientMode.Horizontal))
                {
                    args.Graphics.FillRectangle(brush, bounds);
                }
            }
        }

        /// <summary>
        /// Professional renderer overridden for the settings menu: rounded surface and border with
        /// a radius of 10, a rounded highlight on the selected item, and inset separators.
        /// </summary>
        private sealed class SettingsMenuRenderer : ToolStripProfessionalRenderer
        {
            internal SettingsMenuRenderer()
                : base(new ProfessionalColorTable())
            {
                RoundedEdges = true;
            }

            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs args)
            {
                // Clearing to transparent and filling only the rounded path leaves the corners
                // unpainted; RoundedSettingsMenu's window region clips them.
                args.Graphics.Clear(Color.Transparent);
                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                RectangleF bounds = new RectangleF(0f, 0f, args.ToolStrip.Width - 1, args.ToolStrip.Height - 1);
                using (GraphicsPath path = UiTheme.CreateRoundedPath(bounds, 10f))
                using (SolidBrush brush = new SolidBrush(UiTheme.Surface))
                {
                    args.Graphics.FillPath(brush, path);
                }
            }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs args)
            {
                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // A half-pixel origin and 1.5 px shrink put the one-pixel anti-aliased border on
                // pixel centers, fully inside the strip.
                RectangleF borderBounds = new RectangleF(
                    0.5f,
                    0.5f,
                    args.ToolStrip.Width - 1.5f,
                    args.ToolStrip.Height - 1.5f);
                using (GraphicsPath path = UiTheme.CreateRoundedPath(borderBounds, 10f))
                using (Pen pen = new Pen(UiTheme.Border))
                {
                    args.Graphics.DrawPath(pen, path);
                }
            }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs args)
            {
                // Unselected items draw nothing, so the rounded background shows through.
                if (!args.Item.Selected)
                {
                    return;
                }

                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The highlight is inset 3 px at the sides and 1 px vertically, with a radius of 7
                // that sits inside the menu's larger rounding.
                RectangleF rect = new RectangleF(
                    3f,
                    1f,
                    Math.Max(1, args.Item.Width - 6),
                    Math.Max(1, args.Item.Height - 2));
                using (GraphicsPath path = UiTheme.CreateRoundedPath(rect, 7f))
                using (SolidBrush brush = new SolidBrush(UiTheme.PrimarySoft))
                {
                    args.Graphics.FillPath(brush, path);
                }
            }

            protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs args)
            {
                Rectangle bounds = args.Item.ContentRectangle;
                // The line sits at the vertical middle of the separator's content area.
                int y = bounds.Top + (bounds.Height / 2);
                using (Pen pen = new Pen(UiTheme.Border))
                {
                    // The line spans the whole strip width minus 12 px on each side; Math.Max
                    // keeps the end from falling before the start on very narrow strips.
                    args.Graphics.DrawLine(pen, 12, y, Math.Max(12, args.ToolStrip.Width - 12), y);
                }
            }
        }

        /// <summary>
        /// Context menu without check or image margins, using the custom renderer and 6 px padding;
        /// its window region is reshaped to match the rounded drawing.
        /// </summary>
        private sealed class RoundedSettingsMenu : ContextMenuStrip
        {
            internal RoundedSettingsMenu()
            {
                AutoSize = true;
                BackColor = UiTheme.Surface;
                DropShadowEnabled = true;
                Padding = new Padding(6);
                Renderer = new SettingsMenuRenderer();
                ShowCheckMargin = false;
                ShowImageMargin = false;
            }

            protected override void OnSizeChanged(EventArgs eventArgs)
            {
                base.OnSizeChanged(eventArgs);
                // Sizes of 1 px or less are skipped, since there is no meaningful rounded shape to
                // clip to.
                if (Width <= 1 || Height <= 1)
                {
                    return;
                }

                using (GraphicsPath path = UiTheme.CreateRoundedPath(
                    new RectangleF(0f, 0f, Width, Height), 10f))
                {
                    // The new region is assigned before the old one is disposed, so the control
                    // never holds a disposed region.
                    Region old = Region;
                    Region = new Region(path);
                    if (old != null)
                    {
                        old.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// WinForms listview can leave stale rows after repeated wheel movement. Queue a full,
        /// bounded redraw after wheel and scroll messages so reaching the list's far edge
        /// cannot leave the visible page desynchronized from the selection model.
        /// </summary>
        private sealed class StableHistoryListView : ListView
        {
            /// <summary>
            /// Win32 horizontal and vertical scroll messages, vertical and horizontal mouse wheel,
            /// and the list view's LVM_SCROLL request (LVM_FIRST plus 20).
            /// </summary>
            private const int WmHScroll = 0x0114;
            private const int WmVScroll = 0x0115;
            private const int WmMouseWheel = 0x020A;
            private const int WmMouseHWheel = 0x020E;
            private const int LvmScroll = 0x1014;

            /// <summary>
            /// Folds any burst of scroll messages into one posted redraw until that callback runs.
            /// </summary>
            private bool _redrawQueued;

            internal StableHistoryListView()
            {
                DoubleBuffered = true;
                SetStyle(
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
                // UpdateStyles pushes the changed styles to a window that already exists.
                UpdateStyles();
            }

            protected override void OnHandleCreated(EventArgs eventArgs)
            {
                base.OnHandleCreated(eventArgs);
                // Runs for every new handle, including recreated ones, so native theming is
                // applied to whichever handle is current.
                UiTheme.ApplyNativeControlTheme(Handle);
            }

            internal void QueueFullRedraw()
            {
                // BeginInvoke needs a live handle, and a redraw already queued covers this request
                // too.
                if (_redrawQueued || IsDisposed || !IsHandleCreated)
                {
                    return;
                }

                _redrawQueued = true;
                try
                {
                    // BeginInvoke posts the work behind the current message, so the repaint sees
                    // the final scroll position. The flag is cleared first, so messages that
                    // arrive afterwards can queue another pass.
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        _redrawQueued = false;
                        if (IsDisposed || !IsHandleCreated)
                        {
                            return;
                        }

                        Invalidate();
                        if (Items.Count > 0)
                        {
                            // Repaints from the top visible item through a page plus two rows,
                            // clamped to the last item. A 300 px client with 24 px rows gives 12 +
                            // 2 = 14 rows, so from item 40 it redraws 40 through 54.
                            int first = TopItem == null ? 0 : TopItem.Index;
                            int rowHeight = Math.Max(1, Items[first].Bounds.Height);
                            int visibleRows = Math.Max(1, (ClientSize.Height / rowHeight) + 2);
                            int last = Math.Min(Items.Count - 1, first + visibleRows);
                            // With invalidateOnly false the rows are repainted right away rather
                            // than only marked dirty.
                            RedrawItems(first, last, false);
                        }
                    }));
                }
                catch (InvalidOperationException)
                {
                    _redrawQueued = false;
                }
            }

            protected override void OnResize(EventArgs eventArgs)
            {
                base.OnResize(eventArgs);
                QueueFullRedraw();
            }

            protected override void OnMouseLeave(EventArgs eventArgs)
            {
                base.OnMouseLeave(eventArgs);
                QueueFullRedraw();
            }

            protected override void WndProc(ref Message message)
            {
                // The id is read before base processing, and base runs first, so the list has
                // finished moving before a redraw is queued.
                int messageId = message.Msg;
                base.WndProc(ref message);
                if (messageId == WmMouseWheel ||
                    messageId == WmMouseHWheel ||
                    messageId == WmVScroll ||
                    messageId == WmHScroll ||
                    messageId == LvmScroll)
                {
                    QueueFullRedraw();
                }
            }

            protected override void OnHandleDestroyed(EventArgs eventArgs)
            {
                // Clearing the flag lets a recreated handle queue redraws even if a pending
                // callback never ran.
                _redrawQueued = false;
                base.OnHandleDestroyed(eventArgs);
            }
        }

        /// <summary>
        /// Mutable holder for one displayed row: a ClipboardEntry and an AppMessageContent with a
        /// RecentIndex, a nullable EffectiveNumber and a Preview string.
        /// </summary>
        private sealed class DisplayEntry
        {
            internal ClipboardEntry Entry;
            internal AppMessageContent Message;
            internal int RecentIndex;
            internal int? EffectiveNumber;
            internal string Preview;
        }

        /// <summary>
        /// Three visual tones a button can be given: Neutral, Primary and Danger.
        /// </summary>
        private enum ButtonTone
        {
            Neutral,
            Primary,
            Danger
        }

        private sealed class SettingsOption
        {
            internal string Value;
            internal string DisplayName;
            /// <summary>
            /// List controls show an item by its ToString, so DisplayName is what users see while
            /// Value carries the stored setting.
            /// </summary>
            public override string ToString() { return DisplayName; }
        }
    }
}
