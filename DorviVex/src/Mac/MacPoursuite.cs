/*
 * Serves a local web page where tablets aim motorised fixtures on a room plan, and turns each
 * active tablet's touch point, intensity and zoom into DMX values laid over the running show.
 * Network callbacks arrive in OnMessage, which stores the tablet's u, v, dim and zoom in a
 * TabletCtl under Gate and posts a recompute to the UI thread. AddOverlay then snapshots the
 * active tablets, maps u, v onto the room floor or its unfolded walls, and gets pan and tilt from
 * calibration or from geometry. It renders them and copies only the written channels into the
 * caller's mask and values, while lastPan keeps each fixture's last pan so the next aim starts
 * from that heading. Switching a tablet on, or adding a fixture to it, goes the other way: the
 * fixture's current DMX pan and tilt become a cursor position sent back to that tablet.
 */
using System.Text.Json;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

/// <summary>
/// Tablettes Poursuite : pilotage des projecteurs motorisés depuis des tablettes.
/// Lance le serveur web local, reçoit la visée au doigt sur le plan de salle et
/// produit un calque manuel appliqué à la sortie DMX.
/// </summary>
public sealed class MacPoursuite : IDisposable
{
    /// <summary>
    /// Fixed listening port, used both to start the server and to build Url.
    /// </summary>
    public const int Port = 8090;
    /// <summary>
    /// Every use checks the result for null and then does nothing, so the class stays inert while
    /// no show session is available.
    /// </summary>
    private readonly Func<ShowSession?> session;
    /// <summary>
    /// Null whenever the server is not running, including after a failed Start or after Dispose.
    /// </summary>
    private PoursuiteServer? server;
    /// <summary>
    /// Always raised on the UI thread, because Start posts the server's notification through the
    /// Avalonia dispatcher.
    /// </summary>
    public event Action? ClientsChanged;

    /// <summary>
    /// Verrou de l'état des tablettes (<see cref="Tablets"/>, dernier pan commandé),
    /// partagé entre les callbacks réseau et le thread UI.
    /// </summary>
    public readonly object Gate = new();

    /// <summary>
    /// Keyed by the tablet's IP address, compared case-insensitively; any IP that sends a message
    /// or is touched by the UI gets an entry through Ctl.
    /// </summary>
    public readonly Dictionary<string, TabletCtl> Tablets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last pan written for each fixture id, used as the starting heading for the next geometric
    /// aim; entries are dropped when a tablet holding that fixture is switched off.
    /// </summary>
    private readonly Dictionary<string, double> lastPan = new(StringComparer.OrdinalIgnoreCase);

    public MacPoursuite(Func<ShowSession?> session) => this.session = session;

    /// <summary>
    /// True from a successful Start until Dispose; a failed Start leaves it false.
    /// </summary>
    public bool Running => server != null;

    /// <summary>URL de la page tablette.</summary>
    public static string Url =>
        $"http://{PoursuiteServer.LocalIp()}:{Port}";

    /// <summary>
    /// Returns an empty list rather than null when the server is not running.
    /// </summary>
    public IReadOnlyList<PoursuiteServer.TabletInfo> Connected()
        => server?.ConnectedTablets()
           ?? new List<PoursuiteServer.TabletInfo>();

    /// <summary>
    /// Returns null on success or when already running, otherwise the exception message, so the
    /// caller can show the error.
    /// </summary>
    public string? Start()
    {
        // A second call does not restart the server or attach another ClientsChanged handler.
        if (server != null) return null;     // déjà lancé
        try
        {
            // The page is passed as a delegate, so each call to it rebuilds the HTML from the
            // current room.
            server = new PoursuiteServer(OnMessage, PageHtml);
            // The handler is attached before Start so connections made right away are also
            // reported.
            server.ClientsChanged += () => Avalonia.Threading.Dispatcher.UIThread.Post(
                () => ClientsChanged?.Invoke());
            // On any failure here the field is reset, so Running stays false and Start can be
            // tried again.
            server.Start(Port);
            return null;
        }
        catch (Exception e)
        {
            server = null;
            return e.Message;
        }
    }

    /// <summary>Message texte envoyé à toutes les tablettes connectées ("msg").</summary>
    public void Broadcast(string text)
        => server?.Broadcast(JsonSerializer.Serialize(new { t = "msg", text }));

    /// <summary>
    /// Exceptions from stopping are swallowed, and the field is cleared so Start can create a fresh
    /// server later.
    /// </summary>
    public void Dispose()
    {
        try { server?.Stop(); } catch { }
        server = null;
    }

    /// <summary>
    /// Projecteurs mobiles : pan possible et canal PositionPan dans le mode.
    /// </summary>
    public List<PatchedFixture> AimableLyres()
    {
        // Applies the same filter as AddOverlay, so only fixtures listed here can actually be
        // moved by a tablet; keep the two in step.
        var list = new List<PatchedFixture>();
        // No session yields an empty list.
        var rt = session()?.Patch;
        if (rt == null) return list;
        foreach (var f in rt.Venue.Fixtures)
        {
            rt.Definitions.TryGetValue(f.Definition, out var def);
            if (def == null || def.PanMaxDeg <= 0) continue;       // pas de pan
            // A fixture whose mode is unknown or has no channel with the PositionPan preset is
            // left out even if its definition can pan.
            if (rt.ModeOf(f) is { } m && m.IndexByPreset("PositionPan") >= 0)
                list.Add(f);                                        // grâce au preset du mode
        }
        return list;
    }

    /// <summary>Contrôle d'une tablette (créé à la demande sous <see cref="Gate"/>).</summary>
    public TabletCtl Ctl(string ip)
    {
        // Creation and lookup happen under Gate because network callbacks and the UI both call
        // this.
        lock (Gate)
        {
            if (!Tablets.TryGetValue(ip, out var c)) Tablets[ip] = c = new TabletCtl();
            return c;
        }
    }

    /// <summary>
    /// Tablette — ON / OFF. Appelée par l'UI.
    /// </summary>
    public void SetActive(string ip, bool on)
    {
        // The sync runs before Active is set and outside the lock, so the cursor is moved to where
        // the fixture already points and switching on does not make it jump to an old touch point.
        var c = Ctl(ip);
        if (on) SyncTabletToLyre(ip, c);     // la tablette reprend la position actuelle
        lock (Gate)
        {
            c.Active = on;
            // Forgetting the stored pan makes the next activation start its heading from the live
            // DMX output again.
            if (!on) foreach (var id in c.Lyres) lastPan.Remove(id);   // reprise à froid
        }
        AppLog.Info("poursuite", on
            ? Loc.T("Tablette {0} : contrôle ACTIVÉ.", ip)
            : Loc.T("Tablette {0} : contrôle désactivé.", ip));
        // Runs in both cases so the overlay drops or picks up this tablet at once.
        session()?.PushManualOverlay();
    }

    /// <summary>Touche d'un projecteur de la liste, dans l'état courant de la tablette :
    /// contrôle actif → la tablette reprend la position de ce projecteur.</summary>
    public void SetLyre(string ip, string id, bool on)
    {
        // Adding or removing the same id twice is harmless, since Lyres is a set.
        var c = Ctl(ip);
        bool active;
        lock (Gate)
        {
            if (on) c.Lyres.Add(id);
            else c.Lyres.Remove(id);
            // Active is read under the lock and the sync runs after release, because
            // SyncTabletToLyre takes Gate itself and sends a network message.
            active = c.Active;
        }
        // The sync uses the set's first element, which is not necessarily the id just added.
        if (on && active) SyncTabletToLyre(ip, c);           // projecteur ajouté
        session()?.PushManualOverlay();
    }

    /// <summary>
    /// Called from network callbacks with the sender's IP and raw text; any parse or type error is
    /// swallowed, so a bad message changes nothing.
    /// </summary>
    void OnMessage(string ip, string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing "t" becomes an empty string, which falls through to the return below.
            string t = root.TryGetProperty("t", out var tp) ? tp.GetString() ?? "" : "";
            var c = Ctl(ip);
            lock (Gate)
            {
                if (t == "aim")
                {
                    // Aim values are stored without clamping; the page already clamps them to 0..1
                    // before sending.
                    if (root.TryGetProperty("u", out var u)) c.U = u.GetDouble();
                    if (root.TryGetProperty("v", out var v)) c.V = v.GetDouble();
                }
                else if (t == "dim" && root.TryGetProperty("v", out var d))
                    c.Dim = Math.Clamp(d.GetDouble(), 0, 1);
                else if (t == "zoom" && root.TryGetProperty("v", out var z))
                    c.Zoom = Math.Clamp(z.GetDouble(), 0, 1);
                else return;
                // Reached only for aim, dim or zoom messages; any other type returns inside the
                // lock without touching state or posting a recompute.
                c.LastAimMs = Environment.TickCount64;
            }
            // L'overlay se calcule sur le thread UI.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => session()?.PushManualOverlay());
        }
        catch { /* JSON invalide : ignoré */ }
    }

    /// <summary>Calque manuel pour le compositeur OLA : chaque projecteur d'une tablette
    /// active est orienté vers le point visé, avec l'intensité et le zoom de la tablette.
    /// Renvoie vrai dès qu'au moins un canal est écrit ; les canaux non écrits retombent
    /// sur la scène.
    /// </summary>
    public bool AddOverlay(byte[][] mask, byte[][] vals)
    {
        // Returns false, meaning nothing written, when there is no session, no active tablet with
        // fixtures, or no fixture that can be aimed.
        var s = session();
        if (s == null) return false;
        var p = s.Patch;

        // Snapshot des tablettes actives sous verrou — les callbacks modifient
        // <see cref="Tablets"/> pendant le tick.
        var snap = new List<(List<string> lyres, double u, double v, double dim, double zoom)>();
        // The lyre set is copied with ToList so later enumeration cannot collide with SetLyre
        // changing it.
        lock (Gate)
        {
            foreach (var c in Tablets.Values)
                if (c.Active && c.Lyres.Count > 0)
                    snap.Add((c.Lyres.ToList(), c.U, c.V, c.Dim, c.Zoom));
        }
        if (snap.Count == 0) return false;

        // A fresh scene holds only the tablet-driven groups; meta remembers each fixture's zoom
        // and mode for the pass after rendering.
        var room = Room.Of(p.Venue);
        var sc = new SceneState();
        var meta = new Dictionary<string, (double zoom, QlcMode mode)>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var (lyres, u, v, dim, zoom) in snap)
        {
            foreach (var id in lyres)
            {
                // Fixture ids are matched case-insensitively, and ids no longer in the venue are
                // skipped.
                var f = p.Venue.Fixtures.FirstOrDefault(
                    x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                if (f == null) continue;
                p.Definitions.TryGetValue(f.Definition, out var def);
                if (def == null || def.PanMaxDeg <= 0) continue;       // pas de pan
                if (p.ModeOf(f) is not { } mode || mode.IndexByPreset("PositionPan") < 0)
                    continue;

                // The plan has a margin of room height on each side, so u, v span W+2H by D+2H.
                // Example: W=12, H=6, u=0.5 gives x2 = -6 + 0.5*24 = 6, the middle; u=0.1 gives
                // -3.6, which falls in the left wall margin.
                double m = room.H;
                double x2 = -m + u * (room.W + 2 * m);
                double y2 = -m + v * (room.D + 2 * m);

                double pan, tilt;
                // Sol de la salle visé et lyre calibrée : calibration ; sinon géométrie.
                if (room.SurfaceAt(x2, y2) == 0 && f.Calibration is { Ok: true } cal)
                {
                    // Calibration works in stage-relative coordinates, 0..1 across the stage,
                    // which go past that range off the stage. Example: StageX0=0, StageW=12,
                    // StageD=4.5, x2=6, y2=9 gives su=0.5 and sv=2. A zero-sized stage falls back
                    // to 0.5.
                    double su = room.StageW > 1e-6 ? (x2 - room.StageX0) / room.StageW : 0.5;
                    double sv = room.StageD > 1e-6 ? y2 / room.StageD : 0.5;
                    (pan, tilt) = LyreAim.FromCalibration(cal, su, sv);
                }
                else
                {
                    // Geometric aiming needs an x, y, z position; fixtures without one are skipped
                    // for this tablet.
                    if (!(f.Position is { Length: >= 3 } fp)) continue;
                    // On the floor the target height is the stage height when on the stage, else
                    // 0; in a wall margin the distance into the margin becomes height up that
                    // wall, capped at room height.
                    var (tx, ty, tz) = room.Point(x2, y2);

                    // Cap de départ : dernier pan commandé, sinon la position DMX actuelle.
                    double curPan;
                    // The start heading is the last pan written, or failing that the live output,
                    // so AimAt starts from where the fixture already is.
                    if (!lastPan.TryGetValue(f.Id, out curPan))
                        curPan = CurrentPan(s, f, mode, "PositionPan");

                    (pan, tilt) = LyreAim.AimAt(fp, tx, ty, def.PanMaxDeg, def.TiltMaxDeg,
                                                tz, curPan, f.Upright, YawOf(f));
                }
                // Stored for both branches, so a later geometric aim continues from a calibrated
                // one.
                lastPan[f.Id] = pan;
                // Each fixture becomes its own group named by its id, carrying the tablet's
                // intensity.
                var gs = new GroupState { Group = f.Id, Pan = pan, Tilt = tilt, Dimmer = dim };
                AddHeadDefaults(gs, f, mode); // SceneRenderer n'applique que les canaux nommés
                sc.Groups.Add(gs);
                // If two active tablets hold the same fixture, the zoom of the one enumerated last
                // is kept.
                meta[f.Id] = (zoom, mode);
            }
        }
        if (sc.Groups.Count == 0) return false;

        // Rendu dans des tableaux scratch, puis seuls les canaux touchés (et le zoom)
        // passent dans le calque — le reste reste sur la scène.
        int n = p.UniverseCount;
        // The scratch output and the set marks are separate from the caller's arrays, so the whole
        // scene render never touches channels the tablets do not drive.
        var scratch = new byte[n][]; var set = new byte[n][];
        for (int i = 0; i < n; i++) { scratch[i] = new byte[512]; set[i] = new byte[512]; }
        SceneRenderer.Render(p, sc, scratch, null, set);
        // Zoom is written straight to the fixture's channel after rendering, with the same set
        // mark so it joins the overlay.
        foreach (var (id, (zoom, mode)) in meta)
        {
            var f = p.Venue.Fixtures.FirstOrDefault(
                x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // Fixtures patched on a universe outside the rendered range are skipped.
            if (f == null || f.Universe < 0 || f.Universe >= n) continue;
            var (zi, _, zInv) = ZonePlanner.FindZoomChannel(mode);
            // A mode without a zoom channel simply gets no zoom value.
            if (zi < 0) continue;
            double zv = Math.Clamp(zoom, 0, 1);
            // Addresses are 1-based, hence the -1. Example: address 17 and zoom channel index 3
            // give byte index 19.
            int a = f.Address - 1 + zi;
            if (a < 0 || a >= 512) continue;
            // An inverted channel writes 1 - zoom. Example: zoom 0.5 gives 127.5, which Math.Round
            // sends to 128, the even neighbour; zoom 0.2 inverted gives 0.8*255 = 204.
            scratch[f.Universe][a] = (byte)Math.Round((zInv ? 1 - zv : zv) * 255);
            set[f.Universe][a] = 1;
        }

        // Only cells marked in set are copied and masked; cells left unmarked keep whatever the
        // scene put there, and universes past mask.Length are ignored.
        bool any = false;
        for (int u2 = 0; u2 < n && u2 < mask.Length; u2++)
            for (int a = 0; a < 512; a++)
                if (set[u2][a] != 0)
                {
                    mask[u2][a] = 1;
                    vals[u2][a] = scratch[u2][a];
                    any = true;
                }
        return any;
    }

    // ——— cinématique des projecteurs réels ———

    /// <summary>Rotation Z du projecteur (PatchedFixture.Rotation), 0 si non renseignée.</summary>
    private static double YawOf(PatchedFixture f)
        => f.Rotation is { Length: >= 3 } r ? r[2] : 0;

    /// <summary>Canaux par défaut de GroupState dans le mode de la lyre : obturateur
    /// ouvert et vitesse pan/tilt maximale, sans écraser les canaux déjà posés.</summary>
    private static void AddHeadDefaults(GroupState gs, PatchedFixture fx, QlcMode mode)
    {
        (gs.Channels ??= new()).TryAdd("Shutter", 255);
        // Shutter is set open first; the speed channels then get the value meaning fastest for
        // their direction, 255 for slow-to-fast and 0 for fast-to-slow. TryAdd keeps any value
        // already set.
        foreach (var mc in mode.Channels)
        {
            var c = mc.Channel;
            if (c.Preset.Equals("SpeedPanTiltSlowFast", StringComparison.OrdinalIgnoreCase))
                gs.Channels.TryAdd(c.Name, 255);
            else if (c.Preset.Equals("SpeedPanTiltFastSlow", StringComparison.OrdinalIgnoreCase))
                gs.Channels.TryAdd(c.Name, 0);
        }
    }

    /// <summary>Position pan/tilt courante (0..1) lue sur la sortie, canal du preset
    /// et son canal fin s'il existe dans le mode.</summary>
    private static double CurrentPan(ShowSession s, PatchedFixture fx, QlcMode mode, string preset)
    {
        // A mode without the preset reports the middle, 0.5.
        int ci = mode.IndexByPreset(preset);
        if (ci < 0) return 0.5;
        // The fine channel is the one whose FineFor points at the coarse index; without it the low
        // byte counts as 0.
        int fc = -1;
        for (int i = 0; i < mode.Channels.Count; i++)
            if (mode.Channels[i].FineFor == ci) { fc = i; break; }
        int baseAddr = fx.Address - 1;
        // Coarse and fine bytes form a 16-bit value divided by 65535. Example: coarse 128 and no
        // fine gives 32768/65535, about 0.5. The same method also reads tilt when given the
        // PositionTilt preset.
        int msb = s.Engine.Peek(fx.Universe, baseAddr + ci) << 8;
        int lsb = fc < 0 ? 0 : s.Engine.Peek(fx.Universe, baseAddr + fc);
        return (msb | lsb) / 65535.0;
    }

    // ——— monture ———

    /// <summary>Reprise d'une tablette : le curseur est placé à la position actuelle
    /// du premier projecteur sélectionné, calculée depuis son pan/tilt DMX.
    /// Recalcul géométrique seul, aucun paquet DMX.</summary>
    void SyncTabletToLyre(string ip, TabletCtl ctl)
    {
        // Every exit before the send leaves the tablet's cursor unchanged.
        var s = session();
        if (s == null) return;

        string? id;
        // Only the first fixture in the tablet's set decides the cursor position.
        lock (Gate) id = ctl.Lyres.FirstOrDefault();
        var f = id == null ? null : s.Patch.Venue.Fixtures.FirstOrDefault(
            x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        var mode = f == null ? null : s.Patch.ModeOf(f);
        if (f == null || mode == null) return;

        // Uses the same margin layout as AddOverlay, so the u, v sent back land where a touch
        // would aim this fixture.
        var room = Room.Of(s.Patch.Venue);
        double m = room.H;
        double tw = room.W + 2 * m, td = room.D + 2 * m;
        double pan = CurrentPan(s, f, mode, "PositionPan");
        double tilt = CurrentPan(s, f, mode, "PositionTilt");
        // Lyre calibrée : position déduite de la calibration.
        if (f.Calibration is { Ok: true } cal
            && LyreAim.CalibrationToUv(cal, pan, tilt, out double su, out double sv))
        {
            // Inverse of the stage mapping in AddOverlay. Example: StageX0=0, StageW=12, m=6,
            // tw=24, su=0.5 gives (0+6+6)/24 = 0.5. Results are clamped to the plan.
            double ufx = Math.Clamp((room.StageX0 + su * room.StageW + m) / tw, 0, 1);
            double vfx = Math.Clamp((sv * room.StageD + m) / td, 0, 1);
            lock (Gate) { ctl.U = ufx; ctl.V = vfx; }

            // Sent only to this tablet; the page moves its dot to this point.
            server?.SendTo(ip, JsonSerializer.Serialize(new { t = "pos", u = ufx, v = vfx }));
            return;
        }

        // Without a calibration, or if the inverse fails, the beam is traced from the fixture's
        // position instead.
        s.Patch.Definitions.TryGetValue(f.Definition, out var def);
        if (def == null || !(f.Position is { Length: >= 3 } fp)) return;
        var (dirX, dirY, dirZ) = LyreAim.Direction(
            pan, tilt, def.PanMaxDeg, def.TiltMaxDeg, f.Upright, YawOf(f));
        // A beam level or pointing up never meets the floor, so the cursor is left alone.
        if (dirZ >= -1e-6) return;                               // ne vise pas vers le bas

        // Intersects the beam with the z=0 plane. Example: fixture at height 8 with dirZ=-0.5
        // gives t=16, the hit point being position plus 16 times the direction.
        double t = -fp[2] / dirZ;
        double u = Math.Clamp((fp[0] + dirX * t + m) / tw, 0, 1);
        double v = Math.Clamp((fp[1] + dirY * t + m) / td, 0, 1);
        lock (Gate) { ctl.U = u; ctl.V = v; }

        server?.SendTo(ip, JsonSerializer.Serialize(new { t = "pos", u, v }));
    }

    /// <summary>Page servie par le serveur : plan de scène + curseur draggable + curseurs
    /// intensité/zoom. Connexion sur <c>ws://host:port/ws</c>, reconnexion automatique
    /// côté tablette.</summary>
    private string PageHtml()
    {
        // Plan de la salle vu de dessus, bordé d'une marge de hauteur H de chaque côté
        // pour les murs.
        Room room;
        var cs = session();
        // Without a session the plan uses a 12 by 18 room, 6 high, with a 12 by 4.5 stage at x=0
        // and 0.6 high, the same defaults Room.Of uses.
        room = cs != null ? Room.Of(cs.Patch.Venue) : new Room(12, 18, 6, 0, 12, 4.5, 0.6);
        double h = room.H;
        // Example with those defaults: TW=24 and TD=30, so the aspect is 0.8; the floor sits at
        // left 25%, top 20%, width 50%, height 60%, and the stage at left 25%, top 20%, width 50%,
        // height 15%.
        double TW = room.W + 2 * h, TD = room.D + 2 * h;
        double aspect = TD > 0 ? TW / TD : 1.5;
        // Invariant culture keeps a decimal point in the CSS and script; a French culture would
        // write a comma there.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string P(double v) => v.ToString("0.##", inv);
        string floor = $"left:{P(100 * h / TW)}%;top:{P(100 * h / TD)}%;"
                     + $"width:{P(100 * room.W / TW)}%;height:{P(100 * room.D / TD)}%";
        string stage = $"left:{P(100 * (h + room.StageX0) / TW)}%;top:{P(100 * h / TD)}%;"
                     + $"width:{P(100 * room.StageW / TW)}%;height:{P(100 * room.StageD / TD)}%";
        return PageTemplate.Replace("__ASPECT__", aspect.ToString("0.###", inv))
                 .Replace("__FLOOR__", floor).Replace("__STAGE__", stage);
    }

    /// <summary>
    /// The page reports u, v as fractions of the whole plan, margins included, which matches the
    /// mapping in AddOverlay; the stage is drawn at the top, by the back wall. Sliders run 0..100
    /// and are sent divided by 100, their starting 100 and 50 matching TabletCtl's defaults, and
    /// nothing is sent until they move. Messages go out only while the socket is open, it
    /// reconnects after one second, and incoming "msg" and "pos" update the banner and the dot.
    /// </summary>
    private const string PageTemplate = """
<!doctype html><html lang=fr><head><meta charset=utf-8>
<meta name=viewport content="width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no">
<title>Poursuite</title><style>
*{box-sizing:border-box;-webkit-user-select:none;user-select:none;-webkit-touch-callout:none}
html,body{margin:0;height:100%;background:#111;color:#eee;font-family:system-ui,sans-serif;overflow:hidden}
#wrap{display:flex;height:100%}
#stagewrap{flex:1;display:flex;align-items:center;justify-content:center;padding:10px}
#stage{position:relative;background:#12151d;border:2px solid #3a4a66;border-radius:6px;touch-action:none;overflow:hidden}
#floor{position:absolute;background:#232a3a;border:1px solid #3a4a66;border-radius:3px;pointer-events:none}
#stagezone{position:absolute;background:#2b3550;border:1px solid #5a6a90;border-radius:3px;pointer-events:none;
 display:flex;align-items:flex-start;justify-content:center;color:#9ab;font-size:11px;padding-top:2px}
.wl{position:absolute;color:#54606f;font-size:10px;pointer-events:none;white-space:nowrap}
#dot{position:absolute;width:54px;height:54px;margin:-27px 0 0 -27px;border-radius:50%;z-index:5;
 background:radial-gradient(circle,#ffe08a,#e0a020);border:2px solid #fff;box-shadow:0 0 18px #ffcf6b;pointer-events:none}
#side{width:150px;display:flex;flex-direction:row;align-items:stretch;padding:10px 6px;gap:6px}
.scol{flex:1;display:flex;flex-direction:column;align-items:center;min-height:0}
.scol input{writing-mode:vertical-lr;direction:rtl;width:100%;flex:1;accent-color:#ffcf6b}
.lbl{font-size:12px;color:#9aa;margin-bottom:4px}
#msg{position:absolute;top:0;left:0;right:0;padding:8px;background:#0009;text-align:center;font-size:18px;min-height:0;transition:.2s}
#st{position:absolute;bottom:4px;left:8px;font-size:11px;color:#7a8}
</style></head><body>
<div id=wrap>
 <div id=stagewrap><div id=stage>
   <div id=floor style="__FLOOR__"></div>
   <div id=stagezone style="__STAGE__">scène</div>
   <div class=wl style="top:2px;left:50%;transform:translateX(-50%)">mur du fond</div>
   <div class=wl style="bottom:2px;left:50%;transform:translateX(-50%)">mur avant</div>
   <div class=wl style="left:2px;top:50%;transform:translateY(-50%)">jardin</div>
   <div class=wl style="right:2px;top:50%;transform:translateY(-50%)">cour</div>
   <div id=dot></div><div id=msg></div>
 </div></div>
 <div id=side>
  <div class=scol><div class=lbl>Int.</div><input id=dim type=range min=0 max=100 value=100></div>
  <div class=scol><div class=lbl>Zoom</div><input id=zoom type=range min=0 max=100 value=50></div>
 </div>
</div>
<div id=st>—</div>
<script>
const ASPECT=__ASPECT__;
const stage=document.getElementById('stage'),dot=document.getElementById('dot'),
 msg=document.getElementById('msg'),dim=document.getElementById('dim'),
 zoom=document.getElementById('zoom'),st=document.getElementById('st');
function layout(){const w=stage.parentElement,aw=w.clientWidth-20,ah=w.clientHeight-20;
 let sw=aw,sh=aw/ASPECT; if(sh>ah){sh=ah;sw=ah*ASPECT;}
 stage.style.width=sw+'px';stage.style.height=sh+'px';place(lastU,lastV);}
let lastU=.5,lastV=.5;
function place(u,v){dot.style.left=(u*stage.clientWidth)+'px';dot.style.top=(v*stage.clientHeight)+'px';}
let ws,open=false;
function connect(){ws=new WebSocket((location.protocol==='https:'?'wss':'ws')+'://'+location.host+'/ws');
 ws.onopen=()=>{open=true;st.textContent='connecté';};
 ws.onclose=()=>{open=false;st.textContent='déconnecté — reconnexion…';setTimeout(connect,1000);};
 ws.onmessage=e=>{try{const m=JSON.parse(e.data);
  if(m.t==='msg'){msg.textContent=m.text||'';}
  else if(m.t==='pos'){lastU=m.u;lastV=m.v;place(lastU,lastV);
   st.textContent='position lyre : u='+(+m.u).toFixed(2)+' v='+(+m.v).toFixed(2);}
 }catch(_){}}}
connect();
function send(o){if(open){ws.send(JSON.stringify(o));return true;}return false;}
function aim(ev){const t=ev.touches?ev.touches[0]:ev;const r=stage.getBoundingClientRect();
 let u=(t.clientX-r.left)/r.width,v=(t.clientY-r.top)/r.height;
 u=Math.max(0,Math.min(1,u));v=Math.max(0,Math.min(1,v));lastU=u;lastV=v;place(u,v);
 const ok=send({t:'aim',u,v});
 st.textContent=(open?'connecté':'déconnecté')+' — u='+u.toFixed(2)+' v='+v.toFixed(2)+(ok?'':' (non envoyé)');}
let dragging=false;
stage.addEventListener('pointerdown',e=>{dragging=true;try{stage.setPointerCapture(e.pointerId);}catch(_){}aim(e);e.preventDefault();});
stage.addEventListener('pointermove',e=>{if(dragging){aim(e);e.preventDefault();}});
stage.addEventListener('pointerup',e=>{dragging=false;});
stage.addEventListener('pointercancel',e=>{dragging=false;});
dim.addEventListener('input',()=>send({t:'dim',v:dim.value/100}));
zoom.addEventListener('input',()=>send({t:'zoom',v:zoom.value/100}));
window.addEventListener('resize',layout);layout();
</script></body></html>
""";

    /// <summary>État d'une tablette. <see cref="LastAimMs"/> : instant du dernier
    /// message de visée, d'intensité ou de zoom.</summary>
    public sealed class TabletCtl
    {
        /// <summary>
        /// Read by AddOverlay only while true; the UI switches it through SetActive.
        /// </summary>
        public bool Active;
        /// <summary>
        /// Milliseconds from Environment.TickCount64, set by OnMessage for aim, dim and zoom
        /// messages.
        /// </summary>
        public long LastAimMs;
        /// <summary>
        /// Fixture ids compared case-insensitively, like those in the venue lookups.
        /// </summary>
        public readonly HashSet<string> Lyres = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Defaults to the centre of the plan, the same point the page shows before any touch.
        /// </summary>
        public double U = 0.5, V = 0.5;
        /// <summary>
        /// Defaults match the page's sliders at 100 and 50 before they are moved.
        /// </summary>
        public double Dim = 1;
        public double Zoom = 0.5;
    }

    /// <summary>
    /// Dimensions de la salle et du plateau.
    /// </summary>
    private sealed record Room(double W, double D, double H, double StageX0, double StageW, double StageD,
        double StageH)
    {
        /// <summary>
        /// Missing room sizes default to 12 wide, 18 deep and 6 high; stage depth defaults to 4.5
        /// unless positive, and stage height to 0.6 only when negative, so 0 is kept.
        /// </summary>
        public static Room Of(Venue v)
        {
            double W = v.RoomSize is { Length: >= 2 } rs ? rs[0] : 12;
            double D = v.RoomSize is { Length: >= 2 } rs2 ? rs2[1] : 18;
            double H = v.RoomSize is { Length: >= 3 } rs3 ? rs3[2] : 6;
            // The stage start is kept inside the room, and its width is cut to what remains, so
            // the stage never runs past the right wall.
            double x0 = Math.Clamp(v.StageX, 0, W);
            double sw = v.StageWidth > 0 ? Math.Min(v.StageWidth, W - x0) : W - x0;
            return new Room(W, D, H, x0, sw,
                v.StageDepth > 0 ? v.StageDepth : 4.5,
                v.StageHeight >= 0 ? v.StageHeight : 0.6);
        }

        /// <summary>
        /// The stage runs from the back wall, y=0, to StageD; any point on it is raised to StageH,
        /// and everywhere else the floor is at 0.
        /// </summary>
        private double FloorAt(double x, double y)
            => x >= StageX0 && x <= StageX0 + StageW && y >= 0 && y <= StageD ? StageH : 0;

        /// <summary>
        /// Tests y before x, so corner areas of the margin belong to the back or front wall.
        /// </summary>
        public int SurfaceAt(double x, double y)
        {
            if (y < 0) return 1;                         // mur du fond
            if (y > D) return 4;                         // mur avant
            if (x < 0) return 2;                         // jardin
            if (x > W) return 3;                         // cour
            return 0;                                    // sol de la salle
        }

        /// <summary>
        /// Height of the floor at the foot of a wall, so a wall touching the stage starts at stage
        /// height.
        /// </summary>
        private double WallBase(int s, double along) => s switch
        {
            1 => FloorAt(along, 0),
            4 => FloorAt(along, D),
            2 => FloorAt(0, along),
            3 => FloorAt(W, along),
            _ => 0,
        };

        /// <summary>
        /// Folds the plan margins up the walls: the distance past the edge becomes height above the
        /// wall's base, capped at H. Example: H=6, x=-3.6 on the left wall gives z = base + 3.6.
        /// </summary>
        public (double X, double Y, double Z) Point(double x, double y)
            => SurfaceAt(x, y) switch
            {
                1 => (Math.Clamp(x, 0, W), 0, Math.Min(WallBase(1, Math.Clamp(x, 0, W)) - y, H)),
                4 => (Math.Clamp(x, 0, W), D, Math.Min(WallBase(4, Math.Clamp(x, 0, W)) + y - D, H)),
                2 => (0, Math.Clamp(y, 0, D), Math.Min(WallBase(2, Math.Clamp(y, 0, D)) - x, H)),
                3 => (W, Math.Clamp(y, 0, D), Math.Min(WallBase(3, Math.Clamp(y, 0, D)) + x - W, H)),
                _ => (x, y, FloorAt(x, y)),
            };
    }
}
