/*
 * Browses remote network locations and edits saved connections in the main window. ShowRemoteAsync
 * resolves the location's connection, gets a session, lists the folder (reconnecting once if the
 * connection was lost), then fills the list, status and space panel. A counter in _remoteRequest
 * lets only the newest request update the view. Opening a row either navigates into a folder,
 * opens the built-in editor, or downloads the file through TransferAsync and RunRemoteAsync, where
 * _transferCts allows only one transfer at a time. The connection card handlers keep the port, key
 * panel and FTP warning in step with the chosen protocol.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalsario.Design;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Remote;

namespace DALSARIO.Explorer;

public partial class MainWindow
{
    // ══ Netzwerkorte ══════════════════════════════════════════════════════════

    private async Task ShowRemoteAsync(Location target)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        // Each call takes a new request number, and after every await the code compares it with
        // _remoteRequest. If request 3 finishes after request 4 has started, request 3 returns
        // without touching the list, status or notices.
        int request = ++_remoteRequest;
        RemoteConnection? connection = ConnectionOf(target);
        // An unknown connection only shows an error notice and leaves the current view as it is.
        if (connection is null)
        {
            ShowNotice(NoticeKind.Error, t["Netz.FehlerTitel"], t["Netz.Fehler.Unbekannt"]);
            return;
        }

        // Clears the previous folder's view first, so a failed connect never leaves stale rows,
        // login card or space bar visible.
        RemoteLoginCard.Visibility = Visibility.Collapsed;
        RemoteSpacePanel.Visibility = Visibility.Collapsed;
        RemoteList.ItemsSource = null;
        RemoteEmpty.Text = t.Format("Netz.Verbindet", connection.Address);
        RemoteStatus.Text = "";
        SetStatus(t.Format("Netz.Verbindet", connection.Address), true);

        try
        {
            RemoteSession? session = await GetSessionAsync(connection);
            // A null session ends the call without an error notice here.
            if (session is null || request != _remoteRequest)
                return;

            // ins Home-Verzeichnis wechseln, falls keiner gewählt ist.
            string path = target.Path
                ?? (connection.StartPath.Length > 0
                    ? RemotePath.Normalize(connection.StartPath)
                    : session.HomePath);
            // With no path given, the resolved folder is written back into _location. That folder
            // is the explicit path, else the normalized StartPath when it is not empty, else the
            // session's home. A later RemoteLogin_Click or refresh then reuses this concrete path.
            if (target.Path is null)
            {
                _location = target with { Path = path };
                ShowLocationTexts();
            }

            IReadOnlyList<RemoteEntry> entries;
            try
            {
                entries = await session.ListAsync(path);
            }
            catch (RemoteException ex) when (ex.Error == RemoteError.Disconnected)
            {
                // Verbindung verloren: neu anmelden und noch einmal versuchen.
                DropSession(connection.Id);
                // There is only one retry: a second Disconnected from this ListAsync goes to the
                // outer catch and is shown as an error.
                session = await GetSessionAsync(connection);
                // If reconnecting yields no session, the call ends quietly, like the first
                // attempt.
                if (session is null)
                    return;
                entries = await session.ListAsync(path);
            }

            // The request check is repeated because the listing may have taken long enough for a
            // newer navigation to start.
            if (request != _remoteRequest)
                return;
            // Hidden entries are kept only when ShowHidden is set. Folders come first because
            // OrderBy on !IsDirectory puts false before true. Names then sort case-insensitively
            // in the current culture, so the folder "A", "b.txt" and "a.txt" become A, a.txt,
            // b.txt.
            List<RemoteRow> rows = entries
                .Where(e => _settings.ShowHidden || !e.IsHidden)
                .OrderBy(e => !e.IsDirectory)
                .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(e => new RemoteRow(e))
                .ToList();
            RemoteList.ItemsSource = rows;
            RemoteEmpty.Text = rows.Count > 0 ? "" : t["Netz.LeererOrdner"];
            RemoteStatus.Text = t.Format("Netz.VerbundenKurz", connection.Address);
            // The tooltip names the server key's type and fingerprint when the session has a key,
            // otherwise a text without key data.
            RemoteStatus.ToolTip = session.ServerKey is { } key
                ? t.Format("Netz.Verbunden", connection.Address, key.Type, key.Fingerprint)
                : t["Netz.VerbundenOhneSchluessel"];
            // Unencrypted sessions get a marker appended to the short status text.
            if (!session.IsEncrypted)
                RemoteStatus.Text += " · " + t["Netz.Unverschluesselt"];

            // Free space is asked for only after the list is shown. A null result hides the panel
            // in ShowRemoteSpace.
            RemoteSpace? space = await session.SpaceAsync(path);
            if (request != _remoteRequest)
                return;
            ShowRemoteSpace(space);
            CountText.Text = t.Format("Netz.Anzahl", rows.Count);
        }
        catch (RemoteException ex)
        {
            // Errors from a superseded request are dropped so they cannot overwrite the newer
            // view.
            if (request != _remoteRequest)
                return;
            RemoteEmpty.Text = "";
            ShowNotice(NoticeKind.Error, t["Netz.FehlerTitel"], RemoteMessage(ex, connection));
        }
        finally
        {
            // Only the current request resets the status bar, so an older call ending late does
            // not clear the "connecting" text of a newer one.
            if (request == _remoteRequest)
                SetStatus(t["Status.Bereit"]);
        }
    }

    /// <summary>
    /// A null space hides the panel. Otherwise the bar shows UsedPercent and switches to the
    /// warning brush and warning icon when IsAlmostFull. The text lists free, total and used sizes
    /// formatted in the current culture, then the percentage.
    /// </summary>
    private void ShowRemoteSpace(RemoteSpace? space)
    {
        RemoteSpacePanel.Visibility = space is null ? Visibility.Collapsed : Visibility.Visible;
        if (space is null)
            return;
        CultureInfo culture = CultureInfo.CurrentCulture;
        RemoteSpaceBar.Value = space.UsedPercent;
        RemoteSpaceBar.Foreground = (System.Windows.Media.Brush)FindResource(
            space.IsAlmostFull ? "Dalsario.Warnung" : "Dalsario.Akzent");
        RemoteSpaceWarn.Visibility = space.IsAlmostFull ? Visibility.Visible : Visibility.Collapsed;
        RemoteSpaceText.Text = DalsarioTexts.Instance.Format("Netz.PlatzText",
            ByteSize.Format(space.Free, culture),
            ByteSize.Format(space.Total, culture),
            ByteSize.Format(space.Used, culture),
            space.UsedPercent);
    }

    /// <summary>
    /// Fills the login card either for a key passphrase, when kind is NeedPassphrase, or for a
    /// password at the address. Only the key file's name is shown, and a null KeyFile gives an
    /// empty name. A null error hides the error line; the secret box is cleared and focused.
    /// </summary>
    private void ShowLogin(RemoteConnection connection, RemoteError kind, string? error)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        bool passphrase = kind == RemoteError.NeedPassphrase;
        RemoteLoginTitle.Text = t[passphrase ? "Netz.LoginPassphraseTitel" : "Netz.LoginPasswortTitel"];
        RemoteLoginText.Text = passphrase
            ? t.Format("Netz.LoginPassphrase", Path.GetFileName(connection.KeyFile ?? ""))
            : t.Format("Netz.LoginPasswort", connection.Address);
        RemoteSecretLabel.Text = t[passphrase ? "Netz.Passphrase" : "Netz.Passwort"]
            .Replace("_", "");
        RemoteLoginError.Text = error ?? "";
        RemoteLoginError.Visibility = error is null ? Visibility.Collapsed : Visibility.Visible;
        RemoteSecretBox.Clear();
        RemoteLoginCard.Visibility = Visibility.Visible;
        RemoteEmpty.Text = "";
        RemoteSecretBox.Focus();
    }

    /// <summary>
    /// An empty secret is ignored. Otherwise the secret moves to _secretOnce and the box is cleared
    /// before ShowRemoteAsync runs again for the current location.
    /// </summary>
    private void RemoteLogin_Click(object sender, RoutedEventArgs e)
    {
        if (RemoteSecretBox.Password.Length == 0)
            return;
        _secretOnce = RemoteSecretBox.Password;
        RemoteSecretBox.Clear();
        _ = ShowRemoteAsync(_location);
    }

    /// <summary>
    /// Enter is marked handled and treated exactly like clicking the login button.
    /// </summary>
    private void RemoteSecretBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        RemoteLogin_Click(sender, e);
    }

    /// <summary>
    /// Removes the cached session for the id and disposes it. An id with no session does nothing.
    /// </summary>
    private void DropSession(string connectionId)
    {
        if (_sessions.Remove(connectionId, out RemoteSession? session))
            session.Dispose();
    }

    /// <summary>
    /// Drops the current connection's session and empties the list, but keeps the location, so the
    /// view shows the disconnected text in place.
    /// </summary>
    private void RemoteDisconnect_Click(object sender, RoutedEventArgs e)
    {
        RemoteConnection? connection = ConnectionOf(_location);
        if (connection is null)
            return;
        DropSession(connection.Id);
        RemoteList.ItemsSource = null;
        RemoteStatus.Text = "";
        RemoteEmpty.Text = DalsarioTexts.Instance["Netz.Getrennt"];
    }

    /// Die Eckdaten eines TLS-Zertifikats aus dem Schlüsselblob.
    private static string CertificateInfo(HostKey key)
    {
        // Reads the key blob as an X.509 certificate and returns subject, issuer and validity
        // dates as short dates. A blob that cannot be parsed yields an empty string, so the
        // surrounding message can still be formed.
        try
        {
            using System.Security.Cryptography.X509Certificates.X509Certificate2 cert =
                System.Security.Cryptography.X509Certificates.X509CertificateLoader
                    .LoadCertificate(key.Blob);
            return DalsarioTexts.Instance.Format("Netz.ZertifikatDaten",
                cert.Subject, cert.Issuer,
                cert.NotBefore.ToString("d", CultureInfo.CurrentCulture),
                cert.NotAfter.ToString("d", CultureInfo.CurrentCulture));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return "";
        }
    }

    /// <summary>
    /// Maps an error to a text key; the order of arms matters. A changed x509 key gets certificate
    /// details, any other changed key gets type and fingerprint, and a changed key with no HostKey
    /// falls to the last arm. ReadOnly and TooLarge look up "Netz.Fehler." plus the enum name with
    /// only the message; the last arm also passes the host.
    /// </summary>
    internal static string RemoteMessage(RemoteException ex, RemoteConnection connection)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        return ex.Error switch
        {
            RemoteError.HostKeyChanged when ex.HostKey?.Type == "x509" =>
                t.Format("Netz.Fehler.ZertifikatChanged", connection.Host,
                    CertificateInfo(ex.HostKey), ex.HostKey.Fingerprint),
            RemoteError.HostKeyChanged when ex.HostKey is { } k =>
                t.Format("Netz.Fehler.HostKeyChanged", connection.Host, k.Type, k.Fingerprint),
            RemoteError.KeyFileMissing =>
                t.Format("Netz.Fehler.KeyFileMissing", connection.KeyFile ?? ""),
            RemoteError.ReadOnly or RemoteError.TooLarge =>
                t.Format("Netz.Fehler." + ex.Error, ex.Message),
            RemoteError.Unknown =>
                t.Format("Netz.Fehler.Unknown", ex.Message),
            _ => t.Format("Netz.Fehler." + ex.Error, connection.Host, ex.Message)
        };
    }

    /// <summary>
    /// Copies the selection into a new list so later changes to the grid's selection do not affect
    /// the caller.
    /// </summary>
    private List<RemoteRow> SelectedRemoteRows()
        => [.. RemoteList.SelectedItems.Cast<RemoteRow>()];

    /// <summary>
    /// Walks up from the clicked element to its DataGridRow. Clicks on headers or empty space find
    /// no row and do nothing.
    /// </summary>
    private void RemoteList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source
            && FindAncestor<DataGridRow>(source)?.Item is RemoteRow row)
            OpenRemote(row);
    }

    /// <summary>
    /// Enter opens, Backspace goes up, F2 renames and Delete deletes. Each is marked handled so the
    /// grid does not also process the key.
    /// </summary>
    private void RemoteList_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter && RemoteList.SelectedItem is RemoteRow row)
        {
            OpenRemote(row);
            e.Handled = true;
        }
        else if (e.Key == Key.Back)
        {
            RemoteUp();
            e.Handled = true;
        }
        else if (e.Key == Key.F2)
        {
            RemoteRename_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            RemoteDelete_Click(sender, e);
            e.Handled = true;
        }
    }

    private void OpenRemote(RemoteRow row)
    {
        // Folders are opened by navigating to a new Remote location on the same connection,
        // recorded in history.
        if (row.Entry.IsDirectory)
        {
            Navigate(new Location(NavigationKind.Remote, row.Entry.FullPath, _location.Connection),
                addToHistory: true);
            return;
        }
        // 8 * MiB = 8,388,608 bytes. Text-like names up to and including this size open
        // in the built-in editor; everything else is downloaded and opened with its program.
        if (row.Entry.Size <= 8 * MiB
            && DALSARIO.Explorer.Core.Remote.TextFile.LooksLikeTextName(row.Entry.Name))
            OpenEditor(row.Entry);
        else
            _ = OpenRemoteFileAsync(row.Entry);
    }

    /// Dieselbe Datei ein zweites Mal zu öffnen gibt es nicht: dann kommt das schon
    /// offene Fenster nach vorn.
    private void OpenEditor(RemoteEntry entry)
    {
        RemoteConnection? connection = ConnectionOf(_location);
        if (connection is null)
            return;
        Remote.EditorWindow? existing = _editorWindows.FirstOrDefault(
            w => w.ConnectionId == connection.Id && w.RemotePathOf == entry.FullPath);
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        // The editor gets a factory for sessions, so it reconnects through GetSessionAsync like
        // the main view. AllowChanges is read through a lambda each time, so a later settings
        // change is seen by open editors.
        Remote.EditorWindow editor = new(connection, entry.FullPath,
            () => GetSessionAsync(connection),
            _clock, () => _settings.AllowChanges);
        // Removing the window on Closed lets the same file open in a new editor afterwards.
        editor.Closed += (_, _) => _editorWindows.Remove(editor);
        _editorWindows.Add(editor);
        editor.Show();
    }

    private void RemoteOpenExternal_Click(object sender, RoutedEventArgs e)
    {
        // Only files can be opened externally; a selected folder is ignored.
        if (RemoteList.SelectedItem is RemoteRow { Entry.IsDirectory: false } row)
            _ = OpenRemoteFileAsync(row.Entry);
    }

    private void RemoteOpen_Click(object sender, RoutedEventArgs e)
    {
        if (RemoteList.SelectedItem is RemoteRow row)
            OpenRemote(row);
    }

    /// <summary>
    /// A null path is treated as "/". Going up is possible only while RemotePath.Parent returns a
    /// parent.
    /// </summary>
    private bool CanGoUpRemote => _location.Kind == NavigationKind.Remote
        && RemotePath.Parent(_location.Path ?? "/") is not null;

    private void RemoteUp()
    {
        if (!CanGoUpRemote)
            return;
        string path = _location.Path!;
        // selectName passes the folder just left, so it can be selected again in the parent's
        // list.
        Navigate(new Location(NavigationKind.Remote, RemotePath.Parent(path),
            _location.Connection), addToHistory: true, selectName: RemotePath.Name(path));
    }

    /// Eine Datei in einen eigenen Temp-Ordner laden, Änderungen daran überwachen und
    /// sie mit dem zugehörigen Programm öffnen.
    private async Task OpenRemoteFileAsync(RemoteEntry entry)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        RemoteConnection? connection = ConnectionOf(_location);
        if (connection is null)
            return;

        // Jedes Öffnen bekommt einen eigenen Ordner, damit die Überwachung eindeutig
        // dieser einen Datei gilt.
        string temp = Path.Combine(Path.GetTempPath(), "DALSARIO.Explorer", "Netzwerkorte",
            connection.Id, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(temp);

        IReadOnlyList<string>? downloaded = await TransferAsync(connection, [entry], temp,
            t.Format("Netz.Oeffnet", entry.Name));
        // Cancelled or failed downloads return null and RunRemoteAsync has already shown their
        // notice. A result other than exactly one file also ends here.
        if (downloaded is null || downloaded.Count != 1)
            return;
        string path = downloaded[0];

        try
        {
            WatchEdit(connection, entry, path);
            // Shell execution opens the file with its associated program. The returned process
            // handle, which may be null, is disposed at once.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            ShowNotice(NoticeKind.Info, t["Netz.GeoeffnetTitel"],
                t.Format("Netz.Geoeffnet", entry.Name));
        }
        catch (Win32Exception ex)
        {
            // Win32Exception covers shell start failures, for example a file type with no
            // associated program.
            ShowNotice(NoticeKind.Error, t["Netz.FehlerTitel"], ex.Message);
        }
    }

    private async void RemoteDownload_Click(object sender, RoutedEventArgs e)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        List<RemoteRow> selected = SelectedRemoteRows();
        RemoteConnection? connection = ConnectionOf(_location);
        if (connection is null)
            return;
        // A missing connection returns silently, while an empty selection is reported to the user.
        if (selected.Count == 0)
        {
            ShowNotice(NoticeKind.Info, t["Netz.NichtsGewaehltTitel"], t["Netz.NichtsGewaehlt"]);
            return;
        }

        Microsoft.Win32.OpenFolderDialog dialog = new()
        {
            Title = t["Netz.ZielWaehlen"],
            InitialDirectory = Shell.KnownFolders.Downloads
        };
        if (dialog.ShowDialog(this) != true)
            return;

        IReadOnlyList<string>? paths = await TransferAsync(connection,
            selected.Select(r => r.Entry).ToList(), dialog.FolderName,
            t.Format("Netz.LaedtTitel", selected.Count));
        // Null means the transfer was cancelled, refused because another one runs, or failed, and
        // each of these already has its notice.
        if (paths is null)
            return;

        // The notice's action starts Explorer with /select on the first downloaded path, so that
        // file is highlighted in the target folder.
        ShowNotice(NoticeKind.Success, t["Netz.HeruntergeladenTitel"],
            t.Format("Netz.Heruntergeladen", paths.Count, dialog.FolderName),
            t["Netz.ImOrdnerZeigen"],
            () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                $"/select,\"{paths[0]}\"") { UseShellExecute = true })?.Dispose());
    }

    /// <summary>
    /// Wraps the session download in RunRemoteAsync; the cancel text names the target folder.
    /// </summary>
    private Task<IReadOnlyList<string>?> TransferAsync(RemoteConnection connection,
        IReadOnlyList<RemoteEntry> entries, string folder, string title)
        => RunRemoteAsync(connection, title, DalsarioTexts.Instance.Format("Netz.Abgebrochen", folder),
            (s, p, ct) => s.DownloadAsync(entries, folder, p, ct));

    /// Genau ein Vorgang zur Zeit – mehrere parallel auf einer Verbindung wären nur
    /// um den Fortschritt herum da, nicht schneller.  Nach einem Abbruch erscheint
    /// <c>cancelledText</c>.
    private async Task<T?> RunRemoteAsync<T>(RemoteConnection connection, string title,
        string cancelledText, Func<RemoteSession, IProgress<TransferProgress>, CancellationToken, Task<T>> work)
        where T : class
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        // A non-null _transferCts marks a running transfer. A second call only gets an info notice
        // and returns null.
        if (_transferCts is not null)
        {
            ShowNotice(NoticeKind.Info, t["Netz.LaeuftSchonTitel"], t["Netz.LaeuftSchon"]);
            return null;
        }

        using CancellationTokenSource cts = new();
        try
        {
            _transferCts = cts;
            // The notice's cancel button calls cts.Cancel, which reaches the work through
            // cts.Token.
            ShowNotice(NoticeKind.Info, title, t["Netz.LaedtHinweis"], t["Netz.Abbrechen"], cts.Cancel);

            // Progress<T> created on the UI thread posts its callbacks back to that thread, so
            // SetStatus can update the status bar safely from transfer progress.
            Progress<TransferProgress> progress = new(p =>
                SetStatus(t.Format("Netz.Laedt", ByteSize.Format(p.Bytes, CultureInfo.CurrentCulture),
                    p.Files, p.Current), true));

            try
            {
                RemoteSession? session = await GetSessionAsync(connection);
                if (session is null)
                    return null;
                T result = await work(session, progress, cts.Token);
                // On success the running-transfer notice is removed; the caller shows any result
                // notice itself.
                HideNotice();
                return result;
            }
            catch (OperationCanceledException)
            {
                ShowNotice(NoticeKind.Warning, t["Netz.AbgebrochenTitel"], cancelledText);
                return null;
            }
            catch (Exception ex) when (ex is RemoteException or IOException or UnauthorizedAccessException)
            {
                string message = ex is RemoteException rex
                    ? RemoteMessage(rex, connection) : ex.Message;
                ShowNotice(NoticeKind.Error, t["Netz.FehlerTitel"], message);
                return null;
            }
        }
        finally
        {
            // Runs on every exit, including the early return for a null session, so a new transfer
            // can start afterwards.
            _transferCts = null;
            SetStatus(t["Status.Bereit"]);
        }
    }

    // ══ Verbindungen ══════════════════════════════════════════════════════════

    private void ShowConnections()
    {
        // The list is reloaded from the store each time. Each row records whether CredentialStore
        // holds a secret for that connection id.
        _connections = _connectionStore.Load();
        List<ConnectionRow> rows = _connections.Select(
            c => new ConnectionRow(c, CredentialStore.Read(c.Id) is not null)).ToList();
        ConnectionList.ItemsSource = rows;
        ConnectionsEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = DalsarioTexts.Instance.Format("Netz.AnzahlVerbindungen", rows.Count);
    }

    /// <summary>
    /// A null connection opens the card for a new entry.
    /// </summary>
    private void ConnNew_Click(object sender, RoutedEventArgs e) => OpenConnectionCard(null);

    private void ConnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (ConnectionList.SelectedItem is ConnectionRow row)
            OpenConnectionCard(row.Connection);
    }

    private void ConnectionList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The path is null, so ShowRemoteAsync chooses the start path or the home folder.
        if (ConnectionList.SelectedItem is ConnectionRow row)
            Navigate(new Location(NavigationKind.Remote, null, row.Connection.Id), addToHistory: true);
    }

    /// Der oberste Schlüssel, der am üblichen Ort liegt.
    private static string? DefaultKeyFile()
    {
        // Looks in the profile's .ssh folder for id_ed25519, id_ecdsa and id_rsa in that order. It
        // returns the first existing full path, or null.
        string ssh = Path.Combine(Shell.KnownFolders.UserProfile, ".ssh");
        return new[] { "id_ed25519", "id_ecdsa", "id_rsa" }
            .Select(n => Path.Combine(ssh, n))
            .FirstOrDefault(File.Exists);
    }

    private void ConnProtocol_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ConnProtocolBox.SelectedItem is not ProtocolChoice choice)
            return;
        // Der Port folgt der Wahl, solange ihn niemand von Hand verändert hat.
        if (ConnPortBox.Text == RemoteProtocols.DefaultPort(_cardProtocol).ToString(CultureInfo.CurrentCulture))
            ConnPortBox.Text = RemoteProtocols.DefaultPort(choice.Protocol).ToString(CultureInfo.CurrentCulture);
        // The protocol is stored only after the port comparison, because that check needs the
        // previous protocol's default.
        _cardProtocol = choice.Protocol;
        ApplyProtocolToCard();
    }

    /// Der Anmeldebereich folgt dem Dienst: den Schlüssel gibt es nur, wo der Dienst ihn
    /// unterstützt.  Bei FTP warnt die Karte, dass das Passwort im Klartext verschickt wird.
    private void ApplyProtocolToCard()
    {
        // Without key support the key option is disabled and password login is forced.
        bool keys = RemoteProtocols.SupportsKey(_cardProtocol);
        ConnKeyRadio.IsEnabled = keys;
        if (!keys)
            ConnPasswordRadio.IsChecked = true;
        ConnFtpWarning.Visibility = _cardProtocol == RemoteProtocol.Ftp
            ? Visibility.Visible : Visibility.Collapsed;
        // Called directly because setting IsChecked to a value it already has raises no Checked
        // event, so the key panel would otherwise not be updated.
        ConnAuth_Checked(this, new RoutedEventArgs());
    }

    private void ConnAuth_Checked(object sender, RoutedEventArgs e)
    {
        // The null check lets the handler run safely before ConnKeyPanel exists.
        if (ConnKeyPanel is not null)
            ConnKeyPanel.IsEnabled = ConnKeyRadio.IsChecked == true;
    }

    private void ConnKeyBrowse_Click(object sender, RoutedEventArgs e)
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = DalsarioTexts.Instance["Netz.SchluesselWaehlen"],
            InitialDirectory = Path.Combine(Shell.KnownFolders.UserProfile, ".ssh")
        };
        // Only a confirmed dialog changes the key path.
        if (dialog.ShowDialog(this) == true)
            ConnKeyBox.Text = dialog.FileName;
    }

    /// <summary>
    /// Hides the card without saving any of its fields.
    /// </summary>
    private void ConnCancel_Click(object sender, RoutedEventArgs e)
        => ConnectionCard.Visibility = Visibility.Collapsed;
}
