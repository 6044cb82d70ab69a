using System.Text.Json.Serialization;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;

namespace DorviVex.Core.Render;

/// <summary>
/// A live-editable virtual field. Fixtures are sampled onto a logical (u,v) surface — laid out as a
/// line, rows or the stage plane — and a colour function paints that surface over time. Every
/// parameter is plain data, so the editor can move a slider and repaint per frame. While
/// <see cref="OpenFixtures"/> is on each fixture's dimmer and shutter are opened first, exactly like
/// the FX engine, so a canvas is a self-contained lighting effect.
/// </summary>
/// <remarks>
/// Content presets: gradient (two colours across U), rainbow (hue across U), wave (a soft cosine
/// bump), plasma (moving multi-sine field), chase (a traveling bar), sparkle (noise flashes),
/// fire (heat rising with V, flickering in time), image (image sampled over the field).
/// </remarks>
public sealed class PixelMap
{
    /// <summary>Selected fixtures (<c>&lt;group&gt;</c>/<c>all</c>/<c>view:&lt;name&gt;</c>), or strip prefixes.</summary>
    public string Target { get; set; } = "";

    /// <summary>"line" = one row in transport order; "rows" = a grid (one block of rows per fixture, by depth then X); "stage" = by stage position.</summary>
    public string Layout { get; set; } = "line";
    public static readonly string[] Layouts = ["line", "rows", "stage"];

    public string Content { get; set; } = "rainbow";
    public static readonly string[] Contents = ["gradient", "rainbow", "wave", "plasma", "chase", "sparkle", "fire", "image"];

    /// <summary>Seconds per full cycle.</summary>
    public double Period { get; set; } = 4;
    /// <summary>Features per field width.</summary>
    public double Scale { get; set; } = 1;
    public string Direction { get; set; } = "right"; // right | left | up | down
    public static readonly string[] Directions = ["right", "left", "up", "down"];

    public int[] ColorA { get; set; } = [255, 0, 120];
    public int[] ColorB { get; set; } = [0, 80, 255];
    /// <summary>Chase bar width, 0..1 of the field.</summary>
    public double Width { get; set; } = 0.15;
    public double Brightness { get; set; } = 1;
    public bool OpenFixtures { get; set; } = true;

    [JsonIgnore]
    public static Func<string, (int W, int H, byte[] Rgb)?> ImageLoader { get; set; }

    private (int W, int H, byte[] Rgb)? image;
    private string imagePath;

    /// <summary>Image path (resolved against the show's media folder) for the "image" content.</summary>
    public string Image { get; set; }

    public PixelMap Clone() => System.Text.Json.JsonSerializer.Deserialize<PixelMap>(System.Text.Json.JsonSerializer.Serialize(this))!;

    /// <summary>Stable identity for the editor's sample cache: the serialised settings.</summary>
    public string Key() => System.Text.Json.JsonSerializer.Serialize(this);

    /// <summary>
    /// The field: every addressable head of the selected fixtures placed on the (u,v) plane, with its
    /// RGB roles.
    /// </summary>
    public sealed record Pixel(PatchedFixture Fixture, int Red, int Green, int Blue, int White, double U, double V);

    public List<Pixel> Pixels(PatchRuntime patch)
    {
        var fixtures = patch.Resolve(Target).Where(f => patch.ModeOf(f) != null).ToList();

        // All heads, per fixture separately.
        var cells = new List<(PatchedFixture F, int R, int G, int B, int W, int Index, int Count)>();
        foreach (var f in fixtures)
        {
            var mode = patch.ModeOf(f);
            int Ch(IEnumerable<int> idx, string preset) => idx.FirstOrDefault(i => mode!.Channels[i].Channel.Preset.Equals(preset, StringComparison.OrdinalIgnoreCase), -1);
            bool IsPixel(int[] h) => Ch(h, "IntensityRed") >= 0 || Ch(h, "IntensityWhite") >= 0;
            var heads = mode.Heads.Where(IsPixel).ToList();
            if (heads.Count == 0) heads.Add(Enumerable.Range(0, mode.Channels.Count).ToArray());
            for (int i = 0; i < heads.Count; i++)
                cells.Add((f, Ch(heads[i], "IntensityRed"), Ch(heads[i], "IntensityGreen"),
                           Ch(heads[i], "IntensityBlue"), Ch(heads[i], "IntensityWhite"), i, heads.Count));
        }
        if (cells.Count == 0) return [];

        // Raw coordinates first, then normalised into 0..1 over the set.
        var raw = new List<(int CellIndex, double X, double Y)>();       // CellIndex -> cells[]
        switch (Layout)
        {
            case "rows":
                // Grid: each fixture gets its own rows (a square head matrix stays square), by depth then X.
                var ordered = fixtures
                    .OrderByDescending(f => f.Position is { Length: >= 2 } p ? p[1] : 0)
                    .ThenBy(f => f.Position is { Length: >= 1 } p2 ? p2[0] : 0).ToList();
                double rowY = 0;
                foreach (var f in ordered)
                {
                    var n = cells.Count(c => c.F == f);
                    int cols = (int)Math.Round(Math.Sqrt(n));
                    int perRow = cols * cols == n && n >= 4 ? cols : n;
                    foreach (var c in cells.Select((c, i) => (c, i)).Where(x => x.c.F == f))
                        raw.Add((c.i, c.c.Index % perRow, rowY + c.c.Index / perRow));
                    rowY += Math.Max(1, (n + perRow - 1) / perRow);
                }
                break;
            case "stage":
                // World X is stage width, the stage's own -Z is depth.
                for (int i = 0; i < cells.Count; i++)
                {
                    var c = cells[i];
                    var rot = c.F.Rotation;
                    double yaw = rot is { Length: >= 3 } r ? r[2] * Math.PI / 180.0 : 0;
                    double jitter = (c.Index - (c.Count - 1) / 2.0) * 0.1;   // spread heads sideways
                    raw.Add((i, X(c.F) + jitter * Math.Cos(yaw), -Z(c.F)));
                }
                break;
            default: // line
                int next = 0;
                foreach (var f in fixtures.OrderBy(X).ThenBy(x => x.Id, StringComparer.Ordinal))
                    foreach (var idx in cells.Select((c, i) => (c, i)).Where(x => x.c.F == f).Select(x => x.i))
                        raw.Add((idx, next++, 0));
                break;
        }
        double minX = raw.Min(p => p.X), maxX = raw.Max(p => p.X), minY = raw.Min(p => p.Y), maxY = raw.Max(p => p.Y);
        double Nx(double x) => maxX > minX ? (x - minX) / (maxX - minX) : 0.5;
        double Ny(double y) => maxY > minY ? (y - minY) / (maxY - minY) : 0.5;
        return raw.Select(p =>
        {
            var c = cells[p.CellIndex];
            return new Pixel(c.F, c.R, c.G, c.B, c.W, Nx(p.X), Ny(p.Y));
        }).ToList();

        static double X(PatchedFixture f) => f.Position is { Length: >= 1 } p ? p[0] : 0;
        static double Z(PatchedFixture f) => f.Position is { Length: >= 2 } p ? p[1] : 0;
    }

    // ---- Live-editor pieces ----

    /// <summary>Decode the image once, on change — never per frame.</summary>
    public void LoadImage(string mediaDir)
    {
        image = null;
        if (Content != "image" || string.IsNullOrEmpty(Image) || ImageLoader is null) return;
        var path = Path.IsPathRooted(Image) || mediaDir is null ? Image : Path.Combine(mediaDir, Image);
        if (path == imagePath && image is not null) return;
        imagePath = path;
        try { var resolved = PathCase.Resolve(path); image = File.Exists(resolved) ? ImageLoader(resolved) : null; }
        catch { image = null; }
    }

    /// <summary>
    /// The colour of a logical point at time <paramref name="t"/>, in 0..1. Pure math on position,
    /// so the result is independent of how many fixtures a layout has.
    /// </summary>
    public (double R, double G, double B) ColorAt(double u, double v, double t, int seed)
    {
        double phase = t / Math.Max(0.05, Period);
        double coord = (Direction switch { "left" => 1 - u, "up" => 1 - v, "down" => v, _ => u }) * Math.Max(0.01, Scale) - phase;
        double z = coord - Math.Floor(coord);
        var a = (ColorA[0] / 255.0, ColorA[1] / 255.0, ColorA[2] / 255.0);
        var b = (ColorB[0] / 255.0, ColorB[1] / 255.0, ColorB[2] / 255.0);

        return Content switch
        {
            "gradient" => Mix(a, b, 0.5 - 0.5 * Math.Cos(2 * Math.PI * z)),
            "wave" => (0.5 - 0.5 * Math.Cos(2 * Math.PI * z)) is var j ? (a.Item1 * j, a.Item2 * j, a.Item3 * j) : (0, 0, 0),
            "chase" => ((Math.Min(z, 1 - z) < Width / 2) ? 1.0 : 0.0) is var k ? (a.Item1 * k, a.Item2 * k, a.Item3 * k) : (0, 0, 0),
            "plasma" => Mix(a, b, 0.5 + (Math.Sin(u * Scale * 6 + phase * 2 * Math.PI) + Math.Sin((v * Scale * 6 + phase * 2 * Math.PI) * 0.7)
                                       + Math.Sin((u + v) * Scale * 6 * 0.6 + phase * 2 * Math.PI * 1.3)
                                       + Math.Sin(Math.Sqrt(u * u + v * v) * Scale * 6 + phase * 2 * Math.PI * 0.5)) / 8),
            "sparkle" => Mix(b, a, Hash((long)Math.Floor(t / Math.Max(0.04, Period / 20)), seed) > 1 - Math.Clamp(Width, 0.01, 1) ? 1.0 : 0.0),
            "fire" => FirePixel(v, t, seed),
            "image" => ImagePixel(u, v, z),
            _ => Hue(z), // rainbow
        };

        (double, double, double) Mix((double, double, double) a, (double, double, double) b, double k) =>
            (a.Item1 + (b.Item1 - a.Item1) * k, a.Item2 + (b.Item2 - a.Item2) * k, a.Item3 + (b.Item3 - a.Item3) * k);
    }

    private static (double, double, double) Hue(double h)
    {
        double r = Math.Clamp(Math.Abs(h * 6 - 3) - 1, 0, 1), g = Math.Clamp(2 - Math.Abs(h * 6 - 2), 0, 1), b = Math.Clamp(2 - Math.Abs(h * 6 - 4), 0, 1);
        return (r, g, b);
    }

    /// <summary>Flame: heat rises with height (v), flickers in time, colour goes red -> orange -> yellow.</summary>
    private (double, double, double) FirePixel(double v, double t, int seed)
    {
        double flicker = 0.6 + 0.4 * (Hash((long)Math.Floor(t * 12), seed) * 0.5 + Hash((long)Math.Floor(t * 12) + 1, seed) * 0.5);
        double heat = Math.Clamp((1 - (1 - v) * 0.9) * flicker, 0, 1);
        return (heat, heat * heat * 0.55, heat * heat * heat * 0.1);
    }

    private (double, double, double) ImagePixel(double u, double v, double z)
    {
        // sample the decoded image; no image = black.
        if (image is not { } img || img.W == 0) return (0, 0, 0);
        var (w, h, buf) = img;
        // content travel matches the colour bands: right/left = across, up/down = along.
        bool vertical = Direction is "up" or "down";
        double fx = vertical ? u : z;
        double fy = vertical ? z : v;
        int px = Math.Clamp((int)(fx * w), 0, w - 1), py = Math.Clamp((int)(fy * h), 0, h - 1);
        int o = (py * w + px) * 3;
        return (buf[o] / 255.0, buf[o + 1] / 255.0, buf[o + 2] / 255.0);
    }

    /// <summary>Deterministic 0..1 hash (no System.Random state — same frame, same value).</summary>
    private static double Hash(long a, int b)
    {
        unchecked
        {
            ulong x = (ulong)a * 0x9E3779B97F4A7C15UL ^ (uint)b * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 31)) * 0x94D049BB133111EBUL;
            return ((x ^ (x >> 29)) & 0xFFFFFF) / (double)0xFFFFFF;
        }
    }

    /// <summary>
    /// Paint the field onto output channels. Writes only colour (and, with <see cref="OpenFixtures"/>,
    /// open output) into the shared arrays and marks those channels in the mask.
    /// </summary>
    public void Render(PatchRuntime patch, List<Pixel> pixels, double t, byte[][] levels, byte[][] mask)
    {
        if (OpenFixtures)
        {
            // full-open once per fixture, exactly like the FX engine
            var open = new SceneState();
            foreach (var f in pixels.Select(p => p.Fixture).Distinct())
                open.Groups.Add(new GroupState { Group = f.Id, Dimmer = 1, Channels = new() { ["Shutter"] = 255 } });
            SceneRenderer.Render(patch, open, levels, null, mask);
        }

        double b = Math.Clamp(Brightness, 0, 1);
        for (int pi = 0; pi < pixels.Count; pi++)
        {
            var p = pixels[pi];
            var (r, g, bl) = ColorAt(p.U, p.V, t, pi);
            r *= b; g *= b; bl *= b;
            int baseCh = p.Fixture.Address - 1, u = p.Fixture.Universe;
            void Put(int idx, double v) { if (idx >= 0) { int ch = baseCh + idx; if ((uint)ch >= 512) return; levels[u][ch] = (byte)Math.Round(Math.Clamp(v, 0, 1) * 255); mask[u][ch] = 1; } }
            if (u < 0 || u >= levels.Length) continue;
            if (p.Red >= 0) { Put(p.Red, r); Put(p.Green, g); Put(p.Blue, bl); Put(p.White, Math.Min(r, Math.Min(g, bl))); }
            else Put(p.White, (r + g + bl) / 3); // mono strip driven by the average colour
        }
    }
}
