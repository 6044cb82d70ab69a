using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.Core;

/// <summary>
/// Le prompt pour une IA (Claude, principalement) qui doit composer, en Python, un stream DMX
/// pour ce montage et cette musique.
/// </summary>
public static class AiStreamPrompt
{
    public sealed class Options
    {
        /// <summary>Le nom du fichier produit, sans extension.</summary>
        public string Name = "show-ia";
        /// <summary>Les intentions du metteur en lumière, en texte libre.</summary>
        public string Intentions = "";
        /// <summary>Le titre du spectacle, écrit comme note du fichier.</summary>
        public string ShowTitle = "";
        /// <summary>Fréquence du stream, en images par seconde.</summary>
        public int Fps = 40;
    }

    public static string Build(PatchRuntime patch, AiRig rig, AudioAnalysis audio, Options o)
    {
        var venue = patch.Venue;
        double roomW = venue.RoomSize is { Length: >= 2 } ? venue.RoomSize[0] : 12;
        double roomD = venue.RoomSize is { Length: >= 2 } ? venue.RoomSize[1] : 18;
        double roomH = venue.RoomSize is { Length: >= 3 } ? venue.RoomSize[2] : 6;
        double stageD = venue.StageDepth > 0 ? venue.StageDepth : 4.5;
        double xMax = Math.Clamp(venue.StageX, 0, roomW);
        double stageW = venue.StageWidth > 0 ? Math.Min(venue.StageWidth, roomW - xMax) : roomW - xMax;
        double stageH = venue.StageHeight >= 0 ? venue.StageHeight : 0.6;

        var sb = new StringBuilder();
        void Ln(string s = "") => sb.Append(s).Append('\n');

        Ln(Loc.T("# Demande : créer un stream DMX pour DorviVex"));
        Ln();
        Ln(Loc.T("Tu es concepteur lumière et développeur Python. Crée l'éclairage d'un morceau de musique pour les projecteurs décrits ci-dessous, sous forme d'un fichier de streaming DMX (`.DmxStreaming`) que le logiciel de régie DorviVex rejouera en synchronisation avec la musique."));
        Ln();
        Ln(Loc.T("**Méthode imposée :** n'écris pas le fichier à la main. Enregistre le module Python fourni à la fin (`dorvivex_stream.py`, sans le modifier), écris un script qui l'importe et décrit l'éclairage image par image, exécute-le, puis donne-moi le fichier `{0}.DmxStreaming` à télécharger avec le résumé affiché par `render()`. Si tu ne peux pas exécuter de code, donne-moi le script complet.", o.Name));
        Ln();

        Ln(Loc.T("## Intentions"));
        Ln();
        Ln(string.IsNullOrWhiteSpace(o.Intentions)
            ? Loc.T("(Aucune intention précisée : propose une mise en lumière qui suit la structure du morceau, avec des tableaux variés et des mouvements de lyres originaux.)")
            : o.Intentions.Trim());
        Ln();

        Ln(Loc.T("## La musique"));
        Ln();
        Ln(Loc.T("Fichier `{0}`, durée {1} s, tempo {2} BPM, {3} temps, {4} mesures (4 temps supposés). " +
                 "Les listes complètes (temps, mesures, accents, énergie par temps) sont dans le module : `AUDIO`, `BEATS`, `DOWNBEATS`, " +
                 "et les fonctions `beat_at(t)`, `bar_at(t)`, `section_at(t)`, `energy_at(t)`.",
            audio.File, Dec(audio.Duration), Dec(audio.Bpm), audio.Beats.Count, audio.Downbeats.Count));
        Ln();
        Ln(Loc.T("Le dernier temps audible se termine à {0} s (`AUDIO[\"music_end\"]`) : au-delà, silence ou résonance jusqu'à la fin du fichier ({2} s) : le fondu final peut s'y étendre. " +
                 "Les accents (`AUDIO[\"hits\"]`, {1}) sont les attaques les plus fortes de chaque tranche de 8 s ; les limites de sections sont calées sur un début de mesure.",
            Dec(audio.MusicEnd), audio.Hits.Count, Dec(audio.Duration)));
        Ln();
        Ln(Loc.T("Sections détectées (niveau = volume moyen rapporté à celui du morceau, registre = bande plus présente que dans le reste du morceau) :"));
        Ln();
        Ln("| # | " + Loc.T("début") + " | " + Loc.T("fin") + " | " + Loc.T("niveau") + " | " + Loc.T("registre") + " |");
        Ln("|---|---|---|---|---|");
        for (int i = 0; i < audio.Sections.Count; i++)
        {
            var s = audio.Sections[i];
            Ln($"| {i} | {Dec(s.Start)} s | {Dec(s.End)} s | {Dec(s.Level)} | {s.Register} |");
        }
        Ln();

        Ln(Loc.T("## La salle"));
        Ln();
        Ln(Loc.T("Salle « {0} » : {1} m de large (x), {2} m de profondeur (y), {3} m de haut (z). " +
                 "Repère en mètres : x = 0 côté jardin, x croît vers cour ; y = 0 au mur du fond de scène (lointain), y croît vers le public ; z = 0 au sol de la salle. " +
                 "La scène occupe x de {4} à {5}, y de 0 à {6}, son plateau est à z = {7}. Le public est au-delà de y = {6}.",
            venue.Name, Dec(roomW), Dec(roomD), Dec(roomH), Dec(xMax), Dec(xMax + stageW), Dec(stageD), Dec(stageH)));
        Ln();

        Ln(Loc.T("## Les projecteurs"));
        Ln();
        Ln(Loc.T("{0} projecteurs, {1} canaux DMX au total. Chaque projecteur a un identifiant (`FIXTURES` dans le module), un type, une position (x, y, z) et des groupes (`GROUPS`).",
            rig.Fixtures.Count, rig.ChannelMap.Count));
        Ln();
        Ln(Loc.T("Groupes : {0}.", string.Join(", ", GroupsOf(patch, rig).Select(g => $"{g.Key} ({g.Value.Count})"))));
        Ln();

        foreach (var type in rig.Types)
        {
            int count = rig.Fixtures.Count(f => ReferenceEquals(f.Type, type));
            Ln($"### {type.Key} — {type.Definition} ({type.Mode}), ×{count}");
            Ln();
            if (type.Mover)
                Ln(Loc.T("Lyre : pan {0}°, tilt {1}°. Vise avec `f.aim(id, x, y, z)`, un point en mètres : le module calcule pan et tilt pour la position et l'accroche réelles de chaque lyre. `f.pan_tilt(id, pan, tilt)` en 0..1 existe aussi, mais sa référence dépend de l'accroche : tilt 0,5 = faisceau droit vers le bas, pan 0,5 = vers l'avant du projecteur, donné par son `yaw` (0 = face au public, 180 = face au fond de scène).", Dec(type.PanDeg), Dec(type.TiltDeg)));
            else
                Ln(Loc.T("Projecteur fixe : son faisceau tombe au point `FIXTURES[id][\"aim_point\"]`."));
            if (type.Cells > 1)
                Ln(Loc.T("{0} cellules adressables séparément (paramètre `cell` de `rgb()`, 0 à {1}).", type.Cells, type.Cells - 1));
            var parts = type.Channels.Where(c => c.Part.Length > 0).Select(c => c.Part).Distinct().ToList();
            if (parts.Count > 0)
                Ln(Loc.T("Parties séparées : {0}. Le paramètre `part` de `dimmer()`, `rgb()`, `color()` et `strobe()` les vise (`part=\"\"` = la partie principale, sans `part` = toutes).", string.Join(", ", parts.Select(x => $"\"{x}\""))));
            Ln();
            Ln("| " + Loc.T("canal") + " | " + Loc.T("nom") + " | " + Loc.T("rôle") + " | " + Loc.T("neutre") + " | " + Loc.T("valeurs") + " |");
            Ln("|---|---|---|---|---|");
            foreach (var c in type.Channels)
            {
                string caps = c.Capabilities.Length > 400 ? c.Capabilities[..400] + "…" : c.Capabilities;
                string role = c.Locked ? "**" + Loc.T("verrouillé") + "**"
                                       : c.Role + (c.Cell >= 0 ? $" ({Loc.T("cellule")} {c.Cell})" : "")
                                                + (c.Part.Length > 0 ? $" (part \"{c.Part}\")" : "");
                string forbid = c.Forbidden.Count > 0 && !c.Locked
                    ? " " + Loc.T("**Interdit :** {0}.", string.Join(", ", c.Forbidden.Select(x => $"{x.Lo}-{x.Hi}")))
                    : "";
                Ln($"| {c.Index + 1} | {c.Name} | {role} | {c.Neutral} | {caps.Replace("|", "/")}{forbid} |");
            }
            Ln();
        }

        Ln(Loc.T("## Règles"));
        Ln();
        Ln(Loc.T("- Couvre toute la durée du morceau, synchronisé sur les temps et les mesures ; change de tableau aux sections, souligne les accents (`AUDIO[\"hits\"]`). Commence et termine au noir (fondu d'une à deux secondes)."));
        Ln(Loc.T("- Ne touche jamais aux canaux **verrouillés** et n'écris jamais les plages **interdites** : ce sont des resets, des programmes automatiques ou des réglages de maintenance. Le module les remet au neutre et le signale ; DorviVex refera la vérification."));
        Ln(Loc.T("- Stroboscope : pas plus de 4 s d'affilée, moins de 10 % du morceau au total ; un clignotement fait au dimmer ne dépasse pas 8 éclats par seconde."));
        Ln(Loc.T("- Mouvements : une vraie lyre ne suit pas plus de 180° par seconde environ, sur chaque axe. `render()` limite donc chaque axe à cette vitesse, comme le ferait l'appareil : anticipe les grands déplacements, et fais-les faisceau éteint. Une lyre qui tourne toujours dans le même sens finit par atteindre sa butée et doit alors faire un tour complet en arrière : préfère des mouvements de va-et-vient. Le canal `pt_speed` reste à son neutre, la vitesse maximale."));
        Ln(Loc.T("- La vitesse réelle d'un stroboscope n'est connue que si sa table de valeurs l'indique ; sinon `strobe(id, rate)` va de lent (0,1) à rapide (1)."));
        Ln(Loc.T("- Un canal que tu ne règles pas reste à sa valeur neutre (obturateur ouvert, aucun effet, roue de couleurs sur le blanc) : l'intensité se règle par `dimmer()` et les couleurs par `rgb()`. Sur une roue de couleurs, `rgb()` prend la couleur pleine la plus proche ; les demi-couleurs (« Rouge / Jaune ») se choisissent par `set()` et la table."));
        Ln(Loc.T("- Sois inventif : figures de lyres (éventails, balayages, croisements, cercles, vagues décalées d'une lyre à l'autre), contrastes de couleurs, jeux de cellules."));
        Ln();

        Ln(Loc.T("## Format du fichier"));
        Ln();
        Ln(Loc.T("`.DmxStreaming` (DSX2), petit-boutiste : \"DSX2\", u16 version = 1, u16 drapeaux = 0, u32 durée d'une image en µs, u32 nombre d'images, u16 N canaux, N × (u8 univers, u16 adresse 1..512), u16 longueur + note UTF-8, puis chaque image : u8 type (1 = complète, 0 = différences), u16 M, M × (u16 index de canal, u8 valeur). Le module l'écrit pour toi : {0} images par seconde, une image complète par seconde.", o.Fps));
        Ln();

        Ln(Loc.T("## Module `dorvivex_stream.py`"));
        Ln();
        Ln("```python");
        sb.Append(PythonModule.Replace("__DATA__", DataJson(patch, rig, audio, o, roomW, roomD, roomH, xMax, stageW, stageD, stageH)));
        Ln("```");
        Ln();

        Ln($"{Loc.T("Exemple de script :")}");
        Ln();
        Ln("```python");
        Ln("import math, dorvivex_stream as ds");
        Ln();
        Ln("def frame(t, f):");
        Ln("    beat, phase = ds.beat_at(t)");
        Ln("    level = ds.energy_at(t)");
        Ln("    for k, fid in enumerate(ds.IDS):");
        Ln("        f.dimmer(fid, level * (1 - phase) ** 2)      # a pulse on every beat");
        Ln("        f.rgb(fid, 1, 0.2 + 0.8 * (k % 2), 0.1)");
        Ln("        if ds.FIXTURES[fid][\"mover\"]:");
        Ln("            x = ds.ROOM[\"stage\"][\"x0\"] + ds.ROOM[\"stage\"][\"width\"] * (0.5 + 0.4 * math.sin(t + k))");
        Ln("            f.aim(fid, x, ds.ROOM[\"stage\"][\"depth\"] / 2, ds.ROOM[\"stage\"][\"height\"])");
        Ln();
        Ln($"ds.render(frame, \"{o.Name}.DmxStreaming\", note=\"{o.ShowTitle.Replace("\"", "'")}\")");
        Ln("```");
        return sb.ToString();
    }

    // ---- les données en JSON, lues par le module ---------------------------------

    /// <summary>Les groupes du montage, du seul point de vue des quelques projecteurs que le module donne à l'IA.</summary>
    private static Dictionary<string, List<string>> GroupsOf(PatchRuntime patch, AiRig rig)
    {
        var ids = new HashSet<string>(rig.Fixtures.Select(f => f.Fx.Id), StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, List<string>>();
        foreach (var g in patch.Venue.Groups)
        {
            var inRig = g.Fixtures.Where(ids.Contains).ToList();
            if (inRig.Count > 0)
                result[g.Name] = inRig;
        }
        return result;
    }

    private static string DataJson(PatchRuntime patch, AiRig rig, AudioAnalysis a, Options o,
                                   double roomW, double roomD, double roomH,
                                   double stageX0, double stageW, double stageD, double stageH)
    {
        var types = new Dictionary<string, object>();
        foreach (var t in rig.Types)
        {
            var wheelChannel = t.Channels.FirstOrDefault(c => c.Wheel.Count > 0 && !c.Locked);
            types[t.Key] = new
            {
                definition = t.Definition,
                mode = t.Mode,
                mover = t.Mover,
                pan_deg = t.PanDeg,
                tilt_deg = t.TiltDeg,
                cells = t.Cells,
                channels = t.Channels.Select(c => new
                {
                    i = c.Index,
                    name = c.Name,
                    role = c.Role,
                    neutral = (int)c.Neutral,
                    locked = c.Locked,
                    forbidden = c.Forbidden.Select(f => new[] { f.Lo, f.Hi }).ToArray(),
                    strobe = c.StrobeRange is { } r ? new[] { r.Lo, r.Hi } : null,
                    fine_of = c.FineOf,
                    cell = c.Cell,
                    part = c.Part
                }).ToArray(),
                wheel = wheelChannel == null ? null : new
                {
                    channel = wheelChannel.Index,
                    slots = wheelChannel.Wheel.Select(w => new object[] { w.Value, (int)w.R, (int)w.G, (int)w.B, w.Name }).ToArray()
                }
            };
        }

        var fixtures = rig.Fixtures.Select(p =>
        {
            var f = p.Fx;
            var pos = f.Position is { Length: >= 3 } ? f.Position : [roomW / 2, 0.5, roomH - 0.5];
            patch.Definitions.TryGetValue(f.Definition, out var def);
            // le point où tombe le faisceau
            var aim = DorviVex.Core.Render.FixtureAim.BeamImpact(f, def, pos, 0.5, 0.5, false,
                roomW, roomD, roomH, stageX0, stageW, stageD, stageH);
            return new
            {
                id = f.Id,
                name = f.Name,
                type = p.Type.Key,
                universe = f.Universe,
                address = f.Address,
                pos = pos.Take(3).Select(Round).ToArray(),
                yaw = DorviVex.Core.Render.FixtureAim.YawOf(f),
                upright = f.Upright,
                mover = p.Type.Mover,
                aim_point = aim is { } ai ? new[] { Round(ai.X), Round(ai.Y), Round(ai.Z) } : null
            };
        }).ToArray();

        var data = new
        {
            fps = o.Fps,
            duration = Round(a.Duration),
            name = o.Name,
            room = new
            {
                width = roomW, depth = roomD, height = roomH,
                stage = new { x0 = stageX0, width = stageW, depth = stageD, height = stageH }
            },
            audio = new
            {
                file = a.File,
                duration = Round(a.Duration),
                music_end = a.MusicEnd,
                bpm = a.Bpm,
                beats = a.Beats,
                downbeats = a.Downbeats,
                sections = a.Sections.Select(s => new { start = s.Start, end = s.End, level = s.Level, register = s.Register }),
                hits = a.Hits,
                beat_energy = a.BeatEnergy
            },
            types,
            fixtures,
            groups = GroupsOf(patch, rig)
        };
        // Trois apostrophes de suite ouvriraient le bloc littéral du module.
        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        return json.Replace("'''", "' ' '");
    }

    private static string Dec(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);
    internal static double Round(double x) => Math.Round(x, 3);

    /// <summary>Le module Python embarqué dans le message (sans les données, voir <see cref="DataJson"/>).</summary>
    private const string PythonModule = """"
"""dorvivex_stream - writes a DorviVex DMX stream (.DmxStreaming) for ONE room
and ONE selection of fixtures. Generated by DorviVex: do not edit it; DorviVex
checks the file it produces.

    import dorvivex_stream as ds

    def frame(t, f):
        # t: time in seconds. f: a Frame where every fixture starts neutral
        # (black, shutter open, pan/tilt centred, no effect, no macro).
        f.dimmer("some-id", 1.0)
        f.rgb("some-id", 1, 0, 0)
        f.aim("some-id", 15, 5, 1)        # metres (see ROOM)

    ds.render(frame, "show.DmxStreaming")

Frame methods (values 0..1 unless stated):
    dimmer(id, x, part=None)        intensity (16 bit when the fixture has a fine channel)
    rgb(id, r, g, b, w=None, cell=None, part=None)
                                    colour; cell=None: every colour channel of the fixture
                                    (cells included), cell=k: cell k only, cell=-1: global only.
                                    A fixture with a colour wheel gets the nearest full-colour slot.
    color(id, role, x, cell=None, part=None)   one colour role: "white", "amber", "uv", "red"...
    part: some fixtures have separate parts sharing the same roles (a Bee Eye's
    "ring"): part=None = every part, part="" = the main one, part="ring" = the ring.
    aim(id, x, y, z=0)              point a moving head at a point, in metres; returns (pan, tilt).
                                    It remembers the pan it chose, so a sweep stays continuous
                                    (a head turning past 360 degrees has several solutions):
                                    call it only for heads you actually move.
FIXTURES[id]: pos (x, y, z in metres), yaw (mounting rotation, degrees), upright (standing
    on its base instead of hanging), mover, aim_point (where a fixed fixture's beam lands).
    pan_tilt(id, pan, tilt)         raw 0..1 (0.5/0.5 = straight down, pan 0.5 faces the audience)
    zoom(id, x), focus(id, x)
    strobe(id, rate, part=None)     0 = shutter open (no strobe), 0..1 = slow..fast strobe
    set(id, channel_name, value)    raw DMX value 0..255 on a channel, by its exact name
Helpers: ids(group_or_id), beat_at(t) -> (beat index, phase 0..1), bar_at(t),
section_at(t) -> section index, energy_at(t) -> 0..1, IDS, FIXTURES, GROUPS, TYPES, ROOM, AUDIO.
"""
import bisect
import json
import math
import struct

DATA = json.loads(r'''__DATA__''')

FPS = DATA["fps"]
DURATION = DATA["duration"]
ROOM = DATA["room"]
AUDIO = DATA["audio"]
TYPES = DATA["types"]
GROUPS = DATA["groups"]
FIXTURES = {f["id"]: f for f in DATA["fixtures"]}
IDS = [f["id"] for f in DATA["fixtures"]]
BEATS = AUDIO["beats"]
DOWNBEATS = AUDIO["downbeats"]

# ---- channel map -------------------------------------------------------------
CHANNELS = []          # (universe, address) of every channel, in file order
_BASE = {}             # fixture id -> index of its first channel
_neutral, _LOCKED, _FORBID = [], [], []
for _fid in IDS:
    _fx = FIXTURES[_fid]
    _BASE[_fid] = len(CHANNELS)
    for _c in TYPES[_fx["type"]]["channels"]:
        _k = len(CHANNELS)
        CHANNELS.append((_fx["universe"], _fx["address"] + _c["i"]))
        _neutral.append(_c["neutral"])
        if _c["locked"]:
            _LOCKED.append(_k)
        for _lo, _hi in _c["forbidden"]:
            _FORBID.append((_k, _lo, _hi))
N = len(CHANNELS)
NEUTRAL = bytes(_neutral)

# per type: role -> [(channel i, cell, part)], and coarse i -> fine i
_ROLES, _FINE, _BYNAME = {}, {}, {}
for _tk, _t in TYPES.items():
    roles, fine, byname = {}, {}, {}
    for _c in _t["channels"]:
        roles.setdefault(_c["role"], []).append((_c["i"], _c["cell"], _c["part"]))
        byname[_c["name"].lower()] = _c["i"]
        if _c["fine_of"] >= 0:
            fine[_c["fine_of"]] = _c["i"]
    _ROLES[_tk], _FINE[_tk], _BYNAME[_tk] = roles, fine, byname


def ids(group_or_id):
    """Fixture ids of a group name, or [id] for a fixture id."""
    if group_or_id in GROUPS:
        return list(GROUPS[group_or_id])
    if group_or_id in FIXTURES:
        return [group_or_id]
    raise KeyError(group_or_id)


# ---- music -------------------------------------------------------------------
def _grid_at(grid, t, period):
    i = bisect.bisect_right(grid, t) - 1
    if i < 0:
        return -1, 0.0
    nxt = grid[i + 1] if i + 1 < len(grid) else grid[i] + period
    return i, min(1.0, (t - grid[i]) / max(1e-6, nxt - grid[i]))


def beat_at(t):
    """(index of the current beat, phase 0..1 inside it); (-1, 0) before the first beat."""
    return _grid_at(BEATS, t, 60.0 / max(1.0, AUDIO["bpm"]))


def bar_at(t):
    """(index of the current bar, phase 0..1 inside it)."""
    return _grid_at(DOWNBEATS, t, 240.0 / max(1.0, AUDIO["bpm"]))


def section_at(t):
    for i, s in enumerate(AUDIO["sections"]):
        if s["start"] <= t < s["end"]:
            return i
    return len(AUDIO["sections"]) - 1


def energy_at(t):
    """Loudness of the current beat, 0..1."""
    i, _ = beat_at(t)
    e = AUDIO["beat_energy"]
    return int(e[max(0, min(len(e) - 1, i))]) / 9.0 if e else 0.5


# ---- aiming (same model as DorviVex) ------------------------------------------
_LAST_PAN = {}


def _aim(fx, t, tx, ty, tz):
    x, y, z = fx["pos"]
    dx, dy, dz = tx - x, ty - y, tz - z
    n = math.sqrt(dx * dx + dy * dy + dz * dz)
    if n < 1e-6:
        return 0.5, 0.5
    dx, dy, dz = dx / n, dy / n, dz / n
    if fx["yaw"]:
        a = math.radians(fx["yaw"])
        cy, sy = math.cos(a), math.sin(a)
        dx, dy = dx * cy + dy * sy, -dx * sy + dy * cy
    if fx["upright"]:
        dx, dz = -dx, -dz
    tau = math.acos(max(-1.0, min(1.0, -dz)))
    phi = math.atan2(-dx, dy)
    span = max(1.0, t["pan_deg"])
    pan = 0.5 + phi / math.radians(span)
    tilt = max(0.0, min(1.0, 0.5 + tau / math.radians(max(1.0, t["tilt_deg"]))))
    # a head turning more than 360 degrees reaches a direction several ways:
    # stay on the solution closest to where it already is (continuous sweeps)
    turn = 360.0 / span
    cur = _LAST_PAN.get(fx["id"])
    best, cost = max(0.0, min(1.0, pan)), 1e9
    for k in range(-2, 3):
        c = pan + k * turn
        if c < 0 or c > 1:
            continue
        margin = min(c, 1 - c)
        cst = abs(c - cur) if cur is not None else abs(c - 0.5) + (10 if margin < 0.04 else 0)
        if cst < cost:
            best, cost = c, cst
    _LAST_PAN[fx["id"]] = best
    return best, tilt


# ---- frame -------------------------------------------------------------------
def _clamp01(x):
    return 0.0 if x < 0 else 1.0 if x > 1 else float(x)


class Frame:
    def __init__(self):
        self.v = bytearray(NEUTRAL)

    def _put(self, fid, i, x):
        """Channel i of fixture fid to x in 0..1, on 16 bits when it has a fine byte."""
        tk = FIXTURES[fid]["type"]
        b = _BASE[fid]
        f = _FINE[tk].get(i)
        if f is None:
            self.v[b + i] = int(round(_clamp01(x) * 255))
        else:
            w = int(round(_clamp01(x) * 65535))
            self.v[b + i] = w >> 8
            self.v[b + f] = w & 255

    def _role(self, fid, role, x, cell=None, part=None):
        for i, c, p in _ROLES[FIXTURES[fid]["type"]].get(role, []):
            if (cell is None or c == cell) and (part is None or p == part):
                self._put(fid, i, x)

    def set(self, fid, name, value):
        i = _BYNAME[FIXTURES[fid]["type"]][name.lower()]
        self.v[_BASE[fid] + i] = max(0, min(255, int(value)))

    def dimmer(self, fid, x, part=None):
        self._role(fid, "dimmer", x, None, part)

    def color(self, fid, role, x, cell=None, part=None):
        self._role(fid, role, x, cell, part)

    def rgb(self, fid, r, g, b, w=None, cell=None, part=None):
        t = TYPES[FIXTURES[fid]["type"]]
        roles = _ROLES[FIXTURES[fid]["type"]]
        if "red" in roles:
            self._role(fid, "red", r, cell, part)
            self._role(fid, "green", g, cell, part)
            self._role(fid, "blue", b, cell, part)
            if w is not None:
                self._role(fid, "white", w, cell, part)
        elif t["wheel"]:
            best, dist = None, 1e9
            for val, R, G, B, _name in t["wheel"]["slots"]:
                d = (R - r * 255) ** 2 + (G - g * 255) ** 2 + (B - b * 255) ** 2
                if d < dist:
                    best, dist = val, d
            self.v[_BASE[fid] + t["wheel"]["channel"]] = best

    def pan_tilt(self, fid, pan, tilt):
        self._role(fid, "pan", pan)
        self._role(fid, "tilt", tilt)
        _LAST_PAN[fid] = _clamp01(pan)

    def aim(self, fid, x, y, z=0.0):
        fx = FIXTURES[fid]
        t = TYPES[fx["type"]]
        if not t["mover"]:
            return None
        pan, tilt = _aim(fx, t, x, y, z)
        self._role(fid, "pan", pan)
        self._role(fid, "tilt", tilt)
        return pan, tilt

    def zoom(self, fid, x):
        self._role(fid, "zoom", x)

    def focus(self, fid, x):
        self._role(fid, "focus", x)

    def strobe(self, fid, rate, part=None):
        for c in TYPES[FIXTURES[fid]["type"]]["channels"]:
            if c["role"] != "shutter" or c["locked"] or (part is not None and c["part"] != part):
                continue
            k = _BASE[fid] + c["i"]
            if rate <= 0 or not c["strobe"]:
                self.v[k] = c["neutral"]
            else:
                lo, hi = c["strobe"]
                self.v[k] = int(round(lo + _clamp01(rate) * (hi - lo)))


# ---- writer ------------------------------------------------------------------
# pan/tilt channels of every moving head: (coarse index, fine index or None, degrees of travel)
_AXES = []
for _fid in IDS:
    _t = TYPES[FIXTURES[_fid]["type"]]
    if not _t["mover"]:
        continue
    for _role_name, _deg in (("pan", _t["pan_deg"]), ("tilt", _t["tilt_deg"])):
        for _i, _cell, _part in _ROLES[FIXTURES[_fid]["type"]].get(_role_name, []):
            _f = _FINE[FIXTURES[_fid]["type"]].get(_i)
            _AXES.append((_BASE[_fid] + _i, None if _f is None else _BASE[_fid] + _f, max(1.0, _deg)))


def _limit_speed(v, prev, max_deg_per_s):
    """Moves every pan/tilt axis at most max_deg_per_s degrees per second, as the motor would."""
    for k, f, deg in _AXES:
        if f is None:
            # 8-bit axis: step in its own units
            cur, scale = v[k], 255
        else:
            cur, scale = v[k] * 256 + v[f], 65535
        if k in prev:
            step = max(1, int(scale * max_deg_per_s / deg / FPS))
            p = prev[k]
            cur = min(p + step, max(p - step, cur))
            if f is None:
                v[k] = cur
            else:
                v[k], v[f] = cur >> 8, cur & 255
        prev[k] = cur


def render(frame_fn, path, note="", max_deg_per_s=180):
    """Calls frame_fn(t, frame) for every image of the song and writes the file.
    Moving heads follow at most max_deg_per_s on each axis (None = no limit)."""
    count = int(round(DURATION * FPS))
    key = max(1, FPS)
    fixed = {}
    last = None
    axes = {}
    with open(path, "wb") as fp:
        fp.write(b"DSX2")
        fp.write(struct.pack("<HHII", 1, 0, int(round(1e6 / FPS)), 0))
        fp.write(struct.pack("<H", N))
        for u, a in CHANNELS:
            fp.write(struct.pack("<BH", u, a))
        nb = (note or "").encode("utf-8")[:65535]
        fp.write(struct.pack("<H", len(nb)))
        fp.write(nb)
        for i in range(count):
            f = Frame()
            frame_fn(i / FPS, f)
            v = f.v
            if len(v) != N:
                raise ValueError("frame length changed")
            if max_deg_per_s:
                _limit_speed(v, axes, max_deg_per_s)
            for k in _LOCKED:
                if v[k] != NEUTRAL[k]:
                    fixed[k] = fixed.get(k, 0) + 1
                    v[k] = NEUTRAL[k]
            for k, lo, hi in _FORBID:
                # a range may cover the neutral value itself ("0-255 Reset"):
                # the neutral value is what the fixture gets anyway
                if lo <= v[k] <= hi and v[k] != NEUTRAL[k]:
                    fixed[k] = fixed.get(k, 0) + 1
                    v[k] = NEUTRAL[k]
            if last is None or i % key == 0:
                fp.write(struct.pack("<BH", 1, N))
                fp.write(b"".join(struct.pack("<HB", k, v[k]) for k in range(N)))
            else:
                ch = [k for k in range(N) if v[k] != last[k]]
                fp.write(struct.pack("<BH", 0, len(ch)))
                fp.write(b"".join(struct.pack("<HB", k, v[k]) for k in ch))
            last = bytes(v)
        fp.seek(12)
        fp.write(struct.pack("<I", count))
    size = 0
    with open(path, "rb") as fp:
        fp.seek(0, 2)
        size = fp.tell()
    print("%s: %d images, %.2f s at %d fps, %d fixtures, %d channels, %.1f KB"
          % (path, count, count / FPS, FPS, len(IDS), N, size / 1024.0))
    if fixed:
        print("corrected (locked or forbidden values): %d channels, %d values"
              % (len(fixed), sum(fixed.values())))
    return path

"""";
}
