/*
 * Gives an OSC controller or a phone browser the same control over the running show as the app's
 * own buttons. Incoming OSC packets and web commands are both posted to the Avalonia UI thread and
 * run through Execute, which maps each /dorvivex/ address onto the show engine, the DMX hooks or
 * the callbacks the app supplies. After each handled command, and on a 250 ms timer while the OSC
 * server is up, SendFeedback snapshots the engine and pushes six state messages to recent OSC
 * senders, skipping any state already sent. The web server fetches the page from Page and polls
 * the JSON built by State.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia.Threading;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

/// <summary>
/// Pilotage à distance du Mac : OSC (/dorvivex/*) et serveur web pour téléphone.
/// Les actions passent par le thread Avalonia comme les boutons.
///   /dorvivex/go  1   /dorvivex/back  1   /dorvivex/scene N   /dorvivex/blackout 0/1
///   /dorvivex/pause 1  /dorvivex/play 1  /dorvivex/reset 1  /dorvivex/key ENTREE
/// </summary>
public sealed class MacRemote : IDisposable
{
    /// <summary>
    /// Execute lowercases and trims the address before comparing, so this prefix must stay
    /// lowercase and keep its trailing slash.
    /// </summary>
    const string Prefix = "/dorvivex/";
    readonly MacSettings settings;
    /// <summary>
    /// Called on every use and may return null when no show is loaded; Execute and SendFeedback
    /// then do nothing, and State returns "{}".
    /// </summary>
    readonly Func<ShowSession?> session;
    /// <summary>
    /// The "go" command calls this supplied action rather than the engine, so a remote GO follows
    /// the same path as the app's GO.
    /// </summary>
    readonly Action go;
    OscServer? osc;
    WebRemoteServer? web;

    /// <summary>Taps externes (OSC /dorvivex/tap).</summary>
    public Action? Tap;
    /// <summary>Accès DMX pour les potentiomètres distants (fader / release).</summary>
    public Func<DmxHooks>? Dmx;
    /// <summary>
    /// Invoked by the "live" command whatever its argument; when unset, the command only writes a
    /// log line.
    /// </summary>
    public Action? Live;
    /// <summary>
    /// Read by State for the web page; when unset, bpm is 0 and the TAP button shows no tempo.
    /// </summary>
    public Func<double>? Bpm;
    /// <summary>
    /// Keyed by the sender's IP text, so several ports on one device share one entry; feedback goes
    /// to OscFeedbackPort, not to the sender's port, and entries expire 10 minutes after Seen.
    /// </summary>
    readonly Dictionary<string, (IPEndPoint EP, DateTime Seen)> oscClients = [];

    public MacRemote(MacSettings settings, Func<ShowSession?> session, Action go)
    {
        this.settings = settings;
        this.session = session;
        this.go = go;
        // Subscribed once here; StartOsc starts the timer and StopOsc stops it, so periodic
        // feedback only runs while an OSC server exists.
        feedback.Tick += (_, _) => SendFeedback();
    }

    /// <summary>
    /// At most four checks a second; a tick only sends when the state signature has changed.
    /// </summary>
    readonly DispatcherTimer feedback = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Signature of the last state sent; cleared by StopOsc so the first feedback after a restart
    /// always goes out.
    /// </summary>
    string lastState = "";
    public string OscStatus { get; private set; } = "";
    public string WebStatus { get; private set; } = "";

    /// <summary>
    /// The two servers start independently: if one port is refused, that server's status string
    /// records it and the other still starts.
    /// </summary>
    public void StartAll()
    {
        StartOsc();
        StartWeb();
    }

    public void StartOsc()
    {
        // Stopping first releases the previous port and timer, so StartOsc can be called again
        // after the settings change.
        StopOsc();
        if (!settings.OscEnabled) { OscStatus = Loc.T("OSC désactivé"); return; }
        try
        {
            osc = new OscServer(settings.OscPort, settings.OscLocalOnly ? IPAddress.Loopback : null);
            // Everything the handler does is posted, so registering the client, logging and
            // executing happen in arrival order on the UI thread.
            osc.Received += (m, from) => Dispatcher.UIThread.Post(() =>
            {
                // On repère les appareils qui envoient (téléphone, tablette…).
                oscClients[from.Address.ToString()] = (new IPEndPoint(from.Address, settings.OscFeedbackPort), DateTime.Now);
                LogOsc($"{DateTime.Now:HH:mm:ss}  {from.Address}  {m}");
                Execute(m);
            });
            OscStatus = Loc.T("OSC : écoute sur le port {0}", settings.OscPort);
            AppLog.Info("osc", OscStatus);
            // The timer only starts once the server was created, so a failed bind leaves feedback
            // stopped.
            feedback.Start();
        }
        catch (SocketException ex)
        {
            // With osc null, SendFeedback returns at once until a later StartOsc succeeds.
            osc = null;
            OscStatus = Loc.T("OSC : le port {0} est déjà utilisé ou refusé ({1})", settings.OscPort, ex.Message);
            AppLog.Warn("osc", OscStatus);
        }
    }

    void StopOsc()
    {
        feedback.Stop();
        osc?.Dispose();
        osc = null;
        lastState = "";
    }

    public void StartWeb()
    {
        // The old web server is disposed before any new one is built, so changing the port or
        // turning the remote off frees the old listener.
        web?.Dispose();
        web = null;
        if (!settings.WebRemoteEnabled) { WebStatus = Loc.T("Télécommande web désactivée"); return; }
        try
        {
            // Commands are posted and not awaited, so an HTTP reply can come back before the
            // command has run. The PIN is read through a lambda on each request, so a changed PIN
            // applies without a restart.
            web = new WebRemoteServer(settings.WebRemotePort, Page, StateFromAnyThread,
                m => Dispatcher.UIThread.Post(() => Execute(m)), () => settings.WebRemotePin,
                settings.WebRemoteLocalOnly ? IPAddress.Loopback : null);
            WebStatus = Loc.T("Télécommande web : http://{0}:{1}/",
                settings.WebRemoteLocalOnly ? "127.0.0.1" : PoursuiteServer.LocalIp(), settings.WebRemotePort);
            AppLog.Info("télécommande", WebStatus);
        }
        catch (SocketException ex)
        {
            WebStatus = Loc.T("Télécommande web : le port {0} est déjà utilisé ou refusé ({1})", settings.WebRemotePort, ex.Message);
            AppLog.Warn("télécommande", WebStatus);
        }
    }

    /// <summary>
    /// Goes through StopOsc so the feedback timer stops together with the OSC socket.
    /// </summary>
    public void Dispose()
    {
        StopOsc();
        web?.Dispose();
        web = null;
    }

    // ----- journal OSC -----

    readonly List<string> oscLog = [];
    public IReadOnlyList<string> OscLog => oscLog;
    public event Action? OscLogChanged;

    /// <summary>
    /// Keeps only the newest 60 lines: when a 61st line is added, the oldest is removed, and
    /// listeners are notified after the trim.
    /// </summary>
    void LogOsc(string line)
    {
        oscLog.Add(line);
        if (oscLog.Count > 60) oscLog.RemoveRange(0, oscLog.Count - 60);
        OscLogChanged?.Invoke();
    }

    // ----- actions -----

    List<(int U, int C)> WebFaders() => (settings.WebRemoteFaders ?? "")
        .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
        .Select(x => MidiMap.TryUniverseChannel(x.Trim(), out var u, out var c) ? (u, c) : (0, 0))
        .Where(x => x.Item1 > 0).Take(16).ToList();

    /// <summary>
    /// Normalises the address, requires the prefix and a loaded session, runs the command, then
    /// sends feedback. Unknown commands and "refresh" return early so they send no second feedback.
    /// </summary>
    public void Execute(OscMessage m)
    {
        // With an argument, a value of 0.5 or more means on and a non-numeric argument means off;
        // with no argument the flag toggles. So "blackout 1" turns it on and a bare "blackout"
        // flips it.
        bool On(bool current) => m.Args.Length > 0 ? (m.Number(0) ?? 0) >= .5 : !current;
        // "/DorviVex/Go/ " becomes "/dorvivex/go", so case, surrounding spaces and a trailing
        // slash do not matter.
        var a = m.Address.Trim().TrimEnd('/').ToLowerInvariant();
        if (!a.StartsWith(Prefix)) return;
        if (session() is not { } s) return;
        var e = s.Engine;
        var cmd = a[Prefix.Length..];
        // A missing or non-numeric argument counts as a press, and a value below 0.5 is ignored,
        // so a button that sends 1 on press and 0 on release fires once.
        bool pressed = m.Args.Length > 0 ? (m.Number(0) ?? 1) >= .5 : true;
        switch (cmd)
        {
            case "go": if (pressed) go(); break;
            // Jump ignores negative indexes, so back from the first scene or from "ready" does
            // nothing and never returns to ready.
            case "back": case "prev": if (pressed) Jump(s, e.Snapshot().CurrentStep - 1); break;
            case "scene":
                // Scene numbers are 1-based and rounded: "scene 3 2" and "scene 2.6 2" both jump
                // to index 2 with a 2-second fade, and a missing second number means a cut.
                if (m.Number(0) is { } n) Jump(s, (int)Math.Round(n) - 1, m.Number(1) ?? 0);
                break;
            case "blackout": e.Blackout = On(e.Blackout); break;
            case "pause": if (pressed) e.Paused = true; break;
            case "play": if (pressed) e.Paused = false; break;
            case "reset": if (pressed) e.Reset(); break;
            // Releases a wait only when the first argument is a string; a numeric key is ignored.
            case "key": if (m.Args.Length > 0 && m.Args[0] is string key) e.ReleaseWaitKey(key); break;
            // Forces a full resend even if nothing changed, and returns so the shared feedback
            // call below does not run.
            case "refresh": SendFeedback(force: true); return;
            case "tap": if (pressed) (Tap ?? (() => AppLog.Info("osc", Loc.T("« {0} » n'est pas encore disponible sur Mac.", cmd)))).Invoke(); break;
            case "live": (Live ?? (() => AppLog.Info("osc", Loc.T("« {0} » n'est pas encore disponible sur Mac.", cmd)))).Invoke(); break;
            case "fader":
                // All three numbers are required, and universe and channel are 1-based on the
                // wire. A float of 1.0 or less is scaled to 0–255, so 0.5f becomes 127.5 and
                // rounds to 128, while an integer 1 stays 1.
                if (Dmx?.Invoke() is { } dmxf && m.Number(0) is { } fu && m.Number(1) is { } fc && m.Number(2) is { } fv)
                {
                    double v = fv;
                    if (m.IsFloat(2) && v <= 1.0) v *= 255.0;
                    dmxf.Take((int)fu - 1, (int)fc - 1, (byte)Math.Clamp(Math.Round(v), 0, 255));
                }
                break;
            case "release":
                if (Dmx?.Invoke() is { } dmxr)
                {
                    // Two numbers release one channel; otherwise only a press releases every taken
                    // channel.
                    if (m.Number(0) is { } ru && m.Number(1) is { } rc)
                        dmxr.Release((int)ru - 1, (int)rc - 1);
                    else if (pressed) dmxr.ReleaseAll();
                }
                break;
            // Unknown addresses go to the OSC log and return without sending feedback.
            default:
                LogOsc(Loc.T("   adresse inconnue : {0}", m.Address));
                return;
        }
        // Sent after every handled command; if the signature is unchanged, nothing goes out.
        SendFeedback();
    }

    /// <summary>
    /// Out-of-range targets are ignored. A fading jump clears pause first, while a cut leaves pause
    /// as it was.
    /// </summary>
    static void Jump(ShowSession s, int index, double fadeSeconds = 0)
    {
        if (index < 0 || index >= s.Show.Steps.Count) return;
        if (fadeSeconds > 0)
        {
            s.Engine.Paused = false;
            s.Engine.JumpWithFade(index, fadeSeconds);
        }
        else s.Engine.JumpTo(index);
    }

    /// <summary>« Le GO est autorisé » : show prêt, scène en boucle, ou scène arrivée à sa fin
    /// (jamais sur la dernière scène).</summary>
    static bool GoAllowed(ShowSession s, EngineStats st)
    {
        var show = s.Show;
        if (show.Steps.Count == 0 || st.CurrentStep >= show.Steps.Count - 1) return false;   // show vide ou dernière scène
        if (st.CurrentStep < 0) return true;                                                  // « Prêt » : GO = démarrer
        if (show.Steps[st.CurrentStep].Loop) return true;                                     // on sort de la boucle
        // Any fade in progress blocks GO; the 0.001 s margin lets a 10 s step count as ended at
        // 9.9995 s.
        return st.FadeRemaining <= 0 && st.SecondsInStep >= s.StepLength(st.CurrentStep) - .001;
    }

    void SendFeedback(bool force = false)
    {
        // Feedback needs both a live OSC socket and a loaded session.
        if (osc is null || session() is not { } s) return;
        var st = s.Engine.Snapshot();
        var show = s.Show;
        int i = st.CurrentStep;
        // Index -1 means ready and shows the translated "Prêt" as the name.
        var name = i >= 0 && i < show.Steps.Count ? show.Steps[i].Name : Loc.T("Prêt");
        // From ready (i = -1) the next name is the first step's; on the last step it is empty.
        var nextName = i + 1 < show.Steps.Count ? show.Steps[i + 1].Name : "";
        // Ready wins over paused, so a paused engine with no current step still reports "ready".
        var state = i < 0 ? "ready" : st.Paused ? "paused" : "playing";
        // GO is also shown as allowed while the engine waits on a key that MacPlatform.IsLineWait
        // accepts.
        int go = GoAllowed(s, st) || MacPlatform.IsLineWait(st.WaitKey) ? 1 : 0;
        int blackout = st.Blackout ? 1 : 0;
        // Un même état n'est pas renvoyé sans arrêt.
        var sig = $"{i}|{name}|{nextName}|{state}|{go}|{blackout}";
        // The signature leaves out the elapsed time, so ticks during a scene send nothing until
        // the scene, names, state, GO or blackout change.
        if (!force && sig == lastState) return;
        lastState = sig;
        // The scene number goes out 1-based, so ready is sent as 0.
        var messages = new[]
        {
            OscMessage.Of("/dorvivex/scene", i + 1),
            OscMessage.Of("/dorvivex/scene/name", name),
            OscMessage.Of("/dorvivex/next/name", nextName),
            OscMessage.Of("/dorvivex/state", state),
            OscMessage.Of("/dorvivex/go/allowed", go),
            OscMessage.Of("/dorvivex/blackout", blackout)
        };

        // Cible : les appareils qui nous ont parlé depuis moins de 10 min + l'hôte fixé dans les réglages.
        var limit = DateTime.Now.AddMinutes(-10);
        // Keys are copied with ToList before removal, since removing entries while enumerating the
        // dictionary would throw.
        foreach (var key in oscClients.Where(kv => kv.Value.Seen < limit).Select(kv => kv.Key).ToList())
            oscClients.Remove(key);
        var endpoints = oscClients.Values.Select(v => v.EP).ToList();
        var extra = settings.OscFeedbackHost;
        // The fixed host is added only if its text parses as an IP and no recent sender has that
        // address; otherwise it is skipped without any message.
        if (extra is { Length: > 0 } && IPAddress.TryParse(extra.Trim(), out var hostIp)
            && !endpoints.Any(e => e.Address.Equals(hostIp)))
            endpoints.Add(new IPEndPoint(hostIp, settings.OscFeedbackPort));

        // Every message goes separately to every endpoint: three devices receive 18 packets per
        // change.
        foreach (var ep in endpoints)
            foreach (var msg in messages) osc.Send(ep, msg);
    }

    /// <summary>Le serveur web appelle depuis son propre thread : l'état est lu sur le thread Avalonia.</summary>
    string StateFromAnyThread()
    {
        // Blocks the web server's thread until the UI thread has built the state; any exception,
        // including one thrown by State, returns "{}".
        try { return Dispatcher.UIThread.Invoke(State); }
        catch { return "{}"; }
    }

    string State()
    {
        if (session() is not { } s) return "{}";
        var st = s.Engine.Snapshot();
        var show = s.Show;
        // For scene 2 of 5 the JSON holds scene 2, the name of index 1 and the name of index 2 as
        // next, plus flags, tempo, every scene name and the fader list.
        var json = JsonSerializer.Serialize(new
        {
            scene = st.CurrentStep + 1,
            name = st.CurrentStep >= 0 && st.CurrentStep < show.Steps.Count ? show.Steps[st.CurrentStep].Name : Loc.T("Prêt"),
            next = st.CurrentStep + 1 < show.Steps.Count ? show.Steps[st.CurrentStep + 1].Name : "",
            paused = st.Paused,
            blackout = st.Blackout,
            go = GoAllowed(s, st) || MacPlatform.IsLineWait(st.WaitKey),
            bpm = Bpm?.Invoke() ?? 0.0,              // tempo courant
            scenes = show.Steps.Select(x => x.Name).ToList(),
            // Potentiomètres : niveau du moteur + canal repris ou non par la télécommande.
            faders = WebFaders().Select(f =>
            {
                // Channel info is built from the patch for the fader's 0-based universe on every
                // poll.
                var info = DmxChannelInfo.Build(s.Patch, f.U - 1);
                return new
                {
                    u = f.U, c = f.C,
                    label = f.C <= 512 ? info.Describe(f.C - 1) : "",
                    value = s.Engine.Peek(f.U - 1, f.C - 1),
                    taken = Dmx?.Invoke()?.IsTaken(f.U - 1, f.C - 1) == true
                };
            }).ToList()
        });
        return json;
    }

    /// <summary>Page HTML de la télécommande ; les libellés passent par la table de traduction de l'app.</summary>
    string Page()
    {
        // Serialising the translated text gives a quoted, escaped string literal that can be
        // dropped straight into the script.
        static string L(string fr) => JsonSerializer.Serialize(Loc.T(fr));

        var html = new StringBuilder();
        html.Append("<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,user-scalable=no\">");
        html.Append("<title>DorviVex</title><style>");
        html.Append("*{box-sizing:border-box}body{margin:0;font-family:Segoe UI,system-ui,sans-serif;background:#14141c;color:#e8e8ee;-webkit-user-select:none;user-select:none}");
        html.Append("main{max-width:640px;margin:0 auto;padding:12px}#now{font-size:22px;font-weight:600}#next{color:#9a9aa5;margin:2px 0 12px}");
        html.Append(".row{display:flex;gap:8px;margin-bottom:8px}button{flex:1;border:0;border-radius:10px;padding:16px 8px;font-size:17px;font-weight:600;background:#2a2a36;color:#e8e8ee}");
        html.Append("button:active{filter:brightness(1.4)}#go{padding:30px 8px;font-size:30px;background:#1f3a24;color:#8f8}#go.on{background:#2e8b3e;color:#fff}");
        html.Append("#black.on{background:#c0392b}h2{font-size:14px;color:#9a9aa5;margin:16px 0 6px;font-weight:600}");
        html.Append(".scene{display:block;width:100%;text-align:left;padding:12px;margin-bottom:6px;font-weight:400}.scene.cur{background:#3a5a9a}");
        html.Append(".fader{display:flex;align-items:center;gap:8px;margin-bottom:10px}.fader label{flex:1;font-size:13px}.fader input{flex:2}.fader span{width:34px;text-align:right}");
        html.Append(".fader.taken label{color:#ff9f27}.fader button{flex:0;padding:8px 12px}#err{color:#f88;min-height:1em}</style></head><body><main>");
        html.Append("<div id=\"now\">…</div><div id=\"next\"></div><div id=\"err\"></div>");
        html.Append("<div class=\"row\"><button id=\"go\" onclick=\"run('go')\">GO</button></div>");
        html.Append("<div class=\"row\"><button onclick=\"run('back')\" id=\"back\"></button><button id=\"black\" onclick=\"run('blackout')\"></button></div>");
        // The play/pause button picks its command from the last polled state, and reset asks the
        // browser for confirmation first.
        html.Append("<div class=\"row\"><button id=\"pp\" onclick=\"run(st.paused?'play':'pause')\"></button><button onclick=\"if(confirm(T.resetQ))run('reset')\" id=\"reset\"></button></div>");
        html.Append("<div class=\"row\"><button id=\"tap\" onclick=\"run('tap')\">TAP</button></div>");
        html.Append("<div id=\"fwrap\"><h2 id=\"fh\"></h2><div id=\"faders\"></div><div class=\"row\"><button onclick=\"run('release')\" id=\"relall\"></button></div></div>");
        html.Append("<h2 id=\"sh\"></h2><div id=\"scenes\"></div></main><script>");
        // Labels are built on the server through Loc.T so the page follows the app's language, and
        // the script reads them from T.
        html.Append("const T={back:").Append(L("◀ Retour"))
            .Append(",black:").Append(L("Noir"))
            .Append(",pause:").Append(L("Pause"))
            .Append(",play:").Append(L("Lecture"))
            .Append(",reset:").Append(L("Prêt"))
            .Append(",resetQ:").Append(L("Revenir à « Prêt » (scène noire, médias arrêtés) ?"))
            .Append(",next:").Append(L("Ensuite : "))
            .Append(",scenes:").Append(L("Scènes"))
            .Append(",faders:").Append(L("Potentiomètres"))
            .Append(",relall:").Append(L("Rendre les canaux à la conduite"))
            .Append(",pin:").Append(L("Code PIN de la télécommande"))
            .Append(",lost:").Append(L("DorviVex ne répond pas"))
            .Append("};");
        // The PIN is kept in localStorage and sent on every call. A 403 asks for it again and
        // throws 0, so poll does not show the lost-connection text. The page polls every 500 ms
        // and again 120 ms after each command. Scene and fader lists are rebuilt only when their
        // content changes. Slider moves are sent 60 ms after the last change, and polled values do
        // not overwrite a slider for 800 ms after it moved.
        html.Append("\nlet pin=localStorage.getItem('dspin')||'';let st={};let sending=0;\nfor(const id of ['back','reset','relall'])document.getElementById(id).textContent=T[id];\ndocument.getElementById('sh').textContent=T.scenes;document.getElementById('fh').textContent=T.faders;\nfunction api(p){return fetch(p+(p.includes('?')?'&':'?')+'pin='+encodeURIComponent(pin)).then(r=>{if(r.status==403){pin=prompt(T.pin)||'';localStorage.setItem('dspin',pin);throw 0}return r.json()})}\nfunction run(c,a){api('/api/do?c='+c+(a?'&a='+a:'')).then(()=>setTimeout(poll,120)).catch(()=>{})}\nlet lastScenes='',lastFaders='';\nfunction render(){\n document.getElementById('now').textContent=(st.scene>0?st.scene+' · ':'')+st.name;\n document.getElementById('next').textContent=st.next?T.next+st.next:'';\n document.getElementById('go').className=st.go?'on':'';\n const b=document.getElementById('black');b.textContent=T.black;b.className=st.blackout?'on':'';\n document.getElementById('pp').textContent=st.paused?T.play:T.pause;\n document.getElementById('tap').textContent=st.bpm?'TAP · '+st.bpm+' BPM':'TAP';\n const sk=JSON.stringify(st.scenes)+st.scene;\n if(sk!==lastScenes){lastScenes=sk;const d=document.getElementById('scenes');d.innerHTML='';\n  st.scenes.forEach((n,i)=>{const e=document.createElement('button');e.className='scene'+(i+1===st.scene?' cur':'');e.textContent=(i+1)+' · '+n;e.onclick=()=>run('scene',i+1);d.appendChild(e)})}\n document.getElementById('fwrap').style.display=st.faders&&st.faders.length?'':'none';\n const fk=JSON.stringify((st.faders||[]).map(f=>[f.u,f.c,f.label]));\n const box=document.getElementById('faders');\n if(fk!==lastFaders){lastFaders=fk;box.innerHTML='';(st.faders||[]).forEach(f=>{\n  const r=document.createElement('div');r.className='fader';r.dataset.k=f.u+'.'+f.c;\n  r.innerHTML='<label></label><input type=range min=0 max=255><span></span><button>×</button>';\n  r.querySelector('label').textContent=f.u+'.'+f.c+' '+f.label;\n  const inp=r.querySelector('input');let t=0;\n  inp.oninput=()=>{r.querySelector('span').textContent=inp.value;sending=Date.now();clearTimeout(t);t=setTimeout(()=>run('fader',f.u+','+f.c+','+inp.value),60)};\n  r.querySelector('button').onclick=()=>run('release',f.u+','+f.c);box.appendChild(r)})}\n (st.faders||[]).forEach(f=>{const r=box.querySelector('[data-k=\"'+f.u+'.'+f.c+'\"]');if(!r)return;r.className='fader'+(f.taken?' taken':'');\n  if(Date.now()-sending>800){r.querySelector('input').value=f.value;r.querySelector('span').textContent=f.value}})\n}\nfunction poll(){api('/api/state').then(s=>{st=s;document.getElementById('err').textContent='';render()}).catch(e=>{if(e!==0)document.getElementById('err').textContent=T.lost})}\npoll();setInterval(poll,500);\n");
        html.Append("</script></body></html>");
        return html.ToString();
    }
}
