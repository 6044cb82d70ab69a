/*
 * Serves an embedded phone prompter page, starts the licensed ppip server with file names kept
 * inside the data folder, applies "ambi:" colour messages from the video pipe, and opens chained
 * shows. Manual controls, the trajectory preview, the pursuit and the faders are merged into one
 * set of per-universe mask and value arrays that PushManualOverlay hands to the engine. Manual
 * edits are written to the venue file once edits stop for 1.5 s. DMX connection edits are saved
 * and then followed by OnRestart, which restarts the engine and recompiles. Most handlers share
 * patch, engine, venuePath and venueRevision, and stop or warn when no venue is loaded.
 */
using System.Windows;
using System.Windows.Documents;
using DorviVex.Core.Files;

namespace DorviVex.App;

public partial class MainWindow {
    /// <summary>
    /// The page opens a WebSocket to /ws?ctl=prompteur on its own host and reconnects 1.5 s after
    /// any close. A "script" message rebuilds the list, and every message resets idx and blank and
    /// scrolls the current item to 30% of the list height. The page sends only next, prev, blank,
    /// again and goto:i. Text size stays between 12 and 40 px and is kept in localStorage. Tapping
    /// an item shows its "Afficher ici" button for 4 s.
    /// </summary>
    private static string PrompterControlHtml() => """
    <!doctype html><html lang="fr"><head>
    <meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1,viewport-fit=cover">
    <meta name="theme-color" content="#0e0e12">
    <title>DorviVex — Prompteur</title><style>
     *{box-sizing:border-box;margin:0;-webkit-tap-highlight-color:transparent}
     html,body{height:100%}
     body{background:#0e0e12;color:#e8e8ee;font-family:system-ui,'Segoe UI',sans-serif;display:flex;flex-direction:column;overflow:hidden}
     header{display:flex;align-items:center;gap:10px;padding:10px 14px;background:#16161c;border-bottom:1px solid #26262e}
     #title{flex:1;font-weight:600;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
     #pos{font-variant-numeric:tabular-nums;color:#9aa0b5}
     #dot{width:10px;height:10px;border-radius:50%;background:#c33;flex:none}
     #dot.on{background:#3c3}
     .sz{background:#24242c;color:#e8e8ee;border:0;border-radius:6px;padding:6px 10px;font-size:15px}
     #banner{display:none;background:#6e1414;color:#fff;text-align:center;padding:6px;font-size:14px}
     body.off #banner{display:block}
     #list{flex:1;overflow-y:auto;padding:30vh 0 40vh;-webkit-overflow-scrolling:touch}
     .it{position:relative;padding:10px 16px 10px 14px;border-left:4px solid transparent;opacity:.55}
     .it.done{opacity:.35}
     .it.cur{opacity:1;background:#1e2333;border-left-color:#f2d64b}
     .it.next{opacity:.9}
     .w{font-weight:700;font-size:.8em;letter-spacing:.03em}
     .t{line-height:1.35}
     .sc{padding:14px 16px 4px;color:#9aa0b5;font-size:.8em;text-transform:uppercase;letter-spacing:.06em}
     .go{display:none;position:absolute;right:10px;top:50%;transform:translateY(-50%);background:#f2d64b;color:#111;
       border:0;border-radius:8px;padding:10px 14px;font-weight:700;font-size:15px}
     .it.pick .go{display:block}
     footer{display:flex;gap:10px;padding:10px 12px calc(10px + env(safe-area-inset-bottom));background:#16161c;border-top:1px solid #26262e}
     footer button{border:0;border-radius:12px;font-size:20px;font-weight:700;color:#fff;padding:18px 0}
     #prev{flex:1;background:#2c2c36}
     #blank{flex:1;background:#2c2c36;font-size:16px}
     body.blank #blank{background:#8a1c1c}
     #next{flex:2.4;background:#2f6d3a;font-size:22px}
     #again{display:none;flex:1;background:#2c3f6d;font-size:16px}
     body.rehearse #again{display:block}
     .q{font-size:.8em;color:#9aa0b5;margin-bottom:4px;line-height:1.3}
     #empty{display:none;padding:40px 20px;text-align:center;color:#9aa0b5}
     body.none #empty{display:block}
     body.none footer{opacity:.4;pointer-events:none}
    </style></head><body class="off">
    <header><span id="dot"></span><span id="title">Prompteur</span><span id="pos"></span>
    <button class="sz" id="smaller" aria-label="Texte plus petit">A−</button><button class="sz" id="bigger" aria-label="Texte plus grand">A+</button></header>
    <div id="banner">Liaison perdue avec DorviVex — reconnexion…</div>
    <div id="empty">Aucun texte de prompteur dans ce show.<br>Dans DorviVex : Fichier → Prompteur… → Importer un texte.</div>
    <div id="list"></div>
    <footer><button id="prev">◀</button><button id="blank">NOIR</button><button id="again">REDIRE</button><button id="next">SUIVANT ▶</button></footer>
    <script>
    var ws=null,pages=[],idx=0,blank=false,pickTimer=0,size=18;
    try{var v=parseInt(localStorage.getItem('dsPrompterSize'),10);if(v>=12&&v<=40)size=v}catch(e){}
    function $(id){return document.getElementById(id)}
    function applySize(){$('list').style.fontSize=size+'px';try{localStorage.setItem('dsPrompterSize',size)}catch(e){}}
    function send(c){if(ws&&ws.readyState===1)ws.send(c)}
    function build(){
      var L=$('list');L.textContent='';
      pages.forEach(function(p,i){
        if(p.s){var h=document.createElement('div');h.className='sc';h.textContent='# '+p.s;L.appendChild(h)}
        var d=document.createElement('div');d.className='it';d.id='p'+i;
        if(p.q){var q=document.createElement('div');q.className='q';var qw=document.createElement('b');qw.style.color=p.q.c;
          qw.textContent=p.q.w+' ';q.appendChild(qw);q.appendChild(document.createTextNode(p.q.t));d.appendChild(q)}
        if(p.w){var w=document.createElement('div');w.className='w';w.style.color=p.c;
          w.textContent=p.w+(p.n>1?' (suite)':'');d.appendChild(w)}
        var t=document.createElement('div');t.className='t';t.textContent=p.t;d.appendChild(t);
        var g=document.createElement('button');g.className='go';g.textContent='Afficher ici';
        g.onclick=function(e){e.stopPropagation();send('goto:'+i);unpick()};d.appendChild(g);
        d.onclick=function(){pick(d)};
        L.appendChild(d);
      });
      document.body.classList.toggle('none',pages.length===0);
    }
    function pick(d){unpick();d.classList.add('pick');pickTimer=setTimeout(unpick,4000)}
    function unpick(){clearTimeout(pickTimer);var x=document.querySelector('.it.pick');if(x)x.classList.remove('pick')}
    function mark(scroll){
      var prev=document.querySelectorAll('.it.cur,.it.next,.it.done');
      for(var k=0;k<prev.length;k++)prev[k].classList.remove('cur','next','done');
      for(var i=0;i<pages.length;i++){var e=$('p'+i);if(!e)continue;
        if(i<idx)e.classList.add('done');else if(i===idx)e.classList.add('cur');else if(i===idx+1)e.classList.add('next')}
      $('pos').textContent=pages.length?(idx+1)+' / '+pages.length:'';
      document.body.classList.toggle('blank',blank);
      $('blank').textContent=blank?'TEXTE':'NOIR';
      var c=$('p'+idx);
      if(c&&scroll){var L=$('list');L.scrollTo({top:c.offsetTop-L.clientHeight*0.3,behavior:'smooth'})}
    }
    function connect(){
      ws=new WebSocket((location.protocol==='https:'?'wss://':'ws://')+location.host+'/ws?ctl=prompteur');
      ws.onopen=function(){document.body.classList.remove('off');$('dot').className='on'};
      ws.onmessage=function(e){try{var d=JSON.parse(e.data);
        if(d.type==='script'){pages=d.pages||[];$('title').textContent=d.title||'Prompteur';
          document.body.classList.toggle('rehearse',!!d.rehearse);build()}
        idx=d.idx||0;blank=!!d.blank;mark(true)}catch(x){}};
      ws.onclose=function(){document.body.classList.add('off');$('dot').className='';setTimeout(connect,1500)};
      ws.onerror=function(){try{ws.close()}catch(x){}};
    }
    $('next').onclick=function(){send('next')};
    $('prev').onclick=function(){send('prev')};
    $('blank').onclick=function(){send('blank')};
    $('again').onclick=function(){send('again')};
    $('smaller').onclick=function(){size=Math.max(12,size-2);applySize()};
    $('bigger').onclick=function(){size=Math.min(40,size+2);applySize()};
    // A Bluetooth presenter paired with the phone sends these keys.
    addEventListener('keydown',function(e){
      var k=e.key;
      if(k==='ArrowRight'||k==='ArrowDown'||k==='PageDown'||k===' '||k==='Enter'){send('next');e.preventDefault()}
      else if(k==='ArrowLeft'||k==='ArrowUp'||k==='PageUp'||k==='Backspace'){send('prev');e.preventDefault()}
      else if(k==='b'||k==='B'||k==='.'){send('blank');e.preventDefault()}
      else if(k==='r'||k==='R'){send('again');e.preventDefault()}
    });
    applySize();connect();
    </script></body></html>
    """;

    private void EnsurePpipServer() {
        // The lock keeps concurrent callers from creating two servers.
        lock (ppipLock) {
            // Returns early if a server already exists or when App.Studio is set.
            if (ppipServer != null || App.Studio) return;
            // Without the licence flag, ppipServer stays null, so a later call checks the licence
            // again.
            if (!DorviVex.Core.Licensing.Current.StageDevices) {
                DorviVex.Core.AppLog.Warn("ppip", DorviVex.Core.Loc.T("Players vidéo IP : licence DorviVex requise (non inclus dans la version gratuite)."));
                return;
            }
            try {
                // Each requested name is resolved through PpipFilePath under DataDir, or under the
                // current directory when DataDir is null. If construction throws, the field stays
                // null and the next call retries.
                ppipServer = new DorviVex.Core.PpipServer(name => PpipFilePath(DataDir ?? ".", name), 5555);
            } catch (Exception ex) {
                DorviVex.Core.AppLog.Error("ppip", DorviVex.Core.Loc.T("Serveur ppip impossible : ") + ex.Message);
            }
        }
    }
    /// <summary>
    /// Resolves name against baseDir and throws UnauthorizedAccessException if the result leaves
    /// the folder. Example: root C:\data with name ..\x gives C:\x, which fails the prefix test. A
    /// rooted name survives Path.Combine unchanged and passes only if it lies inside root.
    /// </summary>
    private static string PpipFilePath(string baseDir, string name) {
        var root = Path.GetFullPath(baseDir);
        var full = Path.GetFullPath(Path.Combine(root, name));
        // The trailing separator stops a sibling folder such as C:\data2 from matching the root
        // C:\data.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException(name);
        return full;
    }
    void OnVideoPipeMessage(string msg) {
        // Only messages starting with "ambi:", in any case, are handled.
        if (!msg.StartsWith("ambi:", StringComparison.OrdinalIgnoreCase)) return;
        // msg[5..] drops the five-character prefix, leaving for example "255,0,0,0,0,255".
        var parts = msg[5..].Split(',');
        // Needs exactly six parts, each a byte from 0 to 255. Anything else is ignored without a
        // log, as is a null engine.
        if (parts.Length == 6 &&
            byte.TryParse(parts[0], out byte a1) && byte.TryParse(parts[1], out byte a2) &&
            byte.TryParse(parts[2], out byte a3) && byte.TryParse(parts[3], out byte a4) &&
            byte.TryParse(parts[4], out byte a5) && byte.TryParse(parts[5], out byte a6))
            engine?.SetAmbiColors(a1, a2, a3, a4, a5, a6);
    }
    void OnChainRequested(string chainShow, int chainScene) {
        // The work is queued to the UI thread with BeginInvoke, so the caller does not wait for
        // the show to open.
        Dispatcher.BeginInvoke(new Action(() => {
            // Relative names resolve against the open show's folder, or else DataDir, or else the
            // current directory.
            var dir = showPath != null ? Path.GetDirectoryName(showPath)! : DataDir ?? ".";
            var target = Path.IsPathRooted(chainShow) ? chainShow : Path.Combine(dir, chainShow);
            // The ".show.json" suffix is appended only when the name as given doesn't exist and
            // lacks it. For example, "finale" becomes <dir>\finale.show.json.
            if (!File.Exists(target) && !target.EndsWith(".show.json", StringComparison.OrdinalIgnoreCase))
                target += ".show.json";
            if (!File.Exists(target)) {
                DorviVex.Core.AppLog.Warn("extra", DorviVex.Core.Loc.T("CHAIN : show introuvable « {0} »", chainShow));
                return;
            }
            // If the user cancels the save prompt, the chain is abandoned and the current show
            // stays open.
            if (!ConfirmSaveIfDirty()) return;
            OpenShowFile(target);
            // chainScene is 1-based and clamped into range. With 5 steps, 0 selects index 0 and 99
            // selects index 4.
            var targetIdx = Math.Clamp(chainScene - 1, 0, Math.Max(0, show.Steps.Count - 1));
            if (show.Steps.Count > 0) StepList.SelectedIndex = targetIdx;
        }));
    }

    /// <summary>
    /// Without a patch this returns an empty list. Stored venue connections win whenever there are
    /// any: entries with negative Index are dropped and the rest are ordered by Index. If every
    /// entry is negative, the list is empty and keySettings is not consulted. keySettings is used
    /// only when the venue lists no connections.
    /// </summary>
    List<DorviVex.Core.UniverseRoute> CurrentRoutes()
        => patch == null ? new()
            : patch.Venue.Connections.Count > 0
                ? patch.Venue.Connections.Where(r => r.Index >= 0).Select(r => r.Clone()).OrderBy(r => r.Index).ToList()
                : keySettings.EffectiveRoutes(patch.UniverseCount);

    // --- Commandes manuelles ------------------------------------------------

    void OnManualControls(object sender, RoutedEventArgs e) => OpenManualControls(this);
    void OnManualSaveTick(object? sender, EventArgs e) {
        // Stopping first makes the debounce timer fire once per burst of edits.
        manualSaveTimer?.Stop();
        if (patch == null || venuePath == null) return;
        try {
            // backup: true is passed to every manual save. A failed save is only logged, and
            // venueRevision is not bumped.
            DorviVex.Core.Files.JsonStore.Save(venuePath, patch.Venue, backup: true);
            venueRevision++;
        } catch (Exception ex) { DorviVex.Core.AppLog.Warn("salle", DorviVex.Core.Loc.T("manuel : ") + ex.Message); }
    }

    void OpenManualControls(Window owner) {
        // Manual controls act on the loaded venue, so without a patch only a message box appears.
        if (patch == null) { MessageBox.Show(DorviVex.Core.Loc.T("Aucune salle chargée."), "DorviVex"); return; }
        // A second request brings the open window forward instead of creating another one.
        if (manualWin is { IsLoaded: true }) { manualWin.Activate(); return; }
        // The timer is created once and reused by later windows.
        manualSaveTimer ??= new System.Windows.Threading.DispatcherTimer {
            Interval = TimeSpan.FromSeconds(1.5)
        };
        // Removing the handler before adding it keeps it attached exactly once, however often the
        // window is reopened.
        manualSaveTimer.Tick -= OnManualSaveTick;
        manualSaveTimer.Tick += OnManualSaveTick;
        // On each manual change, the overlay goes to the engine at once and the timer restarts.
        // The venue file is written 1.5 s after the last change.
        manualWin = new ManualControlWindow(patch, () => {
            PushManualOverlay();
            manualSaveTimer.Stop();
            manualSaveTimer.Start();
        }, AppIcon) { Owner = owner };
        // On close, a save still pending on the timer is flushed immediately.
        manualWin.Closed += (_, _) => {
            manualWin = null;
            if (manualSaveTimer?.IsEnabled == true) OnManualSaveTick(null, EventArgs.Empty);
        };
        manualWin.Show();
    }

    /// <summary>Recalcule les RÉGLAGES du sujet de l'aperçu + le forçage manuel
    /// et verse le tout au moteur.</summary>
    void PushManualOverlay() {
        if (patch == null || engine == null) return;
        // Each universe gets a 512-slot mask array and a 512-slot value array, all starting at
        // zero.
        int universes = patch.UniverseCount;
        var mask = new byte[universes][];
        var vals = new byte[universes][];
        for (int u = 0; u < universes; u++) {
            mask[u] = new byte[512];
            vals[u] = new byte[512];
        }
        // The four layers write into the same arrays. |= does not short-circuit, so every layer
        // runs even after an earlier one reports a contribution.
        bool any = AddTrajPreviewOverlay(mask, vals);
        any |= patch.AddManualOverlay(mask, vals);
        any |= AddPoursuiteOverlay(mask, vals);
        // Passed by ref, so AddFaderOverlay may replace the arrays themselves.
        any |= AddFaderOverlay(ref mask, ref vals);
        // When no layer contributed, nulls are passed to the engine instead of zero-filled arrays.
        engine.SetManualOverlay(any ? mask : null, any ? vals : null);
    }

    bool AddTrajPreviewOverlay(byte[][] mask, byte[][] vals) {
        // The field is read once into a local, so the null check and the render use the same
        // value.
        var preview = trajPreviewOut;
        // The preview counts only while a trajectory is being edited, the live toggle is on and a
        // venue is loaded.
        if (preview == null || editingTraj == null || LiveToggle.IsChecked != true || patch == null) return false;
        // The renderer writes levels into vals and flags the touched channels in mask.
        DorviVex.Core.Render.SceneRenderer.Render(patch, preview, vals, null, mask);
        return true;
    }

    void OnConnections(object sender, RoutedEventArgs e) {
        if (patch == null) { DorviVex.Core.AppLog.Warn("dmx", DorviVex.Core.Loc.T("Connexions : aucune salle chargée")); return; }
        ConnectionsWindow win;
        try {
            // Building the dialog reads the available USB ports. Any exception is logged in full
            // and shown, and the dialog is not opened.
            win = new ConnectionsWindow(CurrentRoutes(), patch.UniverseCount, DorviVex.Core.UsbProOutput.AvailablePorts()) {
                Owner = this, Title = DorviVex.Core.Loc.T("Connexions DMX — {0}", patch.Venue.Name),
            };
        } catch (Exception ex) {
            DorviVex.Core.AppLog.Error("dmx", DorviVex.Core.Loc.T("Connexions : ") + ex);
            MessageBox.Show(this, ex.Message, "Connexions DMX");
            return;
        }
        var ok = win.ShowDialog();
        DorviVex.Core.AppLog.Debug("dmx", DorviVex.Core.Loc.T("Connexions : dialogue fermé, résultat {0}", ok));
        // A cancelled or closed dialog leaves the venue routes untouched.
        if (ok != true) return;
        // The new routes are stored on the venue before the save, so they apply even when no venue
        // file exists.
        patch.Venue.Connections = win.Result;
        if (venuePath != null) {
            try {
                JsonStore.Save(venuePath, patch.Venue, backup: true);
                venueRevision++;
                NoteChange();
            } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Connexions DMX"); }
            DorviVex.Core.AppLog.Info("dmx", DorviVex.Core.Loc.T("Connexions enregistrées dans {0} : {1} univers",
                Path.GetFileName(venuePath), win.Result.Count));
        }
        // Runs after every accepted dialog, whether or not the file was written.
        OnRestart(sender, e);                  // remap à chaud vers la salle
        // Errors still listed in lastOutputErrors after the restart are shown together in one box.
        if (lastOutputErrors.Count > 0)
            MessageBox.Show(this, string.Join("\n", lastOutputErrors),
                DorviVex.Core.Loc.T("Connexions DMX — interfaces en échec"));
    }

    void OnCalibrate(object sender, RoutedEventArgs e) {
        // La lyre cible = celle de la sélection.
        if (patch == null) return;
        var targets = new List<PatchedFixture>();
        // A fixture qualifies if it has at least three position coordinates and a known definition
        // with PanMaxDeg above zero. It must also be selected directly or through any of its
        // groups.
        foreach (var f in patch.Venue.Fixtures)
            if (f.Position is { Length: >= 3 } && patch.Definitions.TryGetValue(f.Definition, out var d)
                && d.PanMaxDeg > 0 && (selectedTargets.Contains(f.Id)
                    || (groupsOfFixture.TryGetValue(f.Id, out var gs) && gs.Any(selectedTargets.Contains))))
                targets.Add(f);
        // Exactly one fixture must qualify. Otherwise a hint appears in StatsText and no window
        // opens.
        if (targets.Count != 1) {
            StatsText.Text = targets.Count == 0 ? DorviVex.Core.Loc.T("Calibrer : sélectionnez une lyre") : DorviVex.Core.Loc.T("Calibrer : une seule lyre à la fois");
            return;
        }
        var head = targets[0];
        patch.Definitions.TryGetValue(head.Definition, out var hdef);
        var pos = head.Position!;
        // Any calibration window still open is closed before the new one opens.
        calibWin?.Close();                                  // une fenêtre par lyre à la fois
        // The venue path is captured now, so later saves from this window go to the file open at
        // this moment.
        var calVenuePath = venuePath;
        calibWin = new CalibrationWindow(head.Name, head.Calibration,
            () => engine == null ? null : (engine.CurrentPtr(pos[0], pos[1], pos[2]), engine.CurrentLevel(head.Id)),
            (pan, tilt) => engine?.NudgeTarget(head.Id, pan, tilt),
            zi => {
                // The fixture is looked up again by Id. If it has gone, the result is (0, 0).
                var f = patch.Venue.Fixtures.FirstOrDefault(f => f.Id == head.Id);
                if (f == null) return (0, 0);
                // The fixture's calibration is overwritten with Pan set to zi and Tilt set to 0
                // before its position is resolved.
                f.Calibration = new LyreCalibration { Pan = zi, Tilt = 0 };
                return patch.ResolvePosition(f);
            },
            cal => {
                // The calibration is kept in memory even when there is no venue file or the write
                // fails.
                head.Calibration = cal;
                if (calVenuePath == null) return;
                try { LyreMotion.PersistCalibration(calVenuePath, head.Id, cal); }
                catch (Exception ex) {
                    DorviVex.Core.AppLog.Warn("dmx", DorviVex.Core.Loc.T("Enregistrement salle : ") + ex.Message);
                } }) { Owner = this };
        calibWin.Show();
    }

    void OnRestart(object sender, RoutedEventArgs e) {
        // Recompile runs only if StartEngine succeeds. Either failure is reported in a message
        // box.
        try { StartEngine(); Recompile(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, DorviVex.Core.Loc.T("Sortie DMX")); }
    }
}
