/*
 * Builds the whole borderless history window in code. It first settles the settings, theme,
 * language strings and logo, and turns the theme colours into brush and pen fields. It then
 * assembles a custom title bar and a page host holding the history, basic settings and help pages,
 * plus a sidebar panel with navigation and runtime controls. The history page is a search header,
 * a split workspace with an owner-drawn list beside a read-only preview, and a bottom action bar.
 * Clicks either call other members of the form or raise events such as UpdateRequested,
 * ClearRequested, PauseChangedRequested and ExitRequested for the owner to handle. Layout is held
 * back while controls are built and is finished by the Load, ResizeEnd and SizeChanged hooks once
 * the device DPI is known.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickClipboard
{
    internal sealed partial class HistoryForm : Form
    {
        /// <summary>
        /// Everything else in the form depends on the settings and theme fields, so the first block
        /// must run before any control reads UiTheme colours or _strings.
        /// </summary>
        internal HistoryForm(AppSettings settings)
        {
            // A null argument falls back to a fresh AppSettings, so the rest of the constructor
            // never checks _settings for null.
            _settings = settings ?? new AppSettings();
            // Normalize runs before Theme, Language and CustomLogoFileName are read, so each of
            // those reads sees the normalized values.
            _settings.Normalize();
            // The theme must be configured before the brushes below are made, because each
            // SolidBrush and Pen takes the UiTheme colour current at the moment it is constructed.
            UiTheme.ConfigureTheme(_settings.Theme);
            _strings = AppStrings.ForLanguage(_settings.Language);
            UiTheme.ConfigureAppLogo(_settings.CustomLogoFileName);
            // These brushes and the border pen are created once and reused for painting, for
            // example by the column header Paint handler further down, instead of being made per
            // paint call.
            _surfaceBrush = new SolidBrush(UiTheme.Surface);
            _surfaceMutedBrush = new SolidBrush(UiTheme.SurfaceMuted);
            _selectionBrush = new SolidBrush(UiTheme.Selection);
            _primaryBrush = new SolidBrush(UiTheme.Primary);
            _primarySoftBrush = new SolidBrush(UiTheme.PrimarySoft);
            _primaryDarkBrush = new SolidBrush(UiTheme.PrimaryDark);
            _textBrush = new SolidBrush(UiTheme.Text);
            _mutedBrush = new SolidBrush(UiTheme.Muted);
            _borderPen = new Pen(UiTheme.Border);
            // Two list text formats are created up front, one from the true flag and one from the
            // false flag, and kept as fields for the drawing code.
            _centerListTextFormat = CreateListTextFormat(true);
            _leftListTextFormat = CreateListTextFormat(false);

            // Sizes in this constructor are written as pixels at 96 DPI, and WinForms scales them
            // for the real DPI. For example, the 1120 by 760 client size becomes 1680 by 1140 at
            // 144 DPI.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            // Layout is suspended until ResumeLayout(true) at the end, so the many property
            // changes and Controls.Add calls below do not each trigger a layout pass.
            SuspendLayout();
            BackColor = UiTheme.Surface;
            ClientSize = new Size(1120, 760);
            Font = UiTheme.CreateFont(9.5F, FontStyle.Regular);
            // With no native border or caption, the custom _titleBar and its chrome buttons
            // provide minimize, maximize, close and dragging.
            FormBorderStyle = FormBorderStyle.None;
            // KeyPreview lets HistoryFormKeyDown, attached near the end, see key presses before
            // the focused child control does.
            KeyPreview = true;
            MinimumSize = new Size(820, 600);
            Padding = Padding.Empty;
            StartPosition = FormStartPosition.CenterScreen;
            Text = _strings.HistoryWindowTitle;
            Icon = UiTheme.CreateAppIcon(false);
            // These calls need the native window handle, so they run in HandleCreated rather than
            // here. They also run again if the handle is ever recreated.
            HandleCreated += (sender, args) =>
            {
                UiTheme.ApplyWindowChrome(Handle);
                UiTheme.RemoveNativeWindowBorder(Handle);
                UpdateMainWindowRegion();
            };

            // The menu is built before the settings button, whose Click handler shows it and sizes
            // the offset from its PreferredSize.
            _settingsMenu = CreateSettingsMenu();

            // The header is a top-docked band holding one four-column row: workspace title, search
            // label, search box and item count.
            var header = new Panel();
            header.BackColor = UiTheme.Surface;
            header.Dock = DockStyle.Top;
            header.Height = 112;
            header.Padding = new Padding(28, 18, 28, 18);

            var headerLayout = new TableLayoutPanel();
            headerLayout.BackColor = UiTheme.Surface;
            headerLayout.ColumnCount = 4;
            // The title, label and count columns size to their content, and the 100 percent column
            // gives all remaining width to the search box.
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headerLayout.Dock = DockStyle.Fill;
            headerLayout.RowCount = 1;
            headerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            _logoPictureBox = new PictureBox();
            _logoPictureBox.Anchor = AnchorStyles.Left;
            _logoPictureBox.BackColor = UiTheme.Surface;
            _logoPictureBox.Margin = new Padding(18, 0, 10, 0);
            _logoPictureBox.Size = new Size(30, 30);
            _logoPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            // The picture box gets its size and zoom mode before LoadAnimatedLogo fills it.
            LoadAnimatedLogo();
            _logoPictureBox.Visible = true;

            // The title bar stands in for the native caption that FormBorderStyle.None removed. It
            // hosts the logo, title text, update indicator and three chrome buttons.
            _titleBar = new Panel();
            _titleBar.BackColor = UiTheme.Surface;
            _titleBar.Dock = DockStyle.Top;
            _titleBar.Height = 62;
            _titleBar.Padding = new Padding(0, 0, 8, 0);

            _titleBarTitle = new Label();
            _titleBarTitle.AutoEllipsis = true;
            _titleBarTitle.Dock = DockStyle.Fill;
            _titleBarTitle.Font = UiTheme.CreateFont(9.3F, FontStyle.Regular);
            _titleBarTitle.ForeColor = UiTheme.Text;
            _titleBarTitle.Margin = Padding.Empty;
            _titleBarTitle.Padding = new Padding(4, 0, 0, 0);
            _titleBarTitle.Text = _strings.ApplicationName;
            _titleBarTitle.TextAlign = ContentAlignment.MiddleLeft;

            _updateIndicatorButton = new UpdateIndicatorButton(_strings.Update);
            _updateIndicatorButton.AccessibleDescription = _strings.UpdateReadyDescription;
            _updateIndicatorButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // The update indicator is not docked. It sits at a fixed point over the title bar and
            // starts hidden.
            _updateIndicatorButton.Location = new Point(250, 14);
            _updateIndicatorButton.Visible = false;
            _updateIndicatorButton.Click += (sender, args) =>
            {
                // The event is raised only when something has subscribed. With no handler, a click
                // does nothing.
                if (UpdateRequested != null)
                {
                    UpdateRequested(this, EventArgs.Empty);
                }
            };

            // Each chrome button is 46 by 62, matching the title bar height, and docks to the
            // right edge.
            _minimizeWindowButton = new ChromeButton(ChromeGlyph.Minimize);
            _minimizeWindowButton.AccessibleName = "Minimize";
            _minimizeWindowButton.Dock = DockStyle.Right;
            _minimizeWindowButton.Size = new Size(46, 62);
            // Minimize and close act on the form directly. Close goes through the FormClosing
            // handler below, which turns a user close into a hide.
            _minimizeWindowButton.Click += (sender, args) => { WindowState = FormWindowState.Minimized; };
            _maximizeWindowButton = new ChromeButton(ChromeGlyph.Maximize);
            _maximizeWindowButton.AccessibleName = "Maximize";
            _maximizeWindowButton.Dock = DockStyle.Right;
            _maximizeWindowButton.Size = new Size(46, 62);
            _maximizeWindowButton.Click += (sender, args) => { ToggleWindowMaximize(); };
            _closeWindowButton = new ChromeButton(ChromeGlyph.Close);
            _closeWindowButton.AccessibleName = "Close";
            _closeWindowButton.Dock = DockStyle.Right;
            _closeWindowButton.Size = new Size(46, 62);
            _closeWindowButton.Click += (sender, args) => { Close(); };
            // WinForms docks children from the last-added one backwards. The close button
            // therefore takes the right edge first, with maximize and then minimize to its left.
            // The fill-docked title, added first, gets whatever width is left.
            _titleBar.Controls.Add(_titleBarTitle);
            _titleBar.Controls.Add(_logoPictureBox);
            _titleBar.Controls.Add(_updateIndicatorButton);
            _titleBar.Controls.Add(_minimizeWindowButton);
            _titleBar.Controls.Add(_maximizeWindowButton);
            _titleBar.Controls.Add(_closeWindowButton);
            // The logo is docked left after being added. Because it sits after the title in the
            // collection, it docks before the fill-docked title and the title starts to its right.
            _logoPictureBox.Dock = DockStyle.Left;
            // Mouse events on a child control do not reach the parent panel. Dragging is therefore
            // wired on the bar and on both children that cover most of it.
            WireTitleBarDrag(_titleBar);
            WireTitleBarDrag(_titleBarTitle);
            WireTitleBarDrag(_logoPictureBox);

            // A single auto-sized cell holds the bold workspace title and keeps a 28-pixel right
            // margin before the search label.
            var titleStack = new TableLayoutPanel();
            titleStack.Anchor = AnchorStyles.Left;
            titleStack.AutoSize = true;
            titleStack.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            titleStack.ColumnCount = 1;
            titleStack.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            titleStack.Margin = new Padding(0, 0, 28, 0);
            titleStack.RowCount = 1;
            titleStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _workspaceTitle = new Label();
            _workspaceTitle.AutoSize = true;
            _workspaceTitle.Font = UiTheme.CreateFont(13.2F, FontStyle.Bold);
            _workspaceTitle.ForeColor = UiTheme.Text;
            _workspaceTitle.Margin = Padding.Empty;
            _workspaceTitle.Text = _strings.HistoryRecords;
            titleStack.Controls.Add(_workspaceTitle, 0, 0);

            _searchLabel = new Label();
            _searchLabel.Anchor = AnchorStyles.Left;
            _searchLabel.AutoSize = true;
            _searchLabel.Font = UiTheme.CreateFont(8.5F, FontStyle.Regular);
            _searchLabel.ForeColor = UiTheme.Muted;
            _searchLabel.Margin = new Padding(0, 0, 12, 0);
            _searchLabel.Text = _strings.Search;

            // The search box has no border of its own. The rounded panel it is docked into draws
            // the outline.
            _searchBox = new TextBox();
            _searchBox.BackColor = UiTheme.Surface;
            _searchBox.BorderStyle = BorderStyle.None;
            _searchBox.Dock = DockStyle.Fill;
            _searchBox.Font = UiTheme.CreateFont(7.8F, FontStyle.Regular);
            _searchBox.ForeColor = UiTheme.Text;
            _searchBox.AccessibleName = _strings.SearchHint;
            // Every text change rebuilds the list at once, with no delay, so each keystroke
            // triggers a rebuild.
            _searchBox.TextChanged += (sender, args) => RebuildList();
            // ApplySearchCue is deferred until the text box's native handle exists.
            _searchBox.HandleCreated += (sender, args) => ApplySearchCue();

            // The rounded search frame is 52 high, and its padding of 16, 13, 8 and 10 insets the
            // fill-docked text box inside the outline.
            var searchBoxBorder = new RoundedPanel(UiTheme.Surface, UiTheme.Border, 14, true);
            var searchGlyph = new SearchGlyph();
            searchBoxBorder.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            searchBoxBorder.Height = 52;
            searchBoxBorder.Margin = new Padding(0, 4, 18, 4);
            searchBoxBorder.Padding = new Padding(16, 13, 8, 10);
            searchBoxBorder.Controls.Add(_searchBox);
            searchBoxBorder.Controls.Add(searchGlyph);
            // The glyph is brought to the front so it draws over the text box, which fills the
            // same panel.
            searchGlyph.BringToFront();

            _countLabel = new Label();
            _countLabel.Anchor = AnchorStyles.Left;
            _countLabel.AutoSize = true;
            _countLabel.BackColor = UiTheme.PrimarySoft;
            _countLabel.Font = UiTheme.CreateFont(9F, FontStyle.Bold);
            _countLabel.ForeColor = UiTheme.PrimaryDark;
            _countLabel.Margin = Padding.Empty;
            _countLabel.MinimumSize = new Size(80, 40);
            _countLabel.Padding = new Padding(14, 8, 14, 8);
            _countLabel.TextAlign = ContentAlignment.MiddleCenter;
            // The rounded region is rebuilt on each size change with a radius of half the height,
            // which gives a pill shape. A 40-pixel-high label gets a 20-pixel radius.
            _countLabel.SizeChanged += (sender, args) => ApplyRoundedRegion(_countLabel, _countLabel.Height / 2);

            headerLayout.Controls.Add(titleStack, 0, 0);
            headerLayout.Controls.Add(_searchLabel, 1, 0);
            headerLayout.Controls.Add(searchBoxBorder, 2, 0);
            headerLayout.Controls.Add(_countLabel, 3, 0);
            header.Controls.Add(headerLayout);

            var workspaceHost = new Panel();
            workspaceHost.BackColor = UiTheme.Background;
            workspaceHost.Dock = DockStyle.Fill;
            workspaceHost.Padding = new Padding(24, 18, 24, 0);

            // The workspace splits into the history list on the left (Panel1) and the preview on
            // the right (Panel2). Users can drag the splitter, and neither panel is fixed.
            _workspaceSplit = new SplitContainer();
            _workspaceSplit.BackColor = UiTheme.Background;
            _workspaceSplit.BorderStyle = BorderStyle.None;
            _workspaceSplit.Dock = DockStyle.Fill;
            _workspaceSplit.FixedPanel = FixedPanel.None;
            _workspaceSplit.IsSplitterFixed = false;
            _workspaceSplit.Margin = Padding.Empty;
            _workspaceSplit.Orientation = Orientation.Vertical;
            _workspaceSplit.Size = new Size(880, 486);
            // The splitter is a wide 20-pixel gap, painted by DrawWorkspaceSplitter through the
            // Paint hook below.
            _workspaceSplit.SplitterWidth = 20;
            _workspaceSplit.TabStop = false;
            _workspaceSplit.Panel1.BackColor = UiTheme.Background;
            _workspaceSplit.Panel1MinSize = 250;
            _workspaceSplit.Panel2.BackColor = UiTheme.Background;
            _workspaceSplit.Panel2MinSize = 280;
            _workspaceSplit.SplitterDistance = 620;
            _workspaceSplit.Paint += DrawWorkspaceSplitter;
            // Resizes before the handle exists, such as those during construction, queue no
            // refresh. The Load handler does the first layout instead.
            _workspaceSplit.Resize += (sender, args) =>
            {
                if (_workspaceSplit.IsHandleCreated)
                {
                    QueueResponsiveLayoutRefresh();
                }
            };
            _workspaceSplit.SplitterMoving += (sender, args) =>
            {
                // The ratio is recorded only for user drags with the left button held. Moves
                // caused by code while _applyingWorkspaceSplitMetrics is set are ignored, so they
                // cannot overwrite the ratio.
                if (_applyingWorkspaceSplitMetrics || MouseButtons != MouseButtons.Left)
                {
                    return;
                }

                // The usable span is the client width, or height when split horizontally, minus
                // the splitter. For example, with a width of 900 and a splitter of 20 the span is
                // 880, and a thumb at 440 gives a ratio of 0.5.
                int splitSpace = (_workspaceSplit.Orientation == Orientation.Vertical
                    ? _workspaceSplit.ClientSize.Width
                    : _workspaceSplit.ClientSize.Height) - _workspaceSplit.SplitterWidth;
                int thumbPosition = _workspaceSplit.Orientation == Orientation.Vertical ? args.SplitX : args.SplitY;
                // A collapsed or too-small container gives a span of zero or less. The ratio is
                // then left unchanged instead of dividing by it.
                if (splitSpace > 0)
                {
                    // The ratio is clamped to between 0.1 and 0.9. On a span of 880, a thumb at 40
                    // gives 0.045, which is stored as 0.1.
                    _workspaceSplitRatio = Math.Max(0.1, Math.Min(0.9, thumbPosition / (double)splitSpace));
                }
            };
            _workspaceSplit.SplitterMoved += (sender, args) =>
            {
                // After a move, the gap is repainted, the list layout is refreshed for its new
                // width, and focus returns to the list so keyboard navigation keeps working.
                _workspaceSplit.Invalidate();
                RefreshHistoryListLayout();
                if (_historyList != null && _historyList.CanFocus)
                {
                    _historyList.Focus();
                }
            };

            // Each shell is a rounded panel with a 22-pixel radius, wrapped in a ShadowHostPanel
            // that hosts it and fills the split panel.
            RoundedPanel listShell = new RoundedPanel(UiTheme.Surface, UiTheme.Border, 22, false);
            listShell.Dock = DockStyle.Fill;
            listShell.Margin = Padding.Empty;
            ShadowHostPanel listShellHost = new ShadowHostPanel(listShell, 22, false);
            listShellHost.Dock = DockStyle.Fill;
            listShellHost.Margin = Padding.Empty;

            // This header row with title and hint is built but set invisible below, and the hint
            // label is hidden as well.
            var listHeader = new Panel();
            listHeader.BackColor = UiTheme.Surface;
            listHeader.Dock = DockStyle.Top;
            listHeader.Height = 46;
            listHeader.Padding = new Padding(14, 6, 12, 4);

            var listHeaderLayout = new TableLayoutPanel();
            listHeaderLayout.BackColor = UiTheme.Surface;
            listHeaderLayout.ColumnCount = 2;
            listHeaderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            listHeaderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            listHeaderLayout.Dock = DockStyle.Fill;
            listHeaderLayout.RowCount = 1;
            listHeaderLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            _historyTitle = new Label();
            _historyTitle.AutoEllipsis = true;
            _historyTitle.Dock = DockStyle.Fill;
            _historyTitle.Font = UiTheme.CreateFont(
                9.2F,
                FontStyle.Bold);
            _historyTitle.ForeColor = UiTheme.Text;
            _historyTitle.Margin = Padding.Empty;
            _historyTitle.Text = _strings.RecentFirst;
            _historyTitle.TextAlign = ContentAlignment.MiddleLeft;

            _historyHint = new Label();
            _historyHint.Anchor = AnchorStyles.Right;
            _historyHint.AutoSize = true;
            _historyHint.Font = UiTheme.CreateFont(
                8F,
                FontStyle.Regular);
            _historyHint.ForeColor = UiTheme.Muted;
            _historyHint.Margin = Padding.Empty;
            _historyHint.Text = _strings.RecentFirst;
            _historyHint.Visible = false;
            listHeaderLayout.Controls.Add(_historyTitle, 0, 0);
            listHeaderLayout.Controls.Add(_historyHint, 1, 0);
            listHeader.Controls.Add(listHeaderLayout);
            listHeader.Visible = false;

            // The list's own header is turned off (HeaderStyle.None). This panel draws the column
            // captions and the compact mode button in its place, and
            // UpdateHistoryColumnHeaderLayout positions them on each resize.
            _historyColumnHeader = new Panel();
            _historyColumnHeader.BackColor = UiTheme.SurfaceMuted;
            _historyColumnHeader.Dock = DockStyle.Top;
            _historyColumnHeader.Height = 52;
            _historyColumnHeader.Margin = Padding.Empty;
            _historyColumnHeader.Resize += (sender, args) => UpdateHistoryColumnHeaderLayout();
            // A one-pixel border is drawn along the bottom row at height minus 1. Math.Max keeps
            // the y value at 0 rather than -1 when the panel has no height.
            _historyColumnHeader.Paint += (sender, args) =>
                args.Graphics.DrawLine(
                    _borderPen,
                    0,
                    Math.Max(0, _historyColumnHeader.ClientSize.Height - 1),
                    _historyColumnHeader.ClientSize.Width,
                    Math.Max(0, _historyColumnHeader.ClientSize.Height - 1));

            _sequenceHeaderLabel = new Label();
            _sequenceHeaderLabel.BackColor = UiTheme.SurfaceMuted;
            _sequenceHeaderLabel.Font = UiTheme.CreateFont(
                8.2F,
                FontStyle.Regular);
            _sequenceHeaderLabel.ForeColor = UiTheme.Muted;
            _sequenceHeaderLabel.Margin = Padding.Empty;
            _sequenceHeaderLabel.Text = _strings.Sequence;
            _sequenceHeaderLabel.TextAlign = ContentAlignment.MiddleCenter;

            _contentHeaderLabel = new Label();
            _contentHeaderLabel.AutoEllipsis = true;
            _contentHeaderLabel.BackColor = UiTheme.SurfaceMuted;
            _contentHeaderLabel.Font = UiTheme.CreateFont(
                8.2F,
                FontStyle.Regular);
            _contentHeaderLabel.ForeColor = UiTheme.Muted;
            _contentHeaderLabel.Margin = Padding.Empty;
            _contentHeaderLabel.Padding = new Padding(12, 0, 6, 0);
            _contentHeaderLabel.Text = _strings.ClipboardContent;
            _contentHeaderLabel.TextAlign = ContentAlignment.MiddleLeft;

            // Compact mode is a flat, non-tab-stop button whose hover and pressed colours both use
            // the selection colour. Its click only raises the compact mode request.
            _compactModeButton = new HeaderActionButton();
            _compactModeButton.AccessibleName = _strings.CompactMode;
            _compactModeButton.BackColor = UiTheme.PrimarySoft;
            _compactModeButton.Cursor = Cursors.Hand;
            _compactModeButton.FlatAppearance.BorderSize = 0;
            _compactModeButton.FlatAppearance.MouseDownBackColor = UiTheme.Selection;
            _compactModeButton.FlatAppearance.MouseOverBackColor = UiTheme.Selection;
            _compactModeButton.FlatStyle = FlatStyle.Flat;
            _compactModeButton.Font = UiTheme.CreateFont(
                8F,
                FontStyle.Regular);
            _compactModeButton.ForeColor = UiTheme.PrimaryDark;
            _compactModeButton.Margin = Padding.Empty;
            _compactModeButton.TabStop = false;
            _compactModeButton.Text = _strings.CompactMode;
            _compactModeButton.UseVisualStyleBackColor = false;
            _compactModeButton.Click += (sender, args) => RaiseCompactModeRequested();

            _historyColumnHeader.Controls.Add(_compactModeButton);
            _historyColumnHeader.Controls.Add(_contentHeaderLabel);
            _historyColumnHeader.Controls.Add(_sequenceHeaderLabel);
            // The button is brought to the front so it draws above the two caption labels if they
            // overlap.
            _compactModeButton.BringToFront();

            // A Details-view ListView makes each row at least as tall as its small images. These
            // 1-pixel-wide images therefore set the row height to ScaleValue(60) instead of the
            // font height.
            _historyRowHeightImageList = new ImageList();
            _historyRowHeightImageList.ColorDepth = ColorDepth.Depth32Bit;
            _historyRowHeightImageList.ImageSize = new Size(1, ScaleValue(60));
            _historyList = new StableHistoryListView();
            _historyList.BackColor = UiTheme.Surface;
            _historyList.BorderStyle = BorderStyle.None;
            _historyList.Dock = DockStyle.Fill;
            _historyList.Font = UiTheme.CreateFont(10.4F, FontStyle.Regular);
            _historyList.ForeColor = UiTheme.Text;
            _historyList.FullRowSelect = true;
            _historyList.GridLines = false;
            _historyList.HeaderStyle = ColumnHeaderStyle.None;
            _historyList.HideSelection = false;
            _historyList.MultiSelect = false;
            // With OwnerDraw on, DrawHistoryItem and DrawHistorySubItem paint every row. The
            // selection, colours and fonts set here act only as inputs to that code.
            _historyList.OwnerDraw = true;
            _historyList.AllowDrop = true;
            _historyList.ShowItemToolTips = false;
            _historyList.AccessibleName = _strings.HistoryRecords;
            _historyList.SmallImageList = _historyRowHeightImageList;
            _historyList.View = View.Details;
            // Both columns start 1 pixel wide. UpdateColumnWidths sets the real widths after
            // layout and on load.
            _historyList.Columns.Add(_strings.Sequence, 1, HorizontalAlignment.Center);
            _historyList.Columns.Add(_strings.ClipboardContent, 1, HorizontalAlignment.Left);
            _historyList.DrawItem += DrawHistoryItem;
            _historyList.DrawSubItem += DrawHistorySubItem;
            // Selection changes fired while _rebuildingList is set are ignored, so rebuilding the
            // list does not run UpdateSelection for each item.
            _historyList.SelectedIndexChanged += (sender, args) =>
            {
                if (!_rebuildingList)
                {
                    UpdateSelection();
                }
            };
            _historyList.MouseDoubleClick += HistoryListMouseDoubleClick;
            _historyList.MouseClick += HistoryListMouseClick;
            _historyList.MouseDown += HistoryListMouseDown;
            _historyList.MouseMove += HistoryListMouseMove;
            _historyList.MouseUp += HistoryListMouseUp;
            _historyList.MouseCaptureChanged += HistoryListMouseCaptureChanged;
            // DragEnter, DragOver and DragDrop together with AllowDrop handle drops on the list.
            // Leaving the list clears the insertion mark so no stale marker stays visible.
            _historyList.DragEnter += HistoryListDragEnter;
            _historyList.DragOver += HistoryListDragOver;
            _historyList.DragLeave += (sender, args) => ClearInsertionMark();
            _historyList.DragDrop += HistoryListDragDrop;
            // The hold timer ticks every RowDragHoldMilliseconds into RowDragHoldTimerTick. It is
            // created here but not started.
            _rowDragHoldTimer = new Timer();
            _rowDragHoldTimer.Interval = RowDragHoldMilliseconds;
            _rowDragHoldTimer.Tick += RowDragHoldTimerTick;
            _historyList.KeyDown += HistoryListKeyDown;
            _historyList.Resize += (sender, args) => QueueResponsiveLayoutRefresh();
            // When the form loses activation, a pending row drag is cleared unless _dragInProgress
            // is set, so an active drag is left alone.
            Deactivate += (sender, args) =>
            {
                if (!_dragInProgress)
                {
                    ClearPendingRowDrag();
                }
            };
            // In the list shell, the header added last docks first at the top, the column header
            // docks below it, and the list fills the rest.
            listShell.Controls.Add(_historyList);
            listShell.Controls.Add(_historyColumnHeader);
            listShell.Controls.Add(listHeader);
            // The preview side mirrors the list side, with the same radius-22 rounded shell
            // wrapped in a shadow host.
            RoundedPanel detailShell = new RoundedPanel(UiTheme.Surface, UiTheme.Border, 22, false);
            detailShell.Dock = DockStyle.Fill;
            detailShell.Margin = Padding.Empty;
            ShadowHostPanel detailShellHost = new ShadowHostPanel(detailShell, 22, false);
            detailShellHost.Dock = DockStyle.Fill;
            detailShellHost.Margin = Padding.Empty;

            Panel detailHeader = new Panel();
            detailHeader.BackColor = UiTheme.SurfaceMuted;
            detailHeader.Dock = DockStyle.Top;
            detailHeader.Height = 58;
            detailHeader.Padding = new Padding(20, 8, 16, 6);
            TableLayoutPanel detailHeaderRow = new TableLayoutPanel();
            detailHeaderRow.BackColor = UiTheme.SurfaceMuted;
            detailHeaderRow.ColumnCount = 2;
            detailHeaderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            detailHeaderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            detailHeaderRow.Dock = DockStyle.Fill;
            detailHeaderRow.RowCount = 1;
            detailHeaderRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _detailTitle = new Label();
            _detailTitle.AutoEllipsis = true;
            _detailTitle.Dock = DockStyle.Fill;
            _detailTitle.Font = UiTheme.CreateFont(
                10.4F,
                FontStyle.Bold);
            _detailTitle.ForeColor = UiTheme.Text;
            _detailTitle.Margin = Padding.Empty;
            _detailTitle.Text = _strings.ContentPreview;
            _detailTitle.TextAlign = ContentAlignment.MiddleLeft;

            // The type badge starts hidden and empty, with a minimum size of 48 by 26. Like the
            // count label, it becomes a pill whose radius is half its height.
            _detailTypeLabel = new Label();
            _detailTypeLabel.Anchor = AnchorStyles.Right;
            _detailTypeLabel.AutoSize = true;
            _detailTypeLabel.BackColor = UiTheme.PrimarySoft;
            _detailTypeLabel.Font = UiTheme.CreateFont(7.8F, FontStyle.Regular);
            _detailTypeLabel.ForeColor = UiTheme.PrimaryDark;
            _detailTypeLabel.Margin = Padding.Empty;
            _detailTypeLabel.MinimumSize = new Size(48, 26);
            _detailTypeLabel.Padding = new Padding(8, 4, 8, 4);
            _detailTypeLabel.Text = string.Empty;
            _detailTypeLabel.TextAlign = ContentAlignment.MiddleCenter;
            _detailTypeLabel.Visible = false;
            _detailTypeLabel.SizeChanged += (sender, args) =>
                ApplyRoundedRegion(_detailTypeLabel, _detailTypeLabel.Height / 2);
            detailHeaderRow.Controls.Add(_detailTitle, 0, 0);
            detailHeaderRow.Controls.Add(_detailTypeLabel, 1, 0);
            detailHeader.Controls.Add(detailHeaderRow);

            // The preview is read-only with vertical scrolling and word wrap. It starts with the
            // empty hint in the muted colour. HideSelection is false, so a selection stays visible
            // when focus moves away.
            _detailBox = new RichTextBox();
            _detailBox.BackColor = UiTheme.Surface;
            _detailBox.BorderStyle = BorderStyle.None;
            _detailBox.DetectUrls = true;
            _detailBox.Dock = DockStyle.Fill;
            _detailBox.Font = UiTheme.CreateFont(11F, FontStyle.Regular);
            _detailBox.ForeColor = UiTheme.Muted;
            _detailBox.HideSelection = false;
            _detailBox.ReadOnly = true;
            _detailBox.ScrollBars = RichTextBoxScrollBars.Vertical;
            _detailBox.Text = _strings.ContentPreviewEmptyHint;
            _detailBox.WordWrap = true;
            _detailBox.AccessibleName = _strings.ContentPreview;
            // Native theming is applied once the rich text box's handle exists, because the call
            // works on that handle.
            _detailBox.HandleCreated += (sender, args) => UiTheme.ApplyNativeControlTheme(_detailBox.Handle);

            // The scroll host's padding insets the text from the rounded shell edges by 20, 18, 14
            // and 18 pixels.
            Panel detailScrollHost = new Panel();
            detailScrollHost.BackColor = UiTheme.Surface;
            detailScrollHost.Dock = DockStyle.Fill;
            detailScrollHost.Padding = new Padding(20, 18, 14, 18);
            detailScrollHost.Controls.Add(_detailBox);
            // The detail header is added after the scroll host, so it docks at the top first and
            // the scroll host fills below it.
            detailShell.Controls.Add(detailScrollHost);
            detailShell.Controls.Add(detailHeader);

            _workspaceSplit.Panel1.Controls.Add(listShellHost);
            _workspaceSplit.Panel2.Controls.Add(detailShellHost);
            workspaceHost.Controls.Add(_workspaceSplit);

            // The action bar docks at the bottom of the history page and is laid out as three
            // columns. The settings button sits on the left, status and secondary actions in the
            // stretching middle, and expand and copy on the right.
            _actionBar = new Panel();
            _actionBar.BackColor = UiTheme.Background;
            _actionBar.Dock = DockStyle.Bottom;
            _actionBar.Height = 76;

            var actionBarLayout = new TableLayoutPanel();
            actionBarLayout.BackColor = UiTheme.Background;
            actionBarLayout.ColumnCount = 3;
            actionBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actionBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            actionBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actionBarLayout.Dock = DockStyle.Fill;
            actionBarLayout.Padding = new Padding(24, 0, 24, 0);
            actionBarLayout.RowCount = 1;
            actionBarLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _statusLabel = new Label();
            _statusLabel.AutoEllipsis = true;
            _statusLabel.Dock = DockStyle.Fill;
            _statusLabel.Font = UiTheme.CreateFont(8.8F, FontStyle.Regular);
            _statusLabel.ForeColor = UiTheme.Status;
            _statusLabel.Padding = new Padding(12, 0, 8, 0);
            _statusLabel.Text = string.Empty;
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            // The secondary buttons sit in a single unwrapped auto-sized row inside a viewport.
            // LayoutSecondaryActionStrip re-places them when either the row or the viewport
            // changes size.
            _actionButtons = new FlowLayoutPanel();
            _actionButtons.AutoSize = true;
            _actionButtons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _actionButtons.BackColor = UiTheme.Background;
            _actionButtons.FlowDirection = FlowDirection.LeftToRight;
            _actionButtons.Margin = Padding.Empty;
            _actionButtons.Padding = new Padding(0, 14, 0, 14);
            _actionButtons.WrapContents = false;
            // The strip starts hidden, and ApplySecondaryActionsVisibility further down decides
            // its first state.
            _actionButtons.Visible = false;
            _secondaryActionViewport = new Panel();
            _secondaryActionViewport.BackColor = UiTheme.Background;
            _secondaryActionViewport.Dock = DockStyle.Fill;
            _secondaryActionViewport.Margin = Padding.Empty;
            _secondaryActionViewport.Padding = Padding.Empty;
            _secondaryActionViewport.Resize += (sender, args) => LayoutSecondaryActionStrip();
            // The overflow fade shares the viewport with the button row and also starts hidden.
            _actionOverflowFade = new ActionOverflowFade();
            _actionOverflowFade.Visible = false;

            // CreateButton takes the caption, a width and a tone. Copy uses the primary tone, the
            // destructive delete and clear buttons use the danger tone, and the rest are neutral.
            _copyButton = CreateButton(_strings.CopySelected, 100, ButtonTone.Primary);
            _copyButton.Click += (sender, args) => RaiseCopyRequested();
            _shortcutButton = CreateButton(_strings.SetSequence, 100, ButtonTone.Neutral);
            _shortcutButton.Click += (sender, args) => ShowSequenceEditor();
            _lockButton = CreateButton(_strings.LockSequence, 68, ButtonTone.Neutral);
            // The shortcut shown in the accessible description is only text. The key handling
            // itself is not wired here.
            _lockButton.AccessibleDescription = _strings.LockSequence + " (Ctrl+L)";
            _lockButton.Click += (sender, args) => ToggleSelectedSequenceLock();
            _moveUpButton = CreateButton("↑ " + _strings.MoveUp, 64, ButtonTone.Neutral);
            _moveUpButton.AccessibleDescription = _strings.MoveUp + " (Alt+Up)";
            // Move up and move down call the same method with a step of -1 or +1.
            _moveUpButton.Click += (sender, args) => MoveSelectedEntry(-1);
            _moveDownButton = CreateButton("↓ " + _strings.MoveDown, 64, ButtonTone.Neutral);
            _moveDownButton.AccessibleDescription = _strings.MoveDown + " (Alt+Down)";
            _moveDownButton.Click += (sender, args) => MoveSelectedEntry(1);
            _deleteButton = CreateButton(_strings.Delete, 104, ButtonTone.Danger);
            _deleteButton.Click += (sender, args) => RaiseDeleteRequested();
            _clearButton = CreateButton(_strings.ClearAll, 88, ButtonTone.Danger);
            _clearButton.Click += (sender, args) =>
            {
                if (ClearRequested != null)
                {
                    ClearRequested(this, EventArgs.Empty);
                }
            };
            // The toggle flips _secondaryActionsExpanded and reapplies visibility with true,
            // unlike the one-time call without an argument after the buttons are built.
            _actionToggleButton = CreateButton("◀", 40, ButtonTone.Neutral);
            _actionToggleButton.AccessibleName = _strings.ExpandActions;
            _actionToggleButton.AccessibleDescription = _strings.ExpandActions;
            _actionToggleButton.Click += (sender, args) =>
            {
                _secondaryActionsExpanded = !_secondaryActionsExpanded;
                ApplySecondaryActionsVisibility(true);
            };
            _settingsButton = CreateButton(_strings.Settings + " ▾",
                96, ButtonTone.Neutral);
            _settingsButton.Margin = Padding.Empty;
            _settingsButton.Visible = true;
            // The menu opens above the button. The y offset is minus the menu's preferred height
            // minus a scaled 8 pixels, so a 200-pixel menu at 96 DPI gets y = -208 and its bottom
            // ends 8 pixels above the button.
            _settingsButton.Click += (sender, args) =>
                _settingsMenu.Show(_settingsButton, new Point(0, -_settingsMenu.PreferredSize.Height - ScaleValue(8)));

            FlowLayoutPanel leftPrimaryActions = new FlowLayoutPanel();
            leftPrimaryActions.Anchor = AnchorStyles.Left;
            leftPrimaryActions.AutoSize = true;
            leftPrimaryActions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            leftPrimaryActions.Margin = Padding.Empty;
            leftPrimaryActions.Padding = Padding.Empty;
            leftPrimaryActions.WrapContents = false;
            leftPrimaryActions.Controls.Add(_settingsButton);
            // The order added here is the left-to-right order in the secondary strip.
            _actionButtons.Controls.Add(_clearButton);
            _actionButtons.Controls.Add(_moveUpButton);
            _actionButtons.Controls.Add(_moveDownButton);
            _actionButtons.Controls.Add(_lockButton);
            _actionButtons.Controls.Add(_shortcutButton);
            _actionButtons.Controls.Add(_deleteButton);
            _actionButtons.SizeChanged += (sender, args) => LayoutSecondaryActionStrip();
            _secondaryActionViewport.Controls.Add(_actionButtons);
            _secondaryActionViewport.Controls.Add(_actionOverflowFade);

            FlowLayoutPanel rightPrimaryActions = new FlowLayoutPanel();
            rightPrimaryActions.Anchor = AnchorStyles.Right;
            rightPrimaryActions.AutoSize = true;
            rightPrimaryActions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            rightPrimaryActions.BackColor = UiTheme.Background;
            rightPrimaryActions.FlowDirection = FlowDirection.LeftToRight;
            rightPrimaryActions.Margin = Padding.Empty;
            rightPrimaryActions.Padding = new Padding(0, 14, 0, 14);
            rightPrimaryActions.WrapContents = false;
            rightPrimaryActions.Controls.Add(_actionToggleButton);
            rightPrimaryActions.Controls.Add(_copyButton);
            // The animation timer ticks every 15 milliseconds, about 66 times a second, and is
            // only created here, not started.
            _actionAnimationTimer = new Timer();
            _actionAnimationTimer.Interval = 15;
            _actionAnimationTimer.Tick += ActionAnimationTimerTick;
            // This first visibility pass runs only after every action button and the animation
            // timer exist.
            ApplySecondaryActionsVisibility();
            actionBarLayout.Controls.Add(leftPrimaryActions, 0, 0);
            Panel leftActionSurface = new Panel();
            leftActionSurface.BackColor = UiTheme.Background;
            leftActionSurface.Dock = DockStyle.Fill;
            leftActionSurface.Margin = Padding.Empty;
            leftActionSurface.Controls.Add(_statusLabel);
            leftActionSurface.Controls.Add(_secondaryActionViewport);
            actionBarLayout.Controls.Add(leftActionSurface, 1, 0);
            actionBarLayout.Controls.Add(rightPrimaryActions, 2, 0);
            _actionBar.Controls.Add(actionBarLayout);

            // On the history page, the action bar added last docks at the bottom first, the header
            // docks at the top, and the workspace fills between them.
            _historyPage = new Panel();
            _historyPage.BackColor = UiTheme.Background;
            _historyPage.Dock = DockStyle.Fill;
            _historyPage.Controls.Add(workspaceHost);
            _historyPage.Controls.Add(header);
            _historyPage.Controls.Add(_actionBar);
            // The settings and help pages come from helper methods and are stacked with the
            // history page in one fill-docked host. ShowPage chooses which page is shown.
            _basicSettingsPage = CreateInlineSettingsPage();
            _guidePage = CreateGuidePage();
            _pageHost = new Panel();
            _pageHost.BackColor = UiTheme.Background;
            _pageHost.Dock = DockStyle.Fill;
            _pageHost.Controls.Add(_guidePage);
            _pageHost.Controls.Add(_basicSettingsPage);
            _pageHost.Controls.Add(_historyPage);

            // The sidebar stacks a fixed header, a fill navigation list and a bottom runtime
            // panel.
            _sidebar = new Panel();
            _sidebar.BackColor = UiTheme.SurfaceMuted;
            _sidebar.Dock = DockStyle.Left;
            _sidebar.Padding = new Padding(12, 16, 12, 14);
            _sidebar.Width = 250;

            _sidebarHeader = new Panel();
            _sidebarHeader.BackColor = UiTheme.SurfaceMuted;
            _sidebarHeader.Dock = DockStyle.Top;
            _sidebarHeader.Height = 78;
            PictureBox sidebarLogo = new PictureBox();
            sidebarLogo.BackColor = UiTheme.SurfaceMuted;
            sidebarLogo.Location = new Point(6, 3);
            sidebarLogo.Size = new Size(34, 34);
            sidebarLogo.SizeMode = PictureBoxSizeMode.Zoom;
            // The loader returns the image and passes a stream back through the out parameter.
            // Both are kept in fields next to each other.
            _sidebarLogoImage = AppLogoManager.LoadConfiguredOrDefaultImage(
                _settings.CustomLogoFileName, out _sidebarLogoStream);
            sidebarLogo.Image = _sidebarLogoImage;

            _sidebarTitle = new Label();
            // The sidebar header uses absolute positions: a 34-pixel logo at (6, 3), the title to
            // its right at x 44, and the subtitle beneath at y 43.
            _sidebarTitle.AutoSize = false;
            _sidebarTitle.Font = UiTheme.CreateFont(10.5F, FontStyle.Bold);
            _sidebarTitle.ForeColor = UiTheme.Text;
            _sidebarTitle.Location = new Point(44, 3);
            _sidebarTitle.Size = new Size(180, 30);
            _sidebarTitle.Text = _strings.ApplicationName;
            _sidebarTitle.TextAlign = ContentAlignment.MiddleLeft;

            _sidebarSubtitle = new Label();
            _sidebarSubtitle.AutoEllipsis = true;
            _sidebarSubtitle.Font = UiTheme.CreateFont(
                8.5F, FontStyle.Regular);
            _sidebarSubtitle.ForeColor = UiTheme.Muted;
            _sidebarSubtitle.Location = new Point(7, 43);
            _sidebarSubtitle.Size = new Size(218, 24);
            _sidebarSubtitle.Text = _strings.HistoryWorkspace;
            _sidebarSubtitle.TextAlign = ContentAlignment.MiddleLeft;
            _sidebarHeader.Controls.Add(sidebarLogo);
            _sidebarHeader.Controls.Add(_sidebarTitle);
            _sidebarHeader.Controls.Add(_sidebarSubtitle);

            _navigation = new FlowLayoutPanel();
            _navigation.AutoScroll = false;
            _navigation.BackColor = UiTheme.SurfaceMuted;
            _navigation.Dock = DockStyle.Fill;
            _navigation.FlowDirection = FlowDirection.TopDown;
            _navigation.Padding = new Padding(0, 8, 0, 8);
            _navigation.WrapContents = false;
            _historyNavButton = CreateNavigationButton(_strings.HistoryRecords);
            _basicSettingsNavButton = CreateNavigationButton(_strings.BasicSettings);
            _guideNavButton = CreateNavigationButton(_strings.HelpCenter);
            // These descriptions only expose the Ctrl+1 to Ctrl+3 hints to accessibility tools.
            _historyNavButton.AccessibleDescription = "Ctrl+1";
            _basicSettingsNavButton.AccessibleDescription = "Ctrl+2";
            _guideNavButton.AccessibleDescription = "Ctrl+3";
            // Each navigation button passes its page, itself and a fixed key to ShowPage.
            _historyNavButton.Click += (sender, args) => ShowPage(_historyPage, _historyNavButton, "history");
            _basicSettingsNavButton.Click += (sender, args) => ShowPage(_basicSettingsPage, _basicSettingsNavButton, "settings");
            _guideNavButton.Click += (sender, args) => ShowPage(_guidePage, _guideNavButton, "help");
            _navigation.Controls.Add(_historyNavButton);
            _navigation.Controls.Add(_basicSettingsNavButton);
            _navigation.Controls.Add(_guideNavButton);

            // The runtime panel is docked to the bottom and 164 high. Inside it, the status label,
            // the pause button and the exit button are placed at y 8, 44 and 96.
            Panel runtimePanel = new Panel();
            runtimePanel.BackColor = UiTheme.SurfaceMuted;
            runtimePanel.Dock = DockStyle.Bottom;
            runtimePanel.Height = 164;
            _clipboardStatusLabel = new Label();
            _clipboardStatusLabel.AutoEllipsis = true;
            _clipboardStatusLabel.Font = UiTheme.CreateFont(8.2F, FontStyle.Regular);
            _clipboardStatusLabel.ForeColor = UiTheme.Text;
            _clipboardStatusLabel.Location = new Point(8, 8);
            _clipboardStatusLabel.Size = new Size(214, 28);
            _clipboardStatusLabel.Text = _strings.ClipboardHealthy;
            _clipboardStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            _pauseButton = CreateNavigationButton(_strings.PauseNow);
            _pauseButton.Location = new Point(0, 44);
            _pauseButton.AccessibleDescription = _strings.PauseRecording;
            // The requested state is the opposite of _paused. The click does not change _paused
            // itself and leaves that to the event's handler.
            _pauseButton.Click += (sender, args) =>
            {
                if (PauseChangedRequested != null)
                {
                    PauseChangedRequested(this, new PauseChangedEventArgs(!_paused));
                }
            };
            Button exitButton = CreateNavigationButton(_strings.ExitApplication);
            exitButton.Location = new Point(0, 96);
            // Exit only raises ExitRequested. It does not set _allowClose or close the form here.
            exitButton.Click += (sender, args) =>
            {
                if (ExitRequested != null)
                {
                    ExitRequested(this, EventArgs.Empty);
                }
            };
            runtimePanel.Controls.Add(_clipboardStatusLabel);
            runtimePanel.Controls.Add(_pauseButton);
            runtimePanel.Controls.Add(exitButton);

            _sidebar.Controls.Add(_navigation);
            _sidebar.Controls.Add(runtimePanel);
            _sidebar.Controls.Add(_sidebarHeader);

            // The title bar is added last, so it docks at the top first and the page host fills
            // the space below it.
            Controls.Add(_pageHost);
            Controls.Add(_titleBar);
            // The history page is shown first, before any layout has run.
            ShowPage(_historyPage, _historyNavButton, "history");
            KeyDown += HistoryFormKeyDown;
            // Closing from the title bar button or Alt+F4 only hides the window and raises
            // HiddenToTrayRequested, unless _allowClose is set. Other close reasons, such as Windows
            // shutting down or Application.Exit, are not cancelled.
            FormClosing += (sender, args) =>
            {
                if (!_allowClose && args.CloseReason == CloseReason.UserClosing)
                {
                    args.Cancel = true;
                    Hide();
                    if (HiddenToTrayRequested != null)
                    {
                        HiddenToTrayRequested(this, EventArgs.Empty);
                    }
                }
            };
            // Load is the first point where the device DPI is read. It is floored at 96, so a
            // reported 72 becomes 96. The working-area fit, responsive layout, split metrics and
            // column widths follow in that order.
            Load += (sender, args) =>
            {
                _layoutDpi = Math.Max(96, UiTheme.GetDeviceDpi(this));
                // The flag is true unless StartPosition is Manual. With CenterScreen set above, it
                // is true here.
                ConstrainToWorkingArea(StartPosition != FormStartPosition.Manual);
                ApplyResponsiveLayout();
                ApplyWorkspaceSplitMetrics();
                UpdateColumnWidths();
            };
            ResizeEnd += (sender, args) =>
            {
                // ResizeEnd clears the queued flag and applies the layout directly, so the
                // finished drag leaves no refresh pending.
                _layoutRefreshQueued = false;
                ApplyResponsiveLayout();
                RefreshHistoryListLayout();
            };
            // SizeChanged also covers changes that raise no ResizeEnd, such as maximize, restore
            // and changes made by code. These are queued rather than applied at once.
            SizeChanged += (sender, args) => QueueResponsiveLayoutRefresh();
            WatchDpiChanges();

            // Resuming with true performs the held-back layout, and only then are column widths
            // computed from the list's laid-out width.
            ResumeLayout(true);
            UpdateColumnWidths();
        }

    }
}
