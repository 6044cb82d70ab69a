/*
 * Draws the venue as a perspective scene on an Avalonia control and turns pointer input into
 * camera moves and tool edits. Render builds a camera from yaw, pitch, distance and pan. It paints
 * the room, deck and screens, then draws each fixture from far to near with its beam, its spot and
 * either a disc or an aim arrow; at high quality the beams are gathered and composited in one GPU
 * pass. Render stores the camera and room it used, so the pointer handlers cast rays through
 * exactly what is on screen. Refresh pulls engine frames and repaints only when needed, and zone,
 * aim, orient and selection edits are handed to the attached PlanView.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviVex.Mac
{
    /// <summary>Simplified 3D stage: venue box, stage deck, and fixtures as glowing disc
    /// sources projected through a mouse-orbitable camera.</summary>
    public sealed class StageView3D : Control
    {
        /// <summary>
        /// The control starts with its own readout, stats and frame watch, so it can render with no
        /// PlanView attached; Readout switches to the plan's readout once one is set.
        /// </summary>
        public StageView3D()
        {
            ownReadout = new SimReadout();
            Stats = new SimStats();
            watch = new SimReadout.FrameWatch();
            // Clip so projected geometry stays inside the control; redraw when the
            // GPU beam layer drops out.
            ClipToBounds = true;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Because of this subscription, a GPU failure reported while attached triggers a repaint,
            // and on that next Render GpuMode is false, so beams take the CPU cone path.
            GpuBeams.Unavailable += InvalidateVisual;
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            GpuBeams.Unavailable -= InvalidateVisual;
        }

        /// <summary>High quality uses the GPU beam layer unless it has been found
        /// unavailable.</summary>
        private bool GpuMode => quality >= 2 && GpuBeams.Available != false;
        /// <summary>
        /// Setting a new plan moves the SharedChanged subscription from the old plan to the new
        /// one, so only the current plan can request repaints; null detaches.
        /// </summary>
        public PlanView Plan
        {
            get => plan;
            set
            {
                if (plan != null) plan.SharedChanged -= OnShared;
                plan = value;
                if (plan != null) plan.SharedChanged += OnShared;
            }
        }

        private void OnShared()
        {
            // Only repaint when visible — background sessions shouldn't spin up the GPU.
            if (IsVisible) InvalidateVisual();
        }
        /// <summary>
        /// These three fall back to standalone defaults when no plan is attached: the control's own
        /// readout, rendering on, and no tool, so clicks can only orbit or select.
        /// </summary>
        private SimReadout Readout => plan?.Readout ?? ownReadout;
        private bool RenderOn => plan?.RenderOn ?? true;
        private PlanView.Tool Mode => plan?.Mode ?? PlanView.Tool.None;
        public int Quality
        {
            get => quality;
            // Values outside 0 to 2 are clamped, so 5 becomes 2. At 0 each beam is one flat shell;
            // at 1 it is two gradient shells with a lens glow and a halo; at 2 it is five shells,
            // or the GPU layer.
            set { quality = System.Math.Clamp(value, 0, 2); InvalidateVisual(); }
        }

        /// <summary>
        /// Clearing the frame makes the next Refresh fetch fresh output, and distance -1 makes the
        /// next MakeCam fit the camera to the new venue; yaw and pitch are kept.
        /// </summary>
        public void SetSession(ShowSession s)
        {
            session = s;
            frame = null;
            distance = -1;
            panOffset = default;
            ownReadout.Reset();
            InvalidateVisual();
        }

        /// <summary>Pull the engine's current output frame (if new) and redraw.
        /// Called on engine ticks — drawing beams every frame while the transport
        /// isn't playing would just repaint the same output.</summary>
        public void Refresh()
        {
            // The frame is fetched only while the view is visible and rendering. The repaint is
            // skipped unless the output changed or something moves without new output: a strobe, a
            // fixture still slewing, or Screens reporting Showing.
            if (session == null || !IsVisible || !RenderOn) return;
            frame = session.CopyFrame(frame);
            if (!watch.Changed(frame) && !Readout.HasStrobe && !Readout.Slewing
                && Screens?.Showing != true) return;
            InvalidateVisual();
        }

        // ---- Camera math (no SkiaSharp dependency; geometry from Avalonia only). ----

        private record struct Cam(double X, double Y, double Z,
            (double, double, double) F, (double, double, double) R, (double, double, double) U,
            double Focal, double Cx, double Cy);

        /// <summary>
        /// Vectors shorter than 1e-9 normalise to (0,0,0), so there is no division by zero;
        /// DrawArrow and Cone check for that zero result and substitute a fallback axis.
        /// </summary>
        private static (double, double, double) Norm((double, double, double) v)
        {
            double l = Math.Sqrt(v.Item1 * v.Item1 + v.Item2 * v.Item2 + v.Item3 * v.Item3);
            return l < 1e-9 ? (0, 0, 0) : (v.Item1 / l, v.Item2 / l, v.Item3 / l);
        }
        /// <summary>
        /// The operand order matters: MakeCam takes the camera's right vector as Cross((0,0,1),
        /// forward), and Project maps positive right to screen right.
        /// </summary>
        private static (double, double, double) Cross((double, double, double) a, (double, double, double) b) =>
            (a.Item2 * b.Item3 - a.Item3 * b.Item2, a.Item3 * b.Item1 - a.Item1 * b.Item3, a.Item1 * b.Item2 - a.Item2 * b.Item1);
        private static double Dot((double, double, double) a, (double, double, double) b) => a.Item1 * b.Item1 + a.Item2 * b.Item2 + a.Item3 * b.Item3;
        /// <summary>
        /// Add scales b by k before adding, so Add(o, a, x) walks x units from o along a; most of
        /// the geometry below is built from chains of these calls.
        /// </summary>
        private static (double, double, double) Add((double, double, double) a, (double, double, double) b, double k = 1) =>
            (a.Item1 + b.Item1 * k, a.Item2 + b.Item2 * k, a.Item3 + b.Item3 * k);

        /// <summary>
        /// Converts a world point to control pixels by measuring it along the camera's forward,
        /// right and up axes and dividing by depth. Points closer than 0.2 along the view axis, or
        /// behind the eye, return null; callers then drop the whole line, polygon or disc and never
        /// clip it. Example: a point 10 units ahead and 1 unit right, with Focal 500, lands 50 px
        /// right of centre.
        /// </summary>
        private static Point? Project(in Cam c, double x, double y, double z)
        {
            var d = (x - c.X, y - c.Y, z - c.Z);
            double depth = Dot(d, c.F);
            if (depth < 0.2) return null;
            double rx = Dot(d, c.R), uy = Dot(d, c.U);
            return new Point(c.Cx + c.Focal * rx / depth, c.Cy - c.Focal * uy / depth);
        }
        private static Point? Project(in Cam c, (double, double, double) p) => Project(in c, p.Item1, p.Item2, p.Item3);
        // Depth along the view axis, for back-to-front ordering.
        private static double Depth(in Cam c, double x, double y, double z) =>
            Dot((x - c.X, y - c.Y, z - c.Z), c.F);

        /// <summary>
        /// Inverse of Project. The pixel's offset from the centre, divided by Focal, gives the
        /// ray's slope along right and up, so the ray passes back through any point Project placed
        /// at that pixel. Up is subtracted because screen Y grows downward.
        /// </summary>
        private static ((double, double, double) Origin, (double, double, double) Dir) Ray(in Cam c, Point p)
        {
            double mx = (p.X - c.Cx) / c.Focal;  // screen-right in camera units
            double my = (p.Y - c.Cy) / c.Focal;  // screen-down
            var dir = Norm(Add(Add(c.F, c.R, mx), c.U, -my));
            return ((c.X, c.Y, c.Z), dir);
        }

        private ShowSession session;
        /// <summary>
        /// Last engine output copied by Refresh. It is null after SetSession until the next copy,
        /// and Render passes it to Readout.Build either way.
        /// </summary>
        private byte[][] frame;
        /// <summary>
        /// Orbit angles in degrees. Yaw 0 puts the eye on the +Y side of the target. Dragging keeps
        /// pitch between 2 and 85, so the forward vector never turns vertical and its cross product
        /// with world up never collapses.
        /// </summary>
        private double yaw;
        private double pitch = 22;
        /// <summary>
        /// -1 is a sentinel: MakeCam replaces it with a distance that fits the room, and the wheel
        /// does nothing until that has happened.
        /// </summary>
        private double distance = -1;
        // Camera target offset in metres, moved by sliding/panning.
        private (double, double, double) panOffset;
        private readonly SimReadout ownReadout;
        private PlanView plan;
        private int quality;
        /// <summary>
        /// Camera and room from the most recent Render. Hit testing, sliding and tool input reuse
        /// them, so their rays match the picture on screen; lastCam stays null until the first
        /// Render gets past its early returns.
        /// </summary>
        private Cam? lastCam;
        private SimRoom lastRoom;
        /// <summary>
        /// Render reassigns this every frame: a fresh list in GPU mode, otherwise null. DrawBeam
        /// checks it to choose between queuing a GPU beam and drawing CPU cones.
        /// </summary>
        private List<GpuBeams.Beam> gpuList;
        private readonly SimReadout.FrameWatch watch;
        public SimStats Stats { get; }

        public ScreenSim Screens { get; set; }

        /// <summary>
        /// The paint order does the depth work: floor, grid, back wall, deck, wall edges, screens,
        /// then fixtures from far to near, the GPU composite, and the zone preview last. With no
        /// session, or a control under 10 px in either direction, only the black fill shows.
        /// </summary>
        public override void Render(DrawingContext ctx)
        {
            var b = Bounds;
            ctx.FillRectangle(Brushes.Black, new Rect(b.Size));
            if (session == null || b.Width < 10 || b.Height < 10) return;
            if (!RenderOn) { PlanView.DrawOff(ctx, b); return; }
            var t0 = System.Diagnostics.Stopwatch.StartNew();

            var v = session.Patch.Venue;
            var room = SimRoom.Of(v);
            // w is the room's extent along X, h along Y and H along Z. The back wall is at Y = 0,
            // and the deck runs from that wall forward to StageD.
            double w = room.W, h = room.D, H = room.H;
            // The deck is only drawn with a front face where it has height — zero
            // height means a floor-level rig.
            double stageD = room.StageD, stageH = room.StageH;
            double stageX = v.StageX;
            // A stage width of zero or less makes the deck span the whole room width.
            double stageW = v.StageWidth > 0 ? v.StageWidth : w;
            var cam = MakeCam(b, in room);
            // Stored for the pointer handlers, which run between renders and must cast rays
            // through the same view.
            lastCam = cam;
            lastRoom = room;
            // Projects every corner, then draws the polygon. If any corner is behind the near
            // limit the helper returns and the face is skipped, so a wall can vanish when the eye
            // passes a corner.
            void fillV(IBrush fill, IPen pen, params (double, double, double)[] pts)
            {
                var pl = new List<Point>();
                foreach (var p in pts) { var q = Project(in cam, p.Item1, p.Item2, p.Item3); if (q == null) return; pl.Add(q.Value); }
                ctx.DrawGeometry(fill, pen, PlanView.PolyGeometry(pl));
            }
            // A segment is drawn only when both of its ends project.
            void line3(IPen pen, (double, double, double) a, (double, double, double) c)
            {
                var pa = Project(in cam, a.Item1, a.Item2, a.Item3); var pc = Project(in cam, c.Item1, c.Item2, c.Item3);
                if (pa != null && pc != null) ctx.DrawLine(pen, pa.Value, pc.Value);
            }
            // Floor
            fillV(Floor, Edge, (0, 0, 0), (w, 0, 0), (w, h, 0), (0, h, 0));
            // Grid — but not across the stage area, where it would show through the deck.
            for (int gx = 1; gx < w; gx++) line3(Grid, (gx, stageD, 0), (gx, h, 0));
            // Horizontal grid lines start at the first whole metre in front of the deck: with
            // stageD 3.5 they lie at 4, 5 and on below h. The vertical lines above lie at the
            // whole metres from 1 to below w and also begin at the deck front.
            for (int gy = (int)Math.Ceiling(stageD); gy < h; gy++) line3(Grid, (0, gy, 0), (w, gy, 0));
            // Back wall
            fillV(Wall, Edge, (0, 0, 0), (w, 0, 0), (w, 0, H), (0, 0, H));
            // Deck: front face when raised, then its top.
            if (stageH > 0.01)
                fillV(DeckFront, Edge, (stageX, stageD, 0), (stageX + stageW, stageD, 0), (stageX + stageW, stageD, stageH), (stageX, stageD, stageH));
            // The deck top is always drawn; when stageH is zero it lies on the floor.
            fillV(Deck, Edge, (stageX, 0, stageH), (stageX + stageW, 0, stageH), (stageX + stageW, stageD, stageH), (stageX, stageD, stageH));
            // Side wall top edges
            line3(Edge, (0, 0, H), (0, h, H));
            line3(Edge, (w, 0, H), (w, h, H));

            // Screens first, so fixtures and beams draw over them.
            Screens?.Draw3D(ctx, (x, y, z) => Project(in cam, x, y, z), cam.X, cam.Y, cam.Z);

            // Fixtures: distance-sorted back-to-front, each with its beam.
            var fs = Readout.Build(session, frame).Where(f => f.Pos.Length >= 3).ToList();
            var selected = plan?.Selection;
            // Many lit beams add up on screen, so each is dimmed by how many are lit.
            int lit = Math.Max(1, fs.Count(f => f.Lit && f.Impact != null));
            // crowd is 1 for up to 16 lit beams and then falls with the square root: 64 lit beams
            // give 0.5, and from 178 on it stays at the 0.3 floor. The Max(1, …) above keeps the
            // division defined when nothing is lit.
            double crowd = Math.Clamp(Math.Sqrt(16.0 / lit), 0.3, 1.0);
            int beams = 0;
            // Arrows grow with the larger room dimension beyond 16, capped at 1.6 times: a 20 m
            // room gives 0.6 × 1.25 = 0.75.
            double arrowScale = 0.6 * Math.Clamp(Math.Max(w, h) / 16.0, 1.0, 1.6);
            // GPU compositing path: beams are collected here and composited in one pass.
            gpuList = GpuMode ? new List<GpuBeams.Beam>() : null;
            // Sorting by descending depth paints the farthest fixture first, so nearer fixtures,
            // beams and arrows overdraw farther ones. Fixtures with fewer than three position
            // values were filtered out above.
            foreach (var f in fs.OrderByDescending(f => Depth(in cam, f.Pos[0], f.Pos[1], f.Pos[2])))
            {
                var p = f.Pos;
                // lum is the brightest colour channel on a 0 to 1 scale, so pure red at 255 counts
                // as fully bright; DrawBeam uses it to scale beam and spot opacity.
                double lum = Math.Max(f.Color.R, Math.Max(f.Color.G, f.Color.B)) / 255.0;
                // Only lit fixtures with an impact point get a beam, and Stats counts those beams.
                if (f.Lit && f.Impact is { } imp)
                {
                    DrawBeam(ctx, in cam, in room, f, (p[0], p[1], p[2]), (imp.Item1, imp.Item2, imp.Item3), lum, crowd);
                    beams++;
                }
                // Aim arrow: movers only (they carry a pan/tilt pose), or any fixture
                // with an explicit orientation — not floor washes.
                bool isSel = selected != null && selected.Contains(f.Id);
                // Arrowed fixtures reach the continue below and never get the round source disc;
                // their selection shows as a fixed 7 px ring.
                if (f.Mover || f.Dir != null)
                {
                    DrawArrow(ctx, cam, f, isSel, arrowScale);
                    if (isSel)
                    {
                        var c = Project(in cam, p[0], p[1], p[2]);
                        if (c != null) ctx.DrawEllipse(null, SelRing, c.Value, 7, 7);
                    }
                    continue;
                }
                var q = Project(in cam, p[0], p[1], p[2]);
                if (q == null) continue;
                var c2 = q.Value;
                // The disc radius in pixels shrinks with depth but stays between 2.5 and 9. With
                // Focal 500 and depth 10 it is 500 × 0.12 / 10 = 6 px; a depth below 1 counts as
                // 1.
                double rad = Math.Clamp(cam.Focal * 0.12 / Math.Max(1, Depth(in cam, p[0], p[1], p[2])), 2.5, 9);
                // A lit fixture with a visible colour gets a translucent glow of 2.2 times the
                // disc radius, drawn under its solid disc.
                if (f.Lit && lum > 0.02)
                    ctx.DrawEllipse(new SolidColorBrush(f.Color, 0.3), null, c2, rad * 2.2, rad * 2.2);
                ctx.DrawEllipse(new SolidColorBrush(f.Color, 1), Ring, c2, rad, rad);
                if (selected != null && selected.Contains(f.Id))
                    ctx.DrawEllipse(null, SelRing, c2, rad + 4, rad + 4);
            }

            // Resolve the GPU composite before the zone tool draws on top.
            if (gpuList is { Count: > 0 } gb)
                ctx.Custom(new GpuBeams.DrawOp(new Rect(b.Size),
                    new GpuBeams.CamInfo((cam.X, cam.Y, cam.Z), cam.F, cam.R, cam.U, cam.Focal, cam.Cx, cam.Cy),
                    gb));

            // Zone preview (only while the tool has a zone).
            if (plan?.Zone.Zone is { } z) DrawZone(ctx, in cam, in room, z);

            // Only renders that reach this point are timed; the early returns add nothing to
            // Stats.
            Stats.Add(t0.Elapsed.TotalMilliseconds, beams);
        }

        /// <summary>Shaded 3D arrow at the fixture along its aim vector: shaft, cone head
        /// and caps, back faces culled, faces drawn far-to-near.</summary>
        private void DrawArrow(DrawingContext ctx, Cam cam, SimFixture f, bool selected, double scale)
        {
            // With no aim the arrow points straight down. The squared-length check also catches an
            // aim that Norm reduced to zero.
            var a = Norm(f.Dir ?? (0.0, 0.0, -1.0));
            if (Dot(a, a) < 0.5) a = (0, 0, -1);
            // The helper axis is X when the aim is steep (|z| > 0.9) and Z otherwise, so the cross
            // product never works on near-parallel vectors; u and w then span the plane across the
            // arrow.
            var aux = Math.Abs(a.Item3) > 0.9 ? (1.0, 0.0, 0.0) : (0.0, 0.0, 1.0);
            var u = Norm(Cross(a, aux));
            var w = Cross(a, u);
            var o = (f.Pos[0], f.Pos[1], f.Pos[2]);
            // Sizes scale with the venue.
            double shaftR = 0.045 * scale, len = 0.6 * scale, headR = 0.15 * scale, headLen = 0.3 * scale, tailR = 0.12 * scale;
            // Flat lit colour at full saturation — pale tints blend into the venue
            // and make the aim direction unreadable.
            var lit = f.Lit && Math.Max(f.Color.R, Math.Max(f.Color.G, f.Color.B)) > 40
                ? f.Color : (selected ? ArrowSelected : ArrowIdle);
            var eye = (cam.X, cam.Y, cam.Z);
            // Each entry holds a face's mean depth, its corner points and a light factor; faces
            // are collected first and painted after sorting.
            var faces = new List<(double, (double, double, double)[], double)>(22);

            (double, double, double) ringP(double x, double rad, double t) => Add(Add(o, a, x), ringDir(t), rad);
            (double, double, double) ringDir(double t) => Add(Add((0, 0, 0), u, Math.Cos(t)), w, Math.Sin(t));
            // A face is dropped when its outward normal points away from the eye. A kept face gets
            // a brightness of 0.5 to 1 by how directly it faces ArrowLight, so a face turned from
            // the light still shows at half brightness.
            void Face((double, double, double) normal, (double, double, double)[] pts)
            {
                // Cull faces pointing away from the eye.
                if (Dot(normal, (pts[0].Item1 - eye.Item1, pts[0].Item2 - eye.Item2, pts[0].Item3 - eye.Item3)) >= 0) return;
                double d = 0;
                foreach (var p in pts) d += Depth(in cam, p.Item1, p.Item2, p.Item3);
                double light = 0.5 + 0.5 * Math.Max(0, Dot(normal, ArrowLight));
                faces.Add((d / pts.Length, pts, light));
            }

            // Ten facets go around the axis; the loop also fills tail and headBase with the rings
            // the caps are built from.
            int seg = 10;
            var back = (-a.Item1, -a.Item2, -a.Item3);
            var tail = new (double, double, double)[seg];
            var headBase = new (double, double, double)[seg];
            // The tip lies len + headLen along the aim, so the whole arrow is 0.9 × scale long
            // from the fixture position.
            var tip = Add(o, a, len + headLen);
            for (int i = 0; i < seg; i++)
            {
                // Each facet spans a tenth of the circle, and its normal is taken at the middle
                // angle tm.
                double t0 = 2 * Math.PI * i / seg, t1 = 2 * Math.PI * (i + 1) / seg, tm = (t0 + t1) / 2;
                tail[i] = ringP(0, tailR, t0);
                headBase[i] = ringP(len, headR, t0);
                // Shaft side facet, then head cone facet.
                Face(ringDir(tm), new[] { ringP(0, shaftR, t0), ringP(len, shaftR, t0), ringP(len, shaftR, t1), ringP(0, shaftR, t1) });
                // The slanted normal weights the outward ring direction by headLen and the axis by
                // headR. That makes it perpendicular to the cone's side line, which runs along a ×
                // headLen − ring × headR.
                Face(Norm(Add(Add((0.0, 0.0, 0.0), ringDir(tm), headLen), a, headR)), new[] { ringP(len, headR, t0), ringP(len, headR, t1), tip });
            }
            // Tail cap (both sides) and the back of the head.
            Face(back, tail);
            // The tail cap is added facing both ways, so culling keeps whichever side faces the
            // eye and the cap shows from any angle; the head's base faces backward only.
            Face(a, tail);
            Face(back, headBase);

            // Painter's order: the largest mean depth goes first, so near faces cover far ones. A
            // face with any corner behind the camera is skipped.
            foreach (var fc in faces.OrderByDescending(x => x.Item1))
            {
                var pl = new List<Point>(fc.Item2.Length);
                bool visible = true;
                foreach (var p in fc.Item2)
                {
                    var q = Project(in cam, p);
                    if (q == null) { visible = false; break; }
                    pl.Add(q.Value);
                }
                if (!visible) continue;
                // The light factor scales each channel: a red of 200 under light 0.75 becomes 150.
                var col = Color.FromRgb(
                    (byte)(lit.R * fc.Item3), (byte)(lit.G * fc.Item3), (byte)(lit.B * fc.Item3));
                ctx.DrawGeometry(new SolidColorBrush(col), null, PlanView.PolyGeometry(pl));
            }
        }

        /// <summary>The surface a fixture's beam lands on: floor or deck, side walls,
        /// back or front wall; anything else counts as horizontal.</summary>
        private static (double, double, double) SurfaceNormal(in SimRoom r, (double, double, double) h)
        {
            // The checks run in a fixed order with a 0.05 tolerance, so a point on the floor
            // beside a wall counts as floor. A point at x = 0 and height 2 returns (1, 0, 0), the
            // left wall's normal facing into the room. Points that match nothing also get the
            // upward normal.
            if (Math.Abs(h.Item3) < 0.05 || Math.Abs(h.Item3 - r.StageH) < 0.05) return (0, 0, 1);
            if (Math.Abs(h.Item1) < 0.05) return (1, 0, 0);
            if (Math.Abs(h.Item1 - r.W) < 0.05) return (-1, 0, 0);
            if (Math.Abs(h.Item2) < 0.05) return (0, 1, 0);
            if (Math.Abs(h.Item2 - r.D) < 0.05) return (0, -1, 0);
            return (0, 0, 1);
        }

        private static Color A(Color c, double a) => PlanView.A(c, a);

        /// <summary>Beam as translucent cone shells (or a GPU beam) from the fixture to a
        /// soft spot on the surface it lands on; higher quality adds more shells, a lens
        /// glow and a halo.</summary>
        private void DrawBeam(DrawingContext ctx, in Cam cam, in SimRoom room, SimFixture f,
            (double, double, double) apex, (double, double, double) target, double lum, double crowd)
        {
            var delta = (target.Item1 - apex.Item1, target.Item2 - apex.Item2, target.Item3 - apex.Item3);
            double dist = Math.Sqrt(Dot(delta, delta));
            // A target closer than 1 mm gives no direction to build on, so nothing is drawn, not
            // even the spot.
            if (dist < 0.001) return;
            var dir = Norm(delta);
            bool gpu = gpuList != null;
            // Spot radius at the target; fixtures without a beam angle fall back to a
            // fixed size (GPU) or 20° (CPU).
            double rad = gpu
                ? (f.BeamDeg > 0 ? Math.Max(0.08, dist * Math.Tan(f.BeamDeg * Math.PI / 360)) : 0.55)
                : Math.Max(0.15, dist * Math.Tan((f.BeamDeg > 0 ? f.BeamDeg : 20) / 2 * Math.PI / 180));
            // Only the GPU beams use this clamped level; the CPU alpha below reads the raw
            // BeamLevel through its own clamps.
            double level = Math.Clamp(f.BeamLevel, 0.05, 1.5);
            var n = SurfaceNormal(in room, target);
            // u1 and w1 are unit axes across the beam, picked with DrawArrow's steep-aim rule for
            // the helper axis; the module offsets and the GPU hull are built on them.
            var u1 = Norm(Cross(delta, Math.Abs(dir.Item3) > 0.9 ? (1.0, 0.0, 0.0) : (0.0, 0.0, 1.0)));
            var w1 = Norm(Cross(delta, u1));
            // Example: at quality 1 with BeamLevel 1, lum 1 and crowd 1, the base is 28 + 95 =
            // 123; the division by 255 is undone by the multiply below, so alpha stays 123. With
            // lum 0 it drops to 0.55 of that.
            double alpha = (quality >= 1 ? Math.Clamp(28 + 95 * f.BeamLevel, 16, 130)
                                         : Math.Clamp(10 + 60 * f.BeamLevel, 6, 70)) / 255.0;
            alpha *= (0.55 + 0.45 * lum) * crowd * 255;
            int shells = quality == 0 ? 1 : quality == 1 ? 2 : 5;

            // Where a facet's axis, offset across the beam, lands on the surface.
            (double, double, double) Aimed((double, double, double) off)
            {
                // Shifts the target by off, then slides it along the beam direction back into the
                // surface plane through the target, with t = −(off·n)/(dir·n). For a beam almost
                // parallel to the surface the slide is skipped and the shifted point is used.
                double dn = Dot(dir, n);
                var at = Add(target, off, 1);
                if (Math.Abs(dn) < 1e-4) return at;
                return Add(at, dir, -Dot(off, n) / dn);
            }

            // Multi-cell fixtures: one narrower beam per facet, each in its own colour.
            var modules = f.Modules;
            if (modules != null && modules.Length > 1)
            {
                // Offsets gives each module's coefficients on u1 and w1, plus a spread factor.
                // Each module's spot radius is spread × rad, at least 0.05. Its alpha is divided
                // by the square root of the module count, so four modules at alpha 120 get 60
                // each, never below 6.
                var offs = ModuleLayout.Offsets(modules.Length, out double spread);
                double rEach = Math.Max(0.05, spread * rad);
                double aEach = Math.Max(6, alpha / Math.Sqrt(modules.Length));
                for (int g = 0; g < modules.Length; g++)
                {
                    // off is the module's offset as a world vector across the beam. The source
                    // moves 0.12 of it away from the apex and the landing point rad times it away
                    // from the target, so the facets fan out from a small cluster at the lens into
                    // a wider pattern.
                    var off = Add((u1.Item1 * offs[g].Item1, u1.Item2 * offs[g].Item1, u1.Item3 * offs[g].Item1), w1, offs[g].Item2);
                    var src = Add(apex, off, 0.12);
                    var aimed = Aimed((off.Item1 * rad, off.Item2 * rad, off.Item3 * rad));
                    if (gpu)
                        gpuList.Add(new GpuBeams.Beam(src, aimed, rEach, modules[g], level / Math.Sqrt(modules.Length) * 1.4,
                            ConeHull(in cam, src, aimed, rEach, u1, w1), Project(in cam, src), Project(in cam, aimed)));
                    else
                        for (int s = 0; s < shells; s++)
                            Cone(ctx, in cam, src, aimed, rEach * ShellRadius(s, shells), modules[g], ShellAlpha(aEach, s, shells));
                }
            }
            else if (gpu)
            {
                // One GPU beam holds its radius, colour, level, screen hull and both projected
                // ends; ConeHull or Project return null for points behind the camera.
                gpuList.Add(new GpuBeams.Beam(apex, target, rad, f.Color, level,
                    ConeHull(in cam, apex, target, rad, u1, w1), Project(in cam, apex), Project(in cam, target)));
            }
            else
            {
                for (int s = 0; s < shells; s++)
                    Cone(ctx, in cam, apex, target, rad * ShellRadius(s, shells), f.Color, ShellAlpha(alpha, s, shells));
            }

            // Lens glow at the fixture.
            if (quality >= 1)
                Disc(ctx, in cam, Add(apex, dir, 0.08), dir, Math.Max(0.16, Math.Min(0.45, rad * 0.9)), f.Color,
                    Math.Clamp(40 + 90 * f.BeamLevel, 30, 140), radial: true);

            // Spot (after the beam so it sits on top of the cone tip).
            var c = Add(target, n, 0.04);
            // A spot on a dark colour keeps half of SpotLevel, and one on a full colour keeps all
            // of it.
            double luminosity = f.SpotLevel * (0.5 + 0.5 * lum);
            // Crowding dims spots at most to half, so they stay brighter than beams, which can
            // drop to 0.3.
            double vis = Math.Max(0.5, crowd);
            // spotAlpha drives the wide outer disc: at quality 1 with SpotLevel 1, lum 1 and vis 1
            // it is 30 + 140 = 170.
            double spotAlpha = (quality >= 1 ? Math.Clamp(30 + 140 * luminosity, 20, 190)
                                             : Math.Clamp(40 + 120 * luminosity, 30, 160)) * vis;
            // haloAlpha drives the core and the per-module discs drawn on top of the outer disc:
            // with the same inputs at quality 2 it is 90 + 150 = 240.
            double haloAlpha = (quality >= 2 ? Math.Clamp(90 + 150 * luminosity, 60, 240)
                                             : Math.Clamp(50 + 175 * luminosity, 30, 230)) * vis;

            // Low quality draws one flat disc of the full spot radius and stops.
            if (quality == 0)
            {
                Disc(ctx, in cam, c, n, rad, f.Color, spotAlpha, false);
                return;
            }
            // The outer disc is 1.35 times the spot radius and fades radially.
            Disc(ctx, in cam, c, n, rad * 1.35, f.Color, spotAlpha, true); // halo
            var sm = f.Modules;
            if (sm != null && sm.Length > 1)
            {
                // One disc per facet, placed where that facet's axis lands on the
                // surface, in the facet's own colour.
                var offs = ModuleLayout.Offsets(sm.Length, out double spread);
                for (int g = 0; g < sm.Length; g++)
                {
                    var off = Add((u1.Item1 * offs[g].Item1, u1.Item2 * offs[g].Item1, u1.Item3 * offs[g].Item1), w1, offs[g].Item2);
                    var at = Add(Aimed((off.Item1 * rad, off.Item2 * rad, off.Item3 * rad)), n, 0.05);
                    // Module discs are lifted 0.05, above the outer disc's 0.04. Each has radius
                    // spread × rad × 1.25 at quality 2 or × 0.92 at quality 1, at least 0.08.
                    Disc(ctx, in cam, at, n, Math.Max(0.08, spread * rad * (quality >= 2 ? 1.25 : 0.92)), sm[g], haloAlpha,
                        radial: quality >= 2);
                }
                return;
            }
            // Single-colour core: 0.6 of the spot radius at quality 2 or 0.28 at quality 1, at
            // least 0.12, lifted a further 0.01.
            Disc(ctx, in cam, Add(c, n, 0.01), n, Math.Max(0.12, rad * (quality >= 2 ? 0.6 : 0.28)), f.Color, haloAlpha,
                radial: quality >= 2);
        }

        /// <summary>Screen-space outline of a cone: the apex plus a ring slightly wider
        /// than the spot, reduced to its hull. Null if any point is behind the camera.</summary>
        private static Point[] ConeHull(in Cam cam, (double, double, double) apex, (double, double, double) target,
            double rad, (double, double, double) u, (double, double, double) v)
        {
            var pl = new List<Point>(26);
            var ap = Project(in cam, apex);
            if (ap == null) return null;
            pl.Add(ap.Value);
            double dist = rad * 1.15; // > 1/cos15 so every chord clears its vertex
            // 24 points, one every 15 degrees, go around the ring in the plane spanned by u and v
            // through the target.
            for (int i = 0; i < 24; i++)
            {
                double a = i * Math.PI / 12;
                var q = Project(in cam, Add(Add(target, u, Math.Cos(a) * dist), v, Math.Sin(a) * dist));
                if (q == null) return null;
                pl.Add(q.Value);
            }
            // The hull of the apex plus the ring outlines the cone as it appears on screen,
            // whichever side of the ring the apex projects to.
            return GpuBeams.Hull(pl);
        }

        /// <summary>Radial layer position for shell k of n. A single shell is the
        /// full cone; more shells run narrowest to widest so the dense core sits
        /// inside the wider, fainter ones.</summary>
        private static double ShellRadius(int k, int n) => n switch
        {
            1 => 1.0,
            2 => k == 0 ? 0.55 : 1.0,
            _ => 0.25 + 0.8 * k / (n - 1.0),
        };

        /// <summary>Per-shell alpha, clamped.</summary>
        private static double ShellAlpha(double a, int k, int n) =>
            Math.Clamp(n == 1 ? a : n == 2 ? a * (k == 0 ? 1.1 : 0.45) : a * (0.75 - 0.13 * k), 4, 250);

        /// <summary>One cone shell as a camera-facing triangle from the apex to the
        /// spot's edges; above low quality it fades toward the spot.</summary>
        private void Cone(DrawingContext ctx, in Cam cam, (double, double, double) apex, (double, double, double) target,
            double rad, Color c, double alpha)
        {
            // side is perpendicular to both the beam and the view direction, so the triangle's
            // base lies broadside to the camera and the shell shows its full width from any angle.
            // When the beam points straight along the view the cross product is zero, and X is
            // used.
            var side = Norm(Cross(Norm((target.Item1 - apex.Item1, target.Item2 - apex.Item2, target.Item3 - apex.Item3)), cam.F));
            if (side == (0.0, 0.0, 0.0)) side = (1, 0, 0);
            if (Project(in cam, apex) is not { } pa
                || Project(in cam, Add(target, side, rad)) is not { } pb
                || Project(in cam, Add(target, side, -rad)) is not { } pc) return;
            var tri = new[] { pa, pb, pc };
            IBrush fill;
            if (quality == 0)
                fill = new SolidColorBrush(A(c, alpha));
            else
            {
                // Above low quality a linear gradient runs from the apex at full alpha to the
                // middle of the base, at 0.35 of that alpha on quality 2 and 0.2 on quality 1.
                var mid = new Point((pb.X + pc.X) / 2, (pb.Y + pc.Y) / 2);
                fill = PlanView.Linear(tri, pa, mid, A(c, alpha), A(c, alpha * (quality >= 2 ? 0.35 : 0.2)));
            }
            ctx.DrawGeometry(fill, null, PlanView.PolyGeometry(tri));
        }

        /// <summary>A disc of radius rad around c, lying in the plane with normal n;
        /// flat or radially faded.</summary>
        private void Disc(DrawingContext ctx, in Cam cam, (double, double, double) c, (double, double, double) n,
            double rad, Color col, double alpha, bool radial)
        {
            // DrawArrow's helper-axis rule gives two unit axes in the disc's plane. 20 points, one
            // every 18 degrees, trace the circle, and if any is behind the camera the whole disc
            // is skipped.
            var aux = Math.Abs(n.Item3) > 0.9 ? (1.0, 0.0, 0.0) : (0.0, 0.0, 1.0);
            var u = Norm(Cross(n, aux));
            var v = Norm(Cross(n, u));
            var pl = new List<Point>(20);
            for (int i = 0; i < 20; i++)
            {
                double t = i * Math.PI / 10;
                var q = Project(in cam, Add(Add(c, u, Math.Cos(t) * rad), v, Math.Sin(t) * rad));
                if (q == null) return;
                pl.Add(q.Value);
            }
            IBrush fill = radial ? PlanView.Radial(col, alpha) : new SolidColorBrush(A(col, alpha));
            ctx.DrawGeometry(fill, null, PlanView.PolyGeometry(pl));
        }

        private static readonly IBrush Floor = new SolidColorBrush(Color.FromRgb(20, 20, 25));
        private static readonly IBrush Deck = new SolidColorBrush(Color.FromRgb(42, 42, 52));
        private static readonly IBrush DeckFront = new SolidColorBrush(Color.FromRgb(32, 32, 40));
        private static readonly IBrush Wall = new SolidColorBrush(Color.FromRgb(24, 24, 31));
        private static readonly IPen Edge = new Pen(new SolidColorBrush(Color.FromRgb(72, 72, 85)), 1);
        private static readonly IPen Grid = new Pen(new SolidColorBrush(Color.FromRgb(36, 36, 44)), 1);
        private static readonly IPen Ring = new Pen(new SolidColorBrush(Color.FromRgb(144, 144, 160)), 1);
        /// <summary>
        /// SelRing, HandleBrush and ArrowSelected share one orange, so selected fixtures and zone
        /// handles look alike.
        /// </summary>
        private static readonly IPen SelRing = new Pen(new SolidColorBrush(Color.FromRgb(255, 159, 39)), 2.5);
        private static readonly IPen ZonePen = new Pen(new SolidColorBrush(Color.FromRgb(255, 138, 0)), 2.5);
        private static readonly IBrush HandleBrush = new SolidColorBrush(Color.FromRgb(255, 159, 39));
        private static readonly IBrush KnobBrush = new SolidColorBrush(Color.FromRgb(244, 244, 248));
        private static readonly IPen HandleEdge = new Pen(new SolidColorBrush(Color.FromArgb(200, 32, 32, 36)), 1);
        // Arrow styling.
        private static readonly Color ArrowIdle = Color.FromRgb(140, 148, 166);
        private static readonly Color ArrowSelected = Color.FromRgb(255, 159, 39);
        /// <summary>
        /// ArrowLight is normalised, so its dot product with a unit face normal in Face is a true
        /// cosine.
        /// </summary>
        private static readonly (double, double, double) ArrowLight = Norm((0.35, 0.6, 1.0));
        /// <summary>
        /// The outline has 64 samples and is closed by the modulo, which joins the last point to
        /// the first; corner handles are 8 px squares. Every plan point goes into the room through
        /// SimZone.FoldLifted with a small lift: 0.08 for the line, 0.1 for the handles and knob.
        /// </summary>
        private void DrawZone(DrawingContext ctx, in Cam cam, in SimRoom room, ZoneField z)
        {
            var outline = SimZone.Outline(z, 64);
            for (int i = 0; i < outline.Count; i++)
            {
                var a = outline[i]; var c = outline[(i + 1) % outline.Count];
                if (Project(in cam, SimZone.FoldLifted(in room, a.Item1, a.Item2, 0.08)) is { } pa
                    && Project(in cam, SimZone.FoldLifted(in room, c.Item1, c.Item2, 0.08)) is { } pc)
                    ctx.DrawLine(ZonePen, pa, pc);
            }
            foreach (var (cx, cy) in SimZone.Corners(z))
                if (Project(in cam, SimZone.FoldLifted(in room, cx, cy, 0.1)) is { } p)
                    ctx.DrawRectangle(HandleBrush, HandleEdge, new Rect(p.X - 4, p.Y - 4, 8, 8));
            // The knob point is 0.6 past −z.B on the zone's local second axis, turned into plan
            // coordinates by ToPlan.
            var (kx, ky) = z.ToPlan(0, -z.B - 0.6);
            if (Project(in cam, SimZone.FoldLifted(in room, kx, ky, 0.1)) is { } k2)
                ctx.DrawEllipse(KnobBrush, HandleEdge, k2, 5, 5);
        }

        // Pointer drag state.

        private enum Drag { None, Orbit, Pan, Aim, Zone }
        /// <summary>
        /// Set on press, read on every move, and reset to None on release or capture loss.
        /// </summary>
        private Drag drag;
        /// <summary>
        /// Previous pointer position, used for per-move deltas; downAt keeps the press position for
        /// the click-or-drag test.
        /// </summary>
        private Point last;

        // ---- Tool hit-testing (uses the same camera as Render). ----

        /// <summary>Ray–surface intersection: nearest of deck, floor and the four walls
        /// that the ray hits. Surface 0 is horizontal (deck or floor), 1 the back wall,
        /// 2 the left, 3 the right and 4 the front wall.</summary>
        private (int Surface, double U, double V, (double, double, double) Pt)? SurfaceHit(Point px)
        {
            // Until something has been rendered there is no camera to cast the ray from.
            if (lastCam is not { } cam) return null;
            var room = lastRoom;
            var (m, d) = Ray(in cam, px);
            double best = double.MaxValue;
            (int, double, double, (double, double, double))? hit = null;
            void Hit(double t, int s, double u, double v, (double, double, double) p)
            {
                // Only hits in front of the eye, within 500 units and nearer than the best so far
                // are kept, so the result is the closest surface struck.
                if (t <= 0 || t > 500 || t >= best) return;
                best = t;
                hit = (s, u, v, p);
            }
            // Deck top and floor.
            if (Math.Abs(d.Item3) > 1e-6)
            {
                // Each plane is solved on one axis as t = (plane − origin) / direction, then the
                // other two coordinates are checked against the surface's bounds. Example: an eye
                // at height 8 with d.z = −0.5 meets the floor at t = 16. The deck and the floor
                // both report surface 0, and the nearer one wins.
                double t = (room.StageH - m.Item3) / d.Item3, x = m.Item1 + d.Item1 * t, y = m.Item2 + d.Item2 * t;
                if (x >= room.StageX0 && x <= room.StageX0 + room.StageW && y >= 0 && y <= room.StageD)
                    Hit(t, 0, x, y, (x, y, room.StageH));
                t = (0 - m.Item3) / d.Item3; x = m.Item1 + d.Item1 * t; y = m.Item2 + d.Item2 * t;
                if (x >= 0 && x <= room.W && y >= 0 && y <= room.D)
                    Hit(t, 0, x, y, (x, y, 0));
            }
            // Back and front walls.
            if (Math.Abs(d.Item2) > 1e-6)
            {
                // A ray parallel to these walls skips them by the guard above. For the back and
                // front walls U is X and V is the height.
                double t = (0 - m.Item2) / d.Item2, x = m.Item1 + d.Item1 * t, z = m.Item3 + d.Item3 * t;
                if (x >= 0 && x <= room.W && z >= 0 && z <= room.H) Hit(t, 1, x, z, (x, 0, z));
                t = (room.D - m.Item2) / d.Item2; x = m.Item1 + d.Item1 * t; z = m.Item3 + d.Item3 * t;
                if (x >= 0 && x <= room.W && z >= 0 && z <= room.H) Hit(t, 4, x, z, (x, room.D, z));
            }
            // Left and right walls.
            if (Math.Abs(d.Item1) > 1e-6)
            {
                // For the side walls U is Y and V is the height.
                double t = (0 - m.Item1) / d.Item1, y = m.Item2 + d.Item2 * t, z = m.Item3 + d.Item3 * t;
                if (y >= 0 && y <= room.D && z >= 0 && z <= room.H) Hit(t, 2, y, z, (0, y, z));
                t = (room.W - m.Item1) / d.Item1; y = m.Item2 + d.Item2 * t; z = m.Item3 + d.Item3 * t;
                if (y >= 0 && y <= room.D && z >= 0 && z <= room.H) Hit(t, 3, y, z, (room.W, y, z));
            }
            if (hit is not { } h) return null;
            return (h.Item1, h.Item2, h.Item3, h.Item4);
        }

        /// <summary>Plan-coordinate hit point for the zone tool; the surface it struck
        /// decides how it unfolds onto the plan.</summary>
        private (double px, double py)? PlanHit(Point p)
        {
            // Null when the ray strikes no surface.
            if (SurfaceHit(p) is not { } sh) return null;
            return SimZone.Unfold(in lastRoom, sh.Surface, sh.U, sh.V);
        }

        /// <summary>Nearest fixture with a stage position, by projected screen hit radius.</summary>
        private string FixtureAt(Point p)
        {
            // Picking reads positions from the venue's fixtures, not from the readout, and skips
            // fixtures that are out of order, invisible or in a hidden category.
            if (lastCam is not { } cam || session == null) return null;
            string best = null;
            double bd = 100; // 10px pick radius, squared
            foreach (var f in session.Patch.Venue.Fixtures)
            {
                if (f.OutOfOrder || f.Invisible) continue;
                var pos = f.Position; if (pos == null || pos.Length < 3) continue;
                // Fixtures in hidden categories can't be picked.
                if (Readout.HiddenCategories.Count > 0 && Readout.HiddenCategories.Contains(SimReadout.CategoryOf(f, session.Patch))) continue;
                var q = Project(in cam, pos[0], pos[1], pos[2]);
                if (q == null) continue;
                var dx = q.Value.X - p.X; var dy = q.Value.Y - p.Y; var d = dx * dx + dy * dy;
                // The nearest projected centre within 10 px wins. Depth plays no part, so of two
                // overlapping fixtures the one whose centre is closer on screen is picked.
                if (d < bd) { bd = d; best = f.Id; }
            }
            return best;
        }

        /// <summary>The aim bubble: X/Y from where the ray struck; on a wall, also its
        /// height above the deck.</summary>
        private void AimAt(Point p)
        {
            if (plan == null || SurfaceHit(p) is not { } sh) return;
            (double X, double Y) = lastRoom.ToStage(sh.Pt.Item1, sh.Pt.Item2);
            // A floor or deck hit passes no height. A wall hit passes its height above the deck,
            // never below 0: a wall point at 1.5 with a deck of 1 gives 0.5.
            plan.AimMove(X, Y, sh.Surface != 0 ? Math.Max(0, sh.Pt.Item3 - lastRoom.StageH) : null);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            var pt = e.GetCurrentPoint(this);
            var pos = e.GetPosition(this);
            // Position and buttons are saved here for OnPointerReleased's click test.
            last = downAt = pos;
            moved = false;
            leftDown = pt.Properties.IsLeftButtonPressed;
            bool canEdit = session != null && RenderOn && plan != null;

            // The order matters. The middle button always pans. The left button edits a zone or
            // aims only when editing is possible and that tool is active. A left double-click
            // resets the camera and returns without capture. Everything else, the right button
            // included, orbits.
            if (pt.Properties.IsMiddleButtonPressed) { drag = Drag.Pan; }
            else if (leftDown && canEdit && Mode == PlanView.Tool.Zone)
            {
                // A press that strikes no surface starts no zone edit.
                if (PlanHit(pos) is not { } z0 || lastCam is not { } cam0) return;
                // cam0 and room0 are local copies, so the projector given to Zone.Begin keeps the
                // view from the moment of the press even after later renders replace lastCam.
                var room0 = lastRoom;
                plan.Zone.Begin(z0.px, z0.py, pos,
                    (px, py) => Project(in cam0, SimZone.FoldLifted(in room0, px, py, 0.1)), 0.6, 12);
                plan.ZoneRedraw(); drag = Drag.Zone;
            }
            else if (leftDown && canEdit && Mode == PlanView.Tool.Aim)
            { drag = Drag.Aim; AimAt(pos); }
            else if (leftDown && e.ClickCount == 2) { yaw = 0; pitch = 22; distance = -1; panOffset = default; InvalidateVisual(); return; }
            else { drag = Drag.Orbit; }
            // With capture, move and release events keep coming to this control when the pointer
            // leaves it mid-drag.
            e.Pointer.Capture(this);
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (drag == Drag.None) return;
            var p = e.GetPosition(this);
            double dx = p.X - last.X, dy = p.Y - last.Y;
            // Once the pointer has strayed more than 3 px from the press (X and Y distances
            // summed), moved stays true for the rest of the gesture, and the release no longer
            // counts as a click.
            if (Math.Abs(p.X - downAt.X) + Math.Abs(p.Y - downAt.Y) > 3) moved = true;
            switch (drag)
            {
                case Drag.Zone:
                    if (PlanHit(p) is not { } hit || plan == null) return;
                    // Every move updates the zone and applies it live; the final, non-live apply
                    // happens on release or capture loss.
                    plan.Zone.Update(hit.px, hit.py, in lastRoom);
                    plan.ZoneApply(live: true);
                    break;
                case Drag.Aim: AimAt(p); break;
                case Drag.Pan: Slide(dx, dy); break;
                case Drag.Orbit:
                    // Shift + drag slides the camera instead of orbiting.
                    if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) Slide(dx, dy);
                    else
                    {
                        // Orbit speed is 0.4 degrees of yaw and 0.3 degrees of pitch per pixel;
                        // dragging right lowers the yaw.
                        yaw -= dx * 0.4;
                        pitch = Math.Clamp(pitch + dy * 0.3, 2, 85);
                        InvalidateVisual();
                    }
                    break;
            }
            last = p;
        }

        /// <summary>Translate the camera along its current right/up axes; the orbit
        /// target moves with it through panOffset.</summary>
        private void Slide(double dx, double dy)
        {
            if (lastCam is not { } cam) return;
            // scale turns pixels into metres at the orbit distance: with distance 20 and Focal
            // 500, one pixel moves the target 0.04. The right axis gets −dx and the up axis +dy,
            // so the scene follows the pointer.
            double scale = distance / Math.Max(1, cam.Focal);
            panOffset = Add(Add(panOffset, cam.R, -dx * scale), cam.U, dy * scale);
            InvalidateVisual();
        }

        private Point downAt;
        private bool moved;
        private bool leftDown;

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            // A right-drag orbits the camera; swallow its release so the context menu
            // only opens on a click.
            if (e.InitialPressMouseButton == MouseButton.Right
                && drag == Drag.Orbit && moved) e.Handled = true;
            base.OnPointerReleased(e);
            // drag is cleared before anything else, so a capture-lost event raised by this release
            // finds nothing left to finish.
            var was = drag;
            drag = Drag.None;
            if (was == Drag.Zone && plan != null)
            {
                // End reports whether the edit is committed: a committed edit is applied for good,
                // and otherwise the plan only redraws.
                bool applied = plan.Zone.End();
                e.Pointer.Capture(null);
                if (applied) plan.ZoneApply(live: false); else plan.ZoneRedraw();
                return;
            }
            e.Pointer.Capture(null);
            if (was == Drag.Aim) { plan?.AimEnd(); return; }
            // The rest runs only for an unmoved left click that began as an orbit, and only with a
            // plan, a session and rendering on.
            if (was != Drag.Orbit || moved || e.InitialPressMouseButton != MouseButton.Left || plan == null || session == null || !RenderOn) return;
            var pos = e.GetPosition(this);
            if (Mode == PlanView.Tool.Orient)
            {
                // With the orient tool, only a hit on the deck or the floor requests an
                // orientation, at that point's X and Y.
                if (SurfaceHit(pos) is { Surface: 0 } h) plan.RequestOrient(h.Pt.Item1, h.Pt.Item2);
                return;
            }
            // Otherwise a click near a fixture toggles its selection; a click on empty space
            // changes nothing.
            if (FixtureAt(pos) is { } id) plan.ToggleSelected(id);
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            // A capture loss mid-drag would otherwise leave `drag` stuck on Zone/Aim,
            // so finish the drag here as a release would.
            base.OnPointerCaptureLost(e);
            var was = drag;
            drag = Drag.None;
            if (was == Drag.Zone && plan != null)
            {
                if (plan.Zone.End()) plan.ZoneApply(live: false); else plan.ZoneRedraw();
            }
            if (was == Drag.Aim) plan?.AimEnd();
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (distance < 0) return; // not initialized yet
            // Zoom the eye toward/away from the camera's current focus point.
            distance = Math.Clamp(distance * (e.Delta.Y > 0 ? 0.9 : 1.1), 3, 200);
            InvalidateVisual();
        }

        /// <summary>Programmatic view preset (used by the view tabs).</summary>
        public void SetView(double yawDeg, double pitchDeg)
        {
            // Distance and pan stay as they are.
            yaw = yawDeg; pitch = pitchDeg; InvalidateVisual();
        }

        private Cam MakeCam(Rect b, in SimRoom r)
        {
            // Orbit target: centre of the stage, a metre above the deck, plus any pan.
            var target = (x: r.StageX0 + r.StageW / 2.0 + panOffset.Item1, y: r.StageD * 0.5 + panOffset.Item2,
                          z: Math.Max(1.0, r.StageH + 1.0) + panOffset.Item3);
            // Default distance fits the room.
            if (distance < 0) distance = Math.Max(r.D, r.W) * 1.05;
            // The eye lies on a sphere of radius distance around the target: yaw 0 with pitch 0
            // puts it straight out along +Y, and pitch 90 puts it overhead.
            double yr = yaw * Math.PI / 180, pr = pitch * Math.PI / 180;
            var eye = (target.x + distance * Math.Sin(yr) * Math.Cos(pr),
                       target.y + distance * Math.Cos(yr) * Math.Cos(pr),
                       target.z + distance * Math.Sin(pr));
            var f = Norm((target.x - eye.Item1, target.y - eye.Item2, target.z - eye.Item3));
            // Right vector from world up (+Z).
            var rVec = Norm(Cross((0.0, 0.0, 1.0), f));
            // u needs no normalising, because f and rVec are perpendicular unit vectors.
            var u = Cross(f, rVec);
            // The constant is the half-angle of the vertical field of view in radians. Focal
            // follows the control's height, so the scene keeps the same vertical framing at any
            // window size.
            double focal = b.Height / (2 * Math.Tan(0.4363323129985824)); // pixels per unit at unit depth
            // The principal point is the centre of the control.
            return new Cam(eye.Item1, eye.Item2, eye.Item3, f, rVec, u, focal, b.Width / 2, b.Height / 2);
        }
    }
}
