/*
 * Implements the history window's secondary pages, its settings menu, its localized text, and its
 * keyboard and mouse handling for the history list. Logo previews and inline settings either go to
 * subscribers through events or are written to _settings directly. Row reordering runs as a small
 * state machine across several fields: a press on the drag handle arms a drag at once, and a press
 * anywhere else arms it when _rowDragHoldTimer ticks. Moving the mouse past a threshold then
 * starts DoDragDrop. While that drag runs, the DragOver and DragDrop handlers turn the drop point
 * into a new order of unlocked entries and raise HistoryOrderChangedRequested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QuickClipboard
{
    internal sealed partial class HistoryForm : Form
    {
        /// <summary>
        /// Shows a preview of a candidate logo and records it in _pendingLogoPath without importing
        /// it. A blank path means the configured or default logo, clears the pending path and
        /// disables the restore button. Any load failure is logged and shown as a warning, and the
        /// previous preview stays in place.
        /// </summary>
        private void SetInlineLogoSelection(string path)
        {
            // Both locals start as null so the finally block can dispose whatever the load managed
            // to return, even if it failed partway.
            Image image = null;
            Stream stream = null;
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    image = AppLogoManager.LoadConfiguredOrDefaultImage(null, out stream);
                    _pendingLogoPath = null;
                    _inlineLogoPathLabel.Text = _strings.DefaultLogo;
                    _inlineRestoreLogoButton.Enabled = false;
                }
                else
                {
                    image = AppLogoManager.LoadImage(path, out stream);
                    _pendingLogoPath = Path.GetFullPath(path);
                    _inlineLogoPathLabel.Text = Path.GetFileName(path);
                    _inlineRestoreLogoButton.Enabled = true;
                }

                // The preview is a separate Bitmap copy, so it stays valid after the finally block
                // disposes the loaded image and its stream.
                Image preview = image == null ? null : new Bitmap(image);
                // The new preview is assigned before the old one is disposed, so the picture box
                // never holds a disposed image.
                Image old = _inlineLogoPreviewImage;
                _inlineLogoPreviewImage = preview;
                _inlineLogoPreviewBox.Image = preview;
                if (old != null)
                {
                    old.Dispose();
                }
            }
            catch (Exception error)
            {
                AppLog.Write("Failed to preview the selected application logo.", error);
                MessageBox.Show(this, _strings.LogoPreviewFailed, _strings.ApplicationLogo,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                if (image != null)
                { image.Dispose(); }
                if (stream != null)
                { stream.Dispose(); }
            }
        }

        /// <summary>
        /// Imports the pending logo first, and a failed import stops the save before any other
        /// value is read. When SettingsChangedRequested has a subscriber, all values go to it and
        /// _settings is left alone. Otherwise they are written to _settings, normalized and saved
        /// here, and the result of Save drives the feedback label.
        /// </summary>
        private void SaveInlineSettings()
        {
            string logoFile;
            try
            {
                logoFile = AppLogoManager.ImportSelection(
                    _pendingLogoPath,
                    _settings.CustomLogoFileName);
            }
            catch (Exception error)
            {
                AppLog.Write("Failed to import the selected application logo.", error);
                MessageBox.Show(this, _strings.LogoPreviewFailed, _strings.ApplicationLogo,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The numeric box holds a decimal, and it is converted to int for the entry limit.
            int maximumEntries = decimal.ToInt32(_inlineMaximumEntriesBox.Value);
            string language = GetSettingsOptionValue(_inlineLanguageBox, AppSettings.DefaultLanguage);
            string theme = GetSettingsOptionValue(_inlineThemeBox, AppSettings.DefaultTheme);
            EventHandler<AppSettingsChangedEventArgs> changed = SettingsChangedRequested;
            if (changed != null)
            {
                changed(this, new AppSettingsChangedEventArgs(maximumEntries, language, logoFile, theme));
                // Returning here leaves persisting and calling ShowSettingsApplied to the
                // subscriber.
                return;
            }

            _settings.MaximumHistoryEntries = maximumEntries;
            _settings.Language = language;
            _settings.CustomLogoFileName = logoFile;
            _settings.Theme = theme;
            _settings.Normalize();
            ShowSettingsApplied(_settings.Save());
        }

        /// <summary>
        /// A persisted value of true shows the saved text in the status color, and false shows the
        /// failure text in the danger color. Nothing happens while the feedback label has not been
        /// created.
        /// </summary>
        internal void ShowSettingsApplied(bool persisted)
        {
            if (_inlineSettingsFeedbackLabel != null)
            {
                _inlineSettingsFeedbackLabel.Text = persisted ? _strings.SettingsSaved : _strings.SettingsSaveFailed;
                _inlineSettingsFeedbackLabel.ForeColor = persisted ? UiTheme.Status : UiTheme.Danger;
            }
        }

        /// <summary>
        /// Builds the help page from the shared shell and fills the rest of it with a read-only
        /// rich text box holding the function guide.
        /// </summary>
        private Panel CreateGuidePage()
        {
            Panel page = CreatePageShell(_strings.HelpCenter, _strings.HelpSubtitle);
            RichTextBox guide = new RichTextBox();
            guide.BackColor = UiTheme.Surface;
            guide.BorderStyle = BorderStyle.None;
            guide.Dock = DockStyle.Fill;
            guide.Font = UiTheme.CreateFont(10.0f, FontStyle.Regular);
            guide.ForeColor = UiTheme.Text;
            guide.ReadOnly = true;
            guide.ScrollBars = RichTextBoxScrollBars.Vertical;
            guide.Text = _strings.FunctionGuideText;
            guide.AccessibleName = _strings.HelpCenter;
            // The native theme can only be applied once a window handle exists, so it waits for
            // HandleCreated.
            guide.HandleCreated += delegate { UiTheme.ApplyNativeControlTheme(guide.Handle); };
            FormatGuideText(guide);

            Panel content = new Panel();
            content.BackColor = UiTheme.Surface;
            content.Dock = DockStyle.Fill;
            content.Padding = new Padding(22, 18, 18, 18);
            content.Controls.Add(guide);

            // The shell stores its header in Tag. Removing the header and adding it again after
            // the content puts it last in the collection, and WinForms docks the last control
            // first. The Top-docked header is therefore laid out before the Fill content, which
            // then takes only the space below it.
            Control header = (Control)page.Tag;
            page.Controls.Remove(header);
            page.Controls.Add(content);
            page.Controls.Add(header);
            return page;
        }

        /// <summary>
        /// Styles the guide line by line. A line starting with "•" gets the body font, muted color
        /// and indents, and any other line, blank ones included, is a heading. For the text
        /// "Intro\n• a", the range 0–5 becomes a heading, start moves to 6, and the range 6–9
        /// becomes a body line.
        /// </summary>
        private void FormatGuideText(RichTextBox guide)
        {
            // Windows line breaks are normalized first so each line is followed by exactly one
            // separator character, which the offset step below relies on.
            string[] lines = guide.Text.Replace("\r\n", "\n").Split('\n');
            int start = 0;
            // Mono's RichTextBox keeps these Font objects and measures with them when its handle
            // is created, so they live as long as the box instead of only while formatting.
            Font headingFont = UiTheme.CreateFont(11.0f, FontStyle.Bold);
            Font bodyFont = UiTheme.CreateFont(9.8f, FontStyle.Regular);
            guide.Disposed += delegate
            {
                headingFont.Dispose();
                bodyFont.Dispose();
            };
            foreach (string line in lines)
            {
                int length = line.Length;
                guide.Select(start, length);
                bool heading = !line.StartsWith("•", StringComparison.Ordinal);
                guide.SelectionFont = heading ? headingFont : bodyFont;
                guide.SelectionColor = heading ? UiTheme.Text : UiTheme.Muted;
                guide.SelectionIndent = heading ? 0 : 14;
                guide.SelectionHangingIndent = heading ? 0 : -10;
                guide.SelectionRightIndent = 12;
                // The extra 1 skips the newline that the split removed.
                start += length + 1;
            }
            // Selecting an empty range at the start leaves no highlighted text and puts the caret
            // at the top.
            guide.Select(0, 0);
        }

        /// <summary>
        /// Builds a hidden page with a docked header that holds a title, an optional subtitle and a
        /// Back button leading to the history page. The header panel is kept in the page's Tag so
        /// callers can reorder it against content they add later.
        /// </summary>
        private Panel CreatePageShell(string title, string subtitle)
        {
            bool hasSubtitle = !string.IsNullOrWhiteSpace(subtitle);

            Panel page = new Panel();
            page.BackColor = UiTheme.Background;
            page.Dock = DockStyle.Fill;
            page.Visible = false;

            Panel header = new Panel();
            header.BackColor = UiTheme.Surface;
            header.Dock = DockStyle.Top;
            // A subtitle adds a second row, so the header is 92 pixels tall instead of 72.
            header.Height = hasSubtitle ? 92 : 72;
            header.Padding = new Padding(24, 14, 20, 12);

            TableLayoutPanel headerLayout = new TableLayoutPanel();
            headerLayout.BackColor = UiTheme.Surface;
            headerLayout.ColumnCount = 2;
            headerLayout.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 100.0f));
            headerLayout.ColumnStyles.Add(
                new ColumnStyle(SizeType.AutoSize));
            headerLayout.Dock = DockStyle.Fill;
            // Row 0 holds the title. Row 1 exists only when there is a subtitle, and then the two
            // rows split the height 54/46.
            headerLayout.RowCount = hasSubtitle ? 2 : 1;
            if (hasSubtitle)
            {
                headerLayout.RowStyles.Add(
                    new RowStyle(SizeType.Percent, 54.0f));
                headerLayout.RowStyles.Add(
                    new RowStyle(SizeType.Percent, 46.0f));
            }
            else
            {
                headerLayout.RowStyles.Add(
                    new RowStyle(SizeType.Percent, 100.0f));
            }

            Label titleLabel = new Label();
            titleLabel.AutoEllipsis = true;
            titleLabel.Dock = DockStyle.Fill;
            titleLabel.Font = UiTheme.CreateFont(12.0f, FontStyle.Bold);
            titleLabel.ForeColor = UiTheme.Text;
            titleLabel.Margin = Padding.Empty;
            titleLabel.Text = title;
            // With a subtitle, the title sits at the bottom of its row so the two lines read as a
            // pair. Without one, it is centered vertically.
            titleLabel.TextAlign = hasSubtitle
                ? ContentAlignment.BottomLeft
                : ContentAlignment.MiddleLeft;

            Label subtitleLabel = new Label();
            subtitleLabel.AutoEllipsis = true;
            subtitleLabel.Dock = DockStyle.Fill;
            subtitleLabel.Font = UiTheme.CreateFont(9.0f, FontStyle.Regular);
            subtitleLabel.ForeColor = UiTheme.Muted;
            subtitleLabel.Margin = Padding.Empty;
            subtitleLabel.Text = subtitle ?? string.Empty;
            subtitleLabel.TextAlign = ContentAlignment.TopLeft;
            subtitleLabel.Visible = hasSubtitle;

            Button back = CreateButton(_strings.Back, 88, ButtonTone.Neutral);
            back.Anchor = AnchorStyles.Right;
            back.Height = 36;
            back.Margin = new Padding(18, 0, 0, 0);
            back.Click += delegate
            { ShowPage(_historyPage, _historyNavButton, "history"); };
            // Each Back button is recorded here so ApplyStrings can change its text when the
            // language changes.
            _pageBackButtons.Add(back);

            headerLayout.Controls.Add(titleLabel, 0, 0);
            if (hasSubtitle)
            {
                headerLayout.Controls.Add(
                    subtitleLabel, 0, 1);
            }
            headerLayout.Controls.Add(back, 1, 0);
            // The Back button sits in the auto-sized second column and spans every text row, so it
            // stays vertically centered beside the title block.
            headerLayout.SetRowSpan(back,
                hasSubtitle ? 2 : 1);
            header.Controls.Add(headerLayout);

            page.Controls.Add(header);
            page.Tag = header;
            return page;
        }

        /// <summary>
        /// Builds the settings drop-down menu. Its items are kept in fields so ApplyStrings can
        /// rename them. The separator splits the page and mode items from pause and exit.
        /// </summary>
        private ContextMenuStrip CreateSettingsMenu()
        {
            ContextMenuStrip menu = new RoundedSettingsMenu();
            menu.BackColor = UiTheme.Surface;
            menu.Font = UiTheme.CreateFont(9.0f, FontStyle.Regular);
            menu.ForeColor = UiTheme.Text;
            menu.MinimumSize = new Size(218, 0);

            _basicSettingsItem = new ToolStripMenuItem(_strings.BasicSettings);
            _basicSettingsItem.Name = "basic_settings";
            ConfigureSettingsMenuItem(_basicSettingsItem, false);
            _basicSettingsItem.Click += delegate
            {
                ShowPage(_basicSettingsPage,
                    _basicSettingsNavButton, "settings");
            };

            _functionGuideItem = new ToolStripMenuItem(_strings.FunctionGuide);
            _functionGuideItem.Name = "function_guide";
            ConfigureSettingsMenuItem(_functionGuideItem, false);
            _functionGuideItem.Click += delegate
            { ShowPage(_guidePage, _guideNavButton, "help"); };

            _compactModeItem = new ToolStripMenuItem(_strings.LaunchCompactMode);
            _compactModeItem.Name = "launch_compact_mode";
            ConfigureSettingsMenuItem(_compactModeItem, false);
            _compactModeItem.Click += delegate
            { RaiseCompactModeRequested(); };

            _pauseSettingsItem = new ToolStripMenuItem(_strings.PauseRecording);
            _pauseSettingsItem.Name = "pause_recording";
            ConfigureSettingsMenuItem(_pauseSettingsItem, false);
            // The form does not change _paused here. It asks subscribers for the opposite state,
            // and any change in the display is left to code elsewhere.
            _pauseSettingsItem.Click += delegate
            {
                EventHandler<PauseChangedEventArgs> changed = PauseChangedRequested;
                if (changed != null)
                {
                    changed(this, new PauseChangedEventArgs(!_paused));
                }
            };

            _exitSettingsItem = new ToolStripMenuItem(_strings.ExitApplication);
            _exitSettingsItem.Name = "exit_application";
            ConfigureSettingsMenuItem(_exitSettingsItem, true);
            _exitSettingsItem.Click += delegate
            {
                EventHandler closing = ExitRequested;
                if (closing != null) { closing(this, EventArgs.Empty); }
            };

            menu.Items.Add(_basicSettingsItem);
            menu.Items.Add(_functionGuideItem);
            menu.Items.Add(_compactModeItem);
            ToolStripSeparator separator = new ToolStripSeparator();
            separator.Margin = new Padding(6, 4, 6, 4);
            menu.Items.Add(separator);
            menu.Items.Add(_pauseSettingsItem);
            menu.Items.Add(_exitSettingsItem);
            return menu;
        }

        /// <summary>
        /// Only the exit item passes danger as true, which colors its text with the danger color.
        /// </summary>
        private static void ConfigureSettingsMenuItem(ToolStripMenuItem item, bool danger)
        {
            item.AutoSize = true;
            item.ForeColor = danger ? UiTheme.Danger : UiTheme.Text;
            item.Margin = new Padding(0, 1, 0, 1);
            item.Padding = new Padding(12, 7, 18, 7);
        }

        /// <summary>
        /// This overload always rebuilds the history list after applying the strings.
        /// </summary>
        internal void ApplyStrings(AppStringSet strings)
        {
            ApplyStrings(strings, true);
        }

        /// <summary>
        /// A null set is ignored, and the current strings stay in place. Otherwise every visible
        /// label is updated, the status text is cleared, and the detail pane is marked as
        /// uninitialized. When rebuildList is false, only the list layout is refreshed instead of
        /// rebuilding its rows.
        /// </summary>
        internal void ApplyStrings(AppStringSet strings, bool rebuildList)
        {
            if (strings == null)
            {
                return;
            }

            _strings = strings;
            Text = _strings.HistoryWindowTitle;
            _titleBarTitle.Text = _strings.ApplicationName;
            _updateIndicatorButton.UpdateText = _strings.Update;
            _workspaceTitle.Text = _strings.HistoryRecords;
            _historyTitle.Text = _strings.RecentFirst;
            _historyHint.Text = _strings.RecentFirst;
            _searchLabel.Text = _strings.Search;
            _searchBox.AccessibleName = _strings.SearchHint;
            // The search cue is reapplied instead of set directly, because it is handled apart
            // from the plain Text assignments.
            ApplySearchCue();
            _detailTitle.Text = _strings.ContentPreview;
            _settingsButton.Text = _strings.Settings + " ▾";
            _clearButton.Text = _strings.ClearAll;
            _deleteButton.Text = _strings.Delete;
            _shortcutButton.Text = _strings.SetSequence;
            _moveUpButton.Text = "↑ " + _strings.MoveUp;
            _moveDownButton.Text = "↓ " + _strings.MoveDown;
            _moveUpButton.AccessibleName = _moveUpButton.Text;
            _moveUpButton.AccessibleDescription = _strings.MoveUp + " (Alt+Up)";
            _moveDownButton.AccessibleName = _moveDownButton.Text;
            _moveDownButton.AccessibleDescription = _strings.MoveDown + " (Alt+Down)";
            _copyButton.Text = _strings.CopySelected;
            ApplySecondaryActionsVisibility();
            _historyList.Columns[0].Text = _strings.Sequence;
            _historyList.Columns[1].Text = _strings.ClipboardContent;
            _sequenceHeaderLabel.Text = _strings.Sequence;
            _contentHeaderLabel.Text = _strings.ClipboardContent;
            _compactModeButton.Text = _strings.CompactMode;
            _compactModeButton.AccessibleName = _strings.CompactMode;
            _basicSettingsItem.Text = _strings.BasicSettings;
            _functionGuideItem.Text = _strings.FunctionGuide;
            _compactModeItem.Text = _strings.LaunchCompactMode;
            _exitSettingsItem.Text = _strings.ExitApplication;
            foreach (Button back in _pageBackButtons)
            {
                back.Text = _strings.Back;
            }
            _historyNavButton.Text = _strings.HistoryRecords;
            _basicSettingsNavButton.Text = _strings.BasicSettings;
            _guideNavButton.Text = _strings.HelpCenter;
            _sidebarTitle.Text = _strings.ApplicationName;
            _sidebarSubtitle.Text = _strings.HistoryWorkspace;
            // The pause-related text is not set in this method. Passing the current _paused value
            // lets ApplyPausedState choose the localized wording.
            ApplyPausedState(_paused);
            _statusLabel.Text = string.Empty;
            _detailInitialized = false;
            if (rebuildList)
            {
                RebuildList();
            }
            else
            {
                RefreshHistoryListLayout();
            }
        }

        private void RaiseCompactModeRequested()
        {
            EventHandler handler = CompactModeRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Form-wide shortcuts: Ctrl+F opens the history page and selects the search text,
        /// Ctrl+1/2/3 switch pages, Ctrl+L toggles the sequence lock, and Alt+Up/Down move the
        /// selected entry by one place.
        /// </summary>
        private void HistoryFormKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Control && args.KeyCode == Keys.F)
            {
                ShowPage(_historyPage, _historyNavButton, "history");
                _searchBox.Focus();
                _searchBox.SelectAll();
            }
            else if (args.Control && args.KeyCode == Keys.D1)
            {
                ShowPage(_historyPage, _historyNavButton, "history");
            }
            else if (args.Control && args.KeyCode == Keys.D2)
            {
                ShowPage(_basicSettingsPage, _basicSettingsNavButton, "settings");
            }
            else if (args.Control && args.KeyCode == Keys.D3)
            {
                ShowPage(_guidePage, _guideNavButton, "help");
            }
            else if (args.Control && args.KeyCode == Keys.L)
            {
                ToggleSelectedSequenceLock();
            }
            else if (args.Alt && args.KeyCode == Keys.Up)
            {
                MoveSelectedEntry(-1);
            }
            else if (args.Alt && args.KeyCode == Keys.Down)
            {
                MoveSelectedEntry(1);
            }
            else
            {
                // Keys that match no shortcut return before the flags are set, so they still reach
                // the focused control.
                return;
            }
            args.Handled = true;
            // Suppressing the key press stops a handled shortcut such as Ctrl+F from also typing a
            // character into a text box.
            args.SuppressKeyPress = true;
        }

        /// <summary>
        /// Delete asks to remove the selection and Enter asks to copy it. Both only raise requests,
        /// and the key press itself is not suppressed.
        /// </summary>
        private void HistoryListKeyDown(object sender, KeyEventArgs args)
        {
            if (args.KeyCode == Keys.Delete)
            {
                RaiseDeleteRequested();
                args.Handled = true;
            }
            else if (args.KeyCode == Keys.Return)
            {
                RaiseCopyRequested();
                args.Handled = true;
            }
        }

        /// <summary>
        /// Double-clicking the sequence number or lock area of an entry row asks to toggle its
        /// lock. A double-click anywhere else on an entry row asks to copy it. Rows whose Tag is
        /// not a ClipboardEntry are ignored.
        /// </summary>
        private void HistoryListMouseDoubleClick(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            // The first click of the double-click may have started a hold-to-drag, so it is
            // cancelled here.
            ClearPendingRowDrag();
            ListViewHitTestInfo hit = _historyList.HitTest(args.Location);
            ClipboardEntry entry = hit.Item == null ? null : hit.Item.Tag as ClipboardEntry;
            if (entry == null)
            {
                return;
            }

            hit.Item.Selected = true;
            hit.Item.Focused = true;
            Rectangle column = GetHistoryCellBounds(hit.Item, 0);
            RectangleF sequenceBounds;
            RectangleF lockButtonBounds;
            GetSequenceVisualBounds(column, out sequenceBounds, out lockButtonBounds);
            RectangleF detectionBounds = RectangleF.Union(sequenceBounds, lockButtonBounds);
            // The target grows by 3 scaled pixels on every side, which makes the small sequence
            // and lock area easier to hit.
            detectionBounds.Inflate(ScaleValue(3), ScaleValue(3));
            if (detectionBounds.Contains(args.Location))
            {
                int displayNumber;
                // A lock is refused up front only when the entry is unlocked and its displayed
                // number parses but is not lockable. Unlocking, or a row whose text is not a
                // number, goes straight to the event.
                if (!entry.IsSequenceLocked && int.TryParse(hit.Item.Text, out displayNumber) &&
                    !SequenceNumbering.IsLockable(displayNumber))
                {
                    ShowStatus(_strings.SequenceNotLockable);
                    return;
                }
                EventHandler<SequenceLockChangedEventArgs> handler = SequenceLockChangedRequested;
                if (handler != null)
                {
                    handler(this, new SequenceLockChangedEventArgs(entry, !entry.IsSequenceLocked));
                }
            }
            else
            {
                RaiseCopyRequested();
            }
        }

        /// <summary>
        /// A left click on a message row that has a link reports the message as clicked and then
        /// opens the link. The event is raised before the open attempt, so it fires even if the
        /// open fails.
        /// </summary>
        private void HistoryListMouseClick(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            ListViewHitTestInfo hit = _historyList.HitTest(args.Location);
            AppMessageContent message = hit.Item == null ? null : hit.Item.Tag as AppMessageContent;
            if (message == null || message.LinkUri == null)
            {
                return;
            }

            EventHandler<AppMessageChangedEventArgs> read = AppMessageClicked;
            if (read != null)
            { read(this, new AppMessageChangedEventArgs(message)); }
            try
            { Process.Start(new ProcessStartInfo(message.LinkUri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception error)
            { AppLog.Write("Desktop message link could not be opened.", error); }
        }

        /// <summary>
        /// Returns the number shown in the first selected row, or null if nothing is selected or
        /// the text is not an integer.
        /// </summary>
        private int? GetSelectedEffectiveSequenceNumber()
        {
            if (_historyList.SelectedItems.Count == 0)
            {
                return null;
            }

            int number;
            return int.TryParse(_historyList.SelectedItems[0].Text, out number) ? number : (int?)null;
        }

        /// <summary>
        /// Starts a possible row drag on a left press over an entry row. A press on the drag handle
        /// arms the drag at once, or reports why the row cannot move. A press anywhere else starts
        /// the hold timer, and its tick arms the drag later.
        /// </summary>
        private void HistoryListMouseDown(object sender, MouseEventArgs args)
        {
            // Any earlier pending state is dropped first, so a new press never inherits an old
            // candidate.
            ClearPendingRowDrag();
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            ListViewHitTestInfo hit = _historyList.HitTest(args.Location);
            if (hit.Item == null || !(hit.Item.Tag is ClipboardEntry))
            {
                return;
            }

            hit.Item.Selected = true;
            hit.Item.Focused = true;
            _dragCandidateItem = hit.Item;
            _dragStartPoint = args.Location;
            _rowDragButtonDown = true;
            _rowDragArmed = false;
            _rowDragHoldTimer.Stop();

            Rectangle firstColumn = GetHistoryCellBounds(hit.Item, 0);
            if (GetDragHandleBounds(firstColumn).Contains(args.Location))
            {
                ClipboardEntry entry = hit.Item.Tag as ClipboardEntry;
                if (CanReorderEntry(entry))
                {
                    _rowDragArmed = true;
                    _historyList.Cursor = Cursors.SizeAll;
                }
                else
                {
                    ShowStatus(entry != null && entry.IsSequenceLocked
                        ? _strings.LockedSequenceCannotMove : _strings.ClearSearchBeforeReordering);
                }
                return;
            }

            _rowDragHoldTimer.Start();
        }

        /// <summary>
        /// Shows the hand cursor over message rows that have links, and moves a pending drag toward
        /// a real one. Before the drag starts, the physical button state is checked as well,
        /// because a MouseUp the list never received would otherwise leave a candidate pending.
        /// </summary>
        private void HistoryListMouseMove(object sender, MouseEventArgs args)
        {
            ListViewHitTestInfo hit = _historyList.HitTest(args.Location);
            AppMessageContent message = hit.Item == null ? null : hit.Item.Tag as AppMessageContent;
            _historyList.Cursor = message != null && message.LinkUri != null ? Cursors.Hand : Cursors.Default;
            if (_dragCandidateItem == null || _dragInProgress)
            {
                return;
            }

            if (!_rowDragButtonDown || !IsLeftMouseButtonPhysicallyDown())
            {
                ClearPendingRowDrag();
                return;
            }

            if (_rowDragArmed && HasCrossedArmedDragThreshold(args.Location))
            {
                BeginArmedRowDrag();
            }
        }

        /// <summary>
        /// Releasing the button cancels a pending drag. During DoDragDrop the flag is cleared, but
        /// the rest of the cleanup is left to BeginArmedRowDrag.
        /// </summary>
        private void HistoryListMouseUp(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            _rowDragButtonDown = false;
            if (!_dragInProgress)
            {
                ClearPendingRowDrag();
            }
        }

        /// <summary>
        /// The hold timer fires once: it stops itself and then tries to arm the drag for the row
        /// that is still pressed.
        /// </summary>
        private void RowDragHoldTimerTick(object sender, EventArgs args)
        {
            _rowDragHoldTimer.Stop();
            TryArmPendingRowDrag(IsLeftMouseButtonPhysicallyDown());
        }

        /// <summary>
        /// Arms a drag after a long press, but only if the candidate still belongs to this list,
        /// the button is still down, the search box is empty and the entry is unlocked. Every
        /// failure clears the pending state, and some also show a status message explaining why.
        /// </summary>
        private bool TryArmPendingRowDrag(bool leftButtonPhysicallyDown)
        {
            ListViewItem candidate = _dragCandidateItem;
            // A rebuilt list leaves the old candidate item detached, and its ListView no longer
            // matches _historyList.
            if (candidate == null || !ReferenceEquals(candidate.ListView, _historyList) ||
                !_rowDragButtonDown || !leftButtonPhysicallyDown)
            {
                ClearPendingRowDrag();
                return false;
            }

            if ((_searchBox.Text ?? string.Empty).Trim().Length > 0)
            {
                ShowStatus(_strings.ClearSearchBeforeReordering);
                ClearPendingRowDrag();
                return false;
            }

            ClipboardEntry entry = candidate.Tag as ClipboardEntry;
            if (entry == null)
            {
                ClearPendingRowDrag();
                return false;
            }
            if (entry.IsSequenceLocked)
            {
                ShowStatus(_strings.LockedSequenceCannotMove);
                ClearPendingRowDrag();
                return false;
            }

            _rowDragArmed = true;
            // The start point moves to where the cursor is now. The movement threshold then counts
            // from the end of the hold, not from the original press.
            _dragStartPoint = _historyList.PointToClient(Cursor.Position);
            _historyList.Cursor = Cursors.SizeAll;
            return true;
        }

        private void HistoryListMouseCaptureChanged(object sender, EventArgs args)
        {
            HandleMouseCaptureState(IsLeftMouseButtonPhysicallyDown());
        }

        /// <summary>
        /// Lost capture clears a pending drag unless a drag is already running, or the button is
        /// still recorded and physically held.
        /// </summary>
        private void HandleMouseCaptureState(bool leftButtonPhysicallyDown)
        {
            if (!_dragInProgress && (!_rowDragButtonDown || !leftButtonPhysicallyDown))
            {
                ClearPendingRowDrag();
            }
        }

        /// <summary>
        /// The left button counts as down if either the framework's button state or
        /// NativeMethods.IsKeyDown reports it.
        /// </summary>
        private static bool IsLeftMouseButtonPhysicallyDown()
        {
            return (Control.MouseButtons & MouseButtons.Left) == MouseButtons.Left
                || NativeMethods.IsKeyDown(0x01);
        }

        /// <summary>
        /// The drag begins once the pointer moves at least the threshold on either axis. The
        /// threshold is 2 pixels, or more if ScaleValue enlarges it. For example, if ScaleValue(2)
        /// returns 3, a move of 3 pixels in X alone is enough.
        /// </summary>
        private bool HasCrossedArmedDragThreshold(Point location)
        {
            if (!_rowDragArmed)
            {
                return false;
            }

            int threshold = Math.Max(2, ScaleValue(2));
            return Math.Abs(location.X - _dragStartPoint.X) >= threshold
                || Math.Abs(location.Y - _dragStartPoint.Y) >= threshold;
        }

        /// <summary>
        /// Runs the modal drag for an armed row after checking every condition once more.
        /// DoDragDrop blocks until the drop or cancel finishes, and the finally block resets all
        /// drag state whatever the outcome.
        /// </summary>
        private void BeginArmedRowDrag()
        {
            ListViewItem candidate = _dragCandidateItem;
            ClipboardEntry entry = candidate == null ? null : candidate.Tag as ClipboardEntry;
            if (!_rowDragArmed || !_rowDragButtonDown || !IsLeftMouseButtonPhysicallyDown() ||
                !CanReorderEntry(entry))
            {
                ClearPendingRowDrag();
                return;
            }

            // _dragInProgress makes the mouse, mouse-up and capture handlers leave the state alone
            // while the modal drag runs.
            _dragInProgress = true;
            _rowDragArmed = false;
            _historyList.Cursor = Cursors.Default;
            try
            {
                // Mouse capture is released before DoDragDrop so the drag loop can track the
                // pointer itself.
                _historyList.Capture = false;
                DataObject data = new DataObject();
                // The entry is stored under its type as the key, and GetDraggedEntry looks it up
                // with the same key. Data without that format is treated as nothing to drop.
                data.SetData(typeof(ClipboardEntry), entry);
                _historyList.DoDragDrop(data, DragDropEffects.Move);
            }
            finally
            {
                _dragInProgress = false;
                ClearPendingRowDrag();
                ClearInsertionMark();
                _historyList.QueueFullRedraw();
            }
        }

        /// <summary>
        /// Resets every pending-drag field and the cursor. _dragInProgress is not changed here.
        /// </summary>
        private void ClearPendingRowDrag()
        {
            _rowDragHoldTimer.Stop();
            _dragCandidateItem = null;
            _rowDragButtonDown = false;
            _rowDragArmed = false;
            _historyList.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Accepts a move only for a reorderable entry. Anything else shows the no-drop effect and
        /// removes the insertion mark.
        /// </summary>
        private void HistoryListDragEnter(object sender, DragEventArgs args)
        {
            ClipboardEntry entry = GetDraggedEntry(args);
            args.Effect = CanReorderEntry(entry) ? DragDropEffects.Move : DragDropEffects.None;
            if (args.Effect == DragDropEffects.None)
            {
                ClearInsertionMark();
            }
        }

        /// <summary>
        /// Works out the full drop order on every move, only to find the target row and side for
        /// the insertion mark. The order list itself is discarded.
        /// </summary>
        private void HistoryListDragOver(object sender, DragEventArgs args)
        {
            ClipboardEntry entry = GetDraggedEntry(args);
            if (!CanReorderEntry(entry))
            {
                args.Effect = DragDropEffects.None;
                ClearInsertionMark();
                return;
            }

            Point location = _historyList.PointToClient(new Point(args.X, args.Y));
            List<ClipboardEntry> ignored;
            ListViewItem targetItem;
            bool dropAfter;
            if (!TryBuildDropOrder(entry, location, out ignored, out targetItem, out dropAfter))
            {
                args.Effect = DragDropEffects.None;
                ClearInsertionMark();
                return;
            }

            args.Effect = DragDropEffects.Move;
            SetInsertionMark(targetItem, dropAfter);
        }

        /// <summary>
        /// Applies a drop by raising HistoryOrderChangedRequested with the new order of unlocked
        /// entries. A drop that would leave the current order unchanged raises nothing. The
        /// insertion mark is cleared on every path.
        /// </summary>
        private void HistoryListDragDrop(object sender, DragEventArgs args)
        {
            try
            {
                ClipboardEntry entry = GetDraggedEntry(args);
                if (!CanReorderEntry(entry))
                {
                    return;
                }

                Point location = _historyList.PointToClient(new Point(args.X, args.Y));
                List<ClipboardEntry> reorderedEntries;
                ListViewItem ignored;
                bool dropAfter;
                if (!TryBuildDropOrder(entry, location, out reorderedEntries, out ignored, out dropAfter))
                {
                    return;
                }

                if (EntryOrdersMatch(BuildUnlockedDisplayOrder(), reorderedEntries))
                {
                    return;
                }

                EventHandler<HistoryOrderChangedEventArgs> changed = HistoryOrderChangedRequested;
                if (changed != null)
                {
                    // The mark is cleared before the event, so subscribers that rebuild the list
                    // do not find a stale mark.
                    ClearInsertionMark();
                    changed(this, new HistoryOrderChangedEventArgs(reorderedEntries));
                }
            }
            finally
            {
                ClearInsertionMark();
            }
        }

        private ClipboardEntry GetDraggedEntry(DragEventArgs args)
        {
            if (args == null || args.Data == null || !args.Data.GetDataPresent(typeof(ClipboardEntry)))
            {
                return null;
            }
            return args.Data.GetData(typeof(ClipboardEntry)) as ClipboardEntry;
        }

        /// <summary>
        /// An entry can be reordered only while the search box is empty, the entry is unlocked, and
        /// that exact object is shown as a row in the list. The row check is a linear scan by
        /// reference.
        /// </summary>
        private bool CanReorderEntry(ClipboardEntry entry)
        {
            if (entry == null || entry.IsSequenceLocked ||
                (_searchBox.Text ?? string.Empty).Trim().Length > 0)
            {
                return false;
            }
            foreach (ListViewItem item in _historyList.Items)
            {
                if (ReferenceEquals(item.Tag, entry))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns a drop point into a new order for the list from BuildUnlockedDisplayOrder, with
        /// the source moved to the drop position. Returns false if the source is not in that list
        /// or the list view is empty.
        /// </summary>
        private bool TryBuildDropOrder(
            ClipboardEntry source,
            Point clientPoint,
            out List<ClipboardEntry> reorderedEntries,
            out ListViewItem targetItem,
            out bool dropAfterTarget)
        {
            reorderedEntries = BuildUnlockedDisplayOrder();
            targetItem = null;
            dropAfterTarget = false;

            int sourceIndex = reorderedEntries.IndexOf(source);
            if (sourceIndex < 0 || _historyList.Items.Count == 0)
            {
                return false;
            }

            // If no row is under the point, a point at or above the first row's top counts as
            // before the first row. Any other empty spot, such as below the last row, counts as
            // after the last row.
            targetItem = _historyList.GetItemAt(clientPoint.X, clientPoint.Y);
            if (targetItem == null)
            {
                ListViewItem first = _historyList.Items[0];
                ListViewItem last = _historyList.Items[_historyList.Items.Count - 1];
                if (clientPoint.Y <= first.Bounds.Top)
                {
                    targetItem = first;
                    dropAfterTarget = false;
                }
                else
                {
                    targetItem = last;
                    dropAfterTarget = true;
                }
            }
            else
            {
                // A point in the lower half counts as after the row. For a row with top 40 and
                // height 20, y=49 drops before it and y=50 drops after it.
                dropAfterTarget = clientPoint.Y >= targetItem.Bounds.Top + targetItem.Bounds.Height / 2;
            }

            // Only unlocked entry rows before the display position are counted. Locked rows and
            // non-entry rows have no place in the reordered list. With rows A, B(locked), C, D and
            // a drop after C, the display index 3 becomes the unlocked index 2.
            int displayTargetIndex = targetItem.Index + (dropAfterTarget ? 1 : 0);
            int unlockedTargetIndex = 0;
            for (int index = 0; index < displayTargetIndex; index++)
            {
                ClipboardEntry displayed = _historyList.Items[index].Tag as ClipboardEntry;
                if (displayed != null && !displayed.IsSequenceLocked)
                {
                    unlockedTargetIndex++;
                }
            }

            reorderedEntries.RemoveAt(sourceIndex);
            if (sourceIndex < unlockedTargetIndex)
            {
                // Removing the source shifts every later entry down by one, so a target after the
                // source moves back one place. In the example, dragging A leaves [C, D], and the
                // target drops from 2 to 1, which gives [C, A, D].
                unlockedTargetIndex--;
            }
            // The index is clamped to the list bounds before inserting.
            unlockedTargetIndex = Math.Max(0, Math.Min(unlockedTargetIndex, reorderedEntries.Count));
            reorderedEntries.Insert(unlockedTargetIndex, source);
            return true;
        }
    }
}
