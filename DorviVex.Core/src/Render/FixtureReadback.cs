/*
 * Reads a patched fixture's current DMX values through the caller's peek function and turns them
 * into a FixtureState: dimmer level, an averaged colour and optional per-head colours, a separate
 * ring or background accent colour, shutter and strobe, zoom angle, and pan and tilt. Read drives
 * the work and calls RingGroup (refined by WithOwnDimmer), OverridingColour (cached per mode
 * through FindOverriding), ColourMacroIndexes, ShutterSlot and ReadPosition. Every channel index
 * is an offset within the mode and is added to the fixture's zero-based start address. AccentName
 * keeps channels named as rings or backgrounds out of the main colour.
 */
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace DorviVex.Core.Render;

public static class FixtureReadback
{
    // Floodlight-only fixtures put R/G/B + white outside the ring/background head
    // and work as extra zone colour overrides. Fixtures with a ring or background
    // accent in a head are left alone.
    private static readonly ConditionalWeakTable<QlcMode, int[]> overriding = new();

    /// <summary>
    /// Matches accent words only as whole words, so a name such as "Background Red" matches while
    /// "Grounding" does not, and "bg" is matched on its own.
    /// </summary>
    private static readonly Regex AccentName = new(
        "\\b(ring|halo|background|aura|flower|circle|couronne|anneau|fond)\\b|\\bbg\\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Returns an empty array for any definition not starting with "Shehds/" and for modes without
    /// heads. Otherwise the result is cached per QlcMode object, so FindOverriding runs once for
    /// each mode instance.
    /// </summary>
    public static int[] OverridingColour(PatchedFixture fx, QlcMode mode)
    {
        if (!fx.Definition.StartsWith("Shehds/", StringComparison.OrdinalIgnoreCase)
            || mode.Heads.Count == 0)
            return Array.Empty<int>();
        return overriding.GetValue(mode, FindOverriding);
    }

    private static int[] FindOverriding(QlcMode mode)
    {
        // The red channel must be outside every head and not named as an accent. Example: heads
        // hold channels 0 to 5, with red at 6, green at 7, blue at 8 and white at 9, gives {6, 7,
        // 8, 9}.
        var inHead = new HashSet<int>(mode.Heads.SelectMany(h => h));
        int red = mode.IndexByPreset("IntensityRed");
        if (red < 0 || inHead.Contains(red)
            || AccentName.IsMatch(mode.Channels[red].Channel.Name)) return Array.Empty<int>();
        // walk the channels after red until the next IntensityRed,
        // taking the first g/b/w outside the heads with it
        var list = new List<int> { red };
        bool g = false, b = false, w = false;
        for (int i = red + 1; i < mode.Channels.Count; i++)
        {
            if (inHead.Contains(i)) continue;
            string pr = mode.Channels[i].Channel.Preset;
            if (pr.Equals("IntensityRed", StringComparison.OrdinalIgnoreCase)) break;
            if (!g && pr.Equals("IntensityGreen", StringComparison.OrdinalIgnoreCase)) { list.Add(i); g = true; }
            else if (!b && pr.Equals("IntensityBlue", StringComparison.OrdinalIgnoreCase)) { list.Add(i); b = true; }
            else if (!w && pr.Equals("IntensityWhite", StringComparison.OrdinalIgnoreCase)) { list.Add(i); w = true; }
        }
        return list.ToArray();
    }

    // Colour wheel/macro channels: in the colour group, not an intensity channel,
    // with at least two capabilities and not named as an accent.
    public static List<int> ColourMacroIndexes(QlcMode mode)
    {
        var found = new List<int>();
        for (int i = 0; i < mode.Channels.Count; i++)
        {
            var ch = mode.Channels[i].Channel;
            if (!ch.Group.Equals("Colour", StringComparison.OrdinalIgnoreCase)) continue;
            if (ch.Preset.StartsWith("Intensity", StringComparison.OrdinalIgnoreCase)) continue;
            // Single-slot channels are dropped because there is no other slot to choose a colour
            // from.
            if (ch.Capabilities.Count < 2 || AccentName.IsMatch(ch.Name)) continue;
            found.Add(i);
        }
        return found;
    }

    /// <summary>
    /// Returns the accent RGBW group, or null when the mode has no heads or has too few free red
    /// groups. Each red outside the heads starts a group that collects the first free green, blue
    /// and white after it, up to the next red. freeDimmer is the last free dimmer seen at or before
    /// that red.
    /// </summary>
    public static (int r, int g, int b, int w, int dim)? RingGroup(QlcMode mode)
    {
        if (mode.Heads.Count == 0) return null;
        var inHead = new HashSet<int>(mode.Heads.SelectMany(h => h));
        var groups = new List<(int r, int g, int b, int w, int dim)>();
        int freeDimmer = -1;
        for (int i = 0; i < mode.Channels.Count; i++)
        {
            string pr = mode.Channels[i].Channel.Preset;
            if (pr.Equals("IntensityDimmer", StringComparison.OrdinalIgnoreCase) && !inHead.Contains(i))
                freeDimmer = i;
            if (!pr.Equals("IntensityRed", StringComparison.OrdinalIgnoreCase) || inHead.Contains(i)) continue;
            var grp = (lead: i, g: -1, b: -1, w: -1, dim: freeDimmer);
            for (int j = i + 1; j < mode.Channels.Count; j++)
            {
                if (inHead.Contains(j)) continue;
                switch (mode.Channels[j].Channel.Preset)
                {
                    case "IntensityGreen": if (grp.g < 0) grp.g = j; break;
                    case "IntensityBlue": if (grp.b < 0) grp.b = j; break;
                    case "IntensityWhite": if (grp.w < 0) grp.w = j; break;
                    // Setting j to Count ends the inner for loop, because break only leaves the
                    // switch.
                    case "IntensityRed": j = mode.Channels.Count; break;
                }
            }
            // The cast turns the local tuple, whose first field is named lead, into the (r, g, b,
            // w, dim) shape.
            groups.Add(((int, int, int, int, int))grp);
        }
        // When the main colour sits in a head, the first free RGB group is the
        // accent; otherwise the first one is the main colour and the second the accent.
        int red0 = mode.IndexByPreset("IntensityRed");
        // Example: with main RGB inside the heads and free reds at 10 and 20, the accent is the
        // group led by 10. With no red in a head it is the group led by 20.
        if (red0 >= 0 && inHead.Contains(red0))
            return groups.Count >= 1 ? WithOwnDimmer(mode, inHead, groups[0]) : null;
        return groups.Count >= 2 ? WithOwnDimmer(mode, inHead, groups[1]) : null;
    }

    /// <summary>
    /// Takes the accent red's name up to "red" and trims separators from it, so "Ring Red" gives
    /// "Ring". If that prefix has at least three characters, the first free dimmer whose name
    /// starts with it replaces the dimmer chosen by RingGroup. A name that begins with "red" gives
    /// an empty prefix and leaves the group unchanged.
    /// </summary>
    private static (int r, int g, int b, int w, int dim) WithOwnDimmer(
        QlcMode mode, HashSet<int> inHead, (int r, int g, int b, int w, int dim) grp)
    {
        string ring = mode.Channels[grp.r].Channel.Name;
        int red = ring.IndexOf("red", StringComparison.OrdinalIgnoreCase);
        string prefix = (red > 0 ? ring[..red] : "").TrimEnd(' ', '-', '_', ':', '(').Trim();
        if (prefix.Length < 3) return grp;
        for (int k = 0; k < mode.Channels.Count; k++)
        {
            var c = mode.Channels[k].Channel;
            if (!inHead.Contains(k)
                && c.Preset.Equals("IntensityDimmer", StringComparison.OrdinalIgnoreCase)
                && c.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                grp.dim = k;
                break;
            }
        }
        return grp;
    }

    public static FixtureState Read(PatchedFixture fx, QlcMode mode,
        QlcFixtureDef? def, Func<int, int, byte> peek)
    {
        // DMX addresses start at 1, so address 1 maps to slot 0. At reads any negative index as 0,
        // which lets absent channels count as zero.
        int baseAddr = fx.Address - 1;
        byte At(int idx) => idx < 0 ? (byte)0 : peek(fx.Universe, baseAddr + idx);
        int dimIdx = mode.IndexByPreset("IntensityMasterDimmer");
        if (dimIdx < 0) dimIdx = mode.IndexByPreset("IntensityDimmer");
        // The master dimmer is preferred over a plain dimmer. With neither, the level is full (1).
        double dim = dimIdx < 0 ? 1 : At(dimIdx) / 255.0;
        // head, falling back to single channels for fixtures without head markers
        var headRed = new List<int>(); var headGreen = new List<int>();
        var headBlue = new List<int>(); var headWhite = new List<int>();
        var headOf = new Dictionary<int, int>();
        // Within a head, the last channel carrying each preset wins. Heads with no red, green or
        // blue are skipped, and headOf maps each channel of a kept head to that head's position in
        // the lists.
        foreach (var hd in mode.Heads)
        {
            int hr = -1, hg = -1, hb = -1, hw = -1;
            foreach (int i in hd)
                switch (mode.Channels[i].Channel.Preset)
                {
                    case "IntensityRed": hr = i; break;
                    case "IntensityGreen": hg = i; break;
                    case "IntensityBlue": hb = i; break;
                    case "IntensityWhite": hw = i; break;
                }
            if (hr >= 0 || hg >= 0 || hb >= 0)
            {
                foreach (int i in hd) headOf[i] = headRed.Count;
                headRed.Add(hr); headGreen.Add(hg);
                headBlue.Add(hb); headWhite.Add(hw);
            }
        }
        // Without usable heads, every R, G, B and W channel becomes a pseudo-head of its own. The
        // lists can then differ in length, which is why the later reads guard with i < Count.
        if (headRed.Count == 0)
            for (int i = 0; i < mode.Channels.Count; i++)
                switch (mode.Channels[i].Channel.Preset)
                {
                    case "IntensityRed": headRed.Add(i); break;
                    case "IntensityGreen": headGreen.Add(i); break;
                    case "IntensityBlue": headBlue.Add(i); break;
                    case "IntensityWhite": headWhite.Add(i); break;
                }
        // ring/background accent, scaled by its own dimmer or else the master one
        Rgb? accent = null;
        var ringGrp = RingGroup(mode);
        if (ringGrp is { } grp)
        {
            // White is added to each component, which is clamped at 255 and then scaled by the
            // accent's own dimmer, or the main one. Example: red 200, white 100, dimmer 128 gives
            // 255 × 0.502 ≈ 128.
            double d = grp.dim >= 0 ? At(grp.dim) / 255.0 : dim;
            int w = grp.w < 0 ? 0 : At(grp.w);
            accent = new Rgb(
                (byte)(Math.Min(255, At(grp.r) + w) * d),
                (byte)(Math.Min(255, (grp.g < 0 ? 0 : At(grp.g)) + w) * d),
                (byte)(Math.Min(255, (grp.b < 0 ? 0 : At(grp.b)) + w) * d));
        }
        int red = 255, green = 255, blue = 255;
        Rgb[]? colors = null;
        int cyanIdx = mode.IndexByPreset("IntensityCyan");
        if (headRed.Count > 0)
        {
            int n = headRed.Count;
            var rr = new int[n]; var gg = new int[n]; var bb = new int[n];
            for (int i = 0; i < n; i++)
            {
                // white adds to each of r/g/b
                int w = i < headWhite.Count ? At(headWhite[i]) : 0;
                rr[i] = Math.Min(255, At(headRed[i]) + w);
                gg[i] = Math.Min(255, (i < headGreen.Count ? At(headGreen[i]) : 0) + w);
                bb[i] = Math.Min(255, (i < headBlue.Count ? At(headBlue[i]) : 0) + w);
            }
            // floodlight colour overrides over the whole output
            var ov = OverridingColour(fx, mode);
            if (ov != null && ov.Length > 0 && ov.Any(i => At(i) > 0))
            {
                // a lit override channel replaces every head's colour
                int White() => SumOf("IntensityWhite");
                // Returns the value of the first override channel with that preset, or 0.
                int SumOf(string preset)
                {
                    foreach (int i in ov)
                        if (mode.Channels[i].Channel.Preset.Equals(preset, StringComparison.OrdinalIgnoreCase))
                            return At(i);
                    return 0;
                }
                int wh = White();
                // Example: override red 0, green 100, blue 0 and white 50 set every head to (50,
                // 150, 50).
                int R = Math.Min(255, SumOf("IntensityRed") + wh);
                int G = Math.Min(255, SumOf("IntensityGreen") + wh);
                int B = Math.Min(255, SumOf("IntensityBlue") + wh);
                for (int i = 0; i < n; i++) { rr[i] = R; gg[i] = G; bb[i] = B; }
            }
            bool applied = false;
            foreach (int i in ColourMacroIndexes(mode))
            {
                var ch = mode.Channels[i].Channel;
                int val = At(i);
                // a value in the lowest slot leaves the colour as it is
                if (val <= ch.Capabilities.Min(c => c.Max)) continue;
                var c = ch.Capabilities.FirstOrDefault(c => val >= c.Min && val <= c.Max)?.Color();
                if (c is not (byte cr, byte cg, byte cb)) continue;
                // A macro inside a head recolours only that head. The first macro outside the
                // heads recolours every head, later ones outside the heads are ignored, and head
                // macros that follow it still override their own head.
                if (headOf.TryGetValue(i, out int hi) && hi < n)
                {
                    rr[hi] = cr; gg[hi] = cg; bb[hi] = cb;
                }
                else if (!applied)
                {
                    for (int k = 0; k < n; k++)
                    {
                        rr[k] = cr; gg[k] = cg; bb[k] = cb;
                    }
                    applied = true;
                }
            }
            // Integer truncation of the per-head averages gives the single fixture colour.
            red = (int)rr.Average();
            green = (int)gg.Average();
            blue = (int)bb.Average();
            if (n > 1)
            {
                colors = new Rgb[n];
                // Brightness never falls below 25%. Example: dimmer 0.5 gives 0.25 + 0.375 =
                // 0.625.
                double b = 0.25 + 0.75 * Math.Clamp(dim, 0, 1);
                for (int i = 0; i < n; i++)
                    colors[i] = new Rgb((byte)(rr[i] * b), (byte)(gg[i] * b), (byte)(bb[i] * b));
            }
        }
        else if (cyanIdx >= 0)
        {
            // CMY is subtractive, so each component is 255 minus its filter. A missing magenta or
            // yellow reads 0 through At(-1) and leaves that component at 255.
            red = 255 - At(cyanIdx);
            green = 255 - At(mode.IndexByPreset("IntensityMagenta"));
            blue = 255 - At(mode.IndexByPreset("IntensityYellow"));
        }
        else
        {
            // without rgb, the first colour channel gives the colour if its current
            // slot has one; with neither a colour nor a dimmer the fixture reads black.
            bool gotColor = false;
            for (int i = 0; i < mode.Channels.Count; i++)
            {
                var ch = mode.Channels[i].Channel;
                if (!ch.Group.Equals("Colour", StringComparison.OrdinalIgnoreCase)) continue;
                int val = At(i);
                var c = ch.Capabilities.FirstOrDefault(c => val >= c.Min && val <= c.Max)?.Color();
                // Only the first Colour-group channel is considered, whether or not its slot
                // carries a colour.
                if (c is not (byte cr, byte cg, byte cb)) break;
                red = cr; green = cg; blue = cb;
                gotColor = true;
                break;
            }
            if (!gotColor && dimIdx < 0) { red = 0; green = 0; blue = 0; }
        }
        // shutter: an open/closed slot sets it fully; any other value between 3 and
        // 249 reads as a strobe rate. Without a 'Shutter' channel, 'Strobe' channels decide.
        int shutter = 255; double strobeHz = 0; int strobeKind = 0;
        int shIdx = mode.IndexByName("Shutter");
        if (shIdx >= 0)
        {
            shutter = At(shIdx);
            // A slot recognised as open or closed sets the shutter to 255 or 0. Otherwise raw
            // values 3 to 249 give a rate, for example 125 gives 0.5 + 5.5 = 6.0 Hz. Values
            // outside that range that fall in no recognised slot keep the raw byte as the shutter.
            if (ShutterSlot(mode.Channels[shIdx].Channel.Capabilities.FirstOrDefault(c => shutter >= c.Min && shutter <= c.Max))
                is { } slot)
                shutter = slot ? 255 : 0;
            else if (shutter is > 2 and < 250)
                strobeHz = 0.5 + shutter * 11.0 / 250;
        }
        else
        {
            // no 'Shutter' spelled channel: a 'Strobe' channel that is not a
            // strobe speed one
            bool firstStrobe = true;
            for (int i = 0; i < mode.Channels.Count; i++)
            {
                var ch = mode.Channels[i].Channel;
                if (!(ch.Name.StartsWith("Strobe", StringComparison.OrdinalIgnoreCase)
                        && !ch.Name.Contains("peed", StringComparison.OrdinalIgnoreCase))) continue;
                int val = At(i);
                var cap = ch.Capabilities.FirstOrDefault(c => val >= c.Min && val <= c.Max);
                string csh = cap?.Text ?? "";
                bool closing = csh.StartsWith("clos", StringComparison.OrdinalIgnoreCase)
                    || csh.Contains("blackout", StringComparison.OrdinalIgnoreCase);
                // Only the first matching strobe channel decides whether the shutter is open or
                // closed. Later ones can only raise the strobe rate.
                if (firstStrobe) { shutter = closing ? 0 : 255; firstStrobe = false; }
                if (closing) continue;
                // strobe/pulse/sine/burst slots map to 1..10 per second
                if ((csh.Contains("strobe", StringComparison.OrdinalIgnoreCase)
                        || csh.Contains("pulse", StringComparison.OrdinalIgnoreCase)
                        || csh.Contains("sine", StringComparison.OrdinalIgnoreCase)
                        || csh.Contains("burst", StringComparison.OrdinalIgnoreCase))
                    && cap != null)
                {
                    // The rate is the value's position inside its slot. Example: slot 10..250 with
                    // value 130 gives f = 0.5, so 5.5 Hz. A single-value slot uses the middle.
                    // With >=, a later channel of equal rate supplies the kind.
                    double f = cap.Max > cap.Min ? (double)(val - cap.Min) / (cap.Max - cap.Min) : 0.5;
                    double hz = 1 + 9 * f;
                    if (hz >= strobeHz)
                    {
                        strobeHz = hz;
                        strobeKind = StrobeGate.KindOf(csh);
                    }
                }
            }
        }
        // lens narrow/wide span for this fixture
        double zoom = 0, minDeg = def?.LensMinDeg ?? 0, maxDeg = def?.LensMaxDeg ?? 0;
        // A successful photo calibration replaces the definition's lens span.
        if (fx.Photo is { Ok: true } pc) (minDeg, maxDeg) = (pc.NarrowDeg, pc.WideDeg);
        if (maxDeg > 0)
        {
            var (zm, _, zi) = ZonePlanner.FindZoomChannel(mode);
            if (zm >= 0)
            {
                double f = At(zm) / 255.0;
                // For an inverted zoom channel, 255 means the narrow end. Example: span 10 to 50°
                // with value 64 on a normal channel gives about 20°.
                if (zi) f = 1 - f;
                zoom = minDeg + f * (maxDeg - minDeg);
            }
            else zoom = (minDeg + maxDeg) / 2; // no zoom channel: middle of the span
        }
        Rgb color;
        // Since dim is at least 0, this branch means a fully dimmed fixture. It shows a fixed dark
        // grey and drops the per-head colours; any other level uses the same 25% floor as the
        // per-head colours.
        if (dim <= 0) { color = new Rgb(46, 46, 54); colors = null; }
        else
        {
            double s = 0.25 + 0.75 * Math.Clamp(dim, 0, 1);
            color = new Rgb((byte)(red * s), (byte)(green * s), (byte)(blue * s));
        }
        return new FixtureState(dim, color, shutter,
            ReadPosition(mode, "PositionPan", At), ReadPosition(mode, "PositionTilt", At),
            zoom, colors, strobeHz, strobeKind, accent);
    }

    /// <summary>
    /// Returns true for open, false for closed, and null for no capability or for a slot that is
    /// neither. Strobe-like words are checked first, so a text such as "Open strobe" gives null
    /// instead of true.
    /// </summary>
    private static bool? ShutterSlot(QlcCapability? cap)
    {
        if (cap == null) return null;
        if (cap.Preset.Equals("ShutterOpen", StringComparison.OrdinalIgnoreCase)) return true;
        if (cap.Preset.Equals("ShutterClose", StringComparison.OrdinalIgnoreCase)) return false;
        string n = cap.Text.Trim();
        if (n.Contains("strobe", StringComparison.OrdinalIgnoreCase)
            || n.Contains("pulse", StringComparison.OrdinalIgnoreCase)
            || n.Contains("sine", StringComparison.OrdinalIgnoreCase)
            || n.Contains("burst", StringComparison.OrdinalIgnoreCase)
            || n.Contains("random", StringComparison.OrdinalIgnoreCase)
            || n.Contains("flash", StringComparison.OrdinalIgnoreCase)) return null;
        if (n.StartsWith("clos", StringComparison.OrdinalIgnoreCase)
            || n.Contains("blackout", StringComparison.OrdinalIgnoreCase)) return false;
        if (n.StartsWith("open", StringComparison.OrdinalIgnoreCase)) return true;
        return null;
    }

    /// <summary>
    /// Combines the coarse channel with the channel whose FineFor points at it into a 16-bit value
    /// in 0..1. With no coarse channel it returns the centre, 0.5. Without a fine channel, coarse
    /// 255 gives 65280 / 65535 ≈ 0.996.
    /// </summary>
    private static double ReadPosition(QlcMode mode, string axis, Func<int, byte> at)
    {
        int hi = mode.IndexByPreset(axis);
        if (hi < 0) return 0.5;
        int lo = -1;
        for (int i = 0; i < mode.Channels.Count; i++)
            if (mode.Channels[i].FineFor == hi) { lo = i; break; }
        int h = at(hi);
        int l = lo < 0 ? 0 : at(lo);
        return ((h << 8) | l) / 65535.0;
    }
}
