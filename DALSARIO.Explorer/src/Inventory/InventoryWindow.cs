/*
 * Reads the local device's inventory into a WPF window, shows it as a grouped detail table with a
 * rendered label preview, and saves, prints or exports an inventory record for it. On load and on
 * refresh, CollectAsync gathers a report off the UI thread, matches it by system UUID to the last
 * stored record, and hands it to ShowReport, which builds the table and calls UpdatePreview.
 * Changes to article, operator or format redraw the preview and start a delayed article lookup
 * against an optional Work server, whose login token sits DPAPI-protected in the user settings.
 * Print and export both store the record through Save first, then try to attach it to the matching
 * server article.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using DALSARIO.Explorer.Core.Inventory;
using DALSARIO.Explorer.Core.Wipe;
using DALSARIO.Explorer.Wipe;
using Dalsario.Design;

namespace DALSARIO.Explorer.Inventory;

/// <summary>Das Inventur-Label: Gerät einlesen, prüfen und drucken.</summary>
public partial class InventoryWindow : Window
{
    /// <summary>
    /// Holds every saved record; CollectAsync searches it for the current device, Draft numbers new
    /// devices from it, and Save adds or updates through it.
    /// </summary>
    private readonly InventoryStore _store = new(InventoryStore.DefaultPath);

    /// <summary>
    /// Waits for a pause in typing: ScheduleLookup restarts it on each change, so three keystrokes
    /// 100 ms apart fire a single lookup 450 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _lookupTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };

    /// <summary>
    /// Belongs to the most recent lookup; cancelling it makes an older request's answer drop out
    /// instead of overwriting a newer one.
    /// </summary>
    private CancellationTokenSource? _lookupCancel;

    // Die Artikelsuche des Work-Servers fürs eingegebene Artikelkennzeichen. Steht der Server nicht, bleibt das Label
    // voll druckbar: das Label nimmt, was es kriegt.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// The last server answer; it counts only while _lookupKey equals the current normalized
    /// Article, so the pair is always set and cleared together.
    /// </summary>
    private WorkLookup? _lookup;

    private string? _lookupKey;

    /// <summary>
    /// Null when no server is configured; the Work card is then hidden and every server path
    /// returns early.
    /// </summary>
    private string? _server;

    private readonly IReadOnlyList<string> _printers;

    /// <summary>
    /// The latest device report; null until the first read succeeds, which keeps Print and Export
    /// disabled and makes Draft return null.
    /// </summary>
    private InventoryReport? _report;

    /// <summary>
    /// The stored record for this device, or null while the device has never been saved; Draft and
    /// Save branch on it.
    /// </summary>
    private InventoryRecord? _record;

    /// <summary>
    /// False while code fills the boxes itself (constructor, CollectAsync), so Format_Changed and
    /// Option_Changed ignore those changes instead of starting lookups or previews.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// Set by SetBusy; Print and Export return early while it is true.
    /// </summary>
    private bool _busy;

    public InventoryWindow()
    {
        InitializeComponent();
        // Layout is loaded first, because the named controls are only reachable after
        // InitializeComponent.
        var t = DalsarioTexts.Instance;

        Title = t["Inventur.Titel"];

        var settings = UserSettings.Load();
        _printers = WipeLabels.Printers();
        PrinterBox.ItemsSource = _printers;
        FormatBox.ItemsSource = InventoryLabels.Formats;

        // A saved format key that no longer matches any format falls back to the first in the
        // list.
        var format = InventoryLabels.Find(settings.InventoryLabelFormat) ?? InventoryLabels.Formats[0];
        FormatBox.SelectedItem = format;
        // The saved printer is kept only if it is still installed; otherwise a printer is chosen
        // for the selected format with no current choice to keep.
        PrinterBox.SelectedItem = _printers.Contains(settings.InventoryPrinter ?? "")
            ? settings.InventoryPrinter
            : WipeLabels.PrinterFor(format.AsWipeFormat, _printers, null);
        OperatorBox.Text = settings.WipeOperator ?? "";
        InitWork(settings);
        // Enabled only after every box is filled, so the selection changes above do not trigger
        // handlers.
        _ready = true;
        SetBusy(false);

        // The device is read after the window appears, so the slow inventory query never delays
        // its opening.
        Loaded += async (_, _) => await CollectAsync();
    }

    // Work-Ankopplung: der Anschluss aus dem Nummernkreis des Gerätes wird einmal beim Start geprüft. Steht er, sucht
    // jede Eingabe im Artikelkennzeichen nach passenden Artikelstämmen und IT-Dokumenten; das fertige Label geht ans
    // Work zurück. Nichts davon behindert die Arbeit mit dem Explorer.
    private void InitWork(UserSettings settings)
    {
        _server = WorkClient.ConfiguredServer();
        WorkCard.Visibility = _server is null ? Visibility.Collapsed : Visibility.Visible;
        WorkUserBox.Text = settings.WorkUser ?? "";
        // A tick runs a single lookup; stopping first turns the repeating timer into a one-shot
        // until ScheduleLookup starts it again.
        _lookupTimer.Tick += async (_, _) =>
        {
            _lookupTimer.Stop();
            await LookupAsync();
        };
        ShowWorkState();
    }

    // Das gemerkte Token, aber nur für den Anschluss, für den es ausgestellt wurde: verschiebt jemand den Port im
    // Nummernkreis, liegt dort ein anderes Work, dem fremde Anmeldedaten nichts angehen.
    private string? WorkToken(UserSettings settings)
    {
        // A token is returned only if all four checks pass: a server is configured, a token is
        // stored, it was issued for this same server (compared case-insensitively) and it has not
        // expired.
        if (_server is null || string.IsNullOrEmpty(settings.WorkTokenProtected))
        {
            return null;
        }

        if (!string.Equals(settings.WorkEndpoint, _server, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A missing expiry counts as still valid; only a known time at or before now rejects the
        // token.
        if (settings.WorkTokenExpires is { } expires && expires <= DateTime.UtcNow)
        {
            return null;
        }

        try
        {
            // Decrypts with the current Windows account's DPAPI key; a damaged Base64 string or a
            // blob from another account gives null, which reads as logged out.
            return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(settings.WorkTokenProtected), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch (Exception x) when (x is System.Security.Cryptography.CryptographicException or FormatException)
        {
            return null;
        }
    }

    private WorkClient? Client(UserSettings settings)
    {
        var token = WorkToken(settings);
        var server = _server;
        // Without both a usable token and a server there is no client, and every caller treats
        // null as "do not talk to the server".
        return token is not null && server is not null ? new WorkClient(Http, server, token) : null;
    }

    private void ShowWorkState()
    {
        var t = DalsarioTexts.Instance;
        var settings = UserSettings.Load();
        // Settings are reloaded here, so the display reflects what login, logout or ForgetToken
        // has just saved.
        var loggedIn = WorkToken(settings) is not null;

        WorkLoginPanel.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
        WorkLogoutButton.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
        // Three states: logged in shows user, tenant (or the server when none) and the expiry
        // date; no token or a token for another server asks for login; a token for this server
        // that WorkToken still rejects is shown as expired.
        WorkState.Text = loggedIn
            ? t.Format("Inventur.Work.Angemeldet", settings.WorkUser ?? "?", settings.WorkMandant ?? _server ?? "",
                settings.WorkTokenExpires?.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "–")
            : string.IsNullOrEmpty(settings.WorkTokenProtected)
                || !string.Equals(settings.WorkEndpoint, _server, StringComparison.OrdinalIgnoreCase)
                ? t.Format("Inventur.Work.AnmeldenHinweis", _server ?? "")
                : t["Inventur.Work.Abgelaufen"];
    }

    private void WorkPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the password box acts like the login button.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            WorkLogin_Click(sender, e);
        }
    }

    // Anmeldung am Work mit Benutzer und Kennwort. Das Token bleibt hier, geschützt durch DPAPI unter dem
    // Windows-Konto.
    private async void WorkLogin_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        var user = WorkUserBox.Text.Trim();
        var endpoint = _server;
        // Without a configured server the login card is hidden, so nothing is sent.
        if (endpoint is null)
        {
            return;
        }

        if (user.Length == 0 || WorkPasswordBox.Password.Length == 0)
        {
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Inventur.Work.AnmeldeFehlerTitel"], t["Inventur.Work.Unvollstaendig"]);
            return;
        }

        WorkLoginButton.IsEnabled = false;
        try
        {
            // The app version is sent as major.minor.build; with no assembly version an empty
            // string goes instead.
            var version = typeof(InventoryWindow).Assembly.GetName().Version?.ToString(3) ?? "";
            var login = await WorkClient.LoginAsync(Http, endpoint, user, WorkPasswordBox.Password, Environment.MachineName, version, CancellationToken.None);

            // The token is saved together with the server it came from, so WorkToken can later
            // refuse it for any other server.
            var settings = UserSettings.Load();
            settings.WorkEndpoint = endpoint;
            settings.WorkUser = user;
            settings.WorkMandant = login.Mandant;
            settings.WorkTokenExpires = login.ExpiresAt;
            // The token is stored only as DPAPI ciphertext in Base64; the plain value stays in
            // memory and is never written.
            settings.WorkTokenProtected = Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(login.AccessToken), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            settings.Save();

            // The password box is cleared only after a successful login; on failure it keeps its
            // contents for another try.
            WorkPasswordBox.Clear();
            Notice.Visibility = Visibility.Collapsed;
            ShowWorkState();

            // Ein Artikel, der bereits stand, darf jetzt aufgelöst werden.
            _lookupKey = null;
            // Clearing _lookupKey first forces a new query even when the article has not changed
            // since the failed, logged-out attempt.
            await LookupAsync();
        }
        catch (Exception x) when (x is WorkException or HttpRequestException or TaskCanceledException or JsonException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Inventur.Work.AnmeldeFehlerTitel"], x.Message);
        }
        finally
        {
            // The button comes back in every case, including errors.
            WorkLoginButton.IsEnabled = true;
        }
    }

    private void WorkLogout_Click(object sender, RoutedEventArgs e)
    {
        var settings = UserSettings.Load();
        // Only the token and expiry are removed; server, user and tenant stay, so the user box
        // remains filled and ShowWorkState asks for a new login.
        settings.WorkTokenProtected = null;
        settings.WorkTokenExpires = null;
        settings.Save();
        // A previous answer must not remain shown once no session exists.
        _lookup = null;
        _lookupKey = null;
        ShowWorkState();
        ShowArticleHint();
    }

    // Das Trefferfeld rechnet bei jedem Tastendruck nach. Treffer, die zu einer älteren Eingabe kamen, dürfen aber
    // nicht als Antwort auf die neue stehen bleiben: sofort löschen und bis zur Ruhe halten.
    private void ScheduleLookup()
    {
        _lookupTimer.Stop();
        // Any request still running is abandoned, because its answer would belong to older input.
        _lookupCancel?.Cancel();

        // An empty or unparseable article drops the result without querying.
        if (Article is null)
        {
            _lookup = null;
            _lookupKey = null;
            ShowArticleHint();
            return;
        }

        // Zum selben Bereich zurück: der alte Treffer stimmt noch.
        if (_lookupKey == Article)
        {
            return;
        }

        // The old answer is cleared at once, so the hint shows "searching" instead of a result for
        // the previous input while the timer waits.
        _lookup = null;
        _lookupKey = null;
        ShowArticleHint();
        _lookupTimer.Start();
    }

    private async Task LookupAsync()
    {
        var t = DalsarioTexts.Instance;
        var number = Article;
        var client = Client(UserSettings.Load());
        // Without an article or a usable session only the hint is updated; ShowArticleHint then
        // says why nothing is searched.
        if (number is null || client is null)
        {
            ShowArticleHint();
            return;
        }

        _lookupCancel?.Cancel();
        // A fresh source per request; the previous one is cancelled so only this call's result can
        // be stored.
        var cancel = _lookupCancel = new CancellationTokenSource();
        ArticleHint.Text = t["Inventur.Work.Sucht"];

        try
        {
            // The server gets the display form of the article plus the device UUID when a report
            // exists.
            var found = await client.LookupAsync(ArticleCode.Display(number), _report?.SystemUuid, cancel.Token);
            // The answer is kept only if this request was not superseded and the box still holds
            // the same normalized article; e.g. typing on during the request discards it.
            if (cancel.IsCancellationRequested || number != Article)
            {
                return;
            }

            _lookup = found;
            _lookupKey = number;
            ShowArticleHint();
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // ein neuerer Vorgang löst den Text ab
        }
        catch (Exception x) when (x is WorkException or HttpRequestException or TaskCanceledException or JsonException)
        {
            // An error for input that is no longer current is not shown.
            if (number != Article)
            {
                return;
            }

            // Mit einem abgelaufenen Sitzungsschlüssel löst kein Anschlag mehr auf: das sagt das Work sonst jedem, der
            // nicht schreibt, und am Ende stehen zwei Wahrheiten nebeneinander.
            _lookup = null;
            _lookupKey = null;
            // When the server demands a new login, the stored token is dropped, the same step as
            // logging out.
            if (x is WorkException { LoginRequired: true })
            {
                ForgetToken();
            }

            ArticleHint.Text = t.Format("Inventur.Work.Fehler", x.Message);
        }
    }

    // Der Schlüssel ist nicht mehr zu benutzen: derselbe Schritt wie beim Abmelden.
    private void ForgetToken()
    {
        // Server, user and tenant stay saved; only the key and its expiry are removed before the
        // display is refreshed.
        var settings = UserSettings.Load();
        settings.WorkTokenProtected = null;
        settings.WorkTokenExpires = null;
        settings.Save();
        ShowWorkState();
    }

    private void ShowArticleHint()
    {
        // The checks run in order and the first that applies wins: empty box, invalid article, no
        // server, not logged in, no current result, no hits, hits.
        var t = DalsarioTexts.Instance;

        // Die Zeile sagt nur, was die Antwort des Servers bedeutet: Anfrage, Sichtprüfung und Nichtspeichern geschehen
        // rund um das Label und gehören nicht hierher.
        if (ArticleBox.Text.Trim().Length == 0)
        {
            ArticleHint.Text = t["Inventur.ArtikelHinweis"];
            return;
        }

        if (Article is not { } number)
        {
            ArticleHint.Text = t["Inventur.ArtikelUngueltig"];
            return;
        }

        if (_server is null)
        {
            ArticleHint.Text = t["Inventur.ArtikelHinweis"];
            return;
        }

        if (WorkToken(UserSettings.Load()) is null)
        {
            ArticleHint.Text = t["Inventur.Work.NichtAngemeldet"];
            return;
        }

        // A result for a different article counts as still searching; ScheduleLookup has already
        // started a new lookup for it.
        if (_lookup is null || _lookupKey != number)
        {
            ArticleHint.Text = t["Inventur.Work.Sucht"];
            return;
        }

        if (_lookup.Targets.Count == 0)
        {
            // With no hits, an extra hint is appended only when ArticleCode.IsGoodsCode rejects
            // the number.
            var checkHint = ArticleCode.IsGoodsCode(number) ? "" : " " + t["Inventur.Work.Pruefzeichen"];
            ArticleHint.Text = t["Inventur.Work.NichtGefunden"] + checkHint;
            return;
        }

        ArticleHint.Text = t.Format("Inventur.Work.Gefunden", Describe(_lookup.Targets));
    }

    /// <summary>
    /// Each target becomes one phrase, goods or IT document by Kind, with a missing detail left
    /// empty and a no-permission note for targets that cannot take attachments; phrases are joined
    /// by "; ".
    /// </summary>
    private static string Describe(IEnumerable<WorkTarget> targets)
    {
        var t = DalsarioTexts.Instance;
        return string.Join("; ", targets.Select(x =>
            (x.Kind == "goods"
                ? t.Format("Inventur.Work.Ware", x.Title, x.Detail ?? "")
                : t.Format("Inventur.Work.ITDoc", x.Title, x.Detail ?? "")) + (x.CanAttach ? "" : " " + t["Inventur.Work.KeinRecht"])));
    }

    // Was auf dem Label steht, geht auch ans Work zurück: das Papierformat als PDF und der Eintrag als JSON.
    private async Task SendToWorkAsync(InventoryRecord record, string doneText)
    {
        var t = DalsarioTexts.Instance;

        // A record without article has nothing to attach to and is left local without a message.
        if (record.Article is not { } number)
        {
            return;
        }

        var client = Client(UserSettings.Load());
        // Sending needs a session, a lookup result for exactly this record's article, and at least
        // one target that accepts attachments; otherwise the local success message stays as it is.
        if (client is null
            || _lookup is null
            || _lookupKey != number
            || !_lookup.Targets.Any(x => x.CanAttach))
        {
            return;
        }

        // Busy disables Print, Export and Refresh while the upload runs.
        SetBusy(true, t["Inventur.Work.Sendet"]);
        try
        {
            // The paper layout is sent regardless of which format was printed, together with the
            // record's export JSON, both named after the inventory number.
            var pdf = InventoryLabels.PaperPdf(record);
            var name = "Inventur " + record.Number;
            var result = await client.AttachAsync(
                ArticleCode.Display(number), record.Report.SystemUuid, record.Number,
                pdf, name + ".pdf", record.ToExportJson(), name + ".json", CancellationToken.None);

            // Problems reported by the server are appended to either message, separated by spaces.
            var rest = result.Problems.Count == 0 ? "" : " " + String.Join(" ", result.Problems);
            // At least one attached target counts as success; none turns the message into a
            // warning that still contains the local done text.
            if (result.Attached.Count > 0)
            {
                ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", t["Inventur.Work.GesendetTitel"],
                    doneText + " " + t.Format("Inventur.Work.Gesendet", Describe(result.Attached)) + rest);
            }
            else
            {
                ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Inventur.Work.SendeFehlerTitel"], doneText + rest);
            }
        }
        catch (Exception x) when (x is WorkException or HttpRequestException or TaskCanceledException or JsonException)
        {
            if (x is WorkException { LoginRequired: true })
            {
                ForgetToken();
            }

            // The done text stays in front, so the user still sees that printing or exporting
            // worked even though sending failed.
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Inventur.Work.SendeFehlerTitel"], doneText + " " + x.Message);
        }
        finally
        {
            SetBusy(false, t["Status.Bereit"]);
        }
    }

    /// <summary>
    /// An empty selection falls back to the first format, so callers always get a format.
    /// </summary>
    private InventoryLabelFormat Format => FormatBox.SelectedItem as InventoryLabelFormat ?? InventoryLabels.Formats[0];

    // Die eingegebene Artikelnummer: ab hier wird nicht mehr getastet, nur noch geprüft.
    private string? Article => Core.Inventory.ArticleCode.Normalize(ArticleBox.Text);

    /// <summary>
    /// Reads the device again; a stored record found for it replaces the article and operator
    /// boxes.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await CollectAsync();

    private async Task CollectAsync()
    {
        var t = DalsarioTexts.Instance;
        // Busy during the read keeps Print and Export from using a report that is being replaced.
        SetBusy(true, t["Inventur.Liest"]);
        try
        {
            // Die WMI-Abfrage läuft außerhalb des Fensters.
            _report = await Task.Run(() => InventoryCollector.CollectAsync(TimeProvider.System, CancellationToken.None));

            // Ein bereits eingetragenes Gerät liest sein Label nach: Änderungen kommen dazu, nicht daneben.
            var uuid = _report.SystemUuid;
            // Without a UUID there is no match and the device is treated as new; with several
            // stored records for the same UUID, the last one in the store wins.
            _record = uuid is null ? null : _store.Load()
                .LastOrDefault(r => string.Equals(r.Report.SystemUuid, uuid, StringComparison.OrdinalIgnoreCase));
            if (_record is not null)
            {
                // Filling the boxes here must not start lookups or previews midway; ShowReport and
                // ScheduleLookup below run once the values are set.
                _ready = false;
                ArticleBox.Text = _record.Article is { } a ? Core.Inventory.ArticleCode.Display(a) : "";
                if (_record.Operator is { } o)
                {
                    // A stored record without operator keeps whatever the box already holds.
                    OperatorBox.Text = o;
                }
                _ready = true;
            }

            ShowReport(_report);
            SetBusy(false, t["Status.Bereit"]);

            // Der Artikel stand vielleicht schon im Eingabefeld (Wiedereinlesen, Eintrag wählen): gleich nachschauen.
            _lookupKey = null;
            ScheduleLookup();
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or System.Management.ManagementException or InvalidOperationException)
        {
            SetBusy(false, t["Status.Bereit"]);
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Inventur.FehlerTitel"], x.Message);
        }
    }

    private void ShowReport(InventoryReport report)
    {
        var t = DalsarioTexts.Instance;
        ShowDetails(report);

        // Any findings are listed in one warning, each mapped to its own text; none hides a
        // previous notice.
        var findings = InventoryStatus.Findings(report);
        if (findings.Count > 0)
        {
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung",
                t["Inventur.AuffaelligTitel"],
                string.Join(" · ", findings.Select(f => t["Inventur.Band." + f])));
        }
        else
        {
            Notice.Visibility = Visibility.Collapsed;
        }

        UpdatePreview();
    }

    // Die Tabelle im Tonfall des Wipe-Fensters: je eine Gruppe mit Überzeile und den Angaben darunter.
    private void ShowDetails(InventoryReport report)
    {
        DeviceTitle.Text = report.Hardware?.Product ?? report.Host;
        // Rows, columns and children are all rebuilt from scratch, so a new report never keeps
        // rows of the previous one.
        DetailsGrid.Children.Clear();
        DetailsGrid.RowDefinitions.Clear();
        DetailsGrid.ColumnDefinitions.Clear();
        // A fixed 190-unit column for names, the rest of the width for values.
        DetailsGrid.ColumnDefinitions.Add(new() { Width = new GridLength(190) });
        DetailsGrid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        foreach (var section in InventorySections.Build(report))
        {
            // Each heading and each detail line gets its own auto-height row; Add places elements
            // into the newest row.
            DetailsGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var heading = new TextBlock
            {
                Text = section.Title,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, DetailsGrid.RowDefinitions.Count > 1 ? 14 : 0, 0, 4),
            };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Akzent");
            // The heading spans both columns.
            Add(heading, span: 2);

            foreach (var row in section.Rows)
            {
                DetailsGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });

                var name = new TextBlock
                {
                    Text = row.Name,
                    Margin = new Thickness(12, 2, 8, 2),
                    TextWrapping = TextWrapping.Wrap,
                };
                name.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Gedimmt");
                Add(name);

                // The row's tone picks a color resource; any other tone uses plain text color.
                var tone = row.Tone switch
                {
                    DetailTone.Bad => "Dalsario.Fehler",
                    DetailTone.Warning => "Dalsario.Warnung",
                    DetailTone.Good => "Dalsario.Erfolg",
                    _ => "Dalsario.Text",
                };
                // Ein einfaches Textfeld ohne Rahmen, ohne Innenabstand und ohne Vorgabe-Stil leuchtet
                // fertig vorbereitet: lesbar und auswählbar wie die Angaben im Wipe-Fenster, aber ohne den
                // Kasten, in den WPF jedes Textfeld zeichnet.
                FrameworkElement value = row.Copy
                    ? new TextBox
                    {
                        Text = row.Value,
                        IsReadOnly = true,
                        Style = null,
                        Template = SelectableTemplate,
                        BorderThickness = new Thickness(0),
                        Background = System.Windows.Media.Brushes.Transparent,
                        Padding = new Thickness(0),
                        Margin = new Thickness(0, 2, 0, 2),
                        TextWrapping = TextWrapping.Wrap,
                    }
                    : new TextBlock { Text = row.Value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
                // A text box takes its color through the Control property, a text block through
                // its own, so each needs the matching property.
                if (value is TextBox valueBox)
                {
                    valueBox.SetResourceReference(Control.ForegroundProperty, tone);
                }
                else
                {
                    value.SetResourceReference(TextBlock.ForegroundProperty, tone);
                }
                if (row.Strong)
                {
                    if (value is TextBlock strongText)
                    {
                        strongText.FontWeight = FontWeights.SemiBold;
                    }
                    else
                    {
                        ((TextBox)value).FontWeight = FontWeights.SemiBold;
                    }
                }
                Add(value, 1);
            }
        }

        // Puts the element into the last row added, at the given column and span.
        void Add(UIElement element, int column = 0, int span = 1)
        {
            Grid.SetRow(element, DetailsGrid.RowDefinitions.Count - 1);
            Grid.SetColumn(element, column);
            Grid.SetColumnSpan(element, span);
            DetailsGrid.Children.Add(element);
        }
    }

    // Eine Vorlage nur mit dem Inhaltsbereich: das Textfeld bleibt auswählbar, zeichnet aber weder Rahmen noch
    // Bildlaufleisten.
    private static readonly ControlTemplate SelectableTemplate = CreateSelectableTemplate();

    private static ControlTemplate CreateSelectableTemplate()
    {
        // A TextBox looks for the part named PART_ContentHost to host its text, so the template
        // keeps selection and editing behavior with nothing else drawn.
        var scroller = new FrameworkElementFactory(typeof(ScrollViewer))
        {
            Name = "PART_ContentHost",
        };
        scroller.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        scroller.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        var template = new ControlTemplate(typeof(TextBox)) { VisualTree = scroller };
        // Sealing makes the shared static template read-only, so every copy row can use the same
        // instance.
        template.Seal();
        return template;
    }

    private void Format_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }

        // A format change picks a printer suited to it, passing the current choice so it can be
        // kept.
        PrinterBox.SelectedItem = WipeLabels.PrinterFor(Format.AsWipeFormat, _printers, PrinterBox.SelectedItem as string);
        UpdatePreview();
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }

        // Shared by the inputs that affect the label: article changes may need a lookup, and every
        // change redraws the preview.
        ScheduleLookup();
        UpdatePreview();
    }

    // Der Eintrag, der Druck und Export füht: der bestehende mit seiner Nummer oder der neue.
    private InventoryRecord? Draft()
    {
        // Without a report there is nothing to draft; UpdatePreview then clears the preview.
        if (_report is null)
        {
            return null;
        }

        var op = OperatorBox.Text.Trim();
        // An operator of only spaces is stored as null.
        var operatorName = op.Length > 0 ? op : null;
        if (_record is not null)
        {
            // An existing record keeps its number and other fields; only article, operator, status
            // and report are replaced by the current values.
            return _record with
            {
                Article = Article,
                Operator = operatorName,
                Status = InventoryStatus.Of(_report), // nachgelesenes Gerät: aktueller Prüfstand
                Report = _report,
            };
        }

        var now = DateTimeOffset.Now;
        // A new device gets a preview number from the stored records, this workstation's letter
        // and the current time.
        return new InventoryRecord(
            InventoryNumbers.Next(_store.Load(), new Workstation(Workstation.DefaultPath).Letter, now),
            now, Article, operatorName,
            InventoryStatus.Of(_report), _report);
    }

    private void UpdatePreview()
    {
        var t = DalsarioTexts.Instance;
        var draft = Draft();
        // The number line says whether the number is new or the existing one, and stays empty
        // without a report.
        NumberText.Text = draft is null ? ""
            : _record is null ? t.Format("Inventur.NummerNeu", draft.Number) : t.Format("Inventur.NummerVorhanden", draft.Number);

        if (draft is null)
        {
            PreviewHost.Child = null;
            return;
        }

        var format = Format;
        // Paper formats preview the first page of their document; label formats preview the label
        // itself.
        FrameworkElement label = format.OnPaper
            ? InventoryLabels.PaperDocument(format, draft).Pages[0].Child
            : InventoryLabels.Label(draft, format, false);
        PreviewText.Text = format.OnPaper
            ? t["Inventur.Falten"]
            : t["Inventur.Vorschau"];
        PreviewHost.Child = Snapshot(label);
    }

    // Das Label für die Ansicht auf ein Bild gerendert: die Ansicht zeigt genau, was der Drucker hinterläßt, und
    // eine skalierte Ansicht malt neben den Rand. Gerendert wird auf weißem Grund, weil die Ansicht dahinter nicht
    // weiß ist: ein transparentes Bild würde den Rand und die eingefärbte Markierung schlucken.
    private static Image Snapshot(FrameworkElement visual)
    {
        // Rendering at 192 dpi into twice the pixel size keeps the preview sharp: a 300×200 label
        // becomes a 600×400 bitmap that still displays at 300×200.
        var bitmap = new RenderTargetBitmap(
            (int)(visual.Width * 2), (int)(visual.Height * 2), 192, 192, PixelFormats.Pbgra32);
        var backing = new System.Windows.Media.DrawingVisual();
        using (var context = backing.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, visual.Width, visual.Height));
        }
        // The white rectangle is rendered first, so the label is drawn on top of it.
        bitmap.Render(backing);
        bitmap.Render(visual);
        // Freezing makes the bitmap unchangeable, so the image can use it without further updates.
        bitmap.Freeze();
        return new Image { Source = bitmap, Width = visual.Width, Height = visual.Height };
    }

    // Speichert den Eintrag und merkt sich Einstellungen und Format. Ein noch nicht eingetragenes Gerät
    // bekommt hier erst seine Nummer.
    private InventoryRecord Save()
    {
        // Callers check _report first, so Draft cannot be null here.
        var draft = Draft()!;
        if (_record is null)
        {
            // A new device gets its number from the store here; Draft's number was only for
            // display.
            _record = _store.Add(draft.Report, draft.Article, draft.Operator,
                new Workstation(Workstation.DefaultPath).Letter, DateTimeOffset.Now);
        }
        else
        {
            _record = draft;
            // An existing record is replaced with the current draft, keeping its number.
            _store.Update(_record);
        }
        var settings = UserSettings.Load();
        // An empty operator does not erase the remembered operator.
        if (draft.Operator is { } op)
        {
            settings.WipeOperator = op;
        }
        settings.InventoryLabelFormat = Format.Key;
        if (PrinterBox.SelectedItem is string printerName)
        {
            settings.InventoryPrinter = printerName;
        }
        settings.Save();
        // The preview now shows the stored record and its number as existing.
        UpdatePreview();
        return _record;
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        // Ignored without a report or while another action runs.
        if (_report is null || _busy)
        {
            return;
        }
        // Without a selected printer nothing is saved or printed.
        if (PrinterBox.SelectedItem is not string printer)
        {
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Loeschen.Etikett.FehlerTitel"], t["Loeschen.Fehler.KeinDrucker"]);
            return;
        }
        if (!CheckArticle())
        {
            return;
        }
        try
        {
            // The record is saved before printing, so it stays stored even if the printer then
            // fails.
            var record = Save();
            InventoryLabels.Print(printer, Format, record);
            var doneText = t.Format("Inventur.Gedruckt", record.Number);
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", t["Inventur.GedrucktTitel"], doneText);
            // Sending starts only after a successful print and reports its own outcome on top of
            // the done text.
            await SendToWorkAsync(record, doneText);
        }
        catch (Exception x) when (x is System.Printing.PrintSystemException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Loeschen.Etikett.FehlerTitel"], x.Message);
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        if (_report is null || _busy || !CheckArticle())
        {
            return;
        }

        // The draft number names the file; the device serial number is preferred, the host name
        // used when there is none.
        var draft = Draft()!;
        var dialog = new SaveFileDialog
        {
            Title = t["Inventur.ExportTitel"],
            Filter = t["Inventur.ExportFilter"] + "|*.json",
            FileName = $"Inventur {draft.Number} {Safe(_report.Hardware?.SerialNumber ?? _report.Host)}.json",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // Cancelling the dialog returns before anything is saved.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // Saving comes first, so the file holds the record as it was just stored.
            var record = Save();
            File.WriteAllText(dialog.FileName, record.ToExportJson());
            var doneText = t.Format("Inventur.Exportiert", record.Number, dialog.FileName);
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", t["Inventur.ExportiertTitel"], doneText);
            await SendToWorkAsync(record, doneText);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Inventur.ExportFehlerTitel"], x.Message);
        }
    }

    /// <summary>
    /// Each character not allowed in file names becomes an underscore; on Windows, "AB/12:3"
    /// becomes "AB_12_3".
    /// </summary>
    private static string Safe(string name)
        => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    private bool CheckArticle()
    {
        // An empty article is allowed; only text that cannot be normalized blocks, shows a warning
        // and puts focus back into the box.
        if (ArticleBox.Text.Trim().Length > 0 && Article is null)
        {
            var t = DalsarioTexts.Instance;
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", t["Inventur.ArtikelTitel"], t["Inventur.ArtikelUngueltig"]);
            ArticleBox.Focus();
            return false;
        }
        return true;
    }

    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        StatusProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // A null status leaves the current status text unchanged.
        if (status is not null)
        {
            StatusText.Text = status;
        }
        RefreshButton.IsEnabled = !busy;
        // Print and Export need both an idle window and a report.
        PrintButton.IsEnabled = ExportButton.IsEnabled = !busy && _report is not null;
    }

    private void ShowNotice(string style, string symbol, string title, string text)
    {
        // Style and symbol are resource keys; the notice looks them up so every caller only names
        // a severity.
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
    }
}
