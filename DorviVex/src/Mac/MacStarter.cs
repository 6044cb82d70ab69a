/*
 * Runs onboarding for the main window: it decides whether the welcome dialog shows at startup,
 * sends the user's choice to the demo, the first-show wizard or the venue wizard, and builds the
 * Help menu items. The host gives all access to the open show through delegates (session, selected
 * step, discard confirmation, opening, 3D toggle, status), so the class keeps no show of its own.
 * A periodic Tick, throttled to once per 500 ms, compares the current show with the values seen on
 * the previous pass to tick checklist steps and to show or hide the two hint banners. Checklist
 * progress lives in AccueilSettings.Current and is saved on each newly ticked step. The
 * first-steps, AI-show and support windows each stay single through a field cleared on Closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

/// <summary>
/// Accueil pour les premiers pas : message à l'ouverture (option pour ne plus l'afficher), la fenêtre de bienvenue (exemple jouable, premier show assisté), le menu Aide, et le court tutoriel qui coche
/// les étapes dans la fenêtre « Premiers pas ». Les coches se font en observant l'application : ouvrir un show sur une musique, jouer la scène, changer une couleur, enregistrer... sans l'ordonner.
/// </summary>
public sealed class MacStarter
{
    private readonly Window owner;
    /// <summary>
    /// Host callbacks are invoked on every use, so session() may return another show or null
    /// between calls; the methods below read it again each time instead of keeping it.
    /// </summary>
    private readonly Func<ShowSession?> session;
    private readonly Func<int> selectedStep;
    private readonly Func<Task<bool>> confirmDiscard;
    private readonly Action<string> openShow;
    private readonly Action<bool> show3D;   // affiche ou masque la 3D (pour « jouer le show fourni »)
    private readonly Func<bool> is3D;       // est-ce que la 3D est affichée
    private readonly Action<string> status;

    /// <summary>
    /// Each field is non-null only while its window is open, and the matching Open method activates
    /// that window instead of making a second one.
    /// </summary>
    private FirstStepsWindow? firstStepsWindow;
    private AiShowWindow? aiShowWindow;
    private SupportWindow? supportWindow;

    /// <summary>Assistant de salle : reçoit la fenêtre parente et le dossier de données, renvoie le chemin de la salle créée (null si abandon).</summary>
    public Func<Window, string, Task<string?>>? VenueWizard { get; set; }

    /// <summary>
    /// Used when WelcomeAtStartup has no saved value; it also decides whether the checklist opens
    /// after the welcome.
    /// </summary>
    public bool FreshInstall { get; }

    /// <summary>
    /// Panneaux ciblés par les étapes : clé de l'étape vers le contrôle à montrer.
    /// </summary>
    public Dictionary<string, Func<Control?>> Targets { get; } = new();

    // Bandeaux d'information posés sur la zone centrale.
    public Border SceneHint { get; }
    public Border VenueHint { get; }

    // État de surveillance (les événements UI ne permettent pas de tout observer : on scrute l'état du show).
    private long lastTickMs;
    /// <summary>
    /// Values from the previous Watch pass for the current show, compared and then overwritten on
    /// each pass; seenStep starts at -1 so no Go can be detected before a real step has been seen.
    /// </summary>
    private string? seenPath;
    private int seenSteps;
    private int seenMedia;
    private long seenColors;
    private bool seenDirty;
    private int seenStep = -1;

    /// <summary>Mises à jour ; recherche manuelle dans le menu Aide.</summary>
    public MacUpdates Updates { get; } = new();

    public MacStarter(Window owner, bool freshInstall,
        Func<ShowSession?> session, Func<int> selectedStep, Func<Task<bool>> confirmDiscard,
        Action<string> openShow, Action<bool> show3D, Func<bool> is3D, Action<string> status)
    {
        this.owner = owner;
        FreshInstall = freshInstall;
        this.session = session;
        this.selectedStep = selectedStep;
        this.confirmDiscard = confirmDiscard;
        this.openShow = openShow;
        this.show3D = show3D;
        this.is3D = is3D;
        this.status = status;
        // Update notices go to the same status output that reports venue load errors.
        Updates.Notice = this.status;

        // Passing no button and no action makes Hint add only the text; the banner sits bottom-left
        // of the timeline's cell, below the buttons it names, and lets clicks through to them.
        SceneHint = Hint(Loc.T("Scène vide. Pour l'éclairer : choisissez des groupes dans « Cibles (groupes) » (à droite) et réglez l'intensité et la couleur. Pour l'animer : « ＋ Son / vidéo… » ou « ＋ Autre… » sur la timeline (en bas)."), null, null);
        SceneHint.HorizontalAlignment = HorizontalAlignment.Left;
        SceneHint.VerticalAlignment = VerticalAlignment.Bottom;
        SceneHint.IsHitTestVisible = false;
        SceneHint.Margin = new Thickness(12, 40, 12, 12);

        VenueHint = Hint(Loc.T("Cette salle n'a encore aucun projecteur."),
            Loc.T("Déclarer mes projecteurs…"), () => _ = RunVenueWizard());
        VenueHint.HorizontalAlignment = HorizontalAlignment.Center;
        VenueHint.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>Annonce : toutes les fonctions sont ouvertes, il n'y a plus de limite à configurer.</summary>
    public static void LogLicence()
        => AppLog.Info("licence", Loc.T("DorviVex est gratuit : toutes les fonctions sont ouvertes."));

    /// <summary>Dossier de données du show courant (hors macOS, le dossier du show ; sinon le dossier par défaut).</summary>
    public string DataDir()
    {
        // Example: off macOS with a show at /shows/a.show.json the result is /shows; on macOS, or
        // with no session, it is UserData.Dir. CreateDirectory ensures the folder exists before a
        // wizard writes into it.
        string dir = !OperatingSystem.IsMacOS() && session() is { } s
            ? Path.GetDirectoryName(Path.GetFullPath(s.ShowPath)) ?? UserData.Dir
            : UserData.Dir;
        Directory.CreateDirectory(dir);
        return dir;
    }

    public async Task MaybeWelcome()
    {
        var st = AccueilSettings.Current;
        // A saved choice wins; with none saved, only a fresh install shows the welcome.
        bool show = st.WelcomeAtStartup ?? FreshInstall;
        if (!show) return;
        await OpenWelcome();
        // Counts are compared: with 4 of 6 steps done the list opens, with 6 of 6 it doesn't.
        if (FreshInstall && st.FirstStepsDone.Count < FirstSteps().Count) OpenFirstSteps();
    }

    public async Task OpenWelcome()
    {
        var st = AccueilSettings.Current;
        var win = new WelcomeWindow(st.WelcomeAtStartup ?? FreshInstall);
        await win.ShowDialog(owner);
        // Settings are saved once the dialog has closed and before the chosen action runs.
        st.Save();
        // Any other choice leads to no action.
        switch (win.Choice)
        {
            case WelcomeWindow.Pick.Demo: await RunDemo(); break;
            case WelcomeWindow.Pick.FirstShow: await RunFirstShow(false); break;
            case WelcomeWindow.Pick.Venue: await RunVenueWizard(); break;
        }
    }

    /// <summary>Ouvre le show fourni et le lance en 3D.</summary>
    public async Task RunDemo()
    {
        string? demo = UserData.EnsureAndFindDemo();
        // If the demo can't be found or prepared, nothing happens.
        if (demo is null) return;
        var cur = session();
        // Full paths are compared ignoring case, so when the demo is already open it is not
        // reopened and the user is not asked to discard; it is just replayed from the top.
        if (cur is null || !string.Equals(Path.GetFullPath(demo), Path.GetFullPath(cur.ShowPath), StringComparison.OrdinalIgnoreCase))
        {
            if (!await confirmDiscard()) return;
            openShow(demo);
        }
        PlayFromTop();
    }

    /// <summary>
    /// Assistant d'un premier show : ouvre et joue le show créé, ou propose la création par IA.
    /// </summary>
    public async Task RunFirstShow(bool preferCurrent)
    {
        if (!await confirmDiscard()) return;
        var cur = session();
        // preferCurrent is true when called right after a venue was declared, and the current
        // venue path and name are handed over for it.
        var wiz = new FirstShowWizard(DataDir(), cur?.VenuePath, cur?.Patch.Venue.Name, preferCurrent);
        await wiz.ShowDialog(owner);
        // Only an accepted wizard with a created path opens and plays it; otherwise an AI request
        // opens that window, and anything else does nothing.
        if (wiz.Accepted && wiz.CreatedShow is { } created)
        {
            openShow(created);
            PlayFromTop();
        }
        else if (wiz.WantsAi)
            OpenAiShow();
    }

    /// <summary>
    /// Création d'un show par IA sur la salle chargée : le show produit est ouvert et affiché en 3D.
    /// </summary>
    public void OpenAiShow()
    {
        var s = session();
        // AI creation works on the loaded patch, so without a session it only informs the user.
        if (s is null) { MacDialogs.Info(owner, Loc.T("Aucune salle chargée."), "DorviVex", MacIcon.Info); return; }
        if (aiShowWindow != null) { aiShowWindow.Activate(); return; }
        // The produced show goes next to the venue file, falling back to DataDir only when that
        // path has no directory.
        string dir = Path.GetDirectoryName(Path.GetFullPath(s.VenuePath)) ?? DataDir();
        aiShowWindow = new AiShowWindow(s.Patch, dir, async path =>
        {
            // Discard is confirmed again when the show arrives, since the open show may have
            // changed while the AI window was open.
            if (!await confirmDiscard()) return;
            openShow(path);
            show3D(true);
        });
        aiShowWindow.Closed += (_, _) => aiShowWindow = null;
        aiShowWindow.Show(owner);
    }

    /// <summary>Ouvre le show courant en 3D et le fait jouer depuis la première scène.</summary>
    private void PlayFromTop()
    {
        // 3D is switched on even with nothing to play; with no session or no steps the engine is
        // left alone, so JumpTo(0) never runs on an empty list.
        show3D(true);
        var s = session();
        if (s is null || s.Show.Steps.Count == 0) return;
        s.Engine.JumpTo(0);
        s.Engine.Paused = false;
    }

    /// <summary>Assistant de salle, puis création d'un show sur la salle déclarée.</summary>
    public async Task RunVenueWizard()
    {
        // With no wizard assigned, an info box points to the manual route and nothing else
        // happens.
        if (VenueWizard is null)
        {
            await MacDialogs.Info(owner,
                Loc.T("L'assistant de salle n'est pas encore disponible sur Mac : ajoutez vos projecteurs avec « Ajouter des projecteurs… » (à droite)."),
                Loc.T("Déclarer mes projecteurs"), MacIcon.Info);
            return;
        }
        if (!await confirmDiscard()) return;
        string? created = await VenueWizard(owner, DataDir());
        // null means the wizard was abandoned.
        if (created is null) return;
        await AfterVenueCreated(created);
    }

    public async Task AfterVenueCreated(string venuePath)
    {
        Venue venue;
        // A venue that fails to load is reported through status and no show is created.
        try { venue = JsonStore.Load<Venue>(venuePath); }
        catch (Exception e) { status(e.Message); return; }

        // The show file sits next to the venue, named from the venue name passed through Safe with
        // "show" as fallback text.
        string stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(venuePath))!, Core.Qlc.FixtureLibrary.Safe(venue.Name, "show"));
        string path = stem + ".show.json";
        int n = 2;
        while (File.Exists(path)) path = $"{stem} ({n++}).show.json";
        // The new show has one empty step; speech language is the current UI language when a
        // speech model exists for it, else fr.
        var show = new Show
        {
            Name = venue.Name,
            Venue = venue.Name,
            Steps = { new ShowStep { Name = Loc.T("Scène 1") } },
            SpeechLanguage = SpeechModels.All.Any(l => l.Code == Loc.Current) ? Loc.Current : "fr"
        };
        JsonStore.Save(path, show, false);
        openShow(path);
        show3D(true);                                   // la salle vient d'être déclarée : on la voit
        // Only on confirmation does the first-show wizard run, with preferCurrent true to build on
        // the venue just opened.
        if (await MacDialogs.Confirm(owner,
            Loc.T("Votre salle « {0} » est prête : {1} projecteurs, groupés par modèle.\n\n" +
                  "Pour piloter les vrais projecteurs, branchez votre interface puis réglez-la dans Salle → Connexions DMX. Les positions s'ajustent dans Salle → Fixtures, adresses, positions.\n\n" +
                  "Créer maintenant un premier show sur une musique, avec ces projecteurs ?", venue.Name, venue.Fixtures.Count),
            Loc.T("Déclarer mes projecteurs"), MacIcon.Info))
            await RunFirstShow(true);
    }

    // ------------- PREMIERS PAS -------------

    public IReadOnlyList<FirstStepsWindow.Step> FirstSteps() => new[]
    {
        new FirstStepsWindow.Step("play3d", Loc.T("Regarder un show jouer en 3D"),
            Touch ? Loc.T("Onglet Lumière : touchez « 3D » au-dessus de la salle, puis onglet Jouer : touchez GO, la scène se joue.")
                  : Loc.T("Cliquez sur « 3D » au-dessus de la salle, puis appuyez sur GO (barre d'espace) : la scène se joue. Le menu ? → Bienvenue → « Voir DorviVex en action » le fait pour vous."), Target("play3d")),
        new FirstStepsWindow.Step("color", Loc.T("Changer une couleur"),
            Touch ? Loc.T("Onglet Scènes : touchez une scène. Dans l'onglet Lumière, choisissez des projecteurs, puis touchez une couleur de la palette.")
                  : Loc.T("Cliquez sur une scène à gauche, choisissez un groupe dans « Cibles (groupes) » (à droite), puis cliquez sur une couleur."), Target("color")),
        new FirstStepsWindow.Step("scene", Loc.T("Ajouter une scène"),
            Touch ? Loc.T("Le bouton « + » en bas à droite de l'onglet Scènes. Chaque scène est un moment du spectacle, déclenché par GO.")
                  : Loc.T("Le bouton « + » sous la liste des scènes, à gauche. Chaque scène est un moment du spectacle, déclenché par GO."), Target("scene")),
        new FirstStepsWindow.Step("music", Loc.T("Mettre une musique sur la timeline"),
            Touch ? Loc.T("Onglet Frise : « + Ajouter » → « Son / vidéo… », puis choisissez le morceau.")
                  : Loc.T("Sur la timeline, sous la salle : « ＋ Son / vidéo… », puis choisissez le morceau."), Target("music")),
        new FirstStepsWindow.Step("go", Loc.T("Appuyer sur Go"),
            Touch ? Loc.T("Onglet Jouer : le grand bouton GO. On passe à la scène suivante, comme pendant le spectacle.")
                  : Loc.T("Le grand bouton Go en bas à gauche, ou la barre d'espace : on passe à la scène suivante, comme pendant le spectacle."), Target("go")),
        new FirstStepsWindow.Step("save", Loc.T("Enregistrer le show"),
            Touch ? Loc.T("L'icône disquette en haut de l'écran.") : Loc.T("Le bouton « Enregistrer » en haut, ou ⌘S."), Target("save")),
    };

    // Écrans tactiles (Android, iOS) : textes adaptés au toucher.
    private static bool Touch => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

    /// <summary>Le panneau à montrer pour une étape (déclaré dans Targets).</summary>
    private Func<Control?> Target(string key) => () => Targets.TryGetValue(key, out var f) ? f() : null;

    /// <summary>Coche une étape dans la fenêtre « Premiers pas » (persistée).</summary>
    public void StepDone(string key)
    {
        var st = AccueilSettings.Current;
        // A key already done returns before saving, so Watch can report the same action on every
        // pass without rewriting the settings.
        if (st.FirstStepsDone.Contains(key)) return;
        st.FirstStepsDone.Add(key);
        st.Save();
        firstStepsWindow?.Refresh();
    }

    public void OpenFirstSteps()
    {
        if (firstStepsWindow != null) { firstStepsWindow.Activate(); return; }
        // Done-state is read live from the settings through the predicate, so Refresh after
        // StepDone shows the new tick.
        firstStepsWindow = new FirstStepsWindow(FirstSteps(), k => AccueilSettings.Current.FirstStepsDone.Contains(k));
        firstStepsWindow.Closed += (_, _) => firstStepsWindow = null;
        firstStepsWindow.WindowStartupLocation = WindowStartupLocation.Manual;
        // Bounds are device-independent while Position is in pixels, hence the scaling. Example:
        // owner at (100,50), 1000×800 at scale 2 gives (100+590*2, 50+360*2) = (1280, 770); a
        // window narrower than 410 or shorter than 440 gets offset 0.
        double s = owner.RenderScaling;
        firstStepsWindow.Position = new PixelPoint(owner.Position.X + (int)(Math.Max(0, owner.Bounds.Width - 410) * s),
                                                   owner.Position.Y + (int)(Math.Max(0, owner.Bounds.Height - 440) * s));
        firstStepsWindow.Show(owner);
    }

    // ------------- SURVEILLANCE -------------

    /// <summary>Appelé régulièrement : détecte les actions pour cocher les étapes.</summary>
    public void Tick()
    {
        long now = Environment.TickCount64;
        // Callers may call this as often as they like; the work runs at most once per 500 ms.
        if (now - lastTickMs < 500) return;
        lastTickMs = now;
        // Any exception from watching or hint updates is caught and ignored, so a failure here
        // never reaches the caller.
        try { Watch(); UpdateEmptyHints(); } catch { }
    }

    private void Watch()
    {
        var s = session();
        // Forgetting the path makes the next show count as new, so nothing is ticked from old
        // values.
        if (s is null) { seenPath = null; return; }
        var show = s.Show;
        var stats = s.Engine.Snapshot();
        // Counts only media items whose reference is an audio file, across every step and track.
        int media = show.Steps.Sum(st => st.Tracks.Sum(t => t.Items.Count(i => i.Type == "media" && i.Ref is not null && ShowCompiler.IsAudioFile(i.Ref))));
        long colors = ColorHash(show);

        // The first pass on any show only records baselines, so opening a show that already has
        // scenes or music ticks nothing.
        if (seenPath != s.ShowPath)         // nouveau show : on repart, sans rien cocher
        {
            seenPath = s.ShowPath; seenSteps = show.Steps.Count; seenMedia = media; seenColors = colors; seenDirty = s.Dirty; seenStep = stats.CurrentStep;
            return;
        }

        // play3d needs the 3D view, a running engine on a real step and more than 2 s spent in
        // that step.
        if (is3D() && !stats.Paused && stats.CurrentStep >= 0 && stats.SecondsInStep > 2) StepDone("play3d");
        if (show.Steps.Count > seenSteps) StepDone("scene");
        if (media > seenMedia) StepDone("music");
        // Adding a step changes the fingerprint too, so a color change counts only when the step
        // count is unchanged.
        if (colors != seenColors && show.Steps.Count == seenSteps) StepDone("color");   // une couleur modifiée, pas une scène ajoutée
        // save is the change from dirty to clean between two passes.
        if (seenDirty && !s.Dirty) StepDone("save");
        // go needs the engine to be exactly one step past the step seen last, with that previous
        // step's trigger being go in any case: seenStep 2, current 3, Steps[2].Trigger "GO" ticks
        // it. The bound check keeps the index valid after steps are removed.
        if (seenStep >= 0 && stats.CurrentStep == seenStep + 1 && seenStep < show.Steps.Count &&
            string.Equals(show.Steps[seenStep].Trigger, "go", StringComparison.OrdinalIgnoreCase)) StepDone("go");

        // Baselines are refreshed on every pass, so each change is measured against the last pass
        // and not the show's opening state.
        seenSteps = show.Steps.Count; seenMedia = media; seenColors = colors; seenDirty = s.Dirty; seenStep = stats.CurrentStep;
    }

    /// <summary>Empreinte des couleurs du show (pour détecter une couleur changée sans confondre avec une scène ajoutée).</summary>
    private static long ColorHash(Show show)
    {
        // Group, palette and every RGB value of each step are folded in order; HashCode is seeded
        // per process, so the value is only compared within one run.
        var h = new HashCode();
        foreach (var st in show.Steps)
            foreach (var g in st.Final.Groups)
            {
                h.Add(g.Group); h.Add(g.ColorPalette);
                if (g.Rgb is { } rgb) foreach (var v in rgb) h.Add(v);
            }
        return h.ToHashCode();
    }

    private void UpdateEmptyHints()
    {
        var s = session();
        int sel = selectedStep();
        // A step counts as empty only when the selection is in range, every track has no items and
        // its final state has no groups; no session or an out-of-range selection hides the hint.
        bool emptyStep = s != null && sel >= 0 && sel < s.Show.Steps.Count
                         && s.Show.Steps[sel].Tracks.All(t => t.Items.Count == 0)
                         && s.Show.Steps[sel].Final.Groups.Count == 0;
        SceneHint.IsVisible = emptyStep;
        // The venue hint shows whenever the loaded patch has no fixtures.
        VenueHint.IsVisible = s != null && s.Patch.Venue.Fixtures.Count == 0;
    }

    private static Border Hint(string text, string? button, Action? click)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 460,
            Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 212)), FontSize = 13
        });
        // The button is added only when both label and action are given.
        if (button != null && click != null)
        {
            var b = new Button { Content = button, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            b.Click += (_, _) => click();
            panel.Children.Add(b);
        }
        // Banners start hidden; UpdateEmptyHints alone sets their visibility afterwards.
        var border = new Border
        {
            Child = panel, Padding = new Thickness(14, 10), CornerRadius = new CornerRadius(8),
            IsVisible = false,
            Background = new SolidColorBrush(Color.FromArgb(230, 42, 40, 56)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(74, 68, 102)), BorderThickness = new Thickness(1)
        };
        return border;
    }

    // ------------- AIDE -------------

    /// <summary>Rapport de support (menu Aide).</summary>
    public void OpenSupport()
    {
        if (supportWindow != null) { supportWindow.Activate(); return; }
        // The diagnostic is passed as a factory, so the report is built from the session at that
        // moment; a saved support address overrides the built-in one.
        supportWindow = new SupportWindow(() => SupportWindow.Diagnostic(session()), AccueilSettings.Current.SupportUrl ?? "https://support.example/dorvivex/support.php");
        supportWindow.Closed += (_, _) => supportWindow = null;
        supportWindow.Show(owner);
    }

    /// <summary>Éléments du menu Aide : aide et manuel PDF, bienvenue, premiers pas, mises à jour, mode d'interface, à propos.</summary>
    public List<Control> HelpMenuItems(Func<Window> topWindow)
    {
        var help = new MenuItem
        {
            Header = Loc.T("Aide…"),
            InputGesture = new KeyGesture(Key.F1)
        };
        ToolTip.SetTip(help, Loc.T("Le manuel d'utilisation : sommaire, recherche ; F1 ouvre la rubrique de la fenêtre ou du panneau sous la souris"));
        help.Click += (_, _) =>
        {
            // Rubrique de ce qui est montré ; pour l'écran principal, la rubrique bienvenue.
            string topic = MacHelp.TopicFor(topWindow());
            MacHelp.Open(topic != "ecran-principal" ? topic : "bienvenue");
        };
        var manual = new MenuItem { Header = Loc.T("Manuel d'utilisation (PDF)…") };
        ToolTip.SetTip(manual, Loc.T("Le manuel complet, à lire ou à imprimer"));
        manual.Click += async (_, _) => await MacHelp.OpenPdf(owner);

        var welcome = new MenuItem { Header = Loc.T("Bienvenue et premiers pas…") };
        welcome.Click += async (_, _) => await OpenWelcome();

        var steps = new MenuItem { Header = Loc.T("Liste des premiers pas…") };
        steps.Click += (_, _) => OpenFirstSteps();

        var updates = new MenuItem
        {
            Header = Loc.T("Rechercher les mises à jour…")
        };
        ToolTip.SetTip(updates, Loc.T("Compare cette version à la dernière publiée ; rien n'est téléchargé sans votre accord"));
        updates.Click += async (_, _) => await Updates.CheckNow(owner);
        // Updates keeps this item, so each call of HelpMenuItems replaces the item it refers to
        // with the newest one.
        Updates.MenuItem = updates;

        var about = new MenuItem
        {
            Header = Loc.T("À propos de DorviVex…")
        };
        ToolTip.SetTip(about, Loc.T("Version et mentions des composants tiers (licences)"));
        about.Click += async (_, _) => await new AboutWindow().ShowDialog(owner);

        // The list order is the menu order; MacUiMode supplies its own item between updates and
        // the separator before About.
        return new List<Control> { help, manual, new Separator(), welcome, steps, updates, MacUiMode.MakeMenuItem(), new Separator(), about };
    }
}
