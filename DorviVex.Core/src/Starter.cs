/*
 * The show starter's view of a venue and its first shows. It holds the role of each patched
 * fixture (moving head, colour light, white dimmer, strobe or special device), read from the
 * fixture definition's type and from the channels of its patched mode; the ready-made venue
 * templates and the venue built from a list of models; the musical show written on the analysis
 * of each song (sections, tempo, accents) in a mood, and the play built from a cue sheet of
 * moments (ambience, zone of the stage, fade, note, optional sound).
 */
using System.Text.RegularExpressions;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;

namespace DorviVex.Core;

/// <summary>
/// Démarrage d'un show : ce que chaque projecteur de la salle sait faire, les salles toutes
/// prêtes et les premiers shows (musical ou théâtre).
/// </summary>
public static class Starter
{
    /// <summary>Rôle d'un projecteur dans un show : lyre, couleur, blanc (intensité seule),
    /// stroboscope, ou appareil spécial (fumée, ventilateur, laser…).</summary>
    public enum Role { Mover, Color, Dimmer, Strobe, Other }

    /// <summary>Le rôle d'un projecteur patché, d'après le type de sa définition puis les
    /// canaux de son mode ; Other sans définition.</summary>
    public static Role RoleOf(PatchRuntime patch, PatchedFixture fixture)
    {
        if (!patch.Definitions.TryGetValue(fixture.Definition, out var def)) return Role.Other;
        switch (def.Type.ToLowerInvariant())
        {
            case "moving head": case "scanner": return Role.Mover;
            case "strobe": return Role.Strobe;
            case "smoke": case "hazer": case "fan": case "laser": return Role.Other;
        }
        var channels = patch.ModeOf(fixture)?.Channels.Select(c => c.Channel).ToList() ?? def.Channels;
        bool Group(QlcChannel c, string g) => c.Group.Equals(g, StringComparison.OrdinalIgnoreCase);
        bool Preset(QlcChannel c, string p) => c.Preset.StartsWith(p, StringComparison.OrdinalIgnoreCase);
        if (def.PanMaxDeg > 0 && channels.Any(c => Group(c, "Pan") || Preset(c, "PositionPan"))) return Role.Mover;
        if (channels.Any(c => Preset(c, "IntensityRed") || Preset(c, "IntensityCyan") || Group(c, "Colour"))) return Role.Color;
        if (channels.Any(c => Preset(c, "IntensityMasterDimmer") || Preset(c, "IntensityDimmer") || Group(c, "Intensity"))) return Role.Dimmer;
        if (channels.Any(c => Group(c, "Shutter"))) return Role.Strobe;
        return Role.Other;
    }

    // ---- ambiances, zones et moments d'une pièce ---------------------------------------

    /// <summary>L'ambiance d'un spectacle musical : douce, énergique ou festive.</summary>
    public enum Mood { Calm, Energetic, Festive }

    /// <summary>L'ambiance lumineuse d'un moment de pièce.</summary>
    public enum Ambience { Day, Night, Warm, Cold, Intimate, Tension, Party, House, Blackout }

    /// <summary>La partie du plateau qu'un moment éclaire.</summary>
    public enum Zone { Full, Front, Center, Back, Left, Right }

    public static readonly Ambience[] Ambiences = Enum.GetValues<Ambience>();
    public static readonly Zone[] Zones = Enum.GetValues<Zone>();

    public static string AmbienceName(Ambience a) => a switch
    {
        Ambience.Day => Loc.T("Jour"),
        Ambience.Night => Loc.T("Nuit"),
        Ambience.Warm => Loc.T("Chaud"),
        Ambience.Cold => Loc.T("Froid"),
        Ambience.Intimate => Loc.T("Intime"),
        Ambience.Tension => Loc.T("Tension"),
        Ambience.Party => Loc.T("Fête"),
        Ambience.House => Loc.T("Salle (public)"),
        _ => Loc.T("Noir"),
    };

    public static string ZoneName(Zone z) => z switch
    {
        Zone.Front => Loc.T("Avant-scène"),
        Zone.Center => Loc.T("Centre"),
        Zone.Back => Loc.T("Lointain"),
        Zone.Left => Loc.T("Jardin"),
        Zone.Right => Loc.T("Cour"),
        _ => Loc.T("Tout le plateau"),
    };

    /// <summary>Un moment de la pièce : une scène déclenchée par Go, avec son fondu, sa note
    /// pour le régisseur et un son facultatif (nom de fichier dans les médias du show).</summary>
    public sealed class Cue
    {
        public string Name { get; set; } = "";
        public Ambience Ambience { get; set; } = Ambience.Day;
        public Zone Zone { get; set; } = Zone.Full;
        public double Fade { get; set; } = 3;
        public string Note { get; set; } = "";
        public string? Sound { get; set; }
    }

    /// <summary>Une conduite type, à renommer et compléter.</summary>
    public static List<Cue> DefaultCues() =>
    [
        new() { Name = Loc.T("Entrée du public"), Ambience = Ambience.House, Fade = 0, Note = Loc.T("Plateau dans la pénombre pendant l'installation.") },
        new() { Name = Loc.T("Noir salle"), Ambience = Ambience.Blackout, Fade = 3, Note = Loc.T("Annonce faite, téléphones éteints : le spectacle commence.") },
        new() { Name = Loc.T("Ouverture"), Ambience = Ambience.Day, Fade = 3 },
        new() { Name = Loc.T("Monologue"), Ambience = Ambience.Intimate, Zone = Zone.Center, Fade = 4 },
        new() { Name = Loc.T("La nuit tombe"), Ambience = Ambience.Night, Fade = 8 },
        new() { Name = Loc.T("Tension"), Ambience = Ambience.Tension, Zone = Zone.Front, Fade = 2 },
        new() { Name = Loc.T("Final"), Ambience = Ambience.Warm, Fade = 3 },
        new() { Name = Loc.T("Noir final"), Ambience = Ambience.Blackout, Fade = 2 },
        new() { Name = Loc.T("Saluts"), Ambience = Ambience.Day, Zone = Zone.Front, Fade = 1, Note = Loc.T("Go à la fin des applaudissements.") },
        new() { Name = Loc.T("Sortie du public"), Ambience = Ambience.House, Fade = 3 },
    ];

    // ---- salles toutes prêtes et salle d'après une liste de modèles ---------------------

    /// <summary>Une salle toute prête : clé, nom et description en français et en anglais.</summary>
    public sealed record Template(string Key, string NameFr, string NameEn, string DescFr, string DescEn);

    public static readonly IReadOnlyList<Template> Templates =
    [
        new("small", "Petite salle", "Small room",
            "8 PAR LED couleur et 2 lyres : salle des fêtes, café-concert, petite scène.",
            "8 colour LED PARs and 2 moving heads: village hall, café, small stage."),
        new("club", "Club, concert", "Club, concert",
            "12 PAR LED, 4 lyres et 2 stroboscopes : concert, soirée, danse.",
            "12 LED PARs, 4 moving heads and 2 strobes: concert, party, dance."),
        new("theatre", "Théâtre", "Theatre",
            "6 projecteurs de face en blanc, 6 contres couleur et 2 lyres : pièce, lecture, spectacle.",
            "6 white front lights, 6 colour back lights and 2 moving heads: play, reading, show."),
    ];

    // Les définitions QLC+ des salles toutes prêtes : clé, mode, nombre de canaux.
    private const string Par = "Eurolite/LED PARty RGBW", ParMode = "6 Channel";
    private const string Lyre = "Eurolite/LED TMH-9", LyreMode = "12 channel";
    private const string White = "Eurolite/LED PAR64 White", WhiteMode = "Normal";
    private const string Strobo = "Eurolite/LED Strobe PRO DMX", StroboMode = "2 Channel";

    /// <summary>La salle toute prête <paramref name="key"/> (petite salle par défaut), nommée
    /// dans la langue choisie.</summary>
    public static Venue BuildTemplate(string key, bool fr)
    {
        var t = Templates.FirstOrDefault(x => x.Key == key) ?? Templates[0];
        var v = new Venue { Name = fr ? t.NameFr : t.NameEn };
        int uni = 0, addr = 1;
        switch (t.Key)
        {
            case "club":
                v.RoomSize = [14, 16, 6]; v.StageX = 1; v.StageWidth = 12; v.StageDepth = 6; v.StageHeight = 1;
                Row(v, fr ? "PAR LED" : "LED PARs", Par, ParMode, 6, 12, 7, 5.5, ref uni, ref addr);
                Row(v, fr ? "Lyres" : "Moving heads", Lyre, LyreMode, 12, 4, 3, 5.5, ref uni, ref addr);
                Row(v, fr ? "Stroboscopes" : "Strobes", Strobo, StroboMode, 2, 2, 5, 5.5, ref uni, ref addr);
                break;
            case "theatre":
                v.RoomSize = [14, 20, 8]; v.StageX = 1; v.StageWidth = 12; v.StageDepth = 8; v.StageHeight = 0.8;
                Row(v, fr ? "Face" : "Front", White, WhiteMode, 2, 6, 11, 6.5, ref uni, ref addr);
                Row(v, fr ? "Contres" : "Back lights", Par, ParMode, 6, 6, 1, 6.5, ref uni, ref addr);
                Row(v, fr ? "Lyres" : "Moving heads", Lyre, LyreMode, 12, 2, 4, 6.5, ref uni, ref addr);
                break;
            default:
                v.RoomSize = [10, 12, 4.5]; v.StageX = 1; v.StageWidth = 8; v.StageDepth = 4; v.StageHeight = 0.5;
                Row(v, fr ? "PAR LED" : "LED PARs", Par, ParMode, 6, 8, 5, 4, ref uni, ref addr);
                Row(v, fr ? "Lyres" : "Moving heads", Lyre, LyreMode, 12, 2, 2, 4, ref uni, ref addr);
                break;
        }
        v.Universes = uni + 1;
        return v;
    }

    /// <summary>Le patch d'une salle pas encore enregistrée, qui le sera dans <paramref name="dataDir"/>.</summary>
    public static PatchRuntime Patch(Venue venue, string dataDir) => new(venue, dataDir);

    /// <summary>Un modèle choisi dans la bibliothèque : son mode, combien, dans quel groupe.</summary>
    public sealed record Wanted(QlcFixtureDef Def, string Mode, int Count, string Group);

    /// <summary>
    /// Une salle d'après une liste de modèles : adresses DMX à la suite (univers suivant quand un
    /// projecteur ne tient plus), un groupe par ligne (fusionné si le nom revient), chaque ligne
    /// sur sa perche, du lointain vers la face.
    /// </summary>
    public static Venue BuildFromList(string name, List<Wanted> wanted)
    {
        var v = new Venue { Name = name };
        double depth = v.StageDepth, z = Math.Max(2.5, v.RoomSize[2] - 1);
        int uni = 0, addr = 1;
        for (int k = 0; k < wanted.Count; k++)
        {
            var w = wanted[k];
            int channels = Math.Max(1, w.Def.FindMode(w.Mode)?.Channels.Count ?? 1);
            // perches réparties du lointain (y = 0,5) vers la face (au-delà du bord de scène)
            double y = wanted.Count == 1 ? depth / 2 : 0.5 + k * (depth + 2) / (wanted.Count - 1);
            Row(v, w.Group, w.Def.Key, w.Mode, channels, w.Count, Math.Round(y, 2), z, ref uni, ref addr);
        }
        v.Universes = uni + 1;
        return v;
    }

    /// <summary>Ajoute <paramref name="count"/> projecteurs répartis sur la largeur de la scène, sur
    /// une perche (y, z), adressés à la suite, et les range dans le groupe <paramref name="group"/>.</summary>
    private static void Row(Venue v, string group, string key, string mode, int channels, int count,
                            double y, double z, ref int uni, ref int addr)
    {
        double x0 = v.StageX + 0.5, span = (v.StageWidth > 0 ? v.StageWidth : v.RoomSize[0] - v.StageX) - 1;
        var g = v.Groups.FirstOrDefault(x => x.Name.Equals(group, StringComparison.OrdinalIgnoreCase));
        if (g == null) v.Groups.Add(g = new FixtureGroup { Name = group });
        string stem = Regex.Replace(group.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (stem.Length == 0) stem = "fixture";
        for (int i = 0; i < count; i++)
        {
            if (addr + channels - 1 > 512) { uni++; addr = 1; }
            int n = 1;
            while (v.Fixtures.Any(f => f.Id.Equals($"{stem}-{n}", StringComparison.OrdinalIgnoreCase))) n++;
            double x = count == 1 ? x0 + span / 2 : x0 + span * i / (count - 1);
            var fx = new PatchedFixture
            {
                Id = $"{stem}-{n}", Name = $"{group} {n}", Definition = key, Mode = mode,
                Universe = uni, Address = addr, Position = [Math.Round(x, 2), y, z],
            };
            v.Fixtures.Add(fx);
            g.Fixtures.Add(fx.Id);
            addr += channels;
        }
    }

    // ---- les premiers shows ------------------------------------------------------------

    /// <summary>Un morceau : son analyse, son fichier dans les médias du show, son titre.</summary>
    public sealed record Song(AudioAnalysis Json, string File, string Title);

    /// <summary>Le show bâti et le nombre de parties écrites (sections des morceaux ou moments).</summary>
    public sealed class Result
    {
        public Show Show { get; init; } = new();
        public int Sections { get; init; }
    }

    /// <summary>Les projecteurs de la salle par rôle, avec les cibles qui les désignent : le groupe
    /// de la salle qui les contient tous et rien d'autre, sinon chaque projecteur.</summary>
    private sealed class Rig
    {
        public readonly Dictionary<Role, List<PatchedFixture>> ByRole = new();
        public readonly Dictionary<Role, List<string>> Targets = new();

        public Rig(PatchRuntime patch)
        {
            foreach (var r in Enum.GetValues<Role>()) ByRole[r] = [];
            foreach (var f in patch.Venue.Fixtures.Where(f => !f.OutOfOrder)) ByRole[RoleOf(patch, f)].Add(f);
            foreach (var (r, list) in ByRole)
            {
                var ids = list.Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var g = patch.Venue.Groups.FirstOrDefault(g => g.Fixtures.Count == ids.Count && ids.Count > 0 && g.Fixtures.All(ids.Contains));
                Targets[r] = g != null ? [g.Name] : list.Select(f => f.Id).ToList();
            }
        }
    }

    private static int[] Rgb(int r, int g, int b) => [r, g, b];

    /// <summary>Les couleurs de chaque ambiance musicale, parcourues section après section.</summary>
    private static int[][] Palette(Mood mood) => mood switch
    {
        Mood.Calm => [Rgb(40, 80, 255), Rgb(255, 140, 60), Rgb(150, 90, 255), Rgb(60, 200, 190), Rgb(255, 190, 140)],
        Mood.Festive => [Rgb(255, 0, 0), Rgb(255, 160, 0), Rgb(255, 255, 0), Rgb(0, 255, 0), Rgb(0, 200, 255), Rgb(160, 0, 255), Rgb(255, 0, 200)],
        _ => [Rgb(255, 0, 0), Rgb(0, 60, 255), Rgb(255, 0, 180), Rgb(255, 120, 0), Rgb(0, 220, 255), Rgb(255, 255, 255)],
    };

    /// <summary>La zone du plateau, en mètres sur le plan (y = 0 au lointain, vers le public).</summary>
    internal static ZoneField ZoneOf(Venue v, Zone z)
    {
        double roomW = v.RoomSize is { Length: >= 1 } rs ? rs[0] : 12;
        double x0 = Math.Clamp(v.StageX, 0, roomW);
        double w = v.StageWidth > 0 ? Math.Min(v.StageWidth, roomW - x0) : roomW - x0;
        double d = v.StageDepth > 0 ? v.StageDepth : 4.5;
        return z switch
        {
            Zone.Front => new ZoneField { Cx = x0 + w / 2, Cy = d * 0.8, A = w * 0.45, B = d * 0.2 },
            Zone.Back => new ZoneField { Cx = x0 + w / 2, Cy = d * 0.2, A = w * 0.45, B = d * 0.2 },
            Zone.Center => new ZoneField { Cx = x0 + w / 2, Cy = d / 2, A = w * 0.18, B = d * 0.18, Ellipse = true },
            Zone.Left => new ZoneField { Cx = x0 + w * 0.2, Cy = d / 2, A = w * 0.2, B = d * 0.4 },
            Zone.Right => new ZoneField { Cx = x0 + w * 0.8, Cy = d / 2, A = w * 0.2, B = d * 0.4 },
            _ => new ZoneField { Cx = x0 + w / 2, Cy = d / 2, A = w * 0.45, B = d * 0.45 },
        };
    }

    /// <summary>Dans la zone ? Le projecteur fixe éclaire à la verticale de sa position en x ;
    /// une zone avant/lointain/plein prend tout le monde.</summary>
    private static bool InZone(ZoneField zone, PatchedFixture f, Zone z)
        => z is Zone.Full or Zone.Front or Zone.Back || f.Position is not { Length: >= 1 } p || Math.Abs(p[0] - zone.Cx) <= zone.A + 0.5;

    /// <summary>Une entrée de scène par cible, avec niveau et couleur.</summary>
    private static void Light(SceneState s, IEnumerable<string> targets, double dimmer, int[]? rgb)
    {
        foreach (var t in targets)
        {
            var gs = s.Groups.FirstOrDefault(g => g.Group.Equals(t, StringComparison.OrdinalIgnoreCase));
            if (gs == null) s.Groups.Add(gs = new GroupState { Group = t });
            gs.Dimmer = Math.Round(Math.Clamp(dimmer, 0, 1), 3);
            if (rgb != null) gs.Rgb = (int[])rgb.Clone();
        }
    }

    /// <summary>Les lyres visent la zone (pan, tilt, zoom calculés depuis leur position), à ce
    /// niveau et dans cette couleur.</summary>
    private static void Aim(PatchRuntime patch, Rig rig, SceneState s, ZoneField zone, double dimmer, int[] rgb)
    {
        var movers = rig.ByRole[Role.Mover];
        if (movers.Count == 0) return;
        ZonePlanner.Cover(patch, zone, movers.Select(f => f.Id), null, s, out _);
        Light(s, movers.Select(f => f.Id), dimmer, rgb);
    }

    /// <summary>
    /// Un show musical : une scène par morceau, le son sur une piste, un bloc de lumière par
    /// section (couleur de l'ambiance, niveau suivant le volume de la section, lyres sur une zone
    /// du plateau), des effets qui battent au tempo dans les sections fortes (ambiances énergique
    /// et festive), des éclats de stroboscope sur les accents (énergique). <paramref name="chain"/> :
    /// les morceaux s'enchaînent seuls ; une scène « Salut » termine le show.
    /// </summary>
    public static Result BuildMusical(List<Song> songs, PatchRuntime patch, Mood mood, bool chain, string title, bool fr)
    {
        var rig = new Rig(patch);
        var show = new Show { Name = title, Venue = patch.Venue.Name };
        var palette = Palette(mood);
        Zone[] moves = [Zone.Center, Zone.Full, Zone.Front, Zone.Back, Zone.Left, Zone.Right];
        double fade = mood switch { Mood.Calm => 3, Mood.Festive => 1, _ => 0.3 };
        int sections = 0, colourIndex = 0;
        for (int i = 0; i < songs.Count; i++)
        {
            var song = songs[i];
            var a = song.Json;
            double beat = a.Bpm > 30 ? 60 / a.Bpm : 0.5;
            var parts = a.Sections.Count > 0 ? a.Sections.Select(x => (x.Start, x.End, x.Level)).ToList()
                                             : [(0.0, Math.Max(1, a.Duration), 1.0)];
            var step = new ShowStep
            {
                Name = song.Title,
                Trigger = chain && i < songs.Count - 1 ? "chain" : "go",
                FadeSeconds = fade,
                Note = fr ? $"{Math.Round(a.Bpm)} BPM, {parts.Count} parties" : $"{Math.Round(a.Bpm)} BPM, {parts.Count} sections",
            };
            var sound = new Track { Name = fr ? "Son" : "Sound" };
            sound.Items.Add(new TimelineItem { Type = "media", Ref = song.File, Start = 0, Duration = a.Duration > 0 ? a.Duration : null });
            var light = new Track { Name = fr ? "Lumière" : "Light" };
            var effects = new Track { Name = fr ? "Effets" : "Effects" };
            var strobe = new Track { Name = fr ? "Stroboscopes" : "Strobes" };
            for (int k = 0; k < parts.Count; k++)
            {
                var (start, end, level) = parts[k];
                var c1 = palette[colourIndex++ % palette.Length];
                var c2 = palette[colourIndex % palette.Length];
                // niveau : 1 = volume moyen du morceau ; les passages calmes restent doux
                double dim = Math.Clamp(0.35 + 0.45 * level, 0.25, 1) * (mood == Mood.Calm ? 0.8 : 1);
                var scene = new SceneState();
                var colours = rig.Targets[Role.Color];
                for (int c = 0; c < colours.Count; c++)
                    Light(scene, [colours[c]], dim, mood == Mood.Calm || colours.Count == 1 ? c1 : (c % 2 == 0 ? c1 : c2));
                Light(scene, rig.Targets[Role.Dimmer], mood == Mood.Calm ? 0.5 * dim : 0.3 * dim, null);
                Light(scene, rig.Targets[Role.Strobe], 0, null);
                Aim(patch, rig, scene, ZoneOf(patch.Venue, moves[k % moves.Length]), dim, c2);
                if (k == 0) step.Final = JsonStore.Clone(scene);
                light.Items.Add(new TimelineItem
                {
                    Type = "scene", Start = Math.Round(start, 3), Duration = Math.Round(Math.Max(0.5, end - start), 3),
                    FadeIn = k == 0 ? 0 : fade, Scene = scene,
                });
                if (mood == Mood.Calm || level < 1.1) continue;
                // section forte : les couleurs battent au tempo, les lyres tournent sur deux mesures
                foreach (var t in colours)
                    effects.Items.Add(new TimelineItem
                    {
                        Type = "dynfx", Start = Math.Round(start, 3), Duration = Math.Round(end - start, 3),
                        Fx = mood == Mood.Festive
                            ? new DynFx { Target = t, Attribute = "rainbow", Shape = "saw", Period = Math.Round(8 * beat, 3), Spread = 360 }
                            : new DynFx { Target = t, Attribute = "dimmer", Shape = "square", Period = Math.Round(beat, 3), Low = 0.2, High = 1, Spread = 0 },
                    });
                foreach (var t in rig.Targets[Role.Mover])
                    effects.Items.Add(new TimelineItem
                    {
                        Type = "dynfx", Start = Math.Round(start, 3), Duration = Math.Round(end - start, 3),
                        Fx = new DynFx { Target = t, Attribute = "circle", Period = Math.Round(8 * beat, 3), Size = 0.08, Spread = 90,
                                         CenterPan = AimOf(patch, scene, t)?.Pan ?? 0.5, CenterTilt = AimOf(patch, scene, t)?.Tilt ?? 0.5 },
                    });
                if (mood != Mood.Energetic) continue;
                foreach (var hit in a.Hits.Where(h => h >= start && h < end))
                {
                    var flash = new SceneState();
                    Light(flash, rig.Targets[Role.Strobe], 1, null);
                    if (flash.Groups.Count > 0)
                        strobe.Items.Add(new TimelineItem { Type = "scene", Start = Math.Round(hit, 3), Duration = 0.15, Scene = flash });
                }
            }
            sections += parts.Count;
            step.Tracks.AddRange(new[] { sound, light, effects, strobe }.Where(t => t.Items.Count > 0));
            show.Steps.Add(step);
        }
        show.Steps.Add(Bows(patch, rig, fr ? "Salut" : "Bows"));
        return new Result { Show = show, Sections = sections };
    }

    /// <summary>L'entrée de scène du premier projecteur d'une cible (sa visée).</summary>
    private static GroupState? AimOf(PatchRuntime patch, SceneState s, string target)
        => patch.Resolve(target).FirstOrDefault() is { } f
            ? s.Groups.FirstOrDefault(g => g.Group.Equals(f.Id, StringComparison.OrdinalIgnoreCase)) : null;

    /// <summary>La scène des saluts : tout en blanc chaud, les lyres sur l'avant-scène.</summary>
    private static ShowStep Bows(PatchRuntime patch, Rig rig, string name)
    {
        var s = new SceneState();
        int[] warm = [255, 200, 150];
        Light(s, rig.Targets[Role.Color], 1, warm);
        Light(s, rig.Targets[Role.Dimmer], 1, null);
        Light(s, rig.Targets[Role.Strobe], 0, null);
        Aim(patch, rig, s, ZoneOf(patch.Venue, Zone.Front), 1, warm);
        return new ShowStep { Name = name, Trigger = "go", FadeSeconds = 2, Final = s };
    }

    /// <summary>Couleur et niveau de chaque ambiance (niveau 0 : noir).</summary>
    private static (int[] Rgb, double Level, double White) Look(Ambience a) => a switch
    {
        Ambience.Day => ([255, 240, 220], 1, 1),
        Ambience.Night => ([40, 70, 200], 0.35, 0.1),
        Ambience.Warm => ([255, 150, 60], 0.85, 0.7),
        Ambience.Cold => ([150, 200, 255], 0.7, 0.5),
        Ambience.Intimate => ([255, 180, 120], 0.55, 0.4),
        Ambience.Tension => ([200, 20, 20], 0.6, 0.2),
        Ambience.Party => ([255, 0, 180], 1, 0.3),
        Ambience.House => ([255, 190, 130], 0.3, 0.3),
        _ => ([0, 0, 0], 0, 0),
    };

    /// <summary>
    /// Une pièce : une scène par moment, déclenchée par Go, avec son fondu et sa note. Les
    /// projecteurs fixes de la zone prennent l'ambiance (les autres restent bas), les lyres
    /// visent la zone ; dans un noir, elles se placent déjà sur la zone du moment suivant. Le son
    /// d'un moment part avec lui.
    /// </summary>
    public static Result BuildTheatre(PatchRuntime patch, List<Cue> cues, string title, bool fr)
    {
        var rig = new Rig(patch);
        var show = new Show { Name = title, Venue = patch.Venue.Name };
        var byId = patch.Venue.Fixtures.ToDictionary(f => f.Id, StringComparer.OrdinalIgnoreCase);
        var scenes = new List<SceneState>();
        foreach (var cue in cues)
        {
            var (rgb, level, white) = Look(cue.Ambience);
            var zone = ZoneOf(patch.Venue, cue.Zone);
            var s = new SceneState();
            foreach (var t in rig.Targets[Role.Color])
            {
                var fxs = patch.Resolve(t).ToList();
                double lv = fxs.Any(f => InZone(zone, f, cue.Zone)) ? level : level * 0.2;
                // la fête fait tourner les couleurs d'un projecteur à l'autre
                var c = cue.Ambience == Ambience.Party ? Palette(Mood.Festive)[(scenes.Count + s.Groups.Count) % 7] : rgb;
                Light(s, [t], lv, c);
            }
            foreach (var t in rig.Targets[Role.Dimmer])
                Light(s, [t], patch.Resolve(t).Any(f => InZone(zone, f, cue.Zone)) ? white : white * 0.2, null);
            Light(s, rig.Targets[Role.Strobe], 0, null);
            if (level > 0) Aim(patch, rig, s, zone, level, rgb);
            else Light(s, rig.ByRole[Role.Mover].Select(f => f.Id), 0, null);
            scenes.Add(s);
            var step = new ShowStep { Name = cue.Name, Trigger = "go", FadeSeconds = Math.Max(0, cue.Fade), Note = cue.Note, Final = s };
            if (!string.IsNullOrWhiteSpace(cue.Sound))
                step.Tracks.Add(new Track { Name = fr ? "Son" : "Sound", Items = { new TimelineItem { Type = "media", Ref = cue.Sound, Start = 0 } } });
            show.Steps.Add(step);
        }
        // Placement dans le noir : une lyre éteinte prend déjà la position du prochain moment éclairé.
        for (int i = 0; i < scenes.Count; i++)
        {
            if (Look(cues[i].Ambience).Level > 0) continue;
            var next = scenes.Skip(i + 1).Zip(cues.Skip(i + 1)).FirstOrDefault(p => Look(p.Second.Ambience).Level > 0).First;
            if (next == null) continue;
            foreach (var gs in scenes[i].Groups.Where(g => byId.TryGetValue(g.Group, out var f) && rig.ByRole[Role.Mover].Contains(f)))
                if (next.Groups.FirstOrDefault(n => n.Group.Equals(gs.Group, StringComparison.OrdinalIgnoreCase)) is { } lit)
                {
                    gs.Pan = lit.Pan; gs.Tilt = lit.Tilt;
                    if (lit.Channels != null) gs.Channels = new Dictionary<string, int>(lit.Channels);
                }
        }
        return new Result { Show = show, Sections = cues.Count };
    }
}
