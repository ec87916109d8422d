/*
 * Builds wipe-result labels as WPF visuals and prints them as XPS jobs through System.Printing.
 * Print looks up the queue by its full name, then either hands every record to PaperDocument,
 * which lays labels out on A4 sheets with crop marks and a cutting hint, or makes one roll page
 * per record at the label's own size. Label composes a single label as a DockPanel with a status
 * strip on top, a footer with provenance and number, and a body whose detail shrinks with the
 * label's height. The printer helpers list the queues, read the Windows default and choose a label
 * printer by name. Lengths are kept in millimetres and turned into device-independent pixels by
 * Dip.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using DALSARIO.Explorer.Core.Smart;
using DALSARIO.Explorer.Core.Wipe;
using Dalsario.Design;

namespace DALSARIO.Explorer.Wipe;

/// <summary>Die Etikettenformate und der Druck dafür.</summary>
internal static class WipeLabels
{
	/// <summary>
	/// Sheet geometry in millimetres: an A4 page, a margin on each side, and one gap between labels
	/// in both directions. Crop marks begin 1 mm outside a label edge and run 3.5 mm further;
	/// MarkLengthMm also serves as the padding of roomy labels.
	/// </summary>
	private const double PaperWidthMm = 210d;
	private const double PaperHeightMm = 297d;
	private const double PaperMarginMm = 8d;
	private const double PaperGapMm = 6d;
	private const double MarkOffsetMm = 1d;
	private const double MarkLengthMm = 3.5;

	/// <summary>Die Formate: A4-Bögen und Rollenformate.</summary>
	public static readonly IReadOnlyList<LabelFormat> Formats =
	[
		new("a4-auto", 94, 62, OnPaper: true, Auto: true),
		new("a4-25", 64, 44, OnPaper: true),
		new("a4-35", 94, 62, OnPaper: true),
		new("62x40", 62, 40),
		new("90x29", 90, 29),
		new("62x29", 62, 29)
	];

	/// <summary>
	/// Small and Large are the two sheet formats that the auto format chooses between. First throws
	/// during type initialisation if either key is missing from Formats.
	/// </summary>
	private static readonly LabelFormat Small = Formats.First(f => f.Key == "a4-25");
	private static readonly LabelFormat Large = Formats.First(f => f.Key == "a4-35");

	/// <summary>
	/// Frozen brushes, shared by every label this class builds.
	/// </summary>
	private static readonly Brush Accent = Brush("#0055AA");
	private static readonly Brush Warning = Brush("#B45309");
	private static readonly Brush Danger = Brush("#B91C1C");
	private static readonly Brush DangerLight = Brush("#FEE2E2");
	private static readonly Brush Turquoise = Brush("#3FD3B6");
	private static readonly Brush Text = Brush("#1F2937");
	private static readonly Brush Dimmed = Brush("#5B6673");
	private static readonly Brush Line = Brush("#E3E7ED");

	/// <summary>Findet ein Format über seinen Schlüssel.</summary>
	public static LabelFormat Find(string key)
	{
		// Gives the type's default value when no format has the key.
		return Formats.FirstOrDefault(f => f.Key == key);
	}

	/// <summary>Die Etiketten auf dem Bogen, quer mal hoch.</summary>
	public static (int Across, int Down) PaperGrid(LabelFormat format)
	{
		// Across, gaps sit only between labels, so one gap is added back to the usable width. Down,
		// the divisor counts one gap per label, including one after the last label. Example for 64
		// × 44 mm: (210 − 16 + 6) / 70 gives 2 across, and (297 − 16) / 50 gives 5 down.
		var across = (int)((PaperWidthMm - 2 * PaperMarginMm + PaperGapMm) / (format.WidthMm + PaperGapMm));
		var down = (int)((PaperHeightMm - 2 * PaperMarginMm) / (format.HeightMm + PaperGapMm));

		// Clamped to 1, so a label larger than the sheet still gets one slot. Without this, across
		// could be 0, and PaperDocument's column loop would never place a label.
		return (Math.Max(1, across), Math.Max(1, down));
	}

	/// <summary>Der Windows-Standarddrucker (FullName) oder null.</summary>
	public static string DefaultPrinter()
	{
		// A failing or unavailable print spooler yields null instead of an exception.
		try
		{
			using var server = new System.Printing.LocalPrintServer();
			return System.Printing.LocalPrintServer.GetDefaultPrintQueue()?.FullName;
		}
		catch (Exception ex) when (ex is System.Printing.PrintSystemException or InvalidOperationException)
		{
			return null;
		}
	}

	/// <summary>Der bevorzugte Etikettendrucker aus der Liste, sonst null.</summary>
	public static string Preferred(IReadOnlyList<string> printers)
	{
		// Names containing "QL-" win outright; only if none contain it does the second, broader
		// pass run. For the list ["Label Writer", "QL-800"] the result is "QL-800". With no match
		// the result is null.
		return printers.FirstOrDefault(p => p.Contains("QL-", StringComparison.OrdinalIgnoreCase))
			?? printers.FirstOrDefault(p => p.Contains("Brother QL", StringComparison.OrdinalIgnoreCase)
				|| p.Contains("Label", StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>Die lokalen und verbundenen Drucker, sortiert nach Namen.</summary>
	public static IReadOnlyList<string> Printers()
	{
		try
		{
			using var server = new System.Printing.LocalPrintServer();
			// FullName is the identity that PrinterFor compares and that Print later matches
			// exactly.
			return server.GetPrintQueues(new[] {
					System.Printing.EnumeratedPrintQueueTypes.Local,
					System.Printing.EnumeratedPrintQueueTypes.Connections })
				.Select(q => q.FullName)
				.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
				.ToList();
		}
		catch (Exception ex) when (ex is System.Printing.PrintSystemException or InvalidOperationException)
		{
			// The caller gets an empty list when the spooler cannot be queried.
			return [];
		}
	}

	/// <summary>Der Drucker zum Format.</summary>
	///
	/// Rollenformate nehmen den Etikettendrucker, sofern vorhanden. Der Bogen behält eine
	/// Wahl, die nicht der Etikettendrucker ist, und weicht sonst auf den Windows-Standard aus.
	public static string PrinterFor(LabelFormat format, IReadOnlyList<string> printers, string current)
	{
		var preferred = Preferred(printers);

		// Roll formats take the label printer. If none is found they keep the current choice,
		// which may itself be null.
		if (!format.OnPaper)
		{
			return preferred ?? current;
		}

		// On sheets, a current choice other than the label printer is kept. Example: current
		// "Office", preferred "QL-800" returns "Office".
		if (current is not null && current != preferred)
		{
			return current;
		}

		var fallback = DefaultPrinter();

		// The Windows default is used only if it appears in the given list. Otherwise current is
		// returned unchanged, even if that is the label printer or null.
		return fallback is not null && printers.Contains(fallback) ? fallback : current;
	}

	/// <summary>Schickt die Etiketten als XPS-Auftrag an den Drucker.</summary>
	/// <param name="printer">Der Windows-Druckername (<c>PrintQueue.FullName</c>).</param>
	/// <param name="format">Das Etikettenformat.</param>
	/// <param name="records">Die Löschprotokolle, je eines pro Etikett.</param>
	/// <param name="options">Die mitzudruckenden Angaben.</param>
	public static void Print(string printer, LabelFormat format, IReadOnlyList<WipeRecord> records, LabelOptions options)
	{
		using var server = new System.Printing.LocalPrintServer();
		// The match is an exact string comparison against the names that Printers returns.
		var queue = server.GetPrintQueues(new[] {
				System.Printing.EnumeratedPrintQueueTypes.Local,
				System.Printing.EnumeratedPrintQueueTypes.Connections })
			.FirstOrDefault(q => q.FullName == printer);

		if (queue is null)
		{
			// A missing queue raises a PrintQueueException carrying a localised message.
			throw new System.Printing.PrintQueueException(DalsarioTexts.Instance.Format("Loeschen.Etikett.DruckerFehlt", printer));
		}

		// Works on a clone, so the queue's own default ticket is not modified.
		var ticket = queue.DefaultPrintTicket.Clone();
		ticket.CopyCount = 1;
		var writer = System.Printing.PrintQueue.CreateXpsDocumentWriter(queue);

		if (format.OnPaper)
		{
			// A4 in DIP is about 793.7 × 1122.5, from Dip(210) and Dip(297).
			ticket.PageMediaSize = new System.Printing.PageMediaSize(
				System.Printing.PageMediaSizeName.ISOA4, Dip(PaperWidthMm), Dip(PaperHeightMm));
			ticket.PageOrientation = System.Printing.PageOrientation.Portrait;
			writer.Write(PaperDocument(format, records, options), ticket);
			return;
		}

		var width = Dip(format.WidthMm);
		var height = Dip(format.HeightMm);

		// The media size is given as short edge × long edge, and the orientation follows the
		// label's aspect. For 62 × 29 mm, width ≈ 234.3 and height ≈ 109.6 DIP, so the media is
		// 109.6 × 234.3 in landscape.
		ticket.PageMediaSize = new System.Printing.PageMediaSize(Math.Min(width, height), Math.Max(width, height));
		ticket.PageOrientation = width > height
			? System.Printing.PageOrientation.Landscape
			: System.Printing.PageOrientation.Portrait;

		// One page per record, each exactly the size of the label.
		var document = new FixedDocument { DocumentPaginator = { PageSize = new Size(width, height) } };

		foreach (var record in records)
		{
			var page = new FixedPage { Width = width, Height = height, Background = Brushes.White };
			// Roll labels are always built in black and white.
			page.Children.Add(Label(record, width, height, options, false));
			document.Pages.Add(new PageContent { Child = page });
		}

		writer.Write(document, ticket);
	}

	/// <summary>Bei Auto das große oder kleine Bogenformat nach dem Formfaktor der Platte.</summary>
	public static LabelFormat FormatFor(LabelFormat format, WipeRecord record)
	{
		// A non-auto format is returned unchanged. Auto chooses by the disk's form factor, so one
		// print job can mix both sheet formats.
		return format.Auto ? (FormFactors.IsSmall(FormFactors.Of(record.Disk)) ? Small : Large) : format;
	}

	/// <summary>Die Etiketten auf A4-Bögen, nach Höhe sortiert, mit Schnittmarken.</summary>
	public static FixedDocument PaperDocument(LabelFormat format, IReadOnlyList<WipeRecord> records, LabelOptions options)
	{
		// The sort is stable, so records of equal height keep their input order. Grouping matters
		// because a row only takes consecutive records of the same format.
		var sorted = records
			.Select(r => (Record: r, Format: FormatFor(format, r)))
			.OrderByDescending(x => x.Format.HeightMm)
			.ToList();

		var pageWidth = Dip(PaperWidthMm);
		var pageHeight = Dip(PaperHeightMm);
		var gap = Dip(PaperGapMm);
		// The lowest y a label may reach: the page bottom minus the margin.
		var limit = pageHeight - Dip(PaperMarginMm);

		var document = new FixedDocument { DocumentPaginator = { PageSize = new Size(pageWidth, pageHeight) } };
		FixedPage page = null;
		var y = 0d;
		// Bereits verbrauchte Plätze auf dem ersten Bogen überspringen.
		var skip = format.Auto ? 0 : Math.Max(0, options.StartAt - 1);

		for (var i = 0; i < sorted.Count;)
		{
			var current = sorted[i].Format;
			var width = Dip(current.WidthMm);
			var height = Dip(current.HeightMm);
			var across = PaperGrid(current).Across;
			// Centres the row horizontally. For 64 mm labels, 2 across: (210 − 128 − 6) / 2 = 38
			// mm of left offset.
			var left = (pageWidth - across * width - (across - 1) * gap) / 2;

			// Starts a new sheet before the first row and whenever the next row would cross the
			// bottom limit.
			if (page is null || y + height > limit)
			{
				page = NewPage(document, left);
				y = Dip(PaperMarginMm);
			}

			// The loop stops at a change of format, so a row holds only one format. The next
			// format begins a fresh row even if this one is only partly filled.
			for (var column = 0; column < across && i < sorted.Count && sorted[i].Format == current; column++)
			{
				if (skip > 0)
				{
					// A skipped slot uses up a column without advancing i, so the record moves on
					// to the next free slot.
					skip--;
					continue;
				}

				var x = left + column * (width + gap);
				CropMarks(page, x, y, width, height);
				Place(page, Label(sorted[i].Record, width, height, options, true), x, y);
				i++;
			}

			// y moves down by this row's format height, even when every slot in the row was
			// skipped.
			y += height + gap;
		}

		// Measures and arranges each page at full sheet size, so the elements have a layout when
		// the document is written.
		foreach (var content in document.Pages)
		{
			var pageElement = content.Child;
			pageElement.Measure(new Size(pageWidth, pageHeight));
			pageElement.Arrange(new Rect(0, 0, pageWidth, pageHeight));
		}

		return document;
	}

	/// <summary>Neue Papierseite mit dem Hinweis zum Ausschneiden.</summary>
	internal static FixedPage NewPage(FixedDocument document, double left)
	{
		var page = new FixedPage { Width = Dip(PaperWidthMm), Height = Dip(PaperHeightMm), Background = Brushes.White };
		var head = new TextBlock
		{
			Text = DalsarioTexts.Instance["Loeschen.Etikett.Ausschneiden"],
			FontSize = 8,
			Foreground = Dimmed,
			FontFamily = new FontFamily("Segoe UI"),
		};

		// The hint sits 6 mm above the bottom edge. It is aligned with the first row's left
		// offset, but never left of the margin.
		Place(page, head, Math.Max(Dip(PaperMarginMm), left), Dip(PaperHeightMm - 6));
		document.Pages.Add(new PageContent { Child = page });
		return page;
	}

	/// <summary>L-förmige Schnittmarken an den vier Ecken des Etiketts.</summary>
	internal static void CropMarks(FixedPage page, double x, double y, double width, double height)
	{
		void Mark(double x1, double y1, double x2, double y2)
		{
			// Black lines of 0.5 DIP each.
			page.Children.Add(new Line
			{
				X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
				Stroke = Brushes.Black,
				StrokeThickness = 0.5
			});
		}

		var offset = Dip(MarkOffsetMm);
		var length = Dip(MarkLengthMm);

		// dx and dy point away from the label, so each corner gets one horizontal and one vertical
		// stroke outside the label, and the corner itself stays unmarked. At the top-left, the
		// horizontal stroke runs from x − 1 mm to x − 4.5 mm along y.
		foreach (var (cx, cy, dx, dy) in new[] { (x, y, -1, -1), (x + width, y, 1, -1), (x, y + height, -1, 1), (x + width, y + height, 1, 1) })
		{
			Mark(cx + dx * offset, cy, cx + dx * (offset + length), cy);
			Mark(cx, cy + dy * offset, cx, cy + dy * (offset + length));
		}
	}

	internal static void Place(FixedPage page, UIElement element, double x, double y)
	{
		FixedPage.SetLeft(element, x);
		FixedPage.SetTop(element, y);
		page.Children.Add(element);
	}

	/// <summary>Ein Etikett; mit <paramref name="color"/> farbig, sonst schwarz-weiß.</summary>
	public static FrameworkElement Label(WipeRecord record, double width, double height, LabelOptions options, bool color)
	{
		var texts = DalsarioTexts.Instance;
		var success = record.Result == WipeResult.Erased;
		// Any result other than Erased or ErasedWithErrors counts as failed. ErasedWithErrors gets the warning
		// colour and its own result text without a tick.
		var failed = record.Result is not (WipeResult.Erased or WipeResult.ErasedWithErrors);

		// Labels under 35 mm are compact and those of 55 mm or more are roomy. Fonts scale against
		// 44 mm, or against 32 mm for compact labels. Example: 29 mm gives compact with scale ≈
		// 0.91, 62 mm gives roomy with scale ≈ 1.41, and 40 mm is neither, with scale ≈ 0.91.
		var compact = height < Dip(35);
		var roomy = height >= Dip(55);
		var scale = height / Dip(44);

		if (compact)
		{
			scale = height / Dip(32);
		}

		var pad = Dip(roomy ? MarkLengthMm : 2.5);

		// In colour, the status is blue for Erased, red for failed and amber for ErasedWithErrors.
		// Without colour, every brush is black.
		var statusColor = color
			? (success ? Accent : failed ? Danger : Warning)
			: Brushes.Black;
		var labelColor = color ? Text : Brushes.Black;
		var weakColor = color ? Dimmed : Brushes.Black;

		var root = new DockPanel { Width = width, Height = height, LastChildFill = true, Background = Brushes.White };

		var date = record.Finished.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);
		// Erased gets a tick and failed gets a cross. ErasedWithErrors gets its result-specific
		// text without a symbol.
		var status = !success
			? failed ? "✗ " + texts["Loeschen.Etikett.NichtGeloescht"] : texts["Loeschen.Ergebnis." + record.Result]
			: "✓ " + texts["Loeschen.Etikett.Geloescht"];

		var strip = new DockPanel { Background = statusColor };
		// The date is docked right and added first, so the status text fills whatever width is
		// left.
		var stamp = Field(date, 9.5, Brushes.White, false); stamp.VerticalAlignment = VerticalAlignment.Center;
		DockPanel.SetDock(stamp, Dock.Right);
		strip.Children.Add(stamp);
		var label = Field(status.ToUpper(CultureInfo.CurrentCulture), 12, Brushes.White, bold: true);
		label.Margin = new Thickness(0, 0, pad, 0);
		strip.Children.Add(label);

		var top = new Border { Background = statusColor, Padding = new Thickness(pad, pad * 0.55, pad, pad * 0.55), Child = strip };
		DockPanel.SetDock(top, Dock.Top);
		root.Children.Add(top);

		// Failed labels get a band that marks the disk for destruction. In black and white its
		// bottom rule is 1.5 DIP, instead of 0.5 mm in colour.
		if (failed)
		{
			var destroyBand = new Border
			{
				Background = color ? DangerLight : Brushes.White,
				BorderBrush = color ? Danger : Brushes.Black,
				BorderThickness = new Thickness(0, 0, 0, color ? Dip(0.5) : 1.5),
				Padding = new Thickness(pad, pad * 0.35, pad, pad * 0.35),
				Child = Field(texts["Loeschen.Etikett.Vernichten"].ToUpper(CultureInfo.CurrentCulture), compact ? 8.5 : 10, color ? Danger : Brushes.Black, true)
			};
			DockPanel.SetDock(destroyBand, Dock.Top);
			root.Children.Add(destroyBand);
		}
		else if (color)
		{
			var accentRule = new Border { Height = Dip(1.1), Background = Turquoise };
			DockPanel.SetDock(accentRule, Dock.Top);
			root.Children.Add(accentRule);
		}

		if (!compact)
		{
			var tool = record.Tool.Length > 0 ? record.Tool : "DALSARIO.Explorer";
			var method = texts[record.Verified ? "Loeschen.Etikett.Verfahren" : "Loeschen.Etikett.VerfahrenOhnePruefung"];
			// Failed or captured records say "captured with". Otherwise roomy labels say "erased
			// with", and mid-sized labels show tool · method.
			var provenance = failed || record.Capture is not null
				? texts.Format("Loeschen.Etikett.ErfasstMit", tool)
				: (roomy ? texts.Format("Loeschen.Etikett.GeloeschtMit", tool) : tool + " · " + method);

			var head = new DockPanel();

			var number = Field(texts.Format("Loeschen.Etikett.Nummer", WipeReport.Number(record)) + (roomy ? " · " + record.Operator : ""), 6.5, weakColor, false);
			DockPanel.SetDock(number, Dock.Right);
			head.Children.Add(number);
			var provenanceText = Field(provenance, 6.5, weakColor, false);
			provenanceText.Margin = new Thickness(0, 0, pad, 0);
			head.Children.Add(provenanceText);

			var rule = new Border
			{
				BorderBrush = color ? Line : Brushes.Black,
				BorderThickness = new Thickness(0, 0.75, 0, 0),
				Padding = new Thickness(pad, pad * 0.35, pad, pad * 0.45),
				Child = head
			};
			DockPanel.SetDock(rule, Dock.Bottom);
			root.Children.Add(rule);
		}

		var body = new StackPanel { Margin = new Thickness(pad, pad * 0.6, pad, 0) };

		var diskRow = new DockPanel();

		var size = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
		// The capacity is large and right-aligned: red on failed labels, accent otherwise, and
		// black without colour.
		var capacity = Field(WipeReport.NominalSize(record.Disk.Size), compact ? 13 : 19, color ? (failed ? Danger : Accent) : Brushes.Black, bold: true); capacity.HorizontalAlignment = HorizontalAlignment.Right;
		size.Children.Add(capacity);

		if (!compact)
		{
			// Empty parts are dropped, so no stray separators appear. An unknown form factor
			// contributes "".
			var media = Field(string.Join(" · ", new[] { record.Disk.Media, record.Disk.OwnInterface, FormFactorText(record.Disk) }.Where(s => s.Length > 0)), 6.5, weakColor, false); media.HorizontalAlignment = HorizontalAlignment.Right;
			size.Children.Add(media);
		}

		DockPanel.SetDock(size, Dock.Right);
		diskRow.Children.Add(size);

		var serial = new StackPanel { Margin = new Thickness(0, 0, pad, 0) };

		if (!compact) serial.Children.Add(Field(texts["Loeschen.Etikett.SeriennummerTitel"], 6.5, weakColor, false));
		// Compact labels have no title line, so the serial's caption goes into the formatted text
		// instead.
		serial.Children.Add(Field(compact ? texts.Format("Loeschen.Etikett.Seriennummer", record.Disk.SerialNumber) : record.Disk.SerialNumber, compact ? 8.5 : 9.5, labelColor, bold: true));
		var model = roomy && record.Disk.Firmware.Length > 0 ? record.Disk.Model + " · FW " + record.Disk.Firmware : record.Disk.Model;
		serial.Children.Add(Field(model, 7.5, weakColor, false));
		diskRow.Children.Add(serial);

		body.Children.Add(diskRow);

		// Compact labels compress SMART health, hours and number into one footer line.
		if (compact)
		{
			var health = record.Smart?.Assessment ?? SmartAssessment.Unknown;
			var line = texts["Smart.Bewertung." + health];
			if (record.Smart?.PowerOnHours is { } hours)
			{
				line += " · " + texts.Format("Loeschen.Etikett.Stunden", hours);
			}
			line += " · " + texts.Format("Loeschen.Etikett.Nummer", WipeReport.Number(record));

			var footer = Field(line, 7, labelColor, false);
			footer.Margin = new Thickness(0, pad * 0.5, 0, 0);
			body.Children.Add(footer);
		}
		else
		{
			// Without colour, the SMART badge is white with a black border.
			var (back, front) = color ? SmartColors(record.Smart?.Assessment ?? SmartAssessment.Unknown) : (Brushes.White, Brushes.Black);

			var stats = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, pad * (roomy ? 0.9 : 0.6), 0, 0) };
			stats.Children.Add(new Border
			{
				Background = back,
				BorderBrush = color ? back : Brushes.Black,
				BorderThickness = new Thickness(color ? 0 : 0.75),
				CornerRadius = new CornerRadius(Dip(0.8)),
				Padding = new Thickness(Dip(1.2), 0, Dip(1.2), 0),
				VerticalAlignment = VerticalAlignment.Center,
				Child = Field(texts["Smart.Bewertung." + (record.Smart?.Assessment ?? SmartAssessment.Unknown)], 7, front, false)
			});
			if (record.Smart?.PowerOnHours is { } hours)
			{
				var number = Field(texts.Format(roomy ? "Loeschen.Etikett.Betriebsstunden" : "Loeschen.Etikett.Stunden", hours), 7.5, labelColor, false);
				number.Margin = new Thickness(pad * 0.6, 0, 0, 0);
				number.VerticalAlignment = VerticalAlignment.Center;
				stats.Children.Add(number);
			}
			body.Children.Add(stats);
		}

		if (options.ShowCustomer && !compact)
		{
			var customerLine = string.Join(" · ", new[] { record.Customer, record.Reference }.Where(s => s.Length > 0));

			if (customerLine.Length > 0)
			{
				var row = Field(customerLine, 7.5, labelColor, false);
				row.Margin = new Thickness(0, pad * 0.4, 0, 0);
				body.Children.Add(row);
			}
		}

		if (failed && !compact)
		{
			// Shows the error when there is one, otherwise the result text. The text wraps, and
			// its height is capped with an ellipsis.
			var note = Field(record.Error is { Length: > 0 } error ? texts.Format("Loeschen.Etikett.Grund", error) : texts["Loeschen.Ergebnis." + record.Result], 6.8, color ? Danger : Brushes.Black, false);
			note.Margin = new Thickness(0, pad * 0.5, 0, 0);
			note.TextWrapping = TextWrapping.Wrap;
			note.TextTrimming = TextTrimming.CharacterEllipsis;
			note.MaxHeight = 17.68 * scale * 1.35;
			body.Children.Add(note);
		}
		else if (height >= Dip(42))
		{
			var key = !record.Verified
				? "Loeschen.Etikett.NichtGeprueft"
				: success ? "Loeschen.Etikett.Geprueft" : "Loeschen.Etikett.GeprueftFehler";
			// A capture's sampled share, as a percentage, replaces the verification text.
			var sampled = record.Capture is { } capture
				? texts.Format("Erfassen.Etikett.Stichprobe", capture.Share.ToString("P0", CultureInfo.CurrentCulture))
				: texts[key];
			var foot = Field(sampled, 6.8, weakColor, false);
			foot.Margin = new Thickness(0, pad * 0.5, 0, 0);
			body.Children.Add(foot);

			if (record.Mark is { Length: > 0 } mark)
			{
				body.Children.Add(Field(texts.Format("Loeschen.Etikett.Partition", mark), 6.8, weakColor, false));
			}
		}

		root.Children.Add(body);
		// Lays out the label at its final size, so it renders both on FixedPages and in other
		// containers.
		root.Measure(new Size(width, height));
		root.Arrange(new Rect(0, 0, width, height));

		return root;

		// Every text uses the label's scale factor and is cut off with an ellipsis instead of
		// wrapping.
		TextBlock Field(string text, double size, Brush brush, bool bold = false)
		{
			return new TextBlock
			{
				Text = text,
				FontSize = size * scale,
				FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
				Foreground = brush,
				TextTrimming = TextTrimming.CharacterEllipsis,
				FontFamily = new FontFamily("Segoe UI")
			};
		}
	}

	/// <summary>Hintergrund und Schrift der SMART-Bewertung in der Farbansicht.</summary>
	private static (Brush Back, Brush Front) SmartColors(SmartAssessment assessment)
	{
		// Any assessment other than Good, Warning or Bad gets neutral colours.
		return assessment switch
		{
			SmartAssessment.Good => (Brush("#DCFCE7"), Brush("#15803D")),
			SmartAssessment.Warning => (Brush("#FEF3C7"), Brush("#B45309")),
			SmartAssessment.Bad => (Brush("#FEE2E2"), Brush("#B91C1C")),
			_ => (Brush("#F1F5FB"), Dimmed)
		};
	}

	public static double Dip(double mm)
	{
		// At 96 DIP per inch and 25.4 mm per inch, 62 mm gives about 234.3 DIP.
		return mm / 25.4 * 96;
	}

	internal static string FormFactorText(WipeDisk disk)
	{
		return FormFactors.Of(disk) switch
		{
			DiskFormFactor.Inch35 => "3,5″",
			DiskFormFactor.Inch25 => "2,5″",
			DiskFormFactor.Inch18 => "1,8″",
			DiskFormFactor.Card => "M.2",
			_ => ""
		};
	}

	private static Brush Brush(string hex)
	{
		// Freezing makes the brush unmodifiable, which lets WPF share it freely.
		var result = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
		result.Freeze();
		return result;
	}
}
