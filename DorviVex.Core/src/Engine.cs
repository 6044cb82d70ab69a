/*
 * Runs a 40 Hz loop on its own thread that turns the current show step into DMX universes and
 * drives the media modules from the step's cue timeline. Callers on other threads (Go, JumpTo,
 * Reset, Paused, SeekInStep, the setters) only set volatile flags, the requested step or the clock
 * under clockGate, and ComputeFrame consumes them on the engine thread. ComputeFrame builds frame
 * in stages: the crossfade from fadeFrom to the step levels, light, trajectory, blackout and
 * stream blocks, the position hold, cues, media transport, auto-advance, parallel voices and a
 * chase. Loop then layers DMX replay, ambilight, modulation, blackout and the manual overlay,
 * sends each universe and copies frame into shown under shownLock for CopyOutput and Peek.
 * RenderTick runs only ComputeFrame and the copy to shown, at a given instant, while the thread is
 * stopped.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace DorviVex.Core;

/// <summary>The restitution engine: 40 Hz frames → DMX output.</summary>
public sealed class Engine : IDisposable
{
    /// <summary>
    /// Sets the tick period to Stopwatch.Frequency / 40 (25 ms). Loop also uses it to log only
    /// every 40th frame error.
    /// </summary>
    public const int RateHz = 40;
    /// <summary>
    /// Every buffer row holds this many channels. Cue and routing addresses are 1-based and become
    /// index addr - 1.
    /// </summary>
    public const int UniverseSize = 512;

    private readonly IDmxOutput output;
    /// <summary>
    /// When false, frames are still computed and published to shown; only the SendDmx calls are
    /// skipped.
    /// </summary>
    private volatile bool outputEnabled = true;
    public bool OutputEnabled { get => outputEnabled; set => outputEnabled = value; }

    /// <summary>
    /// Replaced as a whole by SetSteps. ComputeFrame reads it once into a local, so one frame never
    /// mixes two lists, and clamps currentStep if the new list is shorter.
    /// </summary>
    private volatile IReadOnlyList<Step> steps;
    private readonly int universes;

    /// <summary>
    /// Each stage in ComputeFrame and Loop rewrites this in place. It is touched only by the engine
    /// thread, or by RenderTick while that thread is stopped.
    /// </summary>
    private readonly byte[][] frame;     // computed each tick (staging)
    /// <summary>
    /// Holds a copy of frame taken at each step change. Stage A blends from it toward the new
    /// step's levels by fadeTarget.
    /// </summary>
    private readonly byte[][] fadeFrom;
    /// <summary>
    /// Read under shownLock by CopyOutput; Peek reads it directly.
    /// </summary>
    private readonly byte[][] shown;     // last *output* frame (UI preview, caller copy)
    private readonly object shownLock = new();

    // ---- position hold / channels driven this frame ----
    private readonly byte[][] held, driven;
    /// <summary>
    /// Scene clock origin as a Stopwatch timestamp. The time since it is inStep, and the cue
    /// timeline t is inStep minus fadeSeconds. With a 2 s entry fade, 3 s after the step change t =
    /// 1.
    /// </summary>
    private long fadeStartTicks;
    /// <summary>
    /// Entry crossfade of the current step. The cue timeline starts only once this delay has
    /// passed.
    /// </summary>
    private double fadeSeconds;

    private Thread? thread;
    private volatile bool running;
    /// <summary>
    /// Frame count and timing figures for Snapshot, written by Loop; frames is read there through
    /// Interlocked.
    /// </summary>
    private long frames;
    private long frameErrors;
    private long statStartTicks;
    private double lastComputeMs;
    private double computeMsSum;
    private double maxJitterMs;

    // ---- control ----
    private int requestedStep = -1;
    /// <summary>
    /// -1 means Ready: ComputeFrame returns before computing anything, so frame keeps what it last
    /// held.
    /// </summary>
    private int currentStep = -1;
    /// <summary>
    /// Index of the first cue not yet fired. The cue loop only walks forward while the next cue's
    /// Time is at or before t, so the cues are taken to be in time order.
    /// </summary>
    private int nextCue;
    /// <summary>
    /// Number of completed loops of the current step. absT adds loopCount × loop length so
    /// auto-advance counts the whole time spent in the step.
    /// </summary>
    private int loopCount;
    /// <summary>
    /// Crossfade for the next step change. ComputeFrame copies it into fadeSeconds and then resets
    /// it to 0.
    /// </summary>
    private double nextEntryFade;
    /// <summary>
    /// showStart is set only when Go leaves Ready. MarkShowEnd sets showEnd once; Reset clears
    /// both.
    /// </summary>
    private DateTime? showStart, showEnd;
    /// <summary>
    /// Set by Reset on the caller's thread; the stopping work runs at the start of the next
    /// ComputeFrame.
    /// </summary>
    private volatile bool resetPending;
    private volatile bool paused;
    /// <summary>
    /// Moment the scene clock froze. While paused, ComputeFrame and Snapshot read this instead of
    /// the current time.
    /// </summary>
    private long pauseStartTicks;
    /// <summary>
    /// Makes ComputeFrame move nextCue to the first cue not before t, without firing the cues it
    /// skips.
    /// </summary>
    private volatile bool seekPending;
    /// <summary>
    /// Set by any change that moves the timeline (step change, loop, seek, pause, reset). It
    /// triggers one media transport pass, which clears it.
    /// </summary>
    private volatile bool transportDirty;
    /// <summary>
    /// Set when a GOTO cue or auto-advance requests a step. Loop and RenderTick then run up to four
    /// more ComputeFrame passes in the same tick, so the new step is entered at once.
    /// </summary>
    private bool cueJumpPending;

    /// <summary>Separator between the release key (first) and the display message (rest).</summary>
    public const char WaitSep = '\u001F';
    /// <summary>
    /// Non-null while the show waits for a key. ReleaseWaitKey compares it case-insensitively, and
    /// Go, Reset or a step change clear it.
    /// </summary>
    private volatile string? waitKey;
    private volatile string? waitMessage;
    /// <summary>
    /// Cue time of the wait that is holding the show, reported by Snapshot; -1 means none has been
    /// recorded.
    /// </summary>
    private double waitAt = -1;
    private volatile bool autoAdvanceEnabled = true;
    /// <summary>
    /// A UTC DateTime tick count, read and written through Interlocked. ComputeFrame ends the wait
    /// once DateTime.UtcNow.Ticks reaches it.
    /// </summary>
    private long waitUntilTicks;               // 0 = no clock wait pending
    private volatile string? waitLabel;

    /// <summary>Guards the show clock (fade start and pause start ticks).</summary>
    private readonly object clockGate = new();

    // ---- output stages ----
    private volatile bool blackout;
    /// <summary>
    /// Per-channel rows: a non-zero entry keeps that channel at its computed value during a
    /// blackout and during a reset.
    /// </summary>
    private volatile byte[][]? blackoutKeep;
    /// <summary>
    /// Per channel: 0 intensity, 1 position, 2 switch. Stage A, BlendBlock, the position hold and
    /// MixVoice branch on it; null treats every channel as intensity.
    /// </summary>
    private volatile byte[][]? channelClass;
    /// <summary>
    /// Pairs 16-bit channels. A coarse channel c holds fine+1 and its fine channel holds -(c+1); 0
    /// means unpaired. For coarse 10 with fine 11: pairs[10] = 12 and pairs[11] = -11.
    /// </summary>
    private volatile int[][]? finePairs;
    private volatile IModuleSink? moduleSink;
    /// <summary>
    /// Manual overlay rows, used only when both mask and values are set. The overlay is applied
    /// after the blackout, so manual values also show during a blackout.
    /// </summary>
    private volatile byte[][]? manualMask;
    private volatile byte[][]? manualValues;
    /// <summary>
    /// Channels scaled by modFactor after the replay and ambilight stages and before the blackout.
    /// </summary>
    private volatile byte[][]? modMask;
    private volatile float modFactor = 1f;

    // ---- media ----
    private double appliedVolL = 1, appliedVolR = 1;
    private double fadeVolFromL = 1, fadeVolFromR = 1;
    /// <summary>
    /// Maps a MediaKey to its module and the payload that stops it. Reset, a loop, a step change
    /// (non-audio only) and Dispose send these stop payloads.
    /// </summary>
    private readonly Dictionary<string, (string module, string stop)> activeMedia = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Clip names already sent "load:" to the video module. It lets the transport pass load and
    /// unload only the differences.
    /// </summary>
    private readonly HashSet<string> videoLoaded = new(StringComparer.OrdinalIgnoreCase);
    private volatile bool videoResetPending;
    /// <summary>
    /// Stream block active at the last frame, kept only to log each change once.
    /// </summary>
    private DmxBlock? activeDmxBlock;
    /// <summary>
    /// Open stream file and the block it belongs to, so a file is opened once per block and not on
    /// every frame.
    /// </summary>
    private DmxStream.Playable? activeDmxPlayable;
    private DmxBlock? activeDmxPlayableBlock;

    // ---- ambilight ----
    private readonly object ambiLock = new();
    /// <summary>
    /// Ambilight routing, replaced under ambiLock by SetAmbiRouting and read under it by
    /// ApplyAmbilight.
    /// </summary>
    private AmbiTarget[] ambiLeft = Array.Empty<AmbiTarget>();
    private AmbiTarget[] ambiRight = Array.Empty<AmbiTarget>();
    private readonly byte[] ambiLeftCol = new byte[3];
    private readonly byte[] ambiRightCol = new byte[3];
    private readonly double[] ambiLeftSm = new double[3];
    private readonly double[] ambiRightSm = new double[3];
    /// <summary>
    /// Stopwatch timestamp until which the last SetAmbiColors values count as fresh.
    /// </summary>
    private long ambiFreshUntil;
    /// <summary>
    /// 0 until the first smoothing pass, which may then jump by a full 255.
    /// </summary>
    private long ambiSmoothLast;
    private volatile bool ambiActive;

    // ---- DMX replay ----
    private FileStream? replayFile;
    /// <summary>
    /// Reusable record buffer, grown to the largest record length seen (at least 512).
    /// </summary>
    private byte[]? replayRecord;
    private readonly byte[] replayBuf = new byte[UniverseSize];
    /// <summary>
    /// Number of records due so far, advancing at 100 per second of unpaused time.
    /// </summary>
    private double replayPos;
    private long replayLastTicks;
    private long replayRead;
    private bool replayHave;

    /// <summary>Test hook, invoked when the engine thread starts.</summary>
    public static Action? ThreadStarted;
    /// <summary>
    /// Timestamp of the last ComposeVoices call, used to shift voice clocks while paused.
    /// </summary>
    private long lastVoiceTicks;

    /// <summary><see cref="OperatingSystem"/>.IsWindows — the multi-media timer resolution is Windows-only.</summary>
    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);

    /// <summary>The time of the pending clock wait (to show), or null.</summary>
    public DateTime? ClockWaitUntil
    {
        get
        {
            // 0 is the no-wait sentinel. Otherwise the stored UTC ticks are turned into local time
            // for display.
            long t = Interlocked.Read(ref waitUntilTicks);
            return t == 0 ? null : new DateTime(t, DateTimeKind.Utc).ToLocalTime();
        }
    }

    /// <summary>Drops any clock wait (cancel / leaving the show).</summary>
    private void ClearClockWait()
    {
        // Zeroed through Interlocked so ComputeFrame, which reads the value the same way, sees the
        // cleared wait.
        Interlocked.Exchange(ref waitUntilTicks, 0);
        waitLabel = null;
    }

    private bool StartClockWait(string payload)
    {
        // Payload fields are separated by WaitSep: kind, a string, a number, a time, then two more
        // numbers. Missing fields fall back to the defaults below.
        var p = payload.Split(WaitSep);
        // A missing or unparsable field yields the default. Parsing uses the invariant culture, so
        // a decimal point is always '.'.
        double Num(int i, double dflt) => p.Length > i && double.TryParse(p[i],
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : dflt;

        string kind = p.Length > 0 ? p[0] : "duration";
        string str = p.Length > 1 ? p[1] : "";
        string time = p.Length > 3 ? p[3] : "";
        string label = WaitSchedule.Describe(kind, str, Num(2, 0), time);

        var whenUtc = WaitSchedule.NextUtc(kind, str, Num(2, 0), time,
            DateTime.UtcNow, Num(4, 44.126), Num(5, 4.082),
            TimeZoneInfo.Local);
        var when = whenUtc?.ToLocalTime();
        // No next occurrence from NextUtc: the wait is logged and dropped, and the caller goes on
        // to the next cue.
        if (when == null)
        {
            AppLog.Warn("conduite", Loc.T("Bloc d'attente impossible à satisfaire ({0}) : il est ignoré.", label));
            return false;
        }

        // Stored as UTC ticks and compared with DateTime.UtcNow in ComputeFrame, which then clears
        // it and unpauses.
        Interlocked.Exchange(ref waitUntilTicks, whenUtc!.Value.Ticks);
        waitLabel = label;
        // Freezes the scene clock and the cue loop until the deadline, a GO or CancelWait.
        // CancelWait clears the wait but does not unpause.
        Paused = true;
        TimeSpan due = whenUtc.Value - DateTime.UtcNow;   // UTC: correct across a DST switch
        AppLog.Info("conduite", Loc.T("Attente : {0} → reprise {1:ddd dd/MM HH:mm} ", label, when.Value)
                              + Loc.T("(dans {0}).", WaitSchedule.Hms(due.TotalSeconds)));
        return true;
    }
    /// <summary>Cancels a clock/event wait from the Restitution tab.</summary>
    public void CancelWait() { waitKey = null; waitMessage = null; ClearClockWait(); }

    /// <summary>Releases a wait on a matching event. Ignores a stale key (a
    /// press left over from an earlier wait must not release the next one).</summary>
    public bool ReleaseWaitKey(string key)
    {
        // Read once into a local so the compare and the clear act on the same key even if a cue
        // sets a new one meanwhile.
        var pending = waitKey;
        if (pending != null && string.Equals(pending, key, StringComparison.OrdinalIgnoreCase))
        {
            waitKey = null;
            waitMessage = null;
            // Unpausing also moves the scene clock forward by the time spent paused, so the
            // timeline resumes where it stopped.
            Paused = false;
            return true;
        }
        return false;
    }

    /// <summary>Pauses / resumes the show clock (the scene's time stands still while paused).</summary>
    public bool Paused
    {
        get => paused;
        set
        {
            // Held so a step change or a seek cannot move fadeStartTicks between reading and
            // writing pauseStartTicks. Setting the current value again does nothing.
            lock (clockGate)
            {
                if (value == paused) return;
                if (value)
                {
                    pauseStartTicks = Stopwatch.GetTimestamp();
                    paused = true;
                }
                else
                {
                    // Shifts the origin by the pause length. Paused at t = 5 for 10 s:
                    // fadeStartTicks gains 10 s of ticks and t is still 5.
                    fadeStartTicks += Stopwatch.GetTimestamp() - pauseStartTicks;
                    paused = false;
                }
                // The next transport pass pauses or resumes the video and restarts audio at the
                // right offset.
                transportDirty = true;
            }
        }
    }

    /// <summary>Moves the current scene's clock to <paramref name="seconds"/>.</summary>
    public void SeekInStep(double seconds)
    {
        // Adds fadeSeconds because t = inStep - fadeSeconds. Seeking to 12 s with a 2 s fade
        // places the origin 14 s back, so t = 12.
        long offset = (long)((seconds + fadeSeconds) * Stopwatch.Frequency);
        lock (clockGate)
        {
            // While paused, time is measured from pauseStartTicks, so the new origin is anchored
            // there and t reads the target while the clock stands still.
            long at = paused ? pauseStartTicks : Stopwatch.GetTimestamp();
            fadeStartTicks = at - offset;
        }
        // seekPending re-points nextCue, so cues before the target are skipped, not fired.
        // transportDirty restarts the media at the new time.
        seekPending = true;
        transportDirty = true;
    }

    public bool Blackout { get => blackout; set => blackout = value; }

    /// <summary>Channels that stay lit during a blackout (non-zero = keep).</summary>
    public void SetBlackoutKeep(byte[][]? keep) => blackoutKeep = keep;

    /// <summary>Per-channel class (0 intensity, 1 position, 2 switch) and the 16-bit fine pairs.</summary>
    public void SetChannelClass(byte[][]? cls, int[][]? pairs = null)
    {
        channelClass = cls;
        finePairs = pairs;
    }

    /// <summary>
    /// Interpolates the whole 16-bit word, then writes the high byte to the coarse and the low byte
    /// to the fine channel. From 0x0100 to 0x0300 at t = 0.5 gives 0x0200: coarse 2, fine 0.
    /// </summary>
    private static void Blend16(byte[] f, int c, int fi, int from, int to, double t)
    {
        int v = (int)Math.Round(from + (to - from) * t);
        v = Math.Clamp(v, 0, 65535);
        f[c] = (byte)(v >> 8);
        f[fi] = (byte)(v & 0xFF);
    }

    /// <summary>Blends a block's levels into <paramref name="dst"/> (the frame by default)
    /// on the channels of its mask, recording them as driven.</summary>
    private void BlendBlock(byte[][] levels, byte[][] mask, double w, byte[][]? prevMask, double mix,
        byte[][]? fullMask = null, byte[][]? dst = null, byte[][]? drv = null)
    {
        // Voices pass their own Buf and Mask here, so the same blend writes into a voice layer and
        // not into the main frame.
        dst ??= frame;
        drv ??= driven;
        var classes = channelClass;
        var pairs = finePairs;
        for (int u = 0; u < universes && u < levels.Length && u < mask.Length; u++)
        {
            var d = dst[u];
            var lv = levels[u];
            var m = mask[u];
            var cl = classes != null && u < classes.Length ? classes[u] : null;
            var pm = prevMask != null && u < prevMask.Length ? prevMask[u] : null;
            var fm = fullMask != null && u < fullMask.Length ? fullMask[u] : null;
            var pr = pairs != null && u < pairs.Length ? pairs[u] : null;
            var dr = drv[u];
            for (int c = 0; c < UniverseSize; c++)
            {
                // Channels outside the mask are left as they are and are not marked driven.
                if (m[c] == 0) continue;
                dr[c] = 1;
                if (pr != null && pr[c] != 0)
                {
                    // The fine byte of a pair whose coarse is also masked is skipped; the coarse
                    // branch below writes both bytes.
                    if (pr[c] < 0 && m[-pr[c] - 1] != 0) continue;   // fine byte: blended with its coarse
                    if (pr[c] > 0 && m[pr[c] - 1] != 0)
                    {
                        int fi = pr[c] - 1;
                        dr[fi] = 1;
                        int from = (d[c] << 8) | d[fi];
                        int to = (lv[c] << 8) | lv[fi];
                        // Weight rule, checked in order: a channel in fullMask takes the target
                        // outright, one in prevMask moves by mix, an intensity or unclassified
                        // channel moves by w, any other class snaps.
                        double k = fm != null && fm[c] != 0 ? 1
                                 : pm != null && pm[c] != 0 ? mix
                                 : cl == null || cl[c] == 0 ? w : 1;
                        Blend16(d, c, fi, from, to, k);
                        continue;
                    }
                }
                // The same rule for 8-bit channels. The byte cast truncates: from 0 toward 255 at
                // w = 0.5 gives 127.
                if (fm != null && fm[c] != 0) d[c] = lv[c];
                else if (pm != null && pm[c] != 0) d[c] = (byte)(d[c] + (lv[c] - d[c]) * mix);
                else if (cl == null || cl[c] == 0) d[c] = (byte)(d[c] + (lv[c] - d[c]) * w);
                else d[c] = lv[c];                          // non-intensity channels snap
            }
        }
    }

    public bool AutoAdvanceEnabled { get => autoAdvanceEnabled; set => autoAdvanceEnabled = value; }

    public void SetModuleSink(IModuleSink? sink) => moduleSink = sink;

    /// <summary>
    /// Both arrays must be set for the overlay to apply; passing null for either turns it off.
    /// </summary>
    public void SetManualOverlay(byte[][]? mask, byte[][]? values)
    {
        manualMask = mask;
        manualValues = values;
    }

    public void SetModulation(byte[][]? mask) => modMask = mask;

    /// <summary>Scale factor (0..1) applied to the modulated channels.</summary>
    public float Modulation
    {
        get => modFactor;
        set => modFactor = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// Factors of 0.999 or more leave the frame untouched. Otherwise each masked channel is scaled
    /// and rounded: 200 at k = 0.5 becomes 100.
    /// </summary>
    private void ApplyModulation()
    {
        var mask = modMask;
        float k = modFactor;
        if (mask == null || k >= 0.999f) return;
        for (int u = 0; u < universes && u < mask.Length; u++)
            for (int c = 0; c < UniverseSize; c++)
                if (mask[u][c] != 0) frame[u][c] = (byte)(frame[u][c] * k + 0.5f);
    }

    /// <summary>
    /// Copies the manual value over each masked channel. It runs last in Loop, so these values win
    /// over every earlier stage.
    /// </summary>
    private void ApplyManualOverlay()
    {
        var mask = manualMask;
        var values = manualValues;
        if (mask == null || values == null) return;
        for (int u = 0; u < universes && u < mask.Length && u < values.Length; u++)
            for (int c = 0; c < UniverseSize; c++)
                if (mask[u][c] != 0) frame[u][c] = values[u][c];
    }

    /// <summary>The media modules were restarted: resend the transport state.</summary>
    public void ResyncModules()
    {
        // The next transport pass also clears videoLoaded, so every clip in the preload window is
        // sent "load:" again.
        videoResetPending = true;
        transportDirty = true;
    }

    /// <summary>
    /// An audio cue on a track gets "name|track", so one file on two tracks is tracked and stopped
    /// separately. Any other cue uses the media name, or an empty string if it has none.
    /// </summary>
    private static string MediaKey(Cue c)
    {
        if (!c.Module.Equals("audio", StringComparison.OrdinalIgnoreCase) || c.Track == null)
            return c.MediaName ?? "";
        return c.MediaName + "|" + c.Track;
    }

    /// <summary>
    /// Raised on the engine thread with the file and the step number from a chain cue (1 when
    /// absent or unparsable).
    /// </summary>
    public event Action<string, int>? ChainRequested;

    // ===================== ambilight =====================

    private struct AmbiTarget
    {
        /// <summary>
        /// Addr is the 1-based first of three colour channels (four with White) in universe 0.
        /// Master is a 1-based dimmer address, or 0 for none.
        /// </summary>
        public int Addr;
        public bool White;
        public int Master;
    }

    /// <summary>Feeds the current left/right colours; they stay valid for half a second.</summary>
    public void SetAmbiColors(byte rl, byte gl, byte bl, byte rr, byte gr, byte br)
    {
        // Written under ambiLock because ApplyAmbilight copies the six values under the same lock
        // on the engine thread.
        lock (ambiLock)
        {
            ambiLeftCol[0] = rl;
            ambiLeftCol[1] = gl;
            ambiLeftCol[2] = bl;
            ambiRightCol[0] = rr;
            ambiRightCol[1] = gr;
            ambiRightCol[2] = br;
            // Frequency / 2 ticks: colours not refreshed within half a second count as stale.
            ambiFreshUntil = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 2;
        }
    }

    /// <summary>Routing spec: "addr[W][@master];…/addr…" (left / right), or "OFF".</summary>
    private void SetAmbiRouting(string spec)
    {
        // Parses "addr[W][@master]" entries separated by ';', with '/' switching to the right
        // side. "1W@10;5/20" gives left {1 white, master 10} and {5}, and right {20}.
        var left = new List<AmbiTarget>();
        var right = new List<AmbiTarget>();
        spec = spec.Trim();
        if (!spec.Equals("OFF", StringComparison.OrdinalIgnoreCase))
        {
            var side = left;
            int i = 0;
            while (i < spec.Length)
            {
                char ch = spec[i];
                if (ch == '/') { side = right; i++; }
                else if (ch == ';') i++;
                else
                {
                    // Parsing stops at the first character that is not a digit, ';' or '/' where
                    // an entry could start; the rest of the spec is ignored.
                    if (ch < '0' || ch > '9') break;
                    int addr = 0;
                    while (i < spec.Length && char.IsAsciiDigit(spec[i])) addr = addr * 10 + (spec[i++] - '0');
                    bool white = false;
                    int master = 0;
                    if (i < spec.Length && (spec[i] == 'W' || spec[i] == 'w')) { white = true; i++; }
                    if (i < spec.Length && spec[i] == '@')
                    {
                        i++;
                        while (i < spec.Length && char.IsAsciiDigit(spec[i])) master = master * 10 + (spec[i++] - '0');
                    }
                    side.Add(new AmbiTarget { Addr = addr, White = white, Master = master });
                }
            }
        }
        // Both arrays and the active flag change together under the lock, so ApplyAmbilight never
        // sees a left list from one spec and a right list from another.
        lock (ambiLock)
        {
            ambiLeft = left.ToArray();
            ambiRight = right.ToArray();
            ambiActive = ambiLeft.Length != 0 || ambiRight.Length != 0;
        }
        AppLog.Info("extra", ambiActive
            ? Loc.T("AMBILIGHT : {0} fixture(s) gauche, {1} droite", ambiLeft.Length, ambiRight.Length)
            : Loc.T("AMBILIGHT : désactivé"));
    }

    private void ApplyAmbilight()
    {
        // Copies the colours and freshness under the lock; smoothing and writing then run outside
        // it.
        if (!ambiActive) return;
        long now = Stopwatch.GetTimestamp();
        bool stale;
        AmbiTarget[] left, right;
        var targetL = new double[3];
        var targetR = new double[3];
        lock (ambiLock)
        {
            stale = now >= ambiFreshUntil;
            left = ambiLeft;
            right = ambiRight;
            for (int k = 0; k < 3; k++)
            {
                targetL[k] = stale ? 0 : ambiLeftCol[k];
                targetR[k] = stale ? 0 : ambiRightCol[k];
            }
        }
        // smoothing: at most a full 0..255 swing per second
        double maxStep = ambiSmoothLast == 0 ? 255 : (now - ambiSmoothLast) * 255.0 / Stopwatch.Frequency;
        ambiSmoothLast = now;
        for (int k = 0; k < 3; k++)
        {
            ambiLeftSm[k] += Math.Clamp(targetL[k] - ambiLeftSm[k], -maxStep, maxStep);
            ambiRightSm[k] += Math.Clamp(targetR[k] - ambiRightSm[k], -maxStep, maxStep);
        }
        // When stale the targets are 0, so the smoothed values keep decaying while the scene's own
        // values stay in the frame. Fresh colours then ramp up from where the decay left them.
        if (stale) return;
        var u0 = frame[0];
        foreach (var target in left) ApplyAmbiOne(u0, target, ambiLeftSm);
        foreach (var target in right) ApplyAmbiOne(u0, target, ambiRightSm);
    }

    private static void ApplyAmbiOne(byte[] f, AmbiTarget t, double[] sm)
    {
        int addr = t.Addr;
        // Skips a target whose channels would fall outside 1..512.
        if (addr < 1 || addr + 2 + (t.White ? 1 : 0) > UniverseSize) return;
        double master = 1;
        if (t.Master >= 1 && t.Master <= UniverseSize)
        {
            // Reads the scene's value on the master channel as a 0..1 scale and then drives that
            // channel to 255. Master at 128 and red at 200 give a red output of 100.
            master = f[t.Master - 1] / 255.0;
            f[t.Master - 1] = 255;
        }
        f[addr - 1] = (byte)(sm[0] * master + 0.5);
        f[addr] = (byte)(sm[1] * master + 0.5);
        f[addr + 1] = (byte)(sm[2] * master + 0.5);
        if (t.White)
            f[addr + 2] = (byte)(Math.Min(sm[0], Math.Min(sm[1], sm[2])) * master + 0.5);
    }

    // ===================== DMX replay =====================

    private void StartReplayDmx(string path)
    {
        // Closes any replay already running. On an open failure replayFile stays null and
        // ApplyReplayDmx does nothing.
        StopReplayDmx(null);
        try
        {
            replayFile = File.OpenRead(path);
            replayPos = 0;
            replayLastTicks = 0;
            replayRead = 0;
            replayHave = false;
            AppLog.Info("extra", Loc.T("REPLAYDMX : lecture de {0}", Path.GetFileName(path)));
        }
        catch (Exception ex)
        {
            replayFile = null;
            AppLog.Error("extra", Loc.T("REPLAYDMX : {0}", ex.Message));
        }
    }

    private void StopReplayDmx(string? why)
    {
        // Safe to call with no replay open. The reason is logged only when one was given.
        if (replayFile == null) return;
        replayFile.Dispose();
        replayFile = null;
        if (why != null) AppLog.Info("extra", why);
    }

    private void ApplyReplayDmx()
    {
        var file = replayFile;
        if (file == null) return;
        long now = Stopwatch.GetTimestamp();
        // First call after a start: the position starts counting from now instead of from
        // timestamp 0.
        if (replayLastTicks == 0) replayLastTicks = now;
        if (!paused) replayPos += (now - replayLastTicks) * 100.0 / Stopwatch.Frequency;   // records at 100 per second
        replayLastTicks = now;
        // Reads until the record count passes the due position; only the last record read is kept.
        // Right after a start one record is read at once, and 0.1 s later records up to index 10
        // have been read.
        while (replayFile != null && replayRead <= (long)replayPos)
        {
            var header = new byte[2];
            if (!ReadFull(file, header, 2))
            {
                StopReplayDmx(Loc.T("REPLAYDMX terminé ({0} trames)", replayRead));
                break;
            }
            // Each record is a 2-byte little-endian length followed by that many bytes.
            int len = header[0] | (header[1] << 8);
            if (replayRecord == null || replayRecord.Length < len) replayRecord = new byte[Math.Max(len, UniverseSize)];
            if (len > 0 && !ReadFull(file, replayRecord, len))
            {
                StopReplayDmx(Loc.T("REPLAYDMX terminé ({0} trames, enregistrement tronqué)", replayRead));
                break;
            }
            // Copies at most 512 bytes. A shorter record leaves the remaining channels of
            // replayBuf as the previous record set them.
            Array.Copy(replayRecord, replayBuf, Math.Min(len, UniverseSize));
            replayRead++;
            replayHave = true;
        }
        // Overwrites universe 0 entirely. After end of file or a truncated record the replay stops
        // and the frame keeps its computed values.
        if (replayFile != null && replayHave) Array.Copy(replayBuf, frame[0], UniverseSize);
    }

    private static bool ReadFull(Stream s, byte[] buf, int len)
    {
        // Stream.Read may return fewer bytes than asked, so this loops. It returns false at end of
        // stream, including a partial read.
        int got = 0;
        while (got < len)
        {
            int n = s.Read(buf, got, len - got);
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    /// <summary>EXEC cue: "program args" or "\"program with spaces\" args".</summary>
    private static void RunExec(string cmdline)
    {
        // A quoted program runs up to the closing quote, with the rest as arguments. Unquoted, the
        // first space splits them. With no closing quote the whole line, quotes trimmed, is the
        // program with no arguments.
        string line = cmdline.Trim();
        try
        {
            string exe, args;
            if (line.StartsWith('"'))
            {
                int q = line.IndexOf('"', 1);
                exe = q > 0 ? line.Substring(1, q - 1) : line.Trim('"');
                args = q > 0 ? line[(q + 1)..].Trim() : "";
            }
            else
            {
                int sp = line.IndexOf(' ');
                exe = sp > 0 ? line[..sp] : line;
                args = sp > 0 ? line[(sp + 1)..].Trim() : "";
            }
            // Shell execute lets the OS open the target with its associated program. Any failure
            // is logged and swallowed, so the frame continues.
            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
            AppLog.Info("extra", Loc.T("EXEC : ") + line);
        }
        catch (Exception ex)
        {
            AppLog.Error("extra", Loc.T("EXEC impossible ({0}) : {1}", line, ex.Message));
        }
    }

    /// <summary>Logs how a show ended (recap: start, end, duration).</summary>
    private void MarkShowEnd()
    {
        // Only the first call counts; later ones return before logging.
        if (showEnd != null) return;
        showEnd = DateTime.Now;
        // Hours use TotalHours, so a show over a day reads, for example, 26:05:03.
        string dur = showStart is DateTime st
            ? Loc.T(" — durée {0}:{1:00}:{2:00}",
                    (int)(showEnd.Value - st).TotalHours, (showEnd.Value - st).Minutes, (showEnd.Value - st).Seconds)
            : "";
        AppLog.Info("show", Loc.T("FIN DU SPECTACLE : dernière scène atteinte") + dur);
    }

    /// <summary>Advances to the next scene (applied on the engine thread). GO.</summary>
    public void Go()
    {
        // Runs on the caller's thread. Any key or clock wait is released and the show unpaused
        // before the next step is worked out.
        waitKey = null;    // "GO" pressed at the wait resumes it
        waitMessage = null;
        // ("GO" resumes a clock wait)
        ClearClockWait();
        Paused = false;
        var snap = steps;
        int cur = currentStep;
        // From Ready goes to step 0; otherwise to the next step, clamped to the last. At the last
        // step next equals cur, so GO only unpauses.
        int next = cur < 0 ? 0 : Math.Min(cur + 1, snap.Count - 1);
        // The crossfade into the next step is the FadeSeconds of the step being left. Leaving
        // Ready is a cut.
        nextEntryFade = cur >= 0 && cur < snap.Count && next != cur ? snap[cur].FadeSeconds : 0;
        if (cur < 0) showStart = DateTime.Now;
        if (next < snap.Count && next != cur)
            AppLog.Info("show", Loc.T("GO → scène {0} ({1})", next + 1, snap[next].Name)
                              + (nextEntryFade > 0 ? Loc.T(", fondu {0:0.#} s", nextEntryFade) : ""));
        if (next == snap.Count - 1 && next != cur && snap.Count > 0) MarkShowEnd();
        // Nothing is requested when the step would not change. With an empty list the request is
        // 0, which ComputeFrame drops as out of range.
        if (next != cur) Interlocked.Exchange(ref requestedStep, next);
    }

    public void Reset()
    {
        // Cancels a pending step request. The media stops, voices clear and the stage goes dark at
        // the next ComputeFrame.
        Interlocked.Exchange(ref requestedStep, -1);
        resetPending = true;
        showStart = showEnd = null;
        waitKey = waitMessage = null;
        ClearClockWait();
        AppLog.Info("show", Loc.T("Remise à zéro — Prêt"));
    }

    /// <summary>Live-edit the steps list (edits in the Show tab) without restarting.</summary>
    public void SetSteps(IReadOnlyList<Step> newSteps) { steps = newSteps; seekPending = true; }

    public Engine(IDmxOutput output, IReadOnlyList<Step> steps, int universes)
    {
        this.output = output;
        this.steps = steps;
        this.universes = universes;
        // All five buffers are universes × 512 and zero-filled. The thread is not started until
        // Start.
        frame = NewBuffers();
        fadeFrom = NewBuffers();
        shown = NewBuffers();
        held = NewBuffers();
        driven = NewBuffers();
    }

    private void Publish()
    {
        // Copies under shownLock so CopyOutput never returns a half-updated universe.
        lock (shownLock)
            for (int i = 0; i < universes; i++) Array.Copy(frame[i], shown[i], UniverseSize);
    }

    /// <summary>The last output frame, for the UI preview.</summary>
    public byte[][] CopyOutput(byte[][]? dst = null)
    {
        // Reuses dst when its outer length matches; its rows must be 512 long.
        if (dst == null || dst.Length != universes) dst = NewBuffers();
        lock (shownLock)
            for (int i = 0; i < universes; i++) Array.Copy(shown[i], dst[i], UniverseSize);
        return dst;
    }

    private byte[][] NewBuffers()
    {
        var b = new byte[universes][];
        for (int i = 0; i < universes; i++) b[i] = new byte[UniverseSize];
        return b;
    }

    public void Start()
    {
        // Background thread, so it does not keep the process alive. AboveNormal priority helps
        // hold the 25 ms deadline.
        running = true;
        thread = new Thread(Loop) { IsBackground = true, Name = "restitution", Priority = ThreadPriority.AboveNormal };
        thread.Start();
    }

    public void JumpTo(int index)
    {
        // Out-of-range indices are ignored. Clearing entrySeekPending stops an earlier offset jump
        // from applying, and the entry fade is 0, a cut.
        if (index < 0 || index >= steps.Count) return;
        entrySeekPending = false;   // a direct jump is an entry at 0
        nextEntryFade = 0;
        Interlocked.Exchange(ref requestedStep, index);
    }

    /// <summary>Jump to a scene from its start, entering it with a crossfade of
    /// <paramref name="fadeSeconds"/> instead of a cut.</summary>
    public void JumpWithFade(int index, double fadeSeconds)
    {
        // Negative fades are clamped to 0, which is a cut.
        if (index < 0 || index >= steps.Count) return;
        entrySeekPending = false;
        nextEntryFade = Math.Max(0, fadeSeconds);
        Interlocked.Exchange(ref requestedStep, index);
    }

    /// <summary>Jump to a scene, landing <paramref name="atSeconds"/> into it:
    /// the scene's blocks and cues run from there.</summary>
    private volatile bool entrySeekPending;
    private double entrySeekSeconds;
    public void JumpTo(int index, double atSeconds)
    {
        if (index < 0 || index >= steps.Count) return;
        // Negative offsets land at the start of the scene.
        entrySeekSeconds = Math.Max(0, atSeconds);
        entrySeekPending = true;
        nextEntryFade = 0;   // an OFFSET jump re-enters the scene: no re-fade
        Interlocked.Exchange(ref requestedStep, index);
    }

    /// <summary>
    /// Manual / test use: processes exactly one 25 ms tick without the
    /// background thread, at the instant <paramref name="virtualTicks"/>: the
    /// scene's captures, fades and cues all read this clock. Starts nothing —
    /// the engine must be stopped. The result is in <see cref="RenderFrame"/>.
    /// </summary>
    public void RenderTick(long virtualTicks)
    {
        // Throws while the thread runs, because both would mutate frame and the cue state.
        if (running) throw new InvalidOperationException("RenderTick needs a stopped engine");
        ClearClockWait();                               // no countdown gate in manual test
        // Key waits stay paused here and are released after the frame instead.
        if (paused && waitKey == null) Paused = false;
        ComputeFrame(virtualTicks);
        // At most four extra passes, so a GOTO chain settles within one tick and a cycle of GOTOs
        // cannot loop forever.
        for (int pass = 0; pass < 4 && cueJumpPending; pass++)   // a cue GOTO scrolls a whole chain the same way
        {
            cueJumpPending = false;
            ComputeFrame(virtualTicks);
        }
        cueJumpPending = false;
        // Releases a key wait raised during this tick so the next call runs on.
        if (waitKey is { } key) ReleaseWaitKey(key); // test use: the key waits don't deadlock
        // Only ComputeFrame and Publish run: no replay, ambilight, modulation, blackout, manual
        // overlay or SendDmx.
        Publish();
    }

    /// <summary>
    /// The live buffer, not a copy; the next tick overwrites it.
    /// </summary>
    public byte[][] RenderFrame => frame;   // valid right after RenderTick

    /// <summary>
    /// Out-of-range universe or channel returns 0.
    /// </summary>
    public byte Peek(int universe, int channel) =>
        universe >= 0 && universe < universes && channel >= 0 && channel < UniverseSize
            ? shown[universe][channel] : (byte)0;

    public EngineStats Snapshot()
    {
        long f = Interlocked.Read(ref frames);
        // Measured rate is frames over wall time since the thread started: 4000 frames in 100 s
        // gives 40 Hz.
        double secs = (Stopwatch.GetTimestamp() - statStartTicks) / (double)Stopwatch.Frequency;
        // Scene time with the same formula as ComputeFrame's inStep; SecondsInStep removes the
        // entry fade and FadeRemaining is what is left of it.
        double playNow = ((paused ? pauseStartTicks : Stopwatch.GetTimestamp()) - fadeStartTicks) / (double)Stopwatch.Frequency;
        return new EngineStats
        {
            Frames = f,
            MeasuredRateHz = secs > 0 ? f / secs : 0,
            LastComputeMs = lastComputeMs,
            AvgComputeMs = f > 0 ? computeMsSum / f : 0,
            MaxJitterMs = maxJitterMs,
            CurrentStep = currentStep,
            SecondsInStep = currentStep >= 0 ? Math.Max(0, playNow - fadeSeconds) : 0,
            FadeRemaining = currentStep >= 0 && !paused ? Math.Max(0, fadeSeconds - playNow) : 0,
            FadeSeconds = fadeSeconds,
            LoopCount = loopCount,
            ShowStart = showStart,
            ShowEnd = showEnd,
            Blackout = blackout,
            Paused = paused,
            WaitKey = waitKey,
            WaitMessage = waitMessage,
            WaitUntil = ClockWaitUntil,
            WaitLabel = waitLabel,
            WaitAt = waitKey == null && ClockWaitUntil == null || waitAt < 0 ? null : waitAt,
        };
    }

    private void Loop()
    {
        // Test hook; exceptions are swallowed so a failing hook cannot stop the thread.
        try { ThreadStarted?.Invoke(); } catch { }   // test hook
        if (OperatingSystem.IsWindows()) timeBeginPeriod(1);
        try
        {
        double freq = Stopwatch.Frequency;
        double tick = freq / RateHz;
        statStartTicks = Stopwatch.GetTimestamp();
        // Absolute deadlines: each tick aims at the previous deadline plus one period, so small
        // overruns do not add up.
        long next = Stopwatch.GetTimestamp() + (long)tick;

        while (running)
        {
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                // Every stage runs on the same timestamp t0, so cues, fades and blocks in one
                // frame agree on the time.
                ComputeFrame(t0);
                for (int pass = 0; pass < 4 && cueJumpPending; pass++)   // cue GOTO: scroll the chain to its end
                {
                    cueJumpPending = false;
                    ComputeFrame(t0);
                }
                cueJumpPending = false;
                // Order matters: replay replaces universe 0, ambilight writes over it, modulation
                // scales, the blackout zeroes and the manual overlay comes last.
                ApplyReplayDmx();
                ApplyAmbilight();
                ApplyModulation();
                if (blackout)
                {
                    // black: everything zeroed unless a 'keep' channel stays lit
                    var keepM = blackoutKeep;
                    for (int ub = 0; ub < universes; ub++)
                        for (int ch = 0; ch < UniverseSize; ch++)
                            if (keepM == null || ub >= keepM.Length || keepM[ub][ch] == 0) frame[ub][ch] = 0;
                }
                ApplyManualOverlay();
                if (outputEnabled)
                    for (int i = 0; i < universes; i++) output.SendDmx(i, frame[i], UniverseSize);
                Publish();
            }
            catch (Exception ex)
            {
                // A failing frame is skipped, not fatal. Logging only when the count is a multiple
                // of 40 (errors 1, 41, 81, ...) keeps a repeating error to about one line per
                // second.
                long n = frameErrors++;
                if (n % RateHz == 0) AppLog.Error("restitution", Loc.T("Trame ignorée (erreur rattrapée) : {0}", ex.Message));
            }

            // Time taken by the frame work, including failed frames, which also count in frames.
            lastComputeMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / freq;
            computeMsSum += lastComputeMs;
            Interlocked.Increment(ref frames);

            long remain;
            while ((remain = next - Stopwatch.GetTimestamp()) > 0)
            {
                // Sleeps 1 ms while more than a millisecond remains, then spin-waits to hit the
                // deadline closely.
                if (remain > freq / 1000) Thread.Sleep(1);
                else Thread.SpinWait(100);
            }
            // Jitter is how late the wait ended past the deadline; only the maximum is kept.
            double jitterMs = (Stopwatch.GetTimestamp() - next) * 1000.0 / freq;
            if (jitterMs > maxJitterMs) maxJitterMs = jitterMs;
            next += (long)tick;
            // After a stall longer than one tick the schedule restarts from now instead of running
            // frames back to back to catch up.
            if (next < Stopwatch.GetTimestamp()) next = Stopwatch.GetTimestamp() + (long)tick; // resync after stall
        }
        }
        finally { if (OperatingSystem.IsWindows()) timeEndPeriod(1); }
    }

    // ===================== the 40 Hz frame =====================

    private void ComputeFrame(long now)
    {
        // A clock wait ends when UTC now reaches its ticks; that unpauses the show and marks the
        // transport dirty.
        long cwaitT = Interlocked.Read(ref waitUntilTicks);
        if (cwaitT != 0 && DateTime.UtcNow.Ticks >= cwaitT)   // UTC: correct across a DST switch
        {
            AppLog.Info("conduite", Loc.T("Attente terminée (") + waitLabel + ") — reprise.");
            ClearClockWait();
            Paused = false;
        }
        var steps = this.steps;
        // Clamps after SetSteps shortened the list. An empty list gives -1, Ready.
        if (currentStep >= steps.Count) currentStep = steps.Count - 1;

        // RESET: back to Ready — every media stopped, the stage dark.
        if (resetPending)
        {
            // Stops the replay, every tracked medium and all voices, returns to Ready and darkens
            // all but the keep channels. A later step change crossfades from this dark frame.
            resetPending = false;
            StopReplayDmx(Loc.T("REPLAYDMX arrêté (remise à zéro)"));
            var sink0 = moduleSink;
            if (sink0 != null) foreach (var kv in activeMedia) sink0.Send(kv.Value.module, kv.Value.stop);
            activeMedia.Clear();
            ClearVoices();
            currentStep = -1;
            var keep = blackoutKeep;
            for (int i = 0; i < universes; i++)
                for (int ch = 0; ch < UniverseSize; ch++)
                    if (keep == null || i >= keep.Length || keep[i][ch] == 0) frame[i][ch] = 0;
            transportDirty = true;   // let the video modules unload the clips at once
        }

        // Takes and clears the request in one step, so a request made while this frame runs is
        // kept for the next. Indices beyond the current list are dropped.
        int req = Interlocked.Exchange(ref requestedStep, -1);
        if (req >= 0 && req < steps.Count)
        {
            // Fade-in start (fading into) a new step: snapshot the scene that
            // is currently being restituted.
            for (int i = 0; i < universes; i++) Array.Copy(frame[i], fadeFrom[i], UniverseSize);
            currentStep = req;
            // The new step's clock starts now. If paused, pauseStartTicks moves too, so the step
            // waits at its start.
            lock (clockGate) { fadeStartTicks = now; if (paused) pauseStartTicks = now; }
            fadeVolFromL = appliedVolL;   // audio start fades match the MAIN crossfade
            fadeVolFromR = appliedVolR;
            fadeSeconds = Math.Max(0, nextEntryFade);
            nextEntryFade = 0;
            // Places the origin behind now so t equals the requested offset at once. For 30 s with
            // no fade the origin is 30 s back; seekPending then skips the earlier cues.
            if (entrySeekPending)           // landed mid-scene: start the clock behind now
            {
                entrySeekPending = false;
                lock (clockGate) fadeStartTicks = now - (long)((entrySeekSeconds + fadeSeconds) * Stopwatch.Frequency);
                seekPending = true;     // map the cue pointer to that time
            }
            nextCue = 0;
            var sink = moduleSink;
            // Non-audio media of the old step is stopped. Audio entries stay in activeMedia and
            // keep playing into the new step.
            foreach (var k in activeMedia.Where(k => !k.Value.module.Equals("audio", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                if (sink != null) sink.Send(k.Value.module, k.Value.stop);
                activeMedia.Remove(k.Key);
            }
            nextCue = 0;
            loopCount = 0;
            waitKey = null; waitMessage = null;
            ClearClockWait();
            transportDirty = true;
        }

        if (currentStep < 0) return;

        var step = steps[currentStep];
        // While paused the scene clock reads the frozen moment, so t stands still.
        long ct = paused ? pauseStartTicks : now;   // the scene's clock stands still while paused
        double inStep = (ct - fadeStartTicks) / (double)Stopwatch.Frequency;
        double t = inStep - fadeSeconds;            // time of the scene's cue timeline

        // Wraps once t passes the loop length and no cue due by the loop length is still unfired.
        // Loop 10 s at t = 10.02 gives t = 0.02 and loopCount 1. All tracked media, audio
        // included, is stopped and restarted by the transport pass.
        if (step.LoopSeconds is double loop && loop > 0 && !paused && t >= loop && (nextCue >= step.Cues.Count || !(step.Cues[nextCue].Time <= loop)))
        {
            lock (clockGate) fadeStartTicks += (long)(loop * Stopwatch.Frequency);
            t -= loop;
            loopCount++;
            AppLog.Debug("show", Loc.T("Scène {0} : boucle {1}", currentStep + 1, loopCount + 1));
            nextCue = 0;
            var loopSink = moduleSink;
            if (loopSink != null)
                foreach (var kv in activeMedia) loopSink.Send(kv.Value.module, kv.Value.stop);
            activeMedia.Clear();
            transportDirty = true;
        }
        // Time across loops, for auto-advance: loop 10, loopCount 2, t = 3 gives 23.
        double absT = step.LoopSeconds is double lp && lp > 0 ? loopCount * lp + t : t;

        // Points nextCue at the first cue not before t; the earlier cues are treated as already
        // fired.
        if (seekPending) { seekPending = false; nextCue = 0; while (nextCue < step.Cues.Count && step.Cues[nextCue].Time < t) nextCue++; }

        // Uses real time, not the frozen clock, and is 1 while paused or with no fade. With a 2 s
        // fade, 0.5 s in gives 0.25.
        double fadeTarget = paused || fadeSeconds <= 0 ? 1 : Math.Min(1, (now - fadeStartTicks) / (Stopwatch.Frequency * fadeSeconds));
        // Which channels the blocks drive: recorded afresh each frame.
        for (int ub = 0; ub < universes; ub++)
            Array.Clear(driven[ub]);

        // ---- A: previous anchor + scene cue levels (auto-fade, MAIN) ----
        var clsAll = channelClass;
        var pairsAll = finePairs;
        // Stage A rewrites every channel of every universe from fadeFrom and the step's levels. A
        // universe the step lacks fades to silence (all zero).
        for (int ub = 0; ub < universes; ub++)
        {
            var src = fadeFrom[ub];
            var dstb = frame[ub];
            var lv = ub < step.Levels.Length ? step.Levels[ub] : silence;
            var cls = clsAll != null && ub < clsAll.Length ? clsAll[ub] : null;
            var pr = pairsAll != null && ub < pairsAll.Length ? pairsAll[ub] : null;
            for (int c = 0; c < UniverseSize; c++)
            {
                if (pr != null && pr[c] != 0)
                {
                    if (cls == null || cls[c] != 2)   // not a switch channel
                    {
                        if (pr[c] < 0) continue;   // fine: blended with its coarse
                        int fi = pr[c] - 1;
                        // Non-switch pairs blend as one 16-bit word at the coarse channel; the
                        // fine channel is skipped.
                        Blend16(dstb, c, fi, (src[c] << 8) | src[fi], (lv[c] << 8) | lv[fi], fadeTarget);
                        continue;
                    }
                    // switch pair: 8-bit blend of the coarse
                }
                if (cls != null && cls[c] == 2)   // switch channel
                    // components toggle independently: EVERY lit destination is
                    // driven at once (a channel on in both scenes never blinks
                    // out at the fade midpoint); off only once the fade completes.
                    dstb[c] = lv[c] == 0 ? (fadeTarget >= 1 ? lv[c] : src[c])
                                         : (fadeTarget > 0 ? lv[c] : src[c]);      // stepped change
                else                  // otherwise: linear blend.
                    dstb[c] = (byte)(src[c] + (lv[c] - src[c]) * fadeTarget);
            }
        }

        // ---- B: the scene's dimmer blocks (fade time curves × levels) ----
        foreach (var b in step.LightBlocks)
        {
            // Blackout blocks are left for the later pass so they go on top of all other blocks.
            if (b.Blackout) continue;
            double w = BlockWeight(b, t);
            // A block inside its span is blended even at weight 0, so its channels are still
            // marked driven, for example at the first instant of a fade-in.
            if (w <= 0 && !(t >= b.Start && t < b.Start + b.Duration)) continue;
            // Inside the MixFrom window, channels in the earlier block's mask move by the window's
            // progress. After the window ends and before this block's fade-in ends, they use
            // FadeOutWeight.
            bool pair = b.MixFrom != null && t >= b.MixStart && t < b.MixEnd && b.MixEnd > b.MixStart;
            double mx = pair ? (t - b.MixStart) / (b.MixEnd - b.MixStart) : 0;
            bool mxIn = !pair && b.MixFrom != null && b.MixEnd > b.MixStart && t >= b.MixEnd
                        && t < b.Start + b.FadeIn;
            if (mxIn) mx = FadeOutWeight(b, t);
            // While a later block mixes into this one, channels in that block's mask take this
            // block's levels outright.
            bool into = b.MixInto != null && t >= b.MixInto.MixStart && t < b.MixInto.MixEnd;
            BlendBlock(b.Levels, b.Mask, w, pair || mxIn ? b.MixFrom!.Mask : null, mx, into ? b.MixInto!.Mask : null, null, null);
        }
        foreach (var tb in step.TrajBlocks)
        {
            double tbEnd = tb.Start + tb.Duration;
            // Skipped before the start, and after the end unless Hold keeps the last frame.
            if (t < tb.Start || (t > tbEnd && !tb.Hold)) continue;
            double w = 1;
            if (tb.FadeIn > 0 && t < tb.Start + tb.FadeIn) w = (t - tb.Start) / tb.FadeIn;
            if (t <= tbEnd && tb.FadeOut > 0 && t > tbEnd - tb.FadeOut) w = Math.Min(w, (tbEnd - t) / tb.FadeOut);
            w = Math.Clamp(w, 0, 1);
            if (tb.Frames.Length == 0 || (w <= 0 && t > tbEnd)) continue;
            // Frames are spaced 0.04 s apart: 1.0 s into the block uses frame 25. After the end
            // (with Hold) the last frame is used.
            int fi = t > tbEnd ? tb.Frames.Length - 1 : Math.Clamp((int)((t - tb.Start) / 0.04), 0, tb.Frames.Length - 1);
            BlendBlock(tb.Frames[fi], tb.Mask, w, null, 0, null, null, null);
        }

        // ---- B'2: blackout blocks, applied over the other blocks for their span ----
        foreach (var b in step.LightBlocks)
        {
            if (!b.Blackout) continue;
            double w = BlockWeight(b, t);
            if (w <= 0) continue;
            // Blended at the block's time weight, over everything stages A and B wrote, for the
            // block's span.
            BlendBlock(b.Levels, b.Mask, w, null, 0, null, null, null);
        }

        // ---- B'3: DMX STREAM blocks (file refreshes on the stage) ----
        DmxBlock? liveStream = null;
        foreach (var b in step.DmxBlocks)
            if (t >= b.Start && t < b.Start + b.Duration) { liveStream = b; break; }
        if (!ReferenceEquals(liveStream, activeDmxBlock))
        {
            activeDmxBlock = liveStream;
            if (liveStream != null) AppLog.Info("dmx", Loc.T("Streaming DMX : ") + Path.GetFileName(liveStream.Path));
        }
        if (liveStream != null)
        {
            if (activeDmxPlayable == null || !ReferenceEquals(activeDmxPlayableBlock, liveStream))
            {   // the file is opened ONCE (per block, not per 40 Hz frame)
                activeDmxPlayable = DmxStream.Open(liveStream.Path);
                activeDmxPlayableBlock = liveStream;
            }
            var play = activeDmxPlayable!;
            if (play.FrameCount > 0)                // the file's frame at this time
            {
                // Frame index from time since the block start, clamped to the file's frames; Apply
                // writes them into frame and MarkDriven marks their channels.
                int f = Math.Clamp((int)((t - liveStream.Start) / play.FrameSeconds), 0, play.FrameCount - 1);
                play.Apply(f, frame);
                play.MarkDriven(driven);
            }
        }

        var classes = channelClass;
        if (classes != null)   // a moving head keeps its last position while nothing drives it
        {
            var baseMask = step.BaseMask;
            for (int ub = 0; ub < universes && ub < classes.Length; ub++)
            {
                var fr = frame[ub]; var keep = held[ub]; var dr = driven[ub];
                var cls = classes[ub];
                var baseU = baseMask != null && ub < baseMask.Length ? baseMask[ub] : null;
                for (int c = 0; c < UniverseSize; c++)
                {
                    if (cls[c] != 1) continue;   // position channels only
                    // Position channels take the frame value and remember it when a block drives
                    // them, when the step has no BaseMask or when its BaseMask covers the channel.
                    // Otherwise they show the held value, overriding stage A.
                    if (dr[c] != 0 || baseMask == null || (baseU != null && baseU[c] != 0)) keep[c] = fr[c];
                    else fr[c] = keep[c];
                }
            }
        }


        // ---- C: T-line cues → modules ----
        var sink2 = moduleSink;
        // Fires each cue whose time has come, in order, and advances nextCue before handling it,
        // so a cue fires once. No cue fires while paused. Waits, pause and GOTO break out and
        // leave later cues for later.
        while (!paused && nextCue < step.Cues.Count && step.Cues[nextCue].Time <= t)
        {
            var cue = step.Cues[nextCue++];
            if (cue.Module.Equals("exec", StringComparison.OrdinalIgnoreCase))
                RunExec(cue.Payload);
            else if (cue.Module.Equals("chain", StringComparison.OrdinalIgnoreCase))
            {
                // chain payload: "file.dsh[,step]" (as typed in the editor)
                int c = cue.Payload.LastIndexOf(',');
                // Splits at the last comma: "next.dsh,3" gives file "next.dsh", step 3. Without a
                // comma, or a comma at index 0, the whole payload is the file.
                string file = (c > 0 ? cue.Payload[..c] : cue.Payload).Trim();
                int stepN = c > 0 && int.TryParse(cue.Payload[(c + 1)..].Trim(), out int n) ? n : 1;
                AppLog.Info("extra", Loc.T("CHAIN → {0}, scène {1}", file, stepN));
                ChainRequested?.Invoke(file, stepN);
            }
            else if (cue.Module.Equals("parstart", StringComparison.OrdinalIgnoreCase))
                StartVoice(steps, cue.Payload, now);
            else if (cue.Module.Equals("parend", StringComparison.OrdinalIgnoreCase))
                EndVoice(null, cue.Payload, now);
            else if (cue.Module.Equals("goto", StringComparison.OrdinalIgnoreCase))
            {
                // GOTO indices are 0-based. JumpTo queues the step and cueJumpPending makes Loop
                // enter it within this tick.
                if (int.TryParse(cue.Payload.Trim(), out int idx) && idx >= 0 && idx < steps.Count)
                { JumpTo(idx); cueJumpPending = true; break; }
                AppLog.Warn("goto", Loc.T("GOTO vers l'étape {0} : inexistante — ignoré.", cue.Payload));
            }
            else if (cue.Module.Equals("pause", StringComparison.OrdinalIgnoreCase)) { Paused = true; break; }
            else if (cue.Module.Equals("waitkey", StringComparison.OrdinalIgnoreCase))
            {
                // payload: "key␟message" (or a bare key name)
                int wkSep = cue.Payload.IndexOf(WaitSep);
                // Splits at the first separator: the part before is the release key, the rest the
                // message. A bare key gets an empty message.
                waitKey = wkSep >= 0 ? cue.Payload[..wkSep] : cue.Payload;
                waitMessage = wkSep >= 0 ? cue.Payload[(wkSep + 1)..] : "";
                waitAt = cue.Time; Paused = true; break;
            }
            else if (cue.Module.Equals("waitline", StringComparison.OrdinalIgnoreCase))
            {
                int wkSep = cue.Payload.IndexOf(WaitSep);
                // Key from a prefix character, the step index and the cue time (three decimals,
                // invariant), so each line wait has its own key. Modules receive it and release
                // the wait through ReleaseWaitKey.
                var key = "🎤" + currentStep + "@" + cue.Time.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                waitKey = key;
                waitMessage = wkSep >= 0 ? cue.Payload[..wkSep] : cue.Payload;
                waitAt = cue.Time; Paused = true;
                // announce the wait and its release key to the modules
                sink2?.Send("waitline", key + WaitSep + cue.Payload);
                break;
            }
            else if (cue.Module.Equals("wait", StringComparison.OrdinalIgnoreCase))
            {
                // On success StartClockWait has already paused the show. A wait that cannot be
                // satisfied is skipped and the next cue runs.
                if (!StartClockWait(cue.Payload)) continue;   // bad expression: the block is ignored
                waitAt = cue.Time; break;
            }
            else if (cue.Module.Equals("ambilight", StringComparison.OrdinalIgnoreCase)) SetAmbiRouting(cue.Payload);
            else if (cue.Module.Equals("replaydmx", StringComparison.OrdinalIgnoreCase)) StartReplayDmx(cue.Payload);
            else if (cue.Module.Equals("extra-na", StringComparison.OrdinalIgnoreCase))
                AppLog.Warn("extra", Loc.T("Commande ppshow non prise en charge : ") + cue.Payload);
            else
            {
                // Other modules get the payload as is, then a log line based on the cue kind.
                sink2?.Send(cue.Module, cue.Payload);
                bool isAudio = cue.Module.Equals("audio", StringComparison.OrdinalIgnoreCase);
                bool tracked = !isAudio && cue.MediaName != null;
                string mod = isAudio ? "audio"
                    : cue.Module.Equals("video", StringComparison.OrdinalIgnoreCase) ? "vidéo" : cue.Module;
                string target = isAudio ? (cue.Track is { Length: > 0 } tg ? $" [{tg}]" : "")
                    : tracked ? (cue.Screen is { Length: > 0 } si ? Loc.T(" (écran {0})", si) : Loc.T(" (écran : tag du fichier)")) : "";
                if (cue.Kind == CueKind.MediaPlay)
                    AppLog.Info(mod, "Lecture : " + cue.MediaName + target
                        + (cue.MediaOffset is double mo && mo > 0 ? Loc.T(" à partir de {0} s", mo.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)) : ""));
                else if (cue.Kind == CueKind.MediaStop) AppLog.Info(mod, Loc.T("Arrêt : {0}{1}", cue.MediaName, target));
                else if (!isAudio) AppLog.Info(mod, "Commande : " + cue.Payload);
                if (cue.MediaName != null)
                {
                    if (cue.Kind == CueKind.MediaPlay)
                        activeMedia[MediaKey(cue)] = (cue.Module, cue.Module.Equals("ppip", StringComparison.OrdinalIgnoreCase)
                            ? cue.Payload[..Math.Max(0, cue.Payload.IndexOf('|'))] + "|STOP" : "stop:" + MediaKey(cue));
                    else if (cue.Kind == CueKind.MediaStop) activeMedia.Remove(MediaKey(cue));
                }
            }
        }

        // ---- media transport (audio + video) ----
        // After any change of the playing scene (step change, loop, seek,
        // pause), media follows the scene's timeline: audio cues due at t are
        // restarted at their offset, video clips are loaded, sought or stopped.
        if (transportDirty)
        {
            // Runs once per timeline change, not every frame, since each pass resends volumes and
            // restarts audio.
            transportDirty = false;
            if (videoResetPending)       // modules resynced: drop the 'loaded' memory too
            {
                videoResetPending = false;
                videoLoaded.Clear();
            }
            // Preload requests are bracketed by preloadbegin and preloadend.
            if (moduleSink != null) moduleSink.Send("audio", "preloadbegin");
            // Preload the media of the current and next scene (every scene for
            // cues preloaded at project level).
            var needVideo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int s2 = 0; s2 < steps.Count; s2++)
            {
                bool window = s2 == currentStep || s2 == currentStep + 1;   // current + next
                foreach (var cue2 in steps[s2].Cues)
                {
                    if (cue2.Kind != CueKind.MediaPlay || cue2.MediaName == null) continue;
                    // "project" cues preload from any step. Other cues preload only in the current
                    // or next step, and "none" never.
                    if (cue2.Preload != "project" && (!window || cue2.Preload == "none")) continue;
                    if (cue2.AudioSpec != null)
                        moduleSink?.Send("audio", "preload:" + cue2.AudioSpec);
                    else if (cue2.Module.Equals("video", StringComparison.OrdinalIgnoreCase)) needVideo.Add(cue2.MediaName);
                }
            }
            if (moduleSink != null) moduleSink.Send("audio", "preloadend");
            // Clips no longer needed are unloaded before new ones load; Add returns false for
            // clips already loaded, so they are not sent again.
            foreach (var f in videoLoaded.ToList())
                if (!needVideo.Contains(f))   // out of the preload window: unload
                {
                    videoLoaded.Remove(f);
                    moduleSink?.Send("video", "unload:" + f);
                    AppLog.Info("vidéo", Loc.T("Déchargement : ") + f);
                }
            foreach (var f in needVideo)      // (no-op while already loaded)
                if (videoLoaded.Add(f))
                {
                    moduleSink?.Send("video", "load:" + f);
                    AppLog.Info("vidéo", Loc.T("Chargement : ") + f);
                }

            // The SCENE's master volume: during the entry fade, its MasterFade cue.
            var fadeCue = fadeSeconds > 0 && t < 0
                ? step.Cues.FirstOrDefault(c => c.MasterFade && c.VolumeLeft is not null && c.Time <= 0 && c.Module.Equals("audio", StringComparison.OrdinalIgnoreCase))
                : null;
            if (fadeCue != null)   // volume follows the entry crossfade
            {
                double tgtl = fadeCue.VolumeLeft!.Value, tgtr = fadeCue.VolumeRight ?? tgtl;
                // Fade progress on the scene clock, so it stands still while paused. From 1.0 to
                // 0.5 at e = 0.25 sends 0.875 now, then a ramp to 0.5 over the remaining 3 s of a
                // 4 s fade.
                double e = Math.Min(1, Math.Max(0, (ct - fadeStartTicks) / (Stopwatch.Frequency * fadeSeconds)));
                double vl = fadeVolFromL + (tgtl - fadeVolFromL) * e;
                double vr = fadeVolFromR + (tgtr - fadeVolFromR) * e;
                moduleSink?.Send("audio", FormattableString.Invariant($"volume:{vl:0.###}:{vr:0.###}:0"));
                if (!paused)   // ramp to the target over the fade's remainder
                    moduleSink?.Send("audio", FormattableString.Invariant($"volume:{tgtl:0.###}:{tgtr:0.###}:{fadeSeconds * (1 - e):0.###}"));
                appliedVolL = tgtl; appliedVolR = tgtr;   // the scene's master: fixed target
            }
            else
            {
                // The latest audio volume cue at or before t is cur and the one before it is tgt.
                // Within cur's duration the volume ramps from tgt's level to cur's.
                Cue? cur = null; Cue? tgt = null;
                foreach (var cue in step.Cues)
                    if (cue.Time <= t && cue.VolumeLeft is not null && cue.Module.Equals("audio", StringComparison.OrdinalIgnoreCase))
                    { tgt = cur; cur = cue; }
                if (cur != null)
                {
                    double tgtl = cur.VolumeLeft!.Value, tgtr = cur.VolumeRight ?? tgtl;
                    double dur = cur.MediaDuration ?? 0, since = t - cur.Time;
                    if (dur > 0 && since < dur)
                    {
                        if (tgt != null)
                        {
                            double from = tgt.VolumeLeft!.Value, fromr = tgt.VolumeRight ?? from;
                            // Previous 1.0, target 0.2, duration 4 s, 1 s in: sends 0.8 now, then
                            // a ramp to 0.2 over 3 s. Without a previous cue only the ramp is
                            // sent.
                            double k = since / dur;
                            appliedVolL = from + (tgtl - from) * k;
                            appliedVolR = fromr + (tgtr - fromr) * k;
                            moduleSink?.Send("audio", FormattableString.Invariant($"volume:{appliedVolL:0.###}:{appliedVolR:0.###}:0"));
                        }
                        if (!paused)
                            moduleSink?.Send("audio", FormattableString.Invariant($"volume:{tgtl:0.###}:{tgtr:0.###}:{dur - since:0.###}"));
                    }
                    else { appliedVolL = tgtl; appliedVolR = tgtr; moduleSink?.Send("audio", FormattableString.Invariant($"volume:{tgtl:0.###}:{tgtr:0.###}:0")); }
                }
            }
            foreach (var cue in step.Cues)
            {
                if (cue.Kind != CueKind.MediaPlay || cue.MediaName == null) continue;
                if (!cue.Module.Equals("audio", StringComparison.OrdinalIgnoreCase)) continue;
                double since = t - cue.Time;
                // An audio cue whose span covers t restarts at its position plus offset: since 5 s
                // with offset 2 sends syncplay at 7 with flag 1 (0 while paused). Cues outside
                // their span are stopped if tracked.
                if (since >= 0 && since < (cue.MediaDuration ?? double.MaxValue))
                {
                    // Atomic (re)entry: local clip or group, IN arg plus cue offset → seek + start.
                    var spec = cue.AudioSpec ?? cue.MediaName;
                    moduleSink?.Send("audio", FormattableString.Invariant($"syncplay:{spec}:{since + (cue.MediaOffset ?? 0):0.###}:{(paused ? 0 : 1)}"));
                    activeMedia[MediaKey(cue)] = ("audio", "stop:" + MediaKey(cue));
                }
                else if (activeMedia.Remove(MediaKey(cue))) moduleSink?.Send("audio", "stop:" + MediaKey(cue));
            }
            foreach (var cue in step.Cues)
            {
                if (cue.Kind != CueKind.MediaPlay || cue.MediaName == null
                    || !cue.Module.Equals("video", StringComparison.OrdinalIgnoreCase)) continue;
                double since = t - cue.Time;
                double span = cue.MediaDuration ?? double.MaxValue;
                // The picture ends where its fade-out begins: a 10 s clip with a 2 s fade-out is
                // on air for 8 s.
                if (cue.FadeOut is double fo && fo > 0 && cue.MediaDuration is double dd) span = Math.Max(0, dd - Math.Min(fo, dd)); // the picture ends where its fade-out begins
                bool onAir = since >= 0 && since < span;
                var mk = MediaKey(cue);
                if (onAir)
                {
                    // A clip not yet playing starts at its resume point in ms (at least 1);
                    // fade-out is -1 when none. A clip already playing is sought, then paused or
                    // unpaused.
                    if (!activeMedia.ContainsKey(mk))
                    {
                        int fadeOutMs = cue.FadeOut is double fe && fe > 0 ? (int)Math.Round(fe * 1000) : -1;
                        long resume = (long)Math.Round(((cue.MediaOffset ?? 0) + since) * 1000);
                        moduleSink?.Send("video", $"playon:{cue.MediaName}:{cue.Monitor ?? 0}:{Math.Max(1, resume)}:0:{fadeOutMs}:{(paused ? 1 : 0)}");
                        activeMedia[mk] = ("video", "stop:" + cue.MediaName);
                        AppLog.Info("vidéo", Loc.T("{0} : {1} à {2} s{3}",
                            paused ? Loc.T("Image") : Loc.T("Reprise"),
                            cue.MediaName,
                            ((cue.MediaOffset ?? 0) + since).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                            paused ? Loc.T(" (pause)") : ""));
                    }
                    else
                    {
                        long resume = (long)Math.Round(((cue.MediaOffset ?? 0) + since) * 1000);
                        moduleSink?.Send("video", $"seek:{cue.MediaName}:{Math.Max(0, resume)}");   // back-jump or scene change
                        moduleSink?.Send("video", (paused ? "pause:" : "unpause:") + cue.MediaName);
                    }
                }
                else if (activeMedia.Remove(mk))
                {
                    // Out of span: a plain stop while running, stopnow while paused.
                    moduleSink?.Send("video", (paused ? "stopnow:" : "stop:") + cue.MediaName); // black through the fade
                    AppLog.Info("vidéo", Loc.T("Arrêt : {0} (ligne rouge hors du bloc)", cue.MediaName));
                }
            }
        }

        // ---- auto-advance to the next scene ----
        if (autoAdvanceEnabled && !paused && step.AutoAdvanceSeconds is double adv && currentStep < steps.Count - 1 && absT >= adv)
        {
            // The step's FadeSeconds becomes the crossfade. CompareExchange requests the next step
            // only if no other request is pending, so a manual jump already queued wins.
            nextEntryFade = step.FadeSeconds;
            AppLog.Info("show", Loc.T("Enchaînement automatique → scène {0} ({1})", currentStep + 2, steps[currentStep + 1].Name));
            if (currentStep + 1 == steps.Count - 1) MarkShowEnd();
            Interlocked.CompareExchange(ref requestedStep, currentStep + 1, -1);
            // Lets Loop enter the next step in this tick through an extra pass.
            cueJumpPending = true;
        }

        // ---- secondary sequences mix OVER the main frame ----
        ComposeVoices(steps, now);

        // ---- D: first-class effect — chase overlaid on the output ----
        if (step.Chase is { } chase)
        {
            // Lit position from the timeline: period 2 s, 4 channels, t = 1.3 gives 2.6, so
            // channel 2. FirstChannel is used as a 0-based index into the universe.
            int pos = (int)(t / chase.PeriodSeconds * chase.Count) % chase.Count;
            var frm = frame[chase.Universe];
            for (int k = 0; k < chase.Count; k++)
            {
                int addr = chase.FirstChannel + k;
                byte v = k == pos ? chase.Level : (byte)0;
                // Raises only, so a chase never lowers what the scene already set.
                if (v > frm[addr]) frm[addr] = v;   // chase only lights, never blacks out
            }
        }
        // (The blackout is applied after ComputeFrame, in Loop.)
    }

    private static double FadeOutWeight(LightBlock b, double t)
    {
        // Gives 1 before the fade-out region, falling to 0 at the block's end. After the end it
        // gives 1 with Hold, otherwise 0. The negated tests also give 1 when FadeOut is 0 or not a
        // number.
        double end = b.Start + b.Duration;
        if (t > end) return b.Hold ? 1 : 0;
        if (!(b.FadeOut > 0) || !(t > end - b.FadeOut)) return 1;
        return Math.Clamp((end - t) / b.FadeOut, 0, 1);
    }

    private static double BlockWeight(LightBlock b, double t)
    {
        // Start 10, duration 10, fade-in 2, fade-out 4: t = 11 gives 0.5, t = 15 gives 1, t = 17
        // gives 0.75, t = 21 gives 1 only with Hold.
        double end = b.Start + b.Duration;
        if (t < b.Start) return 0;
        if (t > end) return b.Hold ? 1 : 0;
        double w = 1;
        if (b.FadeIn > 0 && t < b.Start + b.FadeIn) w = (t - b.Start) / b.FadeIn;
        if (b.FadeOut > 0 && t > end - b.FadeOut) w = Math.Min(w, (end - t) / b.FadeOut);
        return Math.Clamp(w, 0, 1);
    }

    public void Dispose()
    {
        // Ends the loop and waits up to 500 ms for the thread, then stops the replay, media and
        // voices and disposes the output.
        running = false;
        thread?.Join(500);
        StopReplayDmx(null);
        var sink = moduleSink;
        if (sink != null)
            foreach (var kv in activeMedia) sink.Send(kv.Value.module, kv.Value.stop);
        ClearVoices();
        output.Dispose();
    }

    // ======== secondary (parallel) sequences ========

    private sealed class Voice
    {
        /// <summary>
        /// A voice is keyed by the step it was started from: a second parstart for the same step
        /// restarts it.
        /// </summary>
        public int Origin;                      // the parstart step index
        public string Name = "";
        public int Step;
        /// <summary>
        /// Clock origin of the voice's current step, like fadeStartTicks for the main sequence;
        /// EntryFade delays its cue timeline.
        /// </summary>
        public long EntryTicks;
        public double EntryFade;
        public int NextCue, LoopCount;
        /// <summary>
        /// Layer fade-in of the whole voice, from parstart; combined with the fade-out into the
        /// weight MixVoice uses.
        /// </summary>
        public long LayerStart;
        public double LayerFadeIn;
        /// <summary>
        /// Once set, the voice fades out from LayerEnd over LayerFadeOut and is removed when the
        /// weight reaches 0.
        /// </summary>
        public bool Ending;
        public long LayerEnd;
        public double LayerFadeOut;
        public byte[][] Buf = default!;          // this voice's channel values
        public byte[][] Mask = default!;         // …and which of those it owns
        public byte[][] From = default!;         // the last anchor of Buf, for the fades
        public byte[][] FromMask = default!;

        // Media key → (module, stop payload) of what this voice started.
        public readonly Dictionary<string, (string module, string stop)> Media = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Warned = new();   // one warning per refused module, not one per cue
    }

    /// <summary>
    /// Zero row that stage A uses for a universe the step has no levels for.
    /// </summary>
    private static readonly byte[] silence = new byte[UniverseSize];
    /// <summary>
    /// Changed only on the engine thread (ComputeFrame, RenderTick) and in Dispose; other threads
    /// read voiceNames.
    /// </summary>
    private readonly List<Voice> voices = new();
    /// <summary>
    /// Replaced with a new array each time, so readers of ParallelSequences never see a list being
    /// changed.
    /// </summary>
    private volatile string[] voiceNames = Array.Empty<string>();
    /// <summary>Cue commands that only mean something while the main
    /// sequence holds the show: a secondary sequence cannot wait, hand the
    /// stage over, or stream. Refused with a warning.</summary>
    private static readonly HashSet<string> MainOnly = new(StringComparer.OrdinalIgnoreCase)
        { "pause", "waitkey", "waitline", "wait", "chain", "replaydmx", "ambilight", "extra-na" };

    public string[] ParallelSequences => voiceNames;

    private void PublishVoiceNames() => voiceNames = voices.Select(v => v.Name).ToArray();

    /// <summary>
    /// The uint cast sends negative indices to "?" as well. A step's non-empty Label wins over its
    /// Name.
    /// </summary>
    private static string StepTitle(IReadOnlyList<Step> list, int i)
        => (uint)i >= list.Count ? "?" : (list[i].Label is { Length: > 0 } l ? l : list[i].Name);

    private Voice? StartVoice(IReadOnlyList<Step> list, string payload, long now)
    {
        // Payload "index|fade", 0-based: "3|1.5" starts step 3 with a 1.5 s layer fade-in. A bad
        // index returns null and starts nothing.
        var f = payload.Split('|');
        if (!int.TryParse(f[0], out int idx) || idx < 0 || idx >= list.Count) return null;
        double fade = f.Length > 1 && double.TryParse(f[1],
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double fd) ? fd : 0;

        var v = voices.FirstOrDefault(x => x.Origin == idx);
        if (v == null) voices.Add(v = new Voice { Origin = idx, Buf = NewBuffers(), Mask = NewBuffers(),
            From = NewBuffers(), FromMask = NewBuffers() });
        else StopVoiceMedia(v);   // restarted: clean slate
        v.Name = StepTitle(list, idx);
        v.Ending = false;
        v.LayerStart = now;
        v.LayerFadeIn = Math.Max(0, fade);
        // Clears the layer before entering, so the first step has no previous anchor to fade from.
        for (int u = 0; u < universes; u++) { Array.Clear(v.Buf[u]); Array.Clear(v.Mask[u]); }
        EnterVoiceStep(v, idx, 0, now);
        PublishVoiceNames();
        AppLog.Info("parallèle", Loc.T("Séquence parallèle « {0} » démarrée (scène {1})", v.Name, idx + 1)
            + (fade > 0 ? Loc.T(", fondu {0:0.#} s", fade) : ""));
        return v;
    }

    private void EndVoice(Voice? self, string payload, long now)
    {
        // An index of -1 or one that does not parse ends the calling voice. From the main sequence
        // that voice is null, so a warning is logged.
        var f = payload.Split('|');
        int idx = int.TryParse(f[0], out int k) ? k : -1;
        double fade = f.Length > 1 && double.TryParse(f[1],
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double x) ? x : 0;
        var v = idx < 0 ? self : voices.FirstOrDefault(y => y.Origin == idx);
        if (v == null)
        {
            if (idx < 0) AppLog.Warn("parallèle", Loc.T("« Terminer la séquence parallèle » sans séquence à terminer : placez-le dans la séquence parallèle, ou nommez sa scène de départ."));
            return;
        }
        // Ending again is ignored, so a second parend cannot restart the fade-out. A fade of 0
        // removes the voice on the next compose.
        if (v.Ending) return;
        v.Ending = true;
        v.LayerEnd = now;
        v.LayerFadeOut = Math.Max(0, fade);
        AppLog.Info("parallèle", Loc.T("Séquence parallèle « {0} » terminée", v.Name)
            + (fade > 0 ? Loc.T(", fondu {0:0.#} s", fade) : ""));
    }

    private void EnterVoiceStep(Voice v, int idx, double fade, long now)
    {
        for (int u = 0; u < universes; u++)
        {
            // The current layer becomes the anchor the next step fades from, with its ownership
            // mask.
            Array.Copy(v.Buf[u], v.From[u], UniverseSize);
            Array.Copy(v.Mask[u], v.FromMask[u], UniverseSize);
        }
        v.Step = idx;
        v.EntryTicks = now;
        v.EntryFade = Math.Max(0, fade);
        v.NextCue = 0;
        v.LoopCount = 0;
        // Entering a step stops the voice's non-audio media; its audio keeps playing.
        var sink = moduleSink;
        // Same rule as the main sequence: entering a step stops the voice's non-audio media and
        // keeps its audio.
        foreach (var kv in v.Media.Where(kv => !kv.Value.module.Equals("audio", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            if (sink != null) sink.Send(kv.Value.module, kv.Value.stop);
            v.Media.Remove(kv.Key);
        }
    }

    private void StopVoiceMedia(Voice v)
    {
        var sink = moduleSink;
        foreach (var kv in v.Media)
            if (sink != null) sink.Send(kv.Value.module, kv.Value.stop);
        v.Media.Clear();
    }

    private void ClearVoices()
    {
        foreach (var v in voices) StopVoiceMedia(v);
        voices.Clear();
        PublishVoiceNames();
    }

    private void ComposeVoices(IReadOnlyList<Step> list, long now)
    {
        // Time since the last call. While paused it is added to every voice clock so the voices
        // stand still too.
        long dt = lastVoiceTicks == 0 ? 0 : now - lastVoiceTicks;
        lastVoiceTicks = now;
        if (voices.Count == 0) return;
        if (paused && dt > 0)
            foreach (var v in voices)
            {   // the voices' clock stops too: pause/resume keeps their phase
                v.EntryTicks += dt;
                v.LayerStart += dt;
                v.LayerEnd += dt;
            }
        double freq = Stopwatch.Frequency;
        bool changed = false;
        // Iterates a copy because parstart and parend cues below can add, restart or end voices.
        foreach (var v in voices.ToList())   // snapshot: the cues below can start or end voices
        {
            if (!voices.Contains(v)) continue;
            // A voice whose step no longer exists after SetSteps is stopped and dropped.
            if (v.Step >= list.Count) { StopVoiceMedia(v); voices.Remove(v); changed = true; continue; }
            double w = v.LayerFadeIn > 0 ? Math.Min(1, (now - v.LayerStart) / (freq * v.LayerFadeIn)) : 1;
            if (v.Ending)
            {
                // Fade-out weight: 2 s fade, 0.5 s after the end gives 0.75. A fade of 0 ends the
                // voice at once.
                double wo = v.LayerFadeOut > 0 ? 1 - (now - v.LayerEnd) / (freq * v.LayerFadeOut) : 0;
                if (wo <= 0) { StopVoiceMedia(v); voices.Remove(v); changed = true; continue; }
                w = Math.Min(w, wo);
            }
            var step = list[v.Step];
            double t = (now - v.EntryTicks) / freq - v.EntryFade;
            // Same loop rule as the main sequence, but the voice's media is not stopped when it
            // wraps.
            if (step.LoopSeconds is double loop && loop > 0 && t >= loop && (v.NextCue >= step.Cues.Count || !(step.Cues[v.NextCue].Time <= loop)))
            {
                v.EntryTicks += (long)(loop * freq);
                t -= loop;
                v.LoopCount++;
                v.NextCue = 0;
            }
            double absT = step.LoopSeconds is double lp && lp > 0 ? v.LoopCount * lp + t : t; // auto-advance clock across loops
            // Entry crossfade progress between the voice's previous step and this one.
            double f = v.EntryFade <= 0 ? 1 : Math.Min(1, (now - v.EntryTicks) / (freq * v.EntryFade));
            var cls = channelClass;
            for (int u = 0; u < universes; u++)
            {
                var buf = v.Buf[u];
                var mask = v.Mask[u];
                var from = v.From[u];
                var fromM = v.FromMask[u];
                var lv = u < step.Levels.Length ? step.Levels[u] : null;
                var baseM = step.BaseMask;
                var bm = baseM != null && u < baseM.Length ? baseM[u] : null;
                var cl = cls != null && u < cls.Length ? cls[u] : null;
                for (int c = 0; c < UniverseSize; c++)
                {
                    // Only channels in the step's BaseMask with levels are set. A step without a
                    // BaseMask applies no levels to the voice, only its blocks.
                    bool inC = bm != null && lv != null && bm[c] != 0;
                    bool driven = cl == null || cl[c] == 0;   // intensity: fades through black
                    if (inC)
                    {
                        byte targ = lv![c];
                        // Owned before: blends from the old value. Newly owned: intensity fades up
                        // from 0, while other classes take the target at once.
                        buf[c] = fromM[c] != 0 ? (byte)(from[c] + (targ - from[c]) * f)
                               : driven ? (byte)(targ * f) : targ;
                        mask[c] = 1;
                    }
                    else if (fromM[c] != 0 && f < 1)
                    {
                        // Channels the new step does not own fade out (intensity to 0, others
                        // hold) until f reaches 1, then the voice releases them.
                        buf[c] = driven ? (byte)(from[c] * (1 - f)) : from[c];
                        mask[c] = 1;
                    }
                    else
                        mask[c] = 0;
                }
            }
            // Blends every light block, blackout blocks included, into the voice's own buffer and
            // mask.
            foreach (var b in step.LightBlocks)
            {
                double w2 = BlockWeight(b, t);
                if (w2 <= 0 && !(t >= b.Start && t < b.Start + b.Duration)) continue;
                BlendBlock(b.Levels, b.Mask, w2, null, 0, null, v.Buf, v.Mask);
            }
            foreach (var tb in step.TrajBlocks)
            {
                if (t < tb.Start || tb.Frames.Length == 0) continue;
                double trEnd = tb.Start + tb.Duration;
                if (t > trEnd && !tb.Hold) continue;
                double w2 = 1;
                if (tb.FadeIn > 0 && t < tb.Start + tb.FadeIn) w2 = (t - tb.Start) / tb.FadeIn;
                if (t <= trEnd && tb.FadeOut > 0 && t > trEnd - tb.FadeOut) w2 = Math.Min(w2, (trEnd - t) / tb.FadeOut);
                int fi = t > trEnd ? tb.Frames.Length - 1 : Math.Clamp((int)((t - tb.Start) / 0.04), 0, tb.Frames.Length - 1);
                BlendBlock(tb.Frames[fi], tb.Mask, Math.Clamp(w2, 0, 1), null, 0, null, v.Buf, v.Mask);
            }
            bool jumped = false;
            // Same cue walk as the main loop, but only parallel-safe commands run. A GOTO or the
            // voice restarting itself ends the walk for this frame.
            while (!paused && v.NextCue < step.Cues.Count && step.Cues[v.NextCue].Time <= t)
            {
                var cue = step.Cues[v.NextCue++];
                string mod = cue.Module;
                if (mod.Equals("parstart", StringComparison.OrdinalIgnoreCase))
                {
                    if (StartVoice(list, cue.Payload, now) == v) { jumped = true; break; }   // v restarted itself
                }
                else if (mod.Equals("parend", StringComparison.OrdinalIgnoreCase))
                    EndVoice(v, cue.Payload, now);
                else if (mod.Equals("goto", StringComparison.OrdinalIgnoreCase))
                {
                    // Invalid GOTO targets are skipped without a log line.
                    if (!int.TryParse(cue.Payload, out int idx) || idx < 0 || idx >= list.Count) continue;
                    EnterVoiceStep(v, idx, 0, now);
                    jumped = true;
                    break;
                }
                else if (mod.Equals("exec", StringComparison.OrdinalIgnoreCase)) RunExec(cue.Payload);
                else if (MainOnly.Contains(mod))
                {
                    // Main-only commands are refused with one warning per module per voice.
                    if (v.Warned.Add(mod))   // warn once per module, not at 40 Hz
                        AppLog.Warn("parallèle", Loc.T("Séquence parallèle « {0} » : « {1} » ignoré (seule la conduite principale peut attendre ou enchaîner).", v.Name, mod));
                }
                else
                {
                    moduleSink?.Send(mod, cue.Payload);
                    if (cue.MediaName != null)
                    {
                        // Media started by the voice is tracked on the voice, always with a
                        // "stop:" payload.
                        if (cue.Kind == CueKind.MediaPlay) v.Media[MediaKey(cue)] = (mod, "stop:" + MediaKey(cue));
                        else if (cue.Kind == CueKind.MediaStop) v.Media.Remove(MediaKey(cue));
                        if (cue.Kind == CueKind.MediaPlay) AppLog.Info("parallèle", Loc.T("« {0} » : lecture {1}", v.Name, cue.MediaName));
                    }
                }
            }
            // Auto-advance, using the step's FadeSeconds as the voice's entry fade. It is skipped
            // for an ending voice, after a jump and at the last step.
            if (!jumped && !v.Ending && autoAdvanceEnabled && step.AutoAdvanceSeconds is double adv && absT >= adv
                && v.Step + 1 < list.Count)
                EnterVoiceStep(v, v.Step + 1, step.FadeSeconds, now);
            // Applied in voice order, so a later voice can cover an earlier one on non-intensity
            // channels.
            MixVoice(v, w);
        }
        if (changed) PublishVoiceNames();
    }

    /// <summary>Overlays one voice onto the output at layer weight <paramref name="w"/>:
    /// intensity takes the highest value, switch channels step at half the
    /// weight, the others crossfade; a fine pair is blended as one 16-bit word.</summary>
    private void MixVoice(Voice v, double w)
    {
        // A zero weight (fully faded) changes nothing. Only channels the voice owns in its mask
        // are touched.
        if (w <= 0) return;
        var cls = channelClass;
        for (int u = 0; u < universes; u++)
        {
            var fr = frame[u];
            var buf = v.Buf[u];
            var mask = v.Mask[u];
            var cl = cls != null && u < cls.Length ? cls[u] : null;
            for (int c = 0; c < UniverseSize; c++)
            {
                if (mask[c] == 0) continue;
                int kind = cl != null ? cl[c] : 0;
                var ps = finePairs != null && u < finePairs.Length ? finePairs[u] : null;
                if (ps != null && ps[c] != 0)
                {
                    // coarse byte: blend the 16-bit word (highest value for intensity)
                    if (ps[c] >= 0)
                    {
                        int fi = ps[c] - 1;
                        int a = (fr[c] << 8) | fr[fi], b = (buf[c] << 8) | buf[fi];
                        // Paired channels blend as one 16-bit word at the coarse byte. Intensity
                        // keeps the higher of the main word and the weighted voice word; other
                        // classes crossfade.
                        int m = kind == 0 ? Math.Max(a, (int)(b * w)) : (int)(a + (b - a) * w);
                        fr[c] = (byte)(m >> 8); fr[fi] = (byte)(m & 0xFF);
                    }   // on the fine byte: nothing more to do
                    continue;
                }
                if (kind == 0)
                {
                    // Highest takes precedence: a voice value of 200 at weight 0.5 gives 100,
                    // which replaces 80 but not 150.
                    byte target = (byte)(buf[c] * w);
                    if (target > fr[c]) fr[c] = target;   // highest value wins
                }
                else if (kind == 2)
                {
                    // Switch channels take the voice value only from half the layer weight up;
                    // below that the main value stays.
                    if (w >= 0.5) fr[c] = buf[c];         // an enum or a strobe steps at half the fade
                }
                else
                    fr[c] = (byte)(fr[c] + (buf[c] - fr[c]) * w);
            }
        }
    }
}
