/*
 * Builds the editor's main window entirely in code. The fields live in MainWindow.cs; the
 * constructor creates the side panels and wires them to each other through lambdas that read the
 * shared session and the selected scene, so every panel always sees the show that is currently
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
        // starter receives getters instead of values: session, selected step and 3D state are
        // read each time it needs them, and ConfirmDiscard/OpenShow let it open a show through the
        // same path as the rest of the window.
        starter = new MacStarter(this, firstStart, () => session, () => steps.SelectedIndex,
            ConfirmDiscard, OpenShow, ShowView3D, () => view3d.IsVisible, msg => status.Text = msg);
        // The flag is true when "--no-recovery" is among the arguments; the Closed handler below
        // closes the cue log this object keeps.
        recovery = new MacRecovery(() => session, args.Contains("--no-recovery"));
        // Every status message from any panel goes to the same status line, so the latest call
        // wins.
        scenePanel = new ScenePanel(() => session, () => steps.SelectedIndex, msg => status.Text = msg);
        // The tool picked in the Scène panel becomes the plan's tool. The plan shows a cross
        // cursor for every tool except Select, while the 3D view shows it only for Aim and Zone.
        scenePanel.ToolChanged += t =>
        {
            plan.Mode = t;
            plan.Cursor = t == PlanView.Tool.Select ? Cursor.Default : new Cursor(StandardCursorType.Cross);
            view3d.Cursor = t is PlanView.Tool.Aim or PlanView.Tool.Zone ? new Cursor(StandardCursorType.Cross) : Cursor.Default;
        };
        timeline = new TimelineBar(() => session, msg => status.Text = msg);
        library = new LibraryPanel(() => session, () => steps.SelectedIndex, () => scenePanel.Selected(),
            msg => status.Text = msg, () => this)
        {
            // After a library edit the timeline is redrawn and the title refreshed, so any change
            // of the session's modified state shows up there.
            TimelineChanged = () => { timeline.View.Refresh(); UpdateTitle(); },
            AddToTimeline = p => timeline.AddMediaFile(p),
            PlanSelection = () => plan.Selection,
            // A venue edit can change scenes and fixtures, so the scene panel, plan (keeping its
            // selection), title and timeline are all refreshed.
            VenueChanged = () =>
            {
                scenePanel.Refresh();
                plan.SetSessionKeepSelection();
                UpdateTitle();
                timeline.View.Refresh();
            },
        };
        timeline.SceneTargets = () => scenePanel.Selected();
        // The timeline counts as playing while the editor's playback flag is set; its play button
        // sets that flag.
        timeline.IsPlaying = () => timelinePlaying;
        timeline.PlayToggled += play => timelinePlaying = play;
        // Back to zero on the timeline restarts the selected scene, playing or not as before.
        timeline.Rewound += RewindScene;
        logPanel = new LogPanel(() => session);
        // The plan only reports gestures; the scene panel applies them to the current step.
        plan.AimRequested += (x, y) => scenePanel.AimAt(x, y);
        plan.ZoneRequested += (x0, x1, y0, y1) => scenePanel.CoverZone(x0, x1, y0, y1);
        plan.ZoneFieldRequested += CoverZoneField;
        plan.AimPointRequested += AimAtHeight;
        plan.OrientRequested += (x, y) => scenePanel.OrientAt(x, y);
        plan.SelectionChanged += PlanSelectionChanged;
        plan.FixtureMoved += () =>
        {
            UpdateTitle();
            status.Text = Loc.T("Projecteur déplacé : « Enregistrer » écrit la salle.");
        };
        scenePanel.PlanSelection = () => plan.Selection;
        scenePanel.SetPlanSelection = ids => plan.SetSelection(ids);
        // A venue change redraws the plan (keeping its selection), the title and the library's group list.
        scenePanel.VenueChanged = () => { UpdateTitle(); plan.SetSessionKeepSelection(); library.Refresh(); };
        scenePanel.AddFixturesRequested = AddFixtures;

        var save = new Button { Content = Loc.T("Enregistrer"), Margin = new Thickness(4, 6, 4, 6) };
        save.Click += (_, _) => SaveShow();
        var open = new Button { Content = Loc.T("Ouvrir un show…"), Margin = new Thickness(8, 6, 4, 6) };
        open.Click += OnPickShow;
        var reseau = new Button { Content = Loc.T("Connexions…"), Margin = new Thickness(4, 6, 4, 6) };
        reseau.Click += OnEditConnections;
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
        go.Click += (_, _) => EditorGo();
        var prev = new Button { Content = Loc.T("Précédent"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, Margin = new Thickness(8, 0, 8, 8) };
        prev.Click += (_, _) => session?.Previous();

        // Ignores selection changes while syncingList is set, when no session is open, or at
        // index -1, which Avalonia uses for "nothing selected".
        steps.SelectionChanged += (_, _) =>
        {
            if (syncingList || session == null || steps.SelectedIndex < 0) return;
            SceneChosen(steps.SelectedIndex);
        };

        var toolbar = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(36, 36, 44)) };
        var aiButton = new Button { Content = Loc.T("Assistant IA…"), Margin = new Thickness(4, 6, 4, 6) };
        var aiConnect = new Button { Content = Loc.T("Connecter une IA…"), Margin = new Thickness(4, 6, 4, 6) };
        var show = new Button { Content = Loc.T("Poursuite…"), Margin = new Thickness(4, 6, 4, 6) };
        show.Click += (_, _) => OpenPoursuite();
        var mode = new Button { Content = Loc.T("Mode show"), Margin = new Thickness(4, 6, 4, 6) };
        ToolTip.SetTip(mode, Loc.T("Ouvre la fenêtre de conduite (2e écran possible)"));
        mode.Click += (_, _) => conduite?.OpenConductor();
        aiConnect.Click += (_, _) => OpenMcp();
        aiButton.Click += (_, _) => OpenAssistant();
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
        remoteItem.Click += (_, _) => OnRemote();
        // Statistiques entry: same semantics as the editors' (the Mac pilot
        // is the MAC-stations channel), the toggle buttons are in the
        // homepage welcome.
        var statsItem = new MenuItem
        { Header = Loc.T("Statistiques anonymes d'utilisation"), ToggleType = MenuItemToggleType.CheckBox, IsChecked = settings.UsageStats };
        statsItem.Click += (_, _) => OnStatsToggled(statsItem);
        var helpMenu = new MenuFlyout();
        var helpItem = new MenuItem { Header = Loc.T("Manuel (PDF)") };
        helpItem.Click += (_, _) => OpenManual();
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
        // The current index may be -1 here. The session decides where the new step goes, and the
        // list is rebuilt with the returned index selected.
        addStep.Click += (_, _) =>
        {
            if (session == null) return;
            RefreshSteps(session.AddStep(steps.SelectedIndex));
        };
        var deleteStep = new Button { Content = "−", Width = 36, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        ToolTip.SetTip(deleteStep, Loc.T("Supprimer la scène sélectionnée"));
        deleteStep.Click += (_, _) => DeleteSelectedScene();
        var duplicateStep = new Button { Content = "⧉", Width = 36, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        ToolTip.SetTip(duplicateStep, Loc.T("Dupliquer"));
        duplicateStep.Click += (_, _) =>
        {
            if (session == null || steps.SelectedIndex < 0) return;
            RefreshSteps(session.DuplicateStep(steps.SelectedIndex));
        };
        var up = new Button { Content = "↑", Width = 30, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        var down = new Button { Content = "↓", Width = 30, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        ToolTip.SetTip(up, Loc.T("Monter la scène"));
        ToolTip.SetTip(down, Loc.T("Descendre la scène"));
        // MoveStep returns the step's new index, which becomes the list selection, so the moved
        // step stays selected.
        up.Click += (_, _) =>
        {
            if (session == null || steps.SelectedIndex < 0) return;
            RefreshSteps(session.MoveStep(steps.SelectedIndex, -1));
        };
        down.Click += (_, _) =>
        {
            if (session == null || steps.SelectedIndex < 0) return;
            RefreshSteps(session.MoveStep(steps.SelectedIndex, 1));
        };
        // Redraws the list rows so a row label shows its mini-timeline.
        scenePanel.StepLabelChanged = () => RefreshSteps(steps.SelectedIndex);
        var rename = renameBox;
        rename.Watermark = Loc.T("Nom de la scène");
        rename.MinWidth = 120;
        rename.LostFocus += (_, _) => CommitStepRename(rename);
        rename.KeyDown += (_, e) => OnRenameKeyDown(rename, e);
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
        // wires lives here so the card can highlight it.
        starter.Targets["play3d"] = () => view3dButton;
        starter.Targets["color"] = () => scenePanel;
        starter.Targets["scene"] = () => addStep;
        starter.Targets["music"] = () => timeline;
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
        // IsChecked is a nullable bool, so an indeterminate state counts as off.
        blackout.Click += (_, _) => { if (session != null) session.Engine.Blackout = blackout.IsChecked == true; };
        pause.Content = Loc.T("Pause") + " (P)";
        // Playing is the opposite of the pause toggle, so an unset (null) toggle means playing.
        pause.Click += (_, _) => SetTimelinePlaying(pause.IsChecked != true);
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
        // Debounces saving: every move restarts this one-second timer, so settings are saved
        // once, a second after the last move.
        var volSave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        volSave.Tick += (_, _) => SaveVolumesNow(volSave);
        // PropertyChanged fires for every property, so only Value changes go on.
        volume.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
                OnVolumeMoved(volume, volumeRight, volSave, ref volSyncing, volLeftText, volRightText);
        };
        volumeRight.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
                OnVolumeMoved(volumeRight, volume, volSave, ref volSyncing, volLeftText, volRightText);
        };
        // When linking is turned on, the right channel takes the left value at once. The setting
        // is saved on every toggle.
        volumeLink.Click += (_, _) =>
        {
            settings.VolumeLinked = volumeLink.IsChecked == true;
            if (settings.VolumeLinked) volumeRight.Value = volume.Value;
            settings.Save();
        };
        ShowVolumes(volLeftText, volRightText);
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
        robotsArm.Click += (_, _) => session?.SetRobotsArmed(robotsArm.IsChecked == true);
        // The tooltip states the rule: checked sends the selected scene live to the interfaces,
        // unchecked stops every frame and only the simulation keeps running.
        ToolTip.SetTip(liveToggle, Loc.T("Allumé : la scène sélectionnée est envoyée en direct aux interfaces (Art-Net, USB, uDMX). Éteint : plus aucune trame ne part, seule la simulation continue. Sans effet en mode spectacle."));
        liveToggle.Click += (_, _) => ApplyLive();
        volumes.Children.Add(liveToggle);
        volumes.Children.Add(robotsArm);
        var stopSounds = new Button { Content = Loc.T("🔇 Couper les sons"), Margin = new Thickness(4, 0), Background = new SolidColorBrush(Color.FromRgb(58, 20, 20)), Foreground = new SolidColorBrush(Color.FromRgb(240, 149, 149)) };
        ToolTip.SetTip(stopSounds, Loc.T("Arrête immédiatement TOUS les sons en cours (éditeur comme showtime)."));
        stopSounds.Click += (_, _) => StopAllSounds(stopSounds);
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
        // SelectionChanged bubbles up from the lists inside the tabs; only the tab switch counts.
        side.SelectionChanged += (_, e) => { if (e.Source == side) OnSideTabChanged(side); };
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
        sideHelp.Click += (_, _) => OpenSideHelp(side);
        // Grid children without rows share one cell and overlap; later ones draw on top, so
        // VenueHint lies over both views.
        var workArea = new Grid();
        workArea.Children.Add(plan);
        workArea.Children.Add(view3d);
        workArea.Children.Add(starter.VenueHint);
        // The simulation bar is docked top and its FPS text bottom, and the work area fills the
        // space between.
        var simBar = new SimulationBar(plan, view3d, () => session);
        MacHelp.SetTopic(simBar, "simulation");
        // Le compteur FPS occupe la barre horizontale en bas de la scène.
        var stageScene = new DockPanel();
        DockPanel.SetDock(simBar, Dock.Top);
        DockPanel.SetDock(simBar.FpsText, Dock.Bottom);
        stageScene.Children.Add(simBar);
        stageScene.Children.Add(simBar.FpsText);
        stageScene.Children.Add(workArea);
        var inspectorFloat = FloatButton();
        inspectorFloat.Margin = new Thickness(8, 2, 4, 2);
        simBar.Children.Add(inspectorFloat);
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
        // A row dragged by hand keeps its height: the automatic fit below stops.
        workSplit.DragCompleted += (_, _) => timelineDragged = true;
        // Starter subconscious message under the working area.
        Grid.SetRow(starter.SceneHint, 2);
        work.Children.Add(starter.SceneHint);
        work.PropertyChanged += (_, e) => FitTimelineRow(e, work);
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
            stageScene, work, workSplit, stepsFloat, inspectorFloat, timelineFloat, sideToggle, simBar));
        // Screen modes receive the toolbar, transport and bottom block to show or hide.
        InitScreenModes(toolbar, transport, bottom);

        // Tunnel: the show keys reach the window before a focused control (a button takes Space);
        // EditorKeyDown leaves the keys of a text field to it.
        AddHandler(KeyDownEvent, EditorKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, EditorKeyUp, RoutingStrategies.Tunnel);
        // Keys released while the window is inactive never raise KeyUp here, so the held set is
        // emptied.
        Deactivated += (_, _) => held.Clear();

        // Usage statistics count the routed universes: routes whose Kind is not "none", ignoring
        // case (a route with a null Kind still counts); 0 without a session.
        usage = new MacUsage(settings, () => session?.Routes.Count(r => !string.Equals(r.Kind, "none", StringComparison.OrdinalIgnoreCase)) ?? 0);
        // Opened handlers run in the order they are added: usage, MCP, remotes, floats, then the
        // recovery offer and welcome.
        Opened += (_, _) => usage.Start();
        mcp = new MacMcp(settings, () => session, () => steps.SelectedIndex,
            i => steps.SelectedIndex = i, () => { scenePanel.Refresh(); UpdateTitle(); });
        Opened += (_, _) => mcp.StartIfEnabled();
        poursuite = new MacPoursuite(() => session);
        remote = new MacRemote(settings, () => session, RemoteGo);
        Opened += (_, _) => remote.StartAll();
        BuildMenus(root);
        Opened += (_, _) => RestoreFloats();
        Opened += (_, _) => OfferRecoveryAndWelcome(args);

        timer.Tick += (_, _) => Tick();
        timer.Start();
        // Closing is held back while there are unsaved changes or a running show; Closed tears
        // everything down.
        Closing += OnClosing;
        Closed += (_, _) => TearDown();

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
        var soireePath = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal) && File.Exists(a));
        status.Text = Loc.T("Chargement de la salle et du show…");
        // Opens the given file, or the last show when there is none; the task is kept in
        // initialLoad.
        initialLoad = OpenInitialShow(soireePath);
        if (args.Contains("--go"))
        {
            // GO one second after the show loaded above is ready.
            DispatcherTimer.RunOnce(async () => { await initialLoad!; await Task.Delay(1000); session?.Engine.Go(); }, TimeSpan.Zero);
        }

        // The test switches wait two seconds for the show.
        if (args.Contains("--edit-test"))
            DispatcherTimer.RunOnce(TestSetLight, TimeSpan.FromSeconds(2));

        if (args.Contains("--tools-test"))
            DispatcherTimer.RunOnce(TestCoverArea, TimeSpan.FromSeconds(2));

        var mediaTestAt = Array.IndexOf(args, "--timeline-test");
        if (mediaTestAt >= 0 && mediaTestAt + 1 < args.Length)
        {
            // The argument after "--timeline-test" is a media path, added to the first step.
            var media = args[mediaTestAt + 1];
            DispatcherTimer.RunOnce(() => OpenWithMedia(media), TimeSpan.FromSeconds(2));
        }

        if (args.Contains("--blocks-test"))
            DispatcherTimer.RunOnce(() => TestTimelineItems(args), TimeSpan.FromSeconds(2));

        if (args.Contains("--move-test"))
            DispatcherTimer.RunOnce(TestMoveFixture, TimeSpan.FromSeconds(2));

        var imageTestAt = Array.IndexOf(args, "--image-test");
        if (imageTestAt >= 0 && imageTestAt + 1 < args.Length)
        {
            // Runs at once during construction; it logs the size, the first three bytes of rgb
            // and its last three, which for a 9-byte array are indexes 6, 7 and 8.
            var image = MacImage.Load(args[imageTestAt + 1]);
            AppLog.Info("test", image == null ? "image: null" : $"image {image.Value.w}x{image.Value.h}, first pixel {image.Value.rgb[0]},{image.Value.rgb[1]},{image.Value.rgb[2]}, last {image.Value.rgb[^3]},{image.Value.rgb[^2]},{image.Value.rgb[^1]}");
        }

        if (args.Contains("--assistant"))
            Opened += async (_, _) => { await initialLoad!; OpenAssistant(); };

        if (args.Contains("--mcp-test"))
            Opened += (_, _) => status.Text = mcp.SetEnabled(true) ?? $"MCP {mcp.Port}";
        if (args.Contains("--mcp-window"))
            Opened += (_, _) => OpenMcp();
        // Registration also requires the DORVIVEX_MCP_HOME environment variable to be set and not
        // blank.
        if (args.Contains("--mcp-connect") && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DORVIVEX_MCP_HOME")))
            Opened += (_, _) => TestConnectClients();

        if (args.Contains("--poursuite-test"))
            DispatcherTimer.RunOnce(TestPoursuite, TimeSpan.FromSeconds(2));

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
            DispatcherTimer.RunOnce(TestOrient, TimeSpan.FromSeconds(2));

        if (args.Contains("--fixtures-test"))
            DispatcherTimer.RunOnce(() => TestAddFixtures(args), TimeSpan.FromSeconds(2));

        if (args.Contains("--groups-test"))
            DispatcherTimer.RunOnce(TestFixture, TimeSpan.FromSeconds(2));

        if (args.Contains("--connections"))
            Opened += async (_, _) => { await initialLoad!; await EditConnections(); };

        // "--scene" needs a scene number after it (1 = the first); that scene is played after 1.5
        // seconds, after the show has loaded.
        var sceneAt = Array.IndexOf(args, "--scene");
        if (sceneAt >= 0 && sceneAt + 1 < args.Length && int.TryParse(args[sceneAt + 1], out int sn))
            DispatcherTimer.RunOnce(async () => { await initialLoad!; JumpToStepNumber(sn); }, TimeSpan.FromSeconds(1.5));
    }
}
