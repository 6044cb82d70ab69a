/*
 * Builds a follow-spot layer for moving heads steered from tablets, and serves the page those
 * tablets load. Each active tablet's u,v position, intensity and zoom become pan, tilt and dimmer
 * for the heads it lists. These are rendered through SceneRenderer into scratch buffers, and the
 * written channels are copied into the mixer's mask and value arrays. The reverse path reads a
 * head's current pan and tilt from the engine output, maps them back to tablet u,v, and sends them
 * as a "pos" JSON message. Tablet state is only touched under poursuiteLock, and pLastPan carries
 * each head's last emitted pan into the next frame's aiming.
 */
using System.Text.Json;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;

namespace DorviVex.App;

public partial class MainWindow
{
    // ================================================================ LYRE
    // Poursuite depuis tablette : on pilote la position, l'intensité et le zoom des lyres.
    // Pour ne pas toucher à l'état de scène affiché, on construit un état temporaire ne
    // contenant que les lyres de la poursuite et on le rend via le MÊME moteur que la scène
    // (calibration de visée si disponible) sur des buffers scratch.

    // Calque de poursuite poussé au mixeur : masque[u][addr-1] et valeurs 0-255.
    private bool AddPoursuiteOverlay(byte[][] mask, byte[][] vals) {
        // Without a patch there is nothing to map ids to, and false tells the caller that mask and
        // vals were left untouched.
        if (patch == null) return false;
        // Tablet values and lyre lists are copied under the lock, so the rest of the method works
        // on a snapshot and never holds the lock while rendering.
        var tabs = new List<(List<string> lyres, double u, double v, double dim, double zoomU)>();
        lock (poursuiteLock)
            foreach (var p in tablets.Values)
                if (p.Active && p.Lyres.Count > 0)
                    tabs.Add((p.Lyres.ToList(), p.U, p.V, p.Dim, p.Zoom));
        if (tabs.Count == 0) return false;
        var temp = new SceneState();
        // Keyed case-insensitively like the fixture lookups, so if two tablets list the same head,
        // the tablet iterated last sets its zoom.
        var zoomInfo = new Dictionary<string, (double zoomN, QlcMode mode)>(StringComparer.OrdinalIgnoreCase);
        foreach (var tab in tabs) {
            double u = tab.u, v = tab.v, dim = tab.dim, zoomN = tab.zoomU;
            foreach (var id in tab.lyres) {
                var fx = patch.Venue.Fixtures.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
                if (fx == null) continue;
                patch.Definitions.TryGetValue(fx.Definition, out var def);
                // Only heads whose definition has a positive pan range and whose mode has a
                // PositionPan channel are driven; other ids are silently skipped.
                if (def == null || def.PanMaxDeg <= 0) continue;      // pas un lyre
                var mode = patch.ModeOf(fx);
                if (mode == null || mode.IndexByPreset("PositionPan") < 0) continue;
                double room = RoomH;
                // u and v span the room widened by RoomH on every side; with RoomW 10 and RoomH 3,
                // u=0 gives x=-3, u=0.5 gives x=5 and u=1 gives x=13.
                double x = -room + u * (RoomW + 2 * room);
                double y = -room + v * (RoomD + 2 * room);
                double pan = 0, tilt = 0;
                bool aimed = false;
                // The stored aiming calibration is used only where ZoneSurfaceAt returns 0 and the
                // calibration is marked Ok; every other point falls through to geometric aiming.
                if (ZoneSurfaceAt(x, y) == 0) {
                    var cal = fx.Calibration;
                    if (cal != null && cal.Ok) {   // calibration de visée
                        // Converts world x,y to stage-relative 0..1 coordinates, using the stage
                        // centre when a stage dimension is degenerate.
                        double stageU = StageW > 1e-6 ? (x - StageX0) / StageW : 0.5;
                        double stageV = StageD > 1e-6 ? y / StageD : 0.5;
                        (pan, tilt) = LyreAim.FromCalibration(cal, stageU, stageV);
                        aimed = true;
                    }
                }
                if (!aimed) {
                    // Geometric aiming needs a three-component position; without one the head is
                    // skipped and its pLastPan entry is left unchanged.
                    if (fx.Position == null || fx.Position.Length < 3) continue;
                    var (gx, gy, gz) = ZonePoint(x, y);
                    // Clamp minimal-mouvement : dernière valeur de pan émise pour cette lyre,
                    // sinon pan courant en sortie (CENTRE si inconnu).
                    double panNear = pLastPan.TryGetValue(fx.Id, out var lp) ? lp : CurrentFramePan(fx, mode);
                    (pan, tilt) = LyreAim.AimAt(fx.Position, gx, gy, def.PanMaxDeg, def.TiltMaxDeg, gz, panNear, fx.Upright, YawOf(fx));
                }
                // On garde la DERNIÈRE valeur de pan émise par lyre : elle alimente le
                // clamp minimal-mouvement de la frame suivante.
                pLastPan[fx.Id] = pan;
                // One group per head, named by fixture id, so the renderer addresses exactly that
                // fixture with the computed pan and tilt and the tablet's intensity.
                var gs = new GroupState {
                    Group = fx.Id, Pan = pan, Tilt = tilt, Dimmer = dim,
                };
                AddHeadDefaults(gs);
                temp.Groups.Add(gs);
                zoomInfo[fx.Id] = (zoomN, mode);
            }
        }
        // None of the listed heads could be aimed, so no overlay is produced.
        if (temp.Groups.Count == 0) return false;
        int nU = patch.UniverseCount;
        var tRgb = new byte[nU][]; var tW = new byte[nU][];
        // Scratch buffers of 512 channels per universe; tW flags which channels the renderer or
        // the zoom step actually wrote.
        for (int u = 0; u < nU; u++) { tRgb[u] = new byte[512]; tW[u] = new byte[512]; }
        SceneRenderer.Render(patch, temp, tRgb, null, tW);
        // Zoom is written after rendering, so it overrides whatever the renderer put into that
        // head's zoom channel.
        foreach (var (id, (zoomN, mode)) in zoomInfo) {
            var fx = patch.Venue.Fixtures.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
            if (fx == null || fx.Universe < 0 || fx.Universe >= nU) continue;
            // Patch addresses are 1-based; the buffers are 0-based.
            int f = fx.Address - 1;
            var (zoomIdx, _, inverted) = ZonePlanner.FindZoomChannel(mode);
            if (zoomIdx < 0) continue;
            // Zoom is clamped to 0..1 and flipped for inverted channels; 0.25 inverted becomes
            // 0.75, which is written as 191.
            double value = Math.Clamp(zoomN, 0.0, 1.0);
            if (inverted) value = 1.0 - value;
            int addr = f + zoomIdx;
            // A zoom channel falling past the end of the 512-channel universe is dropped.
            if (addr >= 0 && addr < 512) {
                tRgb[fx.Universe][addr] = (byte)Math.Round(value * 255.0);
                tW[fx.Universe][addr] = 1;
            }
        }
        // Only flagged channels are copied, so channels the overlay did not write keep their
        // existing mask and value; mask and vals must hold at least nU rows of 512.
        bool any = false;
        for (int u = 0; u < nU; u++)
            for (int i = 0; i < 512; i++)
                if (tW[u][i] != 0) { mask[u][i] = 1; vals[u][i] = tRgb[u][i]; any = true; }
        return any;
    }
    /// <summary>
    /// Decodes the head's current 16-bit pan from engine output as a 0..1 fraction, using 0.5 when
    /// there is no engine or no pan channel.
    /// </summary>
    private double CurrentFramePan(PatchedFixture fx, QlcMode mode) {
        if (engine == null) return 0.5;
        int pi = mode.IndexByPreset("PositionPan");
        if (pi < 0) return 0.5;
        int b = fx.Address - 1;
        // The fine channel is the first channel whose FineFor points at the pan channel; without
        // one the low byte counts as 0, so a coarse value of 128 gives 32768/65535, about 0.5.
        int fine = -1;
        for (int i = 0; i < mode.Channels.Count; i++)
            if (mode.Channels[i].FineFor == pi) { fine = i; break; }
        int msb = engine.Peek(fx.Universe, b + pi) << 8;
        int lsb = fine < 0 ? 0 : engine.Peek(fx.Universe, b + fine);
        return (msb | lsb) / 65535.0;
    }
    // Lecture de la position courante d'une lyre : calibration de visée d'abord
    // (LyreAim.CalibrationToUv), sinon cône idéal du pan/tilt.
    private bool ReadLyreUv(PatchedFixture fx, out double u, out double v) {
        // Centre values are left in u and v whenever the method returns false.
        u = 0.5; v = 0.5;
        if (patch == null || engine == null) return false;
        var mode = patch.ModeOf(fx);
        if (mode == null) return false;
        int b = fx.Address - 1;
        // Same 16-bit coarse/fine decoding as CurrentFramePan, applied to any preset axis, with
        // 0.5 for a missing axis.
        double Axis(string preset) {
            int i = mode.IndexByPreset(preset);
            if (i < 0) return 0.5;
            int fine = -1;
            for (int k = 0; k < mode.Channels.Count; k++)
                if (mode.Channels[k].FineFor == i) { fine = k; break; }
            int msb = engine.Peek(fx.Universe, b + i) << 8;
            int lsb = fine < 0 ? 0 : engine.Peek(fx.Universe, b + fine);
            return (msb | lsb) / 65535.0;
        }
        double room = RoomH;
        double roomW = RoomW + 2 * room, roomD = RoomD + 2 * room;
        double pan = Axis("PositionPan"), tilt = Axis("PositionTilt");
        var cal = fx.Calibration;
        // When the calibration can be inverted, the stage point is turned back into world
        // coordinates and then into room u,v. This reverses the mapping in AddPoursuiteOverlay,
        // clamped to the 0..1 range.
        if (cal != null && cal.Ok && LyreAim.CalibrationToUv(cal, pan, tilt, out double stageU, out double stageV)) {
            double wx = StageX0 + stageU * StageW, wy = stageV * StageD;
            u = Math.Clamp((wx + room) / roomW, 0.0, 1.0);
            v = Math.Clamp((wy + room) / roomD, 0.0, 1.0);
            return true;
        }
        patch.Definitions.TryGetValue(fx.Definition, out var def);
        if (def != null && fx.Position != null && fx.Position.Length >= 3) {
            var (dx, dy, dz) = LyreAim.Direction(pan, tilt, def.PanMaxDeg, def.TiltMaxDeg, fx.Upright, YawOf(fx));
            // The beam only hits the floor if it points downward; intersecting with z=0 gives s =
            // -z/dz, so a head at z=6 with dz=-0.5 lands 12 direction units away.
            if (dz < -1e-6) {                       // descend vers le sol
                double s = -fx.Position[2] / dz;
                double wx = fx.Position[0] + dx * s, wy = fx.Position[1] + dy * s;
                u = Math.Clamp((wx + room) / roomW, 0.0, 1.0);
                v = Math.Clamp((wy + room) / roomD, 0.0, 1.0);
                return true;
            }
        }
        // Beams pointing level or upward, or heads without a definition or position, give no
        // usable position.
        return false;
    }
    /// <summary>
    /// Pushes the current position of the tablet's first listed head to that tablet, so its dot
    /// starts where the beam actually is.
    /// </summary>
    private void SyncTabletToLyre(string ip, TabletCtl ctl) {
        if (patch == null) return;
        string? id;
        // The lyre list is shared with other threads, so even reading its first entry is done
        // under the lock.
        lock (poursuiteLock) id = ctl.Lyres.FirstOrDefault();
        if (id == null) return;
        var fx = patch.Venue.Fixtures.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
        if (fx == null || !ReadLyreUv(fx, out double u, out double v)) return;
        // The tablet's stored u,v are updated under the lock before sending, so the next overlay
        // frame aims where the tablet now shows.
        lock (poursuiteLock) { ctl.U = u; ctl.V = v; }
        poursuiteServer?.SendTo(ip, JsonSerializer.Serialize(
            new { t = "pos", u, v }));
    }

    private string PoursuitePageHtml() {
        double room = RoomH;
        double roomW = RoomW + 2 * room, roomD = RoomD + 2 * room;
        // Width-to-depth ratio of the widened room, which the page uses to size the drawing area;
        // 1.5 is used when the depth is not positive.
        double aspect = roomD > 0 ? roomW / roomD : 1.5;
        // Invariant culture keeps the decimal separator a dot, which CSS and JavaScript require.
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        string P(double x) => x.ToString("0.##", ci);
        // The floor rectangle is placed in percentages of the widened room; with RoomW 10 and
        // RoomH 3, it starts at 18.75% and is 62.5% wide.
        string floorStyle = $"left:{P(100 * room / roomW)}%;top:{P(100 * room / roomD)}%;width:{P(100 * RoomW / roomW)}%;height:{P(100 * RoomD / roomD)}%";
        // The stage is offset horizontally by StageX0 and starts at the floor's far edge, matching
        // stageV = y / StageD in the aiming code.
        string stageStyle = $"left:{P(100 * (room + StageX0) / roomW)}%;top:{P(100 * room / roomD)}%;width:{P(100 * StageW / roomW)}%;height:{P(100 * StageD / roomD)}%";
        // NOTE : pas d'interpolation C# à l'intérieur (les { } du CSS/JS gêneraient).
        string page = @"<!doctype html><html lang=fr><head><meta charset=utf-8>
<meta name=viewport content=""width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no"">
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
   <div id=floor style=""__FLOOR__""></div>
   <div id=stagezone style=""__STAGE__"">scène</div>
   <div class=wl style=""top:2px;left:50%;transform:translateX(-50%)"">mur du fond</div>
   <div class=wl style=""bottom:2px;left:50%;transform:translateX(-50%)"">mur avant</div>
   <div class=wl style=""left:2px;top:50%;transform:translateY(-50%)"">jardin</div>
   <div class=wl style=""right:2px;top:50%;transform:translateY(-50%)"">cour</div>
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
</script></body></html>";
        // Placeholders are substituted after the literal is built, because braces in the CSS and
        // script would clash with C# interpolation.
        return page.Replace("__ASPECT__", aspect.ToString("0.###", ci))
                   .Replace("__FLOOR__", floorStyle).Replace("__STAGE__", stageStyle);
    }
}
