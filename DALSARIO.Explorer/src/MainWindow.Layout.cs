/*
 * Builds the main window's whole element tree in code. InitializeComponent sets size and culture,
 * merges the template dictionary, registers the click styles, and then calls one Build method per
 * area. Each Build method sets up the window's ready-made elements, binds their captions through
 * Texted, and returns the container, which is then docked into the root DockPanel. The small
 * helpers at the end set attached properties or shared looks and hand the element back, so the
 * calls can be nested. Many panels, cards and hints start Collapsed and stay hidden until other
 * code of the window shows them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Dalsario.Design;
using DALSARIO.Explorer.Core.FileSystem;

namespace DALSARIO.Explorer;

// Der Aufbau des Fensters: die Steuerelemente aus MainWindow.Elements.cs an ihrem Platz, ihre
// Beschriftungen aus den Texten (sie folgen dem Sprachwechsel), dann einmal ConnectLayout.
public partial class MainWindow
{
    /// <summary>
    /// Font of the symbol glyphs used on buttons, the theme menu, the search field and the notice
    /// close button; the strings set with it are character codes in that font.
    /// </summary>
    private const string Glyphs = "Segoe MDL2 Assets";

    /// <summary>
    /// The steps must run in this order. Every Build method below calls FindResource for templates
    /// and the file menu, and FindResource throws when a key is missing. So the template dictionary
    /// and the button styles have to be in Resources before the first Build call.
    /// </summary>
    private void InitializeComponent()
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Width = 1280;
        Height = 800;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Dates and numbers in bindings follow the user's culture instead of en-US.
        Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);

        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/DALSARIO.Explorer;component/src/MainWindow.Templates.xaml", UriKind.Relative),
        });
        // The buttons inside the item templates take their click handler from these styles.
        Resources["Explorer.Knopf.Laufwerk"] = ClickStyle(DriveCard_Click);
        Resources["Explorer.Knopf.Hex"] = ClickStyle(DiskHex_Click);
        Resources["Explorer.Knopf.Rettung"] = ClickStyle(DiskRecover_Click);
        Resources["Explorer.Knopf.Klonen"] = ClickStyle(DiskClone_Click);
        Resources["Explorer.Knopf.Initialisieren"] = ClickStyle(DiskInitialize_Click);
        Resources["Explorer.Knopf.PartitionAktionen"] = ClickStyle(PartitionActions_Click);
        Resources["Explorer.Knopf.PartitionOeffnen"] = ClickStyle(PartitionOpen_Click);
        Resources["Explorer.Knopf.Belassen"] = ClickStyle(KeepSegment_Click);

        var views = new Grid();
        foreach (UIElement view in new UIElement[]
                 {
                     BuildFolderView(), BuildThisPcView(), BuildDisksView(), BuildBlockedView(),
                     BuildDuplicatesView(), BuildKeepView(), BuildRemoteView(), BuildConnectionsView(),
                 })
            views.Children.Add(view);

        var main = new DockPanel();
        main.Children.Add(Docked(BuildHeader(), Dock.Top));
        main.Children.Add(Docked(BuildNotice(), Dock.Top));
        main.Children.Add(Docked(BuildCryptPanel(), Dock.Top));
        main.Children.Add(views);

        Navigation.Width = 240;
        Navigation.BorderThickness = new Thickness(0, 0, 1, 0);
        Navigation.SetResourceReference(BorderBrushProperty, "Dalsario.Linie");
        Navigation.ItemTemplate = (DataTemplate)FindResource("Explorer.Navigation.Eintrag");
        Navigation.GroupStyle.Add(new GroupStyle { HeaderTemplate = (DataTemplate)FindResource("Explorer.Navigation.Gruppe") });
        ScrollViewer.SetHorizontalScrollBarVisibility(Navigation, ScrollBarVisibility.Disabled);

        var root = new DockPanel();
        root.Children.Add(Docked(BuildEnvironmentBand(), Dock.Top));
        root.Children.Add(Docked(BuildMenuBar(), Dock.Top));
        root.Children.Add(Docked(BuildStatusBar(), Dock.Bottom));
        root.Children.Add(Docked(Navigation, Dock.Left));
        root.Children.Add(main);
        Content = root;

        ConnectLayout();
    }

    // ── Rahmen: Band, Menü, Status ───────────────────────────────────────────────

    private Border BuildEnvironmentBand()
    {
        // The band uses the theme's warning brush as its background, while the text is fixed white
        // rather than a theme brush, so it keeps the same contrast in light and dark themes.
        EnvironmentBand.SetResourceReference(Border.BackgroundProperty, "Dalsario.Warnung");
        EnvironmentBand.Padding = new Thickness(4);
        // Texted hands back the TextBlock it bound, which lets the element be created, bound to
        // "Fenster.Testversion" and assigned as the Border's child in one expression.
        EnvironmentBand.Child = Texted(new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
        }, TextBlock.TextProperty, "Fenster.Testversion");
        return EnvironmentBand;
    }

    /// <summary>
    /// Builds the menu bar row: the main menu with five drop-downs, the DE/EN switch, the theme
    /// menu and the changes button. Command entries are enabled according to their command's
    /// CanExecute. Entries made from new MenuItem() carry only a header and a command, while the
    /// named items are the window's own instances, so other code can reach them.
    /// </summary>
    private DockPanel BuildMenuBar()
    {
        // With IsCheckable the two view options toggle their own IsChecked on each click, with no
        // handler needed for the tick mark.
        ShowHiddenItem.IsCheckable = true;
        ShowFolderSizesItem.IsCheckable = true;
        // Each top-level entry is built by Item, which binds the header text and adds the children
        // in the given order. Separators are plain Controls, so they fit the same params list.
        MainMenu.Items.Add(Item(new MenuItem(), "Menue.Datei",
            Command(ExplorerCommands.NewWindow, "Befehl.NewWindow"),
            Command(ExplorerCommands.NewFolder, "Befehl.NewFolder"),
            new Separator(),
            Command(ExplorerCommands.Open, "Befehl.Open"),
            Command(ExplorerCommands.Reveal, "Befehl.Reveal"),
            Command(ExplorerCommands.Properties, "Befehl.Properties"),
            new Separator(),
            Item(ExitMenuItem, "Menue.Beenden")));
        MainMenu.Items.Add(Item(new MenuItem(), "Menue.Bearbeiten",
            Command(ExplorerCommands.Cut, "Befehl.Cut"),
            Command(ExplorerCommands.Copy, "Befehl.Copy"),
            Command(ExplorerCommands.Paste, "Befehl.Paste"),
            Command(ExplorerCommands.CopyPath, "Befehl.CopyPath"),
            Command(ExplorerCommands.SelectAll, "Befehl.SelectAll"),
            new Separator(),
            Command(ExplorerCommands.Rename, "Befehl.Rename"),
            Command(ExplorerCommands.Delete, "Befehl.Delete"),
            Command(ExplorerCommands.DeletePermanently, "Befehl.DeletePermanently"),
            Command(ExplorerCommands.SecureDelete, "Befehl.SecureDelete"),
            Command(ExplorerCommands.DeleteAndRemember, "Befehl.DeleteAndRemember"),
            new Separator(),
            Command(ExplorerCommands.KeepAlways, "Befehl.KeepAlways"),
            new Separator(),
            Command(ExplorerCommands.Encrypt, "Befehl.Encrypt"),
            Command(ExplorerCommands.Decrypt, "Befehl.Decrypt"),
            new Separator(),
            Item(ChangesItem, "Menue.AendernErlauben")));
        MainMenu.Items.Add(Item(new MenuItem(), "Menue.Ansicht",
            Command(ExplorerCommands.Back, "Befehl.Back"),
            Command(ExplorerCommands.Forward, "Befehl.Forward"),
            Command(ExplorerCommands.Up, "Befehl.Up"),
            Command(ExplorerCommands.Refresh, "Befehl.Refresh"),
            Command(ExplorerCommands.FocusAddress, "Befehl.FocusAddress"),
            Command(ExplorerCommands.FocusSearch, "Befehl.FocusSearch"),
            new Separator(),
            Command(ExplorerCommands.ViewDetails, "Befehl.ViewDetails", ViewDetailsItem),
            Command(ExplorerCommands.ViewThumbnails, "Befehl.ViewThumbnails", ViewThumbnailsItem),
            Command(ExplorerCommands.ToggleCompact, "Befehl.ToggleCompact", CompactItem),
            Command(ExplorerCommands.TogglePreview, "Befehl.TogglePreview", ShowPreviewItem),
            new Separator(),
            Item(ShowHiddenItem, "Menue.Versteckte"),
            Item(ShowFolderSizesItem, "Menue.Ordnergroessen"),
            new Separator(),
            Command(ExplorerCommands.ShowFiles, "Befehl.ShowFiles"),
            Command(ExplorerCommands.ShowSizes, "Befehl.ShowSizes"),
            Command(ExplorerCommands.Recalculate, "Befehl.Recalculate")));
        MainMenu.Items.Add(Item(new MenuItem(), "Menue.Extras",
            Item(ShowDisksMenuItem, "Menue.Datentraeger"),
            Item(DiskTestMenuItem, "Menue.Plattentest"),
            new Separator(),
            Command(ExplorerCommands.FindDuplicates, "Befehl.FindDuplicates"),
            Command(ExplorerCommands.DeleteEmptyFolders, "Befehl.DeleteEmptyFolders"),
            Command(ExplorerCommands.CheckImages, "Befehl.CheckImages"),
            new Separator(),
            Command(ExplorerCommands.OpenHex, "Befehl.OpenHex"),
            Command(ExplorerCommands.OpenMail, "Befehl.OpenMail"),
            Item(MailFileMenuItem, "Menue.MailDatei"),
            Item(TransferMenuItem, "Menue.Ueberspielen"),
            new Separator(),
            Item(InventoryMenuItem, "Menue.Inventur"),
            Item(new MenuItem(), "Menue.Loeschen",
                Item(WipeMenuItem, "Menue.LoeschenStarten"),
                Item(WipeCaptureMenuItem, "Menue.StandortErfassen"),
                Item(WipeJobsMenuItem, "Menue.Auftrag"),
                Item(WipeListMenuItem, "Menue.Loeschliste")),
            Item(PcCleanupMenuItem, "Menue.PcAufraeumen"),
            Item(SetupMediaMenuItem, "Menue.SetupMedium")));
        MainMenu.Items.Add(Item(new MenuItem(), "Menue.Hilfe",
            Item(NoticeMenuItem, "Menue.Hinweis"),
            Item(SupportMenuItem, "Menue.Support"),
            new Separator(),
            Item(AboutMenuItem, "Menue.Ueber")));
        // A transparent background lets the bar show the window's own background instead of the
        // menu's default fill.
        MainMenu.Background = Brushes.Transparent;
        MainMenu.VerticalAlignment = VerticalAlignment.Center;

        // The captions are fixed language codes and are not translated. The Tag carries the
        // culture name, "de" or "en", that the chosen button stands for.
        LanguageDe.Content = "DE";
        LanguageDe.Tag = "de";
        LanguageEn.Content = "EN";
        LanguageEn.Tag = "en";
        // The shared GroupName makes the two radio buttons mutually exclusive, so checking EN
        // unchecks DE.
        foreach (RadioButton language in new[] { LanguageDe, LanguageEn })
        {
            language.GroupName = "Sprache";
            language.Margin = new Thickness(8, 0, 0, 0);
            language.VerticalAlignment = VerticalAlignment.Center;
        }

        // The theme menu's header is just a glyph. The three entries carry their DalsarioThemeMode
        // in Tag, so a single click path can read the chosen mode from whichever item was clicked.
        ThemeSymbol.FontFamily = new FontFamily(Glyphs);
        ThemeMenu.Header = ThemeSymbol;
        ThemeSystem.Tag = DalsarioThemeMode.System;
        ThemeLight.Tag = DalsarioThemeMode.Light;
        ThemeDark.Tag = DalsarioThemeMode.Dark;
        ThemeMenu.Items.Add(Item(ThemeSystem, "Darstellung.System"));
        ThemeMenu.Items.Add(Item(ThemeLight, "Darstellung.Hell"));
        ThemeMenu.Items.Add(Item(ThemeDark, "Darstellung.Dunkel"));
        // A separate Menu holds the theme entry, so it opens as a drop-down while sitting at the
        // right end of the bar, apart from the main menu.
        var themeBar = new Menu { Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        themeBar.Items.Add(ThemeMenu);

        ChangesGlyph.FontFamily = new FontFamily(Glyphs);
        ChangesGlyph.Margin = new Thickness(0, 0, 6, 0);
        ChangesGlyph.VerticalAlignment = VerticalAlignment.Center;
        // Horizontal pads a later child on the left only when both its left and right margins are
        // zero. ChangesGlyph comes first and already has a right margin of 6, so the gap between
        // glyph and text comes from the glyph itself.
        ChangesButton.Content = Horizontal(ChangesGlyph, ChangesText);
        ChangesButton.Margin = new Thickness(8, 2, 8, 2);
        ChangesButton.Padding = new Thickness(8, 2, 8, 2);

        // Children docked Right line up from the right edge in the order they are added.
        // ChangesButton lands at the far right, then the theme menu, EN and DE, and the main menu
        // fills the rest. Read left to right on screen, that is: menu, DE, EN, theme, changes.
        var bar = new DockPanel { LastChildFill = true };
        bar.Children.Add(Docked(ChangesButton, Dock.Right));
        bar.Children.Add(Docked(themeBar, Dock.Right));
        bar.Children.Add(Docked(LanguageEn, Dock.Right));
        bar.Children.Add(Docked(LanguageDe, Dock.Right));
        bar.Children.Add(MainMenu);
        return bar;
    }

    /// <summary>
    /// Builds the status line. The right-docked parts are added from the right edge inward:
    /// version, count, then the progress bar. StatusText fills the rest and is cut with an ellipsis
    /// when it does not fit. The progress bar is indeterminate and collapsed until shown.
    /// </summary>
    private Border BuildStatusBar()
    {
        StatusProgress.Width = 120;
        StatusProgress.Height = 10;
        StatusProgress.IsIndeterminate = true;
        StatusProgress.Margin = new Thickness(12, 0, 0, 0);
        StatusProgress.Visibility = Visibility.Collapsed;
        VersionText.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Gedimmt");
        VersionText.Margin = new Thickness(16, 0, 0, 0);
        CountText.Margin = new Thickness(16, 0, 0, 0);
        StatusText.TextTrimming = TextTrimming.CharacterEllipsis;

        var bar = new DockPanel();
        bar.Children.Add(Docked(VersionText, Dock.Right));
        bar.Children.Add(Docked(CountText, Dock.Right));
        bar.Children.Add(Docked(StatusProgress, Dock.Right));
        bar.Children.Add(StatusText);
        // Only the top border line is drawn (thickness 0,1,0,0), which separates the status line
        // from the content above it.
        var border = new Border { Padding = new Thickness(10, 4, 10, 4), BorderThickness = new Thickness(0, 1, 0, 0), Child = bar };
        border.SetResourceReference(Border.BorderBrushProperty, "Dalsario.Linie");
        return border;
    }

    // ── Kopf, Hinweisleiste, Verschlüsselung ─────────────────────────────────────

    private Grid BuildHeader()
    {
        // Search field with a fixed width of 220, a tooltip bound to the texts, and a glyph before
        // it. The two are grouped in SearchPanel so they dock to the right as one unit.
        SearchBox.Width = 220;
        SearchBox.VerticalContentAlignment = VerticalAlignment.Center;
        Texted(SearchBox, ToolTipProperty, "Suchen.Hinweis");
        SearchPanel.Orientation = Orientation.Horizontal;
        SearchPanel.Margin = new Thickness(8, 0, 0, 0);
        SearchPanel.Children.Add(new TextBlock
        {
            Text = "\uE721", FontFamily = new FontFamily(Glyphs), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });
        SearchPanel.Children.Add(SearchBox);
        AddressBox.VerticalContentAlignment = VerticalAlignment.Center;
        AddressBox.Margin = new Thickness(8, 0, 0, 0);

        // The four navigation buttons dock left and the search panel docks right. The address box
        // is added last, so it fills the space between them and grows with the window.
        var toolbar = new DockPanel();
        toolbar.Children.Add(Docked(Horizontal(
            ToolButton(ExplorerCommands.Back, "Befehl.Back", "\uE72B"),
            ToolButton(ExplorerCommands.Forward, "Befehl.Forward", "\uE72A"),
            ToolButton(ExplorerCommands.Up, "Befehl.Up", "\uE74A"),
            ToolButton(ExplorerCommands.Refresh, "Befehl.Refresh", "\uE72C")), Dock.Left));
        toolbar.Children.Add(Docked(SearchPanel, Dock.Right));
        toolbar.Children.Add(AddressBox);

        Heading.FontSize = 22;
        Heading.FontWeight = FontWeights.SemiBold;
        Heading.TextTrimming = TextTrimming.CharacterEllipsis;
        Heading.Margin = new Thickness(0, 10, 0, 0);
        Intro.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Gedimmt");
        Intro.TextWrapping = TextWrapping.Wrap;
        Intro.Margin = new Thickness(0, 2, 0, 8);

        // Three Auto rows stack the toolbar, the heading and the intro text, each as tall as its
        // content. InRow sets the row index on each element.
        var header = new Grid { Margin = new Thickness(16, 10, 16, 0) };
        header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        header.Children.Add(InRow(toolbar, 0));
        header.Children.Add(InRow(Heading, 1));
        header.Children.Add(InRow(Intro, 2));
        return header;
    }

    /// <summary>
    /// Builds the notice bar. The title and the text sit as inlines of a single TextBlock with a
    /// one-space Run between them, so they wrap together as one paragraph. The close button docks
    /// at the far right, the action button sits left of it, and the symbol docks left. The bar
    /// starts collapsed.
    /// </summary>
    private Border BuildNotice()
    {
        NoticeSymbol.FontSize = 16;
        NoticeSymbol.VerticalAlignment = VerticalAlignment.Center;
        NoticeSymbol.Margin = new Thickness(0, 0, 10, 0);
        NoticeTitle.FontWeight = FontWeights.SemiBold;
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        text.Inlines.Add(NoticeTitle);
        text.Inlines.Add(new Run(" "));
        text.Inlines.Add(NoticeText);
        NoticeAction.Margin = new Thickness(10, 0, 0, 0);
        NoticeAction.VerticalAlignment = VerticalAlignment.Center;
        NoticeCloseButton.Content = "\uE711";
        NoticeCloseButton.FontFamily = new FontFamily(Glyphs);
        NoticeCloseButton.MinWidth = 0;
        NoticeCloseButton.Margin = new Thickness(8, 0, 0, 0);
        NoticeCloseButton.VerticalAlignment = VerticalAlignment.Center;
        Texted(NoticeCloseButton, ToolTipProperty, "Hinweis.Schliessen");

        var panel = new DockPanel();
        panel.Children.Add(Docked(NoticeSymbol, Dock.Left));
        panel.Children.Add(Docked(NoticeCloseButton, Dock.Right));
        panel.Children.Add(Docked(NoticeAction, Dock.Right));
        panel.Children.Add(text);
        Notice.Child = panel;
        // The notice takes its look from the "Dalsario.Hinweis" resource as a dynamic reference,
        // so it follows theme changes.
        Notice.SetResourceReference(StyleProperty, "Dalsario.Hinweis");
        Notice.Visibility = Visibility.Collapsed;
        return Notice;
    }

    // The encryption feature is switched off (its commands never run); its panel stays hidden.
    private Border BuildCryptPanel()
    {
        CryptTitle.FontWeight = FontWeights.SemiBold;
        CryptRepeatField.Children.Add(CryptRepeatBox);
        CryptVersionField.Children.Add(CryptVersionBox);
        var target = new DockPanel();
        target.Children.Add(Docked(CryptChooseTargetButton, Dock.Right));
        target.Children.Add(CryptTargetBox);
        CryptRunButton.Content = CryptRunText;
        // The panel's parts stack top to bottom in the order listed. The target chooser docks its
        // button right, so the target box fills the remaining width.
        CryptPanel.Child = Vertical(CryptTitle, CryptText, CryptKeyBox, CryptRepeatField, CryptCapsLock, CryptVersionField,
            target, CryptDeleteBox, CryptError, Horizontal(CryptRunButton, CryptCancelButton), CryptStatus);
        CryptPanel.Visibility = Visibility.Collapsed;
        return CryptPanel;
    }

    // ── Ordner: Dateien, Miniaturen, Vorschau, Größen ───────────────────────────

    private TabControl BuildFolderView()
    {
        // One ContextMenu instance is assigned to both the file grid and the thumbnail list, so
        // both views show the same menu object.
        var fileMenu = (ContextMenu)FindResource("FileMenu");
        // Files is not passed through Table and stays editable. Its Name column has an editing
        // template, and every TextColumn is created read-only, so in-place editing only happens in
        // the name cell.
        Files.SelectionMode = DataGridSelectionMode.Extended;
        Files.SelectionUnit = DataGridSelectionUnit.FullRow;
        Files.CanUserAddRows = false;
        Files.CanUserDeleteRows = false;
        Files.ContextMenu = fileMenu;
        NameColumn.CellTemplate = (DataTemplate)FindResource("Explorer.Datei.Name");
        NameColumn.CellEditingTemplate = (DataTemplate)FindResource("Explorer.Datei.NameBearbeiten");
        // Sorting by Name uses the entry's name value, because a template column has no binding
        // path of its own to sort by.
        NameColumn.SortMemberPath = "Name";
        NameColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        NameColumn.MinWidth = 200;
        Headed(NameColumn, "Ordner.Spalte.Name");
        Files.Columns.Add(NameColumn);
        // A separate sortPath sorts by the underlying value instead of the displayed text. Sorting
        // text compares character by character, so a string starting with "9" would come after one
        // starting with "10". Sorting on Entry.Size or Entry.ModifiedAt compares the values
        // themselves.
        Files.Columns.Add(TextColumn("Ordner.Spalte.Geaendert", "ModifiedText", 140, sortPath: "Entry.ModifiedAt"));
        Files.Columns.Add(TextColumn("Ordner.Spalte.Typ", "TypeName", 170));
        Files.Columns.Add(TextColumn("Ordner.Spalte.Groesse", "SizeText", 100, sortPath: "Entry.Size", right: true));

        // Thumbnails use the same wrapping items panel as the drive cards, with horizontal
        // scrolling disabled so tiles wrap onto new rows instead of running off to the side.
        Thumbnails.ItemsPanel = (ItemsPanelTemplate)FindResource("Explorer.Flaeche");
        Thumbnails.ItemTemplate = (DataTemplate)FindResource("Explorer.Miniatur");
        Thumbnails.SelectionMode = SelectionMode.Extended;
        Thumbnails.ContextMenu = fileMenu;
        ScrollViewer.SetHorizontalScrollBarVisibility(Thumbnails, ScrollBarVisibility.Disabled);

        FilesEmptyTitle.FontSize = 16;
        FilesEmptyTitle.FontWeight = FontWeights.SemiBold;
        FilesEmptyTitle.HorizontalAlignment = HorizontalAlignment.Center;
        FilesEmptyText.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Gedimmt");
        FilesEmptyText.HorizontalAlignment = HorizontalAlignment.Center;
        // Overlay centers the empty-folder hint and makes it ignore the mouse, so clicks and
        // right-clicks pass through to the list beneath it in the same cell.
        Overlay(FilesEmpty, FilesEmptyTitle, FilesEmptyText);

        PreviewEmpty.Children.Add(PreviewEmptyText);
        // Files, Thumbnails and the empty hint share one cell through Stacked. PreviewPaneOf runs
        // first as an argument and fills the pane, then WithPreview puts list, splitter and pane
        // side by side. The property settings that follow act on the same elements after they are
        // placed.
        FilesTab.Content = WithPreview(Stacked(Files, Thumbnails, FilesEmpty), PreviewColumn, PreviewSplitter,
            PreviewPaneOf(PreviewPane, PreviewTitle, Vertical(PreviewDetails, PreviewBusy),
                PreviewImage, PreviewTextScroll, PreviewText, PreviewEmpty));
        PreviewTitle.TextWrapping = TextWrapping.Wrap;
        PreviewDetails.Margin = new Thickness(0, 4, 0, 4);
        PreviewBusy.IsIndeterminate = true;
        PreviewBusy.Height = 4;
        PreviewBusy.Visibility = Visibility.Collapsed;
        PreviewEmptyText.TextWrapping = TextWrapping.Wrap;
        PreviewEmptyText.TextAlignment = TextAlignment.Center;
        PreviewEmpty.VerticalAlignment = VerticalAlignment.Center;
        Texted(FilesTab, HeaderedContentControl.HeaderProperty, "Ordner.Dateien");

        // The size table is read-only with single selection, and column sorting is off, so rows
        // stay in the order the source gives them.
        Sizes.IsReadOnly = true;
        Sizes.SelectionMode = DataGridSelectionMode.Single;
        Sizes.CanUserSortColumns = false;
        Sizes.Columns.Add(TemplateColumn("Groessen.Spalte.Name", "Explorer.Groesse.Name", new DataGridLength(1, DataGridLengthUnitType.Star)));
        Sizes.Columns.Add(TextColumn("Groessen.Spalte.Groesse", "SizeText", 110, right: true));
        Sizes.Columns.Add(TemplateColumn("Groessen.Spalte.Anteil", "Explorer.Groesse.Anteil", new DataGridLength(170)));
        Sizes.Columns.Add(TextColumn("Groessen.Spalte.Dateien", "FileCountText", 90, right: true));
        Sizes.Columns.Add(TextColumn("Groessen.Spalte.Ordner", "FolderCountText", 90, right: true));
        // A warning banner above the size table, collapsed until needed. Its text sits as an
        // inline inside a wrapping TextBlock, so long messages break onto several lines.
        SizesIncomplete.SetResourceReference(StyleProperty, "Dalsario.Hinweis.Warnung");
        SizesIncomplete.Visibility = Visibility.Collapsed;
        var incomplete = new TextBlock { TextWrapping = TextWrapping.Wrap };
        incomplete.Inlines.Add(SizesIncompleteText);
        SizesIncomplete.Child = incomplete;
        SizesTotal.FontSize = 16;
        SizesTotal.FontWeight = FontWeights.SemiBold;
        SizesDetail.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Gedimmt");
        // The busy overlay is an indeterminate bar with a text under it. It shares a cell with the
        // Sizes grid and, because Overlay makes it ignore the mouse, it does not block the table.
        Overlay(SizesBusy, new ProgressBar { IsIndeterminate = true, Width = 220, Height = 6, Margin = new Thickness(0, 0, 0, 8) }, SizesBusyText);
        SizesBusy.Visibility = Visibility.Collapsed;
        // From the top: the warning, then the total and detail lines, then the table with its busy
        // overlay filling the rest of the tab.
        var sizes = new DockPanel();
        sizes.Children.Add(Docked(SizesIncomplete, Dock.Top));
        sizes.Children.Add(Docked(Vertical(new Thickness(0, 6, 0, 6), SizesTotal, SizesDetail), Dock.Top));
        sizes.Children.Add(Stacked(Sizes, SizesBusy));
        SizesTab.Content = sizes;
        Texted(SizesTab, HeaderedContentControl.HeaderProperty, "Groessen.Titel");

        FolderTabs.Items.Add(FilesTab);
        FolderTabs.Items.Add(SizesTab);
        FolderTabs.Margin = new Thickness(16, 0, 16, 8);
        return FolderTabs;
    }

    // ── Dieser PC und Datenträger ────────────────────────────────────────────────

    private ScrollViewer BuildThisPcView()
    {
        // The drive cards use the shared wrapping panel. The ScrollViewer scrolls them vertically
        // once they no longer fit.
        Drives.ItemsPanel = (ItemsPanelTemplate)FindResource("Explorer.Flaeche");
        Drives.ItemTemplate = (DataTemplate)FindResource("Explorer.Laufwerk");
        ThisPcView.Content = Drives;
        ThisPcView.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        ThisPcView.Padding = new Thickness(16, 4, 16, 8);
        return ThisPcView;
    }

    /// <summary>
    /// Builds the disks view. Above the disk list sits a storage card whose fields each have a
    /// bound label above the input, added through Field. Card leaves that card collapsed. The
    /// template buttons inside the disk items get their clicks from the styles registered in
    /// InitializeComponent.
    /// </summary>
    private DockPanel BuildDisksView()
    {
        Texted(ReadSmartButton, ContentControl.ContentProperty, "Smart.Lesen");
        StoragePanelTitle.FontWeight = FontWeights.SemiBold;
        StoragePanelText.TextWrapping = TextWrapping.Wrap;
        StoragePanelText.Margin = new Thickness(0, 2, 0, 6);
        SizeBox.Width = 120;
        SizeHint.Margin = new Thickness(8, 0, 0, 0);
        SizeHint.VerticalAlignment = VerticalAlignment.Center;
        SizeHint.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Gedimmt");
        Field(SizeField, "Speicher.Feld.Groesse", Horizontal(SizeBox, SizeHint));
        LetterBox.Width = 120;
        Field(LetterField, "Speicher.Feld.Buchstabe", LetterBox);
        FileSystemBox.Width = 120;
        QuickBox.Margin = new Thickness(12, 0, 0, 0);
        Texted(QuickBox, ContentControl.ContentProperty, "Speicher.Feld.Schnell");
        Field(FileSystemField, "Speicher.Feld.Dateisystem", Horizontal(FileSystemBox, QuickBox));
        LabelBox.Width = 240;
        Field(LabelField, "Speicher.Feld.Bezeichnung", LabelBox);
        StorageRunButton.Content = StorageRunText;
        Texted(StorageCancelButton, ContentControl.ContentProperty, "Speicher.Abbrechen");
        ErrorText(StoragePanelError);
        // The card's children stack top to bottom in argument order. The run and cancel buttons
        // come last in a row with an 8-pixel top margin.
        Card(StoragePanel, StoragePanelTitle, StoragePanelText, SizeField, LetterField, FileSystemField, LabelField,
            StoragePanelError, Horizontal(new Thickness(0, 8, 0, 0), StorageRunButton, StorageCancelButton));

        Disks.ItemTemplate = (DataTemplate)FindResource("Explorer.Datentraeger");
        DisksView.Margin = new Thickness(16, 0, 16, 8);
        // From the top: the S.M.A.R.T. button row, then the storage card, which takes no space
        // while collapsed, then the scrollable disk list filling the rest.
        DisksView.Children.Add(Docked(Horizontal(new Thickness(0, 0, 0, 8), ReadSmartButton), Dock.Top));
        DisksView.Children.Add(Docked(StoragePanel, Dock.Top));
        DisksView.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Disks });
        return DisksView;
    }

    // ── Gemerkt, Duplikate, Belassen ─────────────────────────────────────────────

    private Grid BuildBlockedView()
    {
        // Builds the view of found and remembered items. It is a five-row grid in which the two
        // lists take the Star rows.
        Texted(ScanBlockedButton, ContentControl.ContentProperty, "Gemerkt.Suchen");
        Texted(RemoveBlockedButton, ContentControl.ContentProperty, "Gemerkt.Entfernen");
        Texted(ForgetRememberedButton, ContentControl.ContentProperty, "Gemerkt.Vergessen");
        BlockedStatus.Margin = new Thickness(12, 0, 0, 0);
        BlockedStatus.VerticalAlignment = VerticalAlignment.Center;
        foreach (TextBlock title in new[] { BlockedFoundTitle, RememberedTitle })
        {
            title.FontWeight = FontWeights.SemiBold;
            title.Margin = new Thickness(0, 10, 0, 4);
        }
        Texted(BlockedFoundTitle, TextBlock.TextProperty, "Gemerkt.Gefunden");
        Texted(RememberedTitle, TextBlock.TextProperty, "Gemerkt.Liste");

        Table(BlockedFound);
        BlockedFound.Columns.Add(TextColumn("Gemerkt.Spalte.Fundort", "Path", 0));
        // The format "N0" becomes the binding StringFormat "{0:N0}", a whole number with group
        // separators in the window's culture. For example, 1234567 shows as "1,234,567" under
        // English settings.
        BlockedFound.Columns.Add(TextColumn("Gemerkt.Spalte.Groesse", "Length", 110, "N0", right: true));
        BlockedFound.Columns.Add(TextColumn("Gemerkt.Spalte.Ursprung", "Entry.OriginalPath", 0));
        Table(Remembered);
        Remembered.Columns.Add(TextColumn("Gemerkt.Spalte.Ursprung", "OriginalPath", 0));
        Remembered.Columns.Add(TextColumn("Gemerkt.Spalte.Groesse", "Length", 110, "N0", right: true));
        // The format "g" shows the local time as short date plus short time. RecordedAtUtc is
        // converted through LocalDateTime before it is formatted.
        Remembered.Columns.Add(TextColumn("Gemerkt.Spalte.Gemerkt", "RecordedAtUtc.LocalDateTime", 140, "g"));

        BlockedView.Margin = new Thickness(16, 0, 16, 8);
        // Row heights are Auto, Auto, 1*, Auto, 1*. The two lists share the remaining height
        // equally, and the button row, the title and the remembered header take only what they
        // need.
        foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            BlockedView.RowDefinitions.Add(new RowDefinition { Height = height });
        BlockedView.Children.Add(InRow(Horizontal(ScanBlockedButton, RemoveBlockedButton, BlockedStatus), 0));
        BlockedView.Children.Add(InRow(BlockedFoundTitle, 1));
        BlockedView.Children.Add(InRow(Stacked(BlockedFound, EmptyText(BlockedFoundEmpty)), 2));
        var rememberedHeader = new DockPanel();
        rememberedHeader.Children.Add(Docked(ForgetRememberedButton, Dock.Right));
        rememberedHeader.Children.Add(RememberedTitle);
        BlockedView.Children.Add(InRow(rememberedHeader, 3));
        BlockedView.Children.Add(InRow(Stacked(Remembered, EmptyText(RememberedEmpty)), 4));
        return BlockedView;
    }

    private DockPanel BuildDuplicatesView()
    {
        // The combo holds only the formatted size texts, in the same order as MinimumSizes, so an
        // index into one is an index into the other. Index 0, the first size in MinimumSizes,
        // starts out selected.
        foreach (long size in MinimumSizes)
            DuplicatesMinimum.Items.Add(ByteSize.Format(size, CultureInfo.CurrentCulture));
        DuplicatesMinimum.SelectedIndex = 0;
        DuplicatesMinimum.Width = 100;
        Texted(DuplicatesStartButton, ContentControl.ContentProperty, "Duplikate.Starten");
        Texted(DuplicatesWholePcButton, ContentControl.ContentProperty, "Duplikate.GanzerPc");
        DuplicatesScope.VerticalAlignment = VerticalAlignment.Center;
        DuplicatesScope.TextTrimming = TextTrimming.CharacterEllipsis;
        DuplicatesScope.Margin = new Thickness(12, 0, 0, 0);
        // With Maximum set to 1 the bar reads its value as a fraction: 0.5 fills half, 1 fills it
        // completely.
        DuplicatesProgress.Maximum = 1;
        DuplicatesProgress.Height = 4;
        DuplicatesProgress.Margin = new Thickness(0, 6, 0, 0);
        DuplicatesProgress.Visibility = Visibility.Collapsed;
        DuplicatesStatus.Margin = new Thickness(0, 4, 0, 4);
        Texted(MarkAllButOldestButton, ContentControl.ContentProperty, "Duplikate.AlleAusserAeltester");
        Texted(MarkAllButNewestButton, ContentControl.ContentProperty, "Duplikate.AlleAusserNeuester");
        Texted(MarkNoneButton, ContentControl.ContentProperty, "Duplikate.KeineMarkieren");
        Texted(HideKeptBox, ContentControl.ContentProperty, "Duplikate.BelasseneAusblenden");
        HideKeptBox.Margin = new Thickness(12, 0, 0, 0);
        DuplicatesMarked.Margin = new Thickness(12, 0, 0, 0);
        DuplicatesMarked.VerticalAlignment = VerticalAlignment.Center;
        Texted(DuplicatesDeleteButton, ContentControl.ContentProperty, "Duplikate.Loeschen");
        Texted(DuplicatesDeletePermanentButton, ContentControl.ContentProperty, "Duplikate.EndgueltigLoeschen");
        // The permanent delete button gets the danger style, which sets it apart from the ordinary
        // delete button next to it.
        DuplicatesDeletePermanentButton.SetResourceReference(StyleProperty, "Dalsario.Button.Gefahr");

        // The start row: a label, the minimum-size combo and both start buttons dock left, and the
        // scope text fills the rest with an ellipsis. In the marks row below, the two delete
        // buttons dock right.
        var start = new DockPanel();
        start.Children.Add(Docked(Horizontal(Texted(new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) },
            TextBlock.TextProperty, "Duplikate.Mindestgroesse"), DuplicatesMinimum, DuplicatesStartButton, DuplicatesWholePcButton), Dock.Left));
        start.Children.Add(DuplicatesScope);
        var marks = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        marks.Children.Add(Docked(Horizontal(DuplicatesDeleteButton, DuplicatesDeletePermanentButton), Dock.Right));
        marks.Children.Add(Horizontal(MarkAllButOldestButton, MarkAllButNewestButton, MarkNoneButton, HideKeptBox, DuplicatesMarked));

        // Sorting is switched off, so duplicate rows stay in the order the source supplies them.
        Table(Duplicates);
        Duplicates.CanUserSortColumns = false;
        // An empty header key makes Headed skip the binding, so the mark column and the keep
        // column have no header text.
        Duplicates.Columns.Add(TemplateColumn("", "Explorer.Duplikat.Markiert", new DataGridLength(32)));
        Duplicates.Columns.Add(TemplateColumn("Duplikate.Spalte.Name", "Explorer.Duplikat.Name", new DataGridLength(1, DataGridLengthUnitType.Star)));
        Duplicates.Columns.Add(TextColumn("Duplikate.Spalte.Ordner", "Folder", 0));
        Duplicates.Columns.Add(TemplateColumn("", "Explorer.Duplikat.Belassen", new DataGridLength(40)));
        Duplicates.Columns.Add(TextColumn("Duplikate.Spalte.Geaendert", "File.ModifiedAt.LocalDateTime", 140, "g"));
        EmptyText(DuplicatesEmpty);

        DupPreviewEmpty.TextWrapping = TextWrapping.Wrap;
        DupPreviewEmpty.TextAlignment = TextAlignment.Center;
        DupPreviewEmpty.VerticalAlignment = VerticalAlignment.Center;
        DupPreviewTitle.TextWrapping = TextWrapping.Wrap;
        DupPreviewInfo.TextWrapping = TextWrapping.Wrap;
        DupPreviewInfo.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Gedimmt");
        DupPreviewInfo.Margin = new Thickness(0, 4, 0, 4);
        // The duplicate list gets the same preview arrangement as the folder view, with its own
        // column, splitter and pane elements.
        var list = WithPreview(Stacked(Duplicates, DuplicatesEmpty), DupPreviewColumn, DupPreviewSplitter,
            PreviewPaneOf(DupPreviewPane, DupPreviewTitle, DupPreviewInfo,
                DupPreviewImage, DupPreviewTextScroll, DupPreviewText, DupPreviewEmpty));

        DuplicatesView.Margin = new Thickness(16, 0, 16, 8);
        DuplicatesView.Children.Add(Docked(start, Dock.Top));
        DuplicatesView.Children.Add(Docked(DuplicatesProgress, Dock.Top));
        DuplicatesView.Children.Add(Docked(DuplicatesStatus, Dock.Top));
        DuplicatesView.Children.Add(Docked(marks, Dock.Top));
        DuplicatesView.Children.Add(list);
        return DuplicatesView;
    }

    /// <summary>
    /// The keep list is read-only through Table. Its empty hint is bound to "Belassen.Leer" and
    /// laid over the list in the same cell.
    /// </summary>
    private DockPanel BuildKeepView()
    {
        Texted(KeepRemoveButton, ContentControl.ContentProperty, "Belassen.Entfernen");
        Table(KeepEntries);
        KeepEntries.Columns.Add(TextColumn("Belassen.Spalte.Pfad", "Entry.Path", 0));
        KeepEntries.Columns.Add(TextColumn("Belassen.Spalte.Seit", "Entry.AddedAt.LocalDateTime", 140, "g"));
        KeepView.Margin = new Thickness(16, 0, 16, 8);
        KeepView.Children.Add(Docked(Horizontal(new Thickness(0, 0, 0, 8), KeepRemoveButton), Dock.Top));
        // Texted returns KeepEmpty with its binding set, and EmptyText returns it again after
        // styling, so the hint is made ready and placed in one nested call.
        KeepView.Children.Add(Stacked(KeepEntries, EmptyText(Texted(KeepEmpty, TextBlock.TextProperty, "Belassen.Leer"))));
        return KeepView;
    }

    // ── Netzwerkorte und Verbindungen ────────────────────────────────────────────

    private DockPanel BuildRemoteView()
    {
        // Builds the remote view: a toolbar, a free-space line, a login card, an edit card, and
        // the file list. Every button caption is bound through Texted, so it follows the current
        // language.
        Texted(RemoteDownloadButton, ContentControl.ContentProperty, "Netz.Herunterladen");
        Texted(RemoteUploadButton, ContentControl.ContentProperty, "Netz.Hochladen");
        Texted(RemoteOpenButton, ContentControl.ContentProperty, "Netz.Oeffnen");
        Texted(RemoteOpenExternalButton, ContentControl.ContentProperty, "Netz.ExternOeffnen");
        Texted(RemoteNewFolderButton, ContentControl.ContentProperty, "Netz.NeuerOrdner");
        Texted(RemoteRenameButton, ContentControl.ContentProperty, "Netz.Umbenennen");
        Texted(RemoteModeButton, ContentControl.ContentProperty, "Netz.Rechte");
        Texted(RemoteDeleteButton, ContentControl.ContentProperty, "Netz.Loeschen");
        Texted(RemoteDisconnectButton, ContentControl.ContentProperty, "Netz.Trennen");
        RemoteStatus.VerticalAlignment = VerticalAlignment.Center;
        RemoteStatus.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Gedimmt");
        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        toolbar.Children.Add(Docked(RemoteStatus, Dock.Right));
        toolbar.Children.Add(Horizontal(RemoteDownloadButton, RemoteUploadButton, RemoteOpenButton, RemoteOpenExternalButton,
            RemoteNewFolderButton, RemoteRenameButton, RemoteModeButton, RemoteDeleteButton, RemoteDisconnectButton));

        // RemoteSpaceWarn is a Border. Setting the inherited TextElement.Foreground on it colours
        // the TextBlock inside with the warning brush, without styling the TextBlock itself.
        RemoteSpaceWarn.Child = Texted(new TextBlock(), TextBlock.TextProperty, "Netz.FastVoll");
        RemoteSpaceWarn.SetResourceReference(TextElement.ForegroundProperty, "Dalsario.Warnung");
        RemoteSpaceWarn.Margin = new Thickness(0, 0, 8, 0);
        RemoteSpaceBar.Width = 200;
        RemoteSpaceBar.Height = 8;
        // The space bar's Maximum is 100, so its value is read as a percentage: 85 fills 85
        // percent of the 200-pixel bar.
        RemoteSpaceBar.Maximum = 100;
        RemoteSpaceText.Margin = new Thickness(8, 0, 0, 0);
        RemoteSpacePanel.Margin = new Thickness(0, 0, 0, 8);
        RemoteSpacePanel.Visibility = Visibility.Collapsed;
        // The warning and the bar dock left in that order, and the space text fills what is left.
        // The whole line stays collapsed until shown.
        RemoteSpacePanel.Children.Add(Docked(RemoteSpaceWarn, Dock.Left));
        RemoteSpacePanel.Children.Add(Docked(RemoteSpaceBar, Dock.Left));
        RemoteSpacePanel.Children.Add(RemoteSpaceText);

        RemoteLoginTitle.FontWeight = FontWeights.SemiBold;
        RemoteLoginText.TextWrapping = TextWrapping.Wrap;
        RemoteSecretLabel.Margin = new Thickness(0, 8, 0, 2);
        RemoteSecretBox.Width = 280;
        RemoteSecretBox.HorizontalAlignment = HorizontalAlignment.Left;
        Texted(RemoteSaveSecretBox, ContentControl.ContentProperty, "Netz.Merken");
        RemoteSaveSecretBox.Margin = new Thickness(0, 6, 0, 0);
        ErrorText(RemoteLoginError);
        Texted(RemoteLoginButton, ContentControl.ContentProperty, "Netz.Anmelden");
        RemoteLoginButton.SetResourceReference(StyleProperty, "Dalsario.Button.Primaer");
        Card(RemoteLoginCard, RemoteLoginTitle, RemoteLoginText, RemoteSecretLabel, RemoteSecretBox, RemoteSaveSecretBox,
            RemoteLoginError, Horizontal(new Thickness(0, 8, 0, 0), RemoteLoginButton));

        RemoteEditTitle.FontWeight = FontWeights.SemiBold;
        RemoteEditLabel.Margin = new Thickness(0, 6, 0, 2);
        RemoteEditBox.Width = 320;
        RemoteEditBox.HorizontalAlignment = HorizontalAlignment.Left;
        RemoteEditHint.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Gedimmt");
        ErrorText(RemoteEditError);
        RemoteEditOkButton.Content = RemoteEditOkText;
        RemoteEditOkButton.SetResourceReference(StyleProperty, "Dalsario.Button.Primaer");
        Texted(RemoteEditCancelButton, ContentControl.ContentProperty, "Netz.Abbrechen");
        Card(RemoteEditCard, RemoteEditTitle, RemoteEditLabel, RemoteEditBox, RemoteEditHint, RemoteEditError,
            Horizontal(new Thickness(0, 8, 0, 0), RemoteEditOkButton, RemoteEditCancelButton));

        Table(RemoteList);
        // AllowDrop makes the remote list a drop target for drag-and-drop.
        RemoteList.AllowDrop = true;
        RemoteList.Columns.Add(TextColumn("Netz.Spalte.Name", "Entry.Name", 0));
        RemoteList.Columns.Add(TextColumn("Netz.Spalte.Groesse", "SizeText", 110, sortPath: "Entry.Size", right: true));
        RemoteList.Columns.Add(TextColumn("Netz.Spalte.Geaendert", "ModifiedText", 140, sortPath: "Entry.ModifiedAt"));
        RemoteList.Columns.Add(TextColumn("Netz.Spalte.Rechte", "Entry.Permissions", 110));

        // The two cards are docked at the top but start collapsed through Card, so the list fills
        // the view until one of them is shown.
        RemoteView.Margin = new Thickness(16, 0, 16, 8);
        RemoteView.Children.Add(Docked(toolbar, Dock.Top));
        RemoteView.Children.Add(Docked(RemoteSpacePanel, Dock.Top));
        RemoteView.Children.Add(Docked(RemoteLoginCard, Dock.Top));
        RemoteView.Children.Add(Docked(RemoteEditCard, Dock.Top));
        RemoteView.Children.Add(Stacked(RemoteList, EmptyText(RemoteEmpty)));
        return RemoteView;
    }

    private DockPanel BuildConnectionsView()
    {
        // Builds the connection list and its edit card. The card is a two-column field grid with
        // labels on the left and inputs on the right.
        Texted(ConnNewButton, ContentControl.ContentProperty, "Netz.Neu");
        Texted(ConnEditButton, ContentControl.ContentProperty, "Netz.Bearbeiten");
        Texted(ConnDeleteButton, ContentControl.ContentProperty, "Netz.Loeschen");
        Texted(ConnImportButton, ContentControl.ContentProperty, "Netz.Uebernehmen");

        ConnectionCardTitle.FontWeight = FontWeights.SemiBold;
        ConnProtocolBox.Width = 220;
        // The protocol combo shows each item's Title property as its text.
        ConnProtocolBox.DisplayMemberPath = "Title";
        ConnFtpWarning.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Warnung");
        ConnFtpWarning.Margin = new Thickness(8, 0, 0, 0);
        ConnFtpWarning.VerticalAlignment = VerticalAlignment.Center;
        Texted(ConnFtpWarning, TextBlock.TextProperty, "Netz.FtpWarnung");
        ConnPortBox.Width = 80;
        ConnPortBox.HorizontalAlignment = HorizontalAlignment.Left;
        // The chained assignment gives both radio buttons the group name "Anmeldung", so password
        // and key login exclude each other.
        ConnKeyRadio.GroupName = ConnPasswordRadio.GroupName = "Anmeldung";
        Texted(ConnPasswordRadio, ContentControl.ContentProperty, "Netz.PerPasswort");
        Texted(ConnKeyRadio, ContentControl.ContentProperty, "Netz.PerSchluessel");
        Texted(ConnKeyBrowseButton, ContentControl.ContentProperty, "Netz.Durchsuchen");
        ConnKeyBrowseButton.Margin = new Thickness(6, 0, 0, 0);
        ConnKeyPanel.Margin = new Thickness(20, 4, 0, 0);
        ConnKeyPanel.Children.Add(Docked(ConnKeyBrowseButton, Dock.Right));
        ConnKeyPanel.Children.Add(ConnKeyBox);
        ErrorText(ConnError);
        Texted(ConnSaveButton, ContentControl.ContentProperty, "Netz.Speichern");
        ConnSaveButton.SetResourceReference(StyleProperty, "Dalsario.Button.Primaer");
        Texted(ConnCancelButton, ContentControl.ContentProperty, "Netz.Abbrechen");

        // The first column is a fixed 130 pixels for the labels, and the second takes the rest, up
        // to a total width of 640 for the grid.
        var fields = new Grid { Margin = new Thickness(0, 6, 0, 0), MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var row = 0;
        // Each pair adds one Auto row, with its bound label in column 0 and its input in column 1
        // of that row. The third pair, "Netz.Feld.Server", therefore lands in row 2.
        foreach ((string key, FrameworkElement field) in new (string, FrameworkElement)[]
                 {
                     ("Netz.Feld.Protokoll", Horizontal(ConnProtocolBox, ConnFtpWarning)),
                     ("Netz.Feld.Name", ConnNameBox), ("Netz.Feld.Server", ConnHostBox), ("Netz.Feld.Port", ConnPortBox),
                     ("Netz.Feld.Benutzer", ConnUserBox),
                     ("Netz.Feld.Anmeldung", Vertical(ConnPasswordRadio, ConnKeyRadio, ConnKeyPanel)),
                     ("Netz.Feld.Startordner", ConnStartBox),
                 })
        {
            fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // This replaces any margin the field element had before. Elements nested inside a
            // field, such as ConnKeyPanel with its indent of 20, keep their own margins.
            field.Margin = new Thickness(0, 0, 0, 6);
            fields.Children.Add(InRow(Texted(new TextBlock { Margin = new Thickness(0, 3, 8, 6) }, TextBlock.TextProperty, key), row));
            fields.Children.Add(InColumn(InRow(field, row), 1));
            row++;
        }
        Card(ConnectionCard, ConnectionCardTitle, fields, ConnError, Horizontal(new Thickness(0, 8, 0, 0), ConnSaveButton, ConnCancelButton));

        Table(ConnectionList);
        ConnectionList.SelectionMode = DataGridSelectionMode.Single;
        ConnectionList.Columns.Add(TextColumn("Netz.Spalte.Name", "Connection.Name", 0));
        ConnectionList.Columns.Add(TextColumn("Netz.Spalte.Adresse", "Connection.Address", 0));
        ConnectionList.Columns.Add(TextColumn("Netz.Spalte.Protokoll", "Connection.Protocol", 110));
        // A one-way binding makes the checkbox column display HasSecret only. Clicks on it do not
        // write back to the row.
        ConnectionList.Columns.Add(new DataGridCheckBoxColumn { Binding = new Binding("HasSecret") { Mode = BindingMode.OneWay }, Width = new DataGridLength(120) });
        // Columns[^1] is the checkbox column that was just added, so its header gets the bound
        // text.
        Headed(ConnectionList.Columns[^1], "Netz.Spalte.Gespeichert");

        ConnectionsView.Margin = new Thickness(16, 0, 16, 8);
        ConnectionsView.Children.Add(Docked(Horizontal(new Thickness(0, 0, 0, 8), ConnNewButton, ConnEditButton, ConnDeleteButton, ConnImportButton), Dock.Top));
        ConnectionsView.Children.Add(Docked(ConnectionCard, Dock.Top));
        ConnectionsView.Children.Add(Stacked(ConnectionList, EmptyText(Texted(ConnectionsEmpty, TextBlock.TextProperty, "Netz.KeineVerbindungen"))));
        return ConnectionsView;
    }

    // ── Bausteine ───────────────────────────────────────────────────────────────

    /// A text of the current language, bound so that it follows a language change.
    private static T Texted<T>(T target, DependencyProperty property, string key) where T : DependencyObject
    {
        // The binding path "[key]" calls the indexer of DalsarioTexts.Instance with that key. The
        // target is returned so the call can be nested inside element construction.
        BindingOperations.SetBinding(target, property,
            new Binding($"[{key}]") { Source = DalsarioTexts.Instance, Mode = BindingMode.OneWay });
        return target;
    }

    private static void Headed(DataGridColumn column, string key)
    {
        // An empty key leaves the header unset rather than binding to an empty text key.
        if (key.Length > 0)
            Texted(column, DataGridColumn.HeaderProperty, key);
    }

    private Style ClickStyle(RoutedEventHandler handler)
    {
        // BasedOn the implicit Button style, so these buttons look like every other button. The
        // EventSetter attaches the handler to each button that uses the style, which is how
        // buttons inside the item templates get their clicks.
        var style = new Style(typeof(Button), (Style)FindResource(typeof(Button)));
        style.Setters.Add(new EventSetter(ButtonBase.ClickEvent, handler));
        return style;
    }

    private static MenuItem Item(MenuItem item, string key, params Control[] children)
    {
        // The header is bound first, then the children are added in argument order. The item is
        // returned so nested submenus can be written as one expression.
        Texted(item, HeaderedItemsControl.HeaderProperty, key);
        foreach (Control child in children)
            item.Items.Add(child);
        return item;
    }

    private static MenuItem Command(RoutedUICommand command, string key, MenuItem? item = null)
    {
        // A new item is made only when none is passed. A passed item is reused, so named items can
        // carry both a command and a name the window can reach.
        item ??= new MenuItem();
        item.Command = command;
        return Item(item, key);
    }

    /// <summary>
    /// A glyph-only button whose bound tooltip gives its meaning. MinWidth 0 lets it shrink to the
    /// glyph, whatever minimum width the button style sets.
    /// </summary>
    private static Button ToolButton(RoutedUICommand command, string key, string glyph) =>
        Texted(new Button
        {
            Command = command, Content = glyph, FontFamily = new FontFamily(Glyphs), MinWidth = 0,
            Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 4, 0),
        }, ToolTipProperty, key);

    private static DataGridTextColumn TextColumn(string key, string path, double width, string? format = null,
        string? sortPath = null, bool right = false)
    {
        // A width of 0 or less means a star column that shares the leftover width, while 110 gives
        // a fixed 110 pixels. When no sortPath is given, sorting uses the display path, and a null
        // format leaves StringFormat unset.
        var column = new DataGridTextColumn
        {
            Binding = new Binding(path) { Mode = BindingMode.OneWay, StringFormat = format is null ? null : "{0:" + format + "}" },
            SortMemberPath = sortPath ?? path,
            IsReadOnly = true,
            Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
        };
        // Right alignment goes through ElementStyle, the TextBlock used for display, so number
        // columns such as sizes line up on their last digit.
        if (right)
            column.ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) } };
        Headed(column, key);
        return column;
    }

    private DataGridTemplateColumn TemplateColumn(string key, string template, DataGridLength width)
    {
        // The cell template comes from the merged dictionary by key, and FindResource throws if
        // that key is missing.
        var column = new DataGridTemplateColumn { CellTemplate = (DataTemplate)FindResource(template), Width = width, IsReadOnly = true };
        Headed(column, key);
        return column;
    }

    private static void Table(DataGrid table)
    {
        // The shared settings for display lists: no editing, no new or deleted rows, and
        // multi-selection with Ctrl and Shift. Callers change single settings afterwards, as the
        // connection list does with single selection.
        table.IsReadOnly = true;
        table.CanUserAddRows = false;
        table.CanUserDeleteRows = false;
        table.SelectionMode = DataGridSelectionMode.Extended;
    }

    private static T Docked<T>(T element, Dock dock) where T : UIElement
    {
        // Docked, InRow and InColumn only set the attached layout property and return the same
        // element, so placement can be written inline where the element is added.
        DockPanel.SetDock(element, dock);
        return element;
    }

    private static T InRow<T>(T element, int row) where T : UIElement
    {
        Grid.SetRow(element, row);
        return element;
    }

    private static T InColumn<T>(T element, int column) where T : UIElement
    {
        Grid.SetColumn(element, column);
        return element;
    }

    /// Elements on top of each other in one cell; code shows the one that applies.
    private static Grid Stacked(params UIElement[] children)
    {
        // Children are added in argument order, so the last one draws on top. The empty hints are
        // passed last for that reason.
        var grid = new Grid();
        foreach (UIElement child in children)
            grid.Children.Add(child);
        return grid;
    }

    private static StackPanel Horizontal(params UIElement[] children) => Horizontal(new Thickness(0), children);

    private static StackPanel Horizontal(Thickness margin, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = margin };
        foreach (UIElement child in children)
        {
            // Spacing rule: a child after the first whose left and right margins are both zero
            // gets a left margin of 6, keeping its top and bottom margins. ConnFtpWarning, with a
            // left margin of 8, is left as it is.
            if (child is FrameworkElement { Margin: { Left: 0, Right: 0 } } element && panel.Children.Count > 0)
                element.Margin = new Thickness(6, element.Margin.Top, 0, element.Margin.Bottom);
            panel.Children.Add(child);
        }
        return panel;
    }

    private static StackPanel Vertical(params UIElement[] children) => Vertical(new Thickness(0), children);

    private static StackPanel Vertical(Thickness margin, params UIElement[] children)
    {
        // Unlike Horizontal, Vertical adds no spacing between children. Gaps come from the
        // children's own margins.
        var panel = new StackPanel { Margin = margin };
        foreach (UIElement child in children)
            panel.Children.Add(child);
        return panel;
    }

    private static void Overlay(StackPanel panel, params UIElement[] children)
    {
        // The panel is centered in its cell and ignores hit testing, so it can lie over a list
        // without taking its clicks.
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.VerticalAlignment = VerticalAlignment.Center;
        panel.IsHitTestVisible = false;
        foreach (UIElement child in children)
            panel.Children.Add(child);
    }

    /// The hint over an empty list.
    private static TextBlock EmptyText(TextBlock text)
    {
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        text.TextAlignment = TextAlignment.Center;
        text.TextWrapping = TextWrapping.Wrap;
        // The hint ignores the mouse, so clicks reach the empty list beneath it in the same cell.
        text.IsHitTestVisible = false;
        text.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Gedimmt");
        return text;
    }

    private static void ErrorText(TextBlock text)
    {
        // Error lines start collapsed and wrap, using the theme's error brush as a dynamic
        // reference.
        text.TextWrapping = TextWrapping.Wrap;
        text.Margin = new Thickness(0, 6, 0, 0);
        text.Visibility = Visibility.Collapsed;
        text.SetResourceReference(TextBlock.ForegroundProperty, "Dalsario.Fehler");
    }

    private static void Field(StackPanel field, string key, UIElement input)
    {
        // The label is bound through Texted and placed above the input, with 4 pixels of space
        // above and below the whole field.
        field.Margin = new Thickness(0, 4, 0, 4);
        field.Children.Add(Texted(new TextBlock { Margin = new Thickness(0, 0, 0, 2) }, TextBlock.TextProperty, key));
        field.Children.Add(input);
    }

    /// A framed card above a list (login, edit, connection, storage task); hidden until code opens it.
    private static void Card(Border card, params UIElement[] children)
    {
        // Background, border brush and corner radius are dynamic resource references, so the card
        // follows theme changes while it is open.
        card.Padding = new Thickness(12);
        card.Margin = new Thickness(0, 0, 0, 8);
        card.BorderThickness = new Thickness(1);
        card.SetResourceReference(Border.BackgroundProperty, "Dalsario.KarteGrund");
        card.SetResourceReference(Border.BorderBrushProperty, "Dalsario.Linie");
        card.SetResourceReference(Border.CornerRadiusProperty, "DalsarioRadius");
        card.Child = Vertical(children);
        card.Visibility = Visibility.Collapsed;
    }

    /// A list with its preview to the right and a splitter between them; the preview column is the window's.
    private static Grid WithPreview(UIElement list, ColumnDefinition previewColumn, GridSplitter splitter, Border pane)
    {
        // PreviousAndNext resizes the list column and the preview column around the splitter. The
        // 5-pixel splitter sits in its own Auto column, and the list column never drops below 300
        // pixels.
        splitter.Width = 5;
        splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
        splitter.ResizeDirection = GridResizeDirection.Columns;
        splitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
        splitter.Background = Brushes.Transparent;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The preview column is the instance passed in, so any width later set on it acts directly
        // on this grid.
        grid.ColumnDefinitions.Add(previewColumn);
        grid.Children.Add(list);
        grid.Children.Add(InColumn(splitter, 1));
        grid.Children.Add(InColumn(pane, 2));
        return grid;
    }

    /// The preview beside a list: title and details on top, then picture, text or the empty hint.
    private static Border PreviewPaneOf(Border pane, TextBlock title, FrameworkElement details, Image image,
        ScrollViewer textScroll, TextBlock text, FrameworkElement empty)
    {
        title.FontWeight = FontWeights.SemiBold;
        image.Stretch = Stretch.Uniform;
        image.VerticalAlignment = VerticalAlignment.Top;
        // Text previews use the fixed-width Consolas font and wrap inside a vertically scrolling
        // viewer.
        text.FontFamily = new FontFamily("Consolas");
        text.TextWrapping = TextWrapping.Wrap;
        textScroll.Content = text;
        textScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        var panel = new DockPanel();
        panel.Children.Add(Docked(title, Dock.Top));
        panel.Children.Add(Docked(details, Dock.Top));
        // Image, text and empty hint share one cell, with title and details docked above them.
        panel.Children.Add(Stacked(image, textScroll, empty));
        pane.Child = panel;
        pane.Padding = new Thickness(10);
        pane.BorderThickness = new Thickness(1, 0, 0, 0);
        pane.SetResourceReference(Border.BorderBrushProperty, "Dalsario.Linie");
        return pane;
    }
}
