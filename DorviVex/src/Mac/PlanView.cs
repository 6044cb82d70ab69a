/*
 * Draws a top-down venue plan in an Avalonia control and turns pointer gestures into selection,
 * aim, move, orient and zone edits. Render maps room units to pixels with one scale and two
 * offsets and stores them in fields. Every hit test and drag (FixtureAt, ToStage, SelectFrom, zone
 * and move) reuses those stored values, so gestures only work after at least one render with a
 * session. A gesture runs press, move, then release or capture loss: the press branch is chosen by
 * Mode, and later steps by whichever of aiming, Zone.Active, moving or dragFrom is open. Results
 * leave the control as events, and Repaint both invalidates the control and raises SharedChanged
 * for a mirrored view.
 */
using System.Diagnostics;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace DorviVex.Mac;

/// <summary>
/// The venue / fixture plan, drawn like ppShow's 3D view but flattened: UP = upstage, DOWN = toward the
/// audience, LEFT/RIGHT = cour/jardin (plan view from above). Fixtures glow with their actual colour over the
/// stage, beams flood along their aim down to where they'd hit, intensity follows shutter/dimmer. Tools: pick a
/// fixture to select (shift/cmd/ctrl adds), rubber-band to lasso, aim (click the aim point → pan/tilt solved),
/// zone (orange quad), move a fixture, orient — all into the session's Venue.
/// </summary>
public sealed class PlanView : Control
{
    /// <summary>
    /// None and Select both start a rubber band on press. On release, Select always goes through
    /// SelectFrom, while None toggles the fixture under a click of under 5 px and band-selects
    /// otherwise.
    /// </summary>
    public enum Tool { None, Aim, Zone, Move, Select, Orient }

    /// <summary>
    /// Null until SetSession is called. Render, Refresh and every pointer-press path return early
    /// while it is null.
    /// </summary>
    private ShowSession? session;
    /// <summary>
    /// Buffer passed back to session.CopyFrame on each Refresh and read by Readout.Build during
    /// Render; it is dropped when the session changes.
    /// </summary>
    private byte[][]? frame;
    private Tool mode;
    private PatchedFixture? moving;
    private bool addToSelection;
    /// <summary>
    /// ox, oy and planScale are written only by Render (pixel = offset + room unit × planScale).
    /// Hit tests divide by planScale and return nothing while it is still 0.
    /// </summary>
    private double ox;
    private double oy;
    private double planScale;
    /// <summary>
    /// Rubber-band corners in control pixels: both are set on a Select/None press, dragTo follows
    /// the pointer, and both are cleared on release or capture loss.
    /// </summary>
    private Point? dragFrom;
    private Point? dragTo;
    /// <summary>
    /// Newest aim point not yet sent. Each move overwrites it, so a flush only ever sends the
    /// latest point.
    /// </summary>
    private (double x, double y, double? h)? aimPending;
    /// <summary>
    /// Environment.TickCount64 at the last flush. It starts at 0, so the first aim move is sent at
    /// once.
    /// </summary>
    private long aimLast;
    /// <summary>
    /// True from an Aim-mode press until its release; it routes pointer moves to AimMove.
    /// </summary>
    private bool aiming;

    /// <summary>Body orientation just set (room metres from the plan origin): heading + optional lean.</summary>
    public event Action<double, double>? OrientRequested;

    /// <summary>The active tool. Leaving Zone drops the edit in progress; any switch drops a pending aim.</summary>
    public Tool Mode
    {
        get => mode;
        set
        {
            if (mode == value) return;
            var was = mode;
            mode = value;
            // Only leaving Zone drops an unfinished zone, and listeners hear of it through
            // ZoneChanged.
            if (was == Tool.Zone && Zone.Zone != null) { Zone.Cancel(); ZoneChanged?.Invoke(); }
            // A pending aim point is discarded here rather than flushed, whatever tool was active.
            aimPending = null; aiming = false;
            Repaint();
            ModeChanged?.Invoke();
        }
    }
    public event Action? ModeChanged;
    /// <summary>Aim: (x, y) in stage coords from the plan room — the VM solves pan/tilt per fixture
    /// and writes the Position parameter.</summary>
    public event Action<double, double>? AimRequested;
    /// <summary>Aim-point pick with an explicit height (metres, up from the floor): same plan coords as
    /// <see cref="AimRequested"/> plus Z. Fired instead of <see cref="AimRequested"/> when a height is given
    /// and someone listens.</summary>
    public event Action<double, double, double>? AimPointRequested;
    /// <summary>Zone: normalised (x0, x1, y0, y1) box around the finished zone. Fires on release.</summary>
    public event Action<double, double, double, double>? ZoneRequested;
    /// <summary>Rich edit-zone result: the zone itself. <c>live</c> marks a mid-drag update (throttled),
    /// false the committed edit.</summary>
    public event Action<ZoneField, bool>? ZoneFieldRequested;
    /// <summary>
    /// Raised once when a Move drag is released, not on each step of the drag.
    /// </summary>
    public event Action? FixtureMoved;
    /// <summary>
    /// Raised by SelectionDone after every selection change, including ones pushed in through
    /// SetSelection.
    /// </summary>
    public event Action? SelectionChanged;
    /// <summary>The Select tool's menu fired its "select all" (delegate set: remote ownership applies).</summary>
    public event Action? SelectAllRequested;
    /// <summary>The Select tool's menu fired its "select none".</summary>
    public event Action? SelectNoneRequested;
    /// <summary>The Select tool's menu fired "add/remove this group" (group, add).</summary>
    public event Action<string, bool>? SelectGroupRequested;
    /// <summary>
    /// Raised on every zone step, live or committed, and whenever a zone is cancelled or replaced.
    /// </summary>
    public event Action? ZoneChanged;
    /// <summary>Raised with every repaint request, so the VM can mirror shared view settings onto the twin view.</summary>
    public event Action? SharedChanged;

    /// <summary>Simulation on/off. Off = no readout loaded, no projection, no per-frame costs (the DMX output
    /// is untouched — the core renders writes regardless).</summary>
    public bool RenderOn
    {
        get => renderOn;
        // When off, Refresh returns early, Render draws only the off notice, and pointer presses
        // are ignored.
        set { if (renderOn == value) return; renderOn = value; Repaint(); }
    }
    /// <summary>The venue's plan image behind the room outline.</summary>
    public bool ShowPlanImage
    {
        get => showPlanImage;
        // Repaints even when the value is unchanged.
        set { showPlanImage = value; Repaint(); }
    }
    /// <summary>The render's brightness scale (SimReadout.ExposureLux, ppShow's lux slider): the DMX values are
    /// untouched, only the drawn brightness is multiplied.</summary>
    public double ExposureLux
    {
        get => Readout.ExposureLux;
        // The value lives on Readout, so anything reading Readout.ExposureLux sees the same scale.
        set { Readout.ExposureLux = value; Repaint(); }
    }

    /// <summary>Fixture ids the Select tool has picked (shared down to the fixture panel, which dims/brightens clicked rows).</summary>
    public HashSet<string> Selection { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>What's drawn: a READOUT of the frame, not hardware output — DMX keeps the last applied level.</summary>
    public SimReadout Readout { get; } = new();
    /// <summary>
    /// Editor state for the zone: the current ZoneField, the handle being dragged (Active), and the
    /// Begin/Update/End gesture steps.
    /// </summary>
    public SimZone Zone { get; } = new();
    public SimStats Stats { get; } = new();   // the live debugger dropdown's data (sampled per draw, shared across views)

    private bool renderOn = true;
    private bool showPlanImage = true;
    /// <summary>
    /// Compares each copied frame against the previous one so Refresh can skip redraws when nothing
    /// changed.
    /// </summary>
    private readonly SimReadout.FrameWatch watch = new();
    /// <summary>
    /// Starts at -1, so even with no Screens (state 0) the first Refresh counts as a change.
    /// </summary>
    private long shownScreens = -1;

    public PlanView()
    {
        // Beams, pools and zone handles can land outside the room rectangle; clipping keeps them
        // inside the control.
        ClipToBounds = true;
        // Opening the menu is posted to the dispatcher, and e.Handled and session are re-checked
        // when the post runs. A handler that marks the request handled in the meantime, or a
        // session closed before then, suppresses the menu.
        ContextRequested += (_, e) =>
        {
            if (session is null) return;
            Dispatcher.UIThread.Post(() =>
            {
                if (e.Handled || session is null) return;
                // Remote owns the menu when installed: it builds the ONE shared, EditContext-driven one
                // (Select all/none/groups from the client's live sets) and renders it from its own state.
                var menu = SelectionMenu is not null ? SelectionMenu() : BuildSelectionMenu();
                if (menu is not null) menu.Open(this);
            });
        };
    }

    /// <summary>Delegate set: remote ownership's EditContext menu (client sets as menu state; same emojis).</summary>
    public Func<ContextMenu>? SelectionMenu;

    public void SetSession(ShowSession? s)
    {
        // Resets everything tied to the old show: the frame buffer, the selection, the readout
        // state and any zone in progress. The zone reset raises ZoneChanged so listeners drop it
        // too.
        session = s;
        frame = null;
        Selection.Clear();
        Readout.Reset();
        if (Zone.Zone != null) { Zone.Cancel(); ZoneChanged?.Invoke(); }
        Repaint();
    }

    /// <summary>Pull the session's current frame and redraw only when something visible changed: the frame,
    /// a strobe or slewing fixture, or the screens' plan state.</summary>
    public void Refresh()
    {
        if (session is null || !renderOn) return;
        // The old buffer goes in and is replaced by whatever CopyFrame returns.
        frame = session.CopyFrame(frame);
        bool changed = watch.Changed(frame);
        long screens = Screens?.PlanState() ?? 0;
        // A strobing or slewing fixture changes on screen even while the frame stays identical, so
        // either one forces a redraw.
        if (!changed && !Readout.HasStrobe && !Readout.Slewing && screens == shownScreens) return;
        shownScreens = screens;
        // Uses InvalidateVisual rather than Repaint, so per-frame redraws do not raise
        // SharedChanged.
        InvalidateVisual();
    }

    /// <summary>Re-draw without touching the session, selection or zone.</summary>
    public void SetSessionKeepSelection()
    {
        Repaint();
    }

    /// <summary>Replace the selection from outside the plan (a fixture-row click: plain = that one fixture,
    /// modifier = toggle). Same ids the plan's own drag-select produces, so the two selection surfaces stay one.</summary>
    public void SetSelection(IEnumerable<string> ids)
    {
        // Clears and re-adds. Because the set ignores case, ids that differ only in case collapse
        // into one.
        Selection.Clear();
        foreach (var id in ids) Selection.Add(id);
        SelectionDone();
    }

    /// <summary>Select-all over the plan's visible fixtures. While remotely controlled this routes through the
    /// server's selection commands, so every member's selection follows.</summary>
    public void RequestSelectAll()
    {
        // When a subscriber exists it takes over completely and the local Selection is not touched
        // here.
        if (SelectAllRequested is not null) SelectAllRequested();   // remote server-mirror
        else SetSelection(VisibleFixtures().Select(f => f.Id));
    }

    public void RequestSelectNone()
    {
        if (SelectNoneRequested is not null) SelectNoneRequested();
        else SetSelection(Array.Empty<string>());
    }

    /// <summary>
    /// Select every fixture in a group (clears nothing when <paramref name="add"/>, removes when not) — the
    /// Select tool's group menu command: the group's fixtures join the selection.
    /// </summary>
    public void RequestSelectGroup(string group, bool add)
    {
        // With a subscriber the local set is left alone. Otherwise the group is looked up
        // case-insensitively and the first match wins. An unknown group or a missing session
        // returns before SelectionDone, so no event fires.
        if (SelectGroupRequested is not null) { SelectGroupRequested(group, add); return; }
        var g = session?.Patch.Venue.Groups.FirstOrDefault(fg => fg.Name.Equals(group, StringComparison.OrdinalIgnoreCase));
        if (g is null) return;
        foreach (var f in g.Fixtures)
            if (add) Selection.Add(f); else Selection.Remove(f);
        SelectionDone();
    }

    /// <summary>The plan's right-click menu: Tout sélectionner / Ne rien sélectionner on top, then one
    /// "＋ <group>" / "－ <group>" pair per fixture group (real venue data). Shared by the 2D and 3D plans —
    /// built fresh per open, so groups added mid-show show up.</summary>
    public ContextMenu BuildSelectionMenu()
    {
        // Builds one menu entry whose click runs the given action.
        MenuItem Item(string header, Action act)
        {
            var m = new MenuItem { Header = header };
            m.Click += (_, _) => act();
            return m;
        }
        var items = new List<Control>
        {
            Item(Loc.T("Tout sélectionner"), RequestSelectAll),
            Item(Loc.T("Ne rien sélectionner"), RequestSelectNone),
        };
        var venue = session?.Patch.Venue;
        // Group entries appear only when the venue has at least one group.
        if (venue is { Groups.Count: > 0 })
        {
            items.Add(new Separator());
            foreach (var g in venue.Groups)
            {
                // Each lambda captures this iteration's name, so every entry acts on its own
                // group.
                var name = g.Name;
                items.Add(Item(Loc.T("＋ sélectionner {0}", name), () => RequestSelectGroup(name, true)));
                items.Add(Item(Loc.T("－ désélectionner {0}", name), () => RequestSelectGroup(name, false)));
            }
        }
        // The import entry appears only while ImportLyrescal is set.
        if (ImportLyrescal is { } import)
        {
            items.Add(new Separator());
            items.Add(Item(Loc.T("Importer la calibration ppshow (lyrescal.ini)…"), import));
        }
        return new ContextMenu { ItemsSource = items };
    }

    /// <summary>Remote ownership's "import the rig calibration" entry; null when unowned.</summary>
    public Action? ImportLyrescal;

    /// <summary>Aim point under pointer-drag: posted at most every 40 ms while the button is held (and flushed
    /// on release), so dragging streams live aim instead of waiting for the gesture to end.</summary>
    public void AimMove(double x, double y, double? h)
    {
        // Example: after a flush at tick 1000, moves at 1020 and 1035 only overwrite aimPending,
        // and a move at 1041 sends the 1041 point. AimEnd then sends whatever is still pending.
        aimPending = (x, y, h);
        if (Environment.TickCount64 - aimLast >= 40) AimFlush();
    }

    public void AimEnd()
    {
        if (aimPending != null) AimFlush();
    }

    private void AimFlush()
    {
        if (aimPending is not { } pending) return;
        var (x, y, h) = pending;
        // aimPending is cleared and aimLast stamped before any event fires, so a handler that
        // calls AimMove again starts a new throttle window.
        aimPending = null;
        aimLast = Environment.TickCount64;
        // A height is used only if AimPointRequested has a subscriber. Otherwise the height is
        // dropped and AimRequested receives just x and y.
        if (h is { } h3)
        {
            if (AimPointRequested != null) { AimPointRequested(x, y, h3); return; }
        }
        AimRequested?.Invoke(x, y);
    }

    /// <summary>Apply a zone edit: repaint and fire ZoneChanged, then hand the zone on — as a ZoneField when
    /// someone listens (live = mid-drag, throttled by SimZone.LiveDue), else on release as the folded,
    /// normalised bounding box.</summary>
    public void ZoneApply(bool live)
    {
        // ZoneChanged and the repaint happen even with no session or an unusable zone; only the
        // hand-off below needs both.
        ZoneChanged?.Invoke();
        Repaint();
        if (session is null || !Zone.Usable || Zone.Zone is not { } z) return;
        // Live steps pass only when SimZone.LiveDue allows them; committed edits are never
        // throttled.
        if (live && !Zone.LiveDue()) return;
        if (ZoneFieldRequested is { } fieldRequested)
        {
            // A clone is handed out, so later drag steps that mutate Zone.Zone do not change what
            // a listener already holds.
            fieldRequested(z.Clone(), live);
            return;
        }
        if (live || ZoneRequested is null) return;   // bbox path is release-only
        var room = SimRoom.Of(session.Patch.Venue);
        // Each corner is folded into the room by SimZone.Fold, then mapped with room.ToStage. The
        // min and max of those points, each clamped to 0..1, are passed in the order x0, x1, y0,
        // y1.
        var folded = SimZone.Corners(z).Select(c => SimZone.Fold(room, c.Item1, c.Item2))
                                       .Select(q => room.ToStage(q.Item1, q.Item2)).ToList();
        ZoneRequested(Math.Clamp(folded.Min(p => p.Item1), 0.0, 1.0), Math.Clamp(folded.Max(p => p.Item1), 0.0, 1.0),
                      Math.Clamp(folded.Min(p => p.Item2), 0.0, 1.0), Math.Clamp(folded.Max(p => p.Item2), 0.0, 1.0));
    }

    /// <summary>
    /// Forwards a point to OrientRequested unchanged.
    /// </summary>
    public void RequestOrient(double x, double y) => OrientRequested?.Invoke(x, y);

    /// <summary>Repaint the zone handles and fire ZoneChanged (the shared 2D/3D behaviour), without the zone
    /// MATH of ZoneApply — for matrix sliders/toggles that don't draw or move anything on the plan but do
    /// mean the (possibly edited) zone gets saved.</summary>
    public void ZoneRedraw()
    {
        ZoneChanged?.Invoke();
        Repaint();
    }

    /// <summary>Adopt a zone as the editor's zone unconditionally (a copy; null clears it) and repaint.</summary>
    public void SetZone(ZoneField? z)
    {
        Zone.Zone = z?.Clone();   // start synced, zero cost until a drag
        ZoneRedraw();
    }

    /// <summary>Toggle the zone-frame drag between Quad and Ellipse: sets the editor's mode and flips the live
    /// ZoneField's Ellipse flag, then re-applies. No live field, nothing to re-apply.</summary>
    public void SetZoneEllipse(bool on)
    {
        // The editor's flag is set even when no zone exists; only an existing zone is changed and
        // re-applied as a committed edit.
        Zone.Ellipse = on;
        if (Zone.Zone is { } z) { z.Ellipse = on; ZoneApply(false); }
    }

    /// <summary>The rubber-band menu's rotation entry: sets the zone's angle in degrees and re-applies; with no
    /// zone on the canvas this is a silent no-op.</summary>
    public void SetZoneAngle(double deg)
    {
        // No zone means no call to SetAngleDegrees and no events.
        if (Zone.Zone is null) return;
        Zone.SetAngleDegrees(deg);
        ZoneApply(false);
    }

    /// <summary>The simulation-off notice. Only the background draws it: the overlay stays clear, so dim
    /// leftovers from before the switch-off don't cling in front of it.</summary>
    public static void DrawOff(DrawingContext ctx, Rect b)
    {
        var txt = Text(Loc.T("Simulation désactivée — le bouton ⏻ la rallume. La sortie DMX continue normalement."),
            size: 12, new SolidColorBrush(Color.FromRgb(0x6e, 0x6e, 0x7a)));
        // The 50 px floor keeps the text laid out on very narrow bounds. It sits 16 px in from
        // each side and is centred within MaxTextWidth.
        txt.MaxTextWidth = Math.Max(50, b.Width - 32);
        txt.TextAlignment = TextAlignment.Center;
        ctx.DrawText(txt, new Point((b.Width - txt.MaxTextWidth) / 2, (b.Height - txt.Height) / 2));
    }

    public override void Render(DrawingContext ctx)
    {
        var b = Bounds;
        // The background is filled first, so every early return below still leaves a cleared black
        // control.
        ctx.FillRectangle(Brushes.Black, new Rect(b.Size));
        if (session is null)
        {
            ctx.DrawText(Text(Loc.T("Ouvrez un show (bouton en haut)."), size: 16, Label), new Point(20, 20));
            return;
        }
        if (!renderOn) { DrawOff(ctx, b); return; }   // hide: nothing below runs — no snapshot, no walk, no content
        var t0 = Stopwatch.StartNew();   // the draw's time goes to the stats
        var venue = session.Patch.Venue;
        var room = SimRoom.Of(venue);
        // Zone mode: a margin of the room's height around the plan for the walls (back, front, jardin, cour).
        double over = mode == Tool.Zone ? room.H : 0;
        // Keeps 12 px on each side. Example: bounds 824×524 and a 20×10 room outside Zone mode
        // give s = min(800/20, 500/10) = 40, ox = (824−800)/2 = 12, oy = (524−400)/2 = 62. In Zone
        // mode with H = 5, the same bounds give s = min(800/30, 500/20) = 25.
        double s = Math.Min((b.Width - 24) / (room.W + 2 * over), (b.Height - 24) / (room.D + 2 * over));
        // s is zero or negative when the bounds are 24 px or less in either direction; the
        // hit-test fields then keep their previous values.
        if (s <= 0) return;
        ox = (b.Width - room.W * s) / 2;
        oy = (b.Height - room.D * s) / 2;
        planScale = s;
        // Maps room units to pixels; it is also passed on to the screens and to DrawZone so
        // everything shares one mapping.
        Point Pt(double x, double y) => new(ox + x * s, oy + y * s);

        if (over > 0)
        {
            var band = over * s;
            double rw = room.W * s, rd = room.D * s;
            Strip(ctx, ox, oy - band, rw, band, Loc.T("mur du fond"));   // BACK wall (upstage)
            Strip(ctx, ox, oy + rd, rw, band, "mur avant");              // FRONT wall (toward the audience)
            Strip(ctx, ox - band, oy, band, rd, "jardin");               // JARDIN (stage left)
            Strip(ctx, ox + rw, oy, band, rd, "cour");                   // COUR (stage right)
        }

        var roomRect = new Rect(Pt(0, 0), Pt(room.W, room.D));
        ctx.DrawRectangle(Room, Edge, roomRect);
        var plan = showPlanImage ? VenueUi.LoadPlan(session.VenueDir, venue.PlanImage) : null;
        if (plan != null)
        {
            // Opacity is clamped to 0.05..1, so even a zero setting leaves the image faintly
            // visible.
            using (ctx.PushOpacity(Math.Clamp(venue.PlanOpacity, 0.05, 1)))
                ctx.DrawImage(plan, new Rect(plan.Size), roomRect);
        }
        // The stage: an opaque box, or over a plan image a faint tint instead.
        var stageRect = new Rect(Pt(room.StageX0, 0), Pt(room.StageX0 + room.StageW, room.StageD));
        ctx.DrawRectangle(plan == null ? StageBrush : StageOverPlan, null, stageRect, 3, 3);
        ctx.DrawText(Text(Loc.T("scène"), size: 10, StageLabel), new Point(stageRect.X + 4, stageRect.Y + 2));

        // On-screen content: the screens draw themselves on the same plan mapping.
        Screens?.DrawPlan(ctx, (x, y) => Pt(x, y), s);
        // Readout.Build turns the session and the current frame into per-fixture slots. The three
        // loops below draw them in layers: rings, then beams, then dots.
        var slots = Readout.Build(session, frame);
        // Projector-lamp rings first (soft, source-centred — ppShow's params.spotWidth cones), so the beams
        // below draw over and through them: the throw reads as one continuous shaft, the ring as its fixture.
        foreach (var q in slots)
            if (q.Ring is { } rc && (rc.R | rc.G | rc.B) != 0)
                DrawRing(ctx, Pt(q.Pos[0], q.Pos[1]), rc, s);
        // Data beams (ppShow 3D's per-slot lighting), under the dots.
        int beams = 0;
        // Only lit slots that have an impact point get a beam; beams counts them for Stats.
        foreach (var q in slots)
            if (q.Lit && q.Impact is { } imp)
            {
                var c = q.Color;
                // Brightness is taken from the strongest channel: a colour of (255, 128, 0) gives
                // lum 1, and (64, 32, 0) gives about 0.25.
                double lum = Math.Max(c.R, Math.Max(c.G, c.B)) / 255.0;
                double halfPx = 0;
                if (q.BeamDeg > 0)
                {
                    // distance from the fixture to the hit point, times the tangent of the half angle, in px
                    double hd = imp.Item1 - q.Pos[0], hdy = imp.Item2 - q.Pos[1];
                    double hz = q.Pos.Length > 2 ? q.Pos[2] : 0, el = Math.Sqrt(hd * hd + hdy * hdy + hz * hz);
                    // Example: a fixture at (2, 3) hung 6 up with its hit at (2, 11) gives el =
                    // √(0 + 64 + 36) = 10. With a 20° beam, 10 × tan 10° ≈ 1.76 room units, which
                    // at s = 40 is about 70 px. The result is never below 2 px.
                    halfPx = Math.Max(2, el * Math.Tan(q.BeamDeg * Math.PI / 360) * s);   // half-angle rad = deg·π/360
                }
                // The cone's opacity is lum × BeamLevel and the pool's is lum × SpotLevel.
                DrawBeam(ctx, Pt(q.Pos[0], q.Pos[1]), Pt(imp.Item1, imp.Item2), c, lum * q.BeamLevel, lum * q.SpotLevel, s, halfPx, q.Modules);
                beams++;
            }
        foreach (var q in slots)
        {
            var p = Pt(q.Pos[0], q.Pos[1]);
            bool sel = Selection.Contains(q.Id);
            if (q.Dir is { } d) DrawArrow(ctx, p, d, q, sel);   // behind the dot, like ppShow's arrow
            // Moving-head dots are 10 px and others 11 px. The selection glow radius is (sz +
            // 14)/2 − 2.5, which gives 9.5 and 10.
            double sz = q.Mover ? 10 : 11;
            if (sel) ctx.DrawEllipse(null, SelGlow, p, (sz + 14) / 2 - 2.5, (sz + 14) / 2 - 2.5);
            ctx.DrawEllipse(new SolidColorBrush(q.Color), sel ? SelStroke : DotStroke, p, sz / 2, sz / 2);
        }

        // The zone is drawn after the fixtures so its handles stay on top.
        if (Zone.Zone is { } z)
            DrawZone(ctx, z, Pt, s);
        // The when guard covers both None and Select, so the band is drawn only while a drag is
        // open.
        switch (mode)
        {
            // Select: drag-select + click-pick (shift/⌘/ctrl adds), ppShow's blue rubber band.
            case Tool.None or Tool.Select when dragFrom is { } from && dragTo is { } to:
                ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 0x78, 0xa0, 0xff)),
                    new Pen(new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), 1, new DashStyle(new double[] { 3, 2 }, 0)),
                    new Rect(from, to).Normalize());
                break;
        }

        // Early returns above skip this call, so only complete draws are sampled.
        Stats.Add(t0.Elapsed.TotalMilliseconds, beams);
    }

    private static void Strip(DrawingContext ctx, double x, double y, double w, double h, string label)
    {
        // The 1 px floor keeps a strip visible even when the band rounds to nothing.
        ctx.DrawRectangle(StripFill, StripEdge, new Rect(x, y, Math.Max(1, w), Math.Max(1, h)));
        ctx.DrawText(Text(label, size: 9, StripText), new Point(x + 3, y + 1));
    }

    /// <summary>
    /// Clamps alpha to 0..255 before the byte cast, so values like 40 + 140 × spot cannot wrap
    /// around.
    /// </summary>
    internal static Color A(Color c, double a) => Color.FromArgb((byte)Math.Clamp(a, 0, 255), c.R, c.G, c.B);
    /// <summary>
    /// Goes from alpha a0 at the centre to fully transparent at the edge.
    /// </summary>
    internal static IBrush Radial(Color c, double a0)
    {
        var g = new RadialGradientBrush();
        g.GradientStops.Add(new GradientStop(A(c, a0), 0));
        g.GradientStops.Add(new GradientStop(A(c, 0), 1));
        return g;
    }

    /// <summary>A gradient from <paramref name="a"/> to <paramref name="b"/>, placed relative to the polygon's bounding box.</summary>
    internal static IBrush Linear(IReadOnlyList<Point> pts, Point a, Point b, Color c0, Color c1)
    {
        // Example: a polygon spanning x 100..200 places a point at x = 150 at relative 0.5. The
        // 0.001 floor avoids dividing by zero for a flat polygon.
        double x0 = pts.Min(p => p.X), y0 = pts.Min(p => p.Y), x1 = pts.Max(p => p.X), y1 = pts.Max(p => p.Y);
        double w = Math.Max(0.001, x1 - x0), h = Math.Max(0.001, y1 - y0);
        RelativePoint R(Point p) => new((p.X - x0) / w, (p.Y - y0) / h, RelativeUnit.Relative);
        var g = new LinearGradientBrush { StartPoint = R(a), EndPoint = R(b) };
        g.GradientStops.Add(new GradientStop(c0, 0));
        g.GradientStops.Add(new GradientStop(c1, 1));
        return g;
    }

    /// <summary>
    /// Builds a closed, filled polygon; pts must hold at least one point.
    /// </summary>
    internal static StreamGeometry PolyGeometry(IReadOnlyList<Point> pts)
    {
        var geometry = new StreamGeometry();
        using (var gc = geometry.Open())
        {
            gc.BeginFigure(pts[0], true);
            for (int i = 1; i < pts.Count; i++) gc.LineTo(pts[i]);
            gc.EndFigure(true);
        }
        return geometry;
    }

    /// <summary>A lamp's projector ring: softer and wider than the throw (ppShow's spotWidth cone), a clear
    /// centre under the fixture dot, a glow peaking around ~0.7 of the radius and a stroked ring at the radius.
    /// Source-centred radial falloff from the fixture's own colour.</summary>
    private static void DrawRing(DrawingContext ctx, Point at, Color c, double scale)
    {
        // Example at s = 40: rr = max(13, 20) = 20, and the glow ellipse has radius 30. Its stops
        // then fall at 10.5 px (clear inside), 21.6 px (peak, near the stroked ring at 20) and 30
        // px (gone). The stroke is max(2.2, 4.4) = 4.4 px wide.
        double rr = Math.Max(13, 0.5 * scale);   // radius ≈ 0.5 m, 13 px floor (readable at small scale)
        double lum = Math.Max(c.R, Math.Max(c.G, c.B)) / 255.0;   // weight by the drawn colour
        var glow = new RadialGradientBrush();
        glow.GradientStops.Add(new GradientStop(A(c, 0), 0.35));   // ring centre CLEAR: the lamp sits under the fixture dot
        glow.GradientStops.Add(new GradientStop(A(c, 70 + 120 * lum), 0.72));   // ramp to the glow's peak
        glow.GradientStops.Add(new GradientStop(A(c, 0), 1));
        ctx.DrawEllipse(glow, null, at, rr * 1.5, rr * 1.5);   // outer edge 1.5× the ring radius, fading to 0
        ctx.DrawEllipse(null, new Pen(new SolidColorBrush(A(c, 120 + 135 * lum), 1), Math.Max(2.2, 0.11 * scale)), at, rr, rr);   // peak ring at rr with a stronger stroke (reads against the glow)
    }

    /// <summary>
    /// A flooded beam: a thin volumetric cone (trapezoid) from the fixture to the lit pool, with a soft
    /// light spot there and a glow at the source. Opacity tracks the colour brightness.
    /// </summary>
    private static void DrawBeam(DrawingContext ctx, Point from, Point to, Color color,
                                 double lum, double spot, double scale, double halfWidthPx,
                                 Color[]? modules)
    {
        // len is the on-screen beam length in pixels.
        double dx = to.X - from.X, dy = to.Y - from.Y, len = Math.Sqrt(dx * dx + dy * dy);
        // Far end half-width: the cone's own radius (capped at half the length), else a fixed size from the scale.
        double near = halfWidthPx > 0 ? Math.Min(halfWidthPx, 0.5 * Math.Max(len, 30))
                                      : Math.Max(9, 0.85 * scale);
        // Under 3 px no cone is drawn, which also keeps the division by len safe; the pool and the
        // source glow are still drawn.
        if (len > 3)
        {
            // Unit vector perpendicular to the beam; multiplying it by a half-width offsets points
            // sideways.
            double px = -dy / len, py = dx / len;                       // perpendicular, in px
            const double HP = 2.5;                                      // half-width at the fixture end
            // Multi-head fixtures fan one cone per emitter across the band (offsets from the emitter layout),
            // each in its own module colour; single heads split the band evenly (one slice for one head).
            int n = modules is { Length: > 1 } ? modules.Length : 1;
            double bandHalf = 1.0;
            (double dx, double dz)[]? offs = n > 1 ? ModuleLayout.Offsets(n, out bandHalf) : null;
            for (int i = 0; i < n; i++)
            {
                // With one head a = −1 and b = 1, so the cone spans ±2.5 px at the fixture and
                // ±near at the far end.
                double a = -1 + 2.0 * i / n, b = -1 + 2.0 * (i + 1) / n;
                if (offs != null)
                {
                    // With a layout, each emitter covers offs[i].dx ± bandHalf in the same band
                    // units that a and b use.
                    a = offs[i].dx - bandHalf;
                    b = offs[i].dx + bandHalf;
                }
                var fc = offs != null ? modules![i] : color;
                // Corners are listed fixture side a, far side a, far side b, fixture side b, so
                // the outline never crosses itself.
                var seg = new[]
                {
                    new Point(from.X + px * HP * a, from.Y + py * HP * a),
                    new Point(to.X + px * near * a, to.Y + py * near * a),
                    new Point(to.X + px * near * b, to.Y + py * near * b),
                    new Point(from.X + px * HP * b, from.Y + py * HP * b),
                };
                // Alpha runs from 40 + 60 × lum at the fixture to 0 at the hit point.
                ctx.DrawGeometry(Linear(seg, from, to, A(fc, 40 + 60 * lum), A(fc, 0)), null, PolyGeometry(seg));
            }
        }
        // The pool at the hit point, then its bright centre dot.
        double tipR = halfWidthPx > 0 ? Math.Max(5, near * 1.1) : Math.Max(6, (0.45 + 0.55 * spot) * scale);
        ctx.DrawEllipse(Radial(color, 40 + 140 * spot), null, to, tipR, tipR);
        double dotR = Math.Max(2.5, 0.12 * scale);
        ctx.DrawEllipse(new SolidColorBrush(A(color, 60 + 170 * spot)), WhiteRing, to, dotR, dotR);
        // Soft glow at the fixture end, sized and weighted by the brightness.
        double srcR = Math.Max(7, (0.3 + 0.45 * lum) * scale * 0.8);
        ctx.DrawEllipse(Radial(color, 60 + 70 * lum), null, from, srcR, srcR);
    }

    /// <summary>
    /// ppShow's 3D selection arrow: a chunky dark-edged block arrow pointing down its Dir — lit in its own
    /// colour when the fixture is lit, orange while selected otherwise, grey when idle.
    /// </summary>
    private static readonly (double u, double v)[] ArrowShape = {
        (4, -1.8), (12, -1.8), (12, -5), (20, 0), (12, 5), (12, 1.8), (4, 1.8)
    };   // unit arrow along local +X, stretched by the horizontal share of the direction
    /// <summary>
    /// Rotates the shape by atan2(dy, dx) around the dot and stretches it along its axis by 0.3 +
    /// 0.7 × the horizontal length. With a horizontal length of 1 the tip is 20 px out; with 0.5 it
    /// is 0.65 × 20 = 13 px. A purely vertical direction draws nothing.
    /// </summary>
    private static void DrawArrow(DrawingContext ctx, Point p, (double dx, double dy, double dz) d, SimFixture f, bool sel)
    {
        double hlen = Math.Sqrt(d.dx * d.dx + d.dy * d.dy);
        if (hlen < 1e-6) return;
        var ang = Math.Atan2(d.dy, d.dx);
        double cos = Math.Cos(ang), sin = Math.Sin(ang), sx = 0.3 + 0.7 * hlen;
        var pts = ArrowShape.Select(q => new Point(p.X + q.u * sx * cos - q.v * sin, p.Y + q.u * sx * sin + q.v * cos)).ToArray();
        // The fixture's own colour is used only when it is lit and its strongest channel is above
        // 40; otherwise the arrow is orange if selected and grey if not.
        IBrush fill = f.Lit && Math.Max(f.Color.R, Math.Max(f.Color.G, f.Color.B)) > 40
            ? new SolidColorBrush(f.Color) : sel ? OrangeBrush : ArrowIdle;
        ctx.DrawGeometry(fill, ArrowEdge, PolyGeometry(pts));
    }

    /// <summary>The edit zone on the plan: its dashed outline, a handle per corner, and the orientation knob
    /// 22 px out from the back edge.</summary>
    private void DrawZone(DrawingContext ctx, ZoneField z, Func<double, double, Point> P, double scale)
    {
        // The outline is sampled at 64 points; fewer than three points would not form a polygon,
        // so nothing is filled.
        var outline = SimZone.Outline(z, 64).Select(q => P(q.Item1, q.Item2)).ToList();
        if (outline.Count > 2)
            ctx.DrawGeometry(new SolidColorBrush(Color.FromArgb(26, 0xff, 0x9f, 0x27)),
                new Pen(new SolidColorBrush(Color.FromArgb(230, 0xff, 0x9f, 0x27)), 1.5, new DashStyle(new double[] { 4, 3 }, 0)),
                PolyGeometry(outline));
        // Each corner gets an 8×8 px handle centred on the corner.
        foreach (var (cx, cy) in SimZone.Corners(z))
        {
            var c = P(cx, cy);
            ctx.DrawRectangle(OrangeBrush, new Pen(HandleDark, 1), new Rect(c.X - 4, c.Y - 4, 8, 8));
        }
        // Local (0, −B) is the centre of the back edge. Adding 22/scale plan units puts the knob
        // 22 px beyond it at any zoom, matching the 22 px knob reach that the press handler gives
        // Zone.Begin.
        var (bx, by) = z.ToPlan(0, -z.B);
        var (kx, ky) = z.ToPlan(0, -z.B - 22 / scale);
        var knob = P(kx, ky);
        ctx.DrawLine(new Pen(OrangeBrush, 1), P(bx, by), knob);
        ctx.DrawEllipse(HandleDark, new Pen(OrangeBrush, 1.5), knob, 5.5, 5.5);
    }

    /// <summary>Fixtures the plan shows and picks: not out of order, not invisible, not in a hidden category.</summary>
    private IEnumerable<PatchedFixture> VisibleFixtures()
        => session != null ? session.Patch.Venue.Fixtures.Where(f => !f.OutOfOrder && !f.Invisible
                                                                      && (Readout.HiddenCategories.Count == 0
                                                                          || !Readout.HiddenCategories.Contains(SimReadout.CategoryOf(f, session.Patch))))
                           : Enumerable.Empty<PatchedFixture>();

    private void SelectFrom(Point a, Point b)
    {
        if (session is null) return;
        // A drag under 6 px in both axes counts as a click and toggles the fixture under it,
        // whatever the modifier keys.
        if (Math.Abs(a.X - b.X) < 6 && Math.Abs(a.Y - b.Y) < 6)
        {
            if (FixtureAt(b) is { } picked) ToggleSelected(picked.Id);
            return;
        }
        // Without a modifier held at press, the band replaces the selection; with one, the band
        // only adds to it.
        if (!addToSelection) Selection.Clear();
        var band = new Rect(a, b).Normalize();
        foreach (var f in VisibleFixtures())   // dragging makes selections, not deselections (click toggles)
        {
            var pos = f.Position;
            if (pos is not { Length: >= 2 }) continue;
            // Fixtures are tested by their drawn dot centre, using the same mapping Render used.
            if (band.Contains(new Point(ox + pos[0] * planScale, oy + pos[1] * planScale)))
                Selection.Add(f.Id);
        }
        SelectionDone();
    }

    private void SelectionDone()
    {
        Repaint();
        SelectionChanged?.Invoke();
    }

    public void ToggleSelected(string id)
    {
        // Remove returns false when the id is absent, so a single call flips membership either
        // way.
        if (!Selection.Remove(id)) Selection.Add(id);
        SelectionDone();
    }

    /// <summary>
    /// The fixture drawn nearest the point (ppShow's 3D pick: raycast a sphere at the fixture's position;
    /// ours is the projection's nearest dot within a fixed pixel radius).
    /// </summary>
    private PatchedFixture? FixtureAt(Point p)
    {
        // Nothing is found before the first render (planScale 0) or without a session.
        if (session is null || planScale <= 0) return null;
        const double pick = 9;   // pick radius in px
        PatchedFixture? best = null;
        // Distances are compared squared: a dot within 9 px (81 px²) qualifies, and the nearest
        // one wins.
        double bd = pick * pick;
        foreach (var f in VisibleFixtures())
        {
            var pos = f.Position;
            if (pos is not { Length: >= 2 }) continue;
            double dx = ox + pos[0] * planScale - p.X, dy = oy + pos[1] * planScale - p.Y;
            double d = dx * dx + dy * dy;
            // Using <= means a later fixture at exactly the same distance replaces an earlier one.
            if (d <= bd) { bd = d; best = f; }
        }
        return best;
    }

    private (double x, double y)? ToStage(Point p)
    {
        if (session is null || planScale <= 0) return null;
        // Pixels become room units by removing the offset and dividing by the scale, then
        // room.ToStage converts them to stage coordinates.
        return SimRoom.Of(session.Patch.Venue).ToStage((p.X - ox) / planScale, (p.Y - oy) / planScale);
    }

    /// <summary>
    /// Control, Meta or Shift makes a band add to the selection.
    /// </summary>
    private static bool AddKey(KeyModifiers m) => m.HasFlag(KeyModifiers.Control)
        || m.HasFlag(KeyModifiers.Meta) || m.HasFlag(KeyModifiers.Shift);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (session is null || !renderOn) return;
        var pt = e.GetCurrentPoint(this);
        // Only the left button starts a gesture; a right press is left to the context menu.
        if (!pt.Properties.IsLeftButtonPressed) return;
        var p = e.GetPosition(this);
        if (mode == Tool.Aim)
        {
            aiming = true;
            e.Pointer.Capture(this);
            // The press point is sent at once; later points go through the 40 ms throttle.
            if (ToStage(p) is { } st) AimMove(st.x, st.y, null);
        }
        else if (mode == Tool.Zone)
        {
            // Both radii are converted for Zone.Begin: the knob reach into plan units (22 /
            // planScale), and the 9 px handle pick radius passed as is.
            if (planScale <= 0) return;
            // Pixel radii: 22 px for the orientation knob, 9 px to pick up a handle.
            Zone.Begin((p.X - ox) / planScale, (p.Y - oy) / planScale, p,
                       (x, y) => new Point(ox + x * planScale, oy + y * planScale), 22.0 / planScale, 9);
            e.Pointer.Capture(this);
            ZoneRedraw();
        }
        else if (mode == Tool.Orient)
        {
            // Fires on press with no capture and no drag; the values are room units from the plan
            // origin, not pixels.
            if (planScale > 0) OrientRequested?.Invoke((p.X - ox) / planScale, (p.Y - oy) / planScale);
        }
        else if (mode == Tool.Move)
        {
            // Capture is taken only when a fixture is under the pointer, so an empty press starts
            // nothing.
            moving = FixtureAt(p);
            if (moving is not null) e.Pointer.Capture(this);
        }
        else // Select
        {
            addToSelection = AddKey(e.KeyModifiers);
            // Both corners start at the press point, so a release without movement is a zero-size
            // click.
            dragFrom = dragTo = p;
            e.Pointer.Capture(this);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        // Checks run in a fixed order: aim, then zone handle, then move, then band, so only one
        // open gesture is served.
        if (aiming)
        {
            if (ToStage(p) is { } st) AimMove(st.x, st.y, null);
        }
        else if (Zone.Active != SimZone.Gesture.None && session != null && planScale > 0)
        {
            Zone.Update((p.X - ox) / planScale, (p.Y - oy) / planScale, SimRoom.Of(session.Patch.Venue));
            // Zone.Update is given the room, then ZoneApply(true) re-applies the zone live,
            // throttled by LiveDue.
            ZoneApply(true);   // live: throttled re-apply while dragging
        }
        else if (moving is not null && session is not null && planScale > 0)
        {
            var room = SimRoom.Of(session.Patch.Venue);
            // Snaps to 0.05 and clamps to the room. Example: a raw x of 3.437 gives 3.437 × 20 =
            // 68.74, which rounds to 69, giving 3.45.
            double x = Math.Clamp(Math.Round((p.X - ox) / planScale * 20) / 20.0, 0, room.W);   // 0.05-m grid
            double y = Math.Clamp(Math.Round((p.Y - oy) / planScale * 20) / 20.0, 0, room.D);
            session.MoveFixture(moving, x, y);
            Repaint();
        }
        else if (dragFrom is not null)
        {
            dragTo = p;
            // InvalidateVisual rather than Repaint: the band is local to this view, so
            // SharedChanged is not raised.
            InvalidateVisual();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Right button: the context menu, not part of any gesture.
        if (e.InitialPressMouseButton == MouseButton.Right) return;
        if (aiming)
        {
            aiming = false;
            e.Pointer.Capture(null);
            AimEnd();
        }
        else if (Zone.Active != SimZone.Gesture.None)
        {
            // End reports whether the edit counts; only then is the zone committed, otherwise the
            // view just redraws.
            bool ok = Zone.End();
            e.Pointer.Capture(null);
            if (ok) ZoneApply(false);
            else ZoneRedraw();
        }
        else if (moving is not null)
        {
            moving = null;
            e.Pointer.Capture(null);
            // One notification per drag, after all MoveFixture calls.
            FixtureMoved?.Invoke();
        }
        else if (dragFrom is { } from && dragTo is { } to)
        {
            // The drag points are cleared before the selection is computed, so the band disappears
            // on this redraw.
            dragFrom = dragTo = null;
            e.Pointer.Capture(null);
            InvalidateVisual();
            if (mode == Tool.Select)
                SelectFrom(from, to);
            else if (mode == Tool.None)
            {
                if (Math.Abs(from.X - to.X) < 5 && Math.Abs(from.Y - to.Y) < 5)
                    { if (FixtureAt(to) is { } picked) ToggleSelected(picked.Id); }
                else SelectFrom(from, to);
            }
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Capture left without a release we saw (focus loss, window unmapped, …): close the gesture the
        // normal way, so ZoneChanged still fires.
        if (aiming) { aiming = false; AimEnd(); }
        if (Zone.Active != SimZone.Gesture.None) { if (Zone.End()) ZoneApply(false); else ZoneRedraw(); }
        // A move ended here raises no FixtureMoved.
        moving = null;
        dragFrom = dragTo = null;
    }

    private void Repaint()
    {
        InvalidateVisual();
        // Every repaint also notifies listeners that mirror this view's settings.
        SharedChanged?.Invoke();
    }

    /// <summary>The screens' slot source (set by the VM; the plan view just asks it to paint onto the plan).</summary>
    public ScreenSim? Screens { get; set; }

    /// <summary>
    /// Shared helper for all text drawn on the plan, using the current culture and the default
    /// typeface.
    /// </summary>
    private static FormattedText Text(string s, double size, IBrush brush) => new(s,
        System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, size, brush);

    /// <summary>
    /// Static brushes and pens are shared by every PlanView instance and are never modified after
    /// creation.
    /// </summary>
    private static readonly IBrush Room = new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x1c));
    private static readonly IBrush StageBrush = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x30));
    private static readonly IBrush StageOverPlan = new SolidColorBrush(Color.FromArgb(70, 96, 96, 144));
    private static readonly IPen Edge = new Pen(new SolidColorBrush(Color.FromRgb(0x48, 0x48, 0x55)), 1);
    private static readonly IBrush Label = new SolidColorBrush(Color.FromRgb(0x9a, 0x9a, 0xa5));
    private static readonly IBrush StageLabel = new SolidColorBrush(Color.FromRgb(0x5a, 0x5a, 0x66));
    private static readonly IBrush StripFill = new SolidColorBrush(Color.FromArgb(0x12, 0xff, 0xff, 0xff));
    private static readonly IPen StripEdge = new Pen(new SolidColorBrush(Color.FromArgb(0x38, 0xff, 0xff, 0xff)), 1,
        new DashStyle(new double[] { 3, 3 }, 0));
    private static readonly IBrush StripText = new SolidColorBrush(Color.FromArgb(0x80, 0xff, 0xff, 0xff));
    private static readonly Color Orange = Color.FromRgb(0xff, 0x9f, 0x27);
    private static readonly IBrush OrangeBrush = new SolidColorBrush(Orange);
    private static readonly IBrush HandleDark = new SolidColorBrush(Color.FromArgb(200, 0x20, 0x20, 0x24));
    private static readonly IPen SelGlow = new Pen(new SolidColorBrush(Color.FromArgb(90, 0xff, 0x9f, 0x27)), 5);
    private static readonly IPen SelStroke = new Pen(new SolidColorBrush(Orange), 2.5);
    private static readonly IPen DotStroke = new Pen(new SolidColorBrush(Color.FromRgb(0x45, 0x45, 0x4f)));
    private static readonly IPen WhiteRing = new Pen(new SolidColorBrush(Color.FromArgb(0x24, 0xff, 0xff, 0xff)));
    private static readonly IBrush ArrowIdle = new SolidColorBrush(Color.FromRgb(0x8c, 0x94, 0xa6));
    private static readonly IPen ArrowEdge = new Pen(new SolidColorBrush(Color.FromRgb(0x1a, 0x1a, 0x20)), 0.8);
}
