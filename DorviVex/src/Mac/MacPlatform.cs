/*
 * Gathers the console's device features behind one object that the UI calls. MIDI controllers fire
 * cues and get LED feedback. Live audio or tempo beats scale the engine's output and can fire GO.
 * A speech recognizer releases line waits and follows the prompter. Incoming MTC or LTC chases the
 * show. Device callbacks arrive on other threads and are posted to the Avalonia UI thread, where
 * most state is read and written; the line microphone is the exception and is guarded by micGate.
 * The session is read through a delegate on every use, and commands leave as OSC messages through
 * the execute delegate. Each feature starts its own timer when enabled, besides a 100 ms watch
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

/// <summary>
/// Ce que l'interface attend du poste, réuni ici : les contrôleurs MIDI (apprentissage et
/// voyants), le son-lumière et le tempo, l'écoute des répliques, le prompteur à la voix et
/// le suivi de timecode (MTC ou LTC).
/// </summary>
public sealed class MacPlatform : IDisposable
{
    /// <summary>
    /// Read afresh on every use because the loaded session can change or be null; each feature
    /// returns early when it is null.
    /// </summary>
    private readonly Func<ShowSession?> session;
    /// <summary>
    /// Commands produced here (mapped MIDI events, automatic GO) are handed to this delegate rather
    /// than run by this class.
    /// </summary>
    private readonly Action<OscMessage> execute;
    /// <summary>
    /// Runs from construction until Dispose, only to stop a line wait's listening once the engine
    /// has left that wait.
    /// </summary>
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Single time base, read in seconds through TempoNow, shared by onset stamps, MIDI clock
    /// stamps, tap tempo and timecode reception, so all these times can be compared.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch tempoClock = System.Diagnostics.Stopwatch.StartNew();

    private MidiWindow? midiWindow;
    private SoundToLightWindow? s2lWindow;
    private TimecodeWindow? tcWindow;
    private DispatcherTimer? midiLedTimer;
    /// <summary>
    /// Mapping waiting for the next note-on or control change; cleared once learnt or when the MIDI
    /// window closes.
    /// </summary>
    private MidiMapping? midiLearn;
    private readonly List<MacMidiInput> midiIns = new();
    private readonly Dictionary<string, MacMidiOutput> midiOuts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last LED state sent per mapping, so a note goes out only when its state changes; cleared on
    /// restart and on relearn so the LED is sent again.
    /// </summary>
    private readonly Dictionary<MidiMapping, bool> midiLedSent = new();
    private readonly List<string> midiLog = new();

    private MacLiveAudio? liveAudio;
    private DispatcherTimer? s2lTimer;
    /// <summary>
    /// Beats counted since the last automatic GO; a MIDI Start message resets it.
    /// </summary>
    private int beatsSinceGo;
    /// <summary>
    /// Onset times stamped on the analyzer's thread and drained by S2lTick on the UI thread.
    /// </summary>
    private readonly ConcurrentQueue<double> pendingOnsets = new();

    private SpeechCue? speechCue;
    private MacMicInput? lineMic;
    private string? lineMicName;
    /// <summary>
    /// Written under micGate but read by the UI without the lock; null means the line microphone is
    /// usable.
    /// </summary>
    private volatile string? lineMicProblem;
    private readonly object micGate = new();
    /// <summary>
    /// Pushes the 1600-sample Silence buffer every 100 ms, which at SilenceRate (16000 Hz) is
    /// exactly 0.1 s of audio per tick. A listening cue therefore keeps receiving audio in real
    /// time when no microphone is open.
    /// </summary>
    private Timer? silenceFeeder;
    private const int SilenceRate = 16000;
    private static readonly short[] Silence = new short[1600];
    private MacPrompterVoice? prompterVoice;
    /// <summary>
    /// Signature of the inputs the prompter voice was built from; UpdatePrompterVoice rebuilds only
    /// when it differs, and resetting it to empty forces the next call to rebuild.
    /// </summary>
    private string prompterVoiceSig = "";
    public static Action<string>? MicChanged;

    private MacLtcInput? ltcInput;
    private readonly MtcDecoder mtc = new();
    /// <summary>
    /// NaN until the first timecode frame arrives.
    /// </summary>
    private double tcLast = double.NaN;
    private double tcFps = 25;
    /// <summary>
    /// TempoNow at the moment tcLast arrived, used by TimecodeNow to extrapolate between frames.
    /// </summary>
    private double tcReceivedAt;
    /// <summary>
    /// Whether the previous timecode tick saw live timecode, so the pause-on-stop behaviour fires
    /// once, at the transition.
    /// </summary>
    private bool tcWasRunning;
    private DispatcherTimer? tcTimer;

    public MacPlatform(Func<ShowSession?> session, Action<OscMessage> execute)
    {
        this.session = session;
        this.execute = execute;
        // The watch timer starts with the object and is stopped only by Dispose.
        tick.Tick += (_, _) => OnTick();
        tick.Start();
    }

    public double TempoNow => tempoClock.Elapsed.TotalSeconds;

    /// <summary>La fin d'un pas, en secondes depuis son lancement : la fin de son dernier
    /// élément, un élément sans durée comptant pour 5 s.</summary>
    public static double TimelineEnd(ShowStep step) =>
        step.Tracks.SelectMany(t => t.Items).Select(i => i.Start + (i.Duration ?? 5)).DefaultIfEmpty(0).Max();
    /// <summary>
    /// Loaded once when the platform is built; changes made here are written back through Save.
    /// </summary>
    public MacPlatformSettings Settings { get; } = MacPlatformSettings.Load();

    /// <summary>Si la sortie est autorisée ; vraie par défaut.</summary>
    public Func<bool> LiveOn { get; set; } = () => true;

    // ------------------------------------------------------------------ démarrage

    public void Attach(ShowSession s)
    {
        // Hooks the waitline handler onto the new session's bus and re-renders the sound-to-light
        // mask for the new patch. Clearing the signature makes the next UpdatePrompterVoice
        // rebuild for the new show.
        RegisterSpeechCue(s);
        ApplyS2lTarget();
        prompterVoiceSig = "";
        EnsureSpeechModel();
    }

    public string TitleSuffix => (SoundToLightOn ? Loc.T("  [son-lumière]") : "") + (TimecodeFollowing ? Loc.T("  [timecode]") : "");

    private void OnTick()
    {
        // Only watches the speech cue; MIDI LEDs, sound-to-light and timecode run on their own
        // timers.
        if (session() is { } s) SpeechWatch(s.Engine.Snapshot());
    }

    // ------------------------------------------------------------ un coup de GO

    public static bool GoAllowed(ShowSession s, EngineStats st)
    {
        // No GO on an empty show or from the last step. Before the first step (index -1), GO is
        // always allowed.
        if (s.Show.Steps.Count == 0 || st.CurrentStep >= s.Show.Steps.Count - 1) return false;
        if (st.CurrentStep < 0) return true;
        var step = s.Show.Steps[st.CurrentStep];
        // A looping step accepts GO at any time. A non-looping one accepts it only once its fade
        // is over and its time has reached the timeline end, with 1 ms of tolerance. Example:
        // items ending at 12 s, SecondsInStep 11.9995 and no fade left give true.
        return step.Loop || (st.FadeRemaining <= 0 && st.SecondsInStep >= TimelineEnd(step) - 0.001);
    }

    private static string FirstLine(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Keeps the first line, trimmed; a line longer than max is cut to max characters and given
        // an ellipsis, so "Hello world" with max 5 becomes "Hello…".
        var line = s.Split('\n')[0].Trim();
        return line.Length <= max ? line : line[..max].TrimEnd() + "…";
    }

    // ------------------------------------------------------------------ fenêtres

    public void OpenMidi(Window owner)
    {
        // Only one MIDI window exists at a time; a second request brings it forward.
        if (midiWindow != null) { midiWindow.Activate(); return; }
        // The window's apply callback saves the settings and reopens the devices with the new
        // choice.
        midiWindow = new MidiWindow(this, () => { Settings.Save(); StartMidi(); });
        // Closing the window abandons any pending learn and saves mappings learnt meanwhile.
        midiWindow.Closed += (_, _) =>
        {
            midiWindow = null;
            midiLearn = null;
            Settings.Save();
        };
        midiWindow.Show(owner);
    }

    public void OpenSoundToLight(Window owner)
    {
        if (s2lWindow != null) { s2lWindow.Activate(); return; }
        var groups = session()?.Patch.Venue.Groups.Select(g => g.Name).ToList() ?? new List<string>();
        s2lWindow = new SoundToLightWindow(this, groups);
        s2lWindow.Closed += (_, _) => s2lWindow = null;
        s2lWindow.Show(owner);
    }

    public void OpenTimecode(Window owner)
    {
        // The timecode window needs a loaded show to list step start times.
        if (session() == null) return;
        if (tcWindow != null) { tcWindow.Activate(); return; }
        tcWindow = new TimecodeWindow(this, session);
        tcWindow.Closed += (_, _) => tcWindow = null;
        tcWindow.Show(owner);
    }

    public void Dispose()
    {
        // Stops the watch timer first, then each feature's devices, then the speech objects.
        tick.Stop();
        StopMidi();
        StopSoundToLight();
        s2lTimer?.Stop();
        Tempo.Beat -= OnTempoBeat;
        StopTimecode();
        DisposeSpeech();
    }

    // ------------------------------------------------------------------ MIDI

    public event Action? MidiLogChanged;
    public event Action? MidiLearned;
    public IReadOnlyList<string> MidiLog => midiLog;
    public MidiMapping? MidiLearning => midiLearn;
    public string MidiStatus { get; private set; } = "";

    public void StartMidi()
    {
        // With devices disabled, nothing is opened and the status is left as it was.
        if (ShowSession.NoDevices) return;
        // Restarting closes every input and output first, so the same device is never opened
        // twice.
        StopMidi();
        var names = MacMidi.Inputs();
        var opened = new List<string>();
        foreach (var wanted in Settings.MidiInputs)
        {
            // Inputs are matched by name, ignoring case; a configured controller that is not
            // plugged in is logged and skipped.
            int index = names.FindIndex(n => n.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                LogMidi(Loc.T("Contrôleur absent : {0}", wanted));
                continue;
            }
            try
            {
                var input = new MacMidiInput(index, names[index]);
                // Device callbacks come on the driver's thread and are posted to the UI thread,
                // where mappings and the learn state live.
                input.Received += (src, e) => Dispatcher.UIThread.Post(() => OnMidi(src.Name, e));
                input.QuarterFrame += q => Dispatcher.UIThread.Post(() => OnMidiQuarterFrame(q));
                input.RealTime += (st, ts) =>
                {
                    // Converts the event's Stopwatch stamp to TempoNow's scale by subtracting its
                    // age, so clock ticks keep their arrival time despite the delay of posting.
                    // Example: TempoNow at 10.000 s and a stamp 3 ms old give t = 9.997.
                    double t = TempoNow - (double)(System.Diagnostics.Stopwatch.GetTimestamp() - ts) / System.Diagnostics.Stopwatch.Frequency;
                    Dispatcher.UIThread.Post(() => OnMidiRealTime(st, t));
                };
                midiIns.Add(input);
                opened.Add(names[index]);
                // The LED output is the one MacMidi pairs with this input; none is opened when it
                // returns a negative index.
                int output = MacMidi.OutputFor(index, names[index]);
                if (output >= 0) midiOuts[names[index]] = new MacMidiOutput(output, names[index]);
            }
            catch (Exception ex)
            {
                // A failing device is logged and the loop goes on with the others.
                LogMidi(ex.Message);
                AppLog.Warn("midi", ex.Message);
            }
        }
        MidiStatus = opened.Count == 0
            ? Loc.T("Aucun contrôleur MIDI ouvert")
            : Loc.T("MIDI : {0}", string.Join(", ", opened));
        if (opened.Count > 0) AppLog.Info("midi", MidiStatus);
        // Forgets sent LED states so every LED is sent again to the freshly opened outputs.
        midiLedSent.Clear();
        midiLedTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // The timer is reused across restarts; unhooking before hooking keeps a single handler.
        midiLedTimer.Tick -= OnMidiLedTick;
        midiLedTimer.Tick += OnMidiLedTick;
        // The LED timer only runs when at least one output exists.
        if (midiOuts.Count > 0) midiLedTimer.Start();
    }

    private void StopMidi()
    {
        midiLedTimer?.Stop();
        // Dispose errors are swallowed so one faulty device cannot keep the rest open.
        foreach (var input in midiIns)
            try { input.Dispose(); } catch { }
        midiIns.Clear();
        foreach (var output in midiOuts.Values)
            try { output.Dispose(); } catch { }
        midiOuts.Clear();
    }

    public void BeginMidiLearn(MidiMapping m) => midiLearn = m;

    private void OnMidi(string device, MidiEvent e)
    {
        LogMidi($"{DateTime.Now:HH:mm:ss}  {device}  {e}");
        // Learning takes only note-on and control-change events; anything else passes through to
        // the mappings.
        if (midiLearn is { } learning && (e.IsNoteOn || e.IsControl))
        {
            learning.Device = device;
            learning.Kind = e.Kind;
            // Stored channels are 1-based, the event's are 0-based.
            learning.Channel = e.Channel + 1;
            learning.Number = e.Data1;
            midiLearn = null;
            // Dropping the cached LED state makes the next tick light the newly learnt note.
            midiLedSent.Remove(learning);
            Settings.Save();
            MidiLearned?.Invoke();
            // The event that taught a mapping is not also executed.
            return;
        }
        // Every matching mapping fires, so one event can produce several commands.
        foreach (var m in Settings.MidiMappings)
            if (m.Matches(device, e) && MidiMap.ToCommand(m, e) is { } cmd)
                execute(cmd);
    }

    private void OnMidiLedTick(object? sender, EventArgs e)
    {
        if (session() is not { } s || midiOuts.Count == 0) return;
        var st = s.Engine.Snapshot();
        // The step is shown 1-based. The GO state is true when GO is allowed or a line wait is
        // waiting to be released by GO.
        var state = new MidiMap.State(st.CurrentStep + 1, st.Paused, st.Blackout, LiveOn(), GoAllowed(s, st) || IsLineWait(st.WaitKey));
        foreach (var m in Settings.MidiMappings)
        {
            // Only learnt note mappings get LED feedback.
            if (!m.Learnt || m.Kind != "note") continue;
            bool on = MidiMap.LedOn(m, state);
            if (midiLedSent.TryGetValue(m, out var sent) && sent == on) continue;
            midiLedSent[m] = on;
            foreach (var (name, output) in midiOuts)
            {
                // A mapping with no device name lights its note on every output.
                if (m.Device.Length != 0 && !m.Device.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                // Sends note-on status 0x90 plus the 0-based channel, velocity 127 for on and 0
                // for off; a channel below 1 counts as 1. Example: channel 3, note 36, on sends
                // 0x92, 36, 127. Send errors are ignored.
                try { output.Send(0x90 | (Math.Max(1, m.Channel) - 1), m.Number, on ? 127 : 0); } catch { }
            }
        }
    }

    private void LogMidi(string line)
    {
        midiLog.Add(line);
        // Keeps only the latest 60 lines.
        if (midiLog.Count > 60) midiLog.RemoveRange(0, midiLog.Count - 60);
        MidiLogChanged?.Invoke();
    }

    // ---------------------------------------------------------------- le son-lumière

    public bool SoundToLightOn { get; private set; }
    public double S2lEnvelope { get; private set; }
    public MacLiveAudio? LiveAudio => liveAudio;
    public TempoClock Tempo { get; } = new();

    /// <summary>
    /// Falls back to the virtual loopback when one exists, otherwise to the first capture device;
    /// null when there is none.
    /// </summary>
    public string? S2lDeviceOrDefault => Settings.S2lDevice
        ?? (MacAudioCapture.VirtualLoopback().HasValue
            ? "loopback"
            : MacAudioCapture.Devices().Select(d => d.Item1).FirstOrDefault());

    public string StartSoundToLight()
    {
        // Any previous capture is closed before a new one opens.
        StopSoundToLight();
        if (ShowSession.NoDevices) return Loc.T("Entrée audio indisponible : {0}", "--no-devices");
        try
        {
            var la = new MacLiveAudio(S2lDeviceOrDefault);
            liveAudio = la;
            la.Analyzer.Sensitivity = Settings.S2lSensitivity;
            // Onsets are only stamped and queued here, on the analyzer's thread.
            la.Analyzer.Onset += _ => pendingOnsets.Enqueue(TempoNow);
            la.Stopped += msg => Dispatcher.UIThread.Post(() =>
            {
                // Warns only if this capture is still the current one and sound-to-light is on, so
                // a capture replaced by a restart stays silent.
                if (liveAudio == la && SoundToLightOn)
                    AppLog.Warn("son-lumière", Loc.T("Son-lumière : l'entrée audio « {0} » s'est arrêtée {1}",
                        la.Name, msg.Length > 0 ? "(" + msg + ")" : ""));
            });
            // A permission problem is logged but does not stop the start.
            if (MacAudioCapture.Permission() is { } problem) AppLog.Warn("son-lumière", problem);
        }
        catch (Exception ex)
        {
            // On failure the message is returned; an empty string means success.
            liveAudio = null;
            return Loc.T("Entrée audio indisponible : {0}", ex.Message);
        }
        // The flag is set before ApplyS2lTarget, which clears the modulation while it is off.
        SoundToLightOn = true;
        ApplyS2lTarget();
        StartTempoTimer();
        AppLog.Info("son-lumière", Loc.T("Son-lumière : écoute de « {0} »", liveAudio.Name));
        return "";
    }

    public void StopSoundToLight()
    {
        // Restores full output and clears the mask. The tempo timer is left running, so taps and
        // MIDI clock keep counting; S2lTick skips modulation while this is off.
        liveAudio?.Dispose();
        liveAudio = null;
        SoundToLightOn = false;
        if (session() is { } s)
        {
            s.Engine.SetModulation(null);
            s.Engine.Modulation = 1f;
        }
        S2lEnvelope = 0;
    }

    public void ApplyS2lTarget()
    {
        if (session() is not { } s) return;
        var engine = s.Engine;
        // Modulation is removed when sound-to-light is off, the mode is "none" or no group is
        // chosen.
        if (!SoundToLightOn || Settings.S2lMode == "none" || string.IsNullOrEmpty(Settings.S2lGroup))
        {
            engine.SetModulation(null);
            engine.Modulation = 1f;
            return;
        }
        // Allocates as many universes as either the engine or the patch uses, and at least one
        // through NewBuffers.
        int universes = Math.Max(s.EngineUniverses, s.Patch.UniverseCount);
        var output = NewBuffers(universes);
        var mask = NewBuffers(universes);
        // Renders the chosen group at full dimmer. Only the mask buffers are passed to the engine
        // as the modulation target; the rendered output is discarded.
        SceneRenderer.Render(s.Patch,
            new SceneState { Groups = { new GroupState { Group = Settings.S2lGroup, Dimmer = 1 } } },
            output, null, mask);
        engine.SetModulation(mask);
    }

    private static byte[][] NewBuffers(int n)
    {
        // 512 bytes per universe, the DMX universe size.
        var buffers = new byte[Math.Max(1, n)][];
        for (int i = 0; i < buffers.Length; i++) buffers[i] = new byte[512];
        return buffers;
    }

    private void StartTempoTimer()
    {
        // The timer and the Beat subscription are created once, whichever of sound-to-light, tap
        // or MIDI clock needs them first.
        if (s2lTimer != null) return;
        s2lTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(20) };
        s2lTimer.Tick += (_, _) => S2lTick();
        Tempo.Beat += OnTempoBeat;
        s2lTimer.Start();
    }

    private void S2lTick()
    {
        double now = TempoNow;
        // Drains the onsets queued by the analyzer, passing its BPM, or 0 without live audio.
        while (pendingOnsets.TryDequeue(out var onset))
            Tempo.AudioOnset(onset, liveAudio?.Analyzer.Bpm ?? 0);
        // The tempo clock is polled even while sound-to-light is off, so beats and automatic GO
        // follow taps and MIDI clock.
        Tempo.Poll(now);
        if (!SoundToLightOn || session() is not { } s) return;
        var analyzer = liveAudio?.Analyzer;
        // Level and bass drop to 0 while the capture reports silence; an unknown mode gives a
        // steady 1.
        S2lEnvelope = Settings.S2lMode switch
        {
            "level" => analyzer != null && !liveAudio!.Silent ? analyzer.Level : 0,
            "bass" => analyzer != null && !liveAudio!.Silent ? analyzer.Bass : 0,
            "beat" => Tempo.Pulse(now, 0.18),
            _ => 1,
        };
        double depth = Math.Clamp(Settings.S2lDepth, 0, 1);
        // Modulation is 1 − depth × (1 − envelope): depth 0 leaves full output, depth 1 follows
        // the envelope. Example: depth 0.6 and envelope 0.25 give 1 − 0.6 × 0.75 = 0.55.
        s.Engine.Modulation = (float)(1 - depth * (1 - Math.Clamp(S2lEnvelope, 0, 1)));
    }

    private void OnTempoBeat()
    {
        if (!SoundToLightOn || Settings.S2lAutoGoBeats <= 0) return;
        // Sends GO on every Nth beat. Example: with 4, GO fires on beats 4, 8, 12, and so on.
        if (++beatsSinceGo >= Settings.S2lAutoGoBeats)
        {
            beatsSinceGo = 0;
            execute(OscMessage.Of("/dorvivex/go"));
        }
    }

    public void TapTempo()
    {
        // Tapping starts the tempo timer, so the tempo works without sound-to-light.
        StartTempoTimer();
        Tempo.Tap(TempoNow);
    }

    private void OnMidiRealTime(int status, double t)
    {
        StartTempoTimer();
        // 0xF8 is the MIDI timing clock and 0xFA is Start; other real-time messages only ensure
        // the timer runs.
        if (status == 0xF8)
        {
            Tempo.ClockTick(t);
            return;
        }
        if (status == 0xFA)
        {
            Tempo.MidiStart(t);
            // Start realigns the automatic GO count with the first beat.
            beatsSinceGo = 0;
        }
    }

    // ---------------------------------------------------------------- les répliques

    private void RegisterSpeechCue(ShowSession s)
    {
        // One cue serves every session; only the waitline handler is registered again on each new
        // session's bus.
        if (speechCue == null)
        {
            speechCue = new SpeechCue
            {
                Vocabulary = () => OnUi<IEnumerable<string>>(ShowLines) ?? Array.Empty<string>(),
                Microphone = () => OnUi(() => Settings.SpeechMic),
                Language = () => OnUi(() => session()?.Show.SpeechLanguage),
                ExternalRate = SilenceRate,
            };
            // Releasing is posted to the UI thread, where the engine releases that wait key.
            speechCue.Release += key => Dispatcher.UIThread.Post(() => session()?.Engine.ReleaseWaitKey(key));
            silenceFeeder = new Timer(_ =>
            {
                // Silence is fed only while no line microphone is open and the cue is listening.
                if (lineMic == null && speechCue is { Listening: true } cue) cue.Push(Silence, Silence.Length);
            }, null, 100, 100);
        }
        s.Bus.RegisterHandler("waitline", StartLine);
    }

    private void StartLine(string payload)
    {
        if (speechCue is not { } cue) return;
        // The microphone is opened before Start, so ExternalRate already matches its sample rate.
        bool listening = EnsureLineMic();
        cue.Start(payload);
        // When no microphone could be used and the cue has no problem of its own, logs that the
        // line waits for GO. The fallback delay is also mentioned if the payload's third field,
        // split on U+001F, parses as a positive number.
        if (!listening && cue.Problem == null)
        {
            var parts = payload.Split('\u001F');
            bool fallback = parts.Length > 2
                && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var delay)
                && delay > 0;
            AppLog.Warn("répliques", Loc.T("Écoute impossible ({0}) : la réplique attend le GO", lineMicProblem ?? "")
                + (fallback ? Loc.T(" ou le délai de secours.") : "."));
        }
    }

    private bool EnsureLineMic()
    {
        // The name is read before taking micGate, so the lock is never held while waiting on the
        // UI thread.
        var mic = OnUi(() => Settings.SpeechMic);
        lock (micGate)
        {
            // The same microphone stays open; only the permission is checked again.
            if (lineMic != null && lineMicName == mic)
            {
                lineMicProblem = MacAudioCapture.Permission();
                return lineMicProblem == null;
            }
            if (lineMic is { } old)
            {
                // Unhooking first stops the old device's samples from reaching the cue; it is
                // disposed on the thread pool, so closing does not block this call.
                old.Samples -= OnLineSamples;
                Task.Run(() => old.Dispose());
            }
            lineMic = null;
            if (ShowSession.NoDevices)
            {
                lineMicProblem = "--no-devices";
                // Without devices, the cue falls back to the silence rate.
                speechCue!.ExternalRate = SilenceRate;
                return false;
            }
            MacMicInput? input = null;
            try
            {
                input = new MacMicInput(mic);
                // Samples are hooked before Start so none are missed.
                input.Samples += OnLineSamples;
                input.Start();
                lineMic = input;
                lineMicName = mic;
                lineMicProblem = MacAudioCapture.Permission();
                speechCue!.ExternalRate = input.SampleRate;
                AppLog.Info("répliques", Loc.T("Micro des répliques : {0} ({1} Hz)", input.Name, input.SampleRate));
                // The microphone stays open even when a permission problem is reported; the result
                // is false then.
                return lineMicProblem == null;
            }
            catch (Exception ex)
            {
                // If the failure came after the input became lineMic, it stays as the current
                // microphone; otherwise the half-opened input is unhooked and disposed.
                if (input != null && lineMic != input)
                {
                    var failed = input;
                    failed.Samples -= OnLineSamples;
                    Task.Run(() => failed.Dispose());
                }
                lineMicProblem = ex.Message;
                speechCue!.ExternalRate = SilenceRate;
                return false;
            }
        }
    }

    /// <summary>
    /// Runs on the capture thread and feeds the cue directly.
    /// </summary>
    private void OnLineSamples(short[] pcm, int n) => speechCue?.Push(pcm, n);

    private static T? OnUi<T>(Func<T> read) where T : class
    {
        // Reads directly on the UI thread; from elsewhere it blocks on a Send-priority invoke for
        // up to 2 s and returns null on timeout or error.
        if (Dispatcher.UIThread.CheckAccess()) return read();
        try
        {
            return Dispatcher.UIThread.Invoke(read, DispatcherPriority.Send, CancellationToken.None, TimeSpan.FromSeconds(2));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Collects both the line text and the key phrase of every waitline item in the show, dropping
    /// blanks; ToList evaluates the query inside the OnUi call.
    /// </summary>
    private IEnumerable<string> ShowLines() =>
        session()?.Show.Steps
            .SelectMany(s => s.Tracks)
            .SelectMany(t => t.Items)
            .Where(i => i.Type == "waitline")
            .SelectMany(i => new[] { i.Command, i.KeyPhrase })
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t!)
            .ToList()
        ?? new List<string>();

    public static bool KeyPhraseInLine(string? keyPhrase, string? line)
    {
        // An empty or missing key phrase never matches.
        var keys = SpeechWords.Keys(keyPhrase ?? "");
        if (keys.Length == 0) return false;
        var words = SpeechWords.Keys(line ?? "");
        // Every keyword of the phrase must be alike to some word of the line, in any order.
        return keys.All(w => words.Any(x => SpeechWords.Alike(w, x)));
    }

    /// <summary>
    /// Line waits are the wait keys that start with the microphone symbol; null gives false.
    /// </summary>
    public static bool IsLineWait(string? waitKey) => waitKey?.StartsWith("🎤", StringComparison.Ordinal) ?? false;

    /// <summary>
    /// Speech is needed when the prompter follows the voice or any step holds a waitline item.
    /// </summary>
    private bool ShowUsesSpeech(Show show) =>
        show.Prompter is { VoiceFollow: true }
        || show.Steps.SelectMany(s => s.Tracks).SelectMany(t => t.Items).Any(i => i.Type == "waitline");

    public void EnsureSpeechModel()
    {
        if (session() is not { } s || !ShowUsesSpeech(s.Show)) return;
        var lang = SpeechModels.Get(s.Show.SpeechLanguage);
        // Nothing is downloaded when the model for the show's language is already present.
        if (SpeechModels.Find(lang.Code) != null) return;
        // On completion, back on the UI thread, a failure is logged; the signature reset lets the
        // next UpdatePrompterVoice retry with the model.
        SpeechModels.EnsureAsync(lang.Code, null).ContinueWith(t => Dispatcher.UIThread.Post(() =>
        {
            if (t.IsFaulted)
                AppLog.Warn("répliques", Loc.T("Téléchargement du modèle {0} impossible : {1}",
                    lang.Name, t.Exception?.InnerException?.Message ?? ""));
            prompterVoiceSig = "";
        }));
    }

    /// <summary>
    /// Progress is a fraction shown as a percent, so 0.42 gives 42 %; empty when no download is
    /// running.
    /// </summary>
    public static string SpeechDownloadText(string? code) =>
        SpeechModels.Downloading(code) is { } progress
            ? Loc.T("Téléchargement du modèle {0} : {1:0} %", SpeechModels.Get(code).Name, progress * 100)
            : "";

    private void SpeechWatch(EngineStats s)
    {
        // Stops listening once the engine's wait key differs from the awaited one, for instance
        // after GO or a jump.
        if (speechCue?.WaitingKey is { } key && s.WaitKey != key) speechCue.Stop();
    }

    public bool ReleaseLineWait()
    {
        // Only line waits are released; returns false with no session, no wait, another kind of
        // wait, or when the engine refuses.
        if (session()?.Engine is { } engine
            && engine.Snapshot().WaitKey is { } key
            && IsLineWait(key)
            && engine.ReleaseWaitKey(key))
        {
            AppLog.Info("répliques", Loc.T("GO pendant l'écoute : la régie continue."));
            return true;
        }
        return false;
    }

    public string SpeechStatus()
    {
        if (speechCue == null) return "";
        var lang = session()?.Show.SpeechLanguage;
        // A cue problem wins over everything; while the model downloads, its progress is shown
        // instead of the error.
        if (speechCue.Problem is { } problem)
        {
            var download = SpeechDownloadText(lang);
            return download is { Length: > 0 }
                ? Loc.T("⚠ {0} — GO pour continuer", download)
                : Loc.T("⚠ écoute impossible : {0} — GO pour continuer", problem);
        }
        if (!speechCue.Listening) return "";
        string text;
        if (lineMicProblem is { } micProblem)
            text = Loc.T("⚠ écoute impossible : {0} — GO pour continuer", micProblem);
        else
        {
            var heard = speechCue.Heard;
            // Text longer than 70 characters keeps its last 69 after an ellipsis, 70 in all.
            text = heard.Length == 0
                ? Loc.T("j'écoute…")
                : Loc.T("entendu : {0}", heard.Length <= 70 ? heard : "…" + heard[^69..]);
        }
        // The fallback countdown is rounded up, so 2.1 s left shows 3.
        if (speechCue.FallbackLeft is { } left)
            text += Loc.T("  ·  secours dans {0:0} s", Math.Ceiling(left));
        // The key phrase is shown only while the microphone works.
        if (lineMicProblem == null && speechCue.KeyPhrase is { } keyPhrase)
            text += Loc.T("  ·  phrase clé « {0} »", keyPhrase);
        return text;
    }

    /// <summary>
    /// Null unless the engine waits on a line; the cue's first line is cut to 40 characters.
    /// </summary>
    public string? LineWaitText(EngineStats s) =>
        s.WaitKey is { } key && IsLineWait(key)
            ? "🎤 « " + FirstLine(s.WaitMessage, 40) + " »  " + SpeechStatus()
            : null;

    public async Task<bool> EditWaitLine(Window owner, TimelineItem item)
    {
        if (session() is not { } s) return false;
        var dlg = new WaitLineWindow(item, s.Show, Settings.SpeechMic);
        await dlg.ShowDialog(owner);
        if (!dlg.Accepted) return false;
        // A new microphone is saved and the voice signature cleared, so the prompter rebuilds on
        // its next update; MicChanged tells listeners.
        if (dlg.Microphone != Settings.SpeechMic)
        {
            Settings.SpeechMic = dlg.Microphone;
            Settings.Save();
            prompterVoiceSig = "";
            MicChanged?.Invoke(dlg.Microphone);
        }
        // The language is always taken from the dialog; the model check is posted to run after
        // this call returns.
        s.Show.SpeechLanguage = dlg.Language;
        Dispatcher.UIThread.Post(EnsureSpeechModel);
        return true;
    }

    /// <summary>
    /// Shows the line's first line cut to 30 characters, plus the fallback delay when positive and
    /// the key phrase when set.
    /// </summary>
    public static string WaitLineLabel(TimelineItem item) =>
        "🎤 « " + FirstLine(item.Command ?? "?", 30) + " »"
        + (item.Value is > 0.0 ? Loc.T(" · secours {0:0.#} s", item.Value) : "")
        + (item.KeyPhrase is { Length: > 0 } key ? Loc.T(" · clé « {0} »", key) : "");

    public static string WaitLineTip(TimelineItem item) =>
        Loc.T("🎤 Attendre la réplique :\n« {0} »", item.Command ?? "")
        + (item.Param == "exact"
            ? Loc.T("\nFin exacte seulement")
            : Loc.T("\nRéplique approximative acceptée (après 1,5 s de silence)"))
        + (item.Value is > 0.0
            ? Loc.T("\nDélai de secours : {0:0.#} s", item.Value)
            : Loc.T("\nPas de délai de secours : GO pour continuer"))
        + (item.KeyPhrase is { Length: > 0 } key ? Loc.T("\nPhrase clé de secours : « {0} »", key) : "")
        + Loc.T("\ndépart {0:0.0} s", item.Start);

    // ---------------------------------------------------------------- le prompteur à la voix

    public string? PrompterVoiceProblem { get; private set; }
    public MacPrompterVoice? PrompterVoiceNow => prompterVoice;

    /// <summary>
    /// In order: the open voice's microphone, what it heard, the current problem, and the chosen
    /// microphone.
    /// </summary>
    public (string?, string?, string?, string?) PrompterVoiceState() =>
        (prompterVoice?.MicName, prompterVoice?.Heard, PrompterVoiceProblem, Settings.SpeechMic);

    public void SetSpeechMic(string mic)
    {
        // Choosing the same microphone again changes nothing.
        if (mic == Settings.SpeechMic) return;
        Settings.SpeechMic = mic;
        Settings.Save();
        UpdatePrompterVoice();
    }

    public void UpdatePrompterVoice()
    {
        var s = session();
        var srv = s?.PrompterServer;
        var p = s?.Show.Prompter;
        // Voice following needs a prompter server, a prompter with VoiceFollow on, and at least
        // one line.
        bool wanted = srv != null && p != null && p.VoiceFollow && p.Lines.Count > 0;
        // The signature combines the prompter object's identity, its MaxChars, its line count, the
        // microphone and the model code; a change to any of them rebuilds the voice.
        string sig = wanted
            ? $"{System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(p!)}|{p!.MaxChars}|{p.Lines.Count}|{Settings.SpeechMic}|{SpeechModels.Get(s!.Show.SpeechLanguage).Code}"
            : "";
        if (sig == prompterVoiceSig) return;
        prompterVoiceSig = sig;
        var old = prompterVoice;
        prompterVoice = null;
        PrompterVoiceProblem = null;
        // The previous voice is disposed in the background before building the new one.
        if (old != null) Task.Run(() => old.Dispose());
        if (!wanted) return;
        // Microphone and language are captured now, so the background build uses the values of
        // this call.
        var mic = Settings.SpeechMic;
        var lang = s!.Show.SpeechLanguage;
        Task.Run(() =>
        {
            try
            {
                // Built on the thread pool; the voice gets a factory to open its microphone.
                var voice = new MacPrompterVoice(srv!, p!, () => new MacMicInput(mic), lang);
                Dispatcher.UIThread.Post(() =>
                {
                    // The voice is kept only if no newer update changed the signature meanwhile; a
                    // stale one is disposed.
                    if (prompterVoiceSig == sig)
                    {
                        prompterVoice = voice;
                        PrompterVoiceProblem = MacAudioCapture.Permission();
                        return;
                    }
                    Task.Run(() => voice.Dispose());
                });
            }
            catch (SpeechModelMissingException)
            {
                // A missing model shows the download progress and starts the download; its
                // completion resets the signature so a later update retries.
                Dispatcher.UIThread.Post(() =>
                {
                    if (prompterVoiceSig != sig) return;
                    var download = SpeechDownloadText(lang);
                    PrompterVoiceProblem = download is { Length: > 0 }
                        ? download
                        : Loc.T("téléchargement du modèle {0}…", SpeechModels.Get(lang).Name);
                    EnsureSpeechModel();
                });
            }
            catch (Exception ex)
            {
                // Other errors become the shown problem, if still current, and are logged.
                Dispatcher.UIThread.Post(() =>
                {
                    if (prompterVoiceSig == sig) PrompterVoiceProblem = ex.Message;
                });
                AppLog.Warn("prompteur", Loc.T("Prompteur à la voix impossible : {0}", ex.Message));
            }
        });
    }

    private void DisposeSpeech()
    {
        // The silence feeder stops first so it no longer pushes into the cue being disposed.
        silenceFeeder?.Dispose();
        prompterVoice?.Dispose();
        prompterVoice = null;
        speechCue?.Dispose();
        MacMicInput? mic;
        // lineMic is taken under the lock, then unhooked and disposed synchronously.
        lock (micGate)
        {
            mic = lineMic;
            lineMic = null;
        }
        if (mic != null)
        {
            mic.Samples -= OnLineSamples;
            mic.Dispose();
        }
    }

    // ------------------------------------------------------------- le timecode

    public bool TimecodeFollowing { get; private set; }
    public string TimecodeSourceName { get; private set; } = "";

    /// <summary>
    /// Extrapolates from the last frame for up to 0.5 s, and is NaN after that. Example: 100.0
    /// received 0.2 s ago gives 100.2; received 0.6 s ago gives NaN, which counts as stopped.
    /// </summary>
    public double TimecodeNow =>
        !double.IsNaN(tcLast) && TempoNow - tcReceivedAt <= 0.5
            ? tcLast + (TempoNow - tcReceivedAt)
            : double.NaN;

    public double TimecodeLast => tcLast;
    public double TimecodeFps => tcFps;

    /// <summary>
    /// Same fallback as the sound-to-light input: loopback first, then the first capture device.
    /// </summary>
    public string? TcDeviceOrDefault => Settings.TcDevice
        ?? (MacAudioCapture.VirtualLoopback().HasValue
            ? "loopback"
            : MacAudioCapture.Devices().Select(d => d.Item1).FirstOrDefault());

    private void ReceiveTimecode(double seconds, double fps)
    {
        // Both MTC and LTC reach here through the UI thread.
        tcLast = seconds;
        tcFps = fps;
        tcReceivedAt = TempoNow;
    }

    public string StartTimecode()
    {
        StopTimecode();
        // The MTC decoder stays hooked in LTC mode too, so quarter frames from open MIDI inputs
        // still update the received time.
        mtc.Time -= OnMtcTime;
        mtc.Time += OnMtcTime;
        if (Settings.TcSource == "ltc")
        {
            if (ShowSession.NoDevices) return Loc.T("Entrée audio indisponible : {0}", "--no-devices");
            try
            {
                ltcInput = new MacLtcInput(TcDeviceOrDefault, Settings.TcChannel);
                // LTC frames are decoded on the capture thread and posted to the UI thread.
                ltcInput.Decoder.Frame += (tc, _) => Dispatcher.UIThread.Post(() => ReceiveTimecode(tc.Seconds, tc.Fps));
                TimecodeSourceName = "LTC · " + ltcInput.Name;
            }
            catch (Exception ex)
            {
                ltcInput = null;
                return Loc.T("Entrée audio indisponible : {0}", ex.Message);
            }
        }
        else
        {
            // MTC relies on the inputs opened by StartMidi; nothing new is opened here.
            TimecodeSourceName = Loc.T("MTC · contrôleurs MIDI cochés");
        }
        TimecodeFollowing = true;
        // The 40 ms timer is reused across restarts, and unhooking first keeps a single handler.
        tcTimer ??= new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(40) };
        tcTimer.Tick -= OnTcTick;
        tcTimer.Tick += OnTcTick;
        tcTimer.Start();
        AppLog.Info("timecode", Loc.T("Timecode : suivi de {0}", TimecodeSourceName));
        return "";
    }

    public void StopTimecode()
    {
        ltcInput?.Dispose();
        ltcInput = null;
        TimecodeFollowing = false;
        // Clearing this keeps a later stop from pausing the engine again.
        tcWasRunning = false;
        tcTimer?.Stop();
    }

    private void OnMtcTime(Timecode tc) => ReceiveTimecode(tc.Seconds, tc.Fps);

    private void OnMidiQuarterFrame(int data) => mtc.QuarterFrame(data);

    /// <summary>
    /// Picks the step with the latest TcStart not after t and returns it with the offset into it.
    /// Example: starts 0, 30 and 90 with t = 45 give (1, 15). Steps without TcStart are ignored,
    /// ties keep the lower index, and the result is null before the first start.
    /// </summary>
    public (int, double)? SceneAtTimecode(double t)
    {
        if (session() is not { } s) return null;
        var show = s.Show;
        int best = -1;
        double bestStart = double.MinValue;
        for (int i = 0; i < show.Steps.Count; i++)
        {
            if (show.Steps[i].TcStart is { } start && start <= t && start > bestStart)
            {
                best = i;
                bestStart = start;
            }
        }
        return best >= 0 ? (best, t - bestStart) : null;
    }

    private void OnTcTick(object? sender, EventArgs e)
    {
        if (!TimecodeFollowing || session() is not { } s) return;
        var engine = s.Engine;
        double now = TimecodeNow;
        if (double.IsNaN(now))
        {
            // When timecode stops, the engine is paused once if the behaviour is "pause";
            // otherwise it keeps running on its own.
            if (tcWasRunning && Settings.TcStopBehaviour == "pause") engine.Paused = true;
            tcWasRunning = false;
            return;
        }
        tcWasRunning = true;
        // Before the first timed step, the engine is left alone.
        if (SceneAtTimecode(now) is not { } target) return;
        var (stepIndex, offset) = target;
        var st = engine.Snapshot();
        var step = s.Show.Steps[stepIndex];
        // A non-looping step within 50 ms of its end counts as finished, so it is not re-jumped
        // while holding at its end.
        bool ended = !step.Loop && offset >= TimelineEnd(step) - 0.05;
        // Jumps when the step differs, or, in an unfinished step, when drift exceeds 0.25 s or the
        // engine is paused. Example: with a target offset of 12.0, an engine at 12.3 is jumped and
        // one at 12.2 is left.
        if (st.CurrentStep != stepIndex || (!ended && (Math.Abs(st.SecondsInStep - offset) > 0.25 || st.Paused)))
        {
            engine.JumpTo(stepIndex, offset);
            // A jump always resumes playback, undoing a pause from an earlier timecode stop.
            engine.Paused = false;
        }
    }
}
