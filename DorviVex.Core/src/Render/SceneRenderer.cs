/*
 * Turns a scene state into DMX levels: the exact inverse of FixtureReadback. Each scene entry (a
 * group name or a fixture id) applies to every fixture it resolves to, after its palette
 * references are resolved for that fixture. The entries covering a fixture are merged in scene
 * order, attribute by attribute, so a later entry's dimmer, colour, pan, tilt or channel wins
 * (the same merge as the editor's effective state). Only what the scene sets is written, and each
 * written channel is marked in the mask: the renderer also paints overlays (effects being edited,
 * previews, follow spots) onto frames that already hold a scene, and the engine holds the
 * position of a moving head whose pan/tilt no scene wrote. Dimmer (0–1) drives the master
 * dimmer, else every plain dimmer; a fixture with no dimmer channel takes it on its colour mix.
 * RGB (0–255) goes to every red/green/blue channel, white takes the smallest component, CMY the
 * complements, and a colour wheel alone the nearest colour slot. Pan/tilt (0–1) are written on
 * 16 bits when the mode has the fine byte. Named channels are written last with their raw 8-bit
 * value; the generic "Shutter" key opens the shutter of a mode whose shutter channel bears
 * another name.
 */
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;

namespace DorviVex.Core.Render;

/// <summary>Renders a <see cref="SceneState"/> into per-universe 512-channel tables.</summary>
public static class SceneRenderer
{
    private static readonly int[] White = [255, 255, 255];

    /// <summary>
    /// Writes the channels the scene sets into <paramref name="levels"/>[universe][0..511], marks
    /// them in <paramref name="mask"/> (same shape, 1 = written by the scene) and adds the id of
    /// every fixture an entry covers to <paramref name="mentioned"/>. Channels the scene does not
    /// set are left as they are. A null scene writes nothing.
    /// </summary>
    public static void Render(PatchRuntime patch, SceneState? scene, byte[][] levels,
        HashSet<string>? mentioned = null, byte[][]? mask = null)
    {
        if (scene is null) return;
        // Merged state per fixture, in order of first mention; later entries win per attribute.
        var merged = new Dictionary<PatchedFixture, GroupState>(ReferenceEqualityComparer.Instance);
        foreach (var gs in scene.Groups)
            foreach (var fx in patch.Resolve(gs.Group))
            {
                mentioned?.Add(fx.Id);
                var s = patch.Palettes?.Resolve(gs, fx.Id) ?? gs;
                if (!merged.TryGetValue(fx, out var m)) merged[fx] = m = new GroupState { Group = fx.Id };
                if (s.Dimmer is { } d) m.Dimmer = d;
                if (s.Rgb is { Length: 3 } c) m.Rgb = c;
                if (s.Pan is { } p) m.Pan = p;
                if (s.Tilt is { } t) m.Tilt = t;
                if (s.Channels is not null)
                {
                    m.Channels ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in s.Channels) m.Channels[kv.Key] = kv.Value;
                }
            }
        foreach (var (fx, state) in merged)
            RenderFixture(patch, fx, state, levels, mask);
    }

    /// <summary>Writes one fixture's merged state onto its channels.</summary>
    private static void RenderFixture(PatchRuntime patch, PatchedFixture fx, GroupState st, byte[][] levels, byte[][]? mask)
    {
        var mode = patch.ModeOf(fx);
        if (mode is null || fx.Universe < 0 || fx.Universe >= levels.Length) return;
        var lv = levels[fx.Universe];
        var mk = mask is not null && fx.Universe < mask.Length ? mask[fx.Universe] : null;
        int baseCh = fx.Address - 1;

        void Put(int i, int v)
        {
            int c = baseCh + i;
            if (i < 0 || c < 0 || c >= lv.Length) return;
            lv[c] = (byte)Math.Clamp(v, 0, 255);
            if (mk is not null && c < mk.Length) mk[c] = 1;
        }
        // A 0–1 value: 16 bits over the channel and its fine byte when the mode has one.
        void Put01(int i, double v)
        {
            v = Math.Clamp(v, 0, 1);
            int fine = FineOf(mode, i);
            if (fine < 0) { Put(i, (int)Math.Round(v * 255)); return; }
            int w = (int)Math.Round(v * 65535);
            Put(i, w >> 8);
            Put(fine, w & 0xFF);
        }

        var dimmers = DimmerIndexes(mode);
        if (st.Dimmer is { } dim)
            foreach (int i in dimmers) Put01(i, dim);
        // Without a dimmer channel the dimmer scales the colour mix (white when no colour is set).
        double scale = dimmers.Count == 0 ? Math.Clamp(st.Dimmer ?? 1, 0, 1) : 1;
        var rgb = st.Rgb ?? (dimmers.Count == 0 && st.Dimmer is not null ? White : null);
        if (rgb is not null) PutColour(mode, rgb, scale, st.Rgb is not null, Put, Put01);

        for (int i = 0; i < mode.Channels.Count; i++)
        {
            var preset = mode.Channels[i].Channel.Preset;
            if (st.Pan is { } pan && preset.Equals("PositionPan", StringComparison.OrdinalIgnoreCase)) Put01(i, pan);
            else if (st.Tilt is { } tilt && preset.Equals("PositionTilt", StringComparison.OrdinalIgnoreCase)) Put01(i, tilt);
        }

        if (st.Channels is not { Count: > 0 } named) return;
        if (named.TryGetValue("Shutter", out int open) && mode.IndexByName("Shutter") < 0)
        {
            int sh = mode.Channels.FindIndex(mc => mc.FineFor < 0 && IsShutter(mc.Channel));
            if (sh >= 0) Put(sh, OpenValue(mode.Channels[sh].Channel, open));
        }
        foreach (var (name, value) in named)
        {
            int i = mode.IndexByName(name);
            // The generic open (255) goes to the open slot of a channel named "Shutter" too.
            bool open255 = i >= 0 && value == 255 && name.Equals("Shutter", StringComparison.OrdinalIgnoreCase);
            Put(i, open255 ? OpenValue(mode.Channels[i].Channel, value) : value);
        }
    }

    /// <summary>
    /// The colour mix: red/green/blue take the colour, white its smallest component, CMY the
    /// complements. A mode without RGB or CMY and with white channels only lights them at
    /// <paramref name="scale"/>; one with a colour wheel only takes the nearest slot of its first
    /// colour channel, for an explicit colour.
    /// </summary>
    private static void PutColour(QlcMode mode, int[] rgb, double scale, bool explicitColour,
        Action<int, int> put, Action<int, double> put01)
    {
        double r = Math.Clamp(rgb[0], 0, 255) / 255.0 * scale;
        double g = Math.Clamp(rgb[1], 0, 255) / 255.0 * scale;
        double b = Math.Clamp(rgb[2], 0, 255) / 255.0 * scale;
        bool mix = mode.IndexByPreset("IntensityRed") >= 0 || mode.IndexByPreset("IntensityCyan") >= 0;
        for (int i = 0; i < mode.Channels.Count; i++)
        {
            switch (mode.Channels[i].Channel.Preset)
            {
                case "IntensityRed": put01(i, r); break;
                case "IntensityGreen": put01(i, g); break;
                case "IntensityBlue": put01(i, b); break;
                case "IntensityCyan": put01(i, 1 - r); break;
                case "IntensityMagenta": put01(i, 1 - g); break;
                case "IntensityYellow": put01(i, 1 - b); break;
                case "IntensityWhite": put01(i, mix ? Math.Min(r, Math.Min(g, b)) : scale); break;
            }
        }
        if (mix || !explicitColour) return;
        // Colour wheel: the first colour channel, as FixtureReadback reads it back.
        int wheel = mode.Channels.FindIndex(mc => mc.Channel.Group.Equals("Colour", StringComparison.OrdinalIgnoreCase));
        if (wheel < 0) return;
        QlcCapability? best = null;
        double bestD = double.MaxValue;
        foreach (var cap in mode.Channels[wheel].Channel.Capabilities)
        {
            if (cap.Color() is not (byte cr, byte cg, byte cb)) continue;
            double d = Sq(cr - rgb[0]) + Sq(cg - rgb[1]) + Sq(cb - rgb[2]);
            if (d < bestD) { bestD = d; best = cap; }
        }
        if (best is not null) put(wheel, (best.Min + best.Max) / 2);
        static double Sq(double x) => x * x;
    }

    /// <summary>The master dimmer, else every plain dimmer of the mode.</summary>
    private static List<int> DimmerIndexes(QlcMode mode)
    {
        int master = mode.IndexByPreset("IntensityMasterDimmer");
        if (master >= 0) return [master];
        var list = new List<int>();
        for (int i = 0; i < mode.Channels.Count; i++)
            if (mode.Channels[i].Channel.Preset.Equals("IntensityDimmer", StringComparison.OrdinalIgnoreCase)) list.Add(i);
        return list;
    }

    /// <summary>Index of the fine byte of channel <paramref name="coarse"/>, or -1.</summary>
    private static int FineOf(QlcMode mode, int coarse) =>
        mode.Channels.FindIndex(mc => mc.FineFor == coarse);

    private static bool IsShutter(QlcChannel ch) =>
        ch.Group.Equals("Shutter", StringComparison.OrdinalIgnoreCase)
        || ch.Preset.StartsWith("Shutter", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The generic "Shutter" value on a shutter channel of another name: 0 stays 0, a value that
    /// does not fall in an open slot moves to the middle of the channel's first open slot.
    /// </summary>
    private static int OpenValue(QlcChannel ch, int v)
    {
        static bool IsOpen(QlcCapability c) =>
            c.Preset.Equals("ShutterOpen", StringComparison.OrdinalIgnoreCase)
            || c.Text.TrimStart().StartsWith("open", StringComparison.OrdinalIgnoreCase);
        if (v <= 0) return v;
        var at = ch.Capabilities.FirstOrDefault(c => v >= c.Min && v <= c.Max);
        if (at is not null && IsOpen(at)) return v;
        var slot = ch.Capabilities.FirstOrDefault(IsOpen);
        return slot is null ? v : (slot.Min + slot.Max) / 2;
    }
}
