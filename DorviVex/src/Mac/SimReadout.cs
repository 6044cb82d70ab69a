/*
 * Turns a resolved DMX frame into the preview state of every visible patched fixture. Build walks
 * the venue's fixtures and reads each one through FixtureReadback. It moves moving-head aim toward
 * its target at a fixed mechanical speed, gates strobing, decides whether the beam is lit, and
 * derives where the beam lands and how bright it looks there. The slew dictionary and slewTick
 * carry state from one Build to the next, so Build is meant to be called once per repaint, and
 * Reset restarts that motion. HasStrobe and Slewing tell the caller whether it must keep
 * repainting, and FrameWatch reports whether a frame differs from the previous one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

/// <summary>
/// Immutable per-fixture result; only Build fills it, and Impact and Dir stay null unless Pos has a
/// Z entry.
/// </summary>
public sealed class SimFixture
{
    public required PatchedFixture Fx { get; init; }
    public required double[] Pos { get; init; }
    /// Couleur DIRECTE de la source (CMY/RGB) — le faisceau est une lumière, pas une gélatine.
    public Avalonia.Media.Color Color { get; init; }
    /// <summary>
    /// True only when the definition has a pan range and the mode has a PositionPan channel.
    /// </summary>
    public bool Mover { get; init; }
    public bool Lit { get; init; }
    /// Où le faisceau CENTRAL frappe l'environnement (intersection au plafond ou au sol).
    public (double, double, double)? Impact { get; init; }
    /// Direction du faisceau central.
    public (double X, double Y, double Z)? Dir { get; init; }
    public double BeamDeg { get; init; }
    /// <summary>
    /// Stays 1 when there is no impact or no usable intensity.
    /// </summary>
    public double BeamLevel { get; init; } = 1;
    /// Éclairement relatif au point d'impact, pour la projection d'ambiance : dépend de l'intensité, de la distance et de l'incidence.
    public double SpotLevel { get; init; } = 1;
    /// Couleur de chaque PIXEL d'un bar/wash multi-cellules (null = faisceau uni : `Color` s'applique).
    public Avalonia.Media.Color[]? Modules { get; init; }
    public Avalonia.Media.Color? Ring { get; init; }
    public string Id => Fx.Id;
}

public sealed class SimReadout
{
    /// Vitesse pleine (°/s) du pan et du tilt.
    private const double PanSlewFastDeg = 300;
    /// <summary>
    /// Degrees per second, later divided by the fixture's PanMaxDeg/TiltMaxDeg to get normalized
    /// units per second: 300°/s on a 540° pan gives about 0.56 of the range per second.
    /// </summary>
    private const double TiltSlewFastDeg = 200;
    /// Distance de référence au carré (m²) pour l'exposition du faisceau.
    private const double BeamRefDistSq = 64;
    /// Au moins un faisceau stroboscopé : l'appelant maintient le repaint.
    public bool HasStrobe { get; private set; }
    /// Orientation pas encore convergée.
    public bool Slewing { get; private set; }
    /// Exposition caméra (lux).
    public double ExposureLux { get; set; } = 1000;

    /// Orientation courante par fixture, qui rattrape la consigne à vitesse mécanique fixe.
    private readonly Dictionary<string, (double P, double T)> slew = new(StringComparer.OrdinalIgnoreCase);
    /// Horodatage du build précédent : intervalle réel du rattrapage.
    private long slewTick;
    /// Catégories masquées par l'utilisateur.
    public HashSet<string> HiddenCategories { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// With slewTick back at 0, the next Build uses a zero interval and seeds each head at its
    /// target.
    /// </summary>
    public void Reset() { slew.Clear(); slewTick = 0; }

    /// <summary>
    /// Logarithmic mapping: slider 0 → 100 lux, 50 → 1000, 100 → 10000. LuxToSlider inverts it, so
    /// anything at or below 100 lux reads 0.
    /// </summary>
    public static double SliderToLux(double v) => 100 * Math.Pow(10, Math.Clamp(v, 0, 100) / 50);
    public static double LuxToSlider(double lux) => Math.Clamp(50 * Math.Log10(Math.Max(1, lux) / 100), 0, 100);
    /// <summary>
    /// Same category string that Build tests against HiddenCategories.
    /// </summary>
    public static string CategoryOf(PatchedFixture fx, PatchRuntime patch) => VenueUi.CategoryOf(fx, patch.Definitions.GetValueOrDefault(fx.Definition));

    /// État visible du patch à partir d'un DMX résolu (frame = [univers][canal0]).
    public List<SimFixture> Build(ShowSession session, byte[][] frame)
    {
        // Reads 0 for a null frame or an out-of-range universe or channel, so a short frame reads
        // as dark.
        byte peek(int u, int ch) => frame != null && u >= 0 && u < frame.Length && ch >= 0 && ch < frame[u].Length ? frame[u][ch] : (byte)0;
        var outList = new List<SimFixture>();
        PatchRuntime patch = session.Patch;
        SimRoom stage = SimRoom.Of(patch.Venue); // Z = haut, +Y = aval
        // The first Build after Reset gets a zero interval. The 0.15 s cap means a long stall
        // advances motion by at most 0.15 s worth.
        long click = Stopwatch.GetTimestamp();
        // Intervalle réel écoulé depuis le build précédent, borné à 0,15 s.
        double rawDt = slewTick == 0 ? 0 : Math.Clamp((double)(click - slewTick) / Stopwatch.Frequency, 0, 0.15);
        slewTick = click;
        EngineStats stats = session.Engine.Snapshot();
        // Aim follows the motor model only while a step is playing unpaused; otherwise it snaps to
        // the target.
        bool running = !stats.Paused && stats.CurrentStep >= 0;
        bool strobeAny = false, slewAny = false;
        // VenueUi.CategoryOf gives the untranslated labels, so this one is not translated either.
        string lensOnlyLbl = "LEDs couleur";
        foreach (PatchedFixture fx in patch.Venue.Fixtures)
        {
            if (fx.OutOfOrder || fx.Invisible) continue; // hors service / invisible : pas simulé
            double[]? pos = fx.Position;
            // The fixture needs at least X and Y to be placed.
            if (pos is null || pos.Length < 2) continue;
            patch.Definitions.TryGetValue(fx.Definition, out QlcFixtureDef? def);
            string fxCat = VenueUi.CategoryOf(fx, def);
            if (HiddenCategories.Count > 0 && HiddenCategories.Contains(fxCat)) continue;
            QlcMode? fxMode = patch.ModeOf(fx);
            bool movingHead = def is not null && def.PanMaxDeg > 0 && fxMode?.IndexByPreset("PositionPan") >= 0;
            // Without a mode or frame the fixture stays dark, with pan and tilt centred at 0.5.
            double dim = 0; Avalonia.Media.Color colour = Avalonia.Media.Colors.Black; int shutter = 0; double pan = 0.5, tilt = 0.5, beamDeg = 0; Avalonia.Media.Color[]? modules = null; double strobeHz = 0; int strobeKind = 0; Avalonia.Media.Color? ring = null;
            if (fxMode is not null && frame is not null)
            {
                FixtureState st = FixtureReadback.Read(fx, fxMode, def, peek);
                dim = st.Dim; colour = C(st.Colour); shutter = st.Shutter;
                pan = st.Pan; tilt = st.Tilt; beamDeg = st.BeamDeg;
                // ToArray makes a new array, so the in-place strobe scaling below only changes
                // this result.
                modules = st.Modules?.Select(C).ToArray();
                strobeHz = st.StrobeHz; strobeKind = st.StrobeKind; ring = st.Ring is { } rg ? C(rg) : null;
            }
            // Slew : l'orientation rattrape la consigne à vitesse mécanique fixe (modulée par le canal de vitesse) ; à l'arrêt elle la prend aussitôt.
            bool seekDrive = movingHead && def is not null && fxMode is not null;
            if (seekDrive)
            {
                double tp = Math.Clamp(pan, 0, 1), tt = Math.Clamp(tilt, 0, 1);
                if (!running) slew[fx.Id] = (tp, tt); // figé : rien ne bouge — pas d'ordre en attente qui se déclencherait seul au Play
                else
                {
                    // A head seen for the first time starts at its target rather than sweeping in
                    // from the centre.
                    if (!slew.TryGetValue(fx.Id, out var s)) s = (tp, tt);
                    // Per-build step limits. With speed factor 1, a 540° pan and a 0.02 s
                    // interval, pan may move 300/540·0.02 ≈ 0.011. Math.Max(1, …) keeps a zero
                    // range from dividing by zero.
                    double sf = SpeedFactor(fx, fxMode!, peek), ds = PanSlewFastDeg * sf / Math.Max(1, def!.PanMaxDeg) * rawDt, dl = TiltSlewFastDeg * sf / Math.Max(1, def!.TiltMaxDeg) * rawDt;
                    // Rattrapage de la DIFFÉRENCE à la consigne, jamais par saut.
                    s.P += Math.Clamp(tp - s.P, -ds, ds);
                    s.T += Math.Clamp(tt - s.T, -dl, dl);
                    slew[fx.Id] = s; pan = s.P; tilt = s.T;
                    // The 1e-4 tolerance ends Slewing once the aim is effectively on target.
                    if (Math.Abs(tp - s.P) > 1e-4 || Math.Abs(tt - s.T) > 1e-4) slewAny = true;
                }
            }
            // A moving head is lit only with dim above 0, shutter above 2 and a brightest channel
            // above 8.
            bool lit = movingHead && dim > 0 && shutter > 2 && Math.Max(colour.R, Math.Max(colour.G, colour.B)) > 8;
            // Fixtures that are not movers light only in the colour-LED, Dimmers and Autres
            // categories, and only when dim times the brightest channel over 255 exceeds 0.03. For
            // example, dim 0.1 with a 255 channel gives 0.1, so the fixture is lit.
            if (!lit && !movingHead)
            {
                double fs = dim * Math.Max(colour.R, Math.Max(colour.G, colour.B)) / 255.0;
                if (fxCat == lensOnlyLbl || fxCat == "Dimmers" || fxCat == "Autres")
                {
                    if (fs > 0.03) lit = true;
                }
            }
            if (lit && strobeHz > 0)
            {
                strobeAny = true;
                // Phase propre à chaque fixture.
                int phase = (fx.Id.GetHashCode() & 0xFF) * 37;
                double sg = StrobeGate.Level(strobeKind, strobeHz, Environment.TickCount64, phase);
                // Gate at or below 0.08 means off. Between 0.08 and 0.97 colours scale by
                // 0.25+0.75·sg, so sg 0.5 gives 0.625. At 0.97 and above the beam stays at full
                // brightness.
                if (sg <= 0.08) lit = false; // entièrement éteint : pas de faisceau (comme du noir)
                else if (sg < 0.97) { double k = 0.25 + 0.75 * sg; colour = Scale(colour, k); if (modules is not null) for (int i = 0; i < modules.Length; i++) modules[i] = Scale(modules[i], k); } // descente du fondu ; le plateau reste plein
            }
            // Où le faisceau central frappe l'environnement : intersection au plafond ou au sol, dans l'emprise de la scène si connue.
            (double X, double Y, double Z)? impact = null;
            // An impact needs a lit beam and a three-component position.
            if (lit && pos.Length >= 3
                && FixtureAim.BeamImpact(fx, def, pos, pan, tilt, movingHead, stage.W, stage.D, stage.H,
                    stage.StageX0, stage.StageW, stage.StageD, stage.StageH) is { } imp)
                impact = imp;
            // Intensité photométrique relative vers le point visé : (niveau·intensité)/r², ramenée à l'affichage par Photometry.ToneMap.
            double beamLevel = 1, spotLevel = 1;
            if (impact is { } ii && pos.Length >= 3)
            {
                // The brightest channel scales the output, so a pure 128 red counts as about half.
                double lum = Math.Max(colour.R, Math.Max(colour.G, colour.B)) / 255.0;
                double intensity = 0;
                // Photométrie calibrée si disponible, sinon flux catalogue × intensité axiale.
                if (fx.Photo is { Ok: true } ph) intensity = Photometry.IntensityFromCalibration(ph.WideDeg, ph.WideLux, ph.NarrowDeg, ph.NarrowLux, ph.DistanceM, beamDeg) * lum;
                else
                {
                    double flux = Photometry.Flux(fx.Lumens, def?.LumensDeclared ?? 0, def?.PowerW ?? 0, def?.BulbType ?? "");
                    if (flux > 0) intensity = Photometry.Intensity(flux * lum, beamDeg);
                }
                if (intensity > 0)
                {
                    double dx = ii.X - pos[0], dy = ii.Y - pos[1], dz = ii.Z - pos[2];
                    // Distance is floored at 0.5 m so a very close hit cannot produce an unbounded
                    // level.
                    double r = Math.Max(0.5, Math.Sqrt(dx * dx + dy * dy + dz * dz));
                    // The beam glow is tone-mapped against exposure times 64 m², which matches an
                    // 8 m reference distance.
                    beamLevel = Photometry.ToneMap(intensity, ExposureLux * BeamRefDistSq);
                    // The spot level is the illuminance at distance r, reduced by incidence and
                    // tone-mapped against the camera exposure.
                    spotLevel = Photometry.ToneMap(Photometry.IlluminanceFrom(intensity, r, CosIncidence(dx / r, dy / r, dz / r, ii.Z)), ExposureLux);
                }
            }
            // Dir is computed even for unlit fixtures whenever the position has a Z entry.
            SimFixture result = new SimFixture { Fx = fx, Pos = pos, Color = colour, Mover = movingHead, Lit = lit, Impact = impact, Dir = pos.Length >= 3 ? FixtureAim.BeamDirection(fx, def, pos, pan, tilt, movingHead, stage.W, stage.D, stage.StageX0, stage.StageW, stage.StageD, stage.H) : null, BeamDeg = beamDeg, Modules = modules, Ring = ring, BeamLevel = beamLevel, SpotLevel = spotLevel };
            outList.Add(result);
        }
        // Both flags reflect only this build.
        HasStrobe = strobeAny; Slewing = slewAny;
        return outList;
    }

    private static Avalonia.Media.Color C(Rgb c) => Avalonia.Media.Color.FromRgb(c.R, c.G, c.B);
    private static Avalonia.Media.Color Scale(Avalonia.Media.Color c, double k) => Avalonia.Media.Color.FromRgb((byte)(c.R * k), (byte)(c.G * k), (byte)(c.B * k));
    /// <summary>
    /// Above 0.05 m of impact height, the larger horizontal component of the unit direction is
    /// used; at floor level, the vertical component.
    /// </summary>
    private static double CosIncidence(double ux, double uy, double uz, double iz)
        => iz > 0.05 ? (Math.Abs(ux) > Math.Abs(uy) ? Math.Abs(ux) : Math.Abs(uy)) : Math.Abs(uz);

    /// Facteur de VITESSE du preset SpeedPanTiltSlowFast/FastSlow : un moteur plus lent met plus de temps à atteindre la même consigne de pan/tilt. Borné à 0,12..1.
    private static double SpeedFactor(PatchedFixture fx, QlcMode mode, Func<int, int, byte> peek)
    {
        // The first channel with either speed preset decides; no further channels are read.
        for (int i = 0; i < mode.Channels.Count; i++)
        {
            string preset = mode.Channels[i].Channel.Preset;
            bool slowFast = preset.Equals("SpeedPanTiltSlowFast", StringComparison.OrdinalIgnoreCase);
            bool fastSlow = preset.Equals("SpeedPanTiltFastSlow", StringComparison.OrdinalIgnoreCase);
            if (!slowFast && !fastSlow) continue;
            int raw = peek(fx.Universe, fx.Address - 1 + i);
            // DMX address is 1-based. Raw 128 gives 0.50 either way, and raw 0 on SlowFast clamps
            // up to 0.12.
            return Math.Clamp(slowFast ? raw / 255d : 1d - raw / 255d, 0.12, 1);
        }
        // A mode without a speed channel moves at full speed.
        return 1;
    }

    /// Inchangé → false.
    public sealed class FrameWatch
    {
        /// <summary>
        /// Deep copy of the last frame reported as changed.
        /// </summary>
        private byte[][]? last;
        public bool Changed(byte[][]? frame)
        {
            // Two nulls match, and frames with different universe counts differ. A universe of a
            // different length fails SequenceEqual.
            bool same = frame is null ? last is null : last is not null && last.Length == frame.Length;
            for (int i = 0; same && frame is not null && i < frame.Length; i++) same = frame[i].AsSpan().SequenceEqual(last![i]);
            if (same) return false;
            // Each universe is cloned so later writes into the caller's buffers cannot make a new
            // frame look unchanged.
            last = frame?.Select(a => (byte[])a.Clone()).ToArray();
            return true;
        }
        /// <summary>
        /// After Reset, any non-null frame reports a change.
        /// </summary>
        public void Reset() { last = null; }
    }
}
