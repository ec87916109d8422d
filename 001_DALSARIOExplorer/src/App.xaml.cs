using System.Windows;

namespace DALSARIO.Explorer;

/// <summary>Start des Programms: Einstellungen, Sprache, Design, dann Hilfsmodus oder Hauptfenster.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
    }
}
