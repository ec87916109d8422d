using System.Windows.Controls;
using System.Windows.Input;
using Dalsario.Design;

namespace DALSARIO.Explorer;

/// <summary>
/// Die Befehle des Hauptfensters mit ihren Tastenkürzeln. Das Fenster bindet sie (ConnectLayout);
/// Menü und Kontextmenü rufen sie über ihr Command auf.
/// </summary>
public static class ExplorerCommands
{
    /// <summary>
    /// Several shortcuts differ only by modifier: Ctrl+N and Ctrl+Shift+N, Ctrl+2 and Ctrl+Shift+2,
    /// F5 and Ctrl+F5. A new gesture must not repeat an existing key and modifier pair.
    /// </summary>
    public static RoutedUICommand Back { get; } = Create(nameof(Back), Key.Left, ModifierKeys.Alt);
    public static RoutedUICommand Forward { get; } = Create(nameof(Forward), Key.Right, ModifierKeys.Alt);
    public static RoutedUICommand Refresh { get; } = Create(nameof(Refresh), Key.F5);
    public static RoutedUICommand Up { get; } = Create(nameof(Up), Key.Up, ModifierKeys.Alt);
    public static RoutedUICommand FocusAddress { get; } = Create(nameof(FocusAddress), Key.L, ModifierKeys.Control);
    public static RoutedUICommand FocusSearch { get; } = Create(nameof(FocusSearch), Key.F, ModifierKeys.Control);
    public static RoutedUICommand NewWindow { get; } = Create(nameof(NewWindow), Key.N, ModifierKeys.Control);
    public static RoutedUICommand NewFolder { get; } = Create(nameof(NewFolder), Key.N, ModifierKeys.Control | ModifierKeys.Shift);
    /// <summary>
    /// Commands without a gesture still get a name, so the menus can show and route them.
    /// </summary>
    public static RoutedUICommand Open { get; } = Create(nameof(Open));
    public static RoutedUICommand Reveal { get; } = Create(nameof(Reveal));
    public static RoutedUICommand Rename { get; } = Create(nameof(Rename), Key.F2);
    public static RoutedUICommand DeleteEmptyFolders { get; } = Create(nameof(DeleteEmptyFolders));
    public static RoutedUICommand OpenHex { get; } = Create(nameof(OpenHex));
    public static RoutedUICommand OpenMail { get; } = Create(nameof(OpenMail));
    public static RoutedUICommand FindDuplicates { get; } = Create(nameof(FindDuplicates));
    public static RoutedUICommand CheckImages { get; } = Create(nameof(CheckImages));
    public static RoutedUICommand KeepAlways { get; } = Create(nameof(KeepAlways));
    public static RoutedUICommand Encrypt { get; } = Create(nameof(Encrypt));
    public static RoutedUICommand Decrypt { get; } = Create(nameof(Decrypt));
    public static RoutedUICommand SecureDelete { get; } = Create(nameof(SecureDelete));
    public static RoutedUICommand DeleteAndRemember { get; } = Create(nameof(DeleteAndRemember));
    public static RoutedUICommand DeletePermanently { get; } = Create(nameof(DeletePermanently), Key.Delete, ModifierKeys.Shift);
    public static RoutedUICommand CopyPath { get; } = Create(nameof(CopyPath), Key.C, ModifierKeys.Control | ModifierKeys.Shift);
    public static RoutedUICommand Properties { get; } = Create(nameof(Properties), Key.Enter, ModifierKeys.Alt);
    public static RoutedUICommand ShowFiles { get; } = Create(nameof(ShowFiles), Key.D1, ModifierKeys.Control);
    public static RoutedUICommand ShowSizes { get; } = Create(nameof(ShowSizes), Key.D2, ModifierKeys.Control);
    public static RoutedUICommand ViewDetails { get; } = Create(nameof(ViewDetails), Key.D6, ModifierKeys.Control | ModifierKeys.Shift);
    public static RoutedUICommand ViewThumbnails { get; } = Create(nameof(ViewThumbnails), Key.D2, ModifierKeys.Control | ModifierKeys.Shift);
    public static RoutedUICommand ToggleCompact { get; } = Create(nameof(ToggleCompact));
    public static RoutedUICommand TogglePreview { get; } = Create(nameof(TogglePreview), Key.P, ModifierKeys.Alt);
    public static RoutedUICommand Recalculate { get; } = Create(nameof(Recalculate), Key.F5, ModifierKeys.Control);
    public static RoutedUICommand Cut { get; } = Create(nameof(Cut), Key.X, ModifierKeys.Control);
    public static RoutedUICommand Copy { get; } = Create(nameof(Copy), Key.C, ModifierKeys.Control);
    public static RoutedUICommand Paste { get; } = Create(nameof(Paste), Key.V, ModifierKeys.Control);
    public static RoutedUICommand Delete { get; } = Create(nameof(Delete), Key.Delete);
    public static RoutedUICommand SelectAll { get; } = Create(nameof(SelectAll), Key.A, ModifierKeys.Control);

    // The text stays the name: the window sets every menu header from the texts itself.
    private static RoutedUICommand Create(string name) => new(name, name, typeof(ExplorerCommands));

    /// <summary>
    /// Each command gets exactly one gesture, and ShowGestures shows only the first KeyGesture.
    /// </summary>
    private static RoutedUICommand Create(string name, Key key, ModifierKeys modifiers = ModifierKeys.None)
        => new(name, name, typeof(ExplorerCommands), [new KeyGesture(key, modifiers)]);

    /// <summary>
    /// Schreibt zu jedem Menüeintrag (auch in Untermenüs) das Tastenkürzel seines Befehls in der
    /// gewählten Sprache, etwa "Strg+Umschalt+N" statt "Ctrl+Shift+N".
    /// </summary>
    public static void ShowGestures(ItemsControl menu)
    {
        // OfType skips separators and other non-MenuItem entries.
        foreach (MenuItem item in menu.Items.OfType<MenuItem>())
        {
            // Items without a routed command, or whose command has no key gesture, keep their
            // text.
            if (item.Command is RoutedCommand command
                && command.InputGestures.OfType<KeyGesture>().FirstOrDefault() is { } gesture)
                item.InputGestureText = Describe(gesture);
            // Recursion reaches submenus whether or not the item itself has a command.
            ShowGestures(item);
        }
    }

    private static string Describe(KeyGesture gesture)
    {
        DalsarioTexts t = DalsarioTexts.Instance;
        var parts = new List<string>();
        // Modifiers always appear in the order Ctrl, Shift, Alt, whatever order they were combined
        // in. For example, Control|Shift with N gives "Strg+Umschalt+N" in German.
        if (gesture.Modifiers.HasFlag(ModifierKeys.Control)) parts.Add(t["Taste.Strg"]);
        if (gesture.Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add(t["Taste.Umschalt"]);
        if (gesture.Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add(t["Taste.Alt"]);
        parts.Add(gesture.Key switch
        {
            >= Key.D0 and <= Key.D9 => (gesture.Key - Key.D0).ToString(),
            Key.Delete => t["Taste.Entf"],
            Key.Enter => t["Taste.Eingabe"],
            Key.Left => t["Taste.Links"],
            Key.Right => t["Taste.Rechts"],
            Key.Up => t["Taste.Hoch"],
            _ => gesture.Key.ToString(),
        });
        return string.Join("+", parts);
    }
}
