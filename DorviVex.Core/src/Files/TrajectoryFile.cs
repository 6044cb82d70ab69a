// The .traj.json file format: a media-synchronised trajectory, that is a set of
// keyframes (media time -> complete scene state) interpolated over the media's
// timebase at playback.

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using DorviVex.Core.Render;

namespace DorviVex.Core.Files;

/// <summary>A keyframe: a media time paired with the complete state wanted there
/// (a <see cref="SceneState"/>).</summary>
public sealed class TrajectoryKey
{
    /// <summary>Key time in seconds, against the session media's timebase.</summary>
    public double Time { get; set; }

    /// <summary>How this key eases toward the next one: "linear" (default),
    /// "smooth" (ease-in-out) or "hold" (steps until the next key).</summary>
    public string Ease { get; set; } = "linear";

    /// <summary>Target state at this instant.</summary>
    public SceneState State { get; set; } = new();

    /// <summary>Optional zone field carried by this key, interpolated between keys
    /// (see <see cref="Trajectory.SampleZone"/>).</summary>
    public ZoneField? Zone { get; set; }

    /// <summary>Unknown fields of a key written by a newer build, round-tripped verbatim.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class Trajectory
{
    public const string Extension = ".traj.json";

    public int SchemaVersion { get; set; } = 1;
    public string Name { get; set; } = "";
    /// <summary>Names of the projectors the trajectory was recorded for — the
    /// session selection, in order.</summary>
    public List<string> Targets { get; set; } = [];
    /// <summary>Keyframes. Any order on disk; sorted by time when sampled.</summary>
    public List<TrajectoryKey> Keys { get; set; } = [];

    /// <summary>Unknown JSON fields (forward compatibility), round-tripped verbatim.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>Total length: the last keyframe's time (0 for an empty trajectory).</summary>
    [JsonIgnore]
    public double Duration => Keys.Count == 0 ? 0 : Keys.Max(k => k.Time);

    /// <summary>Sort keys by time.</summary>
    public void SortKeys() => Keys.Sort((a, b) => a.Time.CompareTo(b.Time));

    /// <summary>The interpolated scene state at media time <paramref name="t"/>:
    /// clamped to the first/last keyframe outside [first, last]; between two keys
    /// the earlier one's <see cref="TrajectoryKey.Ease"/> applies —
    /// dimmer/RGB/pan/tilt/channels interpolate numerically.
    /// Returns a fresh state; an empty trajectory yields an empty state.</summary>
    public SceneState Sample(double t)
    {
        if (Keys.Count == 0) return new SceneState();
        var keys = Keys.OrderBy(k => k.Time).ToList();
        if (t <= keys[0].Time || keys.Count == 1) return JsonStore.Clone(keys[0].State);
        if (t >= keys[^1].Time) return JsonStore.Clone(keys[^1].State);

        int i = 0;
        while (i < keys.Count - 1 && keys[i + 1].Time <= t) i++;
        var a = keys[i];
        var b = keys[i + 1];
        double span = b.Time - a.Time;
        double u = span <= 1e-9 ? 1 : (t - a.Time) / span;
        u = a.Ease.ToLowerInvariant() switch
        {
            "hold" => 0,
            "smooth" => u * u * (3 - 2 * u),
            _ => u
        };
        return Blend(a.State, b.State, u);
    }

    /// <summary>The interpolated zone field at media time <paramref name="t"/>. Outside the keys'
    /// range, the edge key's field (or else the nearest key carrying one) is cloned; between two keys,
    /// the one present is cloned and two present fields are mixed with <see cref="ZoneField.Lerp"/>.
    /// <c>null</c> when no field applies.</summary>
    public ZoneField? SampleZone(double t)
    {
        if (Keys.Count == 0) return null;
        var keys = Keys.OrderBy(k => k.Time).ToList();
        if (t <= keys[0].Time || keys.Count == 1)
            return (keys[0].Zone ?? keys.FirstOrDefault(k => k.Zone is not null)?.Zone)?.Clone();
        if (t >= keys[^1].Time)
            return (keys[^1].Zone ?? keys.LastOrDefault(k => k.Zone is not null)?.Zone)?.Clone();

        int i = 0;
        while (i < keys.Count - 1 && keys[i + 1].Time <= t) i++;
        var a = keys[i];
        var b = keys[i + 1];
        if (a.Zone is null && b.Zone is null) return null;
        if (a.Zone is null) return b.Zone!.Clone();
        if (b.Zone is null) return a.Zone.Clone();
        double span = b.Time - a.Time;
        double u = span <= 1e-9 ? 1 : (t - a.Time) / span;
        u = a.Ease.ToLowerInvariant() switch
        {
            "hold" => 0,
            "smooth" => u * u * (3 - 2 * u),
            _ => u
        };
        return ZoneField.Lerp(a.Zone, b.Zone, u);
    }

    private static SceneState Blend(SceneState sa, SceneState sb, double u)
    {
        var res = new SceneState();
        foreach (var name in sa.Groups.Select(g => g.Group).Concat(sb.Groups.Select(g => g.Group))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var ga = sa.Groups.FirstOrDefault(g => string.Equals(g.Group, name, StringComparison.OrdinalIgnoreCase));
            var gb = sb.Groups.FirstOrDefault(g => string.Equals(g.Group, name, StringComparison.OrdinalIgnoreCase));
            if (ga is null) { res.Groups.Add(JsonStore.Clone(gb)!); continue; }
            if (gb is null) { res.Groups.Add(JsonStore.Clone(ga)!); continue; }
            var g = new GroupState { Group = name };
            g.Dimmer = Mix(ga.Dimmer, gb.Dimmer, u);
            g.Pan = Mix(ga.Pan, gb.Pan, u);
            g.Tilt = Mix(ga.Tilt, gb.Tilt, u);
            g.Rgb = ga.Rgb is { Length: 3 } a3 && gb.Rgb is { Length: 3 } b3
                ? [MixI(a3[0], b3[0], u), MixI(a3[1], b3[1], u), MixI(a3[2], b3[2], u)]
                : ga.Rgb ?? gb.Rgb;
            if (ga.Channels is not null || gb.Channels is not null)
            {
                g.Channels = new Dictionary<string, int>();
                // a cell channel missing on one side is interpolated against that
                // side's matching RGB component; any other channel missing on one
                // side keeps the value of the side that has it.
                foreach (var kk in (ga.Channels?.Keys ?? Enumerable.Empty<string>())
                                   .Concat(gb.Channels?.Keys ?? Enumerable.Empty<string>())
                                   .Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    int va = 0, vb = 0;
                    bool ia = ga.Channels is not null && ga.Channels.TryGetValue(kk, out va);
                    bool ib = gb.Channels is not null && gb.Channels.TryGetValue(kk, out vb);
                    if (ia && ib) g.Channels[kk] = MixI(va, vb, u);
                    else if (PaletteComp(kk, ia ? gb.Rgb : ga.Rgb) is { } comp)
                        g.Channels[kk] = ia ? MixI(va, comp, u) : MixI(comp, vb, u);
                    else g.Channels[kk] = ia ? va : (ib ? vb : 0);
                }
            }
            res.Groups.Add(g);
        }
        return res;
    }

    private static double? Mix(double? a, double? b, double u)
        => a.HasValue && b.HasValue ? a.Value + (b.Value - a.Value) * u : a ?? b;

    private static int MixI(int a, int b, double u) => (int)Math.Round(a + (b - a) * u);

    /// <summary>The RGB component matching a cell channel name (Red/Green/Blue/White n);
    /// white is the smallest component. null when not applicable.</summary>
    private static int? PaletteComp(string channel, int[]? rgb)
    {
        if (rgb is not { Length: 3 }) return null;
        var m = CellChannelRx.Match(channel);
        if (!m.Success) return null;
        return m.Groups[1].Value.ToLowerInvariant() switch
        {
            "red" => rgb[0],
            "green" => rgb[1],
            "blue" => rgb[2],
            "white" => Math.Min(rgb[0], Math.Min(rgb[1], rgb[2])),
            _ => null
        };
    }

    private static readonly Regex CellChannelRx = new(
        "^(Red|Green|Blue|White)\\s*(\\d+)(?:\\s+Dimmer)?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>File path of a trajectory (full JSON format).</summary>
    public static string PathFor(string dir, string name) => Path.Combine(dir, name + Extension);

    /// <summary>Names of the trajectories found in a directory (sorted), without extension.</summary>
    public static IEnumerable<string> ListNames(string dir)
    {
        if (!Directory.Exists(dir)) yield break;
        foreach (var f in Directory.EnumerateFiles(dir, "*" + Extension).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var n = Path.GetFileName(f);
            yield return n[..^Extension.Length];
        }
    }

    /// <summary>Loads a trajectory by name, null if absent or corrupt.</summary>
    public static Trajectory? TryLoad(string dir, string name)
    {
        try
        {
            string path = PathCase.Resolve(PathFor(dir, name));
            return File.Exists(path) ? JsonStore.Load<Trajectory>(path) : null;
        }
        catch { return null; }
    }
}
