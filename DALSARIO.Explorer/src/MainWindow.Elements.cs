/*
 * Declares the window's named controls and menu items, each built by its own field initializer,
 * and attaches the window's handlers to them in ConnectLayout. Field initializers run before any
 * constructor body, so every element already exists whenever ConnectLayout is called.
 * ConnectLayout first registers the routed commands with their CanExecute predicates on the
 * window. It then subscribes control events, and several handlers serve two or three senders. The
 * first group of fields is internal and writable, and the second is private readonly and is used
 * here only to receive a Click handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace DALSARIO.Explorer;

public partial class MainWindow : Window
{
    #region Named elements

    /// <summary>
    /// These fields are internal and not readonly, so code elsewhere in the assembly can reach them
    /// and could also replace them. ConnectLayout attaches handlers to whatever instance a field
    /// holds when it runs. An instance assigned to a field afterwards would carry none of those
    /// subscriptions, and the old instance would keep them.
    /// </summary>
    internal Border EnvironmentBand = new();
    internal RadioButton LanguageDe = new();
    internal RadioButton LanguageEn = new();
    internal MenuItem ThemeMenu = new();
    internal TextBlock ThemeSymbol = new();
    internal MenuItem ThemeSystem = new();
    internal MenuItem ThemeLight = new();
    internal MenuItem ThemeDark = new();
    internal Menu MainMenu = new();
    internal MenuItem ChangesItem = new();
    internal MenuItem ViewDetailsItem = new();
    internal MenuItem ViewThumbnailsItem = new();
    internal MenuItem CompactItem = new();
    internal MenuItem ShowPreviewItem = new();
    internal MenuItem ShowHiddenItem = new();
    internal MenuItem ShowFolderSizesItem = new();
    internal TextBlock VersionText = new();
    internal Button ChangesButton = new();
    internal TextBlock ChangesGlyph = new();
    internal TextBlock ChangesText = new();
    internal TextBlock CountText = new();
    internal ProgressBar StatusProgress = new();
    internal TextBlock StatusText = new();
    internal ListBox Navigation = new();
    internal Border Notice = new();
    internal Button NoticeAction = new();
    internal TextBlock NoticeSymbol = new();
    /// <summary>
    /// A Run is an inline text piece, not a standalone element. It shows only while it sits in a
    /// TextBlock's Inlines, so setting its Text changes just that part of a longer sentence. The
    /// same applies to NoticeText and SizesIncompleteText.
    /// </summary>
    internal Run NoticeTitle = new();
    internal Run NoticeText = new();
    internal Border CryptPanel = new();
    internal TextBlock CryptTitle = new();
    internal TextBlock CryptText = new();
    /// <summary>
    /// A PasswordBox exposes its content only through the Password property, which is not a
    /// dependency property and cannot be data-bound. Code therefore has to read CryptKeyBox,
    /// CryptRepeatBox and RemoteSecretBox directly.
    /// </summary>
    internal PasswordBox CryptKeyBox = new();
    internal StackPanel CryptRepeatField = new();
    internal PasswordBox CryptRepeatBox = new();
    internal TextBlock CryptCapsLock = new();
    internal StackPanel CryptVersionField = new();
    internal TextBox CryptVersionBox = new();
    internal TextBox CryptTargetBox = new();
    internal CheckBox CryptDeleteBox = new();
    internal TextBlock CryptError = new();
    internal Button CryptRunButton = new();
    /// <summary>
    /// AccessText treats an underscore as the marker for the following access-key letter. Text
    /// assigned here, or to RemoteEditOkText, needs a doubled underscore to show a literal one.
    /// </summary>
    internal AccessText CryptRunText = new();
    internal TextBlock CryptStatus = new();
    internal TextBlock Heading = new();
    internal TextBlock Intro = new();
    internal StackPanel SearchPanel = new();
    internal TextBox SearchBox = new();
    internal TextBox AddressBox = new();
    internal TabControl FolderTabs = new();
    internal TabItem FilesTab = new();
    internal ColumnDefinition PreviewColumn = new();
    internal DataGrid Files = new();
    internal DataGridTemplateColumn NameColumn = new();
    internal ListBox Thumbnails = new();
    internal StackPanel FilesEmpty = new();
    internal TextBlock FilesEmptyTitle = new();
    internal TextBlock FilesEmptyText = new();
    internal GridSplitter PreviewSplitter = new();
    internal Border PreviewPane = new();
    internal TextBlock PreviewTitle = new();
    internal ItemsControl PreviewDetails = new();
    internal Image PreviewImage = new();
    internal ScrollViewer PreviewTextScroll = new();
    internal TextBlock PreviewText = new();
    internal StackPanel PreviewEmpty = new();
    internal TextBlock PreviewEmptyText = new();
    internal ProgressBar PreviewBusy = new();
    internal TabItem SizesTab = new();
    internal Border SizesIncomplete = new();
    internal Run SizesIncompleteText = new();
    internal TextBlock SizesTotal = new();
    internal TextBlock SizesDetail = new();
    internal DataGrid Sizes = new();
    internal StackPanel SizesBusy = new();
    internal TextBlock SizesBusyText = new();
    internal ScrollViewer ThisPcView = new();
    internal ItemsControl Drives = new();
    internal DockPanel DuplicatesView = new();
    internal ComboBox DuplicatesMinimum = new();
    internal Button DuplicatesStartButton = new();
    internal TextBlock DuplicatesScope = new();
    internal ProgressBar DuplicatesProgress = new();
    internal TextBlock DuplicatesStatus = new();
    internal Button DuplicatesDeleteButton = new();
    internal Button DuplicatesDeletePermanentButton = new();
    internal TextBlock DuplicatesMarked = new();
    internal CheckBox HideKeptBox = new();
    internal ColumnDefinition DupPreviewColumn = new();
    internal DataGrid Duplicates = new();
    internal TextBlock DuplicatesEmpty = new();
    internal GridSplitter DupPreviewSplitter = new();
    internal Border DupPreviewPane = new();
    internal TextBlock DupPreviewTitle = new();
    internal TextBlock DupPreviewInfo = new();
    internal Image DupPreviewImage = new();
    internal ScrollViewer DupPreviewTextScroll = new();
    internal TextBlock DupPreviewText = new();
    internal TextBlock DupPreviewEmpty = new();
    internal DockPanel RemoteView = new();
    internal Border RemoteLoginCard = new();
    internal TextBlock RemoteLoginTitle = new();
    internal TextBlock RemoteLoginText = new();
    internal TextBlock RemoteSecretLabel = new();
    internal PasswordBox RemoteSecretBox = new();
    internal CheckBox RemoteSaveSecretBox = new();
    internal TextBlock RemoteLoginError = new();
    internal Border RemoteEditCard = new();
    internal TextBlock RemoteEditTitle = new();
    internal TextBlock RemoteEditLabel = new();
    internal TextBox RemoteEditBox = new();
    internal TextBlock RemoteEditHint = new();
    internal TextBlock RemoteEditError = new();
    internal AccessText RemoteEditOkText = new();
    internal TextBlock RemoteStatus = new();
    internal Button RemoteDownloadButton = new();
    internal Button RemoteOpenButton = new();
    internal Button RemoteDisconnectButton = new();
    internal DockPanel RemoteSpacePanel = new();
    internal ProgressBar RemoteSpaceBar = new();
    internal TextBlock RemoteSpaceText = new();
    internal Border RemoteSpaceWarn = new();
    internal DataGrid RemoteList = new();
    internal TextBlock RemoteEmpty = new();
    internal DockPanel ConnectionsView = new();
    internal Border ConnectionCard = new();
    internal TextBlock ConnectionCardTitle = new();
    internal ComboBox ConnProtocolBox = new();
    internal TextBlock ConnFtpWarning = new();
    internal TextBox ConnNameBox = new();
    internal TextBox ConnHostBox = new();
    /// <summary>
    /// The port arrives as free text in a TextBox, so whatever consumes ConnPortBox.Text has to
    /// parse it and cope with empty or non-numeric input.
    /// </summary>
    internal TextBox ConnPortBox = new();
    internal TextBox ConnUserBox = new();
    internal RadioButton ConnKeyRadio = new();
    internal DockPanel ConnKeyPanel = new();
    internal TextBox ConnKeyBox = new();
    internal RadioButton ConnPasswordRadio = new();
    internal TextBox ConnStartBox = new();
    internal TextBlock ConnError = new();
    internal DataGrid ConnectionList = new();
    internal TextBlock ConnectionsEmpty = new();
    internal DockPanel KeepView = new();
    internal DataGrid KeepEntries = new();
    internal TextBlock KeepEmpty = new();
    internal Grid BlockedView = new();
    internal Button ScanBlockedButton = new();
    internal TextBlock BlockedStatus = new();
    internal TextBlock BlockedFoundTitle = new();
    internal DataGrid BlockedFound = new();
    internal TextBlock BlockedFoundEmpty = new();
    internal TextBlock RememberedTitle = new();
    internal DataGrid Remembered = new();
    internal TextBlock RememberedEmpty = new();
    internal DockPanel DisksView = new();
    internal Border StoragePanel = new();
    internal TextBlock StoragePanelTitle = new();
    internal TextBlock StoragePanelText = new();
    internal StackPanel SizeField = new();
    internal TextBox SizeBox = new();
    internal TextBlock SizeHint = new();
    internal StackPanel LetterField = new();
    internal ComboBox LetterBox = new();
    internal StackPanel FileSystemField = new();
    internal ComboBox FileSystemBox = new();
    internal CheckBox QuickBox = new();
    internal StackPanel LabelField = new();
    internal TextBox LabelBox = new();
    internal TextBlock StoragePanelError = new();
    internal Button StorageRunButton = new();
    internal TextBlock StorageRunText = new();
    internal Button ReadSmartButton = new();
    internal ItemsControl Disks = new();

    #endregion

    #region Menu entries and buttons without names

    /// <summary>
    /// These controls are private and readonly, so the instance wired in ConnectLayout stays the
    /// same one for the window's lifetime. Nothing outside this class can reach them to add or
    /// remove handlers.
    /// </summary>
    private readonly MenuItem ExitMenuItem = new();
    private readonly MenuItem ShowDisksMenuItem = new();
    private readonly MenuItem DiskTestMenuItem = new();
    private readonly MenuItem InventoryMenuItem = new();
    private readonly MenuItem WipeMenuItem = new();
    private readonly MenuItem WipeCaptureMenuItem = new();
    private readonly MenuItem WipeJobsMenuItem = new();
    private readonly MenuItem WipeListMenuItem = new();
    private readonly MenuItem TransferMenuItem = new();
    private readonly MenuItem MailFileMenuItem = new();
    private readonly MenuItem PcCleanupMenuItem = new();
    private readonly MenuItem SetupMediaMenuItem = new();
    private readonly MenuItem NoticeMenuItem = new();
    private readonly MenuItem SupportMenuItem = new();
    private readonly MenuItem AboutMenuItem = new();
    private readonly Button NoticeCloseButton = new();
    private readonly Button CryptChooseTargetButton = new();
    private readonly Button CryptCancelButton = new();
    private readonly Button DuplicatesWholePcButton = new();
    private readonly Button MarkAllButOldestButton = new();
    private readonly Button MarkAllButNewestButton = new();
    private readonly Button MarkNoneButton = new();
    private readonly Button RemoteLoginButton = new();
    private readonly Button RemoteEditOkButton = new();
    private readonly Button RemoteEditCancelButton = new();
    private readonly Button RemoteOpenExternalButton = new();
    private readonly Button RemoteUploadButton = new();
    private readonly Button RemoteNewFolderButton = new();
    private readonly Button RemoteRenameButton = new();
    private readonly Button RemoteModeButton = new();
    private readonly Button RemoteDeleteButton = new();
    private readonly Button ConnKeyBrowseButton = new();
    private readonly Button ConnSaveButton = new();
    private readonly Button ConnCancelButton = new();
    private readonly Button ConnNewButton = new();
    private readonly Button ConnImportButton = new();
    private readonly Button ConnEditButton = new();
    private readonly Button ConnDeleteButton = new();
    private readonly Button KeepRemoveButton = new();
    private readonly Button RemoveBlockedButton = new();
    private readonly Button ForgetRememberedButton = new();
    private readonly Button StorageCancelButton = new();

    #endregion

    #region Command bindings and event wiring

    /// <summary>
    /// Every += below adds a further delegate, and every CommandBindings.Add adds a further
    /// binding. A second call would make each event handler run twice per event, so this method is
    /// meant to run once per window. Because it only subscribes, the elements can already be laid
    /// out or still detached when it is called.
    /// </summary>
    private void ConnectLayout()
    {
        // These bindings sit on the window, so a routed command raised by a focused element inside
        // it bubbles up to them. Refresh, FocusAddress, NewWindow, ToggleCompact and TogglePreview
        // have no CanExecute handler. A CommandBinding with an Executed handler but no CanExecute
        // reports the command as available, so these five stay enabled wherever the command
        // reaches the window.
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Back, Back_Executed, Back_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Forward, Forward_Executed, Forward_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Refresh, Refresh_Executed));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Up, Up_Executed, Up_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.FocusAddress, FocusAddress_Executed));
        // InFolder_CanExecute gates fifteen of the commands here, from FocusSearch to SelectAll.
        // Changing that predicate changes the enabled state of all fifteen menu entries, buttons
        // and shortcuts at once.
        CommandBindings.Add(new CommandBinding(ExplorerCommands.FocusSearch, FocusSearch_Executed, InFolder_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.NewWindow, NewWindow_Executed));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.NewFolder, NewFolder_Executed, InFolder_CanExecute));
        // HasSelection_CanExecute gates seven commands: Open, SecureDelete, DeleteAndRemember,
        // DeletePermanently, Cut, Copy and Delete. Rename alone uses
        // HasSingleSelection_CanExecute.
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Open, Open_Executed, HasSelection_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Reveal, Reveal_Executed, InFolder_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Rename, Rename_Executed, HasSingleSelection_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.DeleteEmptyFolders, DeleteEmptyFolders_Executed, InFolder_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.OpenHex, OpenHex_Executed, OpenHex_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.OpenMail, OpenMail_Executed, OpenMail_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.FindDuplicates, FindDuplicates_Executed, InFolder_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.CheckImages, CheckImages_Executed, InFolder_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.KeepAlways, KeepAlways_Executed, InFolder_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Encrypt, Encrypt_Executed, Encrypt_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Decrypt, Decrypt_Executed, Decrypt_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.SecureDelete, SecureDelete_Executed, HasSelection_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.DeleteAndRemember, DeleteAndRemember_Executed, HasSelection_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.DeletePermanently, DeletePermanently_Executed, HasSelection_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.CopyPath, CopyPath_Executed, InFolder_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Properties, Properties_Executed, InFolder_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.ShowFiles, ShowFiles_Executed, InFolder_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.ShowSizes, ShowSizes_Executed, InFolder_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.ViewDetails, ViewDetails_Executed, InFolder_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.ViewThumbnails, ViewThumbnails_Executed, InFolder_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.ToggleCompact, ToggleCompact_Executed));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.TogglePreview, TogglePreview_Executed));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Recalculate, Recalculate_Executed, InFolder_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Cut, Cut_Executed, HasSelection_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Copy, Copy_Executed, HasSelection_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Paste, Paste_Executed, Paste_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.Delete, Delete_Executed, HasSelection_CanExecute));
        CommandBindings.Add(new CommandBinding(ExplorerCommands.SelectAll, SelectAll_Executed, InFolder_CanExecute));

        // RadioButton.Checked fires only for the button that becomes checked, not for the one
        // being cleared. Language_Checked therefore runs once per switch and has to use the sender
        // to tell German from English.
        LanguageDe.Checked += Language_Checked;
        LanguageEn.Checked += Language_Checked;
        // One Theme_Click serves all three theme entries, so it has to read which MenuItem sent
        // the click to choose system, light or dark.
        ThemeSystem.Click += Theme_Click;
        ThemeLight.Click += Theme_Click;
        ThemeDark.Click += Theme_Click;

        ExitMenuItem.Click += Exit_Click;
        // The same ToggleChanges_Click is attached to ChangesButton further down, so the menu
        // entry and the status-bar button act identically.
        ChangesItem.Click += ToggleChanges_Click;
        ShowHiddenItem.Click += ShowHidden_Click;
        ShowFolderSizesItem.Click += ShowFolderSizes_Click;
        ShowDisksMenuItem.Click += ShowDisks_Click;
        DiskTestMenuItem.Click += DiskTest_Click;
        InventoryMenuItem.Click += Inventory_Click;
        WipeMenuItem.Click += Wipe_Click;
        WipeCaptureMenuItem.Click += WipeCapture_Click;
        WipeJobsMenuItem.Click += WipeJobs_Click;
        WipeListMenuItem.Click += WipeList_Click;
        TransferMenuItem.Click += Transfer_Click;
        MailFileMenuItem.Click += MailFile_Click;
        PcCleanupMenuItem.Click += PcCleanup_Click;
        SetupMediaMenuItem.Click += SetupMedia_Click;
        NoticeMenuItem.Click += Notice_Click;
        SupportMenuItem.Click += Support_Click;
        AboutMenuItem.Click += About_Click;

        ChangesButton.Click += ToggleChanges_Click;
        Navigation.SelectionChanged += Navigation_SelectionChanged;

        NoticeCloseButton.Click += Notice_Close;
        NoticeAction.Click += NoticeAction_Click;

        // Both password boxes share CryptKey_KeyUp. It runs after every key released in either
        // box, whichever one has focus.
        CryptKeyBox.KeyUp += CryptKey_KeyUp;
        CryptRepeatBox.KeyUp += CryptKey_KeyUp;
        CryptChooseTargetButton.Click += CryptChooseTarget_Click;
        CryptCancelButton.Click += CryptCancel_Click;
        CryptRunButton.Click += CryptRun_Click;

        // TextChanged fires on every keystroke and also when code assigns SearchBox.Text.
        // Resetting the box from code therefore runs SearchBox_TextChanged as well.
        SearchBox.TextChanged += SearchBox_TextChanged;
        SearchBox.KeyDown += SearchBox_KeyDown;
        AddressBox.KeyDown += AddressBox_KeyDown;
        AddressBox.GotKeyboardFocus += AddressBox_GotKeyboardFocus;
        // SelectionChanged is a bubbling routed event. A selection change in any ListBox, DataGrid
        // or ComboBox placed inside FolderTabs also reaches FolderTabs_SelectionChanged unless it
        // has been marked handled first. e.OriginalSource separates a tab switch from those.
        FolderTabs.SelectionChanged += FolderTabs_SelectionChanged;

        // The DataGrid raises Sorting before it sorts. If a handler sets e.Handled to true, the
        // built-in column sort is skipped.
        Files.Sorting += Files_Sorting;
        // MouseDoubleClick fires for a double-click anywhere on the control, including column
        // headers, scroll bars and empty space below the rows. It is not limited to double-clicks
        // on an item.
        Files.MouseDoubleClick += Files_MouseDoubleClick;
        // PreviewKeyDown tunnels down before the DataGrid's own KeyDown handling, which moves the
        // current row on Enter. Only here can a handler take such keys first.
        Files.PreviewKeyDown += Files_PreviewKeyDown;
        Files.SelectionChanged += Files_SelectionChanged;
        // During an edit the grid raises these in order: BeginningEdit, which can be cancelled
        // before any editor exists; PreparingCellForEdit, once the editing element has been
        // created; and CellEditEnding, when the edit is committed or cancelled.
        Files.BeginningEdit += Files_BeginningEdit;
        Files.PreparingCellForEdit += Files_PreparingCellForEdit;
        Files.CellEditEnding += Files_CellEditEnding;
        // The grid's own F2 (BeginEditCommand, without key arguments) would answer first, and
        // Files_BeginningEdit refuses it; this binding on the grid comes before it.
        Files.InputBindings.Add(new KeyBinding(ExplorerCommands.Rename, Key.F2, ModifierKeys.None));

        // The thumbnail ListBox reuses the same three handlers as the Files grid. Those handlers
        // receive a DataGrid or a ListBox as sender, and a change to them has to work for both.
        // Thumbnails gets no F2 binding like the one added to Files above.
        Thumbnails.SelectionChanged += Files_SelectionChanged;
        Thumbnails.MouseDoubleClick += Files_MouseDoubleClick;
        Thumbnails.PreviewKeyDown += Files_PreviewKeyDown;
        // ListBox has no ScrollChanged CLR event. ScrollChanged is raised by the ScrollViewer
        // inside its template and bubbles up, so AddHandler on the ListBox itself catches it. It
        // also catches any nested ScrollViewer's ScrollChanged that is not marked handled.
        Thumbnails.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(Thumbnails_ScrollChanged));

        Sizes.MouseDoubleClick += Sizes_MouseDoubleClick;
        Sizes.PreviewKeyDown += Sizes_PreviewKeyDown;

        DuplicatesWholePcButton.Click += DuplicatesWholePc_Click;
        DuplicatesStartButton.Click += DuplicatesStart_Click;
        DuplicatesDeleteButton.Click += DuplicatesDelete_Click;
        DuplicatesDeletePermanentButton.Click += DuplicatesDeletePermanent_Click;
        // Click is raised by the user toggling the box, not by code setting IsChecked. Changing
        // HideKeptBox.IsChecked from code does not run HideKept_Click.
        HideKeptBox.Click += HideKept_Click;
        MarkAllButOldestButton.Click += MarkAllButOldest_Click;
        MarkAllButNewestButton.Click += MarkAllButNewest_Click;
        MarkNoneButton.Click += MarkNone_Click;
        Duplicates.MouseDoubleClick += Duplicates_MouseDoubleClick;
        Duplicates.SelectionChanged += Duplicates_SelectionChanged;

        RemoteSecretBox.KeyDown += RemoteSecretBox_KeyDown;
        RemoteLoginButton.Click += RemoteLogin_Click;
        RemoteEditBox.KeyDown += RemoteEditBox_KeyDown;
        RemoteEditBox.TextChanged += RemoteEditBox_TextChanged;
        RemoteEditOkButton.Click += RemoteEditOk_Click;
        RemoteEditCancelButton.Click += RemoteEditCancel_Click;
        RemoteDownloadButton.Click += RemoteDownload_Click;
        RemoteOpenButton.Click += RemoteOpen_Click;
        RemoteOpenExternalButton.Click += RemoteOpenExternal_Click;
        RemoteUploadButton.Click += RemoteUpload_Click;
        RemoteNewFolderButton.Click += RemoteNewFolder_Click;
        RemoteRenameButton.Click += RemoteRename_Click;
        RemoteModeButton.Click += RemoteMode_Click;
        RemoteDeleteButton.Click += RemoteDelete_Click;
        RemoteDisconnectButton.Click += RemoteDisconnect_Click;
        RemoteList.MouseDoubleClick += RemoteList_MouseDoubleClick;
        RemoteList.PreviewKeyDown += RemoteList_PreviewKeyDown;
        // WPF raises DragOver and Drop on the grid only while its AllowDrop is true. That setting
        // is not made in this method.
        RemoteList.DragOver += RemoteList_DragOver;
        RemoteList.Drop += RemoteList_Drop;

        ConnProtocolBox.SelectionChanged += ConnProtocol_Changed;
        // Both radio buttons share ConnAuth_Checked. As with the language buttons, it fires only
        // for the one that becomes checked, so each switch between key and password runs it once.
        ConnKeyRadio.Checked += ConnAuth_Checked;
        ConnKeyBrowseButton.Click += ConnKeyBrowse_Click;
        ConnPasswordRadio.Checked += ConnAuth_Checked;
        ConnSaveButton.Click += ConnSave_Click;
        ConnCancelButton.Click += ConnCancel_Click;
        ConnNewButton.Click += ConnNew_Click;
        ConnImportButton.Click += ConnImport_Click;
        ConnEditButton.Click += ConnEdit_Click;
        ConnDeleteButton.Click += ConnDelete_Click;
        ConnectionList.MouseDoubleClick += ConnectionList_MouseDoubleClick;

        KeepRemoveButton.Click += KeepRemove_Click;
        KeepEntries.MouseDoubleClick += KeepEntries_MouseDoubleClick;

        ScanBlockedButton.Click += ScanBlocked_Click;
        RemoveBlockedButton.Click += RemoveBlocked_Click;
        // Only the BlockedFound grid gets a double-click handler. The Remembered grid is acted on
        // solely through ForgetRememberedButton.
        BlockedFound.MouseDoubleClick += BlockedFound_MouseDoubleClick;
        ForgetRememberedButton.Click += ForgetRemembered_Click;

        StorageCancelButton.Click += StorageCancel_Click;
        StorageRunButton.Click += StorageRun_Click;
        // SMART reading and the storage run and cancel buttons are the last controls wired. Any
        // element added to the field lists above needs its own subscription here before it reacts
        // to input.
        ReadSmartButton.Click += ReadSmart_Click;
    }

    #endregion
}
