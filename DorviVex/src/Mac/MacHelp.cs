/*
 * Maps each window, and each control under the pointer or focus, to a manual page id, and shows
 * that page in a single help window. Hook installs class handlers on every Window: pointer moves
 * record the last point per window, F1 resolves a topic through TopicFor, and each newly opened
 * window gets a "?" button. Topics come from the attached Topic property first, then from
 * type-name tables, then from text found in the window title. Root and LangDirs find the help
 * folder for the current language, and OpenPdf hands the first PDF found to the system viewer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

/// <summary>
/// Aide intégrée : F1 ou le bouton « ? » ouvre la page du manuel liée à la fenêtre
/// ou au contrôle visé.
/// </summary>
public static class MacHelp
{
    /// <summary>
    /// An explicit topic set on a control or window; OwnTopic and TopicUp check it before any
    /// name-based table, so it overrides them.
    /// </summary>
    public static readonly AttachedProperty<string?> TopicProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("Topic", typeof(MacHelp));

    public static void SetTopic(Control c, string? v) => c.SetValue(TopicProperty, v);
    public static string? GetTopic(Control c) => c.GetValue(TopicProperty);

    /// <summary>
    /// The one help window; Open reuses it while it exists, and its Closed handler sets this back
    /// to null so the next Open creates a new one.
    /// </summary>
    private static HelpWindow? window;
    /// <summary>
    /// Keeps Hook from adding every class handler a second time if it is called again.
    /// </summary>
    private static bool hooked;

    /// <summary>Une page par type de fenêtre.</summary>
    private static readonly Dictionary<string, string> ByWindow = new()
    {
        ["AboutWindow"] = "installation-et-mises-a-jour",
        ["AfficheursEditorWindow"] = "afficheurs-backstage",
        ["AiShowWindow"] = "show-avec-une-ia",
        ["AiStreamWindow"] = "stream-dmx-par-une-ia",
        ["AssistantWindow"] = "assistant-ia",
        ["CalibrationWindow"] = "calibration-des-lyres",
        ["ConnectionsWindow"] = "connexions-dmx",
        ["DmxFadersWindow"] = "valeurs-et-potentiometres-dmx",
        ["DmxMonitorWindow"] = "valeurs-et-potentiometres-dmx",
        ["DynFxWindow"] = "effets-dynamiques",
        ["FirstShowWizard"] = "premier-show",
        ["FirstStepsWindow"] = "premiers-pas",
        ["FixtureEditorWindow"] = "bibliotheque-de-projecteurs",
        ["FixtureLibraryWindow"] = "bibliotheque-de-projecteurs",
        ["LicenseWindow"] = "licence",
        ["MainWindow"] = "ecran-principal",
        ["ManualControlWindow"] = "controles-manuels",
        ["McpWindow"] = "connecteur-mcp",
        ["MasksWindow"] = "masques-led",
        ["MidiWindow"] = "controleurs-midi",
        ["OscWindow"] = "telecommande-osc",
        ["PalettesWindow"] = "palettes",
        ["PixelMapWindow"] = "pixel-mapping",
        ["PlayerExportWindow"] = "player-autonome",
        ["RemoteEditorWindow"] = "telecommande-touches-go",
        ["RobotsWindow"] = "robots",
        ["ScreenTestCard"] = "ecrans-video",
        ["ScreensEditorWindow"] = "ecrans-video",
        ["ShowWindow"] = "mode-show-et-conduite",
        ["SoundToLightWindow"] = "son-lumiere-et-tempo",
        ["TimecodeWindow"] = "timecode",
        ["TrajectoryEditorWindow"] = "trajectoires",
        ["VenueEditorWindow"] = "fixtures-adresses-positions",
        ["VenueWizard"] = "assistant-de-salle",
        ["VisualizerWindow"] = "mode-visualiseur",
        ["WebRemoteWindow"] = "telecommande-web",
        ["WelcomeWindow"] = "premiers-pas",
        ["AddFixtureWindow"] = "fixtures-adresses-positions",
        ["PoursuiteWindow"] = "poursuite-tablettes",
        ["RemoteWindow"] = "telecommande-web",
        ["SupportWindow"] = "depannage",
    };

    /// <summary>Par type de contrôle, en remontant depuis le contrôle visé.</summary>
    private static readonly Dictionary<string, string> ByControl = new()
    {
        ["ScenePanel"] = "reglages-de-la-scene",
        ["TimelineBar"] = "timeline",
        ["TimelineView"] = "timeline",
        ["PlanView"] = "simulation",
        ["StageView3D"] = "simulation",
    };
    /// <summary>
    /// Scanned in order and the first match wins, so the specific needles come first and the broad
    /// "Propriétés" comes last.
    /// </summary>
    private static readonly (string Needle, string Topic)[] ByTitle =
    [
        ("Poursuite", "poursuite-tablettes"),
        ("Attendre une heure", "attentes"),
        ("Attendre une touche", "attentes"),
        ("Aller à la scène", "sauts-et-reperes"),
        ("séquence parallèle", "sequences-paralleles"),
        ("Afficheur", "afficheurs-backstage"),
        ("Robot", "robots"),
        ("Masque", "masques-led"),
        ("Effet dynamique", "effets-dynamiques"),
        ("Pixel mapping", "pixel-mapping"),
        ("Niveau sonore", "blocs-son-et-video"),
        ("Propriétés", "timeline"),
    ];

    /// <summary>
    /// The handlers are class-wide, so they cover every Window created later without touching each
    /// window's code.
    /// </summary>
    public static void Hook()
    {
        if (hooked) return;
        hooked = true;
        InputElement.KeyDownEvent.AddClassHandler<Window>((w, e) =>
        {
            // F1 inside the help window itself is ignored; elsewhere it is marked handled, so
            // controls under the tunnel route do not also react to it.
            if (e.Key != Key.F1 || w is HelpWindow) return;
            e.Handled = true;
            Open(TopicFor(w));
        }, RoutingStrategies.Tunnel);
        // Le point sous le pointeur est mémorisé pour F1 ; chaque fenêtre reçoit un bouton « ? » à l'ouverture.
        InputElement.PointerMovedEvent.AddClassHandler<Window>((w, e) =>
            pointers.GetOrCreateValue(w).Value = e.GetPosition(w), RoutingStrategies.Tunnel, handledEventsToo: true);
        // The button is added once the opened window is laid out, because the window template's
        // visual tree must exist before AttachButton can find the content presenter.
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => AttachButton(w), Avalonia.Threading.DispatcherPriority.Loaded));
    }

    // Le point sous le pointeur vit au niveau de la fenêtre. Les fenêtres vont et viennent,
    // sans risque de fuite : ConditionalWeakTable.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, System.Runtime.CompilerServices.StrongBox<Point>> pointers = new();
    /// <summary>
    /// Records the windows that already have a button, so a second opened event cannot add a second
    /// adorner; each entry is removed on Closed.
    /// </summary>
    private static readonly HashSet<Window> withButton = [];

    /// <summary>Le sujet posé sur la fenêtre, sinon celui de son type, sinon celui de son titre.</summary>
    public static string? OwnTopic(Window w)
    {
        var t = GetTopic(w);
        if (!string.IsNullOrEmpty(t)) return t;
        // The lookup uses the type's short Name, so the namespace does not matter, and a subclass
        // gets no page unless its own name is listed.
        if (ByWindow.TryGetValue(w.GetType().Name, out var page)) return page;
        // D'après le titre de la fenêtre, traduit ou non.
        foreach (var (needle, topic) in ByTitle)
            if ((w.Title ?? "").Contains(Loc.T(needle), StringComparison.OrdinalIgnoreCase)
                || (w.Title ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase))
                return topic;
        return null;
    }

    /// <summary>
    /// Walks from the hit visual up through its parents. At each level an attached Topic wins, then
    /// the walk stops at a Window, then ByControl is tried. For example, a button inside a
    /// TimelineView with no Topic yields "timeline". Window-level tables are left to OwnTopic.
    /// </summary>
    private static string? TopicUp(Visual? v)
    {
        for (; v != null; v = v.GetVisualParent())
        {
            if (v is Control { } cc && GetTopic(cc) is { Length: > 0 } t) return t;
            if (v is Window) // au-delà on dériverait vers la fenêtre principale
                return null;
            if (ByControl.TryGetValue(v.GetType().Name, out var page)) return page;
        }
        return null;
    }

    /// <summary>Le contrôle sous le pointeur prime, puis le focus, puis la fenêtre, puis sa propriétaire.</summary>
    public static string TopicFor(Window w)
    {
        // A point exists only after a pointer move over w; InputHitTest then returns the deepest
        // visual at that point, and TopicUp climbs from there.
        if (pointers.TryGetValue(w, out var p))
            if (w.InputHitTest(p.Value) is Visual over && TopicUp(over) is { } fromPointer)
                return fromPointer;
        if (w.FocusManager?.GetFocusedElement() is Visual focused
                && TopicUp(focused) is { } fromFocus)
            return fromFocus;
        if (OwnTopic(w) is { } own) return own;
        // A window with no topic defers to its owner, climbing the owner chain, and only a chain
        // with no match ends on "bienvenue".
        if (w.Owner is Window owner && owner != w) return TopicFor(owner);
        return "bienvenue";
    }

    private static void AttachButton(Window w)
    {
        // Any failure while building the button is only logged, so the window still opens, just
        // without a "?" button.
        try
        {
            // The main window and the help window never get a button, and a window listed in
            // withButton is not given a second one.
            if (w is MainWindow or HelpWindow || withButton.Contains(w)) return;
            // Sans sujet ni dossier d'aide, pas de bouton.
            if (OwnTopic(w) == null || Root() == null) return;
            // The button is anchored to the template part named PART_ContentPresenter; if a
            // template lacks that part, no button is added.
            var presenter = w.GetVisualDescendants().OfType<ContentPresenter>()
                .FirstOrDefault(p => p.Name == "PART_ContentPresenter");
            if (presenter == null) return;
            var button = new Button
            {
                Content = "?",
                Width = 22,
                Height = 22,
                Padding = new Thickness(0),
                FontSize = 12,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Focusable = false,
                Cursor = new Cursor(StandardCursorType.Hand),
                Opacity = .85,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 4, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xEE)),
                Background = new SolidColorBrush(Color.FromRgb(0x2E, 0x2E, 0x3A)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x5A, 0x5A, 0x70)),
                BorderThickness = new Thickness(1),
            };
            ToolTip.SetTip(button, Loc.T("Aide sur cette fenêtre (F1)"));
            // The window's own page comes first, because the pointer is over the button itself;
            // TopicFor only covers a topic that has become null since the button was attached.
            button.Click += (_, _) => Open(OwnTopic(w) ?? TopicFor(w));
            // Le panel prend la taille de la fenêtre : le bouton y est ancré en haut à droite.
            var overlay = new Panel { Children = { button } };
            // As an adorner, the panel is drawn above the window content without changing the
            // window's layout.
            AdornerLayer.SetAdorner(presenter, overlay);
            withButton.Add(w);
            w.Closed += (_, _) => withButton.Remove(w);
        }
        catch (Exception ex) { AppLog.Debug("aide", ex.Message); }
    }

    /// <summary>
    /// When the window already exists, a null page keeps its current page and it is only restored
    /// and brought forward. A new window shows "bienvenue" when no page is given.
    /// </summary>
    public static void Open(string? page = null)
    {
        if (window != null)
        {
            if (page != null) window.Navigate(page);
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            return;
        }
        // Navigate runs after Show, so the page loads into a window that is already open.
        window = new HelpWindow();
        window.Closed += (_, _) => window = null;
        window.Show();
        window.Navigate(page ?? "bienvenue");
    }

    /// <summary>Dossier de l'aide : données installées, puis dossier data à côté de l'exécutable.</summary>
    public static string? Root()
    {
        // The installed data folder is tried before the "data" folder beside the executable. A
        // null FindDataDir result is skipped, and the path returned is the "help" subfolder
        // itself.
        foreach (var data in new[] { DataLocator.FindDataDir(), Path.Combine(AppContext.BaseDirectory, "data") })
            if (data != null && Directory.Exists(Path.Combine(data, "help")))
                return Path.Combine(data, "help");
        return null;
    }

    /// <summary>Dossiers à consulter dans l'ordre : langue réglée, puis anglais, puis français.</summary>
    public static IEnumerable<string> LangDirs()
    {
        var root = Root();
        if (root == null) yield break;
        // Distinct drops repeats when the current language is already "en" or "fr". A language
        // folder counts only if it holds sommaire.md.
        foreach (var lang in new[] { Loc.Current, "en", "fr" }.Distinct())
        {
            var dir = Path.Combine(root, lang);
            if (File.Exists(Path.Combine(dir, "sommaire.md"))) yield return dir;
        }
    }

    /// <summary>
    /// Takes the first PDF in the first language folder that has any; Directory.GetFiles gives no
    /// fixed order within one folder.
    /// </summary>
    public static string? PdfPath() => LangDirs().SelectMany(d => Directory.GetFiles(d, "*.pdf"))
        .FirstOrDefault();

    /// <summary>Ouvre le PDF du manuel dans l'application du système.</summary>
    public static async Task OpenPdf(Window owner)
    {
        var pdf = PdfPath();
        // With no PDF in any language folder, the user gets an info dialog instead of a call to
        // the system viewer.
        if (pdf == null)
        { await MacDialogs.Info(owner, Loc.T("Le manuel PDF n'est pas installé : réinstallez DorviVex."), "DorviVex", MacIcon.Info); return; }
        MacLinks.Open(pdf);
    }
}

/// <summary>Une rubrique du sommaire et ses pages.</summary>
public sealed record HelpSection(string Title, List<HelpPage> Pages);

/// <summary>Une page du manuel. <paramref name="Id"/> = nom de fichier sans .md.</summary>
public sealed record HelpPage(string Id, string Title);
