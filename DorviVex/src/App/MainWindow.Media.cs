/*
 * Keeps an external video player process running and supplied with the show's media folder, shows
 * that folder in the UI, builds and starts the lighting engine, and runs the backstage display web
 * server. Launching is asynchronous: EnsureVideoPlayer starts the process, then a DispatcherTimer
 * polls the player's pipe until it answers, and only then sends the folder and resyncs the
 * engine's modules. The shared fields videoLaunchPending, videoPlayerLaunchFailed and
 * videoRetryAfterMs carry state between calls and stop repeated launches. Folder changes reach
 * RefreshMedia through a FileSystemWatcher and a one-shot 400 ms timer. PushCallboardState reads
 * the engine's snapshot, so it does nothing until both an engine and a server exist.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Render;

namespace DorviVex.App;

// The external video player (ppvideoplayer), the show's media folder, the step
// list, the engine's start and the backstage display server.
public partial class MainWindow : Window
{
	/// <summary>
	/// Holds the pipe-polling timer of the latest launch so that RestartVideoPlayer can stop it
	/// while it is still waiting.
	/// </summary>
	DispatcherTimer? videoLaunchTimer;

	/// <summary>Starts ppvideoplayer when the show has videos (or when
	/// <paramref name="force"/> is set). A running instance whose pipe is gone
	/// is killed and relaunched; a failed launch is retried after 30 s.</summary>
	void EnsureVideoPlayer(bool force = false)
	{
		// NoVideoPlayer blocks every launch, including forced ones.
		if (App.NoVideoPlayer) return;
		if (!ShowHasVideos() && !force) return;
		// No second launch starts while one waits for its pipe; the Tick handler clears this flag
		// on success or when it gives up.
		if (videoLaunchPending) return;
		// After a failure, calls are ignored until TickCount64 passes the deadline. For example, a
		// failure at 100000 ms blocks calls until 130000 ms. The flag is then cleared so this
		// attempt can set it again.
		if (videoPlayerLaunchFailed && Environment.TickCount64 < videoRetryAfterMs) return;
		videoPlayerLaunchFailed = false;

		// Processes are matched by name only, so an instance counts wherever its executable lives.
		var running = Process.GetProcessesByName("ppvideoplayer");
		if (running.Length != 0)
		{
			// An answering pipe means a healthy instance, so nothing is launched; the build of its
			// executable is logged only once per instance, as tracked by videoBuildChecked.
			if (VideoPipeUp())
			{
				if (!videoBuildChecked)
				{
					videoBuildChecked = true;
					// Reading MainModule of another process can throw, for example when access is
					// denied or the process exits; a failure only skips the build log.
					try
					{
						var runningExe = running[0].MainModule?.FileName;
						if (!string.IsNullOrEmpty(runningExe)) LogVideoPlayerBuild(VideoPlayerBuild.Check(runningExe));
					}
					catch { }
				}
				return;
			}
			AppLog.Warn("vidéo", Loc.T("ppvideoplayer tourne ({0} processus) mais son pipe est absent — ", running.Length)
				+ Loc.T("instance morte, elle est arrêtée et relancée."));
			// Each instance gets up to 3 s to exit before the next is killed. A throw from a
			// process that is already gone is swallowed, so the loop always finishes and the
			// launch below proceeds.
			foreach (var p in running)
			{
				try
				{
					p.Kill();
					p.WaitForExit(3000);
				}
				catch { }
			}
			videoBuildChecked = false;
		}

		// Candidates: the venue's "video" module, the bundled tools folder, then VLC's folder.
		var module = patch?.Venue.Modules.FirstOrDefault(m => m.Name.Equals("video", StringComparison.OrdinalIgnoreCase));
		// The first existing path wins, in list order. A relative module Exe is resolved under the
		// hard-coded program-files folder, not under the app folder, so "pp.exe" becomes
		// C:\Program Files\VideoLAN\VLC\pp.exe.
		var candidates = new List<string>();
		var moduleExe = module?.Exe;
		if (!string.IsNullOrEmpty(moduleExe))
			candidates.Add(Path.IsPathRooted(moduleExe) ? moduleExe : Path.Combine(@"C:\Program Files\VideoLAN\VLC", moduleExe));
		candidates.Add(Path.Combine(AppContext.BaseDirectory, "tools", "ppvideoplayer.exe"));
		candidates.Add(Path.Combine(VlcDir, "ppvideoplayer.exe"));
		var player = candidates.FirstOrDefault(File.Exists);
		// With no candidate on disk, the same 30 s back-off as for a failed launch applies; the
		// log lists each distinct path that was tried.
		if (player == null)
		{
			videoPlayerLaunchFailed = true;
			videoRetryAfterMs = Environment.TickCount64 + 30000;
			AppLog.Warn("vidéo", Loc.T("Le show contient des vidéos mais ppvideoplayer est introuvable (")
				+ string.Join(" ; ", candidates.Distinct()) + ")");
			return;
		}
		// Set here because the candidate's build is logged before starting, so the pipe branch
		// above will not log it a second time for this instance.
		videoBuildChecked = true;
		LogVideoPlayerBuild(VideoPlayerBuild.Check(player));
		try
		{
			var mediaDir = MediaDirForShow();
			var playerDir = Path.GetDirectoryName(player)!;
			// The working directory is the player's own folder only when libvlc.dll sits beside
			// it; otherwise VlcDir is used.
			var psi = new ProcessStartInfo(player)
			{
				WorkingDirectory = File.Exists(Path.Combine(playerDir, "libvlc.dll")) ? playerDir : VlcDir,
				UseShellExecute = false,
				WindowStyle = ProcessWindowStyle.Minimized,
			};
			// The folder argument is added only when the folder exists, but -noautoload is always
			// passed; SendMediaDir later repeats both settings over the bus as autoload:0 and
			// setdir.
			if (mediaDir != null && Directory.Exists(mediaDir)) psi.ArgumentList.Add(mediaDir);
			psi.ArgumentList.Add("-noautoload");
			Process.Start(psi);
			AppLog.Info("vidéo", Loc.T("ppvideoplayer lancé automatiquement (le show contient des vidéos)"));
			// This flag must be set before the timer runs, because SendMediaDir returns early
			// while it is true. That is why the Tick handler clears it before calling
			// SendMediaDir.
			videoLaunchPending = true;

			// Wait for its pipe (30 × 500 ms), then hand over the media folder and the loads.
			var tries = 0;
			var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
			videoLaunchTimer = timer;
			// The handler runs every 500 ms and tries counts failed polls. On the 31st failure, at
			// about 15.5 s, it stops and arms the 30 s retry. On success the order is: clear the
			// pending flag, send the folder, resync module loads, then minimize the player.
			timer.Tick += (_, _) =>
			{
				if (VideoPipeUp())
				{
					timer.Stop();
					videoLaunchPending = false;
					SendMediaDir();
					// If StartEngine has not run yet, engine is null and only the folder is sent.
					engine?.ResyncModules();
					AppLog.Info("vidéo", Loc.T("ppvideoplayer prêt — dossier médias et chargements transmis"));
					MinimizeVideoPlayer();
					return;
				}
				if (++tries > 30)
				{
					timer.Stop();
					videoLaunchPending = false;
					videoPlayerLaunchFailed = true;
					videoRetryAfterMs = Environment.TickCount64 + 30000;
					AppLog.Warn("vidéo", Loc.T("ppvideoplayer lancé mais son pipe ne répond pas (15 s) — ")
						+ Loc.T("nouvelle tentative dans 30 s."));
				}
			};
			timer.Start();
		}
		catch (Exception ex)
		{
			// A throw from MediaDirForShow or Process.Start arrives here before videoLaunchPending
			// is set, so only the back-off applies.
			videoPlayerLaunchFailed = true;
			videoRetryAfterMs = Environment.TickCount64 + 30000;
			AppLog.Warn("vidéo", Loc.T("Lancement de ppvideoplayer impossible : ") + ex.Message);
		}
	}

	/// <summary>The video files (names only, sorted) of the show's media folder.</summary>
	IReadOnlyList<string> ShowVideoFiles()
	{
		// Returns an empty list, never null, when there is no folder or when enumeration throws.
		var dir = MediaDirForShow();
		if (dir == null || !Directory.Exists(dir)) return new List<string>();
		try
		{
			// A file is kept only if its lower-cased extension is one of the six listed and
			// ShowCompiler.IsAudioFile rejects it. OfType drops null names. Sorting ignores case,
			// so "b.mp4" comes after "A.mov".
			return Directory.EnumerateFiles(dir)
				.Select(Path.GetFileName)
				.OfType<string>()
				.Where(f => !ShowCompiler.IsAudioFile(f)
					&& Path.GetExtension(f).ToLowerInvariant() is ".mp4" or ".mov" or ".avi" or ".mkv" or ".webm" or ".m4v")
				.OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
				.ToList();
		}
		catch
		{
			return new List<string>();
		}
	}

	/// <summary>Kills and relaunches the video player (it detects the monitors
	/// again at start-up).</summary>
	void RestartVideoPlayer()
	{
		if (App.NoVideoPlayer) return;
		// Every instance is killed, whether or not its pipe answers.
		foreach (var p in Process.GetProcessesByName("ppvideoplayer"))
		{
			try
			{
				p.Kill();
				p.WaitForExit(3000);
			}
			catch { }
		}
		// The pending timer is stopped and every launch flag is cleared, including the retry
		// deadline, so the forced call below launches at once, even inside a back-off window.
		videoLaunchTimer?.Stop();
		videoLaunchPending = false;
		videoPlayerLaunchFailed = false;
		videoRetryAfterMs = 0;
		videoBuildChecked = false;
		AppLog.Info("vidéo", Loc.T("ppvideoplayer redémarré (nouvelle détection des moniteurs)."));
		EnsureVideoPlayer(true);
	}

	/// <summary>
	/// Points the running player at the show's folder over the module bus. It is skipped while a
	/// launch is pending, since the Tick handler calls it itself, and skipped when the bus does not
	/// know a "video" module.
	/// </summary>
	void SendMediaDir()
	{
		if (videoLaunchPending) return;
		if (moduleBus?.Knows("video") != true) return;
		var dir = MediaDirForShow();
		if (dir != null && Directory.Exists(dir))
		{
			// Autoload is switched off before the folder is set, which matches the -noautoload
			// start argument.
			moduleBus?.Send("video", "autoload:0");
			moduleBus?.Send("video", "setdir:" + dir);
		}
	}

	/// <summary>
	/// Lists every file in the media folder, not only videos, sorted without regard to case. The
	/// list is cleared first, so a missing folder leaves it empty.
	/// </summary>
	void BuildMediaList()
	{
		MediaList.Items.Clear();
		var dir = MediaDirForShow();
		if (dir == null || !Directory.Exists(dir)) return;
		foreach (var name in Directory.EnumerateFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
			MediaList.Items.Add(name);
	}

	/// <summary>Watches the show's media folder; changes refresh the media
	/// list through a short debounce timer.</summary>
	void SetupMediaWatcher()
	{
		// The previous watcher is disposed first, so a show change stops events from the old
		// folder.
		mediaWatcher?.Dispose();
		mediaWatcher = null;
		var dir = MediaDirForShow();
		if (dir == null) return;
		// The folder is created so that the watcher can start on a show that has no media yet. The
		// refresh timer is built once and reused across show changes.
		Directory.CreateDirectory(dir);
		mediaRefreshTimer ??= MakeMediaRefreshTimer();
		mediaWatcher = new FileSystemWatcher(dir)
		{
			EnableRaisingEvents = true,
			NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size,
		};
		// Only creations, deletions and renames are subscribed to; size changes raise Changed,
		// which has no handler here.
		mediaWatcher.Created += OnMediaFolderChanged;
		mediaWatcher.Deleted += OnMediaFolderChanged;
		mediaWatcher.Renamed += (s, e) => OnMediaFolderChanged(s, e);
	}

	/// <summary>
	/// Builds a one-shot timer: each tick stops it before refreshing, so one Start gives one
	/// refresh 400 ms later, on the UI thread.
	/// </summary>
	DispatcherTimer MakeMediaRefreshTimer()
	{
		var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
		timer.Tick += (_, _) =>
		{
			timer.Stop();
			RefreshMedia();
		};
		return timer;
	}

	/// <summary>
	/// Refresh order: the file list, then the timeline of the selected step (if any), then the
	/// player's folder.
	/// </summary>
	void RefreshMedia()
	{
		BuildMediaList();
		if (Selected is { } step) BuildTimeline(step);
		SendMediaDir();
	}

	/// <summary>
	/// Lets the user refresh by hand, through the same path as watcher events.
	/// </summary>
	void OnRefreshMedia(object sender, RoutedEventArgs e) => RefreshMedia();

	/// <summary>Rebuilds the step list, keeping the selected index when it
	/// still exists.</summary>
	void BuildStepList()
	{
		// loadingUi stays raised while items are cleared and refilled. The saved index is restored
		// only if it is still within range: index 7 with 5 steps leaves nothing selected.
		var selected = StepList.SelectedIndex;
		loadingUi = true;
		StepList.Items.Clear();
		for (var i = 0; i < show.Steps.Count; i++)
			StepList.Items.Add(StepDisplay(i));
		loadingUi = false;
		if (selected >= 0 && selected < StepList.Items.Count) StepList.SelectedIndex = selected;
	}

	/// <summary>(Re)creates the engine over the routed DMX outputs (none in
	/// studio mode) and starts it.</summary>
	void StartEngine()
	{
		// The old engine is disposed before the new output is built. In studio mode an empty route
		// list is passed, so no DMX is routed, while the universe count still comes from the
		// patch.
		engine?.Dispose();
		var routes = CurrentRoutes();
		var output = new RoutedOutput(App.Studio ? new List<UniverseRoute>() : routes, patch.UniverseCount, Licensing.Current.MaxUniverses);
		foreach (var err in output.Errors)
			AppLog.Warn("dmx", err);
		// The licence warning is logged only when DMX output is licensed at all.
		if (output.Unlicensed > 0 && Licensing.Current.DmxOutput)
			AppLog.Warn("licence", Loc.T("{0} univers non couverts par la licence ne sont pas envoyés.", output.Unlicensed));
		lastOutputErrors = output.Errors;
		if (ConnectionsText != null)
		{
			ConnectionsText.Text = output.Description;
			ConnectionsText.ToolTip = output.Description + (output.Errors.Count > 0 ? "\n" + string.Join("\n", output.Errors) : "");
		}
		// The universe count is the larger of the patch count and the output count, and at least
		// 1. For example, patch 2 and output 4 give 4; both 0 give 1.
		engineUniverses = Math.Max(1, Math.Max(patch.UniverseCount, output.UniverseCount));
		engine = new Engine(output, Array.Empty<Step>(), engineUniverses);
		engine.SetBlackoutKeep(patch.BuildBlackoutKeep());
		engine.SetChannelClass(patch.BuildChannelClass(), patch.BuildFinePairs());
		// audioSink takes precedence over moduleBus when it is set.
		engine.SetModuleSink((IModuleSink?)audioSink ?? moduleBus);
		// The chain handler is attached before Start.
		engine.ChainRequested += OnChainRequested;
		engine.Start();
		PushManualOverlay();
		// Resets the CPU-usage baseline, a processor time plus a Stopwatch timestamp, at the
		// moment the engine starts.
		var proc = Process.GetCurrentProcess();
		lastCpu = proc.TotalProcessorTime;
		lastCpuTicks = Stopwatch.GetTimestamp();
	}

	/// <summary>Starts the backstage display server (port 8091). Without the
	/// stage-devices licence it serves only the prompter; a prompter-only
	/// server is rebuilt once the licence is present.</summary>
	void EnsureCallboardServer()
	{
		// The lock serialises the check and the creation of callboardServer.
		lock (callboardLock)
		{
			var licensed = Licensing.Current.StageDevices;
			// When a prompter-only server is running and the licence is now present, that server
			// is disposed and the prompter voice signature cleared, so the code below creates a
			// full server.
			if (callboardServer is { PrompterOnly: true } && licensed)
			{
				callboardServer.Dispose();
				callboardServer = null;
				prompterVoiceSig = "";
			}
			// Studio mode never runs the server, and an existing server is kept as it is.
			if (callboardServer != null || App.Studio) return;
			// Without the licence and without a prompter, there is nothing to serve.
			if (!licensed && show.Prompter is null)
			{
				AppLog.Warn("afficheurs", Loc.T("Afficheurs backstage : licence DorviVex requise (non inclus dans la version gratuite)."));
				return;
			}
			try
			{
				callboardServer = new CallboardServer(CallboardPageHtml, 8091, PrompterControlHtml) { PrompterOnly = !licensed };
				if (!licensed)
					AppLog.Info("afficheurs", Loc.T("Version gratuite : le serveur des afficheurs ne sert que le prompteur (les blocs « Afficheur » demandent une licence)."));
				callboardServer.SetLayouts(patch?.Venue.MonitorLayouts, null);
				// The handler moves to the dispatcher before touching the prompter window.
				callboardServer.PrompterChanged += () =>
					Dispatcher.BeginInvoke(() => prompterWindow?.RefreshPosition());
				// Resetting these forces PushCallboardState to send the prompter and the scene
				// again to the new server.
				pushedPrompter = null;
				prompterStep = -1;
				PushCallboardState();
			}
			catch (Exception ex)
			{
				AppLog.Error("afficheurs", Loc.T("Serveur afficheurs impossible : ") + ex.Message);
			}
		}
	}

	/// <summary>Sends the prompter, the current/next scene and the show's
	/// start/end times to the display server.</summary>
	void PushCallboardState()
	{
		if (callboardServer == null || engine == null) return;
		var stats = engine.Snapshot();
		// The prompter is compared by reference, so it is resent only when the object is replaced,
		// not when it is edited in place.
		if (!ReferenceEquals(pushedPrompter, show.Prompter))
		{
			pushedPrompter = show.Prompter;
			callboardServer.SetPrompter(show.Prompter, false);
		}
		// The prompter follows the scene only on a step change; an out-of-range step still updates
		// prompterStep.
		if (stats.CurrentStep != prompterStep)
		{
			prompterStep = stats.CurrentStep;
			if (stats.CurrentStep >= 0 && stats.CurrentStep < show.Steps.Count)
				callboardServer.PrompterFollowScene(show.Steps[stats.CurrentStep].Name, show.Steps[stats.CurrentStep].Label);
		}
		// With CurrentStep 2 of 5, scene is "3 · " plus the name at index 2 and next is "4 · "
		// plus the name at index 3. With CurrentStep -1, scene is empty and next is the first
		// step. On the last step, next is empty.
		var scene = stats.CurrentStep >= 0 && stats.CurrentStep < show.Steps.Count
			? $"{stats.CurrentStep + 1} · {show.Steps[stats.CurrentStep].Name}" : "";
		var next = stats.CurrentStep + 1 < show.Steps.Count
			? $"{stats.CurrentStep + 2} · {show.Steps[stats.CurrentStep + 1].Name}" : "";
		// A missing start or end is sent as 0, which the page treats as unset: the duration shows
		// 0:00:00 and the end shows a dash.
		var startMs = stats.ShowStart is { } start ? new DateTimeOffset(start).ToUnixTimeMilliseconds() : 0;
		var endMs = stats.ShowEnd is { } end ? new DateTimeOffset(end).ToUnixTimeMilliseconds() : 0;
		callboardServer.SetState(scene, next, startMs, endMs);
	}

	/// <summary>The display page: a message with colour/size tokens, the clock,
	/// the show's running time, optionally fitted to an LED panel's zone; it
	/// follows the server's state over a WebSocket.</summary>
	static string CallboardPageHtml()
	{
		// The page holds one WebSocket and reconnects 1.5 s after a close; each message replaces
		// the whole state, and render also runs every 500 ms. The tokens {heure}, {durée}, {fin},
		// {scène} and {suivante} are replaced first, and {alerte} turns the box red. place() maps
		// layout pixels through the page size: fw 1920 on a page 960 wide gives sx 0.5, so x 200
		// becomes 100 px. fit() binary-searches font sizes from 4 px up to the zone height, and
		// fitKey skips the search when the size and markup are unchanged.
		return """
			<!doctype html><html lang="fr"><head>
			<meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
			<title>DorviVex — Afficheur</title><style>
			 *{box-sizing:border-box;margin:0}html,body{height:100%}
			 body{background:#0a0a0c;color:#f0f0f4;font-family:'Segoe UI',system-ui,sans-serif;overflow:hidden}
			 #box{position:fixed;left:0;top:0;width:100%;height:100%;display:flex;flex-direction:column;overflow:hidden;background:#0a0a0c}
			 #msg{flex:1;display:flex;align-items:center;justify-content:center;padding:4vh 5vw;overflow:hidden;min-height:0}
			 #txt{text-align:center;font-weight:600;line-height:1.25;white-space:pre-wrap;
			   font-size:8vh;word-break:break-word;max-width:100%}
			 #bar{display:flex;justify-content:space-between;align-items:center;padding:1.4vh 2.4vw;
			   background:#141418;border-top:1px solid #26262c;font-size:3.4vh;color:#c8c8d2;white-space:nowrap}
			 #clock{font-variant-numeric:tabular-nums;font-weight:700}
			 #zone{color:#7a7a86;font-size:2.6vh}
			 #dur{color:#9aa0b5;font-variant-numeric:tabular-nums}
			 .off #txt{opacity:.25}
			 body.alert #box{background:#6e1414}
			 /* a fitted zone (LED panel): black around it, text as large as the zone allows */
			 body.fit{background:#000}
			 body.fit #box{background:#000}
			 body.fit #txt{font-weight:700;line-height:1.1;word-break:normal;overflow-wrap:normal;font-size:10px}
			 body.fit #bar{border-top:0;background:#000;padding:0 2px}
			 body.nobar #bar{display:none}
			 #pat{position:absolute;inset:0;display:none;pointer-events:none;border:1px solid #ff2020}
			 #pat svg{position:absolute;inset:0;width:100%;height:100%}
			 #patlbl{position:absolute;left:0;right:0;top:50%;transform:translateY(-50%);text-align:center;
			   color:#fff;font-weight:700;font-family:sans-serif;text-shadow:0 0 3px #000}
			 body.pattern{background:#123}
			 body.pattern #pat{display:block}
			 body.pattern #msg,body.pattern #bar{visibility:hidden}
			</style></head><body class="off">
			<div id="box"><div id="msg"><div id="txt"></div></div>
			<div id="bar"><span id="zone"></span><span id="dur"></span><span id="clock"></span></div>
			<div id="pat"><svg viewBox="0 0 100 100" preserveAspectRatio="none"><line x1="0" y1="0" x2="100" y2="100" stroke="#ff2020" stroke-width="1" vector-effect="non-scaling-stroke"/><line x1="100" y1="0" x2="0" y2="100" stroke="#ff2020" stroke-width="1" vector-effect="non-scaling-stroke"/></svg><div id="patlbl"></div></div></div>
			<script>
			var qs=new URLSearchParams(location.search),zone=qs.get('zone')||'';
			document.getElementById('zone').textContent=zone?('● '+zone):'';
			var st={msg:'',scene:'',next:'',startMs:0,endMs:0,lay:null,pattern:false},ws=null,fitKey='';
			var COLORS={rouge:'#ff5a5a',vert:'#5ad18a',jaune:'#f2d64b',orange:'#ff9f45',bleu:'#6fa8ff',cyan:'#5fe0e0',blanc:'#f0f0f4',gris:'#9aa0b5'};
			var COLORRE=/(\{(?:rouge|vert|jaune|orange|bleu|cyan|blanc|gris|petit|normal|#[0-9a-f]{6})\})/gi;
			var SIZES={petit:'0.65em',normal:''};
			function two(n){return(n<10?'0':'')+n}
			function hms(ms){if(ms<0)ms=0;var s=Math.floor(ms/1000);var h=Math.floor(s/3600),m=Math.floor(s%3600/60);s=s%60;
			  return h+':'+two(m)+':'+two(s)}
			function clock(d){return two(d.getHours())+':'+two(d.getMinutes())+':'+two(d.getSeconds())}
			// Build the message as safe DOM: color tokens ({rouge}…, or {#rrggbb} from
			// the teleprompter's speaker colours) tint the text after
			// them; {petit}/{normal} start a block of that size, with its own line spacing
			// (the rehearsal's cue above the reader's line, on a small LED panel every
			// pixel row counts); text nodes under white-space:pre-wrap keep the author's
			// line breaks.
			function buildInto(el,text){
			  el.textContent='';
			  var cur=null,box=el;
			  text.split(COLORRE).forEach(function(p){
			    if(!p) return;
			    var m=/^\{([a-z]+|#[0-9a-f]{6})\}$/i.exec(p);
			    if(m && m[1].charAt(0)==='#'){ cur=m[1]; return; }
			    if(m && COLORS[m[1].toLowerCase()]){ cur=COLORS[m[1].toLowerCase()]; return; }
			    if(m && SIZES.hasOwnProperty(m[1].toLowerCase())){
			      var size=SIZES[m[1].toLowerCase()];
			      box=document.createElement('div');
			      if(size){box.style.fontSize=size;box.style.marginBottom='0.3em';box.style.fontWeight='600'}
			      el.appendChild(box);
			      return;
			    }
			    var sp=document.createElement('span');
			    if(cur) sp.style.color=cur;
			    sp.textContent=p;
			    box.appendChild(sp);
			  });
			}
			// Place the box on the part of the picture the LED panel really shows. The
			// layout is in pixels of the HDMI frame (fw x fh); the browser may render at
			// another scale (TV dongles often use 2 device pixels per CSS pixel), so it is
			// mapped through the page size, not devicePixelRatio.
			function place(){
			  var L=st.lay,b=document.getElementById('box'),cls=[];
			  if(!L){b.style.cssText='';return cls}
			  var W=innerWidth,H=innerHeight;
			  var sx=L.fw>0?W/L.fw:1,sy=L.fh>0?H/L.fh:(L.fw>0?sx:1);
			  var x=L.x*sx,y=L.y*sy,w=L.w>0?L.w*sx:W-x,h=L.h>0?L.h*sy:H-y;
			  b.style.left=x+'px';b.style.top=y+'px';b.style.width=Math.max(1,w)+'px';b.style.height=Math.max(1,h)+'px';
			  b.style.transform=L.mirror?'scaleX(-1)':'';
			  var pad=Math.max(1,Math.round(Math.min(w,h)*0.03));
			  document.getElementById('msg').style.padding=pad+'px';
			  var bar=document.getElementById('bar');
			  bar.style.fontSize=Math.max(6,Math.round(h*0.09))+'px';
			  document.getElementById('zone').style.fontSize='0.8em';
			  var lbl=document.getElementById('patlbl');
			  lbl.style.fontSize=Math.max(6,Math.round(Math.min(h*0.22,w*0.12)))+'px';
			  lbl.textContent=(L.w>0?L.w:Math.round(w/sx))+'×'+(L.h>0?L.h:Math.round(h/sy));
			  cls.push('fit');if(L.nobar)cls.push('nobar');
			  return cls;
			}
			// Largest font size for which the message fits the zone (no word is cut:
			// a word wider than the zone makes the text smaller instead).
			function fit(){
			  var msg=document.getElementById('msg'),t=document.getElementById('txt');
			  var cs=getComputedStyle(msg);
			  var aw=msg.clientWidth-parseFloat(cs.paddingLeft)-parseFloat(cs.paddingRight);
			  var ah=msg.clientHeight-parseFloat(cs.paddingTop)-parseFloat(cs.paddingBottom);
			  var key=aw+'x'+ah+'|'+t.innerHTML;
			  if(key===fitKey)return;fitKey=key;
			  var lo=4,hi=Math.max(4,Math.floor(ah));
			  while(lo<hi){var mid=Math.ceil((lo+hi)/2);t.style.fontSize=mid+'px';
			    if(t.scrollWidth<=aw+0.5&&t.offsetHeight<=ah+0.5)lo=mid;else hi=mid-1}
			  t.style.fontSize=lo+'px';
			}
			function render(){
			  var now=new Date();
			  document.getElementById('clock').textContent=clock(now);
			  var dur=hms(st.startMs>0?(now.getTime()-st.startMs):0);
			  document.getElementById('dur').textContent='durée '+dur;
			  var fin=st.endMs>0?(function(){var e=new Date(st.endMs);return two(e.getHours())+':'+two(e.getMinutes())}()):'—';
			  var t=st.msg||'';
			  t=t.replace(/\{heure\}/g,clock(now)).replace(/\{durée\}/g,dur).replace(/\{duree\}/g,dur)
			     .replace(/\{fin\}/g,fin).replace(/\{scène\}/g,st.scene||'').replace(/\{scene\}/g,st.scene||'')
			     .replace(/\{suivante\}/g,st.next||'');
			  var alert=/\{alerte\}/i.test(t); t=t.replace(/\{alerte\}/gi,'');
			  buildInto(document.getElementById('txt'),t);
			  var cls=place();
			  if(t.trim()==='')cls.push('off');if(alert)cls.push('alert');if(st.pattern)cls.push('pattern');
			  document.body.className=cls.join(' ');
			  if(st.lay)fit();else{fitKey='';document.getElementById('txt').style.fontSize=''}
			}
			function connect(){
			  // the page's size goes along, for the journal: what the LED panel's sender really gets
			  ws=new WebSocket((location.protocol==='https:'?'wss://':'ws://')+location.host+'/ws?zone='+encodeURIComponent(zone)+
			    '&taille='+innerWidth+'x'+innerHeight+'&dpr='+devicePixelRatio+'&ecran='+screen.width+'x'+screen.height);
			  ws.onmessage=function(e){try{var d=JSON.parse(e.data);if(d.reload){location.reload();return}st.msg=d.msg;st.scene=d.scene;st.next=d.next;
			    st.startMs=d.startMs;st.endMs=d.endMs;st.lay=d.lay||null;st.pattern=!!d.pattern;fitKey='';render()}catch(x){}};
			  ws.onclose=function(){setTimeout(connect,1500)};
			  ws.onerror=function(){try{ws.close()}catch(x){}};
			}
			addEventListener('resize',function(){fitKey='';render()});
			connect();setInterval(render,500);render();
			</script></body></html>
			""";
	}
}
