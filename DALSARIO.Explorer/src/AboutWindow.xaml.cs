using System.Windows;
using Dalsario.Design;

namespace DALSARIO.Explorer;

/// <summary>Name und Version des Programms.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow(string version)
    {
        InitializeComponent();
        // Set once at construction, so the text keeps the language that was active when the window
        // opened.
        VersionText.Text = DalsarioTexts.Instance.Format("Ueber.Version", version);
    }
}
