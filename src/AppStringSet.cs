/*
 * Supplies the application's user-visible text in one of two languages, picked once when an
 * instance is built: a true argument loads English and false loads Chinese. Every property has a
 * private setter and only the two initializer methods write it, so an instance keeps the same text
 * for its whole life and a language change needs a new instance. Properties ending in Format are
 * composite format strings, and callers fill their {0} and {1} holes, for example with
 * string.Format. Both initializers assign every property in the same order, which keeps the two
 * language sets side by side.
 */
namespace QuickClipboard
{
    /// <summary>
    /// 集中维护用户可见文案。
    /// </summary>
    internal sealed class AppStringSet
    {
        /// <summary>
        /// Runs exactly one initializer, so every property is set before the constructor returns.
        /// There is no default language: the caller must decide, and false, the only other value,
        /// yields Chinese.
        /// </summary>
        internal AppStringSet(bool english)
        {
            // The flag is read only here and no field keeps it, so the instance cannot report
            // which language it holds except through its text.
            if (english)
            {
                InitializeEnglish();
                // This return matters: falling through to InitializeChinese would overwrite every
                // English string just assigned, and an English request would end up entirely
                // Chinese.
                return;
            }

            InitializeChinese();
        }

        /// <summary>
        /// Only the two initializers below call these private setters, so outside code can read the
        /// values but never change them. A property added here must also be assigned in both
        /// InitializeChinese and InitializeEnglish. If one of them leaves it out, it stays null for
        /// that language, and a caller that formats or measures it could fail.
        /// </summary>
        internal string ApplicationName { get; private set; }
        internal string HistoryWindowTitle { get; private set; }
        internal string RecentListWindowTitle { get; private set; }
        internal string HistoryWorkspace { get; private set; }
        internal string HistoryRecords { get; private set; }
        internal string RecentFirst { get; private set; }
        internal string TextContent { get; private set; }
        internal string LinkContent { get; private set; }
        internal string ContentPreviewEmptyHint { get; private set; }
        internal string Search { get; private set; }
        internal string Settings { get; private set; }
        internal string BasicSettings { get; private set; }
        internal string FunctionGuide { get; private set; }
        internal string Sequence { get; private set; }
        internal string ClipboardContent { get; private set; }
        internal string ContentPreview { get; private set; }
        internal string CopySelected { get; private set; }
        internal string SetSequence { get; private set; }
        internal string SequenceValue { get; private set; }
        internal string Delete { get; private set; }
        internal string ClearAll { get; private set; }
        internal string Save { get; private set; }
        internal string Cancel { get; private set; }
        internal string Close { get; private set; }
        internal string Back { get; private set; }
        internal string MaximumHistoryEntries { get; private set; }
        internal string MaximumHistoryEntriesHint { get; private set; }
        internal string Language { get; private set; }
        internal string Appearance { get; private set; }
        internal string LightTheme { get; private set; }
        internal string DarkTheme { get; private set; }
        internal string ChineseSimplified { get; private set; }
        internal string EnglishUnitedStates { get; private set; }
        internal string ApplicationLogo { get; private set; }
        internal string ApplicationLogoHint { get; private set; }
        internal string ChooseLogo { get; private set; }
        internal string RestoreDefaultLogo { get; private set; }
        internal string DefaultLogo { get; private set; }
        internal string LogoPreviewFailed { get; private set; }
        /// <summary>
        /// ClipboardHealthy and ClipboardPaused are the two state labels; PauseNow and ResumeNow
        /// further down are the matching short action labels.
        /// </summary>
        internal string ClipboardHealthy { get; private set; }
        internal string ClipboardPaused { get; private set; }
        internal string QuickPaste { get; private set; }
        internal string Shortcuts { get; private set; }
        internal string HelpCenter { get; private set; }
        internal string CompactMode { get; private set; }
        internal string LaunchCompactMode { get; private set; }
        internal string OpenFullVersion { get; private set; }
        internal string CloseCompactMode { get; private set; }
        internal string MoveUp { get; private set; }
        internal string MoveDown { get; private set; }
        internal string ExpandActions { get; private set; }
        internal string CollapseActions { get; private set; }
        internal string LockSequence { get; private set; }
        internal string UnlockSequence { get; private set; }
        internal string PauseNow { get; private set; }
        internal string ResumeNow { get; private set; }
        internal string SettingsSaved { get; private set; }
        internal string SettingsSaveFailed { get; private set; }
        internal string SettingsSubtitle { get; private set; }
        internal string HelpSubtitle { get; private set; }
        internal string SearchHint { get; private set; }
        /// <summary>
        /// CountSimpleFormat takes one argument, while CountFormat takes two; with 5 and 30,
        /// CountFormat gives "5 / 30 items" in English. Passing fewer arguments than the
        /// placeholders used makes string.Format throw FormatException.
        /// </summary>
        internal string CountSimpleFormat { get; private set; }
        internal string CountFormat { get; private set; }
        internal string EmptyText { get; private set; }
        internal string UnassignedSequence { get; private set; }
        /// <summary>
        /// The two tooltip formats each take one number and differ only in the lock wording, so a
        /// caller picks one by the item's lock state and passes the same value to either.
        /// </summary>
        internal string ShortcutToolTipFormat { get; private set; }
        internal string LockedSequenceToolTipFormat { get; private set; }
        internal string SequenceLockedFormat { get; private set; }
        internal string SequenceUnlockedFormat { get; private set; }
        internal string HistoryOrderUpdated { get; private set; }
        internal string LockedSequenceCannotMove { get; private set; }
        internal string ClearSearchBeforeReordering { get; private set; }
        internal string LockedSequenceCannotEdit { get; private set; }
        internal string LockedSequenceConflict { get; private set; }
        internal string SequenceNotLockable { get; private set; }
        internal string AutomaticSequence { get; private set; }
        /// <summary>
        /// Uses {0} twice, so one argument fills both spots.
        /// </summary>
        internal string FixedSequenceFormat { get; private set; }
        internal string StatusReady { get; private set; }
        internal string StatusCopied { get; private set; }
        internal string StatusHistoryCleared { get; private set; }
        internal string FunctionGuideText { get; private set; }
        internal string ViewAllHistory { get; private set; }
        internal string PauseRecording { get; private set; }
        internal string ResumeRecording { get; private set; }
        internal string ClearHistory { get; private set; }
        internal string StartWithWindows { get; private set; }
        internal string DataLocation { get; private set; }
        internal string ExitApplication { get; private set; }
        internal string TrayText { get; private set; }
        /// <summary>
        /// TrayNormalFormat and TrayPausedFormat each take a single count, while TrayText above has
        /// no placeholder and is used as is.
        /// </summary>
        internal string TrayNormalFormat { get; private set; }
        internal string TrayPausedFormat { get; private set; }
        internal string UnexpectedError { get; private set; }
        /// <summary>
        /// The argument lands after a blank line, because the text puts two newline characters
        /// before {0}.
        /// </summary>
        internal string StartupFailedFormat { get; private set; }
        internal string UnableToChangeStartup { get; private set; }
        internal string ConfirmClearHistory { get; private set; }
        internal string ShortcutAssignedFormat { get; private set; }
        internal string AutomaticSequenceRestored { get; private set; }
        /// <summary>
        /// Each Title property pairs with the Message or Format property after it, such as
        /// NoMatchingContentTitle with NoMatchingContentFormat, which takes one argument placed
        /// right after Ctrl+V+.
        /// </summary>
        internal string NoMatchingContentTitle { get; private set; }
        internal string NoMatchingContentFormat { get; private set; }
        internal string ContentNotRecordedTitle { get; private set; }
        internal string ContentTooLargeMessage { get; private set; }
        internal string PasteCancelledTitle { get; private set; }
        internal string TargetChangedMessage { get; private set; }
        internal string InputTargetChangedMessage { get; private set; }
        internal string ShortcutStillPressedMessage { get; private set; }
        internal string CopyFailedTitle { get; private set; }
        internal string ClipboardBusyMessage { get; private set; }
        internal string CopiedWithoutPasteTitle { get; private set; }
        internal string TargetChangedAfterCopyMessage { get; private set; }
        internal string CopyLockUnavailableTitle { get; private set; }
        internal string CopyLockCaptureFailed { get; private set; }
        internal string CopiedContentAlreadyLockedTitle { get; private set; }
        internal string NoLockNumbersAvailable { get; private set; }
        internal string CopiedWithoutAutomaticPasteTitle { get; private set; }
        internal string ElevatedTargetMessage { get; private set; }
        internal string ClipboardListenerRegistrationFailed { get; private set; }
        internal string KeyboardHookRegistrationFailed { get; private set; }
        internal string MouseHookRegistrationFailed { get; private set; }
        internal string Update { get; private set; }
        internal string UpdateReadyDescription { get; private set; }
        /// <summary>
        /// UpdateReadyDescription and UpdateReadyDescriptionFormat carry the same message; only the
        /// Format variant has a slot for a caller-supplied value, placed right after the
        /// application name.
        /// </summary>
        internal string UpdateReadyDescriptionFormat { get; private set; }
        internal string UpdateFailedFormat { get; private set; }

        /// <summary>
        /// Fills every property with Chinese text. Several values are shared with
        /// InitializeEnglish: the application name, the main window title, the Logo label, both
        /// language names and the four empty strings, so these read the same whichever language is
        /// active.
        /// </summary>
        private void InitializeChinese()
        {
            ApplicationName = "DalveRo";
            HistoryWindowTitle = "DalveRo";
            RecentListWindowTitle = "DalveRo 最近列表";
            HistoryWorkspace = "历史粘贴板";
            HistoryRecords = "粘贴记录";
            // Empty rather than null in both languages, like SettingsSubtitle, StatusReady and
            // StatusHistoryCleared, so string operations on these values run without a null check.
            RecentFirst = string.Empty;
            TextContent = "文本";
            LinkContent = "链接";
            ContentPreviewEmptyHint = "选择左侧记录，即可查看完整内容。";
            Search = "搜索";
            Settings = "设置";
            BasicSettings = "基础设置";
            FunctionGuide = "功能说明";
            Sequence = "序号";
            ClipboardContent = "粘贴板内容";
            ContentPreview = "预览";
            CopySelected = "复制所选";
            SetSequence = "修改序号";
            SequenceValue = "序号值";
            // Delete and ClearAll differ in scope: the delete label names only the selected
            // record, while the clear label covers everything.
            Delete = "删除所选";
            ClearAll = "清空全部";
            Save = "保存";
            Cancel = "取消";
            Close = "关闭";
            Back = "返回";
            MaximumHistoryEntries = "粘贴板条数上限";
            // The range 10–100 and the default of 30 exist here only as text. The same figures
            // appear in the English hint, so changing them means editing both strings.
            MaximumHistoryEntriesHint = "可设置 10–100 条，默认 30 条；超出后移除当前序号列表末尾的未锁记录。";
            Language = "语言";
            Appearance = "主题";
            LightTheme = "白色";
            DarkTheme = "黑色";
            // The two language names are the same literals in both sets, each written in its own
            // language, so a language picker shows identical labels whichever set is loaded.
            ChineseSimplified = "中文（简体）";
            EnglishUnitedStates = "English (United States)";
            ApplicationLogo = "Logo";
            // The 20 MB limit and the list of image formats are written into the text in both
            // languages and must be edited together.
            ApplicationLogoHint = "GIF、PNG、JPG、BMP、ICO · 最大 20 MB · 仅保存在本机";
            ChooseLogo = "选择图片…";
            RestoreDefaultLogo = "恢复默认";
            DefaultLogo = "默认";
            LogoPreviewFailed = "无法读取所选图片，请检查文件格式或重新选择。";
            ClipboardHealthy = "剪贴板正常";
            ClipboardPaused = "剪贴板已暂停";
            QuickPaste = "快捷粘贴";
            Shortcuts = "快捷键";
            HelpCenter = "使用帮助";
            CompactMode = "简洁模式";
            LaunchCompactMode = "启动简洁版";
            // In both languages CloseCompactMode holds the same text as Close, and OpenFullVersion
            // reads as a home page label rather than a full-version label.
            OpenFullVersion = "主页";
            CloseCompactMode = "关闭";
            MoveUp = "上移";
            MoveDown = "下移";
            ExpandActions = "展开更多操作";
            CollapseActions = "收起更多操作";
            LockSequence = "锁定";
            UnlockSequence = "解锁";
            PauseNow = "暂停记录";
            ResumeNow = "恢复记录";
            SettingsSaved = "设置已保存并立即生效";
            SettingsSaveFailed = "设置已应用，但未能写入本地配置";
            SettingsSubtitle = string.Empty;
            HelpSubtitle = "快捷粘贴、排序、锁定和键盘操作。";
            SearchHint = "搜索粘贴板内容";
            // Chinese counts put the number before the unit; with 5 and 30, CountFormat gives "5 /
            // 30 条".
            CountSimpleFormat = "{0} 条";
            CountFormat = "{0} / {1} 条";
            EmptyText = "（空文本）";
            UnassignedSequence = "未分配快捷序号";
            ShortcutToolTipFormat = "序号 {0} · 双击序号可锁定";
            LockedSequenceToolTipFormat = "序号 {0} · 已锁定，双击序号可解锁";
            SequenceLockedFormat = "序号 {0} 已锁定";
            SequenceUnlockedFormat = "序号 {0} 已解除锁定";
            HistoryOrderUpdated = "记录顺序已更新，未锁序号已从 1 连续补齐";
            LockedSequenceCannotMove = "该序号已锁定，请先双击序号解除锁定";
            ClearSearchBeforeReordering = "请先清空搜索内容，再长按拖动排序";
            LockedSequenceCannotEdit = "该序号已锁定，请先双击序号解除锁定后再修改";
            LockedSequenceConflict = "目标序号已锁定，请先双击对应序号解除锁定";
            // The text matches the guide text saying only 2–9 can be locked.
            SequenceNotLockable = "序号 0 和 1 不支持锁定";
            // Describes automatic numbering by recent rank over 1–9; AutomaticSequenceRestored
            // later in this method states the same rule after a reset.
            AutomaticSequence = "自动（对应数字未被占用时按最近排名 1–9）";
            FixedSequenceFormat = "固定为 {0}   （Ctrl+V+{0}）";
            StatusReady = string.Empty;
            StatusCopied = "已复制所选内容，可在目标位置直接粘贴";
            StatusHistoryCleared = string.Empty;
            // One string that uses \r\n line breaks. Lines without a bullet act as section
            // headings, and the bullets of each section follow their heading. It spells out the
            // 2–9 lock range, the first 10 items for Ctrl+V, the 0.45 second hold and the 5/6
            // message position, and the English guide has the same figures, so an edit here needs
            // the same edit there.
            FunctionGuideText = "快捷复制与粘贴\r\n• 短按 Ctrl+C、Ctrl+V 保持系统复制和粘贴功能。\r\n• 长按 Ctrl+C：横向显示可锁定的 2–9；已锁序号不显示，0 和 1 不支持锁定，已锁内容会提示其锁定序号。\r\n• 长按 Ctrl+V：按主页序号顺序显示前 10 条；按数字可直接粘贴。每组按键只执行一次，全部松开后可再次触发。\r\n序号与排序\r\n• 点击复制所选左侧的 ◀，操作按钮从右向左展开；窗口较窄时自动截断，拉宽后显示完整。\r\n• 也可按住记录行约 0.45 秒拖动；锁定项不动，其他内容连续编号。\r\n• 锁定项不能拖动、改号或被重复内容置前；再次点击解锁。\r\n• 再次复制相同内容，未锁记录会移到最前并重新连续编号。\r\n记录与设置\r\n• 主页“简洁模式”或设置可启动置顶简洁版；边缘拖动、悬浮详情、滚轮浏览、点击复制。管理员消息可能显示在序号 5 与 6 之间，且不占用或改变粘贴记录序号；点击可打开相关页面。设置中可修改条数、语言、主题、Logo 和记录状态；新版本会在后台下载，只有点击标题栏“更新”后才安装。\r\n键盘操作\r\n• Ctrl+F 搜索，Enter 复制，Delete 删除，Ctrl+L 锁定，Alt+↑/↓ 调整顺序。";
            ViewAllHistory = "查看粘贴记录…";
            PauseRecording = "暂停记录与快捷键";
            ResumeRecording = "恢复记录与快捷键";
            ClearHistory = "清空历史";
            StartWithWindows = "开机自动启动";
            DataLocation = "数据保存位置";
            ExitApplication = "退出";
            TrayText = "DalveRo · 长按 Ctrl+V 查看 · 长按 Ctrl+C 锁定";
            TrayNormalFormat = "DalveRo · {0} 条历史 · 长按 Ctrl+V/Ctrl+C";
            TrayPausedFormat = "DalveRo 已暂停 · {0} 条历史";
            UnexpectedError = "DalveRo 遇到错误，详细信息已写入本地日志。";
            // The two \n characters put the caller's argument in its own paragraph below the log
            // notice.
            StartupFailedFormat = "DalveRo 启动失败，详细信息已写入本地日志。\n\n{0}";
            UnableToChangeStartup = "无法修改开机启动设置。";
            // Has no placeholder; the two \n characters separate the question from the note that
            // the current system clipboard is left alone.
            ConfirmClearHistory = "确定清空全部剪贴板历史吗？此操作无法撤销。\n\n当前系统剪贴板中的内容不会被清除。";
            ShortcutAssignedFormat = "序号已修改为 {0}；如有冲突，目标及后续序号已自动顺延";
            AutomaticSequenceRestored = "已恢复自动序号：未被固定占用的数字会按最近顺序自动分配";
            NoMatchingContentTitle = "没有对应内容";
            NoMatchingContentFormat = "当前没有可供 Ctrl+V+{0} 使用的记录。";
            ContentNotRecordedTitle = "内容未记录";
            // The 1 MB figure is only text here and is repeated in the English
            // ContentTooLargeMessage.
            ContentTooLargeMessage = "单条文本超过 1 MB，为避免占用过多内存已忽略。";
            PasteCancelledTitle = "已取消粘贴";
            TargetChangedMessage = "目标窗口已经改变，未自动粘贴以防内容进入错误窗口。";
            InputTargetChangedMessage = "目标窗口或输入位置已经改变，未修改当前剪贴板。";
            ShortcutStillPressedMessage = "快捷键仍处于按下状态，因此没有修改当前剪贴板。";
            CopyFailedTitle = "复制失败";
            ClipboardBusyMessage = "剪贴板正被其他程序占用，请稍后重试。";
            CopiedWithoutPasteTitle = "已复制但未粘贴";
            TargetChangedAfterCopyMessage = "目标窗口发生变化，内容已放入剪贴板。";
            CopyLockUnavailableTitle = "无法锁定序号";
            CopyLockCaptureFailed = "未能读取本次复制的文本，请重新短按 Ctrl+C 后再长按选择。";
            CopiedContentAlreadyLockedTitle = "内容已锁定";
            // Repeats the 2–9 range used by SequenceNotLockable and the guide text.
            NoLockNumbersAvailable = "2–9 中的可锁位置均已占用。";
            CopiedWithoutAutomaticPasteTitle = "已复制但未自动粘贴";
            ElevatedTargetMessage = "目标程序可能以管理员权限运行，请手动粘贴。";
            ClipboardListenerRegistrationFailed = "无法注册剪贴板监听器。";
            KeyboardHookRegistrationFailed = "无法注册全局键盘快捷键。";
            MouseHookRegistrationFailed = "无法注册全局鼠标监听器。";
            Update = "更新";
            UpdateReadyDescription = "新版本已下载，点击后更新";
            UpdateReadyDescriptionFormat = "DalveRo {0} 已下载，点击后更新";
            UpdateFailedFormat = "更新未能完成：{0}";
        }

        /// <summary>
        /// Fills the same properties as InitializeChinese, in the same order, with English text;
        /// comparing the two methods side by side is the quickest way to spot a property set in one
        /// but not the other.
        /// </summary>
        private void InitializeEnglish()
        {
            ApplicationName = "DalveRo";
            HistoryWindowTitle = "DalveRo";
            RecentListWindowTitle = "DalveRo Recent Items";
            HistoryWorkspace = "Clipboard history";
            HistoryRecords = "Paste records";
            RecentFirst = string.Empty;
            TextContent = "Text";
            LinkContent = "Link";
            ContentPreviewEmptyHint = "Select an item on the left to view its full content.";
            Search = "Search";
            Settings = "Settings";
            BasicSettings = "Basic settings";
            FunctionGuide = "How to use";
            Sequence = "Number";
            ClipboardContent = "Clipboard content";
            ContentPreview = "Preview";
            CopySelected = "Copy selected";
            SetSequence = "Edit number";
            SequenceValue = "Number";
            Delete = "Delete selected";
            ClearAll = "Clear all";
            Save = "Save";
            Cancel = "Cancel";
            Close = "Close";
            Back = "Back";
            MaximumHistoryEntries = "Clipboard item limit";
            // Same 10–100 range and default of 30 as the Chinese hint.
            MaximumHistoryEntriesHint = "Choose 10–100 items (30 by default). The last unlocked item in the numbered list is removed at the limit.";
            Language = "Language";
            Appearance = "Theme";
            LightTheme = "Light";
            DarkTheme = "Dark";
            ChineseSimplified = "中文（简体）";
            EnglishUnitedStates = "English (United States)";
            ApplicationLogo = "Logo";
            ApplicationLogoHint = "GIF, PNG, JPG, BMP, ICO · 20 MB maximum · Stored locally";
            ChooseLogo = "Choose image…";
            RestoreDefaultLogo = "Restore default";
            DefaultLogo = "Default";
            LogoPreviewFailed = "The selected image could not be read. Check its format or choose another file.";
            ClipboardHealthy = "Clipboard ready";
            ClipboardPaused = "Clipboard paused";
            QuickPaste = "Quick paste";
            Shortcuts = "Shortcuts";
            HelpCenter = "Help";
            CompactMode = "Compact mode";
            LaunchCompactMode = "Launch compact mode";
            OpenFullVersion = "Home";
            CloseCompactMode = "Close";
            MoveUp = "Move up";
            MoveDown = "Move down";
            ExpandActions = "Show more actions";
            CollapseActions = "Hide more actions";
            LockSequence = "Lock";
            UnlockSequence = "Unlock";
            PauseNow = "Pause";
            ResumeNow = "Resume";
            SettingsSaved = "Settings saved and applied";
            SettingsSaveFailed = "Settings were applied but could not be saved locally";
            SettingsSubtitle = string.Empty;
            HelpSubtitle = "Quick paste, ordering, locking, and keyboard controls.";
            SearchHint = "Search clipboard content";
            // English counts also put the number first; with 12, CountSimpleFormat gives "12
            // items", and the text has no singular form for 1.
            CountSimpleFormat = "{0} items";
            CountFormat = "{0} / {1} items";
            EmptyText = "(empty text)";
            UnassignedSequence = "No shortcut number assigned";
            ShortcutToolTipFormat = "Number {0} · Double-click the number to lock";
            LockedSequenceToolTipFormat = "Number {0} · Locked; double-click the number to unlock";
            SequenceLockedFormat = "Number {0} locked";
            SequenceUnlockedFormat = "Number {0} unlocked";
            HistoryOrderUpdated = "History order updated; unlocked numbers now continue from 1";
            LockedSequenceCannotMove = "This number is locked. Double-click it to unlock before dragging.";
            ClearSearchBeforeReordering = "Clear the search box before holding and dragging to reorder.";
            LockedSequenceCannotEdit = "This number is locked. Double-click it to unlock before editing.";
            LockedSequenceConflict = "The target number is locked. Double-click that number to unlock it first.";
            SequenceNotLockable = "Numbers 0 and 1 cannot be locked.";
            AutomaticSequence = "Automatic (use recent order 1–9 when available)";
            // With the argument 3, both placeholders fill to "Fix as 3   (Ctrl+V+3)", keeping the
            // three spaces between the two parts.
            FixedSequenceFormat = "Fix as {0}   (Ctrl+V+{0})";
            StatusReady = string.Empty;
            StatusCopied = "Selected content copied; paste it at the target location";
            StatusHistoryCleared = string.Empty;
            // Holds the same four sections and figures as the Chinese guide, with lines split by
            // \r\n; an edit to one guide needs a matching edit to the other.
            FunctionGuideText = "Quick copy and paste\r\n• Press Ctrl+C or Ctrl+V briefly to keep the normal system copy and paste behavior.\r\n• Hold Ctrl+C to show available lock numbers 2–9 horizontally; locked numbers are omitted, 0 and 1 cannot be locked, and already locked content reports its locked number.\r\n• Hold Ctrl+V to show the first 10 items in main-page order, then press a digit to paste. One chord pastes once; release all chord keys to rearm.\r\nNumbers and order\r\n• Use ◀ beside Copy selected to slide actions out from right to left; narrow windows clip the overflow until resized wider.\r\n• You can also hold a row for about 0.45 seconds and drag it. Locks stay fixed; other items remain consecutive.\r\n• Locked items cannot be dragged, renumbered, or promoted by a duplicate copy; choose Unlock to release one.\r\n• Copying identical content again moves an unlocked item first and renumbers unlocked items consecutively.\r\nHistory and settings\r\n• Launch the topmost compact list from Settings; drag an edge, hover, scroll, or click to copy. A message may appear between 5 and 6 without changing numbers. Settings controls limit, language, theme, Logo, and recording state; updates download in the background and install only after you click Update in the title bar.\r\nKeyboard\r\n• Ctrl+F searches, Enter copies, Delete removes, Ctrl+L locks, and Alt+Up/Down reorders.";
            ViewAllHistory = "View paste records…";
            PauseRecording = "Pause recording and shortcuts";
            ResumeRecording = "Resume recording and shortcuts";
            ClearHistory = "Clear history";
            StartWithWindows = "Start with Windows";
            DataLocation = "Open data location";
            ExitApplication = "Exit";
            TrayText = "DalveRo · Hold Ctrl+V to view · Hold Ctrl+C to lock";
            TrayNormalFormat = "DalveRo · {0} items · Hold Ctrl+V/Ctrl+C";
            TrayPausedFormat = "DalveRo paused · {0} history items";
            UnexpectedError = "DalveRo encountered an error. Details were written to the local log.";
            // As in the Chinese text, the argument follows a blank line made by two \n characters.
            StartupFailedFormat = "DalveRo failed to start. Details were written to the local log.\n\n{0}";
            UnableToChangeStartup = "Unable to change the startup setting.";
            ConfirmClearHistory = "Clear all clipboard history? This action cannot be undone.\n\nThe content currently on the system clipboard will not be cleared.";
            ShortcutAssignedFormat = "Number changed to {0}; any conflict and later numbers were moved forward.";
            AutomaticSequenceRestored = "Automatic numbering restored; available digits are assigned in recent order.";
            NoMatchingContentTitle = "No matching content";
            NoMatchingContentFormat = "There is no item available for Ctrl+V+{0}.";
            ContentNotRecordedTitle = "Content not recorded";
            // Mirrors the 1 MB figure of the Chinese message.
            ContentTooLargeMessage = "Text larger than 1 MB was ignored to avoid excessive memory use.";
            PasteCancelledTitle = "Paste cancelled";
            TargetChangedMessage = "The target window changed, so automatic paste was cancelled to avoid pasting into the wrong window.";
            InputTargetChangedMessage = "The target window or input location changed, so the current clipboard was not modified.";
            ShortcutStillPressedMessage = "The shortcut keys are still pressed, so the current clipboard was not modified.";
            CopyFailedTitle = "Copy failed";
            ClipboardBusyMessage = "The clipboard is being used by another program. Try again shortly.";
            CopiedWithoutPasteTitle = "Copied but not pasted";
            TargetChangedAfterCopyMessage = "The target window changed. The content was placed on the clipboard.";
            CopyLockUnavailableTitle = "Unable to lock number";
            CopyLockCaptureFailed = "This copied text could not be read. Press Ctrl+C briefly, then hold it again to choose a number.";
            CopiedContentAlreadyLockedTitle = "Content already locked";
            NoLockNumbersAvailable = "Every lockable position from 2–9 is occupied.";
            CopiedWithoutAutomaticPasteTitle = "Copied but not pasted automatically";
            ElevatedTargetMessage = "The target program may be running as administrator. Paste manually.";
            // Each of the three registration-failure messages names a single listener or hook, so
            // a caller can report which registration failed.
            ClipboardListenerRegistrationFailed = "Unable to register the clipboard listener.";
            KeyboardHookRegistrationFailed = "Unable to register the global keyboard shortcut.";
            MouseHookRegistrationFailed = "Unable to register the global mouse listener.";
            Update = "Update";
            UpdateReadyDescription = "A new version is downloaded; click to update";
            UpdateReadyDescriptionFormat = "DalveRo {0} is downloaded; click to update";
            // Takes one argument, placed after the colon; the Chinese form also puts it last, so
            // callers pass the same single value for either language.
            UpdateFailedFormat = "The update could not be completed: {0}";
        }
    }
}
