/*
 * Drives the stage manager's show console from a 150 ms timer: each tick reads the current show
 * and an engine snapshot and redraws cue name, timing, notes, next cue, plug states, robot
 * controls and progress bars. The same data is mirrored into a one-line mini strip. Buttons and
 * keys (read in PreviewKeyDown) call straight into the engine. The host supplies robot, plug,
 * sound, speech and manual behaviour through public delegate fields; any delegate left null hides
 * or disables the matching feature. Window geometry is kept separately for full and mini mode, so
 * switching between them restores each layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using WpfColor = System.Windows.Media.Color;

namespace DorviVex.App;

/// <summary>
/// Console for the stage manager: current cue, elapsed time, next cue, GO
/// button, blackout and the plug states. Movable, resizable; F9
/// switches to the mini mode (a strip that stays on top), F11
/// goes full-screen, GO/previous/blackout keys work in both modes.
/// </summary>
public partial class ShowWindow
{
    /// <summary>
    /// Shared engine. GO, previous, blackout, reset and key-wait release go to it, and every
    /// refresh reads its Snapshot().
    /// </summary>
    private readonly Engine engine;
    /// <summary>
    /// Called on every tick and action instead of holding one Show, so the console follows
    /// whichever show is current.
    /// </summary>
    private readonly Func<Show> getShow;
    /// <summary>
    /// Key bindings. They supply the button labels and decide which keys count as GO, previous,
    /// blackout and prompter moves.
    /// </summary>
    private readonly KeySettings keys;
    /// <summary>
    /// Runs Refresh on the UI thread and is stopped when the window closes.
    /// </summary>
    private readonly DispatcherTimer timer;
    private bool mini;
    /// <summary>
    /// Last known position and size of each mode. A Width of 0 means that mode has not been left
    /// yet, so its bounds are not restored.
    /// </summary>
    private Rect fullBounds, miniBounds;
    /// <summary>
    /// Raised after every actual mode change with the new state: true means mini mode was entered.
    /// </summary>
    public Action<bool>? MiniChanged;
    /// <summary>Opens the current show's manual (Help → This show's manual).</summary>
    public Action? OpenManual;
    /// <summary>Stops all playing sounds (prompt, click, stock sounds).</summary>
    public Action? StopSounds;
    /// <summary>Prompter keys pressed in the console: +1 = next, -1 = previous.</summary>
    public Action<int>? PrompterMove;
    /// <summary>Status text of the first configured robot (null = button hidden).</summary>
    public Func<string?>? RobotStatus;
    /// <summary>Is the robot armed (motors enabled)?</summary>
    public Func<bool>? RobotArmed;
    /// <summary>State of the show's plug-in sockets, in the console: name, powered?, reachable?</summary>
    public Func<IReadOnlyList<(string Name, bool? Powered, bool? Status)>?>? PlugStates;
    /// <summary>Is the open show's manual available ? (for the 📖 button).</summary>
    public Func<bool>? HasManual;
    /// <summary>Arms/disarms the robots (arming moves the motors).</summary>
    public Action? ToggleRobotArm;
    /// <summary>Robot names (for the per-robot emergency stop buttons).</summary>
    public Func<IReadOnlyList<string>>? RobotNames;
    /// <summary>Emergency stop of one robot — passes even when disarmed.</summary>
    public Action<string>? RobotEmergencyStop;
    /// <summary>
    /// FitGo leaves at least this much height to GO before it gives any to the secondary scroll
    /// area.
    /// </summary>
    private const double GoMinHeight = 110; // GO height below which everything is scrolled (total fallback ≥ 80)
    /// <summary>
    /// Hard minimum for GO when the window is cramped. Secondaries may take space down to this
    /// point, but only up to SecondaryMin.
    /// </summary>
    private const double GoFloor = 80;
    /// <summary>
    /// Height the secondary area is allowed to keep even when GO drops below GoMinHeight.
    /// </summary>
    private const double SecondaryMin = 48;
    private const double GoPreferred = 150; // keeps GO large as long as the window is not too cramped
    /// <summary>
    /// Set by the first Refresh so that FitToContent is scheduled only once.
    /// </summary>
    private bool fitted;

    public bool IsMini => mini;

    public ShowWindow(Engine engine, Func<Show> getShow, KeySettings keys)
    {
        InitializeComponent();
        Title = Loc.T("DorviVex {0} — Conduite", "2026.296");
        if (MainWindow.AppIcon is not null) Icon = MainWindow.AppIcon;
        this.engine = engine;
        this.getShow = getShow;
        this.keys = keys;
        // The checkbox means "auto-advance off", so its checked state is the inverse of the engine
        // flag.
        AutoFadeOff.IsChecked = !engine.AutoAdvanceEnabled;
        GoBtn.Content = Loc.T("GO  ({0})", keys.GoLabel);
        PrevButton.Content = Loc.T("◀ Précédent  ({0})", keys.PrevLabel);
        BlackoutButton.Content = Loc.T("NOIR  ({0})", keys.BlackoutLabel);
        MiniGo.Content = Loc.T("GO  ({0})", keys.GoLabel);
        MiniPrev.ToolTip = Loc.T("Scène précédente  ({0})", keys.PrevLabel);
        MiniBlackout.Content = Loc.T("NOIR  ({0})", keys.BlackoutLabel);

        // 150 ms is quick enough for the seconds display and the fade progress without a full
        // redraw on every frame.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        // PreviewKeyDown tunnels, so the window sees the keys before the focused child control
        // does.
        PreviewKeyDown += OnKeyDown;
        // Without this the timer would keep calling Refresh on a closed window.
        Closed += (_, _) => timer.Stop();
    }

    private void OnToggleMini(object sender, RoutedEventArgs e) => SetMini(!mini);

    public void SetMini(bool on)
    {
        // Ignoring repeat calls keeps the saved bounds from being overwritten with the geometry of
        // the mode already shown.
        if (mini == on) return;
        mini = on;
        if (on)
        {
            // Leaves borderless full screen and restores Normal state before the bounds are
            // captured, so fullBounds holds the normal-window rectangle, not the maximized one.
            if (WindowStyle == WindowStyle.None) WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = WindowState.Normal;
            fullBounds = new Rect(Left, Top, Width, Height);
            FullPanel.Visibility = Visibility.Collapsed;
            MiniPanel.Visibility = Visibility.Visible;
            WindowStyle = WindowStyle.ToolWindow;
            // The strip's height follows its content, so only the position and width of the mini
            // bounds are restored.
            SizeToContent = SizeToContent.Height;
            Topmost = true;
            // On the first entry into mini mode, the strip is placed 380 px wide in the top-right
            // corner of the work area, 12 px from each edge.
            if (miniBounds.Width > 0) { Left = miniBounds.X; Top = miniBounds.Y; Width = miniBounds.Width; }
            else
            {
                Width = 380;
                var w = SystemParameters.WorkArea;
                Left = w.Right - Width - 12;
                Top = w.Top + 12;
            }
        }
        else
        {
            // Saved before SizeToContent is reset, so the next mini entry reuses the strip's
            // position and width.
            miniBounds = new Rect(Left, Top, Width, Height);
            Topmost = false;
            // Must be Manual before Height is restored, or content sizing would override the saved
            // height.
            SizeToContent = SizeToContent.Manual;
            WindowStyle = WindowStyle.SingleBorderWindow;
            MiniPanel.Visibility = Visibility.Collapsed;
            FullPanel.Visibility = Visibility.Visible;
            if (fullBounds.Width > 0) { Left = fullBounds.X; Top = fullBounds.Y; Width = fullBounds.Width; Height = fullBounds.Height; }
        }
        // Fires only after the layout has switched, so the handler sees the new mode.
        MiniChanged?.Invoke(on);
    }

    private void OnManualBtn(object sender, RoutedEventArgs e) => OpenManual?.Invoke();
    private void OnSideColumnSized(object sender, SizeChangedEventArgs e) => FitGo();

    /// <summary>Caps the secondary buttons' height: GO uses all the remaining height, secondaries hide when the window is too short.</summary>
    private void FitGo()
    {
        // Height taken by the controls that are always shown in the side column (auto-advance
        // checkbox, robot stops, previous and blackout, with their margins). Hidden controls count
        // as zero.
        double fixedH = (AutoFadeOff.Visibility == Visibility.Visible ? AutoFadeOff.ActualHeight + AutoFadeOff.Margin.Bottom : 0)
                      + (RobotStopPanel.Visibility == Visibility.Visible ? RobotStopPanel.ActualHeight : 0)
                      + PrevButton.ActualHeight + PrevButton.Margin.Top + BlackoutButton.ActualHeight + BlackoutButton.Margin.Top;
        // Example: column 300, fixed 150, so room 150 and secAvail 40. That is below 48, so
        // secAvail becomes min(48, 150 − 80) = 48. With room 100 it becomes min(48, 20) = 20.
        double room = SideColumn.ActualHeight - fixedH;
        double secAvail = room - GoMinHeight;
        if (secAvail < SecondaryMin) secAvail = Math.Min(SecondaryMin, room - GoFloor);
        // Anything under 24 px is too small to be useful, so the area is hidden; with room 100
        // above, 20 hides it. MaxHeight is clamped so it is never negative.
        SecondaryScroll.Visibility = secAvail < 24 ? Visibility.Collapsed : Visibility.Visible;
        SecondaryScroll.MaxHeight = Math.Max(0, secAvail);
    }

    /// <summary>Enlarges the window vertically (capped at the work area; moved up when it would run past the bottom) so that the duration note and the plug line are fully visible — without scrolling. Called once after the first refresh.</summary>
    public void FitToContent()
    {
        // Runs only for a loaded window in normal full mode, since a maximized or mini window
        // cannot grow.
        if (mini || WindowState != WindowState.Normal || !IsLoaded) return;
        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        // Starts from GO's preferred height instead of measuring GO, because GO stretches to fill
        // whatever is left.
        double needSide = GoPreferred;
        foreach (UIElement ch in SideColumn.Children)
        {
            if (ch == GoBtn || ch.Visibility != Visibility.Visible) continue;
            // The ScrollViewer would report only its capped height, so its content is measured
            // instead to get the full height it needs.
            var probe = ch == SecondaryScroll ? (UIElement)SecondaryScroll.Content : ch; // unlock the scroll
            probe.Measure(new Size(SideColumn.ActualWidth, infinite.Height));
            needSide += probe.DesiredSize.Height;
        }
        StagePanel.Measure(new Size(StagePanel.ActualWidth, infinite.Height));
        double needStage = StagePanel.DesiredSize.Height + 20; // + left-column margins
        // Drops the infinite-height measurements so the next layout pass measures with the real
        // constraints.
        SideColumn.InvalidateMeasure();
        StagePanel.InvalidateMeasure();
        double need = Math.Max(needSide, needStage);
        // Example: needSide 620 in a 540 column gives missing 80, so a 700 px window asks for 780,
        // capped at the monitor's work-area height. A gap of 1 px or less is treated as rounding
        // and ignored.
        double missing = need - SideColumn.ActualHeight;
        if (missing <= 1) return;
        var wa = Monitors.WorkAreaOf(this);
        double newH = Math.Min(ActualHeight + missing, wa.Height);
        Height = newH;
        // Moves the window up only as far as needed to keep its bottom on screen, never above the
        // work-area top. Skipped when App.Studio is set.
        if (!App.Studio && Top + newH > wa.Bottom) Top = Math.Max(wa.Top, wa.Bottom - newH);
    }

    /// <summary>
    /// Signature of the plug list last drawn. An empty value forces a rebuild the next time plugs
    /// appear.
    /// </summary>
    private string plugSig = "";

    private void RefreshPlugs()
    {
        var plugs = PlugStates?.Invoke();
        // No provider or no plugs hides the box and clears the signature.
        if (plugs is null || plugs.Count == 0) { PlugBox.Visibility = Visibility.Collapsed; plugSig = ""; return; }
        PlugBox.Visibility = Visibility.Visible;
        string sig = string.Join("|", plugs.Select(p => $"{p.Name}:{p.Powered}:{p.Status}"));
        // Called on every tick, so the panel is rebuilt only when a name, power or status value
        // changes.
        if (sig == plugSig) return;
        plugSig = sig;
        PlugStatePanel.Children.Clear();
        foreach (var (name, powered, state) in plugs)
        {
            // Reachability wins: Status false shows "unreachable" in red whatever the power state.
            // Otherwise Powered picks on (green), off (light grey) or unknown (grey). A null
            // Status is treated like true.
            var (label, r, g, b) = state switch
            {
                false => (Loc.T("injoignable"), 255, 90, 90),
                _ => powered switch
                {
                    true => (Loc.T("en marche"), 90, 209, 138),
                    false => (Loc.T("à l'arrêt"), 200, 200, 210),
                    null => (Loc.T("état inconnu"), 154, 154, 165),
                },
            };
            var dot = new SolidColorBrush(WpfColor.FromRgb((byte)r, (byte)g, (byte)b));
            // Warning sign for unreachable plugs, a filled or hollow circle for known power, a
            // dashed circle for unknown power. Each uses the colour chosen above.
            FrameworkElement icon;
            if (state == false)
                icon = new TextBlock { Text = "⚠", FontSize = 14, Foreground = dot, Width = 14, TextAlignment = TextAlignment.Center }; // injoignable
            else if (powered != null) // plug with state: "ON" circle (filled) / OFF (empty)
                icon = new System.Windows.Shapes.Ellipse { Width = 11, Height = 11, Stroke = dot, StrokeThickness = 1.5, Fill = powered == true ? dot : null };
            else // plug without state: dashed circle
                icon = new System.Windows.Shapes.Ellipse { Width = 11, Height = 11, Stroke = dot, StrokeThickness = 1.5,
                    StrokeDashArray = new DoubleCollection { 1, 1.5 } };
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.Margin = new Thickness(0, 0, 7, 0);

            // The right margin of 22 spaces the plug entries apart within the panel.
            var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 22, 2) };
            item.Children.Add(icon);
            item.Children.Add(new TextBlock { Text = $"{name} — {label}", FontSize = 15, Foreground = dot });
            PlugStatePanel.Children.Add(item);
        }
    }

    private void OnRobotArm(object sender, RoutedEventArgs e) => ToggleRobotArm?.Invoke();
    private void OnStopSounds(object sender, RoutedEventArgs e) => StopSounds?.Invoke();

    /// <summary>Big red stop buttons in the console: "URGENCE" for all robots + one per robot.</summary>
    private string? robotStopsFor;

    /// <summary>
    /// Like the plug list, the buttons are rebuilt only when the newline-joined robot names change.
    /// A null provider counts as no robots.
    /// </summary>
    private void BuildRobotStops()
    {
        var names = RobotNames?.Invoke() ?? new List<string>();
        string sig = string.Join("\n", names);
        if (sig == robotStopsFor) return;
        robotStopsFor = sig;
        RobotStopPanel.Children.Clear();
        // The "all" button appears only with more than one robot. At click time it asks for the
        // names again and uses the captured list only if RobotNames is null.
        if (names.Count > 1)
            RobotStopPanel.Children.Add(EmergencyButton(Loc.T("⛔ URGENCE — TOUS"), Loc.T("Arrêt d'urgence de tous les robots (stop + moteurs coupés)."),
                () => { foreach (var n in RobotNames?.Invoke() ?? names) RobotEmergencyStop?.Invoke(n); }));
        foreach (string name in names)
        {
            // Local copy so each button's lambda stops its own robot.
            string n = name;
            RobotStopPanel.Children.Add(EmergencyButton(Loc.T("⛔ URGENCE — {0}", n), Loc.T("Arrêt d'urgence : stop immédiat puis moteurs coupés (le robot s'affaisse). Passe même désarmé."),
                () => RobotEmergencyStop?.Invoke(n)));
        }
    }

    /// <summary>Big red emergency stop button.</summary>
    internal static Button EmergencyButton(string label, string tip, Action onClick)
    {
        // Focusable false keeps keyboard focus off the button after a click, so later keys do not
        // go to it.
        var b = new Button { Height = 44, FontSize = 16, Margin = new Thickness(0, 10, 0, 0), Focusable = false, Content = label, ToolTip = tip,
            Background = new SolidColorBrush(WpfColor.FromRgb(58, 20, 20)),
            Foreground = new SolidColorBrush(WpfColor.FromRgb(240, 149, 149)),
            BorderBrush = new SolidColorBrush(WpfColor.FromRgb(121, 31, 31)) };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// A null (indeterminate) checkbox counts as unchecked, which turns auto-advance on.
    /// </summary>
    private void OnAutoFadeToggle(object sender, RoutedEventArgs e)
        => engine.AutoAdvanceEnabled = !(AutoFadeOff.IsChecked ?? false);

    private bool CanGo() => MainWindow.GoAllowed(engine, getShow());

    private void Go()
    {
        // A pending speech-line wait takes GO first. In that case the engine does not advance and
        // no GO is counted.
        if (ReleaseLineWait?.Invoke() == true) return; // a waiting speech line consumes GO first
        if (!CanGo()) return;
        engine.Go();
        UsageCounters.CountGo();
    }

    private void OnGoClick(object sender, RoutedEventArgs e) => Go();

    /// <summary>Speech status text (voice heard / reply), null if N/A — feeds the 🎤 note.</summary>
    public Func<string?>? SpeechStatus;
    /// <summary>Releases a waiting speech line by key — false if nothing waiting.</summary>
    public Func<bool>? ReleaseLineWait;

    /// <summary>
    /// Previous cue. Before the first cue (−1) or on cue 0 nothing happens. Otherwise the engine
    /// jumps back one cue and is unpaused so that cue plays.
    /// </summary>
    private void OnPrev(object sender, RoutedEventArgs e)
    {
        int cur = engine.Snapshot().CurrentStep;
        if (cur > 0) { engine.JumpTo(cur - 1); engine.Paused = false; }
    }

    private void OnBlackout(object sender, RoutedEventArgs e) => engine.Blackout = !engine.Blackout;
    private void OnReset(object sender, RoutedEventArgs e) => engine.Reset();

    /// <summary>F11/F9 also work when a button of the console has the focus (WPF dispatches then to the button, not to the window).</summary>
    public void ForwardKey(KeyEventArgs e) => OnKeyDown(this, e);

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Held keys repeat only for the prompter keys. A repeated GO, previous or blackout, or any
        // repeat while a key wait is pending, is swallowed. Other repeats pass through unhandled.
        if (e.IsRepeat && !keys.IsPrompterNext(e.Key) && !keys.IsPrompterPrev(e.Key))
        {
            // Key repeat from a held key: waiting releases OR hand-triggered DO_SEQ would fire repeatedly — swallow.
            if (keys.IsGo(e.Key) || keys.IsPrev(e.Key) || keys.IsBlackout(e.Key) || engine.Snapshot().WaitKey is not null)
                e.Handled = true;
            return;
        }
        // Waiting released by a key: consumed, no other action.
        if (engine.Snapshot().WaitKey is not null &&
            engine.ReleaseWaitKey((e.Key == Key.System ? e.SystemKey : e.Key).ToString()))
        { e.Handled = true; return; }
        // A pending key wait is checked before this and consumes the key. Key.System, used for Alt
        // combinations, is replaced with SystemKey so the real key name is matched.
        if (e.Key == Key.F9) SetMini(!mini);
        else if (e.Key == Key.F11)
        {
            if (mini) SetMini(false); // back from mini mode first
            // Borderless means full screen is already on. The key then switches back to a bordered
            // Normal window; otherwise it removes the border and maximizes.
            bool toFull = WindowStyle == WindowStyle.None;
            WindowStyle = toFull ? WindowStyle.SingleBorderWindow : WindowStyle.None;
            WindowState = toFull ? WindowState.Normal : WindowState.Maximized;
        }
        // GO/prev/blackout keys also work in mini mode (they are hidden buttons there)
        else if (keys.IsGo(e.Key)) Go();
        else if (keys.IsPrev(e.Key)) OnPrev(this, null!);
        else if (keys.IsBlackout(e.Key)) engine.Blackout = !engine.Blackout;
        else if (keys.IsPrompterNext(e.Key)) PrompterMove?.Invoke(1);
        else if (keys.IsPrompterPrev(e.Key)) PrompterMove?.Invoke(-1);
        else return; // other keys (arrows, escape, …) pass through
        // Reached only when the key matched an action, so unmatched keys stay unhandled for other
        // controls.
        e.Handled = true;
    }

    /// <summary>
    /// Runs on every timer tick. It recomputes everything from the current show and snapshot, so no
    /// display state carries over between ticks except the fit flag and the plug and robot
    /// signatures.
    /// </summary>
    private void Refresh()
    {
        var show = getShow();
        var s = engine.Snapshot();
        ShowName.Text = show.Name;
        if (!fitted)
        {
            fitted = true;
            // Background priority lets the layout apply this first refresh's texts before
            // FitToContent measures them.
            Dispatcher.BeginInvoke(FitToContent, DispatcherPriority.Background);
        }
        RefreshPlugs();

        // Controls hidden when this show has nothing to drive.
        var use = ShowUse.Of(show);
        AutoFadeOff.Visibility = use.AutoAdvance ? Visibility.Visible : Visibility.Collapsed;
        StopSoundsButton.Visibility = use.Sound ? Visibility.Visible : Visibility.Collapsed;
        // With no HasManual provider the manual button stays visible.
        ManualButton.Visibility = (HasManual?.Invoke() ?? true) ? Visibility.Visible : Visibility.Collapsed;
        var robot = RobotStatus?.Invoke();
        bool armed = RobotArmed?.Invoke() ?? false;
        // The robot controls need a status text. They show when the show uses a robot or while a
        // robot is armed, so an armed robot can still be stopped from a show that does not use it.
        bool showRobot = robot is not null && (use.Robot || armed);
        RobotArmButton.Visibility = RobotStopPanel.Visibility = showRobot ? Visibility.Visible : Visibility.Collapsed;
        if (showRobot)
        {
            BuildRobotStops();
            RobotArmButton.Content = robot;
            // Armed = red, disarmed = neutral grey.
            RobotArmButton.Background = new SolidColorBrush(armed ? WpfColor.FromRgb(122, 30, 30) : WpfColor.FromRgb(38, 38, 44));
            RobotArmButton.Foreground = new SolidColorBrush(armed ? WpfColor.FromRgb(255, 208, 208) : WpfColor.FromRgb(232, 232, 238));
        }

        // Local wall-clock time, so the clock runs even when no cue is playing.
        var nowLocal = DateTime.Now; // in real time, also between cues
        // Once the show has ended, the duration stays fixed at ShowEnd. Until then it runs to now.
        var endsAt = s.ShowEnd ?? nowLocal;
        // Hours come from TotalHours, so durations over a day do not wrap. Example: start
        // 20:00:00, now 21:05:07 gives 1:05:07.
        LockNote.Text = (s.ShowStart is DateTime start
                ? Loc.T("{0:HH:mm:ss}  ·  début {1:HH:mm:ss}  ·  durée {2:0}:{3:00}:{4:00}",
                        nowLocal, start,
                        (int)(endsAt - start).TotalHours,
                        (endsAt - start).Minutes, (endsAt - start).Seconds)
                    + (s.ShowEnd != null ? Loc.T("  ·  FIN {0:HH:mm:ss}", s.ShowEnd.Value) : "")
                : $"{nowLocal:HH:mm:ss}")
            + Loc.T("   🔒 F11 plein écran · F9 miniature")
            + (engine.ParallelSequences is { Length: > 0 } par ? Loc.T("   ⇉ en parallèle : {0}", string.Join(", ", par)) : "");

        // Progress fraction from 0 to 1. It stays 0 before the show, after it and for cues with no
        // known length.
        double ratio = 0;
        // CurrentStep is outside the list before the first GO (negative) or past the last cue, and
        // the ready screen is shown.
        if (s.CurrentStep < 0 || s.CurrentStep >= show.Steps.Count)
        {
            StepCounter.Text = Loc.T("Prêt — {0} scènes", show.Steps.Count);
            StepName.Text = Loc.T("Appuyez sur GO");
            NextStep.Text = show.Steps.Count > 0 ? "1 · " + show.Steps[0].Name : "—";
            StepTime.Text = "";
            NoteText.Visibility = Visibility.Collapsed;
        }
        else
        {
            var step = show.Steps[s.CurrentStep];
            StepCounter.Text = Loc.T("En cours — {0}/{1}", s.CurrentStep + 1, show.Steps.Count);
            StepName.Text = step.Name;
            // The cue length is the latest item end across all tracks, with a null duration
            // counting as 0. Example: items at 2 s for 5 s and at 10 s with no duration give 10 s.
            double total = 0;
            foreach (var it in step.Tracks.SelectMany(t => t.Items))
                total = Math.Max(total, it.Start + (it.Duration ?? 0));
            // The loop counter is shown 1-based, with the optional maximum loop time added.
            string loop = step.Loop ? Loc.T("   ↻ boucle {0}", s.LoopCount + 1) + (step.LoopMaxSeconds is double lm ? Loc.T(" (max {0:0} s)", lm) : "") : "";
            string info = loop + (step.FadeSeconds > 0 ? Loc.T("   →  fondu {0:0.#} s", step.FadeSeconds) : "");
            if (s.FadeRemaining > 0)
            {
                // During a fade the bar shows fade progress: 4 s fade with 1 s left gives 0.75. A
                // zero fade length shows the bar full.
                ratio = s.FadeSeconds > 0 ? 1 - s.FadeRemaining / s.FadeSeconds : 1;
                StepTime.Text = Loc.T("fondu {0:0.0} s", s.FadeRemaining);
            }
            else if (total <= 0)
                StepTime.Text = Loc.T("{0:m\\:ss}", TimeSpan.FromSeconds(s.SecondsInStep)) + info;
            else
            {
                // Clamped to 1 so a cue that runs past its computed length does not overfill the
                // bar.
                ratio = Math.Min(1, s.SecondsInStep / total);
                StepTime.Text = Loc.T("{0:m\\:ss} / ", TimeSpan.FromSeconds(s.SecondsInStep))
                    + $"{TimeSpan.FromSeconds(total):m\\:ss}" + info;
            }
            // The note shows a speech wait first, then a key wait, then the cue's own note.
            string? wk = s.WaitKey;
            if (wk != null && MainWindow.IsLineWait(wk))
            {
                // Waiting speech: shows the identified voice + the reply (continuously refreshed).
                string? st = SpeechStatus?.Invoke();
                NoteText.Text = Loc.T("🎤 « {0} »", s.WaitMessage) + (st is { Length: > 0 } ? "\n" + st : "");
                NoteText.Visibility = Visibility.Visible;
            }
            else if (wk != null)
            {
                NoteText.Text = string.IsNullOrWhiteSpace(s.WaitMessage)
                    ? Loc.T("⌨ Appuyez sur « {0} »", MainWindow.KeyLabel(wk))
                    : Loc.T("{0}\n⌨ « {1} »", s.WaitMessage, MainWindow.KeyLabel(wk));
                NoteText.Visibility = Visibility.Visible;
            }
            else
            {
                NoteText.Text = step.Note;
                NoteText.Visibility = string.IsNullOrWhiteSpace(step.Note) ? Visibility.Collapsed : Visibility.Visible;
            }

            // Next cue as a 1-based number, which is why CurrentStep + 2 is shown.
            if (s.CurrentStep + 1 < show.Steps.Count)
            {
                var next = show.Steps[s.CurrentStep + 1];
                // Triggers starting with "auto" are marked auto and "chain" is marked chained. Any
                // other trigger adds no suffix.
                string how = next.Trigger.StartsWith("auto") ? " (auto)" : next.Trigger == "chain" ? Loc.T(" (enchaîné)") : "";
                NextStep.Text = Loc.T("{0} · {1}{2}", s.CurrentStep + 2, next.Name, how);
            }
            else
                NextStep.Text = s.ShowEnd is DateTime end
                    ? Loc.T("— FIN DU SPECTACLE — dernière scène atteinte à {0:HH:mm:ss}", end)
                    : Loc.T("— fin du show —");
        }

        // Progress bars (console + mini)
        ProgressFill.Width = Math.Max(0, ratio * ((FrameworkElement)ProgressFill.Parent).ActualWidth);
        // Each fill's width is the ratio times its parent's width, clamped at zero.
        MiniProgressFill.Width = Math.Max(0, ratio * ((FrameworkElement)MiniProgressFill.Parent).ActualWidth);

        // Mini-mode mirror
        MiniName.Text = s.CurrentStep < 0 || s.CurrentStep >= show.Steps.Count
            ? StepName.Text : $"{s.CurrentStep + 1}/{show.Steps.Count}   {StepName.Text}";
        // The mini strip copies the texts just computed for the full panel, so both modes always
        // agree.
        MiniTime.Text = StepTime.Text;
        // Newlines become spaces so the next-cue line and the note fit the one-line strip.
        MiniNext.Text = "▸ " + NextStep.Text.Replace('\n', ' ');
        MiniNote.Text = NoteText.Text.Replace('\n', ' ');
        MiniNote.Visibility = NoteText.Visibility;

        // GO is also enabled while a speech line waits, matching Go(), which releases that wait
        // before checking whether GO is allowed.
        bool canGo = MainWindow.GoAllowed(engine, show, s) || MainWindow.IsLineWait(s.WaitKey);
        GoBtn.IsEnabled = MiniGo.IsEnabled = canGo;
        GoBtn.Opacity = MiniGo.Opacity = canGo ? 1 : 0.35;
        // Bright red while blackout is active, dark red otherwise, shared by the full and mini
        // buttons.
        var black = s.Blackout ? new SolidColorBrush(WpfColor.FromRgb(163, 45, 45))
                               : new SolidColorBrush(WpfColor.FromRgb(58, 20, 20));
        BlackoutButton.Background = MiniBlackout.Background = black;
    }
}
