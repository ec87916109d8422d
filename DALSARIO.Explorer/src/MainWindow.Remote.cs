using System.Globalization;
using System.Windows;
using Dalsario.Design;
using DALSARIO.Explorer.Core.Remote;

namespace DALSARIO.Explorer;

// Netzwerkorte: die gespeicherten Verbindungen, ihre Karte und die Sitzungen dazu.
public partial class MainWindow
{
    private void InitializeRemote()
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        _connections = _connectionStore.Load();
        ConnProtocolBox.ItemsSource = new ProtocolChoice[]
        {
            new(RemoteProtocol.Sftp, t["Netz.Protokoll.Sftp"]), new(RemoteProtocol.Ftps, t["Netz.Protokoll.Ftps"]),
            new(RemoteProtocol.FtpsImplicit, t["Netz.Protokoll.FtpsImplicit"]), new(RemoteProtocol.Ftp, t["Netz.Protokoll.Ftp"]),
        };
        Closed += (_, _) =>
        {
            foreach (RemoteSession session in _sessions.Values)
                session.Dispose();
            _sessions.Clear();
            foreach (RemoteEdit edit in _edits.Values)
            {
                edit.Timer?.Stop();
                edit.Watcher.Dispose();
            }
            _edits.Clear();
        };
    }

    private RemoteConnection? ConnectionOf(Location location)
        => location.Connection is { } id ? _connections.FirstOrDefault(c => c.Id == id) : null;

    /// Je Verbindung ein Eintrag, dazu "Verbindungen" zum Verwalten.
    private IEnumerable<NavigationItem> RemoteNavigationItems()
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        string group = t["Navigation.Netzwerkorte"];
        foreach (RemoteConnection connection in _connections)
            yield return new NavigationItem(NavigationKind.Remote, group, connection.Name, null, "\uE968", null, connection.Id);
        yield return new NavigationItem(NavigationKind.Connections, group, t["Navigation.Verbindungen"], null, "\uE713", null, null);
    }

    /// Die Karte für eine neue Verbindung (null) oder zum Bearbeiten einer gespeicherten.
    private void OpenConnectionCard(RemoteConnection? connection)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        _editing = connection;
        ConnectionCardTitle.Text = connection is null
            ? t["Netz.NeueVerbindung"]
            : t.Format("Netz.VerbindungBearbeiten", connection.Name);
        RemoteProtocol protocol = connection?.Protocol ?? RemoteProtocol.Sftp;
        // The port is filled before the protocol is chosen, so ConnProtocol_Changed keeps a port of
        // the connection's own.
        _cardProtocol = protocol;
        ConnPortBox.Text = (connection?.Port ?? RemoteProtocols.DefaultPort(protocol)).ToString(CultureInfo.CurrentCulture);
        ConnProtocolBox.SelectedItem = ConnProtocolBox.Items.Cast<ProtocolChoice>().FirstOrDefault(c => c.Protocol == protocol);
        ConnNameBox.Text = connection?.Name ?? "";
        ConnHostBox.Text = connection?.Host ?? "";
        ConnUserBox.Text = connection?.User ?? "";
        string? keyFile = connection is null ? DefaultKeyFile() : connection.KeyFile;
        ConnKeyBox.Text = keyFile ?? "";
        bool useKey = connection is null ? keyFile is not null : connection.Auth == RemoteAuth.Key;
        ConnKeyRadio.IsChecked = useKey;
        ConnPasswordRadio.IsChecked = !useKey;
        ConnStartBox.Text = connection?.StartPath ?? "";
        ApplyProtocolToCard();
        ConnError.Visibility = Visibility.Collapsed;
        ConnectionCard.Visibility = Visibility.Visible;
        ConnHostBox.Focus();
    }

    /// Die offene Sitzung der Verbindung oder eine neue. Fehlt das Passwort oder die Passphrase, zeigt
    /// sich die Anmeldekarte und das Ergebnis ist null; ein neuer Serverschlüssel wird erst nach
    /// Rückfrage vertraut.
    private async Task<RemoteSession?> GetSessionAsync(RemoteConnection connection)
    {
        if (_sessions.TryGetValue(connection.Id, out RemoteSession? open))
        {
            if (open.IsConnected)
                return open;
            DropSession(connection.Id);
        }

        DalsarioTexts t = DalsarioTexts.Instance;
        // A secret typed into the login card is used once; otherwise the stored one, if any.
        string? typed = _secretOnce;
        _secretOnce = null;
        string? secret = typed ?? CredentialStore.Read(connection.Id);
        while (true)
        {
            try
            {
                RemoteSession session = await RemoteSessions.ConnectAsync(connection, secret, _hostKeys, CancellationToken.None);
                if (typed is not null && RemoteSaveSecretBox.IsChecked == true)
                    CredentialStore.Save(connection.Id, typed);
                _sessions[connection.Id] = session;
                RemoteLoginCard.Visibility = Visibility.Collapsed;
                return session;
            }
            catch (RemoteException ex) when (ex.Error is RemoteError.NeedPassword or RemoteError.NeedPassphrase or RemoteError.AuthFailed)
            {
                bool passphrase = ex.Error == RemoteError.NeedPassphrase
                    || (ex.Error == RemoteError.AuthFailed && connection.Auth == RemoteAuth.Key);
                // A secret that was tried and refused is named; a first prompt shows no error.
                ShowLogin(connection, passphrase ? RemoteError.NeedPassphrase : RemoteError.NeedPassword,
                    ex.Error == RemoteError.AuthFailed || secret is not null ? RemoteMessage(ex, connection) : null);
                return null;
            }
            catch (RemoteException ex) when (ex.Error == RemoteError.HostKeyNew && ex.HostKey is { } key)
            {
                string question = key.Type == "x509"
                    ? t.Format("Netz.ZertifikatNeuFrage", connection.Host, CertificateInfo(key), key.Fingerprint)
                    : t.Format("Netz.HostKeyNeuFrage", connection.Host, key.Type, key.Fingerprint);
                // No is the default: a key nobody has checked is not trusted by pressing Enter.
                if (MessageBox.Show(this, question, t["Netz.HostKeyNeuTitel"], MessageBoxButton.YesNo,
                        MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    RemoteEmpty.Text = t["Netz.HostKeyAbgelehnt"];
                    return null;
                }
                _hostKeys.Trust(key);
            }
        }
    }
}
