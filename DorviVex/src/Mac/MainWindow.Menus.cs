/*
 * Builds the window's menu bar and routes keyboard input while a show is edited or played. Every
 * menu entry made through Item records its label and action in menuIndex, so InvokeMenu can later
 * run an entry by name. Port entries look up their action in menuActions only when clicked.
 * RegisterPortedMenus fills that table and wires the helpers (venues, DMX tools, screens, lyres,
 * conduite, platform) to the window's panels through lambdas over session, so each helper reads
 * whichever show is open at call time. BuildMenus calls RegisterPortedMenus first because the
 * venue submenu comes from the manager it creates. EditorKeyDown offers a key to active conduite
 * playback first, drops held-key repeats, then handles save, wait release, undo and redo, go,
 * previous, blackout and pause.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
namespace DorviVex.Mac;

/// <summary>Fenêtre principale de DorviVex : plan 2D, 3D, liste des numéros, timeline.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Key handler for the editor. Its order of checks decides who owns a key: conduite playback,
    /// then the repeat filter, then Cmd/Ctrl+S, then text boxes, then wait release, then the show
    /// shortcuts.
    /// </summary>
    void EditorKeyDown(object? sender, KeyEventArgs e)
    {
        // held is a set of keys currently down. Add returns false when the key is already in it,
        // so a second KeyDown without a release counts as auto-repeat. The key is recorded before
        // the session check, so keys pressed while no show is open are tracked too.
        var repeat = !held.Add(e.Key);
        if (session == null) return;
        // Playback actif (accueil « Activer la Conduite ») : les touches passent d'abord à la conduite.
        if (session != null && conduite is { ShowtimeActive: true } && e.Source is not TextBox && conduite.ForwardKey(e, repeat)) return;
        // Touche d'action maintenue : la répétition automatique ne relance pas la commande.
        bool repeatKey = repeat && e.Source is not TextBox
                         && e.Key is Key.Back or Key.Enter or Key.Space or Key.N or Key.P;
        if (repeatKey) { e.Handled = true; return; }
        // Save is checked before the TextBox test, so Cmd+S (Meta) or Ctrl+S saves even while a
        // text field has focus; with Shift it is « Enregistrer sous… ».
        if (e.Key == Key.S && (e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control)))
        { if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) _ = SaveShowAs(); else SaveShow(); e.Handled = true; return; }
        if (e.Source is TextBox) return;                          // ne pas voler les touches à la saisie
        var engine = session!.Engine;
        // A key bound to a pending wait is consumed here, before the switch, so it releases the
        // wait instead of also triggering Go or blackout.
        if (Conduct.ReleaseWaitKey(engine, e.Key)) { e.Handled = true; return; }   // libérer une attente au clavier
        // Annuler (Cmd/Ctrl+Z) et Rétablir (Cmd/Ctrl+Y ou Cmd/Ctrl+Maj+Z) ; une zone de texte garde les siennes.
        if (e.Key == Key.Z && e.KeyModifiers == Cmd) { DoUndo(); e.Handled = true; return; }
        if (e.Key == Key.Y && e.KeyModifiers == Cmd || e.Key == Key.Z && e.KeyModifiers == (Cmd | KeyModifiers.Shift)) { DoRedo(); e.Handled = true; return; }
        // The show keys take no Ctrl/Cmd: Ctrl+N and Ctrl+P are the menus' gestures.
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0) return;
        switch (e.Key)
        {
            case Key.Enter or Key.Space: EditorGo(); break;
            case Key.Back: session.Previous(); break;
            case Key.N: engine.Blackout = !engine.Blackout; break;
            // Passing the current Paused flag toggles playback. When paused, Paused is true and
            // play resumes. When playing, it is false and the timeline pauses.
            case Key.P: SetTimelinePlaying(engine.Snapshot().Paused); break;
            // Unlisted keys return with Handled still false, so other handlers still receive them.
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Menu shortcut modifier: Command on macOS, Control on Linux and Windows. Each gesture built
    /// below keeps the platform's usual shortcut.
    /// </summary>
    private static KeyModifiers Cmd => OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

    // === Barre de menus native macOS (NativeMenu) ===

    /// <summary>Entrée de menu ; avec une action, le clic l'exécute et l'action est enregistrée dans menuIndex.</summary>
    NativeMenuItem Item(string header, Action? act, KeyGesture? key = null)
    {
        // The gesture is only the shortcut shown on the entry; the click handler below runs the
        // action.
        var item = new NativeMenuItem(header) { Gesture = key };
        if (act != null)
        {
            item.Click += (_, _) => act();
            // Indexing by the translated label lets InvokeMenu reach the entry. A second entry
            // with the same label replaces the first one's action. Entries without an action are
            // never indexed.
            menuIndex[header] = act;
        }
        return item;
    }

    /// <summary>Exécute l'entrée de menu dont le libellé correspond (traduit, avec ou sans « … », sans casse,
    /// puis par préfixe) ; faux si aucune ne correspond.</summary>
    public bool InvokeMenu(string header)
    {
        // Trace for "Prompteur": first try its translated form with "…". If that differs from the
        // raw text and is indexed, it wins. Otherwise try the plain translation, then the
        // raw-or-translated text plus "…".
        var resolved = false;
        if (!header.EndsWith('…'))
        {
            var dotted = Loc.T(header + "…");
            // The inequality rejects the case where the translation returned its input unchanged.
            // That case falls through to the plain-header attempts.
            if (dotted != header + "…" && menuIndex.ContainsKey(dotted)) { header = dotted; resolved = true; }
        }
        if (!resolved)
        {
            var translated = Loc.T(header);
            if (translated != header && menuIndex.ContainsKey(translated)) header = translated;
            else if (menuIndex.ContainsKey(translated + "…")) header = translated + "…";
        }
        // Three passes from strict to loose: exact label ignoring case, then the same ignoring
        // trailing "…", then the first indexed key that starts with the header. With the prefix
        // pass, a short header such as "Ex" runs whichever matching key the index enumerates
        // first.
        var key = menuIndex.Keys.FirstOrDefault(k => k.Equals(header, StringComparison.OrdinalIgnoreCase))
                  ?? menuIndex.Keys.FirstOrDefault(k => k.TrimEnd('…').Equals(header.TrimEnd('…'), StringComparison.OrdinalIgnoreCase))
                  ?? menuIndex.Keys.FirstOrDefault(k => k.StartsWith(header, StringComparison.OrdinalIgnoreCase));
        if (key == null) return false;
        menuIndex[key]();
        return true;
    }

    /// <summary>Entrée de menu dont l'action est enregistrée par <see cref="RegisterPortedMenus"/> ; tant qu'elle
    /// ne l'est pas, le clic l'explique au lieu de rester muet.</summary>
    NativeMenuItem Port(string header) => Item(header, () =>
    {
        // The lookup happens at click time, so an action registered after the menu item was built
        // is still found. The header is already translated here, which matches the keys used in
        // RegisterPortedMenus.
        if (menuActions.TryGetValue(header, out var act)) act();
        else MacDialogs.Info(this, Loc.T("« {0} » n'est pas encore disponible sur Mac.", header.TrimEnd('…')));
    });

    /// <summary>Construit la barre de menus (Fichier, Salle, DMX, Panneaux, Langue, « ? ») ; les entrées
    /// branchées par <see cref="RegisterPortedMenus"/> sont des entrées <see cref="Port"/>.</summary>
    void BuildMenus(DockPanel root)
    {
        // Must run first. It creates venues, used for the venue submenu below, and fills
        // menuActions for all Port entries.
        RegisterPortedMenus();
        var file = new NativeMenu();
        file.Items.Add(Item(Loc.T("Nouveau show…"), () => OnFileNew(), new KeyGesture(Key.N, Cmd)));
        file.Items.Add(Item(Loc.T("Ouvrir un show…"), () => OnFileOpen(), new KeyGesture(Key.O, Cmd)));
        // recentMenu is attached while still empty. BuildRecentMenu at the end of this method
        // fills it.
        file.Items.Add(new NativeMenuItem(Loc.T("Shows récents")) { Menu = recentMenu });
        file.Items.Add(Item(Loc.T("Enregistrer"), SaveShow, new KeyGesture(Key.S, Cmd)));
        file.Items.Add(Item(Loc.T("Enregistrer sous…"), () => SaveShowAs(), new KeyGesture(Key.S, Cmd | KeyModifiers.Shift)));
        file.Items.Add(new NativeMenuItemSeparator());
        file.Items.Add(Port(Loc.T("Télécommande (touches GO)…")));
        file.Items.Add(Port(Loc.T("Prompteur…")));
        file.Items.Add(Item(Loc.T("Ouvrir le dossier des médias du show"), OpenMediaDir));
        file.Items.Add(new NativeMenuItemSeparator());
        file.Items.Add(Item(Loc.T("Exporter ce spectacle (zip)…"), () => OnExportShow()));
        file.Items.Add(Item(Loc.T("Importer un projet (zip)…"), () => OnImportShow()));
        file.Items.Add(new NativeMenuItemSeparator());
        file.Items.Add(Port(Loc.T("Créer un show avec une IA…")));
        file.Items.Add(Item(Loc.T("Assistant IA (régler la scène)…"), OpenAssistant));
        file.Items.Add(Item(Loc.T("Connecter une IA (MCP)…"), OpenMcp));
        file.Items.Add(Port(Loc.T("Stream DMX par une IA…")));
        file.Items.Add(Port(Loc.T("Exporter pour un player autonome…")));
        file.Items.Add(Item(Loc.T("Importer un show ppshow…"), () => OnImportPpshow()));

        var venue = new NativeMenu();
        venue.Items.Add(Item(Loc.T("Connexions DMX…"), () => OnConnections()));
        venue.Items.Add(Port(Loc.T("Contrôles manuels…")));
        venue.Items.Add(Item(Loc.T("Poursuite (tablettes)…"), OpenPoursuite));
        venue.Items.Add(new NativeMenuItemSeparator());
        venue.Items.Add(Port(Loc.T("Fixtures, adresses, positions…")));
        venue.Items.Add(Port(Loc.T("Bibliothèque de projecteurs…")));
        venue.Items.Add(Port(Loc.T("Écrans…")));
        // Checkbox state starts from the saved settings value.
        var ppvpItem = new NativeMenuItem(Loc.T("Vidéos jouées par PPVideoPlayer"))
        { ToggleType = NativeMenuItemToggleType.CheckBox, IsChecked = settings.ExternalVideoPlayer };
        ppvpItem.Click += (_, _) => TogglePpvp();
        // The index entry is added on every OS, even where the checkbox is not placed in the menu,
        // so InvokeMenu can still toggle it by name.
        menuIndex[Loc.T("Vidéos jouées par PPVideoPlayer")] = TogglePpvp;
        if (!HostOs.IsLinux) venue.Items.Add(ppvpItem);        // pas sur Linux
        venue.Items.Add(Port(Loc.T("Robots…")));
        venue.Items.Add(Port(Loc.T("Prises connectées…")));
        venue.Items.Add(Port(Loc.T("Masques LED…")));
        venue.Items.Add(Port(Loc.T("Afficheurs backstage…")));
        venue.Items.Add(new NativeMenuItemSeparator());
        venue.Items.Add(Port(Loc.T("Calibrer…")));
        venue.Items.Add(Port(Loc.T("Trajectoires") + "…"));
        venue.Items.Add(Item(Loc.T("Importer les calibrations (lyrescal.ini)…"), () => ImportLyrescal()));
        venue.Items.Add(Item(Loc.T("Exporter les calibrations…"), () => ExportLyrescal()));
        venue.Items.Add(new NativeMenuItemSeparator());
        // The submenu comes from the VenueManager created in RegisterPortedMenus. Calling
        // BuildMenus without that step would leave venues unset here.
        venue.Items.Add(new NativeMenuItem(Loc.T("Changer de salle")) { Menu = venues.VenueSubmenu() });
        venue.Items.Add(Port(Loc.T("Renommer la salle…")));
        venue.Items.Add(Port(Loc.T("Dupliquer la salle…")));
        venue.Items.Add(Port(Loc.T("Supprimer la salle…")));

        var dmxMenu = new NativeMenu();
        dmxMenu.Items.Add(Port(Loc.T("Valeurs DMX…")));
        dmxMenu.Items.Add(Port(Loc.T("Potentiomètres DMX…")));
        dmxMenu.Items.Add(Port(Loc.T("Mode visualiseur (Art-Net / sACN reçu)…")));
        dmxMenu.Items.Add(new NativeMenuItemSeparator());
        dmxMenu.Items.Add(Port(Loc.T("Son-lumière et tempo…")));
        dmxMenu.Items.Add(Port(Loc.T("Timecode (LTC / MTC)…")));
        dmxMenu.Items.Add(Port(Loc.T("Contrôleurs MIDI…")));
        dmxMenu.Items.Add(Item(Loc.T("Télécommande web…"), () => OnRemote()));
        dmxMenu.Items.Add(Item(Loc.T("Télécommande OSC…"), () => OnOscRemote()));

        BuildLangMenu();
        var help = new NativeMenu();
        help.Items.Add(Port(Loc.T("Aide…")));
        help.Items.Add(Port(Loc.T("Manuel d'utilisation (PDF)…")));
        help.Items.Add(new NativeMenuItemSeparator());
        help.Items.Add(Port(Loc.T("Bienvenue et premiers pas…")));
        help.Items.Add(Port(Loc.T("Liste des premiers pas…")));
        help.Items.Add(Port(Loc.T("Rechercher les mises à jour…")));
        var statsItem = new NativeMenuItem(Loc.T("Statistiques anonymes d'utilisation"))
        { ToggleType = NativeMenuItemToggleType.CheckBox, IsChecked = settings.UsageStats };
        // The handler reads the item's checked state; MacUsage stores it in the usage-stats
        // setting, saves it and starts or stops the sending.
        statsItem.Click += (_, _) => usage.SetEnabled(statsItem.IsChecked == true);
        help.Items.Add(statsItem);
        var simpleItem = new NativeMenuItem(Loc.T("Mode simple"))
        { ToggleType = NativeMenuItemToggleType.CheckBox, IsChecked = MacUiMode.Simple };
        simpleItem.Click += (_, _) => ToggleSimple();
        // As with the earlier checkbox, only the index entry is added by hand. Item is not used
        // because the entry needs a checkbox toggle.
        menuIndex[Loc.T("Mode simple")] = ToggleSimple;
        help.Items.Add(simpleItem);
        help.Items.Add(Port(Loc.T("À propos de DorviVex…")));

        var bar = new NativeMenu();
        bar.Items.Add(new NativeMenuItem(Loc.T("Fichier")) { Menu = file });
        bar.Items.Add(new NativeMenuItem(Loc.T("Salle")) { Menu = venue });
        bar.Items.Add(new NativeMenuItem("DMX") { Menu = dmxMenu });
        bar.Items.Add(new NativeMenuItem(Loc.T("Panneaux")) { Menu = PanelsMenu() });
        // If "Langue" already translates to "Language", only that word is shown. Otherwise the
        // label becomes "translation / Language", so the menu stays findable from any UI language.
        bar.Items.Add(new NativeMenuItem(Loc.T("Langue") == "Language" ? "Language" : $"{Loc.T("Langue")} / Language") { Menu = langMenu });
        bar.Items.Add(new NativeMenuItem("?") { Menu = help });
        NativeMenu.SetMenu(this, bar);                       // menu global macOS (barre en haut de l'écran)
        if (!OperatingSystem.IsMacOS())
        {
            // Linux/Windows : les NativeMenu s'affichent dans la fenêtre (NativeMenu.SetMenu ignoré). On garde un
            // NativeMenuBar dans la disposition, au-dessus du contenu — sans lui les menus sont inaccessibles.
            var nativeBar = new NativeMenuBar();
            DockPanel.SetDock(nativeBar, Dock.Top);
            // Inserting at index 0 makes the bar the first docked child. It takes the full top
            // edge above everything docked later.
            root.Children.Insert(0, nativeBar);
        }
        BuildRecentMenu();
    }

    /// <summary>Enregistre les actions des entrées <see cref="Port"/> et branche les outils (salles, DMX, écrans,
    /// lyres, conduite, plateforme) sur les panneaux de la fenêtre.</summary>
    void RegisterPortedMenus()
    {
        // The manager receives a session getter rather than the session itself, so it always acts
        // on the show that is currently open.
        venues = new VenueManager(this, () => session, Adopt, VenueEdited,
            settings.RoutesFor, msg => status.Text = msg);
        menuActions[Loc.T("Fixtures, adresses, positions…")] = venues.OpenEditor;
        menuActions[Loc.T("Bibliothèque de projecteurs…")] = venues.OpenLibrary;
        // These calls return a value that is discarded, so each entry fits the Action signature of
        // menuActions and returns immediately.
        menuActions[Loc.T("Renommer la salle…")] = () => _ = venues.RenameVenue();
        menuActions[Loc.T("Dupliquer la salle…")] = () => _ = venues.DuplicateVenue();
        menuActions[Loc.T("Supprimer la salle…")] = () => _ = venues.DeleteVenue();
        starter.VenueWizard = (owner, dir) => VenueWizard.Run(owner, dir, session?.LibraryDir);
        menuActions[Loc.T("Créer un show avec une IA…")] = starter.OpenAiShow;
        // The main-screen topic is swapped for the welcome topic. Help opened from the main view
        // therefore lands on the getting-started page.
        menuActions[Loc.T("Aide…")] = () => { var t = MacHelp.TopicFor(this); MacHelp.Open(t == "ecran-principal" ? "bienvenue" : t); };
        menuActions[Loc.T("Manuel d'utilisation (PDF)…")] = () => MacHelp.OpenPdf(this);
        menuActions[Loc.T("Bienvenue et premiers pas…")] = () => starter.OpenWelcome();
        menuActions[Loc.T("Liste des premiers pas…")] = starter.OpenFirstSteps;
        menuActions[Loc.T("Rechercher les mises à jour…")] = () => starter.Updates.CheckNow(this);
        menuActions[Loc.T("À propos de DorviVex…")] = () => new AboutWindow().ShowDialog(this);
        // The lambdas give the DMX tools live access to the selected step index and the scene
        // selection. They also receive a status sink and refresh callbacks for the scene panel,
        // title and steps.
        dmxMenu = new DmxMenu(this, () => session, () => steps.SelectedIndex, () => scenePanel.Selected(),
            msg => status.Text = msg, () => { scenePanel.Refresh(); UpdateTitle(); }, RefreshSteps);
        // Without an open show these two entries do nothing; no dialog opens.
        menuActions[Loc.T("Valeurs DMX…")] = () => { if (session != null) dmxMenu.Tools.OpenMonitor(this); };
        menuActions[Loc.T("Potentiomètres DMX…")] = () => { if (session != null) dmxMenu.Tools.OpenFaders(this, 0, 0); };
        menuActions[Loc.T("Mode visualiseur (Art-Net / sACN reçu)…")] = dmxMenu.OpenVisualizer;
        menuActions[Loc.T("Contrôles manuels…")] = dmxMenu.OpenManual;
        menuActions[Loc.T("Exporter pour un player autonome…")] = () => _ = dmxMenu.OpenPlayerExport();
        menuActions[Loc.T("Stream DMX par une IA…")] = dmxMenu.OpenAiStream;
        scenePanel.OpenPalettes = dmxMenu.OpenPalettes;
        // Returns null when no show is open. Otherwise it builds fresh hooks from the DMX tools on
        // each call.
        remote.Dmx = () => session == null ? null : dmxMenu.Tools.MakeHooks();
        // One ScreenSim instance is shared by the 2D plan and the 3D view, so both draw the same
        // screen state.
        screenSim = new ScreenSim(() => session);
        plan.Screens = screenSim;
        view3d.Screens = screenSim;
        menuActions[Loc.T("Écrans…")] = () => OpenDeviceEditor(() => new ScreensEditorWindow(() => session));
        menuActions[Loc.T("Robots…")] = () => OpenDeviceEditor(() => new RobotsWindow(() => session));
        menuActions[Loc.T("Prises connectées…")] = () => OpenDeviceEditor(() => new PlugsWindow(() => session));
        menuActions[Loc.T("Masques LED…")] = () => OpenDeviceEditor(() => new MasksWindow(() => session));
        lyres = new MacLyres(this, () => session, () => steps.SelectedIndex,
            msg => status.Text = msg,
            () => { scenePanel.Refresh(); UpdateTitle(); timeline.View.InvalidateMeasure(); timeline.View.InvalidateVisual(); plan.InvalidateVisual(); });
        timeline.OpenTrajectory = it => lyres.OpenTrajectoryOf(it);
        // Effect editing from the timeline or the library first closes any open lyres editor.
        timeline.BeforeEffectEdit = lyres.CloseEditor;
        lyres.KeyZoneShown = z => plan.SetZone(z);
        lyres.EndEffectMode = () => session?.EndEffectEdit(steps.SelectedIndex);
        library.BeforeEffectEdit = lyres.CloseEditor;
        scenePanel.Calibrate = () => lyres.Calibrate(LyreTargets());
        scenePanel.EndTrajectoryEdit = lyres.CloseEditor;
        scenePanel.ImportLyrescal = () => lyres.ImportCalibrations(ppshow: true);
        // Menu de la sélection sur le plan et la 3D.
        scenePanel.AttachSelectionMenu(plan);
        scenePanel.AttachSelectionMenu(view3d);
        menuActions[Loc.T("Calibrer…")] = () => lyres.Calibrate(LyreTargets());
        menuActions[Loc.T("Trajectoires") + "…"] = OpenTrajectories;
        // dmxMenu is used with null checks here. The host only needs it when the manual panel is
        // asked for.
        conduite = new ConduiteHost(this, () => session)
        {
            Status = msg => status.Text = msg,
            OpenManual = _ => dmxMenu?.OpenManual(),
            HasManual = HasManualFixtures,
        };
        menuActions[Loc.T("Télécommande (touches GO)…")] = () => conduite.OpenKeys();
        menuActions[Loc.T("Prompteur…")] = conduite.OpenPrompter;
        menuActions[Loc.T("Afficheurs backstage…")] = conduite.OpenMonitors;
        // No menu item exists for this entry. It can be reached only through InvokeMenu, for
        // example InvokeMenu("Mode show").
        menuIndex[Loc.T("Mode show")] = conduite.OpenConductor;        // pas d'entrée de menu : raccourci déclaratif
        // Platform commands are executed through the remote. LiveOn reports the live toggle as on
        // only when its checked state is true.
        platform = new MacPlatform(() => session, m => remote.Execute(m)) { LiveOn = () => liveToggle.IsChecked == true };
        timeline.ShowtimeActive = () => Showtime;
        timeline.EditWaitLineDialog = platform.EditWaitLine;
        timeline.LineWaitText = platform.LineWaitText;
        remote.Tap = platform.TapTempo;
        // Remote Live flips the window's toggle and then applies it, so the UI and the output stay
        // in step.
        remote.Live = () => { liveToggle.IsChecked = liveToggle.IsChecked != true; ApplyLive(); };
        // BPM is 0 when no tempo source is set. Otherwise it is rounded to one decimal, e.g.
        // 119.96 becomes 120.0.
        remote.Bpm = () => string.IsNullOrEmpty(platform.Tempo.Source) ? 0d : Math.Round(platform.Tempo.Bpm, 1);
        // MIDI starts only once the window has opened, not while the menus are being built.
        Opened += (_, _) => platform.StartMidi();
        menuActions[Loc.T("Son-lumière et tempo…")] = () => platform.OpenSoundToLight(this);
        menuActions[Loc.T("Timecode (LTC / MTC)…")] = () =>
        {
            // Without an open show, timecode only reports a status message.
            if (session == null) { status.Text = Loc.T("Ouvrez d'abord un show."); return; }
            platform.OpenTimecode(this);
        };
        menuActions[Loc.T("Contrôleurs MIDI…")] = () => platform.OpenMidi(this);
        ShowSession.LineWaitStatus = _ => platform.SpeechStatus();
        PrompterVoiceHost.Backend = new MacVoiceBackend();
        // The platform's saved microphone wins when set. Otherwise the conduite keys keep their
        // own.
        conduite.Keys.SpeechMic = platform.Settings.SpeechMic ?? conduite.Keys.SpeechMic;
        // These two handlers keep the microphone choice in both settings stores. A change on
        // either side is written to and saved in the other store.
        ConduiteSettings.MicChanged = m => { platform.Settings.SpeechMic = m; platform.Settings.Save(); };
        MacPlatform.MicChanged = m => { conduite.Keys.SpeechMic = m; conduite.Keys.Save(); };
        // Sortie uDMX par libusb sur macOS et Linux.
        if (OperatingSystem.IsMacOS() || HostOs.IsLinux)
            DorviVex.Core.RoutedOutput.UdmxFactory = addr => new UdmxOutput(addr);
    }

    // Entrées du menu Fichier / Salle / DMX : chacune lance la tâche correspondante sans l'attendre.
    void OnFileNew() => _ = NewShow();
    void OnFileOpen() => _ = PickShow();
    void OnExportShow() => _ = ExportProject();
    void OnImportShow() => _ = ImportProject();
    void OnImportPpshow() => _ = ImportPpshow();
    void OnConnections() => _ = EditConnections();
    void ImportLyrescal() => _ = ImportCalibrations();
    void ExportLyrescal() => _ = ExportCalibrations();

    /// <summary>Télécommandes : une seule fenêtre règle l'OSC et la télécommande web, modale sur la fenêtre principale.</summary>
    void OnRemote() => _ = new RemoteWindow(settings, remote).ShowDialog(this);
    void OnOscRemote() => OnRemote();

    /// <summary>Vidéos jouées par PPVideoPlayer (jamais sur Linux) : le réglage est enregistré et suivi par la sortie vidéo.</summary>
    void TogglePpvp()
    {
        settings.ExternalVideoPlayer = !settings.ExternalVideoPlayer;
        settings.Save();
        MacVideoSink.UseExternal = settings.ExternalVideoPlayer && !HostOs.IsLinux;
    }

    /// <summary>Mode simple : bascule et enregistre le réglage (les boutons de mode suivent par MacUiMode.Changed).</summary>
    void ToggleSimple() => MacUiMode.Set(!MacUiMode.Simple);

    /// <summary>Dossier de données du show ouvert, sinon celui de l'utilisateur.</summary>
    string DataDirNow => session?.DataDir ?? UserData.Dir;
}
