using System.Globalization;
using System.Text;
using System.Text.Json;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;

namespace DorviVex.Core.Assistant;

/// <summary>
/// Les outils de l'assistant : chacun écrit DIRECTEMENT dans la scène active, par les mêmes
/// chemins que la grille, les palettes et le terrain d'action. Ils ne font pas confiance au
/// code : chaque cible est résolue par son nom, chaque canal par son rôle (jamais par son numéro
/// de canal), chaque plage de valeurs par la table du mode lui-même — un outil qui ne trouve pas
/// où poser une valeur ne la pose pas.
/// </summary>
public sealed class SceneTools(PatchRuntime patch, SceneState scene)
{
    /// <summary>La scène a changé.</summary>
    public bool Changed { get; private set; }

    /// <summary>Une phrase courte pour le journal de la conversation (ligne d'outil) — ou null.</summary>
    public string? Ui { get; private set; }

    /// <summary>Les phrases des actions réalisées, dans l'ordre — pour le bilan en fin de travail.</summary>
    public List<string> Done { get; } = [];

    private Venue V => patch.Venue;
    private double RoomW => V.RoomSize[0];
    private double StageX0 => Math.Clamp(V.StageX, 0, RoomW);
    private double StageW => V.StageWidth > 0 ? Math.Min(V.StageWidth, RoomW - StageX0) : RoomW - StageX0;
    private double StageD => V.StageDepth;
    private double StageH => V.StageHeight;

    /// <summary>Un point de la scène (0..1 en largeur, 0..1 de l'avant vers le fond) en mètres de la salle.</summary>
    public (double, double) ToRoom(double x, double y) => (StageX0 + x * StageW, StageD * (1 - y));

    /// <summary>Un point de la salle en mètres ramené aux coordonnées 0..1 de la scène.</summary>
    public (double, double) ToStage(double mx, double my) => ((mx - StageX0) / Math.Max(0.01, StageW), 1 - my / Math.Max(0.01, StageD));

    /// <summary>
    /// Exécute un outil. Le texte rendu au modèle ne contient aucun numéro de canal, aucune
    /// plage DMX ni aucun nom de scène : le modèle parle aux gens, en marchand de lumières.
    /// </summary>
    public string Execute(string name, IReadOnlyDictionary<string, JsonElement> input, out bool error)
    {
        error = false;
        Ui = null;
        try
        {
            return name switch
            {
                "set_light" => SetLight(input),
                "cover_area" => CoverArea(input),
                "aim_at" => AimAt(input),
                "set_zoom" => SetZoom(input),
                "set_strobe" => SetStrobe(input),
                "apply_palette" => ApplyPalette(input),
                "remove_from_scene" => Remove(input),
                "get_scene" => Describe(),
                _ => Fail(out error, "Outil inconnu : " + name)
            };
        }
        catch (ToolError e)
        {
            error = true;
            Ui = e.Ui;
            return e.Message;
        }
        finally
        {
            Ui ??= error ? Loc.T("Impossible : cet outil n'a rien changé.") : null;
        }
    }

    /// <summary>Ce qu'on montre à l'utilisateur quand un outil agit sur « tout » : le nombre, pas la liste.</summary>
    private string Who(List<(string Key, List<PatchedFixture> Fixtures)> t)
        => t.Count > 2 && !t.Any(x => IsGroup(x.Key)) ? Loc.T("{0} projecteur(s)", t.Count)
            : string.Join(", ", t.Select(x => IsGroup(x.Key) ? x.Key
                : patch.Venue.Fixtures.FirstOrDefault(f => f.Id.Equals(x.Key, StringComparison.OrdinalIgnoreCase))
                        ?.Name is { Length: > 0 } n ? n : x.Key));

    private static string Fail(out bool error, string m) { error = true; return m; }

    // ---- Résolution : des noms humains sur des projecteurs réels ----

    /// <summary>
    /// Chaque cible est un groupe de la salle (son nom exact), un projecteur (son identifiant ou
    /// son nom), ou « tout ». Une cible qui ne correspond à rien est une erreur remontée au
    /// modèle pour qu'il repose la question a l'utilisateur : aucun projecteur n'est deviné.
    /// </summary>
    private List<(string Key, List<PatchedFixture> Fixtures)> Resolve(IReadOnlyDictionary<string, JsonElement> input)
    {
        if (!input.TryGetValue("targets", out var arr) || arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
            throw new ToolError("Aucune cible : indique des noms de groupes ou de projecteurs dans \"targets\".",
                Loc.T("Sélectionnez d'abord des projecteurs ou un groupe dans la scène."));
        var result = new List<(string, List<PatchedFixture>)>();
        var unknown = new List<string>();
        foreach (var el in arr.EnumerateArray())
        {
            var raw = (el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : el.GetRawText()).Trim();
            switch (raw)
            {
                case "*" or "tout" or "all":
                    foreach (var f in patch.Venue.Fixtures.Where(Usable)) result.Add((f.Id, [f]));
                    continue;
                default: break; // c'est un nom : groupe ou projecteur, un par un
            }
            var group = patch.Venue.Groups.FirstOrDefault(g => g.Name.Equals(raw, StringComparison.OrdinalIgnoreCase));
            if (group != null)
                result.Add((group.Name, patch.Resolve(group.Name).Where(Usable).ToList()));
            else if ((patch.Venue.Fixtures.FirstOrDefault(f => f.Id.Equals(raw, StringComparison.OrdinalIgnoreCase))
                     ?? patch.Venue.Fixtures.FirstOrDefault(f => f.Name.Equals(raw, StringComparison.OrdinalIgnoreCase))) is { } fx)
            { if (Usable(fx)) result.Add((fx.Id, [fx])); }
            else unknown.Add(raw);
        }
        if (unknown.Count > 0)
            throw new ToolError("Cible(s) inconnue(s) : " + string.Join(", ", unknown) +
                ". Rien n'a été modifié. Utilise exactement les noms de groupes ou de projecteurs de la salle.",
                Loc.T("Cible(s) inconnue(s) : {0}. Rien n'a été modifié.", string.Join(", ", unknown)));
        if (result.Count == 0)
            throw new ToolError("Aucun projecteur utilisable dans ces cibles (hors service ou non placés).",
                Loc.T("Aucun projecteur utilisable dans ces cibles (hors service ou non placés)."));
        return result;
    }

    private static bool Usable(PatchedFixture f) => !f.OutOfOrder;

    /// <summary>L'entrée de scène d'une cible : celle du groupe, ou une entrée propre a un
    /// projecteur isolé. Créée a la volée — c'est exactement ce que fait la grille.</summary>
    private GroupState Entry(string id)
    {
        var gs = scene.Groups.FirstOrDefault(g => string.Equals(g.Group, id, StringComparison.OrdinalIgnoreCase));
        if (gs == null) { gs = new GroupState { Group = id }; scene.Groups.Add(gs); }
        return gs;
    }

    /// <summary>
    /// Un réglage posé directement sur un PROJECTEUR doit le gagner : sans ça, l'entrée du groupe
    /// qui contient ce projecteur (écrite plus tôt, ou avant que l'outil n'agisse sur les
    /// projecteurs) continue de l'écraser a chaque rendu. Dès qu'une cible isolée empiète sur un
    /// groupe, l'entrée du groupe est RETIRÉE pour ce qu'elle a de commun avec la cible, et la
    /// cible prend sa place au bout de la liste (la dernière écriture l'emporte a la fusion).
    /// </summary>
    private void Promote(GroupState gs, IEnumerable<PatchedFixture> members, Action<GroupState> clear)
    {
        scene.Groups.Remove(gs);
        scene.Groups.Add(gs);
        var mine = new HashSet<string>(members.Select(f => f.Id), StringComparer.OrdinalIgnoreCase);
        if (mine.Count == 1 && mine.Contains(gs.Group)) return; // on agit sur le projecteur lui-même
        foreach (var other in scene.Groups)
            if (!ReferenceEquals(other, gs) && mine.Contains(other.Group)) clear(other);
    }

    private static IEnumerable<string> Names(IEnumerable<(string Key, List<PatchedFixture> Fixtures)> t) => t.Select(x => x.Key);

    // ---- set_light : gradation + couleur ----

    private string SetLight(IReadOnlyDictionary<string, JsonElement> input)
    {
        var targets = Resolve(input);
        var dim = Num(input, "intensity");
        int[]? rgb = null;
        if (Str(input, "color") is { Length: > 0 } cs)
            rgb = ParseColor(cs) ?? throw new ToolError("Couleur illisible : « " + cs + " ». Donne-la en #RRGGBB.",
                Loc.T("Couleur illisible : « {0} ».", cs));
        if (dim == null && rgb == null) throw new ToolError("Rien à régler : donne \"intensity\" et/ou \"color\".", Loc.T("Rien à régler."));

        int silent = 0; // projecteurs visés sans mélange de couleur : la couleur ne changera rien
        foreach (var (key, fxs) in targets)
        {
            var gs = Entry(key);
            if (dim != null)
            {
                gs.Dimmer = Math.Clamp(dim.Value, 0, 100) / 100.0;
                // Une intensité allumée ouvre l'obturateur, sauf si un canal de strobo est déjà réglé.
                if (dim.Value > 0
                    && !(gs.Channels is not null && gs.Channels.Keys.Any(k =>
                        !k.Equals("Shutter", StringComparison.OrdinalIgnoreCase)
                        && fxs.Any(f => IsStrobeChannel(f, k)))))
                    (gs.Channels ??= [])["Shutter"] = 255;
            }
            if (rgb != null)
            {
                gs.Rgb = rgb; gs.ColorPalette = null;
                silent += fxs.Count(f => !HasColour(f));
            }
            Promote(gs, fxs, o =>
            {
                if (dim != null) o.Dimmer = null;
                if (rgb != null) { o.Rgb = null; o.ColorPalette = null; }
            });
        }
        Changed = true;
        var what = (dim != null ? $"intensité {dim.Value:0} %" : "") + (dim != null && rgb != null ? ", " : "") +
                   (rgb != null ? $"couleur #{rgb[0]:X2}{rgb[1]:X2}{rgb[2]:X2}" : "");
        var who = Who(targets);
        Ui = dim != null && rgb != null ? Loc.T("Intensité {0:0} % et couleur : {1}", dim.Value, who)
            : rgb != null ? Loc.T("Couleur appliquée : {0}", who)
            : Loc.T("Intensité {0:0} % : {1}", dim.GetValueOrDefault(), who);
        Done.Add(Ui);
        // Un projecteur sans mélange de couleur ignore la couleur : le modèle est prévenu pour
        // qu'il le dise a l'utilisateur.
        var msg = $"OK : {what} sur {string.Join(", ", Names(targets))}.";
        if (silent > 0)
        {
            msg += $" Attention : {silent} projecteur(s) visé(s) n'ont pas de mélange de couleur (blancs, gradateurs) : la couleur ne change rien pour eux.";
            Ui += " " + Loc.T("Attention : {0} projecteur(s) sans mélange de couleur : la couleur ne change rien pour eux.", silent);
        }
        return msg;
    }

    /// <summary>Le canal est-il le stroboscope DU projecteur ? (même détection de type que set_strobe).</summary>
    private bool IsStrobeChannel(PatchedFixture f, string channel)
    {
        var mode = patch.ModeOf(f);
        return mode != null && patch.Definitions.TryGetValue(f.Definition, out var def) &&
               TypeOf(f, def, mode).Channels.Any(c => c.Role == "shutter" && c.Name.Equals(channel, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Le projecteur a-t-il du mélange de couleur (RGB, CMY, ou canaux du groupe couleur) ?</summary>
    private bool HasColour(PatchedFixture f)
    {
        var mode = patch.ModeOf(f);
        if (mode == null) return false;
        return mode.IndexByPreset("IntensityRed") >= 0 || mode.IndexByPreset("IntensityCyan") >= 0
            || mode.Channels.Any(c => c.Channel.Group.Equals("Colour", StringComparison.OrdinalIgnoreCase));
    }

    // ---- cover_area : une zone du rectangle scène, répartie tout seul ----

    private string CoverArea(IReadOnlyDictionary<string, JsonElement> input)
    {
        var targets = Resolve(input);
        var x1 = Clamp01(Num(input, "x_from") ?? 0);
        var x2 = Clamp01(Num(input, "x_to") ?? 1);
        var y1 = Clamp01(Num(input, "y_from") ?? 0);
        var y2 = Clamp01(Num(input, "y_to") ?? 1);
        if (x2 < x1) (x1, x2) = (x2, x1);
        if (y2 < y1) (y1, y2) = (y2, y1);
        if (x2 - x1 < 0.02 || y2 - y1 < 0.02)
            throw new ToolError("Zone trop petite : pour un point, utilise aim_at.", Loc.T("Zone trop petite."));
        var movers = targets.SelectMany(t => t.Fixtures).DistinctBy(f => f.Id).Where(IsMover).ToList();
        var fixedCount = targets.SelectMany(t => t.Fixtures).DistinctBy(f => f.Id).Count(f => !IsMover(f));
        if (movers.Count == 0)
            throw new ToolError("Aucune lyre (projecteur motorisé) dans ces cibles : seules les lyres peuvent être orientées. Pour des projecteurs fixes, choisis ceux qui éclairent déjà cette zone et règle-les avec set_light.",
                Loc.T("Aucune lyre dans ces cibles : seules les lyres peuvent être orientées."));
        // La zone en mètres de la salle.
        var (x1m, y1m) = ToRoom(x1, y1);
        var (x2m, y2m) = ToRoom(x2, y2);
        var area = new ZoneField
        {
            Cx = (x1m + x2m) / 2, Cy = (y1m + y2m) / 2,
            A = Math.Abs(x2m - x1m) / 2, B = Math.Abs(y2m - y1m) / 2, Angle = 0
        };
        var spread = movers.ToDictionary(f => f.Id, f => Entry(f.Id).Pan ?? 0.5, StringComparer.OrdinalIgnoreCase);
        var placed = ZonePlanner.Cover(patch, area, movers.Select(f => f.Id), spread, scene, out var where);
        foreach (var f in movers)
        {
            var gs = scene.Groups.First(g => string.Equals(g.Group, f.Id, StringComparison.OrdinalIgnoreCase));
            Promote(gs, [f], _ => { });
        }
        Changed |= placed > 0;
        var zone = $"x {x1:0.##}→{x2:0.##}, y {y1:0.##}→{y2:0.##}";
        Ui = Loc.T("{0} lyre(s) réparties sur la zone", placed);
        Done.Add(Ui);
        var msg = $"OK : {placed} lyre(s) réparties pour couvrir la zone {zone} ({where}), zoom ajusté, obturateur ouvert. " +
                  "Leur couleur et leur intensité ne changent pas : règle-les avec set_light si besoin.";
        if (fixedCount > 0) { msg += $" {fixedCount} projecteur(s) fixe(s) des cibles ignoré(s) (non orientables)."; Ui += " · " + Loc.T("{0} projecteur(s) fixe(s) ignoré(s) (non orientables)", fixedCount); }
        return msg;
    }

    /// <summary>Une lyre peut orienter son faisceau : elle a une position ET de l'amplitude.</summary>
    private bool IsMover(PatchedFixture f) =>
        f.Position is { Length: >= 3 } && patch.Definitions.TryGetValue(f.Definition, out var d) && d.PanMaxDeg > 0;

    // ---- aim_at : viser un point de la scène (calibration puis géométrie — la même que la grille) ----

    private string AimAt(IReadOnlyDictionary<string, JsonElement> input)
    {
        var targets = Resolve(input);
        var x = Num(input, "x") ?? throw new ToolError("Il manque \"x\".", Loc.T("Paramètre manquant : {0}", "x"));
        var y = Num(input, "y") ?? throw new ToolError("Il manque \"y\".", Loc.T("Paramètre manquant : {0}", "y"));
        var height = Math.Clamp(Num(input, "height") ?? 0, 0, patch.Venue.RoomSize[2]);
        var tight = Bool(input, "tight_spot") == true;

        var (mx, my) = ToRoom(x, y);
        var mz = StageH + height;

        int movers = 0;
        // Un projecteur présent dans plusieurs cibles ne compte qu'une fois.
        foreach (var f in targets.SelectMany(t => t.Fixtures).DistinctBy(f => f.Id).Where(IsMover))
        {
            var def = patch.Definitions[f.Definition];
            var pos = f.Position!;
            var gs = Entry(f.Id);
            // Sur la scène, au sol, la calibration mesurée de la lyre prime ; la géométrie sert
            // partout ailleurs.
            double pan, tilt;
            if (f.Calibration is { Ok: true } cal && x is >= 0 and <= 1 && y is >= 0 and <= 1 && height < 0.05)
                (pan, tilt) = LyreAim.FromCalibration(cal, x, 1 - y);
            else
                (pan, tilt) = LyreAim.AimAt(pos, mx, my, def.PanMaxDeg, def.TiltMaxDeg, mz,
                    gs.Pan, f.Upright, f.Rotation is { Length: >= 3 } o ? o[2] : 0);
            gs.Pan = pan; gs.Tilt = tilt;
            gs.Dimmer ??= 1;
            // L'ancienne palette de position ne doit plus réécrire l'angle qu'on vient de poser.
            gs.PositionPalette = null;
            HeadDefaults(gs, f);
            if (tight) ZoomForSpot(gs, f, def, pos, mx, my, mz, 1);
            Promote(gs, [f], _ => { });
            movers++;
        }
        if (movers == 0)
            throw new ToolError("Aucune lyre dans ces cibles : seules les lyres peuvent viser un point.",
                Loc.T("Aucune lyre dans ces cibles : seules les lyres peuvent être orientées."));
        Changed = true;
        Ui = Loc.T("{0} lyre(s) visent le point x {1:0.##}, y {2:0.##}", movers, x, y) +
             (height > 0 ? Loc.T(", à {0:0.#} m de haut", height) : "") + (tight ? Loc.T(", faisceau serré") : "");
        Done.Add(Ui);
        return $"OK : {movers} lyre(s) visent le point x {x:0.##}, y {y:0.##}, hauteur {height:0.#} m" +
               (tight ? ", faisceau serré" : "") + ".";
    }

    // ---- set_zoom ----

    private string SetZoom(IReadOnlyDictionary<string, JsonElement> input)
    {
        var targets = Resolve(input);
        var w = Num(input, "width") ?? throw new ToolError("Il manque \"width\" (0 = serré, 1 = large).", Loc.T("Paramètre manquant : {0}", "width"));
        int done = 0, skipped = 0;
        foreach (var f in targets.SelectMany(t => t.Fixtures).DistinctBy(f => f.Id))
        {
            var mode = patch.ModeOf(f);
            if (mode == null) continue;
            var (ch, name, invert) = ZonePlanner.FindZoomChannel(mode);
            if (ch < 0) { skipped++; continue; }
            var gs = Entry(f.Id);
            (gs.Channels ??= [])[name] = (int)Math.Round(255 * (invert ? 1 - Clamp01(w) : Clamp01(w)));
            gs.BeamPalette = null;
            Promote(gs, [f], _ => { });
            done++;
        }
        if (done == 0) throw new ToolError("Aucun de ces projecteurs n'a de zoom.", Loc.T("Aucun de ces projecteurs n'a de zoom."));
        Changed = true;
        Ui = Loc.T("Zoom à {0:0} % sur {1} projecteur(s)", Clamp01(w) * 100, done) + (skipped > 0 ? " · " + Loc.T("{0} sans zoom ignoré(s)", skipped) : "");
        Done.Add(Ui);
        return $"OK : zoom réglé à {Clamp01(w) * 100:0} % de l'ouverture sur {done} projecteur(s)" + (skipped > 0 ? $" ; {skipped} sans zoom ignoré(s)." : ".");
    }

    // ---- set_strobe ----

    private string SetStrobe(IReadOnlyDictionary<string, JsonElement> input)
    {
        var targets = Resolve(input);
        var speed = Num(input, "speed");
        int done = 0, skipped = 0;
        foreach (var f in targets.SelectMany(t => t.Fixtures).DistinctBy(f => f.Id))
        {
            var mode = patch.ModeOf(f);
            if (mode == null || !patch.Definitions.TryGetValue(f.Definition, out var def)) continue;
            var gs = Entry(f.Id);
            gs.Channels ??= [];
            if (speed is null or <= 0)
            {
                foreach (var c in TypeOf(f, def, mode).Channels.Where(c => c.Role == "shutter")) gs.Channels.Remove(c.Name);
                gs.Channels["Shutter"] = 255;
                Promote(gs, [f], _ => { });
                done++;
                continue;
            }
            var strobe = TypeOf(f, def, mode).Channels.FirstOrDefault(c => c.Role == "shutter" && c.StrobeRange != null && !c.Locked);
            if (strobe == null) { skipped++; continue; }
            var (min, max) = strobe.StrobeRange!.Value;
            gs.Channels.Remove("Shutter");
            gs.Channels[strobe.Name] = (int)Math.Round(min + Clamp01(speed.Value) * (max - min));
            gs.Dimmer ??= 1;
            Promote(gs, [f], _ => { });
            done++;
        }
        if (done == 0) throw new ToolError("Aucun de ces projecteurs n'a de stroboscope.", Loc.T("Aucun de ces projecteurs n'a de stroboscope."));
        Changed = true;
        var what = speed is null or <= 0 ? "strobe arrêté (lumière fixe)" : $"strobe à {speed.Value * 100:0} % de vitesse";
        Ui = (speed is null or <= 0 ? Loc.T("Stroboscope arrêté sur {0} projecteur(s)", done) : Loc.T("Stroboscope à {0:0} % de vitesse sur {1} projecteur(s)", speed.Value * 100, done)) + (skipped > 0 ? " · " + Loc.T("{0} sans stroboscope ignoré(s)", skipped) : "");
        Done.Add(Ui);
        return $"OK : {what} sur {done} projecteur(s)" + (skipped > 0 ? $" ; {skipped} sans strobe ignoré(s)." : ".");
    }

    /// <summary>Le type AiFixtureType d'un projecteur réel (rôles des canaux), mis en cache.</summary>
    private AiFixtureType TypeOf(PatchedFixture f, QlcFixtureDef def, QlcMode mode)
    {
        var key = f.Definition + "|" + mode.Name;
        if (!types.TryGetValue(key, out var t)) types[key] = t = AiFixtureType.Build(key, def, mode);
        return t;
    }

    private readonly Dictionary<string, AiFixtureType> types = new();

    // ---- apply_palette ----

    private string ApplyPalette(IReadOnlyDictionary<string, JsonElement> input)
    {
        var targets = Resolve(input);
        var name = Str(input, "palette") ?? throw new ToolError("Il manque \"palette\".", Loc.T("Paramètre manquant : {0}", "palette"));
        var pal = patch.Palettes.Palettes.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ToolError("Palette inconnue : « " + name + " ». Palettes de la salle : " +
                (patch.Palettes.Palettes.Count == 0 ? "aucune." : string.Join(", ", patch.Palettes.Palettes.Select(x => x.Name))),
                Loc.T("Palette inconnue : « {0} ».", name));
        foreach (var (key, fxs) in targets)
        {
            var gs = Entry(key);
            switch (pal.Kind)
            {
                case "color": gs.ColorPalette = pal.Name; gs.Rgb = pal.Rgb; break;
                case "position": gs.PositionPalette = pal.Name; gs.Pan = pal.Pan; gs.Tilt = pal.Tilt; break;
                default: gs.BeamPalette = pal.Name; break;
            }
            Promote(gs, fxs, o =>
            {
                if (pal.Kind == "color") { o.ColorPalette = null; o.Rgb = null; }
                else if (pal.Kind == "position") { o.PositionPalette = null; o.Pan = null; o.Tilt = null; }
                else o.BeamPalette = null;
            });
        }
        Changed = true;
        Ui = Loc.T("Palette « {0} » : {1}", pal.Name, Who(targets));
        Done.Add(Ui);
        return $"OK : palette « {pal.Name} » ({pal.Kind}) appliquée à {string.Join(", ", Names(targets))}.";
    }

    // ---- remove_from_scene ----

    private string Remove(IReadOnlyDictionary<string, JsonElement> input)
    {
        var targets = Resolve(input);
        var keys = new HashSet<string>(targets.SelectMany(t => t.Fixtures).Select(f => f.Id).Concat(Names(targets)), StringComparer.OrdinalIgnoreCase);
        var removed = scene.Groups.RemoveAll(g => keys.Contains(g.Group));
        Changed |= removed > 0;
        Ui = removed > 0 ? Loc.T("Éteint dans cette scène : {0}", Who(targets)) : Loc.T("Ces projecteurs n'étaient pas dans la scène : rien à retirer.");
        Done.Add(Ui);
        return removed > 0 ? $"OK : {removed} entrée(s) retirée(s) ; ces projecteurs sont éteints dans cette scène."
                           : "Ces projecteurs n'étaient pas dans la scène : rien à retirer.";
    }

    // ---- get_scene : l'état, avec des noms humains ----

    /// <summary>
    /// L'état de la scène, sans un seul numéro de canal : intensité et couleur en clair, palettes
    /// par leur nom, les autres canaux par leur nom — le modèle comprend « le strobe est a 128 ».
    /// Les projecteurs sont désignés par leur nom quand il y en a un.
    /// </summary>
    public string Describe()
    {
        if (scene.Groups.Count == 0) return "La scène est vide : tout est éteint.";
        var sb = new StringBuilder("État actuel de la scène (les lignes du bas l'emportent sur celles du haut) :\n");
        var inv = CultureInfo.InvariantCulture;
        foreach (var g in scene.Groups)
        {
            var parts = new List<string>();
            if (g.Dimmer is { } d) parts.Add("intensité " + (d * 100).ToString("0", inv) + " %");
            if (g.ColorPalette != null) parts.Add("palette couleur « " + g.ColorPalette + " »");
            else if (g.Rgb is { Length: 3 } o) parts.Add($"couleur #{o[0]:X2}{o[1]:X2}{o[2]:X2}");
            if (g.PositionPalette != null) parts.Add("palette position « " + g.PositionPalette + " »");
            else if (g.Pan != null || g.Tilt != null)
            {
                // Où le faisceau tombe réellement : « orientée » ne dit pas où il vise.
                var fx = patch.Venue.Fixtures.FirstOrDefault(x => x.Id.Equals(g.Group, StringComparison.OrdinalIgnoreCase));
                var land = fx == null ? null : Landing(fx, g);
                parts.Add(land is { } p ? "vise x " + p.X.ToString("0.##", inv) + ", y " + p.Y.ToString("0.##", inv) : "orientée");
            }
            if (g.BeamPalette != null) parts.Add("palette faisceau « " + g.BeamPalette + " »");
            if (g.Channels is { Count: > 0 }) parts.Add(string.Join(", ", g.Channels.Where(kv => kv.Key != "Shutter").Select(kv => $"{kv.Key}={kv.Value}")));
            sb.Append("- ").Append(Label(g.Group)).Append(" : ").Append(parts.Count > 0 ? string.Join(" ; ", parts.Where(p => p.Length > 0)) : "présent").Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Le nom du projecteur, ou le nom du groupe avec le mot « groupe ».</summary>
    private string Label(string entry)
    {
        if (patch.Venue.Groups.Any(g => g.Name.Equals(entry, StringComparison.OrdinalIgnoreCase)))
            return "groupe « " + entry + " »";
        var f = patch.Venue.Fixtures.FirstOrDefault(x => x.Id.Equals(entry, StringComparison.OrdinalIgnoreCase));
        return f == null ? entry : "« " + (string.IsNullOrEmpty(f.Name) ? f.Id : f.Name) + " »";
    }

    // ---- Orientation : calibration en priorité, géométrie sinon ----

    /// <summary>Où tombe le faisceau d'une lyre sous ce réglage, en coordonnées de la scène (x, y) :
    /// d'abord sa calibration, sinon la géométrie.</summary>
    private (double X, double Y)? Landing(PatchedFixture f, GroupState g)
    {
        if (f.Position is not { Length: >= 3 } pos || !patch.Definitions.TryGetValue(f.Definition, out var def)
            || def.PanMaxDeg <= 0) return null;
        return ImpactOf(f, def, pos, g.Pan ?? 0.5, g.Tilt ?? 0.5) is { } p ? ToStage(p.X, p.Y) : null;
    }

    /// <summary>À quel point le faisceau d'une lyre tombe-t-il dans la salle (mètres) sous ce
    /// réglage ? La calibration d'abord, la géométrie depuis la position du projecteur sinon.</summary>
    public (double X, double Y)? ImpactOf(PatchedFixture f, QlcFixtureDef def, double[] pos, double pan, double tilt)
    {
        // La calibration sait d'ou part le faisceau réel quand le projecteur est monté de travers.
        if (f.Calibration is { Ok: true } cal
            && LyreAim.CalibratedImpact(cal, pan, tilt, StageX0, StageW, StageD, 0) is { } calib)
            return (calib.Item1, calib.Item2);
        return LyreAim.RoomImpact(pos, pan, tilt, def.PanMaxDeg, def.TiltMaxDeg,
            patch.Venue.RoomSize[0], patch.Venue.RoomSize[1], patch.Venue.RoomSize[2],
            StageX0, StageW, StageD, StageH, f.Upright,
            f.Rotation is { Length: >= 3 } o ? o[2] : 0) is { } world ? (world.Item1, world.Item2) : null;
    }

    // ---- Les canaux de tête ----

    /// <summary>Les réglages de tête par défaut : obturateur ouvert et vitesse de mouvement au plus
    /// rapide, sans écraser ce qui est déjà posé.</summary>
    private void HeadDefaults(GroupState gs, PatchedFixture f)
    {
        gs.Channels ??= [];
        gs.Channels.TryAdd("Shutter", 255);
        // Les clés portent les noms des canaux du mode du projecteur.
        var mode = patch.ModeOf(f);
        if (mode == null) return;
        foreach (var mc in mode.Channels)
        {
            var ch = mc.Channel;
            if (ch.Preset.Equals("SpeedPanTiltSlowFast", StringComparison.OrdinalIgnoreCase)) gs.Channels.TryAdd(ch.Name, 255);
            else if (ch.Preset.Equals("SpeedPanTiltFastSlow", StringComparison.OrdinalIgnoreCase)) gs.Channels.TryAdd(ch.Name, 0);
        }
    }

    /// <summary>Le zoom pour couvrir ce spot de <paramref name="spotM"/> mètres à la distance
    /// réelle, avec la fiche du projecteur ; sans la donnée, rien (on ne fabrique pas).</summary>
    private void ZoomForSpot(GroupState gs, PatchedFixture fx, QlcFixtureDef def, double[] pos, double mx, double my, double mz, double spotM)
    {
        if (def.LensMaxDeg <= 0 || patch.ModeOf(fx) is not { } mode) return;
        var (ch, name, invert) = ZonePlanner.FindZoomChannel(mode);
        if (ch < 0) return;
        var dist = Math.Sqrt((pos[0] - mx) * (pos[0] - mx) + (pos[1] - my) * (pos[1] - my) + (pos[2] - mz) * (pos[2] - mz));
        // Angle complet nécessaire pour couvrir le spot à cette distance.
        var aoi = 2 * Math.Atan2(spotM / 2, Math.Max(0.5, dist)) * 180 / Math.PI;
        var w = Math.Clamp((aoi - def.LensMinDeg) / Math.Max(0.01, def.LensMaxDeg - def.LensMinDeg), 0, 1);
        (gs.Channels ??= [])[name] = (int)Math.Round(255 * (invert ? 1 - w : w));
    }

    private static double Clamp01(double v) => Math.Clamp(v, 0, 1);

    private static double? Num(IReadOnlyDictionary<string, JsonElement> i, string k) => i.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
    private static string? Str(IReadOnlyDictionary<string, JsonElement> i, string k) => i.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static bool? Bool(IReadOnlyDictionary<string, JsonElement> i, string k) => i.TryGetValue(k, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    /// <summary>« #RRGGBB » ou « RRGGBB » : un hex se lit toujours.</summary>
    public static int[]? ParseColor(string s)
    {
        s = s.Trim().TrimStart('#');
        if (s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            return [v >> 16 & 255, v >> 8 & 255, v & 255];
        return null;
    }

    private bool IsGroup(string e) => patch.Venue.Groups.Any(g => g.Name.Equals(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>Une erreur d'usage (cible inconnue, canal absent…) avec sa version utilisateur.</summary>
    private sealed class ToolError(string m, string ui) : Exception(m) { public string Ui { get; } = ui; }
}
