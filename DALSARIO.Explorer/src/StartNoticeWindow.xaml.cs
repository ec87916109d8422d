/*
 * Shows the start notice with the terms of use and returns the user's choice through DialogResult.
 * With needsAcceptance true, the terms open expanded, the accept box and quit button appear, and
 * OK stays disabled until the box is ticked. A stopwatch started on first render measures how long
 * the terms were on screen before OK.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using Dalsario.Design;

namespace DALSARIO.Explorer;

/// <summary>
/// Der Hinweis beim Start - mit den Nutzungsbedingungen, denen bei Bedarf
/// zugestimmt werden muss.
/// </summary>
public partial class StartNoticeWindow : Window
{
    /// <summary>Wie lange die Nutzungsbedingungen sichtbar sein müssen.</summary>
    private static readonly TimeSpan ReadingTime = TimeSpan.FromSeconds(15);

    private readonly bool _needsAcceptance;
    private readonly Stopwatch _shown = new();

    public StartNoticeWindow(bool needsAcceptance = false)
    {
        _needsAcceptance = needsAcceptance;
        InitializeComponent();

        var texts = DalsarioTexts.Instance;
        CautionText.Text = texts[Features.Clone ? "Hinweis.Vorsicht" : "Hinweis.VorsichtOhneKlonen"];
        TermsHeader.Text = texts.Format("Hinweis.BedingungenLesen", "1.0");
        TermsText.Text = texts["Nutzungsbedingungen.Text"];

        TermsExpander.IsExpanded = needsAcceptance;
        AcceptBox.Visibility = needsAcceptance ? Visibility.Visible : Visibility.Collapsed;
        QuitButton.Visibility = AcceptBox.Visibility;
        OkText.Text = texts[needsAcceptance ? "Hinweis.ZustimmenStarten" : "Hinweis.Verstanden"];
        // AcceptBox_Click enables OK again; without acceptance it is usable from the start.
        OkButton.IsEnabled = !needsAcceptance;

        // Wer nur Enter tippt, soll nicht den Text wegklicken.
        if (needsAcceptance)
            OkButton.IsDefault = false;

        // Timing starts once the content is drawn, not at construction, so the reading time counts
        // only while the text is visible.
        ContentRendered += (_, _) => _shown.Start();
    }

    private void AcceptBox_Click(object sender, RoutedEventArgs e)
    {
        OkButton.IsEnabled = AcceptBox.IsChecked == true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_needsAcceptance && AcceptBox.IsChecked != true)
            return;

        // Under 15 seconds only brings an information box; the dialog still closes with true
        // afterwards.
        if (_needsAcceptance && _shown.Elapsed < ReadingTime)
        {
            var texts = DalsarioTexts.Instance;
            MessageBox.Show(this,
                texts["Hinweis.ZuSchnell"], texts["Hinweis.ZuSchnellTitel"],
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        DialogResult = true;
    }

    private void Quit_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Die Nutzungsbedingungen öffnen sich im Browser.</summary>
    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute hands the address to the system's default handler; the returned
            // process, if any, is disposed at once.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Win32Exception)
        {
            // If no handler can be started, the address goes to the clipboard instead.
            Clipboard.SetText(e.Uri.AbsoluteUri);
        }

        e.Handled = true;
    }
}
