using System.Windows;
using System.Windows.Controls;
using DALSARIO.Explorer.Core.Wipe;
using Dalsario.Design;

namespace DALSARIO.Explorer.Wipe;

/// <summary>Etiketten für ausgewählte Löschungen drucken: Drucker, Format, Auftraggeber und
/// der erste freie Platz auf einem angebrochenen Bogen.</summary>
public partial class LabelPrintWindow : Window
{
    private readonly IReadOnlyList<WipeRecord> _records;

    public LabelPrintWindow(IReadOnlyList<WipeRecord> records)
    {
        InitializeComponent();
        _records = records;
        var settings = UserSettings.Load();
        CountText.Text = DalsarioTexts.Instance.Format("Etikettendruck.Anzahl", records.Count);
        var printers = WipeLabels.Printers();
        PrinterBox.ItemsSource = printers;
        PrinterBox.SelectedItem = printers.Contains(settings.WipePrinter ?? "") ? settings.WipePrinter : WipeLabels.Preferred(printers);
        FormatBox.ItemsSource = WipeLabels.Formats;
        FormatBox.SelectedItem = WipeLabels.Formats.FirstOrDefault(f => f.Key == settings.WipeLabelFormat) ?? WipeLabels.Formats[0];
        CustomerBox.IsChecked = settings.WipeLabelCustomer;
        // Attached only now, so restoring the saved format does not replace the saved printer.
        FormatBox.SelectionChanged += Format_Changed;
        ShowStartSlots();
    }

    /// <summary>Ein Bogenformat bietet seine Plätze zur Wahl; Rollen und das automatische Format
    /// beginnen immer am Anfang.</summary>
    private void ShowStartSlots()
    {
        var format = FormatBox.SelectedItem as LabelFormat;
        var paper = format is { OnPaper: true, Auto: false };
        StartPanel.Visibility = paper ? Visibility.Visible : Visibility.Collapsed;
        if (!paper) return;
        var (across, down) = WipeLabels.PaperGrid(format!);
        StartBox.ItemsSource = Enumerable.Range(1, Math.Max(1, across * down)).ToList();
        StartBox.SelectedIndex = 0;
    }

    private void Format_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (FormatBox.SelectedItem is LabelFormat format && PrinterBox.ItemsSource is IReadOnlyList<string> printers)
            PrinterBox.SelectedItem = WipeLabels.PrinterFor(format, printers, (PrinterBox.SelectedItem as string)!);
        ShowStartSlots();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var t = DalsarioTexts.Instance;
        if (PrinterBox.SelectedItem is not string printer || FormatBox.SelectedItem is not LabelFormat format)
        {
            ShowError(t["Loeschen.Fehler.KeinDrucker"]);
            return;
        }

        var options = new LabelOptions(CustomerBox.IsChecked == true, StartBox.SelectedItem as int? ?? 1);
        try
        {
            WipeLabels.Print(printer, format, _records, options);
        }
        catch (Exception ex) when (ex is System.Printing.PrintSystemException or InvalidOperationException or IOException)
        {
            ShowError(ex.Message);
            return;
        }

        var settings = UserSettings.Load();
        settings.WipePrinter = printer;
        settings.WipeLabelFormat = format.Key;
        settings.WipeLabelCustomer = options.ShowCustomer;
        settings.Save();
        DialogResult = true;
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }
}
