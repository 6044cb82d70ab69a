/*
 * Manages the module bus, the plug and robot hubs, and the ppip and callboard servers.
 * BuildDevices creates them when the session is built. The Apply methods save their venue section
 * through SaveVenueSection and rebuild whatever depends on it. Hubs and servers are created,
 * replaced and disposed under devicesLock, and the servers start on demand from bus messages or
 * explicit calls. Timeline messages reach the devices through handlers registered on the bus by
 * module name.
 */
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using static DorviVex.Core.Loc;

namespace DorviVex.Mac;

public sealed partial class ShowSession
{
    // ==================================================================
    //  Écrans, prises, robots, masques, serveurs des moniteurs.
    // ==================================================================

    public event Action? DevicesChanged;

    /// <summary>
    /// Assigned by BuildDevices during construction, before anything else uses it.
    /// </summary>
    public ModuleBus Bus { get; private set; } = null!;
    public PlugHub? Plugs { get; private set; }
    public RobotHub? Robots { get; private set; }

    /// <summary>Enregistre les robots de la salle et reconstruit leur liaison.</summary>
    public void ApplyRobots(List<RobotDecl> robots)
    {
        // Robots are cloned into the venue, so later changes to the caller's list don't leak in.
        SaveVenueSection(v => v.Robots = JsonStore.Clone(robots));
        RebuildRobotHub();
        ScheduleRobotPrepare();
        DevicesChanged?.Invoke();
    }

    /// <summary>Enregistre les masques, le délai de voix des robots et le chemin de MaskCtl.</summary>
    public void ApplyMasks(List<MaskDecl> masks, int voiceDelayMs, string maskCtlExe)
    {
        SaveVenueSection(v =>
        {
            v.Masks = JsonStore.Clone(masks);
            v.RobotVoiceDelayMs = voiceDelayMs;
            v.MaskCtlExe = maskCtlExe;
        });
        // Handlers are registered again for the new module names.
        RegisterMaskSinks();
        ScheduleRobotPrepare();
        DevicesChanged?.Invoke();
    }

    /// <summary>Enregistre les écrans de la salle.</summary>
    public void ApplyScreens(List<ScreenDecl> screens)
    {
        SaveVenueSection(v => v.Screens = JsonStore.Clone(screens));
        DevicesChanged?.Invoke();
    }

    /// <summary>
    /// Applies one change to the venue, saves it, then refreshes the patch and the engine.
    /// </summary>
    private void SaveVenueSection(Action<Venue> set)
    {
        set(Patch.Venue);
        // With no pending venue edits the live venue is saved. Otherwise the change is also
        // applied to a copy loaded from disk, and that copy is saved so the pending edits stay
        // unsaved.
        if (!VenueDirty) JsonStore.Save(VenuePath, Patch.Venue);
        else
        {
            var other = JsonStore.Load<Venue>(VenuePath);
            set(other);
            JsonStore.Save(VenuePath, other);
        }
        var palettes = Patch.Palettes;
        // Rebuilds the runtime patch and keeps the palettes; the engine then gets new tables,
        // overlay and compiled steps.
        Patch = new PatchRuntime(Patch.Venue, Path.GetDirectoryName(Path.GetFullPath(VenuePath)) ?? ".") { Palettes = palettes };
        Engine.SetBlackoutKeep(Patch.BuildBlackoutKeep());
        Engine.SetChannelClass(Patch.BuildChannelClass(), Patch.BuildFinePairs());
        PushManualOverlay();
        Engine.SetSteps(ShowCompiler.Compile(Patch, Show, null, mediaDir, trajDir));
        var venue = Patch.Venue;
        AppLog.Info("salle", T("Salle enregistrée : {0} fixtures, {1} écran(s)", venue.Fixtures.Count, venue.Screens.Count));
    }

    private void RebuildRobotHub()
    {
        lock (devicesLock)
        {
            // The armed state survives the rebuild.
            bool wasArmed = this.Robots?.Armed ?? false;
            try { this.Robots?.Dispose(); } catch { }
            this.Robots = null;
            // The old hub is always removed. A new one is made only when devices are enabled,
            // robots are declared and the licence allows stage devices.
            if (NoDevices || Patch.Venue.Robots.Count == 0) { return; }
            if (!Licensing.Current.StageDevices) { AppLog.Warn("robots", T("Robots : licence DorviVex requise (non inclus dans la version gratuite).")); return; }
            this.Robots = new RobotHub(Patch.Venue.Robots) { Armed = wasArmed };
            HookRobotHub(this.Robots);
            // The handler reads this.Robots when a message arrives, so it always reaches the
            // current hub.
            Bus.RegisterHandler("robot", p => this.Robots?.Dispatch(p));
        }
    }

    private void RebuildPlugHub()
    {
        lock (devicesLock)
        {
            // Polling resumes on the new hub when the old one had subscribers.
            bool wasPolling = plugPolling > 0;
            try { this.Plugs?.Dispose(); } catch { }
            this.Plugs = null;
            if (NoDevices || Patch.Venue.Plugs.Count == 0) return;
            if (!Licensing.Current.StageDevices) { AppLog.Warn("prises", T("Prises connectées : licence DorviVex requise (non inclus dans la version gratuite).")); return; }
            this.Plugs = new PlugHub(Patch.Venue.Plugs, Patch.Venue.PlugGateway);
            Bus.RegisterHandler("plug", p => this.Plugs?.Dispatch(p));
            if (wasPolling) Plugs.StartPolling(10);
        }
    }

    /// <summary>Abonnement à l'interrogation des prises : compté, elle tourne tant qu'il reste un abonné.</summary>
    public void PlugPolling(bool on)
    {
        // Each call with true adds a subscriber and each call with false removes one, never going
        // below zero; polling runs while any subscriber remains.
        plugPolling = Math.Max(0, plugPolling + (on ? 1 : -1));
        if (plugPolling > 0) Plugs?.StartPolling(10); else Plugs?.StopPolling();
    }

    /// <summary>Bus des modules et périphériques déclarés dans la salle ; sans périphériques, le bus seul.</summary>
    private void BuildDevices()
    {
        // The bus is always created; with NoDevices set, no hub or server is made and robots start
        // disarmed.
        Bus = new ModuleBus(Patch.Venue.Modules);
        if (NoDevices) return;
        var v = Patch.Venue;
        if (v.Plugs.Count > 0)
        {
            Plugs = new PlugHub(v.Plugs, v.PlugGateway);
            Bus.RegisterHandler("plug", p => Plugs?.Dispatch(p));
        }
        if (v.Robots.Count > 0)
        {
            Robots = new RobotHub(v.Robots) { Armed = false };
            Bus.RegisterHandler("robot", p => Robots?.Dispatch(p));
        }
        // The ppip and callboard servers start on the first message sent to them.
        Bus.RegisterHandler("ppip", p => { EnsurePpip(); ppip?.Dispatch(p); });
        Bus.RegisterHandler("callboard", p => { EnsureCallboard(); callboard?.Dispatch(p); });
        // A show with a prompter gets its callboard server at once.
        if (Show.Prompter is not null) EnsureCallboard();
    }

    private void EnsurePpip()
    {
        lock (devicesLock)
        {
            // Created once. A start failure is logged and leaves ppip null, so the next call tries
            // again.
            if (ppip is not null) return;
            try
            {
                string data = DataDir;
                // Relative names are resolved against the show's folder.
                ppip = new PpipServer(name => Path.IsPathRooted(name) ? name : Path.Combine(data, name), 5555);
            }
            catch (Exception ex) { AppLog.Error("ppip", T("Serveur ppip impossible : ") + ex.Message); }
        }
    }

    private void EnsureCallboard()
    {
        lock (devicesLock)
        {
            if (callboard is not null) return;
            try
            {
                callboard = new CallboardServer(CallboardPages.Page, 8091, CallboardPages.Control);
                callboard.SetLayouts(Patch.Venue.MonitorLayouts);
                // Resetting these makes the next PushCallboardState send both the script and the
                // scene to the new server.
                pushedPrompter = null;
                prompterStep = -1;
            }
            catch (Exception ex) { AppLog.Error("afficheurs", T("Serveur afficheurs impossible : ") + ex.Message); }
        }
    }

    /// <summary>Pousse aux moniteurs le prompter, la scène courante et suivante, et les horaires du show.</summary>
    public void PushCallboardState()
    {
        var cb = callboard;
        if (cb is null) return;
        var snap = Engine.Snapshot();
        // The script is sent only when Show.Prompter is a different object than last time.
        if (!ReferenceEquals(pushedPrompter, Show.Prompter))
        {
            pushedPrompter = Show.Prompter;
            cb.SetPrompter(Show.Prompter, false);
        }
        // The prompter follows the scene only when the engine's step changed since the last push.
        if (snap.CurrentStep != prompterStep)
        {
            prompterStep = snap.CurrentStep;
            if (snap.CurrentStep >= 0 && snap.CurrentStep < Show.Steps.Count)
                cb.PrompterFollowScene(Show.Steps[snap.CurrentStep].Name, Show.Steps[snap.CurrentStep].Label);
        }
        // Steps are shown numbered from 1, so engine step 0 named "Intro" shows "1 · Intro"; past
        // the end of the list the text is empty.
        string current = snap.CurrentStep >= 0 && snap.CurrentStep < Show.Steps.Count ? $"{snap.CurrentStep + 1} · {Show.Steps[snap.CurrentStep].Name}" : "";
        string next = snap.CurrentStep + 1 < Show.Steps.Count ? $"{snap.CurrentStep + 2} · {Show.Steps[snap.CurrentStep + 1].Name}" : "";
        // Show start and end are sent as Unix milliseconds, or 0 when unknown.
        long start = snap.ShowStart is { } s ? new DateTimeOffset(s).ToUnixTimeMilliseconds() : 0;
        long end = snap.ShowEnd is { } e ? new DateTimeOffset(e).ToUnixTimeMilliseconds() : 0;
        cb.SetState(current, next, start, end);
    }

    /// <summary>Adresse des pages des moniteurs ; null tant que le serveur n'a pas démarré.</summary>
    public string? CallboardAddress => callboard is not null ? "http://" + CallboardServer.LocalIp() + ":8091" : null;

    private void DisposeDevices()
    {
        lock (devicesLock)
        {
            // Each dispose failure is swallowed so one device can't stop the others from closing;
            // all references are cleared afterwards.
            try { Plugs?.Dispose(); } catch { }
            try { Robots?.Dispose(); } catch { }
            try { ppip?.Dispose(); } catch { }
            try { callboard?.Dispose(); } catch { }
            Plugs = null;
            Robots = null;
            ppip = null;
            callboard = null;
        }
    }

    // ==================================================================
    //  Robots.
    // ==================================================================

    /// <summary>Armement des robots : désarmés, les blocs Robot sont ignorés.</summary>
    public bool RobotsArmed => Robots?.Armed ?? false;

    public void SetRobotsArmed(bool armed)
    {
        var hub = Robots;
        if (hub is null) return;
        // The log line is written only when the state actually changes; without a hub nothing
        // happens.
        bool changed = hub.Armed != armed;
        hub.Armed = armed;
        if (changed) AppLog.Info("robot", armed ? T("Robots ARMÉS — les blocs Robot sont exécutés") : T("Robots désarmés — les blocs Robot sont ignorés"));
    }

    /// <summary>« · mode 83 % » : l'état rapporté par le premier robot — vide sans robot.</summary>
    public string RobotStatusSuffix()
    {
        // Only the first robot's state is reported.
        var st = Robots?.States.FirstOrDefault();
        if (st is null) return "";
        // A robot that is not connected reads as not found when no host is known, else as offline.
        if (!st.Connected) return st.Host is null ? T(" · non trouvé") : " · hors ligne";
        string mode = st.Mode.Length > 0 ? RobotsWindow.ModeName(st.Mode) : "?";
        // Appends the mode name (or "?"), then the battery as " 83 %" when known, a fall warning
        // when the robot has fallen, and a simulation marker last.
        return $" · {mode}{(st.Battery is int b ? $" {b} %" : "")}{(st.Fallen == true ? " ⚠ AU SOL" : "")}{(st.Simulated == true ? " (simu)" : "")}";
    }

    /// <summary>Libellé d'armement avec l'état du robot ; null sans robot.</summary>
    public string? RobotArmLabel() => Patch.Venue.Robots.Count <= 0 ? null
        : (RobotsArmed ? T("🤖 ARMÉ") : T("🤖 désarmé")) + RobotStatusSuffix();

    /// <summary>Texte d'état des robots ; null sans robot.</summary>
    public string? RobotStatusText() => Patch.Venue.Robots.Count <= 0 ? null
        : (RobotsArmed ? T("🤖 Robot ARMÉ") : T("🤖 Robot désarmé")) + RobotStatusSuffix();

    /// <summary>Arrêt d'urgence d'un robot.</summary>
    public void RobotEmergencyStop(string robot) => Robots?.EmergencyStop(robot);

    /// <summary>Arrêt d'urgence de tous les robots.</summary>
    public void RobotEmergencyStopAll() => Robots?.EmergencyStopAll();
}
