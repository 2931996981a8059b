/*
 * Declares the state and outward events of a Windows Forms window for clipboard history. The
 * fields cover a custom title bar with window buttons, a sidebar with navigation, and a page host
 * for the history, basic settings and guide pages. They also cover the history list and its detail
 * view, an action bar, timers and shared drawing brushes. The parameterless constructor passes a
 * fresh AppSettings to the constructor that takes one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QuickClipboard
{
    internal sealed partial class HistoryForm : Form
    {
        /// <summary>
        /// Duration in milliseconds; 450 is just under half a second, a shade less than twice the
        /// 240 below.
        /// </summary>
        private const int RowDragHoldMilliseconds = 450;
        /// <summary>
        /// Duration in milliseconds for the action animation. At 240, a halfway point is reached
        /// after 120 ms.
        /// </summary>
        private const int ActionAnimationDurationMilliseconds = 240;
        private readonly TextBox _searchBox;
        private readonly Label _searchLabel;
        private readonly PictureBox _logoPictureBox;
        private readonly Panel _titleBar;
        private readonly Label _titleBarTitle;
        private readonly UpdateIndicatorButton _updateIndicatorButton;
        private readonly ChromeButton _minimizeWindowButton;
        private readonly ChromeButton _maximizeWindowButton;
        private readonly ChromeButton _closeWindowButton;
        private readonly Label _workspaceTitle;
        private readonly Label _historyTitle;
        private readonly Label _historyHint;
        private readonly Panel _historyColumnHeader;
        private readonly Label _sequenceHeaderLabel;
        private readonly Label _contentHeaderLabel;
        private readonly Button _compactModeButton;
        private readonly StableHistoryListView _historyList;
        private readonly ImageList _historyRowHeightImageList;
        private readonly RichTextBox _detailBox;
        private readonly Label _detailTitle;
        private readonly Label _detailTypeLabel;
        private readonly Label _countLabel;
        private readonly Label _statusLabel;
        private readonly Button _copyButton;
        private readonly Button _deleteButton;
        private readonly Button _shortcutButton;
        private readonly Button _lockButton;
        private readonly Button _moveUpButton;
        private readonly Button _moveDownButton;
        private readonly Button _clearButton;
        private readonly Button _actionToggleButton;
        private readonly Button _pauseButton;
        private readonly Button _settingsButton;
        private readonly Button _historyNavButton;
        private readonly Button _basicSettingsNavButton;
        private readonly Button _guideNavButton;
        private readonly Label _clipboardStatusLabel;
        private readonly Panel _pageHost;
        private readonly Panel _historyPage;
        private readonly Panel _basicSettingsPage;
        private readonly Panel _guidePage;
        private readonly ContextMenuStrip _settingsMenu;
        private readonly SplitContainer _workspaceSplit;
        private readonly Panel _sidebar;
        private readonly Panel _sidebarHeader;
        private readonly Label _sidebarTitle;
        private readonly Label _sidebarSubtitle;
        private readonly FlowLayoutPanel _navigation;
        private readonly FlowLayoutPanel _actionButtons;
        private readonly Panel _secondaryActionViewport;
        private readonly Control _actionOverflowFade;
        private readonly Panel _actionBar;
        /// <summary>
        /// The inline settings controls from here through _inlineLogoHintLabel are not readonly,
        /// unlike most controls above. So code outside the constructor may assign or replace them.
        /// </summary>
        private NumericUpDown _inlineMaximumEntriesBox;
        private ComboBox _inlineLanguageBox;
        private ComboBox _inlineThemeBox;
        private PictureBox _inlineLogoPreviewBox;
        private Label _inlineLogoPathLabel;
        private Button _inlineChooseLogoButton;
        private Button _inlineRestoreLogoButton;
        private Button _inlineSaveSettingsButton;
        private Label _inlineSettingsFeedbackLabel;
        private Label _inlineLogoHintLabel;
        /// <summary>
        /// Both timers are readonly, so each form instance keeps one timer object of each kind for
        /// its whole life.
        /// </summary>
        private readonly Timer _rowDragHoldTimer;
        private readonly Timer _actionAnimationTimer;
        private readonly AppSettings _settings;
        /// <summary>
        /// The brushes, pen and string formats are readonly, so every drawing pass reuses the same
        /// instances rather than new ones.
        /// </summary>
        private readonly SolidBrush _surfaceBrush;
        private readonly SolidBrush _surfaceMutedBrush;
        private readonly SolidBrush _selectionBrush;
        private readonly SolidBrush _primaryBrush;
        private readonly SolidBrush _primarySoftBrush;
        private readonly SolidBrush _primaryDarkBrush;
        private readonly SolidBrush _textBrush;
        private readonly SolidBrush _mutedBrush;
        private readonly Pen _borderPen;
        private readonly StringFormat _centerListTextFormat;
        private readonly StringFormat _leftListTextFormat;
        /// <summary>
        /// Not readonly, so the string set can be swapped after construction while the form stays
        /// open.
        /// </summary>
        private AppStringSet _strings;
        /// <summary>
        /// Each logo image is declared beside its own stream field, so the two can be kept and
        /// released as a pair.
        /// </summary>
        private Stream _animatedLogoStream;
        private Image _animatedLogoImage;
        private Stream _sidebarLogoStream;
        private Image _sidebarLogoImage;
        private ToolStripMenuItem _basicSettingsItem;
        private ToolStripMenuItem _functionGuideItem;
        private ToolStripMenuItem _compactModeItem;
        private ToolStripMenuItem _pauseSettingsItem;
        private ToolStripMenuItem _exitSettingsItem;
        /// <summary>
        /// Initialised here, so the list is empty rather than null before any page adds a back
        /// button.
        /// </summary>
        private readonly List<Button> _pageBackButtons = new List<Button>();
        /// <summary>
        /// Typed as IList, so any list implementation may be assigned later; it starts as an empty
        /// List.
        /// </summary>
        private IList<ClipboardEntry> _allEntries = new List<ClipboardEntry>();
        private List<DisplayEntry> _displayEntries = new List<DisplayEntry>();
        /// <summary>
        /// Held as a fraction rather than a pixel count. At 0.61, an extent of 1000 pixels gives
        /// 610.
        /// </summary>
        private double _workspaceSplitRatio = 0.61;
        /// <summary>
        /// The bool flags from here down start as false, the default for unassigned fields.
        /// </summary>
        private bool _applyingWorkspaceSplitMetrics;
        private bool _updatingHistoryColumns;
        private bool _rebuildingList;
        private bool _detailInitialized;
        private bool _secondaryActionsExpanded;
        /// <summary>
        /// Progress, start and target are doubles. So an animation can begin from any in-between
        /// value, for example from 0.3 toward a target of 1.0.
        /// </summary>
        private double _actionExpansionProgress;
        private double _actionAnimationStartProgress;
        private double _actionAnimationTargetProgress;
        /// <summary>
        /// Kept in UTC, so a change to the local time zone or daylight saving does not shift the
        /// measured elapsed time.
        /// </summary>
        private DateTime _actionAnimationStartedUtc;
        private bool _resourcesDisposed;
        private ClipboardEntry _detailEntry;
        private bool _allowClose;
        private ListViewItem _dragCandidateItem;
        private Point _dragStartPoint;
        private bool _rowDragButtonDown;
        private bool _rowDragArmed;
        private bool _dragInProgress;
        private ListViewItem _dropTargetItem;
        private bool _dropAfterTarget;
        private bool _paused;
        private bool _applyingResponsiveLayout;
        private bool _layoutRefreshQueued;
        /// <summary>
        /// 96 DPI is the Windows baseline, where one logical unit is one pixel; a 144 DPI display
        /// would be a 1.5 scale.
        /// </summary>
        private int _layoutDpi = 96;
        /// <summary>
        /// Null until a page key is assigned, so code must allow for no current page.
        /// </summary>
        private string _currentPageKey;
        private string _pendingLogoPath;
        private Image _inlineLogoPreviewImage;
        private AppMessageContent _appMessage;
        private Image _appMessageBackground;

        /// <summary>
        /// Each event is null while it has no subscriber. Being internal, only code in the same
        /// assembly can subscribe.
        /// </summary>
        internal event EventHandler<HistoryEntryEventArgs> CopyRequested;
        internal event EventHandler<HistoryEntryEventArgs> DeleteRequested;
        internal event EventHandler<SequenceNumberChangedEventArgs> SequenceNumberChangedRequested;
        internal event EventHandler<SequenceLockChangedEventArgs> SequenceLockChangedRequested;
        internal event EventHandler<HistoryOrderChangedEventArgs> HistoryOrderChangedRequested;
        internal event EventHandler<AppSettingsChangedEventArgs> SettingsChangedRequested;
        internal event EventHandler<PauseChangedEventArgs> PauseChangedRequested;
        internal event EventHandler CompactModeRequested;
        internal event EventHandler ClearRequested;
        internal event EventHandler ExitRequested;
        internal event EventHandler HiddenToTrayRequested;
        internal event EventHandler UpdateRequested;
        internal event EventHandler<AppMessageChangedEventArgs> AppMessageClicked;
        internal event EventHandler PasteAllRequested;
        internal event EventHandler OpenSettingsRequested;

        /// <summary>
        /// Chains to the AppSettings overload, so both ways of creating the form run the same
        /// setup.
        /// </summary>
        internal HistoryForm()
            : this(new AppSettings())
        {
        }
    }
}
