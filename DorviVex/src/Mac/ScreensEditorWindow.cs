/*
 * Edits a working copy of the show venue's screen list and writes it back to the session only on
 * save. The constructor clones the screens, builds every control and wires field events through
 * Edit and EditPlace. Both drop events while the loading flag is set, so refilling controls from
 * code never counts as a user edit. Selecting a screen goes through Select, which refills the
 * fields, merges the show's videos into IP slots, reloads the 3D placement and rebuilds the slot
 * rows. A 600 ms timer polls the player server for connection status. Closing with unsaved edits
 * asks whether to save first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

/// <summary>
/// Fenêtre de CONFIGURATION des écrans de sortie d'un spectacle : moniteurs (test affiché par le lecteur
/// intégré) et LECTEURS VIDÉO IP (boîtier smallvp), chacun avec ses slots et le téléversement des fichiers.
/// </summary>
public sealed class ScreensEditorWindow : Window
{
    /// <summary>
    /// Shared palette: Ok, Warn and Bad colour the upload and connection status texts, Off marks a
    /// player that is not connected, and Muted is used for hints and labels.
    /// </summary>
    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    private static readonly IBrush PanelBg = new SolidColorBrush(Color.FromRgb(38, 38, 44));
    private static readonly IBrush Border1 = new SolidColorBrush(Color.FromRgb(58, 58, 68));
    private static readonly IBrush Ok = new SolidColorBrush(Color.FromRgb(90, 209, 138));
    private static readonly IBrush Off = new SolidColorBrush(Color.FromRgb(138, 138, 146));
    private static readonly IBrush Warn = new SolidColorBrush(Color.FromRgb(230, 180, 80));
    private static readonly IBrush Bad = new SolidColorBrush(Color.FromRgb(224, 108, 108));
    /// <summary>
    /// Called again at each use rather than cached, so every action reads the current session and
    /// gives up when it returns null.
    /// </summary>
    private readonly Func<ShowSession?> session;
    /// <summary>
    /// Captured when the window opens; Save passes this path and the venue name to
    /// RobotsWindow.SameVenue before it applies anything.
    /// </summary>
    private readonly string venuePath;
    private readonly string venueName;
    /// <summary>
    /// Deep copy made through JsonStore.Clone: edits change only this list, and the session sees
    /// them only when Save applies another clone.
    /// </summary>
    private readonly List<ScreenDecl> screens;
    /// <summary>
    /// May be null; every upload, test, stop and status call checks it first, and RefreshStatus
    /// then shows the server as unavailable.
    /// </summary>
    private readonly PpipServer? ppip;
    private readonly TextBlock monitorList = new() { FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 2, 0, 6) };
    private readonly ComboBox testFile = new() { MinWidth = 190, FontSize = 11 };
    private readonly List<Control> monitorTools = []; // outils du mode moniteur (masqués en mode IP)
    private string? testing; // clip de test en cours (pour faire le ménage à la sortie)
    private DispatcherTimer? testTimer; // arrêt automatique du test
    /// <summary>
    /// Keyed by screen name and read only by MergeShowVideos. It is captured once at opening, so
    /// after a rename the screen matches the list stored under its new name, if there is one.
    /// </summary>
    private readonly IReadOnlyDictionary<string, List<string>> usedByScreen;
    private readonly ListBox screenList = new();
    private readonly TextBox scrName = new();
    private readonly TextBox scrMonitor = new();
    private readonly TextBox scrPlayer = new();
    private readonly ComboBox scrKind = new();
    private readonly TextBlock playerStatus = new();
    private readonly TextBlock connectedList = new() { Foreground = Muted, FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 8) };
    private readonly StackPanel ipPanel = new() { Margin = new Avalonia.Thickness(0, 6, 0, 0) };
    private readonly StackPanel slotsPanel = new();
    /// <summary>
    /// Stopped only by the Closing handler, on every path that lets the window close.
    /// </summary>
    private readonly DispatcherTimer statusTimer;
    /// <summary>
    /// One upload function per visible slot row; RebuildSlots clears and refills it together with
    /// the rows, and UploadAll runs them in order.
    /// </summary>
    private readonly List<Func<Task>> rowUploaders = [];
    /// <summary>
    /// The same object that is stored in screens, so field edits write straight into the working
    /// copy.
    /// </summary>
    private ScreenDecl? curScreen;
    /// <summary>
    /// Set while code fills the controls; Edit, EditPlace and the slot and list handlers return
    /// early while it is true, so refills are never treated as typing.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Set by Touch and cleared by a successful Save; the Closing handler asks to save only while
    /// it is true.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Lets the second Close call, made after the save prompt has been answered, pass straight
    /// through the Closing handler.
    /// </summary>
    private bool closingConfirmed;
    /// <summary>
    /// Index order matters: indices 0–3 match the cases of SetWall and the values returned by
    /// WallOf, and index 4 is the free placement, which matches no wall.
    /// </summary>
    private static readonly string[] WallNames =
        ["Mur du fond (face au public)", "Mur jardin", "Mur cour", "Fond de salle (face à la scène)", "Libre"];
    /// <summary>
    /// w is measured along X and d along Y (depth from the back wall); stage plus 1 m gives the
    /// default bottom height of a new placement.
    /// </summary>
    private readonly (double w, double d, double h, double stage) room; // dimensions salle (m)
    private readonly StackPanel placePanel = new();
    private readonly CheckBox placeOn = new();
    private readonly ComboBox placeWall = new();
    private readonly TextBox placeX = new(), placeY = new(), placeZ = new(), placeW = new(), placeH = new(), placeYaw = new();
    /// <summary>
    /// Rows that are hidden while the selected screen has no 3D placement.
    /// </summary>
    private readonly List<Control> placeFields = [];

    /// <summary>
    /// Throws when no show is open. It builds the whole layout, selects the first screen and starts
    /// the status timer last.
    /// </summary>
    public ScreensEditorWindow(Func<ShowSession?> session)
    {
        this.session = session;
        // A window cannot exist without a show: the venue data and the screen copy all come from
        // this session.
        var cur = session() ?? throw new InvalidOperationException("no show");
        var v = cur.Patch.Venue;
        venuePath = cur.VenuePath;
        venueName = v.Name;
        screens = JsonStore.Clone(v.Screens);
        room = cur.RoomSize();
        // Opened here; a null result disables every player feature of the window.
        ppip = cur.OpenPpip(); // serveur auquel les boîtiers smallvp se connectent
        usedByScreen = cur.VideosByScreen();

        Title = Loc.T("DorviVex {0} — Écrans : {1}", AppInfo.Version, venueName);
        Width = 760; Height = 640;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));

        var root = new DockPanel { Margin = new Avalonia.Thickness(12) };
        var bar = new DockPanel { Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Avalonia.Thickness(14, 4), Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        var save = new Button { Content = Loc.T("Enregistrer"), Padding = new Avalonia.Thickness(14, 4), FontWeight = Avalonia.Media.FontWeight.SemiBold };
        save.Click += async (_, _) => await Save();
        DockPanel.SetDock(close, Avalonia.Controls.Dock.Right);
        DockPanel.SetDock(save, Avalonia.Controls.Dock.Right);
        bar.Children.Add(close);
        bar.Children.Add(save);
        // Being the last child of the DockPanel, this empty text fills the remaining width, so
        // Save and Close stay docked at the right.
        bar.Children.Add(new TextBlock());
        DockPanel.SetDock(bar, Avalonia.Controls.Dock.Bottom);
        root.Children.Add(bar);

        // 320 px for the screen list, a 12 px gap, and the rest for the scrolling right-hand
        // panel.
        var body = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("320,12,*") };

        // ---- Colonne gauche : liste des écrans + boutons
        var left = new DockPanel();
        var leftBtns = new StackPanel { Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        var listBtns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 4, 0, 6) };
        var addBtn = new Button { Content = Loc.T("+ Écran"), Padding = new Avalonia.Thickness(8, 2) };
        addBtn.Click += (_, _) =>
        {
            // The number comes from the count, not from existing names: with 3 screens the new one
            // is named from 4 and targets monitor 4, even if a screen already uses that name or
            // number.
            var ix = screens.Count + 1;
            var s = new ScreenDecl { Name = Loc.T("Écran {0}", ix), Kind = "monitor", Monitor = ix };
            screens.Add(s);
            Touch();
            RebuildList();
            // RebuildList has already cleared loading, so this selection fires SelectionChanged
            // and Select loads the new screen into the fields.
            SelectInList(s);
        };
        var delBtn = new Button
            { Content = Loc.T("− Supprimer"), Padding = new Avalonia.Thickness(8, 2), Margin = new Avalonia.Thickness(4, 0, 0, 0) };
        delBtn.Click += (_, _) =>
        {
            if (curScreen is null) return;
            // Removed by reference; the list is then rebuilt and the first screen, or none, is
            // selected.
            screens.Remove(curScreen);
            Touch();
            RebuildList();
            // An empty list goes through Select(null), which disables the fields and hides the IP
            // and placement contents.
            if (screenList.ItemCount > 0) screenList.SelectedIndex = 0; else Select(null);
        };
        listBtns.Children.Add(addBtn);
        listBtns.Children.Add(delBtn);
        leftBtns.Children.Add(listBtns);

        // ---- Carton Nom / Type / N° pour l'écran sélectionné (panneaux « monitor » et « ip »)
        var nameRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        nameRow.Children.Add(Field(Loc.T("Nom"), scrName, 150));
        // Index 0 maps to the "monitor" kind and index 1 to "ip", both here and in Select and
        // UpdateFieldsForKind.
        scrKind.ItemsSource = new[] { Loc.T("Moniteur (écran relié à la régie)"), Loc.T("Lecteur vidéo IP") };
        nameRow.Children.Add(Field("Type", scrKind, 150));
        leftBtns.Children.Add(nameRow);
        leftBtns.Children.Add(Field(Loc.T("N° moniteur"), scrMonitor, 80));

        // Panneau « monitor » : N° moniteur (numérotation de macOS) + moniteurs détectés sur cet ordi
        BuildMonitorPanel(leftBtns);
        leftBtns.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = HostOs.Fix(Loc.T("N° moniteur = numérotation de macOS (1 = le premier écran de la liste), celle du lecteur vidéo intégré. ")) +
                   Loc.T("Les blocs vidéo de la timeline visent un écran par son nom."),
        });

        DockPanel.SetDock(leftBtns, Avalonia.Controls.Dock.Top);
        left.Children.Add(leftBtns);

        screenList.Background = PanelBg;
        screenList.BorderBrush = Border1;
        screenList.BorderThickness = new Avalonia.Thickness(1);
        // RebuildList clears and refills the items with loading set, so those intermediate
        // selection changes never reach Select.
        screenList.SelectionChanged += (_, _) =>
        {
            if (loading) return;
            // Each item's Tag holds its ScreenDecl; the text of the item is only a label.
            if (screenList.SelectedItem is ListBoxItem lbi) Select(lbi.Tag as ScreenDecl);
        };
        left.Children.Add(screenList);
        Grid.SetColumn(left, 0);
        body.Children.Add(left);

        BuildIpPanel();
        BuildPlacePanel();
        var rightPanel = new StackPanel();
        rightPanel.Children.Add(ipPanel);
        rightPanel.Children.Add(placePanel);
        var right = new ScrollViewer { Content = rightPanel };
        Grid.SetColumn(right, 2);
        body.Children.Add(right);

        root.Children.Add(body);
        Content = root;

        // ---- Wiring des champs
        scrName.TextChanged += (_, _) => Edit(() => Set(curScreen!.Name, (scrName.Text ?? "").Trim(), v => curScreen!.Name = v));
        scrKind.SelectionChanged += (_, _) =>
        {
            // Visibility is updated even while loading, so the panels always follow the combo's
            // current index.
            Edit(() => Set(curScreen!.Kind, scrKind.SelectedIndex == 1 ? "ip" : "monitor", v => curScreen!.Kind = v));
            UpdateFieldsForKind();
        };
        scrMonitor.TextChanged += (_, _) =>
        {
            // Input that is not a number, or is zero or negative, stops the && chain before Set,
            // so Edit sees false and the model keeps its old number; for example "0" leaves it
            // unchanged.
            Edit(() => int.TryParse(scrMonitor.Text, out var n) && n > 0 && Set(curScreen!.Monitor, n, v => curScreen!.Monitor = v));
            // Runs even for rejected input, so the detected monitor list and the warning follow
            // the number being typed.
            RefreshMonitors(); // le n° change ce qu'on teste en direct
        };
        // The stored null is compared as an empty string, so clearing an already empty field is no
        // edit; an empty value is stored back as null.
        scrPlayer.TextChanged += (_, _) => Edit(() => Set(curScreen!.Player ?? "", (scrPlayer.Text ?? "").Trim(), v => curScreen!.Player = v.Length > 0 ? v : null));

        // The first pass cancels the close and asks a three-way question. A null answer keeps the
        // window open, true saves and stays open if saving fails, and false discards the edits.
        // Once answered, closingConfirmed makes the repeated Close pass through.
        Closing += async (_, e) =>
        {
            // Runs on every close attempt, even one that is later cancelled, so no test video
            // outlives the request.
            StopTest();
            if (closingConfirmed || !dirty) { statusTimer.Stop(); return; }
            e.Cancel = true;
            var choice = await MacDialogs.Ask3(this, Loc.T("Modifications des écrans non enregistrées. Enregistrer ?"), Loc.T("DorviVex — Écrans"), MacIcon.Question);
            if (choice is null) return;
            if (choice == true && !await Save()) return;
            closingConfirmed = true; statusTimer.Stop(); Close();
        };

        RebuildList();
        if (screenList.ItemCount > 0) screenList.SelectedIndex = 0; else Select(null);

        // Liste + état de connexion des boîtiers : rafraîchis tant que la fenêtre est ouverte
        statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        statusTimer.Tick += (_, _) => RefreshStatus();
        statusTimer.Start();
    }

    // =========================================================================
    // Placement 3D de l'écran — lié à « curScreen.Place »
    // =========================================================================

    private void BuildPlacePanel()
    {
        // The checkbox creates or removes the placement, the wall combo snaps it to a wall, and
        // each number box writes one field through EditPlace.
        placePanel.Margin = new Avalonia.Thickness(0, 14, 0, 0);
        placePanel.Children.Add(new TextBlock { Text = Loc.T("Simulation 3D"), FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 0, 0, 6) });
        placeOn.Content = Loc.T("Afficher cet écran dans la vue 3D");
        placePanel.Children.Add(placeOn);
        // Items are localized in WallNames order, so SelectedIndex equals the wall index used by
        // SetWall and WallOf.
        placeWall.ItemsSource = WallNames.Select(n => Loc.T(n)).ToList();
        var presetRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        presetRow.Children.Add(Field("Emplacement", placeWall, 230));
        var ratioBtn = new Button { Content = "16:9", Padding = new Avalonia.Thickness(8, 1), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom, Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        ToolTip.SetTip(ratioBtn, Loc.T("Hauteur = largeur × 9/16"));
        // Keeps the width and derives the height: a width of 4 m gives 4 × 9 / 16 = 2.25 m; refill
        // writes the new value back into the height box.
        ratioBtn.Click += (_, _) => EditPlace(p => p.Height = Math.Round(p.Width * 9.0 / 16.0, 2), refill: true);
        presetRow.Children.Add(ratioBtn);
        placePanel.Children.Add(presetRow);
        var posRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        posRow.Children.Add(Field("Centre X (m)", placeX, 80));
        posRow.Children.Add(Field("Profondeur Y (m)", placeY, 80));
        posRow.Children.Add(Field("Orientation (°)", placeYaw, 80));
        placePanel.Children.Add(posRow);
        var sizeRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        sizeRow.Children.Add(Field("Bas de l'écran (m)", placeZ, 80));
        sizeRow.Children.Add(Field("Largeur (m)", placeW, 80));
        sizeRow.Children.Add(Field("Hauteur (m)", placeH, 80));
        placePanel.Children.Add(sizeRow);
        var note = new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = Loc.T("La vue 3D montre sur cet écran la vidéo ou l'image que la conduite y joue, à la position de la ligne rouge, avec ses fondus (sans le son). ") +
                   Loc.T("Profondeur 0 = mur du fond de scène ; orientation 0 = face au public, 90 = mur jardin, −90 = mur cour."),
        };
        placePanel.Children.Add(note);
        placeFields.AddRange([presetRow, posRow, sizeRow, note]);

        placeOn.Click += (_, _) =>               // case cochée : crée le placement par défaut, ou le retire
        {
            // Setting IsChecked from LoadPlace must not create or drop a placement, hence the
            // loading guard.
            if (loading || curScreen is null) return;
            if (placeOn.IsChecked == true)
            {
                // A screen that already has a placement keeps it; only the fields are shown again.
                if (curScreen.Place is not null)
                {
                    ShowPlaceFields();
                    return;
                }
                // Half the room width, capped at 6 m and rounded to 0.1 m: a 10 m room gives 5.0 m
                // wide and Math.Round(2.8125, 2) = 2.81 m high, centred on X = 5, against the back
                // wall with yaw 0.
                var wW = Math.Round(Math.Min(6.0, room.w * 0.5), 1);
                curScreen.Place = new ScreenPlacement
                { X = Math.Round(room.w / 2, 2), Y = 0, Z = Math.Round(room.stage + 1.0, 2), Width = wW, Height = Math.Round(wW * 9.0 / 16.0, 2), Yaw = 0 };
            }
            else curScreen.Place = null;
            Touch();
            // Refills the boxes and shows or hides them, then the list label gains or loses its 3D
            // mark.
            LoadPlace();
            RefreshListText();
        };
        placeWall.SelectionChanged += (_, _) =>  // emplacement choisi : collage au mur correspondant
        {
            if (loading || curScreen?.Place is null) return;
            // EditPlace refills the boxes afterwards. Choosing the free entry (index 4) matches no
            // case in SetWall and moves nothing, but Touch still marks the show modified.
            EditPlace(p => SetWall(p, placeWall.SelectedIndex), refill: true);
        };
        TextChange(placeX, p => p.X, (p, v) => p.X = v);
        TextChange(placeY, p => p.Y, (p, v) => p.Y = v);
        TextChange(placeZ, p => p.Z, (p, v) => p.Z = v);
        TextChange(placeW, p => p.Width, (p, v) => p.Width = v, positive: true);
        TextChange(placeH, p => p.Height, (p, v) => p.Height = v, positive: true);
        TextChange(placeYaw, p => p.Yaw, (p, v) => p.Yaw = v);
    }

    /// <summary>Le placement « suit » le mur choisi : yaw, la coordonnée horizontale collée au mur, et l'autre
    /// horizontale recentrée si elle sort de la pièce (le bas de l'écran ne bouge pas).</summary>
    private void SetWall(ScreenPlacement p, int wall)
    {
        // Only yaw and the horizontal coordinates change; Z, width and height stay. Example in a
        // 10 × 8 m room: X = 12 with case 0 gives yaw 0, Y 0 and X reset to 5 because 12 lies
        // outside 0..10. An index outside 0–3 leaves the placement untouched.
        switch (wall)
        {
            case 0: // fond, face au public
                p.Yaw = 0; p.Y = 0;
                if (p.X <= 0 || p.X >= room.w) p.X = room.w / 2;
                break;
            case 1: // mur jardin
                p.Yaw = 90; p.X = 0;
                if (p.Y <= 0 || p.Y >= room.d) p.Y = room.d / 2;
                break;
            case 2: // mur cour
                p.Yaw = -90; p.X = room.w;
                if (p.Y <= 0 || p.Y >= room.d) p.Y = room.d / 2;
                break;
            case 3: // fond de salle, face à la scène
                p.Yaw = 180; p.Y = room.d;
                if (p.X <= 0 || p.X >= room.w) p.X = room.w / 2;
                break;
        }
    }

    /// <summary>L'emplacement que dessine l'orientation (reconnu aux 1° près), sinon « Libre ».</summary>
    private int WallOf(ScreenPlacement p)
    {
        // Brings any angle into -180..<180; the % operator keeps the sign of the dividend, hence
        // the +540. Example: 270 → 270 + 540 = 810, 810 % 360 = 90, 90 − 180 = −90; and −450 → −90
        // + 540 = 450 → 90 → −90.
        var yaw = ((p.Yaw % 360) + 540) % 360 - 180; // → -180..180
        const double tol = 1.0, margin = 0.2;         // °, m
        // Both the angle (within 1°) and the position (within 0.2 m of the wall) must match: yaw
        // 0.5 with Y 0.1 is the back wall, while yaw 90 with X 0.3 falls through to the free
        // entry.
        if (Math.Abs(yaw) < tol && p.Y < margin) return 0;
        if (Math.Abs(yaw - 90) < tol && p.X < margin) return 1;
        if (Math.Abs(yaw + 90) < tol && p.X > room.w - margin) return 2;
        // Both 180 and −180 land here, since the normalised angle can be −180.
        if (Math.Abs(Math.Abs(yaw) - 180) < tol && p.Y > room.d - margin) return 3;
        return 4;
    }

    /// <summary>Applique <paramref name="change"/> au placement courant — sauf pendant un rechargement des
    /// champs, qui déclenche les mêmes événements qu'une saisie : sans cette garde un simple
    /// clic sur l'écran éditait le spectacle et proposait de l'enregistrer à la fermeture. Touch()
    /// comme pour toute saisie ; « refill » recharge les valeurs normalisées (cases de l'emplacement), sinon on
    /// re-sélectionne sans recharger pour garder sa place dans le champ en cours de frappe.</summary>
    private void EditPlace(Action<ScreenPlacement> change, bool refill)
    {
        // Does nothing while loading, with no screen, or for a screen without a placement.
        if (loading || curScreen?.Place is not { } p) return;
        change(p);
        Touch();
        // Refill reloads every box with the normalised values, for the 16:9 button and the wall
        // presets.
        if (refill) LoadPlace();
        else { loading = true; placeWall.SelectedIndex = WallOf(p); loading = false; }
    }

    private void LoadPlace()
    {
        // Select calls this while loading is already true; restoring the saved value instead of
        // clearing it keeps Select's guard in force until Select itself clears it.
        var saved = loading;
        loading = true; // les events qui suivent ne doivent PAS écrire
        var p = curScreen?.Place;
        placeOn.IsEnabled = curScreen is not null;
        placeOn.IsChecked = p is not null;
        if (p is not null)
        {
            placeWall.SelectedIndex = WallOf(p);
            // Written in the current culture through Fmt; Num reads either a comma or a dot, so
            // the refilled text reads back to the same value.
            placeX.Text = Fmt(p.X); placeY.Text = Fmt(p.Y); placeZ.Text = Fmt(p.Z);
            placeW.Text = Fmt(p.Width); placeH.Text = Fmt(p.Height); placeYaw.Text = Fmt(p.Yaw);
        }
        ShowPlaceFields();
        loading = saved;
    }

    private void ShowPlaceFields()
    {
        var has = curScreen?.Place is not null;
        foreach (var c in placeFields) c.IsVisible = has;
    }

    /// <summary>
    /// Trims, turns a comma into a dot and parses with the invariant culture: "2,5" gives 2.5,
    /// while "" or "abc" give null. A value with a thousands separator such as "1,000.5" becomes
    /// "1.000.5" and also gives null.
    /// </summary>
    private static double? Num(string? text)
        => double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
               ? d : null;

    /// <summary>
    /// At most two decimals: 2.8125 shows as "2.81", or "2,81" in a culture that uses a decimal
    /// comma.
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);

    private void BuildIpPanel()
    {
        ipPanel.Margin = new Avalonia.Thickness(0, 6, 0, 0);
        ipPanel.Children.Add(new TextBlock
            { Text = Loc.T("Lecteur vidéo IP (boîtier smallvp)"), FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 0, 0, 6) });
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        row.Children.Add(Field(Loc.T("ID ou adresse IP"), scrPlayer, 170));
        playerStatus.Margin = new Avalonia.Thickness(4, 18, 0, 0);
        playerStatus.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        row.Children.Add(playerStatus);
        ipPanel.Children.Add(row);
        ipPanel.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 4),
            Text = Loc.T("Désignez le boîtier par son ID (réglé sur le boîtier) OU par son adresse IP. Il se connecte ") +
                   Loc.T("à la régie (port 5555) et joue un contenu LOCAL par slot : associez un fichier à chaque slot, puis téléversez-le."),
        });
        // Filled by RefreshStatus on every timer tick with the players currently connected to the
        // server.
        ipPanel.Children.Add(connectedList);
        var fileBtns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 0, 0, 4) };
        var addSlot = new Button { Content = Loc.T("+ Slot"), Padding = new Avalonia.Thickness(8, 2) };
        addSlot.Click += (_, _) => AddSlot();
        var sendAll = new Button { Content = Loc.T("Tout téléverser"), Padding = new Avalonia.Thickness(8, 2), Margin = new Avalonia.Thickness(6, 0, 0, 0) };
        sendAll.Click += async (_, _) => await UploadAll();
        fileBtns.Children.Add(addSlot);
        fileBtns.Children.Add(sendAll);
        ipPanel.Children.Add(fileBtns);
        ipPanel.Children.Add(slotsPanel);
    }

    private char NextFreeSlot()
    {
        // Each slot counts by its first character, upper-cased; an empty slot name counts as a
        // space and reserves no letter.
        var used = curScreen?.Slots.Select(s => s.Slot.Length > 0 ? char.ToUpperInvariant(s.Slot[0]) : ' ').ToHashSet()
                   ?? [];
        // Example: A, B and D used gives C. With all sixteen letters A–P taken it returns A, the
        // same letter as an existing slot.
        for (var c = 'A'; c <= 'P'; c++) if (!used.Contains(c)) return c;
        return 'A';
    }

    private void AddSlot()
    {
        if (curScreen is null) return;
        // A new slot has no file yet and is a video until the row's type combo says otherwise.
        curScreen.Slots.Add(new PpipSlot { Slot = NextFreeSlot().ToString(), Video = true });
        Touch();
        RebuildSlots();
    }

    private void RebuildSlots()
    {
        slotsPanel.Children.Clear();
        // Clearing the uploaders with the rows keeps UploadAll pointed at the rows currently
        // shown.
        rowUploaders.Clear();
        if (curScreen is null) return;
        if (curScreen.Slots.Count == 0)
        {
            slotsPanel.Children.Add(new TextBlock
            {
                Foreground = Muted, FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(0, 4, 0, 0),
                Text = Loc.T("Aucune vidéo du spectacle ne vise cet écran. Ajoutez un bloc vidéo sur la timeline ") +
                       Loc.T("(écran = ce nom), ou « + Slot » pour préparer un contenu."),
            });
            return;
        }
        // Iterates over a snapshot of the slot list.
        foreach (var s in curScreen.Slots.ToList())
            slotsPanel.Children.Add(SlotRow(s));
    }

    private Control SlotRow(PpipSlot slot)
    {
        var border = new Border
        {
            BorderBrush = Border1, BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(3),
            Margin = new Avalonia.Thickness(0, 0, 0, 4), Padding = new Avalonia.Thickness(6),
        };
        var inner = new StackPanel();
        // ligne fichier (saisie + « Fichier… »)
        var fileRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        var fileTb = new TextBox { Width = 230, Text = slot.File ?? "" };
        // Every keystroke goes through Edit; the trimmed text is written only when it differs from
        // the stored file.
        fileTb.TextChanged += (_, _) => { if (!loading) Edit(() => Set(slot.File ?? "", (fileTb.Text ?? "").Trim(), v => slot.File = v)); };
        var browse = new Button { Content = Loc.T("Fichier…"), Padding = new Avalonia.Thickness(8, 2), Margin = new Avalonia.Thickness(6, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom };
        // Setting the text fires TextChanged, so a picked file is stored through the same Edit
        // path as typed text.
        browse.Click += async (_, _) => { if (await PickFile() is { } f) fileTb.Text = f; };
        fileRow.Children.Add(WithLabel(Loc.T("Vidéo"), fileTb));
        fileRow.Children.Add(browse);
        inner.Children.Add(fileRow);
        // ligne slot (lettre) + kind + actions
        var meta = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        // Sixteen letters, A to P, the same range that NextFreeSlot searches.
        var letters = Enumerable.Range('A', 16).Select(c => ((char)c).ToString()).ToList();
        var letter = new ComboBox { Width = 60, ItemsSource = letters };
        // Shows the first character upper-cased, so a stored "b" appears as B; an empty slot name
        // shows as A.
        var cur = slot.Slot.Length > 0 ? char.ToUpperInvariant(slot.Slot[0]) : 'A';
        letter.SelectedItem = cur.ToString();
        letter.SelectionChanged += (_, _) =>
        {
            if (!loading && letter.SelectedItem is string s) Edit(() => Set(slot.Slot, s, v => slot.Slot = v));
        };
        var kind = new ComboBox { Width = 90, Margin = new Avalonia.Thickness(8, 0, 0, 0), ItemsSource = new[] { Loc.T("Vidéo"), Loc.T("Image") } };
        // Index 0 is a video and index 1 an image, matching the Video flag.
        kind.SelectedIndex = slot.Video ? 0 : 1;
        kind.SelectionChanged += (_, _) => { if (!loading) Edit(() => Set(slot.Video, kind.SelectedIndex == 0, v => slot.Video = v)); };
        meta.Children.Add(WithLabel("Slot", letter));
        meta.Children.Add(WithLabel("Type", kind));
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Avalonia.Thickness(10, 18, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        var send = new Button { Content = Loc.T("Téléverser"), Padding = new Avalonia.Thickness(8, 2) };
        var testB = new Button { Content = "▶", Padding = new Avalonia.Thickness(7, 2), Margin = new Avalonia.Thickness(6, 0, 0, 0) };
        ToolTip.SetTip(testB, Loc.T("Test : jouer ce slot"));
        testB.Click += (_, _) => TestSlot(slot);
        var stopB = new Button { Content = "■", Padding = new Avalonia.Thickness(7, 2), Margin = new Avalonia.Thickness(6, 0, 0, 0) };
        ToolTip.SetTip(stopB, Loc.T("Stop"));
        // Does nothing when there is no server or no player identifier.
        stopB.Click += (_, _) => { if (ppip is not null && Player() is { Length: > 0 } pl) ppip.SendCommand(pl, "STOP"); };
        var removeB = new Button { Content = "✕", Padding = new Avalonia.Thickness(7, 2), Margin = new Avalonia.Thickness(6, 0, 0, 0) };
        ToolTip.SetTip(removeB, Loc.T("Retirer ce slot"));
        // Removed by reference, then every row is rebuilt, which also rebuilds the uploader list.
        removeB.Click += (_, _) => { curScreen!.Slots.Remove(slot); Touch(); RebuildSlots(); };
        actions.Children.Add(send);
        actions.Children.Add(testB);
        actions.Children.Add(stopB);
        actions.Children.Add(removeB);
        meta.Children.Add(actions);
        inner.Children.Add(meta);

        var status = new TextBlock { FontSize = 11, Foreground = Muted, Margin = new Avalonia.Thickness(0, 6, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        inner.Children.Add(status);

        // The function captures this row's slot, button and status text, so UploadAll reports in
        // each row exactly as its own button would.
        Func<Task> uploader = () => UploadSlotAsync(slot, send, status);
        send.Click += async (_, _) => await uploader();
        rowUploaders.Add(uploader);

        border.Child = inner;
        return border;
    }

    private async Task UploadSlotAsync(PpipSlot slot, Button btn, TextBlock status)
    {
        // Checks run in order (server, player, file) and each failure writes its own message into
        // the row's status.
        if (ppip is null) { status.Text = Loc.T("✖ Serveur ppip indisponible."); status.Foreground = Bad; return; }
        var pl = Player();
        if (pl is null or { Length: 0 }) { status.Text = Loc.T("✖ Renseignez l'ID ou l'IP du player."); status.Foreground = Bad; return; }
        if (string.IsNullOrWhiteSpace(slot.File)) { status.Text = Loc.T("✖ Aucun fichier associé."); status.Foreground = Bad; return; }
        var cur = session();
        if (cur is null) return;
        var letter = slot.Slot.Length > 0 ? char.ToUpperInvariant(slot.Slot[0]) : 'A';
        // The stored file may be relative to the show's media folder, as PickFile returns it; the
        // session turns it into the path given to the upload.
        var full = cur.MediaFullPath(slot.File);
        var video = slot.Video;
        // The button stays disabled until the upload ends, so one row cannot start a second upload
        // of its own.
        btn.IsEnabled = false;
        status.Foreground = Muted;
        status.Text = Loc.T("⏳ Téléversement en cours…");
        // The upload runs on a worker thread and the await resumes on the UI thread to update the
        // row. A failure shows in red, a file sent in green, and success without sending as a
        // warning.
        var (ok, sent, msg) = await Task.Run(() => ppip.UploadFile(pl, letter, full, video));
        btn.IsEnabled = true;
        if (!ok) { status.Foreground = Bad; status.Text = "✖ " + msg; }
        else if (sent) { status.Foreground = Ok; status.Text = "✔ " + msg; }
        else { status.Foreground = Warn; status.Text = "⚠ " + msg; }
    }

    private static Control WithLabel(string label, Control control)
    {
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = Loc.T(label), Foreground = Muted, FontSize = 11 });
        sp.Children.Add(control);
        return sp;
    }

    /// <summary>
    /// Trimmed identifier of the selected screen's player; null when there is no screen or no
    /// player.
    /// </summary>
    private string? Player() => curScreen?.Player?.Trim();

    private async Task<string?> PickFile()
    {
        var show = session();
        var start = show?.MediaDir;
        var res = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Fichier média du slot"),
            AllowMultiple = false,
            SuggestedStartLocation = await UserData.PickerStart(StorageProvider, start),
            FileTypeFilter =
            [
                new FilePickerFileType(Loc.T("Médias")) { Patterns = new[] { "*.mp4", "*.mov", "*.avi", "*.mkv", "*.webm", "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif" } },
                new FilePickerFileType(Loc.T("Tous")) { Patterns = new[] { "*" } },
            ],
        });
        // A cancelled picker, or a file with no local path, yields null and leaves the text box
        // unchanged.
        if (res.Count == 0) return null;
        var local = res[0].TryGetLocalPath();
        if (local is null) return null;
        // Chemin relatif au répertoire média du spectacle quand le fichier y est.
        return start is not null && local.StartsWith(start, StringComparison.OrdinalIgnoreCase)
            ? Path.GetRelativePath(start, local) : local;
    }

    private async Task UploadAll()
    {
        // One upload after another over a snapshot, so each row finishes before the next one
        // starts.
        foreach (var up in rowUploaders.ToList()) await up();
    }

    private void TestSlot(PpipSlot slot)
    {
        // Silent when there is no server or no player identifier; the command differs for a video
        // slot and an image slot and carries the slot letter.
        if (ppip is null || Player() is not { Length: > 0 } pl) return;
        var letter = slot.Slot.Length > 0 ? char.ToUpperInvariant(slot.Slot[0]) : 'A';
        ppip.SendCommand(pl, slot.Video ? $"DCVI{letter}O" : $"DCIM{letter}0");
    }

    private void RefreshStatus()
    {
        // Monitor screens and an empty selection clear both texts, so stale status never shows.
        if (curScreen is not { Kind: "ip" })
        {
            playerStatus.Text = "";
            connectedList.Text = "";
            return;
        }
        if (ppip is null)
        {
            playerStatus.Text = "";
            connectedList.Text = Loc.T("✖ Serveur ppip indisponible.");
            return;
        }
        var pl = Player();
        if (pl is { Length: > 0 })
        {
            // The dot shows whether the player named in the field is among the players connected
            // now.
            var online = ppip.IsConnected(pl);
            playerStatus.Text = online ? Loc.T("● connecté") : Loc.T("○ non connecté");
            playerStatus.Foreground = online ? Ok : Off;
        }
        else playerStatus.Text = "";

        // Every connected player is listed as "id (ip)", with "?" when it sent no identifier.
        var players = ppip.ConnectedPlayers();
        connectedList.Text = players.Count == 0
            ? Loc.T("Aucun boîtier connecté pour l'instant.")
            : Loc.T("Boîtiers connectés : ") + string.Join(", ", players.Select(b => (string.IsNullOrEmpty(b.Id) ? "?" : b.Id) + " (" + b.Ip + ")"));
    }

    /// <summary>Panneaux du mode 1 (écran relié à la régie) : moniteurs détectés + test d'affichage.</summary>
    private void BuildMonitorPanel(Panel host)
    {
        // Each row added to monitorTools is hidden by UpdateFieldsForKind when the screen kind is
        // IP.
        host.Children.Add(monitorList);

        // Identifier chaque écran par un carton plein écran (le n° donné sert à ça).
        var idPanel = new WrapPanel { Margin = new Avalonia.Thickness(0, 0, 0, 4) };
        var identifyBtn = new Button { Content = Loc.T("🔎 Identifier l'écran"), Padding = new Avalonia.Thickness(8, 2) };
        ToolTip.SetTip(identifyBtn, Loc.T("Affiche pendant 8 s un carton plein écran (numéro, nom, résolution) sur ce moniteur."));
        identifyBtn.Click += async (_, _) =>
        {
            if (curScreen is null) return;
            // The card stays 8 seconds on the monitor number of the selected screen; when Show
            // returns false its message appears in a warning dialog.
            if (!ScreenTestCard.Show(curScreen.Monitor, curScreen.Name, this, 8, out var msg))
                await MacDialogs.Info(this, msg, Loc.T("DorviVex — Test d'écran"), MacIcon.Warning);
        };
        idPanel.Children.Add(identifyBtn);
        host.Children.Add(idPanel);
        monitorTools.Add(idPanel);

        var row = new WrapPanel { Margin = new Avalonia.Thickness(0, 0, 0, 4) };
        ToolTip.SetTip(testFile, Loc.T("Vidéo utilisée pour le test"));
        row.Children.Add(testFile);
        var playBtn = new Button { Content = Loc.T("▶ Tester la vidéo"), Margin = new Avalonia.Thickness(6, 0, 0, 0), Padding = new Avalonia.Thickness(8, 2) };
        ToolTip.SetTip(playBtn, Loc.T("Joue cette vidéo sur le moniteur choisi avec le lecteur vidéo intégré — éprouve le vrai chemin du spectacle. ") +
                                Loc.T("Attention : une vidéo qui commence au noir ne montrera rien ; utilisez d'abord « Identifier l'écran »."));
        playBtn.Click += async (_, _) => await StartTest();
        var stop = new Button { Content = "■", Margin = new Avalonia.Thickness(6, 0, 0, 0), Padding = new Avalonia.Thickness(7, 2) };
        ToolTip.SetTip(stop, Loc.T("Arrêter le test"));
        stop.Click += (_, _) => StopTest();
        row.Children.Add(playBtn);
        row.Children.Add(stop);
        host.Children.Add(row);
        monitorTools.Add(row);
    }

    /// <summary>macOS voit N écrans ; le lecteur vidéo intégré numérote LES MÊMES, dans le même ordre —
    /// le N° donné ici est donc celui du spectacle, tel quel (et doit correspondre à l'écran voulu).</summary>
    private void RefreshMonitors()
    {
        // The list and the file choices belong to monitor screens only; the monitor tools are
        // hidden for IP screens.
        if (curScreen is null || curScreen.Kind == "ip")
        {
            monitorList.Text = ""; // panneaux « monitor » seulement (le carton est masqué en mode IP)
            return;
        }
        var all = MacMonitors.All(this);
        var listed = all.Count == 0
            ? Loc.T("aucun moniteur détecté")
            : string.Join("\n", all.Select(m => "   " + m.Label));
        // Example: with 2 monitors detected, number 3 turns the text red with the warning; the
        // list of detected monitors follows either way.
        var bad = curScreen.Monitor is < 1 || curScreen.Monitor > all.Count;
        monitorList.Foreground = bad ? Bad : Muted;
        monitorList.Text = HostOs.Fix((bad
            ? Loc.T("⚠ Le moniteur {0} n'existe pas : macOS en voit {1}. ", curScreen.Monitor, all.Count) +
              Loc.T("La vidéo partira sur le second écran (ou dans une fenêtre s'il n'y en a qu'un), sans message.\n")
            : Loc.T("macOS voit {0} écran(s) — même numérotation que le lecteur vidéo intégré :\n", all.Count))) + listed;

        // Fichiers pour le test : les vidéos du spectacle.
        var files = session()?.ShowVideoFiles() ?? [];
        // The previous choice is kept when it is still among the show's videos; otherwise the
        // first one is chosen, or nothing when there are none.
        var keep = testFile.SelectedItem as string;
        testFile.ItemsSource = files;
        testFile.SelectedItem = keep is not null && files.Contains(keep) ? keep : files.FirstOrDefault();
        testFile.IsEnabled = files.Count > 0;
        if (files.Count == 0) ToolTip.SetTip(testFile, Loc.T("Ce spectacle n'a aucune vidéo : ajoutez-en une pour tester."));
    }

    private async Task StartTest()
    {
        if (curScreen is null) return;
        var cur = session();
        if (cur is null) return;
        // With no video chosen, the user gets an info dialog and no test starts.
        if (testFile.SelectedItem is not string file || file.Length == 0)
        {
            await MacDialogs.Info(this, Loc.T("Aucune vidéo disponible dans ce spectacle pour le test."),
                Loc.T("DorviVex — Écrans"), MacIcon.Info);
            return;
        }
        // Any running test stops first, so only one test clip plays at a time; recording the file
        // lets StopTest end it later.
        StopTest();
        testing = file;
        cur.TestVideo(file, curScreen.Monitor);
        // A new 10 second timer for each test stops it automatically.
        testTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        testTimer.Tick += (_, _) => StopTest();
        testTimer.Start();
    }

    private void StopTest()
    {
        // Can be called again and again: with no timer and no test running it does nothing.
        testTimer?.Stop();
        testTimer = null;

        if (testing is { } f)
        {
            session()?.StopTestVideo(f);
            testing = null;
        }
    }

    private static StackPanel Field(string label, Control control, double? width = null)
    {
        // Puts a localized label above the control; the width is set only when one is given.
        var sp = new StackPanel { Margin = new Avalonia.Thickness(0, 0, 8, 8) };
        sp.Children.Add(new TextBlock { Text = Loc.T(label), Foreground = Muted, FontSize = 11 });
        if (width is { } w) control.Width = w;
        sp.Children.Add(control);
        return sp;
    }

    private void Touch()
    {
        dirty = true;
        // Trimming existing stars first means repeated edits leave a single star at the end of the
        // title.
        Title = (Title ?? "").TrimEnd('*') + "*";
    }

    private async Task<bool> Save()
    {
        var cur = session();
        if (cur is null) return false;
        // Returns false without saving when RobotsWindow.SameVenue refuses.
        if (!await RobotsWindow.SameVenue(this, cur, venuePath, venueName)) return false;
        try
        {
            // A new clone is applied, so later edits in the window cannot reach the session until
            // the next Save.
            cur.ApplyScreens(JsonStore.Clone(screens));
        }
        catch (Exception ex)
        {
            // The error is shown and false is returned, so the Closing handler keeps the window
            // open with the edits still marked.
            await MacDialogs.Info(this, ex.Message, Loc.T("DorviVex — Écrans"), MacIcon.Error);
            return false;
        }
        dirty = false;
        Title = (Title ?? "").TrimEnd('*');
        return true;
    }

    /// <summary>
    /// Every field edit passes here: ignored while loading or with no screen, and only a real
    /// change marks the show modified and refreshes the list label.
    /// </summary>
    private void Edit(Func<bool> change)
    {
        if (loading || curScreen is null) return;
        if (!change()) return; // rien n'a bougé : n'enregistre pas (ni ne marque le spectacle modifié)
        Touch();
        RefreshListText();
    }

    /// <summary>Affecte <paramref name="value"/> par <paramref name="set"/> si elle diffère de la valeur
    /// actuelle ; renvoie vrai quand le modèle a changé.</summary>
    private static bool Set<T>(T current, T value, Action<T> set)
    {
        // Default equality, ordinal for strings: "Ecran" and "ecran" count as different values.
        if (EqualityComparer<T>.Default.Equals(current, value)) return false;
        set(value);
        return true;
    }

    private void TextChange(TextBox tb, Func<ScreenPlacement, double> get, Action<ScreenPlacement, double> set, bool positive = false)
        => tb.TextChanged += (_, _) =>
        {
            // Text that does not parse, or a zero or negative width or height, is ignored: the
            // model keeps its value while the box shows what was typed.
            if (Num(tb.Text) is not { } v || (positive && v <= 0)) return;
            if (curScreen?.Place is not { } p) return;
            // Values are compared at display precision: a stored 2.5 and typed "2.50" both format
            // as "2.5", so no edit is recorded.
            if (Fmt(get(p)) != Fmt(v)) EditPlace(q => set(q, v), refill: false);
        };

    private void RefreshListText()
    {
        // Only the selected screen's item is relabelled; the others keep their text until the next
        // rebuild.
        foreach (var item in screenList.Items)
            if (item is ListBoxItem lbi && ReferenceEquals(lbi.Tag, curScreen) && curScreen is not null)
                lbi.Content = ScreenText(curScreen);
    }

    /// <summary>
    /// Example: "Écran 1 — moniteur 1 · 3D" for a monitor screen with a placement, or "Scène — IP :
    /// ?" for an IP screen with no player.
    /// </summary>
    private static string ScreenText(ScreenDecl s)
        => s.Name + " — " + (s.Kind == "ip"
            ? Loc.T("IP : {0}", string.IsNullOrEmpty(s.Player) ? "?" : s.Player)
            : Loc.T("moniteur {0}", s.Monitor)) + (s.Place is not null ? " · 3D" : "");

    private void RebuildList()
    {
        // Clearing the items would otherwise fire SelectionChanged and load a null selection.
        loading = true;
        screenList.Items.Clear();
        foreach (var s in screens)
            screenList.Items.Add(new ListBoxItem { Content = ScreenText(s), Tag = s });
        loading = false;
    }

    private void SelectInList(ScreenDecl s)
    {
        // Matched by reference; setting SelectedItem fires SelectionChanged, which then calls
        // Select.
        foreach (var item in screenList.Items)
            if (item is ListBoxItem lbi && ReferenceEquals(lbi.Tag, s)) { screenList.SelectedItem = lbi; return; }
    }

    private void Select(ScreenDecl? s)
    {
        // All fields are filled under loading so their change events write nothing; loading is
        // cleared before the slots are rebuilt and the status refreshed.
        curScreen = s;
        loading = true;
        var has = s is not null;
        foreach (var c in new Control[] { scrName, scrKind, scrMonitor, scrPlayer }) c.IsEnabled = has;
        scrName.Text = s?.Name ?? "";
        scrKind.SelectedIndex = s is { Kind: "ip" } ? 1 : 0;
        scrMonitor.Text = s?.Monitor.ToString() ?? "";
        scrPlayer.Text = s?.Player ?? "";
        // Runs while loading is set but calls Touch itself, so slots added by the merge still mark
        // the show modified.
        MergeShowVideos();
        LoadPlace();
        loading = false;
        // Rebuilt after the merge, so slots created for the show's videos appear immediately.
        RebuildSlots();
        UpdateFieldsForKind();
        RefreshStatus();
        RefreshMonitors(); // « vous en avez X, et pour ce N° de moniteur » + fichiers du spectacle
    }

    /// <summary>Sélection d'un écran IP : chaque vidéo du spectacle prévue pour lui reçoit un slot ; les slots
    /// manquants sont créés, chacun avec la lettre LIBRE suivante. Faute d'un slot libre, A.</summary>
    private void MergeShowVideos()
    {
        if (curScreen is not { Kind: "ip" }) return;
        // Looked up by the screen's current name; a screen that no show video targets gets no new
        // slots.
        if (!usedByScreen.TryGetValue(curScreen.Name, out var files)) return;
        var changed = false;
        foreach (var f in files)
            if (!curScreen.Slots.Any(s => string.Equals(s.File, f, StringComparison.OrdinalIgnoreCase)))
            {
                // Example: slots A and B taken and two new files gives C and D; a .png or .jpg
                // file becomes an image slot.
                curScreen.Slots.Add(new PpipSlot { Slot = NextFreeSlot().ToString(), File = f, Video = !IsImageExt(f) });
                changed = true;
            }
        if (changed) Touch();
    }

    private static bool IsImageExt(string file)
        => Path.GetExtension(file).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif";

    /// <summary>Un écran IP n'a pas de N° de moniteur (champ grisé) ; un écran « Monitor » n'a pas de player.</summary>
    private void UpdateFieldsForKind()
    {
        // Reads the combo rather than curScreen.Kind, so the panels follow the combo even before
        // Edit has stored the new kind.
        var isIp = scrKind.SelectedIndex == 1;
        scrMonitor.IsEnabled = curScreen is not null && !isIp;
        monitorList.IsVisible = !isIp;
        foreach (var c in monitorTools) c.IsVisible = !isIp;
        // Switching to IP stops any monitor test still playing.
        if (isIp) StopTest(); // on ne teste plus un écran qui devient IP
        ipPanel.IsEnabled = curScreen is not null && isIp;
        ipPanel.IsVisible = isIp;
    }
}
