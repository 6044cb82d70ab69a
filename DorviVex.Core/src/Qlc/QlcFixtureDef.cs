using System.Globalization;
using System.Xml.Linq;

namespace DorviVex.Core.Qlc;

/// <summary>
/// One <c>&lt;Capability&gt;</c> — a value range of a channel with a semantic preset and, for
/// colour wheels, a swatch in <see cref="Res1"/>.
/// </summary>
public sealed class QlcCapability
{
    public int Min { get; set; }
    public int Max { get; set; }

    /// <summary>Human-readable step, e.g. "Dynamic Color 8" or "Open".</summary>
    public string Text { get; set; } = "";

    /// <summary>Semantic preset (<c>ColorMacro</c>, <c>ShutterOpen</c>, …); empty for plain steps.</summary>
    public string Preset { get; set; } = "";

    /// <summary><c>#RRGGBB</c> swatch for colour-wheel steps; empty otherwise.</summary>
    public string Res1 { get; set; } = "";

    /// <summary><see cref="Res1"/> parsed into RGB, or <c>null</c> when absent or malformed.</summary>
    public (byte R, byte G, byte B)? Color()
    {
        if (Res1.Length == 7 && Res1[0] == '#' &&
            int.TryParse(Res1.AsSpan(1), NumberStyles.HexNumber, null, out var v))
            return ((byte)(v >> 16), (byte)(v >> 8 & 0xFF), (byte)(v & 0xFF));
        return null;
    }
}

/// <summary>One physical <c>&lt;Channel&gt;</c> of a fixture definition, with its capability steps.</summary>
public sealed class QlcChannel
{
    public string Name { get; set; } = "";
    public string Preset { get; set; } = "";
    public string Group { get; set; } = "";
    public List<QlcCapability> Capabilities { get; set; } = new();
}

/// <summary>One DMX slot of a mode: its <see cref="Number"/> plus its channel.</summary>
public sealed class QlcModeChannel
{
    public int Number { get; set; }
    public QlcChannel Channel { get; set; } = null!;

    /// <summary>
    /// 0-based index (into <see cref="QlcMode.Channels"/>) of the coarse channel this one is the
    /// fine byte of (pan-fine pairs with pan, …), or -1 if it is not a fine channel.
    /// </summary>
    public int FineFor { get; set; } = -1;
}

/// <summary>A named channel layout (e.g. "Extended", "Standard") plus its head grouping.</summary>
public sealed class QlcMode
{
    public string Name { get; set; } = "";
    public List<QlcModeChannel> Channels { get; set; } = new();

    /// <summary>
    /// One entry per <c>&lt;Head&gt;</c>: indices (into <see cref="Channels"/>) of that head's
    /// parameters. Empty when the mode declares no heads.
    /// </summary>
    public List<int[]> Heads { get; } = new();

    /// <summary>0-based index of the channel with this semantic preset, or -1.</summary>
    public int IndexByPreset(string preset)
    {
        for (var i = 0; i < Channels.Count; i++)
            if (string.Equals(Channels[i].Channel.Preset, preset, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>0-based index of the channel with this name, or -1.</summary>
    public int IndexByName(string name)
    {
        for (var i = 0; i < Channels.Count; i++)
            if (string.Equals(Channels[i].Channel.Name, name, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }
}

/// <summary>
/// A parsed QLC+ <c>.qxf</c> fixture definition.
/// </summary>
public sealed class QlcFixtureDef
{
    /// <summary>Pan/tilt travel in degrees (0 when the fixture has no motorised positioning).</summary>
    public double PanMaxDeg { get; set; }
    public double TiltMaxDeg { get; set; }

    /// <summary>Field-angle travel in degrees (0/0 when the fixture has no zoom).</summary>
    public double LensMinDeg { get; set; }
    public double LensMaxDeg { get; set; }

    /// <summary>Declared output and rated draw.</summary>
    public double LumensDeclared { get; set; }
    public double PowerW { get; set; }

    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string Type { get; set; } = "";
    public string BulbType { get; set; } = "";
    public List<QlcChannel> Channels { get; set; } = new();
    public List<QlcMode> Modes { get; set; } = new();

    /// <summary>Fixture identity — <c>Manufacturer/Model</c>.</summary>
    public string Key => Manufacturer + "/" + Model;

    /// <summary>The mode by name, else the first one.</summary>
    public QlcMode? FindMode(string name) =>
        Modes.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? (Modes.Count > 0 ? Modes[0] : null);

    public static QlcFixtureDef Load(string path)
    {
        var root = System.Xml.Linq.XDocument.Load(path).Descendants().First(
            e => e.Name.LocalName == "FixtureDefinition");

        var def = new QlcFixtureDef
        {
            Manufacturer = Value(root, "Manufacturer"),
            Model = Value(root, "Model"),
            Type = Value(root, "Type"),
        };

        var focus = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Focus");
        if (focus != null)
        {
            def.PanMaxDeg = (double?)focus.Attribute("PanMax") ?? 0;
            def.TiltMaxDeg = (double?)focus.Attribute("TiltMax") ?? 0;
        }
        var lens = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Lens");
        if (lens != null)
        {
            def.LensMinDeg = (double?)lens.Attribute("DegreesMin") ?? 0;
            def.LensMaxDeg = (double?)lens.Attribute("DegreesMax") ?? 0;
        }
        var bulb = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Bulb");
        if (bulb != null)
        {
            def.LumensDeclared = (double?)bulb.Attribute("Lumens") ?? 0;
            def.BulbType = (string?)bulb.Attribute("Type") ?? "";
        }
        var tech = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Technical");
        if (tech != null)
            def.PowerW = (double?)tech.Attribute("PowerConsumption") ?? 0;

        foreach (var el in root.Elements().Where(e => e.Name.LocalName == "Channel"))
        {
            var ch = new QlcChannel
            {
                Name = (string?)el.Attribute("Name") ?? "",
                Preset = (string?)el.Attribute("Preset") ?? "",
                Group = el.Elements().FirstOrDefault(e => e.Name.LocalName == "Group")?.Value ?? "",
            };
            foreach (var cap in el.Elements().Where(e => e.Name.LocalName == "Capability"))
                ch.Capabilities.Add(new QlcCapability
                {
                    Min = (int?)cap.Attribute("Min") ?? 0,
                    Max = (int?)cap.Attribute("Max") ?? 255,
                    Text = cap.Value,
                    Preset = (string?)cap.Attribute("Preset") ?? "",
                    Res1 = (string?)cap.Attribute("Res1") ?? "",
                });
            def.Channels.Add(ch);
        }

        foreach (var modeEl in root.Elements().Where(e => e.Name.LocalName == "Mode"))
        {
            var mode = new QlcMode { Name = (string?)modeEl.Attribute("Name") ?? "" };
            foreach (var cEl in modeEl.Elements()
                         .Where(e => e.Name.LocalName == "Channel" && e.Attribute("Number") != null)
                         .OrderBy(e => (int)e.Attribute("Number")!))
            {
                var name = cEl.Value;
                var ch = def.Channels.FirstOrDefault(c =>
                             string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                         ?? new QlcChannel { Name = name };   // undefined name: bare channel
                mode.Channels.Add(new QlcModeChannel
                {
                    Number = (int)cEl.Attribute("Number")!,
                    Channel = ch,
                });
            }

            // <Head> elements: per-head parameter grouping. Channel numbers are mode-wide
            // DMX offsets, so index them once.
            var byNumber = new Dictionary<int, int>();
            for (var i = 0; i < mode.Channels.Count; i++)
                byNumber[mode.Channels[i].Number] = i;
            foreach (var headEl in modeEl.Elements().Where(e => e.Name.LocalName == "Head"))
            {
                var idx = headEl.Elements()
                    .Where(e => e.Name.LocalName == "Channel")
                    .Select(e => int.TryParse(e.Value.Trim(), out var n) && byNumber.TryGetValue(n, out var i) ? i : -1)
                    .Where(i => i >= 0)
                    .ToArray();
                if (idx.Length > 0)
                    mode.Heads.Add(idx);
            }

            LinkFineChannels(mode);
            def.Modes.Add(mode);
        }

        return def;
    }

    /// <summary>
    /// Marks fine channels by pairing their preset with the coarse channel's preset
    /// (<c>PositionPanFine</c> → <c>PositionPan</c>), or else their name with the coarse
    /// channel's name (<c>Tilt fine</c> → <c>Tilt</c>).
    /// </summary>
    private static void LinkFineChannels(QlcMode mode)
    {
        for (var i = 0; i < mode.Channels.Count; i++)
        {
            var ch = mode.Channels[i].Channel;

            string? wantPreset = null;   // fine preset, e.g. PositionPanFine → PositionPan
            string? wantName = null;     // fine name,   e.g. "Tilt fine" → "Tilt"
            if (ch.Preset.EndsWith("Fine", StringComparison.OrdinalIgnoreCase))
            {
                var s = ch.Preset;
                wantPreset = s[..^4];
            }
            var fine = ch.Name.IndexOf(" fine", StringComparison.OrdinalIgnoreCase);
            if (fine > 0)
                wantName = ch.Name[..fine];

            if (wantPreset == null && wantName == null)
                continue;

            var head = mode.Heads.FirstOrDefault(h => Array.IndexOf(h, i) >= 0);
            for (var j = 0; j < mode.Channels.Count; j++)
            {
                if (j == i) continue;
                var c = mode.Channels[j].Channel;
                if (wantPreset != null
                    ? string.Equals(c.Preset, wantPreset, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(c.Name, wantName, StringComparison.OrdinalIgnoreCase))
                {
                    var sameHead = head == null || Array.IndexOf(head, j) >= 0;
                    if (mode.Channels[i].FineFor < 0 || sameHead)
                        mode.Channels[i].FineFor = j;
                    if (sameHead)
                        break;
                }
            }
        }
    }

    private static string Value(XElement parent, string localName) =>
        parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value ?? "";
}
