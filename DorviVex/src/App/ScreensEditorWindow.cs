/*
 * Edits a venue's screen list in a window built entirely in code. The constructor clones the
 * incoming list, puts a list of screens on the left and IP-player and 3D-placement panels on the
 * right, and ties the controls to the selected ScreenDecl held in curScreen. Select fills the form
 * while the loading flag is raised, so the handlers that write data ignore those writes; user
 * edits then change the clone in place and call Touch, which sets dirty and stars the title.
 * Nothing reaches the caller until Save hands a fresh clone to the apply callback, from the button
 * or from the closing prompt. IP players are reached only through the optional PpipHooks and
 * monitor video tests only through VideoHooks; without them the matching buttons do nothing,
 * report an error or are not built. A 600 ms timer keeps the selected IP player's connection
 * status current.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.App;

/// <summary>Éditeur visuel des écrans du venue. Moniteur Windows ou boîtier IP :
/// désignation (ID du boîtier ou adresse IP) et contenu local associé par
/// slot (A—P), téléversable sur le boîtier. Chaque écran peut aussi être
/// placé dans la vue 3D.</summary>
public sealed class ScreensEditorWindow : Window
{
    /// <summary>Accès aux boîtiers IP : connexion, dossier média, téléversement,
    /// commandes et liste des boîtiers connectés.</summary>
    public sealed record PpipHooks(
        Func<string, bool> IsConnected,
        Func<string> MediaDir,
        Func<string, char, string, bool, (bool ok, bool delivered, string message)> Upload,
        Action<string, string> Send,
        Func<IReadOnlyList<PpipServer.PlayerInfo>> Connected);

    /// <summary>Vidéos du spectacle ouvert + commandes de test (moniteurs) via
    /// ppvideoplayer.</summary>
    public sealed record VideoHooks(
        Func<IReadOnlyList<string>> Videos,
        Action<string, int> Play,
        Action<string> Stop,
        Action Restart);

    /// <summary>
    /// Working list taken from JsonStore.Clone(source); every handler changes its entries in place,
    /// and only Save passes it on, cloned again, to apply.
    /// </summary>
    private readonly List<ScreenDecl> screens;
    private readonly Action<List<ScreenDecl>> apply;
    private readonly PpipHooks? ppip;
    private readonly VideoHooks? video;
    // Test vidéo en cours (fichier) et son arrêt automatique
    private string? testing;
    private System.Windows.Threading.DispatcherTimer? testTimer;
    /// <summary>
    /// Show video files keyed by screen name, read by MergeShowVideos to pre-fill the slots of IP
    /// screens; it is an empty dictionary when the caller passes none.
    /// </summary>
    private readonly IReadOnlyDictionary<string, List<string>> usedByScreen;
    private readonly System.Windows.Controls.TextBlock monitorList = new();
    /// <summary>
    /// Rows of monitor test tools, gathered so UpdateFieldsForKind can hide them together when the
    /// screen is an IP player.
    /// </summary>
    private readonly List<UIElement> monitorTools = [];
    private readonly ListBox screenList = new() { Background = PanelBg, Foreground = Fg, BorderBrush = Border1 };
    private readonly TextBox scrName = new(), scrMonitor = new();
    private readonly ComboBox scrKind = new();
    /// <summary>
    /// Built only when video hooks exist; RefreshMonitors refills it whenever it is not null.
    /// </summary>
    private ComboBox? testFile;
    private readonly DispatcherTimer statusTimer;
    /// <summary>
    /// Screen shown in the form, or null when the list is empty; Edit and the placement handlers
    /// then do nothing.
    /// </summary>
    private ScreenDecl? curScreen;

    // IP : le boîtier se connecte à la régie (port 5555) ; il est désigné par
    // son ID (réglé sur le boîtier) OU son adresse IP.
    private readonly TextBlock playerStatus = new();
    private readonly TextBlock connectedList = new() { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox scrPlayer = new();
    private readonly StackPanel ipPanel = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly StackPanel slotsPanel = new();
    /// <summary>
    /// One upload delegate per slot row on display; RebuildSlots clears it with the rows, so
    /// UploadAll only reaches rows that still exist.
    /// </summary>
    private readonly List<Func<Task>> rowUploaders = [];
    /// <summary>
    /// loading is raised while code fills controls, so their change events neither write back into
    /// the screen nor mark it changed; dirty records unsaved edits for the closing prompt.
    /// </summary>
    private bool loading, dirty;

    // Placement 3D (mètres) : X depuis le mur jardin, Y depuis le mur du fond
    // de scène, Z vers le haut.
    private readonly (double w, double d, double wh, double ws) room;
    private readonly StackPanel placePanel = new() { Margin = new Thickness(0, 14, 0, 0) };
    private readonly CheckBox placeOn = new();
    private readonly ComboBox placeWall = new();
    private readonly TextBox placeX = new(), placeY = new(), placeZ = new(), placeW = new(), placeH = new(), placeYaw = new();
    /// <summary>
    /// Placement rows hidden as a group by ShowPlaceFields when the screen has no placement.
    /// </summary>
    private readonly List<UIElement> placeFields = [];
    /// <summary>
    /// The index here is the wall code shared by SetWall and WallOf: 0 to 3 are the four walls, and
    /// 4 is a free placement that SetWall leaves unchanged.
    /// </summary>
    private static readonly string[] WallNames =
    [
        "Mur du fond (face au public)", "Mur jardin", "Mur cour", "Fond de salle (face à la scène)",

        "Libre"
    ];

    public ScreensEditorWindow(
        List<ScreenDecl> source, IEnumerable<ModuleDecl> modules, string venueName,
        Action<List<ScreenDecl>> onApply, PpipHooks? ppipHooks = null, VideoHooks? videoHooks = null,
        IReadOnlyDictionary<string, List<string>>? showVideosByScreen = null,
        (double Width, double Depth, double WallHeight, double ScreenHeight)? roomSize = null)
    {
        screens = JsonStore.Clone(source);
        // Without roomSize the room defaults to 12 m wide, 10 m deep, 6 m walls and 0.6 for the
        // ScreenHeight value.
        room = roomSize ?? (12, 10, 6, 0.6);
        apply = onApply;
        ppip = ppipHooks;
        video = videoHooks;
        usedByScreen = showVideosByScreen ?? new Dictionary<string, List<string>>();
        Title = Loc.T("DorviVex {0} — Écrans : {1}", "2026.296", venueName);
        Width = 760; Height = 640;
        Background = new SolidColorBrush(Color.FromRgb(20, 20, 24));
        if (MainWindow.AppIcon is not null)
            Icon = MainWindow.AppIcon;
        // Textes clairs et champs sombres dans toute la fenêtre
        var textStyle = new Style(typeof(TextBlock));
        textStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Fg));
        // Adding the styles to the window resources keyed by type makes them implicit for every
        // TextBlock and TextBox below, including the slot rows built later.
        Resources.Add(typeof(TextBlock), textStyle);
        var boxStyle = new Style(typeof(TextBox));
        boxStyle.Setters.Add(new Setter(BackgroundProperty, PanelBg));
        boxStyle.Setters.Add(new Setter(ForegroundProperty, Fg));
        boxStyle.Setters.Add(new Setter(BorderBrushProperty, Border1));
        boxStyle.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
        Resources.Add(typeof(TextBox), boxStyle);

        var root = new DockPanel { Margin = new Thickness(12) };
        var bar = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        var save = new Button { Content = Loc.T("Enregistrer"), Padding = new Thickness(14, 4, 14, 4), FontWeight = FontWeights.SemiBold };
        save.Click += (_, _) => Save();
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(save, Dock.Right);
        bar.Children.Add(close);
        bar.Children.Add(save);
        // A DockPanel's last child fills the leftover space, so this empty TextBlock takes it and
        // the two buttons docked to the right keep their own size.
        bar.Children.Add(new TextBlock());
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Colonne gauche : liste des écrans et champs de l'écran choisi
        var left = new DockPanel();
        var listBar = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        var row1 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
        var add = new Button { Content = Loc.T("+ Écran"), Padding = new Thickness(8, 2, 8, 2) };
        add.Click += (_, _) =>
        {
            // Default name and monitor number come only from the count: with two screens the new
            // one is "Écran 3" on monitor 3, whatever names and monitors the others already use.
            int n = screens.Count + 1;
            var s = new ScreenDecl { Name = Loc.T("Écran {0}", n), Kind = "monitor", Monitor = n };
            screens.Add(s);
            Touch();
            RebuildList();
            SelectInList(s);
        };
        var del = new Button { Content = Loc.T("− Supprimer"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0) };
        del.Click += (_, _) =>
        {
            if (curScreen is null)
                return;
            // After removal the first entry is selected, which raises SelectionChanged and so
            // Select; with an empty list no event fires, so Select(null) is called directly to
            // clear the form.
            screens.Remove(curScreen);
            Touch();
            RebuildList();
            if (screenList.Items.Count > 0)
                screenList.SelectedIndex = 0;
            else
                Select(null);
        };
        row1.Children.Add(add);
        row1.Children.Add(del);
        listBar.Children.Add(row1);
        var row2 = new StackPanel { Orientation = Orientation.Horizontal };
        row2.Children.Add(Field(Loc.T("Nom"), scrName, 150));
        scrKind.Items.Add(Loc.T("Moniteur Windows"));
        scrKind.Items.Add(Loc.T("Lecteur vidéo IP"));
        AutomationProperties.SetAutomationId(scrKind, "scrKind");
        AutomationProperties.SetAutomationId(scrPlayer, "scrPlayer");
        row2.Children.Add(Field("Type", scrKind, 140));
        listBar.Children.Add(row2);
        listBar.Children.Add(Field(Loc.T("N° moniteur"), scrMonitor, 80));
        BuildMonitorPanel(listBar);
        listBar.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Text = Loc.T("N° moniteur = numérotation Windows (1 = principal), comme le tag (M=n) de ppvideoplayer. ")
                 + Loc.T("Les blocs vidéo de la timeline visent un écran par son nom.")
        });
        DockPanel.SetDock(listBar, Dock.Top);
        left.Children.Add(listBar);
        screenList.SelectionChanged += (_, _) =>
        {
            // RebuildList clears and refills the items under loading, so the selection changes it
            // causes here do not call Select with a stale or null item.
            if (!loading && screenList.SelectedItem is ListBoxItem item)
                Select(item.Tag as ScreenDecl);
        };
        left.Children.Add(screenList);
        Grid.SetColumn(left, 0);
        body.Children.Add(left);

        // Colonne droite : panneaux IP et 3D dans un défilement
        BuildIpPanel();
        BuildPlacePanel();
        var rightPanels = new StackPanel();
        rightPanels.Children.Add(ipPanel);
        rightPanels.Children.Add(placePanel);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = rightPanels };
        Grid.SetColumn(scroll, 2);
        body.Children.Add(scroll);
        root.Children.Add(body);

        // Edit returns while loading, so Select writing the name into this box does not mark the
        // window changed.
        scrName.TextChanged += (_, _) => Edit(() => curScreen!.Name = scrName.Text.Trim());
        scrKind.SelectionChanged += (_, _) =>
        {
            // Index 1 stores "ip" and anything else "monitor"; the panels are updated even during
            // loading, since Select sets the combo before calling UpdateFieldsForKind again.
            Edit(() => curScreen!.Kind = scrKind.SelectedIndex == 1 ? "ip" : "monitor");
            UpdateFieldsForKind();
        };
        scrMonitor.TextChanged += (_, _) =>
        {
            Edit(() =>
            {
                // Only a positive integer is stored; text such as "0" or "abc" leaves the previous
                // monitor number in place while the box shows the typed text.
                if (int.TryParse(scrMonitor.Text, out var m) && m > 0)
                    curScreen!.Monitor = m;
            });
            // Called even while loading, so the monitor list and its warning follow the number
            // shown in the box.
            RefreshMonitors();
        };
        scrPlayer.TextChanged += (_, _) => Edit(() => curScreen!.Player = scrPlayer.Text.Trim());
        Content = root;
        // The first screen is selected at start through the SelectionChanged path; an empty list
        // clears and disables the form instead.
        RebuildList();
        if (screenList.Items.Count > 0)
            screenList.SelectedIndex = 0;
        else
            Select(null);
        // Polls every 600 ms because the IP hooks offer no change notification; it is stopped on
        // closing and restarted if the close is cancelled.
        statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        statusTimer.Tick += (_, _) => RefreshStatus();
        statusTimer.Start();
        Closing += (_, e) =>
        {
            StopTest();
            statusTimer.Stop();
            // No prompt when nothing changed or when App.Studio is set; the window then closes
            // without saving.
            if (!dirty || App.Studio)
                return;
            var r = MessageBox.Show(this, Loc.T("Modifications des écrans non enregistrées. Enregistrer ?"),
                Loc.T("DorviVex — Écrans"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel)
            {
                // Cancel keeps the window open, so the status timer stopped just above must run
                // again.
                e.Cancel = true;
                statusTimer.Start();
                return;
            }
            // Yes saves before closing; No falls through and closes with the edits discarded.
            if (r == MessageBoxResult.Yes)
                Save();
        };
    }

    // Placement de l'écran dans la vue 3D : sur un mur ou libre, champs en mètres.
    private void BuildPlacePanel()
    {
        placePanel.Margin = new Thickness(0, 14, 0, 0);
        placePanel.Children.Add(new TextBlock
            { Text = Loc.T("Simulation 3D"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        placeOn.Content = new TextBlock { Text = Loc.T("Afficher cet écran dans la vue 3D") };
        placePanel.Children.Add(placeOn);

        foreach (string w in WallNames)
            placeWall.Items.Add(Loc.T(w));
        // Menu des faces : choisir un mur donné place l'écran pile dessus
        var wallRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        wallRow.Children.Add(Field("Emplacement", placeWall, 230));
        var ratio = new Button
        {
            Content = "16:9", Padding = new Thickness(8, 1, 8, 1),
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 8),
            ToolTip = Loc.T("Hauteur = largeur × 9/16")
        };
        // Recomputes height from the current width, for example 4 m wide gives 2.25 m, and refills
        // every field so the height box shows the new value.
        ratio.Click += (_, _) => EditPlace(p => p.Height = Math.Round(p.Width * 9 / 16, 2), true);
        wallRow.Children.Add(ratio);
        placePanel.Children.Add(wallRow);
        var coords = new StackPanel { Orientation = Orientation.Horizontal };
        coords.Children.Add(Field("Centre X (m)", placeX, 80));
        coords.Children.Add(Field("Profondeur Y (m)", placeY, 80));
        coords.Children.Add(Field("Orientation (°)", placeYaw, 80));
        placePanel.Children.Add(coords);
        var size = new StackPanel { Orientation = Orientation.Horizontal };
        size.Children.Add(Field("Bas de l'écran (m)", placeZ, 80));
        size.Children.Add(Field("Largeur (m)", placeW, 80));
        size.Children.Add(Field("Hauteur (m)", placeH, 80));
        placePanel.Children.Add(size);
        placePanel.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Text = Loc.T("La vue 3D montre sur cet écran la vidéo ou l'image que la conduite y joue, à la position de la ligne rouge, avec ses fondus (sans le son). ")
                 + Loc.T("Profondeur 0 = mur du fond de scène ; orientation 0 = face au public, 90 = mur jardin, −90 = mur cour.")
        });
        // The last child at this point is the hint text, so it is hidden together with the
        // placement rows.
        placeFields.AddRange([wallRow, coords, size, placePanel.Children[^1]]);

        placeOn.Checked += (_, _) =>
        {
            // LoadPlace sets IsChecked under loading, which raises Checked; that path, or a screen
            // already placed, only needs the fields shown.
            if (loading || curScreen is null || curScreen.Place is not null) { ShowPlaceFields(); return; }
            // Première activation : centré sur le mur du fond de scène
            double w = Math.Round(Math.Min(6.0, room.w * 0.5), 1);
            curScreen.Place = new ScreenPlacement
            {
                X = Math.Round(room.w / 2, 2), Y = 0, Z = Math.Round(room.ws + 1, 2),
                Width = w, Height = Math.Round(w * 9 / 16, 2), Yaw = 0
            };
            Touch();
            LoadPlace();
        };
        placeOn.Unchecked += (_, _) =>
        {
            if (loading || curScreen is null) return;
            // Clearing Place removes the screen from the 3D view; the values are lost, and
            // checking again starts over from the default placement.
            curScreen.Place = null;
            Touch();
            LoadPlace();
        };
        placeWall.SelectionChanged += (_, _) =>
        {
            // Picking a wall moves the screen onto it and refills all fields so the changed X, Y
            // and yaw are shown.
            if (loading || curScreen?.Place is null) return;
            EditPlace(p => SetWall(p, placeWall.SelectedIndex), true);
        };
        // Each box writes one coordinate as it is typed; width and height accept only values above
        // zero.
        Num(placeX, (p, v) => p.X = v);
        Num(placeY, (p, v) => p.Y = v);
        Num(placeZ, (p, v) => p.Z = v);
        Num(placeW, (p, v) => p.Width = v, true);
        Num(placeH, (p, v) => p.Height = v, true);
        Num(placeYaw, (p, v) => p.Yaw = v);
    }

    /// Applique une face au placement courant (centre maintenu sur le mur choisi)
    private void SetWall(ScreenPlacement p, int wall)
    {
        // Each wall fixes the yaw and the coordinate across the wall, and keeps the centre along
        // the wall unless it lies on or past a corner, where it is reset to mid-wall: on the back
        // wall of a 12 m room, X = 15 becomes 6. Code 4 changes nothing.
        switch (wall)
        {
            case 0: // mur du fond, face au public
                p.Yaw = 0; p.Y = 0; if (p.X <= 0 || p.X >= room.w) p.X = room.w / 2; break;
            case 1: // mur jardin
                p.Yaw = 90; p.X = 0; if (p.Y <= 0 || p.Y >= room.d) p.Y = room.d / 2; break;
            case 2: // mur cour
                p.Yaw = -90; p.X = room.w; if (p.Y <= 0 || p.Y >= room.d) p.Y = room.d / 2; break;
            case 3: // fond de salle, face à la scène
                p.Yaw = 180; p.Y = room.d; if (p.X <= 0 || p.X >= room.w) p.X = room.w / 2; break;
        }
    }

    /// Face que désigne le placement (Libre si hors d'un mur ou orientation non standard)
    private int WallOf(ScreenPlacement p)
    {
        // Brings any yaw into the range −180 to 180 before comparing, because the C# remainder
        // keeps the sign: 450 gives 90, −90 stays −90, and 180 gives −180, which the last test
        // still accepts as the rear wall.
        double yaw = ((p.Yaw % 360 + 540) % 360) - 180;
        // A wall matches within 1° of its yaw and 0.2 m of its plane; the position along the wall
        // is not checked, and anything else counts as free.
        if (Math.Abs(yaw) < 1 && p.Y < 0.2) return 0;
        if (Math.Abs(yaw - 90) < 1 && p.X < 0.2) return 1;
        if (Math.Abs(yaw + 90) < 1 && p.X > room.w - 0.2) return 2;
        if (Math.Abs(Math.Abs(yaw) - 180) < 1 && p.Y > room.d - 0.2) return 3;
        return 4;
    }

    /// Modifie le placement de l'écran courant et met tout à jour
    private void EditPlace(Action<ScreenPlacement> change, bool refill)
    {
        // The pattern both takes the placement and rejects a screen without one, so edits before
        // the 3D box is checked are dropped.
        if (loading || curScreen?.Place is not ScreenPlacement p)
            return;
        change(p);
        Touch();

        // A typed value must not rewrite its own box, so without refill only the wall combo
        // follows, set under loading so its SelectionChanged does not call SetWall back.
        if (refill) LoadPlace();
        else { loading = true; placeWall.SelectedIndex = WallOf(p); loading = false; }
    }

    private void LoadPlace()
    {
        // Select already has loading raised when it calls this, so the previous value is restored
        // instead of clearing the flag early.
        bool was = loading;
        loading = true;
        var p = curScreen?.Place;
        // The checkbox stays disabled with no screen selected; the fields keep their old text when
        // there is no placement, since they are hidden.
        placeOn.IsEnabled = curScreen is not null;
        placeOn.IsChecked = p is not null;
        if (p is not null)
        {
            placeWall.SelectedIndex = WallOf(p);
            placeX.Text = Fmt(p.X);
            placeY.Text = Fmt(p.Y);
            placeZ.Text = Fmt(p.Z);
            placeW.Text = Fmt(p.Width);
            placeH.Text = Fmt(p.Height);
            placeYaw.Text = Fmt(p.Yaw);
        }
        ShowPlaceFields();
        loading = was;
    }
    private void ShowPlaceFields()
    {
        var vis = curScreen?.Place is not null ? Visibility.Visible : Visibility.Collapsed;
        foreach (var u in placeFields)
            u.Visibility = vis;
    }

    /// <summary>
    /// Accepts a comma or a point as decimal separator, read with the invariant culture: "1,5" and
    /// "1.5" both give 1.5; empty or other text gives null.
    /// </summary>
    private static double? Num(string text)
        => double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : null;
    /// <summary>
    /// At most two decimals in the user's culture, so a French system shows "1,5", which Num reads
    /// back unchanged.
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);

    // Panneau du lecteur vidéo IP : connexion, ID/IP, slots A—P, upload.
    private void BuildIpPanel()
    {
        ipPanel.Margin = new Thickness(0, 6, 0, 0);
        ipPanel.Children.Add(new TextBlock
            { Text = Loc.T("Lecteur vidéo IP (boîtier smallvp)"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        var idRow = new StackPanel { Orientation = Orientation.Horizontal };
        idRow.Children.Add(Field(Loc.T("ID ou adresse IP"), scrPlayer, 170));
        playerStatus.Margin = new Thickness(4, 18, 0, 0);
        playerStatus.VerticalAlignment = VerticalAlignment.Center;
        idRow.Children.Add(playerStatus);
        ipPanel.Children.Add(idRow);
        ipPanel.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4),
            Text = Loc.T("Désignez le boîtier par son ID (réglé sur le boîtier) OU par son adresse IP. Il se connecte ")
                 + Loc.T("à la régie (port 5555) et joue un contenu LOCAL par slot : associez un fichier à chaque slot, puis téléversez-le.")
        });
        connectedList.Foreground = Muted; connectedList.FontSize = 11; connectedList.TextWrapping = TextWrapping.Wrap;
        connectedList.Margin = new Thickness(0, 0, 0, 8);
        ipPanel.Children.Add(connectedList);
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        var plus = new Button { Content = Loc.T("+ Slot"), Padding = new Thickness(8, 2, 8, 2) };
        plus.Click += (_, _) => AddSlot();
        var upAll = new Button { Content = Loc.T("Tout téléverser"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 0, 0) };
        upAll.Click += (_, _) => UploadAll();
        btnRow.Children.Add(plus);
        btnRow.Children.Add(upAll);
        ipPanel.Children.Add(btnRow);
        ipPanel.Children.Add(slotsPanel);
    }

    private char NextFreeSlot()
    {
        // Letters are compared on their first character in upper case; a slot with an empty name
        // counts as a space and blocks no letter.
        var used = curScreen?.Slots.Select(s => s.Slot.Length > 0 ? char.ToUpperInvariant(s.Slot[0]) : ' ').ToHashSet()
            ?? new HashSet<char>();
        for (char c = 'A'; c <= 'P'; c++)
            if (!used.Contains(c))
                return c;
        // When all sixteen letters A to P are taken, A is returned again.
        return 'A';
    }

    private void AddSlot()
    {
        if (curScreen is null)
            return;
        // New slots default to video content under the first free letter.
        curScreen.Slots.Add(new PpipSlot { Slot = NextFreeSlot().ToString(), Video = true });
        Touch();
        RebuildSlots();
    }

    private void RebuildSlots()
    {
        // Rows and their upload delegates are dropped together so a removed row cannot be uploaded
        // by UploadAll.
        slotsPanel.Children.Clear();
        rowUploaders.Clear();
        if (curScreen is null)
            return;
        // A screen without slots shows a hint instead of rows; the hint's text refers to show
        // video blocks that MergeShowVideos would have turned into slots.
        if (curScreen.Slots.Count == 0)
        {
            slotsPanel.Children.Add(new TextBlock
            {
                Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
                Text = Loc.T("Aucune vidéo du spectacle ne vise cet écran. Ajoutez un bloc vidéo sur la timeline ")
                     + Loc.T("(écran = ce nom), ou « + Slot » pour préparer un contenu.")
            });
            return;
        }
        foreach (var slot in curScreen.Slots.ToList())
            slotsPanel.Children.Add(SlotRow(slot));
    }

    /// <summary>
    /// Builds one bordered row whose handlers capture the PpipSlot itself, so edits write straight
    /// into that slot object through Edit and mark the window changed.
    /// </summary>
    private FrameworkElement SlotRow(PpipSlot slot)
    {
        var box = new Border
        {
            BorderBrush = Border1, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(6)
        };
        var col = new StackPanel();
        var row1 = new StackPanel { Orientation = Orientation.Horizontal };
        var fileTb = new TextBox { Width = 230, Text = slot.File ?? "", VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(fileTb, "slotFile");
        fileTb.TextChanged += (_, _) => { if (!loading) Edit(() => slot.File = fileTb.Text.Trim()); };
        var pick = new Button { Content = Loc.T("Fichier…"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 0, 0) };
        pick.Click += (_, _) =>
        {
            // Writing the box raises its TextChanged, which stores the chosen path in the slot.
            if (PickFile() is { } chosen)
                fileTb.Text = chosen;
        };
        row1.Children.Add(WithLabel(Loc.T("Vidéo"), fileTb));
        row1.Children.Add(pick);
        col.Children.Add(row1);
        var row2 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var letter = new ComboBox { Width = 48, VerticalContentAlignment = VerticalAlignment.Center };
        for (char c = 'A'; c <= 'P'; c++)
            letter.Items.Add(c.ToString());
        // Set before the handler is attached, so the initial value does not count as an edit;
        // letters outside A to P match no item and leave the combo empty.
        letter.SelectedItem = (slot.Slot.Length > 0 ? char.ToUpperInvariant(slot.Slot[0]) : 'A').ToString();
        letter.SelectionChanged += (_, _) => { if (!loading && letter.SelectedItem is string l) Edit(() => slot.Slot = l); };
        row2.Children.Add(WithLabel("Slot", letter));
        var kind = new ComboBox { Width = 78, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        kind.Items.Add(Loc.T("Vidéo"));
        kind.Items.Add(Loc.T("Image"));
        kind.SelectedIndex = slot.Video ? 0 : 1;
        kind.SelectionChanged += (_, _) => { if (!loading) Edit(() => slot.Video = kind.SelectedIndex == 0); };
        row2.Children.Add(WithLabel("Type", kind));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 18, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        var send = new Button { Content = Loc.T("Téléverser"), Padding = new Thickness(8, 2, 8, 2) };
        var test = new Button { Content = "▶", Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(6, 0, 0, 0), ToolTip = Loc.T("Test : jouer ce slot") };
        test.Click += (_, _) => TestSlot(slot);
        var stop = new Button { Content = "■", Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(6, 0, 0, 0), ToolTip = Loc.T("Stop") };
        // Stop needs the hooks and a non-empty player; otherwise the click does nothing.
        stop.Click += (_, _) => { if (ppip is not null && Player() is { Length: > 0 } b) ppip.Send(b, "STOP"); };
        var remove = new Button { Content = "✕", Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(6, 0, 0, 0), ToolTip = Loc.T("Retirer ce slot") };
        remove.Click += (_, _) =>
        {
            // Removes by reference and rebuilds all rows, which also drops this row's uploader.
            curScreen!.Slots.Remove(slot);
            Touch();
            RebuildSlots();
        };
        actions.Children.Add(send);
        actions.Children.Add(test);
        actions.Children.Add(stop);
        actions.Children.Add(remove);
        row2.Children.Add(actions);
        col.Children.Add(row2);
        var status = new TextBlock { FontSize = 11, Foreground = Muted, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        col.Children.Add(status);
        // The same delegate serves this row's button and UploadAll, so both report in this row's
        // status line and disable its button.
        Func<Task> uploader = () => UploadSlotAsync(slot, send, status);
        send.Click += async (_, _) => await uploader();
        rowUploaders.Add(uploader);
        box.Child = col;
        return box;
    }

    /// <summary>
    /// Checks hooks, player and file in that order and reports the first missing one in red; an
    /// upload then ends red if not ok, green if delivered, or amber if ok but not delivered.
    /// </summary>
    private async Task UploadSlotAsync(PpipSlot slot, Button btn, TextBlock status)
    {
        if (ppip is null)
        {
            status.Text = Loc.T("✖ Serveur ppip indisponible."); status.Foreground = Bad; return;
        }
        if (Player() is not { Length: > 0 } target)
        {
            status.Text = Loc.T("✖ Renseignez l'ID ou l'IP du player."); status.Foreground = Bad; return;
        }
        if (string.IsNullOrWhiteSpace(slot.File))
        {
            status.Text = Loc.T("✖ Aucun fichier associé."); status.Foreground = Bad; return;
        }
        // Letter, file and kind are read before the await, so edits made while the upload runs do
        // not change what is sent.
        char letter = slot.Slot.Length > 0 ? char.ToUpperInvariant(slot.Slot[0]) : 'A';
        string file = slot.File;
        bool video = slot.Video;
        // The button stays disabled until the upload returns, so the same slot cannot be sent
        // twice at once.
        btn.IsEnabled = false;
        status.Foreground = Muted;
        status.Text = Loc.T("⏳ Téléversement en cours…");
        // Upload runs on a pool thread so the window stays responsive; the code after the await
        // resumes on the UI thread and can update the controls.
        var result = await Task.Run(() => ppip.Upload(target, letter, file, video));
        btn.IsEnabled = true;
        if (!result.ok)
        {
            status.Foreground = Bad; status.Text = "✖ " + result.message;
        }
        else if (result.delivered)
        {
            status.Foreground = Ok; status.Text = "✔ " + result.message;
        }
        else
        {
            status.Foreground = Warn; status.Text = "⚠ " + result.message;
        }
    }

    private static FrameworkElement WithLabel(string label, FrameworkElement control)
    {
        var p = new StackPanel();
        p.Children.Add(new TextBlock { Text = Loc.T(label), Foreground = Muted, FontSize = 11 });
        p.Children.Add(control);
        return p;
    }

    /// <summary>
    /// Trimmed player text of the current screen; null with no screen or no player, which callers
    /// treat like an empty value.
    /// </summary>
    private string? Player() => curScreen?.Player?.Trim();

    /// Fichier média : le dossier média est proposé d'abord ; chemin relatif
    /// si le fichier est dedans
    private string? PickFile()
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.T("Fichier média du slot"),
            Filter = Loc.T("Médias|*.mp4;*.mov;*.avi;*.mkv;*.webm;*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tous|*.*")
        };
        // The media folder is offered only when the hooks give one that exists on disk.
        string? media = ppip?.MediaDir();
        if (media is not null && Directory.Exists(media))
            dlg.InitialDirectory = media;
        if (dlg.ShowDialog(this) != true)
            return null;
        string full = dlg.FileName;
        // A file under the media folder, compared without case, is stored relative to it:
        // "…\media\intro\a.mp4" becomes "intro\a.mp4"; other files keep their full path.
        return media is not null && full.StartsWith(media, StringComparison.OrdinalIgnoreCase)
            ? Path.GetRelativePath(media, full)
            : full;
    }

    private async void UploadAll()
    {
        // Runs the uploads one after another; the copy keeps the loop valid if the rows are
        // rebuilt while an upload is awaited.
        foreach (var upload in rowUploaders.ToList())
            await upload();
    }

    /// Test d'un slot : vidéo = DCVI, image = DCIM
    private void TestSlot(PpipSlot slot)
    {
        if (ppip is null || Player() is not { Length: > 0 } target)
            return;
        char letter = slot.Slot.Length > 0 ? char.ToUpperInvariant(slot.Slot[0]) : 'A';
        // Video slots and image slots use different commands, each built from the slot letter,
        // defaulting to A when the slot name is empty.
        ppip.Send(target, slot.Video ? $"DCVI{letter}O" : $"DCIM{letter}0");
    }

    private void RefreshStatus()
    {
        // Status lines are shown only for an IP screen with hooks; other screens get both lines
        // cleared on each tick.
        if (ppip is null || curScreen is not { Kind: "ip" })
        {
            playerStatus.Text = "";
            connectedList.Text = "";
            return;
        }
        if (Player() is { Length: > 0 } target)
        {
            bool on = ppip.IsConnected(target);
            playerStatus.Text = on ? Loc.T("● connecté") : Loc.T("○ non connecté");
            playerStatus.Foreground = on ? Ok : Off;
        }
        else
            playerStatus.Text = "";
        // Each connected player is listed as its Id and IP in parentheses, with "?" when it has no
        // Id.
        var all = ppip.Connected();
        connectedList.Text = all.Count == 0
            ? Loc.T("Aucun boîtier connecté pour l'instant.")
            : Loc.T("Boîtiers connectés : ") + string.Join(", ", all.Select(b => (string.IsNullOrEmpty(b.Id) ? "?" : b.Id) + " (" + b.Ip + ")"));
    }

    /// Identification des écrans façon Windows : liste des moniteurs détectés
    /// (même numérotation que ppvideoplayer) + carton de test plein écran
    /// (ScreenTestCard) et test vidéo si disponible.
    private void BuildMonitorPanel(Panel host)
    {
        monitorList.FontSize = 11;
        monitorList.TextWrapping = TextWrapping.Wrap;
        monitorList.Margin = new Thickness(0, 2, 0, 6);
        host.Children.Add(monitorList);
        var identRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        var identify = new Button { Content = Loc.T("🔎 Identifier l'écran"), Padding = new Thickness(8, 2, 8, 2),
            ToolTip = Loc.T("Affiche pendant 8 s un carton plein écran (numéro, nom, résolution) sur ce moniteur.") };
        identify.Click += (_, _) =>
        {
            if (curScreen is null) return;
            // The card is shown for 8 seconds on the screen's monitor number; when it cannot be
            // shown, the reason returned is displayed in a message box.
            if (!ScreenTestCard.Show(curScreen.Monitor, curScreen.Name, this, 8, out var reason))
                MessageBox.Show(this, reason, Loc.T("DorviVex — Test d'écran"));
        };
        identRow.Children.Add(identify);
        host.Children.Add(identRow);
        monitorTools.Add(identRow);

        // Test vidéo avec ppvideoplayer : joue une vidéo du spectacle sur le
        // moniteur choisi — éprouve le vrai chemin qu'emprunte la conduite
        if (video is null)
            return;
        // Built only with video hooks; it plays a show video on the chosen monitor through the
        // same player the show uses.
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };

        testFile = new ComboBox
        {
            MinWidth = 190, FontSize = 11, VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = Loc.T("Vidéo utilisée pour le test")
        };
        row.Children.Add(testFile);
        var start = new Button { Content = Loc.T("▶ Tester la vidéo"), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2),
            ToolTip = Loc.T("Joue cette vidéo sur le moniteur choisi via ppvideoplayer — éprouve le vrai chemin du spectacle. ")
                    + Loc.T("Attention : une vidéo qui commence au noir ne montrera rien ; utilisez d'abord « Identifier l'écran ».") };
        start.Click += (_, _) => StartTest();
        var stop = new Button { Content = "■", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(7, 2, 7, 2), ToolTip = Loc.T("Arrêter le test") };
        stop.Click += (_, _) => StopTest();
        var restart = new Button { Content = Loc.T("⟳ Redémarrer ppvideoplayer"), Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(8, 2, 8, 2), ToolTip = Loc.T("Le player n'énumère les moniteurs qu'à son démarrage : à faire après avoir branché ou activé un écran.") };
        // Any running test is stopped before the restart, and the lists are refreshed afterwards.
        restart.Click += (_, _) => { StopTest(); video.Restart(); RefreshMonitors(); };
        row.Children.Add(start);
        row.Children.Add(stop);
        row.Children.Add(restart);
        host.Children.Add(row);
        monitorTools.Add(row);
    }

    private void RefreshMonitors()
    {
        // IP screens have no monitor, so the listing is cleared for them and for no selection.
        if (curScreen is null || curScreen.Kind == "ip")
        {
            monitorList.Text = "";
            return;
        }
        var all = Monitors.All();
        string listing = all.Count == 0
            ? Loc.T("aucun moniteur détecté")
            : string.Join("\n", all.Select(m => "   " + m.Label));
        // Numbers outside 1 to the detected count are flagged in red: monitor 3 with two monitors
        // detected shows the warning that the video falls back to the primary screen.
        bool missing = curScreen.Monitor < 1 || curScreen.Monitor > all.Count;
        monitorList.Foreground = missing ? Bad : Muted;
        monitorList.Text = (missing
                               ? Loc.T("⚠ Le moniteur {0} n'existe pas : Windows en voit {1}. ", curScreen.Monitor, all.Count)
                                 + Loc.T("La vidéo retombera sur l'écran principal, sans message.\n")
                               : Loc.T("Windows voit {0} moniteur(s) — même numérotation que ppvideoplayer :\n", all.Count))
                           + listing;

        if (testFile is not null)
        {
            var videos = video?.Videos() ?? new List<string>();
            string? keep = testFile.SelectedItem as string;
            testFile.Items.Clear();
            foreach (string v in videos)
                testFile.Items.Add(v);
            // The previous choice is kept if the show still has that video, otherwise the first
            // video is selected, or none when there are none.
            testFile.SelectedItem = keep is not null && videos.Contains(keep) ? keep : videos.FirstOrDefault();
            testFile.IsEnabled = videos.Count > 0;
            if (videos.Count == 0)
                testFile.ToolTip = Loc.T("Ce spectacle n'a aucune vidéo : ajoutez-en une pour tester.");
        }
    }
    private void StartTest()
    {
        if (video is null || curScreen is null)
            return;
        // A missing or empty selection means the show has no video to test, which is reported
        // rather than ignored.
        if (testFile?.SelectedItem is not string file || file.Length == 0)
        {
            MessageBox.Show(this, Loc.T("Aucune vidéo disponible dans ce spectacle pour le test."), Loc.T("DorviVex — Écrans"));
            return;
        }
        // Any earlier test is stopped first, so at most one test video plays and one timer runs.
        StopTest();
        testing = file;
        video.Play(file, curScreen.Monitor);
        // Each test stops on its own after 10 seconds through this timer.
        testTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        testTimer.Tick += (_, _) => StopTest();
        testTimer.Start();
    }

    private void StopTest()
    {
        // Does nothing when no test is running, so it can be called on closing, on restart and on
        // switching to IP.
        testTimer?.Stop();
        testTimer = null;
        if (testing is string file)
        {
            video?.Stop(file);
            testing = null;
        }
    }

    private static StackPanel Field(string label, FrameworkElement control, double? width = null)
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 8, 8) };
        p.Children.Add(new TextBlock { Text = Loc.T(label), Foreground = Muted, FontSize = 11 });
        // Without a width the control keeps its own size; the label is passed through Loc.T here.
        if (width is not null)
            control.Width = width.Value;
        p.Children.Add(control);
        return p;
    }

    private void Touch()
    {
        dirty = true;
        // Trimming before appending keeps a single star however many edits are made.
        Title = Title.TrimEnd('*') + "*";
    }

    private bool Save()
    {
        // apply receives a clone, so further edits in this window do not reach the list handed to
        // the caller until the next save.
        apply(JsonStore.Clone(screens));
        dirty = false;
        Title = Title.TrimEnd('*');
        return true;
    }

    /// Modifie le ScreenDecl sélectionné et met à jour la liste
    private void Edit(Action a)
    {
        // Ignored while the form is being filled or with no screen selected, so only user edits
        // change the screen and mark it changed.
        if (loading || curScreen is null)
            return;
        a();
        Touch();
        // Only the list entry of the current screen is relabelled, so the selection is kept.
        foreach (var it in screenList.Items.OfType<ListBoxItem>().Where(it => it.Tag == curScreen))
            it.Content = ScreenText(curScreen);
    }

    /// <summary>
    /// Label of a list entry, for example "Scène — moniteur 2 · 3D", or "IP : ?" for an IP screen
    /// with no player.
    /// </summary>
    private static string ScreenText(ScreenDecl s)
        => s.Name + " — " + (s.Kind == "ip"
            ? Loc.T("IP : {0}", string.IsNullOrEmpty(s.Player) ? "?" : s.Player)
            : Loc.T("moniteur {0}", s.Monitor))
           + (s.Place is not null ? " · 3D" : "");

    private void RebuildList()
    {
        // Clearing the items drops the selection; loading keeps that from reaching Select, and
        // callers pick the entry to select afterwards.
        loading = true;
        screenList.Items.Clear();
        foreach (var s in screens)
            screenList.Items.Add(new ListBoxItem { Content = ScreenText(s), Tag = s });
        loading = false;
    }

    private void SelectInList(ScreenDecl s)
    {
        // Matches by reference on the Tag; setting SelectedItem raises SelectionChanged, which
        // calls Select.
        foreach (var it in screenList.Items.OfType<ListBoxItem>().Where(it => it.Tag == s))
        {
            screenList.SelectedItem = it;
            return;
        }
    }

    /// Sélectionne un écran : remplit le formulaire
    private void Select(ScreenDecl? s)
    {
        curScreen = s;
        // Every control write below happens under loading so its change handler does not mark the
        // screen changed or write back.
        loading = true;
        bool on = s is not null;
        foreach (var c in new Control[] { scrName, scrKind, scrMonitor, scrPlayer })
            c.IsEnabled = on;

        scrName.Text = s?.Name ?? "";
        scrKind.SelectedIndex = s?.Kind == "ip" ? 1 : 0;
        scrMonitor.Text = s?.Monitor.ToString() ?? "";
        scrPlayer.Text = s?.Player ?? "";
        // May add slots and call Touch, so selecting an IP screen with new show videos marks the
        // window changed.
        MergeShowVideos();
        LoadPlace();
        // Lowered before the calls below, which rebuild the slot rows and read the combo values
        // just set.
        loading = false;
        RebuildSlots();
        UpdateFieldsForKind();
        RefreshStatus();
        RefreshMonitors();
    }

    /// Pré-remplissage : slots dérivés des vidéos de la conduite visant cet
    /// écran (lecteur IP) et absents de la liste
    private void MergeShowVideos()
    {
        // Only IP screens are pre-filled, and only when the show lists videos under exactly this
        // screen name.
        if (curScreen is not { Kind: "ip" } || !usedByScreen.TryGetValue(curScreen.Name, out var files))
            return;
        bool added = false;
        // A file already in a slot, compared without case, is skipped; each new one gets the next
        // free letter and is an image when its extension says so.
        foreach (string f in files)
            if (!curScreen.Slots.Any(s => string.Equals(s.File, f, StringComparison.OrdinalIgnoreCase)))
            {
                curScreen.Slots.Add(new PpipSlot { Slot = NextFreeSlot().ToString(), File = f, Video = !IsImageExt(f) });
                added = true;
            }
        if (added)
            Touch();
    }

    /// <summary>
    /// Extension checked in lower case, so "PHOTO.JPG" counts as an image; everything else is
    /// treated as video.
    /// </summary>
    private static bool IsImageExt(string file) =>
        Path.GetExtension(file).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif";

    /// Champs moniteur grisés et masqués pour IP, panneau IP affiché
    private void UpdateFieldsForKind()
    {
        // Reads the combo rather than curScreen.Kind, so the panels follow the choice even before
        // Edit has stored it.
        bool ip = scrKind.SelectedIndex == 1;
        scrMonitor.IsEnabled = curScreen is not null && !ip;
        var vis = ip ? Visibility.Collapsed : Visibility.Visible;
        monitorList.Visibility = vis;
        foreach (UIElement u in monitorTools)
            u.Visibility = vis;

        // Switching to IP stops any monitor video test still running.
        if (ip)
            StopTest();
        ipPanel.IsEnabled = curScreen is not null && ip;
        ipPanel.Visibility = ip ? Visibility.Visible : Visibility.Collapsed;
    }

    private static readonly System.Windows.Media.Brush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    private static readonly System.Windows.Media.Brush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    private static readonly System.Windows.Media.Brush PanelBg = new SolidColorBrush(Color.FromRgb(30, 30, 34));
    private static readonly System.Windows.Media.Brush Border1 = new SolidColorBrush(Color.FromRgb(58, 58, 68));
    private static readonly System.Windows.Media.Brush Ok = new SolidColorBrush(Color.FromRgb(90, 209, 138));
    private static readonly System.Windows.Media.Brush Off = new SolidColorBrush(Color.FromRgb(138, 138, 146));
    private static readonly System.Windows.Media.Brush Warn = new SolidColorBrush(Color.FromRgb(230, 180, 80));
    private static readonly System.Windows.Media.Brush Bad = new SolidColorBrush(Color.FromRgb(224, 108, 108));

    /// TextBox numérique liée à un champ du placement (appliqué au changement)
    private void Num(TextBox tb, Action<ScreenPlacement, double> set, bool positive = false)
        => tb.TextChanged += (_, _) =>
        {
            // Text that does not parse, or a width or height of zero or less, is ignored and the
            // previous value stays; valid values apply without refilling the boxes.
            if (Num(tb.Text) is not { } v || (positive && v <= 0))
                return;
            EditPlace(p => set(p, v), false);
        };
}
