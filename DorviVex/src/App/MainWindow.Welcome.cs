/*
 * Accumulates anonymous usage counts in a five-slot pending array kept in the settings. It tries a
 * daily JSON send and one last send on exit, and removes from the array only what a successful
 * send carried; a failed daily send puts the counts back. The same window part also switches the
 * simulation to network DMX input. It runs a phone remote whose page polls a JSON state and whose
 * commands are queued onto the UI thread. It routes the welcome dialog to the demo, first-show or
 * venue wizards. CollectUsage must run before UsageBody so the report holds the latest deltas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Mcp;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
{
    // Temps et appels depuis la dernière collecte, vers le compteur en attente de transmission.
    private void CollectUsage()
    {
        // Slots are minutes, sessions, GO presses, assistant uses and MCP calls, in the order
        // UsageBody writes them. A missing or shorter array is replaced by five zeros and stored
        // back, so indexing up to 4 stays in range.
        var pending = keySettings.UsagePending is { Length: >= 5 } p ? p : keySettings.UsagePending = new int[5];
        // Whole minutes of the clock are counted, and only the gain since the last collection is
        // added, so frequent calls do not count time twice. Example: 47.9 elapsed minutes gives
        // 47; with 30 already reported, 17 are added and 47 becomes the new mark.
        long minutes = (long)usageClock.Elapsed.TotalMinutes;
        pending[0] += (int)(minutes - usageReportedMinutes);
        usageReportedMinutes = minutes;
        if (!usageSessionCounted)
        {
            pending[1]++; // la session se compte dès la première collecte, même si le programme plante ensuite
            usageSessionCounted = true;
        }
        // The pair returned by UsageCounters.Take goes into the GO and assistant slots.
        var (go, asst) = UsageCounters.Take();
        pending[2] += go;
        pending[3] += asst;
        // McpToolCalls is read as a running total, so only the difference from the last reported
        // value is added: 12 calls with 9 reported adds 3.
        int mcp = McpToolCalls;
        pending[4] += mcp - usageMcpReported;
        usageMcpReported = mcp;
    }

    /// <summary>Nombre d'univers Art-Net ou sACN configurés, sans ouvrir la sortie comme le fait Patch : l'envoi doit parler du réseau déclaré, pas de l'état du programme.</summary>
    private int ConfiguredUniverses()
    {
        // A route counts as an output when its index is non-negative and its kind is not "none",
        // compared case-insensitively.
        bool Out(UniverseRoute r) => r.Index >= 0 && !string.Equals(r.Kind, "none", StringComparison.OrdinalIgnoreCase);
        var venue = patch?.Venue;
        // Sources are tried in order: the venue's connection list when it has entries, then the
        // settings' universe routes when at least one has an index, then the single output
        // setting.
        if (venue is { Connections.Count: > 0 })
        {
            return venue.Connections.Count(Out);
        }
        if (keySettings.Universes.Any(r => r.Index >= 0))
        {
            return keySettings.Universes.Count(Out);
        }
        // USB output counts one universe. Otherwise, an Art-Net address that is set and is not the
        // loopback address counts every universe of the patch, or 0 with no patch loaded. Anything
        // else counts 0.
        return keySettings.Output.Equals("usb", StringComparison.OrdinalIgnoreCase) ? 1 : // un FTDI = un univers
               !string.IsNullOrEmpty(keySettings.ArtnetIp) && keySettings.ArtnetIp != "127.0.0.1" ? patch?.UniverseCount ?? 0 : 0;
    }

    /// <summary>
    /// Builds the JSON report and returns through sent a copy of the pending counts it was built
    /// from. The caller can then subtract exactly the reported amounts, even if counting goes on
    /// before the send ends.
    /// </summary>
    private string UsageBody(out int[] sent)
    {
        // Identifiant renouvelé chaque année pour tracer les abandons sans identifier quiconque.
        bool renew = false;
        // A new identifier is drawn when none exists, when its stored date does not parse, or when
        // it is more than 365 days old. renew is true only when an existing identifier is
        // replaced, not on the very first draw.
        if (string.IsNullOrEmpty(keySettings.UsageId) ||
            !DateTime.TryParse(keySettings.UsageIdDate, out var made) ||
            (DateTime.Now - made).TotalDays > 365)
        {
            renew = !string.IsNullOrEmpty(keySettings.UsageId);
            // Sixteen random bytes become 32 lowercase hex characters.
            keySettings.UsageId = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            // The round-trip "o" format is what DateTime.TryParse reads back on the next check.
            keySettings.UsageIdDate = DateTime.Now.ToString("o");
        }
        var pending = keySettings.UsagePending;
        // The array holds ints, so the clone does not change when pending changes later.
        sent = (int[])pending.Clone();
        return new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = keySettings.UsageId,
            ["v"] = "2026.296",
            ["lang"] = Loc.Current,
            ["os"] = Environment.OSVersion.Version.ToString(3),
            ["renew"] = renew,
            ["min"] = pending[0],
            ["sessions"] = pending[1],
            ["go"] = pending[2],
            ["asst"] = pending[3],
            ["mcp"] = pending[4],
            ["univ"] = ConfiguredUniverses(),
        }.ToJsonString();
    }

    /// <summary>Retire du compteur en attente ce que l'envoi transmet : sans le signe, un envoi refusé effaçait l'accumulation.</summary>
    private void MovePending(int[] sent, int sign)
    {
        // With sign 1 the sent amounts are taken out; with -1 they are put back. Results are
        // clamped at 0, and only indexes present in both arrays are touched. Example: 20 pending
        // minutes with 17 sent leaves 3 at sign 1, and a later sign -1 adds the 17 back.
        var pending = keySettings.UsagePending;
        for (int i = 0; i < pending.Length && i < sent.Length; i++)
        {
            pending[i] = Math.Max(0, pending[i] - (sign * sent[i]));
        }
    }

    /// <summary>
    /// Returns true only for a success status code. A timeout or any other exception gives false,
    /// so callers never see a throw. A new client with the given timeout is created and disposed on
    /// each call.
    /// </summary>
    private static async Task<bool> PostUsage(string url, string body, TimeSpan timeout)
    {
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = timeout };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("DorviVex/2026.296");
            // ConfigureAwait(false) keeps the continuation off the UI thread.
            using var response = await http.PostAsync(url, new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false; // coupure réseau, serveur absent : aucun effet
        }
    }

    /// <summary>Envoi au maximum quotidien ; rattrape aussi un ordinateur demeuré éteint.</summary>
    private void MaybeSendUsage()
    {
        // Nothing is collected or sent while usage statistics are not allowed.
        if (!UsageAllowed)
        {
            return;
        }
        // Skips when the last-send timestamp parses and falls on today's date. An empty or
        // unparsable value lets the send go ahead.
        if (DateTime.TryParse(keySettings.UsageLastSent, out var last) && last.Date == DateTime.Now.Date)
        {
            return;
        }
        CollectUsage();
        var body = UsageBody(out var sent);
        string url = keySettings.UsageUrl ?? "https://usage.example/dorvivex/stats.php?app=1";
        keySettings.UsageLastSent = DateTime.Now.ToString("o"); // marqué avant l'envoi : un processus coupé en plein vol n'est pas renvoyé deux fois dans la journée
        // Pending counts are reduced and settings saved before the background post starts, so the
        // reduction is already on disk whatever the post does.
        MovePending(sent, 1);
        SaveSettings();
        // The post runs on the thread pool; the task is discarded, so its outcome is handled only
        // inside the lambda.
        _ = Task.Run(async () =>
        {
            if (await PostUsage(url, body, TimeSpan.FromSeconds(10)).ConfigureAwait(false))
            {
                // The timestamp and save are done back on the UI thread, where the rest of the
                // settings code runs.
                Dispatcher.Invoke(() =>
                {
                    keySettings.UsageLastSent = DateTime.Now.ToString("o");
                    SaveSettings();
                });
            }
            else
            {
                // Clearing the timestamp makes the same-day check fail to parse, so it no longer
                // blocks the next attempt.
                Dispatcher.BeginInvoke(() => { MovePending(sent, -1); keySettings.UsageLastSent = ""; SaveSettings(); }); // réseau ou serveur coupé : on retentera au prochain lancement, les compteurs restent
            }
        });
    }

    /// <summary>À la fermeture : envoi synchrone de deux secondes au plus, seulement s'il reste quelque chose. Un délestage des processus peut le couper : le quotidien suivant rattrape.</summary>
    private void SaveUsageOnExit()
    {
        if (!UsageAllowed)
        {
            return;
        }
        try
        {
            // The latest minutes and counts are gathered first. If no slot is above zero there is
            // nothing to report and no request is made.
            CollectUsage();
            if (!keySettings.UsagePending.Any(n => n > 0))
            {
                return;
            }
            var body = UsageBody(out var sent);
            string url = keySettings.UsageUrl ?? "https://usage.example/dorvivex/stats.php?app=1";
            // The post has a 1.5-second client timeout inside a 2-second wait, so closing is held
            // up for about two seconds at most. Pending is reduced only when the task finished in
            // time and reported success; otherwise the counts stay for the next daily send.
            var send = Task.Run(() => PostUsage(url, body, TimeSpan.FromSeconds(1.5)));
            if (send.Wait(TimeSpan.FromSeconds(2)) && send.Result)
            {
                MovePending(sent, 1);
            }
        }
        catch { /* statistiques facultatives */ }
    }

    private void OnUsageStats(object sender, RoutedEventArgs e)
    {
        // The menu item's check state becomes the setting. Turning statistics off also discards
        // the pending counts, so nothing gathered earlier can be sent later.
        keySettings.UsageStats = UsageMenuItem.IsChecked;
        if (!keySettings.UsageStats)
        {
            keySettings.UsagePending = new int[5];
        }
        SaveSettings();
        AppLog.Info("stats", keySettings.UsageStats ? Loc.T("Statistiques anonymes d'utilisation : activées.") : Loc.T("Statistiques anonymes d'utilisation : désactivées, plus rien n'est envoyé."));
        if (keySettings.UsageStats && usageTimer == null)
        {
            StartUsageStats(); // activé en cours de session : sans minuterie créée, le temps d'utilisation serait compté sans jamais être envoyé
        }
    }

    /// <summary>
    /// Null whenever the visualizer is not listening.
    /// </summary>
    public DmxInput? Visualizer => visInput;

    /// <summary>Démarre l'écoute du réseau pour la simulation. Message à montrer s'il refuse.</summary>
    public string StartVisualizer()
    {
        // Any running input is closed first, so only one listener exists. Returns an empty string
        // on success and a message to show otherwise.
        StopVisualizer();
        if (!keySettings.VisualizerArtNet && !keySettings.VisualizerSacn)
        {
            return Loc.T("Cochez Art-Net, sACN ou les deux.");
        }
        try
        {
            // The bind address comes from settings; a missing or unparsable value passes null to
            // DmxInput.
            visInput = new DmxInput(engineUniverses, keySettings.VisualizerArtNet, keySettings.VisualizerSacn,
                System.Net.IPAddress.TryParse(keySettings.VisualizerBind ?? "", out var b) ? b : null);
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            // After a socket error the field stays null, so the visualizer counts as off.
            visInput = null;
            return Loc.T("Réception impossible : {0}", ex.Message);
        }
        // Output, window title and simulation are refreshed after the input changes.
        // StopVisualizer repeats the same three steps when leaving visualizer mode.
        ApplyLiveOutput();
        UpdateWindowTitle();
        AppLog.Info("dmx", Loc.T("Mode visualiseur : la simulation montre le DMX reçu du réseau, la sortie de DorviVex est coupée"));
        RefreshSim();
        return "";
    }

    public void StopVisualizer()
    {
        // Does nothing when no input is running, which lets StartVisualizer call it
        // unconditionally.
        if (visInput == null)
        {
            return;
        }
        visInput.Dispose();
        visInput = null;
        ApplyLiveOutput();
        UpdateWindowTitle();
        AppLog.Info("dmx", Loc.T("Mode visualiseur arrêté : DorviVex pilote de nouveau sa sortie"));
        RefreshSim();
    }

    /// <summary>
    /// Returns null when the visualizer is off, otherwise whatever the input copies into the given
    /// buffers.
    /// </summary>
    private byte[][]? VisualizerFrame(byte[][] into) => visInput?.CopyTo(into, engineUniverses);

    public string WebRemoteStatus { get; private set; } = "";

    private void OnVisualizer(object sender, RoutedEventArgs e)
    {
        // Only one visualizer window exists: a loaded one is brought forward, and the Closed
        // handler clears the field so the next call builds a new one. The media folder falls back
        // to DataDir when the show has none.
        if (visualizerWindow != null && visualizerWindow.IsLoaded)
        {
            visualizerWindow.Activate();
            return;
        }
        visualizerWindow = new VisualizerWindow(this, keySettings, SaveSettings, () => MediaDirForShow() ?? DataDir) { Owner = this };
        visualizerWindow.Closed += (_, _) => visualizerWindow = null;
        LocUi.Localize(visualizerWindow);
        visualizerWindow.Show();
    }

    private void StartWebRemote()
    {
        if (App.Studio)
        {
            return; // Studio a le sien ; si les exécutables se trouvaient dans le même dossier, se battre pour le même port ferait tomber les deux (et sa page montrerait la page de production)
        }
        // The previous server is disposed first. A restart from the settings window therefore
        // releases the old port, and disabling the remote leaves no server running.
        webRemote?.Dispose();
        webRemote = null;
        if (!keySettings.WebRemoteEnabled)
        {
            WebRemoteStatus = Loc.T("Télécommande web désactivée");
            return;
        }
        try
        {
            // Remote commands are queued onto the UI thread with BeginInvoke, so the server thread
            // does not wait for them to run. The PIN is passed as a lambda that reads the current
            // setting whenever called. An unparsable bind address passes null.
            webRemote = new WebRemoteServer(keySettings.WebRemotePort,
                WebRemotePage,
                WebRemoteStateFromAnyThread,
                m => Dispatcher.BeginInvoke(() => ExecuteRemote(m)),
                () => keySettings.WebRemotePin,
                System.Net.IPAddress.TryParse(keySettings.WebRemoteBind ?? "", out var ip) ? ip : null);
            WebRemoteStatus = Loc.T("Télécommande web : http://{0}:{1}/", PoursuiteServer.LocalIp(), keySettings.WebRemotePort);
            AppLog.Info("télécommande", WebRemoteStatus);
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            // When the port cannot be opened, webRemote stays null and the status text carries the
            // socket message.
            WebRemoteStatus = Loc.T("Télécommande web : le port {0} est déjà utilisé ou refusé ({1})", keySettings.WebRemotePort, ex.Message);
            AppLog.Warn("télécommande", WebRemoteStatus);
        }
    }

    /// <summary>
    /// Entries are split on commas or semicolons and trimmed. One rejected by
    /// MidiMap.TryUniverseChannel becomes (0, 0) and is dropped by the universe check. At most the
    /// first 16 valid entries are kept, and universe and channel stay 1-based here.
    /// </summary>
    private List<(int, int)> WebRemoteFaders() =>
        (keySettings.WebRemoteFaders ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
        .Select(x => MidiMap.TryUniverseChannel(x.Trim(), out int u, out int c) ? (u, c) : (0, 0))
        .Where(x => x.Item1 > 0).Take(16).ToList();

    private string WebRemoteStateFromAnyThread()
    {
        // Called from the server's threads, so the state is built on the UI thread with a
        // two-second limit; any exception yields an empty JSON object.
        try
        {
            return Dispatcher.Invoke(WebRemoteState, System.Windows.Threading.DispatcherPriority.Normal, CancellationToken.None, TimeSpan.FromSeconds(2));
        }
        catch { return "{}"; }
    }

    private string WebRemoteState()
    {
        // Without an engine, the page receives an empty object.
        if (engine == null) return "{}";
        var s = engine.Snapshot();
        var hooks = MakeDmxHooks();
        var infos = new Dictionary<int, DmxChannelInfo>();
        // Universe and channel from settings are 1-based, so one is subtracted for the engine,
        // channel info and hook calls. Channel info is built once per universe and reused from
        // infos. Channels above 512 get an empty label.
        var faders = WebRemoteFaders().Select(f =>
        {
            if (!infos.TryGetValue(f.Item1 - 1, out var info)) infos[f.Item1 - 1] = info = DmxChannelInfo.Build(patch, f.Item1 - 1);
            return new
            {
                u = f.Item1, c = f.Item2, label = f.Item2 <= 512 ? info.Describe(f.Item2 - 1) : "",
                value = engine.Peek(f.Item1 - 1, f.Item2 - 1), taken = hooks.IsTaken(f.Item1 - 1, f.Item2 - 1)
            };
        }).ToList();
        // scene is CurrentStep + 1, and the page shows the number only when it is above 0.
        // Example: CurrentStep 2 gives scene 3, with its name from Steps[2] and next from Steps[3]
        // if that exists. A CurrentStep outside the list gives the localized ready label. bpm is 0
        // when no tempo source is set, and otherwise is rounded to one decimal.
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            scene = s.CurrentStep + 1,
            name = s.CurrentStep >= 0 && s.CurrentStep < show.Steps.Count ? show.Steps[s.CurrentStep].Name : Loc.T("Prêt"),
            next = s.CurrentStep + 1 < show.Steps.Count ? show.Steps[s.CurrentStep + 1].Name : "",
            paused = s.Paused,
            blackout = s.Blackout,
            go = GoAllowed(engine, show, s) || IsLineWait(s.WaitKey),
            bpm = string.IsNullOrEmpty(Tempo.Source) ? 0 : Math.Round(Tempo.Bpm, 1),
            scenes = show.Steps.Select(st => st.Name).ToList(),
            faders
        });
    }

    /// <summary>Page servie sur le téléphone : grosse, sans cadre ni menu.</summary>
    private string WebRemotePage()
    {
        // Each label is fetched through the dispatcher and serialized as a JSON string. It can
        // then sit in the script as a quoted literal with quotes and backslashes escaped.
        string L(string fr) => System.Text.Json.JsonSerializer.Serialize(Dispatcher.Invoke(() => Loc.T(fr)));
        var html = new System.Text.StringBuilder();
        // The script toggles the classes #go.on, #black.on, .scene.cur and .fader.taken from the
        // polled state.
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
        // Reset asks for confirmation on the phone first. The play/pause button sends whichever
        // command matches the last polled paused state.
        html.Append("<div class=\"row\"><button id=\"pp\" onclick=\"run(st.paused?'play':'pause')\"></button><button onclick=\"if(confirm(T.resetQ))run('reset')\" id=\"reset\"></button></div>");
        html.Append("<div class=\"row\"><button id=\"tap\" onclick=\"run('tap')\">TAP</button></div>");
        html.Append("<div id=\"fwrap\"><h2 id=\"fh\"></h2><div id=\"faders\"></div><div class=\"row\"><button onclick=\"run('release')\" id=\"relall\"></button></div></div>");
        html.Append("<h2 id=\"sh\"></h2><div id=\"scenes\"></div></main><script>");
        html.Append("const T={back:").Append(L("◀ Retour")).Append(",black:").Append(L(OtherBlackout)).Append(",pause:").Append(L("Pause")).Append(",play:").Append(L("Lecture")).Append(",reset:").Append(L("Prêt")).Append(",resetQ:").Append(L("Revenir à « Prêt » (scène noire, médias arrêtés) ?")).Append(",next:").Append(L("Ensuite : ")).Append(",scenes:").Append(L("Scènes")).Append(",faders:").Append(L("Potentiomètres")).Append(",relall:").Append(L("Rendre les canaux à la conduite")).Append(",pin:").Append(L("Code PIN de la télécommande")).Append(",lost:").Append(L("DorviVex ne répond pas")).Append("};");
        // The script keeps the PIN in localStorage and appends it to every request; a 403 prompts
        // for a new one and rejects with 0, which poll does not report as lost. State is polled
        // every 500 ms and 120 ms after each command. Scene buttons and fader rows are rebuilt
        // only when names, current scene or fader set change. Slider moves are sent 60 ms after
        // the last input, and polled values reach sliders only 800 ms after the last local move.
        html.Append("\nlet pin=localStorage.getItem('dspin')||'';let st={};let sending=0;\nfor(const id of ['back','reset','relall'])document.getElementById(id).textContent=T[id];\ndocument.getElementById('sh').textContent=T.scenes;document.getElementById('fh').textContent=T.faders;\nfunction api(p){return fetch(p+(p.includes('?')?'&':'?')+'pin='+encodeURIComponent(pin)).then(r=>{if(r.status==403){pin=prompt(T.pin)||'';localStorage.setItem('dspin',pin);throw 0}return r.json()})}\nfunction run(c,a){api('/api/do?c='+c+(a?'&a='+a:'')).then(()=>setTimeout(poll,120)).catch(()=>{})}\nlet lastScenes='',lastFaders='';\nfunction render(){\n document.getElementById('now').textContent=(st.scene>0?st.scene+' · ':'')+st.name;\n document.getElementById('next').textContent=st.next?T.next+st.next:'';\n document.getElementById('go').className=st.go?'on':'';\n const b=document.getElementById('black');b.textContent=T.black;b.className=st.blackout?'on':'';\n document.getElementById('pp').textContent=st.paused?T.play:T.pause;\n document.getElementById('tap').textContent=st.bpm?'TAP · '+st.bpm+' BPM':'TAP';\n const sk=JSON.stringify(st.scenes)+st.scene;\n if(sk!==lastScenes){lastScenes=sk;const d=document.getElementById('scenes');d.innerHTML='';\n  st.scenes.forEach((n,i)=>{const e=document.createElement('button');e.className='scene'+(i+1===st.scene?' cur':'');e.textContent=(i+1)+' · '+n;e.onclick=()=>run('scene',i+1);d.appendChild(e)})}\n document.getElementById('fwrap').style.display=st.faders&&st.faders.length?'':'none';\n const fk=JSON.stringify((st.faders||[]).map(f=>[f.u,f.c,f.label]));\n const box=document.getElementById('faders');\n if(fk!==lastFaders){lastFaders=fk;box.innerHTML='';(st.faders||[]).forEach(f=>{\n  const r=document.createElement('div');r.className='fader';r.dataset.k=f.u+'.'+f.c;\n  r.innerHTML='<label></label><input type=range min=0 max=255><span></span><button>×</button>';\n  r.querySelector('label').textContent=f.u+'.'+f.c+' '+f.label;\n  const inp=r.querySelector('input');let t=0;\n  inp.oninput=()=>{r.querySelector('span').textContent=inp.value;sending=Date.now();clearTimeout(t);t=setTimeout(()=>run('fader',f.u+','+f.c+','+inp.value),60)};\n  r.querySelector('button').onclick=()=>run('release',f.u+','+f.c);box.appendChild(r)})}\n (st.faders||[]).forEach(f=>{const r=box.querySelector('[data-k=\"'+f.u+'.'+f.c+'\"]');if(!r)return;r.className='fader'+(f.taken?' taken':'');\n  if(Date.now()-sending>800){r.querySelector('input').value=f.value;r.querySelector('span').textContent=f.value}})\n}\nfunction poll(){api('/api/state').then(s=>{st=s;document.getElementById('err').textContent='';render()}).catch(e=>{if(e!==0)document.getElementById('err').textContent=T.lost})}\npoll();setInterval(poll,500);\n");
        html.Append("</script></body></html>");
        return html.ToString();
    }

    private void OnWebRemoteSettings(object sender, RoutedEventArgs e)
    {
        if (webRemoteWindow != null && webRemoteWindow.IsLoaded)
        {
            webRemoteWindow.Activate();
            return;
        }
        // The settings window's save callback also restarts the server, so port, bind and enable
        // changes take effect at once.
        webRemoteWindow = new WebRemoteWindow(this, keySettings, () => { SaveSettings(); StartWebRemote(); }) { Owner = this };
        webRemoteWindow.Closed += (_, _) => webRemoteWindow = null;
        LocUi.Localize(webRemoteWindow);
        webRemoteWindow.Show();
    }

    // Venue wizard, starter show and demo opening at launch.
    private void MaybeWelcome()
    {
        // AutomationPort : poursuite_test.exe ne doit pas ouvrir la fenêtre d'accueil.
        if ((keySettings.WelcomeAtStartup ?? freshInstall) && App.AutomationPort == null)
        {
            // An unset WelcomeAtStartup falls back to freshInstall, and a set automation port
            // opens nothing. The first-steps window follows only on a fresh install with steps
            // left undone.
            OnWelcome(this, new RoutedEventArgs());
            if (freshInstall && keySettings.FirstStepsDone.Count < FirstSteps().Count)
            {
                OpenFirstSteps();
            }
        }
    }

    private void OnWelcome(object sender, RoutedEventArgs e)
    {
        // The dialog gets the settings and the same show-at-startup default. Settings are written
        // after it closes, whatever was chosen, and a choice outside the three cases opens
        // nothing.
        var welcome = new WelcomeWindow(keySettings, keySettings.WelcomeAtStartup ?? freshInstall) { Owner = this };
        LocUi.Localize(welcome);
        welcome.ShowDialog();
        SaveKeySettings();
        switch (welcome.Choice)
        {
            case WelcomeWindow.Pick.Demo:
                RunDemo();
                break;
            case WelcomeWindow.Pick.FirstShow:
                RunFirstShow(preferCurrent: false);
                break;
            case WelcomeWindow.Pick.Venue:
                RunVenueWizard();
                break;
        }
    }

    private void SaveKeySettings()
    {
        // Without a settings path nothing is written, and a failed write is ignored.
        if (settingsPath != null)
        {
            try { Core.Files.JsonStore.Save(settingsPath, keySettings, false); } catch { /* settings not writable */ }
        }
    }

    /// <summary>New user: open the demo show, if the fixtures are available.</summary>
    private void RunDemo()
    {
        // The located data folder is preferred over DataDir; with neither, or with no demo show,
        // nothing happens.
        string? dataDir = Core.Files.DataLocator.FindDataDir() ?? DataDir;
        if (dataDir == null || FirstLaunchShow(dataDir) is not { } demo)
        {
            return;
        }
        // When the demo is already the open show (case-insensitive path compare), it is not
        // reopened and no save prompt appears. Cancelling the prompt keeps the current show and
        // skips playback.
        if (!string.Equals(demo, showPath, StringComparison.OrdinalIgnoreCase))
        {
            if (!ConfirmSaveIfDirty())
            {
                return;
            }
            OpenShowFile(demo);
        }
        PlayFromTop();
    }

    private void RunFirstShow(bool preferCurrent)
    {
        string? dataDir = Core.Files.DataLocator.FindDataDir() ?? DataDir; // fixtures file: working dir (dev) or data\ next to the exe
        if (dataDir == null)
        {
            return;
        }
        // Cancelling the save prompt stops before the wizard opens.
        if (!ConfirmSaveIfDirty())
        {
            return;
        }
        // preferCurrent is passed through to the wizard; RunVenueWizard calls this method with
        // true. A created show is opened and played from the top. Otherwise a request for the AI
        // path opens that window, even when the wizard was not confirmed.
        var wizard = new FirstShowWizard(dataDir, venuePath, patch?.Venue.Name, preferCurrent) { Owner = this };
        LocUi.Localize(wizard);
        bool ok = wizard.ShowDialog() == true;
        if (ok && wizard.CreatedShow is { } created)
        {
            OpenCreatedShow(created);
        }
        else if (wizard.WantsAi)
        {
            OnAiShow(this, new RoutedEventArgs());
        }
    }

    private void OnAiShow(object sender, RoutedEventArgs e)
    {
        // The AI window needs a loaded patch; without one, or without a data folder, a message is
        // shown instead. A loaded window is reused rather than duplicated.
        string? dataDir = patch != null ? Core.Files.DataLocator.FindDataDir() ?? DataDir : null;
        if (dataDir == null)
        {
            MessageBox.Show(Loc.T("Aucune salle chargée."), "DorviVex");
            return;
        }
        if (aiShowWindow != null && aiShowWindow.IsLoaded)
        {
            aiShowWindow.Activate();
            return;
        }
        // Runs when the AI window hands back a show path. After the save prompt, it opens the
        // file, records it as recent and switches the simulation to the current-scene view.
        aiShowWindow = new AiShowWindow(patch!, dataDir, path =>
        {
            if (!ConfirmSaveIfDirty())
            {
                return;
            }
            OpenShowFile(path);
            AddRecentShow(path);
            SimViewMode.SelectedIndex = 1;
        })
        { Owner = this };
        aiShowWindow.Closed += (_, _) => aiShowWindow = null;
        LocUi.Localize(aiShowWindow);
        aiShowWindow.Show();
    }

    private void OpenCreatedShow(string created)
    {
        // The show is opened, listed as recent, then started from its first scene.
        OpenShowFile(created);
        AddRecentShow(created);
        PlayFromTop();
    }

    /// <summary>Fresh show: point the sim at the top, GO runs the first scene.</summary>
    private void PlayFromTop()
    {
        SimViewMode.SelectedIndex = 1; // "Current scene" matches what the playback timer starts with
        if (show.Steps.Count > 0)
        {
            StepList.SelectedIndex = 0;
        }
        // Without an engine, only the view and list selection change.
        if (engine == null)
        {
            return;
        }
        engine.JumpTo(0);
        engine.Paused = false; // the idle cycle must not steal the first lighting cue
    }

    private void RunVenueWizard()
    {
        string? dataDir = Core.Files.DataLocator.FindDataDir() ?? DataDir;
        // Needs a data folder, a loaded patch and a venue path; otherwise nothing happens.
        if (dataDir == null || patch == null || venuePath == null)
        {
            return;
        }
        if (!ConfirmSaveIfDirty())
        {
            return;
        }
        var wizard = new VenueWizard(dataDir, LibraryDirFor(patch.Venue, VenueDir)) { Owner = this };
        LocUi.Localize(wizard);
        // An unconfirmed dialog or no created venue leaves the current venue and show in place.
        if (wizard.ShowDialog() != true || wizard.CreatedVenue is not { } created)
        {
            return;
        }
        // After the switch, the venue name read from patch.Venue names both the new show and its
        // file.
        SwitchVenue(created);
        // New venue: fresh show, while keeping the old one untouched on disk.
        string safe = Core.Qlc.FixtureLibrary.Safe(patch.Venue.Name, "show");
        // The file name is the cleaned venue name plus ".show.json". If that exists, " (2)", "
        // (3)" and so on are tried until one is free: with "Hall.show.json" present, the show goes
        // to "Hall (2).show.json".
        string dir = Path.Combine(dataDir, safe);
        string stored = dir + ".show.json";
        for (int i = 2; File.Exists(stored); i++)
        {
            stored = $"{dir} ({i}).show.json";
        }
        // The new show starts with a single scene, and its speech language comes from
        // NewShowSpeechLanguage.
        show = new DorviVex.Core.Files.Show
        {
            Name = patch.Venue.Name,
            Venue = patch.Venue.Name,
            Steps = { new DorviVex.Core.Files.ShowStep { Name = Loc.T("Scène 1") } },
            SpeechLanguage = NewShowSpeechLanguage(),
        };
        showPath = stored;
        SaveShow();
        AfterShowSwitched();
        AddRecentShow(stored);
        SimViewMode.SelectedIndex = 1;
        // Prochaine étape évidente : sans brancher d'interface, rien ne sort, et selon la version les projecteurs importés restent empilés à la position par défaut ; l'utilisateur croit à un bug et recommence tout l'assistant sans savoir pourquoi (retour 2026-05-30).
        bool firstShow = MessageBox.Show(this, Loc.T(
                "Votre salle « {0} » est prête : {1} projecteurs, groupés par modèle.\n\nPour piloter les vrais projecteurs, branchez votre interface puis réglez-la dans Salle → Connexions DMX. Les positions s'ajustent dans Salle → Fixtures, adresses, positions.\n\nCréer maintenant un premier show sur une musique, avec ces projecteurs ?",
                patch.Venue.Name, patch.Venue.Fixtures.Count),
            Loc.T("Déclarer mes projecteurs"), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes;
        // Answering Yes opens the first-show wizard with preferCurrent set; No ends here with the
        // one-scene show open.
        if (firstShow)
        {
            RunFirstShow(preferCurrent: true);
        }
    }
}
