/*
 * Edits a text file on a remote device in an AvalonEdit editor window. Once the window is shown,
 * LoadAsync fetches a session through the session delegate, reads the file, decodes it into a
 * TextFile and keeps the returned entry as the baseline. SaveAsync encodes the text with that same
 * TextFile, compares a fresh stat with the baseline before writing, and then makes the entry
 * returned by the write the new baseline. The undo stack's original-file mark is the one measure
 * of "modified" behind the title dot, the Save, Reload and Close prompts. _busy is set during load
 * and save, and the find and replace bar runs plain string searches over the whole text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Search;
using Microsoft.Win32;
using Dalsario.Design;
using DALSARIO.Explorer.Core.Remote;

namespace DALSARIO.Explorer.Remote;

/// <summary>
/// Editor fuer eine Textdatei auf einem entfernten Geraet.
/// </summary>
public partial class EditorWindow : Window
{
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes is passed to ReadAllAsync as the read limit; the too-large
    /// message divides it back to 8.
    /// </summary>
    private const int MaximumBytes = 8 * 1024 * 1024;

    private readonly RemoteConnection _connection;
    private readonly string _path;
    /// <summary>
    /// Called again for every load and save; a null result means no usable connection.
    /// </summary>
    private readonly Func<Task<RemoteSession?>> _session;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Asked at each save rather than once, so a permission withdrawn after opening still blocks
    /// writing.
    /// </summary>
    private readonly Func<bool> _changesAllowed;

    /// <summary>
    /// Null until a load has decoded the bytes as text; while null, IsModified is false, Save is
    /// disabled and SaveAsync refuses.
    /// </summary>
    private TextFile? _file;
    /// <summary>
    /// Metadata of the file as last read or written by this window; SaveAsync compares ModifiedAt
    /// and Size against it to spot changes made elsewhere.
    /// </summary>
    private RemoteEntry? _baseline;

    /// <summary>
    /// True while a load or save runs; SaveAsync refuses to start, and ShowState leaves the
    /// progress text in the status bar alone.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// When true, OnClosing lets the window close without asking about unsaved text.
    /// </summary>
    private bool _closeConfirmed;

    /// <param name="changesAllowed">
    /// Ob der Bediener, vor dessen Fenster der Editor geoeffnet wurde, Aenderungen melden darf.
    /// Wird beim Speichern ueberprueft, weil die Freigabe waehrend der gesamten Bearbeitung
    /// wegfallen kann.
    /// </param>
    public EditorWindow(
        RemoteConnection connection, string path,
        Func<Task<RemoteSession?>> session, TimeProvider clock, Func<bool> changesAllowed)
    {
        _changesAllowed = changesAllowed;
        _connection = connection;
        _path = path;
        _session = session;
        _clock = clock;

        InitializeComponent();

        Heading.Text = RemotePath.Name(path);
        PathText.Text = connection.Address + ":" + path;

        Editor.Options.ConvertTabsToSpaces = false;
        Editor.Options.HighlightCurrentLine = true;
        SearchPanel.Install(Editor);

        Editor.TextChanged += (_, _) => ShowState();
        Editor.TextArea.Caret.PositionChanged += (_, _) => ShowPosition();

        Closing += OnClosing;

        // Folgt dem Umschalten zwischen Hell und Dunkel, sonst bliebe die Faerbung tagsueber weiss.
        DalsarioTheme.Changed += OnThemeChanged;
        // Unsubscribes on close, since the theme event is reached through the type and would
        // otherwise keep calling into a closed window.
        Closed += (_, _) => DalsarioTheme.Changed -= OnThemeChanged;

        // Der Inhalt wird erst nach dem ersten Anzeigen geladen, damit das Fenster sofort erscheint.
        Loaded += async (_, _) =>
        {
            if (!IsSnapshot)
                await LoadAsync();
        };

        // With _file still null this shows a title without the dot, an empty status and format
        // text, and a disabled Save button.
        ShowState();
    }

    public string RemotePathOf => _path;
    public string ConnectionId => _connection.Id;
    /// <summary>
    /// Compares against the point marked as original, so undoing back to the loaded or saved text
    /// counts as unchanged again.
    /// </summary>
    public bool IsModified => _file is not null && !Editor.Document.UndoStack.IsOriginalFile;

    // ------------------------------------------------------------------ Laden und Speichern

    /// <summary>Schliesst das Fenster ohne Nachfrage.</summary>
    public void CloseWithoutAsking()
    {
        // Set before Close so that OnClosing returns at once and unsaved text is dropped.
        _closeConfirmed = true;
        Close();
    }

    private async Task LoadAsync()
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        _busy = true;
        StatusText.Text = t.Format("Editor.Laedt", _connection.Address);

        try
        {
            // A null session shows a notice and returns; the finally block still clears _busy and
            // refreshes the display.
            RemoteSession? session = await _session();
            if (session is null)
            {
                ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler",
                    t["Editor.NichtVerbundenTitel"], t["Editor.NichtVerbunden"]);
                return;
            }

            (byte[] bytes, RemoteEntry entry) = await session.ReadAllAsync(_path, MaximumBytes, CancellationToken.None);
            // Null means the bytes are not taken as text; _file and the shown text then keep their
            // earlier state, and the read-only editor disables Save.
            TextFile? file = TextFile.Decode(bytes);

            if (file is null)
            {
                // Nur lesen, damit der Bediener die Datei nicht aus Versehen durch das
                // Speichern kaputt macht.
                Editor.IsReadOnly = true;
                ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler",
                    t["Editor.BinaerTitel"], t["Editor.Binaer"]);
                return;
            }

            // Keeps the detected encoding and line ending for saving and for the status bar.
            _file = file;
            _baseline = entry;
            // An earlier failed load left the editor read-only.
            Editor.IsReadOnly = false;
            // Setting Text records an undo step, which is why the stack is cleared below;
            // otherwise Undo could also step back into text from an earlier load.
            Editor.Text = file.Text;
            // Must follow setting the text, because the highlighting is chosen from the content as
            // well as from the name.
            ApplyHighlighting();

            // Die erste Fassung ist der Ausgangspunkt, sonst gilt die Datei direkt nach dem
            // Oeffnen als geaendert.
            Editor.Document.UndoStack.ClearAll();
            Editor.Document.UndoStack.MarkAsOriginalFile();
            Editor.ScrollToHome();
            Editor.Focus();
            HideNotice();
        }
        catch (RemoteException ex)
        {
            Editor.IsReadOnly = true;
            // TooLarge reports the limit in megabytes; every other error goes through the shared
            // message text of the main window.
            string text = ex.Error == RemoteError.TooLarge
                ? t.Format("Editor.ZuGross", MaximumBytes / (1024 * 1024))
                : MainWindow.RemoteMessage(ex, _connection);
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Editor.LadenFehlerTitel"], text);
        }
        finally
        {
            // Runs on every path, so the title, Save button and status always reflect the outcome.
            _busy = false;
            ShowState();
        }
    }

    /// <returns>true, wenn die Datei geschrieben ist und geschlossen werden kann.</returns>
    private async Task<bool> SaveAsync()
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        // Returning false keeps SaveAndCloseAsync from closing the window.
        if (_file is null || _baseline is null || _busy)
            return false;

        // Ohne Aenderung gibt es nichts zu schreiben.
        if (!IsModified)
            return true;

        if (!_changesAllowed())
        {
            ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung",
                t["Aendern.GesperrtTitel"], t["Aendern.GesperrtFenster"]);
            return false;
        }

        // Read once: this same string is encoded, written and afterwards compared with the editor
        // to detect typing during the write.
        string text = Editor.Text;
        // Text typed since loading may hold characters the detected encoding cannot represent; the
        // save stops before anything is sent.
        if (!_file.CanEncode(text))
        {
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler",
                t["Editor.KodierungTitel"], t["Editor.Kodierung"]);
            return false;
        }

        _busy = true;
        StatusText.Text = t["Editor.Speichert"];

        try
        {
            RemoteSession? session = await _session();
            // Returns without a notice; the finally block still resets _busy.
            if (session is null)
                return false;

            // Hat ein anderer Zugriff die Datei in der Zwischenzeit geaendert (Zeitpunkt oder
            // Groesse), wird nicht ohne Rueckfrage ueberschrieben.
            RemoteEntry current = await session.StatAsync(_path, CancellationToken.None);
            // Example: the baseline says 120 bytes and the stat now says 130, so the user is
            // asked; the check goes by these two values only.
            if (current.ModifiedAt != _baseline.ModifiedAt || current.Size != _baseline.Size)
            {
                string message = t.Format("Netz.KonfliktFrage",
                    RemotePath.Name(_path), _connection.Address,
                    current.ModifiedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));

                // No is the default, and any answer other than Yes, including closing the box,
                // aborts the save.
                if (MessageBox.Show(this, message, t["Netz.KonfliktTitel"],
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                    != MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            RemoteEntry written = await session.WriteAllAsync(_path, _file.Encode(text), CancellationToken.None);
            // The next save then compares against this window's own write, so it is not mistaken
            // for a foreign change.
            _baseline = written;

            // After a successful write, the text counts as unchanged if it is still the written
            // one. This clears the dot in the title and lets the window close without asking; what
            // was typed during the write stays a change.
            if (Editor.Text == text)
                Editor.Document.UndoStack.MarkAsOriginalFile();
            ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg",
                t["Editor.GespeichertTitel"],
                t.Format("Editor.Gespeichert", _connection.Address,
                    _clock.GetLocalNow().ToString("T", CultureInfo.CurrentCulture)));
            return true;
        }
        catch (RemoteException ex)
        {
            // On a failed write the baseline is still the earlier entry, so the message shows the
            // permissions and owner last seen, next to the connection's user.
            string errorText = ex.Error == RemoteError.AccessDenied
                ? t.Format("Editor.KeinSchreibrecht", _baseline.Permissions, _baseline.UserId, _connection.User)
                : MainWindow.RemoteMessage(ex, _connection);
            ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", t["Editor.NichtGespeichertTitel"], errorText);
            return false;
        }
        finally
        {
            _busy = false;
            ShowState();
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveAsync();

    private async void Reload_Click(object sender, RoutedEventArgs e)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        // Asks only when there are unsaved changes, with No as the default; reloading replaces the
        // text and the undo history.
        if (IsModified && MessageBox.Show(this, t["Editor.NeuLadenFrage"], t["Editor.NeuLadenTitel"],
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        await LoadAsync();
    }

    // ------------------------------------------------------------------ Schliessen

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Nothing to lose when closing was confirmed or the text is unchanged.
        if (_closeConfirmed || !IsModified)
            return;

        DalsarioTexts t = DalsarioTexts.Instance;
        MessageBoxResult answer = MessageBox.Show(this,
            t.Format("Editor.SchliessenFrage", RemotePath.Name(_path)), t["Editor.SchliessenTitel"],
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);

        // No discards the changes and lets the close go ahead.
        if (answer == MessageBoxResult.No)
            return;

        // Cancel and Yes both keep the window open; Yes starts a save that closes the window
        // itself afterwards, because this handler cannot wait for it.
        e.Cancel = true;
        if (answer == MessageBoxResult.Yes)
            _ = SaveAndCloseAsync();
    }

    private async Task SaveAndCloseAsync()
    {
        if (!await SaveAsync())
            return;

        // Set before Close so that OnClosing returns at once instead of asking a second time,
        // unless text was typed while the file was being written.
        _closeConfirmed = !IsModified;
        Close();
    }

    // ------------------------------------------------------------------ Tasten und Leiste

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Exact equality, so Ctrl+Shift+S or Ctrl+Alt+G do not match.
        bool control = Keyboard.Modifiers == ModifierKeys.Control;

        if (control && e.Key == Key.S)
        {
            // Asynchron, damit das Fenster waehrend des Schreibens bedienbar bleibt.
            _ = SaveAsync();
            e.Handled = true;
        }
        else if (control && e.Key == Key.H)
        {
            ShowReplace();
            e.Handled = true;
        }
        else if (control && e.Key == Key.G)
        {
            GoToBox.Focus();
            GoToBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.F5)
        {
            // F5 ignores modifiers and goes through the same prompt as the Reload button.
            Reload_Click(sender, e);
            e.Handled = true;
        }
    }

    private void Find_Click(object sender, RoutedEventArgs e)
    {
        Editor.Focus();
        // Opens the AvalonEdit search panel installed in the constructor.
        ApplicationCommands.Find.Execute(null, Editor.TextArea);
    }

    private void ReplaceToggle_Click(object sender, RoutedEventArgs e) => ShowReplace();

    private void ShowReplace()
    {
        ReplaceBar.Visibility = Visibility.Visible;

        // Eine kurze, einzeilige Auswahl gehoert ins Suchfeld, eine lange Auswahl nicht.
        if (Editor.SelectionLength is > 0 and < 200 && !Editor.SelectedText.Contains('\n'))
            FindBox.Text = Editor.SelectedText;

        FindBox.Focus();
        FindBox.SelectAll();
    }

    private void FindBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            FindNext();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            ReplaceBar.Visibility = Visibility.Collapsed;
            Editor.Focus();
            e.Handled = true;
        }
    }

    private void FindNext_Click(object sender, RoutedEventArgs e) => FindNext();

    /// <summary>
    /// Checked means case-sensitive; both variants compare ordinally without culture rules.
    /// </summary>
    private StringComparison Comparison =>
        CaseBox.IsChecked == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    private bool FindNext()
    {
        string needle = FindBox.Text;
        if (needle.Length == 0)
            return false;

        string haystack = Editor.Text;
        // Starts behind the current selection, and a hit is selected, so repeated calls walk
        // forward. Example: in "abab" with "ab" selected at 0, the search starts at 2 and finds 2;
        // the next starts at 4, finds nothing and wraps to 0.
        int from = Editor.SelectionStart + Editor.SelectionLength;
        // Math.Min keeps the start index inside the text.
        int found = haystack.IndexOf(needle, Math.Min(from, haystack.Length), Comparison);

        // Nichts mehr dahinter: wieder von vorn suchen.
        if (found < 0)
            found = haystack.IndexOf(needle, 0, Comparison);

        if (found < 0)
        {
            StatusText.Text = DalsarioTexts.Instance.Format("Editor.NichtGefunden", needle);
            return false;
        }

        Editor.Select(found, needle.Length);
        Editor.ScrollTo(Editor.Document.GetLineByOffset(found).LineNumber, 0);
        return true;
    }

    private void ReplaceOne_Click(object sender, RoutedEventArgs e)
    {
        if (Editor.IsReadOnly)
            return;

        // Replaces only when the selection equals the search text under the same comparison, so
        // the first click on a fresh search just finds.
        if (Editor.SelectionLength > 0 && string.Equals(Editor.SelectedText, FindBox.Text, Comparison))
            Editor.Document.Replace(Editor.SelectionStart, Editor.SelectionLength, ReplaceBox.Text);

        FindNext();
    }

    private void ReplaceAll_Click(object sender, RoutedEventArgs e)
    {
        string needle = FindBox.Text;
        if (needle.Length == 0 || Editor.IsReadOnly)
            return;

        // Rueckwaerts, damit die noch nicht ersetzten Stellen ihre Position behalten.
        string haystack = Editor.Text;
        var found = new List<int>();
        // Matches do not overlap: in "aaa" with "aa" only offset 0 is found, because the search
        // continues at 2.
        int at = haystack.IndexOf(needle, Comparison);
        while (at >= 0)
        {
            found.Add(at);
            at = haystack.IndexOf(needle, at + needle.Length, Comparison);
        }

        // Groups all replacements into one document update, so a single Undo reverts them
        // together.
        Editor.Document.BeginUpdate();
        try
        {
            for (int i = found.Count - 1; i >= 0; i--)
                Editor.Document.Replace(found[i], needle.Length, ReplaceBox.Text);
        }
        finally
        {
            Editor.Document.EndUpdate();
        }

        // Also reports a count of zero when nothing matched.
        StatusText.Text = DalsarioTexts.Instance.Format("Editor.Ersetzt", found.Count);
    }

    private void GoToBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        // NumberStyles.None accepts digits only; signs, spaces or other text leave the caret where
        // it is.
        if (!int.TryParse(GoToBox.Text, NumberStyles.None, CultureInfo.CurrentCulture, out int line))
            return;

        line = Math.Clamp(line, 1, Editor.Document.LineCount);
        Editor.TextArea.Caret.Line = line;
        Editor.TextArea.Caret.Column = 1;
        Editor.ScrollTo(line, 1);
        Editor.Focus();
    }

    private void WrapBox_Click(object sender, RoutedEventArgs e) =>
        Editor.WordWrap = WrapBox.IsChecked == true;

    // ------------------------------------------------------------------ Anzeige

    private void OnThemeChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(new Action(ApplyHighlighting));

    private void ApplyHighlighting()
    {
        // Depends on the name, the text and the current theme, so it is rerun after each load and
        // theme switch.
        Editor.SyntaxHighlighting = EditorHighlighting.For(RemotePath.Name(_path), Editor.Text, DalsarioTheme.IsDark);
    }

    private void ShowState()
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        string name = RemotePath.Name(_path);

        // Ueblich in Editoren: ein Punkt vor dem Dateinamen im Titel zeigt die ungesicherte Aenderung.
        Title = t.Format("Editor.Fenstertitel", (IsModified ? "● " : "") + name, _connection.Name);

        // Enabled only with a decoded file and a writable editor; a failed load turns it off
        // through IsReadOnly.
        SaveButton.IsEnabled = _file is not null && !Editor.IsReadOnly;
        if (!_busy)
            StatusText.Text = _file is null ? "" : IsModified ? t["Editor.Geaendert"] : t["Editor.Unveraendert"];

        // The encoding and line ending of the file select the text keys shown in the status bar.
        FormatText.Text = _file is null ? "" :
            $"{t["Editor.Kodierung." + _file.Encoding]} · {t["Editor.Zeilenende." + _file.LineEnding]}";
        ShowPosition();
    }

    private void ShowPosition()
    {
        Caret caret = Editor.TextArea.Caret;
        // Shows line, column and total line count; refreshed on every caret move and every
        // ShowState.
        PositionText.Text = DalsarioTexts.Instance.Format("Editor.Position", caret.Line, caret.Column,
            Editor.Document.LineCount);
    }

    private void ShowNotice(string style, string symbol, string title, string text)
    {
        // Style and symbol are resource keys, so one notice area serves errors, warnings and
        // success messages.
        Notice.Style = (Style)FindResource(style);
        NoticeSymbol.Text = (string)FindResource(symbol);
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only a successful load hides the notice; warnings and the success message after saving stay
    /// until then.
    /// </summary>
    private void HideNotice() => Notice.Visibility = Visibility.Collapsed;

    private static bool IsSnapshot => false;
}
