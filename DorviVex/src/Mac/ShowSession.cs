/*
 * Holds one open show with its venue patch, timeline engine, audio/video sink and stage devices,
 * and sends every edit back through recompilation. Open loads the show, finds its venue, compiles
 * the steps and builds a session. The constructor wires routes, output, engine, device bus and
 * audio in a fixed order, then starts the engine. Editing methods change Show or Patch.Venue in
 * place and then call Changed or Recompile, so the engine always runs freshly compiled steps.
 * Rebuild and SwitchVenue dispose the current session and return a new one that keeps the dirty
 * state. Show and venue have separate dirty flags, so saving writes only what changed; raising
 * either one calls Edited, where the window records its undo history. RestoreShow puts back a show
 * from that history.
 */
using System.Text.RegularExpressions;
using Avalonia.Threading;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using static DorviVex.Core.Loc;

namespace DorviVex.Mac;

/// <summary>
/// La session courante : le show ouvert, sa salle, le moteur et les périphériques de scène.
/// </summary>
public sealed partial class ShowSession : IDisposable
{
    /// <summary>
    /// Static hook that SpeechStatus calls to build the line-wait status text; while it is unset,
    /// SpeechStatus returns an empty string.
    /// </summary>
    public static Func<ShowSession, string>? LineWaitStatus;

    /// <summary>
    /// Number of current polling subscribers, kept by PlugPolling and never below zero;
    /// RebuildPlugHub restarts polling on the new hub when it is above zero.
    /// </summary>
    private int plugPolling;
    private readonly string mediaDir, trajDir;
    /// <summary>
    /// Keys of the form "robot|file" for files known to be on a robot; the background upload task
    /// adds to it, so every access locks the set.
    /// </summary>
    private readonly HashSet<string> robotFilesConfirmed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Fichiers dont la bouche non calculée a déjà été signalée.</summary>
    private readonly HashSet<string> lipsyncWarned = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards StartStageDevices so hub hooks and mask handlers are registered only once per
    /// session.
    /// </summary>
    private bool devicesStarted;
    /// <summary>
    /// Created lazily by ScheduleRobotPrepare and restarted on every call, so a burst of calls
    /// becomes a single preparation pass.
    /// </summary>
    private DispatcherTimer? robotPrepareTimer;
    /// <summary>
    /// Set by the first mask message, so the unsupported-driver warning is logged only once per
    /// session.
    /// </summary>
    private bool maskWarned;
    /// <summary>
    /// Unsaved show edits; VenueDirty tracks the venue separately and Dirty reports either of them.
    /// </summary>
    private bool showDirty, venueDirty;
    /// <summary>
    /// Appelé chaque fois qu'une édition marque le show ou la salle modifiés : la fenêtre y consigne
    /// l'historique d'annulation.
    /// </summary>
    public Action? Edited;
    /// <summary>
    /// Optional layer that PushOverlays calls with the shared mask and value arrays; it returns
    /// true when it wrote anything.
    /// </summary>
    public Func<byte[][], byte[][], bool>? LiveOverlay;
    private PpipServer? ppip;
    private CallboardServer? callboard;
    /// <summary>
    /// When set, BuildDevices creates only the module bus, and OpenPpip and EnsureCallboardServer
    /// do nothing.
    /// </summary>
    public static bool NoDevices;
    private readonly List<string> warnings = new();
    /// <summary>
    /// Last prompter object sent to the callboard; PushCallboardState compares by reference, so the
    /// script is resent only when Show.Prompter is replaced by another object.
    /// </summary>
    private PrompterScript? pushedPrompter;
    /// <summary>
    /// Read by ApplyVisualizerOutput: a true result keeps output enabled even when Live is false.
    /// </summary>
    public Func<bool>? Showtime;

    /// <summary>
    /// Scenes that AddLyresOverlay draws over the manual layer; null means no preview.
    /// </summary>
    private SceneState? trajPreview, calibPreview;

    /// <summary>
    /// The order matters: routes are fixed before the output is built, and the output before the
    /// engine is sized. BuildDevices must run before the video sink because it assigns Bus.
    /// </summary>
    private ShowSession(string showPath, string venuePath, Show show, PatchRuntime patch,
        IReadOnlyList<Step> steps, string mediaDir, string trajDir,
        Func<int, List<UniverseRoute>> fallbackRoutes, EffectLibrary effects)
    {
        Effects = effects;
        VenuePath = venuePath; this.mediaDir = mediaDir; this.trajDir = trajDir;
        ShowPath = showPath; Show = show; Patch = patch;
        // A venue with at least one connection supplies its own routing; otherwise the caller's
        // fallback builds routes for the patch's universe count.
        RoutesFromVenue = patch.Venue.Connections.Count > 0;
        // Connections with a negative index are dropped. The rest are cloned, so the engine never
        // shares objects with the venue, and sorted by index.
        Routes = RoutesFromVenue
            ? patch.Venue.Connections.Where(r => r.Index >= 0).Select(r => r.Clone())
                .OrderBy(r => r.Index).ToList()
            : fallbackRoutes(patch.UniverseCount);
        Output = new RoutedOutput(Routes, patch.UniverseCount, int.MaxValue);
        // Routing errors reported by the output become session warnings and are not thrown.
        warnings.AddRange(Output.Errors);
        // The engine gets at least one universe, and enough for both the patch and the routed
        // output: a patch using 2 universes routed to an output of 4 gives 4.
        int engineUniverses = Math.Max(1, Math.Max(patch.UniverseCount, Output.UniverseCount));
        this.EngineUniverses = engineUniverses;
        Engine = new Engine(Output, steps, engineUniverses);
        // The blackout keep set, channel classes and fine pairs all come from the patch, and they
        // are pushed again whenever the patch is rebuilt.
        Engine.SetBlackoutKeep(patch.BuildBlackoutKeep());
        Engine.SetChannelClass(patch.BuildChannelClass(), patch.BuildFinePairs());
        BuildDevices();
        var videoBack = new MacVideoSink(Bus, mediaDir) { Received = OnVideoMessage };
        // Audio and video messages share one sink. The media folder is passed as a function, so it
        // is read at send time.
        Audio = new MacAudioSink(videoBack, () => mediaDir);
        Engine.SetModuleSink(Audio);
        Engine.Start();
        // Applies any preview, manual or fader layers before the first frame.
        PushManualOverlay();
    }

    /// <summary>Couleurs d'ambiance renvoyées par la vidéo (« ambi:r,g,b,r,g,b »).</summary>
    private void OnVideoMessage(string msg)
    {
        // Only "ambi:" messages carry colours; every other message from the video side is ignored
        // here.
        if (!msg.StartsWith("ambi:", StringComparison.OrdinalIgnoreCase)) return;
        var parts = msg[5..].Split(',');
        // All six values must parse as bytes or the message is dropped. "ambi:255,0,0,0,0,255"
        // sets two colours, while "ambi:300,0,0,0,0,0" or a message with five values changes
        // nothing.
        if (parts.Length == 6 && byte.TryParse(parts[0], out byte c0) && byte.TryParse(parts[1], out byte c1) && byte.TryParse(parts[2], out byte c2)
            && byte.TryParse(parts[3], out byte c3) && byte.TryParse(parts[4], out byte c4) && byte.TryParse(parts[5], out byte c5))
            Engine.SetAmbiColors(c0, c1, c2, c3, c4, c5);
    }

    /// <summary>Reconstruit la session sur le même show et la même salle, en gardant l'état « modifié ».</summary>
    public ShowSession Rebuild(Func<int, List<UniverseRoute>> fallbackRoutes)
    {
        // Steps are compiled from the current patch before Dispose, so an exception while
        // compiling leaves the running session untouched.
        var steps = ShowCompiler.Compile(Patch, Show, Effects, mediaDir, trajDir);
        bool dirty = showDirty;
        bool venueDirty = VenueDirty;
        Dispose();
        // Both dirty flags go into the new session through the initializer, so unsaved work is
        // still reported.
        return new ShowSession(ShowPath, VenuePath, Show, Patch, steps, mediaDir, trajDir, fallbackRoutes, Effects) { showDirty = dirty, VenueDirty = venueDirty };
    }

    /// <summary>Branche robots et masques une fois la fenêtre prête (une seule fois par session).</summary>
    public void StartStageDevices()
    {
        if (devicesStarted) return;
        devicesStarted = true;
        // The hub is null when no robots are declared or devices are off; mask handlers are
        // registered either way.
        if (Robots is { } hub) HookRobotHub(hub);
        RegisterMaskSinks();
        // Starts a first pass for the robot and mask files that the show references.
        ScheduleRobotPrepare();
    }

    /// <summary>
    /// Chaque robot rapporté connecté relance la préparation de ses fichiers ;
    /// PrepareRobotAssets saute ceux déjà confirmés.
    /// </summary>
    private void HookRobotHub(RobotHub hub) => hub.Changed += st => Dispatcher.UIThread.Post(() =>
    {
        // Events from a hub that RebuildRobotHub has since replaced are ignored, and only a robot
        // reporting itself connected triggers a new pass.
        if (st.Connected && ReferenceEquals(hub, this.Robots)) ScheduleRobotPrepare();
    });

    /// <summary>
    /// Message affiché quand un bloc vise un masque : le pilote MaskCtl n'existe que pour Windows.
    /// </summary>
    public static string NoMaskCtlMessage => System.OperatingSystem.IsAndroid() || System.OperatingSystem.IsIOS()
        ? T("MaskCtl, le pilote Bluetooth des masques LED, n'existe que pour Windows : sur cet appareil, les masques ne sont pas pilotés (les blocs « Masque… » sont ignorés).")
        : T("MaskCtl, le pilote Bluetooth des masques LED, n'existe que pour Windows : sur ce Mac, les masques ne sont pas pilotés (les blocs « Masque… » sont ignorés).");

    private void RegisterMaskSinks()
    {
        // Registers one handler per distinct non-empty mask module name, compared without case, so
        // several masks on one module share a handler. A module the venue declares (pipe or TCP)
        // keeps its transport: a handler would take its commands before the bus sends them.
        foreach (var m in Patch.Venue.Masks.Select(m => m.Module).Where(m => m.Length > 0 && !Patch.Venue.Modules.Any(d => d.Name.Equals(m, StringComparison.OrdinalIgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase))
            Bus.RegisterHandler(m, _ =>
            {
                if (maskWarned) return;
                maskWarned = true;
                AppLog.Warn("masques", NoMaskCtlMessage);
            });
    }

    public void ScheduleRobotPrepare()
    {
        // With no robots and no masks there is nothing to prepare, and no timer is created.
        if (Patch.Venue.Robots.Count == 0 && Patch.Venue.Masks.Count == 0) return;
        // The timer is created once; its Tick handler stops it before preparing, so each countdown
        // fires only once.
        if (robotPrepareTimer is null)
        {
            robotPrepareTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            robotPrepareTimer.Tick += (_, _) => { robotPrepareTimer.Stop(); PrepareRobotAssets(); };
        }
        // Stop then Start restarts the 1.5 s countdown: three calls 0.5 s apart run
        // PrepareRobotAssets once, 1.5 s after the last call.
        robotPrepareTimer.Stop();
        robotPrepareTimer.Start();
    }

    /// <summary>
    /// Scans every timeline item once and collects robot uploads and mask lip-sync checks. It logs
    /// the mask warnings on the calling thread, then uploads missing robot files on a background
    /// task.
    /// </summary>
    private void PrepareRobotAssets()
    {
        var venue = Patch.Venue;
        string md = mediaDir;
        // Robot uploads as (robot, file) pairs.
        var todo = new List<(string Dev, string Name)>();
        // Pairs of (mask module, file) that are only checked and warned about, never sent.
        var lipsync = new List<(string Dev, string Name)>();
        // Finds a mask by name without case; a null or empty name gives null.
        MaskDecl? MaskFor(string? n) =>
            n is { Length: > 0 } ? venue.Masks.FirstOrDefault(m => m.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) : null;
        foreach (var it in Show.Steps.SelectMany(st => st.Tracks).SelectMany(t => t.Items))
        {
            // Only say and talkto items name an audio file; the command is compared without case.
            bool say = string.Equals(it.Command, "say", StringComparison.OrdinalIgnoreCase);
            bool singSync = string.Equals(it.Command, "talkto", StringComparison.OrdinalIgnoreCase);
            if (!say && !singSync) continue;
            // Items without a target or a file name are skipped.
            if (it.Ref is not { Length: > 0 } || it.Param is not { Length: > 0 }) continue;
            if (it.Type == "robot")
            {
                todo.Add((it.Ref, it.Param));
                // A robot's say item also queues the file for the mask it names, when that mask
                // exists.
                if (say && MaskFor(it.Mask) is { } bm) lipsync.Add((bm.Module, it.Param));
            }
            else if (it.Type == "masque" && MaskFor(it.Ref) is { } m) lipsync.Add((m.Module, it.Param));
        }
        // Un fichier de bouche par (destinataire, chanson) : le même chant sur deux masques, deux bouches.
        foreach (var (dev, name) in lipsync.Distinct())
        {
            // Distinct on the tuple checks each (module, file) pair once; the file is looked up in
            // the show's media folder.
            string wav = Path.Combine(md, name);
            // A file missing on disk is skipped silently, both here and in the upload loop.
            if (!File.Exists(wav)) continue;
            // A non-WAV file is warned about on every pass. A WAV whose mouth sequence file is
            // absent is reported only once per file, because lipsyncWarned.Add returns false after
            // the first time.
            if (!name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Warn("masques", T("« {0} » : la bouche du masque exige un fichier WAV (MaskCtl ne lit pas les MP3)", name));
                continue;
            }
            // MaskCtl ne vit que sous Windows : là, son absence est l'attendu, pas un oubli.
            else if (!File.Exists(MaskCatalog.SeqPathFor(wav)) && lipsyncWarned.Add(name))
                AppLog.Warn("masques", T("« {0} » : bouche du masque non calculée (MaskCtl n'existe que pour Windows).", name));
        }
        // The mask warnings above don't need a robot hub, but uploads do.
        if (this.Robots is not { } hub) return;
        lock (robotFilesConfirmed)
            todo = todo.Distinct().Where(p => !robotFilesConfirmed.Contains($"{p.Dev}|{p.Name}")).ToList();
        if (todo.Count == 0) return;

        // Uploads run off the UI thread. The list and the folder are captured before the task
        // starts, so later edits don't change this pass.
        _ = Task.Run(() =>
        {
            foreach (var (dev, name) in todo)
            {
                string local = Path.Combine(md, name);
                if (!File.Exists(local)) continue;
                // A robot with no known host is skipped; a later connection event schedules
                // another pass.
                if (hub.StateOf(dev)?.Host is null) continue;
                long size = new FileInfo(local).Length;
                // A file the robot already holds with the same size counts as confirmed and is not
                // sent again.
                if (hub.HasFile(dev, name, size)) { lock (robotFilesConfirmed) robotFilesConfirmed.Add($"{dev}|{name}"); continue; }
                string answer = hub.PutFile(dev, local, null);
                // Only an answer starting with "OK" confirms the file. Any other answer is logged,
                // and the pair stays unconfirmed for the next pass.
                if (answer.StartsWith("OK", StringComparison.OrdinalIgnoreCase)) { lock (robotFilesConfirmed) robotFilesConfirmed.Add($"{dev}|{name}"); AppLog.Info("robot", T("« {0} » envoyé à {1}", name, dev)); }
                else AppLog.Warn("robot", T("Envoi de « {0} » à {1} : {2}", name, dev, answer));
            }
        });
    }

    /// <summary>Fichiers audio du répertoire du show, pour choisir une piste.</summary>
    public List<string> AudioFilesOfShow(bool wavOnly = false)
    {
        // A missing media folder gives an empty list instead of an error.
        if (!Directory.Exists(mediaDir)) return new List<string>();
        // With wavOnly set, only .wav names are kept; otherwise ShowCompiler.IsAudioFile decides.
        // The list is sorted without case.
        return Directory.EnumerateFiles(mediaDir).Select(Path.GetFileName)
            .Where(f => wavOnly ? f!.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) : ShowCompiler.IsAudioFile(f))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()!;
    }

    /// <summary>Démarre le serveur ppip à la demande ; null sans périphériques.</summary>
    public PpipServer? OpenPpip()
    {
        if (NoDevices) return null;
        EnsurePpip();
        return ppip;
    }

    /// <summary>Chemin absolu d'un média du show, même casse que sur le disque.</summary>
    public string MediaFullPath(string file) =>
        PathCase.Resolve(Path.IsPathRooted(file) ? file : Path.Combine(mediaDir, file));

    /// <summary>
    /// Fichiers vidéo du répertoire du show (mp4, mov, avi, mkv, webm, m4v).
    /// </summary>
    public List<string> ShowVideoFiles()
    {
        if (!Directory.Exists(mediaDir)) return new List<string>();
        try
        {
            // A file counts as video only if it is not an audio file and has one of the six listed
            // extensions; any enumeration error returns an empty list.
            return Directory.EnumerateFiles(mediaDir).Select(Path.GetFileName)
                .Where(f => !ShowCompiler.IsAudioFile(f) && Path.GetExtension(f!).ToLowerInvariant() is ".mp4" or ".mov" or ".avi" or ".mkv" or ".webm" or ".m4v")
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()!;
        }
        catch { return new List<string>(); }
    }

    /// <summary>Les fichiers vidéo du show rangés par leur écran cible.</summary>
    public Dictionary<string, List<string>> VideosByScreen()
    {
        // Screens are keyed without case. Each screen's list keeps files in order of first
        // appearance and holds each file once.
        var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in Show.Steps.SelectMany(st => st.Tracks).SelectMany(t => t.Items))
        {
            // Only media items with both a file and a screen count, and audio files are left out.
            if (it.Type != "media" || it.Ref is not { Length: > 0 } || it.Screen is not { Length: > 0 } || ShowCompiler.IsAudioFile(it.Ref)) continue;
            if (!map.TryGetValue(it.Screen, out var files)) map[it.Screen] = files = new List<string>();
            if (!files.Contains(it.Ref, StringComparer.OrdinalIgnoreCase)) files.Add(it.Ref);
        }
        return map;
    }

    /// <summary>Test d'un fichier vidéo sur un moniteur.</summary>
    public void TestVideo(string file, int monitor)
    {
        // Asks the video module to play the file on the given monitor index.
        Audio.Send("video", $"playon:{file}:{monitor}:0:-1:-1");
        AppLog.Info("vidéo", T("Test d'écran : {0} sur le moniteur {1}", file, monitor));
    }

    /// <summary>
    /// Asks the video module to stop that file at once.
    /// </summary>
    public void StopTestVideo(string file) => Audio.Send("video", $"stopnow:{file}");

    /// <summary>Dimensions de la salle et hauteur de scène.</summary>
    public (double Lx, double Ly, double Lz, double H) RoomSize()
    {
        var v = Patch.Venue;
        // Each missing room dimension falls back on its own: an empty RoomSize gives 12 × 10 × 6,
        // and [20] gives 20 × 10 × 6.
        return (v.RoomSize.Length > 0 ? v.RoomSize[0] : 12,
                v.RoomSize.Length > 1 ? v.RoomSize[1] : 10,
                v.RoomSize.Length > 2 ? v.RoomSize[2] : 6,
                v.StageHeight);
    }

    /// <summary>Le serveur des moniteurs (callboard) — null tant qu'il n'a pas démarré.</summary>
    public CallboardServer? Callboard => callboard;

    /// <summary>
    /// Démarre le serveur callboard à la demande et lui pousse l'état courant ; rien sans périphériques.
    /// </summary>
    public void EnsureCallboardServer()
    {
        if (NoDevices) return;
        // Starts the server if needed, then pushes the prompter, the scenes and the show times.
        EnsureCallboard();
        PushCallboardState();
    }

    /// <summary>GO du chef : libère d'abord une attente de réplique, sinon avance la timeline si Conduct.GoAllowed le permet.</summary>
    public bool ConductorGo()
    {
        // A pending line wait comes first: the GO releases it and the timeline does not advance.
        if (ReleaseLineWait()) return true;
        // Conduct.GoAllowed decides whether the engine may advance; when it refuses, the caller
        // gets false.
        if (!Conduct.GoAllowed(Engine, Show)) return false;
        Engine.Go();
        UsageCounters.CountGo();
        return true;
    }

    /// <summary>Scène précédente ; ne dépasse pas la première scène.</summary>
    public void ConductorPrevious()
    {
        // At step 0 or before, nothing happens. Otherwise it jumps back one step and unpauses,
        // unlike Previous, which leaves the pause state alone.
        int current = Engine.Snapshot().CurrentStep;
        if (current <= 0) return;
        Engine.JumpTo(current - 1);
        Engine.Paused = false;
    }

    /// <summary>Stoppe tous les sons en cours.</summary>
    public void StopAllSounds() => Audio.Send("audio", "stoptrack:*");

    /// <summary>Libère une attente de réplique en cours ; false s'il n'y en a pas.</summary>
    public bool ReleaseLineWait()
    {
        // Only a wait key that Conduct.IsLineWait recognises, and that the engine agrees to
        // release, counts; any other wait is left in place.
        string? key = Engine.Snapshot().WaitKey;
        if (key is null || !Conduct.IsLineWait(key) || !Engine.ReleaseWaitKey(key)) return false;
        AppLog.Info("répliques", T("GO pendant l'écoute : la régie continue."));
        return true;
    }

    /// <summary>Ligne d'état affichée pendant une attente de réplique.</summary>
    public string SpeechStatus() => LineWaitStatus?.Invoke(this) ?? "";

    /// <summary>Les robots déclarés dans la salle.</summary>
    public IReadOnlyList<string> RobotNames() => Patch.Venue.Robots.Select(r => r.Name).ToList();

    /// <summary>Le prompter a changé : on le pousse aussitôt aux moniteurs.</summary>
    public void PrompterEdited()
    {
        // Marks only the show as modified.
        Dirty = true;
        // Premier prompter d'un show : le serveur démarre avec ce qui vient d'être écrit.
        if (callboard is null && Show.Prompter is not null && Patch.Venue.Monitors.Count > 0) EnsureCallboardServer();
        // Before this line the server was started only for the first prompter of a venue that
        // declares monitors; otherwise an existing server is updated, or nothing happens.
        // Recording the reference stops PushCallboardState from resending the same script.
        pushedPrompter = Show.Prompter;
        callboard?.SetPrompter(Show.Prompter, true);
    }

    /// <summary>Les zones dont un moniteur est connecté.</summary>
    public IReadOnlyList<string> ConnectedZones() => callboard?.ConnectedZones() ?? Array.Empty<string>();

    /// <summary>Montre des mises en page aux moniteurs pendant qu'on les règle.</summary>
    public void PreviewMonitorLayouts(List<MonitorLayout> layouts, string? patternZone) =>
        callboard?.SetLayouts(layouts, patternZone);

    /// <summary>Rend l'affichage enregistré : l'Annuler du test.</summary>
    public void RevertMonitorLayouts() => callboard?.SetLayouts(Patch.Venue.MonitorLayouts);

    /// <summary>Enregistre la configuration des moniteurs et pousse les pages aux moniteurs connectés.</summary>
    public void ApplyMonitors(List<string> names, List<MonitorLayout> layouts)
    {
        // The live venue is updated first, so the session sees the new monitors at once.
        var v = Patch.Venue;
        v.Monitors = names;
        v.MonitorLayouts = layouts.Count > 0 ? layouts : null;
        // When other venue edits are pending, only the monitor fields are written into a fresh
        // copy loaded from disk, so those edits stay unsaved. With nothing pending, the whole
        // venue is saved.
        if (VenueDirty) { var onDisk = JsonStore.Load<Venue>(VenuePath); onDisk.Monitors = JsonStore.Clone(v.Monitors); onDisk.MonitorLayouts = v.MonitorLayouts is null ? null : JsonStore.Clone(v.MonitorLayouts); JsonStore.Save(VenuePath, onDisk); }
        else JsonStore.Save(VenuePath, v);
        // Connected monitors get the saved layouts, or null when the list was empty.
        callboard?.SetLayouts(v.MonitorLayouts);
        AppLog.Info("salle", T("Salle enregistrée : {0} fixtures, {1} écran(s)", v.Fixtures.Count, v.Screens.Count));
    }

    public string ShowPath { get; }
    public Show Show { get; private set; }
    public PatchRuntime Patch { get; private set; }
    public Engine Engine { get; }
    public RoutedOutput Output { get; }
    public IReadOnlyList<string> Warnings => warnings;
    public MacAudioSink Audio { get; }
    public IReadOnlyList<UniverseRoute> Routes { get; }
    /// <summary>Routage pris dans la salle elle-même.</summary>
    public bool RoutesFromVenue { get; }
    /// <summary>
    /// True if either the show or the venue has unsaved edits. The setter changes only the show
    /// flag, so Dirty = false leaves VenueDirty unchanged.
    /// </summary>
    public bool Dirty { get => showDirty || VenueDirty; private set { showDirty = value; if (value) Edited?.Invoke(); } }
    public bool VenueDirty { get => venueDirty; private set { venueDirty = value; if (value) Edited?.Invoke(); } }
    public string VenuePath { get; }
    public int EngineUniverses { get; }

    // ==================================================================
    //  Bibliothèque d'effets — effects.json du dossier du show.
    // ==================================================================

    /// <summary>Dossier du show ouvert.</summary>
    public string DataDir => Path.GetDirectoryName(Path.GetFullPath(ShowPath)) ?? ".";
    /// <summary>
    /// effects.json sits in the show's folder, so every show in that folder shares it.
    /// </summary>
    public string EffectsPath => Path.Combine(DataDir, "effects.json");

    /// <summary>
    /// A missing effects file gives an empty library. A file that fails to load is logged and also
    /// replaced by an empty library, so the show still opens.
    /// </summary>
    private static EffectLibrary LoadEffects(string dir)
    {
        string path = Path.Combine(dir, "effects.json");
        if (!File.Exists(path)) return new EffectLibrary();
        try { return JsonStore.Load<EffectLibrary>(path); }
        catch (Exception ex)   // partagé avec Windows : un fichier écrit avec une autre version ne doit pas bloquer le show
        {
            AppLog.Warn("effets", T("Bibliothèque d'effets illisible ({0}) : copie mise de côté ({1}).", ex.Message, Path.GetFileName(path)));
            return new EffectLibrary();
        }
    }

    /// <summary>Bibliothèque modifiée par l'éditeur : on la prend et on recompile la timeline.</summary>
    public void EffectsChanged(EffectLibrary lib)
    {
        // Takes the edited library as the session's and recompiles; the file is not saved here.
        Effects = lib;
        Engine.SetSteps(ShowCompiler.Compile(Patch, Show, Effects, mediaDir, trajDir));
    }

    /// <summary>
    /// Set by the constructor and by EffectsChanged.
    /// </summary>
    public EffectLibrary Effects { get; private set; } = new EffectLibrary();

    /// <summary>Envoi des trames aux interfaces : voir ApplyVisualizerOutput.</summary>
    public bool Live { get; set; } = true;

    /// <summary>
    /// Serialises the creation and disposal of hubs and servers, which can be reached from bus
    /// handlers as well as UI calls.
    /// </summary>
    private readonly object devicesLock = new();
    /// <summary>
    /// Step last sent to the prompter; -1 makes the next PushCallboardState send the current scene.
    /// </summary>
    private int prompterStep = -1;

    /// <summary>Ouvre un show et sa salle : venuePath force la salle, sinon on la cherche par son nom à côté du show puis dans le dossier utilisateur.</summary>
    public static ShowSession Open(string showPath, Func<int, List<UniverseRoute>> fallbackRoutes, string? venuePath = null)
    {
        var show = JsonStore.Load<Show>(showPath);
        string baseDir = Path.GetDirectoryName(Path.GetFullPath(showPath)) ?? ".";
        if (venuePath is null)
        {
            // Search order is the show's folder, then the user data folder unless it is the same
            // folder (compared as full paths without case or trailing separator). The user folder
            // search has no single-file fallback, and if both searches fail the open throws.
            venuePath = FindVenue(baseDir, show.Venue)
                ?? (Directory.Exists(UserData.Dir) && !SameDir(baseDir, UserData.Dir) ? FindVenue(UserData.Dir, show.Venue, onlyOne: false) : null)
                ?? throw new FileNotFoundException(T("Salle « {0} » introuvable à côté du show.", show.Venue));
        }
        var patch = PatchRuntime.Load(venuePath);
        string baseName = Path.GetFileName(showPath);
        // The media folder is named after the show file without ".show.json": "gala.show.json"
        // uses medias/gala, while "gala.json" uses medias/gala.json.
        if (baseName.EndsWith(".show.json", StringComparison.OrdinalIgnoreCase))
            baseName = baseName[..^".show.json".Length];
        string mediaDir = Path.Combine(baseDir, "medias", baseName);
        // All shows in one folder share the trajectories folder and, through LoadEffects, one
        // effects.json.
        string trajDir = Path.Combine(baseDir, "trajectoires");
        var effects = LoadEffects(baseDir);
        var steps = ShowCompiler.Compile(patch, show, effects, mediaDir, trajDir);
        return new ShowSession(showPath, venuePath, show, patch, steps, mediaDir, trajDir, fallbackRoutes, effects);
    }

    /// <summary>Même dossier, chemins normalisés.</summary>
    private static bool SameDir(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                      Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                      StringComparison.OrdinalIgnoreCase);

    /// <summary>Salle rangée dans le dossier : celle qui porte ce nom, sinon d'après le nom du fichier, sinon la seule présente (onlyOne).</summary>
    private static string? FindVenue(string dir, string venueName, bool onlyOne = true)
    {
        // A null venue name is treated as empty, and surrounding spaces are trimmed before
        // comparing.
        venueName = (venueName ?? "").Trim();
        var files = Directory.EnumerateFiles(dir, "*.venue.json").ToList();
        foreach (var f in files)
        {
            try
            {
                // A venue file that fails to load is skipped here, but it can still match by file
                // name below.
                if (string.Equals(JsonStore.Load<Venue>(f).Name, venueName, StringComparison.OrdinalIgnoreCase)) return f;
            }
            catch { }
        }
        // Salle illisible : le nom du fichier suffit aussi à la reconnaître.
        foreach (var f in files)
        {
            string stem = Path.GetFileName(f);
            // The search pattern makes every name end in ".venue.json", so removing that suffix
            // leaves the stem: "main-hall.venue.json" gives "main-hall".
            string stemName = stem[..^".venue.json".Length];
            if (string.Equals(stemName, venueName, StringComparison.OrdinalIgnoreCase)) return f;
        }
        // As a last resort, a folder holding exactly one venue file uses it, unless onlyOne is
        // false.
        return onlyOne && files.Count == 1 ? files[0] : null;
    }

    // ==================================================================
    //  Scènes : libellés, séquence, renvois.
    // ==================================================================

    public string StepLabel(int i)
    {
        var st = Show.Steps[i];
        // A label "A1" with the name "Intro" gives "A1 — Intro"; a blank label gives just "Intro".
        return !string.IsNullOrWhiteSpace(st.Label) ? st.Label + " — " + st.Name : st.Name;
    }

    /// <summary>Durée d'une scène : la fin du dernier bloc.</summary>
    public double StepLength(int i)
    {
        // The length is the latest end among all items, and a missing duration counts as zero:
        // items at 2 s lasting 5 s and at 10 s with no duration give 10.
        double len = 0;
        foreach (var track in Show.Steps[i].Tracks)
            foreach (var it in track.Items)
                len = Math.Max(len, it.Start + (it.Duration ?? 0));
        return len;
    }

    public void Previous()
    {
        int current = Engine.Snapshot().CurrentStep;
        // Stops at the first step; unlike ConductorPrevious, the pause state is unchanged.
        if (current > 0) Engine.JumpTo(current - 1);
    }

    /// <summary>Le show a changé : recompile la timeline et montre la scène demandée.</summary>
    public void Changed(int stepToShow)
    {
        // While an effect is open, edits change the effect and not the show, so the show is not
        // marked dirty.
        if (EditingEffect is null) Dirty = true;
        var compiled = ShowCompiler.Compile(Patch, Show, Effects, mediaDir, trajDir);
        // Draws the open effect over the freshly compiled step's levels before the engine receives
        // the steps.
        PreviewEffect(compiled, stepToShow);
        Engine.SetSteps(compiled);
        // Timeline changes may bring in new robot or mask files, so a preparation pass is
        // scheduled.
        ScheduleRobotPrepare();
        // An out-of-range step still recompiles but leaves the engine on its current step.
        if (stepToShow >= 0 && stepToShow < compiled.Count) Engine.JumpTo(stepToShow);
    }

    /// <summary>Remet le show sur un état de l'historique (Annuler / Rétablir), recompile et montre la scène demandée.</summary>
    public void RestoreShow(Show show, int stepToShow)
    {
        Show = show;
        Changed(stepToShow);
    }

    public int AddStep(int after)
    {
        var step = new ShowStep { Name = T("Scène {0}", Show.Steps.Count + 1) };
        // after + 1 is clamped into 0..Count: after = -1 inserts first, and an index past the end
        // appends.
        int at = Math.Clamp(after + 1, 0, Show.Steps.Count);
        Show.Steps.Insert(at, step);
        // Numeric jumps must be shifted before recompiling, or they would point one step too
        // early.
        RenumberGotosOnInsert(at);
        Changed(at);
        return at;
    }

    /// <summary>Duplique une scène juste après elle, nommée « nom #n » au premier numéro libre.</summary>
    public int DuplicateStep(int i)
    {
        if (i < 0 || i >= Show.Steps.Count) return i;
        var copy = JsonStore.Clone(Show.Steps[i]);
        // A trailing "#number" is split off to find the base name: "Intro #2" gives the stem
        // "Intro".
        var m = Regex.Match(copy.Name, @"^(.*?)\s*#(\d+)$");
        string stem = m.Success ? m.Groups[1].Value : copy.Name;
        // max starts at 1, so a name with no numbered copies becomes "#2". With "Intro" and "Intro
        // #4" present, duplicating either one gives "Intro #5".
        int max = 1;
        foreach (var st in Show.Steps)
        {
            var sm = Regex.Match(st.Name, @"^(.*?)\s*#(\d+)$");
            if (!(sm.Success ? sm.Groups[1].Value : st.Name).Equals(stem, StringComparison.OrdinalIgnoreCase)) continue;
            // A matching name without a number counts as 1.
            max = Math.Max(max, sm.Success && int.TryParse(sm.Groups[2].Value, out int n) ? n : 1);
        }
        copy.Name = $"{stem} #{max + 1}";
        Show.Steps.Insert(i + 1, copy);
        RenumberGotosOnInsert(i + 1);
        Changed(i + 1);
        return i + 1;
    }

    public void RenameStep(int i, string name)
    {
        // Blank names are refused and the stored name is trimmed. Only the dirty flag changes;
        // nothing is recompiled.
        if (i < 0 || i >= Show.Steps.Count || string.IsNullOrWhiteSpace(name)) return;
        Show.Steps[i].Name = name.Trim();
        Dirty = true;
    }

    /// <summary>Supprime une scène (jamais la dernière) ; retourne le nombre de renvois qui la visaient.</summary>
    public int DeleteStep(int i)
    {
        // The last remaining step is never removed, and an out-of-range index returns 0.
        if (i < 0 || i >= Show.Steps.Count || Show.Steps.Count <= 1) return 0;
        Show.Steps.RemoveAt(i);
        // Jumps to the removed step become -1 and are counted; jumps to later steps move down by
        // one.
        int broken = RenumberGotosOnDelete(i);
        // Shows the step that took the removed one's place, or the new last step.
        Changed(Math.Min(i, Show.Steps.Count - 1));
        return broken;
    }

    public int InsertStep(int after, ShowStep step)
    {
        // A negative after appends at the end, unlike AddStep, which inserts first.
        int at = after < 0 ? Show.Steps.Count : Math.Clamp(after + 1, 0, Show.Steps.Count);
        Show.Steps.Insert(at, step);
        RenumberGotosOnInsert(at);
        Changed(at);
        return at;
    }

    /// <summary>
    /// Recompiles without marking dirty, moving the step or scheduling robot work.
    /// </summary>
    public void Recompile() =>
        Engine.SetSteps(ShowCompiler.Compile(Patch, Show, Effects, mediaDir, trajDir));

    public string MediaDir => mediaDir;
    public string TrajDir => trajDir;

    public List<string> TrajectoryNames()
    {
        if (!Directory.Exists(trajDir)) return new List<string>();
        // Names are the file names without ".traj.json", sorted in default order.
        return Directory.EnumerateFiles(trajDir, "*.traj.json")
            .Select(f => { string name = Path.GetFileName(f); return name[..^".traj.json".Length]; })
            .OrderBy(n => n).ToList();
    }

    /// <summary>Index d'une scène d'après une référence : « @label » ou numéro ; null si introuvable.</summary>
    public int? StepIndexOf(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return null;
        string r = reference.Trim();
        // "@label" is matched against trimmed labels without case, so "@ A1 " finds the label
        // "A1".
        if (r.StartsWith('@'))
        {
            int idx = Show.Steps.FindIndex(s => string.Equals(s.Label?.Trim(), r[1..].Trim(), StringComparison.OrdinalIgnoreCase));
            return idx < 0 ? null : idx;
        }
        // A plain number must be a valid index: "3" in a 3-step show gives null.
        return int.TryParse(r, out int n) && n >= 0 && n < Show.Steps.Count ? n : null;
    }

    /// <summary>Référence d'une scène : « @label » si elle en a un, sinon son numéro.</summary>
    public string StepRef(int index)
    {
        string? label = Show.Steps[index].Label;
        // A label is preferred because it still points to the same scene after reordering;
        // unlabelled steps fall back to their index.
        return label is { Length: > 0 } ? "@" + label.Trim() : index.ToString();
    }

    /// <summary>
    /// Item types whose Ref holds a target step.
    /// </summary>
    private static bool IsStepJump(string? type) => type is "goto" or "parallel" or "parallel-end";

    private void RenumberGotosOnInsert(int at)
    {
        // Only numeric refs at or after the insertion point move: inserting at 3 turns goto 3 into
        // 4 and leaves goto 2. "@label" refs don't parse and stay as they are.
        foreach (var it in Show.Steps.SelectMany(s => s.Tracks).SelectMany(t => t.Items))
            if (IsStepJump(it.Type) && int.TryParse(it.Ref, out int r) && r >= at)
                it.Ref = (r + 1).ToString();
    }

    private int RenumberGotosOnDelete(int removed)
    {
        int broken = 0;
        foreach (var it in Show.Steps.SelectMany(s => s.Tracks).SelectMany(t => t.Items))
        {
            if (!IsStepJump(it.Type) || !int.TryParse(it.Ref, out int r)) continue;
            // Removing step 2 sets goto 2 to "-1" and counts it as broken, turns goto 5 into 4,
            // and leaves goto 1 unchanged.
            if (r == removed) { it.Ref = "-1"; broken++; }
            else if (r > removed) it.Ref = (r - 1).ToString();
        }
        return broken;
    }

    // ==================================================================
    //  Blocs de la timeline.
    // ==================================================================

    public void AddItem(int step, TimelineItem item, string trackName)
    {
        if (step < 0 || step >= Show.Steps.Count) return;
        var st = Show.Steps[step];
        // The track is matched by name without case, and created at the end of the step if absent.
        var track = st.Tracks.FirstOrDefault(t => t.Name.Equals(trackName, StringComparison.OrdinalIgnoreCase));
        if (track is null) { track = new Track { Name = trackName }; st.Tracks.Add(track); }
        track.Items.Add(item);
        Changed(step);
    }

    /// <summary>Copie un média dans le dossier du show et le dépose sur la piste Média (ou DMX pour un enregistrement DMX).</summary>
    public async Task<TimelineItem?> AddMedia(int step, string source)
    {
        if (step < 0 || step >= Show.Steps.Count) return null;
        string name = Path.GetFileName(source);
        // The media folder is created on first use.
        Directory.CreateDirectory(mediaDir);
        string dest = Path.Combine(mediaDir, name);
        // An existing file with the same name is reused and not overwritten, and a source already
        // in the media folder is not copied onto itself.
        if (!File.Exists(dest) && !string.Equals(Path.GetFullPath(source), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            File.Copy(source, dest);
        var st = Show.Steps[step];
        // DMX recordings go on a "DMX" track; every other file goes on the localised media track.
        if (ShowCompiler.IsDmxFile(name))
        {
            double secs = DmxStream.DurationSeconds(dest);
            // The duration is rounded up to the next tenth, so 12.34 s gives 12.4; a length of
            // zero or less gives 10 s.
            var dmx = new TimelineItem { Type = "dmx", Ref = name, Start = 0, Duration = secs > 0 ? Math.Ceiling(secs * 10) / 10 : 10 };
            var dmxTrack = st.Tracks.FirstOrDefault(t => t.Name.Equals("DMX", StringComparison.OrdinalIgnoreCase));
            if (dmxTrack is null) { dmxTrack = new Track { Name = "DMX" }; st.Tracks.Add(dmxTrack); }
            dmxTrack.Items.Add(dmx);
            Changed(step);
            return dmx;
        }
        string trackName = T("Média");
        var track = st.Tracks.FirstOrDefault(t => t.Name.Equals(trackName, StringComparison.OrdinalIgnoreCase));
        if (track is null) { track = new Track { Name = trackName }; st.Tracks.Add(track); }
        var item = new TimelineItem { Type = "media", Ref = name, Start = 0 };
        // Uses the probed length when there is one, else 30 s.
        item.Duration = (await MacAudioSink.ProbeDuration(dest)) ?? 30;
        track.Items.Add(item);
        Changed(step);
        return item;
    }

    public void DeleteItem(int step, TimelineItem item)
    {
        if (step < 0 || step >= Show.Steps.Count) return;
        // Removes the item from the first track holding that exact object, then recompiles; an
        // item not found changes nothing.
        foreach (var track in Show.Steps[step].Tracks)
            if (track.Items.Remove(item)) { Changed(step); return; }
    }

    // ==================================================================
    //  Fixtures et groupes de la salle.
    // ==================================================================

    public void FixtureEdited() => VenueDirty = true;

    public void MoveFixture(PatchedFixture fx, double x, double y)
    {
        var pos = fx.Position;
        // A fixture with fewer than two coordinates is left alone, and the venue stays clean.
        if (pos is null || pos.Length < 2) return;
        // Coordinates are stored to the centimetre, so 3.14159 becomes 3.14.
        pos[0] = Math.Round(x, 2);
        pos[1] = Math.Round(y, 2);
        VenueDirty = true;
    }

    public string? CreateGroup(string name, IReadOnlyCollection<string> ids)
    {
        name = name.Trim();
        // Returns a message for the caller to show, or null on success; group names are compared
        // without case.
        if (name.Length == 0) return T("Donnez un nom au groupe.");
        if (ids.Count == 0) return T("Choisissez d'abord des projecteurs sur le plan.");
        if (Patch.Venue.Groups.Any(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return T("Le groupe « {0} » existe déjà.", name);
        // The id list is copied, so later changes to the caller's collection don't reach the
        // group.
        Patch.Venue.Groups.Add(new FixtureGroup { Name = name, Fixtures = ids.ToList() });
        GroupsChanged();
        return null;
    }

    public string? UpdateGroup(string name, IReadOnlyCollection<string> ids)
    {
        var group = Patch.Venue.Groups.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (group is null) return T("Choisissez un groupe dans la liste.");
        if (ids.Count == 0) return T("Choisissez d'abord des projecteurs sur le plan.");
        // Replaces the member list of an existing group found by name without case.
        group.Fixtures = ids.ToList();
        GroupsChanged();
        return null;
    }

    /// <summary>Supprime un groupe que plus aucune scène ne règle.</summary>
    public string? DeleteGroup(string name)
    {
        var group = Patch.Venue.Groups.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (group is null) return T("Choisissez un groupe dans la liste.");
        // Counts the steps whose final scene or item scenes have an entry for the group; any use
        // blocks deletion.
        int used = Show.Steps.Count(st => UsesGroup(st.Final, group.Name)
            || st.Tracks.SelectMany(t => t.Items).Any(it => it.Scene is { } s && UsesGroup(s, group.Name)));
        if (used > 0) return T("Le groupe « {0} » est utilisé par {1} scène(s) : retirez-le d'abord de ces scènes.", group.Name, used);
        Patch.Venue.Groups.Remove(group);
        GroupsChanged();
        return null;
    }

    private static bool UsesGroup(SceneState s, string name) =>
        s.Groups.Any(gs => string.Equals(gs.Group, name, StringComparison.OrdinalIgnoreCase));

    public void PushManualOverlay() => PushOverlays();

    /// <summary>
    /// Rebuilds the runtime patch from the same venue object and keeps the loaded palettes, then
    /// refreshes the engine tables, the overlay and the compiled steps.
    /// </summary>
    private void GroupsChanged()
    {
        var palettes = Patch.Palettes;
        Patch = new PatchRuntime(Patch.Venue, Path.GetDirectoryName(Path.GetFullPath(VenuePath)) ?? ".") { Palettes = palettes };
        Engine.SetBlackoutKeep(Patch.BuildBlackoutKeep());
        Engine.SetChannelClass(Patch.BuildChannelClass(), Patch.BuildFinePairs());
        PushManualOverlay();
        VenueDirty = true;
        // Recompiles and stays on the current step.
        Changed(Engine.Snapshot().CurrentStep);
    }

    /// <summary>Ajoute des fixtures réparties sur la largeur de scène, chacune à la première adresse libre de l'univers.</summary>
    public List<string> AddFixtures(string defKey, string mode, int universe, int count)
    {
        var v = Patch.Venue;
        Patch.Definitions.TryGetValue(defKey, out var def);
        string model = def?.Model ?? T("Nouvelle fixture");
        // The model name becomes an id stem: "Mini Spot 60" gives "mini-spot-60". When nothing is
        // left, the localised word for fixture is used.
        string baseId = new string(model.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        if (baseId.Length == 0) baseId = T("fixture");
        double roomWidth = v.RoomSize.Length > 0 ? v.RoomSize[0] : 12;
        // Fixtures are spread across the stage width, or across the room width when the stage
        // width is not set.
        double span = v.StageWidth > 0 ? v.StageWidth : roomWidth;
        var added = new List<string>();
        for (int i = 0; i < count; i++)
        {
            // Each new fixture takes the first unused number, so with mini-spot-1 and -3 present,
            // two new ones become -2 and -4.
            int n = 1;
            while (v.Fixtures.Any(f => f.Id.Equals($"{baseId}-{n}", StringComparison.OrdinalIgnoreCase))) n++;
            // count fixtures split the span into count + 1 equal gaps: StageX 1, span 10 and count
            // 3 give x at 3.5, 6 and 8.5. y is half the stage depth but at least 0.5, and z is 3.
            var fx = new PatchedFixture
            {
                Id = $"{baseId}-{n}",
                Name = count > 1 ? $"{model} {i + 1}" : model,
                Definition = defKey,
                Mode = mode,
                Universe = universe,
                Position = new[] { Math.Round(v.StageX + span * (i + 1) / (count + 1), 2), Math.Round(Math.Max(0.5, v.StageDepth * 0.5), 2), 3.0 },
            };
            // Each address is chosen after the earlier new fixtures were added, so a batch does
            // not overlap itself.
            fx.Address = NextFreeAddress(fx);
            v.Fixtures.Add(fx);
            added.Add(fx.Id);
        }
        GroupsChanged();
        return added;
    }

    /// <summary>
    /// Channel count of the fixture's mode; an unknown definition or mode counts as one channel.
    /// </summary>
    private int ChanWidth(PatchedFixture f) =>
        Patch.Definitions.TryGetValue(f.Definition, out var def) ? def.FindMode(f.Mode)?.Channels.Count ?? 1 : 1;

    private int NextFreeAddress(PatchedFixture fx)
    {
        int width = ChanWidth(fx);
        // Indexed by DMX address 1..512; index 0 is never used.
        var used = new bool[514];
        foreach (var other in Patch.Venue.Fixtures)
        {
            // Only other fixtures in the same universe take up addresses, and addresses outside
            // 1..512 are ignored.
            if (ReferenceEquals(other, fx) || other.Universe != fx.Universe) continue;
            for (int a = other.Address; a < other.Address + ChanWidth(other) && a <= 512; a++)
                if (a >= 1) used[a] = true;
        }
        // First-fit search: with fixtures on 1–8 and 12–20, a 3-channel fixture gets 9 and a
        // 4-channel one gets 21.
        for (int start = 1; start + width - 1 <= 512; start++)
        {
            bool free = true;
            for (int a = start; a < start + width; a++)
                if (used[a]) { free = false; break; }
            if (free) return start;
        }
        // When no gap is wide enough, address 1 is returned.
        return 1;
    }

    /// <summary>Supprime des fixtures qu'aucune scène ne règle une par une, et les retire des groupes.</summary>
    public string? DeleteFixtures(IReadOnlyCollection<string> ids)
    {
        if (ids.Count == 0) return T("Choisissez d'abord des projecteurs sur le plan.");
        var set = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        // Fixture ids that appear as scene entries count as individual settings and block
        // deletion.
        int used = Show.Steps.Count(st => st.Final.Groups.Any(g => set.Contains(g.Group))
            || st.Tracks.SelectMany(t => t.Items).Any(it => it.Scene is { } s && s.Groups.Any(g => set.Contains(g.Group))));
        if (used > 0) return T("Ces projecteurs sont réglés un par un dans {0} scène(s) : retirez-les d'abord de ces scènes.", used);
        Patch.Venue.Fixtures.RemoveAll(f => set.Contains(f.Id));
        // The removed ids are also taken out of every group.
        foreach (var g in Patch.Venue.Groups) g.Fixtures.RemoveAll(set.Contains);
        GroupsChanged();
        return null;
    }

    // ==================================================================
    //  Enregistrement et fin de session.
    // ==================================================================

    public void Save()
    {
        if (VenueDirty)
        {
            // The venue is written only when it has unsaved edits; the show is always written.
            JsonStore.Save(VenuePath, Patch.Venue);
            VenueDirty = false;
        }
        JsonStore.Save(ShowPath, Show, false);
        // Clears the show flag; VenueDirty was already cleared above.
        Dirty = false;
        AppLog.Info("show", T("Show enregistré : {0}", Path.GetFileName(ShowPath)));
    }

    public void SaveVenueNow()
    {
        try
        {
            // Writes the venue whatever the flag says; a failure is logged and the flag stays set.
            JsonStore.Save(VenuePath, Patch.Venue);
            VenueDirty = false;
        }
        catch (Exception ex) { AppLog.Warn("salle", T("manuel : ") + ex.Message); }
    }

    public void Dispose()
    {
        // Disposes the engine first, then the sinks and output it feeds, then the devices.
        Engine.Dispose();
        Audio.Dispose();
        Output.Dispose();
        DisposeDevices();
    }

    // ==================================================================
    //  Couches manuelles, sortie DMX et visualiseur.
    // ==================================================================

    public MacDmxFaders? Faders { get; set; }
    public MacVisualizer? Visualizer { get; set; }

    /// <summary>Compose aperçus, manuel, couche live et faders, et les passe au moteur (null s'il n'y a rien).</summary>
    public void PushOverlays()
    {
        // Fresh zeroed arrays of 512 channels per patch universe are made on every call, and every
        // layer writes into this same pair.
        int n = Patch.UniverseCount;
        var mask = new byte[n][];
        var vals = new byte[n][];
        for (int u = 0; u < n; u++)
        {
            mask[u] = new byte[512];
            vals[u] = new byte[512];
        }
        // Layers are applied in order: trajectory and calibration previews, patch manual values,
        // the live layer, then the faders, which may replace the arrays and get the engine's
        // universe count.
        bool any = AddLyresOverlay(mask, vals);
        any |= Patch.AddManualOverlay(mask, vals);
        if (LiveOverlay is { } live) any |= live(mask, vals);
        if (Faders is { } faders) any |= faders.AddOverlay(ref mask, ref vals, EngineUniverses);
        // With no layer active, the engine gets null for both arrays, which clears any earlier
        // overlay.
        Engine.SetManualOverlay(any ? mask : null, any ? vals : null);
    }

    /// <summary>La trame courante : celle du visualiseur s'il reçoit, sinon celle du moteur.</summary>
    public byte[][] CopyFrame(byte[][] into) =>
        Visualizer?.Input is { } input ? input.CopyTo(into, EngineUniverses) : Engine.CopyOutput(into);

    /// <summary>Envoi aux interfaces : coupé quand le visualiseur reçoit, sinon selon Live ou Showtime.</summary>
    public void ApplyVisualizerOutput()
    {
        // Output is on only when the visualizer has no input and either Live or Showtime allows
        // it; the log line is written only on a change.
        bool enabled = Visualizer?.Input is null && (Live || (Showtime?.Invoke() ?? false));
        if (Engine.OutputEnabled == enabled) return;
        Engine.OutputEnabled = enabled;
        AppLog.Info("dmx", enabled ? T("LIVE : envoi des trames aux interfaces rétabli") : T("LIVE éteint : plus aucune trame n'est envoyée aux interfaces"));
    }
}
