/*
 * Builds the main window and the state that all its partial files share. The constructor stores
 * the settings, loads the XAML, reads the version, and sets menu checks from the settings. It then
 * runs the initializers in a fixed order, starts loading the duplicate index, and ties UpdateTexts
 * to language changes. Work that needs a shown window waits for Loaded: reading drives and
 * navigating to the start folder. Closing the window cancels a running size calculation, stops
 * watching and saves the settings.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Dalsario.Design;
using DALSARIO.Explorer.Core.Blocklist;
using DALSARIO.Explorer.Core.Duplicates;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Preview;
using DALSARIO.Explorer.Core.Protection;
using DALSARIO.Explorer.Core.Remote;
using DALSARIO.Explorer.Core.Smart;
using DALSARIO.Explorer.Core.Storage;
using DALSARIO.Explorer.Remote;
using DALSARIO.Explorer.Shell;
namespace DALSARIO.Explorer;
public partial class MainWindow : Window
{
    /// <summary>
    /// Case-insensitive, so two entries differing only in letter case count as one.
    /// </summary>
    private readonly HashSet<string> _emptyHintShown = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<string> _duplicateRoots = Array.Empty<string>();
    /// <summary>
    /// Keys compare case-insensitively; each value pairs a file with the duplicate group it belongs
    /// to.
    /// </summary>
    private Dictionary<string, (DuplicateFile File, DuplicateGroup Group)> _duplicateIndex = new(StringComparer.OrdinalIgnoreCase);
    private readonly DuplicateStore _duplicateStore = new(DuplicateStore.DefaultPath);
    private List<DuplicateRow> _duplicateRows = new();
    private readonly ObservableCollection<FileRow> _rows = new();
    private FileEntryColumn _sortColumn = FileEntryColumn.Name;
    private readonly KeepList _keep = new(KeepList.DefaultPath);
    private readonly BlocklistStore _blocklist = new(BlocklistStore.DefaultPath);
    private readonly TimeProvider _clock = TimeProvider.System;
    private IReadOnlyList<BlockedMatch> _blockedMatches = Array.Empty<BlockedMatch>();
    private readonly ConnectionStore _connectionStore = new(ConnectionStore.DefaultPath);
    private readonly HostKeys _hostKeys = new(HostKeys.DefaultPath, HostKeys.DefaultOpenSshPath);
    /// <summary>
    /// Built with the default comparer, so its keys are case-sensitive, unlike those of _edits.
    /// </summary>
    private readonly Dictionary<string, RemoteSession> _sessions = new();
    private IReadOnlyList<RemoteConnection> _connections = Array.Empty<RemoteConnection>();
    private readonly List<Remote.EditorWindow> _editorWindows = new();
    private RemoteProtocol _cardProtocol = RemoteProtocol.Sftp;
    private readonly Dictionary<string, RemoteEdit> _edits = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Back and forward history; the current place lives in _location, not on either stack.
    /// </summary>
    private readonly Stack<Location> _back = new();
    private readonly Stack<Location> _forward = new();
    /// <summary>
    /// The window starts on This PC until the Loaded handler navigates to the real start location.
    /// </summary>
    private Location _location = new(NavigationKind.ThisPc);
    private readonly Dictionary<string, (string Name, ImageSource Icon)> _driveNames = new(StringComparer.OrdinalIgnoreCase);
    public MainWindow(UserSettings settings, string? startPath)
    {
        _settings = settings;
        // Must come before any named element such as EnvironmentBand or the menu items is touched.
        InitializeComponent();
        // Build metadata after '+' is cut off, so "1.4.0-rc.1+build" becomes "1.4.0-rc.1". A
        // missing attribute gives an empty string, which IsPrerelease then treats as a release.
        _version = typeof(MainWindow).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "";
        EnvironmentBand.Visibility = IsPrerelease ? Visibility.Visible : Visibility.Collapsed;
        (Dalsario.Design.DalsarioTexts.Instance.Language == "en" ? LanguageEn : LanguageDe).IsChecked = true;
        ShowHiddenItem.IsChecked = _settings.ShowHidden;
        ShowFolderSizesItem.IsChecked = _settings.ShowFolderSizes;
        ShowTheme(DalsarioTheme.Mode);
        InitializeFiles();
        InitializePreview();
        // Binds the thumbnail list to _filesView, so that view has to exist by the time it runs.
        InitializeViews();
        InitializeRemote();
        ShowChangesState();
        HideCrypt();
        InitializeRemember();
        HideKeptBox.IsChecked = _settings.HideKeptDuplicates;
        // Not awaited: the constructor goes on while the index loads.
        LoadDuplicateIndexAsync();
        // Every later language change reruns UpdateTexts; the direct call below fills the texts
        // once for the current language.
        Dalsario.Design.DalsarioTexts.Instance.Changed += (_, _) => UpdateTexts();
        UpdateTexts();
        Loaded += (_, _) =>
        {
            LoadDriveItemsAsync();
            // A start path is used only when it is non-empty and names an existing folder;
            // anything else opens This PC.
            Location start = !string.IsNullOrEmpty(startPath) && Directory.Exists(startPath)
                ? new Location(NavigationKind.Folder, startPath!)
                : new Location(NavigationKind.ThisPc);
            Navigate(start);
            // When this environment variable holds any non-empty value, no start notice is shown
            // at all.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DALSARIO_EXPLORER_SNAPSHOT")))
                // Der Starthinweis kommt erst, wenn das Fenster steht.
                Dispatcher.BeginInvoke(ShowStartNotice, DispatcherPriority.ApplicationIdle);
        };
        Closed += (_, _) =>
        {
            // Cancelling first keeps a running size calculation from reporting into a closed
            // window; the settings are saved last.
            CancelSizes();
            StopWatching();
            _settings.Save();
        };
    }
    // Eine Vorabversion traegt hinter dem Bindestrich eine Markierung; das Band oben zeigt das an.
    private bool IsPrerelease => _version.Contains('-');
    /// <summary>
    /// Reapplies every language-dependent text after a language change. The status line is reset to
    /// ready only while no progress bar is visible, so the text of a running operation stays.
    /// </summary>
    private void UpdateTexts()
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        VersionText.Text = t.Format("Status.Version", _version);
        ExplorerCommands.ShowGestures(MainMenu);
        ExplorerCommands.ShowGestures((ContextMenu)FindResource("FileMenu"));
        BuildNavigation();
        ShowTheme(DalsarioTheme.Mode);
        ShowLocationTexts();
        UpdateCount();
        ShowChangesState();
        if (StatusProgress.Visibility != Visibility.Visible)
            SetStatus(t["Status.Bereit"], false);
    }
}
