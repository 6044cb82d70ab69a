/*
 * Edits one trajectory's keyframes on a horizontal strip and previews its interpolated state,
 * handing every result to the owner through the five callbacks passed to the constructor. X and T
 * map time to strip pixels and back. Their scale is recomputed on each Redraw from the strip width
 * and Span. Mouse handlers turn presses into key selection, key drags, scrubbing or key creation.
 * Edits change the shared Keys list in place and re-sort it. Additions, deletions and typed times
 * re-find the edited key by reference and end in SelectKey, which refreshes the fields, moves the
 * playhead and notifies onSelectKey. Scrubbing, dragging and playback all send traj.Sample at the
 * playhead to onPreview.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.App;

/// <summary>
/// La <b>bande de Trajectoire</b> : l'animation d'une cible = un <see cref="Trajectory"/>
/// (suite de <see cref="TrajectoryKey"/> = {temps, pose}), contrôlée DANS CETTE
/// FENÊTRE comme dans une application d'animation :
/// <c>clé sélectionnée</c> + <c>outils habituels</c> ⇒ la clé mémorise le nouvel état,
/// l'aperçu (▶) le joue en direct.
/// </summary>
public sealed class TrajectoryEditorWindow : Window
{
    private readonly Trajectory traj;
    private readonly Canvas strip = new();
    private readonly Border stripHost = new();
    private readonly TextBox timeBox = new() { Width = 64 };
    private readonly ComboBox easeBox = new() { Width = 110 };
    private readonly TextBlock scrubText = new();
    private readonly ComboBox trackBox = new() { Width = 160 };
    private readonly TextBlock hint = new();
    private readonly Action<TrajectoryKey> onSelectKey;
    private readonly Action<SceneState, double> onPreview;
    private readonly Action onSave;
    private readonly Action<int> onInsert;
    private readonly Action onClosed;

    /// <summary>
    /// Index into traj.Keys, or -1 when no key is selected; after any re-sort it must be re-found
    /// with IndexOf, because positions shift.
    /// </summary>
    private int cur = -1;           // clé sélectionnée
    private double playhead;        // repère de la bande (temps de prévisualisation)
    /// <summary>
    /// True while SelectKey fills the time and ease fields, so the easeBox handler does not write
    /// the displayed value back into the key.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Pad is the left margin in pixels where t = 0 sits, MidY the rail's vertical position and
    /// Half the diamond's half-size.
    /// </summary>
    private const double Pad = 16, MidY = 54, Half = 9;
    /// <summary>
    /// Pixels per second, recomputed by ComputePx on each Redraw; the initial 40 only holds until
    /// the first one.
    /// </summary>
    private double pxPerSec = 40;
    /// <summary>
    /// The dragged key is held by reference because sorting moves its index; dragMoved records
    /// whether the pointer has passed the 4-pixel threshold.
    /// </summary>
    private TrajectoryKey? dragKey; private double dragStartX; private bool dragMoved;
    /// <summary>
    /// Set when a press lands on empty strip, so moves keep scrubbing until the button is released.
    /// </summary>
    private bool scrubbing;

    public TrajectoryEditorWindow(Trajectory traj, IReadOnlyList<string> trackNames,
        Action<TrajectoryKey> onSelectKey, Action<SceneState, double> onPreview,
        Action onSave, Action<int> onInsert, Action onClosed)
    {
        this.traj = traj; this.onSelectKey = onSelectKey; this.onPreview = onPreview;
        this.onSave = onSave; this.onInsert = onInsert; this.onClosed = onClosed;
        Title = Loc.T("Trajectoire — {0}", traj.Name);
        Width = 720; Height = 470; MinWidth = 520; MinHeight = 430;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));
        Foreground = Brushes.White; FontSize = 12;

        var root = new DockPanel { Margin = new Thickness(12) };
        var help = new TextBlock
        {
            Text = Loc.T("Cibles : {0}.  Cliquez un losange (image clé) pour le ", string.Join(", ", traj.Targets))
                + Loc.T("sélectionner, puis placez les lyres avec les outils habituels (Viser, Zone, curseurs, ")
                + Loc.T("calibrage) : elles écrivent dans cette clé. Glissez un losange pour le déplacer dans le ")
                + Loc.T("temps ; glissez le ruban vide pour l'aperçu ; double-clic sur le ruban = nouvelle clé."),
            TextWrapping = TextWrapping.Wrap, Foreground = Muted, Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(help, Dock.Top); root.Children.Add(help);

        var jeu = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var begin = new Button { Content = Loc.T("⏮ Début"), Padding = new Thickness(8, 3, 8, 3),
            ToolTip = Loc.T("Ramène le repère d'aperçu à 0 s") };
        // Stops playback first so the timer does not move the playhead away from 0 right after.
        begin.Click += (_, _) => { StopPlay(); PreviewAt(0); };

        playBtn = new Button { Content = Loc.T("▶ Lecture"), Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = Loc.T("Joue la trajectoire interpolée dans la simulation (les lyres bougent et changent de couleur)") };
        playBtn.Click += (_, _) => { if (playing) StopPlay(); else StartPlay(); };

        jeu.Children.Add(begin); jeu.Children.Add(playBtn);
        DockPanel.SetDock(jeu, Dock.Top); root.Children.Add(jeu);
        playTimer.Tick += (_, _) =>
        {
            // Each 25 ms tick advances 0.025 s, so playback runs at about real time. When the next
            // step reaches the end, playback stops on exactly dur; e.g. Duration 3 and playhead
            // 2.99 give 3.015, so it stops at 3.
            double dur = Math.Max(0.04, traj.Duration), nextT = playhead + 0.025;
            if (nextT >= dur) { StopPlay(); PreviewAt(dur); } else PreviewAt(nextT);
        };

        var nav = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var prev = new Button { Content = Loc.T("◀ Clé"), Padding = new Thickness(8, 3, 8, 3),
            ToolTip = Loc.T("Sélectionner la clé précédente (à modifier avec les outils de la fenêtre principale)") };
        // With nothing selected (cur = -1) or on the first key, this selects key 0.
        prev.Click += (_, _) => { StopPlay(); if (traj.Keys.Count > 0) SelectKey(cur <= 0 ? 0 : cur - 1); };
        var next = new Button { Content = Loc.T("Clé ▶"), Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(6, 0, 12, 0), ToolTip = Loc.T("Sélectionner la clé suivante") };
        // Clamped to the last key, so pressing at the end reselects it.
        next.Click += (_, _) => { StopPlay(); if (traj.Keys.Count > 0) SelectKey(cur < 0 ? 0 : Math.Min(cur + 1, traj.Keys.Count - 1)); };
        nav.Children.Add(prev); nav.Children.Add(next);
        // Touches de création de clés — comme dans une application d'animation
        var addKey = new Button { Content = Loc.T("+ Clé à l'aperçu"), Padding = new Thickness(8, 3, 8, 3),
            ToolTip = Loc.T("Nouvelle image clé au temps du repère d'aperçu, avec l'état interpolé à cet instant") };
        addKey.Click += (_, _) => AddKeyAt(playhead);
        var addEnd = new Button { Content = Loc.T("+ Clé à la fin (+2 s)"), Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(6, 0, 0, 0), ToolTip = Loc.T("Copie de la dernière clé, 2 s plus loin") };
        // The new key's state is sampled at Duration + 2 by AddKeyAt rather than copied
        // explicitly.
        addEnd.Click += (_, _) => AddKeyAt(traj.Duration + 2);
        var dup = new Button { Content = Loc.T("Dupliquer"), Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(6, 0, 0, 0) };
        // Copies the selected key's state and zone 1 s later; AddKeyAt may still shift that time
        // if another key lies within 0.05 s of it.
        dup.Click += (_, _) => { if (cur >= 0) AddKeyAt(traj.Keys[cur].Time + 1.0, traj.Keys[cur].State, traj.Keys[cur].Zone); };
        var del = new Button { Content = Loc.T("− Supprimer"), Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(6, 0, 0, 0) };
        del.Click += (_, _) => DeleteKey();
        nav.Children.Add(addKey); nav.Children.Add(addEnd); nav.Children.Add(dup); nav.Children.Add(del);
        DockPanel.SetDock(nav, Dock.Top); root.Children.Add(nav);

        var ed = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        ed.Children.Add(new TextBlock { Text = Loc.T("Clé — temps (s) :"), Foreground = Muted,
            VerticalAlignment = VerticalAlignment.Center });
        timeBox.Margin = new Thickness(4, 0, 12, 0);
        timeBox.LostFocus += (_, _) => ApplyTime();
        // Enter and leaving the field both go through ApplyTime.
        timeBox.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) ApplyTime(); };
        ed.Children.Add(timeBox);
        ed.Children.Add(new TextBlock { Text = Loc.T("Vers la clé suivante :"), Foreground = Muted,
            VerticalAlignment = VerticalAlignment.Center });
        easeBox.Margin = new Thickness(4, 0, 0, 0);
        // Item order matters: index 0 is linear, 1 smooth and 2 hold, matching the mapping below
        // and in SelectKey.
        easeBox.Items.Add(Loc.T("linéaire")); easeBox.Items.Add(Loc.T("adouci")); easeBox.Items.Add(Loc.T("maintien"));
        easeBox.SelectionChanged += (_, _) =>
        {
            if (loading || cur < 0) return;
            // The ease stored on a key governs the segment up to the next key; Redraw draws hold
            // segments dashed.
            traj.Keys[cur].Ease = easeBox.SelectedIndex == 1 ? "smooth" : easeBox.SelectedIndex == 2 ? "hold" : "linear";
            Dirty = true; Redraw();
        };
        ed.Children.Add(easeBox);
        scrubText.Foreground = Muted; scrubText.VerticalAlignment = VerticalAlignment.Center;
        scrubText.Margin = new Thickness(Pad, 0, 0, 0);
        ed.Children.Add(scrubText);
        DockPanel.SetDock(ed, Dock.Top);
        root.Children.Add(ed);

        // Actions : enregistrer, insérer dans la timeline, fermer
        var act = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var saveBtn = new Button { Content = Loc.T("Enregistrer"), Padding = new Thickness(12, 3, 12, 3), FontWeight = FontWeights.SemiBold };
        // Keys are sorted before onSave so the stored list is in time order.
        saveBtn.Click += (_, _) => { traj.SortKeys(); onSave(); Dirty = false; hint.Text = Loc.T("Trajectoire enregistrée."); };
        act.Children.Add(saveBtn);
        act.Children.Add(new TextBlock { Text = Loc.T("  Piste :"), Foreground = Muted,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 4, 0) });
        foreach (string n in trackNames) trackBox.Items.Add(n);
        // With no track names nothing is selected and SelectedIndex stays -1, which onInsert then
        // receives.
        if (trackBox.Items.Count > 0) trackBox.SelectedIndex = 0;
        act.Children.Add(trackBox);
        var insert = new Button { Content = Loc.T("Insérer dans la timeline"), Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(6, 0, 0, 0), ToolTip = Loc.T("Ajoute un bloc « trajectoire » sur la piste choisie, au temps de la ligne rouge") };
        // Unsaved edits are saved first, so onInsert works with the current keys.
        insert.Click += (_, _) => { if (Dirty) { traj.SortKeys(); onSave(); Dirty = false; }
            onInsert(trackBox.SelectedIndex); hint.Text = Loc.T("Bloc inséré dans la timeline."); };
        act.Children.Add(insert);
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(12, 0, 0, 0) };
        close.Click += (_, _) => Close();
        act.Children.Add(close);
        DockPanel.SetDock(act, Dock.Bottom);
        root.Children.Add(act);
        hint.Foreground = Muted; hint.Margin = new Thickness(0, 6, 0, 0);
        DockPanel.SetDock(hint, Dock.Bottom);
        root.Children.Add(hint);

        stripHost.Background = new SolidColorBrush(Color.FromRgb(38, 38, 44));
        stripHost.CornerRadius = new CornerRadius(4);
        stripHost.MinHeight = 96;
        strip.Background = Brushes.Transparent; strip.ClipToBounds = true;
        strip.SizeChanged += (_, _) => Redraw();
        strip.MouseLeftButtonDown += OnStripDown;
        strip.MouseMove += OnStripMove;
        strip.MouseLeftButtonUp += OnStripUp;
        stripHost.Child = strip;
        root.Children.Add(stripHost);

        Content = root;
        Closing += (_, e) =>
        {
            // The prompt is skipped when App.Studio is true. Cancel sets e.Cancel and keeps the
            // window open; No closes without saving.
            if (Dirty && !App.Studio)
            {
                var r = MessageBox.Show(this, Loc.T("Enregistrer la trajectoire avant de fermer ?"),
                    Loc.T("Trajectoire"), MessageBoxButton.YesNoCancel);
                if (r == MessageBoxResult.Cancel) e.Cancel = true;
                else if (r == MessageBoxResult.Yes) { traj.SortKeys(); onSave(); }
            }
        };
        // Stops the timer so no tick follows the close, then notifies the owner and gives focus
        // back to the owner window.
        Closed += (_, _) => { StopPlay(); onClosed(); Owner?.Activate(); };
        Loaded += (_, _) =>
        {
            // Selecting key 0 on load also moves the playhead to its time and tells the owner to
            // show that key.
            if (traj.Keys.Count > 0) SelectKey(0);
            Redraw();
        };
    }

    public bool IsPlaying => playing;

    // --- géométrie de la bande : le repère temps = celui de l'image clé -------

    private double Span => Math.Max(1.0, traj.Duration) * 1.08 + 0.5;

    /// <summary>Lecture en direct de la trajectoire interpolée, par pas de 25 ms.</summary>
    private bool playing;
    private Button playBtn = null!;   // ▶ Lecture — assigné dans le constructeur
    private readonly System.Windows.Threading.DispatcherTimer playTimer =
        new() { Interval = TimeSpan.FromMilliseconds(25) };

    /// <summary>Change le titre.</summary>
    public void SetTitle(string t) => Title = t;

    /// <summary>Pose d'aperçu + mise à jour du repère.</summary>
    private void PreviewAt(double t)
    {
        // Clamped to [0, Duration], with a 0.01 s upper floor so a zero-length trajectory still
        // has a valid range.
        playhead = Math.Clamp(t, 0, Math.Max(0.01, traj.Duration));
        Redraw();
        onPreview(traj.Sample(playhead), playhead);
    }

    /// <summary>Modifications non enregistrées (l'enregistrement est proposé à la fermeture).</summary>
    public bool Dirty { get; private set; }

    /// <summary>
    /// Time-to-pixel mapping, with T as its inverse; e.g. at 50 px/s, t = 2 s sits at x = 116, and
    /// x = 116 gives back 2.
    /// </summary>
    private double X(double t) => Pad + t * pxPerSec;
    private double T(double x) => (x - Pad) / pxPerSec;

    /// <summary>
    /// Fits Span into the strip width minus 32 pixels, with at least 24 px/s. E.g. width 600 and
    /// Duration 10 give Span 11.3 and (600 − 32) / 11.3 ≈ 50.3 px/s. Widths below 60 count as 60.
    /// </summary>
    private void ComputePx() => pxPerSec = Math.Max(24, (Math.Max(60, strip.ActualWidth) - 32) / Span);

    private void Redraw()
    {
        // Sorts the shared list in place so segments join keys in time order; any index held
        // elsewhere must be re-found afterwards.
        traj.Keys.Sort((a, b) => a.Time.CompareTo(b.Time));
        ComputePx();
        strip.Children.Clear();
        double width = strip.ActualWidth, height = strip.ActualHeight;
        // Before layout the children are cleared but nothing is drawn and the scrub text is left
        // unchanged; SizeChanged redraws once the strip has a size.
        if (width < 4) return;

        // Rail et graduations (pas adapté à la plage visible)
        strip.Children.Add(new Line { X1 = X(0), Y1 = MidY, X2 = X(traj.Duration), Y2 = MidY,
            Stroke = Rail, StrokeThickness = 3 });
        // Tick loop stops at Span or at the right edge, whichever comes first.
        double step = NiceStep(Span);
        for (double t = 0; t <= Span; t += step)
        {
            double x = X(t);
            if (x > width - 2) break;
            strip.Children.Add(new Line { X1 = x, Y1 = MidY - 36, X2 = x, Y2 = MidY - 28,
                Stroke = new SolidColorBrush(Color.FromRgb(85, 85, 96)), StrokeThickness = 1 });
            var lab = new TextBlock { Text = $"{t:0.#}s", FontSize = 10, Foreground = Muted };
            Canvas.SetLeft(lab, x + 2); Canvas.SetTop(lab, Pad - 12);
            strip.Children.Add(lab);
        }
        // Segments entre clés consécutives (maintien = pointillés)
        for (int i = 0; i + 1 < traj.Keys.Count; i++)
        {
            // Only hold segments get a dashed overlay; linear and smooth segments show just the
            // rail.
            if (traj.Keys[i].Ease != "hold") continue;
            strip.Children.Add(new Line { X1 = X(traj.Keys[i].Time), Y1 = MidY,
                X2 = X(traj.Keys[i + 1].Time), Y2 = MidY, Stroke = Muted, StrokeThickness = 3,
                StrokeDashArray = new DoubleCollection { 2, 2 } });
        }

        // Clés = losanges (clé sélectionnée orange)
        for (int i = 0; i < traj.Keys.Count; i++)
        {
            var k = traj.Keys[i];
            double x = X(k.Time);
            bool sel = i == cur;
            // Not hit-testable, so presses reach the strip and KeyNear decides by x distance which
            // key was hit.
            var diamond = new Polygon
            {
                Points = new PointCollection { new(0, -Half), new(Half, 0), new(0, Half), new(-Half, 0) },
                Fill = sel ? Orange : KeyFill, Stroke = KeyEdge, StrokeThickness = 1,
                Cursor = System.Windows.Input.Cursors.SizeWE, IsHitTestVisible = false,
                ToolTip = Loc.T("Clé {0} — t = {1:0.00} s ({2} cible(s))", i + 1, k.Time, k.State.Groups.Count)
            };
            // Points are centred on (0,0), so placing the polygon at (x, MidY) centres the diamond
            // on the key's time.
            Canvas.SetLeft(diamond, x); Canvas.SetTop(diamond, MidY);
            strip.Children.Add(diamond);
            var num = new TextBlock { Text = (i + 1).ToString(), FontSize = 10, Foreground = sel ? Orange : Muted };
            Canvas.SetLeft(num, x - 3); Canvas.SetTop(num, MidY + 12);
            strip.Children.Add(num);
        }

        // Repère d'aperçu (rouge vif) + temps
        double px = X(playhead);
        // Line runs from Pad down to 4 px above the bottom, under a small downward triangle
        // spanning y 12–20.
        strip.Children.Add(new Line { X1 = px, Y1 = Pad, X2 = px, Y2 = height - 4,
            Stroke = Playhead, StrokeThickness = 1.5 });
        strip.Children.Add(new Polygon
        {
            Points = new PointCollection { new(px - 5, 12), new(px + 5, 12), new(px, 20) },
            Fill = Playhead
        });
        scrubText.Text = Loc.T("aperçu t = {0:0.00} s / {1:0.0} s", playhead, traj.Duration);
    }

    private static double NiceStep(double span)
    {
        // Picks the first step giving at most eight ticks over the span; e.g. Span 11.3 gives
        // target 1.41 and step 2, while Span 1.58 gives 0.25. Beyond 480 s the step stays 60.
        double target = span / 8;
        foreach (double s in new[] { 0.1, 0.25, 0.5, 1, 2, 5, 10, 30, 60 })
            if (s >= target) return s;
        return 60;
    }

    private int KeyNear(double clickX)
    {
        // Returns the closest key within 14 pixels, or -1; because of <=, equal distances favour
        // the later key.
        int best = -1; double bestD = 14;
        for (int i = 0; i < traj.Keys.Count; i++)
        {
            double d = Math.Abs(X(traj.Keys[i].Time) - clickX);
            if (d <= bestD) { bestD = d; best = i; }
        }
        return best;
    }

    // --- interactions du ruban : sélectionner / déplacer la clé selon le temps,
    //     glisser sur le ruban = aperçu, double-clic = nouvelle clé ---
    private void OnStripDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Any press stops playback.
        StopPlay();
        double clickX = e.GetPosition(strip).X;
        double t = Math.Max(0, T(clickX));
        // A hit on a key wins over a double-click, so double-clicking a diamond selects it rather
        // than creating a key.
        int hit = KeyNear(clickX);
        // Mouse capture keeps move and up events arriving if the pointer leaves the strip during
        // the drag.
        if (hit >= 0) { SelectKey(hit); dragKey = traj.Keys[hit]; dragStartX = clickX; dragMoved = false; strip.CaptureMouse(); }
        else if (e.ClickCount == 2) AddKeyAt(t);
        else { scrubbing = true; strip.CaptureMouse(); SetPlayhead(t); }
    }

    private void OnStripMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var dk = dragKey;
        if (dk is not null)
        {
            double x = e.GetPosition(strip).X;
            // Moves under 4 pixels from the press are ignored until the threshold is crossed once,
            // so a plain click selects without shifting the key.
            if (!dragMoved && Math.Abs(x - dragStartX) < 4) return;   // glissement minuscule ignoré
            dragMoved = true;
            // Time is rounded to hundredths and floored at 0; e.g. a pointer at 3.147 s stores
            // 3.15.
            double t = Math.Max(0, Math.Round(T(x) * 100) / 100);
            dk.Time = t; Dirty = true;
            // The dragged key can pass its neighbours, so the list is re-sorted and cur re-found
            // on every move.
            traj.SortKeys(); cur = traj.Keys.IndexOf(dk);
            playhead = t;
            Redraw();
            timeBox.Text = t.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            onPreview(traj.Sample(t), t);  // aperçu live
        }
        else if (scrubbing) SetPlayhead(Math.Max(0, T(e.GetPosition(strip).X)));
    }

    private void OnStripUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        strip.ReleaseMouseCapture();
        var dk = dragKey;
        if (dk is not null)
        {
            dragKey = null;
            // Re-sorts only if the key actually moved; a click without movement keeps the
            // selection SelectKey set.
            if (dragMoved) { traj.SortKeys(); cur = traj.Keys.IndexOf(dk); }
            Redraw();
        }
        scrubbing = false;
    }

    private void SetPlayhead(double t)
    {
        // Only the upper bound is applied here; callers pass times already floored at 0.
        playhead = Math.Min(t, Math.Max(0.01, traj.Duration));
        Redraw();
        onPreview(traj.Sample(playhead), playhead);
    }

    /// <summary>Ajoute une clé à la fin.</summary>
    public void AddKeyAtEnd(double gap = 2.0) => AddKeyAt(traj.Duration + gap);

    /// <summary>Lance la lecture.</summary>
    public void Play() { if (!playing) StartPlay(); }

    /// <summary>Revient au début.</summary>
    public void Rewind() { StopPlay(); PreviewAt(0); }

    private void StartPlay()
    {
        if (traj.Duration <= 0) { hint.Text = Loc.T("Ajoutez au moins deux clés à des temps différents."); return; }
        // At the end (within 1 ms), playback restarts from 0 instead of stopping on the first
        // tick.
        if (playhead >= traj.Duration - 0.001) playhead = 0;
        PreviewAt(playhead);
        playing = true;
        playBtn.Content = Loc.T("⏸ Pause");
        playTimer.Start();
    }

    private void StopPlay()
    {
        playing = false;
        playBtn.Content = Loc.T("▶ Lecture");
        playTimer.Stop();
    }

    private void SelectKey(int i)
    {
        // Out-of-range indices clear the selection without redrawing or notifying the owner.
        if (i < 0 || i >= traj.Keys.Count) { cur = -1; return; }
        cur = i;
        var k = traj.Keys[i];
        loading = true;
        timeBox.Text = k.Time.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // Ease strings other than smooth or hold show as linear.
        easeBox.SelectedIndex = k.Ease == "smooth" ? 1 : k.Ease == "hold" ? 2 : 0;
        loading = false;
        playhead = k.Time; Redraw();
        onSelectKey(k);   // la fenêtre principale affiche cette clé pour édition
        hint.Text = Loc.T("Clé {0} sélectionnée : les outils de la fenêtre principale modifient cette clé.", i + 1);
        // Marks the window changed even when only a selection happened, so closing asks to save
        // unless App.Studio is set.
        Dirty = true;
    }

    private void ApplyTime()
    {
        if (cur < 0) return;
        // A comma is accepted as the decimal separator, e.g. "1,5" parses as 1.5. Unparsable or
        // negative text is ignored and the field keeps what was typed.
        if (!double.TryParse(timeBox.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double t) || t < 0)
        {
            return;
        }
        var k = traj.Keys[cur];
        k.Time = t;
        Dirty = true; traj.SortKeys();
        // Sorting may move the key, so it is re-found by reference; SelectKey then rewrites the
        // field in "0.00" form.
        SelectKey(traj.Keys.IndexOf(k));
    }

    /// <summary>Nouvelle image clé au temps t : état interpolé (ou copié de la clé
    /// utilisée comme source).</summary>
    private void AddKeyAt(double t, SceneState? copyOf = null, ZoneField? zoneCopy = null)
    {
        t = Math.Max(0, t);
        // If any key lies within 0.05 s, the time moves halfway to the next later key, by at most
        // 0.5 s. E.g. keys at 2 and 2.6 with t = 2 give 2.3; with no later key, t becomes 2.5.
        if (traj.Keys.Any(k => Math.Abs(k.Time - t) < 0.05))
            // éviter le temps identique : décaler vers la clé suivante (jamais au-delà de 0,5 s)
            t = traj.Keys.Where(k => k.Time > t + 0.05).OrderBy(k => k.Time).Select(k => (double?)k.Time).FirstOrDefault() is double next
                ? t + Math.Min(0.5, (next - t) / 2)
                : t + 0.5;
        // A given source state is cloned through JsonStore so the new key does not share it.
        // Otherwise the state is sampled at t, or empty when there are no keys.
        var state = copyOf is not null ? JsonStore.Clone(copyOf)
            : (traj.Keys.Count > 0 ? traj.Sample(t) : new SceneState());
        // When copying, the zone is cloned from zoneCopy, or null if none; otherwise it is sampled
        // at t.
        ZoneField? zone = copyOf is null
            ? traj.SampleZone(t)
            : zoneCopy?.Clone();   // copie exacte
        var key = new TrajectoryKey { Time = t, State = state, Zone = zone };
        traj.Keys.Add(key); Dirty = true;
        traj.SortKeys();
        SelectKey(traj.Keys.IndexOf(key));
    }

    private void DeleteKey()
    {
        // The last remaining key cannot be deleted, and nothing happens without a selection.
        if (cur < 0 || traj.Keys.Count <= 1) { hint.Text = Loc.T("Une trajectoire garde au moins une clé."); return; }
        traj.Keys.RemoveAt(cur);
        Dirty = true;
        // Selects the key that moved into the deleted slot, or the new last key when the deleted
        // one was last.
        SelectKey(Math.Min(cur, traj.Keys.Count - 1));
    }

    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    private static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(255, 159, 39));
    private static readonly Brush KeyFill = new SolidColorBrush(Color.FromRgb(108, 140, 200));
    private static readonly Brush KeyEdge = new SolidColorBrush(Color.FromRgb(34, 34, 40));
    private static readonly Brush Rail = new SolidColorBrush(Color.FromRgb(58, 58, 68));
    private static readonly Brush Playhead = new SolidColorBrush(Color.FromRgb(224, 80, 80));
}
