/*
 * Manages the remote-file side of the main window: saving, deleting and importing connections,
 * resolving typed remote addresses, uploading, creating, renaming, changing modes and deleting
 * entries on a server, and writing locally edited working copies back. Connection changes go
 * through _connectionStore, whose returned list replaces _connections before the navigation and
 * the connection list are rebuilt. Server work runs through GetSessionAsync or RunRemoteAsync and
 * ends by reloading the shown folder with ShowRemoteAsync. The edit card shares _remoteEditKind
 * and _remoteEditTarget between OpenRemoteEdit, the text handler and the OK handler. Working
 * copies are tracked in _edits by local path; watcher events restart a DispatcherTimer that
 * finally calls WriteBackAsync.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Dalsario.Design;
using Microsoft.Win32;
using DALSARIO.Explorer.Core.Remote;
using DALSARIO.Explorer.Core.Sizes;
using DALSARIO.Explorer.Shell;

namespace DALSARIO.Explorer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks the entries of the connection card and saves the connection. The error texts come
    /// localized from <see cref="Dalsario.Design.DalsarioTexts"/> (<c>Netz.Feld.FehlerServer</c> to <c>Netz.Feld.FehlerSchluessel</c>).
    /// </summary>
    private void ConnSave_Click(object sender, RoutedEventArgs e)
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        string host = ConnHostBox.Text.Trim();
        string user = ConnUserBox.Text.Trim();
        // Surrounding double quotes are stripped as well, so a pasted path such as "C:\k\id" in
        // quotes still passes the File.Exists check below.
        string key = ConnKeyBox.Text.Trim().Trim('"');
        // Key authentication applies only if the radio is checked and the card's protocol supports
        // keys; otherwise the password is used and the key path is ignored, even with the radio
        // still checked.
        bool useKey = ConnKeyRadio.IsChecked == true
                        && RemoteProtocols.SupportsKey(_cardProtocol);
        // The checks run in the order server, port, user, key, and only the first failure is
        // shown. NumberStyles.None accepts digits only: "022" gives 22, while " 22", "-1" or
        // "2.222" fail, as does anything outside 1 to 65535.
        string? problem = host.Length == 0 || host.Contains(' ')
            ? texts["Netz.Feld.FehlerServer"]
            : !int.TryParse(ConnPortBox.Text, NumberStyles.None, CultureInfo.CurrentCulture, out int port)
              || port is < 1 or > 65535
                ? texts["Netz.Feld.FehlerPort"]
                : user.Length == 0
                    ? texts["Netz.Feld.FehlerBenutzer"]
                    : useKey && !File.Exists(key)
                        ? texts["Netz.Feld.FehlerSchluessel"]
                        : null;
        // On an error the card stays open with its entries, so they can be corrected and saved
        // again.
        if (problem is not null)
        {
            ConnError.Text = problem;
            ConnError.Visibility = Visibility.Visible;
            return;
        }

        // An edited connection keeps its id, so Save replaces the stored entry instead of adding a
        // second one.
        string id = _editing?.Id ?? RemoteConnection.NewId();
        // An empty name field falls back to the host, so every saved connection has a visible
        // name.
        string name = ConnNameBox.Text.Trim() is { Length: > 0 } typed ? typed : host;
        // The port is parsed again with the same style; it cannot fail here because the check
        // above accepted it. A key path is stored only for key authentication.
        RemoteConnection connection = new(id, name, _cardProtocol, host,
            int.Parse(ConnPortBox.Text, NumberStyles.None, CultureInfo.CurrentCulture),
            user, useKey ? RemoteAuth.Key : RemoteAuth.Password,
            useKey ? key : null, ConnStartBox.Text.Trim());

        // Save returns the full updated list, which replaces the cached one that import and
        // address lookup search.
        _connections = _connectionStore.Save(connection);
        // Changed connection data drops the cached session, the next access logs in anew.
        DropSession(connection.Id);
        // The card closes before navigation and list are rebuilt, so the new or changed name shows
        // at once.
        ConnectionCard.Visibility = Visibility.Collapsed;
        BuildNavigation();
        ShowConnections();
        ShowNotice(NoticeKind.Success, texts["Netz.GespeichertTitel"],
            texts.Format("Netz.Gespeichert", connection.Name));
    }

    private void ConnDelete_Click(object sender, RoutedEventArgs e)
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        // Without a selected connection row the click does nothing.
        if (ConnectionList.SelectedItem is not ConnectionRow row)
        {
            return;
        }
        // No is the default button, so pressing Enter on the dialog keeps the connection.
        if (MessageBox.Show(this, texts.Format("Netz.LoeschenFrage", row.Connection.Name, row.Connection.Address),
                texts["Netz.LoeschenTitel"], MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        // Session, stored credentials and list entry all share the connection id and are removed
        // together.
        DropSession(row.Connection.Id);
        CredentialStore.Delete(row.Connection.Id);
        _connections = _connectionStore.Remove(row.Connection.Id);
        BuildNavigation();
        ShowConnections();
    }

    /// <summary>
    /// Reads the OpenSSH configuration and saves each host that is not yet a connection
    /// with the same host, port and user.
    /// </summary>
    private void ConnImport_Click(object sender, RoutedEventArgs e)
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        // Without a configuration file only an information notice appears and nothing is saved.
        if (!File.Exists(SshConfig.DefaultPath))
        {
            ShowNotice(NoticeKind.Info, texts["Netz.UebernehmenTitel"],
                texts.Format("Netz.KeineKonfiguration", SshConfig.DefaultPath));
            return;
        }

        IReadOnlyList<SshConfigHost> hosts = SshConfig.Parse(File.ReadAllText(SshConfig.DefaultPath),
            KnownFolders.UserProfile);

        List<string> added = [];
        foreach (SshConfigHost host in hosts)
        {
            // The Windows user name, lowercased, is handed to ToConnection together with each
            // parsed host.
            RemoteConnection candidate = SshConfig.ToConnection(host, Environment.UserName.ToLowerInvariant());
            // Host is compared without regard to case, port and user exactly. Because _connections
            // is replaced after every save, a host listed twice in the configuration is also added
            // only once.
            bool alreadyThere = _connections.Any(c =>
                string.Equals(c.Host, candidate.Host, StringComparison.OrdinalIgnoreCase)
                && c.Port == candidate.Port && c.User == candidate.User);
            if (alreadyThere)
            {
                continue;
            }
            _connections = _connectionStore.Save(candidate);
            added.Add(candidate.Name);
        }

        BuildNavigation();
        ShowConnections();
        // The notice gives the count and names of added connections, or a separate text when
        // nothing was new.
        ShowNotice(NoticeKind.Success, texts["Netz.UebernehmenTitel"],
            added.Count == 0
                ? texts["Netz.NichtsNeues"]
                : texts.Format("Netz.Uebernommen", added.Count, string.Join(", ", added)));
    }

    /// <summary>
    /// Handles an address typed into the address bar that points at a remote folder: an absolute
    /// path inside the open connection, or an sftp, ftp or ftps URL of a saved connection.
    /// </summary>
    private bool TryNavigateRemoteAddress(string input)
    {
        // Returns true whenever the input was treated as a remote address, even if it ends in an
        // error notice; false lets other address handling run. A path starting with a slash stays
        // in the connection already open.
        if (_location.Kind == NavigationKind.Remote && input.StartsWith('/'))
        {
            Navigate(new Location(NavigationKind.Remote, RemotePath.Normalize(input), _location.Connection));
            return true;
        }

        // Scheme prefixes are matched without regard to case; any other input is not remote.
        if (!input.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase)
            && !input.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase)
            && !input.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        DalsarioTexts texts = DalsarioTexts.Instance;
        // A malformed URL still counts as handled, so only this error notice is shown.
        if (!Uri.TryCreate(input, UriKind.Absolute, out Uri? uri))
        {
            ShowNotice(NoticeKind.Error, texts["Adresse.NichtGefundenTitel"],
                texts.Format("Adresse.NichtGefunden", input));
            return true;
        }

        string scheme = uri.Scheme.ToLowerInvariant();
        int port = uri.IsDefaultPort || uri.Port <= 0 ? scheme == "sftp" ? 22 : 21 : uri.Port;
        // Percent escapes in the user part are decoded, so "a%40b" is compared as "a@b".
        string user = Uri.UnescapeDataString(uri.UserInfo);

        RemoteConnection? known = _connections.FirstOrDefault(c =>
            string.Equals(c.Host, uri.Host, StringComparison.OrdinalIgnoreCase)
            && RemoteProtocols.Scheme(c.Protocol) == scheme
            && (c.Port == port || uri.IsDefaultPort)
            && (user.Length == 0 || c.User == user));
        // An unknown server gets a notice with an action that opens the connection list.
        if (known is null)
        {
            ShowNotice(NoticeKind.Info, texts["Netz.UnbekanntTitel"],
                texts.Format("Netz.Unbekannt", uri.Host),
                texts["Navigation.Verbindungen"], () => Navigate(new Location(NavigationKind.Connections)));
            return true;
        }

        // A URL naming only the root passes a null path when the connection has a start folder, so
        // "/" does not override it; any other path is decoded and normalized.
        string path = Uri.UnescapeDataString(uri.AbsolutePath);
        bool isRootPath = path is "" or "/";
        Navigate(new Location(NavigationKind.Remote,
            isRootPath && known.StartPath.Length > 0 ? null : RemotePath.Normalize(path),
            known.Id));
        return true;
    }

    /// <summary>
    /// The upload of local files into the open remote folder: dialog or drop.
    /// </summary>
    private async void RemoteUpload_Click(object sender, RoutedEventArgs e)
    {
        // ChangesAllowed gates every writing action in this file before any dialog or server call.
        if (!ChangesAllowed())
        {
            return;
        }
        OpenFileDialog dialog = new()
        {
            Title = DalsarioTexts.Instance["Netz.HochladenWaehlen"],
            Multiselect = true,
        };
        // Upload runs only when the dialog is confirmed with at least one file chosen.
        if (dialog.ShowDialog(this) == true)
        {
            await UploadAsync(dialog.FileNames);
        }
    }

    private void RemoteList_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops offer the copy effect; other data shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void RemoteList_Drop(object sender, DragEventArgs e)
    {
        // A drop is ignored when changes are not allowed or carries no file list.
        if (!ChangesAllowed()
            || e.Data.GetData(DataFormats.FileDrop) is not string[] files
            || files.Length == 0)
        {
            return;
        }
        await UploadAsync(files);
    }

    /// <summary>
    /// Uploads local files and folders into the open remote folder.
    /// </summary>
    private async Task UploadAsync(IReadOnlyList<string> localPaths)
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        // Uploading needs an open remote folder; otherwise nothing happens.
        if (ConnectionOf(_location) is not { } connection || _location.Path is not { } folder)
        {
            return;
        }

        // RunRemoteAsync yields null when the upload does not complete; then neither reload nor
        // success notice follows.
        IReadOnlyList<string>? created = await RunRemoteAsync(connection,
            texts.Format("Netz.LaedtHochTitel", localPaths.Count), texts["Netz.HochAbgebrochen"],
            (session, progress, ct) => session.UploadAsync(localPaths, folder, progress, ct));
        if (created is null)
        {
            return;
        }
        // The folder is reloaded before the notice, so the uploaded entries are visible when it
        // appears.
        await ShowRemoteAsync(_location);
        ShowNotice(NoticeKind.Success, texts["Netz.HochgeladenTitel"],
            texts.Format("Netz.Hochgeladen", created.Count, folder));
    }

    private void RemoteNewFolder_Click(object sender, RoutedEventArgs e)
        => OpenRemoteEdit(RemoteEditKind.NewFolder, null);

    private void RemoteRename_Click(object sender, RoutedEventArgs e)
    {
        if (RemoteList.SelectedItem is RemoteRow row)
        {
            OpenRemoteEdit(RemoteEditKind.Rename, row.Entry);
        }
    }

    private void RemoteMode_Click(object sender, RoutedEventArgs e)
    {
        if (RemoteList.SelectedItem is RemoteRow row)
        {
            OpenRemoteEdit(RemoteEditKind.Mode, row.Entry);
        }
    }

    /// <summary>
    /// Opens the name edit card prepared with what it edits: New, rename, mode.
    /// </summary>
    private void OpenRemoteEdit(RemoteEditKind kind, RemoteEntry? target)
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        // These fields carry the card's purpose to the text handler and the OK handler. Rename and
        // mode need a target; new folder passes null, and only that kind never dereferences it.
        _remoteEditKind = kind;
        _remoteEditTarget = target;
        RemoteEditTitle.Text = kind switch
        {
            RemoteEditKind.NewFolder => texts["Netz.NeuerOrdnerTitel"],
            RemoteEditKind.Rename => texts.Format("Netz.UmbenennenTitel", target!.Name),
            _ => texts.Format("Netz.RechteTitel", target!.Name),
        };
        RemoteEditLabel.Text = texts[kind == RemoteEditKind.Mode ? "Netz.RechteFeld" : "Netz.NameFeld"];
        RemoteEditOkText.Text = texts[kind switch
        {
            RemoteEditKind.NewFolder => "Netz.Anlegen",
            RemoteEditKind.Rename => "Netz.Umbenennen",
            _ => "Netz.RechteSetzen",
        }];
        // The box is prefilled: a default folder name, the current name, or the current mode in
        // octal.
        RemoteEditBox.Text = kind switch
        {
            RemoteEditKind.NewFolder => texts["Netz.NeuerOrdnerName"],
            RemoteEditKind.Rename => target!.Name,
            _ => UnixMode.ToOctal(target!.Mode),
        };
        RemoteEditError.Visibility = Visibility.Collapsed;
        RemoteEditCard.Visibility = Visibility.Visible;
        // The hint is refreshed by hand for the prefilled text; the handler does not read its
        // event argument, so null is passed.
        RemoteEditBox_TextChanged(this, null!);
        RemoteEditBox.Focus();

        // Rename selects the name without its extension; otherwise the whole text is selected.
        if (kind == RemoteEditKind.Rename)
        {
            // "archive.tar.gz" selects "archive.tar". For ".bashrc" the extension equals the whole
            // name, so everything is selected instead.
            string extension = Path.GetExtension(target!.Name);
            if (extension is { Length: > 0 } && extension.Length < target.Name.Length)
            {
                RemoteEditBox.Select(0, target.Name.Length - extension.Length);
                return;
            }
        }
        RemoteEditBox.SelectAll();
    }

    /// <summary>
    /// Shows while typing which permissions the entered octal number gives.
    /// </summary>
    private void RemoteEditBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Guards the case where the event fires before the hint element exists.
        if (RemoteEditHint is null)
        {
            return;
        }
        DalsarioTexts texts = DalsarioTexts.Instance;
        // Only the mode card shows a hint: a preview of the permissions for valid octal input,
        // else the input rule. Other kinds clear it.
        RemoteEditHint.Text = _remoteEditKind == RemoteEditKind.Mode && _remoteEditTarget is not null
            ? UnixMode.ParseOctal(RemoteEditBox.Text) is { } mode
                ? texts.Format("Netz.RechteVorschau",
                    UnixMode.Format(mode, _remoteEditTarget.IsDirectory, false))
                : texts["Netz.RechteHinweis"]
            : "";
    }

    private void RemoteEditBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter confirms and Escape cancels the card; marking the key handled stops further
        // processing of it.
        if (e.Key == Key.Enter)
        {
            RemoteEditOk_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RemoteEditCancel_Click(sender, e);
            e.Handled = true;
        }
    }

    private void RemoteEditCancel_Click(object sender, RoutedEventArgs e)
    {
        RemoteEditCard.Visibility = Visibility.Collapsed;
        // Focus returns to the list so keyboard work continues there.
        RemoteList.Focus();
    }

    /// <summary>
    /// Carries out the open card and closes it, or reports the cause in the card itself.
    /// </summary>
    private async void RemoteEditOk_Click(object sender, RoutedEventArgs e)
    {
        if (!ChangesAllowed())
        {
            return;
        }
        DalsarioTexts texts = DalsarioTexts.Instance;
        if (ConnectionOf(_location) is not { } connection || _location.Path is not { } folder)
        {
            return;
        }

        // Input is checked before any server call: the mode card needs valid octal, the others a
        // valid name. Errors appear inside the card, which stays open.
        string input = RemoteEditBox.Text.Trim();
        int? mode = null;
        if (_remoteEditKind == RemoteEditKind.Mode)
        {
            if (UnixMode.ParseOctal(input) is not { } parsed)
            {
                ShowRemoteEditError(texts["Netz.RechteHinweis"]);
                return;
            }
            mode = parsed;
        }
        else if (!RemotePath.IsValidName(input))
        {
            ShowRemoteEditError(texts["Netz.Fehler.InvalidName"]);
            return;
        }

        try
        {
            // Without a session the method returns and the card stays open.
            RemoteSession? session = await GetSessionAsync(connection);
            if (session is null)
            {
                return;
            }
            string newPath;
            string? select;
            // Folder creation and rename return the resulting path, whose last part is selected
            // after the reload; a mode change keeps the old name.
            switch (_remoteEditKind)
            {
                case RemoteEditKind.NewFolder:
                    newPath = await session.CreateFolderAsync(folder, input);
                    select = RemotePath.Name(newPath);
                    break;
                case RemoteEditKind.Rename:
                    newPath = await session.RenameAsync(_remoteEditTarget!.FullPath, input);
                    select = RemotePath.Name(newPath);
                    break;
                case RemoteEditKind.Mode:
                    await session.ChangeModeAsync(_remoteEditTarget!.FullPath, mode!.Value);
                    select = _remoteEditTarget.Name;
                    break;
                default:
                    return;
            }

            // The card closes only after the server step succeeded, so on failure the typed text
            // stays for correction.
            RemoteEditCard.Visibility = Visibility.Collapsed;
            await ShowRemoteAsync(_location);
            SelectRemote(select);
        }
        catch (RemoteException fault)
        {
            // An existing name is named in the message; "file exists" alone does not say
            // which entry is meant.
            string reason;
            // An existing entry is reported with the typed name, a bad message as an invalid name,
            // anything else through RemoteMessage. Other exception types are not caught here.
            switch (fault.Error)
            {
                case RemoteError.Exists:
                    reason = texts.Format("Netz.Fehler.Exists", input);
                    break;
                case RemoteError.BadMessage:
                    reason = texts["Netz.Fehler.InvalidName"];
                    break;
                default:
                    reason = RemoteMessage(fault, connection);
                    break;
            }
            ShowRemoteEditError(reason);
        }
    }

    private void ShowRemoteEditError(string text)
    {
        RemoteEditError.Text = text;
        RemoteEditError.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Selects the named entry after the folder has been reloaded.
    /// </summary>
    private void SelectRemote(string? name)
    {
        // Matching is by exact, case-sensitive name and takes the first row; no match leaves the
        // selection unchanged.
        if (name is null
            || RemoteList.ItemsSource is not IEnumerable<RemoteRow> rows)
        {
            return;
        }
        RemoteRow? target = rows.FirstOrDefault(r => r.Entry.Name == name);
        if (target is null)
        {
            return;
        }
        RemoteList.SelectedItem = target;
        RemoteList.ScrollIntoView(target);
        RemoteList.Focus();
    }

    /// <summary>
    /// Deletes the selected entries after a confirmation — remote deleting is final.
    /// </summary>
    private async void RemoteDelete_Click(object sender, RoutedEventArgs e)
    {
        if (!ChangesAllowed())
        {
            return;
        }
        DalsarioTexts texts = DalsarioTexts.Instance;
        List<RemoteRow> rows = SelectedRemoteRows();
        if (rows.Count == 0 || ConnectionOf(_location) is not { } connection)
        {
            return;
        }
        // One protected path among the selection aborts the whole deletion before the question is
        // asked.
        if (rows.FirstOrDefault(r => RemotePath.IsProtected(r.Entry.FullPath)) is { } protectedRow)
        {
            ShowNotice(NoticeKind.Error, texts["Netz.FehlerTitel"],
                texts.Format("Netz.Fehler.Protected", protectedRow.Entry.FullPath));
            return;
        }

        // The preview lists at most eight names, folders marked with an icon; ten rows show eight
        // names and a line with an ellipsis.
        string preview = string.Join(Environment.NewLine,
            rows.Take(8).Select(r => (r.Entry.IsDirectory ? "📁 " : "") + r.Entry.Name))
            + (rows.Count > 8 ? Environment.NewLine + "…" : "");
        string question = texts.Format("Netz.LoeschenEndgueltigFrage", rows.Count, connection.Address, preview);
        if (MessageBox.Show(this, question, texts["Netz.LoeschenEndgueltigTitel"],
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // If the deletion does not complete, done stays null; the folder is reloaded either way.
        string? done = await RunRemoteAsync(connection, texts.Format("Netz.LoeschtTitel", rows.Count),
            texts["Netz.LoeschenAbgebrochen"],
            async (session, progress, ct) =>
            {
                // The lambda returns an empty string only so that a completed deletion gives a
                // non-null result.
                await session.DeleteAsync(rows.Select(r => r.Entry).ToList(), progress, ct);
                return "";
            });
        // The folder is reloaded even on failure or cancel, since some entries may already be
        // gone.
        await ShowRemoteAsync(_location);
        if (done is not null)
        {
            ShowNotice(NoticeKind.Success, texts["Netz.GeloeschtTitel"],
                texts.Format("Netz.Geloescht", rows.Count));
        }
    }

    // -- Edit one file ----------------------------------------------------------------------------

    /// <summary>
    /// Starts watching the local working copy so that its saves are written back to the server.
    /// </summary>
    private void WatchEdit(RemoteConnection connection, RemoteEntry entry, string localPath)
    {
        // The whole directory is watched, so other files there also raise events; WriteBackAsync
        // then returns early because this file's time and size are unchanged.
        FileSystemWatcher watcher = new(Path.GetDirectoryName(localPath)!)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            IncludeSubdirectories = false,
        };
        // Uploaded starts with the current time and size, so the freshly downloaded copy is not
        // written straight back.
        RemoteEdit edit = new(connection.Id, entry.FullPath, localPath, entry, watcher)
        {
            Uploaded = (File.GetLastWriteTimeUtc(localPath), new FileInfo(localPath).Length),
        };

        // External editors raise several quick events per save (write, delete, rename);
        // each one only restarts the timer that then writes back.
        void OnChanged(object sender, FileSystemEventArgs e) => Dispatcher.Invoke(() => ScheduleWriteBack(edit));

        // The watcher raises events off the UI thread; Dispatcher.Invoke moves each one onto it
        // before the timer is touched.
        watcher.Changed += OnChanged;
        watcher.Created += OnChanged;                                        // atomic saves write a new file over it
        watcher.Renamed += OnChanged;
        watcher.EnableRaisingEvents = true;

        // A second edit of the same local path replaces the first, whose watcher is disposed so it
        // raises no more events.
        if (_edits.Remove(localPath, out RemoteEdit? previous))
        {
            previous.Watcher.Dispose();
        }
        _edits[localPath] = edit;
    }

    private void ScheduleWriteBack(RemoteEdit edit)
    {
        (edit.Timer ??= CreateWriteBackTimer(edit)).Stop();
        edit.Timer.Start();
    }

    private DispatcherTimer CreateWriteBackTimer(RemoteEdit edit)
    {
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(800) };
        // The timer stops itself on tick, so each burst of events leads to one write-back.
        timer.Tick += async (_, _) =>
        {
            timer.Stop();
            await WriteBackAsync(edit);
        };
        return timer;
    }

    /// <summary>
    /// Writes the working copy back to its file on the server, after asking when the file
    /// was changed there in the meantime.
    /// </summary>
    private async Task WriteBackAsync(RemoteEdit edit)
    {
        DalsarioTexts texts = DalsarioTexts.Instance;
        // Busy prevents two write-backs of one file at once. A missing file, such as between
        // delete and rename, is skipped; a later event schedules again.
        if (edit.Busy || !File.Exists(edit.LocalPath))
        {
            return;
        }
        // Local changes are detected only by last write time in UTC and length.
        var local = (File.GetLastWriteTimeUtc(edit.LocalPath), new FileInfo(edit.LocalPath).Length);
        if (local == edit.Uploaded)
        {
            return;                                        // unchanged since the last upload
        }
        if (!ChangesAllowed())
        {
            // Nothing is written back; the working copy stays as it is.
            return;
        }
        // If the connection was deleted meanwhile, nothing is written back.
        if (_connections.FirstOrDefault(c => c.Id == edit.ConnectionId) is not { } connection)
        {
            return;
        }

        string name = Path.GetFileName(edit.LocalPath);
        // Busy is set before the first await, so a tick arriving during the upload returns early;
        // finally clears it on every path.
        edit.Busy = true;
        try
        {
            RemoteSession? session = await GetSessionAsync(connection);
            if (session is null)
            {
                return;
            }
            RemoteEntry onServer = await session.StatAsync(edit.RemotePath);
            // Baseline holds the server state from the download or the last write-back; a
            // differing time or size means the file changed on the server.
            if (onServer.ModifiedAt != edit.Baseline.ModifiedAt || onServer.Size != edit.Baseline.Size)
            {
                string question = texts.Format("Netz.KonfliktFrage",
                    name, connection.Address, onServer.ModifiedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
                if (MessageBox.Show(this, question, texts["Netz.KonfliktTitel"],
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    // Not written back; this state counts as handled, so the question only
                    // comes again with the next save.
                    edit.Uploaded = local;
                    ShowNotice(NoticeKind.Warning, texts["Netz.NichtZurueckTitel"], texts.Format("Netz.NichtZurueck", name, edit.LocalPath));
                    return;
                }
            }

            // The returned state becomes the new baseline, so the next conflict check compares
            // against this upload.
            edit.Baseline = await session.WriteBackAsync(edit.LocalPath, edit.RemotePath);
            // The state captured before the upload is recorded, so a save during the upload still
            // differs and is caught in finally.
            edit.Uploaded = local;
            ShowNotice(NoticeKind.Success, texts["Netz.ZurueckTitel"],
                texts.Format("Netz.Zurueck", name, connection.Address, _clock.GetLocalNow().ToString("T", CultureInfo.CurrentCulture)));
            // The folder is reloaded only when it is the one shown, to update size and time.
            if (_location.Kind == NavigationKind.Remote
                && _location.Connection == connection.Id
                && RemotePath.Parent(edit.RemotePath) == _location.Path)
            {
                await ShowRemoteAsync(_location);
            }
        }
        catch (Exception ex) when (ex is RemoteException or IOException or UnauthorizedAccessException)
        {
            // Server errors get the connection-aware message, local file errors their own message.
            string reason = ex is RemoteException fault ? RemoteMessage(fault, connection) : ex.Message;
            ShowNotice(NoticeKind.Error, texts["Netz.ZurueckFehlerTitel"], texts.Format("Netz.ZurueckFehler", name, reason, edit.LocalPath));
        }
        finally
        {
            edit.Busy = false;
            // A save that arrived while writing back is written back afterwards.
            if (File.Exists(edit.LocalPath)
                && (File.GetLastWriteTimeUtc(edit.LocalPath), new FileInfo(edit.LocalPath).Length) is var current
                && current != local)
            {
                ScheduleWriteBack(edit);
            }
        }
    }

    /// <summary>
    /// The key under which a folder's sizes are cached: its full path without a trailing separator.
    /// </summary>
    private static string CacheKey(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Shows the sizes from the cache unless a new calculation is forced; otherwise calculates them.
    /// </summary>
    private void StartSizes(string path, bool force)
    {
        // Without force a cached result is shown and no calculation starts.
        if (!force)
        {
            FolderSize? cached = TryBuildFromCache(path);
            if (cached is not null)
            {
                ShowSizes(cached);
                return;
            }
        }

        // The calculation is started without awaiting; its task is discarded.
        _ = CalculateSizesAsync(path);
    }
}
