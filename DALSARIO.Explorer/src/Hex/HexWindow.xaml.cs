/*
 * Shows the bytes of a file, partition or disk through a HexDocument that is drawn by the view
 * control, and lets the user edit them. The source always opens read-only first. Turning on
 * editing reopens it writable and replaces _document, and turning it off reopens it read-only. A
 * background search shares one cancellation source with the Find command, so a second request
 * cancels the running one. Saving a device first asks for confirmation and backs up the old
 * sectors to BackupFolder, and closing with pending changes asks whether to save.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DALSARIO.Explorer.Core.FileSystem;
using DALSARIO.Explorer.Core.Hex;
using DALSARIO.Explorer.Core.Storage;
using Dalsario.Design;
using WpfWindow = System.Windows.Window;

namespace DALSARIO.Explorer.Hex;

/// <summary>Zeigt die Bytes einer Datei oder eines Datenträgers als Hex-Dump und ändert sie.</summary>
public partial class HexWindow : WpfWindow
{
	/// <summary>
	/// These commands are handled by the *_Executed and *_CanExecute methods below. ShowState calls
	/// InvalidateRequerySuggested, so Save and Undo are re-evaluated after each cursor or content
	/// change.
	/// </summary>
	public static readonly RoutedCommand SaveCommand = new();
	public static readonly RoutedCommand UndoCommand = new();
	public static readonly RoutedCommand FindNextCommand = new();
	public static readonly RoutedCommand FocusSearchCommand = new();
	public static readonly RoutedCommand FocusGoToCommand = new();

	/// <summary>
	/// _target stays fixed for the window's lifetime, while _document is replaced on every Reopen,
	/// so code must not hold on to an old document.
	/// </summary>
	private readonly HexTarget _target;
	private HexDocument _document;
	/// <summary>
	/// Non-null only while a search runs; FindNextAsync uses it both as the running flag and to
	/// cancel.
	/// </summary>
	private CancellationTokenSource? _searchCts;

	/// <summary>Der Ordner, in dem die Sicherung der alten Sektoren liegt.</summary>
	public static string BackupFolder => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALSARIO", "Explorer", "Sektorsicherung");

	public HexWindow(HexTarget target)
	{
		_target = target;
		_document = new HexDocument(target.Open(false));

		InitializeComponent();
		View.ScrollBar = Scroll;
		View.StateChanged += (_, _) => ShowState();
		View.Open(_document);

		DalsarioTexts.Instance.Changed += OnLanguageChanged;
		// Unsubscribing keeps the shared text instance from holding this window through its event.
		// A running search is cancelled before the current document is disposed.
		Closed += (_, _) =>
		{
			DalsarioTexts.Instance.Changed -= OnLanguageChanged;
			_searchCts?.Cancel();
			_document.Dispose();
		};
		Loaded += (_, _) => View.Focus();

		ShowTexts();
	}

	/// <summary>Eine Partition und ein physischer Datenträger sind Sektorgeräte.</summary>
	private bool IsDevice => _target.Kind is ByteSourceKind.Partition or ByteSourceKind.Disk;

	private void OnLanguageChanged(object? sender, EventArgs e) => ShowTexts();

	private void ShowTexts()
	{
		DalsarioTexts texts = DalsarioTexts.Instance;
		Title = texts.Format("Hex.Fenstertitel", _target.Title);
		Heading.Text = _target.Title;
		string size = ByteSize.Format(_document.Length, CultureInfo.CurrentCulture);
		// For a device of 1,048,576 bytes with 512-byte sectors, the intro shows 2048 sectors.
		// Length / SectorSize truncates any partial trailing sector.
		Intro.Text = IsDevice
			? texts.Format("Hex.EinleitungGeraet", size, _document.Source.SectorSize, _document.Length / _document.Source.SectorSize)
			: texts.Format("Hex.EinleitungDatei", size, _document.Length);
		SaveShield.Visibility = IsDevice ? Visibility.Visible : Visibility.Collapsed;
		ShowModeNotice();
		ShowState();
	}

	/// <summary>Sagt unübersehbar, was Schreiben bedeutet und ob die Schreibsperre offen ist.</summary>
	private void ShowModeNotice()
	{
		DalsarioTexts texts = DalsarioTexts.Instance;
		if (!IsDevice)
		{
			Notice.Visibility = Visibility.Collapsed;
			return;
		}
		// An editable device gets the error-styled notice so an open write lock cannot be
		// overlooked. Files get no notice at all.
		if (_document.IsEditable)
			ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Hex.SchreibenAnTitel"], texts["Hex.SchreibenAn"]);
		else
			ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", texts["Hex.NurLesenTitel"], texts["Hex.NurLesen"]);
	}

	private void ShowNotice(string style, string symbol, string title, string text)
	{
		Notice.Style = (Style)FindResource(style);
		NoticeSymbol.Text = (string)FindResource(symbol);
		NoticeTitle.Text = title;
		NoticeText.Text = text;
		Notice.Visibility = Visibility.Visible;
	}

	/// <summary>Position des Cursors und der Inspektor.</summary>
	private void ShowState()
	{
		DalsarioTexts texts = DalsarioTexts.Instance;
		long offset = View.CaretOffset;
		int sectorSize = _document.Source.SectorSize;
		// With 512-byte sectors and the caret at 1300, the text shows sector 2 and offset 276
		// within it. Files report a sector size of 1 and show only the position, which is passed
		// twice because the format uses it twice.
		StatusText.Text = sectorSize > 1
			? texts.Format("Hex.PositionSektor", offset, offset, offset / sectorSize, offset % sectorSize)
			: texts.Format("Hex.Position", offset, offset);
		ChangesText.Text = _document.IsModified ? texts.Format("Hex.Aenderungen", _document.ChangeCount) : "";

		// Reads up to 8 bytes at the caret, and fewer near the end. Each little-endian
		// interpretation is shown only if enough bytes remain. For example, bytes 01 02 as the
		// last two give UInt8 1 and UInt16 513.
		Span<byte> preview = stackalloc byte[8];
		int count = _document.Read(offset, preview);
		preview = preview[..count];
		List<string> values = [];
		if (count >= 1) values.Add($"UInt8 {preview[0]}  ·  Int8 {(sbyte)preview[0]}");
		if (count >= 2) values.Add($"UInt16 {BinaryPrimitives.ReadUInt16LittleEndian(preview)}");
		if (count >= 4) values.Add($"UInt32 {BinaryPrimitives.ReadUInt32LittleEndian(preview)}  ·  Int32 {BinaryPrimitives.ReadInt32LittleEndian(preview)}");
		if (count >= 8) values.Add($"UInt64 {BinaryPrimitives.ReadUInt64LittleEndian(preview)}");
		ValuesText.Text = string.Join("   ·   ", values);

		// Makes WPF query CanExecute again, so Save and Undo follow IsModified and CanUndo.
		CommandManager.InvalidateRequerySuggested();
	}

	private void Scroll_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
		=> View.ScrollTo((long)Scroll.Value);

	// ------------------------------------------------------------------ springen und suchen

	private void FocusGoTo_Executed(object sender, ExecutedRoutedEventArgs e)
	{
		GoToBox.Focus();
		GoToBox.SelectAll();
	}

	private void FocusSearch_Executed(object sender, ExecutedRoutedEventArgs e)
	{
		SearchBox.Focus();
		SearchBox.SelectAll();
	}

	private void GoToBox_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter) return;
		e.Handled = true;
		DalsarioTexts texts = DalsarioTexts.Instance;
		// The sector size is passed to ParseOffset. A null result, or an offset at or beyond
		// Length, counts as invalid.
		if (HexInput.ParseOffset(GoToBox.Text, _document.Source.SectorSize) is long offset && offset < _document.Length)
		{
			// The notice is hidden, then ShowModeNotice restores the device's read/write notice,
			// which replaces an earlier error message. For files, no notice is shown.
			Notice.Visibility = Visibility.Collapsed;
			View.GoTo(offset);
			View.Focus();
			ShowModeNotice();
		}
		else
		{
			ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Hex.GeheZuFalschTitel"], texts["Hex.GeheZuFalsch"]);
		}
	}

	private void SearchBox_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter) return;
		e.Handled = true;
		_ = FindNextAsync();
	}

	private void FindNext_Executed(object sender, ExecutedRoutedEventArgs e) => _ = FindNextAsync();

	private async Task FindNextAsync()
	{
		DalsarioTexts texts = DalsarioTexts.Instance;
		// A request while a search runs cancels it instead of starting another one.
		if (_searchCts is not null)
		{
			_searchCts.Cancel();
			return;
		}
		// Index 0 parses hex bytes, index 1 matches text ignoring case, and any other index
		// matches text with case. Empty text yields no pattern and shows the error notice.
		HexPattern? pattern = (SearchMode.SelectedIndex switch
		{
			0 => HexInput.ParseHex(SearchBox.Text),
			1 => SearchBox.Text.Length > 0 ? HexInput.Text(SearchBox.Text, caseSensitive: false) : null,
			_ => SearchBox.Text.Length > 0 ? HexInput.Text(SearchBox.Text, caseSensitive: true) : null,
		});
		if (pattern is null)
		{
			ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Hex.SuchmusterFalschTitel"], texts["Hex.SuchmusterFalsch"]);
			return;
		}

		using CancellationTokenSource cts = new();
		// The using scope disposes cts only after the finally block has cleared the field, so the
		// field never holds a disposed source.
		_searchCts = cts;
		FindButton.Content = texts["Hex.SucheAbbrechen"];
		// Progress created on the UI thread posts its reports back to that thread, so the status
		// text can be set safely. The fraction is 0 for an empty document.
		IProgress<HexSearchProgress> progress = new Progress<HexSearchProgress>(p =>
			StatusText.Text = texts.Format("Hex.SucheLaeuft", p.Length > 0 ? (double)p.Offset / p.Length : 0));
		// The search starts one byte past the caret, so repeating Find Next moves on to the next
		// match instead of finding the current one again.
		long start = View.CaretOffset + 1;
		try
		{
			// Die Suche liest die Datei komplett; eine große Datei blockiert sonst die Oberfläche.
			long? hit = await Task.Run(() => _document.Find(pattern, start, progress, cts.Token), cts.Token);
			if (hit is { } offset)
			{
				ShowModeNotice();
				View.GoTo(offset);
				View.Focus();
			}
			else
			{
				ShowNotice("Dalsario.Hinweis", "Dalsario.Symbol.Hinweis", texts["Hex.NichtGefundenTitel"], texts["Hex.NichtGefunden"]);
				ShowState();
			}
		}
		catch (OperationCanceledException)
		{
			// Progress reports overwrote the status line, so it is rebuilt from the caret.
			ShowState();
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Hex.LesefehlerTitel"], exception.Message);
		}
		finally
		{
			// The field is cleared in every outcome, so the next Find starts a new search rather
			// than cancelling.
			_searchCts = null;
			FindButton.Content = texts["Hex.Weitersuchen"];
		}
	}

	// ------------------------------------------------------------------ Schreiben

	private void Edit_Click(object sender, RoutedEventArgs e)
	{
		DalsarioTexts texts = DalsarioTexts.Instance;
		// The checkbox has already toggled, so it is set back to the real state here. Only a
		// successful Reopen changes it, so every early return leaves it accurate.
		bool wanted = EditBox.IsChecked == true;
		EditBox.IsChecked = _document.IsEditable;

		// The global setting blocks only switching writing on; switching it off always proceeds.
		if (wanted && !UserSettings.Load().AllowChanges)
		{
			ShowNotice("Dalsario.Hinweis.Warnung", "Dalsario.Symbol.Warnung", texts["Aendern.GesperrtTitel"], texts["Aendern.GesperrtFenster"]);
			return;
		}
		if (!wanted)
		{
			// Going back to read-only drops pending edits, so a modified document asks first.
			if (_document.IsModified && !ConfirmDiscard()) return;
			Reopen(writable: false);
			return;
		}

		if (IsDevice)
		{
			string? systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
			// A disk holding the system or boot volume is refused outright. A partition is checked
			// against the drive of the Windows folder.
			if (_target.Disk is { IsSystem: true } or { IsBoot: true })
			{
				ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Hex.GesperrtTitel"], texts["Hex.GesperrtWindows"]);
				return;
			}
			if (_target.Partition is not null && PartitionRules.IsProtected(_target.Partition, systemDrive))
			{
				ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Hex.GesperrtTitel"], texts["Hex.GesperrtPartition"]);
				return;
			}
			if (MessageBox.Show(this, texts.Format("Hex.SchreibenRueckfrage", _target.Title), texts["Hex.Titel"],
					MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
				return;
		}
		Reopen(writable: true);
	}

	/// <summary>Die Handles wissen beim Öffnen, ob sie schreiben dürfen, also wird die Quelle neu geöffnet.</summary>
	private void Reopen(bool writable)
	{
		DalsarioTexts texts = DalsarioTexts.Instance;
		// The caret is remembered so the view can return to the same position in the new document.
		long offset = View.CaretOffset;
		IByteSource source;
		try
		{
			source = _target.Open(writable);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Hex.OeffnenFehlerTitel"], exception.Message);
			return;
		}
		// The old document is disposed only after the new source has opened, so a failed open
		// leaves the current document usable.
		_document.Dispose();
		_document = new HexDocument(source);
		View.Open(_document);
		View.GoTo(offset);
		EditBox.IsChecked = writable;
		ShowModeNotice();
	}

	private void Undo_CanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = _document.CanUndo;
	private void Undo_Executed(object sender, ExecutedRoutedEventArgs e)
	{
		// Undo returns the offset it restored, or null, and the view jumps there.
		if (_document.Undo() is { } offset) View.GoTo(offset);
	}

	private void Save_CanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = _document.IsModified;
	private void Save_Executed(object sender, ExecutedRoutedEventArgs e) => Save();

	/// <summary>Speichert; schreibt bei einem Datenträger erst die alten Werte auf die Platte.</summary>
	private bool Save()
	{
		DalsarioTexts texts = DalsarioTexts.Instance;
		// The runs are collected before the prompt so it can state their number and the sectors
		// they cover. For example, runs of 512 and 1024 bytes with 512-byte sectors report 2 runs
		// and 3 sectors.
		IReadOnlyList<(long Offset, int Count)> parts = _document.PendingWrites();
		if (IsDevice)
		{
			string question = texts.Format("Hex.SpeichernRueckfrage", parts.Count, parts.Sum(w => (long)w.Count) / _document.Source.SectorSize,
				_target.Title, BackupFolder);
			if (MessageBox.Show(this, question, texts["Hex.Titel"], MessageBoxButton.YesNo, MessageBoxImage.Warning,
					MessageBoxResult.No) != MessageBoxResult.Yes)
				return false;
		}
		try
		{
			// Devices pass BackupFolder so the old sector contents are written there first. Files
			// pass null, and the returned list is then expected to be empty.
			IReadOnlyList<string> backups = _document.Save(IsDevice ? BackupFolder : null, TimeProvider.System);
			View.Refresh();
			ShowNotice("Dalsario.Hinweis.Erfolg", "Dalsario.Symbol.Erfolg", texts["Hex.GespeichertTitel"],
				backups.Count > 0
					? texts.Format("Hex.GespeichertSicherung", backups.Count, BackupFolder)
					: texts["Hex.Gespeichert"]);
			return true;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			ShowNotice("Dalsario.Hinweis.Fehler", "Dalsario.Symbol.Fehler", texts["Hex.SpeichernFehlerTitel"], texts.Format("Hex.SpeichernFehler", exception.Message));
			return false;
		}
	}

	private bool ConfirmDiscard() => MessageBox.Show(this,
		DalsarioTexts.Instance.Format("Hex.VerwerfenRueckfrage", _document.ChangeCount), DalsarioTexts.Instance["Hex.Titel"],
		MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

	protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	{
		base.OnClosing(e);
		if (!_document.IsModified) return;
		DalsarioTexts texts = DalsarioTexts.Instance;
		MessageBoxResult answer = MessageBox.Show(this, texts.Format("Hex.SchliessenRueckfrage", _document.ChangeCount), texts["Hex.Titel"],
			MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
		// Cancel keeps the window open. Yes saves, and a declined or failed save also keeps it
		// open so the edits are not lost. No closes without saving.
		e.Cancel = answer == MessageBoxResult.Cancel || (answer == MessageBoxResult.Yes && !Save());
	}
}
