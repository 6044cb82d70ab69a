using DorviVex.Core.Files;
using DorviVex.Core.Qlc;

namespace DorviVex.Core.Render;

/// <summary>
/// Direction and floor-impact of a beam.
///
/// A beam is fixed by two measured things: where the fixture sits in the room
/// (<c>pos</c>) and which way its head points. The head is where the two differ:
///  - a CONVENTIONAL light does not move, so its head is the angle it was given,
///    and absent that it is deduced from where it hangs and where the stage is;
///  - a MOVER's head does move, and the analytic aim below is the primary source.
///    A hand calibration, when the head carries one, overrides it.
///
/// Coordinates are metres, x to the right of the stage, y down the room
/// (y = roomD is the back wall), z up (z = 0 is the floor).
/// </summary>
public static class FixtureAim
{
    /// <summary>
    /// True when the fixture carries an authored orientation at all — a rotation
    /// with at least three angles.
    /// </summary>
    public static bool HasOrientation(PatchedFixture f)
    {
        var r = f.Rotation;
        return r is not null && r.Length >= 3;
    }

    /// <summary>
    /// Yaw about the vertical axis — the third of the three stored angles.
    /// 0 when unauthored.
    /// </summary>
    public static double YawOf(PatchedFixture f) => f.Rotation is { Length: >= 3 } r ? r[2] : 0;

    /// <summary>
    /// Pitch below horizontal (+ = down) — the first of the three stored angles.
    /// 0 when unauthored.
    /// </summary>
    public static double PitchOf(PatchedFixture f) => f.Rotation is { Length: >= 3 } r ? r[0] : 0;

    /// <summary>
    /// Store a yaw and pitch in the fixture's rotation. The middle angle is kept
    /// when the fixture already carries one.
    /// </summary>
    public static void SetOrientation(PatchedFixture f, double yawDeg, double pitchDeg)
    {
        var r = f.Rotation is { Length: >= 3 } ? f.Rotation : new double[3];
        r[0] = pitchDeg;
        r[2] = yawDeg;
        f.Rotation = r;
    }

    /// <summary>
    /// Drop the fixture's authored orientation, so its aim is deduced from the room.
    /// </summary>
    public static void ClearOrientation(PatchedFixture f) => f.Rotation = null;

    /// <summary>
    /// Unit direction a fixture with the given yaw (about the vertical axis) and
    /// pitch below horizontal shines along, in the room's frame {x, y, z} — z up.
    /// Yaw 0 and pitch 0 point along +y.
    /// </summary>
    public static (double X, double Y, double Z) Direction(double yawDeg, double pitchDeg)
    {
        double p = pitchDeg * Math.PI / 180.0;
        double px = 0;
        double py = Math.Cos(p);
        double pz = -Math.Sin(p);
        if (yawDeg != 0)
        {
            double y = yawDeg * Math.PI / 180.0;
            double c = Math.Cos(y), s = Math.Sin(y);
            double nx = px * c - py * s;
            py = px * s + py * c;
            px = nx;
        }
        return (px, py, pz);
    }

    /// <summary>
    /// Yaw and pitch (both in degrees) that point a beam from <paramref name="pos"/>
    /// at the floor point <paramref name="tx"/>, <paramref name="ty"/>, <paramref name="tz"/>.
    /// Pitch is measured below horizontal (+ = down).
    /// </summary>
    /// <remarks>
    /// Yaw is dropped when the target is straight below the fixture, where it is
    /// unconstrained: <paramref name="currentYaw"/> wins then, so a beam that is
    /// already pointing straight down does not spin about for no reason.
    /// </remarks>
    public static (double Yaw, double Pitch) AimAt(double[] pos,
        double tx, double ty, double tz, double currentYaw = 0)
    {
        double dx = tx - pos[0], dy = ty - pos[1], dz = tz - pos[2];
        double horizontal = Math.Sqrt(dx * dx + dy * dy);
        double pitch = Math.Atan2(-dz, horizontal) * 180.0 / Math.PI;
        double yaw = horizontal < 1e-6 ? currentYaw : Math.Atan2(-dx, dy) * 180.0 / Math.PI;
        return (yaw, pitch);
    }

    /// <summary>
    /// The analytic primary path, given the fixture's Rotation and position.
    /// Falls back to <see cref="Deduced"/> when no Rotation was authored.
    /// </summary>
    public static (double x, double y, double z) Impact(
        PatchedFixture f, double[] pos, double roomW, double roomD, double roomH,
        double stageX0, double stageW, double stageD, double stageH)
    {
        if (!HasOrientation(f))
        {
            return Deduced(f, pos, roomW, roomD, stageX0, stageW, stageD);
        }

        var (dx, dy, dz) = Direction(YawOf(f), PitchOf(f));
        var hit = LyreAim.RoomImpactDir(pos, dx, dy, dz,
            roomW, roomD, roomH, stageX0, stageW, stageD, stageH);
        return hit ?? (pos[0] + dx * 8.0, pos[1] + dy * 8.0, Math.Max(0, pos[2] + dz * 8.0));
    }

    /// <summary>
    /// Unit direction of a fixture's beam for its current pan and tilt. Returns null
    /// when it should not be drawn at all — a fixture without direction or one marked
    /// invisible — and for a mover that has neither a calibration nor a definition
    /// with a pan range.
    /// </summary>
    public static (double dirX, double dirY, double dirZ)? BeamDirection(
        PatchedFixture f, QlcFixtureDef? def, double[] pos, double pan, double tilt,
        bool mover, double roomW, double roomD, double stageX0, double stageW, double stageD, double roomH)
    {
        if (f.NoDirection || f.Invisible)
        {
            return null;
        }

        (double X, double Y, double Z) beam;
        if (mover)
        {
            var cal = f.Calibration;
            if (cal is { Ok: true }
                && LyreAim.CalibratedImpact(cal, pan, tilt, stageX0, stageW, stageD, 0, roomH) is { } hit)
            {
                beam = hit;
            }
            else
            {
                return def is not null && def.PanMaxDeg > 0
                    ? LyreAim.Direction(pan, tilt, def.PanMaxDeg, def.TiltMaxDeg, f.Upright, YawOf(f))
                    : null;
            }
        }
        else
        {
            if (HasOrientation(f))
            {
                return Direction(YawOf(f), PitchOf(f));
            }
            beam = Deduced(f, pos, roomW, roomD, stageX0, stageW, stageD);
        }

        double dx = beam.X - pos[0];
        double dy = beam.Y - pos[1];
        double dz = beam.Z - pos[2];
        double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        return len < 1e-6 ? null : (dx / len, dy / len, dz / len);
    }

    /// <summary>
    /// Point a fixture's state puts its beam on, in the room's metres. A conventional
    /// light uses <see cref="Impact(PatchedFixture, double[], double, double, double, double, double, double, double)"/>;
    /// a mover uses its calibration first, then its definition's pan and tilt ranges.
    /// Null when the fixture is not drawn or a mover has no definition to fall back on.
    /// </summary>
    public static (double X, double Y, double Z)? BeamImpact(
        PatchedFixture f, QlcFixtureDef? def, double[] pos, double pan, double tilt,
        bool mover, double roomW, double roomD, double roomH,
        double stageX0, double stageW, double stageD, double stageH)
    {
        if (f.NoDirection || f.Invisible)
        {
            return null;
        }
        if (!mover)
        {
            return Impact(f, pos, roomW, roomD, roomH, stageX0, stageW, stageD, stageH);
        }
        var cal = f.Calibration;
        if (cal is { Ok: true }
            && LyreAim.CalibratedImpact(cal, pan, tilt, stageX0, stageW, stageD, stageH, roomH) is { } floor)
        {
            return floor;
        }
        if (def is null)
        {
            return null;
        }
        return LyreAim.RoomImpact(pos, pan, tilt, def.PanMaxDeg, def.TiltMaxDeg,
                                  roomW, roomD, roomH, stageX0, stageW, stageD, stageH,
                                  f.Upright, YawOf(f));
    }

    /// <summary>
    /// Deduced aim (fallback when no Rotation exists), as a floor point in room metres:
    ///   - a COB hanging more than half a metre beyond the stage depth aims at the
    ///     back wall when it hangs near the middle of the room, otherwise at the
    ///     nearer side wall;
    ///   - anything else aims at the stage, at its own x kept inside the stage and
    ///     halfway across the stage depth.
    /// </summary>
    public static (double X, double Y, double Z) Deduced(PatchedFixture f, double[] pos,
        double roomW, double roomD, double stageX0, double stageW, double stageD)
    {
        double x = pos[0], y = pos[1];
        bool cobAtTruss = y > stageD + 0.5 && f.Name.StartsWith("COB", StringComparison.OrdinalIgnoreCase);
        if (cobAtTruss)
        {
            if (Math.Abs(x - roomW / 2.0) < roomW / 6.0)
            {
                return (x, roomD, 0);
            }
            return (x < roomW / 2.0 ? 0 : roomW, y, 0);
        }
        double width = Math.Max(1, stageW);
        double tx = Math.Clamp(x, stageX0 + 0.5, stageX0 + width - 0.5);
        double ty = stageD * 0.5;
        return (tx, ty, 0);
    }
}
