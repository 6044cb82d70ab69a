namespace DorviVex.Core;

using DorviVex.Core.Files;

/// <summary>
/// Pan/tilt geometry for moving heads. It gives the beam direction, where
/// the beam strikes the floor, the walls or the stage, the inverse aim at a
/// point, and the bilinear calibration quads in both directions.
/// </summary>
public static class LyreAim
{
    /// <summary>How close to either end of the pan range an aim candidate
    /// may sit before it is penalised.</summary>
    private const double EndOfTravel = 0.04;

    /// <summary>Beam direction in stage space. The pan/tilt drop comes first,
    /// then the optional upside-down gimbal, then the yaw about the vertical,
    /// <b>last</b>.</summary>
    public static (double X, double Y, double Z) Direction(
        double pan, double tilt, double panMaxDeg, double tiltMaxDeg, bool upright = false, double yawDeg = 0)
    {
        double pan0 = (pan - 0.5) * panMaxDeg * Math.PI / 180;
        double tilt0 = (tilt - 0.5) * tiltMaxDeg * Math.PI / 180;
        double s = Math.Sin(tilt0), c = Math.Cos(tilt0);
        double x = -s * Math.Sin(pan0);
        double y = s * Math.Cos(pan0);
        double z = -c;
        if (upright) { x = -x; z = -z; }                      // gimbal about tilt=180 (180° about Y)
        if (yawDeg != 0)                                      // yaw about the vertical
        {
            double ya = yawDeg * Math.PI / 180;
            double cy0 = Math.Cos(ya), sy0 = Math.Sin(ya);
            (x, y) = (x * cy0 - y * sy0, x * sy0 + y * cy0);
        }
        return (x, y, z);
    }

    /// <summary>Stage (x,y) the beam meets the floor at; <c>null</c> when it
    /// points level or above.</summary>
    public static (double X, double Y)? FloorImpact(
        double[] pos, double pan, double tilt, double panMaxDeg, double tiltMaxDeg, bool upright = false, double yawDeg = 0)
    {
        var (dx, dy, dz) = Direction(pan, tilt, panMaxDeg, tiltMaxDeg, upright, yawDeg);
        if (dz >= -1e-4) return null;
        double t = -pos[2] / dz;
        if (t <= 0 || t > 200) return null;
        return (pos[0] + dx * t, pos[1] + dy * t);
    }

    /// <summary>(pan, tilt) that points the beam at (tx, ty, tz). Among the
    /// pan laps in range, the one closest to <paramref name="currentPan"/>
    /// wins. Without a current pan, the one nearest mid-travel and clear of
    /// the ends wins. When no lap is in range, the beam flips over through
    /// tilt zero.</summary>
    public static (double, double) AimAt(
        double[] pos, double tx, double ty, double panMaxDeg, double tiltMaxDeg,
        double tz = 0, double? currentPan = null, bool upright = false, double yawDeg = 0)
    {
        double dx = tx - pos[0], dy = ty - pos[1], dz = tz - pos[2];
        double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (len < 1e-6) return (0.5, 0.5);
        dx /= len; dy /= len; dz /= len;
        if (yawDeg != 0)                                      // undo the yaw first
        {
            double ya = yawDeg * Math.PI / 180;
            double cy0 = Math.Cos(ya), sy0 = Math.Sin(ya);
            (dx, dy) = (dx * cy0 + dy * sy0, -dx * sy0 + dy * cy0);
        }
        if (upright) { dx = -dx; dz = -dz; }
        double tilt0 = Math.Acos(Math.Clamp(-dz, -1, 1));
        double pan0 = Math.Atan2(-dx, dy);
        double panSpan = Math.Max(1, panMaxDeg);
        double panRaw = 0.5 + pan0 / (panSpan * Math.PI / 180);
        double tilt = Math.Clamp(0.5 + tilt0 / (tiltMaxDeg * Math.PI / 180), 0, 1);
        double lap = 360 / panSpan;
        double pan = Math.Clamp(panRaw, 0, 1);
        double bestCost = double.MaxValue;
        for (int k = -2; k <= 2; k++)
        {
            double cand = panRaw + k * lap;
            if (cand < 0 || cand > 1) continue;
            double edge = Math.Min(cand, 1 - cand);
            double cost = currentPan.HasValue
                ? Math.Abs(cand - currentPan.Value)
                : Math.Abs(cand - 0.5) + (edge < EndOfTravel ? 10 : 0);
            if (cost < bestCost) { bestCost = cost; pan = cand; }
        }
        if (bestCost == double.MaxValue)
        {
            double flipTilt = 0.5 - tilt0 / (tiltMaxDeg * Math.PI / 180);
            if (flipTilt >= 0)
            {
                foreach (double side in new double[] { -1, 1 })
                {
                    double cand = panRaw + side * 180 / panSpan;
                    if (cand < 0 || cand > 1) continue;
                    double cost = Math.Abs(cand - (currentPan ?? 0.5));
                    if (cost < bestCost) { bestCost = cost; pan = cand; tilt = flipTilt; }
                }
            }
        }
        return (pan, tilt);
    }

    /// <summary>(pan, tilt) for the calibrated point (u, v). Both are clamped
    /// to -1..2 first, and the result to 0..1.</summary>
    public static (double U, double V) FromCalibration(LyreCalibration cal, double u, double v)
    {
        var d = new EdgeParam { u = Math.Clamp(u, -1, 2) };
        v = Math.Clamp(v, -1, 2);
        double p = LerpFirstEdge(cal.Pan, ref d) + (LerpSecondEdge(cal.Pan, ref d) - LerpFirstEdge(cal.Pan, ref d)) * v;
        double t = LerpFirstEdge(cal.Tilt, ref d) + (LerpSecondEdge(cal.Tilt, ref d) - LerpFirstEdge(cal.Tilt, ref d)) * v;
        return (Math.Clamp(p, 0, 1), Math.Clamp(t, 0, 1));
    }

    // Inverse of the calibration's bilinear (u,v) → (pan,tilt), by Newton steps.
    private static bool InvBilin(double[] cx, double[] cy, double px, double py, out double u, out double v, double tol)
    {
        u = 0.5; v = 0.5;
        for (int it = 0; it < 30; it++)
        {
            double fx = (1 - v) * ((1 - u) * cx[0] + u * cx[1]) + v * ((1 - u) * cx[2] + u * cx[3]) - px;
            double fy = (1 - v) * ((1 - u) * cy[0] + u * cy[1]) + v * ((1 - u) * cy[2] + u * cy[3]) - py;
            if (Math.Abs(fx) < tol && Math.Abs(fy) < tol) return true;
            double A = (1 - v) * (cx[1] - cx[0]) + v * (cx[3] - cx[2]);
            double B = (1 - v) * (cy[1] - cy[0]) + v * (cy[3] - cy[2]);
            double C = (1 - u) * (cx[2] - cx[0]) + u * (cx[3] - cx[1]);
            double D = (1 - u) * (cy[2] - cy[0]) + u * (cy[3] - cy[1]);
            double det = A * D - C * B;
            if (Math.Abs(det) < 1e-12) return false;
            u -= (fx * D - fy * C) / det;
            v -= (fy * A - fx * B) / det;
            if (u < -1.5 || u > 2.5 || v < -1.5 || v > 2.5) return false;
        }
        return false;
    }

    /// <summary>Resolves (pan, tilt) against the calibration. It returns
    /// 1 for the floor quad, 2 for the wall quad, and 0 when the point lies
    /// on neither.</summary>
    public static int AimResolve(LyreCalibration cal, double pan, double tilt, out double u, out double v)
    {
        if (InvBilin(cal.Pan, cal.Tilt, pan, tilt, out u, out v, 1e-4)
            && (v >= -0.02 || !cal.WallOk))
        { u = Math.Clamp(u, -1, 2); v = Math.Clamp(v, -1, 2); return 1; }
        if (cal.WallOk)
        {
            var cpx = new double[] { cal.Pan[0], cal.Pan[1], cal.WPan[0], cal.WPan[1] };
            var cty = new double[] { cal.Tilt[0], cal.Tilt[1], cal.WTilt[0], cal.WTilt[1] };
            if (InvBilin(cpx, cty, pan, tilt, out double cu, out double cv, 1e-4) && cv > -0.05)
            { u = Math.Clamp(cu, -0.3, 1.3); v = Math.Clamp(cv, 0, 1.25); return 2; }
        }
        if (InvBilin(cal.Pan, cal.Tilt, pan, tilt, out u, out v, 1e-4))
        { u = Math.Clamp(u, -1, 2); v = Math.Clamp(v, -1, 2); return 1; }
        return 0;
    }

    /// <summary>Stage (x,y,z) for the calibrated quad — floor or wall. The wall
    /// points were aimed halfway between the stage and the ceiling
    /// (<paramref name="roomH"/>).</summary>
    public static (double X, double Y, double Z)? CalibratedImpact(
        LyreCalibration cal, double pan, double tilt, double stageX0, double stageW, double stageD, double stageH = 0, double roomH = 0)
    {
        int kind = AimResolve(cal, pan, tilt, out double u, out double v);
        if (kind == 1) return (stageX0 + u * stageW, Math.Max(0, v) * stageD, stageH);
        if (kind == 2) return (stageX0 + u * stageW, 0, stageH + v * (roomH - stageH) / 2);      // wall quad
        return null;                                              // off both quads
    }

    /// <summary>First room surface the beam strikes; see
    /// <see cref="RoomImpactDir"/>.</summary>
    public static (double X, double Y, double Z)? RoomImpact(
        double[] pos, double pan, double tilt, double panMaxDeg, double tiltMaxDeg,
        double roomW, double roomD, double roomH, double stageX0 = 0, double stageW = 0, double stageD = 0, double stageH = 0,
        bool upright = false, double yawDeg = 0)
    {
        var (dx, dy, dz) = Direction(pan, tilt, panMaxDeg, tiltMaxDeg, upright, yawDeg);
        return RoomImpactDir(pos, dx, dy, dz, roomW, roomD, roomH, stageX0, stageW, stageD, stageH);
    }

    /// <summary>Slab-method hit of the room box by the ray (dx, dy, dz) from
    /// <paramref name="pos"/>. It checks the floor, the ceiling, the four
    /// walls and, for a fixture above it, the stage top. The smallest positive
    /// distance wins, and near-zero distances are refused.</summary>
    public static (double X, double Y, double Z)? RoomImpactDir(
        double[] pos, double dx, double dy, double dz,
        double roomW, double roomD, double roomH,
        double stageX0 = 0, double stageW = 0, double stageD = 0, double stageH = 0)
    {
        double best = double.MaxValue;
        (double X, double Y, double Z)? hit = null;
        void Consider(double t, double x, double y, double z)
        {
            if (t <= 0.01 || t > 500 || t >= best) return;
            best = t;
            hit = (x, y, z);
        }
        if (dz < -1e-6)
        {
            if (stageH > 0 && stageW > 0 && stageD > 0 && pos[2] > stageH)
            {
                double ts = (stageH - pos[2]) / dz;
                double xs = pos[0] + dx * ts, ys = pos[1] + dy * ts;
                if (xs >= stageX0 - 0.01 && xs <= stageX0 + stageW + 0.01 &&
                    ys >= -0.01 && ys <= stageD + 0.01)
                    Consider(ts, xs, ys, stageH);
            }
            double tf = -pos[2] / dz;
            double x1 = pos[0] + dx * tf, y1 = pos[1] + dy * tf;
            if (x1 >= -0.01 && x1 <= roomW + 0.01 && y1 >= -0.01 && y1 <= roomD + 0.01)
                Consider(tf, x1, y1, 0);
        }
        else if (dz > 1e-6 && roomH > 0)
        {
            double tc = (roomH - pos[2]) / dz;
            double x2 = pos[0] + dx * tc, y2 = pos[1] + dy * tc;
            if (x2 >= -0.01 && x2 <= roomW + 0.01 && y2 >= -0.01 && y2 <= roomD + 0.01)
                Consider(tc, x2, y2, roomH);
        }

        if (dy < -1e-6)
        {
            double ty = -pos[1] / dy;
            double x3 = pos[0] + dx * ty, z3 = pos[2] + dz * ty;
            if (x3 >= 0 && x3 <= roomW && z3 >= 0 && z3 <= roomH) Consider(ty, x3, 0, z3);
        }
        else if (dy > 1e-6)
        {
            double ty = (roomD - pos[1]) / dy;
            double x4 = pos[0] + dx * ty, z4 = pos[2] + dz * ty;
            if (x4 >= 0 && x4 <= roomW && z4 >= 0 && z4 <= roomH) Consider(ty, x4, roomD, z4);
        }

        if (dx < -1e-6)
        {
            double tx = -pos[0] / dx;
            double y5 = pos[1] + dy * tx, z5 = pos[2] + dz * tx;
            if (y5 >= 0 && y5 <= roomD && z5 >= 0 && z5 <= roomH) Consider(tx, 0, y5, z5);
        }
        else if (dx > 1e-6)
        {
            double tx = (roomW - pos[0]) / dx;
            double y6 = pos[1] + dy * tx, z6 = pos[2] + dz * tx;
            if (y6 >= 0 && y6 <= roomD && z6 >= 0 && z6 <= roomH) Consider(tx, roomW, y6, z6);
        }
        return hit;
    }

    /// <summary>Solve (pan, tilt) → (u, v) inside the calibrated quad.</summary>
    public static bool CalibrationToUv(LyreCalibration cal, double pan, double tilt, out double u, out double v)
    {
        u = 0.5; v = 0.5;                                  // start at the centre
        for (int it = 0; it < 30; it++)
        {
            var (px, py) = Bilinear(cal, u, v);
            double dx = px - pan, dy = py - tilt;
            if (Math.Abs(dx) < 1e-4 && Math.Abs(dy) < 1e-4) return true;
            var (px1, py1) = Bilinear(cal, u + 1e-4, v);
            var (px2, py2) = Bilinear(cal, u, v + 1e-4);
            double dxu = (px1 - px) / 1e-4, dxv = (px2 - px) / 1e-4;
            double dyu = (py1 - py) / 1e-4, dyv = (py2 - py) / 1e-4;
            double det = dxu * dyv - dxv * dyu;
            if (Math.Abs(det) < 1e-9) return false;
            u -= (dx * dyv - dy * dxv) / det;
            v -= (dy * dxu - dx * dyu) / det;
            if (u < -1.5 || u > 2.5 || v < -1.5 || v > 2.5) return false;
        }
        return false;
    }

    private static (double, double) Bilinear(LyreCalibration cal, double u, double v)
    {
        double pl = cal.Pan[0] + (cal.Pan[1] - cal.Pan[0]) * u, pr = cal.Pan[2] + (cal.Pan[3] - cal.Pan[2]) * u;
        double tl = cal.Tilt[0] + (cal.Tilt[1] - cal.Tilt[0]) * u, tr = cal.Tilt[2] + (cal.Tilt[3] - cal.Tilt[2]) * u;
        return (pl + (pr - pl) * v, tl + (tr - tl) * v);
    }

    // ── .lyrescal.ini interop ──

    public static int ImportLyrescalIni(string iniPath, Venue venue,
        IReadOnlyList<string>? lyreIds = null)
    {
        var sections = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        string cur = "";
        foreach (var lineRaw in File.ReadAllLines(iniPath))
        {
            string line = lineRaw.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
            if (line.StartsWith('['))
            {
                cur = line.Trim('[', ']');
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            if (!sections.TryGetValue(cur, out var d))
            {
                sections[cur] = d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                order.Add(cur);
            }
            if (int.TryParse(line[(eq + 1)..], out int iv)) d[line[..eq]] = iv;
        }
        int n = 0;
        foreach (string name in order)
        {
            var d = sections[name];
            if (!d.TryGetValue("ok", out int ok) || ok == 0) continue;
            // Match: by id first, fall back to lyre1..N order against the venue's lyre list
            var fx = venue.Fixtures.FirstOrDefault(f => string.Equals(f.Id, name, StringComparison.OrdinalIgnoreCase));
            if (fx is null && lyreIds is not null && name.StartsWith("lyre", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(name[4..], out int idx) && idx >= 1 && idx <= lyreIds.Count)
                fx = venue.Fixtures.FirstOrDefault(f =>
                    string.Equals(f.Id, lyreIds[idx - 1], StringComparison.OrdinalIgnoreCase));
            if (fx is null) continue;
            var cal = new LyreCalibration { Ok = true };
            for (int k = 0; k < 4; k++)
            {
                cal.Pan[k] = d.GetValueOrDefault($"pan{k}") / 65535.0;
                cal.Tilt[k] = d.GetValueOrDefault($"tilt{k}") / 65535.0;
            }
            cal.WallOk = d.GetValueOrDefault("wok") != 0;
            for (int k = 0; k < 2; k++)
            {
                cal.WPan[k] = d.GetValueOrDefault($"wpan{k}") / 65535.0;
                cal.WTilt[k] = d.GetValueOrDefault($"wtilt{k}") / 65535.0;
            }
            fx.Calibration = cal;
            n++;
        }
        return n;
    }

    public static int ExportLyrescalIni(Venue venue, string path)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Loc.T("; DorviVex — calibrations des lyres (sections = identifiant de fixture)"));
        int n = 0;
        foreach (var f in venue.Fixtures)
        {
            var cal = f.Calibration;
            if (cal is null || !cal.Ok) continue;
            sb.AppendLine($"[{f.Id}]");
            sb.AppendLine("ok=1");
            for (int k = 0; k < 4; k++)
            {
                sb.AppendLine($"pan{k}={(int)Math.Round(cal.Pan[k] * 65535)}");
                sb.AppendLine($"tilt{k}={(int)Math.Round(cal.Tilt[k] * 65535)}");
            }
            sb.AppendLine($"wok={(cal.WallOk != false ? 1 : 0)}");
            for (int k = 0; k < 2; k++)
            {
                sb.AppendLine($"wpan{k}={(int)Math.Round(cal.WPan[k] * 65535)}");
                sb.AppendLine($"wtilt{k}={(int)Math.Round(cal.WTilt[k] * 65535)}");
            }
            n++;
        }
        File.WriteAllText(path, sb.ToString());
        return n;
    }

    private static double LerpFirstEdge(double[] a, ref EdgeParam d) => a[0] + (a[1] - a[0]) * d.u;
    private static double LerpSecondEdge(double[] a, ref EdgeParam d) => a[2] + (a[3] - a[2]) * d.u;

    private struct EdgeParam { public double u; }
}
