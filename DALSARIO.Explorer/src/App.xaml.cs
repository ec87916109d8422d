using System.Windows;
using Dalsario.Design;

namespace DALSARIO.Explorer;

/// <summary>Start des Programms: Einstellungen, Sprache, Design, dann Hilfsmodus oder Hauptfenster.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Language and theme are applied before any launcher, so helper modes open in the user's
        // language and theme too.
        var settings = UserSettings.Load();
        DalsarioTexts.Instance.SetLanguage(settings.Language);
        DalsarioTheme.Apply(settings.Theme);
        // Each launcher checks the arguments, and the first one that handles them ends startup.
        // Order matters when arguments could match more than one.
        if (Cloning.CloneLauncher.TryHandle(e.Args)) return;
        if (DiskTest.DiskTestLauncher.TryHandle(e.Args)) return;
        if (Hex.HexLauncher.TryHandle(e.Args)) return;
        if (Inventory.InventoryLauncher.TryHandle(e.Args)) return;
        if (PcCleanup.PcCleanupLauncher.TryHandle(e.Args)) return;
        if (Setup.SetupMediaLauncher.TryHandle(e.Args)) return;
        if (Transfer.TransferLauncher.TryHandle(e.Args)) return;
        if (Wipe.WipeLauncher.TryHandle(e.Args)) return;
        if (ElevatedStorage.TryHandle(e.Args)) return;
        if (ElevatedSmart.TryHandle(e.Args)) return;
        // The main window only opens when no helper mode took the arguments. The first argument,
        // or null, is passed on to it.
        new MainWindow(settings, e.Args.FirstOrDefault()).Show();
    }
}
