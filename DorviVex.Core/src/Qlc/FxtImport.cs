/*
 * Reads a line-based .fxt profile, finds the channel count, the model name, the block of channel
 * names and a plausible pan/tilt range, and builds one fixture definition with a single mode that
 * lists every channel in file order. MapChannel turns each raw channel name into a standard name,
 * preset and group. The names it gives, above all the " fine" suffix, are what SaveAsQxf later
 * reads to set each channel's byte. SaveAsQxf writes any definition as a fixture-definition XML
 * file and returns its path.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace DorviVex.Core.Qlc;

/// <summary>
/// Import des profils <b>.fxt</b> de <b>DJworld</b>. Un profil DJworld est un
/// mini-fichier ASCII :
///   en-tête "DJworld" · nom du modèle · <b>nombre de canaux</b> · liste des noms de
///   canaux · valeurs numériques (dont l'aire de pan et de tilt).
/// Le parseur est tolérant : il détecte le compte, puis les noms de canaux, puis
/// balaie les nombres jusqu'à trouver les degrés plausibles (pan/tilt max).
/// </summary>
public static class FxtImport
{
    public static QlcFixtureDef Parse(string path)
    {
        // Every line is trimmed, so whitespace-only lines become empty, and the empty-line checks
        // below rely on that.
        var l = File.ReadAllLines(path, Encoding.Latin1).Select(x => x.Trim()).ToList();
        bool IsInt(string t) => int.TryParse(t, out _);
        if (l.Count == 0 || !l[0].StartsWith("DJworld", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ce fichier n'est pas un profil DJworld (.fxt).");
        // 1) nombre de canaux : ligne entière, précédée d'une ligne non vide non entière
        //    (cette ligne précédente donne le nom du modèle).
        int ni = -1;
        // The search starts at index 1 so that l[i - 1] always exists. For "DJworld", "Spot", "8",
        // it picks index 2, and the model is "Spot".
        for (int i = 1; i < l.Count; i++)
            if (IsInt(l[i]) && l[i - 1].Length > 0 && !IsInt(l[i - 1])) { ni = i; break; }
        if (ni < 0) throw new InvalidDataException("Nombre de canaux introuvable.");
        int n = int.Parse(l[ni]);
        // Counts outside 1 to 512, one DMX universe, are refused before they are used as the
        // window size below.
        if (n is < 1 or > 512) throw new InvalidDataException($"Nombre de canaux invalide ({n}).");
        string model = l[ni - 1];
        // 2) liste des noms de canaux : premier bloc de n lignes non vides non entières
        //    suivant le compte.
        int ci = -1;
        // The condition i + n <= l.Count keeps the n-line window inside the file. The first window
        // with no empty and no integer line wins, even if it is not next to the count.
        for (int i = ni + 1; i + n <= l.Count; i++)
        {
            bool ok = true;
            for (int j = i; j < i + n && ok; j++)
                if (l[j].Length == 0 || IsInt(l[j])) ok = false;
            if (ok) { ci = i; break; }
        }
        if (ci < 0) throw new InvalidDataException("Liste des canaux introuvable.");
        var names = l.GetRange(ci, n);
        // 3) numérique : couple (aire pan, aire tilt) = deux entiers consécutifs, pan entre
        //    180 et 1080, tilt entre 45 et 360, le premier > le second → défaut 540 × 270.
        double pan = 540, tilt = 270;
        // The scan starts after the channel names and looks at each pair of adjacent integer
        // lines, stopping at the first pair that qualifies. If none does, the 540 × 270 default
        // stays.
        for (int i = ci + n; i + 1 < l.Count; i++)
        {
            if (!IsInt(l[i]) || !IsInt(l[i + 1])) continue;
            int a = int.Parse(l[i]), b = int.Parse(l[i + 1]);
            // 0, 127 and 255 are skipped in either position, so a pair such as 255 and 180 is
            // never taken as a range.
            if (a is 0 or 127 or 255 || b is 0 or 127 or 255) continue;
            // For example, "360" followed by "180" gives pan 360 and tilt 180. A pair such as
            // "270" then "540" fails a > b, even though both values are in range, because pan must
            // be larger.
            if (a is >= 180 and <= 1080 && b is >= 45 and <= 360 && a > b) { pan = a; tilt = b; break; }
        }
        var def = new QlcFixtureDef
        {
            Manufacturer = "Import",
            Model = model,
            Type = names.Any(x => x.StartsWith("Pan", StringComparison.OrdinalIgnoreCase)) ? "Moving Head" : "Color Changer",
            PanMaxDeg = pan,
            TiltMaxDeg = tilt,
        };
        var mode = new QlcMode { Name = $"{n} canaux" };
        foreach (var raw in names)
        {
            var (cname, preset, group) = MapChannel(raw);
            string baseName = cname;
            // The name is made unique without regard to case. A second "Pan" becomes "Pan 2" and a
            // third "Pan 3". A repeated "Pan fine" becomes "Pan 2 fine", so the " fine" suffix
            // stays last for the byte test in SaveAsQxf.
            for (int d = 2; def.Channels.Any(c => c.Name.Equals(cname, StringComparison.OrdinalIgnoreCase)); d++)
                cname = baseName.EndsWith(" fine", StringComparison.OrdinalIgnoreCase)
                    ? $"{baseName[..^5]} {d}{baseName[^5..]}"
                    : $"{baseName} {d}";
            var ch = new QlcChannel { Name = cname, Preset = preset, Group = group };
            // Each channel gets one capability over the full 0–255 range, whose text keeps the raw
            // name from the file.
            ch.Capabilities.Add(new QlcCapability { Min = 0, Max = 255, Text = raw });
            def.Channels.Add(ch);
            mode.Channels.Add(new QlcModeChannel { Channel = ch });
        }
        def.Modes.Add(mode);
        return def;
    }

    /// <summary>Canal DJworld → nom/preset/groupe QLC+ standards (les "fine" deviennent
    /// les octets de poids faible).</summary>
    private static (string name, string preset, string group) MapChannel(string raw)
    {
        // Lowercasing and removing spaces lets "Pan Fine", "PAN fine" and "Pan 16bit" match the
        // same way. The returned custom name still uses the trimmed original text.
        string t = raw.Trim(), k = t.ToLowerInvariant().Replace(" ", "");
        // The fine flag only changes the result for pan and tilt. For example, "Dimmer fine"
        // becomes "dimmerfine", matches no exact case and falls to Effect.
        bool fine = k.Contains("16bit") || k.Contains("fine");
        // Pan and tilt are tested by prefix before everything else, so any name starting with them
        // maps here.
        if (k.StartsWith("pan"))
            return fine ? ("Pan fine", "PositionPanFine", "Pan") : ("Pan", "PositionPan", "Pan");
        if (k.StartsWith("tilt"))
            return fine ? ("Tilt fine", "PositionTiltFine", "Tilt") : ("Tilt", "PositionTilt", "Tilt");
        if (k is "dimmer" or "intensity" or "master" or "masterdimmer")
            return ("Dimmer", "IntensityMasterDimmer", "Intensity");
        if (k.StartsWith("strobe") || k.StartsWith("shutter"))
            return ("Shutter", "", "Shutter");
        if (k == "red") return ("Red", "IntensityRed", "Intensity");
        if (k == "green") return ("Green", "IntensityGreen", "Intensity");
        if (k == "blue") return ("Blue", "IntensityBlue", "Intensity");
        if (k == "white") return ("White", "IntensityWhite", "Intensity");
        if (k == "amber") return ("Amber", "IntensityAmber", "Intensity");
        if (k is "uv" or "ultraviolet") return ("UV", "IntensityUV", "Intensity");
        if (k == "cyan") return ("Cyan", "IntensityCyan", "Intensity");
        if (k == "magenta") return ("Magenta", "IntensityMagenta", "Intensity");
        if (k == "yellow") return ("Yellow", "IntensityYellow", "Intensity");
        if (k.StartsWith("zoom")) return ("Zoom", "BeamZoomSmallBig", "Beam");
        if (k.StartsWith("focus")) return ("Focus", "BeamFocusNearFar", "Beam");
        if (k.StartsWith("iris")) return ("Iris", "BeamIrisSmallBig", "Beam");
        // Colour channels other than the exact colour names keep their own text and get no preset,
        // so several colour wheels stay distinct.
        if (k.StartsWith("color") || k.StartsWith("colour")) return (t, "", "Colour");
        return (t, "", "Effect"); // multi (Color/Gobo/Prism, …) et inconnus : texte conservé
    }

    /// <summary>Exporte en .qxf (définition de fixture QLC+) — l'import est
    /// ainsi réutilisable dans QLC+, la bibliothèque DorviVex, et partageable ailleurs.</summary>
    public static string SaveAsQxf(QlcFixtureDef def, string dir, string author = "import .fxt")
    {
        // The folder is created first; the call does nothing if it already exists.
        Directory.CreateDirectory(dir);
        XNamespace ns = "http://www.qlcplus.org/FixtureDefinition";
        var root = new XElement(ns + "FixtureDefinition",
            new XElement(ns + "Creator",
                new XElement(ns + "Name", "DorviVex"),
                new XElement(ns + "Version", "1.0"),
                new XElement(ns + "Author", author)),
            new XElement(ns + "Manufacturer", def.Manufacturer),
            new XElement(ns + "Model", def.Model),
            new XElement(ns + "Type", def.Type));
        foreach (var ch in def.Channels)
        {
            var e = new XElement(ns + "Channel", new XAttribute("Name", ch.Name));
            if (ch.Preset.Length > 0) e.Add(new XAttribute("Preset", ch.Preset));
            // A name ending in " fine" gets Byte 1, the low byte; every other channel gets Byte 0.
            e.Add(new XElement(ns + "Group", new XAttribute("Byte", ch.Name.EndsWith(" fine", StringComparison.OrdinalIgnoreCase) ? 1 : 0), ch.Group));
            foreach (var c in ch.Capabilities)
            {
                var x = new XElement(ns + "Capability", new XAttribute("Min", c.Min), new XAttribute("Max", c.Max), c.Text);
                if (c.Preset.Length > 0) x.Add(new XAttribute("Preset", c.Preset));
                if (c.Res1.Length > 0) x.Add(new XAttribute("Res1", c.Res1));
                e.Add(x);
            }
            root.Add(e);
        }
        foreach (var mo in def.Modes)
        {
            var m = new XElement(ns + "Mode", new XAttribute("Name", mo.Name));
            m.Add(new XElement(ns + "Physical",
                new XElement(ns + "Bulb", new XAttribute("Type", def.BulbType.Length > 0 ? def.BulbType : "LED"), new XAttribute("Lumens", (int)def.LumensDeclared), new XAttribute("ColourTemperature", 0)),
                new XElement(ns + "Lens", new XAttribute("Name", "Other"), new XAttribute("DegreesMin", def.LensMinDeg.ToString(CultureInfo.InvariantCulture)), new XAttribute("DegreesMax", def.LensMaxDeg.ToString(CultureInfo.InvariantCulture))),
                new XElement(ns + "Focus", new XAttribute("Type", "Head"), new XAttribute("PanMax", (int)def.PanMaxDeg), new XAttribute("TiltMax", (int)def.TiltMaxDeg)),
                new XElement(ns + "Technical", new XAttribute("PowerConsumption", (int)def.PowerW), new XAttribute("DmxConnector", "3-pin"))));
            // Channel numbers in the mode are zero-based positions in the mode's channel list.
            for (int n = 0; n < mo.Channels.Count; n++)
                m.Add(new XElement(ns + "Channel", new XAttribute("Number", n), mo.Channels[n].Channel.Name));
            foreach (var hd in mo.Heads)
                m.Add(new XElement(ns + "Head", hd.Select(i => new XElement(ns + "Channel", i))));
            root.Add(m);
        }
        // Each character that is not a letter or digit becomes '-', then leading and trailing
        // dashes are removed. "Spot 60/LED" gives "Spot-60-LED".
        string safe = new string(def.Model.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        if (safe.Length == 0) safe = "fixture";
        string file = Path.Combine(dir, safe + ".qxf");
        // The file is named after the model, so saving a model with the same cleaned name to the
        // same folder replaces the earlier file.
        new XDocument(new XDeclaration("1.0", "UTF-8", null), root).Save(file);
        return file;
    }
}
