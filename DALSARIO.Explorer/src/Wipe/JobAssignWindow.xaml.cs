/*
 * Shows the free WIPE records as rows titled with the job number; on OK it gathers the selected
 * rows' records into Chosen and closes with a true dialog result.
 */
using System.Windows;
using System.Windows.Controls;
using DALSARIO.Explorer.Core.Wipe;
using Dalsario.Design;

namespace DALSARIO.Explorer.Wipe;

/// <summary>Ordnet einem Auftrag freie WIPE-Artikel zu (Doppelklick im Tab „WIPE").</summary>
public partial class JobAssignWindow : Window
{
    public JobAssignWindow(IReadOnlyList<WipeRecord> free, string jobNumber)
    {
        InitializeComponent();
        Title = Heading.Text = DalsarioTexts.Instance.Format("Auftrag.ZuordnenTitel", jobNumber);
        Grid.ItemsSource = free.Select(r => new WipeListRow(r)).ToList();
    }

    /// <summary>
    /// Stays empty until Ok_Click assigns it, so a cancelled dialog yields no records.
    /// </summary>
    public IReadOnlyList<WipeRecord> Chosen { get; private set; } = Array.Empty<WipeRecord>();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Assigned before DialogResult, because a true DialogResult closes a modal window.
        Chosen = Grid.SelectedItems.OfType<WipeListRow>().Select(r => r.Record).ToList();
        DialogResult = true;
    }
}
