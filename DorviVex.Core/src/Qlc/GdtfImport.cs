/*
 * Turns a GDTF fixture description into a QLC+ fixture definition. The description comes either as
 * a zip package or as a bare XML file. Parse(XDocument) reads the fixture's names, wheels,
 * top-level geometries and beam data, then hands each DMXMode to BuildMode. All modes share one
 * channel dictionary, so Intern merges identical channels across modes and gives conflicting ones
 * suffixed names. AddCapabilities fills each coarse channel's value ranges and also writes pan,
 * tilt and lens ranges back into the shared definition. Anything skipped along the way is recorded
 * as a plain-text note in the Result.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace DorviVex.Core.Qlc;

/// <summary>
/// A QLC+ fixture definition from a GDTF description: the physical data (Beam as lens and electrical,
/// wheel slots as capabilities), channel functions mapped onto QLC+ presets, and for every DMX mode
/// the channels on its first DMX break.
/// </summary>
public static class GdtfImport
{
    /// <summary>
    /// Notes holds readable messages about skipped modes, duplicate addresses, channels on other
    /// DMX breaks and virtual channels; the definition is still returned when notes exist.
    /// </summary>
    public sealed record Result(QlcFixtureDef Def, List<string> Notes);

    /// <summary>
    /// One byte of one DMX channel at one address; BuildMode collects these for a mode, then keeps
    /// the first slot per address.
    /// </summary>
    private sealed class Slot
    {
        public int Address;         // 1-based DMX address in the first break
        public int Byte;            // 0 coarse, 1 fine, 2 ultra
        /// <summary>
        /// The DMXChannel element itself; it also serves as the key under which the coarse byte's
        /// display name is found for its fine and ultra bytes.
        /// </summary>
        public XElement Channel = null!;
        public string Attribute = "";
        public int Head = -1;       // the cell, -1 the shared part
        /// <summary>
        /// The reference's name for a per-head slot, otherwise the DMXChannel's own Geometry
        /// attribute; shared slots are grouped by it to detect chained cells.
        /// </summary>
        public string Geometry = "";
    }

    /// <summary>A .gdtf package or the bare description.xml – the XML is everything we read.</summary>
    public static Result Parse(string path)
    {
        XDocument doc;
        // Only a .xml extension is read as plain XML; any other path is opened as a zip archive.
        if (path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        {
            doc = XDocument.Load(path);
        }
        else
        {
            using var zip = ZipFile.OpenRead(path);
            // An entry named exactly description.xml at the archive root is preferred; otherwise
            // an entry with that file name in any folder is used; with neither,
            // InvalidDataException is thrown.
            var entry = zip.Entries.FirstOrDefault(
                    e => e.FullName.Equals("description.xml", StringComparison.OrdinalIgnoreCase))
                        ?? zip.Entries.FirstOrDefault(
                            e => e.Name.Equals("description.xml", StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException("description.xml missing from the GDTF package");
            // The entry stream is disposed right after loading, and the archive is disposed when
            // the else block ends.
            using var s = entry.Open();
            doc = XDocument.Load(s);
        }

        return Parse(doc);
    }

    public static Result Parse(XDocument doc)
    {
        var notes = new List<string>();
        // Matches on local name only, so the XML namespace is ignored; the first FixtureType
        // anywhere in the document is used.
        var ft = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "FixtureType")
                 ?? throw new InvalidDataException("no FixtureType in description.xml");

        // Manufacturer falls back to "Import", and Model to LongName, then Name.
        var def = new QlcFixtureDef
        {
            Manufacturer = Attr(ft, "Manufacturer") is { Length: > 0 } m ? m : "Import",
            Model = Attr(ft, "LongName") is { Length: > 0 } n ? n : Attr(ft, "Name"),
        };
        // Both LongName and Name are empty here.
        if (def.Model.Length == 0) def.Model = "GDTF fixture";

        // wheels: logical wheel name → slots
        var wheels = Child(ft, "Wheels")?.Elements().Where(e => e.Name.LocalName == "Wheel")
            .ToDictionary(w => Attr(w, "Name"),
                w => w.Elements().Where(e => e.Name.LocalName == "Slot").ToList(),
                StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, List<XElement>>(StringComparer.OrdinalIgnoreCase);

        // Top-level geometries; a mode's Geometry attribute is resolved against these by name.
        var tops = Child(ft, "Geometries")?.Elements().ToList() ?? new List<XElement>();
        var topByName = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first geometry when two share a name, ignoring case.
        foreach (var g in tops) topByName.TryAdd(Attr(g, "Name"), g);

        // beam data: the first Beam in the geometry tree
        var beam = tops.SelectMany(g => g.DescendantsAndSelf()).FirstOrDefault(e => e.Name.LocalName == "Beam");
        // Without any Beam the lens, lumens, power and bulb fields keep their defaults.
        if (beam != null)
        {
            var angle = Num(Attr(beam, "BeamAngle"));
            // A missing or zero beam angle leaves the lens range untouched; a zoom function in
            // AddCapabilities can later overwrite it.
            if (angle > 0) def.LensMinDeg = def.LensMaxDeg = angle;
            def.LumensDeclared = Num(Attr(beam, "LuminousFlux"));
            def.PowerW = Num(Attr(beam, "PowerConsumption"));
            // An empty LampType is reported as LED; any other value is kept verbatim.
            def.BulbType = Attr(beam, "LampType") switch { "LED" or "" => "LED", var b => b };
        }

        // A PowerConsumption element anywhere under the fixture type, with a positive Value,
        // overrides the Beam's figure.
        if (ft.Descendants().FirstOrDefault(e => e.Name.LocalName == "PowerConsumption") is { } pc
            && Num(Attr(pc, "Value")) > 0) def.PowerW = Num(Attr(pc, "Value"));

        // channels: one per address and byte, shared by all modes
        var channelsByName = new Dictionary<string, QlcChannel>(StringComparer.OrdinalIgnoreCase);
        var modes = Child(ft, "DMXModes")?.Elements().Where(e => e.Name.LocalName == "DMXMode").ToList()
                    ?? new List<XElement>();
        // A description without modes is rejected outright, before any channel is built.
        if (modes.Count == 0) throw new InvalidDataException("no DMX mode in the GDTF description");

        // These flags are gathered over all modes and only used for the fixture type decision
        // below.
        bool hasPan = false, hasTilt = false, hasCell = false;
        foreach (var dm in modes)
        {
            // BuildMode returns null when the mode has no channel on the first DMX break; that
            // case is already noted there.
            var mode = BuildMode(dm, topByName, wheels, def, channelsByName, notes);
            if (mode == null) continue;
            def.Modes.Add(mode);
            // A non-negative index from IndexByPreset is taken to mean the mode has that preset.
            hasPan |= mode.IndexByPreset("PositionPan") >= 0;
            hasTilt |= mode.IndexByPreset("PositionTilt") >= 0;
            // Red or cyan intensity marks a colour mixer; cyan covers subtractive CMY fixtures.
            hasCell |= mode.Channels.Any(c =>
                c.Channel.Preset is "IntensityRed" or "IntensityCyan");
            // an indexed colour wheel counts as a colour changer, too
            hasCell |= mode.Channels.Any(c => c.Channel.Group == "Colour");
        }
        // Every mode was skipped, so there is nothing to define.
        if (def.Modes.Count == 0) throw new InvalidDataException("no usable DMX mode in the GDTF description");

        // The union of interned channels from all modes; channels shared between modes appear
        // once.
        def.Channels = channelsByName.Values.ToList();

        // Heads is cleared in BuildMode when it would hold a single head, so a count above one
        // means a multi-cell mode.
        var segments = def.Modes.Max(m => m.Heads.Count);
        // The checks run in order. Pan plus tilt wins over everything; then several heads; then
        // colour; then a shutter with no Intensity preset anywhere gives Strobe; anything else is
        // a Dimmer. An 8-cell RGB bar without pan therefore becomes "LED Bar (Pixels)".
        def.Type = hasPan && hasTilt ? "Moving Head"
            : segments > 1 ? "LED Bar (Pixels)"
            : hasCell ? "Color Changer"
            : def.Channels.Any(c => c.Group == "Shutter") && !def.Channels.Any(c => c.Preset.StartsWith("Intensity"))
                ? "Strobe" : "Dimmer";

        return new Result(def, notes);
    }

    /// <summary>
    /// Builds one QLC+ mode. It resolves each DMXChannel to addresses on break 1, repeating per
    /// head for channels of referenced geometries, and fills gaps with Reserved channels. It names
    /// each channel by attribute and head, interns it, then sets the head lists and fine-channel
    /// links. It returns null when nothing lands on break 1.
    /// </summary>
    private static QlcMode? BuildMode(XElement dm, Dictionary<string, XElement> topByName,
        Dictionary<string, List<XElement>> wheels, QlcFixtureDef def, Dictionary<string, QlcChannel> channelsByName,
        List<string> notes)
    {
        // The mode name may be empty; a default based on the channel count is used further down.
        var name = Attr(dm, "Name");
        // When the mode's Geometry names no top-level geometry, torso stays null and the mode has
        // no heads.
        topByName.TryGetValue(Attr(dm, "Geometry"), out var torso);

        // geometry references: name, referenced geometry, DMX break → offset
        var heads = torso == null ? new List<(string Name, string Geo, Dictionary<int, int> ByBreak)>()
            : torso.Descendants().Where(e => e.Name.LocalName == "GeometryReference")
                .Select(r => (
                    Name: Attr(r, "Name"), Geo: Attr(r, "Geometry"),
                    ByBreak: r.Elements().Where(b => b.Name.LocalName == "Break")
                        .GroupBy(b => (int)Num(Attr(b, "DMXBreak"), 1))
                        .ToDictionary(g => g.Key, g => (int)Num(Attr(g.Last(), "DMXOffset"), 1))))
                .ToList();
        // Names of geometries that GeometryReference elements point to; a DMX channel on one of
        // these belongs to every head using it.
        var cellGeoms = new HashSet<string>(heads.Select(h => h.Geo), StringComparer.OrdinalIgnoreCase);
        // Names of the torso and all its real descendants; GeometryReference elements are left out
        // so their names do not count as direct geometries.
        var insideRef = torso == null ? Enumerable.Empty<string>()
            : torso.DescendantsAndSelf().Where(e => e.Name.LocalName != "GeometryReference")
                   .Select(e => Attr(e, "Name"));
        var inRef = new HashSet<string>(insideRef, StringComparer.OrdinalIgnoreCase);

        var slots = new List<Slot>();
        // Counted per skipped channel (per head for referenced ones) and reported as notes at the
        // end.
        int skipBreak = 0, skipVirtual = 0;
        var dmxChannels = Child(dm, "DMXChannels")?.Elements().Where(e => e.Name.LocalName == "DMXChannel").ToList()
                          ?? new List<XElement>();

        foreach (var dc in dmxChannels)
        {
            // No usable offset means a virtual channel, which has no DMX address to place.
            var offs = Offsets(dc);
            if (offs.Count == 0) { skipVirtual++; continue; }
            var geo = Attr(dc, "Geometry");
            // First LogicalChannel's Attribute, or the second part of InitialFunction.
            var logical = MainAttribute(dc);
            var brk = Attr(dc, "DMXBreak");
            var overwrite = brk.Equals("Overwrite", StringComparison.OrdinalIgnoreCase);
            // An empty, Overwrite or unparsable DMXBreak counts as break 1.
            var dmxBreak = brk.Length == 0 || overwrite ? 1 : (int)Num(brk, 1);

            // Only geometries reached solely through references take the per-head path; one that
            // also exists directly in the torso is a shared channel.
            if (cellGeoms.Contains(geo) && !inRef.Contains(geo))
            {
                // an attribute of a referenced geometry: one per head
                for (var hi = 0; hi < heads.Count; hi++)
                {
                    // hi indexes all references, so head numbers follow reference order in the
                    // torso even when several referenced geometries exist.
                    if (!heads[hi].Geo.Equals(geo, StringComparison.OrdinalIgnoreCase)) continue;
                    var byBreak = heads[hi].ByBreak;
                    var brkStart = dmxBreak;
                    int brkOffset;
                    // With Overwrite, both the break and the offset come from the reference's last
                    // Break entry; a reference without Break entries keeps break 1 and offset 1.
                    if (overwrite && byBreak.Count > 0)
                    {
                        // Overwrite takes the last break of the reference
                        brkStart = byBreak.Keys.Last();
                        // When the reference lists no entry for this break, its first offset is
                        // used, and with no entries at all the offset is 1.
                        brkOffset = byBreak.Values.Last();
                    }
                    else
                        brkOffset = byBreak.TryGetValue(dmxBreak, out var bo) ? bo
                            : byBreak.Count > 0 ? byBreak.Values.First() : 1;
                    // A head whose resolved break is not 1 is skipped and counted; other heads of
                    // the same channel may still be placed.
                    if (brkStart != 1) { skipBreak++; continue; }
                    // At most coarse, fine and ultra are kept. The address is shifted by the
                    // reference's offset: channel offsets 1,2 with DMXOffset 9 give addresses 9
                    // and 10.
                    for (var j = 0; j < offs.Count && j < 3; j++)
                        slots.Add(new Slot
                        {
                            Address = offs[j] + brkOffset - 1, Byte = j, Channel = dc,
                            Attribute = logical, Head = hi, Geometry = heads[hi].Name,
                        });
                }
                // A per-head channel must not also be added as a shared channel.
                continue;
            }

            // Shared channels have no reference offset; anything not on break 1 is dropped.
            if (dmxBreak != 1) { skipBreak++; continue; }

            // Shared channels use their offsets as absolute addresses.
            for (var j = 0; j < offs.Count && j < 3; j++)
                slots.Add(new Slot { Address = offs[j], Byte = j, Channel = dc, Attribute = logical, Geometry = geo });
        }

        // Every channel was virtual or on another break.
        if (slots.Count == 0)
        {
            notes.Add($"{name}: no channel on the first DMX break, skipped");
            return null;
        }

        // cells chained by geometry rather than by reference: two or more geometries with colour
        // or dimmer channels are one head each
        var pixelGeoms = new List<string>();
        // Cells are only inferred from geometry names when the mode has no references.
        if (heads.Count == 0)
        {
            // Distinct geometries carrying colour or dimmer slots, in first-seen order; their
            // position becomes the head index.
            var cellGeos = slots.Where(s => s.Head < 0 && IsCellAttribute(s.Attribute)).Select(s => s.Geometry)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A single such geometry is an ordinary fixture, so its slots stay shared. Two
            // geometries, each with red and green, give heads 0 and 1.
            if (cellGeos.Count >= 2)
            {
                foreach (var s in slots.Where(s => s.Head < 0 && IsCellAttribute(s.Attribute)))
                    s.Head = cellGeos.FindIndex(g => g.Equals(s.Geometry, StringComparison.OrdinalIgnoreCase));
                pixelGeoms = cellGeos;
            }
        }

        // Addresses claimed by more than one slot, for the note only.
        var dup = slots.GroupBy(s => s.Address).Where(g => g.Count() > 1).ToList();
        if (dup.Count > 0) notes.Add($"{name}: {dup.Count} address(es) declared twice, first kept");
        // GroupBy keeps slot order, so the earliest DMX channel in the mode wins an address.
        var byAddr = slots.GroupBy(s => s.Address).ToDictionary(g => g.Key, g => g.First());
        // The mode spans addresses 1 through the highest one used; lower gaps become Reserved
        // channels.
        var nAddr = byAddr.Keys.Max();
        // True when per-head naming and head lists apply: there are references, or at least two
        // chained cell geometries.
        var moving = heads.Count > 0 || pixelGeoms.Count >= 2;

        var mode = new QlcMode { Name = name.Length > 0 ? name : $"{nAddr} channels" };
        // Head index to the 0-based channel numbers belonging to it.
        var headCh = new Dictionary<int, List<int>>();
        // How often a coarse display name has appeared in this mode, used to number repeats.
        var uses = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // the display name of a coarse channel per (DMX channel, head) for its fine and ultra bytes
        var coarseName = new Dictionary<XElement, Dictionary<int, string>>();

        // Walks every address so mode channel numbers stay contiguous and 0-based.
        for (var a = 1; a <= nAddr; a++)
        {
            if (!byAddr.TryGetValue(a, out var sl))
            {
                // Interned like any other channel, so all Reserved gaps across all modes share one
                // definition.
                var r = Intern(new QlcChannel { Name = "Reserved", Group = "Effect",
                    Capabilities = { new QlcCapability { Min = 0, Max = 255, Text = "Reserved" } } }, channelsByName);
                mode.Channels.Add(new QlcModeChannel { Number = a - 1, Channel = r });
                continue;
            }

            // A dimmer inside a head is a plain intensity; outside a head it is the master dimmer.
            var (mapped, preset, group) = MapAttribute(sl.Attribute, moving && sl.Head >= 0);
            // Head numbers in names are 1-based: red on head index 2 becomes "Red 3".
            var uname = sl.Head >= 0 && moving ? $"{mapped} {sl.Head + 1}" : mapped;

            QlcChannel ch;
            // Only coarse bytes get names counted, capabilities read and a preset.
            if (sl.Byte == 0)
            {
                // A second coarse "Shutter" in the same mode becomes "Shutter 2".
                var n = uses.TryGetValue(uname, out var u) ? u + 1 : 1;
                uses[uname] = n;
                if (n > 1)
                {
                    // Keeping presets such as PositionPan on a repeated channel would give the
                    // mode the same preset twice.
                    uname = $"{uname} {n}";
                    // a repeated name keeps only a plain dimmer preset
                    if (preset.Length > 0 && preset != "IntensityDimmer") preset = "";
                }
                // Keyed by DMX channel and head, with -1 for shared slots, because one DMXChannel
                // element yields one coarse byte per head.
                if (!coarseName.TryGetValue(sl.Channel, out var heads2)) coarseName[sl.Channel] = heads2 = new();
                heads2[sl.Head] = uname;
                ch = new QlcChannel { Name = uname, Preset = preset, Group = group };
                // Also widens pan, tilt and lens data on def as a side effect.
                AddCapabilities(ch, sl, wheels, def);
            }
            else
            {
                // named after its coarse channel
                var baseName = coarseName.TryGetValue(sl.Channel, out var hs) && hs.TryGetValue(sl.Head, out var cn)
                    ? cn : uname;
                // The Fine preset is given only to the fine byte of a shared channel whose name
                // was not numbered or renamed, e.g. "Pan fine" gets PositionPanFine. A fine byte
                // whose coarse byte sits at a higher address falls back to uname.
                var p = sl.Byte == 1 && preset.Length > 0 && (!moving || sl.Head < 0) && baseName == mapped
                    ? preset + "Fine" : "";
                ch = new QlcChannel { Name = baseName + (sl.Byte == 1 ? " fine" : " ultra"), Preset = p, Group = group };
                // Fine and ultra bytes carry one full-range capability named like the channel.
                ch.Capabilities.Add(new QlcCapability { Min = 0, Max = 255, Text = ch.Name });
            }
            // May return an existing equal channel from another mode, or rename this one with a
            // "(n)" suffix.
            ch = Intern(ch, channelsByName);
            // Stores the name after interning so the fine and ultra bytes follow a renamed coarse
            // channel.
            if (sl.Byte == 0) coarseName[sl.Channel][sl.Head] = ch.Name;

            if (sl.Head >= 0 && moving)
            {
                if (!headCh.TryGetValue(sl.Head, out var hl)) headCh[sl.Head] = hl = new();
                // Channel numbers here are 0-based, matching Number.
                hl.Add(a - 1);
            }
            mode.Channels.Add(new QlcModeChannel { Number = a - 1, Channel = ch });
        }

        // Heads in index order, each as the 0-based channel numbers of its slots.
        foreach (var kv in headCh.OrderBy(k => k.Key)) mode.Heads.Add(kv.Value.ToArray());
        // A lone head is dropped so a single-cell fixture is not typed as a pixel bar.
        if (mode.Heads.Count == 1) mode.Heads.Clear();
        for (var i = 0; i < mode.Channels.Count; i++)
        {
            var cname = mode.Channels[i].Channel.Name;
            // Strips the five characters of " fine" to find the coarse channel by name, e.g. "Pan
            // fine" points at "Pan".
            if (cname.EndsWith(" fine", StringComparison.OrdinalIgnoreCase))
                mode.Channels[i].FineFor = mode.IndexByName(cname[..^5]);
        }

        if (skipBreak > 0) notes.Add($"{name}: {skipBreak} channel(s) on another DMX break not imported");
        if (skipVirtual > 0) notes.Add($"{name}: {skipVirtual} virtual channel(s) without DMX address ignored");
        // Notes for skipped channels are added even when the mode itself is usable.
        return mode;
    }

    /// <summary>Same name and same contents is the same channel; same name otherwise gets a suffix.</summary>
    private static QlcChannel Intern(QlcChannel ch, Dictionary<string, QlcChannel> all)
    {
        // Tries the name, then "name (2)", "name (3)" and so on, until a free name or an equal
        // channel is found. The argument's Name is changed in place.
        var baseName = ch.Name;
        for (var n = 2; ; n++)
        {
            if (!all.TryGetValue(ch.Name, out var existing)) { all[ch.Name] = ch; return ch; }
            // The caller then uses the existing instance, and the new one is discarded.
            if (Same(existing, ch)) return existing;
            // A channel named "Pan" with different capabilities in a second mode becomes "Pan
            // (2)".
            ch.Name = $"{baseName} ({n})";
        }
    }

    /// <summary>
    /// Name is not compared; the lookup already matched it. Capabilities must agree one by one in
    /// order, including Res1 colours.
    /// </summary>
    private static bool Same(QlcChannel a, QlcChannel b)
    {
        if (a.Preset != b.Preset || a.Group != b.Group || a.Capabilities.Count != b.Capabilities.Count) return false;
        return a.Capabilities.Zip(b.Capabilities).All(p =>
            p.First.Min == p.Second.Min && p.First.Max == p.Second.Max && p.First.Text == p.Second.Text
            && p.First.Preset == p.Second.Preset && p.First.Res1 == p.Second.Res1);
    }

    /// <summary>
    /// Attributes that make a geometry a colour or dimmer cell when inferring chained heads,
    /// compared ignoring case.
    /// </summary>
    private static bool IsCellAttribute(string a) =>
        a.StartsWith("ColorAdd_", StringComparison.OrdinalIgnoreCase)
        || a.StartsWith("ColorSub_", StringComparison.OrdinalIgnoreCase)
        || a.StartsWith("ColorRGB_", StringComparison.OrdinalIgnoreCase)
        || a.Equals("Dimmer", StringComparison.OrdinalIgnoreCase);

    private static string MainAttribute(XElement dc)
    {
        var lc = dc.Elements().FirstOrDefault(e => e.Name.LocalName == "LogicalChannel");
        var a = lc == null ? "" : Attr(lc, "Attribute");
        // InitialFunction needs at least two dot-separated parts; its second part is taken as the
        // attribute.
        if (a.Length == 0) a = Attr(dc, "InitialFunction").Split('.') is [_, _, ..] parts ? parts[1] : "";
        return a;
    }

    /// <summary>Offset "1,2,3" or legacy Coarse/Fine/Ultra attributes.</summary>
    private static List<int> Offsets(XElement dc)
    {
        // An empty list marks the channel as virtual for BuildMode.
        var list = new List<int>();
        var offset = Attr(dc, "Offset");
        // An empty Offset attribute falls through to the legacy attributes.
        if (offset.Length > 0)
        {
            // "None" is an explicit virtual channel.
            if (offset.Equals("None", StringComparison.OrdinalIgnoreCase)) return list;
            // Zero, negative and unparsable parts are dropped, so "3,x,4" gives [3, 4].
            foreach (var part in offset.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(part, out var n) && n > 0) list.Add(n);
            return list;
        }
        // Legacy attributes are read in byte order and stop at the first missing or non-positive
        // one, so Fine without Coarse yields nothing.
        foreach (var key in new[] { "Coarse", "Fine", "Ultra" })
        {
            if (!int.TryParse(Attr(dc, key), out var n) || n <= 0) break;
            list.Add(n);
        }
        return list;
    }

    /// <summary>
    /// GDTF attribute name → QLC+ preset, name and panel group. In a head with its own colour mixer the
    /// dimmer is a plain intensity; over the whole fixture it stays the master dimmer.
    /// </summary>
    private static (string Name, string Preset, string Group) MapAttribute(string attr, bool inCell)
    {
        // the attribute's trailing number with a leading space: "Shutter2" → " 2"
        static string Num(string s)
        {
            // This local Num hides the numeric parser of the class inside MapAttribute.
            var i = s.Length;
            while (i > 0 && char.IsDigit(s[i - 1])) i--;
            // Digits are taken from the trimmed original, so case does not matter; no trailing
            // digits gives "".
            return i < s.Length ? " " + s[i..] : "";
        }

        // Matching runs on the lowercase form; generic names fall back to the trimmed original
        // spelling.
        var a = attr.Trim();
        var b = a.ToLowerInvariant();
        // Exact names are matched first, then prefix rules in order. "dimmercurve" misses "dimmer"
        // and reaches the Dimmer mode rule. "color2" becomes "Colour wheel 2", while "colormacro1"
        // fails the digit test and becomes Colour macro. "gobo2pos" becomes "Gobo rotation 2". An
        // unknown attribute keeps its own name in the Effect group.
        return b switch
        {
            "dimmer" => inCell ? ("Dimmer", "IntensityDimmer", "Intensity") : ("Dimmer", "IntensityMasterDimmer", "Intensity"),
            "pan" => ("Pan", "PositionPan", "Pan"),
            "tilt" => ("Tilt", "PositionTilt", "Tilt"),
            "panrotate" => ("Pan rotation", "", "Pan"),
            "tiltrotate" => ("Tilt rotation", "", "Tilt"),
            "coloradd_r" or "colorrgb_red" => ("Red", "IntensityRed", "Intensity"),
            "coloradd_g" or "colorrgb_green" => ("Green", "IntensityGreen", "Intensity"),
            "coloradd_b" or "colorrgb_blue" => ("Blue", "IntensityBlue", "Intensity"),
            "coloradd_w" or "colorrgb_white" => ("White", "IntensityWhite", "Intensity"),
            // warm and cold white under their own names
            "coloradd_ww" => ("Warm white", "IntensityWhite", "Intensity"),
            "coloradd_cw" => ("Cold white", "", "Intensity"),
            "colorrgb_amber" or "coloradd_ry" => ("Amber", "IntensityAmber", "Intensity"),
            "coloradd_gy" => ("Lime", "IntensityLime", "Intensity"),
            "coloradd_uv" or "colorrgb_uv" => ("UV", "IntensityUV", "Intensity"),
            "coloradd_c" or "colorsub_c" or "colorrgb_cyan" => ("Cyan", "IntensityCyan", "Intensity"),
            "coloradd_m" or "colorsub_m" or "colorrgb_magenta" => ("Magenta", "IntensityMagenta", "Intensity"),
            "coloradd_y" or "colorsub_y" or "colorrgb_yellow" => ("Yellow", "IntensityYellow", "Intensity"),
            "cto" => ("CTO", "ColorCTOMixer", "Colour"),
            "ctb" => ("CTB", "ColorCTBMixer", "Colour"),
            "ctc" => ("CTC", "ColorCTCMixer", "Colour"),
            "zoom" => ("Zoom", "BeamZoomSmallBig", "Beam"),
            "iris" => ("Iris", "BeamIrisSmallBig", "Beam"),
            "pantiltspeed" or "positionmspeed" or "msspeed" => ("Pan/tilt speed", "SpeedPanTiltFastSlow", "Speed"),
            _ when b.StartsWith("shutter") => (b == "shutter1" ? "Shutter" : "Shutter" + Num(a), "", "Shutter"),
            _ when b.StartsWith("color") && b.Length > 5 && char.IsDigit(b[5])
                => ("Colour wheel" + (b == "color1" ? "" : Num(a)), "", "Colour"),
            _ when b.StartsWith("colormacro") => ("Colour macro", "", "Colour"),
            _ when b.StartsWith("gobo") => (
                (b.Contains("pos") ? "Gobo rotation" : "Gobo") + (new string(b[4..].TakeWhile(char.IsDigit).ToArray()) is "" or "1" ? "" : " " + new string(b[4..].TakeWhile(char.IsDigit).ToArray())),
                "", "Gobo"),
            _ when b.StartsWith("prism") => (b.Contains("pos") ? "Prism rotation" : "Prism", "", "Prism"),
            _ when b.StartsWith("focus") => ("Focus", "BeamFocusNearFar", "Beam"),
            _ when b.StartsWith("frost") => ("Frost", "", "Beam"),
            _ when b.StartsWith("effects") => ("Effect", "", "Effect"),
            _ when b.StartsWith("control") || b.Contains("reset") || b.Contains("lamp")
                => ("Control", "", "Maintenance"),
            _ when b.StartsWith("dimmercurve") || b.StartsWith("dimmermode")
                => ("Dimmer mode", "", "Maintenance"),
            _ => (a.Length > 0 ? a : "Channel", "", "Effect"),
        };
    }

    /// <summary>
    /// Fills a coarse channel's capabilities from all functions of all its LogicalChannels. Pan and
    /// tilt only ever widen the fixture's maximum range. A zoom range replaces the lens range.
    /// </summary>
    private static void AddCapabilities(QlcChannel ch, Slot s, Dictionary<string, List<XElement>> wheels, QlcFixtureDef def)
    {
        // Functions are flattened across logical channels and sorted by their 8-bit start value.
        var found = s.Channel.Elements().Where(e => e.Name.LocalName == "LogicalChannel")
            .SelectMany(lc => lc.Elements().Where(e => e.Name.LocalName == "ChannelFunction").Select(f => (Lc: lc, Fn: f)))
            .Select(p => (p.Lc, p.Fn, From: Dmx8(Attr(p.Fn, "DMXFrom"))))
            .OrderBy(p => p.From).ToList();

        var logicalAttr = s.Attribute.ToLowerInvariant();
        for (var i = 0; i < found.Count; i++)
        {
            var (lc, fn, from) = found[i];
            // A function ends one below the next function's start, and the last one runs to 255.
            // Starts 0 and 128 give 0–127 and 128–255; equal starts give the first a one-value
            // range.
            var to = i + 1 < found.Count ? Math.Max(from, found[i + 1].From - 1) : 255;
            var fname = Attr(fn, "Name");
            var fattr = Attr(fn, "Attribute");
            // A function without its own Attribute uses the logical channel's.
            if (fattr.Length == 0) fattr = Attr(lc, "Attribute");
            var fa = fattr.ToLowerInvariant();

            // NaN marks a missing or unparsable physical value; both ends are needed.
            var physFrom = Num(Attr(fn, "PhysicalFrom"), double.NaN);
            var physTo = Num(Attr(fn, "PhysicalTo"), double.NaN);
            if (!double.IsNaN(physFrom) && !double.IsNaN(physTo))
            {
                var range = Math.Abs(physTo - physFrom);
                // A pan from -270 to 270 gives a range of 540; the largest range seen in any mode
                // is kept.
                if (fa == "pan" && range > def.PanMaxDeg) def.PanMaxDeg = range;
                if (fa == "tilt" && range > def.TiltMaxDeg) def.TiltMaxDeg = range;
                // The last zoom function with a non-zero range wins over the Beam's angle.
                if (fa == "zoom" && range > 0)
                {
                    def.LensMinDeg = Math.Min(physFrom, physTo);
                    def.LensMaxDeg = Math.Max(physFrom, physTo);
                }
            }

            // channel sets within the function's range, with wheel slot names and colours
            var slots = fn.Elements().Where(e => e.Name.LocalName == "ChannelSet")
                .Select(cs => (Cs: cs, From: Dmx8(Attr(cs, "DMXFrom"), from)))
                .Where(p => p.From >= from && p.From <= to).OrderBy(p => p.From).ToList();
            // Names a wheel in the wheels dictionary, whose slots supply names and colours.
            var wheel = Attr(fn, "Wheel");

            // A function without channel sets becomes one capability over its whole range.
            if (slots.Count == 0)
            {
                // pan, tilt, zoom: nothing to pick from
                ch.Capabilities.Add(new QlcCapability
                {
                    Min = from, Max = to, Text = Label(fname, fattr), Preset = CapPreset(logicalAttr, fa, fname, ""),
                });
                // Channel sets are not read for this function.
                continue;
            }

            // Values below the first channel set keep the function's own label.
            if (slots[0].From > from)
                ch.Capabilities.Add(new QlcCapability
                {
                    Min = from, Max = slots[0].From - 1, Text = Label(fname, fattr),
                    Preset = CapPreset(logicalAttr, fa, fname, ""),
                });
            // Each set runs to one below the next set's start, the last one to the function's end.
            for (var j = 0; j < slots.Count; j++)
            {
                var (cs, ca) = slots[j];
                var cb = j + 1 < slots.Count ? Math.Max(ca, slots[j + 1].From - 1) : to;
                var setName = Attr(cs, "Name");
                var cap = new QlcCapability
                {
                    Min = ca, Max = cb, Text = setName.Length > 0 ? setName : Label(fname, fattr),
                    Preset = CapPreset(logicalAttr, fa, fname, setName),
                };
                // WheelSlotIndex is 1-based; a missing, unparsable or out-of-range index leaves
                // the capability without slot data.
                if (wheel.Length > 0 && wheels.TryGetValue(wheel, out var slotList)
                    && int.TryParse(Attr(cs, "WheelSlotIndex"), out var idx) && idx >= 1 && idx <= slotList.Count)
                {
                    var slot = slotList[idx - 1];
                    // An explicit set name takes precedence over the wheel slot's name.
                    if (setName.Length == 0) cap.Text = Attr(slot, "Name");
                    // Only colour functions with a parsable slot colour become colour macros; the
                    // hex replaces any shutter preset.
                    if (fa.StartsWith("color") && XyYToHex(Attr(slot, "Color")) is { } hex)
                    {
                        cap.Res1 = hex;
                        cap.Preset = "ColorMacro";
                    }
                }
                // Capabilities from all functions go into one list in function order.
                ch.Capabilities.Add(cap);
            }
        }

        // A channel with no functions still gets one full-range capability.
        if (ch.Capabilities.Count == 0)
            ch.Capabilities.Add(new QlcCapability { Min = 0, Max = 255, Text = ch.Name });
    }

    /// <summary>
    /// The function name, falling back to its attribute.
    /// </summary>
    private static string Label(string fName, string fAttr) => fName.Length > 0 ? fName : fAttr;

    /// <summary>Shutter states are recognised by name or function attribute, not by the attribute tables.</summary>
    private static string CapPreset(string lcAttr, string fa, string fName, string setName)
    {
        // Only channels whose logical attribute is a shutter get capability presets.
        if (!lcAttr.StartsWith("shutter")) return "";
        var n = (setName.Length > 0 ? setName : fName).ToLowerInvariant();
        // "open" is tested first, so a name containing both words counts as open; "closed" matches
        // "close".
        if (n.Contains("open")) return "ShutterOpen";
        if (n.Contains("close")) return "ShutterClose";
        // After strobe, a bare shutter attribute such as "Shutter1" (at most eight characters)
        // with an unnamed set counts as open.
        if (fa.Contains("strobe")) return "StrobeSlowToFast";
        // a one-state shutter that only ever opens
        return fa.StartsWith("shutter") && fa.Length <= 8 && setName.Length == 0 ? "ShutterOpen" : "";
    }

    /// <summary>DMXValue "n/bytes": takes the top byte as the 8-bit channel value.</summary>
    private static int Dmx8(string v, int fallback = 0)
    {
        // An empty value returns the fallback, which for channel sets is the function's start.
        if (v.Length == 0) return fallback;
        var parts = v.Split('/');
        if (!long.TryParse(parts[0], out var raw)) return fallback;
        // A byte count below one is treated as one. Without a byte count it is inferred from size:
        // 300 counts as two bytes.
        var bytes = parts.Length > 1 && int.TryParse(parts[1], out var b) ? Math.Max(1, b)
            : raw > 0xFF ? raw > 0xFFFF ? 3 : 2 : 1;
        // Keeps the top byte: "32768/2" gives 32768 >> 8 = 128, and "300" gives 1.
        return (int)Math.Clamp(raw >> (8 * (bytes - 1)), 0, 255);
    }

    /// <summary>GDTF "Color" xyY string → hex colour. Luminance is ignored, the QXW wheel wants a hue.</summary>
    public static string? XyYToHex(string s)
    {
        // Needs at least x and y with a positive y; otherwise there is no colour and null is
        // returned.
        var parts = s.Split(',');
        if (parts.Length < 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) || y <= 0)
            return null;

        // Luminance is fixed at 1, so only chromaticity affects the result.
        const double Y = 1;
        // Converts xyY to XYZ; x = y = 1/3 gives X = Y = Z = 1.
        var X = x * Y / y;
        var Z = (1 - x - y) * Y / y;
        // The standard XYZ to linear sRGB matrix; for X = Y = Z = 1 it gives roughly r 1.20, g
        // 0.95, b 0.91.
        var r = 3.2406 * X - 1.5372 * Y - 0.4986 * Z;
        var g = -0.9689 * X + 1.8758 * Y + 0.0415 * Z;
        var b = 0.0557 * X - 0.2040 * Y + 1.0570 * Z;
        // Negative components of out-of-gamut colours are clipped to zero.
        r = Math.Max(0, r); g = Math.Max(0, g); b = Math.Max(0, b);
        // Dividing by the largest component makes the brightest channel full scale.
        var max = Math.Max(r, Math.Max(g, b));
        // Every component was clipped to zero, so there is no hue to scale.
        if (max <= 0) return "#000000";

        static int Gamma(double l)
        {
            // The sRGB transfer function: linear below 0.0031308, a 1/2.4 power curve above.
            l = l <= 0.0031308 ? 12.92 * l : 1.055 * Math.Pow(l, 1.0 / 2.4) - 0.055;
            // Clamped to 0–1 and rounded to a byte.
            return (int)Math.Round(Math.Clamp(l, 0, 1) * 255);
        }
        // Formatted as uppercase "#RRGGBB".
        return $"#{Gamma(r / max):X2}{Gamma(g / max):X2}{Gamma(b / max):X2}";
    }

    /// <summary>
    /// First direct child with that local name, ignoring namespace; null when none exists.
    /// </summary>
    private static XElement? Child(XElement e, string local) => e.Elements().FirstOrDefault(c => c.Name.LocalName == local);
    /// <summary>
    /// A missing attribute reads as "", which callers treat as absent.
    /// </summary>
    private static string Attr(XElement e, string name) => (string?)e.Attribute(name) ?? "";
    /// <summary>
    /// Parses with the invariant culture, so "1.5" is read the same under any locale; failures give
    /// the fallback.
    /// </summary>
    private static double Num(string s, double fallback = 0) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
}
