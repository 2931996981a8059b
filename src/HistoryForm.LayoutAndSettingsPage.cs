/*
 * Lays out and animates the history window and builds its inline settings page.
 * ApplyResponsiveLayout keeps the workspace split vertical and then calls
 * LayoutSecondaryActionStrip and ApplyWorkspaceSplitMetrics. ApplySecondaryActionsVisibility
 * either sets the action strip's expansion progress at once or starts a timer, and each tick
 * changes the progress and lays the strip out again. ScaleValue turns 96-DPI logical sizes into
 * pixels using _layoutDpi, which the DPI-change handler updates only when the window is not in the
 * normal state. The settings page's inputs are stored in fields so that later save and logo calls
 * can read them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Windows.Forms;

namespace QuickClipboard
{
    internal sealed partial class HistoryForm : Form
    {
        /// <summary>
        /// Fills the strip between the two split panels with the theme background colour.
        /// </summary>
        private void DrawWorkspaceSplitter(object sender, PaintEventArgs args)
        {
            // A zero-width splitter or an empty client area, such as when minimized, gives an
            // empty rectangle, so nothing is painted.
            if (_workspaceSplit.SplitterWidth <= 0 ||
                _workspaceSplit.ClientSize.Height <= 0 ||
                _workspaceSplit.ClientSize.Width <= 0)
            {
                return;
            }

            var isVertical = _workspaceSplit.Orientation == Orientation.Vertical;
            // Vertical orientation puts the panels side by side, so the splitter is a full-height
            // column at SplitterDistance. For example, distance 300, width 4 and height 500 give
            // (300, 0, 4, 500). Horizontal orientation gives a full-width row instead.
            var splitterBounds = isVertical
                ? new Rectangle(
                    _workspaceSplit.SplitterDistance,
                    0,
                    _workspaceSplit.SplitterWidth,
                    _workspaceSplit.ClientSize.Height)
                : new Rectangle(
                    0,
                    _workspaceSplit.SplitterDistance,
                    _workspaceSplit.ClientSize.Width,
                    _workspaceSplit.SplitterWidth);

            using (var brush = new SolidBrush(UiTheme.Background))
            {
                args.Graphics.FillRectangle(brush, splitterBounds);
            }
        }

        private void ApplyResponsiveLayout()
        {
            // The flag makes any nested call return at once while the layout below is still being
            // changed. A zero width means there is nothing yet to lay out.
            if (_applyingResponsiveLayout || ClientSize.Width <= 0)
            {
                return;
            }

            _applyingResponsiveLayout = true;
            try
            {
                // Both minimum sizes are cleared before the orientation changes, so minimums
                // measured along the old axis can't restrict the new one. The stored ratio is
                // reset to 0.61 only on this switch.
                if (_workspaceSplit.Orientation != Orientation.Vertical)
                {
                    _workspaceSplit.Panel1MinSize = 0;
                    _workspaceSplit.Panel2MinSize = 0;
                    _workspaceSplit.Orientation = Orientation.Vertical;
                    _workspaceSplitRatio = 0.61;
                }

                // Size.Empty removes any cap on the button strip, so its preferred size can be
                // measured freely in LayoutSecondaryActionStrip.
                _actionButtons.MaximumSize = Size.Empty;
                // The height is 76 logical pixels, which is 114 pixels at 144 DPI.
                _actionBar.Height = ScaleValue(76);
                LayoutSecondaryActionStrip();
                ApplyWorkspaceSplitMetrics();
            }
            finally
            {
                // The flag is reset in finally so that an exception can't leave later layout calls
                // blocked.
                _applyingResponsiveLayout = false;
            }
        }

        private void ApplySecondaryActionsVisibility()
        {
            // Applies the state without animation.
            ApplySecondaryActionsVisibility(animate: false);
        }

        private void ApplySecondaryActionsVisibility(bool animate)
        {
            // The glyph and the accessible name both follow _secondaryActionsExpanded, and the
            // description simply repeats the name.
            _actionToggleButton.Text = _secondaryActionsExpanded ? "▶" : "◀";
            _actionToggleButton.AccessibleName = _secondaryActionsExpanded
                ? _strings.CollapseActions
                : _strings.ExpandActions;
            _actionToggleButton.AccessibleDescription = _actionToggleButton.AccessibleName;
            _settingsButton.Visible = true;

            var targetProgress = _secondaryActionsExpanded ? 1d : 0d;
            // Animation only runs when the form has a handle and is visible. Otherwise any running
            // animation is stopped, all three progress values jump to the target, and the strip is
            // laid out once.
            if (!animate || !IsHandleCreated || !Visible)
            {
                _actionAnimationTimer.Stop();
                _actionExpansionProgress = targetProgress;
                _actionAnimationStartProgress = targetProgress;
                _actionAnimationTargetProgress = targetProgress;
                LayoutSecondaryActionStrip();
                return;
            }

            // The animation starts from the current progress and not from 0 or 1, so a toggle
            // during an animation reverses smoothly. For example, collapsing at 0.4 animates from
            // 0.4 to 0.
            _actionAnimationStartProgress = _actionExpansionProgress;
            _actionAnimationTargetProgress = targetProgress;
            _actionAnimationStartedUtc = DateTime.UtcNow;
            // The viewport and buttons are shown, and the status label hidden, before the first
            // tick, so the strip has room from the start. LayoutSecondaryActionStrip then decides
            // the final visibility.
            _secondaryActionViewport.Visible = true;
            _statusLabel.Visible = false;
            _actionButtons.Visible = true;
            LayoutSecondaryActionStrip();
            _actionAnimationTimer.Start();
        }

        private void ActionAnimationTimerTick(object sender, EventArgs args)
        {
            // The linear fraction is elapsed time over the duration, clamped to 0..1. Smoothstep
            // easing, 3t² − 2t³, then slows both ends: t = 0.25 gives 0.15625 and t = 0.5 gives
            // 0.5. The progress is interpolated from the start value to the target by the eased
            // amount.
            var elapsedMilliseconds = (DateTime.UtcNow - _actionAnimationStartedUtc).TotalMilliseconds;
            var linear = Math.Max(0d, Math.Min(1d, elapsedMilliseconds / ActionAnimationDurationMilliseconds));
            var eased = linear * linear * (3d - (2d * linear));
            _actionExpansionProgress = _actionAnimationStartProgress +
                ((_actionAnimationTargetProgress - _actionAnimationStartProgress) * eased);
            LayoutSecondaryActionStrip();

            // Ticks continue until the full duration has passed.
            if (linear < 1d)
            {
                return;
            }

            // The timer is stopped before the final layout, and the progress is set to exactly the
            // target. The viewport's visibility depends on the timer still running, so only this
            // last layout can hide a collapsed viewport.
            _actionAnimationTimer.Stop();
            _actionExpansionProgress = _actionAnimationTargetProgress;
            LayoutSecondaryActionStrip();
        }

        private void LayoutSecondaryActionStrip()
        {
            // Returns quietly when any of the three controls does not exist yet.
            if (_secondaryActionViewport == null || _actionButtons == null || _actionOverflowFade == null)
            {
                return;
            }

            // The strip's own size is held at the viewport's height, so its auto-sizing agrees
            // with the size set below; otherwise the two resize it back and forth without end
            // where size changes arrive late (Mono).
            _actionButtons.MinimumSize = new Size(0, _secondaryActionViewport.ClientSize.Height);
            // Laying out first makes the preferred size reflect the current buttons. The size is
            // kept at least 1×1 and at least as tall as the viewport.
            _actionButtons.PerformLayout();
            var idealSize = _actionButtons.GetPreferredSize(Size.Empty);
            idealSize.Width = Math.Max(1, idealSize.Width);
            idealSize.Height = Math.Max(Math.Max(1, _secondaryActionViewport.ClientSize.Height), idealSize.Height);
            _actionButtons.Size = idealSize;

            // The strip is aligned to the viewport's right edge, and a clip region shows only its
            // rightmost part. Example at 96 DPI: viewport 300, ideal width 400, progress 0.5. Then
            // revealWidth is 300, visibleRevealWidth is 150 and slideOffset is 7. The location x
            // is 300 − 400 + 7 = −93, and the region covers x 250..400.
            var viewportWidth = Math.Max(0, _secondaryActionViewport.ClientSize.Width);
            var revealWidth = Math.Min(idealSize.Width, viewportWidth);
            var expandedReveal = (int)Math.Round(revealWidth * _actionExpansionProgress);
            var visibleRevealWidth = Math.Max(0, Math.Min(revealWidth, expandedReveal));
            // When collapsed, the strip sits up to 14 logical pixels further right, and this
            // offset shrinks to 0 as it expands.
            var slideOffset = (int)Math.Round(ScaleValue(14) * (1d - _actionExpansionProgress));
            _actionButtons.Location = new Point(
                viewportWidth - idealSize.Width + slideOffset,
                0);

            // The old region is disposed only after the new one is assigned, so the control never
            // holds a disposed region.
            var oldRegion = _actionButtons.Region;
            if (visibleRevealWidth > 0)
            {
                _actionButtons.Region = new Region(new Rectangle(
                    idealSize.Width - visibleRevealWidth,
                    0,
                    visibleRevealWidth,
                    idealSize.Height));
            }
            else
            {
                // An empty region clips the whole strip when nothing is revealed.
                _actionButtons.Region = new Region(Rectangle.Empty);
            }

            if (oldRegion != null)
            {
                oldRegion.Dispose();
            }

            var isActuallyRevealing = visibleRevealWidth > 0;
            _actionButtons.Visible = isActuallyRevealing;
            // The viewport stays visible while the animation runs or while the strip is expanded,
            // even if nothing is revealed yet. The status label uses the space only when the
            // viewport is hidden.
            _secondaryActionViewport.Visible =
                isActuallyRevealing ||
                (_actionAnimationTimer != null && _actionAnimationTimer.Enabled) ||
                _secondaryActionsExpanded;
            _statusLabel.Visible = !_secondaryActionViewport.Visible;

            // The fade is shown only when the strip is almost fully expanded and wider than the
            // viewport, which means its left part is cut off. It covers up to 24 logical pixels at
            // the left edge and is brought in front of the strip.
            var overflows = _actionExpansionProgress >= 0.99 && idealSize.Width > viewportWidth && viewportWidth > 0;
            _actionOverflowFade.Visible = overflows;
            if (overflows)
            {
                _actionOverflowFade.Bounds = new Rectangle(
                    0,
                    0,
                    Math.Min(ScaleValue(24), viewportWidth),
                    _secondaryActionViewport.ClientSize.Height);
                _actionOverflowFade.BringToFront();
                _actionOverflowFade.Invalidate();
            }
        }

        /// <summary>
        /// Estimates whether the list needs a vertical scrollbar. The row height is taken from the
        /// height of the image list, because that image list sets the row height. For example, 12
        /// rows of 60 pixels is 720, which exceeds a 600-pixel client height, so the result is
        /// true.
        /// </summary>
        private bool NeedsHistoryVerticalScrollbar()
        {
            if (_historyList == null || _historyRowHeightImageList == null || _historyList.ClientSize.Height <= 0)
            {
                return false;
            }

            var visibleHeight = Math.Max(1, _historyList.ClientSize.Height);
            var rowHeight = Math.Max(1, _historyRowHeightImageList.ImageSize.Height);
            return _historyList.Items.Count * rowHeight > visibleHeight;
        }

        private int GetHistoryVerticalScrollbarWidth()
        {
            // The DPI is never treated as below 96. GetSystemMetricsForDpi is not exported on
            // older Windows versions, so calling it throws EntryPointNotFoundException there.
            var dpi = (uint)Math.Max(96, UiTheme.GetDeviceDpi(_historyList));
            try
            {
                return Math.Max(1, NativeMethods.GetSystemMetricsForDpi(NativeMethods.SM_CXVSCROLL, dpi));
            }
            catch (EntryPointNotFoundException)
            {
                // The fallback is the larger of the system width and 17 pixels scaled by the DPI.
                // At 144 DPI that is Math.Round(25.5), which rounds to even and gives 26.
                return Math.Max(SystemInformation.VerticalScrollBarWidth, (int)Math.Round(17d * dpi / 96d));
            }
        }

        /// <summary>
        /// Mono's Windows Forms has no DpiChanged event; there the JIT refuses
        /// SubscribeDpiChanged and the window keeps the DPI it started with.
        /// </summary>
        private void WatchDpiChanges()
        {
            // Only TypeLoadException is swallowed here. Without the event, the layout stays at its
            // startup DPI.
            try
            {
                SubscribeDpiChanged();
            }
            catch (TypeLoadException)
            {
            }
        }

        /// <summary>
        /// NoInlining keeps the reference to DpiChanged inside this method. If the method were
        /// inlined, the load failure would happen while compiling WatchDpiChanges, outside its try
        /// block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SubscribeDpiChanged()
        {
            DpiChanged += HistoryFormDpiChanged;
        }

        private void HistoryFormDpiChanged(object sender, DpiChangedEventArgs args)
        {
            // In the normal window state, the DPI change is cancelled, so the form keeps its pixel
            // size and _layoutDpi is unchanged. When maximized or minimized, the new DPI, at least
            // 96, is adopted for ScaleValue.
            var preservePixelScale = WindowState == FormWindowState.Normal;
            args.Cancel = preservePixelScale;
            if (!preservePixelScale)
            {
                _layoutDpi = Math.Max(96, args.DeviceDpiNew);
            }

            try
            {
                // The refresh is posted so it runs after the current message. It checks for
                // disposal first because the form may have closed by then. BeginInvoke throws
                // InvalidOperationException when the handle is gone.
                BeginInvoke((MethodInvoker)delegate
                {
                    if (IsDisposed || !IsHandleCreated)
                    {
                        return;
                    }

                    UiTheme.ApplyWindowChrome(Handle);
                    if (!preservePixelScale)
                    {
                        // The row height is set through the image list's height, so rows become 60
                        // logical pixels at the new DPI.
                        _historyRowHeightImageList.ImageSize = new Size(1, ScaleValue(60));
                    }
                    ApplyResponsiveLayout();
                    // This call is separate from the one inside ApplyResponsiveLayout, which
                    // returns early when the client width is zero.
                    ApplyWorkspaceSplitMetrics();
                    UpdateColumnWidths();
                    _historyList.QueueFullRedraw();
                    Invalidate(true);
                });
            }
            catch (InvalidOperationException)
            {
                // The form is tearing down while Windows reports its DPI transition.
            }
        }

        /// <summary>
        /// Keeps the window inside its screen's working area, with a margin of 12 logical pixels.
        /// Example at 96 DPI: a 1280×720 area allows at most 1256×696. A 1400×800 form shrinks to
        /// that size, and when centred its left edge is (1280 − 1256) / 2 = 12.
        /// </summary>
        private void ConstrainToWorkingArea(bool center)
        {
            var workingArea = Screen.FromControl(this).WorkingArea;
            var margin = ScaleValue(12);
            var maxWidth = Math.Max(1, workingArea.Width - (margin * 2));
            var maxHeight = Math.Max(1, workingArea.Height - (margin * 2));
            // MinimumSize is reduced first, because the form can't be sized below its minimum.
            if (MinimumSize.Width > maxWidth || MinimumSize.Height > maxHeight)
            {
                MinimumSize = new Size(Math.Min(MinimumSize.Width, maxWidth), Math.Min(MinimumSize.Height, maxHeight));
            }

            var width = Math.Min(Width, maxWidth);
            var height = Math.Min(Height, maxHeight);
            var left = center ? workingArea.Left + ((workingArea.Width - width) / 2) : Left;
            var top = center ? workingArea.Top + ((workingArea.Height - height) / 2) : Top;
            // Left is held between the left margin and the rightmost position that still fits.
            // When the width equals the maximum, both limits are the same.
            left = Math.Max(workingArea.Left + margin, Math.Min(left, workingArea.Right - margin - width));
            top = Math.Max(workingArea.Top + margin, Math.Min(top, workingArea.Bottom - margin - height));
            Bounds = new Rectangle(left, top, width, height);
        }

        private int ScaleValue(int logicalValue)
        {
            // Rounds with banker's rounding and never returns less than 1, so even 0 gives 1. For
            // example, 14 at 120 DPI is 17.5, which rounds to 18.
            return Math.Max(1, (int)Math.Round(logicalValue * (_layoutDpi / 96d)));
        }

        private ClipboardEntry GetSelectedEntry()
        {
            // Only the first selected item is used. The result is null when nothing is selected or
            // its Tag isn't a ClipboardEntry.
            return _historyList.SelectedItems.Count == 0
                ? null
                : _historyList.SelectedItems[0].Tag as ClipboardEntry;
        }

        private void RaiseCopyRequested()
        {
            var entry = GetSelectedEntry();
            // The handler is copied to a local before the null check, and the event fires only
            // when an entry is selected.
            var handler = CopyRequested;
            if (entry != null && handler != null)
            {
                handler(this, new HistoryEntryEventArgs(entry));
            }
        }

        private void RaiseDeleteRequested()
        {
            var entry = GetSelectedEntry();
            // The same selected-entry and handler-copy checks apply as for copy.
            var handler = DeleteRequested;
            if (entry != null && handler != null)
            {
                handler(this, new HistoryEntryEventArgs(entry));
            }
        }

        private void RaiseSequenceChanged(int sequenceNumber)
        {
            var entry = GetSelectedEntry();
            // Passes the chosen number together with the selected entry, under the same checks.
            var handler = SequenceNumberChangedRequested;
            if (entry != null && handler != null)
            {
                handler(this, new SequenceNumberChangedEventArgs(entry, sequenceNumber));
            }
        }

        private void ShowSequenceEditor()
        {
            var entry = GetSelectedEntry();
            if (entry == null)
            {
                return;
            }

            // Locked entries show a status message and open no editor.
            if (entry.IsSequenceLocked)
            {
                ShowStatus(_strings.LockedSequenceCannotEdit);
                return;
            }

            // The editor opens at the entry's effective number, found in _displayEntries by
            // reference. It defaults to 1 when no match has a number.
            var initialSequenceNumber = 1;
            foreach (var display in _displayEntries)
            {
                if (!ReferenceEquals(display.Entry, entry) || !display.EffectiveNumber.HasValue)
                {
                    continue;
                }

                initialSequenceNumber = display.EffectiveNumber.Value;
                break;
            }

            using (var editor = new SequenceNumberForm(initialSequenceNumber, _strings))
            {
                // The event is raised only when the dialog returns OK. The editor is disposed
                // either way.
                if (editor.ShowDialog(this) == DialogResult.OK)
                {
                    RaiseSequenceChanged(editor.SequenceNumber);
                }
            }
        }

        private Button CreateNavigationButton(string text)
        {
            // Navigation buttons are flat with a fixed 224×42 size that is not DPI-scaled. Theme
            // colours are used for hover and press.
            return new Button
            {
                BackColor = UiTheme.SurfaceMuted,
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0, MouseDownBackColor = UiTheme.Selection, MouseOverBackColor = UiTheme.PrimarySoft },
                FlatStyle = FlatStyle.Flat,
                Font = UiTheme.CreateFont(9f),
                ForeColor = UiTheme.Text,
                Margin = new Padding(0, 0, 0, 4),
                Padding = new Padding(12, 0, 8, 0),
                Size = new Size(224, 42),
                Text = text,
                AccessibleName = text,
                TextAlign = ContentAlignment.MiddleLeft,
                UseVisualStyleBackColor = false
            };
        }

        private void ShowPage(Panel page, Button navigationButton, string pageKey)
        {
            // Shows only the page that matches by reference and hides the other two. A panel that
            // isn't one of the three leaves all three hidden.
            var pages = new[] { _historyPage, _basicSettingsPage, _guidePage };
            foreach (var candidate in pages)
            {
                candidate.Visible = object.ReferenceEquals(candidate, page);
            }

            var navigationButtons = new[] { _historyNavButton, _basicSettingsNavButton, _guideNavButton };
            foreach (var candidate in navigationButtons)
            {
                // The active button is marked with the Selection colour, and all others return to
                // SurfaceMuted.
                var active = object.ReferenceEquals(candidate, navigationButton);
                candidate.BackColor = active ? UiTheme.Selection : UiTheme.SurfaceMuted;
            }

            // A null or empty key is stored as "history".
            _currentPageKey = string.IsNullOrEmpty(pageKey) ? "history" : pageKey;
            page.BringToFront();
        }

        private Panel CreateInlineSettingsPage()
        {
            // The header control comes from the shell's Tag.
            var shell = CreatePageShell(_strings.BasicSettings, _strings.SettingsSubtitle);
            var content = new Panel
            {
                AutoScroll = true,
                BackColor = UiTheme.Background,
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 18, 24, 24)
            };

            var section = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = UiTheme.Surface,
                ColumnCount = 2,
                Dock = DockStyle.Top,
                MinimumSize = new Size(520, 0),
                Padding = new Padding(20, 14, 20, 16),
                RowCount = 6
            };
            // Labels get a fixed 230-pixel column, and inputs take the rest of the width. All six
            // rows size to their content.
            section.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
            section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (var row = 0; row < section.RowCount; row++)
            {
                section.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            _inlineMaximumEntriesBox = new NumericUpDown();
            ConfigureInlineInput(_inlineMaximumEntriesBox, _strings.MaximumHistoryEntries);
            _inlineMaximumEntriesBox.Increment = 5;
            // Minimum and Maximum are set before Value. NumericUpDown throws when Value is outside
            // the range, and its default range would otherwise apply.
            _inlineMaximumEntriesBox.Minimum = AppSettings.MinimumHistoryEntries;
            _inlineMaximumEntriesBox.Maximum = AppSettings.MaximumHistoryEntriesLimit;
            _inlineMaximumEntriesBox.Value = _settings.MaximumHistoryEntries;

            _inlineLanguageBox = CreateSettingsComboBox(_strings.Language);
            // Each option pairs a stored value with its display text. An unknown saved language
            // falls back to the first option.
            _inlineLanguageBox.Items.Add(new SettingsOption { Value = AppSettings.ChineseLanguage, DisplayName = _strings.ChineseSimplified });
            _inlineLanguageBox.Items.Add(new SettingsOption { Value = AppSettings.EnglishLanguage, DisplayName = _strings.EnglishUnitedStates });
            SelectSettingsOption(_inlineLanguageBox, _settings.Language);

            _inlineThemeBox = CreateSettingsComboBox(_strings.Appearance);
            _inlineThemeBox.Items.Add(new SettingsOption { Value = AppSettings.LightTheme, DisplayName = _strings.LightTheme });
            _inlineThemeBox.Items.Add(new SettingsOption { Value = AppSettings.DarkTheme, DisplayName = _strings.DarkTheme });
            SelectSettingsOption(_inlineThemeBox, _settings.Theme);

            // Holds the preview, the path label and the choose and restore buttons in four fixed
            // columns. A fifth percent column takes any extra width.
            var logoSelector = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = UiTheme.SurfaceMuted,
                ColumnCount = 5,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 5, 0, 5),
                MinimumSize = new Size(300, 96),
                Padding = new Padding(10),
                RowCount = 1
            };
            logoSelector.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            logoSelector.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            logoSelector.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 158));
            logoSelector.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 158));
            logoSelector.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            logoSelector.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _inlineLogoPreviewBox = new PictureBox
            {
                AccessibleName = _strings.ApplicationLogo,
                BackColor = UiTheme.Surface,
                Dock = DockStyle.Fill,
                MinimumSize = new Size(52, 72),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            _inlineLogoPathLabel = new Label
            {
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                Font = UiTheme.CreateFont(9.5f),
                ForeColor = UiTheme.Text,
                Padding = new Padding(10, 0, 4, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _inlineChooseLogoButton = CreateButton(_strings.ChooseLogo, 150, ButtonTone.Neutral);
            _inlineChooseLogoButton.Anchor = AnchorStyles.Left;
            _inlineChooseLogoButton.Margin = new Padding(4, 0, 4, 0);
            _inlineChooseLogoButton.Click += (sender, args) => ChooseInlineLogo();
            _inlineRestoreLogoButton = CreateButton(_strings.RestoreDefaultLogo, 150, ButtonTone.Neutral);
            _inlineRestoreLogoButton.Anchor = AnchorStyles.Left;
            _inlineRestoreLogoButton.Margin = new Padding(4, 0, 4, 0);
            // Restoring passes null as the selection.
            _inlineRestoreLogoButton.Click += (sender, args) => SetInlineLogoSelection(null);
            logoSelector.Controls.Add(_inlineLogoPreviewBox, 0, 0);
            logoSelector.Controls.Add(_inlineLogoPathLabel, 1, 0);
            logoSelector.Controls.Add(_inlineChooseLogoButton, 2, 0);
            logoSelector.Controls.Add(_inlineRestoreLogoButton, 3, 0);

            // Has a fixed 54-pixel height. The feedback label fills the stretching column on the
            // left, and the save button sits in the auto-sized column on the right.
            var settingsActions = new TableLayoutPanel
            {
                AutoSize = false,
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                Height = 54,
                Margin = new Padding(0, 4, 0, 0),
                MinimumSize = new Size(280, 54),
                RowCount = 1
            };
            settingsActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            settingsActions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _inlineSettingsFeedbackLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Font = UiTheme.CreateFont(8.8f),
                ForeColor = UiTheme.Status,
                Margin = new Padding(0, 0, 12, 0),
                Text = string.Empty
            };
            _inlineLogoHintLabel = new Label
            {
                AutoEllipsis = false,
                Dock = DockStyle.Fill,
                Font = UiTheme.CreateFont(8.5f),
                ForeColor = UiTheme.Muted,
                Margin = new Padding(0, 4, 0, 0),
                MinimumSize = new Size(0, 38),
                Text = _strings.ApplicationLogoHint,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _inlineSaveSettingsButton = CreateButton(_strings.Save, 96, ButtonTone.Primary);
            _inlineSaveSettingsButton.Anchor = AnchorStyles.Right;
            _inlineSaveSettingsButton.Margin = Padding.Empty;
            _inlineSaveSettingsButton.Click += (sender, args) => SaveInlineSettings();
            settingsActions.Controls.Add(_inlineSettingsFeedbackLabel, 0, 0);
            settingsActions.Controls.Add(_inlineSaveSettingsButton, 1, 0);

            AddInlineSettingRow(section, 0, _strings.MaximumHistoryEntries, _inlineMaximumEntriesBox);
            AddInlineSettingRow(section, 1, _strings.Language, _inlineLanguageBox);
            AddInlineSettingRow(section, 2, _strings.Appearance, _inlineThemeBox);
            var logoLabel = CreateInlineSettingLabel(_strings.ApplicationLogo);
            logoLabel.TextAlign = ContentAlignment.TopLeft;
            logoLabel.Padding = new Padding(0, 16, 12, 0);
            // The logo row's label is top-aligned and padded down to line up with the taller
            // selector. The hint and the actions take only the input column in rows 4 and 5.
            section.Controls.Add(logoLabel, 0, 3);
            section.Controls.Add(logoSelector, 1, 3);
            section.Controls.Add(_inlineLogoHintLabel, 1, 4);
            section.Controls.Add(settingsActions, 1, 5);
            // The initial preview comes from the configured custom logo file name, as resolved by
            // AppLogoManager.
            SetInlineLogoSelection(AppLogoManager.ResolveConfiguredPath(_settings.CustomLogoFileName));

            content.Controls.Add(section);
            // Removing the header and adding it again after the content puts it behind the content
            // in z-order. Windows Forms docks from the back of the z-order forward, so the header
            // takes its docked space before the Fill content.
            var header = (Control)shell.Tag;
            shell.Controls.Remove(header);
            shell.Controls.Add(content);
            shell.Controls.Add(header);
            return shell;
        }

        private void AddInlineSettingRow(TableLayoutPanel section, int row, string labelText, Control input)
        {
            // The label goes in column 0 and the input in column 1 of the given row.
            section.Controls.Add(CreateInlineSettingLabel(labelText), 0, row);
            section.Controls.Add(input, 1, row);
        }

        private Label CreateInlineSettingLabel(string text)
        {
            return new Label
            {
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                Font = UiTheme.CreateFont(9.5f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                Padding = new Padding(0, 0, 12, 0),
                Text = text,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        private void ConfigureInlineInput(Control input, string accessibleName)
        {
            // The width is set to 420 but held between 240 and 420 by the size limits. The margins
            // space the rows apart.
            input.AccessibleName = accessibleName;
            input.Anchor = AnchorStyles.Left;
            input.BackColor = UiTheme.Surface;
            input.Font = UiTheme.CreateFont(9.8f);
            input.ForeColor = UiTheme.Text;
            input.Margin = new Padding(0, 8, 0, 8);
            input.MinimumSize = new Size(240, 38);
            input.MaximumSize = new Size(420, 0);
            input.Width = 420;
            // Controls such as NumericUpDown hold inner child controls. The recursive colour pass
            // is applied now and again when the handle is created.
            input.HandleCreated += (sender, args) => ApplyNestedInputTheme(input);
            ApplyNestedInputTheme(input);
        }

        private ComboBox CreateSettingsComboBox(string accessibleName)
        {
            var comboBox = new ComboBox();
            ConfigureInlineInput(comboBox, accessibleName);
            // A drop-down list that is owner-drawn with fixed-height items lets DrawItem paint
            // every item in theme colours. Items are at least 30 pixels tall, or the font height
            // plus 8 if that is larger.
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.DrawMode = DrawMode.OwnerDrawFixed;
            comboBox.FlatStyle = FlatStyle.Flat;
            comboBox.ItemHeight = Math.Max(comboBox.Font.Height + 8, 30);
            comboBox.DrawItem += delegate(object sender, DrawItemEventArgs args)
            {
                var combo = sender as ComboBox;
                if (combo == null)
                {
                    return;
                }

                var selected = (args.State & DrawItemState.Selected) != 0;
                using (var background = new SolidBrush(selected ? UiTheme.PrimarySoft : UiTheme.Surface))
                {
                    args.Graphics.FillRectangle(background, args.Bounds);
                }

                // The index can be −1 when there is no current item, so the selected item is drawn
                // instead.
                var item = args.Index >= 0 && args.Index < combo.Items.Count ? combo.Items[args.Index] : combo.SelectedItem;
                var text = item == null ? string.Empty : item.ToString();
                // The text is inset 6 pixels on each side. NoPrefix shows '&' literally, and
                // EndEllipsis truncates long names.
                var textBounds = new Rectangle(args.Bounds.Left + 6, args.Bounds.Top, Math.Max(0, args.Bounds.Width - 12), args.Bounds.Height);
                TextRenderer.DrawText(
                    args.Graphics,
                    text,
                    combo.Font,
                    textBounds,
                    UiTheme.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                if ((args.State & DrawItemState.Focus) != 0)
                {
                    args.DrawFocusRectangle();
                }
            };
            return comboBox;
        }

        private static void ApplyNestedInputTheme(Control control)
        {
            if (control == null)
            {
                return;
            }

            // Recolours the control and then each of its descendants, depth first.
            control.BackColor = UiTheme.Surface;
            control.ForeColor = UiTheme.Text;
            foreach (Control child in control.Controls)
            {
                ApplyNestedInputTheme(child);
            }
        }

        private static void SelectSettingsOption(ComboBox comboBox, string value)
        {
            // Matches the value ordinally, ignoring case. If nothing matches, the first item is
            // selected, and an empty list is left unchanged.
            for (var index = 0; index < comboBox.Items.Count; index++)
            {
                var option = comboBox.Items[index] as SettingsOption;
                if (option != null && string.Equals(option.Value, value, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedIndex = index;
                    return;
                }
            }

            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }

        private static string GetSettingsOptionValue(ComboBox comboBox, string fallback)
        {
            // Returns the fallback when nothing is selected or the item isn't a SettingsOption.
            var option = comboBox.SelectedItem as SettingsOption;
            return option == null ? fallback : option.Value;
        }

        private void ChooseInlineLogo()
        {
            using (var dialog = new OpenFileDialog())
            {
                // Only existing files can be picked. The title is the button text without its
                // trailing ellipsis character. Cancelling leaves the current logo selection
                // unchanged.
                dialog.CheckFileExists = true;
                dialog.Filter = "Image files (*.gif;*.png;*.jpg;*.jpeg;*.bmp;*.ico)|*.gif;*.png;*.jpg;*.jpeg;*.bmp;*.ico|All files (*.*)|*.*";
                dialog.Title = _strings.ChooseLogo.TrimEnd('…');
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SetInlineLogoSelection(dialog.FileName);
                }
            }
        }
    }
}
