/*
 * Manages manual DMX channel overrides, the DMX monitor and fader windows, the first-steps guide
 * and empty-screen hints, fixture library reloading, and switching between screen layouts. Manual
 * overrides live in faderOverride: the hooks built by MakeDmxHooks write to it, each write is
 * pushed with PushManualOverlay, and AddFaderOverlay merges it into an overlay mask and value
 * table. Layout switching goes through SetWorkspace, which leaves the current workspace before
 * entering the new one. EnterWorkspace snapshots grid sizes and splitter visibilities, and
 * LeaveWorkspace restores them from that snapshot and gives panels back to their usual places.
 * SelectScreenMode sits on top of this and also persists the chosen mode and layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.App.Controls;
using DorviVex.Core;
using DorviVex.Core.Commands;
using DorviVex.Core.Analysis;
using DorviVex.Core.Mcp;
using DorviVex.Core.Files;
using DorviVex.Core.Input;
using DorviVex.Core.Model;
using DorviVex.Core.Net;
using DorviVex.Core.Telemetry;
using DorviVex.Core.Render;
using Microsoft.Win32;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
{
    // ── Sortie DMX temps réel ────────────────────────────────────────
    private DmxHooks MakeDmxHooks() => new(
        // Même source que la sim : manuel > clavier > lecture (via le moteur).
        () => visInput is null
            ? (engine is { } en ? (dmxView = en.CopyOutput(dmxView)) : null!)
            : (dmxView = VisualizerFrame(dmxView)),
        () => engineUniverses, () => patch,
        (u, c) => faderOverride.TryGetValue(u, out var f) && c >= 0 && c < 512 && f.On[c],
        (u, c, v) =>
        {
            // Out-of-range channels and universes at or beyond engineUniverses are ignored
            // silently, so a fader cannot create an override the engine has no universe for.
            if (c < 0 || c >= 512 || u < 0 || u >= engineUniverses) return;
            // The first forced channel of a universe allocates its pair of 512-entry arrays; the
            // tuple holds array references, so the writes through f below change the arrays stored
            // in the dictionary.
            if (!faderOverride.TryGetValue(u, out var f))
                faderOverride[u] = f = (new bool[512], new byte[512]);
            f.On[c] = true;
            f.Val[c] = v;
            // Each change is pushed at once, so the output reflects the new override without
            // waiting for another event.
            PushManualOverlay();
        },
        (u, c) =>
        {
            // Releasing is a no-op, with no push, when the universe has no override, the channel
            // is out of range or the channel is not forced.
            if (!faderOverride.TryGetValue(u, out var f) || c < 0 || c >= 512 || !f.On[c]) return;
            f.On[c] = false;
            // Once no channel of the universe is forced, its entry is dropped, so
            // faderOverride.Count can reach zero and AddFaderOverlay then reports nothing to push.
            if (!f.On.Any(t => t)) faderOverride.Remove(u);
            PushManualOverlay();
        },
        () =>
        {
            // With nothing forced, release-all neither pushes nor logs.
            if (faderOverride.Count == 0) return;
            faderOverride.Clear();
            PushManualOverlay();
            AppLog.Info("dmx", Loc.T("Potentiomètres : tous les canaux rendus à la conduite"));
        },
        OpenDmxFaders);

    /// <summary>
    /// Only one monitor window exists; the Closed handler clears the field so the next click builds
    /// a fresh window with fresh hooks.
    /// </summary>
    private void OnDmxMonitor(object sender, RoutedEventArgs e)
    {
        if (dmxMonitor is { IsLoaded: true }) { dmxMonitor.Activate(); return; }
        dmxMonitor = new DmxMonitorWindow(MakeDmxHooks(), AppIcon) { Owner = this };
        dmxMonitor.Closed += (_, _) => dmxMonitor = null;
        LocUi.Localize(dmxMonitor);
        dmxMonitor.Show();
    }

    // ── Potentiomètres : piloter un canal DMX à la main ───────────────
    // Les canaux repris restent superposés à la sortie tant qu'ils ne
    // sont pas rendus.

    private void OnDmxFaders(object sender, RoutedEventArgs e) => OpenDmxFaders();

    /// <summary>
    /// Defaults open on universe 0, channel 0; the method is also passed as the last hook, so a
    /// window holding the hooks can reopen the faders on another channel.
    /// </summary>
    private void OpenDmxFaders(int universe = 0, int channel = 0)
    {
        // Replacing an open window: the field is cleared and OnFadersClosed detached first, so
        // closing the old window cannot clear the field. faderKeepOnClose is true only around
        // old.Close(), so ReleaseAllUnlessKept skips the release during the swap; it is reset
        // right after so a later ordinary close does release everything.
        if (dmxFaders is { IsLoaded: true })
        {
            // On remplace la fenêtre précédente SANS lâcher
            // les canaux forcés (les faders en cours restent en main).
            var old = dmxFaders;
            dmxFaders = null;
            old.Closed -= OnFadersClosed;
            faderKeepOnClose = true;
            old.Close();
            faderKeepOnClose = false;
        }
        // La fenêtre s'ouvre sur l'univers et le canal demandés.
        dmxFaders = new DmxFadersWindow(MakeDmxHooks() with { ReleaseAll = ReleaseAllUnlessKept },
                                        AppIcon, universe, channel) { Owner = this };
        dmxFaders.Closed += OnFadersClosed;
        LocUi.Localize(dmxFaders);
        dmxFaders.Show();
    }

    // Fermer la fenêtre rend tous les canaux, sauf quand elle est
    // remplacée par une nouvelle.
    private void ReleaseAllUnlessKept() { if (!faderKeepOnClose) MakeDmxHooks().ReleaseAll(); }

    /// <summary>
    /// Only clears the field; the forced channels are handled by the ReleaseAll hook, not here.
    /// </summary>
    private void OnFadersClosed(object? sender, EventArgs e) => dmxFaders = null;

    // Canaux repris à la main, par univers : drapeau « forcé » et valeur.
    private readonly Dictionary<int, (bool[] On, byte[] Val)> faderOverride = new();

    /// Fusionne les faders maintenus dans l'overlay (false = rien à pousser).
    /// Les rangs de l'overlay peuvent dépasser le patch (assez pour caser un
    /// univers hors patch) : le tableau suit.
    private bool AddFaderOverlay(ref byte[][] mask, ref byte[][] vals)
    {
        // Leaves mask and vals untouched when nothing is forced.
        if (faderOverride.Count == 0) return false;
        // The overlay grows to reach the highest overridden universe: with 2 rows and universe 3
        // forced, rows = max(2, 3 + 1) = 4, and rows 2 and 3 get fresh zeroed 512-byte arrays.
        // Resizing through ref replaces the caller's arrays.
        int rows = Math.Max(mask.Length, faderOverride.Keys.Max() + 1);
        if (rows > mask.Length)
        {
            int from = mask.Length;
            Array.Resize(ref mask, rows);
            Array.Resize(ref vals, rows);
            for (int i = from; i < rows; i++) { mask[i] = new byte[512]; vals[i] = new byte[512]; }
        }
        // Only forced channels are written (mask 1 plus value); other cells keep whatever the
        // caller already put in the overlay.
        foreach (var (u, (on, v)) in faderOverride)
            for (int c = 0; c < 512; c++)
                if (on[c]) { mask[u][c] = 1; vals[u][c] = v[c]; }
        return true;
    }

    // ── Panneau « Premiers pas » : les 6 gestes d'un spectacle ────────
    private void FirstStepDone(string key)
    {
        // Idempotent: only the first completion of a key saves settings and refreshes the open
        // guide window.
        if (keySettings.FirstStepsDone.Contains(key)) return;
        keySettings.FirstStepsDone.Add(key);
        SaveKeySettings();
        firstStepsWindow?.Refresh();
    }

    /// <summary>
    /// Each step carries the key FirstStepDone records, a title, a hint text and a function
    /// returning a control of this window; "play3d" is ticked by FirstStepsTick.
    /// </summary>
    private IReadOnlyList<FirstStepsWindow.Step> FirstSteps() => new[]
    {
        new FirstStepsWindow.Step("play3d", Loc.T("Regarder un show jouer en 3D"),
            Loc.T("Choisissez « 3D » dans la liste en haut de la salle, puis appuyez sur Go (barre d'espace) : la scène se joue. Le menu ? → Bienvenue → « Voir DorviVex en action » le fait pour vous."),
            () => SimViewMode),
        new FirstStepsWindow.Step("color", Loc.T("Changer une couleur"),
            Loc.T("Cliquez sur une scène à gauche, cochez un groupe dans « Sélection » (en bas), puis cliquez dans la palette de couleurs ou bougez R, V, B."),
            () => PaletteImg),
        new FirstStepsWindow.Step("scene", Loc.T("Ajouter une scène"),
            Loc.T("Le bouton « + » au-dessus de la liste des scènes, à gauche. Chaque scène est un moment du spectacle, déclenché par Go."),
            () => StepList),
        new FirstStepsWindow.Step("music", Loc.T("Mettre une musique sur la timeline"),
            Loc.T("Dans « Médias » (à droite) : « Importer des médias… », puis « Ajouter à la timeline » ; ou glissez le fichier directement sur la timeline."),
            () => MediaList),
        new FirstStepsWindow.Step("go", Loc.T("Appuyer sur Go"),
            Loc.T("Le grand bouton Go en bas à gauche, ou la barre d'espace : on passe à la scène suivante, comme pendant le spectacle."),
            () => GoButton),
        new FirstStepsWindow.Step("save", Loc.T("Enregistrer le show"),
            Loc.T("Fichier → Enregistrer, ou Ctrl+S. Une sauvegarde automatique protège aussi votre travail."),
            () => ShowTitle),
    };

    private void OnFirstSteps(object sender, RoutedEventArgs e) => OpenFirstSteps();

    /// <summary>
    /// Single instance: a second request only brings the open guide to the front.
    /// </summary>
    private void OpenFirstSteps()
    {
        if (firstStepsWindow is { IsLoaded: true }) { firstStepsWindow.Activate(); return; }
        firstStepsWindow = new FirstStepsWindow(FirstSteps(),
                k => keySettings.FirstStepsDone.Contains(k)) { Owner = this };
        firstStepsWindow.Closed += (_, _) => firstStepsWindow = null;
        LocUi.Localize(firstStepsWindow);
        // Placed near the bottom-right corner of the main window: with Left 100 and ActualWidth
        // 1400 the guide's Left is 100 + 990 = 1090. Math.Max pins it to the main window's edge
        // when that window is narrower than 410 or shorter than 440.
        firstStepsWindow.WindowStartupLocation = WindowStartupLocation.Manual;
        firstStepsWindow.Left = Left + Math.Max(0, ActualWidth - 410);
        firstStepsWindow.Top = Top + Math.Max(0, ActualHeight - 440);
        firstStepsWindow.Show();
    }

    // Coche automatiquement la 3D jouée plus de 2 s, et met à jour les
    // aides affichées sur les écrans vides.
    private void FirstStepsTick()
    {
        // Exceptions are swallowed, so a failure in one tick does not escape the caller.
        try
        {
            // The step counts only while an engine exists, playback is not paused, SimViewMode is
            // on index 1 and the current step has lasted more than 2 seconds.
            if (engine is not null && !engine.Paused && SimViewMode.SelectedIndex == 1
                && engine.Snapshot().SecondsInStep > 2) FirstStepDone("play3d");
            UpdateEmptyHints();
        }
        catch { }
    }

    private void UpdateEmptyHints()
    {
        // Each hint is created once, lazily. If PanelTimeline.Content is not a Grid, no scene hint
        // is ever built and the visibility update is skipped.
        if (sceneHint is null && PanelTimeline.Content is Grid sceneHost)
        {
            sceneHint = Hint(Loc.T("Scène vide. Pour l'éclairer : cochez des projecteurs dans « Sélection » (en bas) et réglez l'intensité et la couleur. Pour l'animer : glissez une musique, un effet ou une trajectoire de la bibliothèque (à droite) sur la timeline."), null, null);
            sceneHint.HorizontalAlignment = HorizontalAlignment.Left;
            sceneHint.VerticalAlignment = VerticalAlignment.Top;
            sceneHint.Margin = new Thickness(12, 40, 12, 12);
            sceneHost.Children.Add(sceneHint);
        }
        if (sceneHint is not null)
        {
            // Shown only for a selected scene with no items on any track and no groups in Final,
            // outside showtime; a scene with no tracks at all counts as empty.
            bool show = Selected is { } s && s.Tracks.All(t => t.Items.Count == 0) && s.Final.Groups.Count == 0
                        && !ShowtimeActive;
            sceneHint.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // Relies on Hint's layout, a StackPanel whose first child is the text. The width
            // follows the viewport minus 60, never below 180: a viewport of 500 gives 440, and one
            // of 200 gives 180.
            if (show && sceneHint.Child is StackPanel hp && hp.Children[0] is TextBlock tb
                && PanelTimeline.ViewportWidth > 0)
                tb.MaxWidth = Math.Max(180, PanelTimeline.ViewportWidth - 60);
        }

        if (venueHint is null && SimCanvas.Parent is Grid simHost)
        {
            venueHint = Hint(Loc.T("Cette salle n'a encore aucun projecteur."), Loc.T("Déclarer mes projecteurs…"), RunVenueWizard);
            venueHint.HorizontalAlignment = HorizontalAlignment.Right;
            venueHint.VerticalAlignment = VerticalAlignment.Bottom;
            simHost.Children.Add(venueHint);
        }
        if (venueHint is not null)
            venueHint.Visibility = patch is { Venue.Fixtures.Count: 0 } ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the hint collapsed; callers decide visibility. The button is added only when both a
    /// label and an action are given.
    /// </summary>
    private static System.Windows.Controls.Border Hint(string text, string? button, Action? click)
    {
        var p = new StackPanel();
        p.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 212)), FontSize = 13, MaxWidth = 460 });
        if (button is not null && click is not null)
        {
            var b = new Button { Content = button, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left };
            b.Click += (_, _) => click();
            p.Children.Add(b);
        }
        return new System.Windows.Controls.Border
        {
            Child = p, Padding = new Thickness(14, 10, 14, 10), CornerRadius = new CornerRadius(8),
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 42, 40, 56)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 68, 102)),
            BorderThickness = new Thickness(1),
        };
    }

    /// Dossier de la patchothèque du lieu : la première bibliothèque déclarée,
    /// sinon « fixtures », relative au dossier du .venue.json.
    public static string LibraryDirFor(Venue venue, string venueDir)
    {
        // The first declared library wins, else "fixtures". A relative path is resolved against
        // venueDir and normalised: venueDir D:\venues\hall with "..\common" gives
        // D:\venues\common. A rooted path is used as is.
        string lib = venue.FixtureLibraries.Count > 0 ? venue.FixtureLibraries[0] : "fixtures";
        return Path.GetFullPath(Path.IsPathRooted(lib) ? lib : Path.Combine(venueDir, lib));
    }

    /// Le show ouvert au premier lancement : le démo dans la langue de
    /// l'interface, sinon en anglais ou en français ; à défaut, le premier
    /// .show.json par ordre alphabétique (null s'il n'y en a aucun).
    private static string? FirstLaunchShow(string dataDir)
    {
        // Tries the UI language first, then English, then French. A UI language of "en" or "fr" is
        // just checked twice.
        foreach (string l in new[] { Loc.Current, "en", "fr" })
        {
            string show = Path.Combine(dataDir, $"demo-{l}.show.json");
            if (File.Exists(show)) return show;
        }
        // Fallback is the first *.show.json by case-insensitive name; null when the folder has
        // none.
        return Directory.EnumerateFiles(dataDir, "*.show.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
    }

    // ── Patchothèque : gérer les fixtures du lieu courant ──────────────
    private void OnFixtureLibrary(object sender, RoutedEventArgs e)
    {
        // Needs a loaded patch. The window gets the venue's library folder and ReloadDefinitions
        // as the callback to run after it changes files.
        if (patch is null) return;
        if (libraryWindow is { IsLoaded: true }) { libraryWindow.Activate(); return; }
        libraryWindow = new FixtureLibraryWindow(LibraryDirFor(patch.Venue, VenueDir),
                                                 ReloadDefinitions) { Owner = this };
        libraryWindow.Closed += (_, _) => libraryWindow = null;
        LocUi.Localize(libraryWindow);
        libraryWindow.Show();
    }

    /// Recharge les définitions après un import/suppression : la patch du lieu,
    /// puis tout ce qui en dépend (blackout, classes de canaux, compilation, sim).
    public void ReloadDefinitions()
    {
        // Order matters: the library window and patch UI refresh first. The engine then receives
        // blackout-keep and channel classes rebuilt from the reloaded patch, and only then are
        // cues recompiled and the sim filters and view rebuilt. The engine calls are skipped when
        // no engine exists.
        if (patch is null || venuePath is null) return;
        libraryWindow?.Rescan();      // la fenêtre reflète le disque, fût-elle vide
        ReloadPatchUi();
        engine?.SetBlackoutKeep(patch.BuildBlackoutKeep());
        engine?.SetChannelClass(patch.BuildChannelClass(), patch.BuildFinePairs());
        Recompile();
        BuildSimFilters();
        RefreshSim();
    }

    /// <summary>
    /// True in any workspace, not only Light: it reads "some focus layout is active".
    /// </summary>
    private bool lightFocus => workspace != Workspace.None;

    /// Panneaux d'un mode : tous pour les modes perso, sinon la liste du mode.
    private string[] PanelsOf(Workspace ws) => IsCustom(ws)
        ? PanelTitles.Keys.ToArray() : WorkspacePanels[ws];

    // ColumnDefinition et RowDefinition n'ont pas d'accesseur de taille
    // commun : LenOf / MinOf / SetDef aiguillent sur les deux.
    private DefinitionBase[] FocusDefs => new DefinitionBase[]
    {
        LeftColDef, LeftSplitDef, RightSplitDef, RightColDef,
        CenterSplitDef, InspRowDef, LogSplitDef, LogRowDef,
        SimColDef, SimSplitDef, TimelineColDef,
        SceneRowDef, SceneSplitDef, CenterColDef, TopRowDef,
        LogColDef, AudioColSplitDef, AudioColDef,
        ClockColSplitDef, ClockColDef,
    };

    /// <summary>
    /// A new array on every access. Its order, like FocusDefs, must stay the same between
    /// EnterWorkspace and LeaveWorkspace, because the snapshot is restored by index.
    /// </summary>
    private UIElement[] FocusSplitters => new UIElement[]
    {
        LeftSplitter, RightSplitter, CenterSplitter,
        LogSplitter, SimSplitter, AudioColSplitter, ClockColSplitter,
    };

    private static GridLength LenOf(DefinitionBase d) =>
        d is ColumnDefinition c ? c.Width : ((RowDefinition)d).Height;

    private static double MinOf(DefinitionBase d) =>
        d is ColumnDefinition c ? c.MinWidth : ((RowDefinition)d).MinHeight;

    private static void SetDef(DefinitionBase d, GridLength len, double min)
    {
        if (d is ColumnDefinition c) { c.MinWidth = min; c.Width = len; }
        else if (d is RowDefinition r) { r.MinHeight = min; r.Height = len; }
    }

    // Le mode d'écran courant, tel que le nomment les boutons du bandeau.
    private string ScreenMode => workspace switch
    {
        Workspace.Light => "light",
        Workspace.Write => "write",
        Workspace.Custom1 => "custom1",
        Workspace.Custom2 => "custom2",
        _ => simpleMode ? "essential" : "all",
    };

    /// <summary>
    /// The button's Tag holds the mode name. Pressing the button of the custom mode already shown
    /// toggles its editing instead of reselecting it.
    /// </summary>
    private void OnModeButton(object sender, RoutedEventArgs e)
    {
        string mode = (string)((FrameworkElement)sender).Tag;
        if (mode == ScreenMode && IsCustom(workspace)) { SetCustomEditing(!customEditing); return; }
        SelectScreenMode(mode, remember: true);
    }

    private void ToggleScreenMode(string mode) => SelectScreenMode(ScreenMode == mode ? "all" : mode, remember: true); // un second appui revient au mode normal

    /// <summary>
    /// "essential" and "all" both map to Workspace.None and differ only by simpleMode; any unknown
    /// name behaves like "all".
    /// </summary>
    private void SelectScreenMode(string mode, bool remember)
    {
        var ws = mode switch { "light" => Workspace.Light, "write" => Workspace.Write, "custom1" => Workspace.Custom1, "custom2" => Workspace.Custom2, _ => Workspace.None };
        bool essential = mode == "essential";
        // Quitter la vue normale pour un mode : on mémorise d'abord sa disposition.
        if (remember && workspace == Workspace.None && ws != Workspace.None) SaveLayout();
        // Premier passage dans un mode perso encore sans disposition : on ouvre son réglage.
        bool editCustom = remember && IsCustom(ws) && ws != workspace && CustomLayoutOf(ws) is null;
        // When the target differs, the current workspace is left first. ApplyUiMode then runs on
        // the normal layout, and the new workspace snapshots that layout when entered. When the
        // target is the same, both SetWorkspace calls do nothing.
        if (ws != workspace) SetWorkspace(Workspace.None);
        if (essential != simpleMode) { simpleMode = essential; ApplyUiMode(); }
        SetWorkspace(ws);
        SyncModeButtons();
        // Persisted names differ from button names: essential is stored as "simple" and all as
        // "full"; other modes are stored unchanged.
        if (remember) { keySettings.UiMode = mode switch { "essential" => "simple", "all" => "full", _ => mode }; SaveSettings(); SaveLayout(); }
        // editCustom was computed before the switch from the old workspace and the missing custom
        // layout; editing opens only if the switch really landed in a custom mode.
        if (editCustom && IsCustom(workspace)) SetCustomEditing(true);
    }

    /// <summary>
    /// Exactly one of the six mode toggles ends up checked. The edit toggle and reset button show
    /// only in custom modes, and reset only while editing.
    /// </summary>
    private void SyncModeButtons()
    {
        string mode = ScreenMode;
        SimpleModeToggle.IsChecked = mode == "essential";
        LightFocusToggle.IsChecked = mode == "light";
        WriteToggle.IsChecked = mode == "write";
        AllToggle.IsChecked = mode == "all";
        Custom1Toggle.IsChecked = mode == "custom1";
        Custom2Toggle.IsChecked = mode == "custom2";
        CustomEditToggle.Visibility = IsCustom(workspace) ? Visibility.Visible : Visibility.Collapsed;
        CustomEditToggle.IsChecked = customEditing;
        CustomResetButton.Visibility = IsCustom(workspace) && customEditing ? Visibility.Visible : Visibility.Collapsed;
    }

    // Change de mode : quitte le mode courant puis entre dans le nouveau ;
    // le verrou évite les appels réentrants.
    private void SetWorkspace(Workspace ws)
    {
        // Requests for the current workspace return at once; the flag blocks reentrant calls until
        // leave and enter have both finished, even if one throws.
        if (workspaceSwitching || ws == workspace) return;
        workspaceSwitching = true;
        try
        {
            if (workspace != Workspace.None) LeaveWorkspace();
            if (ws != Workspace.None) EnterWorkspace(ws);
        }
        finally
        {
            workspaceSwitching = false;
        }
    }

    /// <summary>
    /// Unknown slot or panel names throw from the dictionary indexers.
    /// </summary>
    private void ShowPanelIn(string slot, string panel)
    {
        slotUi[slot].Body.Content = panelBodies[panel];
        slotUi[slot].Title.Text = PanelTitles[panel];
    }

    private void EnterWorkspace(Workspace ws)
    {
        // The snapshot is taken before anything changes. Since SetWorkspace leaves first, it
        // always captures the normal layout.
        var defs = FocusDefs;
        focusSaved = new FocusSnapshot(
            defs.Select(LenOf).ToArray(),
            defs.Select(MinOf).ToArray(),
            FocusSplitters.Select(s => s.Visibility).ToArray());
        workspace = ws;
        var allowed = PanelsOf(ws);
        // Every floating panel is hidden and recorded for LeaveWorkspace. Panels the mode uses
        // also lose their content, so the body can go into a slot: a WPF element has only one
        // parent.
        foreach (var (title, win) in floatingPanels)
        {
            if (allowed.Contains(title)) win.Content = null;
            win.Hide();
            focusHiddenFloats.Add(win);
        }
        // Everything is emptied and every splitter collapsed; each branch below then shows only
        // what its mode needs.
        foreach (var slot in slotUi.Values) slot.Body.Content = null;
        foreach (var split in FocusSplitters) split.Visibility = Visibility.Collapsed;

        var zero = new GridLength(0);
        // Light puts the sim beside the inspector at a 2:1 star ratio and zeroes all other columns
        // and rows.
        if (ws == Workspace.Light)
        {
            ShowPanelIn("SlotSim", "sim");
            ShowPanelIn("SlotTimeline", "inspector");
            foreach (var d in new DefinitionBase[] { LeftColDef, LeftSplitDef, RightSplitDef, RightColDef,
                CenterSplitDef, SceneRowDef, SceneSplitDef, InspRowDef, LogSplitDef, LogRowDef })
                SetDef(d, zero, 0);
            SetDef(SimColDef, new GridLength(2, GridUnitType.Star), PanSlewFastDeg);
            SetDef(SimSplitDef, new GridLength(6), 0);
            SetDef(TimelineColDef, new GridLength(1, GridUnitType.Star), 440);
            SimSplitter.Visibility = Visibility.Visible;
            StackInspector(true);
        }
        else if (ws == Workspace.Write)
        {
            ShowPanelIn("SlotLeft", "steps");
            ShowPanelIn("SlotSim", "timeline");
            ShowPanelIn("SlotTimeline", "sim");
            ShowPanelIn("SlotScene", "scene");
            ShowPanelIn("SlotRight", "lib");
            // Scènes à gauche, bibliothèque à droite.
            SetDef(LeftColDef, new GridLength(220), 140);
            SetDef(LeftSplitDef, new GridLength(6), 0);
            SetDef(RightSplitDef, new GridLength(6), 0);
            SetDef(RightColDef, new GridLength(230), 130);
            SetDef(SimColDef, new GridLength(3, GridUnitType.Star), PanSlewFastDeg);
            SetDef(SimSplitDef, new GridLength(6), 0);
            SetDef(TimelineColDef, new GridLength(1, GridUnitType.Star), TiltSlewFastDeg);
            SetDef(CenterSplitDef, new GridLength(6), 0);
            // Auto lets the scene row take its content's height, while the rows below it are
            // zeroed.
            SetDef(SceneRowDef, GridLength.Auto, 0);
            SetDef(SceneSplitDef, zero, 0);
            SetDef(InspRowDef, zero, 0);
            SetDef(LogSplitDef, zero, 0);
            SetDef(LogRowDef, zero, 0);
            LeftSplitter.Visibility = RightSplitter.Visibility =
                SimSplitter.Visibility = Visibility.Visible;
        }
        else if (IsCustom(ws))
            EnterCustomMode(ws);

        // SelectionChanged is hooked once for the window's life. BeginInvoke runs
        // RefreshFocusSteps after the selection change has been processed.
        if (!focusStepHooked)
        {
            focusStepHooked = true;
            StepList.SelectionChanged += (_, _) =>
                Dispatcher.BeginInvoke(RefreshFocusSteps);
        }
        RefreshFocusSteps();
        RefreshSim();
    }

    private void LeaveWorkspace()
    {
        // A custom mode is left before the grid sizes are restored from the snapshot, then the
        // snapshot is discarded.
        if (IsCustom(workspace)) LeaveCustomMode();
        if (focusSaved is { } saved)
        {
            var defs = FocusDefs;
            for (int i = 0; i < defs.Length; i++) SetDef(defs[i], saved.Lens[i], saved.Mins[i]);
            for (int i = 0; i < FocusSplitters.Length; i++) FocusSplitters[i].Visibility = saved.Splitters[i];
        }
        var panels = PanelsOf(workspace);                 // avant la remise à zéro
        focusSaved = null;
        workspace = Workspace.None;
        StackInspector(false);
        // Normal panel assignments are reapplied first. Floating panels of the left mode then get
        // back the bodies detached on entry, and every floating panel hidden on entry is shown
        // again.
        ApplyAssignments();
        foreach (var (title, win) in floatingPanels)
            if (panels.Contains(title)) win.Content = panelBodies[title];
        foreach (var win in focusHiddenFloats) win.Show();
        focusHiddenFloats.Clear();
        RefreshSim();
    }
}
