using System.Text.Json;
using DorviVex.Core.Files;

namespace DorviVex.Core.Render;

/// <summary>
/// A procedural fixture effect: a small knob-set that, every frame, writes one
/// wave into one attribute of a target set of fixtures — e.g. a sine across a
/// group's dimmers, a saw sweep across pan with a per-fixture phase offset.
///
/// Its output is an ordinary per-frame <see cref="SceneState"/>, so it can be
/// layered with other content without touching the fixtures themselves.
///
/// Order decides the PHASE RAMP only: fixtures are ordered by the chosen axis
/// and each gets its offset across the cycle from its position in that order.
/// </summary>
public sealed class DynFx
{
    /// <summary>
    /// The members, resolved through <see cref="PatchRuntime.Resolve"/>.
    /// </summary>
    public string Target { get; set; } = "";

    // "pan"/"tilt" write the wave as a position. "circle"/"eight" drive BOTH
    // axes around (CenterPan, CenterTilt) by Size ("eight" uses a doubled-frequency,
    // half-size tilt).
    public static readonly string[] Attributes = { "dimmer", "color", "rainbow", "pan", "tilt", "circle", "eight" };
    public string Attribute { get; set; } = "dimmer";

    /// <summary>One cycle of the wave over phase p∈[0,1).</summary>
    public static readonly string[] Shapes = { "sine", "triangle", "square", "saw", "ramp", "chase", "random" };
    public string Shape { get; set; } = "sine";

    /// <summary>Seconds per cycle.</summary>
    public double Period { get; set; } = 2;

    // The wave's 0..1 output is mapped to Low..High.
    public double Low { get; set; } = 0;
    public double High { get; set; } = 1;
    // Phase offset spread across the ordered fixtures, in degrees.
    public double Spread { get; set; } = 360; // full phase turn

    /// <summary>Ordering axis: x, rx (reversed x), y, center (start at the middle), list.</summary>
    public static readonly string[] Orders = { "x", "rx", "y", "center", "list" };
    public string Order { get; set; } = "x";

    // How many consecutive fixtures in the ordering share one phase step:
    //   1  = each fixture its own step, Spread° apportioned across them —
    //        the classic snake.
    //   2+ = groups of that many neighbours move together.
    //   n = fixture count = all fixtures in sync.
    public int Blocks { get; set; } = 1;

    // Shape parameter: 0–1, how much of the cycle the 'on' part takes.
    // 0.5 = 50/50 swing (classic), small = a sharp flash, 1 = always on.
    // Used by square and chase.
    public double Width { get; set; } = 0.5;

    // Carrier color for Attribute=color: RGB 0–255; each fixture's RGB is this
    // scaled by the wave value (clamped to 0..1).
    public int[] Color { get; set; } = { 255, 255, 255 };

    // Circle/eight mode: the centre of the figure, 0..1 of each axis, + radius.
    public double CenterPan { get; set; } = 0.5;
    public double CenterTilt { get; set; } = 0.5;
    public double Size { get; set; } = 0.1;

    /// <summary>
    /// Hue wheel colour at h∈[0,1): red→yellow→green→cyan→blue→magenta→red,
    /// scaled by brightness, as RGB 0–255.
    /// </summary>
    static int[] Hue(double h, double brightness)
    {
        double r = Math.Clamp(Math.Abs(h * 6 - 3) - 1, 0, 1);
        double g = Math.Clamp(2 - Math.Abs(h * 6 - 2), 0, 1);
        double b = Math.Clamp(2 - Math.Abs(h * 6 - 4), 0, 1);
        return new[] { (int)Math.Round(r * 255 * brightness), (int)Math.Round(g * 255 * brightness), (int)Math.Round(b * 255 * brightness) };
    }

    public DynFx Clone() =>
        JsonSerializer.Deserialize<DynFx>(JsonSerializer.Serialize(this))!;

    /// <summary>Stable identity string, for the renderer's rebuild check.</summary>
    public string Key() => JsonSerializer.Serialize(this);

    public double Wave(double p, long cycle, int seed)
    {
        // Shapes return a value 0..1; the caller maps it to Low..High.
        double mag;
        switch (Shape)
        {
            case "triangle": mag = 1 - Math.Abs(2 * p - 1); break; // 0→1→0 ramp
            case "square":   mag = p < Width ? 1 : 0; break;       // on, then off
            case "saw":      mag = p; break;                       // 0→1 then drop
            case "ramp":     mag = 1 - p; break;                   // drop then 1→0
            case "chase":                                          // traveling pulse
                mag = p < Math.Clamp(Width, 0.02, 1) ? 1 : 0;      // LENGTH of the pulse
                break;
            case "random":   mag = Hash(cycle, seed); break;
            default:         mag = 0.5 - 0.5 * Math.Cos(2 * Math.PI * p); break; // sine
        }
        return mag;
    }

    // Stateless per-fixture noise (deterministic across play/stop).
    static double Hash(long a, int b)
    {
        long h = (a * unchecked((long)0x9E3779B97F4A7C15)) ^ ((uint)b * unchecked((long)0xBF58476D1CE4E5B9));
        h = (h ^ (h >>> 31)) * unchecked((long)0x94D049BB133111EB);
        return ((ulong)(h ^ (h >>> 29)) & 0xFFFFFF) / 16777215.0;
    }

    /// <summary>
    /// The target fixtures in wave order: by axis, ties by id or X.
    /// Axes: x/rx use the fixture's X position; y uses its Y position;
    /// center starts at the middle of the X span; list keeps the resolved order.
    /// </summary>
    public List<PatchedFixture> Ordered(PatchRuntime patch)
    {
        static double Y(PatchedFixture f) => f.Position is { Length: >= 2 } p ? p[1] : 0;
        static double X(PatchedFixture f) => f.Position is { Length: >= 1 } p ? p[0] : 0;
        var fixtures = patch.Resolve(Target).ToList();
        double mid = fixtures.Count == 0 ? 0 : (fixtures.Min(X) + fixtures.Max(X)) / 2;
        return Order switch
        {
            "rx" => fixtures.OrderByDescending(X).ThenBy(f => f.Id, StringComparer.Ordinal).ToList(),
            "y" => fixtures.OrderBy(Y).ThenBy(X).ToList(),
            "center" => fixtures.OrderBy(f => Math.Abs(X(f) - mid)).ThenBy(X).ToList(),
            "list" => fixtures,
            _ => fixtures.OrderBy(X).ThenBy(f => f.Id, StringComparer.Ordinal).ToList(),
        };
    }

    /// <summary>
    /// One frame of the generator: a SceneState touching exactly the target
    /// fixtures' attribute, each with its phased wave value.
    /// </summary>
    public SceneState Sample(IReadOnlyList<PatchedFixture> ordered, double t)
    {
        var scene = new SceneState();
        int n = ordered.Count;
        int nb = Math.Max(1, Blocks);
        int perBlock = Math.Max(1, (n + nb - 1) / nb);
        double period = Math.Max(0.05, Period);
        for (int i = 0; i < n; i++)
        {
            double off = (Spread / 360) * (i / nb) / perBlock; // 0..1 of a cycle
            double global = t / period - off;
            long cycle = (long)Math.Floor(global);
            double p = global - cycle; // 0..1 within the cycle
            double mag = Low + (High - Low) * Wave(p, cycle, i / nb);
            var g = new GroupState { Group = ordered[i].Id };
            switch (Attribute)
            {
                case "pan": g.Pan = Math.Clamp(mag, 0, 1); break;
                case "tilt": g.Tilt = Math.Clamp(mag, 0, 1); break;
                case "circle": // around (CenterPan, CenterTilt): Lissajous 1:1
                    g.Pan = Math.Clamp(CenterPan + Size * Math.Cos(2 * Math.PI * p), 0, 1);
                    g.Tilt = Math.Clamp(CenterTilt + Size * Math.Sin(2 * Math.PI * p), 0, 1);
                    break;
                case "eight": // Lissajous 1:2 — figure 8 wide, tall ribbon narrow
                    g.Pan = Math.Clamp(CenterPan + Size * Math.Sin(2 * Math.PI * p), 0, 1);
                    g.Tilt = Math.Clamp(CenterTilt + Size * 0.5 * Math.Sin(4 * Math.PI * p), 0, 1);
                    break;
                case "color":
                    g.Rgb = Color.Select(c => (int)Math.Round(Math.Clamp(c, 0, 255) * Math.Clamp(mag, 0, 1))).ToArray();
                    break;
                case "rainbow":
                    g.Rgb = Hue(p, Math.Clamp(High, 0, 1)); // full hue wheel × brightness
                    break;
                default: g.Dimmer = Math.Clamp(mag, 0, 1); break;
            }
            scene.Groups.Add(g);
        }
        return scene;
    }
}
