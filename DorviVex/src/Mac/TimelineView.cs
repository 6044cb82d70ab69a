/*
 * Draws the current step of a show session as track rows under a time ruler, placing each item at
 * X0 + start × pixels-per-second, and turns pointer, wheel, pinch and drag-and-drop input into
 * selection, seek, move, resize, zoom and drop requests. Row and block geometry is recomputed on
 * demand from the step's tracks, so rendering, hit-testing and measuring always agree. A move or
 * resize edits the live item's Start or Duration while the pointer travels and keeps the original
 * values so a cancel can restore them; only on release is the item moved to another track and
 * Moved raised. The host sets Scroller, calls SetSession then ShowStep, and feeds SetPlayHead;
 * seeks, drops and menus are reported through events rather than applied here. Broken-reference
 * checks touch the disk, so their results are cached per item and flushed every second or on
 * Refresh.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using System.Globalization;

namespace DorviVex.Mac;

/// <summary>
/// Piste de montage du Mac : les blocs de l'écran courant sur l'axe du temps, la tête de lecture,
/// l'aimantation et le dépôt de médias venus de l'extérieur.
///
/// Interactions : clic = sélection (+ déplacement au doigt) ; double-clic = éditeur ; clic droit =
/// menu ; posé sur le bord droit = durée ; clic dans le bandeau = positionne ; ⌘/Ctrl + molette
/// (ou molette sur la règle) = zoom au curseur ; piste : clic = piste courante (reçoit les
/// nouveaux blocs), clic droit ou clic long = renommer/supprimer.  Glisser = déplacer sur la même
/// piste ou vers une autre piste.
/// </summary>
public sealed class TimelineView : Control
{
    /// <summary>
    /// Every time-to-pixel conversion adds X0, so time zero starts just right of the name column,
    /// and hit tests treat x &lt; X0 as that column.
    /// </summary>
    public const double X0 = 110;          // colonne gauche (nom de piste)

    // ====== mode préécoute : doigt, pas souris ======
    // Tout est agrandi (K), pas de survol ; pincer = zoom.  Fixé avant la création de la vue.
    public static bool TouchMode;
    /// <summary>
    /// Multiplies all row and lane heights; in touch mode LaneH becomes 26 × 1.75 = 45.5 px.
    /// </summary>
    static double K => TouchMode ? 1.75 : 1;
    /// <summary>
    /// Also scales the label-width estimate in BlockRect; a size-11 label becomes 14.3 in touch
    /// mode.
    /// </summary>
    static double FontK => TouchMode ? 1.3 : 1;           // les tracés Avalonia gardent leur taille (DrawingContext.DrawText brut)
    static double RulerH => 20 * K;
    static double RowGap => 4 * K;
    static double LaneTop => 2 * K;
    static double LaneH => 26 * K;
    /// <summary>
    /// A two-lane row keeps visual items at LaneTop and audio items at AudioLaneTop, giving it 30 +
    /// 22 = 52 px at K = 1 against 30 for a single lane.
    /// </summary>
    static double AudioLaneTop => 30 * K;
    static double AudioLaneH => 22 * K;
    static double SingleH => 30 * K;
    /// <summary>
    /// SnapTime divides this by pxPerSec, so the tolerance stays fixed on screen: 8 px at 20 px/s
    /// is 0.4 s.
    /// </summary>
    static double SnapPx => 8 * K;         // aimantation : ~8 px
    static double HandleW => TouchMode ? 22 : 8; // pastille de durée au bord droit : plus large au doigt
    /// <summary>
    /// Optional host scroll viewer; ZoomAt, FitScene, ShowStep and SetPlayHead move its horizontal
    /// offset and skip that part when it is null.
    /// </summary>
    public Avalonia.Controls.ScrollViewer? Scroller;

    ShowSession? session;
    /// <summary>
    /// Index into session.Show.Steps; -1 or an out-of-range value makes Current null and Render
    /// draws only the background.
    /// </summary>
    int step = -1;
    double pxPerSec = 20;
    /// <summary>
    /// Track row under the pointer during a move, -1 when none; EndGesture reads it to decide a
    /// track change.
    /// </summary>
    int overRow = -1;
    /// <summary>
    /// Step last framed by FitScene, so FitIfNew frames each step only once.
    /// </summary>
    int fittedFor = -1;
    public string? CurrentTrack { get; set; }
    /// <summary>
    /// Indexes rather than a reference, so they can stop matching after the track lists change;
    /// SelectedItem bounds-checks them and returns null when they no longer fit.
    /// </summary>
    public (int track, int item)? Selected { get; private set; }
    public event Action? SelectionChanged;
    public event Action? Moved;                 // un bloc vient d'être déplacé/posé/supprimé par glisser
    public event Action? CurrentTrackChanged;   // la piste courante a changé (par clic)
    public event Action<double>? SeekRequested;
    public event Action<TimelineItem>? BlockDoubleClicked;
    public event Action<TimelineItem, Point>? BlockMenuRequested;
    public event Action<int, Point>? TrackMenuRequested;
    /// <summary>
    /// Queried on every SetPlayHead and TotalSeconds; when it returns true the playhead is clamped
    /// to the step end and the axis stops growing.
    /// </summary>
    public Func<bool>? ShowtimeActive;          // show en marche ? (borne la tête de lecture, l'axe ne s'allonge plus)
    /// <summary>
    /// Arguments are the payload, the target row (-1 when the step has no track yet) and the
    /// snapped start in seconds.
    /// </summary>
    public event Action<TimelineDrag.Payload, int, double>? DropRequested;
    public event Action? ZoomChanged;

    enum Gesture { None, Move, Resize }
    Gesture gesture;
    /// <summary>
    /// Item being moved or resized; gTrack is its track index at press, grabX the pointer x at
    /// press, start0 and dur0 its original values used both for deltas and for restoring on cancel,
    /// gMoved whether anything changed.
    /// </summary>
    TimelineItem? gItem;
    int gTrack;
    double grabX, start0, dur0;
    bool gMoved;
    double? snapGuide;                          // ligne dorée d'aimantation
    (int row, double start, string label)? dropGhost; // dépôt venant de l'extérieur

    string? hoverTip;                 // infobulle en attente d'affichage
    string? shownTip;
    /// <summary>
    /// A touch that stays within 12 px on both axes still counts as a hold.
    /// </summary>
    const double TravelPx = 12;
    Point? armedAt;                   // appui en attente de maintien prolongé (touch)
    DispatcherTimer? holdTimer;
    /// <summary>
    /// pxPerSec at the start of a pinch; 0 means no pinch is in progress.
    /// </summary>
    double pinchFrom;

    public TimelineView()
    {
        ClipToBounds = true;
        // External drags are accepted only when TimelineDrag.From recognises the payload;
        // OnDragOver refuses anything else.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) =>
        {
            // Clearing the ghost and guide here keeps them from staying drawn after a drag leaves
            // the control.
            dropGhost = null; snapGuide = null; InvalidateVisual();
        });
        AddHandler(DragDrop.DropEvent, OnDrop);
        // The tooltip opens only if a tip is still pending after the 600 ms delay and no gesture
        // started meanwhile.
        tipTimer.Tick += (_, _) =>
        {
            tipTimer.Stop();
            if (hoverTip is null || gesture != Gesture.None) return;
            shownTip = hoverTip; ToolTip.SetTip(this, hoverTip); ToolTip.SetIsOpen(this, true);
        };
        if (TouchMode) EnableTouch();
    }

    public void SetSession(ShowSession s)
    {
        // The current track is kept when the same session is set again and cleared for a different
        // one.
        if (!ReferenceEquals(s, session)) CurrentTrack = null;
        session = s;
        // Resetting step to -1 keeps the next ShowStep, even for the previous index, from being
        // skipped by its early return.
        step = -1; Selected = null;
        Refresh();
    }

    public void ShowStep(int i)
    {
        if (i == step) return;
        // Resetting lastRaw makes the first SetPlayHead on the new step count as a jump rather
        // than playback, so it does not scroll the window.
        step = i; Selected = null; playHead = -1; lastRaw = -1;
        SelectionChanged?.Invoke();
        Refresh();
        var sv = Scroller;                       // re-centre sur le temps du nouvel écran
        // Posted so the offset is applied after the layout that Refresh requested; the view
        // returns to time zero and keeps its vertical scroll.
        if (sv is not null) Dispatcher.UIThread.Post(() =>
        {
            sv.Offset = new Avalonia.Vector(0, sv.Offset.Y);
            if (TouchMode) FitScene();           // au doigt : on voit TOUT l'écran
        });
    }

    /// <summary>Tout l'écran dans la fenêtre (préécoute) : l'axe du temps cadre la durée du conducteur.</summary>
    public void FitScene()
    {
        // Needs a viewport wider than 150 px, so nothing happens before the scroller has been laid
        // out or when no step is shown.
        if (Scroller is not { Viewport.Width: > 150 } sv || Current is not { } c) return;
        // At least 10 s, with 8 % spare after the step end.
        double total = Math.Max(10, Conduct.TimelineEnd(c) * 1.08);
        // A 1000 px viewport and a 50 s step give total 54 s and (1000 − 110 − 16) / 54 ≈ 16.2
        // px/s, kept within 1 to 120.
        PxPerSec = Math.Clamp((sv.Viewport.Width - X0 - 16) / total, 1, 120);
        fittedFor = step;
    }

    /// <summary>Cadrage auto au changement d'écran (préécoute) : UNE fois par écran, même logique
    /// que FitScene.</summary>
    public void FitIfNew() { if (fittedFor != step) FitScene(); }

    public int Step => step;
    public double PlayHead => playHead;
    /// <summary>Un geste en cours (déplacement/durée) ou un dépôt : ne pas reconstruire la
    /// timeline sous le geste.</summary>
    public bool Busy => gesture != Gesture.None || dropGhost != null;
    /// <summary>
    /// Clamped to 0.5–200 px/s; every assignment, even of the same value, remeasures, redraws and
    /// raises ZoomChanged.
    /// </summary>
    public double PxPerSec { get => pxPerSec; set { pxPerSec = Math.Clamp(value, 0.5, 200); Refresh(); ZoomChanged?.Invoke(); } }
    public void Zoom(double factor) => PxPerSec = pxPerSec * factor;

    /// <summary>Zoom centré sur l'abscisse contenu donnée (pas un bord) : le bloc posé sous le
    /// doigt reste placé sous le doigt.</summary>
    void ZoomAt(double factor, double contentX)
    {
        // The time under the anchor and its on-screen x are taken before the zoom so that time can
        // be put back under the same screen position afterwards.
        double seconds = (contentX - X0) / pxPerSec;
        double screenX = contentX - (Scroller?.Offset.X ?? 0);
        PxPerSec = pxPerSec * factor;               // Refresh : la hauteur dépend du zoom
        if (Scroller is not { } sv) return;
        // Forces layout so the new content width is known before the offset is set.
        sv.UpdateLayout();
        // Anchor at content x 510 with offset 200 at 20 px/s: seconds 20, screenX 310; doubling to
        // 40 px/s gives offset 110 + 800 − 310 = 600, so 20 s stays at 310 px on screen.
        sv.Offset = new Avalonia.Vector(Math.Max(0, X0 + seconds * pxPerSec - screenX), sv.Offset.Y);
    }

    /// <summary>Redessine et remesure ; purge le cache des blocs cassés.</summary>
    public void Refresh()
    {
        // Clearing the cache makes the next draw re-check every block against the disk and the
        // effect library.
        brokenCache.Clear();
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>Sélectionne le bloc donné, où qu'il soit dans l'écran courant.</summary>
    public void SelectItem(TimelineItem item)
    {
        if (Current is not { } s) return;
        // Matches by reference in track order; if the item is in no track, selection and events
        // are left unchanged.
        for (int t = 0; t < s.Tracks.Count; t++)
        {
            int i = s.Tracks[t].Items.IndexOf(item);
            if (i < 0) continue;
            Selected = (t, i);
            SelectionChanged?.Invoke();
            Refresh();
            return;
        }
    }

    double playHead = -1;
    double lastRaw = -1;            // valeur brute précédente : sert à reconnaître un saut de lecture

    /// <summary>Position de lecture (temps du spectacle) ; la fenêtre suit la tête.</summary>
    public void SetPlayHead(int currentStep, double seconds)
    {
        // Time reported for another step becomes -1, which hides the head.
        double raw = currentStep == step ? seconds : -1;
        // La lecture a avancé : la valeur brute a changé depuis la dernière fois.
        bool played = raw >= 0 && lastRaw >= 0 && Math.Abs(raw - lastRaw) > 1e-4;
        lastRaw = raw;
        double v = raw;
        // Show en marche, ou écran manuel (ni boucle, ni auto, ni enchaîné) : la tête s'arrête
        // à la fin du conducteur.
        bool live = ShowtimeActive?.Invoke() == true;
        // Clamping applies during the show, or when the step neither loops nor starts with an
        // "auto" trigger nor is "chain".
        if (raw >= 0 && Current is { } cur
            && (live || !cur.Loop && !cur.Trigger.StartsWith("auto", StringComparison.OrdinalIgnoreCase)
                     && !cur.Trigger.Equals("chain", StringComparison.OrdinalIgnoreCase)))
            v = Math.Min(raw, Conduct.TimelineEnd(cur));
        // Changes under 0.02 s that keep the same visibility are ignored to avoid redraws on every
        // tick.
        if (Math.Abs(v - playHead) < 0.02 && (v >= 0) == (playHead >= 0)) return;
        playHead = v;
        // Extension de l'axe quand la tête approche du bout — jamais pendant le show.
        if (v >= 0 && !live && v > TotalSeconds() - 5) InvalidateMeasure();
        InvalidateVisual();
        // No following during a move, resize or external drop, so the content does not scroll
        // under the pointer.
        if (!played || gesture != Gesture.None || dropGhost != null
            || Scroller is not { Viewport.Width: > 0 } sv) return;
        // Suivre la tête SAUT PAR SAUT : dès qu'elle sort de la fenêtre, on la replace à 20 %
        // de la largeur.
        double hx = X0 + v * pxPerSec;
        double right = sv.Offset.X + sv.Viewport.Width;
        // While the head stays in the window, with an 8 px margin on the right, the offset is left
        // alone.
        if (hx <= right - 8 && hx >= sv.Offset.X) return;
        // An 800 px viewport with the head at x 1500 gets offset 1500 − 160 = 1340.
        sv.Offset = new Avalonia.Vector(Math.Max(0, hx - sv.Viewport.Width * 0.2), sv.Offset.Y);
    }

    public TimelineItem? SelectedItem
    {
        get
        {
            // Returns null when no step is shown, nothing is selected, or the stored indexes no
            // longer fit the lists.
            if (Current is not { } s || Selected is not (int t, int i)) return null;
            return t < s.Tracks.Count && i < s.Tracks[t].Items.Count ? s.Tracks[t].Items[i] : null;
        }
    }
    /// <summary>Écran courant.</summary>
    public ShowStep? Current =>
        session is not null && step >= 0 && step < session.Show.Steps.Count ? session.Show.Steps[step] : null;

    // ------------------------------------------------------- géométrie

    /// <summary>Une piste qui mêle blocs audio et visuels a deux lanes (l'audio en bas) ;
    /// sinon elle n'en a qu'une.</summary>
    public static bool TrackTwoLane(Track t) =>
        t.Items.Any(i => i.IsAudioEvent) && t.Items.Any(i => !i.IsAudioEvent);

    /// <summary>
    /// H is the row height without gap; rows are spaced by RowGap, half above and half below.
    /// </summary>
    readonly record struct RowInfo(int Index, double Y, double H, bool TwoLane);   // Y : haut de la rangée

    /// <summary>
    /// Recomputed on every call; at K = 1, single-lane rows get Y = 22, 56, 90 and so on.
    /// </summary>
    List<RowInfo> Rows()
    {
        var rows = new List<RowInfo>();
        if (Current is not { } s) return rows;
        double y = RulerH;
        for (int i = 0; i < s.Tracks.Count; i++)
        {
            bool two = TrackTwoLane(s.Tracks[i]);
            double h = two ? AudioLaneTop + AudioLaneH : SingleH;
            rows.Add(new RowInfo { Index = i, Y = y + RowGap / 2, H = h, TwoLane = two });
            y += h + RowGap;
        }
        return rows;
    }

    int RowAt(double y)
    {
        // Each row's band extends half a gap above and below, so the gaps belong to a row; -1
        // above the first or below the last.
        foreach (var r in Rows()) if (y >= r.Y - RowGap / 2 && y < r.Y + r.H + RowGap / 2) return r.Index;
        return -1;
    }

    double TotalSeconds()
    {
        // At least 60 s, otherwise the step end plus 10 s.
        double t = Math.Max(60, Current is { } s ? Conduct.TimelineEnd(s) + 10 : 0);
        // la tête de lecture ne doit pas disparaître tant que le timer avance ; pendant le show
        // l'axe ne s'allonge pas (les blocs ne bougeraient sous la tête à chaque saut)
        if (playHead >= 0 && ShowtimeActive?.Invoke() != true) t = Math.Max(t, playHead + 30);
        return t;
    }

    protected override Size MeasureOverride(Size available)
    {
        // 60 s at 20 px/s gives 110 + 1200 + 20 = 1330 px, wider than the viewport so the scroller
        // can scroll.
        double w = X0 + TotalSeconds() * pxPerSec + 20;
        var rows = Rows();
        // An empty step still reserves one row, where Render draws the drop frame.
        double h = rows.Count == 0
            ? RulerH + SingleH + RowGap
            : rows[^1].Y + rows[^1].H + RowGap / 2;
        return new Size(w, h + 6);                  // 6 : le fond de la dernière piste (coins arrondis)
    }

    /// <summary>
    /// Instant items get a minimum width whatever their duration and have no resize handle.
    /// </summary>
    static bool IsInstant(TimelineItem it) =>
        it.IsAudioEvent || it.Type is "goto" or "wait" or "plug" or "parallel" or "waitline" or "parallel-end"
            or "togglepause" or "waitkey" or "monitor" or "robot" or "masque";

    Rect BlockRect(TimelineItem it, RowInfo row)
    {
        string label = BlockLabel(it);
        // Minimum width in pixels for instant types, 40 for the rest.
        double w = it.Type is "goto" or "wait" or "plug" or "parallel" or "waitline" or "parallel-end"
                   or "audio-volume" or "waitkey" or "monitor" or "robot" or "masque" ? 130 : 40;
        // Estimated label width at 6.6 px per character; 20 characters give 148 px at K = 1.
        double labelW = label.Length * 6.6 * FontK + 16;
        // A non-instant item with no duration counts as 5 s and is at least 24·K px wide, so a 5 s
        // block at 20 px/s is 100 px.
        double width = IsInstant(it) ? Math.Max(Math.Max(w, labelW), (it.Duration ?? 0) * pxPerSec)
                                     : Math.Max(24 * K, (it.Duration ?? 5) * pxPerSec);
        // Audio items move to the lower lane only on two-lane rows; otherwise they share the
        // single lane.
        bool audioInAudioLane = it.IsAudioEvent && row.TwoLane;
        return new Rect(X0 + it.Start * pxPerSec,
                        row.Y + (audioInAudioLane ? AudioLaneTop : LaneTop),
                        width, audioInAudioLane ? AudioLaneH : LaneH);
    }

    /// <summary>« ⚠ » préfixe : média/effet/goto absent ou écran de sortie disparu.</summary>
    string BlockLabel(TimelineItem it) => (IsBroken(it) ? "⚠ " : "") + Label(it);

    readonly Dictionary<TimelineItem, bool> brokenCache = new();
    long brokenAt;
    /// <summary>Bloc cassé : cache vidé toutes les secondes, de sorte qu'un média supprimé du
    /// dossier ou un effet retiré de la bibliothèque passent vite en rouge. Refresh vide aussi
    /// le cache.</summary>
    public bool IsBroken(TimelineItem it)
    {
        var s = session;
        if (s is null) return false;
        // The whole cache is flushed once a second, so a missing file or effect shows within about
        // a second without checking the disk on every frame.
        if (Environment.TickCount64 - brokenAt > 1000) { brokenCache.Clear(); brokenAt = Environment.TickCount64; }
        if (brokenCache.TryGetValue(it, out bool b)) return b;
        // Media and dmx refs are looked up in the media folder, effects in the library,
        // trajectories in the trajectory folder, and goto or parallel refs among the steps.
        bool sourceBroken = it.Type is "media" or "dmx" && it.Ref is not null
                            && !File.Exists(Path.Combine(s.MediaDir, it.Ref))
                        || it.Type == "effect" && it.Ref is not null && s.Effects.Find(it.Ref) is null
                        || it.Type == "trajectory" && it.Ref is not null && !File.Exists(Trajectory.PathFor(s.TrajDir, it.Ref))
                        || it.Type is "goto" or "parallel" && s.StepIndexOf(it.Ref) is null;
        // An empty parallel-end ref means the current step and is never broken.
        return brokenCache[it] = sourceBroken || it.Type == "parallel-end" && !string.IsNullOrEmpty(it.Ref) && s.StepIndexOf(it.Ref) is null;
    }

    /// <summary>Aimantation : zéro et les bords (départ, fin) des autres blocs ; pour un bloc
    /// déplacé, sa fin peut aussi s'accrocher à un bord.</summary>
    double SnapTime(double t, TimelineItem? exclude, double? duration)
    {
        // Tolerance is SnapPx converted to seconds at the current zoom.
        double tolerance = SnapPx / pxPerSec;        // px écran en secondes
        double best = t;
        double bestDist = double.MaxValue;
        double bestGuide = 0;
        // anchorOffset shifts the border so that a point of the block other than its start lands
        // on it; starts before zero are rejected.
        void Consider(double candidate, double anchorOffset)
        {
            double d = candidate - anchorOffset;
            if (d < 0) return;
            double dist = Math.Abs(d - t);
            if (dist <= tolerance && dist < bestDist)
            {
                bestDist = dist; best = d; bestGuide = candidate;
            }
        }
        // Zero is always a border, so a block can snap to the start of the axis.
        var borders = new List<double> { 0 };
        if (Current is { } s)
            foreach (var it in s.Tracks.SelectMany(tr => tr.Items))
                if (!ReferenceEquals(it, exclude))
                {
                    borders.Add(it.Start);                          // bord gauche
                    // A missing duration counts as 5 s, as in BlockRect.
                    borders.Add(it.Start + (it.Duration ?? 5));     // bord droit
                }
        foreach (double b in borders)
        {
            Consider(b, 0);                                        // sous le curseur
            // With a duration, the block's end may snap too; the closest fit of start or end wins.
            if (duration is { } dur && dur > 0) Consider(b, dur);  // ou la fin du bloc déplacé
        }
        if (bestDist < double.MaxValue)
        {
            // The guide marks the border that matched, which is the block's end when the end
            // snapped.
            snapGuide = bestGuide;                  // là où le bloc s'est accroché
            // Rounded to the millisecond; a 4 s block dragged to 9.7 s near a border at 14 s, with
            // 0.4 s tolerance, snaps to 10 s with the guide at 14.
            return Math.Round(best * 1000) / 1000;
        }
        // No border within tolerance: the guide is hidden and the time is returned unchanged.
        snapGuide = null;
        return t;
    }

    // ------------------------------------------------------------ tracé

    static readonly IBrush Back = new SolidColorBrush(Color.FromRgb(24, 24, 30));
    static readonly IBrush RowBack = new SolidColorBrush(Color.FromRgb(30, 30, 34));
    static readonly IBrush EmptyBack = new SolidColorBrush(Color.FromRgb(34, 34, 40));
    static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    static readonly IBrush Hint = new SolidColorBrush(Color.FromRgb(119, 119, 130));
    static readonly IBrush CurrentFg = new SolidColorBrush(Color.FromRgb(0xFF, 0x9F, 0x27));
    static readonly Pen Tick = new(new SolidColorBrush(Color.FromRgb(44, 44, 54)));
    static readonly Pen Head = new(new SolidColorBrush(Color.FromRgb(226, 75, 74)), 1.5);
    static readonly Pen Snap = new(new SolidColorBrush(Color.FromRgb(242, 201, 76)), 1, new DashStyle(new double[] { 3, 2 }, 0));
    static readonly Pen Ghost = new(new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)), 1.4,
                                    new DashStyle(new double[] { 3, 2 }, 0));
    static readonly IBrush GhostFill = new SolidColorBrush(Color.FromArgb(28, 255, 255, 255));
    static readonly IBrush GhostText = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255));
    static readonly Pen Cross = new(new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)), 1.2);
    static readonly Pen SelPen = new(Brushes.White, 2);
    static readonly IBrush Ramp = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0));
    static readonly IBrush Grip = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255));
    static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    static readonly Cursor SizeCursor = new(StandardCursorType.SizeWestEast);

    public override void Render(DrawingContext ctx)
    {
        var b = Bounds;
        // The background is always painted, even when no step is shown.
        ctx.FillRectangle(Back, new Rect(b.Size));
        if (Current is not { } s) return;
        double total = TotalSeconds(), contentW = total * pxPerSec;

        // règle du temps (graduation adaptative au zoom)
        int step = pxPerSec >= 60 ? 1 : pxPerSec >= 25 ? 5 : pxPerSec >= 8 ? 10 : pxPerSec >= 2.5 ? 30 : 60;
        // Tick labels at 60 s and over read minutes:seconds, so 90 becomes 1:30.
        for (int t = 0; t <= total; t += step)
        {
            double x = X0 + t * pxPerSec;
            ctx.DrawLine(Tick, new Point(x, RulerH - 4), new Point(x, b.Height));
            ctx.DrawText(Text(t >= 60 ? $"{t / 60}:{t % 60:00}" : t.ToString(), 10, Muted), new Point(x + 2, 3));
        }

        var rows = Rows();
        // Without tracks, a framed empty row invites a drop, and a ghost with row -1 is drawn only
        // here.
        if (rows.Count == 0)                       // écran vide : cadre d'accueil
        {
            var frame = new Rect(X0, RulerH + RowGap / 2, contentW, SingleH);
            ctx.FillRectangle(EmptyBack, frame);
            var t = Text(DorviVex.Core.Loc.T("Glissez un élément ici pour créer une piste"), 11, Hint);
            ctx.DrawText(t, new Point(X0 + 8, frame.Y + 8));
            if (dropGhost is { row: -1 } dg)
                DrawGhost(ctx, new Rect(X0 + dg.start * pxPerSec, frame.Y + 2, Math.Max(24, 10 * pxPerSec), LaneH), dg.label);
        }

        foreach (var row in rows)
        {
            var tr = s.Tracks[row.Index];
            // The current track is matched by name, ignoring case.
            bool current = string.Equals(tr.Name, CurrentTrack, StringComparison.OrdinalIgnoreCase);
            // The name is limited to 98 px so it stays within the X0 column.
            var head = Text((current ? "▸ " : "") + tr.Name, 11, current ? CurrentFg : Muted, 98);
            ctx.DrawText(head, new Point(6, row.Y + row.H / 2 - 7 * FontK));
            ctx.FillRectangle(RowBack, new Rect(X0, row.Y, contentW, row.H));

            for (int i = 0; i < tr.Items.Count; i++)
            {
                var it = tr.Items[i];
                // The moving block is drawn at 55 % opacity at its live position.
                bool moving = gesture == Gesture.Move && ReferenceEquals(it, gItem);
                bool sel = Selected is (int t, int idx) && t == row.Index && idx == i;
                var rect = BlockRect(it, row);
                if (moving)
                    using (ctx.PushOpacity(0.55))
                        DrawBlock(ctx, it, rect, sel);
                else
                    DrawBlock(ctx, it, rect, sel);
            }

            // croix : blocs qui se chevauchent (deux lanes sur une piste mixte : blocs visuels
            // et audio ne se recroisent pas entre eux)
            DrawOverlaps(ctx, tr.Items.Where(i => !i.IsAudioEvent).OrderBy(i => i.Start).ToList(),
                         5, row.Y + LaneTop, row.Y + LaneTop + LaneH);
            // Volume overlaps are drawn in the audio lane on a two-lane row, otherwise in the
            // single lane.
            double yt = row.TwoLane ? row.Y + AudioLaneTop : row.Y + LaneTop;
            double yb = row.TwoLane ? row.Y + AudioLaneTop + AudioLaneH : row.Y + LaneTop + LaneH;
            // Volume items have no default duration, so one without a duration never overlaps.
            DrawOverlaps(ctx, tr.Items.Where(i => i.Type == "audio-volume").OrderBy(i => i.Start).ToList(), 0, yt, yb);

            // fantôme du drop (déplacement d'un bloc ou dépôt d'un média)
            if (gesture == Gesture.Move && gItem is { } g && overRow == row.Index && overRow != gTrack)
            {
                var r0 = BlockRect(g, row);
                DrawGhost(ctx, new Rect(r0.X, row.Y + LaneTop, r0.Width, LaneH), g.Ref ?? g.Command ?? g.Type);
            }
            if (dropGhost is { } dg2 && dg2.row == row.Index)
                DrawGhost(ctx, new Rect(X0 + dg2.start * pxPerSec, row.Y + LaneTop, Math.Max(24, 10 * pxPerSec), LaneH), dg2.label);
        }

        // Guide and playhead are drawn last so they sit above all blocks.
        if (snapGuide is { } guide)                 // ligne d'aimantation dorée
        {
            double gx = X0 + guide * pxPerSec;
            ctx.DrawLine(Snap, new Point(gx, 0), new Point(gx, b.Height));
        }
        if (playHead >= 0)
        {
            double x = X0 + playHead * pxPerSec;
            ctx.DrawLine(Head, new Point(x, 0), new Point(x, b.Height));
        }
    }

    void DrawBlock(DrawingContext ctx, TimelineItem it, Rect r, bool selected)
    {
        bool broken = IsBroken(it);
        // Broken blocks use a fixed red pair whatever their type.
        var (fill, fg) = broken ? (Color.FromRgb(92, 22, 22), Color.FromRgb(247, 193, 193)) : Colours(it.Type);
        ctx.FillRectangle(new SolidColorBrush(fill), r, 3);
        // Fade ramps are triangles darkening the start or end of the block, never wider than the
        // block.
        if (it.FadeIn is > 0)                                          // fondu en rampe
        {
            double w = Math.Min(it.FadeIn.Value * pxPerSec, r.Width);
            ctx.DrawGeometry(Ramp, null, Tri(r.BottomLeft, r.TopLeft, new Point(r.Left + w, r.Bottom)));
        }
        if (it.FadeOut is > 0)
        {
            double w = Math.Min(it.FadeOut.Value * pxPerSec, r.Width);
            ctx.DrawGeometry(Ramp, null, Tri(r.BottomRight, r.TopRight, new Point(r.Right - w, r.Bottom)));
        }
        // The grip is always 8 px wide, while the resize hit zone uses HandleW.
        if (!IsInstant(it))                                            // poignée de durée au bord droit
            ctx.FillRectangle(Grip, new Rect(r.Right - 8, r.Y, 8, r.Height));
        // During a resize the block shows its live duration, drawn without a width limit so it
        // stays readable.
        string label = gesture == Gesture.Resize && ReferenceEquals(it, gItem)
            ? DorviVex.Core.Loc.T("⟷ {0:0.#} s", it.Duration ?? 0) : BlockLabel(it);
        // Clipping keeps text within the block even when it is not trimmed.
        using (ctx.PushClip(r))
            ctx.DrawText(Text(label, 11, new SolidColorBrush(fg),
                                    gesture == Gesture.Resize && ReferenceEquals(it, gItem) ? 0 : Math.Max(1, r.Width - 10)),
                         new Point(r.X + 5, r.Y + (r.Height - 14) / 2));
        if (selected)
            ctx.DrawRectangle(null, SelPen, r, 3);
    }

    void DrawOverlaps(DrawingContext ctx, List<TimelineItem> sorted, double defDur, double yTop, double yBot)
    {
        // Expects items sorted by Start and compares only neighbours, so each overlap is crossed
        // once.
        for (int i = 1; i < sorted.Count; i++)
        {
            double end = sorted[i - 1].Start + (sorted[i - 1].Duration ?? defDur);
            // Blocks that merely touch are a normal sequence and get no cross.
            if (end <= sorted[i].Start) continue;     // se touchent : enchaînement normal
            double x1 = X0 + sorted[i].Start * pxPerSec, x2 = X0 + end * pxPerSec;
            // The cross spans from the later block's start to the earlier block's end.
            ctx.DrawLine(Cross, new Point(x1, yTop), new Point(x2, yBot));
            ctx.DrawLine(Cross, new Point(x1, yBot), new Point(x2, yTop));
        }
    }

    static void DrawGhost(DrawingContext ctx, Rect r, string label)
    {
        ctx.DrawRectangle(GhostFill, Ghost, r, 0, 0, default);
        // The clip is at least 200 px wide so the label of a narrow ghost stays readable.
        using (ctx.PushClip(new Rect(r.X, r.Y, Math.Max(r.Width, 200), r.Height)))
            ctx.DrawText(Text(label, 11, GhostText), new Point(r.X + 5, r.Y + 5));
    }

    static StreamGeometry Tri(Point a, Point b, Point c)
    {
        var g = new StreamGeometry();
        using var ctx = g.Open();
        // A closed, filled triangle for the fade ramps.
        ctx.BeginFigure(a, true); ctx.LineTo(b); ctx.LineTo(c); ctx.EndFigure(true);
        return g;
    }

    static FormattedText Text(string s, double size, IBrush brush, double maxWidth = 0)
    {
        var t = new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                  Typeface.Default, size * FontK, brush);
        // Trimming applies only with a width limit: one line, cut with an ellipsis.
        if (maxWidth > 0) { t.MaxTextWidth = maxWidth; t.Trimming = TextTrimming.CharacterEllipsis; t.MaxLineCount = 1; }
        return t;
    }

    /// <summary>Couleurs façon Adobe, par type de bloc.</summary>
    static (Color fill, Color fg) Colours(string type) => type switch
    {
        "media" => (Color.FromRgb(24, 58, 92), Color.FromRgb(181, 212, 244)),
        "dmx" => (Color.FromRgb(70, 42, 92), Color.FromRgb(221, 194, 240)),
        "effect" => (Color.FromRgb(15, 74, 58), Color.FromRgb(159, 225, 203)),
        "trajectory" => (Color.FromRgb(92, 58, 16), Color.FromRgb(246, 207, 142)),
        "dynfx" => (Color.FromRgb(62, 30, 92), Color.FromRgb(217, 184, 247)),
        "pixelmap" => (Color.FromRgb(14, 69, 74), Color.FromRgb(158, 236, 242)),
        "module" => (Color.FromRgb(90, 58, 20), Color.FromRgb(250, 199, 117)),
        "audio-stop" or "audio-volume" or "silence" => (Color.FromRgb(92, 30, 70), Color.FromRgb(244, 181, 227)),
        "goto" => (Color.FromRgb(18, 68, 76), Color.FromRgb(159, 230, 240)),
        "parallel" or "parallel-end" => (Color.FromRgb(28, 60, 92), Color.FromRgb(168, 212, 255)),
        "togglepause" => (Color.FromRgb(76, 58, 18), Color.FromRgb(240, 216, 159)),
        "waitkey" => (Color.FromRgb(20, 58, 20), Color.FromRgb(166, 230, 166)),
        "wait" => (Color.FromRgb(20, 46, 58), Color.FromRgb(166, 216, 230)),
        "waitline" => (Color.FromRgb(20, 58, 48), Color.FromRgb(166, 230, 210)),
        "monitor" => (Color.FromRgb(42, 42, 92), Color.FromRgb(196, 196, 244)),          // texte aux moniteurs
        "robot" => (Color.FromRgb(92, 42, 42), Color.FromRgb(244, 196, 196)),            // une séquence d'un robot
        "masque" => (Color.FromRgb(74, 42, 92), Color.FromRgb(228, 196, 244)),           // masque
        "plug" => (Color.FromRgb(42, 74, 42), Color.FromRgb(200, 240, 200)),
        "blackout" => (Color.FromRgb(10, 10, 12), Color.FromRgb(200, 200, 210)),
        _ => (Color.FromRgb(60, 52, 100), Color.FromRgb(206, 203, 246)),
    };

    /// <summary>
    /// Short text shown in the block; unknown types fall back to Ref, then Command, then the type
    /// name.
    /// </summary>
    public string Label(TimelineItem it) => it.Type switch
    {
        "audio-stop" => "■ Stop son" + (it.StopTracks is { Count: > 0 } t
                            ? " (" + string.Join(", ", t) + ")" : DorviVex.Core.Loc.T(" (toutes)")),
        "audio-volume" => (it.VolumeLeft != it.VolumeRight
            ? DorviVex.Core.Loc.T("♪ Niveau G {0:0} % D {1:0} %", (it.VolumeLeft ?? 1) * 100, (it.VolumeRight ?? 1) * 100)
            : DorviVex.Core.Loc.T("♪ Niveau {0:0} %", (it.VolumeLeft ?? 1) * 100))
          + (it.MasterFade ? DorviVex.Core.Loc.T(" · fondu master") : ""),
        "dmx" => "▦ " + (it.Ref ?? "streaming DMX"),
        "trajectory" => "↝ " + (it.Ref ?? "trajectoire"),
        "dynfx" => it.Fx is { } fx ? DynFxWindow.Describe(fx) : "∿",
        "pixelmap" => it.Pix is { } pix ? PixelMapWindow.Describe(pix) : "⣿",
        "goto" => "→ " + StepName(it.Ref),
        "parallel" => DorviVex.Core.Loc.T("⇉ Parallèle : ") + StepName(it.Ref)
                      + (it.Value is > 0 ? DorviVex.Core.Loc.T(" — fondu {0:0.#} s", it.Value) : ""),
        "parallel-end" => DorviVex.Core.Loc.T("⇥ Fin parallèle : ") + (string.IsNullOrEmpty(it.Ref) ? DorviVex.Core.Loc.T("cette séquence") : StepName(it.Ref))
                          + (it.Value is > 0 ? DorviVex.Core.Loc.T(" — fondu {0:0.#} s", it.Value) : ""),
        "togglepause" => "⏸ Pause",
        "blackout" => DorviVex.Core.Loc.T("⚫ Noir"),
        "silence" => "🔇 Silence" + (it.Duration is { } sd and > 0 ? DorviVex.Core.Loc.T(" — fondu {0:0.#} s", sd) : ""),
        "wait" => "⏳ " + WaitSchedule.Describe(it.Command, it.Param, it.Value ?? 0, it.Days),
        "waitline" => MacPlatform.WaitLineLabel(it),
        "waitkey" => DorviVex.Core.Loc.T("⌨ Attendre « ") + Conduct.KeyLabel(it.Ref) + " »" + (string.IsNullOrEmpty(it.Command) ? "" : " — " + FirstLine(it.Command, 32)),
        "monitor" => "🖵 " + (string.IsNullOrWhiteSpace(it.Command) ? "(effacer)" : FirstLine(it.Command, 28))
                     + (it.Monitors is { Count: > 0 } mm ? " → " + string.Join(", ", mm) : DorviVex.Core.Loc.T(" → (aucun)")),
        "robot" => "🤖 " + (it.Ref ?? "?") + " : " + RobotCatalog.Describe(it.Command, it.Param, it.Value)
                   + (it.Mask is { Length: > 0 } mk ? " + 🎭 " + mk : "") + (it.Pa ? " + sono" : ""),
        "masque" => "🎭 " + (it.Ref ?? "?") + " : " + MaskCatalog.Describe(it.Command, it.Param, it.Value),
        "plug" => "🔌 " + (it.Ref ?? "?") + " : " + PlugHub.Describe(it.Command),
        "media" => (it.Ref ?? DorviVex.Core.Loc.T("média")) + (IpSlotFor(it) is { } slot ? " · slot " + slot
                                             : it.Screen is { Length: > 0 } s ? " → " + s : ""),
        _ => it.Ref ?? it.Command ?? it.Type,
    };

    /// <summary>Infobulle d'un bloc : type, chronologie, sortie — le détail qui dépasse l'étiquette.</summary>
    public string Tip(TimelineItem item)
    {
        // Each type gets its own detail line; other types list start, duration, media offset and
        // fades.
        string tip = item.Type == "wait" ? "⏳ " + WaitSchedule.Describe(item.Command, item.Param, item.Value ?? 0, item.Days)
                           + DorviVex.Core.Loc.T("\nLe spectacle reprend tout seul à l'échéance ; GO passe outre.")
                           + DorviVex.Core.Loc.T("\ndépart {0:0.0} s", item.Start)
                   : item.Type == "waitline" ? MacPlatform.WaitLineTip(item)
                   : item.Type == "waitkey" ? DorviVex.Core.Loc.T("⌨ Attendre la touche « {0} »", Conduct.KeyLabel(item.Ref)) + (string.IsNullOrEmpty(item.Command) ? "" : "\nMessage : " + item.Command) + DorviVex.Core.Loc.T("\ndépart {0:0.0} s", item.Start)
                   : item.Type == "audio-volume" ? DorviVex.Core.Loc.T("{0} · départ {1:0.0} s · durée {2} s", Label(item), item.Start, (item.Duration ?? 0).ToString("0.0")) + (item.MasterFade ? DorviVex.Core.Loc.T(" · le niveau suit le fondu du master (crossfade)") : DorviVex.Core.Loc.T(" (chevauchement = fondu)"))
                   : item.Type == "audio-stop" ? DorviVex.Core.Loc.T("{0} · départ {1:0.0} s · durée {2} s", Label(item), item.Start, (item.Duration ?? 0).ToString("0.0"))
                   : DorviVex.Core.Loc.T("{0} · départ {1:0.0} s · durée {2} s", item.Type, item.Start, (item.Duration ?? 0).ToString("0.0"))
                                              + (item.MediaOffset is > 0 ? DorviVex.Core.Loc.T(" · lu à partir de {0:0.0} s", item.MediaOffset) : "")
                                              + (item.FadeIn is > 0 ? DorviVex.Core.Loc.T(" · fondu ⇗ {0:0.0} s", item.FadeIn) : "")
                                              + (item.FadeOut is > 0 ? DorviVex.Core.Loc.T(" · fondu ⇘ {0:0.0} s", item.FadeOut) : "");
        // A broken block gets a reason for media, trajectories and effects; other broken types add
        // nothing.
        if (IsBroken(item)) tip += (item.Type is "media" or "dmx" ? DorviVex.Core.Loc.T(" · MÉDIA INTROUVABLE dans le dossier médias du show")
                                  : item.Type == "trajectory" ? DorviVex.Core.Loc.T(" · TRAJECTOIRE INTROUVABLE (data\\trajectoires)")
                                  : item.Type == "effect" ? DorviVex.Core.Loc.T(" · EFFET INTROUVABLE dans la bibliothèque")
                                  : "");
        return tip;
    }

    /// <summary>
    /// Steps are shown 1-based with their label; an unknown id gives a localised placeholder.
    /// </summary>
    string StepName(string? id) => session?.StepIndexOf(id) is { } i
                                        ? $"{i + 1}. {session!.StepLabel(i)}" : DorviVex.Core.Loc.T("scène ? (introuvable)");

    /// <summary>Slot IP d'un bloc-média : le fichier du bloc cherché parmi les slots de l'écran
    /// IP de même nom.</summary>
    string? IpSlotFor(TimelineItem item)
    {
        // Only media blocks with both a file and a screen name can have a slot.
        if (session is null || item.Type != "media" || string.IsNullOrEmpty(item.Ref)
            || string.IsNullOrEmpty(item.Screen)) return null;
        // The screen is looked up by name among "ip" screens, ignoring case.
        var d = session.Patch.Venue.Screens.FirstOrDefault(s =>
            s.Kind.Equals("ip", StringComparison.OrdinalIgnoreCase)
            && s.Name.Equals(item.Screen, StringComparison.OrdinalIgnoreCase));
        // Returns the slot whose file matches the block's file, ignoring case, or null.
        return d?.Slots.FirstOrDefault(s => string.Equals(s.File, item.Ref, StringComparison.OrdinalIgnoreCase))?.Slot;
    }

    /// <summary>Première ligne d'un texte, coupée à max caractères (suivie de « … »).</summary>
    public static string FirstLine(string s, int max)
    {
        // Null or empty text gives an empty line.
        if (string.IsNullOrEmpty(s)) return "";
        string line = s.Split('\n')[0].Trim();
        // A line of 21 characters with max 7 keeps its first 7, trims trailing spaces and adds
        // "…".
        return line.Length <= max ? line : line[..max].TrimEnd() + "…";
    }

    // ------------------------------------------------------ interactions

    (int track, int item, Rect r)? HitBlock(Point p)
    {
        // Rows outside the point's y are skipped before testing any block.
        if (Current is not { } s) return null;
        foreach (var row in Rows())
        {
            if (p.Y < row.Y || p.Y >= row.Y + row.H) continue;
            var items = s.Tracks[row.Index].Items;
            // Scanned from last to first, so the block drawn on top wins where blocks overlap.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var r = BlockRect(items[i], row);
                if (r.Contains(p)) return (row.Index, i, r);
            }
        }
        return null;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Any press closes an open tooltip and stops a pending one.
        CloseTip();                                  // un appui ferme l'infobulle
        var pp = e.GetCurrentPoint(this);
        var p = pp.Position;
        // On macOS, Ctrl + left click counts as a right click.
        bool rightClick = pp.Properties.IsRightButtonPressed
            || OperatingSystem.IsMacOS() && pp.Properties.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // Middle and other buttons are ignored.
        if (!rightClick && !pp.Properties.IsLeftButtonPressed) return;
        var s = Current;
        if (s is null) return;

        // A left click on the ruler right of X0 requests a seek at that time, never before zero;
        // the ruler press is always consumed.
        if (p.Y < RulerH)
        {
            if (!rightClick && p.X >= X0) SeekRequested?.Invoke(Math.Max(0, (p.X - X0) / pxPerSec));
            e.Handled = true;
            return;
        }

        // A click in the name column makes that track current; a click below the last row does
        // nothing.
        if (p.X < X0)                                    // nom de piste : piste courante ;
        {                                                // clic droit (ou Ctrl+clic sur Mac) = menu (renommer/supprimer)
            int r = RowAt(p.Y);
            if (r < 0) return;
            if (rightClick) TrackMenuRequested?.Invoke(r, p);
            else
            {
                CurrentTrack = s.Tracks[r].Name;
                CurrentTrackChanged?.Invoke();
                InvalidateVisual();
                // On touch, a hold over the name opens the track menu, since there is no right
                // click.
                if (e.Pointer.Type == PointerType.Touch)         // clic long = menu
                    ArmHold(p, () => TrackMenuRequested?.Invoke(r, p));
            }
            e.Handled = true;
            return;
        }

        var hit = HitBlock(p);
        // A click on empty space clears the selection and still raises SelectionChanged.
        Selected = hit is { } h ? (h.track, h.item) : null;
        SelectionChanged?.Invoke();
        InvalidateVisual();
        // Without a block under the pointer the press is left unhandled, so a parent can react.
        if (hit is not { } hh || SelectedItem is not { } it) return;
        e.Handled = true;

        if (rightClick)
        {
            BlockMenuRequested?.Invoke(it, p);
            return;
        }
        // A double click opens the editor and starts no gesture.
        if (e.ClickCount >= 2) { BlockDoubleClicked?.Invoke(it); return; }

        // Within HandleW of the right edge of a non-instant block, the press starts a resize;
        // anywhere else on the block, a move.
        gesture = !IsInstant(it) && p.X >= hh.r.Right - HandleW ? Gesture.Resize : Gesture.Move;
        gItem = it; gTrack = hh.track; grabX = p.X;
        // A missing duration counts as 5 s, as in BlockRect.
        start0 = it.Start; dur0 = it.Duration ?? 5;
        gMoved = false;
        overRow = hh.track;
        // Capture keeps move and release events coming while the pointer leaves the control.
        e.Pointer.Capture(this);
        if (e.Pointer.Type == PointerType.Touch)                 // maintien → menu
        {
            // le maintien annule le geste avant d'ouvrir le menu (sinon le résidu d'un
            // maintien déplacerait le bloc)
            e.PreventGestureRecognition();
            // The hold first cancels the gesture, restoring start and duration, then opens the
            // menu.
            ArmHold(p, () =>
            {
                CancelGesture(e.Pointer);
                BlockMenuRequested?.Invoke(it, p);
            });
        }
    }

    void ArmHold(Point at, Action held)
    {
        // armedAt marks a pending hold; any movement beyond TravelPx or a release clears it before
        // the timer fires.
        armedAt = at;
        // Only one hold timer runs at a time; arming again stops the previous one.
        holdTimer?.Stop();
        holdTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(550) };
        holdTimer.Tick += (_, _) =>
        {
            holdTimer?.Stop();
            // The action runs only if the hold is still armed, and only once.
            if (armedAt is not null) { armedAt = null; held(); }
        };
        holdTimer.Start();
    }

    /// <summary>Le doigt a bougé : ce n'est pas un maintien.</summary>
    void Disarm() { armedAt = null; holdTimer?.Stop(); }

    /// <summary>Annule le geste en cours : le bloc retrouve son départ et sa durée.</summary>
    void CancelGesture(IPointer? pointer)
    {
        Disarm();
        // The gesture has already changed the live item, so its original values are written back.
        if (gItem is { } g && gesture != Gesture.None)   // le drag a muté item.Start du vif : on remet
        {
            g.Start = start0; if (gesture == Gesture.Resize) g.Duration = dur0;
        }
        gesture = Gesture.None; gItem = null; snapGuide = null; overRow = -1; gMoved = false;
        // Releasing capture may raise OnPointerCaptureLost, but the gesture is already None by
        // then, so nothing is committed.
        pointer?.Capture(null);
        Refresh();                                    // purge le cache des blocs cassés
    }

    /// <summary>Au doigt : pincer = zoom, ancré sous les doigts.</summary>
    void EnableTouch()
    {
        // Only touch mode gets pinch recognition.
        GestureRecognizers.Add(new PinchGestureRecognizer());
        AddHandler(Gestures.PinchEvent, (_, e) =>
        {
            // On the first pinch event the base zoom is recorded and any block gesture is
            // cancelled.
            if (pinchFrom <= 0) { pinchFrom = pxPerSec; CancelGesture(null); }
            // The factor is taken against the current zoom so the result equals base × scale:
            // starting at 20 px/s, scale 1.5 gives 30 px/s.
            ZoomAt(pinchFrom * e.Scale / pxPerSec, e.ScaleOrigin.X);   // bloc sous l'ancre : sous l'ancre
            e.Handled = true;
        });
        AddHandler(Gestures.PinchEndedEvent, (_, _) => pinchFrom = 0);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        // Small movements of a held touch are ignored entirely, so the block does not shift before
        // the hold fires.
        if (armedAt is { } a)   // le doigt a bougé : c'est un geste, pas un maintien
        {
            if (Math.Abs(p.X - a.X) < TravelPx && Math.Abs(p.Y - a.Y) < TravelPx) return;
            Disarm();
        }
        if (gesture == Gesture.Resize && gItem is { } rz)
        {
            // Duration follows the pointer in 0.1 s steps, at least 0.1 s: dur0 5 dragged 30 px at
            // 20 px/s gives 6.5 s. Resizing does not snap.
            double dur = Math.Max(0.1, Math.Round((dur0 + (p.X - grabX) / pxPerSec) * 10) / 10);
            // Layout is invalidated only when the rounded duration actually changes.
            if (Math.Abs(dur - (rz.Duration ?? 0)) > 1e-9)
            {
                rz.Duration = dur; gMoved = true;
                // The axis may need to grow with the block.
                InvalidateMeasure();                // la piste s'allonge avec le bloc
            }
            InvalidateVisual();
            return;
        }
        if (gesture == Gesture.Move && gItem is { } mv)
        {
            // The start follows the pointer in 0.1 s steps, never below zero, then snaps to other
            // blocks.
            double start = Math.Max(0, Math.Round((start0 + (p.X - grabX) / pxPerSec) * 10) / 10);
            double snapped = SnapTime(start, mv, mv.Duration ?? 5);
            // The live item's Start is updated while dragging; the track change waits for release.
            if (Math.Abs(snapped - mv.Start) > 1e-9) { mv.Start = snapped; gMoved = true; InvalidateMeasure(); }
            // Row under the pointer, used for the ghost and on release.
            overRow = RowAt(p.Y);
            InvalidateVisual();
            return;
        }
        // survol, sans bouton : le bord droit d'un bloc montre le curseur de durée, sinon la
        // main ; l'infobulle suit après un court délai
        if (e.Pointer.Type == PointerType.Touch) return;          // pas de survol au doigt
        string? tip = null;
        Cursor? cursor = null;
        if (Current is { } s)
        {
            // Each area has its own cursor and tip: ruler, name column, block.
            if (p.Y < RulerH) { if (p.X >= X0) { cursor = HandCursor; tip = DorviVex.Core.Loc.T("Clic = positionner la ligne d'exécution"); } }
            else if (p.X < X0) { if (RowAt(p.Y) >= 0) { cursor = HandCursor; tip = DorviVex.Core.Loc.T("Clic = piste courante (reçoit les nouveaux blocs) · clic droit = renommer / supprimer"); } }
            else if (HitBlock(p) is (int t, int i, Rect hr))
            {
                var it = s.Tracks[t].Items[i];
                // The resize cursor shows over the same HandleW zone that starts a resize on
                // press.
                if (!IsInstant(it) && p.X >= hr.Right - HandleW) cursor = SizeCursor;
                tip = Tip(it);
            }
        }
        // Cursor is reassigned only when it changes.
        if (!ReferenceEquals(Cursor, cursor)) Cursor = cursor;
        // A new tip closes the old one and restarts the delay; leaving all targets clears the
        // pending tip.
        if (tip != hoverTip) { hoverTip = tip; CloseTip(); if (tip is not null) tipTimer.Start(); }
    }

    /// <summary>
    /// Delay before a hover tooltip opens.
    /// </summary>
    readonly DispatcherTimer tipTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    void CloseTip()
    {
        tipTimer.Stop();
        // Tip and open state are cleared only if a tip was actually shown.
        if (shownTip is null) return;
        shownTip = null; ToolTip.SetIsOpen(this, false); ToolTip.SetTip(this, null);
    }
    protected override void OnPointerExited(PointerEventArgs e)
    {
        // Leaving the control drops both pending and shown tooltips.
        base.OnPointerExited(e); hoverTip = null; CloseTip();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release always disarms a pending hold, even without a gesture.
        Disarm();
        if (gesture == Gesture.None) return;
        // A release commits the gesture; the capture is released after.
        EndGesture();
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture commits the gesture like a release rather than restoring it.
        if (gesture != Gesture.None) EndGesture();
    }

    void EndGesture()
    {
        // Item and gesture are copied before the fields are cleared.
        var moving = gItem;
        var g = gesture;
        // Gesture fields are cleared first so redraws and re-entrant events see no gesture.
        gesture = Gesture.None; gItem = null; snapGuide = null;
        // A move changes track only when released over a valid row other than the original.
        if (g == Gesture.Move && moving is not null && Current is { } s
            && overRow >= 0 && overRow != gTrack && overRow < s.Tracks.Count)
        {
            // The item goes to the end of the target track's list and keeps its new start.
            s.Tracks[gTrack].Items.Remove(moving);
            s.Tracks[overRow].Items.Add(moving);
            // A track change counts as a move even if the start did not change.
            gMoved = true;
        }
        overRow = -1;
        // gMoved is reset before the events run, so a handler starts from a clean state.
        bool moved = gMoved;
        gMoved = false;
        if (moved && moving is not null)
        {
            // Reselecting by reference updates the indexes, which changed if the item switched
            // tracks.
            SelectItem(moving);
            Moved?.Invoke();
        }
        // Refresh also runs when nothing moved, clearing the guide and ghost.
        Refresh();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        var p = e.GetPosition(this);
        // ⌘ ou Ctrl + molette : zoom sous le curseur, partout ; sur la règle du temps, la
        // molette seule zoome aussi. Ailleurs, la molette simple garde son défilement.
        bool zoom = e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool onRuler = p.Y >= 0 && p.Y <= RulerH;
        // Other wheel events, and ones with no vertical delta, go to the base class for normal
        // scrolling.
        if ((!zoom && !onRuler) || Math.Abs(e.Delta.Y) < 1e-6)
        {
            base.OnPointerWheelChanged(e);
            return;
        }
        // Each wheel step multiplies the zoom by 1.25, with the delta clamped to ±3, so at most
        // ×1.953 per event, anchored at the pointer.
        ZoomAt(Math.Pow(1.25, Math.Clamp(e.Delta.Y, -3, 3)), p.X);
        e.Handled = true;
    }

    void OnDragOver(object? sender, DragEventArgs e)
    {
        // Unknown payloads, or no step shown, refuse the drop.
        if (TimelineDrag.From(e) is not { } drag || Current is not { } s)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }
        var p = e.GetPosition(this);
        // With no track, the row is -1 and only the empty frame under the ruler accepts a drop.
        int row = s.Tracks.Count == 0 ? -1 : RowAt(p.Y);
        // The name column, the ruler, and the space outside any row refuse the drop and clear its
        // ghost.
        if (p.X < X0 || p.Y < RulerH || (row < 0 && !(s.Tracks.Count == 0 && p.Y < RulerH + SingleH + RowGap)))
        {
            e.DragEffects = DragDropEffects.None;
            dropGhost = null; snapGuide = null; InvalidateVisual();
            return;
        }
        // The drop start is rounded to 0.1 s, never below zero, then snapped against all blocks
        // with no block to exclude.
        double start = SnapTime(Math.Max(0, Math.Round((p.X - X0) / pxPerSec * 10) / 10), null, null);
        // The ghost holds row, start and label, so OnDrop uses the place shown rather than
        // recomputing it.
        dropGhost = (row, start, drag.Label);
        // Copy signals that the source is kept; the host decides what is created.
        e.DragEffects = DragDropEffects.Copy;
        InvalidateVisual();
    }

    void OnDrop(object? sender, DragEventArgs e)
    {
        // The ghost is read before being cleared, so the drop goes where the ghost was drawn.
        var ghost = dropGhost;
        dropGhost = null; snapGuide = null;
        InvalidateVisual();
        // Without a ghost, for example after a refused drag over, the drop is ignored.
        if (ghost is not { } g || TimelineDrag.From(e) is not { } drag) return;
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
        DropRequested?.Invoke(drag, g.row, g.start);
    }
}
