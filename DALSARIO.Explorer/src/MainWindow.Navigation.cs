/*
 * Builds and drives the main window's navigation: the side pane of quick-access folders, drives,
 * remote places and tool views, the switch between views, back/forward/up history, the address
 * bar, the menus and the notice bar. A selection in the pane or a typed address becomes a Location
 * passed to Navigate, which sets the shared _location field, shows the matching view, updates the
 * history stacks and heading texts, and then re-selects the matching pane entry. The
 * _updatingNavigation flag is set around every programmatic change to the pane, so those changes
 * are not taken as user clicks that would navigate again. Drive display names and icons are
 * fetched in the background and cached in _driveNames, and the pane is rebuilt each time one
 * arrives. Most menu handlers start a separate elevated tool or open another window, and report a
 * refused start through the notice bar.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Dalsario.Design;
using DALSARIO.Explorer;
using DALSARIO.Explorer.Core.Remote;
using DALSARIO.Explorer.Shell;

namespace DALSARIO.Explorer;

/// <summary>Das Hauptfenster: Ordneransicht, Navigation und Schutzfunktionen.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Fills _driveNames with shell display names and icons for every drive and refreshes the pane
    /// as each result comes in, so real names replace the plain drive letters one by one.
    /// </summary>
    async Task LoadDriveItemsAsync()
    {
        // One thread-pool task per drive root runs the shell lookups in parallel, so a slow drive
        // does not hold back the others; ToList starts all of them at once.
        var pending = DriveInfo.GetDrives()
            .Select(d => d.RootDirectory.FullName)
            .Select(root => Task.Run(() => (root, name: ShellInfo.DisplayName(root), icon: ShellInfo.IconOfPath(root))))
            .ToList();

        while (pending.Count > 0)
        {
            // WhenAny hands back whichever task finished first; removing it from the list keeps
            // the loop from picking it again, and the loop ends once every drive has reported.
            var done = await Task.WhenAny(pending);

            pending.Remove(done);

            // The task is already complete, so this await only unwraps its tuple; the code after
            // each await resumes on the calling context, which keeps the dictionary and the pane
            // on the UI thread when started from a UI handler.
            var (root, name, icon) = await done;

            _driveNames[root] = (name, icon);
            // The whole pane is rebuilt on every result: with four drives it is rebuilt four
            // times, each time with one more real name.
            BuildNavigation();
        }
    }

    /// <summary>
    /// Rebuilds the entire pane from scratch in a fixed order: quick-access folders, This PC with
    /// its drives, devices, remote entries, then the three cleanup views; it can be called
    /// repeatedly and keeps the selection in step with _location.
    /// </summary>
    void BuildNavigation()
    {
        var t = DalsarioTexts.Instance;
        string quick = t["Navigation.Schnellzugriff"];
        string pc = t["Navigation.DieserPc"];
        string devices = t["Navigation.Geraete"];

        var items = new List<NavigationItem>();

        // Adds a quick-access entry only when the folder exists, so a known folder that is missing
        // on this machine leaves no dead entry.
        void AddFolder(string titleKey, string path)
        {
            if (!Directory.Exists(path)) return;
            items.Add(new NavigationItem(NavigationKind.Folder, quick, t[titleKey], path,
                "", ShellInfo.IconOfPath(path), null));
        }

        AddFolder("Ordner.Desktop", KnownFolders.Desktop);
        AddFolder("Ordner.Downloads", KnownFolders.Downloads);
        AddFolder("Ordner.Dokumente", KnownFolders.Documents);
        AddFolder("Ordner.Bilder", KnownFolders.Pictures);
        AddFolder("Ordner.Musik", KnownFolders.Music);
        AddFolder("Ordner.Videos", KnownFolders.Videos);
        AddFolder("Ordner.Benutzer", KnownFolders.UserProfile);

        // The This PC entry carries no path; its Kind alone identifies it when the selection is
        // matched.
        items.Add(new NavigationItem(NavigationKind.ThisPc, pc,
            t["Navigation.DieserPc"], null, "\uE7F8", null, null));

        foreach (var drive in DriveInfo.GetDrives())
        {
            string root = drive.RootDirectory.FullName;
            string name;
            ImageSource? icon;
            // A drive without a cached name, because its lookup has not finished or the cache was
            // cleared, falls back to its letter: "C:\" trimmed of its separator gives "C:".
            if (_driveNames.TryGetValue(root, out var named))
            {
                name = named.Name;
                icon = named.Icon;
            }
            else
            {
                name = drive.Name.TrimEnd(Path.DirectorySeparatorChar);
                icon = null;
            }
            // A drive with a shell icon gets an empty glyph; without one it shows DriveGlyph
            // instead, so every entry has some symbol.
            items.Add(new NavigationItem(NavigationKind.Folder, pc, name, root,
                icon == null ? DriveGlyph : "", icon, null));
        }

        items.Add(new NavigationItem(NavigationKind.Disks, devices,
            t["Navigation.Datentraeger"], null, DriveGlyph, null, null));
        items.AddRange(RemoteNavigationItems());

            items.Add(new NavigationItem(NavigationKind.Duplicates, t["Navigation.Aufraeumen"],
            t["Navigation.Duplikate"], null, "\uE8C8", null, null));
        items.Add(new NavigationItem(NavigationKind.Blocked, t["Navigation.Aufraeumen"],
            t["Navigation.Gemerkt"], null, "\uE74D", null, null));
        items.Add(new NavigationItem(NavigationKind.Keep, t["Navigation.Aufraeumen"],
            t["Navigation.Belassen"], null, "\uE72E", null, null));

        // Grouping on the Group property gives the pane its section headers; sections appear in
        // the order their first item was added.
        var view = new ListCollectionView(items);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(NavigationItem.Group)));

        // Replacing ItemsSource can clear the selection and raise SelectionChanged; the flag makes
        // that handler ignore it instead of navigating.
        _updatingNavigation = true;
        Navigation.ItemsSource = view;
        _updatingNavigation = false;

        SelectNavigationItem();
    }

    /// <summary>Die Auswahl entspricht dem aktuellen Ort.</summary>
    void SelectNavigationItem()
    {
        // Does nothing until BuildNavigation has set a grouped view as the pane's source.
        if (Navigation.ItemsSource is not ListCollectionView view) return;

        // Kind must match; folders also need the same path and remote entries the same connection,
        // while every other kind takes the first entry of that kind. A known folder such as
        // Desktop also reachable through a drive matches its quick-access entry first, since those
        // come earlier in the list. When nothing matches, null clears the selection.
        var match = view.Cast<NavigationItem>().FirstOrDefault(i =>
            i.Kind == _location.Kind
            && (i.Kind != NavigationKind.Folder || SamePath(i.Path, _location.Path))
            && (i.Kind != NavigationKind.Remote || i.Connection == _location.Connection));

        // Selecting in code raises SelectionChanged; the flag stops that from triggering a second
        // Navigate to the same place.
        _updatingNavigation = true;
        Navigation.SelectedItem = match;
        _updatingNavigation = false;
    }

    void Navigation_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by the code itself and a cleared selection, where SelectedItem is
        // null.
        if (_updatingNavigation || Navigation.SelectedItem is not NavigationItem item) return;

        Navigate(new Location(item.Kind, item.Path, item.Connection));
    }




    #region Alle Orte ansteuern

    /// <summary>
    /// Switches to a place and returns false when it could not be shown; addToHistory is false for
    /// back and forward so their own stack handling is not undone, and selectName is handed to the
    /// folder view only.
    /// </summary>
    bool Navigate(Location target, bool addToHistory = true, string? selectName = null)
    {
        HideNotice();

        // _location is set before the view is filled, so the Show and Load methods read the new
        // place; it is put back below if showing fails.
        var previous = _location;
        _location = target;

        bool shown;
        switch (target.Kind)
        {
            case NavigationKind.Folder:
                // Only the folder case can fail; every other case counts as shown even while its
                // asynchronous loading is still running.
                shown = ShowFolder(target.Path!, selectName, false, true);
                break;
            case NavigationKind.ThisPc:
                ShowView(NavigationKind.ThisPc);
                LoadDrivesAsync();
                shown = true;
                break;
            case NavigationKind.Disks:
                ShowView(NavigationKind.Disks);
                LoadDisksAsync();
                shown = true;
                break;
            case NavigationKind.Blocked:
                ShowView(NavigationKind.Blocked);
                ShowBlockedLists();
                shown = true;
                break;
            case NavigationKind.Duplicates:
                ShowView(NavigationKind.Duplicates);
                ShowDuplicateTexts();
                shown = true;
                break;
            case NavigationKind.Keep:
                ShowView(NavigationKind.Keep);
                ShowKeepList();
                shown = true;
                break;
            case NavigationKind.Remote:
                ShowView(NavigationKind.Remote);
                ShowRemoteAsync(target);
                shown = true;
                break;
            case NavigationKind.Connections:
                ShowView(NavigationKind.Connections);
                ShowConnections();
                shown = true;
                break;
            default:
                throw new UnreachableException($"Unbekannter Ort {target.Kind}.");
        }

        // On failure the previous place is restored together with its heading, address and pane
        // selection, and history stays untouched.
        if (!shown)
        {
            _location = previous;
            ShowLocationTexts();
            SelectNavigationItem();
            return false;
        }

        // Arriving at the place already shown adds no history entry; any new navigation empties
        // the forward stack, as a new branch makes the old forward path invalid.
        if (addToHistory && previous != target)
        {
            _back.Push(previous);
            _forward.Clear();
        }

        // Only folders are remembered as the last path; any other place stores null. Nothing here
        // calls Save.
        _settings.LastPath = target.Kind == NavigationKind.Folder ? target.Path : null;

        ShowLocationTexts();
        SelectNavigationItem();
        // Makes WPF ask the commands again whether they can run, so Back, Forward and Up enable or
        // disable at once for the new place and history.
        CommandManager.InvalidateRequerySuggested();
        return true;
    }


    #endregion
    #region Ansichten und Texte
    /// <summary>Die Ansicht, die der Ort verlangt.</summary>
    void ShowView(NavigationKind kind)
    {
        // Exactly one of the views is visible for each kind; the search panel belongs to the
        // folder view only.
        FolderTabs.Visibility = kind == NavigationKind.Folder ? Visibility.Visible : Visibility.Collapsed;
        ThisPcView.Visibility = kind == NavigationKind.ThisPc ? Visibility.Visible : Visibility.Collapsed;
        DisksView.Visibility = kind == NavigationKind.Disks ? Visibility.Visible : Visibility.Collapsed;
        BlockedView.Visibility = kind == NavigationKind.Blocked ? Visibility.Visible : Visibility.Collapsed;
        DuplicatesView.Visibility = kind == NavigationKind.Duplicates ? Visibility.Visible : Visibility.Collapsed;
        KeepView.Visibility = kind == NavigationKind.Keep ? Visibility.Visible : Visibility.Collapsed;
        RemoteView.Visibility = kind == NavigationKind.Remote ? Visibility.Visible : Visibility.Collapsed;
        ConnectionsView.Visibility = kind == NavigationKind.Connections ? Visibility.Visible : Visibility.Collapsed;
        SearchPanel.Visibility = kind == NavigationKind.Folder ? Visibility.Visible : Visibility.Collapsed;
        // The storage panel is hidden on every switch, whatever the target.
        StoragePanel.Visibility = Visibility.Collapsed;

        // Leaving folder view stops size calculations and folder watching that only matter while a
        // folder is shown.
        if (kind != NavigationKind.Folder) { CancelSizes(); StopWatching(); }
    }

    /// <summary>Überschrift, Einleitung und Fenstertitel zum aktuellen Ort.</summary>
    void ShowLocationTexts()
    {
        // Sets the heading, intro and address text for _location and builds the window title from
        // the same title string.
        var t = DalsarioTexts.Instance;
        string title;

        switch (_location.Kind)
        {
            case NavigationKind.Folder:
                // Folders show their own name as heading and the full path in the address bar, so
                // the path can be edited directly.
                title = FolderTitle(_location.Path!);
                Heading.Text = title;
                Intro.Text = FolderIntro();
                AddressBox.Text = _location.Path;
                break;

            case NavigationKind.ThisPc:
                title = t["Navigation.DieserPc"];
                Heading.Text = title;
                Intro.Text = t["DieserPc.Einleitung"];
                AddressBox.Text = title;
                break;

            case NavigationKind.Disks:
                title = t["Navigation.Datentraeger"];
                Heading.Text = title;
                Intro.Text = t["Datentraeger.Einleitung"];
                AddressBox.Text = title;
                break;

            case NavigationKind.Blocked:
                title = t["Navigation.Gemerkt"];
                Heading.Text = title;
                Intro.Text = t["Gemerkt.Einleitung"];
                AddressBox.Text =title;
                break;

            case NavigationKind.Duplicates:
                title = t["Navigation.Duplikate"];
                Heading.Text = title;
                Intro.Text = t["Duplikate.Einleitung"];
                AddressBox.Text = title;
                break;

            case NavigationKind.Keep:
                title = t["Navigation.Belassen"];
                Heading.Text = title;
                Intro.Text = t["Belassen.Einleitung"];
                AddressBox.Text = title;
                break;

            case NavigationKind.Remote:
                // The connection may be null, for example when it no longer exists; then the intro
                // and address stay empty and the title falls back to the generic remote places
                // text.
                var connection = ConnectionOf(_location);
                title = connection?.Name ?? t["Navigation.Netzwerkorte"];
                // Inside a connection the heading is the last segment of the remote path; at the
                // root "/" or with no path it is the connection's name.
                Heading.Text = _location.Path is { } remote && remote != "/"
                    ? RemotePath.Name(remote) : title;
                Intro.Text = connection == null ? ""
                    : t.Format("Netz.Einleitung", connection.Address);
                // The address is scheme, "://", the connection's address and then the remote path,
                // e.g. a path "/docs" is appended straight after the host part.
                AddressBox.Text = connection == null ? ""
                    : RemoteProtocols.Scheme(connection.Protocol) + "://"
                      + connection.Address + _location.Path;
                break;

            case NavigationKind.Connections:
                title = t["Navigation.Netzwerkorte"];
                Heading.Text = title;
                Intro.Text = t["Netz.VerwaltenEinleitung"];
                AddressBox.Text = title;
                break;

            default:
                throw new UnreachableException($"Unbekannter Ort {_location.Kind}.");
        }


        // Pre-release builds get a prefix and an elevated process gets the administrator suffix,
        // so both states can be seen in the title bar.
        Title = (IsPrerelease ? "[Test] " : "")
                + t.Format("Fenster.Titel", title, t["App.Name"])
                + (Elevation.IsElevated ? " " + t["Fenster.Administrator"] : "");
    }

    /// <summary>Der sichtbare Name des Ordners.</summary>
    static string FolderTitle(string path)
    {
        // A root such as "C:\" trims to "C:", whose file name is empty, so the shell's display
        // name is used; "C:\Users\" gives "Users".
        string name = Path.GetFileName(path.TrimEnd('\\'));

        return !string.IsNullOrEmpty(name) ? name : ShellInfo.DisplayName(path);
    }

    #endregion
    #region Befehle: Zurück, Vor, Hoch, Aktualisieren, Adresse
    /// <summary>True, wenn beide Pfade denselben Ordner meinen.</summary>
    static bool SamePath(string? a, string? b)
        => a != null && b != null
           && string.Equals(Path.TrimEndingDirectorySeparator(a),
                            Path.TrimEndingDirectorySeparator(b),
                            StringComparison.OrdinalIgnoreCase);


    /// <summary>
    /// Back is enabled only while the back stack holds at least one entry.
    /// </summary>
    void Back_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = _back.Count > 0;

    void Back_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var from = _location;

        // Entries that can no longer be shown are dropped and the next older one is tried, so one
        // deleted folder does not block going back further.
        while (_back.Count > 0)
        {
            var target = _back.Pop();

            if (!Navigate(target, addToHistory: false)) continue;

            // The place being left goes onto the forward stack only after a successful navigation.
            _forward.Push(from);
            break;
        }
    }

    void Forward_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = _forward.Count > 0;

    void Forward_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var from = _location;

        // Forward tries a single entry; it is popped before Navigate runs, so an entry that fails
        // to show is gone from the stack.
        if (_forward.Count > 0 && Navigate(_forward.Pop(), addToHistory: false))
        {
            _back.Push(from);
        }
    }

    /// <summary>
    /// Up is available for any folder, including a drive root, and for remote places when the
    /// remote side allows it.
    /// </summary>
    void Up_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = _location.Kind == NavigationKind.Folder || CanGoUpRemote;

    void Up_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Remote places have their own parent logic.
        if (_location.Kind == NavigationKind.Remote) { RemoteUp(); return; }

        string path = _location.Path!;
        // Trimming the trailing separator first makes "C:\Users\Me\" give the parent "C:\Users";
        // for a root like "C:\" there is no parent and null is returned.
        string? parent = Directory.GetParent(Path.TrimEndingDirectorySeparator(path))?.FullName;
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));

        // Going up selects the folder just left in its parent, e.g. "Me" in "C:\Users"; from a
        // drive root the This PC view is shown, where selectName has no effect.
        Navigate(parent == null
            ? new Location(NavigationKind.ThisPc, null)
            : new Location(NavigationKind.Folder, parent), selectName: name);
    }

    void Refresh_Executed(object? sender, ExecutedRoutedEventArgs e)
    {
        // Clearing the cache makes the pane show plain drive letters at first and then fresh shell
        // names and icons as LoadDriveItemsAsync reports them.
        _driveNames.Clear();
        BuildNavigation();
        LoadDriveItemsAsync();

        // The current place is reloaded in place without going through Navigate, so history and
        // _location stay as they are.
        switch (_location.Kind)
        {
            case NavigationKind.Folder:
                ShowFolder(_location.Path!, null, true, true);
                break;
            case NavigationKind.ThisPc:
                LoadDrivesAsync();
                break;
            case NavigationKind.Disks:
                LoadDisksAsync();
                break;
            case NavigationKind.Blocked:
                ShowBlockedLists();
                break;
            case NavigationKind.Duplicates:
                ShowDuplicateTexts();
                break;
            case NavigationKind.Keep:
                ShowKeepList();
                break;
            case NavigationKind.Remote:
                ShowRemoteAsync(_location);
                break;
            case NavigationKind.Connections:
                ShowConnections();
                break;
            default:
                throw new UnreachableException($"Unbekannter Ort {_location.Kind}.");
        }
    }

    /// <summary>Die Adresszeile bekommt den Cursor und den ganzen Pfad.</summary>
    void FocusAddress_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        AddressBox.Focus();
        AddressBox.SelectAll();
    }

    /// <summary>Beim Anklicken der Adresszeile steht sofort der ganze Pfad.</summary>
    void AddressBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => AddressBox.SelectAll();

    void AddressBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape: Eingabe verwerfen und zurück auf die Liste.
        if (e.Key == Key.Escape)
        {
            // Escape restores the address text of the current place, dropping whatever was typed.
            ShowLocationTexts();
            FocusList();
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Return) return;

        e.Handled = true;

        var t = DalsarioTexts.Instance;
        // Surrounding whitespace and then double quotes are removed, so a path pasted with quotes
        // still resolves.
        string typed = AddressBox.Text.Trim().Trim('"');

        // An empty entry or the localized This PC name, in any letter case of the current culture,
        // opens the This PC view.
        if (string.Equals(typed, t["Navigation.DieserPc"], StringComparison.CurrentCultureIgnoreCase)
            || typed.Length == 0)
        {
            Navigate(new Location(NavigationKind.ThisPc, null));
            return;
        }

        // Remote addresses are tried before the named views and the local file system; when this
        // succeeds, nothing else is checked.
        if (TryNavigateRemoteAddress(typed)) return;

        if (string.Equals(typed, t["Navigation.Belassen"], StringComparison.CurrentCultureIgnoreCase))
        {

            Navigate(new Location(NavigationKind.Keep, null));
            return;
        }

        if (string.Equals(typed, t["Navigation.Duplikate"], StringComparison.CurrentCultureIgnoreCase))
        {

            Navigate(new Location(NavigationKind.Duplicates, null));
            return;
        }

        if (string.Equals(typed, t["Navigation.Gemerkt"], StringComparison.CurrentCultureIgnoreCase))
        {

            Navigate(new Location(NavigationKind.Blocked, null));
            return;
        }

        if (string.Equals(typed, t["Navigation.Datentraeger"], StringComparison.CurrentCultureIgnoreCase))
        {

            Navigate(new Location(NavigationKind.Disks, null));
            return;
        }

        // Environment variables written as %NAME% are expanded before the path is checked.
        string path = Environment.ExpandEnvironmentVariables(typed);
        // A bare drive letter such as "D:" becomes "D:\", because "D:" alone means the current
        // directory on that drive rather than its root.
        if (path.Length == 2 && path[1] == ':') path += '\\';

        if (Directory.Exists(path))
        {

            // A folder is opened by its full path, so relative input is resolved against the
            // process's current directory; the file list gets focus only if the folder could be
            // shown.
            if (Navigate(new Location(NavigationKind.Folder, Path.GetFullPath(path))))
                FocusList();
            return;
        }

        // A typed file opens its containing folder with that file selected.
        if (File.Exists(path))
        {
            string full = Path.GetFullPath(path);

            if (Navigate(new Location(NavigationKind.Folder, Path.GetDirectoryName(full)!),
                selectName: Path.GetFileName(full))) FocusList();
            return;
        }

        // Anything that is none of these leaves the address as typed and shows an error notice
        // naming the input.
        ShowNotice(NoticeKind.Error, t["Adresse.NichtGefundenTitel"],
            t.Format("Adresse.NichtGefunden", typed));
    }
    #endregion
    #region Menüs
    void Language_Checked(object sender, RoutedEventArgs e)
    {
        // Checked already fires while the window is being built and a radio button is checked from
        // markup; before loading, nothing is changed or saved.
        if (!IsLoaded) return;

        // Each language radio button carries its language code in Tag; a Tag that is not a string
        // makes this cast throw.
        var code = (string)((RadioButton)sender).Tag;

        DalsarioTexts.Instance.SetLanguage(code);
        _settings.Language = code;
        _settings.Save();
    }

    /// <summary>Darstellung wählen.</summary>
    void Theme_Click(object sender, RoutedEventArgs e)
    {
        // Each theme menu item carries its mode in Tag; the theme is applied, stored and saved,
        // then the menu is updated to match.
        var mode = (DalsarioThemeMode)((MenuItem)sender).Tag;

        DalsarioTheme.Apply(mode);
        _settings.Theme = mode;
        _settings.Save();

        ShowTheme(mode);
    }

    /// <summary>Das gewählte Thema bleibt im Menü sichtbar.</summary>
    void ShowTheme(DalsarioThemeMode mode)
    {
        // Exactly one of the three menu checks is set; any mode other than Light or Dark counts as
        // System.
        ThemeSystem.IsChecked = mode == DalsarioThemeMode.System;
        ThemeLight.IsChecked = mode == DalsarioThemeMode.Light;
        ThemeDark.IsChecked = mode == DalsarioThemeMode.Dark;
        ThemeSymbol.Text = mode switch
        {
            DalsarioThemeMode.Light => "\uE706",
            DalsarioThemeMode.Dark => "\uE708",
            _ => "\uE7F4",
        };
        // The menu's accessible name follows the chosen mode, so screen readers announce the
        // current theme rather than a fixed label.
        AutomationProperties.SetName(ThemeMenu, DalsarioTexts.Instance[mode switch
        {
            DalsarioThemeMode.Light => "Darstellung.Hell",
            DalsarioThemeMode.Dark => "Darstellung.Dunkel",
            _ => "Darstellung.System",
        }]);
    }

    /// <summary>Ein zweites Fenster am aktuellen Ort.</summary>
    void NewWindow_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // A trailing backslash is doubled, as in OpenElevated, because a path like C:\ followed by a
        // closing quote would be read on the command line as an escaped quote. Places other than
        // folders open the new window with no argument.
        string arg = _location.Kind == NavigationKind.Folder
            ? "\"" + (_location.Path!.EndsWith('\\') ? _location.Path + "\\" : _location.Path) + "\""
            : "";
        // The new window is this same executable, started directly rather than through the shell;
        // the returned process handle is disposed at once, since it is not needed.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, arg)
            { UseShellExecute = false })?.Dispose();
    }

    void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Setup-Medium erstellen.</summary>
    void SetupMedia_Click(object sender, RoutedEventArgs e)
    {
        // StartElevated returning false means the elevated start did not happen; the user then
        // gets an info notice instead of an error.
        if (!DALSARIO.Explorer.Setup.SetupMediaLauncher.StartElevated())
        {
            var t = DalsarioTexts.Instance;
            ShowNotice(NoticeKind.Info, t["Speicher.AbgebrochenTitel"], t["Setup.UacAbgelehnt"]);
        }
    }

    /// <summary>Die Datenträger zeigen.</summary>
    void ShowDisks_Click(object sender, RoutedEventArgs e)
    {
        Navigate(new Location(NavigationKind.Disks, null));
    }


    /// <summary>Plattentest.</summary>
    void DiskTest_Click(object sender, RoutedEventArgs e)
    {
        if (!DALSARIO.Explorer.DiskTest.DiskTestLauncher.StartElevated())
        {
            var t = DalsarioTexts.Instance;
            ShowNotice(NoticeKind.Info, t["Speicher.AbgebrochenTitel"], t["Plattentest.UacAbgelehnt"]);
        }
    }

    /// <summary>Inventur Menü.</summary>
    void Inventory_Click(object sender, RoutedEventArgs e)
    {
        if (!DALSARIO.Explorer.Inventory.InventoryLauncher.StartElevated())
        {
            var t = DalsarioTexts.Instance;
            ShowNotice(NoticeKind.Info, t["Speicher.AbgebrochenTitel"], t["Inventur.UacAbgelehnt"]);
        }
    }

    /// <summary>Löschen Menü.</summary>
    void Wipe_Click(object sender, RoutedEventArgs e)
    {
        // Disk wiping is offered only when changes are allowed; otherwise the handler returns
        // without starting anything.
        if (!ChangesAllowed()) return;
        if (!DALSARIO.Explorer.Wipe.WipeLauncher.StartElevated("--wipe-disks"))
        {
            var t = DalsarioTexts.Instance;
            ShowNotice(NoticeKind.Info, t["Speicher.AbgebrochenTitel"], t["Loeschen.UacAbgelehnt"]);
        }
    }

    /// <summary>Löschliste Menü.</summary>
    void WipeList_Click(object sender, RoutedEventArgs e)
    {
        // The wipe list window is owned by this window, so it stays in front of it and closes with
        // it.
        new DALSARIO.Explorer.Wipe.WipeListWindow { Owner = this }.Show();
    }

    /// <summary>Standort erfassen Menü.</summary>
    void WipeCapture_Click(object sender, RoutedEventArgs e)
    {
        if (!DALSARIO.Explorer.Wipe.WipeLauncher.StartElevated("--wipe-capture"))
        {
            var t = DalsarioTexts.Instance;
            ShowNotice(NoticeKind.Info, t["Speicher.AbgebrochenTitel"], t["Erfassen.UacAbgelehnt"]);
        }
    }

    /// <summary>Auftrag ansehen…</summary>
    void WipeJobs_Click(object sender, RoutedEventArgs e)
    {
        if (!DALSARIO.Explorer.Wipe.WipeLauncher.StartElevated("--wipe-jobs"))
        {
            var t = DalsarioTexts.Instance;
            ShowNotice(NoticeKind.Info, t["Speicher.AbgebrochenTitel"], t["Auftrag.UacAbgelehnt"]);
        }
    }

    /// <summary>Dateien überspielen…</summary>
    void Transfer_Click(object sender, RoutedEventArgs e)
    {
        // The transfer window gets the current folder as its proposed source, or null for any
        // other place; it has no owner and lives on independently.
        new DALSARIO.Explorer.Transfer.TransferWindow(CurrentFolderOrNull()).Show();
    }

    /// <summary>Eine Datei per Mail verschicken.</summary>
    void MailFile_Click(object sender, RoutedEventArgs e)
    {
        new DALSARIO.Explorer.Mail.MailWindow().Show();
    }

    /// <summary>Den aktuellen Ordner als Quelle
    /// vorschlagen, wenn es einen gibt.</summary>
    string? CurrentFolderOrNull()
        => _location is { Kind: NavigationKind.Folder } ? _location.Path : null;

    /// <summary>Den PC aufräumen.</summary>
    void PcCleanup_Click(object sender, RoutedEventArgs e)
    {
        if (!ChangesAllowed()) return;
        if (!DALSARIO.Explorer.PcCleanup.PcCleanupLauncher.StartElevated())
        {
            var t = DalsarioTexts.Instance;
            ShowNotice(NoticeKind.Info, t["Speicher.AbgebrochenTitel"], t["Aufraeumen.UacAbgelehnt"]);
        }
    }

    /// <summary>Eine Mail an den Support öffnen.</summary>
    void Support_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        // Both parts are escaped with EscapeDataString so spaces, ampersands and line breaks in
        // the texts cannot break the mailto query.
        string subject = Uri.EscapeDataString(t.Format("Support.Betreff", _version));
        string body = Uri.EscapeDataString(t.Format("Support.Text", _version,
            Environment.OSVersion.VersionString));

        // UseShellExecute lets the system hand the mailto link to the registered mail program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "mailto:support@helpdesk.example?subject=" + subject + "&body=" + body)
        { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// Der Hinweis kann erneut aufgerufen werden.
    /// </summary>
    void Notice_Click(object sender, RoutedEventArgs e)
    {
        new StartNoticeWindow(needsAcceptance: false){Owner = this}.ShowDialog();
    }

    /// <summary>Beim ersten Start muss der Hinweis angenommen werden.</summary>
    void ShowStartNotice()
    {
        // The notice counts as accepted only when the stored value equals the literal "1.0"; any
        // other value, including none at all, demands acceptance again.
        bool first = _settings.AcceptedTerms != "1.0";
        bool accepted = new StartNoticeWindow(needsAcceptance: first) { Owner = this }
            .ShowDialog() == true;

        // After an earlier acceptance the dialog is informational only and its result does not
        // matter.
        if (!first) return;
        // Declining on first start closes the main window; accepting stores and saves the value so
        // the next start does not ask again.
        if (!accepted) { Close(); return; }

        _settings.AcceptedTerms = "1.0";
        _settings.Save();
    }

    void About_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow(_version) { Owner = this }.ShowDialog();
    }
    #endregion
    #region Hinweise

    /// <summary>
    /// Shows the notice bar with a title and text; the action button appears only when an action is
    /// given, and a new notice replaces any earlier one along with its action.
    /// </summary>
    void ShowNotice(NoticeKind kind, string title, string text,
                    string? actionText = null, Action? action = null)
    {
        _noticeAction = action;
        NoticeAction.Content = actionText;
        NoticeAction.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;

        // Stil und Symbol kommen aus den gemeinsamen Ressourcen.
        var (kindKey, symbolKey) = kind switch
        {
            NoticeKind.Warning => ("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung"),
            NoticeKind.Error => ("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler"),
            NoticeKind.Success => ("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg"),
            _ => ("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis"),
        };

        // The style and symbol are looked up by key in the window's resources, with unknown kinds
        // getting the plain info look.
        Notice.Style = (Style)FindResource(kindKey);
        NoticeSymbol.Text = (string)FindResource(symbolKey);

        NoticeTitle.Text = title;
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
    }

    void HideNotice() => Notice.Visibility = Visibility.Collapsed;

    void Notice_Close(object sender, RoutedEventArgs e) => HideNotice();

    void NoticeAction_Click(object sender, RoutedEventArgs e)
    {
        // The action is copied and the notice hidden before it runs, so a notice the action shows
        // itself stays visible.
        var action = _noticeAction;

        HideNotice();
        action?.Invoke();
    }
    #endregion

    /// <summary>die Statusleiste sagt, was gerade passiert.</summary>
    void SetStatus(string text, bool busy = false)
    {
        StatusText.Text = text;
        // The progress indicator is shown only while busy is true; each call replaces the previous
        // status text.
        StatusProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }
}
