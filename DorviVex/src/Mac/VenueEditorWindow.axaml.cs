/*
 * Builds the whole editor layout in one pass and wires each control to the venue being edited. The
 * top band edits room, stage and geographic values, plus the universe count, the display menu, the
 * grid, undo/redo and the background plan. The bottom bar holds close, save, the DMX connections
 * button and a status line. The body is a three-column grid: the fixture list, the drawn plan and
 * the property panel of the selected fixture. Venue-wide edits write the venue and call Touch;
 * per-fixture edits go through Edit on cur, which skips them while `loading` is set; the plan is
 * redrawn with Redraw after changes that affect it.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using SkiaSharp;

namespace DorviVex.Mac;

public sealed partial class VenueEditorWindow : Window
{
    /// <summary>
    /// Most controls used here (list, plan, status, the property boxes) are fields of the class.
    /// This method only sets their look and handlers, places them and returns the assembled root
    /// DockPanel.
    /// </summary>
    private Avalonia.Controls.Control BuildUi()
    {
        var root = new DockPanel { Margin = new Thickness(12) };

        // ---- salle ----
        var top = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The row is added to top before all its controls exist. The universe box, display menu,
        // grid, undo/redo and plan controls are appended to it further down, so they share this
        // WrapPanel in Add order and wrap when the window is narrow.
        var sizeRow = new WrapPanel { Orientation = Orientation.Horizontal };
        sizeRow.Children.Add(Lbl("Salle (m) — largeur"));
        // RoomSize is indexed width 0, depth 1, height 2; width, depth and the stage's footprint
        // trigger Redraw, while heights and coordinates are only stored.
        sizeRow.Children.Add(Num(roomWBox, RoomW, v => { venue.RoomSize[0] = v; Redraw(); }));
        sizeRow.Children.Add(Lbl("profondeur"));
        sizeRow.Children.Add(Num(roomDBox, RoomD, v => { venue.RoomSize[1] = v; Redraw(); }));
        sizeRow.Children.Add(Lbl("hauteur"));
        // The height box starts from the third element of venue.RoomSize, while width and depth
        // start from RoomW and RoomD.
        sizeRow.Children.Add(Num(roomHBox, venue.RoomSize[2], v => venue.RoomSize[2] = v));
        var stageRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        stageRow.Children.Add(Lbl("Scène (m) — profondeur"));
        stageRow.Children.Add(Num(stageDBox, venue.StageDepth, v => { venue.StageDepth = v; Redraw(); }));
        stageRow.Children.Add(Lbl("largeur (0 = toute la salle)"));
        // The stage width, offset and height boxes, like the latitude and longitude boxes below,
        // are new TextBox instances kept in no field. After this point they reach the venue only
        // through the callback given to Num.
        stageRow.Children.Add(Num(new TextBox(), venue.StageWidth, v => { venue.StageWidth = v; Redraw(); }, neg: true));
        stageRow.Children.Add(Lbl("décalage depuis le mur jardin"));
        stageRow.Children.Add(Num(new TextBox(), venue.StageX, v => { venue.StageX = v; Redraw(); }, neg: true));
        stageRow.Children.Add(Lbl("hauteur du plateau"));
        stageRow.Children.Add(Num(new TextBox(), venue.StageHeight, v => venue.StageHeight = v, neg: true));
        var geoRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        geoRow.Children.Add(Lbl("Lieu (°) — latitude"));
        geoRow.Children.Add(Num(new TextBox(), venue.Latitude, v => venue.Latitude = v, neg: true));
        geoRow.Children.Add(Lbl("longitude"));
        geoRow.Children.Add(Num(new TextBox(), venue.Longitude, v => venue.Longitude = v, neg: true));
        geoRow.Children.Add(new TextBlock
        {
            Text = Loc.T("nord et est positifs — sert au calcul du lever et du coucher du soleil"),
            Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        });
        top.Children.Add(sizeRow);
        top.Children.Add(stageRow);
        top.Children.Add(geoRow);

        // This continues sizeRow even though that row already sits inside top; a WrapPanel
        // displays children in the order they were added.
        sizeRow.Children.Add(Lbl("univers DMX"));
        var univ = new TextBox { Text = venue.Universes.ToString(), Width = 46, Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center };
        // Kept in univTotalBox so the box can be reached outside this method, unlike the inline
        // stage and location boxes.
        univTotalBox = univ;
        ToolTip.SetTip(univ, Loc.T("Nombre d'univers DMX de la salle. Il monte tout seul si une fixture ")
            + Loc.T("est patchée au-delà — une fixture hors univers ne sortirait rien."));
        univ.TextChanging += (_, _) =>
        {
            // Reads the box on each keystroke and accepts only positive integers; "0", "-2" or
            // partial text leave venue.Universes at its previous value.
            if (int.TryParse(univ.Text, out var n) && n > 0)
            {
                venue.Universes = n;
                Touch();
            }
        };
        sizeRow.Children.Add(univ);

        catToggle.Content = Loc.T("Afficher ▾");
        catToggle.Padding = new Thickness(8, 2, 8, 2);
        catToggle.Margin = new Thickness(8, 0, 0, 0);
        catToggle.VerticalAlignment = VerticalAlignment.Center;
        var catFlyout = new Flyout { Content = catPanel, Placement = PlacementMode.Bottom };
        // The panel is rebuilt on every Opening, so the flyout reflects the state at the moment it
        // opens rather than when the window was built.
        catFlyout.Opening += (_, _) => BuildCatPanel();
        catToggle.Flyout = catFlyout;
        sizeRow.Children.Add(catToggle);

        var planBtn = new Button { Content = Loc.T("Plan de fond…"), Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(planBtn, Loc.T("Image (plan, photo) étirée sur toute la salle, sous les fixtures — aussi dans la simulation"));
        planBtn.Click += async (_, _) => await PickPlan();
        var planClear = new Button { Content = "×", Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(2, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(planClear, Loc.T("Retirer le plan de fond"));
        planClear.Click += (_, _) =>
        {
            venue.PlanImage = null;
            planLabel.Text = "";
            Touch();
            Redraw();
        };
        // Quadrillage + accrochage (les fixtures déplacées se calent sur la grille).
        var gridLbl = new TextBlock { Text = Loc.T("Grille"), Foreground = Muted, FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 4, 0) };
        var gridBox = new ComboBox { Width = 90, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        var steps = new[] { 0.1, 0.25, 0.5, 1.0, 2.0, 5.0 };
        foreach (double s in steps)
        {
            // InvariantCulture keeps a dot as the separator under a French culture. The "0.##"
            // format drops trailing zeros, so 1.0 shows as "1 m" and 0.25 as "0.25 m".
            gridBox.Items.Add(s.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " m");
        }

        // FindIndex returns -1 when gridStep matches no step within 1e-6, and Math.Max turns that
        // into index 0. The handler is subscribed only afterwards, so this assignment leaves
        // gridStep untouched: with a gridStep of 0.3 the box shows "0.1 m" while 0.3 stays in use
        // until the user picks an entry.
        gridBox.SelectedIndex = Math.Max(0, Array.FindIndex(steps, x => Math.Abs(x - gridStep) < 1e-6));
        ToolTip.SetTip(gridBox, Loc.T("Pas de la grille affichée sur le plan"));
        gridBox.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is chosen; the static gridStep is then kept, but
            // the plan is redrawn either way.
            if (gridBox.SelectedIndex >= 0)
                gridStep = steps[gridBox.SelectedIndex];
            Redraw();
        };
        var snapBox = new CheckBox { Content = Loc.T("Aimanter"), IsChecked = gridSnap,
            Foreground = Fg, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0) };
        ToolTip.SetTip(snapBox, Loc.T("Les fixtures déplacées se calent sur la grille (sinon pas libre de 10 cm)"));
        // gridSnap is static like gridStep, so the setting applies to every editor window. It is
        // written without Touch or a redraw and only read when fixtures are dragged on the plan.
        snapBox.IsCheckedChanged += (_, _) => gridSnap = snapBox.IsChecked == true;

        sizeRow.Children.Add(gridLbl);
        sizeRow.Children.Add(gridBox);
        sizeRow.Children.Add(snapBox);

        // Annuler / Refaire (Ctrl+Z, Ctrl+Y).
        undoBtn = new Button { Content = "↶", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(12, 0, 0, 0),
            FontSize = 13, IsEnabled = false, VerticalAlignment = VerticalAlignment.Center };
        // Both buttons start disabled and are only wired here.
        ToolTip.SetTip(undoBtn, Loc.T("Annuler (Ctrl+Z)"));
        redoBtn = new Button { Content = "↷", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(3, 0, 0, 0),
            FontSize = 13, IsEnabled = false, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(redoBtn, Loc.T("Refaire (Ctrl+Y)"));
        undoBtn.Click += (_, _) => Undo();
        redoBtn.Click += (_, _) => Redo();
        sizeRow.Children.Add(undoBtn);
        sizeRow.Children.Add(redoBtn);

        planLabel.Foreground = Muted;
        planLabel.VerticalAlignment = VerticalAlignment.Center;
        planLabel.Margin = new Thickness(6, 0, 6, 0);
        planLabel.FontSize = 11;
        // A venue with no plan image shows an empty label.
        planLabel.Text = venue.PlanImage ?? "";
        planOpacity.Minimum = 0.1;
        planOpacity.Maximum = 1.0;
        planOpacity.Width = 80;
        // The stored opacity is clamped to the slider's 0.1–1.0 range; a stored 0 shows at 0.1.
        // The value is set before PropertyChanged is subscribed, so this initial assignment does
        // not write back to the venue.
        planOpacity.Value = Math.Clamp(venue.PlanOpacity, 0.1, 1.0);
        planOpacity.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(planOpacity, Loc.T("Opacité du plan de fond"));
        planOpacity.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every slider property, so only ValueProperty is handled,
            // and not while the window is loading; the value is rounded to two places, for example
            // 0.456 becomes 0.46.
            if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty && !loading)
            {
                venue.PlanOpacity = Math.Round(planOpacity.Value, 2);
                Touch();
                Redraw();
            }
        };
        sizeRow.Children.Add(planBtn);
        sizeRow.Children.Add(planClear);
        sizeRow.Children.Add(planLabel);
        sizeRow.Children.Add(planOpacity);

        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // ---- barre du bas ----
        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Right-docked children stack from the right edge in Add order: close is outermost, then
        // save, then the DMX connections button to its left.
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        saveBtn.Content = Loc.T("Enregistrer la salle");
        saveBtn.Padding = new Thickness(14, 4, 14, 4);
        saveBtn.FontWeight = FontWeight.SemiBold;
        saveBtn.Click += async (_, _) => await Save();
        var connBtn = new Button { Content = Loc.T("Connexions DMX…"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(8, 0, 0, 0) };
        ToolTip.SetTip(connBtn, Loc.T("Univers et interfaces (Art-Net, USB PRO, uDMX) de cette salle — enregistrés avec elle"));
        connBtn.Click += async (_, _) => await EditConnections();
        // SetDock has to be set on each button before it is added, so the bottom DockPanel can lay
        // it out against the right edge.
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(saveBtn, Dock.Right);
        DockPanel.SetDock(connBtn, Dock.Right);
        bottom.Children.Add(close);
        bottom.Children.Add(saveBtn);
        bottom.Children.Add(connBtn);

        status.Foreground = Muted;
        status.VerticalAlignment = VerticalAlignment.Center;
        status.TextWrapping = TextWrapping.Wrap;
        // The status line is the last, undocked child, so it fills the space left of the buttons
        // and wraps long messages.
        bottom.Children.Add(status);

        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        // ---- corps ----
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("250,*,300") };

        // The body grid uses fixed widths of 250 px for the list and 300 px for the property
        // panel; the plan column takes the rest. This left column docks its buttons at the bottom
        // and the sort button at the top, and the list fills the middle.
        var left = new DockPanel { Margin = new Thickness(0, 0, 8, 0) };
        var leftBtns = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var add = new Button { Content = Loc.T("+ Ajouter"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 3, 0, 0) };
        var dup = new Button { Content = Loc.T("Dupliquer"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 3, 0, 0) };
        var del = new Button { Content = Loc.T("− Supprimer"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 3, 0, 0) };
        add.Click += async (_, _) => await AddFixture(null);
        dup.Click += async (_, _) => { if (cur != null) await DuplicateSeries(cur); };
        ToolTip.SetTip(dup, Loc.T("Duplique la fixture en série : nombre de copies, pas de position, ")
            + Loc.T("adresses DMX enchaînées et index du nom incrémenté"));
        del.Click += async (_, _) => await DeleteCurrent();
        var import = new Button { Content = Loc.T("Importer…"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 3, 0, 0) };
        ToolTip.SetTip(import, Loc.T("Importer un profil de projecteur (GDTF, QLC+ ou DJworld) : il est converti en ")
            + Loc.T("définition QLC+ et rejoint la bibliothèque de la salle"));
        import.Click += async (_, _) => await ImportFxt();
        var library = new Button { Content = Loc.T("Bibliothèque…"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 3, 0, 0) };
        ToolTip.SetTip(library, Loc.T("Définitions des projecteurs : rechercher, créer, modifier, importer et mettre à jour en ligne"));
        // The library window refreshes this editor's definitions through RefreshDefinitions.
        library.Click += async (_, _) => await OpenLibrary();
        var aiBtn = new Button { Content = Loc.T("Implanter par IA…"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 3, 0, 0) };
        ToolTip.SetTip(aiBtn, Loc.T("Copie une consigne décrivant la salle et ses fixtures pour une IA, puis place les fixtures d'après sa réponse"));
        aiBtn.Click += async (_, _) => await AiLayout();
        leftBtns.Children.Add(add);
        leftBtns.Children.Add(dup);
        leftBtns.Children.Add(import);
        leftBtns.Children.Add(library);
        leftBtns.Children.Add(aiBtn);
        leftBtns.Children.Add(del);
        // The buttons are docked before the list is added, because the list, as the last child,
        // must fill what remains.
        DockPanel.SetDock(leftBtns, Dock.Bottom);
        left.Children.Add(leftBtns);

        var sortBtn = new Button { Content = Loc.T("Trier par adresse DMX"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 0, 4) };
        ToolTip.SetTip(sortBtn, Loc.T("Réordonne les fixtures de la salle par univers puis adresse (ordre enregistré avec la salle)"));
        sortBtn.Click += (_, _) =>
        {
            // The selection is saved before the sort because RebuildList replaces the list items,
            // and SelectInList then finds the same fixture again. LINQ orderby is stable, so
            // fixtures sharing universe and address keep their order.
            var was = cur;
            venue.Fixtures = venue.Fixtures.OrderBy(f => f.Universe).ThenBy(f => f.Address).ToList();
            Touch();
            RebuildList();
            if (was != null) SelectInList(was);
        };
        DockPanel.SetDock(sortBtn, Dock.Top);
        left.Children.Add(sortBtn);

        list.Background = PanelBg;
        list.Foreground = Fg;
        list.SelectionMode = SelectionMode.Multiple;
        list.SelectionChanged += (_, _) =>
        {
            if (loading) return;
            // multi is rebuilt from scratch on each change; a null SelectedItems counts as empty,
            // and items without a PatchedFixture tag are skipped.
            multi.Clear();
            foreach (var item in list.SelectedItems ?? Array.Empty<object>())
                if (item is ListBoxItem { Tag: PatchedFixture tag }) multi.Add(tag);
            // The primary selected item goes through Select; when nothing is selected the plan is
            // only redrawn so the old highlight is cleared.
            if (list.SelectedItem is ListBoxItem selected) Select(selected.Tag as PatchedFixture);
            else Redraw();
        };
        left.Children.Add(list);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        var planHost = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1E)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4),
            Child = plan,
        };
        // Clipping keeps anything DrawPlan paints beyond the control's bounds from spilling over
        // the list and the property panel.
        plan.ClipToBounds = true;
        // Painting is delegated to DrawPlan. The press, move and release handlers below handle
        // dragging fixtures on the plan.
        plan.Paint = DrawPlan;
        plan.PointerPressed += OnPlanDown;
        plan.PointerMoved += OnPlanMouseMove;
        plan.PointerReleased += OnPlanUp;
        Grid.SetColumn(planHost, 1);
        grid.Children.Add(planHost);

        var right = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        right.Children.Add(Field("Identifiant", idBox));
        right.Children.Add(Field("Nom", nameBox));
        right.Children.Add(Field("Définition", defBox));
        right.Children.Add(Field("Mode", modeBox));
        var dmxRow = new StackPanel { Orientation = Orientation.Horizontal };
        dmxRow.Children.Add(Field("Univers", univBox, 60));
        dmxRow.Children.Add(Field("Adresse DMX", addrBox, 80));
        right.Children.Add(dmxRow);

        var posRow = new StackPanel { Orientation = Orientation.Horizontal };
        posRow.Children.Add(Field("X (m)", xBox, 70));
        posRow.Children.Add(Field("Y (m)", yBox, 70));
        posRow.Children.Add(Field("Z (m)", zBox, 70));
        right.Children.Add(posRow);

        var aimRow = new StackPanel { Orientation = Orientation.Horizontal };
        aimRow.Children.Add(Field("Orient. (°)", yawBox, 70));
        aimRow.Children.Add(Field("Inclin. (°)", pitchBox, 70));
        deduceBtn.Content = Loc.T("↺ déduire");
        deduceBtn.Padding = new Thickness(8, 3, 8, 3);
        deduceBtn.VerticalAlignment = VerticalAlignment.Bottom;
        deduceBtn.Margin = new Thickness(0, 0, 0, 8);
        ToolTip.SetTip(deduceBtn, Loc.T("Efface l'orientation : la simulation revient à sa supposition ")
            + Loc.T("(projecteur braqué sur le plateau, COB de salle lavant son mur)"));
        aimRow.Children.Add(deduceBtn);
        right.Children.Add(aimRow);
        ToolTip.SetTip(yawBox, Loc.T("Rotation autour de la verticale, en degrés : 0 = l'avant de la fixture ")
            + Loc.T("vers la salle, 180 = vers le fond de scène. La ligne sur le plan montre le résultat."));
        ToolTip.SetTip(pitchBox, Loc.T("Inclinaison du faisceau : 0 = à l'horizontale, 90 = plein bas, ")
            + Loc.T("négatif = vers le haut."));

        aimHint.Foreground = Muted;
        aimHint.FontSize = 11;
        aimHint.Margin = new Thickness(0, -4, 0, 8);
        aimHint.TextWrapping = TextWrapping.Wrap;
        right.Children.Add(aimHint);

        right.Children.Add(Field("Si non mentionnée dans une scène", holdBox));
        brokenBox.Content = Loc.T("En panne");
        brokenBox.Foreground = Fg;
        brokenBox.Margin = new Thickness(0, 2, 0, 6);
        ToolTip.SetTip(brokenBox, Loc.T("Fixture hors service : masquée dans la simulation (2D et 3D), ")
            + Loc.T("mais patch, groupes et sortie DMX inchangés — décocher après réparation suffit"));
        right.Children.Add(brokenBox);
        uprightBox.Content = Loc.T("Tête en haut (posée au sol)");
        uprightBox.Foreground = Fg;
        uprightBox.Margin = new Thickness(0, 0, 0, 6);
        ToolTip.SetTip(uprightBox, Loc.T("Lyre posée base en bas, tête vers le haut (au sol, sur un praticable) au lieu de ")
            + Loc.T("suspendue tête en bas : la visée et la simulation tiennent compte du retournement. ")
            + Loc.T("La face avant reste tournée vers la salle."));
        right.Children.Add(uprightBox);
        noDirBox.Content = Loc.T("Sans direction (pas de faisceau)");
        noDirBox.Foreground = Fg;
        noDirBox.Margin = new Thickness(0, 0, 0, 6);
        ToolTip.SetTip(noDirBox, Loc.T("Machine à fumée ou à bulles, bandeau LED, éclairage de salle, alimentation… : ")
            + Loc.T("aucune orientation sur le plan et aucun faisceau dans la simulation. La fixture ")
            + Loc.T("reste visible et s'allume quand elle émet."));
        right.Children.Add(noDirBox);
        invisibleBox.Content = Loc.T("Invisible (hors du plan et de la simulation)");
        invisibleBox.Foreground = Fg;
        invisibleBox.Margin = new Thickness(0, 0, 0, 6);
        ToolTip.SetTip(invisibleBox, Loc.T("Relais, alimentation, matériel dont le DMX compte mais pas la place sur le ")
            + Loc.T("plateau : rien n'est dessiné, ni sur le plan ni dans la simulation. Patch, ")
            + Loc.T("groupes et sortie DMX inchangés. La fixture sélectionnée reste affichée en ")
            + Loc.T("fantôme pour pouvoir la retrouver."));
        right.Children.Add(invisibleBox);
        right.Children.Add(Field("Flux lumineux (lm)", lumBox, 110));

        // Photométrie : deux mesures suffisent — le flux seul
        // dit « collé = blanc », pas combien le faisceau étroit tape plus fort.
        right.Children.Add(new TextBlock { Text = Loc.T("Photométrie (fiche constructeur)"), Foreground = Fg,
                                           FontSize = 12, Margin = new Thickness(0, 8, 0, 2) });
        right.Children.Add(Field("Distance de mesure (m)", photoDistBox, 80));
        var beamRow = new StackPanel { Orientation = Orientation.Horizontal };
        beamRow.Children.Add(Field("Faisceau large (°)", wideDegBox, 80));
        beamRow.Children.Add(Field("lux à cette distance", wideLuxBox, 90));
        right.Children.Add(beamRow);
        var beamRow2 = new StackPanel { Orientation = Orientation.Horizontal };
        beamRow2.Children.Add(Field("Faisceau serré (°)", narrowDegBox, 80));
        beamRow2.Children.Add(Field("lux à cette distance", narrowLuxBox, 90));
        right.Children.Add(beamRow2);

        lumHint.Foreground = Muted;
        lumHint.FontSize = 11;
        lumHint.TextWrapping = TextWrapping.Wrap;
        lumHint.Margin = new Thickness(0, -4, 0, 6);
        right.Children.Add(lumHint);
        foreach (var tb in new[] { photoDistBox, wideDegBox, wideLuxBox, narrowDegBox, narrowLuxBox })
        {
            ToolTip.SetTip(tb, Loc.T("Relevé de la fiche technique, p. ex. Challenger Wash : ")
                + Loc.T("545 lux à 5 m en 60°, 14335 lux à 5 m en 5°. Renseigné, il remplace ")
                + Loc.T("l'estimation par le flux ET les angles de la bibliothèque QLC."));
        }

        ToolTip.SetTip(lumBox, Loc.T("Flux réellement émis par le projecteur, en lumens. Pilote le réalisme ")
            + Loc.T("de la simulation (effet du zoom, de la distance, de l'incidence). ")
            + Loc.T("Vide = valeur de la bibliothèque QLC, ou estimation d'après la puissance."));

        right.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0),
            Text = Loc.T("Glissez une fixture sur le plan pour la placer (X = largeur, Y = profondeur depuis le ")
                 + Loc.T("mur du fond de scène, Z = hauteur). « Maintien » = la fixture garde son état quand une ")
                 + Loc.T("scène ne la mentionne pas (treuil, alimentations).")
        });

        var rightScroll = new ScrollViewer
        {
            Content = right,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        Grid.SetColumn(rightScroll, 2);
        grid.Children.Add(rightScroll);

        // peuplement des listes
        foreach (string k in defs.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            // Definition names are sorted once by case-insensitive ordinal comparison and fill
            // defBox when the window is built.
            defBox.Items.Add(k);
        }

        // Index 0 stores "zero" and index 1 ("maintien") stores "hold".
        holdBox.Items.Add(Loc.T("zéro (lumière)"));
        holdBox.Items.Add("maintien");

        // Every fixture handler goes through Edit (or tests loading and cur itself), so the
        // boxes filled by Select, with `loading` set, record nothing, and typing with no fixture
        // selected changes nothing.
        idBox.TextChanging += (_, _) => OnIdChanged();
        nameBox.TextChanging += (_, _) => Edit(() => cur!.Name = nameBox.Text ?? "");
        defBox.SelectionChanged += (_, _) => OnDefChanged();
        modeBox.SelectionChanged += (_, _) => Edit(() => cur!.Mode = modeBox.SelectedItem as string ?? "");
        univBox.TextChanging += (_, _) => Edit(() =>
        {
            // The box is 1-based and the stored universe 0-based: typing 3 stores 2, and if the
            // venue has 2 universes the count grows to 3 and the total box is updated; the count
            // never shrinks here.
            if (int.TryParse(univBox.Text, out var u) && u >= 1)
            {
                cur!.Universe = u - 1;
                if (u > venue.Universes)
                {
                    venue.Universes = u;
                    if (univTotalBox != null) univTotalBox.Text = venue.Universes.ToString();
                }
            }
        });
        // Only 1 to 512, the DMX channel range, is accepted; other or non-numeric text keeps the
        // previous address.
        addrBox.TextChanging += (_, _) => Edit(() => { if (int.TryParse(addrBox.Text, out var a) && a >= 1 && a <= 512) cur!.Address = a; });
        xBox.TextChanging += (_, _) => Edit(() => SetPos(0, xBox.Text ?? ""));
        yBox.TextChanging += (_, _) => Edit(() => SetPos(1, yBox.Text ?? ""));
        zBox.TextChanging += (_, _) => Edit(() => SetPos(2, zBox.Text ?? ""));
        // Yaw is set while the fixture's current pitch is kept, and the other way round;
        // EnsureExplicitAim runs first so SetOrientation acts on an explicit aim, and the boxes
        // and hint are refilled afterwards.
        yawBox.TextChanging += (_, _) => Edit(() =>
        {
            if (!TryNum(yawBox.Text, out var yaw)) return;
            EnsureExplicitAim(cur!);
            FixtureAim.SetOrientation(cur!, yaw, FixtureAim.PitchOf(cur!));
            FillAimBoxes(cur!);
            UpdateAimHint();
        });
        pitchBox.TextChanging += (_, _) => Edit(() =>
        {
            if (!TryNum(pitchBox.Text, out var pitch)) return;
            EnsureExplicitAim(cur!);
            FixtureAim.SetOrientation(cur!, FixtureAim.YawOf(cur!), pitch);
            FillAimBoxes(cur!);
            UpdateAimHint();
        });
        // Removes the explicit orientation, then refills the yaw and pitch boxes and the hint from
        // the fixture.
        deduceBtn.Click += (_, _) => Edit(() =>
        {
            FixtureAim.ClearOrientation(cur!);
            FillAimBoxes(cur!);
            UpdateAimHint();
        });
        // Index 1 means "hold"; any other index, including -1 for no selection, stores "zero".
        holdBox.SelectionChanged += (_, _) => Edit(() => cur!.OnUnmentioned = holdBox.SelectedIndex == 1 ? "hold" : "zero");
        // « En panne » : masque la fixture dans toute la simulation (2D+3D), sans
        // toucher au patch/groupes. The check box state is read once, so the edit stores that
        // value; the list entry is refreshed because the flag changes how the fixture appears
        // there.
        brokenBox.IsCheckedChanged += (_, _) =>
        {
            if (loading || cur == null) return;
            bool v = brokenBox.IsChecked == true;
            Edit(() => cur.OutOfOrder = v);
            RefreshListItem(cur);
            Redraw();
        };
        uprightBox.IsCheckedChanged += (_, _) =>
        {
            if (loading || cur == null) return;
            bool v = uprightBox.IsChecked == true;
            Edit(() => cur.Upright = v);
            Redraw();
        };
        // "No direction" and "invisible" also refresh the aim hint, which these flags change.
        void SetFlag(Action<PatchedFixture> set)
        {
            if (loading || cur == null) return;
            Edit(() => set(cur));
            RefreshListItem(cur);
            UpdateAimHint();
            Redraw();
        }
        noDirBox.IsCheckedChanged += (_, _) => { bool v = noDirBox.IsChecked == true; SetFlag(f => f.NoDirection = v); };
        // Visibilité par fixture : hors du plan et de la simulation.
        invisibleBox.IsCheckedChanged += (_, _) => { bool v = invisibleBox.IsChecked == true; SetFlag(f => f.Invisible = v); };
        foreach (var tb in new[] { photoDistBox, wideDegBox, wideLuxBox, narrowDegBox, narrowLuxBox })
        {
            tb.TextChanging += (_, _) => Edit(ApplyPhoto);
        }
        // Ordinary, no-break and narrow no-break spaces are removed first, so "12 000" parses as
        // 12000; empty, non-numeric, zero or negative input stores null and clears the lumen
        // value.
        lumBox.TextChanging += (_, _) => Edit(() =>
        {
            cur!.Lumens = TryNum((lumBox.Text ?? "").Replace(" ", "").Replace("\u202F", "").Replace("\u00A0", ""), out var lm) && lm > 0 ? lm : null;
            UpdateLumHint();
        });

        // The body grid is added last and has no dock set, so it fills the space left between the
        // top band and the bottom bar.
        root.Children.Add(grid);
        return root;
    }
}
