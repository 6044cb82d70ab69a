/*
 * Builds the scene editing side panel: the constructor creates every control, fills the rows and
 * boxes, and wires events to the panel's apply, selection, group and venue handlers. Slider edits
 * for dim, zoom and strobe pass through 150 ms restartable timers, so the matching apply call runs
 * once after the slider rests rather than on every step. Scene fields commit through
 * StepPropsChanged, which skips work while the panel itself fills them. Every handler reaches the
 * show through the session delegate, which may return null; the host's own actions go through the
 * public hooks.
 * Arrange and ShowMode(null) run last, once every control exists.
 */
using Avalonia;
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Scene edit panel: selection of groups and fixtures, their colour, dim, position, zoom and strobe
/// settings, the scene's trigger, fade, loop, marker, conductor note and extra commands, its final
/// state and the venue map.
/// </summary>
public sealed partial class ScenePanel : DockPanel
{
    private readonly TextBlock header = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly Border modeBanner = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 4) };
    private readonly TextBlock modeText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button endEffectBtn = new Button { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0), IsVisible = false };
    /// <summary>
    /// Snaps to steps of 5 between 0 and 100, so a drag can only land on values such as 35 or 40,
    /// never 37.
    /// </summary>
    private readonly Slider intensity = new Slider { Minimum = 0, Maximum = 100, Value = 100, TickFrequency = 5, IsSnapToTickEnabled = true };
    /// <summary>
    /// Starts as "100 %" in the constructor because the slider's initial Value of 100 is set before
    /// its handler is attached, so no change event fills the label.
    /// </summary>
    private readonly TextBlock intensityValue = new TextBlock { Width = 44, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Each intensity change stops and restarts this timer, so set_light runs once, 150 ms after the
    /// last movement; its Tick stops the timer first so it does not repeat.
    /// </summary>
    private readonly DispatcherTimer intensityDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Zoom and strobe both range from 0 to 1, the width and speed the set_zoom and set_strobe
    /// tools take.
    /// </summary>
    private readonly Slider zoom = new Slider { Minimum = 0, Maximum = 1, Value = 0.5 };
    private readonly Slider strobe = new Slider { Minimum = 0, Maximum = 1, Value = 0 };
    private readonly DispatcherTimer zoomDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
    private readonly DispatcherTimer strobeDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Venue palettes; the selected one is applied only when the Appliquer button beside it is
    /// clicked, not when the selection changes.
    /// </summary>
    private readonly ComboBox palettes = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ToggleButton aimTool = new ToggleButton { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
    private readonly ToggleButton zoneTool = new ToggleButton { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
    private readonly CheckBox faceHeight = new CheckBox();
    private readonly ToggleButton moveTool = new ToggleButton { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
    private readonly ToggleButton selectTool = new ToggleButton { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
    private readonly TextBox groupName = new TextBox { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox groupPick = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock selCount = new TextBlock { Foreground = Brushes.Gray, FontSize = 12 };
    private readonly StackPanel trow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly StackPanel frow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly StackPanel lrow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly StackPanel rrow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly StackPanel triggerBox = new StackPanel();
    private readonly DockPanel noteBox = new DockPanel();
    private readonly DockPanel extraBox = new DockPanel();
    /// <summary>
    /// The captions are stored as fields, unlike the one-off captions built inline, so other parts
    /// of the panel can reach them after construction.
    /// </summary>
    private readonly TextBlock noteCaption = Caption(Loc.T("Message conduite :"));
    private readonly TextBlock extraCaption = Caption(Loc.T("Commandes extra :"));
    private readonly TextBlock dimCaption = Caption(Loc.T("Intensité"));
    private readonly TextBlock colourCaption = Caption(Loc.T("Couleur"));
    private readonly TextBlock zoomCaption = Caption(Loc.T("Zoom (serré → large)"));
    private readonly TextBlock strobeCaption = Caption(Loc.T("Stroboscope (0 = fixe)"));
    private readonly TextBlock dimLabel = RowLabel(Loc.T("Dim"));
    private readonly TextBlock zoomLabel = RowLabel(Loc.T("Zoom"));
    private readonly TextBlock strobeLabel = RowLabel(Loc.T("Strobo"));
    private readonly DockPanel selHead = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
    private readonly StackPanel paletteBox = new StackPanel { Spacing = 4 };
    private readonly StackPanel zoomBox = new StackPanel();
    private readonly StackPanel strobeBox = new StackPanel();
    private readonly StackPanel venuePalBox = new StackPanel { Spacing = 8 };
    private readonly StackPanel finalBox = new StackPanel { Spacing = 8 };
    private readonly StackPanel venueBox = new StackPanel { Spacing = 8 };
    private readonly TextBlock lyresCaption = Caption(Loc.T("Lyres (sur le plan)"));
    private readonly Button calibrateTool = new Button { Content = Loc.T("Calibrer…") };
    /// <summary>
    /// Collects each colour swatch button made in the constructor's Swatches loop, in the same
    /// order as Swatches.
    /// </summary>
    private readonly List<Button> swatchButtons = new List<Button>();
    private readonly TextBlock footnote = new TextBlock
    {
        Foreground = Brushes.Gray,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Text = Loc.T("Cochez d'abord les projecteurs ou les groupes à régler : sans sélection, rien ne change. Le changement s'affiche aussitôt ; « Enregistrer » l'écrit dans le show.")
    };
    /// <summary>
    /// Starts hidden; BuildFixtureBox fills it before the constructor adds it to the venue box.
    /// </summary>
    private readonly StackPanel fixtureBox = new StackPanel { Spacing = 4, IsVisible = false };
    private readonly TextBlock fixtureTitle = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The bounds and increment handed to FxNum differ per field: height runs 0 to 40 in steps of
    /// 0.1, yaw −180 to 180 and pitch −90 to 90 in steps of 5.
    /// </summary>
    private readonly NumericUpDown fxHeight = FxNum(0, 40, 0.1m);
    private readonly NumericUpDown fxYaw = FxNum(-180, 180, 5m);
    private readonly NumericUpDown fxPitch = FxNum(-90, 90, 5m);
    private readonly CheckBox fxUpright = new CheckBox();
    private readonly CheckBox fxNoDir = new CheckBox();
    private readonly CheckBox fxInvisible = new CheckBox();
    private readonly CheckBox fxOut = new CheckBox();
    private readonly ToggleButton orientTool = new ToggleButton { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// A mutable list rather than a readonly field, so the whole list can be swapped for a new one.
    /// </summary>
    private List<string> paletteNames = new List<string>();
    /// <summary>
    /// Its three entries are set in the constructor; their order fixes the index each trigger kind
    /// gets in the combo box.
    /// </summary>
    private readonly ComboBox trigger = new ComboBox { Width = 120 };
    /// <summary>
    /// Format "0.#" shows at most one decimal, so 2.5 displays as "2.5" and 3 as "3". The spinner
    /// is hidden, so values are typed in. The range is 0 to 3600 for the delay and 0 to 600 for the
    /// fade.
    /// </summary>
    private readonly NumericUpDown autoDelay = new NumericUpDown { Minimum = 0, Maximum = 3600, Increment = 0.5m, FormatString = "0.#", Width = 64, ShowButtonSpinner = false };
    private readonly NumericUpDown fade = new NumericUpDown { Minimum = 0, Maximum = 600, Increment = 0.5m, FormatString = "0.#", Width = 64, ShowButtonSpinner = false };
    private readonly CheckBox loop = new CheckBox();
    private readonly TextBlock autoUnit = new TextBlock { Text = "s", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox label = new TextBox { Width = 110 };
    /// <summary>
    /// A plain text box rather than a numeric one, so it can be left empty; its tooltip states that
    /// empty means loop until GO.
    /// </summary>
    private readonly TextBox loopMax = new TextBox { Width = 56 };
    private readonly TextBox note = new TextBox { Height = 44, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };
    /// <summary>
    /// No wrapping, a monospace font and accepted returns keep one command per visible line, which
    /// matches the one-command-per-line rule in its tooltip.
    /// </summary>
    private readonly TextBox extra = new TextBox
    {
        Height = 44,
        TextWrapping = TextWrapping.NoWrap,
        AcceptsReturn = true,
        FontFamily = new FontFamily("Menlo, Consolas, monospace"),
        FontSize = 11
    };
    /// <summary>
    /// Public so code outside this panel can place these containers in its own layout.
    /// </summary>
    public StackPanel LyreTools { get; } = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };   // les outils de lyre, dans la barre du guide (grand écran)
    /// <summary>
    /// Arrange empties this panel on every pass, so it holds the trigger, flag and note rows only
    /// while both Wide and SplitProps are set.
    /// </summary>
    public DockPanel PropsView { get; } = new DockPanel { Margin = new Thickness(10, 6, 10, 4) };   // les propriétés dépliées à gauche
    /// <summary>
    /// Starts at 300, the same width the constructor gives the panel.
    /// </summary>
    private double narrowWidth = 300;
    private readonly Slider rS = CompSlider();
    private readonly Slider gS = CompSlider();
    private readonly Slider bS = CompSlider();
    /// <summary>
    /// Colour preview placed at the end of the blue row only; its initial dark fill is replaced
    /// elsewhere.
    /// </summary>
    private readonly Border swatch = new Border
    {
        Width = 24,
        Height = 14,
        Margin = new Thickness(8, 0, 0, 0),
        CornerRadius = new CornerRadius(3),
        VerticalAlignment = VerticalAlignment.Center,
        Background = new SolidColorBrush(Color.FromRgb(48, 48, 56)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 68)),
        BorderThickness = new Thickness(1)
    };
    /// <summary>
    /// Pan and tilt sliders run from 0 to 100 and start centred at 50.
    /// </summary>
    private readonly Slider panS = new Slider { Minimum = 0, Maximum = 100, Value = 50 };
    private readonly Slider tiltS = new Slider { Minimum = 0, Maximum = 100, Value = 50 };
    private readonly StackPanel dimBox = new StackPanel { Spacing = 4 };
    private readonly StackPanel colourBox = new StackPanel { Spacing = 4 };
    private readonly StackPanel posBox = new StackPanel { Spacing = 4 };
    private readonly Image paletteImg = new Image { Height = 84, Stretch = Stretch.Fill, Cursor = new Cursor(StandardCursorType.Cross) };
    private readonly Border paletteBorder = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 68)), BorderThickness = new Thickness(1), IsVisible = false };
    private readonly TextBlock extraLabel = new TextBlock { Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
    private readonly StackPanel extraPanel = new StackPanel { Spacing = 2 };
    private readonly TextBlock finalHeader = new TextBlock { Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly ListBox finalList = new ListBox
    {
        MaxHeight = 220,
        FontSize = 12,
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 34)),
        Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 210))
    };
    /// <summary>
    /// Group states kept next to finalList; the list box shows them and these entries are what the
    /// final-state buttons act on.
    /// </summary>
    private List<DorviVex.Core.Files.GroupState> finalListGroups = new List<DorviVex.Core.Files.GroupState>();
    private readonly CheckBox aimZoom = new CheckBox();
    /// <summary>
    /// A 90 ms timer, shorter than the 150 ms slider debounces.
    /// </summary>
    private readonly DispatcherTimer throttle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
    /// <summary>
    /// Keyed by string, so it holds at most one pending action per key.
    /// </summary>
    private readonly Dictionary<string, Action> pending = new Dictionary<string, Action>();
    private readonly List<PartUi> parts = new List<PartUi>();
    private readonly StackPanel partBox = new StackPanel { Spacing = 4, IsVisible = false };
    private readonly WrapPanel partChips = new WrapPanel();
    private readonly StackPanel ringRow = new StackPanel { IsVisible = false, Spacing = 2 };
    /// <summary>
    /// Ranges from 0 to 255, one byte of channel value, unlike the 0 to 100 intensity slider.
    /// </summary>
    private readonly Slider ringDim = new Slider { Minimum = 0, Maximum = 255, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock ringDimValue = new TextBlock { MinWidth = 34, FontSize = 11, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button ringFollow = new Button { FontSize = 11, Padding = new Thickness(6, 1), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Both sets compare names case-insensitively, so "Red" and "red" count as the same entry.
    /// </summary>
    private readonly HashSet<string> ownColourNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> macroNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private string partsFor = "";
    /// <summary>
    /// Starts as full white, 255 on each of the three components.
    /// </summary>
    private int[] globalRgb = { 255, 255, 255 };
    private readonly TreeView tree = new TreeView { MaxHeight = 320, Background = new SolidColorBrush(Color.FromRgb(30, 30, 34)) };
    /// <summary>
    /// Selected groups and fixtures by name, case-insensitive. The tree checkboxes and the
    /// selection handlers read from it and write to it.
    /// </summary>
    private readonly HashSet<string> selectedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One name can map to several checkboxes because the same target can show up more than once in
    /// the tree, for example a fixture listed under more than one group; all of them must be kept
    /// in step.
    /// </summary>
    private readonly Dictionary<string, List<CheckBox>> targetChecks = new Dictionary<string, List<CheckBox>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fixture-to-groups and group-to-children maps are both keyed case-insensitively, matching
    /// selectedTargets, so lookups agree whatever the case of a name.
    /// </summary>
    private readonly Dictionary<string, List<string>> groupsOfFixture = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> childrenOfGroup = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<TreeViewItem>> treeItemOf = new Dictionary<string, List<TreeViewItem>>(StringComparer.OrdinalIgnoreCase);
    private readonly TextBlock selLabel = new TextBlock { Foreground = Brushes.Gray, FontSize = 12, TextWrapping = TextWrapping.Wrap };
    private string treeSignature = "";

    /// <summary>
    /// Returns the current show session or null; every use has to cope with null, as the end-effect
    /// handler does with the ?. operator.
    /// </summary>
    private readonly Func<ShowSession?> session;
    private readonly Func<int> step;
    private readonly Action<string> report;

    public ScenePanel(Func<ShowSession?> session, Func<int> step, Action<string> report)
    {
        this.session = session;
        this.step = step;
        this.report = report;
        Width = 300;
        Margin = new Thickness(0, 0, 8, 0);
        // Runs before any control below is filled or any event is wired.
        InitSettings();

        endEffectBtn.Content = Loc.T("✔ Terminer l'édition de l'effet");
        // A trajectory's key image is closed by the host; an effect is left through the session,
        // whose EffectModeChanged tells its listeners. The panel redraws either way.
        endEffectBtn.Click += delegate { if (session()?.KeyLabel != null) EndTrajectoryEdit?.Invoke(); else session()?.EndEffectEdit(step()); Refresh(); };
        modeBanner.Child = new StackPanel
        {
            Children = { modeText, endEffectBtn }
        };

        // Index 0 is manual GO, 1 automatic and 2 chained, in the order listed here.
        trigger.ItemsSource = new[] { Loc.T("GO manuel"), Loc.T("Auto"), Loc.T("Enchaîné") };
        trow.Children.Add(trigger);
        trow.Children.Add(autoDelay);
        trow.Children.Add(autoUnit);
        // Only the caption goes into triggerBox here; the trigger row itself is added to a
        // container elsewhere.
        triggerBox.Children.Add(Caption(Loc.T("Déclenchement :")));

        frow.Children.Add(new TextBlock { Text = Loc.T("Fondu vers la suivante (s) :"), VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Foreground = Brushes.Gray });
        frow.Children.Add(fade);

        loop.Content = Loc.T("Boucle");
        ToolTip.SetTip(loop, Loc.T("La timeline reboucle automatiquement jusqu'au GO (ou jusqu'à la durée max)"));
        lrow.Children.Add(loop);
        lrow.Children.Add(new TextBlock { Text = Loc.T("durée max (s) :"), VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Foreground = Brushes.Gray });
        lrow.Children.Add(loopMax);
        ToolTip.SetTip(loopMax, Loc.T("Vide = boucle jusqu'au GO ; sinon la scène enchaîne sur la suivante après ce temps total"));

        rrow.Children.Add(new TextBlock { Text = Loc.T("Repère :"), VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Foreground = Brushes.Gray });
        rrow.Children.Add(label);
        var repere = Loc.T("Nom court et stable de la scène (ex. pluie) : les sauts et les séquences parallèles la visent par ce nom, même si on insère ou déplace des scènes");
        ToolTip.SetTip(label, repere);
        ToolTip.SetTip(rrow, repere);

        noteBox.Children.Add(noteCaption);
        ToolTip.SetTip(note, Loc.T("Affiché en grand pendant cette scène en mode show — ce qu'on attend avant d'appuyer sur GO"));
        noteBox.Children.Add(note);

        extraBox.Children.Add(extraCaption);
        ToolTip.SetTip(extra, Loc.T("Comme dans ppshow : exécutées à l'entrée de la scène, une commande par ligne (lignes ; ou # = commentaires).\n" +
            "EXEC=<ligne de commande Windows>\n" +
            "VP=<commande ppvideoplayer> (play:fichier, stop:fichier…)\n" +
            "HOLOFAN=<commande ppholofan>\n" +
            "CHAIN=<spectacle>,<n° de scène> : enchaîne sur un autre spectacle\n" +
            "PPIP={[ip;ip…]}<commande> : boîtiers ppip (serveur TCP 5555, ciblés par le dernier octet IP, sans [] = tous)\n" +
            "AMBILIGHT=<adr>{W}{@<master>}{;…}/<adr>… ou OFF : couleurs vidéo (AMBI) vers ces fixtures, conservé de scène en scène\n" +
            "REPLAYDMX=<fichier bin> : rejoue un enregistrement DMX brut (chemin relatif au dossier projet)\n" +
            "Les mots-clés du matériel ppshow historique (SMOKE=, MISC1..4=, LOAD=, MATRIX=, RANDOM=…) sont signalés comme non pris en charge dans le journal."));
        extraBox.Children.Add(extra);

        // Commit triggers: field exit, Return key, dropdown selection — never per keystroke (that
        // would mean a working-scene save per letter).
        // StepPropsChanged writes every field at once and returns while Refresh fills them.
        trigger.SelectionChanged += delegate { StepPropsChanged(); };
        autoDelay.ValueChanged += delegate { StepPropsChanged(); };
        fade.ValueChanged += delegate { StepPropsChanged(); };
        // The loop box listens to Click instead of a value change.
        loop.Click += delegate { StepPropsChanged(); };
        foreach (var box in new[] { label, loopMax, note, extra })
            box.LostFocus += delegate { StepPropsChanged(); };
        // The marker and max-duration boxes can also be committed with Return; the note and extra
        // boxes accept returns as text, so they commit only on focus loss.
        foreach (var box in new[] { label, loopMax })
            box.KeyDown += (_, e) => { if (e.Key == Key.Enter) StepPropsChanged(); };

        // ----- Selection (native TreeView): groups / projectors -----
        var allButton = new Button { Content = Loc.T("Tout"), FontSize = 11, Padding = new Thickness(6, 1), Margin = new Thickness(4, 0, 0, 0) };
        // Checks every group and every ungrouped fixture, then raises one selection change.
        allButton.Click += delegate { OnSelectAll(); };
        var noneButton = new Button { Content = Loc.T("Rien"), FontSize = 11, Padding = new Thickness(6, 1), Margin = new Thickness(4, 0, 0, 0) };
        // Empties the selection and raises one change, as "Tout" does.
        noneButton.Click += delegate { OnSelectNone(); };
        // Both buttons dock right in the order added, so "Rien" sits at the far right with "Tout"
        // to its left; the caption, added last, fills the remaining width.
        DockPanel.SetDock(noneButton, Dock.Right);
        DockPanel.SetDock(allButton, Dock.Right);
        selHead.Children.Add(noneButton);
        selHead.Children.Add(allButton);
        selHead.Children.Add(new TextBlock { Text = Loc.T("Sélection — groupes et fixtures"), Foreground = Brushes.Gray, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        AttachSelectionMenu(tree);
        selLabel.Text = Loc.T("Réglages — aucune sélection");

        dimBox.Children.Add(dimCaption);
        var dimRow = new DockPanel();
        // The label docks left and the value docks right; the slider, added last, takes the width
        // in between.
        DockPanel.SetDock(dimLabel, Dock.Left);
        DockPanel.SetDock(intensityValue, Dock.Right);
        dimRow.Children.Add(dimLabel);
        dimRow.Children.Add(intensityValue);
        dimRow.Children.Add(intensity);
        dimBox.Children.Add(dimRow);
        // Only Value changes matter here; every other slider property change returns at once. The
        // label updates at once, while the apply waits for the debounce.
        intensity.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            intensityValue.Text = $"{Math.Round(intensity.Value)} %";
            // A value loaded from the scene only moves the label; it is not written back.
            if (loadingSliders) return;
            intensityDebounce.Stop();
            intensityDebounce.Start();
        };
        intensityDebounce.Tick += delegate { intensityDebounce.Stop(); Apply("set_light", new { targets = Selected(), intensity = intensity.Value }); };
        intensityValue.Text = "100 %";

        colourBox.Children.Add(colourCaption);
        // The part chips sit above the R, V and B sliders; only the blue row gets the preview
        // swatch.
        colourBox.Children.Add(partBox);
        colourBox.Children.Add (SliderRow (Loc.T("R"), rS, null));
        colourBox.Children.Add (SliderRow (Loc.T("V"), gS, null));
        colourBox.Children.Add (SliderRow (Loc.T("B"), bS, swatch));

        paletteBox.Children.Add(Caption(Loc.T("Palette")));
        paletteBox.Children.Add(paletteBorder);

        venuePalBox.Children.Add(Caption(Loc.T("Palettes de la salle")));
        var applyPalette = new Button { Content = Loc.T("Appliquer") };
        // Applies the palette chosen in the combo box; choosing a palette alone does nothing.
        applyPalette.Click += delegate
        {
            if (palettes.SelectedIndex >= 0 && palettes.SelectedIndex < paletteNames.Count)
                Apply("apply_palette", new { targets = Selected(), palette = paletteNames[palettes.SelectedIndex] });
        };
        var venueRow = new DockPanel();
        // The apply button docks right, so the palette combo box fills the rest of the row.
        DockPanel.SetDock(applyPalette, Dock.Right);
        venueRow.Children.Add(applyPalette);
        venueRow.Children.Add(palettes);
        venuePalBox.Children.Add(venueRow);
        var openLib = new Button { Content = Loc.T("Palettes…"), HorizontalAlignment = HorizontalAlignment.Left };
        ToolTip.SetTip(openLib, Loc.T("Couleurs, positions et faisceaux nommés : un clic les applique à la sélection, et une palette mise à jour change toutes les scènes qui l'utilisent"));
        openLib.Click += delegate { OpenPalettes?.Invoke(); };
        venuePalBox.Children.Add(openLib);

        var hexWrap = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // One button per named colour: the hex string gives both its fill and the values it
        // applies.
        foreach (var (name, hex) in Swatches)
        {
            var hit = new Button { Width = 40, Height = 32, Margin = new Thickness(0, 0, 6, 6) };
            hit.Background = new SolidColorBrush(Color.Parse(hex));
            hit.BorderBrush = Brushes.Gray;
            hit.BorderThickness = new Thickness(1);
            ToolTip.SetTip(hit, Loc.T(name));
            // The foreach loop gives each iteration its own c, so every button keeps its own
            // colour instead of the last one in the list.
            var c = Color.Parse(hex);
            // The three colour sliders are moved to the swatch's components, then the colour goes
            // through the throttle, to the targeted parts' cells or to the beam.
            hit.Click += delegate { PickColour(c.R, c.G, c.B); };
            hexWrap.Children.Add(hit);
            swatchButtons.Add(hit);
        }
        paletteBox.Children.Add(hexWrap);

        posBox.Children.Add(SliderRow (Loc.T("Pan"), panS, null));
        posBox.Children.Add(SliderRow (Loc.T("Tilt"), tiltS, null));

        zoomBox.Children.Add(zoomCaption);
        zoomBox.Children.Add(LabelledRow(zoomLabel, zoom));
        zoom.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            // The channel write waits for zoomDebounce; a value loaded from the scene is not
            // written back.
            if (loadingSliders) return;
            zoomDebounce.Stop();
            zoomDebounce.Start();
        };
        // Stops the timer before writing, so one burst of zoom moves gives a single set_zoom
        // call with the value the slider shows at that moment.
        zoomDebounce.Tick += delegate { zoomDebounce.Stop(); Apply("set_zoom", new { targets = Selected(), width = zoom.Value }); };

        strobeBox.Children.Add(strobeCaption);
        strobeBox.Children.Add(LabelledRow(strobeLabel, strobe));
        strobe.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            // Same debounce pattern as zoom: the strobe write comes 150 ms after the last move.
            if (loadingSliders) return;
            strobeDebounce.Stop();
            strobeDebounce.Start();
        };
        strobeDebounce.Tick += delegate { strobeDebounce.Stop(); Apply("set_strobe", new { targets = Selected(), speed = strobe.Value }); };

        extraLabel.Text = Loc.T("Réglages spécifiques");

        // A checked button makes its tool the only one and reports it; unchecking sets no tool.
        foreach (var (tb, tool) in new[] { (aimTool, PlanView.Tool.Aim), (zoneTool, PlanView.Tool.Zone),
                     (moveTool, PlanView.Tool.Move), (selectTool, PlanView.Tool.Select), (orientTool, PlanView.Tool.Orient) })
            tb.Click += delegate { SetTool(tb.IsChecked == true ? tool : PlanView.Tool.None); };
        ToolTip.SetTip(aimTool, Loc.T("Clic dans la salle = pointer les lyres sélectionnées"));
        ToolTip.SetTip(zoneTool, Loc.T("Tracer une zone = répartir les lyres sélectionnées dessus. Le plan montre les murs dépliés autour du sol : une zone poussée contre un mur y monte progressivement. Elle reste affichée : glisser = déplacer, poignées d'angle = taille, rond au-dessus = rotation."));
        faceHeight.Content = Loc.T("Viser à hauteur de visage (1,70 m)");
        ToolTip.SetTip(calibrateTool, Loc.T("Calibrage 4 points de la lyre sélectionnée : placez le faisceau sur chaque coin de scène (curseurs Pan/Tilt), capturez ; le modèle géométrique pré-remplit"));

        // Calibration of the selected moving head is the host's Calibrate hook.
        calibrateTool.Click += delegate { Calibrate?.Invoke(); };

        finalBox.Children.Add(finalHeader);
        // The note states the rule shown to the user: anything missing from the final state is set
        // to zero, except the hoist, which is kept.
        finalBox.Children.Add(new TextBlock { Text = Loc.T("non listé = à zéro (treuil : conservé)"), Foreground = Brushes.Gray, FontSize = 11, TextWrapping = TextWrapping.Wrap });
        finalBox.Children.Add(finalList);
        var finalButtons = new WrapPanel();
        var clearOne = new Button { Content = Loc.T("Retirer de l'état final"), Margin = new Thickness(0, 0, 4, 4) };
        // Removes the selected targets' entries from the final state.
        clearOne.Click += delegate { OnRemoveFromFinal(); };
        var clearAbsent = new Button { Content = Loc.T("Retirer les absentes"), FontSize = 11, Margin = new Thickness(0, 0, 4, 4) };
        ToolTip.SetTip(clearAbsent, Loc.T("Supprime de l'état final les réglages de fixtures ou groupes qui n'existent pas dans la salle actuelle (restes d'une autre salle)"));
        // Deletes final-state entries whose fixture or group is no longer in the current venue.
        clearAbsent.Click += delegate { OnPurgeAbsentFromFinal(); };
        finalButtons.Children.Add(clearOne);
        finalButtons.Children.Add(clearAbsent);
        finalBox.Children.Add(finalButtons);

        var turnOffButton = new Button { Content = Loc.T("Éteindre dans cette scène"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Records the selection at zero intensity, so it is switched off in this scene.
        turnOffButton.Click += delegate { Apply("set_light", new { targets = Selected(), intensity = 0 }); };
        finalBox.Children.Add(turnOffButton);

        // ---------------------------------------------------------------
        // Venue map
        // ---------------------------------------------------------------
        venueBox.Children.Add(Caption(Loc.T("Salle")));
        // Moving fixtures changes the venue; its tooltip warns that saving writes the venue for
        // every show that uses it.
        moveTool.Content = Loc.T("Déplacer les projecteurs");
        ToolTip.SetTip(moveTool, Loc.T("Glissez un projecteur sur le plan. « Enregistrer » écrit aussi la salle, pour tous les shows qui l'utilisent."));
        venueBox.Children.Add(moveTool);
        selectTool.Content = Loc.T("Choisir des projecteurs (groupes)");
        ToolTip.SetTip(selectTool, Loc.T("Clic = ajouter / retirer un projecteur ; rectangle = choisir ce qu'il couvre (Maj pour ajouter). Choisir un groupe dans la liste montre ses projecteurs."));
        venueBox.Children.Add(selectTool);
        venueBox.Children.Add(selCount);
        groupName.Watermark = Loc.T("Nom du nouveau groupe");
        venueBox.Children.Add(groupName);
        var createGroup = new Button
        {
            Content = Loc.T("Créer le groupe"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // The new group's name is taken from the groupName box, its fixtures from the plan.
        createGroup.Click += delegate
        { GroupOp(s => s.CreateGroup(groupName.Text ?? "", PlanSelection?.Invoke() ?? Array.Empty<string>()), Loc.T("Groupe « {0} » créé", groupName.Text ?? "")); };
        venueBox.Children.Add(createGroup);
        venueBox.Children.Add(groupPick);
        // Choosing a group selects it, which shows its fixtures on the plan; a pick made by the
        // panel itself is skipped.
        groupPick.SelectionChanged += delegate
        { if (!syncingGroupPick && SelectedGroupName() is { } g) CheckOnly(new[] { g }); };
        var updateGroup = new Button { Content = Loc.T("Mettre à jour le groupe choisi"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Update and delete both act on the group currently chosen in groupPick.
        updateGroup.Click += delegate
        { GroupOp(s => s.UpdateGroup(SelectedGroupName() ?? "", PlanSelection?.Invoke() ?? Array.Empty<string>()), Loc.T("Groupe mis à jour")); };
        var deleteGroup = new Button { Content = Loc.T("Supprimer le groupe choisi"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        deleteGroup.Click += delegate { GroupOp(s => s.DeleteGroup(SelectedGroupName() ?? ""), Loc.T("Groupe supprimé")); };
        venueBox.Children.Add(updateGroup);
        venueBox.Children.Add(deleteGroup);

        var addManual = new Button { Content = Loc.T("Ajouter des projecteurs…"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        addManual.Click += delegate { AddFixturesRequested?.Invoke(); };
        var deleteSel = new Button { Content = Loc.T("Supprimer les projecteurs choisis"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Deletes the fixtures currently chosen with the select tool from the venue.
        deleteSel.Click += delegate
        { GroupOp(s => s.DeleteFixtures(PlanSelection?.Invoke() ?? Array.Empty<string>()), Loc.T("Projecteurs supprimés")); };
        venueBox.Children.Add(addManual);
        venueBox.Children.Add(deleteSel);

        // Built before being added so the box arrives already filled; it stays hidden until
        // something makes it visible.
        BuildFixtureBox();
        venueBox.Children.Add(fixtureBox);

        Background = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x2C));
        // Runs only after every box above is filled, so the layout step sees all controls;
        // ShowMode(null) then sets the start-up mode.
        Arrange();
        ShowMode(null);
    }
}
