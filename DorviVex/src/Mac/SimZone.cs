/*
 * Models a room as a floor with a raised stage and four walls, and drives the pointer gestures
 * that trace, move, resize and rotate one rectangular or elliptical zone on the plan. Plan points
 * outside the room rectangle stand for points on a wall: Fold turns the distance past a wall into
 * height above that wall's base, and Unfold maps back. A gesture runs Begin, then Update on each
 * pointer move, then End or Cancel. Begin snapshots the zone and the grab point, which Update and
 * End depend on.
 */
using System;
using System.Collections.Generic;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
namespace DorviVex.Mac;
/// <summary>La pièce à 4 surfaces (<see cref="SimRoom.Of"/>).</summary>
public readonly record struct SimRoom(double W, double D, double H,
    double StageX0, double StageW, double StageD, double StageH)
{
    /// <summary>
    /// Missing RoomSize entries default to 12, 18 and 8. The stage is kept inside the width: for
    /// W=12, StageX=10 and StageWidth=5, the width is cut to 2, and a width of 0 or less runs the
    /// stage to the right wall.
    /// </summary>
    public static SimRoom Of(DorviVex.Core.Files.Venue v)
    {
        var W = v.RoomSize.Length > 0 ? v.RoomSize[0] : 12.0;
        var D = v.RoomSize.Length > 1 ? v.RoomSize[1] : 18.0;
        var H = v.RoomSize.Length > 2 ? v.RoomSize[2] : 8.0;
        var x0 = Math.Clamp(v.StageX, 0, W);
        var sw = v.StageWidth > 0 ? Math.Min(v.StageWidth, W - x0) : (W - x0);
        return new SimRoom(W, D, H, x0, sw, v.StageDepth, v.StageHeight);
    }
    /// <summary>
    /// U goes from 0 at the stage's left edge to 1 at its right edge, and V is flipped so y=0 gives
    /// 1. For StageX0=2, StageW=4 and StageD=5, the point (4,1) gives (0.5,0.8). The 0.01 floor
    /// avoids division by zero.
    /// </summary>
    public (double U, double V) ToStage(double mx, double my)
        => ((mx - StageX0) / Math.Max(0.01, StageW), 1 - my / Math.Max(0.01, StageD));
    /// <summary>
    /// The stage spans y from 0 to StageD against the y=0 wall, with edges inclusive.
    /// </summary>
    public double FloorHeightAt(double x, double y)
        => (x >= StageX0 && x <= StageX0 + StageW && y >= 0 && y <= StageD) ? StageH : 0.0;
}

/// <summary>La piste de traçage + la projection.</summary>
public sealed class SimZone
{
    public ZoneField? Zone { get; set; }
    public bool Ellipse { get; set; }

    public enum Gesture { None, Trace, Move, Resize, Rotate }
    public Gesture Active { get; private set; } = Gesture.None;

    /// <summary>Zone utilisable : A et B ≥ 0.05.</summary>
    public bool Usable => Zone is { A: >= 0.05, B: >= 0.05 };
    /// <summary>
    /// Copy of the zone taken at Begin; Move and Resize measure from it, and End restores it.
    /// </summary>
    private ZoneField? orig;
    private (double X, double Y) grab;
    /// <summary>
    /// Pointer angle at the previous rotate update, so rotation adds up small wrapped deltas.
    /// </summary>
    private double rotPrev;
    private long lastLive;

    public const double RotDist3D = 0.6;
    public const double RotDistPx = 22;

    /// <summary>Monde → repère local de la zone.</summary>
    public static (double X, double Y) ToLocal(ZoneField z, double x, double y)
    {
        // Rotates the offset by -Angle. With Angle=π/2, the point (Cx, Cy+1) gives local (1,0).
        double dx = x - z.Cx, dy = y - z.Cy, c = Math.Cos(z.Angle), s = Math.Sin(z.Angle);
        return (dx * c + dy * s, -dx * s + dy * c);
    }

    public static bool Contains(ZoneField z, double x, double y)
    {
        // A degenerate zone contains nothing, which also keeps the ellipse test from dividing by
        // zero.
        if (z.A <= 0 || z.B <= 0) return false;
        var (lx, ly) = ToLocal(z, x, y);
        return z.Ellipse ? (lx * lx) / (z.A * z.A) + (ly * ly) / (z.B * z.B) <= 1
                         : Math.Abs(lx) <= z.A && Math.Abs(ly) <= z.B;
    }

    /// <summary>Coins du rectangle, dans l'ordre du contour.</summary>
    public static (double X, double Y)[] Corners(ZoneField z) => new[]
    {
        z.ToPlan(-z.A, -z.B), z.ToPlan(z.A, -z.B), z.ToPlan(z.A, z.B), z.ToPlan(-z.A, z.B)
    };

    /// <summary>
    /// Ellipse points are spaced evenly in parameter angle. A rectangle gets n/4 points per side,
    /// starting at each corner and stopping before the next corner, so no point repeats; n=10 gives
    /// 8 points, and n below 4 gives just the corners.
    /// </summary>
    public static List<(double X, double Y)> Outline(ZoneField z, int n)
    {
        var p = new List<(double, double)>(n);
        if (z.Ellipse)
            for (int i = 0; i < n; i++)
            {
                double t = i * 2 * Math.PI / n;
                p.Add(z.ToPlan(z.A * Math.Cos(t), z.B * Math.Sin(t)));
            }
        else
        {
            var c = Corners(z);
            int per = Math.Max(1, n / 4);
            for (int k = 0; k < 4; k++)
            {
                var (x0, y0) = c[k];
                var (x1, y1) = c[(k + 1) % 4];
                for (int i = 0; i < per; i++)
                {
                    double t = (double)i / per;
                    p.Add((x0 + (x1 - x0) * t, y0 + (y1 - y0) * t));
                }
            }
        }
        return p;
    }

    /// <summary>Surface de la pièce (0 sol, 1 mur du fond, 2 gauche, 3 droite, 4 mur de face).</summary>
    public static int SurfaceAt(in SimRoom r, double x, double y)
        => y < 0 ? 1 : y > r.D ? 4 : x < 0 ? 2 : x > r.W ? 3 : 0;

    /// <summary>
    /// Hauteur du haut du podium au pied d'une surface, le long de son axe :
    /// 0 hors scène, sinon la hauteur de la scène.
    /// </summary>
    public static double WallBaseAt(in SimRoom r, int surf, double along) => surf switch
    {
        1 => r.FloorHeightAt(along, 0),
        4 => r.FloorHeightAt(along, r.D),
        2 => r.FloorHeightAt(0, along),
        3 => r.FloorHeightAt(r.W, along),
        _ => 0.0,
    };
    /// <summary>
    /// SurfaceAt tests y before x, so a point beyond a corner lands on the back or front wall.
    /// Height is the wall base plus the overshoot, capped at H. With y=-3 beside a stage 1 high,
    /// the point goes to the back wall at height 4.
    /// </summary>
    public static (double X, double Y, double Z) Fold(in SimRoom r, double x, double y)
    {
        int s = SurfaceAt(r, x, y);
        // Clamping the along-wall coordinate pins corner overshoot to the wall's edge.
        double cx = System.Math.Clamp(x, 0, r.W), cy = System.Math.Clamp(y, 0, r.D);
        return s switch
        {
            1 => (cx, 0, System.Math.Min(WallBaseAt(r, 1, cx) - y, r.H)),
            4 => (cx, r.D, System.Math.Min(WallBaseAt(r, 4, cx) + y - r.D, r.H)),
            2 => (0, cy, System.Math.Min(WallBaseAt(r, 2, cy) - x, r.H)),
            3 => (r.W, cy, System.Math.Min(WallBaseAt(r, 3, cy) + x - r.W, r.H)),
            _ => (x, y, r.FloorHeightAt(x, y)),
        };
    }

    /// <summary>
    /// Le repli décollé de la surface (hors du mur, ou au-dessus du sol) :
    /// un repli plaqué sur le mur se confond avec la pièce et la zone devient invisible.
    /// </summary>
    public static (double X, double Y, double Z) FoldLifted(in SimRoom r, double x, double y, double lift)
    {
        // The lift points into the room for a wall and upward for the floor.
        var (fx, fy, h) = Fold(r, x, y);
        return SurfaceAt(r, x, y) switch
        {
            1 => (fx, fy + lift, h),
            4 => (fx, fy - lift, h),
            2 => (fx + lift, fy, h),
            3 => (fx - lift, fy, h),
            _ => (fx, fy, h + lift),
        };
    }

    /// <summary>Maille de surface → monde (inverse de <see cref="Fold"/>).</summary>
    public static (double X, double Y) Unfold(in SimRoom r, int surf, double u, double v) => surf switch
    {
        0 => (u, v),
        1 => (u, -System.Math.Max(0, v - WallBaseAt(r, 1, u))),
        4 => (u, r.D + System.Math.Max(0, v - WallBaseAt(r, 4, u))),
        2 => (-System.Math.Max(0, v - WallBaseAt(r, 2, u)), u),
        _ => (r.W + System.Math.Max(0, v - WallBaseAt(r, 3, u)), u),
    };

    static double Dist(Avalonia.Point a, Avalonia.Point b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Début d'un geste : poignée ↻ → tourner, coin → redimensionner, dedans → déplacer ;
    /// sinon on repart à zéro (trace).
    /// </summary>
    public void Begin(double x, double y, Avalonia.Point screen,
                      Func<double, double, Avalonia.Point?> project, double rotDist, double tolPx)
    {
        // A clone keeps the snapshot unchanged while Update edits Zone; it is null when there is
        // no zone.
        orig = Zone?.Clone();
        grab = (x, y);
        var z = Zone;
        if (z != null)
        {
            // The rotate handle sits rotDist beyond the -B edge on the local axis. It is tested
            // first, then the corners, then the inside; any other press traces a new zone in place
            // of the old one.
            var (rx, ry) = z.ToPlan(0, -z.B - rotDist);
            var handle = project(rx, ry);
            if (handle is { } hp && Dist(hp, screen) <= tolPx)
            {
                Active = Gesture.Rotate;
                // The π/2 offset matches Update's, and only differences are used.
                rotPrev = Math.Atan2(y - z.Cy, x - z.Cx) + Math.PI / 2;
                return;
            }
            foreach (var (cx, cy) in Corners(z))
            {
                var p = project(cx, cy);
                // A corner that projects to null is skipped.
                if (p is not { } cp || Dist(cp, screen) > tolPx) continue;
                Active = Gesture.Resize;
                return;
            }
            if (Contains(z, x, y)) { Active = Gesture.Move; return; }
        }
        Active = Gesture.Trace;
        Zone = new ZoneField { Cx = x, Cy = y, A = 0, B = 0, Ellipse = Ellipse };
    }

    public void Update(double x, double y, in SimRoom room)
    {
        var z = Zone;
        if (z == null) return;
        switch (Active)
        {
            case Gesture.Trace:
                // The grab point and the pointer are opposite corners: grab (1,1) and pointer
                // (5,3) give centre (3,2), A=2 and B=1.
                z.Cx = (grab.X + x) / 2; z.Cy = (grab.Y + y) / 2;
                z.A = Math.Abs(x - grab.X) / 2; z.B = Math.Abs(y - grab.Y) / 2;
                break;
            case Gesture.Move:
                // Offsets come from orig rather than the last update, so moves do not drift.
                z.Cx = orig!.Cx + (x - grab.X);
                z.Cy = orig!.Cy + (y - grab.Y);
                break;
            case Gesture.Resize:
                // The pointer's position in the original frame sets both half-extents
                // symmetrically about the fixed centre. The 0.05 floor keeps the zone Usable.
                var (lx, ly) = ToLocal(orig!, x, y);
                z.A = Math.Max(0.05, Math.Abs(lx));
                z.B = Math.Max(0.05, Math.Abs(ly));
                break;
            case Gesture.Rotate:
                double ang = Math.Atan2(y - z.Cy, x - z.Cx) + Math.PI / 2;
                // Wrapping keeps the step within ±π, so crossing the atan2 seam does not spin a
                // full turn: from 3.1 to -3.1 the step is about +0.08, not -6.2.
                double d = ang - rotPrev;
                while (d > Math.PI) d -= 2 * Math.PI;
                while (d < -Math.PI) d += 2 * Math.PI;
                z.Angle += d;
                rotPrev = ang;
                break;
        }
        // The centre may sit at most H beyond any wall, which is as far as Fold can reach up a
        // wall.
        z.Cx = Math.Clamp(z.Cx, -room.H, room.W + room.H);
        z.Cy = Math.Clamp(z.Cy, -room.H, room.D + room.H);
    }
    /// <summary>Fin ; zone trop petite ⇒ rejetée (trace annulée / restaure). Vrai si zone.</summary>
    public bool End()
    {
        var g = Active;
        Active = Gesture.None;
        // Fires when either half-extent is under 0.05. A traced zone is dropped, and any other
        // gesture restores the snapshot.
        if (Zone is { A: < 0.05, B: < 0.05 } or { A: < 0.05 } or { B: < 0.05 })
            Zone = g == Gesture.Trace ? null : orig;
        return Zone != null;
    }

    public void Cancel()
    {
        Active = Gesture.None;
        // Drops the zone outright rather than restoring the snapshot.
        Zone = null;
    }

    /// <summary>Throttle des envois DMX live pendant le geste.</summary>
    public bool LiveDue()
    {
        // Returns true at most once every 25 ms of the monotonic tick count.
        long now = Environment.TickCount64;
        if (now - lastLive < 25) return false;
        lastLive = now;
        return true;
    }

    /// <summary>
    /// Sets the angle rather than adding to it, so 90 gives π/2; nothing happens when there is no
    /// zone.
    /// </summary>
    public void SetAngleDegrees(double deg)
    {
        var z = Zone;
        if (z == null) return;
        z.Angle = deg * Math.PI / 180;
        rotPrev = z.Angle;
    }
}
