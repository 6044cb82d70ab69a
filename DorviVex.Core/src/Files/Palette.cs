using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Core.Files;

public sealed class Palette
{
    public const string Color = "color";
    public const string Position = "position";
    public const string Beam = "beam";

    // Kind of value stored in the library file.
    public string Kind { get; set; } = Color;

    public string Name { get; set; } = "";

    // "color" kind — RGB.
    public int[]? Rgb { get; set; }

    // "position" kind — fixtureId → [pan, tilt] (DMX 0-255).
    public Dictionary<string, double[]>? Positions { get; set; }

    // "position" kind — Pan/Tilt (DMX 0-255), aim par défaut d'un projecteur mobile, commun à
    // toutes les fixtures. Si les deux sont remplis, Positions gagne.
    public double? Pan { get; set; }
    public double? Tilt { get; set; }

    /// <summary>Résout la paire [pan,tilt] pour un fixtureId : Positions d'abord, puis Pan/Tilt
    /// en fallback. Utilisé par Resolve pour compat avec les deux styles d'édition.</summary>
    public (double pan, double tilt)? PositionFor(string fixtureId)
    {
        if (Positions is not null && Positions.TryGetValue(fixtureId, out var pt) && pt.Length >= 2)
            return (pt[0], pt[1]);
        if (Pan is double p && Tilt is double t)
            return (p, t);
        return null;
    }

    // "beam" kind — channel name → value.
    public Dictionary<string, int>? Channels { get; set; }

    // Forward-compat : champs futurs dans un fichier partagé entre versions.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

// Named, reusable values that a group can reference. Like the selection groups, a palette is one
// shared list — editing it updates every submaster / effect / scene that uses it.
// Stored as palettes.json, next to showsets.json / groupsets.json.
public sealed class PaletteLibrary
{
    public const string FileName = "palettes.json";

    public int SchemaVersion { get; set; } = 1;
    public List<Palette> Palettes { get; set; } = new();

    // Load cache keyed by path and file stamp: avoids re-reading the file on every call
    // (per group per selection refresh, ShowLibrary.CaptureStep etc.).
    private static readonly Dictionary<string, (DateTime Stamp, PaletteLibrary Value)> cache
        = new(StringComparer.OrdinalIgnoreCase);

    // Unknown top-level JSON properties, preserved across load/save for forward-compat.
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    public Palette? Find(string kind, string? name)
        => name is null ? null
         : Palettes.FirstOrDefault(p =>
               p.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase) &&
               p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<Palette> OfKind(string kind) =>
        Palettes.Where(p => p.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase));

    public static PaletteLibrary Load(string dir)
    {
        var path = Path.Combine(dir, FileName);
        if (!File.Exists(path)) return new PaletteLibrary();
        try
        {
            var stamp = File.GetLastWriteTimeUtc(path);
            lock (cache)
            {
                // The stamp invalidates the cached value whenever the file changes on disk.
                if (cache.TryGetValue(path, out var hit) && hit.Stamp == stamp)
                    return hit.Value;
                var lib = JsonStore.Load<PaletteLibrary>(path);
                cache[path] = (stamp, lib);
                return lib;
            }
        }
        catch (Exception ex)
        {
            try { File.Copy(path, path + ".illisible-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")); }
            catch { /* best-effort */ }
            // Pas de MessageBox.Show ici (cf. GroupLibrary.Load) : perdre le rendu sur erreur
            // de palette est moins grave que casser le process headless (--cli/--brief).
            AppLog.Warn("palettes", Loc.T("Palettes illisibles ({0}) : une copie a été mise de côté.", ex.Message));
            return new PaletteLibrary();
        }
    }
    public void Save(string dir) => JsonStore.Save(Path.Combine(dir, FileName), this, true);

    /// <summary>How many references point at this palette (per-group assignments and effect steps).</summary>
    public static int Uses(Palette p, Show show, EffectLibrary? effects)
    {
        bool RefsIt(GroupState g) => p.Kind switch
        {
            Palette.Color    => string.Equals(g.ColorPalette, p.Name, StringComparison.OrdinalIgnoreCase),
            Palette.Position => string.Equals(g.PositionPalette, p.Name, StringComparison.OrdinalIgnoreCase),
            _                => string.Equals(g.BeamPalette, p.Name, StringComparison.OrdinalIgnoreCase),
        };
        var n = 0;
        foreach (var st in show.Steps)
        {
            n += st.Final.Groups.Count(RefsIt);
            foreach (var tr in st.Tracks)
                foreach (var it in tr.Items)
                    if (it.Scene is not null) n += it.Scene.Groups.Count(RefsIt);
        }
        if (effects is not null)
            n += effects.Effects.Sum(e => e.Scene.Groups.Count(RefsIt));
        return n;
    }

    /// <summary>Point every reference of that palette to the new name (called after a rename that
    /// kept the old binding, as opposed to Save As Copy which forks it).</summary>
    public static void Rename(string kind, string oldName, string newName, Show show, EffectLibrary? effects)
    {
        void Fix(GroupState g)
        {
            if (kind == Palette.Color    && string.Equals(g.ColorPalette,    oldName, StringComparison.OrdinalIgnoreCase))
                g.ColorPalette = newName;
            if (kind == Palette.Position && string.Equals(g.PositionPalette, oldName, StringComparison.OrdinalIgnoreCase))
                g.PositionPalette = newName;
            if (kind == Palette.Beam     && string.Equals(g.BeamPalette,     oldName, StringComparison.OrdinalIgnoreCase))
                g.BeamPalette = newName;
        }
        foreach (var st in show.Steps)
        {
            st.Final.Groups.ForEach(Fix);
            foreach (var tr in st.Tracks)
                foreach (var it in tr.Items)
                    it.Scene?.Groups.ForEach(Fix);
        }
        effects?.Effects.ForEach(e => e.Scene.Groups.ForEach(Fix));
    }

    /// <summary>Resolve a group's palette reference into concrete values, on a COPY — the
    /// group's stored state is never mutated. Explicit beam channels on the group are overridden by the palette.</summary>
    public GroupState Resolve(GroupState gs, string fixtureId)
    {
        if (gs.ColorPalette is null && gs.PositionPalette is null && gs.BeamPalette is null)
            return gs;

        var r = new GroupState
        {
            Group = gs.Group, Dimmer = gs.Dimmer, Rgb = gs.Rgb, Pan = gs.Pan, Tilt = gs.Tilt, Channels = gs.Channels,
        };
        var color = Find(Palette.Color, gs.ColorPalette)?.Rgb;
        if (color is { Length: 3 })
            r.Rgb = color;
        if (Find(Palette.Position, gs.PositionPalette)?.PositionFor(fixtureId) is var p && p is not null)
        {
            r.Pan  = p.Value.pan;
            r.Tilt = p.Value.tilt;
        }
        if (Find(Palette.Beam, gs.BeamPalette)?.Channels is { Count: > 0 } ch)
        {
            var merged = gs.Channels is null
                       ? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                       : new Dictionary<string, int>(gs.Channels, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in ch) merged[kv.Key] = kv.Value;
            r.Channels = merged;
        }
        return r;
    }
}
