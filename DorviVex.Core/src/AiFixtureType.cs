using System.Linq;
using System.Text.RegularExpressions;
using DorviVex.Core.Qlc;

namespace DorviVex.Core;

/// <summary>
/// Ce qu'un projecteur APPREND des données : son vocabulaire. Jamais d'adresse DMX, jamais d'univers
/// — l'IA raisonne sur des rôles et des concepts, le moteur traduit.
/// </summary>
public sealed class AiFixtureType
{
    public string Key = "";          // identifiant interne du type ("mac-viper-profile", "par-36")
    public string Definition = "";   // "fabricant / modèle" — informatif
    public string Mode = "";
    public string Kind = "";         // "lyre (tête motorisée)" | "fixe"
    public double PanDeg;            // 0 si fixe
    public double TiltDeg;
    public int Cells;                // nombre de têtes du mode
    public List<AiChannel> Channels = [];

    public bool Mover => PanDeg > 0 && Channels.Any(c => c.Role == "pan");

    public static AiFixtureType Build(string key, QlcFixtureDef def, QlcMode mode)
    {
        var type = new AiFixtureType
        {
            Key = key, Definition = def.Key, Mode = mode.Name,
            PanDeg = def.PanMaxDeg, TiltDeg = def.TiltMaxDeg,
            Cells = mode.Heads.Count,
        };

        for (var i = 0; i < mode.Channels.Count; i++)
        {
            var mc = mode.Channels[i];
            var qc = mc.Channel;
            var c = new AiChannel { Index = i, Name = qc.Name, FineOf = mc.FineFor };

            if (mode.Heads.Count > 1)
                for (var h = 0; h < mode.Heads.Count; h++)
                    if (mode.Heads[h].Contains(i)) { c.Cell = h; break; }

            c.Role = RoleOf(qc);
            c.Capabilities = string.Join("; ",
                qc.Capabilities.Select(cp => $"{cp.Min}-{cp.Max} {Label(cp)}"));
            if (c.Capabilities.Length == 0)
                c.Capabilities = DirectionOf(qc.Preset);

            // FIXTURES 40deg — un canal nommé *Reset / Function / Special / Control* dont les positions
            // font Reset / réinit / Lamp / Auto / Sound est une FONCTION MACHINE, pas un canal créatif :
            // on le rend INTERDIT aux variations et on montre à l'IA les positions qu'il ne faut jamais jouer.
            var lockedFn = qc.Group.Equals("Maintenance", System.StringComparison.OrdinalIgnoreCase)
                || (c.Role is "effect" or "color" or "other")
                   && ControlName.IsMatch(qc.Name)
                   && qc.Capabilities.Any(cp => Dangerous.IsMatch(Label(cp)));
            if (lockedFn) c.Role = "control";   // jamais une couleur, jamais du creatif
            foreach (var cp in qc.Capabilities)
                if (Dangerous.IsMatch(Label(cp)))    // les SEULES plages à ne jamais jouer
                    c.Forbidden.Add((cp.Min, cp.Max, Label(cp)));
            c.Locked = lockedFn;

            // Valeur NEUTRE : pour le SLOWMO (contre-calque) on doit savoir ce qu'un
            // canal fait quand il fond jusqu'au noir (segment.end_state) — sinon le slowmo aurait tout
            // éteint (gradateur 0, shutter fermé) au lieu de rester sur la même image. On prend l'éclairage
            // standard — statique, jamais un Reset/Lamp/Auto. Sinon la borne basse.
            c.Neutral = NeutralOf(qc, c);
            // ... mais pas si cette valeur tombe en pleine zone interdite. On cherche alors la première
            // position sûre de la plage.
            if (c.Forbidden.Any(f => c.Neutral >= f.Lo && c.Neutral <= f.Hi))
            {
                for (var v = 0; v < 256; v++)
                    if (!c.Forbidden.Any(f => v >= f.Lo && v <= f.Hi)) { c.Neutral = (byte)v; break; }
            }

            // Shutter = interrupteur TOUT-OU-RIEN, pas un dimmer. On retient donc la plage stroboscope,
            // ou null = pas de strobo = on ne coupe JAMAIS.
            if (c.Role == "shutter")
            {
                // La capacite clairement STROBO gagne : sur gradateur a LEDs il est frequent que QLC+ donne
                // des NOMS DE COULEUR aux positions du shutter (Amber / Blue / Yellow, comme sur un mix de
                // couleurs). On cherche donc d'abord "Strobe" dans le preset ou dans le LABEL.
                var strobe = qc.Capabilities.FirstOrDefault(cp =>
                    cp.Preset.StartsWith("Strobe", System.StringComparison.OrdinalIgnoreCase) ||
                    Label(cp).Contains("strobe", System.StringComparison.OrdinalIgnoreCase));
                if (strobe != null && !Dangerous.IsMatch(Label(strobe)))
                    c.StrobeRange = (strobe.Min, strobe.Max);
                // Un canal SHUTTER/STROBE NU n'a AUCUNE capacité : le shutter EST la plage entière.
                else if (qc.Capabilities.Count == 0 &&
                         (qc.Preset.StartsWith("ShutterStrobe", System.StringComparison.OrdinalIgnoreCase)
                       || qc.Name.Contains("strobe", System.StringComparison.OrdinalIgnoreCase)))
                    c.StrobeRange = (1, 255);
            }

            // Palette couleur par ROUE : DMX des REPÈRES seulement, JAMAIS du RGB en direct.
            foreach (var cp in qc.Capabilities)
            {
                var col = cp.Color();
                if (col == null) continue;
                // Plage sans simple couleur : COUPLES comme "White/Yellow" ou Double* (co-affiche deux couleurs).
                if (Label(cp).Contains('/') || cp.Preset.Contains("Double", System.StringComparison.OrdinalIgnoreCase)) continue;
                c.Wheel.Add(((cp.Min + cp.Max) / 2, col.Value.R, col.Value.G, col.Value.B, Label(cp)));
            }

            // Roue sans position "none" sûre : neutre = le blanc de la roue s'il existe, sinon sa première couleur.
            if (c.Role == "color" && !c.Locked && c.Wheel.Count > 0)
            {
                var noneCap = qc.Capabilities.Any(cp => !cp.Color().HasValue
                    && NoneText.IsMatch(Label(cp)) && !Dangerous.IsMatch(Label(cp)));
                if (!noneCap)
                {
                    var blanc = c.Wheel.FirstOrDefault(w => System.Text.RegularExpressions.Regex.IsMatch(w.Name, @"^\s*(white|blanc)\s*$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                    c.Neutral = (byte)(blanc.Name != null ? blanc.Value : c.Wheel[0].Value);
                }
            }

            type.Channels.Add(c);
        }

        AssignParts(type);
        type.Kind = type.Mover ? "lyre (tête motorisée)" : "fixe";
        return type;
    }

    // FIXTURES 42 QA cas 7-2 : on regroupe les canaux d'un même rôle ; à l'intérieur de chaque groupe, les mots
    // du VOCABULAIRE COULEUR générique (red / green / dimmer / gradateur / master / fine...) et les numéros ne font
    // pas partie de l'identité du signal — le reste du nom devient la partie du canal.
    private static void AssignParts(AiFixtureType t)
    {
        // FIXTURES 51 : on ne regroupe les canaux que dans les familles où il y a VRAIMENT un signal physique
        // en double (R/G/B/W..., dimmer, shutter) — partout ailleurs les canaux sont INDÉPENDANTS.
        var helped = new HashSet<string>
        {
            "dimmer", "shutter", "red", "green", "blue", "white", "amber", "uv",
            "cyan", "magenta", "yellow", "lime", "indigo",
        };
        foreach (var grp in t.Channels.Where(c => c.Cell < 0 && !c.Locked && c.FineOf < 0 && helped.Contains(c.Role)).GroupBy(c => c.Role))
        {
            if (grp.Count() < 2) continue;               // un instrument seul : personne avec qui se corriger
            foreach (var c in grp)
            {
                var w = Regex.Split(c.Name, @"[\s\-_/]+").Where(w => w.Length > 0 && !Generic.Contains(w) && !Regex.IsMatch(w, @"^\d+$"));
                c.Part = string.Join(' ', w).ToLowerInvariant();
            }
        }
        // FIXTURES 41 QA-CASE s5 C2 : un canal FINE D'UN AUTRE canal est LE MÊME SIGNAL PHYSIQUE — le
        // couple 16 bits d'un fader. Un fine porte la même partie que son canal.
        foreach (var c in t.Channels.Where(c => c.FineOf >= 0))
        {
            var of = t.Channels.FirstOrDefault(x => x.Index == c.FineOf);
            if (of != null) c.Part = of.Part;
        }
    }

    private static string DirectionOf(string preset) => preset switch
    {
        "BeamZoomSmallBig"     => "0 = narrow → 255 = wide",
        "BeamZoomBigSmall"     => "0 = wide → 255 = narrow",
        "BeamFocusNearFar"     => "0 = near → 255 = far",
        "BeamFocusFarNear"     => "0 = far → 255 = near",
        "SpeedPanTiltFastSlow" => "0 = fast → 255 = slow",
        "SpeedPanTiltSlowFast" => "0 = slow → 255 = fast",
        "ColorCTOMixer"        => "0 = none → 255 = full warm correction",
        _ => preset.StartsWith("Intensity", System.StringComparison.OrdinalIgnoreCase) ? "0 = off → 255 = full"
           : preset.StartsWith("Position", System.StringComparison.OrdinalIgnoreCase) ? "0 → 255 = full travel" : ""
    };
    private static string Label(QlcCapability cp) =>
        string.IsNullOrWhiteSpace(cp.Text) ? cp.Preset : cp.Text.Trim();

    private static readonly Regex Dangerous = new(
        @"\breset|réinit|remise à zéro|lamp|lampe|\bauto|automati|sound|\baudio|self-propelled|autonome|music|musical|\bson\b|programme?\b|program run|démo|demo|inversion|invert|calibr|display|affichage|ventil|\bfan\b|master|slave|maître|esclave|\bato run",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ControlName = new(
        @"reset|function|fonction|control|contrôle|special|spécial|maintenance|macro function|motor auto|dim mode|\bmode\b|auto",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex NoneText = new(
        @"no function|none|aucun|sans fonction|^off$|open|ouvert|lumière fixe|allumée|no strobe",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // FIXTURES 41 QA-cas 7-2 : le vocabulaire COULEUR générique — des mots qui ne disent rien sur
    // l'identité physique du canal ; retirés du nom dans chaque groupe de rôle.
    private static readonly HashSet<string> Generic = new(System.StringComparer.OrdinalIgnoreCase)
    { "red", "green", "blue", "white", "amber", "uv", "violet", "cyan", "magenta", "yellow", "lime", "indigo",
      "dimmer", "dimming", "master", "strobe", "shutter", "effect", "speed", "fine", "color", "colour",
      "intensity", "r", "g", "b", "w", "rouge", "vert", "bleu", "blanc", "ambre", "gradateur" };

    // La STRUCTURE du canal, déduite du CATALOGUE — pas de 7000 noms de projecteur (principe projet : zéro table de fabricant).
    private static string RoleOf(QlcChannel ch)
    {
        var p = ch.Preset; var g = ch.Group; var n = ch.Name;
        bool P(string s) => p.Equals(s, System.StringComparison.OrdinalIgnoreCase);

        if (P("PositionPan")) return "pan";
        if (P("PositionPanFine")) return "pan_fine";
        if (P("PositionTilt")) return "tilt";
        if (P("PositionTiltFine")) return "tilt_fine";
        if (P("IntensityMasterDimmer") || P("IntensityDimmer")) return "dimmer";
        if (P("IntensityMasterDimmerFine") || P("IntensityDimmerFine")) return "dimmer_fine";
        foreach (var (rgb, lo) in new[] { ("Red", "red"), ("Green", "green"), ("Blue", "blue"),
            ("White", "white"), ("Amber", "amber"), ("UV", "uv"),
            ("Cyan", "cyan"), ("Magenta", "magenta"), ("Yellow", "yellow"),
            ("Lime", "lime"), ("Indigo", "indigo") })
        {
            if (P("Intensity" + rgb)) return lo;
            if (P("Intensity" + rgb + "Fine")) return lo + "_fine";
        }
        if (p.StartsWith("SpeedPanTilt", System.StringComparison.OrdinalIgnoreCase)) return "pt_speed";
        if (p.StartsWith("BeamZoom", System.StringComparison.OrdinalIgnoreCase)) return "zoom";
        if (p.StartsWith("BeamFocus", System.StringComparison.OrdinalIgnoreCase)) return "focus";
        if (p.StartsWith("ColorCTO", System.StringComparison.OrdinalIgnoreCase)
         || p.StartsWith("ColorCTB", System.StringComparison.OrdinalIgnoreCase)) return "color_temp";

        if (g.Equals("Shutter", System.StringComparison.OrdinalIgnoreCase)
         || p.StartsWith("Shutter", System.StringComparison.OrdinalIgnoreCase)) return "shutter";
        if (g.Equals("Colour", System.StringComparison.OrdinalIgnoreCase)) return "color";
        if (g.Equals("Gobo", System.StringComparison.OrdinalIgnoreCase)) return "gobo";
        if (g.Equals("Prism", System.StringComparison.OrdinalIgnoreCase)) return "prism";
        if (g.Equals("Effect", System.StringComparison.OrdinalIgnoreCase)) return "effect";
        if (g.Equals("Speed", System.StringComparison.OrdinalIgnoreCase)) return "speed";
        if (g.Equals("Beam", System.StringComparison.OrdinalIgnoreCase)) return "beam";
        if (g.Equals("Intensity", System.StringComparison.OrdinalIgnoreCase)) return "intensity";
        if (g.Equals("Maintenance", System.StringComparison.OrdinalIgnoreCase)) return "control";
        if (n.Contains("strobe", System.StringComparison.OrdinalIgnoreCase)) return "shutter";
        return "other";
    }

    /// Le neutre dépend du RÔLE : le PAN au centre mécanique, pas à 0.
    private static byte NeutralOf(QlcChannel ch, AiChannel c)
    {
        if (c.Role == "pan" || c.Role == "tilt") return 128;
        // Les canaux FINE du pan et du tilt : 0.
        if (c.Role == "pan_fine" || c.Role == "tilt_fine") return 0;
        // La vitesse PAN/TILT : le neutre est la plus rapide — 0 sur « FastSlow », 255 sur « SpeedPanTiltSlowFast ».
        if (c.Role == "pt_speed")
            return ch.Preset.Equals("SpeedPanTiltSlowFast", System.StringComparison.OrdinalIgnoreCase) ? (byte)255 : (byte)0;
        // FIXTURES 45 cas 6 : un "Shutter" dont la plage la plus basse se nomme "Closed", "Off" ou
        // "Noshutter" n'est PAS ouvert au neutre. On prend la plage "Open" la plus basse, en son milieu.
        if (c.Role == "shutter")
        {
            var open = ch.Capabilities
                .Where(cp => cp.Preset.Equals("ShutterOpen", System.StringComparison.OrdinalIgnoreCase))
                .OrderBy(cp => cp.Min).FirstOrDefault();
            if (open != null) return (byte)((open.Min + open.Max) / 2);
        }
        // Prend la première capacité USEFUL, pas la plage low : la plage du Low est souvent "Closed", "Noshutter" ou "Off".
        if (ch.Capabilities.Count > 1)
        {
            var useful = ch.Capabilities.FirstOrDefault(cp =>
                NoneText.IsMatch(Label(cp)) && !Dangerous.IsMatch(Label(cp)));
            if (useful != null) return (byte)(c.Role == "shutter" ? (useful.Min + useful.Max) / 2 : useful.Min);
            return (byte)ch.Capabilities[0].Min;
        }
        return 0;
    }
}
