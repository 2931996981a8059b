/*
 * Paints the owner-drawn history list and app-message banners, and wires the form's buttons,
 * splitter, list and window events to the rest of the form. DrawHistoryItem fills a full-width row
 * and then lays out every column itself, passing each cell to DrawHistoryCell. DrawHistorySubItem
 * is the per-subitem path into the same cell painter. Rows tagged with an AppMessageContent skip
 * the cells and are painted whole by DrawAppMessageRow. Drag feedback is shared state:
 * SetInsertionMark and ClearInsertionMark write _dropTargetItem and _dropAfterTarget, and
 * DrawHistoryCell reads them to draw the insertion bar. The handlers mostly forward to other form
 * methods or raise the form's events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuickClipboard
{
    internal sealed partial class HistoryForm : Form
    {
        /// <summary>
        /// A panel clipped to a rounded shape through its Region, with a one-pixel border painted
        /// along the same outline. When roundBottomCorners is false, only the top corners are
        /// rounded.
        /// </summary>
        private sealed class RoundedPanel : Panel
        {
            private readonly Color _borderColor;
            /// <summary>
            /// Radius in 96-DPI logical pixels. EffectiveCornerRadius scales it at paint and region
            /// time.
            /// </summary>
            private readonly int _cornerRadius;
            private readonly bool _roundBottomCorners;

            internal RoundedPanel(Color backgroundColor, Color borderColor, int cornerRadius, bool roundBottomCorners = true)
            {
                _borderColor = borderColor;
                _cornerRadius = cornerRadius;
                _roundBottomCorners = roundBottomCorners;
                BackColor = backgroundColor;
                DoubleBuffered = true;
                // The two-pixel padding keeps docked children off the border line.
                Padding = new Padding(2);
                // ResizeRedraw repaints the whole panel on resize. Otherwise only newly exposed
                // areas repaint, and old border segments would stay visible.
                ResizeRedraw = true;
            }

            private float EffectiveCornerRadius
            {
                // Scales by the device DPI over 96 and clamps to at least 1. For example, a radius
                // of 8 at 144 DPI becomes 12.
                get { return Math.Max(1f, _cornerRadius * (UiTheme.GetDeviceDpi(this) / 96f)); }
            }

            protected override void OnPaint(PaintEventArgs args)
            {
                base.OnPaint(args);
                // A client area one pixel wide or tall would give a border rectangle of zero or
                // negative size, so nothing is drawn.
                if (ClientSize.Width <= 1 || ClientSize.Height <= 1)
                {
                    return;
                }

                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The half-pixel offset centres the one-pixel pen on pixel centres, so the
                // antialiased line stays sharp. Shrinking by one keeps the right and bottom
                // strokes inside the client area.
                RectangleF bounds = new RectangleF(0.5f, 0.5f, ClientSize.Width - 1f, ClientSize.Height - 1f);
                using (GraphicsPath path = _roundBottomCorners
                    ? UiTheme.CreateRoundedPath(bounds, EffectiveCornerRadius)
                    : UiTheme.CreateTopRoundedPath(bounds, EffectiveCornerRadius))
                using (Pen pen = new Pen(_borderColor))
                {
                    args.Graphics.DrawPath(pen, path);
                }
            }

            /// <summary>
            /// The clip region has a fixed size, so it is rebuilt whenever the panel is resized.
            /// </summary>
            protected override void OnResize(EventArgs eventArgs)
            {
                base.OnResize(eventArgs);
                UpdateRoundedRegion();
            }

            /// <summary>
            /// Also rebuilt once the window handle exists, so a size set before the handle was
            /// created still gets its region.
            /// </summary>
            protected override void OnHandleCreated(EventArgs eventArgs)
            {
                base.OnHandleCreated(eventArgs);
                UpdateRoundedRegion();
            }

            private void UpdateRoundedRegion()
            {
                if (ClientSize.Width <= 1 || ClientSize.Height <= 1)
                {
                    return;
                }

                // Unlike the paint path, this uses the full client size with no inset, so the clip
                // region takes in the border pixels.
                RectangleF bounds = new RectangleF(0f, 0f, ClientSize.Width, ClientSize.Height);
                using (GraphicsPath path = _roundBottomCorners
                    ? UiTheme.CreateRoundedPath(bounds, EffectiveCornerRadius)
                    : UiTheme.CreateTopRoundedPath(bounds, EffectiveCornerRadius))
                {
                    // The new region is assigned before the old one is disposed, so the control
                    // never holds a disposed Region.
                    Region oldRegion = Region;
                    Region = new Region(path);
                    if (oldRegion != null)
                    {
                        oldRegion.Dispose();
                    }
                }

                // Repaints so the border is redrawn inside the new clip shape.
                Invalidate();
            }
        }

        /// <summary>
        /// Collects the entries in the list's current visual order. Locked entries are skipped, and
        /// so are rows whose Tag is not a ClipboardEntry, such as app-message rows.
        /// </summary>
        private List<ClipboardEntry> BuildUnlockedDisplayOrder()
        {
            List<ClipboardEntry> displayEntries = new List<ClipboardEntry>();
            foreach (ListViewItem item in _historyList.Items)
            {
                ClipboardEntry entry = item.Tag as ClipboardEntry;
                if (entry != null && !entry.IsSequenceLocked)
                {
                    displayEntries.Add(entry);
                }
            }

            return displayEntries;
        }

        /// <summary>
        /// Compares two entry lists position by position by reference identity, not equality. A
        /// null on either side, including both, gives false. Two empty lists give true.
        /// </summary>
        private static bool EntryOrdersMatch(
            IList<ClipboardEntry> left,
            IList<ClipboardEntry> right)
        {
            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            for (int i = 0; i < left.Count; i++)
            {
                if (!ReferenceEquals(left[i], right[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private void SetInsertionMark(ListViewItem item, bool afterItem)
        {
            // Drag-over fires repeatedly, so an unchanged target and side returns early and avoids
            // repainting the list on every mouse move.
            if (ReferenceEquals(_dropTargetItem, item)
                && _dropAfterTarget == afterItem)
            {
                return;
            }

            _dropTargetItem = item;
            _dropAfterTarget = afterItem;
            _historyList.Invalidate();
            _historyList.QueueFullRedraw();
        }

        private void ClearInsertionMark()
        {
            // Does nothing when no mark is set, which keeps repeated Leave events cheap.
            if (_dropTargetItem == null)
            {
                return;
            }

            _dropTargetItem = null;
            _dropAfterTarget = false;
            // Only invalidates while the list is not disposed, because this can run as the list is
            // torn down.
            if (!_historyList.IsDisposed)
            {
                _historyList.Invalidate();
                _historyList.QueueFullRedraw();
            }
        }

        /// <summary>
        /// Gives the rectangle of one column cell, using the same left-origin rule as
        /// DrawHistoryItem so that hit tests match the painted cells. For example, if subitem 1
        /// starts at x=120 and column 0 is 100 wide, left is 20. Column 2, with column 1 300 wide,
        /// then starts at 420. A null item or an out-of-range column gives Rectangle.Empty.
        /// </summary>
        private Rectangle GetHistoryCellBounds(ListViewItem item, int columnIndex)
        {
            if (item == null || columnIndex < 0 || columnIndex >= _historyList.Columns.Count)
            {
                return Rectangle.Empty;
            }

            int left = item.Bounds.Left;
            // The row origin is derived from subitem 1's left edge minus column 0's width. When
            // there is no second subitem, or its bounds have zero width, item.Bounds.Left is used
            // instead.
            if (item.SubItems.Count > 1)
            {
                Rectangle summaryBounds = item.SubItems[1].Bounds;
                if (summaryBounds.Width > 0)
                {
                    left = summaryBounds.Left - _historyList.Columns[0].Width;
                }
            }

            int x = left;
            for (int index = 0; index < columnIndex; index++)
            {
                x += _historyList.Columns[index].Width;
            }

            return new Rectangle(x, item.Bounds.Top, _historyList.Columns[columnIndex].Width, item.Bounds.Height);
        }

        /// <summary>
        /// Centres a group made of the lock slot, a gap and the pill inside the first cell. The
        /// lock slot is reserved even for unlocked entries, so pills line up across rows. As an
        /// example, if ScaleValue returned its argument, a 100x56 cell gives lockWidth 13, gap 6,
        /// pillWidth min(52, 100-18-13-6=63)=52, and pillHeight min(32, 42)=32. The group is 71
        /// wide, so groupLeft is left+14, the lock sits at top+21 and the pill at x=left+33,
        /// y=top+12.
        /// </summary>
        private void GetSequenceVisualBounds(
            Rectangle cellBounds,
            out RectangleF lockBounds,
            out RectangleF pillBounds)
        {
            int lockWidth = ScaleValue(13);
            int gap = ScaleValue(6);
            // Narrow cells shrink the pill, but never below 1 pixel, so the rectangle stays valid.
            int pillWidth = Math.Min(
                ScaleValue(52),
                Math.Max(1, cellBounds.Width - ScaleValue(18) - lockWidth - gap));
            int pillHeight = Math.Min(
                ScaleValue(32),
                Math.Max(1, cellBounds.Height - ScaleValue(14)));
            int groupWidth = lockWidth + gap + pillWidth;
            int groupLeft = cellBounds.Left + (cellBounds.Width - groupWidth) / 2;
            lockBounds = new RectangleF(
                groupLeft,
                cellBounds.Top + (cellBounds.Height - ScaleValue(14)) / 2f,
                lockWidth,
                ScaleValue(14));
            pillBounds = new RectangleF(
                groupLeft + lockWidth + gap,
                cellBounds.Top + (cellBounds.Height - pillHeight) / 2f,
                pillWidth,
                pillHeight);
        }

        /// <summary>
        /// Gives an 18x22 box inset 3 from the cell's left edge and centred vertically, all scaled
        /// through ScaleValue.
        /// </summary>
        private RectangleF GetDragHandleBounds(Rectangle cellBounds)
        {
            int width = ScaleValue(18);
            int height = ScaleValue(22);
            int inset = ScaleValue(3);
            return new RectangleF(
                cellBounds.Left + inset,
                cellBounds.Top + (cellBounds.Height - height) / 2f,
                width,
                height);
        }

        private void DrawHistoryItem(object sender, DrawListViewItemEventArgs args)
        {
            // Outside the Details view, rows fall back to the ListView's default drawing.
            if (_historyList.View != View.Details)
            {
                args.DrawDefault = true;
                return;
            }

            AppMessageContent appMessage = args.Item.Tag as AppMessageContent;
            if (appMessage != null)
            {
                DrawAppMessageRow(args.Graphics, args.Item, appMessage);
                return;
            }

            Brush rowBrush = args.Item.Selected ? _selectionBrush : _surfaceBrush;
            // The row background spans at least the full client width, so the area past the last
            // column is filled too. Max with Bounds.Right covers rows wider than the client area.
            Rectangle rowBounds = new Rectangle(0, args.Bounds.Top, Math.Max(_historyList.ClientSize.Width, args.Bounds.Right), args.Bounds.Height);
            args.Graphics.FillRectangle(rowBrush, rowBounds);
            // Bottom separator line, drawn one pixel inside the row.
            args.Graphics.DrawLine(_borderPen, rowBounds.Left, rowBounds.Bottom - 1, rowBounds.Right, rowBounds.Bottom - 1);

            // Browser-style details rows keep one continuous hit target across the
            // table. Draw each logical column over that shared bounds; otherwise
            // ListView only paints the narrow SubItems.Bounds and creates blank gaps.
            int left = args.Bounds.Left;
            if (args.Item.SubItems.Count > 1)
            {
                Rectangle summaryBounds = args.Item.SubItems[1].Bounds;
                if (summaryBounds.Width > 0)
                {
                    left = summaryBounds.Left - _historyList.Columns[0].Width;
                }
            }

            // Columns are painted left to right, each starting where the previous one ended. A
            // column with no matching subitem gets empty text.
            for (int index = 0; index < _historyList.Columns.Count; index++)
            {
                int width = _historyList.Columns[index].Width;
                Rectangle cellBounds = new Rectangle(left, args.Bounds.Top, width, args.Bounds.Height);
                string text = string.Empty;
                if (index < args.Item.SubItems.Count)
                {
                    text = args.Item.SubItems[index].Text;
                }

                DrawHistoryCell(args.Graphics, args.Item, index, text, cellBounds);
                left += width;
            }
        }

        /// <summary>
        /// Per-subitem paint path. Here cell bounds come from the ListView's own SubItem.Bounds
        /// instead of the shared row layout.
        /// </summary>
        private void DrawHistorySubItem(object sender, DrawListViewSubItemEventArgs args)
        {
            AppMessageContent appMessage = args.Item.Tag as AppMessageContent;
            if (appMessage != null)
            {
                // An app-message row is repainted whole from any of its subitems, so a paint of
                // any single cell still shows the complete banner.
                DrawAppMessageRow(args.Graphics, args.Item, appMessage);
                return;
            }

            DrawHistoryCell(args.Graphics, args.Item, args.ColumnIndex, args.SubItem.Text, args.Bounds);
        }

        /// <summary>
        /// Fills the full-width row with the message colour and overlays the optional background
        /// image, cropped to cover. It then draws the white text with a dark offset shadow, plus a
        /// link label at the right when LinkUri is set.
        /// </summary>
        private void DrawAppMessageRow(Graphics graphics, ListViewItem item, AppMessageContent message)
        {
            Rectangle rowBounds = new Rectangle(
                0,
                item.Bounds.Top,
                Math.Max(1, _historyList.ClientSize.Width),
                Math.Max(1, item.Bounds.Height));
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            Color color = ResolveAppMessageColor(message, Color.FromArgb(138, 143, 152));
            using (SolidBrush brush = new SolidBrush(color))
            {
                graphics.FillRectangle(brush, rowBounds);
            }

            if (_appMessageBackground != null)
            {
                DrawImageCover(graphics, _appMessageBackground, rowBounds);
            }

            // The text starts after the first column, with a floor of 78 scaled pixels, plus an
            // 18-pixel margin.
            int leftWidth = Math.Max(ScaleValue(78), _historyList.Columns.Count > 0
                ? _historyList.Columns[0].Width
                : ScaleValue(78));
            // The right side reserves 18, or 54 when there is a link, plus another 18, and the
            // width never drops below 40. For example, if ScaleValue returned its argument, a
            // 600-wide row with column 0 at 100 and a link gives x=118 and width
            // 600-100-54-18=428.
            Rectangle textBounds = new Rectangle(
                leftWidth + ScaleValue(18),
                rowBounds.Top,
                Math.Max(ScaleValue(40), rowBounds.Width - leftWidth - ScaleValue(message.LinkUri == null ? 18 : 54) - ScaleValue(18)),
                rowBounds.Height);

            // The shadow is drawn first, offset one scaled pixel down and right at alpha 150, and
            // the white text is painted over it.
            using (SolidBrush textShadow = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
            using (SolidBrush textBrush = new SolidBrush(Color.White))
            {
                RectangleF shadowBounds = textBounds;
                shadowBounds.Offset(ScaleValue(1), ScaleValue(1));
                graphics.DrawString(message.Text ?? string.Empty, _historyList.Font, textShadow, shadowBounds, _leftListTextFormat);
                graphics.DrawString(message.Text ?? string.Empty, _historyList.Font, textBrush, textBounds, _leftListTextFormat);

                if (message.LinkUri != null)
                {
                    // The link font is created and disposed on every paint of a linked row.
                    using (Font linkFont = UiTheme.CreateFont(8.4f, FontStyle.Bold))
                    {
                        // The link box is 42 wide and starts 52 from the right edge, leaving a
                        // 10-pixel margin.
                        RectangleF linkBounds = new RectangleF(
                            rowBounds.Right - ScaleValue(52),
                            rowBounds.Top,
                            ScaleValue(42),
                            rowBounds.Height);
                        RectangleF linkShadow = linkBounds;
                        linkShadow.Offset(ScaleValue(1), ScaleValue(1));
                        graphics.DrawString("查看 ›", linkFont, textShadow, linkShadow, _centerListTextFormat);
                        graphics.DrawString("查看 ›", linkFont, textBrush, linkBounds, _centerListTextFormat);
                    }
                }
            }
        }

        internal static Color ResolveAppMessageColor(AppMessageContent message, Color fallback)
        {
            try
            {
                // A null message, or one with no colour, falls back to the same grey as the
                // fallback colour, because FromHtml returns an empty, transparent colour for an
                // empty string. Any exception from parsing a malformed colour string also returns
                // the fallback.
                return ColorTranslator.FromHtml(
                    message == null || string.IsNullOrEmpty(message.BackgroundColor) ? "#8A8F98" : message.BackgroundColor);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Scales the image to fill the destination, cropping the excess equally from both sides of
        /// the overflowing axis. A null or empty image draws nothing.
        /// </summary>
        internal static void DrawImageCover(Graphics graphics, Image image, Rectangle destination)
        {
            if (image == null || image.Width <= 0 || image.Height <= 0)
            {
                return;
            }

            // Max(1, ...) avoids division by zero for a zero-height destination or image.
            float targetAspect = (float)destination.Width / Math.Max(1, destination.Height);
            float imageAspect = (float)image.Width / Math.Max(1, image.Height);
            RectangleF source;
            if (imageAspect > targetAspect)
            {
                // The image is wider than the target shape, so the sides are cropped. For example,
                // a 400x100 image (aspect 4) into a 200x100 destination (aspect 2) keeps width
                // 100*2=200 from x=100, the middle half.
                float width = image.Height * targetAspect;
                source = new RectangleF((image.Width - width) / 2f, 0, width, image.Height);
            }
            else
            {
                // The image is taller than the target shape, so top and bottom are cropped. For
                // example, a 100x400 image into 200x100 keeps height 100/2=50 from y=175.
                float height = image.Width / targetAspect;
                source = new RectangleF(0, (image.Height - height) / 2f, image.Width, height);
            }

            graphics.DrawImage(image, destination, source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Paints one cell: background, bottom separator, then column-specific content, and finally
        /// the insertion bar when this row is the drop target. Column 0 shows a selection accent,
        /// the drag grip for unlocked entries, the lock icon for locked ones, and the text inside a
        /// capsule. Other columns show left-aligned text.
        /// </summary>
        private void DrawHistoryCell(
            Graphics graphics,
            ListViewItem item,
            int columnIndex,
            string text,
            Rectangle bounds)
        {
            bool selected = item.Selected;
            graphics.FillRectangle(selected ? _selectionBrush : _surfaceBrush, bounds);
            graphics.DrawLine(_borderPen, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            if (columnIndex == 0)
            {
                if (selected)
                {
                    // Selected rows get a 4-pixel primary-colour bar on the left edge of column 0.
                    graphics.FillRectangle(_primaryBrush, bounds.Left, bounds.Top, ScaleValue(4), bounds.Height);
                }

                RectangleF lockBounds;
                RectangleF pillBounds;
                GetSequenceVisualBounds(bounds, out lockBounds, out pillBounds);

                ClipboardEntry entry = item.Tag as ClipboardEntry;
                if (entry != null && !entry.IsSequenceLocked)
                {
                    // The grip is drawn at its own fixed offset of 14 scaled pixels, only for
                    // unlocked entries.
                    DrawDragHandle(
                        graphics,
                        new RectangleF(
                            bounds.Left + ScaleValue(14),
                            bounds.Top + (bounds.Height - ScaleValue(16)) / 2f,
                            ScaleValue(8),
                            ScaleValue(16)));
                }

                if (entry != null && entry.IsSequenceLocked)
                {
                    DrawSequenceLockIcon(graphics, lockBounds);
                }

                // Every case is prominent except an unselected, unlocked entry in the dark theme.
                // Prominent pills use the soft primary fill with dark primary text. Non-prominent
                // ones use the muted fill plus a border.
                bool prominent = !UiTheme.IsDark || selected || (entry != null && entry.IsSequenceLocked);
                // A radius of half the pill height turns the ends into full semicircles.
                using (GraphicsPath path = UiTheme.CreateRoundedPath(pillBounds, pillBounds.Height / 2f))
                {
                    graphics.FillPath(prominent ? _primarySoftBrush : _surfaceMutedBrush, path);
                    if (!prominent)
                    {
                        graphics.DrawPath(_borderPen, path);
                    }

                    graphics.DrawString(
                        text,
                        _historyList.Font,
                        prominent ? _primaryDarkBrush : _textBrush,
                        pillBounds,
                        _centerListTextFormat);
                }
            }
            else
            {
                // Trims 18 pixels from each side of the text cell.
                Rectangle textBounds = Rectangle.Inflate(bounds, -18, 0);
                graphics.DrawString(
                    text,
                    _historyList.Font,
                    _textBrush,
                    textBounds,
                    _leftListTextFormat);
            }

            // The bar is drawn in every cell of the target row, so together the cells form one
            // line across the row. It sits on the bottom edge when dropping after the item and on
            // the top edge otherwise, and is at least 2 pixels thick.
            if (ReferenceEquals(item, _dropTargetItem))
            {
                int thickness = Math.Max(2, ScaleValue(2));
                int y = _dropAfterTarget
                    ? bounds.Bottom - thickness
                    : bounds.Top;
                graphics.FillRectangle(_primaryBrush, bounds.Left, y, bounds.Width, thickness);
            }
        }

        private void DrawSequenceLockIcon(Graphics graphics, RectangleF bounds)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // ListView/Graphics use 96 DPI as their logical pixel base even
            // when WinForms transforms the device context for high-DPI output.
            float logicalPixel = Math.Max(1f, UiTheme.GetDeviceDpi(this) / 96f);
            // The shackle's top is inset by one logical pixel, matching the pen width, so the
            // stroke stays inside the icon bounds.
            RectangleF shackle = new RectangleF(
                bounds.Left + bounds.Width * 0.2f,
                bounds.Top + logicalPixel,
                bounds.Width * 0.6f,
                bounds.Height * 0.58f);
            // The body fills the lower 56% of the bounds, starting 42% down.
            RectangleF body = new RectangleF(
                bounds.Left,
                bounds.Top + bounds.Height * 0.42f,
                bounds.Width,
                bounds.Height * 0.56f);
            using (Pen pen = new Pen(UiTheme.PrimaryDark, logicalPixel))
            using (GraphicsPath bodyPath = UiTheme.CreateRoundedPath(
                body,
                Math.Max(1f, ScaleValue(2))))
            {
                // Start 180 and sweep 180 trace the upper half of the shackle ellipse, from left
                // over the top to right.
                graphics.DrawArc(pen, shackle, 180f, 180f);
                graphics.FillPath(_primaryDarkBrush, bodyPath);
            }
        }

        /// <summary>
        /// Draws two columns of three dots, each 2*dotSize across. Rows are 5 scaled pixels apart
        /// and start 3 below the top, and the second column is 5 to the right.
        /// </summary>
        private void DrawDragHandle(Graphics graphics, RectangleF bounds)
        {
            float dotSize = Math.Max(1f, ScaleValue(1));
            using (SolidBrush dotBrush = new SolidBrush(UiTheme.Muted))
            {
                for (int row = 0; row < 3; row++)
                {
                    float y = bounds.Top + ScaleValue(3) + row * ScaleValue(5);
                    graphics.FillEllipse(dotBrush, bounds.Left, y, dotSize * 2f, dotSize * 2f);
                    graphics.FillEllipse(
                        dotBrush,
                        bounds.Left + ScaleValue(5),
                        y,
                        dotSize * 2f,
                        dotSize * 2f);
                }
            }
        }

        /// <summary>
        /// Single-line, vertically centred format that trims with an ellipsis. Centred alignment is
        /// used for pills and the link label, near alignment for plain text. The caller owns and
        /// disposes the result.
        /// </summary>
        private static StringFormat CreateListTextFormat(bool centered)
        {
            return new StringFormat
            {
                Alignment = centered ? StringAlignment.Center : StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            };
        }

        /// <summary>
        /// Clips a control to a rounded rectangle of its full current size. Null controls and sizes
        /// of 1 or less are skipped, and the radius is clamped to at least 1. Passing Height/2
        /// makes a capsule.
        /// </summary>
        internal static void ApplyRoundedRegion(Control control, int radius)
        {
            if (control == null || control.Width <= 1 || control.Height <= 1)
            {
                return;
            }

            using (GraphicsPath path = UiTheme.CreateRoundedPath(
                new RectangleF(0f, 0f, control.Width, control.Height),
                Math.Max(1, radius)))
            {
                // The old region is disposed only after the new one is assigned, so the control
                // never refers to a disposed Region.
                Region oldRegion = control.Region;
                control.Region = new Region(path);
                if (oldRegion != null)
                {
                    oldRegion.Dispose();
                }
            }
        }

        private static void UpdateButtonStyle(Button button, ButtonTone tone)
        {
            // The disabled state takes precedence over any tone.
            if (!button.Enabled)
            {
                button.BackColor = UiTheme.DisabledSurface;
                button.ForeColor = UiTheme.DisabledText;
                button.FlatAppearance.BorderColor = UiTheme.Border;
                button.FlatAppearance.MouseOverBackColor = UiTheme.DisabledSurface;
                button.FlatAppearance.MouseDownBackColor = UiTheme.DisabledSurface;
                return;
            }

            if (tone == ButtonTone.Primary)
            {
                button.BackColor = UiTheme.Primary;
                button.ForeColor = UiTheme.Surface;
                button.FlatAppearance.BorderColor = UiTheme.Primary;
                button.FlatAppearance.MouseOverBackColor = UiTheme.PrimaryDark;
                button.FlatAppearance.MouseDownBackColor = UiTheme.PrimaryDark;
                return;
            }

            if (tone == ButtonTone.Danger)
            {
                button.BackColor = UiTheme.Surface;
                button.ForeColor = UiTheme.Danger;
                button.FlatAppearance.BorderColor = UiTheme.Border;
                button.FlatAppearance.MouseOverBackColor = UiTheme.SurfaceMuted;
                button.FlatAppearance.MouseDownBackColor = UiTheme.PrimarySoft;
                return;
            }

            // Any tone other than Primary or Danger gets this neutral style.
            button.BackColor = UiTheme.Surface;
            button.ForeColor = UiTheme.Text;
            button.FlatAppearance.BorderColor = UiTheme.Border;
            button.FlatAppearance.MouseOverBackColor = UiTheme.PrimarySoft;
            button.FlatAppearance.MouseDownBackColor = UiTheme.Selection;
        }

        /// <summary>
        /// Builds an autosizing flat ThemeButton with a caller-given minimum width and a fixed
        /// minimum height of 46.
        /// </summary>
        private static Button CreateButton(string text, int minimumWidth, ButtonTone tone)
        {
            Button button = new ThemeButton();
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.FlatAppearance.BorderSize = 1;
            button.FlatStyle = FlatStyle.Flat;
            button.Font = UiTheme.CreateFont(9.2f, FontStyle.Regular);
            button.Margin = new Padding(5, 0, 0, 0);
            button.MinimumSize = new Size(minimumWidth, 46);
            button.Padding = new Padding(12, 5, 12, 5);
            button.Text = text;
            button.AccessibleName = text;
            button.UseVisualStyleBackColor = false;
            // Restyles on every enable or disable, so the palette always follows the current
            // Enabled state.
            button.EnabledChanged += delegate { UpdateButtonStyle(button, tone); };
            // Autosize changes the button's size, and the clip region is fixed-size, so it is
            // rebuilt with a 14-pixel logical radius on each size change.
            button.SizeChanged += delegate { ApplyRoundedRegion(button, ScaleControlRadius(button, 14)); };
            // Applies the initial style, because EnabledChanged has not fired yet.
            UpdateButtonStyle(button, tone);
            return button;
        }

        private static int ScaleControlRadius(Control control, int logicalRadius)
        {
            // The graphics object is created and disposed on every call. It is the screen's, not
            // the control's: the call runs from SizeChanged while the control is being added, and
            // creating the control's window that early leaves Mono unable to move it into its
            // parent later (the DPI is the same either way).
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                // For example, 14 at 120 DPI gives 17.5, which Math.Round rounds to 18.
                return Math.Max(1, (int)Math.Round(logicalRadius * (graphics.DpiX / 96f)));
            }
        }

        /// <summary>
        /// The window chrome and border calls need the native handle, so they run here. The main
        /// window region is applied after them.
        /// </summary>
        private void HandleFormHandleCreated(object sender, EventArgs args)
        {
            UiTheme.ApplyWindowChrome(Handle);
            UiTheme.RemoveNativeWindowBorder(Handle);
            UpdateMainWindowRegion();
        }


        private void HandleRequestOpenSettings(object sender, EventArgs args)
        {
            // The delegate is copied to a local before the null check, so an unsubscribe between
            // the check and the call cannot leave a null to invoke.
            EventHandler handler = OpenSettingsRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        private void HandleMinimizeClick(object sender, EventArgs args)
        {
            WindowState = FormWindowState.Minimized;
        }

        private void HandleMaximizeClick(object sender, EventArgs args)
        {
            ToggleWindowMaximize();
        }

        private void HandleCloseClick(object sender, EventArgs args)
        {
            // Close still passes through HistoryFormClosing, which can turn it into a hide.
            Close();
        }

        private void HandleSearchChanged(object sender, EventArgs args)
        {
            // Every text change rebuilds the list straight away.
            RebuildList();
        }

        private void HandleSearchBoxHandleCreated(object sender, EventArgs args)
        {
            ApplySearchCue();
        }

        private void HandleCountLabelSizeChanged(object sender, EventArgs args)
        {
            // A radius of half the height gives the count label a capsule shape. It is reapplied
            // on each size change because the region does not scale.
            ApplyRoundedRegion(_countLabel, _countLabel.Height / 2);
        }

        private void HandleFormSizeChanged(object sender, EventArgs args)
        {
            // The refresh is queued only once the split container has a handle. Before that,
            // HistoryFormShown does the first layout.
            if (_workspaceSplit.IsHandleCreated)
            {
                QueueResponsiveLayoutRefresh();
            }
        }

        /// <summary>
        /// Records the splitter position as a ratio, but only for a left-button drag and not while
        /// the form itself is applying split metrics. Programmatic moves therefore never overwrite
        /// the user's ratio.
        /// </summary>
        private void HandleWorkspaceSplitterMoving(
            object sender,
            SplitterCancelEventArgs args)
        {
            if (_applyingWorkspaceSplitMetrics
                || Control.MouseButtons != MouseButtons.Left)
            {
                return;
            }

            SplitContainer split = _workspaceSplit;
            int newSplitterDistance = split.Orientation == Orientation.Vertical
                ? args.SplitX
                : args.SplitY;
            // The usable range is the client extent along the split axis minus the splitter width.
            // For example, a width of 1000 with a 4-pixel splitter and SplitX 300 gives 300/996,
            // about 0.301.
            int range = (split.Orientation == Orientation.Vertical
                    ? split.ClientSize.Width
                    : split.ClientSize.Height)
                - split.SplitterWidth;
            if (range > 0)
            {
                // Clamped to 0.1–0.9, so neither pane can be recorded as collapsed.
                _workspaceSplitRatio = Math.Max(
                    0.1,
                    Math.Min(0.9, newSplitterDistance / (double)range));
            }
        }

        private void HandleWorkspaceSplitterMoved(
            object sender,
            SplitterEventArgs args)
        {
            // Repaints the splitter and then re-lays out the list for its new width.
            _workspaceSplit.Invalidate();
            RefreshHistoryListLayout();
            // SplitContainer can transfer keyboard focus to its child panel
            // while resolving a splitter drag. Restore the focus to the list,
            // the real target of the dragged grip, after that transfer.
            if (_historyList != null && _historyList.CanFocus)
            {
                _historyList.Focus();
            }
        }

        private void HandleHistoryColumnHeaderSizeChanged(object sender, EventArgs args)
        {
            UpdateHistoryColumnHeaderLayout();
        }

        private void DrawHistoryColumnHeader(object sender, PaintEventArgs args)
        {
            // Only a bottom border is painted, on the last pixel row. Max(0, ...) keeps it at row
            // 0 when the header has zero height.
            args.Graphics.DrawLine(
                _borderPen,
                0,
                Math.Max(0, _historyColumnHeader.ClientSize.Height - 1),
                _historyColumnHeader.ClientSize.Width,
                Math.Max(0, _historyColumnHeader.ClientSize.Height - 1));
        }

        private void HandleCompactNavigationRequested(object sender, EventArgs args)
        {
            RaiseCompactModeRequested();
        }

        private void HandleHistorySelectionChanged(object sender, EventArgs args)
        {
            // Selection events fired while the list is being rebuilt are ignored, so
            // UpdateSelection never sees the intermediate, half-built state.
            if (!_rebuildingList)
            {
                UpdateSelection();
            }
        }

        private void HandleHistoryListLeave(object sender, EventArgs args)
        {
            // Leaving the list removes any stale drop indicator.
            ClearInsertionMark();
        }

        private void HandleHistoryViewportChanged(object sender, EventArgs args)
        {
            QueueResponsiveLayoutRefresh();
        }

        private void HandleHistoryListMouseUp(object sender, EventArgs args)
        {
            // A mouse-up with no drag under way drops the pending row-drag state.
            if (!_dragInProgress)
            {
                ClearPendingRowDrag();
            }
        }

        private void HandleDetailTypeLabelSizeChanged(object sender, EventArgs args)
        {
            // Half the height as radius keeps the type label a capsule at any size.
            ApplyRoundedRegion(_detailTypeLabel, _detailTypeLabel.Height / 2);
        }

        private void HandleDetailContentHandleCreated(object sender, EventArgs args)
        {
            // The theme is applied once the native handle of the detail box exists.
            UiTheme.ApplyNativeControlTheme(_detailBox.Handle);
        }

        private void HandlePrimaryActionLayoutChanged(object sender, EventArgs args)
        {
            LayoutSecondaryActionStrip();
        }

        private void HandleCopyClick(object sender, EventArgs args)
        {
            RaiseCopyRequested();
        }

        private void HandleSequenceClick(object sender, EventArgs args)
        {
            ShowSequenceEditor();
        }

        private void HandleLockClick(object sender, EventArgs args)
        {
            ToggleSelectedSequenceLock();
        }

        private void HandleMoveUpClick(object sender, EventArgs args)
        {
            // -1 moves the selected entry up one place and 1 moves it down one place.
            MoveSelectedEntry(-1);
        }

        private void HandleMoveDownClick(object sender, EventArgs args)
        {
            MoveSelectedEntry(1);
        }

        private void HandleDeleteClick(object sender, EventArgs args)
        {
            RaiseDeleteRequested();
        }

        private void HandlePasteAllClick(object sender, EventArgs args)
        {
            EventHandler handler = PasteAllRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void HandleSecondaryActionsClick(object sender, EventArgs args)
        {
            // Flips the expanded flag before applying visibility, which reads the new value.
            _secondaryActionsExpanded = !_secondaryActionsExpanded;
            ApplySecondaryActionsVisibility(true);
        }

        private void HandleSettingsClick(object sender, EventArgs args)
        {
            // The menu opens above the settings button: a negative y of its preferred height plus
            // an 8-pixel gap.
            _settingsMenu.Show(
                _settingsButton,
                new Point(0, -_settingsMenu.PreferredSize.Height - ScaleValue(8)));
        }

        private void HandleContainerSizeChanged(object sender, EventArgs args)
        {
            LayoutSecondaryActionStrip();
        }

        private void ShowHistoryPage(object sender, EventArgs args)
        {
            ShowPage(_historyPage, _historyNavButton, "history");
        }

        private void ShowBasicSettingsPage(object sender, EventArgs args)
        {
            ShowPage(_basicSettingsPage, _basicSettingsNavButton, "settings");
        }

        private void HandleGuideNavigationClick(object sender, EventArgs args)
        {
            ShowPage(_guidePage, _guideNavButton, "help");
        }

        private void PauseCapture(object sender, EventArgs args)
        {
            EventHandler<PauseChangedEventArgs> handler = PauseChangedRequested;
            if (handler != null)
            {
                // Asks for the opposite of the current _paused value but does not change _paused
                // here. The subscriber decides what happens.
                handler(this, new PauseChangedEventArgs(!_paused));
            }
        }

        private void ClearAllEntries(object sender, EventArgs args)
        {
            EventHandler handler = ClearRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void HistoryFormClosing(object sender, FormClosingEventArgs args)
        {
            // A user close, while _allowClose is false, is cancelled and becomes hide-to-tray. Any
            // other close reason, or _allowClose set to true, closes normally.
            if (!_allowClose && args.CloseReason == CloseReason.UserClosing)
            {
                args.Cancel = true;
                Hide();
                EventHandler handler = HiddenToTrayRequested;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        private void HistoryFormShown(object sender, EventArgs args)
        {
            // Records the layout DPI, never below 96. It then fits the window to the working area,
            // passing true unless the start position is manual, and applies the responsive layout,
            // split metrics and column widths in that order.
            _layoutDpi = Math.Max(96, UiTheme.GetDeviceDpi(this));
            ConstrainToWorkingArea(StartPosition != FormStartPosition.Manual);
            ApplyResponsiveLayout();
            ApplyWorkspaceSplitMetrics();
            UpdateColumnWidths();
        }

        private void HistoryFormDpiChanged(object sender, EventArgs args)
        {
            // Clears the queued flag and lays out immediately for the new DPI, rather than waiting
            // for a queued refresh.
            _layoutRefreshQueued = false;
            ApplyResponsiveLayout();
            RefreshHistoryListLayout();
        }

        private void HistoryFormLayoutChanged(object sender, EventArgs args)
        {
            // Layout events are folded into the queued responsive refresh instead of re-laying out
            // each time.
            QueueResponsiveLayoutRefresh();
        }
    }
}
