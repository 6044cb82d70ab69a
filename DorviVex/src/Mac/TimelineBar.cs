/*
 * Builds the transport and editing bar that docks above the timeline view. It has a tool line
 * (rewind, play/pause, add track, zoom, position readout, auto-fade switch) and an edit line (add
 * blocks, start/duration/fade fields, fields specific to the block type, delete). The bar keeps no
 * show data of its own: each action fetches the current ShowSession through the session delegate,
 * edits the step shown by View, then calls Changed on the session, refreshes View and re-syncs the
 * fields. Selection changes in View drive Sync, which loads the selected block into the fields and
 * rebuilds the type-specific row; typing in the numeric fields is debounced for 350 ms before
 * Commit writes the values back to the block held in shown. A 50 ms timer runs only while the bar
 * is attached to the visual tree; it mirrors the engine state onto the controls and, in edit mode,
 * pauses playback at the end of the timeline.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using DorviVex.Core;
using DorviVex.Core.Files;
using Track = DorviVex.Core.Files.Track;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

/// <summary>
/// Transport et édition de la timeline, en toolbar dockée sous la scène.
///
/// Ligne du haut : retour timeline à zéro, play/pause, ajout de piste, zoom, position de
/// lecture, débrayage de l'auto-fade.
/// Édition : ajout de blocs (média, autres, groupe, effet), durées et fondus du bloc
/// sélectionné, champs propres à son type, suppression du bloc.
/// </summary>
public sealed class TimelineBar : DockPanel
{
    /// <summary>
    /// Same text as the trajectory entry of MenuOthers, so MakeOther can use it as a constant case
    /// label while the other entries are matched as literals.
    /// </summary>
    private const string OtherTrajectory = "Trajectoire…";

    /// <summary>
    /// Keys of the « + Autre… » menu. Each key is translated only for display and reaches MakeOther
    /// untranslated. MakeOther switches on these exact strings, so an entry whose text has no
    /// matching case falls to the default branch and produces no block.
    /// </summary>
    private static readonly string[] MenuOthers =
    [
        "Stop son", "Niveau sonore", "Démarrer une séquence parallèle…",
        "Terminer la séquence parallèle…", "Silence", "Noir", "Pause (attendre)",
        "Attendre une touche…", "Attendre une heure, une date, le soleil…",
        "Attendre une réplique…", "Aller à la scène…", "Afficheur…", "Prise…",
        "Robot…", "Masque…", "Effet dynamique…", "Trajectoire…", "Pixel mapping…",
    ];

    /// <summary>
    /// Static, so a copied track stays available across bars and shows. It holds a clone taken at
    /// copy time: later edits to the source track do not reach it, and each paste clones it again,
    /// so the clipboard itself is never placed in a step.
    /// </summary>
    private static Track? trackClipboard;

    /// <summary>
    /// Called on every action instead of being cached, so the bar follows whichever show is
    /// currently open; a null result makes almost every handler return early or report that no show
    /// is open.
    /// </summary>
    private readonly Func<ShowSession?> session;
    /// <summary>
    /// Receives the status and error texts shown to the user: no show open, no trajectory in the
    /// project, media added with its duration, and copy failures.
    /// </summary>
    private readonly Action<string> report;
    /// <summary>
    /// Public timeline view that this bar drives; the constructor subscribes to its selection,
    /// move, seek, double-click, menu and drop events.
    /// </summary>
    public readonly TimelineView View = new();
    private readonly ScrollViewer scroller;
    /// <summary>
    /// Optional hook for trajectory blocks. It returns true when it handled the block; when it is
    /// null, the trajectory entries and buttons are not offered and a double-click falls through to
    /// the generic block sheet.
    /// </summary>
    public Func<TimelineItem, Task<bool>>? OpenTrajectory;
    /// <summary>
    /// Without this hook EditWaitLine returns false, so a new wait-line block is never placed and
    /// the edit button of an existing one does nothing.
    /// </summary>
    public Func<Window, TimelineItem, Task<bool>>? EditWaitLineDialog;
    /// <summary>
    /// Invoked just before the session opens an effect for editing in EditEffect.
    /// </summary>
    public Action? BeforeEffectEdit;
    /// <summary>
    /// Supplies the names of the targets currently checked; ReplaceBySelection drops the "*" entry
    /// from this list.
    /// </summary>
    public Func<string[]>? SceneTargets;
    /// <summary>Texte de la ligne d'attente réplique — fourni par le shell.</summary>
    public Func<EngineStats, string>? LineWaitText;
    /// <summary>
    /// When set, its answer takes precedence over the play toggle's own checked state in Playing.
    /// </summary>
    public Func<bool>? IsPlaying;
    /// <summary>
    /// Forwards to the view's delegate, so the bar and the view always read the same showtime
    /// state.
    /// </summary>
    public Func<bool> ShowtimeActive { get => View.ShowtimeActive; set => View.ShowtimeActive = value; }
    /// <summary>
    /// Rewound, PlayToggled and SeekRequested are raised after the engine has been updated; with no
    /// session open they are still raised, without any engine change.
    /// </summary>
    public event Action? Rewound;
    public event Action<bool>? PlayToggled;
    public event Action<double>? SeekRequested;
    /// <summary>
    /// Carries the checked state of the box, so true means automatic advance has just been switched
    /// off.
    /// </summary>
    public event Action<bool>? AutoFadeToggled;
    /// <summary>Mode édition (show arrêté) : la lecture s'arrête en fin de timeline pour que
    /// player et curseur restent calés.</summary>
    public bool StopAtEndInEdit { get; set; }

    /// <summary>
    /// The four fields share Num's range of 0 to 36000 s with one decimal; their ValueChanged
    /// handler starts the debounce unless Sync is writing them.
    /// </summary>
    private readonly NumericUpDown start = Num(), length = Num(), fadeIn = Num(), fadeOut = Num();
    /// <summary>
    /// Enabled only while a block is selected, as set in Sync; it deletes the current selection of
    /// View.
    /// </summary>
    private readonly Button delete = new() { Content = Loc.T("Supprimer le bloc") };
    /// <summary>
    /// Shows the selected block's label or a hint when nothing is selected; text longer than 340 px
    /// is cut with an ellipsis.
    /// </summary>
    private readonly TextBlock what = new()
    {
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0), MinWidth = 120, MaxWidth = 340,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    /// <summary>
    /// Restarted by each change in the numeric fields, so Commit runs once, 350 ms after the last
    /// change; Sync flushes it early when the selection moves to another block.
    /// </summary>
    private readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Drives TickTransport; started and stopped with attachment to the visual tree.
    /// </summary>
    private readonly DispatcherTimer transportTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// -1 means no GO is pending. While it holds a step index, TickTransport never pauses at the
    /// timeline end, and it goes back to -1 on the first tick where the engine reports that step as
    /// current.
    /// </summary>
    private int pendingGoStep = -1;

    /// <summary>Appelé par le shell après un GO : tant que la scène visée n'est pas atteinte,
    /// l'arrêt en fin de timeline reste suspendu.</summary>
    public void GoIssued(int targetStep) { pendingGoStep = targetStep; }
    /// <summary>
    /// True while Sync or a Push writes controls from code; change handlers test it so those writes
    /// are not taken as user edits and do not start the debounce or write back to the block.
    /// </summary>
    private bool syncing;
    /// <summary>Le bloc dont les champs montrent les valeurs : une saisie en attente lui revient.</summary>
    private TimelineItem? shown;
    /// <summary>
    /// Holds the controls built by BuildExtra for the selected block's type; cleared and refilled
    /// on every Sync.
    /// </summary>
    private readonly StackPanel extra;

    private readonly ToggleButton playToggle;
    private readonly TextBlock timePos;
    private readonly CheckBox autoFadeOff;
    /// <summary>
    /// Kept so AddTool can append controls from the shell after the built-in tools.
    /// </summary>
    private readonly Panel toolLine;

    /// <summary>
    /// Factory for the four numeric fields, which share the same range and one-decimal format.
    /// </summary>
    private static NumericUpDown Num() => new()
    {
        Minimum = 0, Maximum = 36000, Increment = 0.1m, Width = 76, ShowButtonSpinner = false,
        FormatString = "0.0", Margin = new Thickness(4, 2, 10, 2), VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Adds a control at the end of the tool line, after the built-in tools.
    /// </summary>
    public void AddTool(Control c) => toolLine.Children.Add(c);

    /// <summary>
    /// Builds both lines, wires each control to its handler and to the View events, then calls Sync
    /// once so the fields start disabled and the hint text is shown.
    /// </summary>
    public TimelineBar(Func<ShowSession?> session, Action<string> report)
    {
        this.session = session;
        this.report = report;
        // Dark grey background of the whole bar, behind both tool lines and around the scroller.
        Background = new SolidColorBrush(Color.FromRgb(36, 36, 44));

        // Deux lignes d'outils au-dessus de la timeline.
        var toolLine = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 4, 8, 0) };
        // The tool buttons have Focusable false, so clicking them does not take keyboard focus
        // away from the control that holds it.
        var rewind = new Button { Content = "⏮", Width = 30, Focusable = false,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(rewind, Loc.T("Ramener la ligne d'exécution à zéro"));
        // Rewind only moves the cursor to zero; playback state is left as it is.
        rewind.Click += (_, _) => Rewind();

        playToggle = new ToggleButton { Content = "▶", Width = 30, Margin = new Thickness(3, 0, 0, 0),
            Focusable = false, HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(playToggle, Loc.T("Lecture / pause de la timeline (édition : en pause par défaut)"));
        // The handler reads IsChecked after the toggle has switched, so it sees the new state.
        playToggle.Click += (_, _) => PlayToggle();

        var addTrack = new Button { Content = Loc.T("+ piste"), Padding = new Thickness(6, 2),
            Margin = new Thickness(10, 0, 0, 0), Focusable = false };
        addTrack.Click += (_, _) => AddTrack();

        var zoomOut = new Button { Content = "−", Width = 26, Margin = new Thickness(14, 0, 0, 0),
            Focusable = false, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Zoom factors 0.8 and 1.25 are inverses, so one step out followed by one step in returns
        // to the same scale.
        zoomOut.Click += (_, _) => View.Zoom(0.8);
        var zoomIn = new Button { Content = "+", Width = 26, Margin = new Thickness(3, 0, 0, 0),
            Focusable = false, HorizontalContentAlignment = HorizontalAlignment.Center };
        zoomIn.Click += (_, _) => View.Zoom(1.25);
        // The hint text is chosen once at construction from TimelineView.TouchMode: pinch on touch
        // devices, Ctrl+wheel otherwise.
        var zoomHint = new TextBlock { Text = TimelineView.TouchMode ? Loc.T("zoom : pincez avec deux doigts") : Loc.T("zoom (Ctrl+molette)"), FontSize = 10,
            Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 102)) };

        // A monospace font keeps the time readout from shifting width as the digits change every
        // 50 ms.
        timePos = new TextBlock { FontFamily = new FontFamily("Menlo, Consolas, monospace"), FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0xe2, 0x4b, 0x4a)),
            Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, MinWidth = 90 };
        ToolTip.SetTip(timePos, Loc.T("Position de la ligne rouge"));
        autoFadeOff = new CheckBox
        {
            Content = Loc.T("Débrayer l'auto-fade"), FontSize = 12, Margin = new Thickness(20, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, Focusable = false,
        };
        ToolTip.SetTip(autoFadeOff, Loc.T("Coché : aucune scène ne s'enchaîne toute seule (auto-fade / enchaîné), et un GO arrive sur la scène SANS jouer sa timeline (état final figé, pas de son, pas de blocs). On avance et on lit tout manuellement — utile pour éditer/tester."));
        // Checked means automatic advance is off, so the engine's AutoAdvanceEnabled receives the
        // inverse. TickTransport later aligns the box with the engine when the flag is changed
        // elsewhere, without going through this handler.
        autoFadeOff.Click += (_, _) =>
        {
            bool off = autoFadeOff.IsChecked == true;
            session()?.Engine.AutoAdvanceEnabled = !off;
            AutoFadeToggled?.Invoke(off);
        };

        // The tools appear on the line in this order; controls added later through AddTool follow
        // them.
        foreach (Control c in new Control[] { rewind, playToggle, addTrack, zoomOut, zoomIn, zoomHint, timePos, autoFadeOff })
            toolLine.Children.Add(c);
        // The constructor's local of the same name hides the field, so the filled panel is stored
        // explicitly here for AddTool.
        this.toolLine = toolLine;

        // Second line: add buttons, selected block label, numeric fields, type-specific row and
        // delete button, wrapping when the bar is narrow.
        var editLine = new WrapPanel { Margin = new Thickness(0, 4) };
        var addItem = new Button { Content = Loc.T("＋ Son / vidéo…"), Margin = new Thickness(8, 2) };
        // The handler is awaited inside an async lambda, so the file picker and the copy run
        // without blocking the UI.
        addItem.Click += async (_, _) => await AddMedia();

        var addOther = new Button { Content = Loc.T("＋ Autre…"), Margin = new Thickness(0, 2, 8, 2) };
        var menu = new MenuFlyout();
        // Each iteration captures its own key, so each menu item passes its own untranslated key
        // to AddOther.
        foreach (var key in MenuOthers)
        {
            var item = new MenuItem { Header = Loc.T(key) };
            item.Click += async (_, _) => await AddOther(key);
            menu.Items.Add(item);
        }
        addOther.Flyout = menu;

        var groupBtn = new Button { Content = Loc.T("＋ Groupe…"), Margin = new Thickness(0, 2, 8, 2) };
        ToolTip.SetTip(groupBtn, Loc.T("Couleur des blocs lumière sur la timeline"));
        // Group names are read at click time from the open show; with no session the list is null
        // and ShowListMenu shows a single disabled (aucun) entry.
        groupBtn.Click += (_, _) => ShowListMenu(groupBtn,
            session()?.Patch.Venue.Groups.Select(g => g.Name).ToList(), AddGroupLook);

        var effectBtn = new Button { Content = Loc.T("＋ Effet…"), Margin = new Thickness(0, 2, 8, 2) };
        // A chosen effect becomes a 10 s effect block that references the effect by name, placed
        // at the playhead by AddLightBlock.
        effectBtn.Click += (_, _) => ShowListMenu(effectBtn,
            session()?.Effects.Effects.Select(e => e.Name).ToList(),
            n => AddLightBlock(new TimelineItem { Type = "effect", Duration = 10, Ref = n }));

        // Deletes the selected block through the session for the step shown, then refreshes the
        // view and re-syncs so the fields clear and disable.
        delete.Click += (_, _) =>
        {
            var s = session();
            if (s == null) return;
            var item = View.SelectedItem;
            if (item != null) { s.DeleteItem(View.Step, item); View.Refresh(); Sync(); }
        };

        editLine.Children.Add(addItem);
        editLine.Children.Add(addOther);
        editLine.Children.Add(groupBtn);
        editLine.Children.Add(effectBtn);
        editLine.Children.Add(what);
        (string Label, NumericUpDown N)[] numbers = { (Loc.T("Départ (s)"), start), (Loc.T("Durée (s)"), length), (Loc.T("Fondu entrée (s)"), fadeIn), (Loc.T("Fondu sortie (s)"), fadeOut) };
        // Adds each label followed by its field, in the order start, duration, fade-in, fade-out.
        foreach (var (label, n) in numbers)
        {
            editLine.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(4, 0, 0, 0) });
            editLine.Children.Add(n);
            // Stop then Start restarts the interval, so typing 1, 2 and 5 quickly triggers a
            // single Commit 350 ms after the last key.
            n.ValueChanged += (_, _) => { if (!syncing) { debounce.Stop(); debounce.Start(); } };
        }

        // Champs spécifiques au type du bloc, à la suite des champs génériques.
        extra = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center };
        // The type-specific row sits after the generic fields and before the delete button.
        editLine.Children.Add(extra);

        editLine.Children.Add(delete);

        // The tick stops the timer first so Commit runs once per burst of typing; Sync tests
        // IsEnabled to tell whether an edit is still pending.
        debounce.Tick += (_, _) => { debounce.Stop(); Commit(); };

        // With two Top docks, toolLine sits above editLine; the scroller, added last, fills the
        // space left below them.
        DockPanel.SetDock(toolLine, Dock.Top);
        DockPanel.SetDock(editLine, Dock.Top);
        Children.Add(toolLine);
        Children.Add(editLine);

        // The view scrolls both ways when its content exceeds the space left under the two tool
        // lines.
        scroller = new ScrollViewer { Content = View, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The view receives the scroller so it can act on its own scrolling.
        View.Scroller = scroller;
        View.HorizontalAlignment = HorizontalAlignment.Left;
        View.VerticalAlignment = VerticalAlignment.Top;
        Children.Add(scroller);

        // Any selection change in the view reloads the fields through Sync.
        View.SelectionChanged += Sync;
        // After a block is moved in the view, the step is marked changed and the fields reload the
        // moved block's new times.
        View.Moved += () => { session()?.Changed(View.Step); Sync(); };
        // Clicks on the time ruler go through Seek, which moves the engine before notifying
        // subscribers.
        View.SeekRequested += Seek;
        View.BlockDoubleClicked += it => OpenBlock(it);
        // Right-click or long press on a block or a track opens the matching context menu at the
        // pointer position.
        View.BlockMenuRequested += BlockMenu;
        View.TrackMenuRequested += TrackMenu;
        // The Task returned by Dropped is not awaited here; the drop finishes after any dialog it
        // opens closes.
        View.DropRequested += (p, row, t) => Dropped(p, row, t);
        transportTimer.Tick += (_, _) => TickTransport();
        // The transport timer runs only while the bar is on screen, so a detached bar polls no
        // engine.
        AttachedToVisualTree += (_, _) => transportTimer.Start();
        DetachedFromVisualTree += (_, _) => transportTimer.Stop();
        Sync();
    }

    /// <summary>
    /// Window that owns the bar; dialogs need it, and the methods that open them return false when
    /// it is null.
    /// </summary>
    private Window? Owner => AppWindows.Of(this);

    /// <summary>
    /// Shell answer first, else the play toggle's checked state, with an unchecked toggle counting
    /// as not playing.
    /// </summary>
    private bool Playing => IsPlaying?.Invoke() ?? playToggle.IsChecked == true;

    /// <summary>Timeline à zéro sans lancer la lecture.</summary>
    private void Rewind()
    {
        var r = session();
        if (r != null) SeekEngine(r.Engine, 0);
        // Raised even when no session is open, in which case no engine was moved.
        Rewound?.Invoke();
    }

    /// <summary>
    /// Seek requested from the view: moves the engine when a show is open, then forwards the time
    /// to subscribers.
    /// </summary>
    private void Seek(double t)
    {
        var r = session();
        if (r != null) SeekEngine(r.Engine, t);
        SeekRequested?.Invoke(t);
    }

    /// <summary>Déplace le curseur ; si la scène affichée n'est pas celle du moteur, on y
    /// saute d'abord en gardant l'état lecture/pause.</summary>
    private void SeekEngine(Engine engine, double t)
    {
        // Jumps only when the view shows a real step (index ≥ 0) different from the engine's
        // current step. JumpTo is followed by setting Paused from Playing, so seeking into another
        // step keeps playback running or paused as it was; the seek then applies within the new
        // step.
        if (engine.Snapshot().CurrentStep != View.Step && View.Step >= 0)
        {
            engine.JumpTo(View.Step);
            engine.Paused = !Playing;
        }
        engine.SeekInStep(t);
    }

    private void PlayToggle()
    {
        // Uses the toggle's new state after the click and switches its glyph between play and
        // pause.
        bool play = playToggle.IsChecked == true;
        playToggle.Content = play ? "⏸" : "▶";
        if (session() is { } r)
        {
            var e = r.Engine;
            if (play)
            {
                var stats = e.Snapshot();
                // Starting playback cancels a pending time or key wait; without this the engine
                // would stay held on the wait after Paused is cleared.
                if (stats.WaitUntil.HasValue || stats.WaitKey != null)
                    e.CancelWait();
            }
            e.Paused = !play;
        }
        // Raised even without a session, with the new play state.
        PlayToggled?.Invoke(play);
    }

    /// <summary>Format horaire : sous la minute « 12.50 s », sinon « 1:03.25 ».</summary>
    public static string FormatTime(double t)
    {
        // Example: t = 63.25 gives min 1 and sec 3.25, shown as 1:03.25; t = 12.5 gives min 0,
        // shown as 12.50 s. The decimal separator follows the current culture.
        int min = (int)(t / 60.0);
        double sec = t - min * 60;
        return min > 0 ? $"{min}:{sec:00.00}" : $"{sec:0.00} s";
    }

    /// <summary>Position courante, ou l'attente en cours (heure, réplique, touche), ou un
    /// fondu.</summary>
    public string PositionText(EngineStats s)
    {
        // The time and fade readouts only make sense when the engine plays the step the view
        // shows.
        bool sameStep = s.CurrentStep >= 0 && s.CurrentStep == View.Step;
        // The view's playhead wins when set (≥ 0); otherwise the engine's seconds within the step
        // are used.
        double t = View.PlayHead >= 0 ? View.PlayHead : s.SecondsInStep;
        // Time wait: shows the wait label and the deadline as abbreviated day, hour, « h »,
        // minutes; the countdown suffix is added only while the deadline is still in the future.
        if (s.WaitUntil is { } deadline)
            return $"⏳ {s.WaitLabel} → {deadline:ddd HH}h{deadline:mm}" +
                   $"{((deadline - DateTime.Now).TotalSeconds > 0 ? Loc.T(" (dans {0})", WaitSchedule.Hms((deadline - DateTime.Now).TotalSeconds)) : "")}";
        // Line waits are a kind of WaitKey recognised by Conduct.IsLineWait; they are tested
        // before the generic key case below, which would otherwise catch them.
        if (s.WaitKey is { } lineKey && Conduct.IsLineWait(lineKey))
        {
            // Until the shell can supply a text, the readout shows the wait message shortened
            // through TimelineView.FirstLine with a limit of 40.
            string? line = LineWaitText?.Invoke(s);
            return line == null
                ? "🎤 « " + TimelineView.FirstLine(s.WaitMessage, 40) + " »"   // pas encore mesuré (audio en chargement)
                : $"⏳ {line}";
        }
        // Key wait: the message, when not blank, is quoted before the arrow, followed by the key's
        // display label.
        if (s.WaitKey is { } key) return Loc.T("⌨ attente {0}→ « {1} »", string.IsNullOrWhiteSpace(s.WaitMessage) ? "" : "« " + s.WaitMessage + " » ", Conduct.KeyLabel(key));
        // Empty when the engine is on another step than the view; otherwise a running fade takes
        // priority over the position time.
        return sameStep ? (s.FadeRemaining > 0 ? Loc.T("fondu {0:0.0} s", s.FadeRemaining) : FormatTime(t)) : "";
    }

    /// <summary>Tick du player (50 ms) : affichage de la position, et en édition, si la
    /// timeline est arrivée à sa fin pendant la lecture, passage en pause pour garder player
    /// et curseur alignés.</summary>
    private void TickTransport()
    {
        // The tick polls the engine every 50 ms, so changes made elsewhere reach the controls
        // within that delay.
        var r = session();
        // No show open: clears the readout and leaves the controls as they are.
        if (r == null) { timePos.Text = ""; return; }
        var engine = r.Engine;
        var s = engine.Snapshot();
        // With no delegate the show counts as not started.
        bool inShowTime = ShowtimeActive?.Invoke() ?? false;   // true si le show est démarré

        // The GO has reached its target step, so the timeline-end pause may apply again.
        if (pendingGoStep >= 0 && s.CurrentStep == pendingGoStep)
            pendingGoStep = -1;                                // GO arrivé

        bool atTimelineEnd = false;
        // The end-of-timeline pause requires all of these: edit mode requested, show not running,
        // no pending GO, playing and not paused, no fade running, and a step index inside the
        // show.
        if (StopAtEndInEdit && !inShowTime                     // édition seulement
            && pendingGoStep < 0                               // ni pendant une transition pré-GO
            && Playing && !s.Paused && s.FadeRemaining <= 0 && s.CurrentStep >= 0
            && s.CurrentStep < r.Show.Steps.Count)
        {
            // The step is read from the show by the engine's index, which the bounds test just
            // above guarantees to be valid.
            var step = r.Show.Steps[s.CurrentStep];
            // Looping steps and steps that advance on their own (trigger starting with auto, or
            // chain) keep running. Others pause 0.06 s past Conduct.TimelineEnd; with an end at
            // 12.0 s the pause happens on the first tick where SecondsInStep ≥ 12.06, at most
            // about 50 ms later.
            if (!step.Loop && !step.Trigger.StartsWith("auto", StringComparison.OrdinalIgnoreCase)
                && !step.Trigger.Equals("chain", StringComparison.OrdinalIgnoreCase)
                && s.SecondsInStep >= Conduct.TimelineEnd(step) + 0.06)
            {
                // Pauses the engine and the toggle together, and tells subscribers playback
                // stopped.
                engine.Paused = true;
                playToggle.IsChecked = false;
                playToggle.Content = "▶";
                // The snapshot s predates this pause and still says not paused; the flag keeps the
                // block below from turning the toggle back on during this same tick.
                atTimelineEnd = true;
                PlayToggled?.Invoke(false);
            }
        }
        // The readout uses the same snapshot as the checks above.
        timePos.Text = PositionText(s);
        // IsChecked equal to Paused means the toggle and the engine disagree, so the toggle
        // follows the engine; this covers pauses and resumes made outside this bar.
        if (!atTimelineEnd && playToggle.IsChecked == s.Paused)
        {
            playToggle.IsChecked = !s.Paused;
            playToggle.Content = s.Paused ? "▶" : "⏸";
        }
        // La case suit l'état du moteur, même changé ailleurs — sans déclencher son Click.
        if (autoFadeOff.IsChecked == engine.AutoAdvanceEnabled)
            autoFadeOff.IsChecked = !engine.AutoAdvanceEnabled;
    }

    /// <summary>Piste courante de la vue, ou la piste de ce nom si elle existe déjà, sinon
    /// on la crée.</summary>
    private Track TargetTrack(ShowStep st, string defaultName)
    {
        // Tries the view's current track by case-insensitive name, then a track named defaultName;
        // only when both miss is a new track appended to the step. The new track is added without
        // calling Changed, which callers do through Place.
        var t = View.CurrentTrack != null
            ? st.Tracks.FirstOrDefault(x => x.Name.Equals(View.CurrentTrack, StringComparison.OrdinalIgnoreCase)) : null;
        t ??= st.Tracks.FirstOrDefault(x => x.Name.Equals(defaultName, StringComparison.OrdinalIgnoreCase));
        if (t == null)
        {
            t = new Track { Name = defaultName };
            st.Tracks.Add(t);
        }
        return t;
    }

    /// <summary>Nom libre pour une nouvelle piste (« … (2) » si déjà pris).</summary>
    private static string UniqueTrackName(ShowStep st, string baseName)
    {
        // Example: with « Lumière » and « Lumière (2) » present, n = 2 is taken and n = 3 returns
        // « Lumière (3) ». The name is rebuilt from baseName each time, so suffixes do not pile
        // up.
        string name = baseName;
        for (int n = 2; st.Tracks.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); n++)
            name = $"{baseName} ({n})";
        return name;
    }

    private void AddTrack()
    {
        // Needs an open show and a step in the view; otherwise nothing happens.
        var s = session();
        if (s == null || View.Current is not { } st) return;
        // Named from the track count plus one, so a step with two tracks gets number 3; unlike
        // duplicated or pasted tracks, this name is not compared with existing ones.
        st.Tracks.Add(new Track { Name = Loc.T("Piste {0}", st.Tracks.Count + 1) });
        TracksChanged(s);
    }

    /// <summary>
    /// Common ending of track edits: marks the step changed, redraws the view and reloads the
    /// fields.
    /// </summary>
    private void TracksChanged(ShowSession s)
    {
        s.Changed(View.Step);
        View.Refresh();
        Sync();
    }

    /// <summary>
    /// index comes from the view; no show, no step or an out-of-range index opens no menu. The
    /// actions capture the track object, not the index, so they still target it if the list order
    /// has changed by the time they run.
    /// </summary>
    private void TrackMenu(int index, Point at)
    {
        var s = session();
        if (s == null || View.Current is not { } st || index < 0 || index >= st.Tracks.Count) return;
        var track = st.Tracks[index];
        var menu = new ContextMenu();
        // Creates an entry, wires its action and adds it to the menu in call order; enabled
        // defaults to true.
        MenuItem Item(string header, Action act, bool enabled = true)
        {
            var mi = new MenuItem { Header = header, IsEnabled = enabled };
            mi.Click += (_, _) => act();
            menu.Items.Add(mi);
            return mi;
        }
        // Looks the track up again by reference at click time; a target position outside the list
        // is ignored, for example moving the first track up.
        void Move(int dir)
        {
            // dir is -1 to move up and +1 to move down; i and j are the old and new positions.
            int i = st.Tracks.IndexOf(track), j = i + dir;
            if (i < 0 || j < 0 || j >= st.Tracks.Count) return;
            st.Tracks.RemoveAt(i);
            st.Tracks.Insert(j, track);
            TracksChanged(s);
        }
        // Moving up is disabled on the first track and moving down on the last, based on the index
        // when the menu opened.
        Item(Loc.T("Monter la piste"), () => Move(-1), index > 0);
        Item(Loc.T("Descendre la piste"), () => Move(1), index < st.Tracks.Count - 1);
        menu.Items.Add(new Separator());
        // The copy made by JsonStore.Clone is inserted just below the source under a free name, so
        // duplicating « Son » gives « Son (2) ».
        Item(Loc.T("Dupliquer la piste"), () =>
        {
            var copy = JsonStore.Clone(track);
            copy.Name = UniqueTrackName(st, track.Name);
            st.Tracks.Insert(st.Tracks.IndexOf(track) + 1, copy);
            TracksChanged(s);
        });
        // Stores a clone, so later edits to this track do not change what will be pasted.
        Item(Loc.T("Copier la piste"), () => trackClipboard = JsonStore.Clone(track));
        // Appended at the end under a free name and made current, so the next block added without
        // a chosen track goes to it.
        Item(Loc.T("Coller la piste"), () =>
        {
            if (trackClipboard == null) return;
            var copy = JsonStore.Clone(trackClipboard);
            copy.Name = UniqueTrackName(st, copy.Name);
            st.Tracks.Add(copy);
            View.CurrentTrack = copy.Name;
            TracksChanged(s);
        }, trackClipboard != null);
        menu.Items.Add(new Separator());
        // A null or blank answer leaves the track unchanged; otherwise the trimmed name is used.
        Item(Loc.T("Renommer la piste…"), async () =>
        {
            string? name = await MacDialogs.Prompt(Owner, Loc.T("Renommer la piste"), Loc.T("Nom :"), track.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // Les items qui nomment cette piste pour stopper ses sons (audio-stop) suivent.
            foreach (var it in st.Tracks.SelectMany(t => t.Items))
                if (it.StopTracks is { } list)
                    for (int i = 0; i < list.Count; i++)
                        if (list[i].Equals(track.Name, StringComparison.OrdinalIgnoreCase)) list[i] = name;
            // The view's current track follows the rename so later additions keep going to this
            // track.
            if (string.Equals(View.CurrentTrack, track.Name, StringComparison.OrdinalIgnoreCase)) View.CurrentTrack = name;
            // The old name is used by the comparisons above, so the new one is assigned only after
            // them.
            track.Name = name;
            TracksChanged(s);
        });
        // Asks for confirmation only when the track holds items; an empty track is removed at
        // once. If it was the current track, the first remaining track, or null when none remain,
        // becomes current.
        Item(Loc.T("Supprimer la piste"), async () =>
        {
            if (track.Items.Count > 0 && !await MacDialogs.Confirm(Owner,
                    Loc.T("Supprimer la piste « {0} » et ses {1} élément(s) ?", track.Name, track.Items.Count),
                    null, MacIcon.Warning)) return;
            st.Tracks.Remove(track);
            if (string.Equals(View.CurrentTrack, track.Name, StringComparison.OrdinalIgnoreCase))
                View.CurrentTrack = st.Tracks.FirstOrDefault()?.Name;
            TracksChanged(s);
        });
        OpenMenu(menu, at);
    }

    private void OpenMenu(ContextMenu menu, Point at)
    {
        // Anchors a 1×1 rectangle at the pointer position in view coordinates, so the menu's
        // top-left corner opens at that point and grows down and to the right.
        menu.Placement = PlacementMode.AnchorAndGravity;
        menu.PlacementAnchor = PopupAnchor.TopLeft;
        menu.PlacementGravity = PopupGravity.BottomRight;
        menu.PlacementRect = new Rect(at, new Size(1, 1));
        menu.Open(View);
    }

    /// <summary>
    /// Common ending after a dialog accepted a change: marks the step changed, redraws the view and
    /// reloads the fields.
    /// </summary>
    private void Committed()
    {
        session()?.Changed(View.Step);
        View.Refresh();
        Sync();
    }

    /// <summary>Double-clic sur un bloc : ouvre l'éditeur du bloc (effet, trajectoire, pixel
    /// mapping, effet dynamique, ou la fiche du bloc).</summary>
    private async Task OpenBlock(TimelineItem item)
    {
        // Without an open show a double-click does nothing.
        var s = session();
        if (s == null) return;
        // An effect block opens the effect editor only when its Ref names an existing effect;
        // otherwise it falls through to the later checks and ends in the generic sheet.
        if (item.Type == "effect" && item.Ref is { } effName && s.Effects.Find(effName) != null)
        {
            EditEffect(effName);
            return;
        }
        // When the trajectory hook is missing or returns false, the block continues to the later
        // checks and ends in EditItem.
        if (item.Type == "trajectory" && OpenTrajectory != null && await OpenTrajectory(item)) return;
        // The dedicated pixel mapping and dynamic effect sheets open only when the block already
        // holds Pix or Fx; a block without them opens the generic sheet.
        if (item.Type == "pixelmap" && item.Pix != null)       // pixel mapping : fiche dédiée
        {
            if (await EditPixelMap(item)) Committed();
            return;
        }
        if (item.Type == "dynfx" && item.Fx != null)           // effet dynamique : idem
        {
            if (await EditDynFx(item)) Committed();
            return;
        }
        // Any other type opens EditItem; only an accepted sheet leads to Committed.
        if (await EditItem(item)) Committed();
    }

    /// <summary>Ouvre l'effet en édition pour la scène courante.</summary>
    private void EditEffect(string name)
    {
        // Needs an open show and a real step index, since the effect is edited for that step.
        var s = session();
        if (s == null || View.Step < 0) return;
        BeforeEffectEdit?.Invoke();
        s.EditEffect(name, View.Step);
    }

    /// <summary>
    /// Chooses the dialog from the block type and returns whether the user accepted; callers turn
    /// true into Committed. Without a session or an owner window it returns false and opens
    /// nothing.
    /// </summary>
    private async Task<bool> EditItem(TimelineItem item)
    {
        var s = session();
        if (s == null || Owner is not { } owner) return false;

        // Robot and mask blocks share one window, which reads the type from the item.
        if (item.Type == "robot" || item.Type == "masque")
        {
            var rwin = new RobotMaskBlockWindow(s, item);
            await rwin.ShowDialog(owner);
            return rwin.Accepted;
        }
        if (item.Type == "plug")
        {
            var pwin = new PlugBlockWindow(s, item);
            await pwin.ShowDialog(owner);
            return pwin.Accepted;
        }
        if (item.Type == "waitline")
            return await EditWaitLine(item);
        // The generic sheet receives the track names of the current step, or an empty list when no
        // step is shown.
        var tracks = View.Current?.Tracks.Select(t => t.Name).ToList() ?? [];
        var win = new BlockPropertiesWindow(s, item, tracks);
        await win.ShowDialog(owner);
        return win.Accepted;
    }

    private async Task<bool> EditWaitLine(TimelineItem item)
    {
        // False when the hook is missing or there is no owner window; otherwise the hook's own
        // answer.
        return EditWaitLineDialog != null && Owner is { } owner && await EditWaitLineDialog(owner, item);
    }

    /// <summary>
    /// Properties and Delete are always present; the effect, trajectory, adjust and replace entries
    /// are added only when their conditions hold for this block.
    /// </summary>
    private void BlockMenu(TimelineItem item, Point at)
    {
        var s = session();
        if (s == null) return;
        var menu = new ContextMenu();
        MenuItem props = new() { Header = Loc.T("Propriétés…") };
        props.Click += async (_, _) => { if (await EditItem(item)) Committed(); };
        menu.Items.Add(props);
        // Like the double-click, the effect entry appears only when the referenced effect exists.
        if (item.Type == "effect" && item.Ref is { } efRef && s.Effects.Find(efRef) != null)
        {
            MenuItem edit = new() { Header = Loc.T("Modifier l'effet…") };
            edit.Click += (_, _) => EditEffect(efRef);
            menu.Items.Add(edit);
        }
        // The trajectory entry needs both a non-empty Ref and the shell hook.
        if (item.Type == "trajectory" && item.Ref is { Length: > 0 } && OpenTrajectory != null)
        {
            MenuItem traj = new() { Header = Loc.T("Modifier la trajectoire…") };
            traj.Click += async (_, _) => await OpenTrajectory(item);
            menu.Items.Add(traj);
        }
        // One entry serves both types; the type is read again at click time to choose the sheet.
        if (item.Type is "dynfx" or "pixelmap")
        {
            MenuItem adjust = new() { Header = Loc.T("Régler l'effet…") };
            adjust.Click += async (_, _) =>
            {
                bool ok = item.Type == "dynfx" ? await EditDynFx(item) : await EditPixelMap(item);
                if (ok) Committed();
            };
            menu.Items.Add(adjust);
        }
        // Replacement applies only to light blocks of type scene.
        if (item.Type == "scene")
        {
            MenuItem repl = new() { Header = Loc.T("Remplacer par la sélection + réglages courants") };
            repl.Click += async (_, _) => await ReplaceBySelection(item);
            menu.Items.Add(repl);
        }
        MenuItem del = new() { Header = Loc.T("Supprimer") };
        // Unlike the delete button, this removes the block the menu was opened on, which may
        // differ from the current selection.
        del.Click += (_, _) => { s.DeleteItem(View.Step, item); View.Refresh(); Sync(); };
        menu.Items.Add(del);
        OpenMenu(menu, at);
    }

    /// <summary>Remplace le contenu d'un bloc lumière par les cibles cochées et leurs
    /// réglages courants.</summary>
    private async Task ReplaceBySelection(TimelineItem item)
    {
        // Needs an open show and a step in the view.
        var s = session();
        if (s == null || View.Current is not { } st) return;
        // The "*" entry is excluded from the checked targets; a missing delegate gives an empty
        // list.
        var targets = (SceneTargets?.Invoke() ?? []).Where(t => t != "*").ToList();
        // With no target left, an info box explains what to do and the block is unchanged.
        if (targets.Count == 0)
        {
            await MacDialogs.Info(Owner, Loc.T("Cochez d'abord des cibles et réglez le panneau."), "DorviVex", MacIcon.Info);
            return;
        }
        // The block's content is rebuilt and its Ref becomes the targets joined with " + ", for
        // example « A + B » for two targets.
        item.Scene = BuildSceneFromSelection(s, st, targets);
        item.Ref = string.Join(" + ", targets);
        Committed();
    }

    /// <summary>
    /// Builds one group state per target, in the order the targets are given.
    /// </summary>
    private static SceneState BuildSceneFromSelection(ShowSession s, ShowStep st, IEnumerable<string> targets)
    {
        var state = new SceneState();
        foreach (string target in targets)
        {
            // État de départ : celui de la scène, sinon celui d'une autre scène.
            var prev = st.Final.Groups.FirstOrDefault(g => string.Equals(g.Group, target, StringComparison.OrdinalIgnoreCase))
                              ?? s.Show.Steps.SelectMany(x => x.Final.Groups)
                                  .FirstOrDefault(g => string.Equals(g.Group, target, StringComparison.OrdinalIgnoreCase));
            // A target counts as a moving head when HasPosition finds a pan channel.
            bool pan = HasPosition(s, target);   // tête mobile ?
            // The capture starts from the state found just above, which is null when no step holds
            // the target.
            var gs = GroupState.CaptureForBlock(prev, target, pan, false);
            // Only moving heads get the shutter and speed defaults.
            if (pan) AddHeadDefaults(s, gs);     // tête mobile : shutter ouvert + vitesse rapide
            state.Groups.Add(gs);
        }
        return state;
    }

    /// <summary>
    /// True when any fixture resolved from the target has a mode with a PositionPan preset channel
    /// (index ≥ 0); a null mode makes the lifted comparison false, so such fixtures never count.
    /// </summary>
    private static bool HasPosition(ShowSession s, string target) =>
        s.Patch.Resolve(target).Any(fx => s.Patch.ModeOf(fx)?.IndexByPreset("PositionPan") >= 0);

    private static void AddHeadDefaults(ShowSession s, GroupState gs)
    {
        // TryAdd keeps any value already captured, so these defaults fill only missing channels.
        gs.Channels ??= new Dictionary<string, int>();
        gs.Channels.TryAdd("Shutter", 255);                // shutter ouvert
        // Fixtures come from the group of the same name; when no group matches, the target name
        // itself is used as a fixture id.
        var group = s.Patch.Venue.Groups.FirstOrDefault(g => g.Name.Equals(gs.Group, StringComparison.OrdinalIgnoreCase));
        foreach (string id in group?.Fixtures ?? [gs.Group])
        {
            var fx = s.Patch.Venue.Fixtures.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
            var mode = fx == null ? null : s.Patch.ModeOf(fx);
            // Unknown fixtures and fixtures without a mode are skipped.
            if (mode == null) continue;
            // Each channel with the SpeedPanTiltSlowFast preset gets 255 unless already present.
            foreach (var ch in mode.Channels)
                if (ch.Channel.Preset.Equals("SpeedPanTiltSlowFast", StringComparison.OrdinalIgnoreCase))
                    gs.Channels.TryAdd(ch.Channel.Name, 255);     // mouvements du bloc : rapides
        }
    }

    private void Sync()
    {
        // Une saisie encore en attente va au bloc qu'elle visait avant que les champs montrent l'autre.
        if (debounce.IsEnabled && shown != View.SelectedItem) { debounce.Stop(); Commit(); }
        // From here on, shown and the fields describe the same block, or nothing when the
        // selection is empty.
        var it = shown = View.SelectedItem;
        // Set so the ValueChanged handlers ignore the writes below and do not start the debounce.
        syncing = true;
        // The numeric fields and the delete button are usable only while a block is selected.
        foreach (var n in new[] { start, length, fadeIn, fadeOut }) n.IsEnabled = it != null;
        delete.IsEnabled = it != null;
        what.Text = it == null
            ? (TimelineView.TouchMode ? Loc.T("Touchez un bloc (appui long : son menu)") : Loc.T("Cliquez sur un bloc"))
            : View.Label(it);
        // With no selection the fields show zeros; missing fades also show 0.
        start.Value = (decimal)(it?.Start ?? 0);
        length.Value = (decimal)(it?.Duration ?? 0);
        fadeIn.Value = (decimal)(it?.FadeIn ?? 0);
        fadeOut.Value = (decimal)(it?.FadeOut ?? 0);
        // Rebuilt while syncing is still true, so change handlers fired while controls are set up
        // are ignored.
        BuildExtra(it);
        syncing = false;
    }

    /// <summary>
    /// Writes the four field values into shown, not into the current selection, so an edit pending
    /// across a selection change lands on the block it was typed for. Needs an open show and a
    /// shown block.
    /// </summary>
    private void Commit()
    {
        var s = session();
        if (s == null || shown is not { } it) return;
        it.Start = (double)(start.Value ?? 0);
        double dur = (double)(length.Value ?? 0);
        // A field at 0 keeps a missing duration missing: with dur 0 and Duration null the block
        // stays null, while with Duration 5 it becomes 0, and any positive value is written.
        it.Duration = dur > 0 || it.Duration > 0 ? dur : it.Duration;
        // A fade of 0 is stored as null; for example 0.0 clears the fade-in and 1.5 stores 1.5.
        it.FadeIn = (double)(fadeIn.Value ?? 0) is var fi and > 0 ? fi : null;
        it.FadeOut = (double)(fadeOut.Value ?? 0) is var fo and > 0 ? fo : null;
        // Commit does not call Sync, so the fields keep exactly what the user typed.
        s.Changed(View.Step);
        View.Refresh();
    }

    /// <summary>Position de la ligne rouge arrondie au 0,1 s.</summary>
    private double HeadTime => View.PlayHead <= 0 ? 0 : Math.Round(View.PlayHead * 10) / 10;

    /// <summary>« + Autre… » : crée le bloc choisi à la ligne rouge et le pose sur la piste
    /// « Autres » (ou la piste courante) ; un dialogue annulé ne pose rien.</summary>
    private async Task AddOther(string key)
    {
        // Without a show or a step in the view, the user is told to open a show first.
        var s = session();
        if (s == null || View.Current is not { } st)
        {
            report(Loc.T("Ouvrez d'abord un show."));
            return;
        }
        // The step index is taken before any dialog opens, so the block goes to the step where the
        // command started; SameStep checks it is still that step afterwards.
        int stepAt = View.Step;
        // The block starts at the playhead rounded to 0.1 s.
        var item = await MakeOther(key, HeadTime);
        // A null item (cancelled dialog or unknown key) or a step that changed meanwhile places
        // nothing.
        if (item == null || !SameStep(s, stepAt, st)) return;
        // Goes to the current track if it exists, else to a track named « Autres », created when
        // needed.
        Place(s, stepAt, TargetTrack(st, Loc.T("Autres")), item);
    }

    /// <summary>La scène est-elle toujours celle d'avant le dialogue ? Sinon le bloc n'est
    /// pas posé sur la mauvaise scène.</summary>
    private bool SameStep(ShowSession s, int stepAt, ShowStep st) =>
        stepAt >= 0 && stepAt < s.Show.Steps.Count && ReferenceEquals(s.Show.Steps[stepAt], st);

    /// <summary>Pose un bloc sur la piste choisie et le sélectionne.</summary>
    private void Place(ShowSession s, int stepAt, Track track, TimelineItem item)
    {
        // Appends the block to the track, then marks the captured step changed, not View.Step,
        // which may differ after a dialog.
        track.Items.Add(item);
        s.Changed(stepAt);
        // Selecting the new block lets Sync load its values into the fields.
        View.SelectItem(item);
        Sync();
    }

    /// <summary>
    /// Builds a block for a menu key at time t. Kinds with no settings are returned at once; kinds
    /// needing settings open their sheet and return null when it is not accepted. Without a session
    /// or owner window it returns null, even for kinds that open no dialog.
    /// </summary>
    private async Task<TimelineItem?> MakeOther(string key, double t)
    {
        var s = session();
        if (s == null || Owner is not { } owner) return null;
        switch (key)
        {
            case "Stop son":
                // Ref keeps the untranslated key; the tracks to stop are chosen later from the
                // block sheet.
                return new TimelineItem { Type = "audio-stop", Start = t, Duration = 0, Ref = key };

            case "Niveau sonore":             // niveaux à 100 %
                // Volumes 1 mean 100 %, which BuildExtra shows as 100 in each field.
                return new TimelineItem { Type = "audio-volume", Start = t, Duration = 5,
                    Ref = key, VolumeLeft = 1, VolumeRight = 1 };

            case "Aller à la scène…":
                // A null Result means the pick was cancelled and no block is made.
                var pick = new StepPickWindow(s.Show, View.Step, Loc.T("Aller à la scène"), Loc.T("Sauter vers la scène :"));
                await pick.ShowDialog(owner);
                return pick.Result is { } idx ? new TimelineItem { Type = "goto", Start = t, Duration = 0,
                    Ref = s.StepRef(idx) } : null;

            case "Démarrer une séquence parallèle…":
            case "Terminer la séquence parallèle…":
                // This local bool hides the start field inside the switch. Value holds the fade, 1
                // s to start and 2 s to end. A start defaults to the next step, clamped to the
                // last one: on index 4 of 5 steps, Min(5, 4) keeps 4.
                bool start = key == "Démarrer une séquence parallèle…";
                var par = new TimelineItem { Type = start ? "parallel" : "parallel-end", Start = t, Duration = 0,
                    Value = start ? 1 : 2, Ref = start ? s.StepRef(Math.Min(View.Step + 1, s.Show.Steps.Count - 1)) : null };
                return await EditItem(par) ? par : null;

            case "Pause (attendre)":
                // Zero-length marker with no settings.
                return new TimelineItem { Type = "togglepause", Start = t, Duration = 0 };

            case "Noir":                      // 10 s par défaut
                // Blackout lasts 10 s by default; the length can be changed in the duration field.
                return new TimelineItem { Type = "blackout", Start = t, Duration = 10, Ref = key };

            case "Silence":
                // Silence lasts 3 s by default.
                return new TimelineItem { Type = "silence", Start = t, Duration = 3, Ref = key };

            case "Attendre une touche…":      // touche choisie dans la fiche
                // Waits for Space by default with an empty message; the sheet can change both.
                var key1 = new TimelineItem { Type = "waitkey", Start = t, Duration = 0, Ref = "Space", Command = "" };
                return await EditItem(key1) ? key1 : null;

            case "Attendre une réplique…":
                // A wait-line block is kept only when the shell hook accepts it.
                var line = new TimelineItem { Type = "waitline", Start = t, Duration = 0 };
                return await EditWaitLine(line) ? line : null;

            case "Attendre une heure, une date, le soleil…":   // défaut = l'heure
                // Defaults to a time wait at 18:30, which the sheet can change.
                var w = new TimelineItem { Type = "wait", Start = t, Duration = 0,
                    Command = "time", Param = "18:30", Value = 0 };
                return await EditItem(w) ? w : null;

            case "Afficheur…":                // afficheur backstage
                // Starts with an empty message and no monitor selected.
                var mon = new TimelineItem { Type = "monitor", Start = t, Duration = 0,
                    Command = "", Monitors = [] };
                return await EditItem(mon) ? mon : null;

            case "Effet dynamique…":          // on ouvre le réglage
                // Dynamic effect and pixel mapping blocks start at 10 s and are kept only if their
                // settings dialog returns a result.
                var fx = new TimelineItem { Type = "dynfx", Start = t, Duration = 10 };
                return await EditDynFx(fx) ? fx : null;

            case "Pixel mapping…":
                var pix = new TimelineItem { Type = "pixelmap", Start = t, Duration = 10 };
                return await EditPixelMap(pix) ? pix : null;

            case "Prise…":                    // prise commandée de la salle
                // A plug block defaults to the on command.
                var plug = new TimelineItem { Type = "plug", Start = t, Duration = 0, Command = "on" };
                return await EditItem(plug) ? plug : null;

            case "Masque…":
            case "Robot…":
                // The key picks the type, robot or masque; both start at 3 s.
                var rm = new TimelineItem { Type = key == "Robot…" ? "robot" : "masque", Start = t, Duration = 3 };
                return await EditItem(rm) ? rm : null;

            case OtherTrajectory:             // trajectoire du projet, défaut la 1re
                // Uses the first trajectory of the project; with none, the user is told how to
                // create one and no block is made.
                var names = s.TrajectoryNames();
                if (names.Count == 0)
                {
                    report(Loc.T("Aucune trajectoire dans ce projet : Salle → Trajectoires… pour en créer une."));
                    return null;
                }
                return TrajectoryBlock(s, names[0], t);

            default:
                // Unknown keys make no block.
                return null;
        }
    }

    /// <summary>Bloc trajectoire à la durée du fichier arrondie au dixième de seconde
    /// supérieur (10 s si illisible).</summary>
    private static TimelineItem TrajectoryBlock(ShowSession s, string name, double t)
    {
        var traj = Trajectory.TryLoad(s.TrajDir, name);     // durée lue sur le fichier
        // Example: a 12.34 s trajectory gives Ceiling(123.4) / 10 = 12.4 s; a missing file or zero
        // duration gives 10 s.
        return new TimelineItem
        {
            Type = "trajectory", Start = t, Ref = name,
            Duration = traj is { Duration: > 0 } ? Math.Ceiling(traj.Duration * 10) / 10.0 : 10,
        };
    }

    /// <summary>Drop d'un élément de bibliothèque sur une piste de la timeline : groupe,
    /// effet, trajectoire, média ou « Autres ».</summary>
    private async Task Dropped(TimelineDrag.Payload payload, int row, double t)
    {
        // Needs an open show and a step in the view.
        var s = session();
        if (s == null || View.Current is not { } st) return;
        // Captured before any await so the block lands on the step where the drop happened.
        int stepAt = View.Step;
        TimelineItem? item = null;
        switch (payload.Kind)
        {
            // GroupBlock does not set a start time, so the drop time is applied here.
            case "dsGroup":
                item = GroupBlock(s, st, payload.Name);
                item.Start = t;
                break;
            case "dsEffect":
                // A dropped effect gives a 10 s effect block referencing it by name.
                item = new TimelineItem { Type = "effect", Start = t, Duration = 10, Ref = payload.Name };
                break;
            case "dsTraj":
                item = TrajectoryBlock(s, payload.Name, t);     // durée lue sur le fichier
                break;
            case "dsMedia":
                // Probing the file can take time; the step is checked again afterwards.
                item = await MediaBlock(s, payload.Name, t);
                break;
            case "dsOther":
                // For « Autres » the payload name is a menu key, handled like the menu entry.
                item = await MakeOther(payload.Name, t);
                break;
        }
        // Un dialogue ouvert a pu durer : si la scène a changé, rien n'est posé.
        if (item == null || !SameStep(s, stepAt, st)) return;
        // The drop row picks the track; rows outside the list create a new one.
        Track track;
        if (row >= 0 && row < st.Tracks.Count)
        {
            // A row inside the list places the block on that track.
            track = st.Tracks[row];
        }
        else
        {
            // Drop sous les pistes : nouvelle piste.
            track = new Track { Name = UniqueTrackName(st, Loc.T("Piste 1")) };
            // Dropped below the last track: a new track with a free name becomes current.
            st.Tracks.Add(track);
            View.CurrentTrack = track.Name;
        }
        // Place marks the step captured at drop time as changed and selects the block.
        Place(s, stepAt, track, item);
    }

    /// <summary>Bloc média : durée lue sur le fichier, arrondie au dixième supérieur ; à
    /// défaut 10 s (DMX) ou 30 s (son / vidéo).</summary>
    private static async Task<TimelineItem> MediaBlock(ShowSession s, string name, double t)
    {
        // The media file is looked up by name in the project's media folder.
        string path = Path.Combine(s.MediaDir, name);
        // DMX streams take their length from the file; a missing file or a zero length gives 10 s.
        if (ShowCompiler.IsDmxFile(name))      // flux DMX : durée lue dans le fichier
        {
            double secs = File.Exists(path) ? DmxStream.DurationSeconds(path) : 0;
            return new TimelineItem { Type = "dmx", Start = t, Ref = name,
                Duration = secs > 0 ? Math.Ceiling(secs * 10) / 10 : 10 };
        }
        // Audio and video are probed; a missing file, a failed probe or a length of 0.1 s or less
        // gives 30 s. Example: 182.04 s becomes Ceiling(1820.4) / 10 = 182.1 s.
        double? real = File.Exists(path) ? await MacAudioSink.ProbeDuration(path) : null;
        return new TimelineItem { Type = "media", Start = t, Ref = name,
            Duration = real is > 0.1 ? Math.Ceiling(real.Value * 10) / 10 : 30 };  // valeur conservatrice
    }

    /// <summary>Bloc lumière = capture de l'état du groupe dans la scène en cours, sinon
    /// dans une autre scène.</summary>
    private static TimelineItem GroupBlock(ShowSession s, ShowStep st, string group)
    {
        // Looks first in the current step's final state, then in any step; base_ is null when no
        // step holds the group.
        var base_ = st.Final.Groups.FirstOrDefault(g => string.Equals(g.Group, group, StringComparison.OrdinalIgnoreCase))
            ?? s.Show.Steps.SelectMany(x => x.Final.Groups)
                .FirstOrDefault(g => string.Equals(g.Group, group, StringComparison.OrdinalIgnoreCase));
        // Start is left for the caller to set: Dropped uses the drop time and AddLightBlock the
        // playhead.
        return new TimelineItem
        {
            Type = "scene", Duration = 10, Ref = group,
            Scene = new SceneState { Groups = { GroupState.CaptureForBlock(base_, group, HasPosition(s, group), true) } },
        };
    }

    /// <summary>« + Groupe… » : bloc lumière du groupe choisi.</summary>
    private void AddGroupLook(string group)
    {
        // Without a show or a step in the view, the user is told to open a show first.
        var s = session();
        if (s == null || View.Current is not { } st)
        {
            report(Loc.T("Ouvrez d'abord un show."));
            return;
        }
        // The group block goes through AddLightBlock for its start time and track.
        AddLightBlock(GroupBlock(s, st, group));
    }

    /// <summary>Pose un bloc lumière à la ligne rouge, sur la piste courante ou la piste
    /// « Lumière ».</summary>
    private void AddLightBlock(TimelineItem item)
    {
        // Without a show or a step in the view, the user is told to open a show first.
        var s = session();
        if (s == null || View.Current is not { } st)
        {
            report(Loc.T("Ouvrez d'abord un show."));
            return;
        }
        // Example: a playhead at 3.46 s gives a start of 3.5 s; a playhead at or below zero gives
        // 0.
        item.Start = HeadTime;                 // au curseur
        // No dialog runs here, so View.Step is used directly; the track is the current one or «
        // Lumière ».
        Place(s, View.Step, TargetTrack(st, Loc.T("Lumière")), item);
    }

    /// <summary>Rangée d'options spécifiques au type du bloc.</summary>
    private void BuildExtra(TimelineItem? it)
    {
        // Clears the row, then builds controls for the block's type; each branch ends with return
        // or is the last one. The handlers capture the block as it was at build time and write to
        // it directly, each followed by Changed and a view refresh.
        extra.Children.Clear();
        if (it == null || session() is not { } s) return;
        if (it.Type == "waitkey")
        {
            // Touche attendue et message affiché.
            var key = new TextBlock { Text = Conduct.KeyLabel(it.Ref ?? "Space"), MinWidth = 70,
                VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
            // A captured key is stored in Ref and shown at once; the block label is refreshed too.
            var cap = BlockPropertiesWindow.KeyCaptureButton(k =>
            {
                it.Ref = k;
                key.Text = Conduct.KeyLabel(k);
                s.Changed(View.Step);
                View.Refresh();
                what.Text = View.Label(it);
            });
            // The message is committed on focus loss; an empty text stores null, and an unchanged
            // text marks nothing.
            var msg = new TextBox { Text = it.Command ?? "", Width = 200, Watermark = Loc.T("Message affiché (facultatif)") };
            msg.LostFocus += (_, _) =>
            {
                string v = msg.Text ?? "";
                if (v != (it.Command ?? ""))
                {
                    it.Command = v.Length > 0 ? v : null;
                    s.Changed(View.Step);
                    View.Refresh();
                    what.Text = View.Label(it);
                }
            };
            // The row shows the caption, the key label, the capture button and the message box, in
            // that order.
            extra.Children.Add(new TextBlock { Text = Loc.T("Touche"), VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.Gray, FontSize = 12 });
            extra.Children.Add(key);
            extra.Children.Add(cap);
            extra.Children.Add(msg);
            return;
        }

        if (it.Type == "wait")
        {
            BuildWait(s, it);
            return;
        }

        if (it.Type == "monitor")     // message des afficheurs
        {
            // Multi-line message for the monitors, committed on focus loss.
            var text = new TextBox { Text = it.Command ?? "", Width = 300, Height = 56,
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                Watermark = Loc.T("Message ({scène}, {suivante}, {heure}, {durée}…)") };
            // Repris à la perte de focus.
            void Push()
            {
                // Compared with null taken as empty, so leaving the box without editing does not
                // mark the step changed.
                if ((text.Text ?? "") != (it.Command ?? ""))
                {
                    it.Command = text.Text ?? "";
                    s.Changed(View.Step);
                    View.Refresh();
                    what.Text = View.Label(it);
                }
            }
            text.LostFocus += (_, _) => Push();
            extra.Children.Add(text);

            // Jetons insérés au curseur du champ.
            var tokens = new Button { Content = "{…}", Focusable = false };
            // The tooltip shows part of the token list; the menu holds all of them.
            ToolTip.SetTip(tokens, Loc.T("Insérer : ") + "{heure}, {durée}, {rouge}, {alerte}…");
            var menu = new MenuFlyout();
            // Each token is captured per iteration, so each entry inserts its own text.
            foreach (var tok in new[] { "{heure}", "{durée}", "{fin}", "{scène}", "{suivante}",
                         "{rouge}", "{vert}", "{jaune}", "{orange}", "{bleu}", "{blanc}", "{alerte}" })
            {
                var mi = new MenuItem { Header = tok };
                mi.Click += (_, _) =>
                {
                    string cur = text.Text ?? "";
                    // The caret is clamped to the text length before inserting; at caret 5 in «
                    // Hello » the token is appended.
                    int c = Math.Clamp(text.CaretIndex, 0, cur.Length);
                    text.Text = cur.Insert(c, tok);
                    // The caret moves after the token and Push commits at once, since no focus
                    // loss happens here; focus then returns to the box.
                    text.CaretIndex = c + tok.Length;
                    Push();
                    text.Focus();
                };
                menu.Items.Add(mi);
            }
            tokens.Flyout = menu;
            extra.Children.Add(tokens);

            // Monitor names come from the venue; a missing list counts as empty.
            var ports = s.Patch.Venue.Monitors ?? [];
            // With no monitors declared, a hint tells where to add them.
            if (ports.Count == 0)
                extra.Children.Add(new TextBlock { Text = Loc.T("Aucun afficheur déclaré (Salle → Afficheurs backstage…)."),
                    Foreground = Brushes.Gray, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
            foreach (string mn in ports)
            {
                // Checked when the block's list holds the name in any letter case.
                var cb = new CheckBox { Content = mn,
                    IsChecked = it.Monitors?.Contains(mn, StringComparer.OrdinalIgnoreCase) == true };
                cb.Click += (_, _) =>
                {
                    // Any letter-case variant of the name is removed before adding, so one click
                    // leaves at most one entry for this monitor.
                    it.Monitors ??= [];
                    it.Monitors.RemoveAll(x => x.Equals(mn, StringComparison.OrdinalIgnoreCase));
                    if (cb.IsChecked == true) it.Monitors.Add(mn);
                    s.Changed(View.Step);
                    View.Refresh();
                    what.Text = View.Label(it);
                };
                extra.Children.Add(cb);
            }
            return;
        }

        if (it.Type is "robot" or "masque")
        {
            // Robot and mask blocks have their own builder.
            BuildRobotMask(s, it);
            return;
        }

        if (it.Type == "trajectory")
        {
            // The project's trajectories are listed; an exact match with Ref is selected, else
            // nothing (-1).
            var names = s.TrajectoryNames();
            var pick = new ComboBox { Width = 220, ItemsSource = names,
                SelectedIndex = names.FindIndex(n => n == it.Ref) };
            pick.SelectionChanged += (_, _) =>
            {
                // Ignored while syncing is set, which covers changes fired while BuildExtra runs
                // inside Sync.
                if (syncing || pick.SelectedItem is not string name) return;
                it.Ref = name;
                // Longueur = durée du fichier choisi, arrondie au dixième supérieur.
                var traj2 = Trajectory.TryLoad(s.TrajDir, name);
                // An unreadable or zero-length file keeps the current duration.
                if (traj2 is { Duration: > 0 })
                    it.Duration = Math.Ceiling(traj2.Duration * 10) / 10.0;
                s.Changed(View.Step);
                View.Refresh();
                // Sync reloads the duration field and rebuilds this row.
                Sync();
            };
            extra.Children.Add(pick);
            // The edit button appears only when a trajectory is named and the shell hook exists.
            if (OpenTrajectory != null && it.Ref is { Length: > 0 })
            {
                var edit = new Button { Content = Loc.T("Modifier la trajectoire…") };
                edit.Click += async (_, _) => await OpenTrajectory(it);
                extra.Children.Add(edit);
            }
            return;
        }

        if (it.Type == "waitline")      // attente d'une réplique : éditeur dédié
        {
            // Wait-line blocks only get a button that opens the shell's editor.
            var edit = new Button { Content = Loc.T("Attendre une réplique…") };
            edit.Click += async (_, _) => { if (await EditWaitLine(it)) Committed(); };
            extra.Children.Add(edit);
            return;
        }

        // One button opens the sheet matching the type read at click time.
        if (it.Type == "dynfx" || it.Type == "pixelmap")     // fiche du bloc
        {
            var edit = new Button { Content = Loc.T("Régler l'effet…") };
            edit.Click += async (_, _) =>
            {
                if (await (it.Type == "dynfx" ? EditDynFx(it) : EditPixelMap(it))) Committed();
            };
            extra.Children.Add(edit);
            return;
        }

        if (it.Type == "plug")              // prise et commande
        {
            // Plug names come from the venue in declaration order.
            var names = s.Patch.Venue.Plugs.Select(p => p.Name).ToList();
            // No plugs gives -1. Otherwise an unknown Ref selects the first plug, which is shown
            // but written to Ref only when a list changes.
            var plug = new ComboBox { Width = 180, ItemsSource = names,
                SelectedIndex = names.Count == 0 ? -1 : Math.Max(0, names.FindIndex(
                    n => n.Equals(it.Ref ?? "", StringComparison.OrdinalIgnoreCase))) };
            // Command values, in the same order as the described labels of the action list.
            string[] cmds = ["on", "off", "toggle"];
            // A missing or unknown command shows « on »; the comparison is made in lower case.
            var action = new ComboBox { Width = 120,
                ItemsSource = cmds.Select(PlugHub.Describe).ToList(),
                SelectedIndex = Math.Max(0, Array.IndexOf(cmds, (it.Command ?? "on").ToLowerInvariant())) };
            // Reads both lists on each change and writes plug and command together.
            void Pushed()
            {
                if (syncing) return;
                if (plug.SelectedIndex >= 0) it.Ref = names[plug.SelectedIndex];
                it.Command = cmds[Math.Max(0, action.SelectedIndex)];
                s.Changed(View.Step);
                View.Refresh();
                what.Text = View.Label(it);
            }
            plug.SelectionChanged += (_, _) => Pushed();
            action.SelectionChanged += (_, _) => Pushed();
            extra.Children.Add(plug);
            extra.Children.Add(action);
            return;
        }

        if (it.Type == "audio-volume")      // niveau sonore gauche / droite
        {
            // Volumes are stored from 0 to 1 and shown as percentages, so 0.75 appears as 75.
            var inv = CultureInfo.InvariantCulture;
            var left = new TextBox { Width = 60, Text = ((it.VolumeLeft ?? 1) * 100).ToString("0", inv) };
            var right = new TextBox { Width = 60, Text = ((it.VolumeRight ?? 1) * 100).ToString("0", inv) };
            var master = new CheckBox { Content = Loc.T("Fondu master à l'entrée de la scène"), IsChecked = it.MasterFade };
            // Accepts a comma or a point. Example: 150 is clamped to 1.0, -20 to 0, and unreadable
            // text keeps the previous value.
            double Pct(TextBox t, double fallback) => double.TryParse((t.Text ?? "").Replace(',', '.'),
                NumberStyles.Float, inv, out double v) ? Math.Clamp(v / 100, 0, 1) : fallback;   // illisible : valeur gardée
            void Push()
            {
                // A missing volume counts as 1 when it is kept as the fallback.
                it.VolumeLeft = Pct(left, it.VolumeLeft ?? 1);
                it.VolumeRight = Pct(right, it.VolumeRight ?? 1);
                it.MasterFade = master.IsChecked == true;
                s.Changed(View.Step);
                View.Refresh();
                what.Text = View.Label(it);
            }
            left.LostFocus += (_, _) => Push();
            right.LostFocus += (_, _) => Push();
            // The checkbox commits on click, the two boxes on focus loss.
            master.Click += (_, _) => Push();
            extra.Children.Add(new TextBlock { Text = Loc.T("G %"), VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.Gray, FontSize = 12 });
            extra.Children.Add(left);
            extra.Children.Add(new TextBlock { Text = Loc.T("D %"), VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.Gray, FontSize = 12 });
            extra.Children.Add(right);
            extra.Children.Add(master);
            return;
        }

        if (it.Type == "audio-stop")       // pistes à couper : fiche du bloc
        {
            // The tracks to stop are chosen in the block sheet.
            var pick = new Button { Content = Loc.T("Stop son — pistes à arrêter") + "…" };
            pick.Click += async (_, _) =>
            {
                if (await EditItem(it)) Committed();
            };
            extra.Children.Add(pick);
            return;
        }

        if (it.Type == "media")             // propriétés du média : fiche du bloc
        {
            // Media settings are in the block sheet.
            var props = new Button { Content = Loc.T("Propriétés…") };
            props.Click += async (_, _) =>
            {
                if (await EditItem(it)) Committed();
            };
            extra.Children.Add(props);
            return;
        }

        if (it.Type == "parallel" || it.Type == "parallel-end")   // choix de la séquence (et fondu)
        {
            // End blocks get an extra first entry, so their list indices are shifted by one.
            bool end = it.Type == "parallel-end";
            // Fin de séquence : la première option désigne la séquence courante.
            var items = Enumerable.Range(0, s.Show.Steps.Count).Select(i => $"{i + 1}. {s.StepLabel(i)}").ToList();
            // For an end block index 0 is « cette séquence », so step i is shown at index i + 1.
            if (end) items.Insert(0, Loc.T("cette séquence"));
            // End block: a found step ai selects ai + 1 and anything else selects 0. Start block:
            // a step not found selects nothing (-1).
            var seq = new ComboBox { Width = 220, ItemsSource = items,
                SelectedIndex = end ? (s.StepIndexOf(it.Ref) is { } ai ? ai + 1 : 0) : (s.StepIndexOf(it.Ref) ?? -1) };
            // Value is the fade in seconds, shown with at most one decimal.
            var fade = new TextBox { Width = 60, Text = (it.Value ?? 0).ToString("0.#", CultureInfo.InvariantCulture) };
            void Push()
            {
                if (syncing) return;
                int i = seq.SelectedIndex;
                // End block: index 3 stores StepRef(2) and index 0 clears Ref. Start block: no
                // selection keeps Ref.
                if (end) it.Ref = i <= 0 ? null : s.StepRef(i - 1);
                else if (i >= 0) it.Ref = s.StepRef(i);
                // A negative fade is clamped to 0; unreadable text keeps the previous value.
                it.Value = double.TryParse((fade.Text ?? "").Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double d) ? Math.Max(0, d) : it.Value;
                s.Changed(View.Step);
                View.Refresh();
                what.Text = View.Label(it);
            }
            seq.SelectionChanged += (_, _) => Push();
            fade.LostFocus += (_, _) => Push();
            extra.Children.Add(seq);
            extra.Children.Add(new TextBlock { Text = Loc.T("fondu (s)"), VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.Gray, FontSize = 12 });
            extra.Children.Add(fade);
            return;
        }

        if (it.Type == "goto")
        {
            // Steps are listed as number and label; a Ref not found selects nothing.
            var labels = Enumerable.Range(0, s.Show.Steps.Count).Select(i => $"{i + 1}. {s.StepLabel(i)}").ToList();
            var target = new ComboBox { Width = 220, ItemsSource = labels, SelectedIndex = s.StepIndexOf(it.Ref) ?? -1 };
            target.SelectionChanged += (_, _) =>
            {
                // Ignored while syncing or with no selection, so Ref is never cleared here.
                if (syncing || target.SelectedIndex < 0) return;
                it.Ref = s.StepRef(target.SelectedIndex);
                s.Changed(View.Step);
                View.Refresh();
                what.Text = View.Label(it);
            };
            extra.Children.Add(new TextBlock { Text = Loc.T("Scène"), VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.Gray, FontSize = 12 });
            extra.Children.Add(target);
        }
    }

    /// <summary>Champs du bloc robot / masque : cible, action, et la valeur propre à
    /// l'action.</summary>
    private void BuildRobotMask(ShowSession s, TimelineItem it)
    {
        // Robots and masks share this builder, with lists from RobotCatalog or MaskCatalog. The
        // value control depends on the ParamKind of the current command, and read is replaced so
        // Push gets Param and Value from that control.
        bool robot = it.Type == "robot";
        var inv = CultureInfo.InvariantCulture;
        // Target names come from the venue's robots or masks.
        var targets = robot ? s.Patch.Venue.Robots.Select(r => r.Name).ToList()
            : s.Patch.Venue.Masks.Select(m => m.Name).ToList();
        // An unknown Ref shows the first target, written back on the next Push.
        var target = new ComboBox { Width = 140, ItemsSource = targets,
            SelectedIndex = Math.Max(0, targets.FindIndex(n => n.Equals(it.Ref ?? "", StringComparison.OrdinalIgnoreCase))) };
        // Keys and labels come from the same catalog in the same order, so an index in the action
        // list maps to its key.
        var keys = robot ? RobotCatalog.Actions.Select(a => a.Key).ToList()
            : MaskCatalog.Actions.Select(a => a.Key).ToList();
        var actionLabels = robot ? RobotCatalog.Actions.Select(a => a.Label).ToList()
            : MaskCatalog.Actions.Select(a => a.Label).ToList();
        var action = new ComboBox { Width = 220, ItemsSource = actionLabels,
            SelectedIndex = Math.Max(0, keys.FindIndex(k => k.Equals(it.Command ?? "", StringComparison.OrdinalIgnoreCase))) };

        // An unknown or missing command gives an empty kind, so no value control is built.
        string kind = (robot ? RobotCatalog.Find(it.Command)?.ParamKind : MaskCatalog.Find(it.Command)?.ParamKind) ?? "";
        Control? valueCtrl = null;
        // Default reader for kinds without a value; Push then clears Param and Value.
        Func<(string? Param, double? Value)> read = () => (null, null);
        ComboBox Pick(IEnumerable<string> items, int sel) =>
            new() { Width = 220, ItemsSource = items.ToList(), SelectedIndex = sel };
        // This local hides the static Num factory and builds a plain text box showing up to two
        // decimals.
        TextBox Num(double v) => new() { Width = 70, Text = v.ToString("0.##", inv) };
        // Unreadable text reads as 0; a comma is accepted as decimal separator.
        double Val(TextBox t) => double.TryParse((t.Text ?? "").Replace(',', '.'), NumberStyles.Float, inv, out var v) ? v : 0;
        // File names in the media folder ending with one of the extensions, sorted by name; empty
        // when the folder does not exist.
        List<string> MediaFiles(params string[] ext) => Directory.Exists(s.MediaDir)
            ? Directory.EnumerateFiles(s.MediaDir).Select(Path.GetFileName)
                .Where(f => f != null && ext.Any(e => f.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                .Select(f => f!).OrderBy(f => f).ToList()
            : [];
        // Shared by the numeric kinds: one box, committed on focus loss, read into Value.
        void NumberBox()
        {
            var n = Num(it.Value ?? 0);
            n.LostFocus += (_, _) => Push();
            valueCtrl = n;
            read = () => (null, Val(n));
        }

        switch (kind)
        {
            case "file":                            // wav ou mp3 pour le robot, wav pour les masques
                // Robots accept wav and mp3, masks only wav; an unmatched Param selects the first
                // file.
                var files = robot ? MediaFiles(".wav", ".mp3") : MediaFiles(".wav");
                var pick = Pick(files, Math.Max(0, files.FindIndex(
                    f => f.Equals(it.Param ?? "", StringComparison.OrdinalIgnoreCase))));
                valueCtrl = pick;
                // read returns the selected file name as Param, or null when none is selected.
                read = () => (pick.SelectedItem as string, null);
                break;
            // For masks, mode is a number and the other kinds take no value.
            case "dance": case "fight": case "gesture": case "mode":
                if (!robot)                         // masque : « mode » est un nombre, le reste sans valeur
                {
                    if (kind == "mode") NumberBox();
                    break;
                }
                // The kind picks the robot catalog list whose labels are shown.
                var options = kind == "dance" ? RobotCatalog.Dances
                    : kind == "fight" ? RobotCatalog.Fights
                    : kind == "gesture" ? RobotCatalog.Gestures
                    : RobotCatalog.Modes;
                var picker = Pick(options.Select(x => x.Label),
                    Math.Max(0, options.ToList().FindIndex(x => x.Key == it.Param)));
                valueCtrl = picker;
                // read returns the key of the selected option as Param.
                read = () => (picker.SelectedIndex >= 0 ? options[picker.SelectedIndex].Key : null, null);
                break;
            case "head":                            // pitch + yaw, « pitch;yaw »
                // Example: Param « 10;-30 » gives pitch 10 and yaw -30; a missing or unreadable
                // part reads 0. read writes back with at most one decimal, so 12.345 becomes 12.3.
                var parts = (it.Param ?? "0;0").Split(';');
                double At(int i) => parts.Length > i && double.TryParse(parts[i], NumberStyles.Float, inv, out var v) ? v : 0;
                var pitch = Num(At(0));
                var yaw = Num(At(1));
                var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                head.Children.Add(new TextBlock { Text = Loc.T("inclinaison"), VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray, FontSize = 11 });
                head.Children.Add(pitch);
                head.Children.Add(new TextBlock { Text = Loc.T("rotation"), VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray, FontSize = 11 });
                head.Children.Add(yaw);
                valueCtrl = head;
                read = () => (string.Create(inv, $"{Val(pitch):0.#};{Val(yaw):0.#}"), null);
                pitch.LostFocus += (_, _) => Push();
                yaw.LostFocus += (_, _) => Push();
                break;
            case "onoff":
                // The stored values follow the order of the labels below.
                string[] onOffValues = ["on", "body", "all", "off"];
                var onOff = Pick(new[] { Loc.T("tête"), Loc.T("tête et bras"), Loc.T("tout le corps"), Loc.T("arrêt") },
                    Math.Max(0, Array.IndexOf(onOffValues, it.Param ?? "on")));
                valueCtrl = onOff;
                read = () => (onOffValues[Math.Max(0, onOff.SelectedIndex)], null);
                break;
            case "onoff2":
                // Only « off » selects the stop entry; anything else shows « marche ».
                var onOff2 = Pick([Loc.T("marche"), Loc.T("arrêt")], it.Param == "off" ? 1 : 0);
                valueCtrl = onOff2;
                read = () => (onOff2.SelectedIndex == 1 ? "off" : "on", null);
                break;
            case "face":
                // Faces come from MaskCatalog; an unknown Param shows the first face.
                var faces = Pick(MaskCatalog.Faces.Select(f => f.Label),
                    Math.Max(0, MaskCatalog.Faces.ToList().FindIndex(f => f.Key == it.Param)));
                valueCtrl = faces;
                read = () => (faces.SelectedIndex >= 0 ? MaskCatalog.Faces[faces.SelectedIndex].Key : null, null);
                break;
            case "text": case "numbers":
                var t = new TextBox { Width = 200, Text = it.Param ?? "" };
                valueCtrl = t;
                // For numbers, the text goes through MaskCatalog.CleanSlotList before being
                // stored.
                read = () => (kind == "numbers" ? MaskCatalog.CleanSlotList(t.Text) : t.Text, null);
                t.LostFocus += (_, _) => Push();
                break;
            // Every numeric kind uses the same number box.
            case "level": case "speed": case "degrees": case "meters": case "number":
                NumberBox();
                break;
        }
        // Listes : relues à chaque sélection ; champs texte : à la perte de focus.
        void Push()
        {
            // Ignored while syncing, so building the row writes nothing.
            if (syncing) return;
            // A missing target selection keeps the current Ref.
            it.Ref = target.SelectedItem as string ?? it.Ref;
            string k = keys[Math.Max(0, action.SelectedIndex)];
            // Compares the chosen key with the stored command, ignoring letter case.
            bool actionChanged = !k.Equals(it.Command, StringComparison.OrdinalIgnoreCase);
            it.Command = k;
            if (actionChanged)                     // nouvelle action : ses valeurs repartent de zéro
            {
                it.Param = null;
                it.Value = null;
            }
            else
            {
                (string? p, double? v) = read();
                // Same action: Param and Value come from the value control through read.
                it.Param = p;
                it.Value = v;
            }
            // Robots take their duration from RobotCatalog for the action and value; masks keep
            // their duration with a floor of 1 s, so null or 0.5 becomes 1 and 4 stays 4.
            it.Duration = robot ? RobotCatalog.DefaultDuration(it.Command, it.Param, it.Value)
                : Math.Max(it.Duration ?? 1, 1);
            s.Changed(View.Step);
            View.Refresh();
            // A new action changes the kind, so Sync rebuilds the value control and reloads all
            // fields.
            if (actionChanged) Sync();  // la zone de valeur se reconstruit
            else                        // le texte et la durée du bloc à jour
            {
                what.Text = View.Label(it);
                // The duration field is written under syncing so no debounce starts.
                syncing = true;
                length.Value = (decimal)(it.Duration ?? 0);
                syncing = false;
            }
        }
        // The lists commit on each selection; text and number boxes were wired to focus loss
        // above.
        target.SelectionChanged += (_, _) => Push();
        action.SelectionChanged += (_, _) => Push();
        if (valueCtrl is ComboBox cb) cb.SelectionChanged += (_, _) => Push();
        // Fiche complète du bloc.
        var edit = new Button { Content = Loc.T("Régler le bloc…") };
        // The full block sheet remains available for settings not shown in the row.
        edit.Click += async (_, _) =>
        {
            if (await EditItem(it)) Committed();
        };
        // The row shows target, action, the value control when the kind has one, then the sheet
        // button.
        extra.Children.Add(target);
        extra.Children.Add(action);
        if (valueCtrl != null) extra.Children.Add(valueCtrl);
        extra.Children.Add(edit);
    }

    /// <summary>Champs du bloc d'attente : type de condition (durée / heure / date / soleil),
    /// le champ selon le choix, le décalage en minutes du soleil, les jours, et un aperçu du
    /// déclenchement.</summary>
    private void BuildWait(ShowSession s, TimelineItem it)
    {
        // Day initials from Monday to Sunday, matching the positions of the Days mask.
        string[] dayShort = ["L", "M", "M", "J", "V", "S", "D"];
        // Days is a seven-character mask of 1 and 0; any other length or a missing mask means
        // every day.
        string mask0 = it.Days is { Length: 7 } d0 ? d0 : "1111111";
        // Maps the stored command to a list index; time, null and unknown values select « une
        // heure ».
        var kind = new ComboBox { Width = 200, ItemsSource = new[]
        {
            Loc.T("une durée"), Loc.T("une heure"), Loc.T("une date (chaque année)"), Loc.T("le lever / coucher du soleil"),
        }, SelectedIndex = (it.Command ?? "time") switch { "duration" => 0, "date" => 2, "sun" => 3, _ => 1 }
        };
        var text = new TextBox { Width = 110 };
        // A Param starting with sunrise selects « lever »; anything else selects « coucher ».
        var sun = new ComboBox { Width = 100, ItemsSource = new[] { "coucher", "lever" },
            SelectedIndex = (it.Param ?? "sunset").StartsWith("sunrise", StringComparison.OrdinalIgnoreCase) ? 1 : 0 };
        // The stored value is an offset only for sun waits; other kinds start with 60.
        var offset = new TextBox { Width = 60, Text = it.Command == "sun" ? (it.Value ?? 0).ToString("0.#", CultureInfo.InvariantCulture) : "60" };
        var hint = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray, FontSize = 11 };
        var preview = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 11,
            MaxWidth = 320, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(166, 216, 230)) };

        // One checkbox per day, checked from the mask.
        var days = Enumerable.Range(0, 7).Select(i => new CheckBox
        {
            Content = dayShort[i], IsChecked = mask0[i] == '1', MinWidth = 0, Margin = new Thickness(0, 0, 2, 0),
        }).ToList();
        var dayRow = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var c in days) dayRow.Children.Add(c);

        // Fills the text with the stored setting when the chosen kind matches the stored command,
        // else with a default: a duration shows Value through WaitSchedule.Hms, otherwise « 1 h »,
        // « 24/12 18:00 » or « 18:30 ».
        void SwitchKind()
        {
            text.Text = (kind.SelectedIndex, it.Command) switch
            {
                (0, "duration") => WaitSchedule.Hms(it.Value ?? 0),
                (0, _) => "1 h",
                (2, "date") => it.Param ?? "24/12 18:00",
                (2, _) => "24/12 18:00",
                (_, "time") => it.Param ?? "18:30",
                _ => "18:30",
            };
        }
        // Shows only the fields used by the chosen kind and the format hint; the preview is
        // computed from the stored block values, not from the text being edited.
        void TickPreview()
        {
            int k = kind.SelectedIndex;
            text.IsVisible = k is 0 or 1 or 2;
            sun.IsVisible = offset.IsVisible = k == 3;
            dayRow.IsVisible = k is 1 or 3;         // heure et soleil récurrents ; date = annuelle
            hint.Text = k switch { 0 => "", 1 => "hh:mm", 2 => "jj/mm [hh:mm]", _ => Loc.T(" min (négatif = avant)") };
            preview.Text = BlockPropertiesWindow.WaitPreview(it.Command ?? "time", it.Param ?? "", it.Value ?? 0, it.Days, s.Patch.Venue);
        }
        // Writes the kind, parameter, value and days back to the block and refreshes the label and
        // preview.
        void Push()
        {
            string k = kind.SelectedIndex switch { 0 => "duration", 2 => "date", 3 => "sun", _ => "time" };
            double v = 0;
            // Duration waits parse the text into v; sun waits parse the offset, where unreadable
            // text gives 0, the value TryParse sets on failure.
            if (k == "duration") WaitSchedule.ParseDuration(text.Text ?? "", out v);
            else if (k == "sun") double.TryParse((offset.Text ?? "").Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out v);
            string mask = string.Concat(days.Select(c => c.IsChecked == true ? "1" : "0"));
            // Only time and sun waits repeat by weekday; dates are yearly.
            bool recurring = k is "time" or "sun";
            it.Command = k;
            // Time and date keep the trimmed text, sun keeps sunrise or sunset, and duration keeps
            // an empty Param.
            it.Param = k switch { "time" => (text.Text ?? "").Trim(), "date" => (text.Text ?? "").Trim(), "sun" => sun.SelectedIndex == 1 ? "sunrise" : "sunset", _ => "" };
            it.Value = v;
            // Days are stored only for recurring kinds, and null when all seven or none are
            // checked; for example 1111100 is kept, while 1111111 and 0000000 become null.
            it.Days = recurring && mask != "1111111" && mask.Contains('1') ? mask : null;
            s.Changed(View.Step);
            View.Refresh();
            what.Text = View.Label(it);
            // The preview is recomputed from the values just stored.
            preview.Text = BlockPropertiesWindow.WaitPreview(it.Command, it.Param ?? "", it.Value ?? 0, it.Days, s.Patch.Venue);
        }
        // Initial text and visibility come from the stored block before any handler is attached.
        SwitchKind();
        TickPreview();
        // SwitchKind runs before Push so Push reads the new default text; TickPreview runs after
        // so the visible fields follow the new kind.
        kind.SelectionChanged += (_, _) => { if (!syncing) { SwitchKind(); Push(); TickPreview(); } };
        sun.SelectionChanged += (_, _) => { if (!syncing) Push(); };
        // The text and offset boxes commit on focus loss, the day boxes on each click.
        text.LostFocus += (_, _) => Push();
        offset.LostFocus += (_, _) => Push();
        foreach (var c in days) c.Click += (_, _) => Push();

        // All controls are added; TickPreview hides those not used by the current kind.
        extra.Children.Add(kind);
        extra.Children.Add(text);
        extra.Children.Add(sun);
        extra.Children.Add(offset);
        extra.Children.Add(hint);
        extra.Children.Add(dayRow);
        extra.Children.Add(preview);
    }

    /// <summary>Règle le bloc sélectionné : effet dynamique ou pixel mapping, selon son type.</summary>
    public async Task EditSelectedDynFx()
    {
        // Without a show or a selection nothing happens; other block types open nothing.
        if (session() == null || View.SelectedItem is not { } it) return;
        bool ok = it.Type == "dynfx" ? await EditDynFx(it)
            : it.Type == "pixelmap" ? await EditPixelMap(it)
            : false;
        if (ok) Committed();
    }

    /// <summary>Fiche du pixel mapping du bloc ; cible par défaut = le premier groupe.</summary>
    private async Task<bool> EditPixelMap(TimelineItem item)
    {
        // Needs a session and an owner window; without them the block is unchanged.
        if (session() is not { } s || Owner is not { } owner) return false;
        var v = s.Patch.Venue;
        // Possible targets are the group names followed by the fixture ids.
        var names = v.Groups.Select(g => g.Name).Concat(v.Fixtures.Select(f => f.Id));
        // The dialog edits the block's own pixel map, or a new one aimed at the first group (empty
        // when there is none).
        var fx = item.Pix ?? new PixelMap { Target = v.Groups.FirstOrDefault()?.Name ?? "" };
        var dlg = new PixelMapWindow(fx, names, s.Patch, s.MediaDir);
        await dlg.ShowDialog(owner);
        // A null Result means cancelled, and the block is left as it was.
        if (dlg.Result == null) return false;
        // The block takes the dialog's Result object.
        item.Pix = dlg.Result;
        return true;
    }

    /// <summary>
    /// Same steps as EditPixelMap, for the block's dynamic effect.
    /// </summary>
    private async Task<bool> EditDynFx(TimelineItem item)
    {
        var s = session();
        if (s == null || Owner is not { } owner) return false;
        var v = s.Patch.Venue;
        var names = v.Groups.Select(g => g.Name).Concat(v.Fixtures.Select(f => f.Id));
        // A new effect targets the first group, or an empty target when the venue has no group.
        var fx = item.Fx ?? new DynFx { Target = v.Groups.FirstOrDefault()?.Name ?? "" };
        var dlg = new DynFxWindow(fx, names);
        await dlg.ShowDialog(owner);
        // A null Result means cancelled and the block keeps its effect.
        if (dlg.Result == null) return false;
        item.Fx = dlg.Result;
        return true;
    }

    /// <summary>Menu déroulant simple qui propose une liste (groupes, effets) puis exécute
    /// l'action sur le nom choisi.</summary>
    private static void ShowListMenu(Button b, List<string>? names, Action<string> pick)
    {
        // A new flyout is built on each click, so the list reflects the current names.
        var menu = new MenuFlyout();
        // An empty or null list shows a single disabled entry, so the menu never opens empty.
        if (names == null || names.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = Loc.T("(aucun)"), IsEnabled = false });
        }
        else
        {
            foreach (var n in names)
            {
                var mi = new MenuItem { Header = n };
                // Each entry captures its own name for the callback.
                mi.Click += (_, _) => pick(n);
                menu.Items.Add(mi);
            }
        }
        // Bouton dans la moitié basse de la fenêtre : le menu s'ouvre au-dessus.
        if (TopLevel.GetTopLevel(b) is { } owner && b.TranslatePoint(default, owner) is { } bp
            && bp.Y + b.Bounds.Height / 2 > owner.Bounds.Height * 0.5)
            menu.Placement = PlacementMode.TopEdgeAlignedLeft;
        // By default the menu opens below the button; the test above switches it upward for
        // buttons in the lower half of the window.
        menu.ShowAt(b);
    }

    /// <summary>« + Son / vidéo… » : choix d'un fichier, copié dans le dossier média du
    /// projet puis posé en bloc sur la timeline.</summary>
    private async Task AddMedia()
    {
        // Needs an open show and a step in the view.
        if (session() == null || View.Step < 0) { report(Loc.T("Ouvrez d'abord un show.")); return; }
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        // Two filters: audio and video formats, and DMX stream files.
        var picked = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Loc.T("Ajouter un son ou une vidéo"), AllowMultiple = false,
            FileTypeFilter =
            [
                new(Loc.T("Médias")) { Patterns = ["*.mp3", "*.wav", "*.flac", "*.m4a", "*.aac", "*.mp4", "*.mov", "*.mkv", "*.avi"] },
                new(Loc.T("Streaming DMX")) { Patterns = ["*.DmxStreaming", "*.bin", "*.dmx"] },
            ],
        });
        // A cancelled picker or a file without a local path adds nothing.
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } src) return;
        await AddMediaFile(src);
    }

    /// <summary>Copie un fichier dans le dossier média du projet (s'il n'y est pas déjà)
    /// puis pose le bloc média sur la piste choisie, avec la durée lue sur le fichier.</summary>
    public async Task AddMediaFile(string path)
    {
        // Needs an open show and a step in the view.
        var s = session();
        if (s == null || View.Current is not { } st) return;
        // Captured before the copy and the probe so the block lands on the step where the command
        // started.
        int stepAt = View.Step;
        try
        {
            // The file keeps its own name in the media folder.
            string name = Path.GetFileName(path);
            Directory.CreateDirectory(s.MediaDir);
            // A file of the same name already in the media folder is reused, not overwritten; a
            // source that is that very file is never copied onto itself.
            string dest = Path.Combine(s.MediaDir, name);
            // Fichier déjà dans le dossier média : rien à copier.
            if (!File.Exists(dest) && !string.Equals(Path.GetFullPath(path), Path.GetFullPath(dest),
                    StringComparison.OrdinalIgnoreCase))
                File.Copy(path, dest);

            // The block starts at 0, not at the playhead.
            var item = await MediaBlock(s, name, 0);
            // The copy stays in the media folder even when the block is not placed.
            if (!SameStep(s, stepAt, st))      // la scène a changé entre-temps : la copie reste
            {
                report(Loc.T("Aucune scène sélectionnée."));
                return;
            }
            // DMX streams go to a « DMX » track and other media to « Média », unless a current
            // track exists.
            var track = TargetTrack(st, item.Type == "dmx" ? "DMX" : Loc.T("Média"));
            Place(s, stepAt, track, item);
            // The report gives the file name and the duration used, probed or default.
            report(Loc.T("Ajouté : {0} ({1:0.0} s)", item.Ref ?? "", item.Duration ?? 0));
        }
        catch (Exception ex)
        {
            // Any exception from folder creation, copy or probe is reported, and no block is
            // placed.
            report(Loc.T("Copie du média") + " : " + ex.Message);
        }
    }
}
