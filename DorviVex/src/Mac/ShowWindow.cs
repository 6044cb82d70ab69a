/*
 * Builds and drives a second conductor window over whatever ShowSession the getSession callback
 * returns. It has two layouts: a full one with a stage panel and a control column, and a compact
 * always-on-top band. A 150 ms DispatcherTimer, started when the window opens and stopped when it
 * closes, calls Refresh. Refresh reads one engine snapshot per tick and repaints both layouts from
 * it, so the full and mini controls always agree. Clicks and keys route to the same few actions
 * (Go, ConductorPrevious, the blackout toggle, emergency stops), and key repeat is filtered
 * through a set of held keys. FitGo keeps GO at its minimum height by limiting the secondary
 * buttons, and FitToContent grows the window once after the first layout.
 */
namespace DorviVex.Mac;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;

/// <summary>
/// Remote conduite: a second window driving the SAME ShowSession (GO, Prev, blackout, reset).
/// No editor — just status, next cue, and the controls, for anywhere on stage.
/// Its buttons never take keyboard focus, so the keys keep reaching the window.
/// </summary>
public sealed class ShowWindow : Window
{
    /// <summary>
    /// Shared brushes, created once and used by every control. Refresh compares
    /// blackoutButton.Background against RedOn and RedBg by reference, which works only because
    /// these fields are single instances.
    /// </summary>
    private static readonly IBrush Muted  = B(154, 154, 165);
    private static readonly IBrush Dim    = B(90, 90, 102);
    private static readonly IBrush Text1  = B(232, 232, 238);
    private static readonly IBrush Text2  = B(200, 200, 210);
    private static readonly IBrush Track  = B(44, 44, 52);
    private static readonly IBrush Fill   = B(29, 158, 117);
    private static readonly IBrush Note   = B(250, 199, 117);
    private static readonly IBrush BtnBg    = B(38, 38, 44);
    private static readonly IBrush BtnBorder = B(58, 58, 68);
    private static readonly IBrush GoBg     = B(15, 61, 46);
    private static readonly IBrush GoFg     = B(159, 225, 203);
    private static readonly IBrush GoBorder = B(15, 110, 86);
    private static readonly IBrush RedBg     = B(58, 20, 20);
    private static readonly IBrush RedFg     = B(240, 149, 149);
    private static readonly IBrush RedBorder = B(121, 31, 31);
    private static readonly IBrush RedOn     = B(163, 45, 45);
    private static readonly IBrush ArmedBg   = B(122, 30, 30);
    private static readonly IBrush ArmedFg   = B(255, 208, 208);
    private static readonly FontFamily Mono = new("Menlo, Consolas, monospace");
    /// <summary>
    /// Makes a new opaque solid brush on each call. The static brushes use it once each, but
    /// RefreshPlugs calls it for every plug chip it builds.
    /// </summary>
    private static IBrush B(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));

    /// <summary>
    /// Called every time a session is needed and never cached, so a session swapped by the caller
    /// is picked up on the next tick, key or click. A null result makes Refresh and HandleKey
    /// return at once and turns the clicks into no-ops.
    /// </summary>
    private readonly Func<ShowSession?> getSession;
    /// <summary>
    /// The session whose plugs RefreshPlugs has turned polling on for; Closed turns it off again.
    /// </summary>
    private ShowSession? pollingOn;
    /// <summary>
    /// Key bindings and their labels. The constructor prints the labels on the buttons once, and
    /// HandleKey asks it which action a key maps to.
    /// </summary>
    private readonly ConduiteSettings keys;
    /// <summary>
    /// Ticks on the UI thread every 150 ms and only calls Refresh. It is started in Opened and
    /// stopped in Closed.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Keys seen going down by this window's own KeyDown handler; OnKeyDown treats a failed Add as
    /// auto-repeat. Entries leave on KeyUp, even when that is handled, and all at once on
    /// Deactivated. This stops a key released while another window had focus from being taken as a
    /// repeat forever.
    /// </summary>
    private readonly HashSet<Key> held = new();

    // miniature/full switching
    private readonly DockPanel fullPanel = new() { Margin = new Thickness(20) };
    private readonly TextBlock showName = new() { Foreground = Muted, FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock lockNote = new() { Foreground = Dim, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Left side of the full layout, holding the step info and the plug strip. FitToContent
    /// measures it to learn how tall the window must be for the step texts.
    /// </summary>
    private readonly Border stagePanel = new()
    {
        Background = B(30, 30, 34), CornerRadius = new CornerRadius(10), Padding = new Thickness(26),
    };
    /// <summary>
    /// Hidden until RefreshPlugs gets a non-empty snapshot. It is then docked at the bottom of the
    /// stage panel, under a thin top border.
    /// </summary>
    private readonly Border plugBox = new()
    {
        IsVisible = false, Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(0, 8, 0, 0),
        BorderBrush = Track, BorderThickness = new Thickness(0, 1, 0, 0),
    };
    private readonly WrapPanel plugStatePanel = new();
    private string plugSig = "";   // last readings painted; repaint only on change
    private readonly TextBlock stepCounter = new() { Foreground = Muted, FontSize = 17, Text = "—" };
    private readonly TextBlock stepName = new() { Foreground = Text1, FontSize = 52, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 18) };
    /// <summary>
    /// Left-aligned in the single cell of progressTrack, over the track background, so its Width
    /// alone draws the bar. Refresh sets that width every tick from the progress ratio.
    /// </summary>
    private readonly Border progressFill = new() { Background = Fill, CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
    private readonly Grid progressTrack = new() { Height = 10, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock stepTime = new() { Foreground = Muted, FontSize = 16, FontFamily = Mono };
    /// <summary>
    /// Hidden until Refresh has a step note or a key wait to show; miniNote copies both its text
    /// and its visibility.
    /// </summary>
    private readonly TextBlock noteText = new() { Foreground = Note, FontSize = 22, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0), IsVisible = false };
    private readonly TextBlock nextStep = new() { Foreground = Text2, FontSize = 24, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0), Text = "—" };

    /// <summary>
    /// Rows hold, in order, the auto-fade box, GO, the secondary scroll, the robot stops, Prev and
    /// blackout. Only GO's row is star-sized, so any height the others do not take goes to GO.
    /// </summary>
    private readonly Grid sideColumn = new()
    {
        Margin = new Thickness(16, 0, 0, 0),
        RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto,Auto"),
    };
    private readonly CheckBox autoFadeOff = new()
    {
        Margin = new Thickness(0, 0, 0, 10), Foreground = Text2, FontSize = 15, Focusable = false,
    };
    /// <summary>
    /// No fixed height: the star row sizes it, and FitGo limits only the secondary scroll so that
    /// this row keeps at least GoMinHeight.
    /// </summary>
    private readonly Button goBtn = new() { FontSize = 44, FontWeight = FontWeight.Bold };
    /// <summary>
    /// Holds the optional buttons. FitGo caps its MaxHeight and hides it when too little is left,
    /// so these buttons scroll rather than push GO below its minimum.
    /// </summary>
    private readonly ScrollViewer secondaryScroll = new() { Focusable = false,
        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    private readonly StackPanel secondaryStack = new();
    /// <summary>
    /// Hidden until Refresh finds a robot status to show; its text is replaced every tick by the
    /// session's status.
    /// </summary>
    private readonly Button robotArmButton = new() { Height = 44, FontSize = 16, Margin = new Thickness(0, 10, 0, 0), IsVisible = false };
    private readonly Button stopSoundsButton = new() { Height = 44, FontSize = 16, Margin = new Thickness(0, 10, 0, 0) };
    private readonly Button manualButton = new() { Height = 44, FontSize = 16, Margin = new Thickness(0, 10, 0, 0) };
    private readonly Button resetButton = new() { Height = 40, FontSize = 14, Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// Filled by BuildRobotStops with one stop button per robot, plus a global stop when there are
    /// several; Refresh shows it together with robotArmButton.
    /// </summary>
    private readonly StackPanel robotStopPanel = new() { IsVisible = false };
    /// <summary>
    /// Newline-joined robot names the stop buttons were last built for. It is null before the first
    /// build, so the first call always builds, even for an empty list.
    /// </summary>
    private string? robotStopsFor;
    /// <summary>
    /// Arm state last painted on robotArmButton. Null forces the first paint, and later ticks
    /// repaint only when the state flips.
    /// </summary>
    private bool? paintedArmed;
    /// <summary>
    /// Prev and blackout have fixed heights, which FitGo counts as fixed space together with their
    /// top margins.
    /// </summary>
    private readonly Button prevButton = new() { Height = 52, FontSize = 17, Margin = new Thickness(0, 10, 0, 0) };
    private readonly Button blackoutButton = new() { Height = 64, FontSize = 22, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 0) };

    /// <summary>
    /// Shares the root grid's single cell with fullPanel; SetMini swaps which of the two is
    /// visible.
    /// </summary>
    private readonly DockPanel miniPanel = new() { Margin = new Thickness(8, 5, 8, 7), IsVisible = false };
    private readonly TextBlock miniTime = new()
    {
        Foreground = Muted, FontSize = 12, FontFamily = Mono,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
    };
    private readonly TextBlock miniName = new()
    {
        Foreground = Text1, FontSize = 15, FontWeight = FontWeight.SemiBold,
        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Border miniProgressFill = new() { Background = Fill, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
    private readonly Grid miniProgressTrack = new() { Height = 4, Margin = new Thickness(0, 4, 0, 4) };    // a thin line of progress, full width
    private readonly TextBlock miniNote = new()
    {
        Foreground = Note, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(0, 0, 0, 3), IsVisible = false,
    };
    private readonly TextBlock miniNext = new()
    {
        Foreground = Muted, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(0, 0, 0, 5), Text = "—",
    };
    /// <summary>
    /// The mini row's buttons repeat Prev, GO and blackout from the full layout and call the same
    /// actions.
    /// </summary>
    private readonly Button miniPrev = new() { FontSize = 14, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(0), Content = "◀" };
    private readonly Button miniGo = new() { FontSize = 17, FontWeight = FontWeight.Bold, Padding = new Thickness(0) };
    private readonly Button miniBlackout = new()
    {
        FontSize = 12, FontWeight = FontWeight.SemiBold, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(0),
    };
    /// <summary>Opens the floating manual controls (same as the editor's Manual window).</summary>
    public Action<Window>? OpenManual;
    /// <summary>Whether any fixture would show manual controls (enables the button).</summary>
    public Func<bool>? HasManual;
    /// <summary>Mini-conduite toggled — lets the caller scatter buttons out of the way.</summary>
    public Action<bool>? MiniChanged;

    /// <summary>
    /// Current mode; only SetMini changes it. SetMini's early return relies on this matching what
    /// is on screen.
    /// </summary>
    private bool mini;
    /// <summary>
    /// Bounds saved when leaving each mode and restored when returning to it. miniBounds stays null
    /// until the band has been left once, so the band's first appearance is placed by SetMini
    /// instead.
    /// </summary>
    private (PixelPoint Position, double Width, double Height)? fullBounds;
    private (PixelPoint Position, double Width, double Height)? miniBounds;

    /// <summary>Where GO is guaranteed — the secondary buttons can never squeeze it out.</summary>
    private const double GoMinHeight = 110;
    /// <summary>…except below this, when the column itself is too short.</summary>
    private const double GoFloor = 80;
    /// <summary>Height kept for the secondary buttons when space runs out.</summary>
    private const double SecondaryMin = 48;
    /// <summary>GO's preferred height when the window is fitted to its content.</summary>
    private const double GoPreferred = 150;

    /// <summary>The window has been fitted to its content — done once, after the first layout.</summary>
    private bool fitted;

    /// <summary>
    /// Builds both layouts into one root grid, with only the full one visible, and labels the
    /// action buttons with the configured keys. It then wires the timer and the key handlers.
    /// Refresh also runs in Opened, so the window is filled as it appears rather than a tick later.
    /// </summary>
    public ShowWindow(Func<ShowSession?> getSession, ConduiteSettings keys)
    {
        this.getSession = getSession;
        this.keys = keys;
        Title = Loc.T("DorviVex {0} — Conduite", DorviVex.App.AppInfo.Version);
        Width = 900;
        Height = 560;
        Background = B(20, 20, 24);

        BuildFull();
        BuildMini();

        var root = new Grid();
        root.Children.Add(fullPanel);
        root.Children.Add(miniPanel);
        Content = root;

        // Checked means auto-advance is off. With no session the comparison is null == false,
        // which is false, so the box starts unchecked.
        autoFadeOff.IsChecked = getSession()?.Engine.AutoAdvanceEnabled == false;
        // The GO text sits in a Viewbox that can only shrink, so a long key label scales down to
        // fit the button instead of overflowing it.
        goBtn.Content = new Viewbox { StretchDirection = StretchDirection.DownOnly, Child = new TextBlock { Text = Loc.T("GO  ({0})", keys.GoLabel) } };
        prevButton.Content = Loc.T("◀ Précédent  ({0})", keys.PrevLabel);
        blackoutButton.Content = Loc.T("NOIR  ({0})", keys.BlackoutLabel);
        miniGo.Content = Loc.T("GO  ({0})", keys.GoLabel);
        ToolTip.SetTip(miniPrev, Loc.T("Scène précédente  ({0})", keys.PrevLabel));
        miniBlackout.Content = Loc.T("NOIR  ({0})", keys.BlackoutLabel);

        timer.Tick += (_, _) => Refresh();
        Opened += (_, _) =>
        {
            Refresh();
            timer.Start();
        };
        // Tunnel: the keys (held-key tracking, prompter keys) are seen before the window's controls get them.
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        // Registered with handledEventsToo so that a key released after a control handled its
        // KeyUp still leaves held. Otherwise the next press of that key would count as a repeat
        // and be swallowed.
        AddHandler(InputElement.KeyUpEvent, (_, e) => held.Remove(e.Key), RoutingStrategies.Tunnel, handledEventsToo: true);
        // While inactive, this window may never see a KeyUp; clearing the set makes every key
        // count as a fresh press when the window comes back.
        Deactivated += (_, _) => held.Clear();
        Closed += (_, _) => { timer.Stop(); pollingOn?.PlugPolling(false); pollingOn = null; };
    }

    // ---- view construction --------------------------------------------------------

    private static void Paint(Button b, IBrush bg, IBrush fg, IBrush border)
    {
        // Sets the brushes directly and also overrides the theme's resources on this button only,
        // so other buttons are not affected.
        b.Background = bg;
        b.Foreground = fg;
        b.BorderBrush = border;
        // The theme repaints a button from these resources on hover, press and disable:
        // overridden with our colors, the button keeps its look.
        b.Resources["ButtonBackgroundPointerOver"] = bg;
        b.Resources["ButtonBackgroundPressed"] = bg;
        b.Resources["ButtonBackgroundDisabled"] = bg;
        b.Resources["ButtonForegroundPointerOver"] = fg;
        b.Resources["ButtonForegroundPressed"] = fg;
        b.Resources["ButtonForegroundDisabled"] = fg;
        // Hover is the one state with a different look: the border takes the foreground brush,
        // while pressed and disabled keep the normal border. Disabled also keeps the normal
        // colors, which is why Refresh dims GO through Opacity instead.
        b.Resources["ButtonBorderBrushPointerOver"] = fg;
        b.Resources["ButtonBorderBrushPressed"] = border;
        b.Resources["ButtonBorderBrushDisabled"] = border;
    }

    /// <summary>Buttons fill their GRID CELL, not just the width of what they hold, with their
    /// content centered — and never take keyboard focus.</summary>
    private static void Stretch(Button b)
    {
        // Unfocusable so that a click never leaves a button holding focus, where Space or Enter
        // could press it again.
        b.Focusable = false;
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.VerticalAlignment = VerticalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        b.VerticalContentAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// Builds the full layout: a title line docked on top, then a grid with the stage panel and a
    /// control column fixed at 290 wide. The controls Refresh updates are fields created at
    /// declaration; this method only arranges them and wires their clicks, and the constructor
    /// calls it once.
    /// </summary>
    private void BuildFull()
    {
        // --- title line ---
        var titleLine = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var miniToggle = new Button
        {
            Padding = new Thickness(8, 2), Margin = new Thickness(12, 0, 0, 0), FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center, Focusable = false,
            Content = Loc.T("▭ Miniature (F9)"),
        };
        Paint(miniToggle, BtnBg, Muted, BtnBorder);
        ToolTip.SetTip(miniToggle, Loc.T("Réduit la conduite à une petite bande toujours au premier plan : le reste de l'écran redevient visible. F9 pour revenir."));
        miniToggle.Click += (_, _) => SetMini(!mini);
        lockNote.Text = Loc.T("🔒 Édition verrouillée — F11 plein écran");
        // DockPanel places children in the order they are added. The toggle goes rightmost,
        // lockNote goes to its left, and showName, added last, fills what remains.
        DockPanel.SetDock(miniToggle, Dock.Right);
        DockPanel.SetDock(lockNote, Dock.Right);
        titleLine.Children.Add(miniToggle);
        titleLine.Children.Add(lockNote);
        titleLine.Children.Add(showName);
        DockPanel.SetDock(titleLine, Dock.Top);
        fullPanel.Children.Add(titleLine);

        // --- the big area ---
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,290") };

        var infoDock = new DockPanel();
        var plugTitle = new TextBlock
        {
            Text = Loc.T("🔌 Prises"), Foreground = Dim, FontSize = 13,
            Margin = new Thickness(0, 3, 14, 0), VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(plugTitle, Dock.Left);
        infoDock.Children.Add(plugTitle);
        infoDock.Children.Add(plugStatePanel);
        plugBox.Child = infoDock;
        ToolTip.SetTip(plugBox, Loc.T("État des prises connectées, relu toutes les 10 secondes (Salle → Prises connectées…)."));

        var showSide = new DockPanel();
        // The plug strip is added before the step panel, so the panel fills the rest and the strip
        // stays underneath it.
        DockPanel.SetDock(plugBox, Dock.Bottom);
        showSide.Children.Add(plugBox);

        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stepName.Text = Loc.T("Prêt");
        panel.Children.Add(stepCounter);
        panel.Children.Add(stepName);
        progressTrack.Children.Add(new Border { Background = Track, CornerRadius = new CornerRadius(5) });
        progressTrack.Children.Add(progressFill);
        panel.Children.Add(progressTrack);
        panel.Children.Add(stepTime);
        panel.Children.Add(noteText);

        // "Suivant" in a tinted box.
        var nextStepBox = new StackPanel();
        nextStepBox.Children.Add(new TextBlock { Foreground = Dim, FontSize = 13, Text = Loc.T("Suivant") });
        nextStepBox.Children.Add(nextStep);
        panel.Children.Add(new Border
        {
            Background = BtnBg, CornerRadius = new CornerRadius(8), Padding = new Thickness(14),
            Margin = new Thickness(0, 26, 0, 0), Child = nextStepBox,
        });
        showSide.Children.Add(panel);
        stagePanel.Child = showSide;
        Grid.SetColumn(stagePanel, 0);
        body.Children.Add(stagePanel);

        // --- control strip (right) ---
        autoFadeOff.Content = Loc.T("Débrayer l'auto-fade");
        ToolTip.SetTip(autoFadeOff, Loc.T("Coché : aucune scène ne s'enchaîne toute seule (auto-fade / enchaîné) — vous avancez tout au GO."));
        // Click fires only on user action and writes the inverse of the box to the engine. Refresh
        // writes the engine's value back every tick, so a change made elsewhere shows here within
        // one tick.
        autoFadeOff.Click += (_, _) =>
        {
            if (getSession() is { } s) s.Engine.AutoAdvanceEnabled = autoFadeOff.IsChecked != true;
        };
        Stretch(goBtn);
        Paint(goBtn, GoBg, GoFg, GoBorder);
        goBtn.Click += (_, _) => Go();

        robotArmButton.Content = Loc.T("🤖 Robot désarmé");
        ToolTip.SetTip(robotArmButton, Loc.T("Arme / désarme le robot : désarmé, les blocs Robot de la timeline sont ignorés."));
        // Toggles from the session's current arm state rather than from the button's look. Refresh
        // then updates the text and colors.
        robotArmButton.Click += (_, _) => { if (getSession() is { } s) s.SetRobotsArmed(!s.RobotsArmed); };

        stopSoundsButton.Content = Loc.T("🔇 Couper les sons");
        ToolTip.SetTip(stopSoundsButton, Loc.T("Arrête immédiatement tous les sons en cours."));
        stopSoundsButton.Click += (_, _) =>
        {
            getSession()?.StopAllSounds();
            MainWindow.ShowSoundsCut(stopSoundsButton);
        };

        manualButton.Content = Loc.T("Contrôles manuels…");
        ToolTip.SetTip(manualButton, Loc.T("Ouvre les contrôles manuels (treuil, alim, shutters) — identiques à l'éditeur."));
        // OpenManual is set by the caller. Without it the click does nothing, and Refresh keeps
        // the button hidden anyway.
        manualButton.Click += (_, _) => OpenManual?.Invoke(this);

        resetButton.Content = Loc.T("⏮ Remise à zéro (Prêt)");
        ToolTip.SetTip(resetButton, Loc.T("Retour à l'état d'avant-spectacle : noir, médias stoppés. Le GO suivant lance la scène 1."));
        // Goes through the engine only; the texts return to the ready state on the next Refresh.
        resetButton.Click += (_, _) => getSession()?.Engine.Reset();

        // The optional ones are stretched like the rest — otherwise the window's widest button
        // decides the width of the column, whatever the panel's.
        foreach (var bt in new[] { robotArmButton, stopSoundsButton, manualButton, resetButton })
        {
            Stretch(bt);
            secondaryStack.Children.Add(bt);
        }
        Paint(robotArmButton, BtnBg, Text1, BtnBorder);
        Paint(stopSoundsButton, RedBg, RedFg, RedBorder);
        Paint(manualButton, BtnBg, Text1, BtnBorder);
        Paint(resetButton, BtnBg, Muted, BtnBorder);
        secondaryScroll.Content = secondaryStack;

        Stretch(prevButton);
        prevButton.Click += (_, _) => getSession()?.ConductorPrevious();
        Stretch(blackoutButton);
        Paint(blackoutButton, RedBg, RedFg, RedBorder);
        blackoutButton.Click += (_, _) => ToggleBlackout();

        // The secondary buttons are OPTIONAL: GO never gets squeezed out by them.
        Grid.SetRow(autoFadeOff, 0);
        Grid.SetRow(goBtn, 1);
        Grid.SetRow(secondaryScroll, 2);
        Grid.SetRow(robotStopPanel, 3);
        Grid.SetRow(prevButton, 4);
        Grid.SetRow(blackoutButton, 5);
        foreach (var c in new Control[] { autoFadeOff, goBtn, secondaryScroll, robotStopPanel, prevButton, blackoutButton })
            sideColumn.Children.Add(c);
        // Refits whenever the column or the stop panel changes size, since both change the height
        // left for the secondary buttons. FitGo reads Bounds, so it works on sizes that a layout
        // pass has already produced.
        sideColumn.SizeChanged += (_, _) => FitGo();
        robotStopPanel.SizeChanged += (_, _) => FitGo();
        Grid.SetColumn(sideColumn, 1);
        body.Children.Add(sideColumn);

        fullPanel.Children.Add(body);
    }

    /// <summary>
    /// Builds the band. It has a title row with the step name, the step time and a button back to
    /// full, then a thin progress line and the note and next lines. Last comes a 32-high row of
    /// Prev, GO and blackout in columns 44 wide, star and 72 wide.
    /// </summary>
    private void BuildMini()
    {
        // --- title line: time, name, return button ---
        var miniTop = new DockPanel();
        var miniFull = new Button
        {
            Width = 24, Height = 20, FontSize = 11, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(0),
            Content = "⤢", Focusable = false, HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        Paint(miniFull, BtnBg, Muted, BtnBorder);
        ToolTip.SetTip(miniFull, Loc.T("Fenêtre complète (F9)"));
        // Same toggle as F9; from the band it always returns to the full window.
        miniFull.Click += (_, _) => SetMini(!mini);
        DockPanel.SetDock(miniFull, Dock.Right);
        // The return button is added first and docks rightmost, the time sits to its left, and the
        // name, added last, fills the rest and trims with an ellipsis.
        DockPanel.SetDock(miniTime, Dock.Right);
        miniName.Text = Loc.T("Prêt");
        miniTop.Children.Add(miniFull);
        miniTop.Children.Add(miniTime);
        miniTop.Children.Add(miniName);

        miniProgressTrack.Children.Add(new Border { Background = Track, CornerRadius = new CornerRadius(2) });
        miniProgressTrack.Children.Add(miniProgressFill);

        // --- main row: previous | GO | blackout ---
        var miniBottom = new Grid
        {
            Height = 32,
            ColumnDefinitions = new ColumnDefinitions("44,*,72"),
        };
        Stretch(miniPrev);
        Stretch(miniGo);
        Stretch(miniBlackout);
        Paint(miniGo, GoBg, GoFg, GoBorder);
        Paint(miniBlackout, RedBg, RedFg, RedBorder);
        miniPrev.Click += (_, _) => getSession()?.ConductorPrevious();
        miniGo.Click += (_, _) => Go();
        miniBlackout.Click += (_, _) => ToggleBlackout();

        Grid.SetColumn(miniPrev, 0);
        Grid.SetColumn(miniGo, 1);
        Grid.SetColumn(miniBlackout, 2);
        miniBottom.Children.Add(miniPrev);
        miniBottom.Children.Add(miniGo);
        miniBottom.Children.Add(miniBlackout);

        // Title at the top, line of progress right beneath it, then note / upcoming / buttons.
        foreach (var c in new Control[] { miniTop, miniProgressTrack, miniNote, miniNext })
        {
            DockPanel.SetDock(c, Dock.Top);
            miniPanel.Children.Add(c);
        }
        // Added last and without a dock, so the button row fills what the top-docked lines leave.
        miniPanel.Children.Add(miniBottom);
    }

    // ---- mini-player mode ---------------------------------------------------------

    /// <summary>True while the conductor is the small always-on-top band.</summary>
    public bool IsMini => mini;

    /// <summary>Switches between the full window and the small always-on-top band: the rest of
    /// the screen becomes visible again.</summary>
    public void SetMini(bool on)
    {
        // Returns early when already in the requested mode, so the saved bounds are not
        // overwritten with the current ones.
        if (mini == on) return;
        mini = on;
        if (on)
        {
            WindowState = WindowState.Normal;    // leaves fullscreen, whatever
            // Captured as they stand now; the else branch restores them when the full window comes
            // back.
            fullBounds = (Position, Width, Height);
            fullPanel.IsVisible = false;
            miniPanel.IsVisible = true;
            // The height follows the content; the width is set here.
            SizeToContent = SizeToContent.Height;
            Topmost = true;
            // A band that was used before comes back where it was left, with its saved width. Its
            // saved height is ignored because SizeToContent sets the height.
            if (miniBounds is { } m)
            {
                Position = m.Position;
                Width = m.Width;        // height is the content's
            }
            else
            {
                // First time only: 380 wide, set 12 units in from the top-right of the working
                // area. Position is in device pixels while Width is in window units, hence the
                // Scaling factor. At scaling 2 with a working-area right edge of 3840, X is 3840 -
                // (380 + 12) * 2 = 3056.
                Width = 380;
                if ((Screens.ScreenFromVisual(this) ?? Screens.Primary) is { } scr)
                {
                    var wa = scr.WorkingArea;
                    Position = new PixelPoint(wa.Right - (int)((Width + 12) * scr.Scaling), wa.Y + (int)(12 * scr.Scaling));
                }
            }
        }
        else
        {
            // Saved before the full layout comes back, so the band reopens at this place and
            // width.
            miniBounds = (Position, Width, Height);
            Topmost = false;
            // Height goes back to manual before it is restored, so the full height is not replaced
            // by the content's.
            SizeToContent = SizeToContent.Manual;
            miniPanel.IsVisible = false;
            fullPanel.IsVisible = true;
            if (fullBounds is { } f)
            {
                Position = f.Position;
                Width = f.Width;
                Height = f.Height;
            }
        }
        // Raised after the bounds have changed, with the new mode.
        MiniChanged?.Invoke(on);
    }


    /// <summary>
    /// Leaves mini first, so fullscreen always applies to the full layout, with its bounds already
    /// restored.
    /// </summary>
    private void ToggleFullScreen()
    {
        if (mini) SetMini(false);
        WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
    }

    /// <summary>Gives the secondary buttons what the column has left once GO has its minimum
    /// height; hides them when too little is left.</summary>
    private void FitGo()
    {
        // Always room for GO.
        var fixedSpace =
            (autoFadeOff.IsVisible ? autoFadeOff.Bounds.Height + autoFadeOff.Margin.Bottom : 0)
            + (robotStopPanel.IsVisible ? robotStopPanel.Bounds.Height : 0)
            + prevButton.Bounds.Height + prevButton.Margin.Top
            + blackoutButton.Bounds.Height + blackoutButton.Margin.Top;
        // fixedSpace sums every row that is neither GO nor the secondary scroll, margins included;
        // hidden rows count zero. Example: auto-fade 30+10, Prev 52+10 and blackout 64+10 give
        // 176. In a 500-high column that leaves flexible 324 and room 214. At 300 high, room is
        // 14, below SecondaryMin, so it becomes min(48, 124-80) = 44. At 260 high it becomes
        // min(48, 4) = 4, and the scroll is hidden.
        var flexible = sideColumn.Bounds.Height - fixedSpace;
        var room = flexible - GoMinHeight;

        if (room < SecondaryMin) room = Math.Min(SecondaryMin, flexible - GoFloor);
        // Below 24 the scroll is hidden rather than shown as a sliver.
        secondaryScroll.IsVisible = room >= 24;
        // Clamped at 0 because room goes negative when even GoFloor does not fit.
        secondaryScroll.MaxHeight = Math.Max(0, room);
    }

    /// <summary>
    /// Grows the window, never shrinks it, when the column or the stage panel needs more height
    /// than they now have. Refresh posts it once after the first layout. It does nothing in mini,
    /// fullscreen or maximized mode, or while the window is hidden.
    /// </summary>
    public void FitToContent()
    {
        if (mini || WindowState != WindowState.Normal || !IsVisible) return;

        // Everything the column needs at its real widths — GO at its preferred height.
        double needed = GoPreferred;
        // GO counts at GoPreferred. Every other visible row is measured at the column's real width
        // with unlimited height. For the scroll, its stack is measured instead, since the scroll's
        // own desired height is capped by the MaxHeight that FitGo set.
        foreach (var child in sideColumn.Children)
            if (!ReferenceEquals(child, goBtn) && child.IsVisible)
            {
                var measured = ReferenceEquals(child, secondaryScroll) ? secondaryStack : child;
                measured.Measure(new Size(sideColumn.Bounds.Width, double.PositiveInfinity));
                needed += measured.DesiredSize.Height;
            }

        // The stage panel needs its own height.
        stagePanel.Measure(new Size(stagePanel.Bounds.Width, double.PositiveInfinity));
        var needStage = stagePanel.DesiredSize.Height + 20;

        // Let the next layout pass measure them again.
        sideColumn.InvalidateMeasure();
        stagePanel.InvalidateMeasure();

        // The shortfall is measured against the column's current height, and a need within 1 of it
        // leaves the window alone. Example: a need of 520 in a 460-high column gives extra 60, so
        // a 560-high window becomes 620, capped at the working area's height in window units.
        var extra = Math.Max(needed, needStage) - sideColumn.Bounds.Height;
        if (extra <= 1) return;
        var scr = Screens.ScreenFromVisual(this) ?? Screens.Primary;
        if (scr == null) return;
        var wa = scr.WorkingArea;
        var newH = Math.Min(Bounds.Height + extra, wa.Height / scr.Scaling);
        Height = newH;
        // If the taller window would pass the working area's bottom, it moves up just enough, but
        // never above the area's top. With area top 0, bottom 1080, scaling 1, a new height of 620
        // and Y 600, Y becomes 460.
        if (Position.Y + (int)(newH * scr.Scaling) > wa.Bottom)
            Position = new PixelPoint(Position.X, Math.Max(wa.Y, wa.Bottom - (int)(newH * scr.Scaling)));
    }

    // ---- actions ------------------------------------------------------------------

    private void Go()
    {
        getSession()?.ConductorGo();
    }

    private void ToggleBlackout()
    {
        // Flips only the engine's flag; the button colors follow on the next Refresh, from the
        // snapshot's Blackout.
        if (getSession() is { } s) s.Engine.Blackout = !s.Engine.Blackout;
    }

    /// <summary>Emergency stops for the robots: one button per robot, plus a global stop when
    /// there are several.</summary>
    private void BuildRobotStops(ShowSession s)
    {
        // Each stop is built like the secondary buttons, in the red stop colors, and runs its
        // action on click.
        Button Stop(string label, string tip, Action onClick)
        {
            var b = new Button { Height = 44, FontSize = 16, Margin = new Thickness(0, 10, 0, 0), Content = label };
            Stretch(b);
            Paint(b, RedBg, RedFg, RedBorder);
            ToolTip.SetTip(b, tip);
            b.Click += (_, _) => onClick();
            return b;
        }

        var names = s.RobotNames();
        // Refresh calls this every tick, so the joined names act as a change key. The buttons are
        // rebuilt only when a name is added, removed or reordered; otherwise the existing buttons
        // and their handlers stay.
        var key = string.Join("\n", names);
        if (key == robotStopsFor) return;             // rebuilt only when the robot list changes
        robotStopsFor = key;
        robotStopPanel.Children.Clear();

        // A global stop appears only with two or more robots. It reads the names again at click
        // time, so it stops the robots the session has then, not those present at build time.
        if (names.Count > 1)
            robotStopPanel.Children.Add(Stop(Loc.T("⛔ URGENCE — TOUS"),
                Loc.T("Arrêt d'urgence de tous les robots (stop + moteurs coupés)."),
                () => { if (getSession() is { } sess) foreach (var n in sess.RobotNames()) sess.RobotEmergencyStop(n); }));
        foreach (var name in names)
        {
            // Each per-robot button's handler captures its own name and asks the session to stop
            // that robot alone.
            var robotName = name;
            robotStopPanel.Children.Add(Stop(Loc.T("⛔ URGENCE — {0}", name),
                Loc.T("Arrêt d'urgence : stop immédiat puis moteurs coupés (le robot s'affaisse). Passe même désarmé."),
                () => getSession()?.RobotEmergencyStop(robotName)));
        }
    }

    /// <summary>
    /// Shows one chip per connected plug from the session's snapshot. The chips are rebuilt only
    /// when the signature of name, socket state and reachability differs from the one last painted.
    /// </summary>
    private void RefreshPlugs(ShowSession s)
    {
        // Polls the plugs of the session shown while the window is open, as StageDevicesPanel does.
        if (!ReferenceEquals(s, pollingOn))
        {
            pollingOn?.PlugPolling(false);
            pollingOn = s;
            s.PlugPolling(true);
        }
        // No Plugs object, or an empty snapshot, hides the whole box.
        var snap = s.Plugs?.Snapshot();
        if (snap is null || snap.Count == 0)
        {
            plugBox.IsVisible = false;
            // Reset so that when plugs appear again, the chips are always rebuilt.
            plugSig = "";
            return;
        }
        plugBox.IsVisible = true;
        // A change in any field of any plug, or in their order, gives a different signature and a
        // rebuild.
        var sig = string.Join("|", snap.Select(p => $"{p.Item1}:{p.Item2}:{p.Item3}"));
        if (sig == plugSig) return;
        plugSig = sig;
        plugStatePanel.Children.Clear();
        foreach (var (name, socket, reachable) in snap)
        {
            // Unreachable wins: a plug whose reachable is false shows as unreachable whatever its
            // socket value. Otherwise a true, false or null socket gives running, stopped or
            // unknown, and a null reachable counts as reachable.
            var (txt, color) = reachable == false
                ? (Loc.T("injoignable"), B(255, 159, 69))
                : socket switch
                {
                    true => (Loc.T("en marche"), B(90, 209, 138)),
                    false => (Loc.T("à l'arrêt"), B(200, 200, 210)),
                    null => (Loc.T("état inconnu"), Muted),
                };
            // Markers differ by shape as well as color: a warning sign for unreachable, a filled
            // ring for on, an empty ring for off and a dashed ring for unknown.
            Control marker = reachable == false
                ? new TextBlock { Text = "⚠", FontSize = 14, Foreground = color, Width = 14, TextAlignment = TextAlignment.Center }
                : socket is { } on
                    ? new Ellipse { Width = 11, Height = 11, Stroke = color, StrokeThickness = 1.5, Fill = on ? color : null }
                    : new Ellipse { Width = 11, Height = 11, Stroke = color, StrokeThickness = 1.5, StrokeDashArray = [1, 1.5] };
            marker.VerticalAlignment = VerticalAlignment.Center;
            marker.Margin = new Thickness(0, 0, 7, 0);
            var chip = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 22, 2) };
            chip.Children.Add(marker);
            chip.Children.Add(new TextBlock
            {
                Text = $"{name} — {txt}", FontSize = 15, Foreground = color,
            });
            plugStatePanel.Children.Add(chip);
        }
    }

    /// <summary>Called from the main window when it forwards keys it received first.
    /// Returns true when this window took the key (held-key tracking included).</summary>
    public bool ForwardKey(KeyEventArgs e, bool repeat) { HandleKey(e, repeat); return e.Handled; }

    /// <summary>
    /// A key already in held is a repeat, since auto-repeat sends KeyDown again without a KeyUp, so
    /// Add fails. The ForwardKey path takes its repeat flag from the caller and leaves held
    /// untouched.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e) => HandleKey(e, !held.Add(e.Key));

    /// <summary>
    /// Order matters. Repeats are filtered first, then a pending key wait may take the key, then F9
    /// and fullscreen, then the configured actions. Anything unmatched is left unhandled so it can
    /// go on to other handlers.
    /// </summary>
    private void HandleKey(KeyEventArgs e, bool repeat)
    {
        // Key repeat is swallowed for GO / Prev / blackout / a key wait (a held key must not
        // fire twice); the prompter keys do repeat, for a fast scroll.
        if (getSession() is not { } session) return;
        var engine = session.Engine;
        // A repeat of anything but the prompter keys never acts. It is marked handled only when it
        // is an action key or a key wait is pending, so other repeats still pass through.
        if (repeat && !keys.IsPrompterNext(e.Key) && !keys.IsPrompterPrev(e.Key))
        {
            if (keys.IsGo(e.Key) || keys.IsPrev(e.Key) || keys.IsBlackout(e.Key)
                || engine.Snapshot().WaitKey is not null)
                e.Handled = true;
            return;
        }
        // A key that releases the current wait is used up there and fires nothing else, even if it
        // is also bound to GO.
        if (Conduct.ReleaseWaitKey(engine, e.Key)) { e.Handled = true; return; }
        // fs is the Meta+Control chord that, with F, toggles fullscreen just as F11 does.
        var fs = (e.KeyModifiers.HasFlag(KeyModifiers.Meta) && e.KeyModifiers.HasFlag(KeyModifiers.Control));
        // These window keys are checked before the configured bindings, so a binding on F9 or F11
        // never reaches its action.
        if (e.Key == Key.F9) SetMini(!mini);
        else if (e.Key == Key.F11 || (e.Key == Key.F && fs)) ToggleFullScreen();
        else if (keys.IsGo(e.Key)) { Go(); }
        else if (keys.IsPrev(e.Key)) session.ConductorPrevious();
        else if (keys.IsBlackout(e.Key)) engine.Blackout = !engine.Blackout;
        else if (keys.IsPrompterNext(e.Key)) session.Callboard?.PrompterMove(1);
        else if (keys.IsPrompterPrev(e.Key)) session.Callboard?.PrompterMove(-1);
        else return;
        // Reached only when a branch above acted; unmatched keys returned from the else.
        e.Handled = true;
    }

    /// <summary>
    /// Runs every tick. It reads one snapshot, paints the full layout, then copies the texts into
    /// the mini one. It only reads session state and writes controls.
    /// </summary>
    private void Refresh()
    {
        if (getSession() is not { } session) return;
        var show = session.Show;
        var engine = session.Engine;
        var st = engine.Snapshot();

        showName.Text = show.Name;

        // The first Refresh with a session posts FitToContent at background priority, so it runs
        // after the layout pass that the texts set here cause.
        if (!fitted)
        {
            fitted = true;
            Dispatcher.UIThread.Post(FitToContent, DispatcherPriority.Background);
        }

        RefreshPlugs(session);

        // Only what the show uses is shown.
        var use = ShowUse.Of(show);
        autoFadeOff.IsVisible = use.AutoAdvance;
        // Written every tick from the engine, so a change made elsewhere shows here. Setting
        // IsChecked from code raises no Click, so this never writes back.
        autoFadeOff.IsChecked = !engine.AutoAdvanceEnabled;
        stopSoundsButton.IsVisible = use.Sound;

        // HasManual, when the caller sets it, decides; otherwise any venue fixture marked Manual
        // shows the button. Without OpenManual it stays hidden either way.
        manualButton.IsVisible = OpenManual is not null && (HasManual?.Invoke()
            ?? session.Patch.Venue.Fixtures.Any(f => f.Manual));

        // Robot arm state and emergency stops, when a robot is declared and the show uses it (or it's armed).
        var robotStatus = session.RobotStatusText();
        var armed = session.RobotsArmed;
        // With a null status text both stay hidden. Otherwise they show when the show uses a robot
        // or robots are armed, so an armed robot can always be disarmed or stopped from here.
        var showRobot = robotStatus is not null && (use.Robot || armed);
        robotArmButton.IsVisible = robotStopPanel.IsVisible = showRobot;
        if (showRobot)
        {
            BuildRobotStops(session);                 // rebuilds only when the robot list changes
            robotArmButton.Content = robotStatus;
            // Repaints only when the arm state changes, not on every tick.
            if (paintedArmed != armed)
            {
                paintedArmed = armed;
                Paint(robotArmButton, armed ? ArmedBg : BtnBg, armed ? ArmedFg : Text1, BtnBorder);
            }
        }

        // Clock, then — once the show has started — its start, running time and end.
        var now = DateTime.Now;
        // Until ShowEnd the running time counts to now; after it, the time freezes at end minus
        // start. Hours come from TotalHours, so they keep counting past a day; 1 h 5 min 3 s
        // prints as 1:05:03.
        var end = st.ShowEnd ?? now;
        lockNote.Text = (st.ShowStart is { } start
                ? Loc.T("{0:HH:mm:ss}  ·  début {1:HH:mm:ss}  ·  durée {2:0}:{3:00}:{4:00}", now, start,
                      (int)(end - start).TotalHours, (end - start).Minutes, (end - start).Seconds)
                  + (st.ShowEnd is { } sEnd ? Loc.T("  ·  FIN {0:HH:mm:ss}", sEnd) : "")
                : $"{now:HH:mm:ss}")
            + Loc.T("   🔒 F11 plein écran · F9 miniature")
            + (engine.ParallelSequences is { Length: > 0 } par
                ? Loc.T("   ⇉ en parallèle : {0}", string.Join(", ", par)) : "");

        // Stays 0 for the ready state and for steps with no timed items, which leaves the bar
        // empty.
        var progress = 0.0;
        // A CurrentStep outside 0 to Count-1 is shown as ready. The next line names step 1, or a
        // dash when the show has no steps.
        if (st.CurrentStep < 0 || st.CurrentStep >= show.Steps.Count)
        {
            stepCounter.Text = Loc.T("Prêt — {0} scènes", show.Steps.Count);
            stepName.Text = Loc.T("Appuyez sur GO");
            nextStep.Text = show.Steps.Count > 0 ? "1 · " + show.Steps[0].Name : "—";
            stepTime.Text = "";
            noteText.IsVisible = false;
        }
        else
        {
            var step = show.Steps[st.CurrentStep];
            stepCounter.Text = Loc.T("En cours — {0}/{1}", st.CurrentStep + 1, show.Steps.Count);
            stepName.Text = step.Name;
            // Step length is the latest end among all items of all tracks, where an item without
            // Duration ends at its Start. Items (start 2, duration 8) and (start 12, no duration)
            // give 12.
            var length = step.Tracks.SelectMany(t => t.Items).Aggregate(0.0, (m, it) => Math.Max(m, it.Start + (it.Duration ?? 0)));
            // The loop pass is shown as LoopCount + 1, so a count of 0 reads as pass 1.
            var loopNote = step.Loop ? Loc.T("   ↻ boucle {0}", st.LoopCount + 1)
                           + (step.LoopMaxSeconds is { } lm ? Loc.T(" (max {0:0} s)", lm) : "") : "";
            var fadeNote = step.FadeSeconds > 0 ? Loc.T("   →  fondu {0:0.#} s", step.FadeSeconds) : "";
            // During a fade the bar shows fade progress instead of step time: FadeSeconds 4 with 1
            // remaining gives 0.75, and a zero FadeSeconds gives a full bar.
            if (st.FadeRemaining > 0)
            {
                progress = st.FadeSeconds > 0 ? 1 - st.FadeRemaining / st.FadeSeconds : 1;
                stepTime.Text = Loc.T("fondu {0:0.0} s", st.FadeRemaining);
            }
            else if (length <= 0)
            {
                // a step with no timed items: elapsed time only
                stepTime.Text = Loc.T("{0:m\\:ss}", TimeSpan.FromSeconds(st.SecondsInStep)) + loopNote + fadeNote;
            }
            else
            {
                // Capped at 1, so time past the step's length keeps a full bar: 45 s into a 30 s
                // step gives 1.
                progress = Math.Min(1, st.SecondsInStep / length);
                stepTime.Text = Loc.T("{0:m\\:ss} / ", TimeSpan.FromSeconds(st.SecondsInStep))
                                + $"{TimeSpan.FromSeconds(length):m\\:ss}" + loopNote + fadeNote;
            }
            // A line wait shows the awaited line and any speech status. It is checked first
            // because a line wait also has a WaitKey.
            if (st.WaitKey is { } waitKey && Conduct.IsLineWait(waitKey))
            {
                noteText.Text = Loc.T("🎤 « {0} »", st.WaitMessage)
                                + (session.SpeechStatus() is { Length: > 0 } sp ? "\n" + sp : "");
                noteText.IsVisible = true;
            }
            else if (st.WaitKey is { } wk)
            {
                // Any other key wait shows the key's label, under the wait message when there is
                // one.
                noteText.Text = string.IsNullOrWhiteSpace(st.WaitMessage)
                    ? Loc.T("⌨ Appuyez sur « {0} »", Conduct.KeyLabel(wk))
                    : Loc.T("{0}\n⌨ « {1} »", st.WaitMessage, Conduct.KeyLabel(wk));
                noteText.IsVisible = true;
            }
            else
            {
                // With no wait, the step's own note shows, and it is hidden when blank.
                noteText.Text = step.Note;
                noteText.IsVisible = !string.IsNullOrWhiteSpace(step.Note);
            }

            if (st.CurrentStep + 1 < show.Steps.Count)
            {
                var next = show.Steps[st.CurrentStep + 1];
                // A Trigger starting with auto tags the next step (auto), chain tags it
                // (enchaîné), and anything else adds nothing. Steps are numbered from 1, hence
                // CurrentStep + 2 for the next one.
                var tag = next.Trigger.StartsWith("auto") ? " (auto)" : next.Trigger == "chain" ? Loc.T(" (enchaîné)") : "";
                nextStep.Text = Loc.T("{0} · {1}{2}", st.CurrentStep + 2, next.Name, tag);
            }
            else
                nextStep.Text = st.ShowEnd is { } showEnd
                    ? Loc.T("— FIN DU SPECTACLE — dernière scène atteinte à {0:HH:mm:ss}", showEnd)
                    : Loc.T("— fin du show —");
        }

        // Widths come from the tracks' last laid-out Bounds, so after a resize the bar catches up
        // on the next tick; Max keeps a negative product at 0.
        progressFill.Width = Math.Max(0, progress * progressTrack.Bounds.Width);
        miniProgressFill.Width = Math.Max(0, progress * miniProgressTrack.Bounds.Width);
        // Inside the show the name gets a position prefix, for example 3/12 followed by the step
        // name; in the ready state the ready text is used as is.
        miniName.Text = st.CurrentStep < 0 || st.CurrentStep >= show.Steps.Count
            ? stepName.Text
            : $"{st.CurrentStep + 1}/{show.Steps.Count}   {stepName.Text}";
        miniTime.Text = stepTime.Text;
        // The mini lines are single-line and trim with an ellipsis, so line breaks in the full
        // texts become spaces.
        miniNext.Text = "▸ " + (nextStep.Text ?? "").Replace('\n', ' ');
        miniNote.Text = (noteText.Text ?? "").Replace('\n', ' ');
        miniNote.IsVisible = noteText.IsVisible;

        // GO is enabled when Conduct allows it, or during a line wait. Because Paint keeps the
        // disabled colors equal to the normal ones, disabled GO buttons are dimmed through
        // Opacity.
        var goOn = Conduct.GoAllowed(engine, show, st) || Conduct.IsLineWait(st.WaitKey);
        miniGo.IsEnabled = goBtn.IsEnabled = goOn;
        goBtn.Opacity = miniGo.Opacity = goOn ? 1 : 0.35;

        var onBg = st.Blackout ? RedOn : RedBg;
        // Repaints only when the state changes, comparing by reference with the shared RedOn and
        // RedBg brushes. The mini button is painted together with the full one, so checking one
        // covers both.
        if (blackoutButton.Background != onBg) { Paint(blackoutButton, onBg, RedFg, RedBorder); Paint(miniBlackout, onBg, RedFg, RedBorder); }
    }
}
