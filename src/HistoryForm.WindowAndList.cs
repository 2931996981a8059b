/*
 * Gives the history window native window behaviour on top of its own chrome: edge and corner
 * resize zones, caption-style dragging from chosen controls, maximize toggling and a rounded
 * region that follows every size change. Incoming history arrives either as raw entries or as
 * numbered QuickListEntry items, is stored as DisplayEntry rows, and is filtered by the search
 * text. With no search, an app message row is slipped in after the row numbered 5 when a row
 * numbered 6 exists. RebuildList patches the existing ListView rows in place when their tags still
 * match in order, and falls back to RebuildListFromScratch otherwise; both restore selection and
 * scroll anchor by entry reference. Selection drives the button states and the detail pane, while
 * lock and reorder requests are only raised as events for the owner; the layout helpers size
 * columns, header controls and the workspace splitter and guard against re-entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace QuickClipboard
{
    internal sealed partial class HistoryForm : Form
    {
        /// <summary>
        /// WinForms reads CreateParams when the window handle is created, so these extra styles
        /// apply from handle creation onward and are added on top of whatever the base form already
        /// sets.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var parameters = base.CreateParams;
                // WS_SYSMENU | WS_MINIMIZEBOX | WS_MAXIMIZEBOX
                parameters.Style |= 0x000B0000;
                return parameters;
            }
        }

        protected override void OnShown(EventArgs eventArgs)
        {
            base.OnShown(eventArgs);
            // Forces a layout pass first so the responsive layout, split metrics and column widths
            // below measure settled control sizes rather than pre-show ones.
            PerformLayout();
            ApplyResponsiveLayout();
            ApplyWorkspaceSplitMetrics();
            RefreshHistoryListLayout();
        }

        protected override void OnSizeChanged(EventArgs eventArgs)
        {
            base.OnSizeChanged(eventArgs);
            // Runs on every size change, including maximize and restore, so the rounded region is
            // rebuilt for the new bounds or removed while maximized.
            UpdateMainWindowRegion();

            // Skipped while _maximizeWindowButton is null; otherwise the glyph and accessible name
            // show the command the button performs next, Restore when maximized and Maximize
            // otherwise.
            if (_maximizeWindowButton != null)
            {
                bool maximized = WindowState == FormWindowState.Maximized;
                _maximizeWindowButton.Glyph = maximized
                    ? ChromeGlyph.Restore
                    : ChromeGlyph.Maximize;
                _maximizeWindowButton.AccessibleName = maximized ? "Restore" : "Maximize";
            }
        }

        protected override void WndProc(ref Message message)
        {
            // Resize zones are only reported in the Normal state; maximized and minimized windows
            // get the default hit-test untouched.
            if (message.Msg == NativeMethods.WM_NCHITTEST && WindowState == FormWindowState.Normal)
            {
                // Let the default Caption hit-test preserve native Aero Snap.
                base.WndProc(ref message);

                // Uses the current cursor position converted to client coordinates, so zones are
                // measured against ClientSize rather than the outer window bounds.
                Point clientPoint = PointToClient(Cursor.Position);
                // The band is ScaleValue(8) wide but never narrower than 6 pixels.
                int borderSize = Math.Max(6, ScaleValue(8));
                bool left = clientPoint.X >= 0 && clientPoint.X < borderSize;
                // For example, with a client width of 800 and an 8 pixel band, right is true for X
                // from 793 to 800 inclusive; the inclusive upper bound also catches the pixel
                // exactly on the edge.
                bool right = clientPoint.X <= ClientSize.Width && clientPoint.X > ClientSize.Width - borderSize;
                bool top = clientPoint.Y >= 0 && clientPoint.Y < borderSize;
                bool bottom = clientPoint.Y <= ClientSize.Height && clientPoint.Y > ClientSize.Height - borderSize;

                // Corners are tested before single edges so a point inside both bands, such as X 2
                // and Y 3, yields a diagonal resize rather than just left or top.
                if (top && left)
                {
                    message.Result = new IntPtr(NativeMethods.HTTOPLEFT);
                    return;
                }
                if (top && right)
                {
                    message.Result = new IntPtr(NativeMethods.HTTOPRIGHT);
                    return;
                }
                if (bottom && left)
                {
                    message.Result = new IntPtr(NativeMethods.HTBOTTOMLEFT);
                    return;
                }
                if (bottom && right)
                {
                    message.Result = new IntPtr(NativeMethods.HTBOTTOMRIGHT);
                    return;
                }
                if (left)
                {
                    message.Result = new IntPtr(NativeMethods.HTLEFT);
                    return;
                }
                if (right)
                {
                    message.Result = new IntPtr(NativeMethods.HTRIGHT);
                    return;
                }
                if (top)
                {
                    message.Result = new IntPtr(NativeMethods.HTTOP);
                    return;
                }
                if (bottom)
                {
                    message.Result = new IntPtr(NativeMethods.HTBOTTOM);
                }
                // When no band matched, the result the base hit-test produced stays in place,
                // which keeps caption and client areas behaving natively.
                return;
            }

            base.WndProc(ref message);
        }

        /// <summary>
        /// Turns any control into a drag handle: a single left press starts a native move and a
        /// left double-click toggles maximize. A null control is ignored.
        /// </summary>
        private void WireTitleBarDrag(Control control)
        {
            if (control == null)
            {
                return;
            }

            control.MouseDown += (sender, args) =>
            {
                // The second press of a double-click reports Clicks of 2 and is skipped, so it
                // does not start a move before MouseDoubleClick toggles the window.
                if (args.Button != MouseButtons.Left || args.Clicks > 1)
                {
                    return;
                }

                BeginTitleBarMove();
            };
            control.MouseDoubleClick += (sender, args) =>
            {
                if (args.Button == MouseButtons.Left)
                {
                    ToggleWindowMaximize();
                }
            };
        }

        /// <summary>
        /// Starts the system move loop as if the caption had been pressed; when the window is
        /// maximized it first restores it under the cursor.
        /// </summary>
        private void BeginTitleBarMove()
        {
            Point cursor = Cursor.Position;
            if (WindowState == FormWindowState.Maximized)
            {
                Rectangle maximizedBounds = Screen.FromPoint(cursor).WorkingArea;
                // The cursor's horizontal position across the working area becomes a ratio clamped
                // to 0.08–0.92, so the grab point never lands on the restored window's very edge.
                // For example, cursor X 960 on a working area from 0 with width 1920 gives 0.5; a
                // restored width of 800 then puts Left at 960 - 400 = 560.
                double anchorRatio = maximizedBounds.Width <= 0
                    ? 0.5
                    : Math.Max(0.08, Math.Min(
                        0.92,
                        (cursor.X - maximizedBounds.Left) / (double)maximizedBounds.Width));

                // Restoring first makes Width the restored width used in the position calculation
                // below.
                WindowState = FormWindowState.Normal;
                Location = new Point(
                    cursor.X - (int)Math.Round(Width * anchorRatio),
                    cursor.Y - ScaleValue(28));
            }

            // The pressed control holds the mouse capture from the button press; releasing it and
            // sending WM_NCLBUTTONDOWN with HTCAPTION hands the drag to the window manager's own
            // move loop.
            NativeMethods.ReleaseCapture();
            NativeMethods.SendMessage(
                Handle,
                NativeMethods.WM_NCLBUTTONDOWN,
                new IntPtr(NativeMethods.HTCAPTION),
                IntPtr.Zero);
        }

        private void ToggleWindowMaximize()
        {
            if (WindowState == FormWindowState.Maximized)
            {
                WindowState = FormWindowState.Normal;
            }
            else
            {
                // MaximizedBounds is set to the current screen's working area on each maximize, so
                // the maximized window fills the working area of the screen it is on rather than
                // the full screen bounds.
                MaximizedBounds = Screen.FromControl(this).WorkingArea;
                WindowState = FormWindowState.Maximized;
            }
            // Called explicitly so the region is dropped or rebuilt even before the next size
            // change arrives.
            UpdateMainWindowRegion();
        }

        private void UpdateMainWindowRegion()
        {
            // Degenerate sizes such as a zero client area are ignored and the current region is
            // kept.
            if (ClientSize.Width <= 1 || ClientSize.Height <= 1)
            {
                return;
            }

            // A maximized window has no region at all, so it fills its bounds with square corners;
            // the previous region is disposed after it is detached.
            if (WindowState == FormWindowState.Maximized)
            {
                var oldRegion = Region;
                Region = null;
                if (oldRegion != null)
                {
                    oldRegion.Dispose();
                }
                return;
            }

            // The rounded path covers the full window Width and Height, not just the client area,
            // with a corner size of ScaleValue(26).
            using (var path = UiTheme.CreateRoundedPath(
                new RectangleF(0, 0, Width, Height),
                ScaleValue(26)))
            {
                var oldRegion = Region;
                // The new region is assigned before the old one is disposed, so the form never
                // refers to a disposed region.
                Region = new Region(path);
                if (oldRegion != null)
                {
                    oldRegion.Dispose();
                }
            }
        }

        internal void ShowHistory(IList<ClipboardEntry> entries)
        {
            // Rows are refreshed before the window is shown so its first paint already has the
            // current history.
            RefreshEntries(entries);

            if (!Visible)
            {
                Show();
            }

            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }

            Activate();
        }

        internal void RefreshEntries(IList<ClipboardEntry> entries)
        {
            // A null list is treated as empty history.
            _allEntries = entries ?? new List<ClipboardEntry>();
            // The numbered snapshot is built from every entry (count = _allEntries.Count) and then
            // converted into DisplayEntry rows.
            _displayEntries = BuildDisplayEntries(SequenceNumbering.BuildDisplaySnapshot(_allEntries, _allEntries.Count));
            RebuildList();
        }

        /// <summary>
        /// True when some row that is neither first nor last carries an AppMessageContent tag and
        /// sits directly between rows whose sequence text is exactly "5" and "6".
        /// </summary>
        internal bool HasAppMessageBetweenFiveAndSix
        {
            get
            {
                for (int index = 1; index < _historyList.Items.Count - 1; index++)
                {
                    if (_historyList.Items[index].Tag is AppMessageContent &&
                        string.Equals(_historyList.Items[index - 1].Text, "5", StringComparison.Ordinal) &&
                        string.Equals(_historyList.Items[index + 1].Text, "6", StringComparison.Ordinal))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Takes already numbered entries as given. _allEntries keeps only items that have an
        /// entry, so the count label counts real entries, while the display rows are built from the
        /// full list passed in.
        /// </summary>
        internal void RefreshDisplayEntries(IList<QuickListEntry> entries)
        {
            var numberedEntries = entries ?? new List<QuickListEntry>();
            var source = new List<ClipboardEntry>(numberedEntries.Count);
            for (int index = 0; index < numberedEntries.Count; index++)
            {
                var item = numberedEntries[index];
                if (item != null && item.Entry != null)
                {
                    source.Add(item.Entry);
                }
            }
            _allEntries = source;
            _displayEntries = BuildDisplayEntries(numberedEntries);
            RebuildList();
        }

        internal void ApplyAppMessage(AppMessageContent message)
        {
            // The old background is disposed before the new one is loaded; a null message or one
            // without image bytes leaves the background null.
            _appMessage = message;
            if (_appMessageBackground != null)
            {
                _appMessageBackground.Dispose();
                _appMessageBackground = null;
            }

            _appMessageBackground = LoadAppMessageBackground(message);
            // The list is rebuilt so the message row appears, moves or disappears to match the new
            // message.
            RebuildList();
        }

        /// <summary>
        /// Shared with the compact list. Null when the message has no background image or it
        /// cannot be decoded.
        /// </summary>
        internal static Image LoadAppMessageBackground(AppMessageContent message)
        {
            // Null, missing or empty image bytes skip decoding and return null without logging.
            if (message != null && message.BackgroundImageBytes != null && message.BackgroundImageBytes.Length > 0)
            {
                try
                {
                    using (var stream = new System.IO.MemoryStream(message.BackgroundImageBytes, false))
                    using (var image = Image.FromStream(stream))
                    {
                        // The decoded image is copied into a new Bitmap so the result no longer
                        // depends on the memory stream, which is disposed when the using blocks
                        // end.
                        return new Bitmap(image);
                    }
                }
                catch (Exception ex)
                {
                    // Undecodable bytes are logged and the method falls through to return null
                    // instead of throwing.
                    AppLog.Write("Desktop message background is invalid.", ex);
                }
            }

            return null;
        }

        internal void ShowStatus(string status)
        {
            // Null status text is shown as an empty label.
            _statusLabel.Text = status ?? string.Empty;
        }

        internal string CurrentPageKey
        {
            get { return _currentPageKey; }
        }

        /// <summary>
        /// Keys are compared case-insensitively; any other value, including null, shows the history
        /// page, and the stored page key is always one of the three lowercase names.
        /// </summary>
        internal void ShowPageByKey(string pageKey)
        {
            if (string.Equals(pageKey, "settings", StringComparison.OrdinalIgnoreCase))
            {
                ShowPage(_basicSettingsPage, _basicSettingsNavButton, "settings");
                return;
            }
            if (string.Equals(pageKey, "help", StringComparison.OrdinalIgnoreCase))
            {
                ShowPage(_guidePage, _guideNavButton, "help");
                return;
            }
            ShowPage(_historyPage, _historyNavButton, "history");
        }

        /// <summary>
        /// Sets the paused flag and every paused-dependent text, colour and tooltip in one place;
        /// _pauseSettingsItem is updated only when it exists.
        /// </summary>
        internal void ApplyPausedState(bool paused)
        {
            _paused = paused;
            _clipboardStatusLabel.Text = paused ? _strings.ClipboardPaused : _strings.ClipboardHealthy;
            _clipboardStatusLabel.ForeColor = paused ? UiTheme.Danger : UiTheme.Text;
            _pauseButton.Text = paused ? _strings.ResumeNow : _strings.PauseNow;
            _pauseButton.AccessibleDescription = paused ? _strings.ResumeRecording : _strings.PauseRecording;
            if (_pauseSettingsItem != null)
            {
                _pauseSettingsItem.Text = paused ? _strings.ResumeRecording : _strings.PauseRecording;
            }
        }

        internal void CloseForExit()
        {
            // The flag is set before Close so that anything reading _allowClose during the close
            // sees the exit request.
            _allowClose = true;
            Close();
        }

        internal void ShowUpdateAvailable(string version)
        {
            // A null version formats as an empty string; BringToFront keeps the indicator above
            // overlapping sibling controls once visible.
            _updateIndicatorButton.AccessibleDescription = string.Format(_strings.UpdateReadyDescriptionFormat, version ?? string.Empty);
            _updateIndicatorButton.Visible = true;
            _updateIndicatorButton.BringToFront();
        }

        internal void HideUpdateAvailable()
        {
            _updateIndicatorButton.Visible = false;
        }

        protected override void Dispose(bool disposing)
        {
            // _resourcesDisposed makes repeated disposing calls release these resources only once;
            // base.Dispose still runs every time.
            if (disposing && !_resourcesDisposed)
            {
                _resourcesDisposed = true;
                _rowDragHoldTimer.Stop();
                _rowDragHoldTimer.Dispose();
                if (_actionAnimationTimer != null)
                {
                    _actionAnimationTimer.Stop();
                    _actionAnimationTimer.Dispose();
                }
                DisposeAnimatedLogo();
                if (_inlineLogoPreviewImage != null)
                {
                    // The picture box is detached from the image before the image is disposed so
                    // it cannot paint a disposed image.
                    _inlineLogoPreviewBox.Image = null;
                    _inlineLogoPreviewImage.Dispose();
                    _inlineLogoPreviewImage = null;
                }
                if (_sidebarLogoImage != null)
                {
                    _sidebarLogoImage.Dispose();
                    _sidebarLogoImage = null;
                }
                if (_sidebarLogoStream != null)
                {
                    _sidebarLogoStream.Dispose();
                    _sidebarLogoStream = null;
                }
                if (_appMessageBackground != null)
                {
                    _appMessageBackground.Dispose();
                    _appMessageBackground = null;
                }
                _settingsMenu.Dispose();
                _historyRowHeightImageList.Dispose();
                _surfaceBrush.Dispose();
                _surfaceMutedBrush.Dispose();
                _selectionBrush.Dispose();
                _primaryBrush.Dispose();
                _primarySoftBrush.Dispose();
                _primaryDarkBrush.Dispose();
                _textBrush.Dispose();
                _mutedBrush.Dispose();
                _borderPen.Dispose();
                _centerListTextFormat.Dispose();
                _leftListTextFormat.Dispose();
                // The icon is detached from the form before it is disposed.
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
        /// Replaces the sidebar logo: the previous image and stream are released first, then the
        /// configured or default image is loaded together with the stream it reads from.
        /// </summary>
        private void LoadAnimatedLogo()
        {
            DisposeAnimatedLogo();
            try
            {
                // The out stream is kept alongside the image and released with it in
                // DisposeAnimatedLogo, since the image is loaded from that stream.
                _animatedLogoImage = AppLogoManager.LoadConfiguredOrDefaultImage(
                    _settings.CustomLogoFileName,
                    out _animatedLogoStream);
                if (_animatedLogoImage != null)
                {
                    _logoPictureBox.Image = _animatedLogoImage;
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failed load is logged and any partially assigned image or stream is released
                // before the fallback below.
                AppLog.Write("Failed to load the animated application logo", ex);
                DisposeAnimatedLogo();
            }
            // Fallback when loading returned null or threw: a bitmap copy of the app icon is
            // shown, and the temporary icon is disposed as the using block ends.
            using (Icon icon = UiTheme.CreateAppIcon(false))
            {
                _animatedLogoImage = icon.ToBitmap();
                _logoPictureBox.Image = _animatedLogoImage;
            }
        }

        /// <summary>
        /// UiTheme.ConfigureAppLogo runs before the form icon and sidebar logo are rebuilt; the old
        /// icon is disposed only after its replacement is assigned.
        /// </summary>
        internal void ApplyConfiguredLogo()
        {
            UiTheme.ConfigureAppLogo(_settings.CustomLogoFileName);
            Icon oldIcon = Icon;
            Icon = UiTheme.CreateAppIcon(false);
            if (oldIcon != null)
            {
                oldIcon.Dispose();
            }
            LoadAnimatedLogo();
        }
        /// <summary>
        /// Releases the logo in dependency order: picture box first, then the image, then the
        /// stream that image was read from. Each is nulled so repeated calls are harmless.
        /// </summary>
        private void DisposeAnimatedLogo()
        {
            if (_logoPictureBox != null)
            {
                _logoPictureBox.Image = null;
            }
            if (_animatedLogoImage != null)
            {
                _animatedLogoImage.Dispose();
                _animatedLogoImage = null;
            }
            if (_animatedLogoStream != null)
            {
                _animatedLogoStream.Dispose();
                _animatedLogoStream = null;
            }
        }

        /// <summary>
        /// Patches the visible rows in place when the new shown rows carry the same tags, compared
        /// by reference, in the same order and count; otherwise it delegates to
        /// RebuildListFromScratch. An empty list always takes the scratch path.
        /// </summary>
        private void RebuildList()
        {
            // Existing items are updated in place; only structural list
            // changes (missing, duplicated, or reordered rows) need a rebuild.
            if (_historyList.Items.Count == 0)
            {
                RebuildListFromScratch();
                return;
            }

            // Any pending row drag and insertion mark refer to the old rows, so they are cleared
            // before the rows change.
            ClearPendingRowDrag();
            ClearInsertionMark();

            string query = (_searchBox.Text ?? string.Empty).Trim();
            ClipboardEntry selectedEntry = GetSelectedEntry();
            ClipboardEntry topAnchorEntry = null;
            bool restoreTopAnchor = false;
            if (_historyList.TopItem != null)
            {
                // The scroll anchor is only restored when the list was scrolled, meaning the top
                // row was not row 0; the message row has no ClipboardEntry tag, so it never
                // becomes an anchor.
                restoreTopAnchor = _historyList.TopItem.Index > 0;
                topAnchorEntry = _historyList.TopItem.Tag as ClipboardEntry;
            }

            var shown = BuildShownEntries(query);
            int previousCount = _historyList.Items.Count;
            // A different row count, or any tag differing by reference at the same position, makes
            // the rows incompatible and forces a full rebuild.
            bool compatible = previousCount == shown.Count;
            for (int index = 0; compatible && index < shown.Count; index++)
            {
                object expected = GetDisplayTag(shown[index]);
                if (!ReferenceEquals(_historyList.Items[index].Tag, expected))
                {
                    compatible = false;
                }
            }

            if (!compatible)
            {
                RebuildListFromScratch();
                return;
            }

            ListViewItem topAnchorItem = null;
            // _rebuildingList stays set while rows are mutated and is cleared in the finally block
            // even when an exception escapes.
            _rebuildingList = true;
            _historyList.BeginUpdate();
            try
            {
                for (int index = 0; index < shown.Count; index++)
                {
                    var displayEntry = shown[index];
                    var entry = displayEntry.Entry;
                    object rowTag = GetDisplayTag(displayEntry);
                    var item = _historyList.Items[index];
                    // The message row shows no number, a numbered row shows its number, and a row
                    // without a number shows a dash.
                    string sequenceText = displayEntry.Message != null
                        ? string.Empty
                        : displayEntry.EffectiveNumber.HasValue
                            ? displayEntry.EffectiveNumber.Value.ToString()
                            : "—";
                    if (!string.Equals(item.Text, sequenceText, StringComparison.Ordinal))
                    {
                        item.Text = sequenceText;
                    }
                    // Rows lacking the preview subitem get one added; existing previews are only
                    // reassigned when the text differs, avoiding needless item updates.
                    if (item.SubItems.Count < 2)
                    {
                        item.SubItems.Add(displayEntry.Preview);
                    }
                    else if (!string.Equals(item.SubItems[1].Text, displayEntry.Preview, StringComparison.Ordinal))
                    {
                        item.SubItems[1].Text = displayEntry.Preview;
                    }

                    item.Tag = rowTag;
                    // Selection is reapplied by entry reference, so every other row is deselected
                    // and the message row, whose entry is null, is never selected.
                    item.Selected = entry != null && ReferenceEquals(entry, selectedEntry);
                    if (item.Selected)
                    {
                        item.Focused = true;
                    }
                    if (restoreTopAnchor && ReferenceEquals(entry, topAnchorEntry))
                    {
                        topAnchorItem = item;
                    }
                }
            }
            finally
            {
                _historyList.EndUpdate();
                _rebuildingList = false;
            }

            // Restores the previous top entry, keeping the same row in view after the update.
            if (topAnchorItem != null && _historyList.Items.Count > 0)
            {
                _historyList.TopItem = topAnchorItem;
            }

            // Only a change in the row count needs a full layout refresh;
            // otherwise a redraw is enough.
            if (previousCount != _historyList.Items.Count)
            {
                RefreshHistoryListLayout();
            }
            else
            {
                _historyList.QueueFullRedraw();
            }

            // With a search the label shows matches and total; since null-entry rows and the
            // message row are excluded under a search, shown.Count counts only matching entries.
            // Without a search only the total is shown.
            _countLabel.Text = query.Length > 0
                ? string.Format(_strings.CountFormat, shown.Count, _allEntries.Count)
                : string.Format(_strings.CountSimpleFormat, _allEntries.Count);
            _clearButton.Enabled = _allEntries.Count > 0;

            // When the previously selected entry is gone, the first row becomes selected so the
            // buttons and detail pane have a row to reflect.
            if (_historyList.SelectedItems.Count == 0 && _historyList.Items.Count > 0)
            {
                _historyList.Items[0].Selected = true;
            }

            UpdateSelection();
        }

        /// <summary>
        /// Clears and recreates every row, restoring selection and the scroll anchor by entry
        /// reference, then updates the count label, clear button and selection state like
        /// RebuildList.
        /// </summary>
        private void RebuildListFromScratch()
        {
            ClearPendingRowDrag();
            ClearInsertionMark();

            string query = (_searchBox.Text ?? string.Empty).Trim();
            ClipboardEntry selectedEntry = GetSelectedEntry();
            ClipboardEntry topAnchorEntry = null;
            bool restoreTopAnchor = false;
            if (_historyList.Items.Count > 0 && _historyList.TopItem != null)
            {
                restoreTopAnchor = _historyList.TopItem.Index > 0;
                topAnchorEntry = _historyList.TopItem.Tag as ClipboardEntry;
            }
            int previousCount = _historyList.Items.Count;
            int shownEntryCount = 0;
            ListViewItem topAnchorItem = null;

            // Suspend painting while the rows are replaced so the list is
            // redrawn once at the end.
            _rebuildingList = true;
            _historyList.BeginUpdate();
            try
            {
                // Selection and top anchor were captured above, before Clear discards the old
                // rows.
                _historyList.Items.Clear();

                foreach (var displayEntry in BuildShownEntries(query))
                {
                    var entry = displayEntry.Entry;
                    if (entry != null)
                    {
                        // Counts only rows with an entry, so the message row is excluded from the
                        // filtered count shown in the label.
                        shownEntryCount++;
                    }

                    string sequenceText = displayEntry.Message != null
                        ? string.Empty
                        : displayEntry.EffectiveNumber.HasValue
                            ? displayEntry.EffectiveNumber.Value.ToString()
                            : "—";
                    var item = new ListViewItem(sequenceText);
                    item.SubItems.Add(displayEntry.Preview);
                    item.Tag = GetDisplayTag(displayEntry);

                    _historyList.Items.Add(item);
                    if (entry != null && ReferenceEquals(entry, selectedEntry))
                    {
                        item.Selected = true;
                    }
                    if (restoreTopAnchor && ReferenceEquals(entry, topAnchorEntry))
                    {
                        topAnchorItem = item;
                    }
                }
            }
            finally
            {
                _historyList.EndUpdate();
                _rebuildingList = false;
            }

            if (topAnchorItem != null && _historyList.Items.Count > 0)
            {
                _historyList.TopItem = topAnchorItem;
            }
            // Only a change in row count needs the full layout refresh, since column widths depend
            // on whether a vertical scrollbar is needed; otherwise a redraw is enough.
            if (previousCount != _historyList.Items.Count)
            {
                RefreshHistoryListLayout();
            }
            else
            {
                _historyList.QueueFullRedraw();
            }

            _countLabel.Text = query.Length > 0
                ? string.Format(_strings.CountFormat, shownEntryCount, _allEntries.Count)
                : string.Format(_strings.CountSimpleFormat, _allEntries.Count);
            _clearButton.Enabled = _allEntries.Count > 0;

            if (_historyList.SelectedItems.Count == 0 && _historyList.Items.Count > 0)
            {
                _historyList.Items[0].Selected = true;
            }

            UpdateSelection();
        }

        /// <summary>
        /// Filters the display rows by the search text and, only when the search is empty, inserts
        /// the app message row right after each row numbered 5, provided some row is numbered 6.
        /// </summary>
        private List<DisplayEntry> BuildShownEntries(string query)
        {
            // Capacity leaves room for the one extra message row.
            var shown = new List<DisplayEntry>(_displayEntries.Count + 1);
            bool hasDesignatedMessage = query.Length == 0 && _appMessage != null &&
                _displayEntries.Exists(candidate => candidate.EffectiveNumber == 6);
            foreach (var displayEntry in _displayEntries)
            {
                var entry = displayEntry.Entry;
                string text = entry != null ? entry.Text ?? string.Empty : string.Empty;
                // The match is a case-insensitive substring test on the entry text; rows without
                // an entry have empty text and are therefore dropped whenever a search is active.
                if (query.Length > 0 && text.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                shown.Add(displayEntry);
                if (hasDesignatedMessage && displayEntry.EffectiveNumber == 5)
                {
                    shown.Add(new DisplayEntry
                    {
                        Message = _appMessage,
                        Preview = _appMessage.Text ?? string.Empty
                    });
                }
            }
            return shown;
        }

        /// <summary>
        /// A row is tagged with its entry when it has one and with its message otherwise; the tag
        /// is what RebuildList compares by reference.
        /// </summary>
        private static object GetDisplayTag(DisplayEntry displayEntry)
        {
            return displayEntry != null ? (object)displayEntry.Entry ?? displayEntry.Message : null;
        }

        /// <summary>
        /// Copies each numbered item into a DisplayEntry, recording its position as RecentIndex and
        /// its SequenceNumber as the effective number; items without an entry get an empty preview.
        /// </summary>
        private static List<DisplayEntry> BuildDisplayEntries(IList<QuickListEntry> numberedEntries)
        {
            if (numberedEntries == null)
            {
                return new List<DisplayEntry>();
            }

            var display = new List<DisplayEntry>(numberedEntries.Count);
            for (int index = 0; index < numberedEntries.Count; index++)
            {
                var item = numberedEntries[index];
                display.Add(new DisplayEntry
                {
                    Entry = item.Entry,
                    RecentIndex = index,
                    EffectiveNumber = item.SequenceNumber,
                    Preview = item.Entry == null ? string.Empty : item.Entry.OneLinePreview
                });
            }

            return display;
        }

        /// <summary>
        /// Recomputes button states from the selected entry on every call, but rewrites the detail
        /// pane only when the selected entry changes by reference.
        /// </summary>
        private void UpdateSelection()
        {
            ClipboardEntry entry = GetSelectedEntry();
            bool hasSelection = entry != null;
            var effectiveSequenceNumber = GetSelectedEffectiveSequenceNumber();
            _copyButton.Enabled = hasSelection;
            _deleteButton.Enabled = hasSelection;
            _shortcutButton.Enabled = hasSelection && !entry.IsSequenceLocked;
            // Lock stays available to unlock a locked entry, and for unlocked entries when there
            // is no number or the number is lockable.
            _lockButton.Enabled = hasSelection && (entry.IsSequenceLocked || !effectiveSequenceNumber.HasValue || SequenceNumbering.IsLockable(effectiveSequenceNumber));
            _lockButton.Text = hasSelection && entry.IsSequenceLocked ? _strings.UnlockSequence : _strings.LockSequence;
            _lockButton.AccessibleName = _lockButton.Text;
            _lockButton.AccessibleDescription = _lockButton.Text + " (Ctrl+L)";
            // Move buttons work on the unlocked display order: up needs a preceding position, down
            // a following one, and both require an unlocked entry and an empty search.
            var order = BuildUnlockedDisplayOrder();
            int selectedIndex = hasSelection ? order.IndexOf(entry) : -1;
            bool reorderEligible = hasSelection &&
                !entry.IsSequenceLocked && (_searchBox.Text ?? string.Empty).Trim().Length == 0;
            _moveUpButton.Enabled = reorderEligible && selectedIndex > 0;
            _moveDownButton.Enabled = reorderEligible && selectedIndex >= 0 && selectedIndex < order.Count - 1;
            // _detailInitialized makes the very first call write the pane even when both the
            // selection and _detailEntry are null.
            if (_detailInitialized && ReferenceEquals(_detailEntry, entry))
            {
                return;
            }

            _detailInitialized = true;
            _detailEntry = entry;
            _detailBox.Text = hasSelection ? entry.Text : _strings.ContentPreviewEmptyHint;
            _detailBox.ForeColor = hasSelection ? UiTheme.Text : UiTheme.Muted;
            _detailTypeLabel.Text = string.Empty;
            _detailTypeLabel.Visible = false;
            // Collapses any selection and scrolls the detail box back to the start of the new
            // text.
            _detailBox.SelectionStart = 0;
            _detailBox.SelectionLength = 0;
            _detailBox.ScrollToCaret();
        }
        /// <summary>
        /// Does not change the entry itself; it raises SequenceLockChangedRequested with the
        /// inverted lock state and leaves the change to the handler.
        /// </summary>
        private void ToggleSelectedSequenceLock()
        {
            ClipboardEntry entry = GetSelectedEntry();
            if (entry == null)
            {
                return;
            }
            var effectiveSequenceNumber = GetSelectedEffectiveSequenceNumber();
            // Locking is refused with a status message when the entry has a number that is not
            // lockable; unlocking is always requested.
            if (!entry.IsSequenceLocked && effectiveSequenceNumber.HasValue && !SequenceNumbering.IsLockable(effectiveSequenceNumber))
            {
                ShowStatus(_strings.SequenceNotLockable);
                return;
            }

            var handler = SequenceLockChangedRequested;
            if (handler != null)
            {
                handler(this, new SequenceLockChangedEventArgs(entry, !entry.IsSequenceLocked));
            }
        }
        /// <summary>
        /// Moves the selected entry by offset positions within the unlocked order and hands the
        /// whole new order to HistoryOrderChangedRequested; nothing is reordered locally.
        /// </summary>
        private void MoveSelectedEntry(int offset)
        {
            ClipboardEntry entry = GetSelectedEntry();
            if (entry == null || offset == 0)
            {
                return;
            }
            if ((_searchBox.Text ?? string.Empty).Trim().Length > 0)
            {
                ShowStatus(_strings.ClearSearchBeforeReordering);
                return;
            }
            if (entry.IsSequenceLocked)
            {
                ShowStatus(_strings.LockedSequenceCannotMove);
                return;
            }

            // Reordering is only performed in the full unfiltered history and
            // never moves a locked entry. The new order is handed to the owner.
            var unlockedOrder = BuildUnlockedDisplayOrder();
            // For example, with order A, B, C and B selected, an offset of -1 gives destination 0
            // and the order B, A, C. An entry outside the order or a destination out of range
            // returns silently.
            int currentIndex = unlockedOrder.IndexOf(entry);
            int destinationIndex = currentIndex + offset;
            if (currentIndex < 0 || destinationIndex < 0 || destinationIndex >= unlockedOrder.Count)
            {
                return;
            }

            unlockedOrder.RemoveAt(currentIndex);
            unlockedOrder.Insert(destinationIndex, entry);

            var handler = HistoryOrderChangedRequested;
            if (handler != null)
            {
                handler(this, new HistoryOrderChangedEventArgs(unlockedOrder));
            }
        }

        /// <summary>
        /// Sizes the two list columns from the current client width, minus the scrollbar when one
        /// is needed; _updatingHistoryColumns blocks re-entry while widths are applied.
        /// </summary>
        private void UpdateColumnWidths()
        {
            if (_updatingHistoryColumns || _historyList.Columns.Count != 2)
            {
                return;
            }

            _updatingHistoryColumns = true;
            try
            {
                // The sequence column takes at most a third of the usable
                // client width; the content column fills the rest.
                Size headerTextSize = TextRenderer.MeasureText(
                    _strings.Sequence,
                    _historyList.Font,
                    Size.Empty,
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                // The preferred sequence column width is ScaleValue(136) or the header text width
                // plus ScaleValue(56), whichever is larger.
                int preferredMetadataWidth = Math.Max(ScaleValue(136), headerTextSize.Width + ScaleValue(56));
                int reservedScrollbarWidth = NeedsHistoryVerticalScrollbar()
                    ? GetHistoryVerticalScrollbarWidth()
                    : 0;
                int availableWidth = Math.Max(2, _historyList.ClientSize.Width - reservedScrollbarWidth - ScaleValue(2));
                // For example, with 600 usable pixels and a preferred width of 136, column 0 is
                // min(136, 200) = 136 and column 1 gets 464; at 300 usable pixels column 0 shrinks
                // to 100 and column 1 gets 200.
                int column0Width = Math.Min(
                    preferredMetadataWidth,
                    Math.Max(1, availableWidth / 3));
                int column1Width = Math.Max(1, availableWidth - column0Width);

                bool widthsChanged =
                    _historyList.Columns[0].Width != column0Width ||
                    _historyList.Columns[1].Width != column1Width;
                // Widths are only written when they differ, which avoids extra redraws during
                // repeated layout passes.
                if (widthsChanged)
                {
                    _historyList.BeginUpdate();
                    try
                    {
                        _historyList.Columns[0].Width = column0Width;
                        _historyList.Columns[1].Width = column1Width;
                    }
                    finally
                    {
                        _historyList.EndUpdate();
                    }

                    _historyList.QueueFullRedraw();
                }
            }
            finally
            {
                _updatingHistoryColumns = false;
            }
        }

        /// <summary>
        /// Column widths are updated before the header layout because the header controls are
        /// positioned from those widths. Disposed forms or lists are ignored.
        /// </summary>
        private void RefreshHistoryListLayout()
        {
            if (IsDisposed || _historyList == null || _historyList.IsDisposed)
            {
                return;
            }

            UpdateColumnWidths();
            UpdateHistoryColumnHeaderLayout();
            _historyList.QueueFullRedraw();
        }

        /// <summary>
        /// Coalesces layout refresh requests: at most one callback is pending, and it runs later on
        /// the UI thread through BeginInvoke.
        /// </summary>
        private void QueueResponsiveLayoutRefresh()
        {
            if (_layoutRefreshQueued || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            _layoutRefreshQueued = true;
            try
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    // The queued callback checks the flag again and clears it before working, so
                    // later requests can queue a new refresh.
                    if (!_layoutRefreshQueued)
                    {
                        return;
                    }

                    _layoutRefreshQueued = false;
                    if (IsDisposed || !IsHandleCreated)
                    {
                        return;
                    }

                    ApplyResponsiveLayout();
                    RefreshHistoryListLayout();
                }));
            }
            catch (InvalidOperationException)
            {
                // The window is gone.
                _layoutRefreshQueued = false;
            }
        }

        /// <summary>
        /// Aligns the header controls with the list columns: the sequence label spans column 0, the
        /// mode button sits at the right of column 1, and the content label fills the gap. Missing
        /// controls or a column count other than two skip the layout.
        /// </summary>
        private void UpdateHistoryColumnHeaderLayout()
        {
            if (_historyColumnHeader == null || _sequenceHeaderLabel == null ||
                _contentHeaderLabel == null || _compactModeButton == null ||
                _historyList == null || _historyList.Columns.Count != 2)
            {
                return;
            }

            int headerWidth = Math.Max(0, _historyColumnHeader.ClientSize.Width);
            int headerHeight = Math.Max(0, _historyColumnHeader.ClientSize.Height);
            // Column edges are clipped to the header width, so a list wider than its header cannot
            // push the controls outside it.
            int column0Width = Math.Min(headerWidth, Math.Max(0, _historyList.Columns[0].Width));
            int column1Right = Math.Min(
                headerWidth,
                Math.Max(column0Width, _historyList.Columns[0].Width + _historyList.Columns[1].Width));
            int edgePadding = ScaleValue(7);

            Size desiredModeSize = TextRenderer.MeasureText(
                _compactModeButton.Text,
                _compactModeButton.Font,
                Size.Empty,
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            int desiredControlWidth = Math.Max(ScaleValue(76), desiredModeSize.Width + ScaleValue(16));
            // The button keeps its measured width, at least ScaleValue(76), unless column 1 minus
            // padding on both sides is narrower.
            int controlWidth = Math.Min(
                desiredControlWidth,
                Math.Max(0, column1Right - column0Width - (edgePadding * 2)));
            int desiredControlHeight = Math.Max(ScaleValue(32), desiredModeSize.Height + ScaleValue(8));
            int controlHeight = Math.Min(Math.Max(1, headerHeight - 2), desiredControlHeight);
            // For example, a header 500 wide with column 0 at 136, padding 7 and a button 80 wide
            // puts the button at 500 - 7 - 80 = 413; it is never placed left of column 0's end.
            int controlLeft = Math.Max(column0Width, column1Right - edgePadding - controlWidth);
            int controlTop = Math.Max(0, (headerHeight - controlHeight) / 2);

            _sequenceHeaderLabel.Bounds = new Rectangle(0, 0, column0Width, headerHeight);
            // The content label stops ScaleValue(4) before the mode button, shrinking to zero
            // width rather than becoming negative.
            _contentHeaderLabel.Bounds = new Rectangle(
                column0Width,
                0,
                Math.Max(0, controlLeft - column0Width - ScaleValue(4)),
                headerHeight);
            _compactModeButton.Bounds = new Rectangle(controlLeft, controlTop, controlWidth, controlHeight);
            _historyColumnHeader.Invalidate();
        }

        /// <summary>
        /// Accepts only trimmed absolute URIs with an http or https scheme, compared
        /// case-insensitively; blank text and text without a scheme return false.
        /// </summary>
        private static bool IsHttpLink(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            Uri uri;
            return Uri.TryCreate(text.Trim(), UriKind.Absolute, out uri) &&
                (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Requires a created handle and does nothing otherwise, so it has to be called again once
        /// the search box handle exists.
        /// </summary>
        private void ApplySearchCue()
        {
            if (_searchBox != null && _searchBox.IsHandleCreated)
            {
                // A wParam of 1 keeps the cue banner visible even while the search box has focus.
                NativeMethods.SendMessage(
                    _searchBox.Handle,
                    NativeMethods.EM_SETCUEBANNER,
                    new IntPtr(1),
                    _strings.SearchHint);
            }
        }
        /// <summary>
        /// Fits the splitter width, panel minimums and splitter position to the workspace's length
        /// along its split axis, placing the splitter by _workspaceSplitRatio within the allowed
        /// range.
        /// </summary>
        private void ApplyWorkspaceSplitMetrics()
        {
            // Vertical orientation places the panels side by side, so the width is the length that
            // is split; otherwise the height is.
            int primaryLengthForMetrics = _workspaceSplit.Orientation == Orientation.Vertical
                ? _workspaceSplit.ClientSize.Width
                : _workspaceSplit.ClientSize.Height;
            if (_applyingWorkspaceSplitMetrics || primaryLengthForMetrics <= 0)
            {
                return;
            }

            _applyingWorkspaceSplitMetrics = true;
            try
            {
                // Leave at least one usable pixel on both sides even on a tiny
                // test surface. WinForms requires the splitter to fit inside
                // the container before Panel1MinSize/Panel2MinSize are valid.
                int splitterWidth = Math.Min(ScaleValue(20), Math.Max(1, primaryLengthForMetrics - 2));
                // Panel minimums are cleared before the splitter width changes, so the new width
                // cannot clash with the old minimums.
                if (_workspaceSplit.SplitterWidth != splitterWidth)
                {
                    _workspaceSplit.Panel1MinSize = 0;
                    _workspaceSplit.Panel2MinSize = 0;
                    _workspaceSplit.SplitterWidth = splitterWidth;
                }

                // Available is the length left for both panels after the splitter, never less than
                // 2.
                int available = Math.Max(2, primaryLengthForMetrics - _workspaceSplit.SplitterWidth);
                int preferredHistoryPaneMinimum = _workspaceSplit.Orientation == Orientation.Vertical
                    ? ScaleValue(250)
                    : ScaleValue(180);
                int preferredDetailPaneMinimum = _workspaceSplit.Orientation == Orientation.Vertical
                    ? ScaleValue(280)
                    : ScaleValue(160);
                // The history minimum is at most half the available length and the detail minimum
                // at most the remainder. For example, with preferred minimums of 250 and 280 and
                // 400 available, both become 200, leaving exactly one allowed position.
                int historyPaneMinimum = Math.Min(preferredHistoryPaneMinimum, Math.Max(1, available / 2));
                int detailPaneMinimum = Math.Min(preferredDetailPaneMinimum, Math.Max(1, available - historyPaneMinimum));
                if (historyPaneMinimum + detailPaneMinimum > available)
                {
                    historyPaneMinimum = Math.Max(1, (int)Math.Floor(available * 0.52));
                    detailPaneMinimum = Math.Max(1, available - historyPaneMinimum);
                }

                int clampMinimum = historyPaneMinimum;
                int clampMaximum = Math.Max(clampMinimum, available - detailPaneMinimum);
                // For example, with 1000 available, a ratio of 0.4 and minimums of 250 and 280,
                // the distance is 400, inside the range 250 to 720, so it is kept unchanged.
                int proportionalDistance = (int)Math.Round(available * _workspaceSplitRatio);
                proportionalDistance = Math.Max(clampMinimum, Math.Min(clampMaximum, proportionalDistance));

                bool minimumChanged = _workspaceSplit.Panel1MinSize != historyPaneMinimum ||
                    _workspaceSplit.Panel2MinSize != detailPaneMinimum;
                if (minimumChanged)
                {
                    // Relax both limits before setting either value. Otherwise,
                    // a narrowing dialog may temporarily receive a minimum pair
                    // larger than its current available length when responsive
                    // metrics first update Panel2MinSize.
                    _workspaceSplit.Panel1MinSize = 0;
                    _workspaceSplit.Panel2MinSize = 0;
                }
                // Differences of one pixel are ignored so rounding does not cause repeated
                // splitter moves.
                if (Math.Abs(_workspaceSplit.SplitterDistance - proportionalDistance) > 1)
                {
                    _workspaceSplit.SplitterDistance = proportionalDistance;
                }
                // The real minimums are set only after the splitter distance is valid for them.
                if (minimumChanged)
                {
                    _workspaceSplit.Panel1MinSize = historyPaneMinimum;
                    _workspaceSplit.Panel2MinSize = detailPaneMinimum;
                }
            }
            finally
            {
                _applyingWorkspaceSplitMetrics = false;
            }
        }
    }
}
