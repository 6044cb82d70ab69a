/*
 * Builds the editor's main window entirely in code. Fields hold the controls; the constructor
 * creates the side panels and wires them to each other through lambdas that read the shared
 * session and the scene panel's target step, so every panel always sees the show that is currently
 * open. It then lays out the toolbar, scene list, transport, stage view, side tabs and timeline,
 * loads a show and starts the 33 ms tick timer. Those lambdas read fields such as scenePanel and
 * timeline when they run, not when they are created, so they must not run before those fields are
 * assigned. Command-line switches either adjust startup or schedule automated checks on one-shot
 * timers that fire after the show has loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorviVex.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DorviVex.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// 2D stage plan; its selection, drag, aim and zone events are forwarded to scenePanel in the
    /// constructor.
    /// </summary>
    readonly PlanView plan = new();
    /// <summary>
    /// Hidden when built (IsVisible = false); a click calls ToggleRobotsArmed.
    /// </summary>
    ToggleButton robotsArm = new() { Margin = new Thickness(4, 0) };
    /// <summary>
    /// Starts hidden while planButton starts checked, so the plan is the first view shown;
    /// ShowView3D switches between them.
    /// </summary>
    readonly StageView3D view3d = new() { IsVisible = false };
    ToggleButton planButton = new() { Margin = new Thickness(4, 0), IsChecked = true };
    ToggleButton view3dButton = new() { Margin = new Thickness(4, 0, 12, 0) };
    /// <summary>
    /// Scene-name editor; it commits through RenameSelectedStep when it loses focus or when Enter
    /// is pressed.
    /// </summary>
    readonly TextBox renameBox = new();
    /// <summary>
    /// Scene list; selecting a row activates that scene through ActivateAsync.
    /// </summary>
    readonly ListBox steps = new() { MinWidth = 240 };
    readonly TextBlock status = new() { Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165)), Margin = new Thickness(10, 4), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    readonly TextBlock title = new() { FontSize = 18, FontWeight = FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(12, 0) };
    /// <summary>
    /// 33 ms between ticks gives about 30 calls to Tick per second (1000 / 33 ≈ 30.3).
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    readonly TextBlock nowName = new() { FontSize = 26, FontWeight = FontWeight.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TextBlock nextName = new() { FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165)), TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TextBlock clockLine = new() { FontFamily = new FontFamily("Menlo, Consolas, monospace"), FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165)), Margin = new Thickness(0, 4, 0, 0) };
    readonly TextBlock stateText = new() { FontSize = 14, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) };
    readonly ProgressBar progress = new() { Height = 6, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 6, 0, 0) };
    readonly ToggleButton blackout = new() { Margin = new Thickness(4, 0) };
    /// <summary>
    /// Starts checked; a click goes to ToggleLive.
    /// </summary>
    readonly ToggleButton liveToggle = new() { Content = " LIVE ", IsChecked = true, Margin = new Thickness(4, 0), FontWeight = FontWeight.SemiBold };
    readonly ToggleButton pause = new() { Margin = new Thickness(4, 0) };
    /// <summary>
    /// Both sliders run from 0 to 100, while settings keep the gain from 0 to 1, so the constructor
    /// multiplies by 100 on load and divides by 100 on save.
    /// </summary>
    readonly Slider volume = new() { Minimum = 0, Maximum = 100, Width = 80, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0) };
    readonly Slider volumeRight = new() { Minimum = 0, Maximum = 100, Width = 80, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
    readonly CheckBox volumeLink = new() { Content = Loc.T("Liés"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(2, 0, 10, 0), MinWidth = 0 };
    /// <summary>
    /// Starts at -1, below any valid list index.
    /// </summary>
    int shownStep = -1;
    /// <summary>
    /// Loaded as a field initializer, so the settings already exist when the constructor body reads
    /// LastShow to detect a first start.
    /// </summary>
    readonly MacSettings settings = MacSettings.Load();
    readonly MacUsage usage;
    readonly MacMcp mcp;
    readonly MacPoursuite poursuite;
    readonly MacRemote remote;
    readonly MacRecovery recovery;
    /// <summary>
    /// Starter-maison sur la scène ouverte : invite d'action, bandeau
    /// de progression, texte TTS généré en arrière-plan. Cartes
    /// éditables (titre/texte) synchronisées à l'ouverture et après les
    /// opérations de scène.
    /// </summary>
    readonly MacStarter starter;
    /// <summary>Missing-step navigation requested before the steps have loaded (auto-open or --go): executed once at load.</summary>
    int pendingGoStep = -1;
    readonly ScenePanel scenePanel;
    readonly TimelineBar timeline;
    readonly LibraryPanel library;
    readonly LogPanel logPanel;
    /// <summary>Floatable dock slots (JUCE CustomLayout): each block lives
    /// in a DockPanel; the triple dot turns a slot into a separate window, another
    /// triple dot brings it back to its anchor.</summary>
    readonly Dictionary<string, FloatSlot> floats = new();
    /// <summary>
    /// Same 320 as the timeline row in the work grid ("*,6,320").
    /// </summary>
    double timelineHeight = 320;
    /// <summary>
    /// Keys currently held down; cleared on Deactivated so a key released while another window has
    /// focus does not stay marked as held.
    /// </summary>
    readonly HashSet<Key> held = new();
    /// <summary>
    /// Two equal star columns with a 6-pixel column between them for topSplit.
    /// </summary>
    readonly Grid topRow = new() { ColumnDefinitions = new ColumnDefinitions("*,6,*") };
    readonly GridSplitter topSplit = new() { Background = new SolidColorBrush(Color.FromRgb(58, 58, 69)), ResizeDirection = GridResizeDirection.Columns };
    readonly DockPanel inspectorHost = new(), propsHost = new(), bandStack = new();
    double inspectorHeight = 300;
    readonly NativeMenu recentMenu = new(), langMenu = new();
    readonly Dictionary<string, Action> menuActions = new();
    /// <summary>
    /// Compares with OrdinalIgnoreCase, so lookups here ignore letter case, unlike menuActions.
    /// </summary>
    readonly Dictionary<string, Action> menuIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Screen-division mode: all|log|timeline.</summary>
    string screenMode = "all";
    readonly DockPanel modeHost = new();
    readonly Grid modeGrid = new();
    readonly Dictionary<string, ModeSlot> modeSlots = new();
    readonly Dictionary<string, ToggleButton> modeButtons = new();
    readonly Dictionary<string, Window> customFloats = new();
    /// <summary>Panels reachable as tabs of the side region (Scène / Bibliothèque / Journal).</summary>
    readonly List<TabItem> sideTabs = new();
    /// <summary>Bouton GO du pilote-automatique : pulse sur GO et sur
    /// F5/Espace. Centre de la homepage « démo au premier lancement ».</summary>
    Button goButton = null!;
    /// <summary>Device editors: one per interface type, relaunched on demand.</summary>
    readonly Dictionary<Type, Window> deviceEditors = new();
    /// <summary>True when the file load at window opening succeeded.</summary>
    bool initialLoad;
    /// <summary>Performance monitoring (panel FPS + log CPU lines).</summary>
    long perfGc0 = GC.CollectionCount(0), perfGc1 = GC.CollectionCount(1), perfGc2 = GC.CollectionCount(2);
    /// <summary>
    /// Start empty, so the first computed text always counts as a change.
    /// </summary>
    string lastCpuText = "";
    string lastRateText = "";

    /// <summary>
    /// Builds the whole UI, then reads args: the first argument that does not start with "--" is
    /// taken as the show file, and the rest are switches.
    /// </summary>
    public MainWindow(string[] args)
    {
        Title = "DorviVex";
        Width = 1280;
        Height = 800;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));

        // The first launch has no anything: adopt the essentials mode BEFORE
        // anything is built so the interface mounts in that mode.
        bool firstStart = settings.LastShow == null;
        // firstStart is true only when the settings hold no LastShow, and it has to be known
        // before any panel is created.
        MacUiMode.Init(firstStart);
        MacHelp.Hook();
        MacStarter.LogLicence();
        // starter receives getters instead of values: session, target step and footprint state are
        // read each time it needs them, and ConfirmDiscard/OpenShow let it open a show through the
        // same path as the rest of the window.
        starter = new MacStarter(this, firstStart, () => session!,
            () => scenePanel.TargetStepIndex, ConfirmDiscard, OpenShow,
            ShowView3D, () => scenePanel.FootprintsActive,
            name => scenePanel.ToggleFootprints(name));
        // The flag is true when "--no-recovery" is among the arguments; the Closed handler below
        // clears the cue log this object keeps.
        recovery = new MacRecovery(() => session, args.Contains("--no-recovery"));
        // The third callback retargets the timeline track to whatever step target the scene panel
        // reports at the moment it fires.
        scenePanel = new ScenePanel(() => session!, () => scenePanel.TargetStepIndex,
            _ => timeline.SetTrackTarget(scenePanel.CurrentStepTarget()));
        // A step IS the selection of its effect block: pick Footprint or
        // 3D aim in the Scène panel and the matching plan/3D mode takes
        // over (Plan toggle button), both ways.
        scenePanel.ToolChanged += tool =>
        {
            // Only turns a view button on; choosing a tool never turns either button off.
            if (tool is PlanView.Tool.Footprint or PlanView.Tool.Aim
                && planButton.IsChecked == false)
                planButton.IsChecked = true;
            if (tool == PlanView.Tool.Aim3D && view3dButton.IsChecked == false)
                view3dButton.IsChecked = true;
        };
        // The second callback starts the timeline player from the given block id; with no player
        // the ?. makes it do nothing.
        timeline = new TimelineBar(() => session!,
            id => TimelinePlayer?.StartFromBlock(id));
        // The third argument builds a five-string row whose first entry is the elapsed time: with
        // lane "smb" it is the SMB cue time (0 when that is null), otherwise watch's elapsed
        // seconds; for example, 75.5 seconds is passed to TimeFormat.Elapsed. The four empty
        // strings are filled from the scene panel.
        library = new LibraryPanel(() => session!,
            () => scenePanel.TargetStepIndex, () => new[]
            {
                // Unit of the seconds the led journals use (Preferences).
                TimeFormat.Elapsed(MacPreferences.CurrentLane == "smb"
                    ? ConsoleLogLines.SmbCueNow() ?? 0 : watch.Elapsed.TotalSeconds),
                "", "", "", "" // overridden by the scene panel values
            }, SelectStep, CreateNamedElement)
        {
            // After a library edit the timeline is redrawn first, then the scene panel is told of
            // the external change and the silence test is invalidated; any mode other than "all"
            // goes back to "all" because that is the only mode that shows the timeline.
            TimelineChanged = () =>
            {
                timeline.Refresh();
                scenePanel.AfterExternalChange();
                SilenceTest.Invalidate();
                if (screenMode != "all")
                    SetScreenMode("all"); // the timeline slot is hidden: back to normal view
            },
            AddToTimeline = async n =>
            {
                // -1 means no target step, and then nothing is imported.
                int step = scenePanel.TargetStepIndex;
                if (step < 0)
                    return;
                // The session is marked dirty only after the import completes, then the timeline
                // is redrawn and the step player is ensured so the new cue can play.
                await LibraryImporter.ImportToStepAsync(session!, step, n);
                session!.Dirty = true;
                timeline.Refresh();
                // Cues / inserted instances play through the step's lighting timeline.
                await EnsureStepPlayerAsync();
            },
            PlanSelection = () => scenePanel.PlanSelection(),
            VenueChanged = () => { SilenceTest.Invalidate(); }
        };
        // Returns two strings: every venue fixture name except interfaces, then the sound
        // catalogue names, joined by commas; then the scene header. For fixtures Face and Contre
        // plus sound entry Sub in scene Intro it gives "Face,Contre,Sub" and "SCENE: Intro"
        // followed by the footprint suffix. A null fixture list counts as empty.
        timeline.SceneTargets = () =>
        {
            // Show EVERYTHING: the whole stage (every fixture and zone of
            // the venue) then the scenes, each under a bold header. Using
            // GetFixtures() here removed fixtures added through the plan
            // (stage fixtures and speakers) so they looked lost.
            var listed = new List<string>();
            foreach (var f in (session!.Venue.Fixtures ?? new()))
                if (!session.Venue.IsInterface(f.FixtureName))
                    listed.Add(f.FixtureName);
            foreach (var (_, name) in session.Venue.Sound.CatalogEntries())
                listed.Add(name);
            return
            [
                string.Join(",", listed),
                "SCENE: " + session.CurrentStep.Name
                    + string.Concat(scenePanel.FootprintSuffix())
            ];
        };
        // The timeline counts as playing exactly while a TimelinePlayer exists.
        timeline.IsPlaying = () => TimelinePlayer != null;
        timeline.PlayToggled += play =>
        {
            // Play starts from the block selected in the scene panel, then seeks to the timeline's
            // start seconds; stop halts the player and runs OnTimelineStopped even when no player
            // exists.
            if (play)
            {
                TimelinePlayer?.StartFromBlock(scenePanel.SelectedTimelineBlockId);
                TimelinePlayer?.SeekSeconds(timeline.StartSeconds);
            }
            else { TimelinePlayer?.Stop(); OnTimelineStopped(); }
        };
        logPanel = new LogPanel(() => session!);
        // The plan only reports gestures; the scene panel applies them to the current step.
        plan.AimRequested += (sx, sy) => scenePanel.ApplyAimFromScreen(sx, sy);
        plan.ZoneRequested += (x, y, w, d) => scenePanel.SetAreaFromScreen(x, y, w, d);
        plan.ZoneFieldRequested += (field, isTarget) => scenePanel.EditZoneField(field, isTarget);
        plan.AimPointRequested += (sx, sy, altitude) => scenePanel.ApplyAimPointFromScreen(sx, sy, altitude);
        scenePanel.PlanSelection = () => plan.SelectedFixtures;
        // One name focuses that fixture (selected and inspected as by a click); zero or several
        // names replace the plan selection, so an empty list clears it.
        scenePanel.SetPlanSelection = names =>
        {
            // A new SINGLE fixture is born in the Scène panel (Add block,
            // array, macro, screen): the plan adopts it like an in-plan
            // click — selected, breathing white and inspected — and a
            // multi-select (plan, History) keeps its own selection.
            var list = names.ToList();
            if (list.Count == 1)
                plan.FocusFixture(list[0]);
            else
                plan.SelectedFixtures = list;
        };
        // A venue change redraws the plan and resyncs the starter cards.
        scenePanel.VenueChanged = () => { plan.Refresh(); starter.Sync(); };
        plan.SelectionChanged += () =>
        {
            // The scene-panel refresh and the warnings are posted, so they run after this handler
            // returns; the 3D focus below runs at once, and only while the 3D button is checked.
            Dispatcher.UIThread.Post(() =>
            {
                scenePanel.Refresh();
                SkipRuleWarnings.Warn(starter, plan.SelectedFixtures);
            });
            if (view3dButton.IsChecked == true)
                view3d.FocusFixtures(plan.SelectedFixtures);
        };
        plan.OrientRequested += (pan, tilt) => scenePanel.Orient(pan, tilt);
        scenePanel.AddFixturesRequested = AddFixtures;
        // A moved fixture refreshes the scene panel; the library refresh is deferred instead while
        // ImportUndockedDebounce is set.
        plan.FixtureMoved += () =>
        {
            scenePanel.Refresh();
            if (library.ImportUndockedDebounce) library.DeferRefresh(); else library.Refresh();
        };

        var save = new Button { Content = Loc.T("Enregistrer"), Margin = new Thickness(4, 6, 4, 6) };
        save.Click += (_, _) => _ = SaveAsync();
        var open = new Button { Content = Loc.T("Ouvrir un show…"), Margin = new Thickness(8, 6, 4, 6) };
        open.Click += (_, _) => _ = OpenDialogAsync();
        var reseau = new Button { Content = Loc.T("Connexions…"), Margin = new Thickness(4, 6, 4, 6) };
        reseau.Click += (_, _) => ShowDevicesDialog();
        // The chained assignment makes the goButton field and the local go point to the same
        // button, which the "go" starter target returns.
        var go = goButton = new Button
        {
            Content = Loc.T("GO (Espace)"),
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Padding = new Thickness(0, 14),
            Margin = new Thickness(8),
        };
        // The GO chasers are triggered before GoAsync runs, so they tick together with the scene
        // change.
        go.Click += async (_, _) =>
        {
            // OS MIDI: chasers armed to trigger on GO tick (separate runtimes).
            engine.TriggerGoChasers();
            await GoAsync();
        };
        var prev = new Button { Content = Loc.T("Précédent"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, Margin = new Thickness(8, 0, 8, 8) };
        prev.Click += async (_, _) => await BackAsync();

        // Clearing the list gives index -1, and that case is ignored.
        steps.SelectionChanged += async (_, _) =>
        {
            if (steps.SelectedIndex >= 0)
                await ActivateAsync(steps.SelectedIndex);
        };

        var toolbar = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(36, 36, 44)) };
        var aiButton = new Button { Content = Loc.T("Assistant IA…"), Margin = new Thickness(4, 6, 4, 6) };
        var aiConnect = new Button { Content = Loc.T("Connecter une IA…"), Margin = new Thickness(4, 6, 4, 6) };
        var show = new Button { Content = Loc.T("Poursuite…"), Margin = new Thickness(4, 6, 4, 6) };
        // Goes through the menu command so the button and the menu run the same action; with no
        // MainMenu nothing happens.
        show.Click += (_, _) => MainMenu?.InvokeCommand("Poursuite…");
        var mode = new Button { Content = Loc.T("Mode show"), Margin = new Thickness(4, 6, 4, 6) };
        ToolTip.SetTip(mode, Loc.T("Ouvre la fenêtre de conduite (2e écran possible)"));
        mode.Click += (_, _) => InvokeMenu("Mode show");
        // True from ConnectAsync applies the chosen IA selection, false switches back to the
        // Normal usage mode; AiUi.Applied runs in both cases.
        aiConnect.Click += async (_, _) =>
        {
            if (await StarterIaDialog.ConnectAsync(this))
                // OUI connects AND activates the IA (the mode pill and the
                // assistant follow) ; NON keeps the saved figure but goes
                // back to the usable mode.
                AiAssistant.ApplySelection();
            else
                UsageMode.Apply(UsageMode.Normal);
            AiUi.Applied();
        };
        aiButton.Click += async (_, _) =>
        {
            var model = AiAssistant.CreateFromSettings();
            // Without a configured model, a help message box is shown and nothing else runs.
            if (model == null)
            {
                await MessageBoxAsync(
                    Loc.T("Assistant IA"),
                    Loc.T("Aucune IA connectée.\n\nNuméros utiles :\n• 01 23 45 67 89 — appel gratuit depuis la France\n• +33 1 23 45 67 89 — fixe depuis l'étranger\n\nUne fois une IA connectée, demandez par exemple :\n« Montre-moi l'état du show » • « Ajoute un PAR blanc sur la scène » • « Conduis la scène 5 » • « Nomme cette scène Intro »."));
                return;
            }

            // A confirmation IS needed for the boss IA and an unknown
            // network: a 1st-time-user test drove into the network live.
            var messages = AiQuickMessages.Action(model, write: true, confirmat: true);
            // Null messages end the action without starting the assistant.
            if (messages == null)
                return;
            // The context gives the assistant access to the session, the target step and step
            // selection, the confirmation dialog and refreshes; the log and timeline refreshes are
            // posted to the UI thread so they can be requested from any thread.
            var ctx = new AiAssistantContext(session!,
                () => scenePanel.TargetStepIndex,
                i => _ = SelectStep(i),
                ConfirmAsync,
                () => scenePanel.Refresh(),
                () => { plan.Refresh(); SkipRuleWarnings.Warn(starter, plan.SelectedFixtures); },
                path => { Dispatcher.UIThread.Post(() => logPanel.Refresh()); },
                () => { Dispatcher.UIThread.Post(() => timeline.Refresh()); },
                null,
                (a, t) =>
                {
                    // Sets the gate flag, keeps the text (null becomes ""), then posts
                    // ApplyLiveness to redraw the state.
                    AssistantGate.InterfaceProcessing = a;
                    _assistantGateText = t ?? "";
                    Dispatcher.UIThread.Post(ApplyLiveness);
                },
                AssistantActionLog.Record);
            await AiAssistantTasks.RunAsync(model, ctx, messages, this);
        };
        // In a DockPanel, docked children take space in the order they are added, so these
        // left-docked buttons appear left to right in the order they are added below.
        DockPanel.SetDock(open, Dock.Left);
        DockPanel.SetDock(save, Dock.Left);
        DockPanel.SetDock(reseau, Dock.Left);
        DockPanel.SetDock(aiButton, Dock.Left);
        DockPanel.SetDock(aiConnect, Dock.Left);
        DockPanel.SetDock(show, Dock.Left);
        toolbar.Children.Add(open);
        toolbar.Children.Add(save);
        toolbar.Children.Add(reseau);
        toolbar.Children.Add(aiButton);
        toolbar.Children.Add(aiConnect);
        toolbar.Children.Add(show);
        DockPanel.SetDock(mode, Dock.Left);
        toolbar.Children.Add(mode);
        // ? (single menu, like every editor): the menu's items live on the
        // Flyout, the Click opens it.
        var helpButton = new Button { Content = "?", Margin = new Thickness(4, 6, 8, 6), MinWidth = 32, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        // Same "Télécommandes (OSC, web)" entry as every editor's Aide menu.
        var remoteItem = new MenuItem { Header = Loc.T("Télécommandes (OSC, web)…") };
        // Same command name as the editors' menu entry, so both open the same dialog.
        remoteItem.Click += (_, _) => MainMenu?.InvokeCommand("Télécommandes (OSC, web)…");
        // Statistiques entry: same semantics as the editors' (the Mac pilot
        // is the MAC-stations channel), the toggle buttons are in the
        // homepage welcome.
        var statsItem = new MenuItem
        { Header = Loc.T("Statistiques anonymes d'utilisation"), ToggleType = MenuItemToggleType.CheckBox, IsChecked = settings.UsageStats };
        // The checkbox state is written to settings and saved at once on each click.
        statsItem.Click += (_, _) => { settings.UsageStats = statsItem.IsChecked == true; settings.Save(); };
        var helpMenu = new MenuFlyout();
        var helpItem = new MenuItem { Header = Loc.T("Manuel (PDF)") };
        // A failure to open the manual is logged as a warning, so the click never throws.
        helpItem.Click += (_, _) => { try { HelpLinks.OpenManual(settings.Lang); } catch (Exception ex) { AppLog.Warn("ui", ex.Message); } };
        helpMenu.Items.Add(helpItem);
        helpMenu.Items.Add(remoteItem);
        helpMenu.Items.Add(statsItem);
        helpButton.Flyout = helpMenu;
        DockPanel.SetDock(helpButton, Dock.Right);
        // Inserted first and docked right, so it takes the far right before the left buttons;
        // title, added last with no dock, fills the remaining width.
        toolbar.Children.Insert(0, helpButton);
        toolbar.Children.Add(title);
        var addStep = new Button { Content = "+", Width = 36, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        ToolTip.SetTip(addStep, Loc.T("Nouvelle scène après la scène sélectionnée"));
        addStep.Click += (_, _) =>
        {
            // Creates the step, marks the show dirty, rebuilds the list, then activates index
            // Count - 1; with five rows that is index 4.
            session!.CreateStep();
            session!.Dirty = true;
            RefreshSteps();
            _ = ActivateAsync(steps.Items.Count - 1);
        };
        var deleteStep = new Button { Content = "−", Width = 36, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        ToolTip.SetTip(deleteStep, Loc.T("Supprimer la scène sélectionnée"));
        deleteStep.Click += async (_, _) => await DeleteSelectedStepAsync();
        var duplicateStep = new Button { Content = "⧉", Width = 36, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        ToolTip.SetTip(duplicateStep, Loc.T("Dupliquer"));
        duplicateStep.Click += (_, _) => _ = DuplicateSelectedStepAsync();
        var up = new Button { Content = "↑", Width = 30, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        var down = new Button { Content = "↓", Width = 30, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        ToolTip.SetTip(up, Loc.T("Monter la scène"));
        ToolTip.SetTip(down, Loc.T("Descendre la scène"));
        up.Click += (_, _) => _ = MoveSelectedStepAsync(-1);
        down.Click += (_, _) => _ = MoveSelectedStepAsync(1);
        // Redraws the list rows so a row label shows its mini-timeline.
        scenePanel.StepLabelChanged = () => steps.Refresh(); // mini-timeline appears on the list row
        var rename = renameBox;
        rename.Watermark = Loc.T("Nom de la scène");
        rename.MinWidth = 120;
        rename.LostFocus += (_, _) => RenameSelectedStep();
        rename.KeyDown += (_, e) =>
        {
            // Enter is marked handled so the window's key handler does not also receive it.
            if (e.Key == Key.Enter)
            {
                RenameSelectedStep();
                e.Handled = true;
            }
        };
        // The rename box is docked on top, the buttons on the left, and the final plain Control
        // fills the rest.
        var sceneTools = new DockPanel { Margin = new Thickness(8, 4, 8, 4) };
        DockPanel.SetDock(addStep, Dock.Left);
        DockPanel.SetDock(deleteStep, Dock.Left);
        DockPanel.SetDock(duplicateStep, Dock.Left);
        DockPanel.SetDock(up, Dock.Left);
        DockPanel.SetDock(down, Dock.Left);
        rename.Margin = new Thickness(0, 0, 0, 4);
        DockPanel.SetDock(rename, Dock.Top);
        sceneTools.Children.Add(rename);
        sceneTools.Children.Add(addStep);
        sceneTools.Children.Add(deleteStep);
        sceneTools.Children.Add(duplicateStep);
        sceneTools.Children.Add(up);
        sceneTools.Children.Add(down);
        sceneTools.Children.Add(new Control()); // stretch spacer

        // Essentials mode (Steps window): every control the raw window
        // wires lives here so the card can highlight it. The section is
        // its own DockPanel so the scene list keeps its own scroll.
        starter.Targets["play3d"] = () => findButton!;
        starter.Targets["color"] = () => colorizeButton!;
        starter.Targets["scene"] = () => scenePanel;
        starter.Targets["music"] = () => soundButton!;
        starter.Targets["go"] = () => goButton;
        starter.Targets["save"] = () => save;

        // Bottom-docked children stack upward in add order: go sits at the very bottom, prev above
        // it and sceneTools above that, and the scrolled list fills what is left.
        var stepsSection = new DockPanel { Width = 280 };
        var stepsHeader = new DockPanel { Margin = new Thickness(10, 6, 6, 2) };
        var stepsFloat = FloatButton();
        DockPanel.SetDock(stepsFloat, Dock.Right);
        stepsHeader.Children.Add(stepsFloat);
        stepsHeader.Children.Add(new TextBlock { Text = Loc.T("Scènes"), FontWeight = FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165)) });
        DockPanel.SetDock(stepsHeader, Dock.Top);
        stepsSection.Children.Add(stepsHeader);
        DockPanel.SetDock(sceneTools, Dock.Bottom);
        DockPanel.SetDock(go, Dock.Bottom);
        DockPanel.SetDock(prev, Dock.Bottom);
        stepsSection.Children.Add(go);
        stepsSection.Children.Add(prev);
        stepsSection.Children.Add(sceneTools);
        stepsSection.Children.Add(new ScrollViewer { Content = steps });

        blackout.Content = Loc.T("Noir") + " (N)";
        // Blackout and pause only send a ControlMsg through onData; when onData is null a click
        // does nothing.
        blackout.Click += (_, _) => onData?.Invoke(new ControlMsg { Kind = ControlMsg.KindType.ToggleBlackout });
        pause.Content = Loc.T("Pause") + " (P)";
        pause.Click += (_, _) => onData?.Invoke(new ControlMsg { Kind = ControlMsg.KindType.TogglePause });
        var meta = new StackPanel();
        meta.Children.Add(nowName);
        meta.Children.Add(nextName);
        meta.Children.Add(stateText);
        meta.Children.Add(progress);
        meta.Children.Add(clockLine);
        var volumes = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        // Settings keep 0–1, so 0.734 becomes 73 on the slider.
        volume.Value = Math.Round(settings.VolumeLeft * 100);
        volumeRight.Value = Math.Round(settings.VolumeRight * 100);
        volumeLink.IsChecked = settings.VolumeLinked;
        // Set while one slider writes the other, so the other slider's handler returns instead of
        // writing back.
        bool volSyncing = false;
        var volLeftText = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, MinWidth = 52 };
        var volRightText = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, MinWidth = 52, Margin = new Thickness(6, 0, 0, 0) };
        // Debounces saving: every change restarts this one-second timer, so settings are saved
        // once, a second after the last move; Tick stops the timer first so it fires only once.
        var volSave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        volSave.Tick += (_, _) =>
        {
            volSave.Stop();
            settings.VolumeLeft = volume.Value / 100;
            settings.VolumeRight = volumeRight.Value / 100;
            settings.VolumeLinked = volumeLink.IsChecked == true;
            settings.Save();
        };
        // Either slider: L index drives both ears (same STEREO gain per
        // ear as the editors); the other readout follows when linked.
        volume.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property, so only Value changes go on.
            if (e.Property == RangeBase.ValueProperty)
            {
            if (volSyncing)
                return;
            // When linked the right slider is given the same value under volSyncing, then the
            // labels update, the save timer restarts and playback is ensured with the new gain.
            if (volumeLink.IsChecked == true)
            {
                volSyncing = true;
                volumeRight.Value = volume.Value;
                volSyncing = false;
            }
            UpdateVolumeLabels();
            volSave.Stop();
            volSave.Start();
            _ = EnsurePlaybackAsync();
            }
        };
        volumeRight.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
            {
            // The right slider acts only while linked: it copies its value to the left slider
            // under volSyncing, then does the same label, save and playback steps.
            if (volSyncing || volumeLink.IsChecked != true)
                return;
            volSyncing = true;
            volume.Value = volumeRight.Value;
            volSyncing = false;
            UpdateVolumeLabels();
            volSave.Stop();
            volSave.Start();
            _ = EnsurePlaybackAsync();
            }
        };
        volumeLink.Click += (_, _) =>
        {
            // Turning the link on copies the left value to the right slider; the right handler
            // then writes the same value back, which leaves both sliders unchanged.
            if (volumeLink.IsChecked == true)
                volumeRight.Value = volume.Value; // link aligns both sliders
        };
        UpdateVolumeLabels();
        volumes.Children.Add(volLeftText);
        volumes.Children.Add(volume);
        volumes.Children.Add(volRightText);
        volumes.Children.Add(volumeRight);
        volumes.Children.Add(volumeLink);
        planButton.Content = Loc.T("Plan");
        view3dButton.Content = "3D";
        planButton.Click += (_, _) => ShowView3D(false);
        view3dButton.Click += (_, _) => ShowView3D(true);
        volumes.Children.Add(planButton);
        volumes.Children.Add(view3dButton);
        robotsArm.Content = Loc.T("Robots armés");
        robotsArm.IsVisible = false;
        robotsArm.Click += (_, _) => ToggleRobotsArmed();
        // The tooltip states the rule: checked sends the selected scene live to the interfaces,
        // unchecked stops every frame and only the simulation keeps running.
        ToolTip.SetTip(liveToggle, Loc.T("Allumé : la scène sélectionnée est envoyée en direct aux interfaces (Art-Net, USB, uDMX). Éteint : plus aucune trame ne part, seule la simulation continue. Sans effet en mode spectacle."));
        liveToggle.Click += (_, _) => ToggleLive();
        volumes.Children.Add(liveToggle);
        volumes.Children.Add(robotsArm);
        var stopSounds = new Button { Content = Loc.T("🔇 Couper les sons"), Margin = new Thickness(4, 0), Background = new SolidColorBrush(Color.FromRgb(58, 20, 20)), Foreground = new SolidColorBrush(Color.FromRgb(240, 149, 149)) };
        ToolTip.SetTip(stopSounds, Loc.T("Arrête immédiatement TOUS les sons en cours (éditeur comme showtime)."));
        stopSounds.Click += async (_, _) =>
        {
            // Order matters: the player stops and OnTimelineStopped runs, then the cue stack is
            // reapplied, all audio stops, DMX is sent without waiting, and playback is ensured.
            if (TimelinePlayer != null)
                TimelinePlayer.Stop();
            OnTimelineStopped();
            session!.ApplyCueStack();
            session!.StopAudio();
            _ = session!.SendDmxAsync();
            await EnsurePlaybackAsync();
        };
        volumes.Children.Add(stopSounds);
        volumes.Children.Add(pause);
        volumes.Children.Add(blackout);
        var transport = new DockPanel
        {
            Margin = new Thickness(16, 10)
        };
        // The volume row docks right and the meta column fills the rest of the transport.
        DockPanel.SetDock(volumes, Dock.Right);
        transport.Children.Add(volumes);
        transport.Children.Add(meta);

        var sideDock = new DockPanel();

        // The three tabs are Scène (index 0), Bibliothèque and Journal.
        var side = new TabControl();
        side.Items.Add(new TabItem { Header = Loc.T("Scène"), Content = scenePanel });
        side.Items.Add(new TabItem { Header = Loc.T("Bibliothèque"), Content = new ScrollViewer { Content = library } });
        side.Items.Add(new TabItem { Header = Loc.T("Journal"), Content = logPanel });
        foreach (var tab in side.Items.OfType<TabItem>())
            tab.FontSize = 14;
        side.SelectionChanged += (_, e) =>
        {
            if (e.AddedItems.Cast<object?>().FirstOrDefault() is TabItem { Content: PlanView } && scenePanel.HasUnsavedChanges())
                scenePanel.ApplyIfDirty();
            // The footprint marquee stays while the Scène tab is active; anything
            // else (audio, lighting, media) clears it on entering the panel.
            var clearFootprint = side.SelectedIndex != 0
                || CueEffectTools.FootprintMode != CueEffectTools.FootprintDrawMode.Rectangle;
            scenePanel.SetClearFootprintOnShow(clearFootprint);

            // In Rectangle mode, moving to any tab other than the Scène panel clears the footprint
            // at once.
            if (e.AddedItems.Cast<object?>().FirstOrDefault() is not TabItem { Content: ScenePanel }
                && CueEffectTools.FootprintMode == CueEffectTools.FootprintDrawMode.Rectangle)
            {
                CueEffectTools.ClearFootprint();
            }
            // An added item that is not a TabItem resets the side background.
            if (e.AddedItems.Cast<object?>().FirstOrDefault() is not TabItem)
                side.Background = null;
            SkipRuleWarnings.Set(starter, plan.SelectedFixtures);
        };
        DockPanel.SetDock(side, Dock.Right);
        // Help topic keys for each panel, used by MacHelp.
        MacHelp.SetTopic(scenePanel, "selection-et-reglages-lumiere");
        MacHelp.SetTopic(library, "bibliotheques");
        MacHelp.SetTopic(logPanel, "journal-audio-horloge");
        MacHelp.SetTopic(steps, "panneau-scenes");
        MacHelp.SetTopic(timeline, "timeline");
        MacHelp.SetTopic(plan, "simulation");
        MacHelp.SetTopic(view3d, "simulation");
        // ? button: same shortcut as the single check mark menu of every editor.
        var sideHelp = new Button { Content = "?", Padding = new Thickness(8, 2), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Margin = new Thickness(0, 6, 6, 0) };
        ToolTip.SetTip(sideHelp, Loc.T("Aide sur ce panneau (F1)"));
        sideHelp.Click += (_, _) => InvokeMenu("Manuel (PDF)");
        // Grid children without rows share one cell and overlap; later ones draw on top, so
        // VenueHint lies over both views.
        var workArea = new Grid();
        workArea.Children.Add(plan);
        workArea.Children.Add(view3d);
        workArea.Children.Add(starter.VenueHint);
        // The simulation bar is docked top and its FPS text bottom, and the work area fills the
        // space between.
        var stageColumn = new SimulationBar(plan, view3d, () => session!);
        MacHelp.SetTopic(stageColumn, "simulation");
        // Le compteur FPS occupe la barre horizontale en bas de la scène.
        var stageScene = new DockPanel();
        DockPanel.SetDock(stageColumn, Dock.Top);
        DockPanel.SetDock(stageColumn.FpsText, Dock.Bottom);
        stageScene.Children.Add(stageColumn);
        stageScene.Children.Add(stageColumn.FpsText);
        stageScene.Children.Add(workArea);
        var inspectorFloat = FloatButton();
        inspectorFloat.Margin = new Thickness(8, 2, 4, 2);
        stageColumn.Children.Add(inspectorFloat);
        var timelineFloat = FloatButton();
        timelineFloat.Margin = new Thickness(14, 0, 0, 0);
        timeline.AddTool(timelineFloat);
        // sideToggle, sideHelp and side share the sidePanel cell; alignment and margins keep the
        // two buttons in the top-right corner over the tabs.
        var sideToggle = FloatButton();
        sideToggle.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        sideToggle.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        sideToggle.Margin = new Thickness(0, 6, 40, 0);
        var sidePanel = new Grid { Width = 324 };
        sidePanel.Children.Add(side);
        sidePanel.Children.Add(sideHelp);
        sidePanel.Children.Add(sideToggle);
        DockPanel.SetDock(sidePanel, Dock.Right);
        sideDock.Children.Add(sidePanel);
        sideDock.Children.Add(stageScene);
        // Rows: the stage fills the space, a 6-pixel splitter follows, and the timeline gets 320
        // pixels.
        var work = new Grid { RowDefinitions = new RowDefinitions("*,6,320") };
        var workSplit = new GridSplitter { Background = new SolidColorBrush(Color.FromRgb(58, 58, 69)), ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(sideDock, 0);
        Grid.SetRow(workSplit, 1);
        Grid.SetRow(timeline, 2);
        work.Children.Add(sideDock);
        work.Children.Add(workSplit);
        work.Children.Add(timeline);
        // After each splitter drag the "universeInspectorAuto" menu command runs.
        workSplit.DragCompleted += (_, _) => MainMenu?.InvokeCommand("universeInspectorAuto");
        // Starter subconscious message under the working area.
        Grid.SetRow(starter.SceneHint, 2);
        work.Children.Add(starter.SceneHint);
        work.PropertyChanged += (_, e) =>
        {
            // Every bounds change re-lays out the hints; the side is refitted only when the width
            // changes by more than 0.5, so 1000 to 1000.3 does nothing.
            if (e.Property.Name == "Bounds")
                starter.LayoutHints(work.Bounds.Size);
            if (e.Property == BoundsProperty && e.NewValue is Avalonia.Rect r && Math.Abs(r.Width - e.GetOldValue<Avalonia.Rect>().Width) > 0.5)
                FitSideToWidth(r.Width);
        };
        var bottom = new DockPanel();
        DockPanel.SetDock(transport, Dock.Top);
        bottom.Children.Add(transport);
        bottom.Children.Add(work);
        // Root docking order: toolbar on top, status at the bottom, scene list on the left, and
        // the transport-plus-work block fills the rest.
        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        DockPanel.SetDock(stepsSection, Dock.Left);
        root.Children.Add(toolbar);
        root.Children.Add(status);
        root.Children.Add(stepsSection);
        root.Children.Add(bottom);
        Content = root;

        // Gets every part that can float or be hidden, so it must be called after the whole tree
        // is built.
        InitFloats(new FloatParts(root, stepsSection, sideDock, side, sidePanel,
            stageScene, work, workSplit, stepsFloat, inspectorFloat, timelineFloat, sideToggle, stageColumn));
        // Screen modes receive the toolbar, transport and bottom block to show or hide.
        InitScreenModes(toolbar, transport, bottom);

        KeyDown += EditorKeyDown;
        KeyUp += EditorKeyUp;
        // Keys released while the window is inactive never raise KeyUp here, so the held set is
        // emptied.
        Deactivated += (_, _) => held.Clear();

        // Usage tracking reads the plan's fixture count each time it needs it.
        usage = new MacUsage(settings, () => plan.Fixtures.Count);
        // Opened handlers run in the order they are added: usage, starter sync, warnings, then
        // mcp.
        Opened += (_, _) => usage.Activate();
        Opened += (_, _) => starter.Sync();
        Opened += (_, _) => SkipRuleWarnings.Warn(starter, plan.SelectedFixtures);
        mcp = new MacMcp(settings, () => session!, () => scenePanel.TargetStepIndex,
            i => _ = SelectStep(i), () => scenePanel.Refresh());
        Opened += (_, _) => mcp.Activate();
        poursuite = new MacPoursuite(() => session!);
        remote = new MacRemote(settings, () => session!, () => StarterChecklist.Show(this));
        BuildMenus(root);

        // Posted after opening so the window's screen is known when the screen index is taken.
        Opened += (_, _) => Dispatcher.UIThread.Post(() => fadeTimeScreen = ScreenIndex(screen));
        timer.Tick += (_, _) => Tick();
        timer.Start();
        // The computer DMX sanity test is stopped when the editor closes.
        Closing += (_, _) => sliderTest.Stop();
        // Incremental save: on close, delete the cue log (the full save is supposed to have
        // been done via Save). If the editor crashes, the log survives and the
        // restore dialog will re-apply the changes on next load.
        Closed += (_, _) => recovery.ClearCueLog();

        // "--automation" needs an integer after it; a start failure is logged as a warning instead
        // of stopping the window.
        var automationAt = Array.IndexOf(args, "--automation");
        if (automationAt >= 0 && automationAt + 1 < args.Length && int.TryParse(args[automationAt + 1], out int automationT))
        {
            try { new MacAutomation(this, InvokeMenu).Start(automationT); }
            catch (Exception ex) { AppLog.Warn("ui", ex.Message); }
        }

        // No audio for automated test runs.
        mute = args.Contains("--mute");
        // Console MIDI automation: no user device must ever be touched.
        ShowSession.NoDevices = args.Contains("--no-devices");
        // The video sink follows the same mute flag; the external player is used only when set in
        // settings and never on Linux.
        MacVideoSink.Mute = mute;
        MacVideoSink.Windowed = args.Contains("--windowed-video");
        MacVideoSink.UseExternal = settings.ExternalVideoPlayer && !HostOs.IsLinux;

        // File passed at launch (e.g. by the OS "Open with DorviVex" association);
        // otherwise the last opened or saved file; otherwise no-op.
        var soireePath = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
        status.Text = Loc.T("Chargement de la salle et du show…");
        // Opens the given file, or the last show when there is none; the result is kept in
        // initialLoad.
        initialLoad = OpenInitialShow(soireePath);
        if (args.Contains("--go"))
        {
            // GO after one second, so the show loaded above is ready first.
            DispatcherTimer.RunOnce(() => _ = GoAsync(), TimeSpan.FromSeconds(1));
        }

        // The test switches wait two seconds for the show; this one selects the fixture named "Sol
        // Left Lyre", drags it by -0.75, selects step 1 and applies the area editor to the target.
        if (args.Contains("--edit-test"))
        {
            DispatcherTimer.RunOnce(() =>
            {
                plan.SelectOnly(session!.Venue.GetFixtures().FirstOrDefault(f => f.FixtureName == "Sol Left Lyre")?.FixtureName);
                plan.SimulateDragSelected(-0.75);
                _ = SelectStep(1);
                scenePanel.ApplyAreaEditorToTarget();
            }, TimeSpan.FromSeconds(2));
        }

        if (args.Contains("--tools-test"))
        {
            DispatcherTimer.RunOnce(() =>
            {
                var targets = session!.CompositeAudio.GetTargets(1);
                // Selects a rectangle on the first step-1 target, sets the sound aim transform,
                // moves to step 2 and drags an aim to (0.60, 0.44).
                plan.SelectRect(targets.FirstOrDefault().Key ?? "", 0.35, 0.68, 0.18, 0.12, false);
                scenePanel.SelectStepTimelineElement(1);
                AppState.Sound.AimTransform = new Transform3(0.5, 0.5, 0.95, 0.4, 0);
                _ = SelectStep(2);
                plan.StartAim();
                plan.DragTo(0.60, 0.44);
            }, TimeSpan.FromSeconds(2));
        }

        var mediaTestAt = Array.IndexOf(args, "--timeline-test");
        if (mediaTestAt >= 0 && mediaTestAt + 1 < args.Length)
        {
            // The argument after "--timeline-test" is a media path, imported into step 1.
            var media = args[mediaTestAt + 1];
            DispatcherTimer.RunOnce(() =>
            {
                _ = LibraryImporter.ImportToStepAsync(session!, 1, media);
            }, TimeSpan.FromSeconds(2));
        }

        if (args.Contains("--blocks-test"))
        {
            DispatcherTimer.RunOnce(() =>
            {
                // Name returns the name of the block at position occurrence (counting from 0)
                // among the blocks whose Media equals file; occurrence 2 means the third such
                // block.
                string Name(IReadOnlyList<Block> blocks, string file, int occurrence) => blocks.Where(b => b.Media == file)
                    .Skip(occurrence).Select(b => b.Name).First();
                var beforeAudio = session!.Steps[1].Blocks.ToArray();
                var beforeVideo = session!.Steps[2].Blocks.ToArray();
                // Runs move, undo and redo, add, remove, undo and redo, then add and remove again
                // on steps 1 and 2, so each edit is checked against its undo entry.
                session!.MoveBlock(1, beforeAudio[0], true);
                session!.MoveBlock(2, beforeVideo[1], true);
                session!.UndoLast();
                session!.RedoLast();
                session!.AddBlock(2, 0.05);
                session!.RemoveBlock(2, Name(session!.Steps[2].Blocks, session!.SelectedBlock.Media, 2));
                session!.UndoLast();
                session!.RedoLast();
                session!.AddBlock(1, 0.10);
                session!.RemoveBlock(1, Name(session!.Steps[1].Blocks, session!.SelectedBlock.Media, 1));
                scenePanel.SelectStepTimelineElement(session!.SelectedStepIndex);
                RefreshSteps();
                scenePanel.AfterExternalChange();
                // Swaps in a target list with venue fixtures only (no sound entries) and the
                // footprint badge, then redraws.
                timeline.SceneTargets = () => [string.Join(",", ((session!.Venue.Fixtures ?? new()).Select(f => f.FixtureName) ?? Array.Empty<string>()).Where(n => !session!.Venue.IsInterface(n))),
                "SCENE: " + session!.CurrentStep.Name + CueEffectTools.FootprintBadge];
                timeline.Refresh();
                _ = ActivateAsync(session!.SelectedStepIndex);
            }, TimeSpan.FromSeconds(2));
        }

        if (args.Contains("--move-test"))
        {
            DispatcherTimer.RunOnce(() =>
            {
                var targets = session!.CompositeAudio.GetTargets(2);
                // Takes the second target when there are several, otherwise the first.
                var key = targets.Count > 1 ? targets[1].Key : targets[0].Key;
                plan.SelectRect(key, 0.35, 0.68, 0.18, 0.12, false);
                plan.DragSelection(0.05, -0.04);
            }, TimeSpan.FromSeconds(2));
        }

        var imageTestAt = Array.IndexOf(args, "--image-test");
        if (imageTestAt >= 0 && imageTestAt + 1 < args.Length)
        {
            // Runs at once during construction; it logs the size, the first three bytes of rgba
            // and its last three, which for an 8-byte array are indexes 5, 6 and 7.
            var image = MacImage.Load(args[imageTestAt + 1]);
            AppLog.Info("test", image == null ? "image: null" : $"image {image.Value.width}x{image.Value.height}, first pixel {image.Value.rgba[0]},{image.Value.rgba[1]},{image.Value.rgba[2]}, last {image.Value.rgba[^3]},{image.Value.rgba[^2]},{image.Value.rgba[^1]}");
        }

        if (args.Contains("--assistant"))
        {
            Opened += (_, _) => _ = RunAutoAssistantAsync();
        }

        if (args.Contains("--mcp-test"))
        {
            Opened += (_, _) => _ = McpPortableTestRunner.RunAsync(session, 0, () => scenePanel.Refresh());
        }
        if (args.Contains("--mcp-window"))
        {
            Opened += (_, _) =>
            {
                McpPortableTestRunner.CapturePendingOnOpen = true;
                // The window's result callback adds each result while holding a lock on
                // LastResults itself.
                new McpTestWindow(settings, () => session!, () => scenePanel.TargetStepIndex,
                    SelectStep, () => scenePanel.Refresh(),
                    p => { lock (McpPortableTestRunner.LastResults) McpPortableTestRunner.LastResults.Add(p); })
                {
                    Owner = this
                }.Show();
            };
        }
        // Registration also requires the DORVIVEX_MCP_HOME environment variable to be set and not
        // blank.
        if (args.Contains("--mcp-connect") && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DORVIVEX_MCP_HOME")))
        {
            Opened += (_, _) => Dispatcher.UIThread.Post(() => McpInvoker.Register(McpInvoker.Target.Claude, false, this));
        }

        if (args.Contains("--poursuite-test"))
        {
            DispatcherTimer.RunOnce(async () =>
            {
                // Errors are logged and the window always closes, so the run ends by itself.
                try { await poursuite.TestAsync(session!, scenePanel.TargetStepIndex); }
                catch (Exception ex) { AppLog.Error("test", ex.ToString()); }
                finally { Close(); }
            }, TimeSpan.FromSeconds(2));
        }

        var show3dAt = Array.IndexOf(args, "--3d");
        // "--3d" shows the 3D view; a yaw and pitch follow only when both parse as
        // invariant-culture numbers, as in "--3d 30 -15".
        if (show3dAt >= 0)
        {
            ShowView3D(true);
            if (show3dAt + 2 < args.Length
                && double.TryParse(args[show3dAt + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var yaw)
                && double.TryParse(args[show3dAt + 2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pitch))
            {
                view3d.SetView(yaw, pitch);
            }
        }

        if (args.Contains("--orient-test"))
        {
            // Selects step 1 and "Sol Left Lyre", simulates an aim drag, then orients by (35, 0)
            // and adapts focus to the sides.
            DispatcherTimer.RunOnce(() =>
            {
                _ = SelectStep(1);
                plan.SelectOnly(session!.Venue.GetFixtures().FirstOrDefault(f => f.FixtureName == "Sol Left Lyre")?.FixtureName);
                plan.SimulateDragSelectedAim();
                plan.StartAim();
                scenePanel.Orient(35, 0);
                scenePanel.AdaptFocusToSides();
            }, TimeSpan.FromSeconds(2));
        }

        if (args.Contains("--fixtures-test"))
        {
            DispatcherTimer.RunOnce(async () =>
            {
                try
                {
                    var console = session!.Venue.LibreriesPane;
                    // Imports the "FACE-LIGHT" artifact and adds the motorized reference only when
                    // that spotlight is not already present; the steps are redrawn when either
                    // changed anything.
                    bool result = await FixtureLibraryImporter.ImportArtifactAsync(session!.Venue, "FACE-LIGHT", 30);
                    bool stage = !FixtureLibraryImporter.HasSpotlight(session!.Venue, session!.VenueDirectory, "FACE-LIGHT-AR111")
                        && FixtureLibraryImporter.AddMotorizedReferenceTo(session!.Venue, session!.VenueDirectory, "FACE-LIGHT-AR111");
                    if (result || stage)
                        RefreshSteps();
                    PerfLog.Info("test", $"fixtures-test done {result} stage={stage} console={console.FixtureName},{console.DMXAddress},{console.DMXUniverse}");
                }
                catch (Exception ex)
                {
                    AppLog.Error("test", ex.ToString());
                }
                finally
                {
                    Close();
                }
            }, TimeSpan.FromSeconds(2));
        }

        if (args.Contains("--groups-test"))
        {
            DispatcherTimer.RunOnce(async () =>
            {
                try
                {
                    // Counts groups before and after the import and logs both counts with the
                    // group names, then closes the window.
                    var before = session!.Venue.FixtureGroups.Count;
                    await GroupLibraryImporter.ImportAsync(session!.Venue, LibreplanPacks.Directory(settings), new[] { "SOL LEFT LYRE", "GROUP: SOL SIDES" });
                    plan.Refresh();
                    scenePanel.Refresh();
                    PerfLog.Info("test", $"groups-test {before}->{session!.Venue.FixtureGroups.Count} {string.Join(",", session!.Venue.FixtureGroups.Select(g => g.Name))}");
                }
                catch (Exception ex)
                {
                    AppLog.Error("test", ex.ToString());
                }
                finally
                {
                    Close();
                }
            }, TimeSpan.FromSeconds(2));
        }

        if (args.Contains("--connections"))
            Opened += (_, _) => ShowDevicesDialog();

        // "--scene" needs an integer after it; that scene is selected after 1.5 seconds, after the
        // show has loaded.
        var sceneAt = Array.IndexOf(args, "--scene");
        if (sceneAt >= 0 && sceneAt + 1 < args.Length && int.TryParse(args[sceneAt + 1], out int sn))
        {
            DispatcherTimer.RunOnce(() => _ = SelectStep(sn), TimeSpan.FromSeconds(1.5));
        }
    }
}
