using DorviVex.Core.Files;
using DorviVex.Core.Qlc;

namespace DorviVex.Core.Render;

/// <summary>
/// Plans an even coverage footprint of a target zone onto a SceneState: the zone is cut into
/// near-square cells, fixtures and cells are paired in sorted order, and each fixture is aimed
/// (and zoomed) at its own cell.
/// </summary>
public static class ZonePlanner
{
    /// <summary>
    /// Plan <paramref name="zone"/> onto <paramref name="into"/>.Groups. Cells past the room's
    /// edges fold onto the walls. Fixtures without a position or an analysed profile are skipped.
    /// Returns the number of fixtures planned; <paramref name="surfaces"/> names the covered
    /// surface(s) ("sol", "mur du fond", …).
    /// </summary>
    public static int Cover(
        PatchRuntime patch, ZoneField zone, IEnumerable<string> targetIds, IReadOnlyDictionary<string, double>? panSeed, SceneState into,
        out string surfaces)
        => Cover(patch, zone, targetIds, panSeed, into, out surfaces, out _, out _);

    /// <summary>As above; also returns the coverage grid: <paramref name="perRow"/> fixtures max in
    /// any row, <paramref name="rowCount"/> rows.</summary>
    public static int Cover(
        PatchRuntime patch, ZoneField zone, IEnumerable<string> targetIds, IReadOnlyDictionary<string, double>? panSeed, SceneState into,
        out string surfaces, out int perRow, out int rowCount)
    {
        surfaces = ""; perRow = 0; rowCount = 0;
        var venue = patch.Venue;
        double roomW = Dim(venue, 0, 12), roomD = Dim(venue, 1, 18), roomH = Dim(venue, 2, 6);

        // Target fixtures with a position, each once, out-of-order ones left out.
        var fixtures = new List<(PatchedFixture Fx, double[] Pos, QlcFixtureDef Def)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in targetIds)
            foreach (var fx in patch.Resolve(id))
            {
                if (fx.OutOfOrder || !seen.Add(fx.Id)) continue;
                var pos = fx.Position;
                // No position, or an unanalysed profile: the aim would be guesswork -
                // skipping is safer than planting it blindly.
                if (pos == null || pos.Length < 3 || !patch.Definitions.TryGetValue(fx.Definition, out var def)
                    || def == null || def.PanMaxDeg <= 0) continue;
                fixtures.Add((fx, pos, def));
            }
        if (fixtures.Count == 0) return 0;

        // Near-square cells: rows run along the zone's local x (A), stacked along local y (B).
        double lineSpan = 2 * zone.A, crossSpan = 2 * zone.B;
        int n = fixtures.Count;
        int rows = Math.Clamp((int)Math.Round(Math.Sqrt(n * Math.Max(0.2, crossSpan) / Math.Max(0.2, lineSpan))), 1, n);
        var perRowCounts = new int[rows];
        for (int r = 0; r < rows; r++) perRowCounts[r] = n / rows;
        var order = Enumerable.Range(0, rows).OrderBy(r => Math.Abs(r - (rows - 1) / 2.0)).ToList();
        for (int i = 0; i < n % rows; i++) perRowCounts[order[i]]++;
        perRow = perRowCounts.Max(); rowCount = rows;

        var cells = new List<(double W, double D, double Wc, double Dc, double SpotM)>(); // plan position, zone-local wc,dc, spot size
        for (int r = 0; r < rows; r++)
        {
            int m = perRowCounts[r];
            double cw = lineSpan / m, cd = crossSpan / rows;
            for (int k = 0; k < m; k++)
            {
                double wc = -1 + (k + 0.5) * 2.0 / m, dc = -1 + (r + 0.5) * 2.0 / rows; // -1..1 zone-local
                if (zone.Ellipse)
                {                                             // pull points inside the ellipse
                    double wo = wc * Math.Sqrt(1 - dc * dc / 2), dp = dc * Math.Sqrt(1 - wc * wc / 2);
                    wc = wo; dc = dp;
                }
                // zone-local to PLAN through the zone's angle: a rotated zone plans a rotated footprint
                var (pw, pd) = zone.ToPlan(wc * zone.A, dc * zone.B);
                cells.Add((pw, pd, wc, dc, Math.Sqrt(cw * cw + cd * cd)));
            }
        }

        // Pair fixtures and cells by sorting both the same way, so neighbouring fixtures get
        // neighbouring cells.
        fixtures.Sort((a, b) => a.Pos[0] != b.Pos[0] ? a.Pos[0].CompareTo(b.Pos[0]) : a.Pos[1].CompareTo(b.Pos[1]));
        cells.Sort((a, b) => a.Wc != b.Wc ? a.Wc.CompareTo(b.Wc) : a.Dc.CompareTo(b.Dc));

        // Aim and plant each lyre.
        for (int i = 0; i < n; i++)
        {
            var (fx, pos, def) = fixtures[i];
            var (w, d, _, _, spotM) = cells[i];
            // FOLD the plan cell onto the room's shell: floor cells keep their plan position, cells
            // past an edge land on that wall at a height given by how far past they are.
            var (mx, my, mz) = FoldToRoom(venue, w, d, roomW, roomD, roomH);
            double pan, tilt;
            var cal = fx.Calibration;
            double spotX = Math.Clamp(venue.StageX, 0, roomW);
            double spotW = venue.StageWidth > 0 ? Math.Min(venue.StageWidth, roomW - spotX) : roomW - spotX;
            double spotD = venue.StageDepth > 0 ? venue.StageDepth : 4.5;
            // A calibrated lyre aiming onto the stage floor drives straight from its calibration.
            if (cal != null && cal.Ok && mz <= FloorHeightAt(venue, mx, my, roomW) + 0.05
                && mx >= spotX && mx <= spotX + spotW && my >= 0 && my <= spotD)
            {
                (pan, tilt) = LyreAim.FromCalibration(cal, (mx - spotX) / spotW, my / spotD);
            }
            else
            {
                (pan, tilt) = LyreAim.AimAt(pos, mx, my, def.PanMaxDeg, def.TiltMaxDeg, mz,
                    panSeed != null && panSeed.TryGetValue(fx.Id, out var ps) ? ps : null, fx.Upright,
                    YawOf(fx));
            }
            var gs = into.Groups.FirstOrDefault(g => string.Equals(g.Group, fx.Id, StringComparison.OrdinalIgnoreCase));
            if (gs == null) { gs = new GroupState { Group = fx.Id }; into.Groups.Add(gs); }
            gs.Pan = pan; gs.Tilt = tilt;
            gs.PositionPalette = null;                                      // raw channel targets
            gs.Dimmer ??= 1;                                                // let the programmer see it
            AddHeadDefaults(patch, fx, gs);
            SetZoomForSpot(patch, fx, def, gs, pos, mx, my, mz, spotM);
        }
        surfaces = string.Join(" + ", cells.Select(t => SurfaceAt(t.W, t.D, roomW, roomD))
            .Distinct().OrderBy(s => s).Select(SurfaceName));
        return n;
    }

    /// <summary>
    /// Plant a SHARED sequence of zones across a whole cue: each frame's zone is planned, and each
    /// fixture's pan is then unwrapped + re-centred so a fixture slides to a neighbouring spot with
    /// the SHORTEST move instead of turning the long way round.
    /// </summary>
    public static void CoverSequence(PatchRuntime patch, IReadOnlyList<(ZoneField Zone, SceneState State)> frames,
                                     IEnumerable<string> targetIds)
    {
        if (frames.Count == 0) return;
        // Pass 1: plan every frame, each previous aim as the PanSeed (no mirror-branch jumps).
        var last = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var rail = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);   // fixture -> pan per frame, in frame order
        foreach (var (zone, state) in frames)
        {
            Cover(patch, zone, targetIds, last, state, out _);
            foreach (var g in state.Groups)
                if (g.Pan is { } p)
                {
                    last[g.Group] = p;
                    if (!rail.TryGetValue(g.Group, out var r)) rail[g.Group] = r = new List<double>();
                    r.Add(p);
                }
        }
        // Pass 2: per lyre, unwrap successive picks to the nearest mirror branch, then shift the
        // whole arc by whole turns so it sits centred in range, clamped to 0..1.
        foreach (var (id, panRaw) in rail)
        {
            var fx = patch.Venue.Fixtures.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
            if (fx == null || !patch.Definitions.TryGetValue(fx.Definition, out var def) || def == null || def.PanMaxDeg <= 0 || panRaw.Count == 0) continue;
            double per = 360.0 / def.PanMaxDeg;
            var pans = new double[panRaw.Count];
            pans[0] = panRaw[0];
            for (int i = 1; i < panRaw.Count; i++)
            {
                double d = panRaw[i] - panRaw[i - 1];
                while (d > per / 2) d -= per;
                while (d < -per / 2) d += per;
                pans[i] = pans[i - 1] + d;                                  // consecutive picks, ≤ half rev apart
            }
            var arcMid = (pans.Min() + pans.Max()) / 2;
            double shift = Math.Round((0.5 - arcMid) / per) * per;
            int fi = 0;
            foreach (var (_, state) in frames)
            {
                var gs = state.Groups.FirstOrDefault(x => string.Equals(x.Group, id, StringComparison.OrdinalIgnoreCase));
                if (gs?.Pan is { } p) gs.Pan = Math.Clamp(pans[fi] + shift, 0, 1);
                fi++;
            }
        }
    }

    // ===================================================================== helpers

    /// <summary>Venue room dimension by index (RoomSize = [width, depth, height], metres).</summary>
    private static double Dim(Venue v, int i, double def)
        => v.RoomSize is { Length: > 0 } a && a.Length > i ? a[i] : def;

    /// <summary>Yaw of a fixture at rest (degrees); 0 when unknown.</summary>
    private static double YawOf(PatchedFixture f)
        => f.Rotation is { Length: >= 3 } r ? r[2] : 0;

    /// <summary>Floor height at a plan point: the stage height on the stage, else 0.</summary>
    private static double FloorHeightAt(Venue v, double x, double y, double roomW)
    {
        double stageX = Math.Clamp(v.StageX, 0, roomW);
        double stageW = v.StageWidth > 0 ? Math.Min(v.StageWidth, roomW - stageX) : roomW - stageX;
        double stageD = v.StageDepth > 0 ? v.StageDepth : 4.5;
        double stageH = v.StageHeight >= 0 ? v.StageHeight : 0.6;
        return x >= stageX && x <= stageX + stageW && y >= 0 && y <= stageD ? stageH : 0;
    }

    /// <summary>Surface a plan point lies on: 0 floor, 1 back wall, 4 front wall, 2/3 side walls.</summary>
    private static int SurfaceAt(double x, double y, double roomW, double roomD)
        => y < 0 ? 1 : y > roomD ? 4 : x < 0 ? 2 : x > roomW ? 3 : 0;

    /// <summary>Height of a wall's bottom edge at a coordinate along it.</summary>
    private static double WallBaseAt(Venue v, int surf, double along, double roomW, double roomD) => surf switch
    {
        1 => FloorHeightAt(v, along, 0, roomW),
        4 => FloorHeightAt(v, along, roomD, roomW),
        2 => FloorHeightAt(v, 0, along, roomW),
        3 => FloorHeightAt(v, roomW, along, roomW),
        _ => 0,
    };

    /// <summary>Fold a stage-plan cell onto the room's shell: floor cells stay, cells past an edge
    /// land on that wall, their distance past the edge becoming height above the wall's base.</summary>
    private static (double X, double Y, double Z) FoldToRoom(Venue v, double x, double y, double roomW, double roomD, double roomH)
    {
        double cx = Math.Clamp(x, 0, roomW), cy = Math.Clamp(y, 0, roomD);
        return SurfaceAt(x, y, roomW, roomD) switch
        {
            1 => (cx, 0.0, Math.Min(WallBaseAt(v, 1, cx, roomW, roomD) - y, roomH)),
            4 => (cx, roomD, Math.Min(WallBaseAt(v, 4, cx, roomW, roomD) + y - roomD, roomH)),
            2 => (0.0, cy, Math.Min(WallBaseAt(v, 2, cy, roomW, roomD) - x, roomH)),
            3 => (roomW, cy, Math.Min(WallBaseAt(v, 3, cy, roomW, roomD) + x - roomW, roomH)),
            _ => (x, y, FloorHeightAt(v, x, y, roomW)),
        };
    }

    private static string SurfaceName(int s) => s switch
    {
        1 => "mur du fond",
        2 => "mur jardin",
        3 => "mur cour",
        4 => "mur avant",
        _ => "sol",
    };

    /// <summary>Open the shutter and set pan/tilt speed channels to fast, unless already set.</summary>
    private static void AddHeadDefaults(PatchRuntime patch, PatchedFixture fx, GroupState gs)
    {
        (gs.Channels ??= new Dictionary<string, int>()).TryAdd("Shutter", 255);
        var mode = patch.ModeOf(fx);
        if (mode == null) return;
        foreach (var mc in mode.Channels)
        {
            var ch = mc.Channel;
            if (ch.Preset.Equals("SpeedPanTiltSlowFast", StringComparison.OrdinalIgnoreCase))
                gs.Channels.TryAdd(ch.Name, 255);
            else if (ch.Preset.Equals("SpeedPanTiltFastSlow", StringComparison.OrdinalIgnoreCase))
                gs.Channels.TryAdd(ch.Name, 0);
        }
    }

    /// <summary>Set the zoom (or focus) channel so the beam spans <paramref name="spotM"/> at the target.</summary>
    private static void SetZoomForSpot(PatchRuntime patch, PatchedFixture fx, QlcFixtureDef def, GroupState gs,
        double[] pos, double mx, double my, double mz, double spotM)
    {
        if (def.LensMaxDeg <= 0) return;
        var mode = patch.ModeOf(fx);
        if (mode == null) return;
        var (index, name, inverted) = FindZoomChannel(mode);
        if (index < 0) return;
        double dist = Math.Sqrt((pos[0] - mx) * (pos[0] - mx) + (pos[1] - my) * (pos[1] - my) + (pos[2] - mz) * (pos[2] - mz));
        double deg = 2 * Math.Atan2(spotM / 2, Math.Max(0.5, dist)) * 180 / Math.PI;
        double u = Math.Clamp((deg - def.LensMinDeg) / Math.Max(0.01, def.LensMaxDeg - def.LensMinDeg), 0, 1);
        (gs.Channels ??= new Dictionary<string, int>())[name] = (int)Math.Round(255 * (inverted ? 1 - u : u));
    }

    /// <summary>The mode's zoom channel, else its focus channel (coarse only): index, name and
    /// whether its value runs wide-to-narrow. Index -1 when none.</summary>
    public static (int Index, string Name, bool Inverted) FindZoomChannel(QlcMode mode)
    {
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < mode.Channels.Count; i++)
            {
                var ch = mode.Channels[i].Channel;
                if (ch.Preset.EndsWith("Fine", StringComparison.OrdinalIgnoreCase)) continue;
                bool match = pass == 0
                    ? ch.Preset.StartsWith("BeamZoom", StringComparison.OrdinalIgnoreCase)
                      || ch.Name.Equals("Zoom", StringComparison.OrdinalIgnoreCase)
                      || ch.Group.Equals("Zoom", StringComparison.OrdinalIgnoreCase)
                    : ch.Preset.StartsWith("BeamFocus", StringComparison.OrdinalIgnoreCase)
                      || ch.Name.Equals("Focus", StringComparison.OrdinalIgnoreCase)
                      || ch.Group.Equals("Focus", StringComparison.OrdinalIgnoreCase);
                if (!match) continue;
                string first = ch.Capabilities.FirstOrDefault()?.Text ?? "";
                bool inverted = ch.Preset.Equals("BeamZoomBigSmall", StringComparison.OrdinalIgnoreCase)
                    || ch.Preset.Equals("BeamFocusFarNear", StringComparison.OrdinalIgnoreCase)
                    || first.StartsWith("Wide", StringComparison.OrdinalIgnoreCase);
                return (i, ch.Name, inverted);
            }
        return (-1, "", false);
    }
}
