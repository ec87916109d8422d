/*
 * Builds the inventory label and the A4 inventory sheet for one InventoryRecord as WPF visuals,
 * then either prints them or turns the sheet into a one-page PDF. Label builds the label from top
 * to bottom: a status header, an optional findings band, a model and serial block, a table of
 * sections, and a footer with a QR code whose content comes from QrContent. On paper, Fit trims
 * that table to the format height. PaperDocument puts the colour label in the top-left quarter of
 * an A4 FixedPage, adds fold marks, and fills the other three quarters with panels from
 * DetailPanels, which flows the InventorySections rows across them. Print sends either that A4
 * page or a roll page sized to the black-and-white label to a named queue, and PaperPdf renders
 * the A4 page at 200 DPI into a JPEG for ImagePdf. The helpers at the end shorten CPU, GPU, OS,
 * RAM and disk strings so they fit the narrow columns.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Xps;
using DALSARIO.Explorer.Core.Inventory;
using DALSARIO.Explorer.Wipe;
using Dalsario.Design;
using QRCoder;

namespace DALSARIO.Explorer.Inventory;

internal static partial class InventoryLabels
{
    /// <summary>
    /// The sheet is A4 in millimetres. PaperDocument halves it into four quarters and converts
    /// every millimetre value through Dip.
    /// </summary>
    private const double PaperWidthMm = 210;
    private const double PaperHeightMm = 297;
    /// <summary>
    /// Inset of the label and of each detail panel from the corner of its quarter.
    /// </summary>
    private const double PanelInsetMm = 5;

    /// <summary>A4 in PDF-Punkten.</summary>
    private const double A4Width = 595.2755905511812;
    private const double A4Height = 841.8897637795276;

    /// <summary>
    /// The A4 entry is one quarter of the sheet less the inset on both sides: 210/2 − 2×5 = 95 mm
    /// and 297/2 − 2×5 = 138.5 mm. The roll entry's height of 0 is never read, because Label sizes
    /// non-paper labels from their content. PaperPdf takes Formats[0], so the A4 entry must stay
    /// first.
    /// </summary>
    public static readonly IReadOnlyList<InventoryLabelFormat> Formats =
    [
        new InventoryLabelFormat("a4", 95, 138.5, true),
        new InventoryLabelFormat("rolle62", 62, 0, false),
    ];

    /// <summary>
    /// Each brush is parsed once and frozen, so all labels share the same immutable instances. The
    /// "Light" brushes are backgrounds that pair with the strong brush of the same name for text
    /// and borders.
    /// </summary>
    private static readonly Brush Accent = Frozen("#0055AA");
    private static readonly Brush Warning = Frozen("#B45309");
    private static readonly Brush WarningLight = Frozen("#FEF3C7");
    private static readonly Brush Danger = Frozen("#B91C1C");
    private static readonly Brush DangerLight = Frozen("#FEE2E2");
    private static readonly Brush Success = Frozen("#15803D");
    private static readonly Brush SuccessLight = Frozen("#DCFCE7");
    private static readonly Brush Turquoise = Frozen("#3FD3B6");
    private static readonly Brush Text = Frozen("#1F2937");
    private static readonly Brush Dimmed = Frozen("#5B6673");
    private static readonly Brush Line = Frozen("#E3E7ED");
    private static readonly Brush Card = Frozen("#F1F5FB");
    private static readonly Brush Zebra = Frozen("#FAFBFD");
    /// <summary>
    /// Font families used for all text. Mono is used for the UUID and for rows that ask for it.
    /// </summary>
    private static readonly FontFamily Font = new("Segoe UI");
    private static readonly FontFamily Mono = new("Consolas");

    /// <summary>
    /// The informational version with everything from the first '+' dropped. It is empty when the
    /// attribute is missing.
    /// </summary>
    private static string Version { get; } =
        typeof(InventoryLabels).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "";

    /// <summary>
    /// Exact, case-sensitive match on the key. Returns null for any key not in Formats.
    /// </summary>
    public static InventoryLabelFormat? Find(string key) =>
        Formats.FirstOrDefault(f => f.Key == key);

    /// <summary>Der Wert im QR-Code: UUID, sonst Seriennummer, sonst Inventarnummer.</summary>
    public static string QrContent(InventoryRecord record) =>
        record.Report.SystemUuid ?? record.Report.Hardware?.SerialNumber ?? record.Number;

    /// <summary>
    /// Prints one copy on the queue whose FullName equals printer exactly. Both local and connected
    /// queues are searched, and a PrintQueueException with a localised message is thrown if none
    /// matches. Paper formats send the whole A4 sheet. Roll formats send a single page exactly as
    /// large as the monochrome label.
    /// </summary>
    public static void Print(string printer, InventoryLabelFormat format, InventoryRecord record)
    {
        // The server is disposed only when the method returns, so the queue it produced stays
        // usable for the writes below.
        using var server = new System.Printing.LocalPrintServer();
        var queue = server.GetPrintQueues(new[]
            {
                System.Printing.EnumeratedPrintQueueTypes.Local,
                System.Printing.EnumeratedPrintQueueTypes.Connections,
            })
            .FirstOrDefault(q => q.FullName == printer)
            ?? throw new System.Printing.PrintQueueException(DalsarioTexts.Instance.Format("Loeschen.Etikett.DruckerFehlt", printer));
        // The default ticket is cloned, so setting copies and media size does not alter the
        // queue's own default ticket.
        var ticket = queue.DefaultPrintTicket.Clone();
        ticket.CopyCount = 1;
        var writer = System.Printing.PrintQueue.CreateXpsDocumentWriter(queue);
        if (format.OnPaper)
        {
            // Dip turns 210 × 297 mm into 1/96-inch units, the unit PageMediaSize takes for its
            // width and height.
            ticket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4, Dip(PaperWidthMm), Dip(PaperHeightMm));
            ticket.PageOrientation = System.Printing.PageOrientation.Portrait;
            writer.Write(PaperDocument(format, record), ticket);
            return;
        }
        // Label has already measured and arranged itself and set an explicit Height, so Width and
        // Height are real sizes here rather than NaN.
        var element = Label(record, format, color: false);
        var width = element.Width;
        var height = element.Height;
        // The media is as large as the label itself, for example 62 mm wide (about 234.3 units) by
        // the measured content height.
        ticket.PageMediaSize = new System.Printing.PageMediaSize(width, height);
        ticket.PageOrientation = System.Printing.PageOrientation.Portrait;
        var document = new FixedDocument();
        // The paginator's page size has to match the FixedPage, or the label would be placed on a
        // page of another size.
        document.DocumentPaginator.PageSize = new Size(width, height);
        var page = new FixedPage { Width = width, Height = height, Background = Brushes.White };
        page.Children.Add(element);
        document.Pages.Add(new PageContent { Child = page });
        writer.Write(document, ticket);
    }

    /// <summary>Etikett, Faltmarken und die drei Zettel.</summary>
    public static FixedDocument PaperDocument(InventoryLabelFormat format, InventoryRecord record)
    {
        // Page size in 1/96 inch: about 793.7 × 1122.5.
        double w = Dip(PaperWidthMm), h = Dip(PaperHeightMm);
        // Panel size equals the A4 label format, so the label and all three panels fill identical
        // quarters.
        double margin = Dip(PanelInsetMm), panelWidth = Dip(95), panelHeight = Dip(138.5);
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(w, h);
        var page = new FixedPage { Width = w, Height = h, Background = Brushes.White };
        // Fold marks go on before the content, so the label and panels draw over them where they
        // overlap.
        FoldMarks(page, w, h);
        // The paper label is always in colour, with its top-left corner at the inset.
        WipeLabels.Place(page, Label(record, format, color: true), margin, margin);

        // A: oben rechts, B: unten links, C: unten rechts.
        var panels = DetailPanels(record, panelWidth, panelHeight);
        // Each slot is the origin of a quarter plus the inset. For example, w/2 is 105 mm, so A
        // and C start at 110 mm from the left.
        var slots = new Point[]
        {
            new(w / 2 + margin, margin),
            new(margin, h / 2 + margin),
            new(w / 2 + margin, h / 2 + margin),
        };
        // Both bounds are checked. DetailPanels produces between one and three panels, and any
        // missing panel leaves its quarter empty.
        for (int i = 0; i < panels.Count && i < slots.Length; i++)
        {
            WipeLabels.Place(page, panels[i], slots[i].X, slots[i].Y);
        }
        document.Pages.Add(new PageContent { Child = page });
        // The page is not hosted in a window, so it gets its layout here. PaperPdf depends on that
        // layout when it renders the page straight into a bitmap.
        page.Measure(new Size(w, h));
        page.Arrange(new Rect(0, 0, w, h));
        return document;
    }

    /// <summary>Ein Zettel als PDF.</summary>
    public static byte[] PaperPdf(InventoryRecord record)
    {
        // Formats[0] is the A4 format, so the PDF always shows the colour sheet.
        var page = PaperDocument(Formats[0], record).Pages[0].Child;
        // 200 DPI statt der 96 des Bildschirms.
        const double scale = 200.0 / 96;
        var bitmap = new RenderTargetBitmap((int)Math.Round(page.Width * scale), (int)Math.Round(page.Height * scale), 200, 200, PixelFormats.Pbgra32);
        bitmap.Render(page);
        // JPEG cannot hold alpha, so the premultiplied BGRA bitmap is converted to 24-bit BGR
        // first. The white page background keeps the result opaque.
        var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0);
        var encoder = new JpegBitmapEncoder { QualityLevel = 88 };
        encoder.Frames.Add(BitmapFrame.Create(converted));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        // The pixel size and the A4 size in points go to ImagePdf separately, so the 200 DPI image
        // is scaled to fill an A4 page. The title is built from the localised text with the record
        // number.
        return ImagePdf.SinglePage(stream.ToArray(), bitmap.PixelWidth, bitmap.PixelHeight, A4Width, A4Height, DalsarioTexts.Instance.Format("Inventur.PdfTitel", record.Number));
    }

    /// <summary>
    /// Draws 4 mm ticks at the middle of each page edge, where the lines between the four quarters
    /// meet the edge.
    /// </summary>
    private static void FoldMarks(FixedPage page, double width, double height)
    {
        double len = Dip(4);
        void Mark(double x1, double y1, double x2, double y2) =>
            page.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = Dimmed, StrokeThickness = 0.5 });
        Mark(width / 2, 0, width / 2, len);              // oben Mitte
        Mark(width / 2, height - len, width / 2, height); // unten Mitte
        Mark(0, height / 2, len, height / 2);            // links
        Mark(width - len, height / 2, width, height / 2);// rechts
    }

    /// <summary>Die Detailzettel A, B und C.</summary>
    private static System.Collections.Generic.List<FrameworkElement> DetailPanels(InventoryRecord record, double width, double height)
    {
        var t = DalsarioTexts.Instance;
        var sections = InventorySections.Build(record.Report);
        var panels = new System.Collections.Generic.List<FrameworkElement>();

        // A new panel is added to the list at once, so panels.Count always includes the panel
        // being filled.
        StackPanel NewPanel()
        {
            var panel = new StackPanel { Width = width };
            panels.Add(panel);
            return panel;
        }

        // Gemessen wird wie beim fertigen Etikett, nur mit unendlicher Höhe.
        bool Fits(StackPanel panel)
        {
            // The natural height with unlimited space, compared with the panel height of about
            // 523.5 units for 138.5 mm.
            panel.Measure(new Size(width, double.PositiveInfinity));
            return panel.DesiredSize.Height <= height;
        }

        StackPanel? current = null;
        // The default footer, the fold hint. It is swapped for the "not everything" hint once any
        // content is dropped.
        var cutNote = Hint(t["Inventur.Falten"]);
        bool rowsDropped = false;
        // The first panel always exists, so panels[^1] below is valid even when there are no
        // sections.
        current = NewPanel();
        foreach (var section in sections)
        {
            var heading = Heading(section.Title);
            current.Children.Add(heading);
            bool onlyHeading = true;
            // Shading alternates per section, with the second, fourth and later rows shaded. The
            // counter is not reset at a panel break, so the pattern continues on the next panel.
            int zebraIndex = 0;
            foreach (var line in section.Rows)
            {
                var element = DetailLine(line, zebraIndex++ % 2 == 1);
                current.Children.Add(element);
                if (Fits(current))
                {
                    onlyHeading = false;
                    continue;
                }
                current.Children.Remove(element);
                // A heading left alone at the bottom of a panel is removed. The new panel then
                // repeats it without the continuation suffix, because none of the section's rows
                // came before.
                if (onlyHeading)
                {
                    current.Children.Remove(heading);
                }
                // This is the third panel, so there is no room left. The row and the rest of the
                // report are dropped.
                if (panels.Count == 3)
                {
                    rowsDropped = true;
                    break;
                }
                current = NewPanel();
                // A section that already had rows on the previous panel gets its title plus the
                // localised continuation word here.
                current.Children.Add(Heading(onlyHeading ? section.Title : section.Title + " " + t["Inventur.Fortsetzung"]));
                // The moved row is not measured again in the new panel. The next row's check, or
                // the footer check below, covers it.
                current.Children.Add(element);
                onlyHeading = false;
            }
            if (rowsDropped)
            {
                break;
            }
        }
        var last = (StackPanel)panels[^1];
        // The footer goes on the last panel only.
        var foot = rowsDropped ? Hint(t["Inventur.NichtAlles"] + " " + t["Inventur.Falten"]) : cutNote;
        last.Children.Add(foot);
        // Removes the element just above the footer, whether row or heading, until the panel fits.
        // The footer itself is never removed, because the loop stops once it is the only child.
        while (!Fits(last) && last.Children.Count > 1)
        {
            last.Children.RemoveAt(last.Children.Count - 2);
            // The first removal at this point switches the footer to the "not everything" note,
            // which is also taller than the fold hint alone.
            if (!rowsDropped)
            {
                rowsDropped = true;
                last.Children.Remove(foot);
                foot = Hint(t["Inventur.NichtAlles"] + " " + t["Inventur.Falten"]);
                last.Children.Add(foot);
            }
        }
        foreach (var panel in panels)
        {
            // A fixed height makes every panel fill its quarter the same way, whatever its
            // content.
            panel.Height = height;
            panel.Measure(new Size(width, height));
            panel.Arrange(new Rect(0, 0, width, height));
        }
        return panels;
    }

    /// <summary>
    /// Section heading for the detail panels: title upper-cased in the current culture, on the card
    /// colour with an accent bar on the left.
    /// </summary>
    private static Border Heading(string title) => new()
    {
        Margin = new Thickness(0, Dip(1.6), 0, Dip(0.4)),
        Padding = new Thickness(Dip(1.2), Dip(0.35), Dip(1.2), Dip(0.35)),
        Background = Card,
        BorderBrush = Accent,
        BorderThickness = new Thickness(Dip(0.8), 0, 0, 0),
        Child = new TextBlock
        {
            Text = title.ToUpper(CultureInfo.CurrentCulture),
            FontFamily = Font,
            FontSize = Pt(6.3),
            FontWeight = FontWeights.SemiBold,
            Foreground = Accent,
        },
    };

    /// <summary>
    /// A two-column row: the name is trimmed with an ellipsis in a fixed 19 mm column, and the
    /// value wraps in the rest. The value is coloured by the row's tone, with Text as the fallback
    /// for any other tone.
    /// </summary>
    private static Border DetailLine(DetailRow row, bool zebra)
    {
        var value = new TextBlock
        {
            Text = row.Value,
            FontFamily = Font,
            FontSize = Pt(6.4),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = row.Strong ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = row.Tone switch
            {
                DetailTone.Bad => Danger,
                DetailTone.Warning => Warning,
                DetailTone.Good => Success,
                _ => Text,
            },
        };
        Grid.SetColumn(value, 1);
        return new Border
        {
            Padding = new Thickness(Dip(1.2), Dip(0.2), Dip(1), Dip(0.2)),
            Background = zebra ? Zebra : Brushes.White,
            Child = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(Dip(19)) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                },
                Children =
                {
                    new TextBlock { Text = row.Name, FontFamily = Font, FontSize = Pt(6.4), Foreground = Dimmed, TextTrimming = TextTrimming.CharacterEllipsis },
                    value,
                },
            },
        };
    }

    /// <summary>
    /// Small dimmed note with a 2 mm top gap, used as the panel footer.
    /// </summary>
    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        FontFamily = Font,
        FontSize = Pt(6),
        Foreground = Dimmed,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, Dip(2), 0, 0),
    };

    /// <summary>Points zu WPF-Einheiten.</summary>
    private static double Pt(double pt) => pt * 96 / 72;

    /// <summary>
    /// Das Inventar-Etikett; farbig auf dem A4-Blatt, schwarz-weiß auf der Etikettenrolle.
    /// </summary>
    public static FrameworkElement Label(InventoryRecord record, InventoryLabelFormat format, bool color)
    {
        // Every visual here is built fresh for each call, so one label can go on a page without
        // clashing with another.
        var t = DalsarioTexts.Instance;
        var report = record.Report;
        var hardware = report.Hardware;

        // Compact means the roll format. Its font sizes are scaled to 0.78; for example, a 12 pt
        // caption becomes 16 × 0.78 = 12.48 units.
        bool compact = !format.OnPaper;
        double scale = compact ? 0.78 : 1;
        double pad = Dip(compact ? 2.2 : 3.5);

        // This local Pt hides the static one, so every font size in Label is scaled. The static
        // one is reached through the class name.
        double Pt(double size) => InventoryLabels.Pt(size) * scale;

        // Captions stay on one line and end in an ellipsis when too long. Wrapped switches that
        // off where wrapping is wanted.
        TextBlock Caption(string text, double size, Brush brush, bool bold = false, bool mono = false) => new()
        {
            Text = text,
            FontSize = Pt(size),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = brush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontFamily = mono ? Mono : Font,
        };

        var findings = InventoryStatus.Findings(report);
        // A report with no findings counts as clean. That choice sets the header symbol, the
        // header colour and the band below.
        bool clean = findings.Count == 0;
        // In monochrome every ink is black, so the header is white text on a black bar.
        Brush badgeBrush = color ? (clean ? Accent : Warning) : Brushes.Black;
        Brush ink = color ? Text : Brushes.Black;
        Brush dim = color ? Dimmed : Brushes.Black;

        // Label width in units, for example 62 mm ≈ 234.3 and 95 mm ≈ 359.1.
        var width = Dip(format.WidthMm);
        // Elements added with Top stack downwards in call order. The footer is docked to the
        // bottom, and the block added last fills the space between them.
        var root = new DockPanel { Width = width, LastChildFill = true, Background = Brushes.White };

        // Kopf: bewertet, nicht nur benannt.
        var head = new DockPanel();
        // Creation date in local time with the short date pattern of the current culture. It is
        // docked right, so the title takes what is left and gets trimmed first.
        var date = Caption(record.Created.ToLocalTime().ToString("d", CultureInfo.CurrentCulture), 9.5, Brushes.White);
        date.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(date, Dock.Right);
        head.Children.Add(date);
        head.Children.Add(Caption((clean ? "✓ " : "⚠ ") + t["Inventur.Etikett.Kopf"].ToUpper(CultureInfo.CurrentCulture), 12, Brushes.White, bold: true));
        Top(root, new Border { Background = badgeBrush, Padding = new Thickness(pad, pad * 0.55, pad, pad * 0.55), Child = head });
        // The band lists every finding by its localised name, joined with a middle dot,
        // upper-cased, and wrapped rather than trimmed. In monochrome a thicker bottom rule stands
        // in for the colour.
        if (!clean)
        {
            // Only the first finding sets the band colour: DiskCritical gives the danger colours, anything
            // else the warning colours.
            Top(root, new Border { Background = color ? (findings[0] == InventoryFinding.DiskCritical ? DangerLight : WarningLight) : Brushes.White, BorderBrush = color ? (findings[0] == InventoryFinding.DiskCritical ? Danger : Warning) : Brushes.Black, BorderThickness = new Thickness(0, 0, 0, color ? Dip(0.5) : 1.5), Padding = new Thickness(pad, pad * 0.35, pad, pad * 0.35), Child = Wrapped(Caption(string.Join(" · ", findings.Select(f => t["Inventur.Band." + f])).ToUpper(CultureInfo.CurrentCulture), compact ? 9 : 10, color ? (findings[0] == InventoryFinding.DiskCritical ? Danger : Warning) : Brushes.Black, bold: true)) });
        }
        else if (color)
        {
            // Only a clean colour label gets this thin separator. A clean monochrome label goes
            // straight from the header to the content.
            Top(root, new Border { Height = Dip(1.1), Background = Turquoise });
        }

        // Unten: QR links, daneben Programm, Artikel und Nummer.
        var middle = new DockPanel { LastChildFill = true };
        // The QR code is 12 mm square on the roll and 15 mm on paper.
        var qr = Qr(QrContent(record), Dip(compact ? 12 : 15));
        qr.Margin = new Thickness(0, 0, pad, 0);
        qr.VerticalAlignment = VerticalAlignment.Bottom;
        DockPanel.SetDock(qr, Dock.Left);
        middle.Children.Add(qr);

        // The hints are aligned to the bottom, so the number line sits level with the bottom edge
        // of the QR code.
        var hints = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        // Herkunft zuerst: Wer ausschneidet, muss sehen, wofür der Zettel ist.
        hints.Children.Add(Caption(t.Format(compact ? "Inventur.Etikett.ProgrammKurz" : "Inventur.Etikett.Programm", Version), 6.5, dim));
        // The article line only appears on paper, and only when the record has an article.
        if (!compact)
        {
            var scan = new List<string>();
            if (record.Article is { } article)
            {
                scan.Add(t.Format("Inventur.Etikett.Artikel", ArticleCode.Display(article)));
            }
            if (scan.Count > 0)
            {
                hints.Children.Add(Caption(string.Join(" · ", scan), 6.5, dim));
            }
        }
        // The number is bold in the ink colour, while the "Nr" label and the optional operator
        // stay dimmed.
        var trail = new TextBlock { FontFamily = Font, FontSize = Pt(8), Foreground = dim };
        trail.Inlines.Add(new Run(t["Inventur.Etikett.Nr"] + " "));
        trail.Inlines.Add(new Run(record.Number) { FontWeight = FontWeights.SemiBold, Foreground = ink });
        if (record.Operator is { } by)
        {
            trail.Inlines.Add(new Run(" · " + by));
        }
        hints.Children.Add(trail);
        middle.Children.Add(hints);
        var footer = new Border { BorderBrush = color ? Line : Brushes.Black, BorderThickness = new Thickness(0, 0.75, 0, 0), Padding = new Thickness(pad, pad * 0.4, pad, pad * 0.45), Child = middle };
        // The footer must be docked and added before the content block, because LastChildFill only
        // makes the last child fill.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // Mitte: Modell, Seriennummer und Messergebnisse.
        var bottom = new StackPanel { Margin = new Thickness(pad, pad * 0.6, pad, pad * 0.4) };
        var model = new DockPanel();
        var modelStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // Falls back from the shortened CPU name to the chassis, then to the literal "PC".
        var modelName = Caption(ShortCpu(hardware?.Processor) ?? hardware?.Chassis ?? "PC", compact ? 13 : 17, color ? Accent : Brushes.Black, bold: true);
        modelName.HorizontalAlignment = HorizontalAlignment.Right;
        modelStack.Children.Add(modelName);
        // On paper the facts are chassis, RAM and main disk, with missing and empty parts left
        // out. The roll shows the chassis only.
        var modelFacts = Caption(compact ? hardware?.Chassis ?? "" : string.Join(" · ", new[] { hardware?.Chassis, Ram(hardware?.MemoryBytes), MainDisk(report) }.OfType<string>().Where(s => s.Length > 0)), 6.5, dim);
        modelFacts.HorizontalAlignment = HorizontalAlignment.Right;
        modelStack.Children.Add(modelFacts);
        DockPanel.SetDock(modelStack, Dock.Right);
        model.Children.Add(modelStack);
        // Not docked, so the serial block takes the width left of the right-docked model block.
        var serialStack = new StackPanel { Margin = new Thickness(0, 0, pad, 0) };
        serialStack.Children.Add(Caption(t["Loeschen.Etikett.SeriennummerTitel"], 6.5, dim));
        serialStack.Children.Add(Caption(hardware?.SerialNumber ?? "–", 9.5, ink, bold: true));
        serialStack.Children.Add(Caption(hardware?.Product ?? "", 7.5, dim));
        model.Children.Add(serialStack);
        bottom.Children.Add(model);

        var rows = new StackPanel { Margin = new Thickness(0, pad * 0.3, 0, 0) };
        // Row-shading counter shared by the local Row calls. Each Section call resets it to 0.
        int zebra = 0;
        // Adds a section heading, optionally followed by extra text in normal weight. In
        // monochrome a bottom rule replaces the card background.
        void Section(string title, string? extra = null)
        {
            zebra = 0;
            var heading = new TextBlock { FontFamily = Font, FontSize = Pt(6.3), FontWeight = FontWeights.SemiBold, Foreground = color ? Accent : Brushes.Black };
            heading.Inlines.Add(new Run(title.ToUpper(CultureInfo.CurrentCulture)));
            if (extra != null)
            {
                heading.Inlines.Add(new Run("  " + extra) { FontWeight = FontWeights.Normal, Foreground = ink });
            }
            rows.Children.Add(new Border { Margin = new Thickness(0, pad * 0.45, 0, 0), Padding = new Thickness(Dip(1.2), Dip(0.35), Dip(1.2), Dip(0.35)), Background = color ? Card : Brushes.White, BorderBrush = color ? Accent : Brushes.Black, BorderThickness = color ? new Thickness(Dip(0.8), 0, 0, 0) : new Thickness(Dip(0.8), 0, 0, 0.5), Child = heading });
        }
        // Adds one table row with three columns: name, value and an optional badge. With strong
        // set, the value shows strong in bold first and then value after a middle dot. Shading
        // only applies in colour, but the zebra counter still advances in monochrome.
        void Row(string name, string value, string? strong = null, (string Text, Brush Back, Brush Fore)? badge = null, bool mono = false, Brush? valueBrush = null)
        {
            var line = new Grid
            {
                Background = color && zebra++ % 2 == 1 ? Zebra : Brushes.White,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(Dip(compact ? 11 : 15)) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
            };
            line.Children.Add(Caption(name, 6.8, dim));
            var valueText = new TextBlock { FontFamily = mono ? Mono : Font, FontSize = Pt(mono ? 6.4 : 6.8), Foreground = valueBrush ?? ink, TextTrimming = TextTrimming.CharacterEllipsis };
            if (strong != null)
            {
                valueText.Inlines.Add(new Run(strong) { FontWeight = FontWeights.SemiBold, Foreground = ink });
                if (value.Length > 0)
                {
                    valueText.Inlines.Add(new Run(" · " + value) { Foreground = valueBrush ?? dim });
                }
            }
            else
            {
                valueText.Text = value;
            }
            Grid.SetColumn(valueText, 1);
            line.Children.Add(valueText);
            if (badge is { } b)
            {
                var badgeBorder = new Border { Background = color ? b.Back : Brushes.White, BorderBrush = Brushes.Black, BorderThickness = new Thickness(color ? 0 : 0.6), CornerRadius = new CornerRadius(Dip(0.8)), Padding = new Thickness(Dip(1), 0, Dip(1), 0), Margin = new Thickness(Dip(1), 0, 0, 0), Child = Caption(b.Text, 6, color ? b.Fore : Brushes.Black) };
                Grid.SetColumn(badgeBorder, 2);
                line.Children.Add(badgeBorder);
            }
            // The grid's background is copied to the wrapping border, so the padding is shaded as
            // well. The GPU code below relies on this Border-over-Grid shape.
            rows.Children.Add(new Border { Padding = new Thickness(Dip(2), Dip(0.25), Dip(1.2), Dip(0.25)), Background = line.Background, Child = line });
        }

        Section(t["Inventur.Abschnitt.System"]);
        if (report.SystemUuid != null)
        {
            Row(t["Inventur.Feld.Uuid"], report.SystemUuid, mono: true);
        }
        if (!compact)
        {
            // A mainboard row needs the board name or the BIOS version. BiosMonth appends
            // "(MM/YYYY)" when the BIOS date is long enough.
            var baseBoard = hardware?.Board ?? hardware?.BiosVersion;
            if (baseBoard != null)
            {
                Row(t["Inventur.Feld.Mainboard"], string.Join(" · ", new[] { hardware?.Board, hardware?.BiosVersion is { } bios ? $"BIOS {bios}{BiosMonth(hardware.BiosDate)}" : null }.OfType<string>()), mono: false);
            }
        }
        string? built = hardware?.ManufactureYear is { } year ? t.Format("Inventur.Wert.Hergestellt", year) : null;
        string? basisNote = hardware?.ManufactureBasis;
        // OS without the leading "Windows ", the TPM version, and a Secure Boot note only when it
        // is on. Missing parts are dropped, so the row can be empty.
        string? osRow = string.Join(" · ", new[] { Os(hardware?.OperatingSystem), hardware?.Tpm is { Version: { } tpmVersion } ? $"TPM {tpmVersion}" : null, hardware?.SecureBoot == true ? t["Inventur.Wert.SecureBoot"] : null }.OfType<string>());
        if (built != null)
        {
            // The roll shows just the year text. Paper shows the year in bold, followed by the
            // basis note when there is one.
            Row(t["Inventur.Feld.Hergestellt"], compact ? built : basisNote ?? "", compact ? null : built);
        }
        if (osRow.Length > 0)
        {
            Row(t["Inventur.Feld.Windows"], osRow);
        }

        if (hardware?.Processor is { } processorName)
        {
            Section(t["Inventur.Abschnitt.Prozessor"]);
            // MHz to GHz with one decimal in the current culture, for example 3600 becomes "3.6
            // GHz".
            string? frequency = hardware.ProcessorMaxMhz is { } mhz ? (mhz / 1000.0).ToString("0.0", CultureInfo.CurrentCulture) + " GHz" : null;
            // When the logical processor count is unknown, the core count stands in for it.
            string? cores = hardware.Cores is { } coreCount ? t.Format("Inventur.Wert.Kerne", coreCount, hardware.LogicalProcessors ?? coreCount) : null;
            if (compact)
            {
                Row(t["Inventur.Feld.Cpu"], string.Join(" · ", new[] { cores, frequency }.OfType<string>()), CleanCpu(processorName));
            }
            else
            {
                Row(t["Inventur.Feld.Cpu"], frequency ?? "", CleanCpu(processorName));
                if (cores != null)
                {
                    Row(t["Inventur.Feld.Kerne"], string.Join(" · ", new[] { cores, hardware.ProcessorSocket is { } socket ? t.Format("Inventur.Wert.Sockel", socket) : null }.OfType<string>()));
                }
            }
        }
        var modules = hardware?.MemoryModules ?? Array.Empty<MemoryModule>();
        // Takes the speed of the first module reporting more than 0 MHz. Stays null if none does.
        int? speed = modules.Select(m => m.SpeedMhz).FirstOrDefault(s => s is > 0);
        // For example 16 GiB of DDR4 at 3200 MHz gives "16 GB DDR4-3200", followed by the slot
        // usage when slot count is known. Parts that are empty or only spaces are dropped.
        string ramState = string.Join(" · ", new[] { Ram(hardware?.MemoryBytes) + (hardware?.MemoryType is { } type ? $" {type}{(speed is { } speedMhz ? $"-{speedMhz}" : "")}" : ""), hardware?.MemorySlots is { } slots ? t.Format("Inventur.Wert.Steckplaetze", modules.Count, slots) : null }.OfType<string>().Where(s => s.Trim().Length > 0));
        if (compact)
        {
            Section(t["Inventur.Abschnitt.SpeicherKurz"]);
            // Groups modules by size, so two 8 GiB modules read "2×8 GB".
            var counts = modules.GroupBy(m => m.Bytes).Select(g => $"{g.Count()}×{Ram(g.Key)}");
            // The bold part is the text before the first middle dot in ramState, i.e. the total
            // and type without slot usage.
            Row(t["Inventur.Feld.Ram"], string.Join(" · ", counts), ramState.Split(" · ")[0]);
        }
        else
        {
            Section(t["Inventur.Abschnitt.Speicher"], ramState);
            // Paper lists at most four modules, each as slot, maker and part number, with the size
            // in bold.
            foreach (var module in modules.Take(4))
            {
                Row(Slot(module.Slot), string.Join(" ", new[] { module.Manufacturer, module.PartNumber }.OfType<string>()), Ram(module.Bytes));
            }
        }

        // At most four fixed disks are shown, in report order.
        var disks = report.FixedDisks.Take(4).ToList();
        if (disks.Count > 0)
        {
            Section(t["Inventur.Abschnitt.Laufwerke"]);
            foreach (var disk in disks)
            {
                // Health picks the badge text and its colour pair. Any unlisted state counts as
                // unknown.
                var (state, back, fore) = disk.Health switch
                {
                    DiskState.Ok => (t["Inventur.Smart.Gut"], SuccessLight, Success),
                    DiskState.Warning => (t["Inventur.Smart.Warnung"], WarningLight, Warning),
                    DiskState.Critical => (t["Inventur.Smart.Schlecht"], DangerLight, Danger),
                    _ => (t["Inventur.Smart.Unbekannt"], Card, Dimmed),
                };
                // Kind is media type, plus bus type on paper. When both are missing the disk name
                // is used as the row name.
                var kind = string.Join(" ", new[] { disk.MediaType, compact ? null : disk.BusType }.OfType<string>());
                var detail = compact ? string.Join(" · ", new[] { disk.BusType, disk.PowerOnHours is { } hours ? t.Format("Inventur.Wert.Stunden", hours) : null }.OfType<string>())
                    : string.Join(" · ", new[] { disk.Model, disk.SerialNumber }.OfType<string>());
                // The roll badge only shows the last word of the localised state text.
                Row(kind.Length > 0 ? kind : disk.Name, detail, Size(disk.SizeBytes), badge: (compact ? state.Split(' ')[^1] : state, back, fore), mono: false);
                if (!compact && DiskFacts(disk) is { Length: > 0 } facts)
                {
                    // The facts row has no name. Its text turns red for critical and orange for
                    // warning in colour, and is dimmed otherwise.
                    Row("", facts, valueBrush: color && disk.Health is DiskState.Warning or DiskState.Critical ? (disk.Health == DiskState.Critical ? Danger : Warning) : dim);
                }
            }
        }

        // Prefers the detailed adapter list. Otherwise plain adapter names are wrapped with all
        // other fields null, and an empty list hides the section.
        IReadOnlyList<GraphicsAdapter> graphics = hardware?.GraphicsAdapters ?? hardware?.Graphics?.Select(g => new GraphicsAdapter(g, null, null, null, null, null, null)).ToList() ?? new List<GraphicsAdapter>();
        if (graphics.Count > 0)
        {
            Section(t["Inventur.Abschnitt.Grafik"]);
            if (compact)
            {
                // The roll puts all adapters on one row as short names with memory size.
                Row(t["Inventur.Feld.Gpu"], string.Join(" · ", graphics.Select(g => ShortGpu(g.Name) + (g.MemoryBytes is { } bytes ? " " + Size(bytes) : ""))));
            }
            else
            {
                // At most three adapters on paper. They are numbered only when there is more than
                // one.
                for (int i = 0; i < Math.Min(3, graphics.Count); i++)
                {
                    var gpu = graphics[i];
                    string memSize;
                    if (gpu.Shared == true)
                    {
                        memSize = t["Inventur.Wert.Geteilt"];
                    }
                    else
                    {
                        memSize = gpu.MemoryBytes is { } gbytes ? Size(gbytes) ?? "" : "";
                    }
                    var dedicated = gpu.Shared == false;
                    // A dedicated GPU gets its name in bold with memory behind. Shared or unknown
                    // ones are first added without a bold part, and their value text is then
                    // rewritten below.
                    Row(graphics.Count > 1 ? t.Format("Inventur.Feld.GpuNr", i + 1) : t["Inventur.Feld.Gpu"], dedicated ? memSize : memSize.Length > 0 ? memSize : "", dedicated ? gpu.Name : null);
                    if (!dedicated)
                    {
                        static Grid LineGrid(UIElement e) => (Grid)((Border)e).Child;
                        // The row just added is a Border over a Grid whose second child is the
                        // value TextBlock. Its text becomes the name plus, when known, the memory
                        // or shared note.
                        var cell = LineGrid(rows.Children[^1]).Children[1];
                        ((TextBlock)cell).Text = gpu.Name + (memSize.Length > 0 ? " · " + memSize : "");
                    }
                }
            }
        }

        // The section appears when a battery is reported or the chassis is exactly "Notebook".
        if (!compact && (hardware?.Battery != null || hardware?.Chassis == "Notebook"))
        {
            Section(t["Inventur.Abschnitt.Notebook"]);
            // Picks the first monitor with a diagonal strictly between 9 and 19 inches.
            var display = hardware?.Monitors?.FirstOrDefault(m => m.DiagonalInches is > 9 and < 19);
            if (display != null)
            {
                Row(t["Inventur.Feld.Bildschirm"], string.Join(" · ", new[] { $"{display.DiagonalInches.Value:0.#}″", display.Model ?? display.Manufacturer }.OfType<string>()));
            }
            if (hardware?.Battery is { } battery)
            {
                // A battery with a known health below 50 % gets the weak badge.
                bool weak = battery.HealthPercent is { } percent && percent < 50;
                Row(t["Inventur.Feld.Akku"], battery.HealthPercent is { } p ? t.Format("Inventur.Wert.Akku", p, Wh(battery.FullChargeCapacityMwh), Wh(battery.DesignCapacityMwh)) : t["Inventur.Wert.AkkuUnbekannt"], badge: weak ? (t["Inventur.Wert.AkkuSchwach"], WarningLight, Warning) : null);
            }
        }
        else if (compact && hardware?.Battery?.HealthPercent is { } health)
        {
            Section(t["Inventur.Abschnitt.Notebook"]);
            Row(t["Inventur.Feld.Akku"], $"{health} %", badge: health < 50 ? (t["Inventur.Wert.AkkuSchwach"], WarningLight, Warning) : null);
        }

        if (!compact && hardware?.Network is { Count: > 0 } network)
        {
            Section(t["Inventur.Abschnitt.Sonstiges"]);
            // Names of at most two adapters, then the MAC of the first adapter when known.
            Row(t["Inventur.Feld.Netzwerk"], string.Join(" · ", network.Take(2).Select(n => n.Name)) + (network[0].Mac is { } mac ? " · " + mac : ""));
        }

        bottom.Children.Add(rows);
        root.Children.Add(bottom);

        if (format.OnPaper)
        {
            // On paper the content is trimmed to the format height and then clipped, so the label
            // never grows past its quarter.
            Fit(root, rows, Dip(format.HeightMm));
            root.Height = Dip(format.HeightMm);
            root.ClipToBounds = true;
        }
        else
        {
            root.Measure(new Size(width, double.PositiveInfinity));
            // On the roll the height comes from the content, but is never less than 40 mm.
            root.Height = Math.Max(Dip(40), root.DesiredSize.Height);
        }
        // A final layout at the chosen height, so callers can place or print the element right
        // away.
        root.Measure(new Size(width, root.Height));
        root.Arrange(new Rect(0, 0, width, root.Height));
        return root;
    }

    /// <summary>
    /// Removes table rows from the end until the whole label fits in height. After each removal,
    /// any headings left at the end are removed as well, since only headings wrap a bare TextBlock;
    /// this keeps a section title from standing without rows.
    /// </summary>
    private static void Fit(DockPanel root, StackPanel rows, double height)
    {
        double Needed()
        {
            // Invalidates the measure from the rows panel up to the root, so the next measure
            // reflects the removed children instead of a cached size.
            for (UIElement? element = rows; element != null; element = VisualTreeHelper.GetParent(element) as UIElement)
            {
                element.InvalidateMeasure();
            }
            root.Measure(new Size(root.Width, double.PositiveInfinity));
            return root.DesiredSize.Height;
        }

        // Stops once the label fits or the table is empty. An empty table is accepted even when
        // the rest is still too tall.
        while (rows.Children.Count > 0 && Needed() > height)
        {
            rows.Children.RemoveAt(rows.Children.Count - 1);
            while (rows.Children.Count > 0 && rows.Children[^1] is Border { Child: TextBlock })
            {
                rows.Children.RemoveAt(rows.Children.Count - 1);
            }
        }
    }

    /// <summary>
    /// Turns a one-line caption into a wrapping one. Used for the findings band.
    /// </summary>
    private static TextBlock Wrapped(TextBlock text)
    {
        text.TextTrimming = TextTrimming.None;
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    /// <summary>
    /// Docks the element at the top and adds it to the panel.
    /// </summary>
    private static void Top(DockPanel panel, UIElement element)
    {
        DockPanel.SetDock(element, Dock.Top);
        panel.Children.Add(element);
    }

    /// <summary>QR-Code als feste Geometrie, läuft im Drucker wie auf dem Schirm.</summary>
    private static FrameworkElement Qr(string text, double size)
    {
        using var generator = new QRCodeGenerator();
        // Error correction level M.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var modules = data.ModuleMatrix;
        int count = modules.Count;
        const int quiet = 3;
        // Nonzero fill lets the overlapping module squares merge into one filled shape.
        var geometry = new GeometryGroup { FillRule = FillRule.Nonzero };
        for (int row = 0; row < count; row++)
        {
            for (int column = 0; column < count; column++)
            {
                if (modules[row][column])
                {
                    // 1,02 statt 1: So überlappen die Ränder angrenzender Module.
                    geometry.Children.Add(new RectangleGeometry(new Rect(column, row, 1.02, 1.02)));
                }
            }
        }
        geometry.Freeze();
        // Drei Module der Ruhezone werden auf jeder Seite abgeschnitten.
        // The QR matrix includes its four-module quiet zone. The whole matrix is drawn at its
        // module size (size/span) and shifted up and left by three modules; the canvas clip then
        // drops three modules on each side. Example: count 29 gives span 23, so with size 100 a
        // module is 4.35 wide and the matrix starts at -13.0.
        int span = count - 2 * quiet;
        double module = size / span;
        var code = new System.Windows.Shapes.Path
        {
            Data = geometry, Fill = Brushes.Black, Stretch = Stretch.None,
            RenderTransform = new ScaleTransform(module, module),
        };
        // The canvas is exactly size square and clips, so the shifted code never draws outside its
        // square.
        var canvas = new Canvas { Width = size, Height = size, ClipToBounds = true };
        Canvas.SetLeft(code, -quiet * module);
        Canvas.SetTop(code, -quiet * module);
        canvas.Children.Add(code);
        return canvas;
    }

    /// <summary>
    /// Tries three patterns in order: Core iN model, Core Ultra, then Ryzen. For example "AMD Ryzen
    /// 5 PRO 4650U with Radeon Graphics" gives "Ryzen 5 PRO 4650U". Otherwise the cleaned name is
    /// used. If that is longer than 14 characters, its last word containing a digit is used, or its
    /// first 14 characters when no word has one.
    /// </summary>
    internal static string? ShortCpu(string? processor)
    {
        if (processor == null)
        {
            return null;
        }
        var model = ShortCore().Match(processor);
        if (model.Success)
        {
            return model.Value;
        }
        var ultra = ShortUltra().Match(processor);
        if (ultra.Success)
        {
            return "Ultra " + ultra.Groups[1].Value;
        }
        var ryzen = ShortRyzen().Match(processor);
        if (ryzen.Success)
        {
            return "Ryzen " + ryzen.Groups[1].Value;
        }
        var cleaned = CleanCpu(processor);
        return cleaned.Length > 14 ? cleaned.Split(' ').LastOrDefault(w => w.Any(char.IsDigit)) ?? cleaned[..14] : cleaned;
    }

    /// <summary>Entfernt die Marketingfloskeln aus dem WMI-Namen.</summary>
    internal static string CleanCpu(string processor)
    {
        // For example "Intel(R) Core(TM) i5-10210U CPU @ 1.60GHz" loses (R) and (TM), then " CPU",
        // then everything from " @", leaving "Intel Core i5-10210U".
        var cleaned = processor.Replace("(R)", "", StringComparison.OrdinalIgnoreCase)
            .Replace("(TM)", "", StringComparison.OrdinalIgnoreCase)
            .Replace(" CPU", "", StringComparison.Ordinal)
            .Replace(" Processor", "", StringComparison.Ordinal);
        int at = cleaned.IndexOf(" @", StringComparison.Ordinal);
        if (at > 0)
        {
            cleaned = cleaned[..at];
        }
        // The generation prefix only goes when it starts the string. " 6-Core" style counts go
        // anywhere, and double spaces left by removals collapse at the end.
        cleaned = Regex.Replace(cleaned, @"^\d+th Gen ", "");
        cleaned = Regex.Replace(cleaned, @"\s+\d+-Core\b", "");
        return Regex.Replace(cleaned, @"\s{2,}", " ").Trim();
    }

    /// <summary>
    /// For example "Intel(R) UHD Graphics 620" becomes "UHD  620" and then "UHD 620" after spaces
    /// are collapsed.
    /// </summary>
    private static string ShortGpu(string name) =>
        Regex.Replace(name.Replace("NVIDIA GeForce ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("Intel(R) ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("Graphics", "", StringComparison.OrdinalIgnoreCase)
            .Replace("AMD Radeon", "Radeon", StringComparison.OrdinalIgnoreCase), @"\s{2,}", " ").Trim();

    /// <summary>
    /// Binary units: 17179869184 bytes gives "16 GB", and 536870912 bytes gives "512 MB" via the
    /// 20-bit shift. Null, zero or negative gives null.
    /// </summary>
    internal static string? Ram(long? bytes) => bytes is > 0
        ? bytes >= 1024L * 1024 * 1024 ? $"{bytes / (1024.0 * 1024 * 1024):0.#} GB" : $"{bytes >> 20} MB"
        : null;

    /// <summary>
    /// "ChannelA-DIMM0" becomes "A-DIMM0". "Channel" is removed case-insensitively but "Bank" only
    /// in that exact case, and a null slot shows a dash.
    /// </summary>
    internal static string Slot(string? slot) => slot?.Replace("Channel", "", StringComparison.OrdinalIgnoreCase).Replace("Bank", "", StringComparison.Ordinal).Trim() ?? "–";

    private static string? Os(string? os)
    {
        // "Windows 11 Pro" becomes "11 Pro". Names that do not start with "Windows" come back
        // unchanged.
        var shortened = os?.Replace("Windows ", "", StringComparison.Ordinal);
        return shortened != null && os!.StartsWith("Windows", StringComparison.Ordinal)
            ? shortened
            : os;
    }

    /// <summary>
    /// Reads the date as year first and month at positions 5–6, so "2021-03-15" gives " (03/2021)".
    /// Dates shorter than seven characters give nothing.
    /// </summary>
    private static string BiosMonth(string? date) =>
        date is { Length: >= 7 } ? $" ({date[5..7]}/{date[..4]})" : "";

    /// <summary>Bevorzugt die erste SSD, sonst die erste Platte.</summary>
    private static string? MainDisk(InventoryReport report)
    {
        // Sorting on the bool puts SSDs first, and the stable order keeps the first SSD in the
        // report. If there is none, the first disk is taken.
        var disk = report.FixedDisks.OrderByDescending(d => d.MediaType == "SSD").FirstOrDefault();
        // Trim removes the leading space when the size is unknown, so only the media type is left.
        return disk == null ? null : $"{Size(disk.SizeBytes)} {disk.MediaType}".Trim();
    }

    /// <summary>SMART-Beobachtungen in kurz, damit die Zeile auf den Zettel passt.</summary>
    private static string DiskFacts(DiskEntry d)
    {
        // Builds the facts in a fixed order: wear, reallocated, pending and uncorrectable sectors,
        // media errors, hours and temperature. A predicted failure always goes to the front.
        var t = DalsarioTexts.Instance;
        var parts = new List<string>();
        if (d.WearPercent is { } wear)
        {
            parts.Add(t.Format("Inventur.Wert.Abnutzung", wear));
        }
        if (d.ReallocatedSectors is > 0 and var reallocated)
        {
            parts.Add(t.Format("Inventur.Wert.Ersetzt", reallocated));
        }
        else if (d.MediaType == "HDD" && d.ReallocatedSectors == 0)
        {
            // Auf einer HDD ein klarer Befund; bei SSD bleibt der Wert still.
            parts.Add(t.Format("Inventur.Wert.Ersetzt", 0));
        }
        if (d.PendingSectors is > 0 and var pending)
        {
            parts.Add(t.Format("Inventur.Wert.Schwebend", pending));
        }
        if (d.UncorrectableSectors is > 0 and var uncorrectable)
        {
            parts.Add(t.Format("Inventur.Wert.Unkorrigierbar", uncorrectable));
        }
        if (d.Findings?.Any(f => f.Kind == "PredictFailure") == true)
        {
            parts.Insert(0, t["Inventur.Wert.AusfallDroht"]);
        }
        if (d.MediaErrors is > 0 and var errors)
        {
            parts.Add(t.Format("Inventur.Wert.Medienfehler", errors));
        }
        if (d.PowerOnHours is { } hours)
        {
            parts.Add(t.Format("Inventur.Wert.Stunden", hours));
        }
        if (d.TemperatureCelsius is { } temperature)
        {
            parts.Add($"{temperature} °C");
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Only positive sizes are formatted, using WipeReport's nominal size text. Anything else gives
    /// null.
    /// </summary>
    internal static string? Size(long? bytes) => bytes is > 0 ? WipeReport.NominalSize(bytes.Value) : null;

    /// <summary>
    /// mWh to Wh with one decimal, for example 45000 gives "45.0". Unknown capacities show "?".
    /// </summary>
    private static string Wh(int? mwh) => mwh == null ? "?" : (mwh.Value / 1000.0).ToString("0.0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Parses a "#RRGGBB" string and freezes the brush, so the shared static instances cannot be
    /// changed.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>Millimeter zu 1/96 Zoll, in Einklang mit <see cref="WipeLabels.Dip"/>.</summary>
    public static double Dip(double mm) => WipeLabels.Dip(mm);

    /// <summary>
    /// Core model such as "i7-8650U": the digit is 3, 5, 7 or 9, then a dash and word characters.
    /// </summary>
    [GeneratedRegex(@"i[3579]-\w+", RegexOptions.CultureInvariant)]
    private static partial Regex ShortCore();

    /// <summary>
    /// Group 1 holds the tier digit and model, for example "7 155H".
    /// </summary>
    [GeneratedRegex(@"Ultra\s+(\d\s+\w+)", RegexOptions.CultureInvariant)]
    private static partial Regex ShortUltra();

    /// <summary>
    /// Group 1 holds the tier digit and model, with an optional PRO before or after the digit.
    /// </summary>
    [GeneratedRegex(@"Ryzen\s+((?:PRO\s+)?\d\s+(?:PRO\s+)?\w+)", RegexOptions.CultureInvariant)]
    private static partial Regex ShortRyzen();
}
