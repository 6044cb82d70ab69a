/*
 * Sends one DMX universe to a uDMX interface through libusb functions bound at run time. SendDmx
 * copies the caller's frame into a shared buffer under a lock and wakes a background thread. That
 * thread takes its own snapshot, compares it with what the device last accepted, and sends only
 * the changed range as a USB control transfer. While frames keep arriving, it also re-sends the
 * used range on timers. Repeated failures slow the retries and eventually reopen the device, and
 * Dispose stops the thread before releasing the handle and context. The libusb bindings are loaded
 * once per process and shared by every instance and by Probe.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DorviVex.Core;

/// <summary>
/// Sortie DMX par l'interface USB uDMX, pilotée au moyen de libusb (macOS et Linux). Un univers de 512 canaux,
/// envoyé par transferts de contrôle USB.
///
/// Le transfert USB s'exécute sur un thread à part pour ne pas ralentir la boucle d'affichage. Seuls les canaux changés
/// sont envoyés ; tant que l'on est alimenté, un envoi d'entretien part toutes les 100&nbsp;ms et un rafraîchissement
/// de toute la zone utilisée toutes les secondes.
/// </summary>
public sealed class UdmxOutput : IDmxOutput
{
    /// <summary>
    /// Used when the constructor gets no IDs, and always by Probe.
    /// </summary>
    public const int DefaultVid = 0x16C0;
    public const int DefaultPid = 0x05DC;

    /// <summary>
    /// Fonctions de libusb, chargée à la première utilisation (macOS et Linux seulement).
    /// </summary>
    private sealed class Api
    {
        public required InitFn Init;
        public required ExitFn Exit;
        public required OpenFn Open;
        public required CloseFn Close;
        public required ControlFn Control;
        public required ErrorNameFn ErrorName;
    }
#pragma warning disable SYSLIB1054 // Ces délégués sont utilisés via Marshal, pas via DllImport
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitFn(out IntPtr ctx);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ExitFn(IntPtr ctx);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr OpenFn(IntPtr ctx, ushort vid, ushort pid);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CloseFn(IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ControlFn(IntPtr handle, byte requestType, byte request, ushort value, ushort index,
                                   byte[] data, ushort length, uint timeoutMs);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr ErrorNameFn(int code);
#pragma warning restore SYSLIB1054

    /// <summary>
    /// Guards the one-time load so concurrent constructors bind libusb only once; api stays null
    /// until every export has been resolved.
    /// </summary>
    private static readonly object apiGate = new();
    /// <summary>Linux proprement dit : Android se dit aussi Linux mais n'a pas libusb.</summary>
    private static bool IsLinux => OperatingSystem.IsLinux() && !OperatingSystem.IsAndroid();
    private static Api? api;

    // Copie livrée avec l'application, puis Homebrew (Apple Silicon, Intel) et MacPorts.
    private static readonly string[] Candidates =
    [
        System.IO.Path.Combine(AppContext.BaseDirectory, "libusb-1.0.dylib"),
        System.IO.Path.Combine(AppContext.BaseDirectory, "libusb-1.0.0.dylib"),
        "/opt/homebrew/lib/libusb-1.0.0.dylib",
        "/usr/local/lib/libusb-1.0.0.dylib",
        "/opt/local/lib/libusb-1.0.0.dylib",
    ];
    /// <summary>
    /// Bare sonames, so the system loader's search path decides which file is used.
    /// </summary>
    private static readonly string[] LinuxCandidates = ["libusb-1.0.so.0", "libusb-1.0.so"];

    private static Api Load()
    {
        lock (apiGate)
        {
            if (api != null) return api;
            if (!OperatingSystem.IsMacOS() && !IsLinux)
                throw new PlatformNotSupportedException(Loc.T("la sortie uDMX par libusb est celle de la version Mac"));
            IntPtr lib = IntPtr.Zero;
            if (IsLinux)
            {
                // lib stays zero when no candidate loads, which the check below turns into an
                // error.
                foreach (string candidate in LinuxCandidates)
                    if (NativeLibrary.TryLoad(candidate, out lib)) break;
                if (lib == IntPtr.Zero)
                    throw new InvalidOperationException(Loc.T("libusb introuvable : installez-la (sudo apt install libusb-1.0-0)"));
            }
            else
            {
                // Absolute paths are tried in order: the bundled copy first, then the system
                // locations. Each is checked with File.Exists so only an existing file reaches the
                // loader.
                foreach (string candidate in Candidates)
                    if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out lib)) break;
                if (lib == IntPtr.Zero)
                    throw new InvalidOperationException(Loc.T("libusb-1.0.dylib introuvable : il accompagne DorviVex pour Mac (ou « brew install libusb »)"));
            }
            api = new Api
            {
                Init = Fn<InitFn>("libusb_init", lib),
                Exit = Fn<ExitFn>("libusb_exit", lib),
                Open = Fn<OpenFn>("libusb_open_device_with_vid_pid", lib),
                Close = Fn<CloseFn>("libusb_close", lib),
                Control = Fn<ControlFn>("libusb_control_transfer", lib),
                ErrorName = Fn<ErrorNameFn>("libusb_error_name", lib),
            };
            return api;
        }
    }

    /// <summary>
    /// GetExport throws when a symbol is absent, so Load fails as a whole instead of caching a
    /// partly bound Api.
    /// </summary>
    private static T Fn<T>(string name, IntPtr lib) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, name));

    /// <summary>
    /// Falls back to the numeric code when libusb returns no name or the call itself throws.
    /// </summary>
    private static string ErrorName(Api a, int code)
    {
        try { return Marshal.PtrToStringUTF8(a.ErrorName(code)) ?? code.ToString(); }
        catch { return code.ToString(); }
    }

    public string Description { get; }
    /// <summary>
    /// Counts every failed transfer since construction and is never reset, even after the link
    /// recovers.
    /// </summary>
    public int Errors { get; private set; }

    private readonly Api lu;
    /// <summary>
    /// usb is replaced by Reopen on the worker thread; ctx lives as long as the object.
    /// </summary>
    private IntPtr ctx, usb;
    private readonly object gate = new();
    private readonly AutoResetEvent wake = new(false);
    /// <summary>
    /// pending is written by SendDmx under gate, while sending belongs to the worker as its
    /// snapshot of pending, so a transfer never reads a buffer being rewritten.
    /// </summary>
    private readonly byte[] pending = new byte[512], sending = new byte[512];
    private readonly int vid, pid;
    private readonly Thread worker;
    /// <summary>
    /// dirty is set by SendDmx and also by the worker after a failed transfer, so the next pass
    /// retries.
    /// </summary>
    private volatile bool dirty, stop;
    private long lastTraceMs;
    private int lastError;
    /// <summary>
    /// Time of the last SendDmx call; keep-alive and full refresh run only within FeedTimeoutMs of
    /// it.
    /// </summary>
    private long lastFeedMs;
    private const int FeedTimeoutMs = 500;
    private const int KeepAliveMs = 100;
    private const int FullRefreshMs = 1000;

    /// <param name="ids">« 16c0:05dc » ou, vide, l'uDMX par défaut.</param>
    public UdmxOutput(string? ids = null)
    {
        vid = DefaultVid;
        pid = DefaultPid;
        if (!string.IsNullOrWhiteSpace(ids))
        {
            // Accepts one to four hex digits per ID, an optional 0x prefix, and ':' or '/' with
            // optional spaces. For example, "0x16C0 / 5dc" gives vid 0x16C0 and pid 0x05DC.
            Match m = Regex.Match(ids.Trim(), "^(?:0x)?([0-9a-fA-F]{1,4})\\s*[:/]\\s*(?:0x)?([0-9a-fA-F]{1,4})$");
            if (!m.Success) throw new ArgumentException(Loc.T("identifiants USB attendus sous la forme VID:PID (hex), reçu « {0} »", ids));
            vid = Convert.ToInt32(m.Groups[1].Value, 16);
            pid = Convert.ToInt32(m.Groups[2].Value, 16);
        }
        lu = Load();
        int rc = lu.Init(out ctx);
        if (rc != 0) throw new InvalidOperationException(Loc.T("libusb : initialisation impossible ({0})", ErrorName(lu, rc)));
        // A null handle means no device with this VID and PID could be opened.
        usb = lu.Open(ctx, (ushort)vid, (ushort)pid);
        if (usb == IntPtr.Zero)
        {
            // Releases the context before throwing, since no Dispose runs for a failed
            // constructor.
            lu.Exit(ctx);
            throw new InvalidOperationException(Loc.T("uDMX {0:X4}:{1:X4} non branché (ou déjà ouvert par un autre logiciel)", vid, pid)
                + (IsLinux ? " " + Loc.T("(Linux : accès USB refusé sans la règle udev installée par le paquet .deb)") : ""));
        }
        Description = $"uDMX {vid:X4}:{pid:X4}";
        // Started only after the handle is valid, so Loop never works on a null usb.
        worker = new Thread(Loop) { IsBackground = true, Name = "uDMX" };
        worker.Start();
    }

    /// <summary>L'uDMX n'a qu'un univers.</summary>
    public void SendDmx(int universe, byte[] data, int length = 512)
    {
        // Frames for any other universe are dropped without notice.
        if (universe != 0) return;
        lock (gate)
        {
            // Copies from index 0, at most 512 bytes; a shorter frame leaves the tail of pending
            // as earlier frames set it.
            Array.Copy(data, pending, Math.Min(length, 512));
            dirty = true;
        }
        lastFeedMs = Environment.TickCount64;
        // Lets the worker pick up the frame at once instead of waiting out its 50 ms poll.
        wake.Set();
    }

    private void Loop()
    {
        byte[] last = new byte[512];
        // false until a transfer succeeds, so the first send, and the first after a reopen, always
        // covers all 512 channels.
        bool first = false;
        int fails = 0;
        // One past the highest channel ever seen non-zero. The downward scan stops at it, so it
        // only grows, and timed sends keep covering channels that have since returned to zero.
        int sentUpTo = 0;
        byte[] chunk = new byte[512];
        var sw = Stopwatch.StartNew();
        long lastSlowMs = 0, lastFullMs = 0;
        while (!stop)
        {
            // The 50 ms timeout lets the timers be checked even when no new frame arrives.
            wake.WaitOne(50);
            if (stop) break;
            long now = sw.ElapsedMilliseconds;
            // Entretien et rafraîchissement complet seulement tant que des images arrivent.
            bool feeding = Environment.TickCount64 - Interlocked.Read(ref lastFeedMs) < FeedTimeoutMs;
            // Both timers require first, so nothing periodic is sent before an initial full frame
            // has gone through.
            bool keepAlive = feeding && first && now - lastSlowMs >= KeepAliveMs;
            bool refresh = feeding && first && now - lastFullMs >= FullRefreshMs;
            if (dirty || keepAlive || refresh)
            {
                lock (gate)
                {
                    // Taken on timer-only passes too, so a keep-alive also carries any frame that
                    // arrived meanwhile.
                    Array.Copy(pending, sending, 512);
                    dirty = false;
                }
                // La zone utilisée s'étend jusqu'au dernier canal non nul rencontré.
                for (int s = 511; s >= sentUpTo; s--)
                    if (sending[s] != 0)
                    {
                        sentUpTo = s + 1;
                        break;
                    }
                // This whole-universe default is used as is only while first is false.
                int from = 0, to = 512 - 1;
                if (first)
                {
                    from = -1;
                    for (int i = 0; i < 512; i++)
                        if (sending[i] != last[i])
                        {
                            if (from < 0) from = i;
                            to = i;
                        }
                    // When nothing differs, from is -1 and to keeps its initial 511, so a timed
                    // send then covers the whole universe. When nothing differs on a pass woken
                    // only by dirty, nothing is sent.
                    if (keepAlive || refresh)
                    {
                        // Example: with one difference at index 3 and sentUpTo 10, to becomes
                        // max(9, 3) = 9, so channels 0 to 9 are sent, ten bytes.
                        from = 0;
                        to = Math.Max(Math.Max(sentUpTo, 1) - 1, to < 0 ? 0 : to);
                        // Jamais l'intervalle inversé.
                        if (from > to) to = from;
                    }
                    else if (from < 0) continue;
                }
                int span = to - from + 1;
                Array.Copy(sending, from, chunk, 0, span);
                var t = Stopwatch.StartNew();
                // The byte count goes in the value field and the zero-based start channel in the
                // index field, with a 100 ms timeout. Only a return equal to span counts as
                // success; a short write counts as a failure.
                int rc = lu.Control(usb, 0x40, 2, (ushort)span, (ushort)from, chunk, (ushort)span, 100);
                if (rc == span)
                {
                    long ms = Environment.TickCount64;
                    // Logged at most every 500 ms, with channels shown one-based.
                    if (ms - lastTraceMs >= 500)
                    {
                        lastTraceMs = ms;
                        AppLog.Debug("dmx", Loc.T("{0} : canaux {1}–{2} ({3} o) en {4:0.0} ms", Description, from + 1, to + 1, span, t.Elapsed.TotalMilliseconds));
                    }
                    // last is updated only for the range the device accepted, so anything not sent
                    // is diffed again on the next pass.
                    Array.Copy(sending, from, last, from, span);
                    // Toute la zone utilisée est partie : le rafraîchissement complet est fait.
                    if (!first || span == 512 || ((from == 0 && to >= Math.Max(sentUpTo, 1) - 1) && refresh))
                        lastFullMs = sw.ElapsedMilliseconds;
                    first = true;
                    // Any successful send, even one driven only by a changed frame, restarts the
                    // keep-alive interval.
                    lastSlowMs = sw.ElapsedMilliseconds;
                    // The recovery message appears only when the 20-failure warning was logged
                    // before it.
                    if (fails >= 20) AppLog.Info("dmx", Loc.T("{0} : transfert USB rétabli", Description));
                    fails = 0;
                }
                else
                {
                    // Après 40 échecs, puis tous les 20, on tente de rouvrir l'interface (câble débranché puis rebranché).
                    Errors++;
                    fails++;
                    lastError = rc;
                    if (fails == 20)
                        AppLog.Warn("dmx", Loc.T("{0} : transfert USB refusé 20 fois de suite ({1}) — interface débranchée ?", Description, ErrorName(lu, lastError)));
                    // Forces a new pass even with no new frame; last is untouched, so the failed
                    // range shows up in the diff again.
                    dirty = true;
                    // Retries every 4 ms for the first 19 failures, then every 250 ms.
                    Thread.Sleep(fails < 20 ? 4 : 250);
                    // Reopens are tried at 40, 60, 80 failures and so on, and are skipped once
                    // stop is set.
                    if (fails >= 40 && fails % 20 == 0 && !stop && Reopen())
                    {
                        AppLog.Info("dmx", Loc.T("{0} : interface rouverte", Description));
                        // Clearing first and last makes the next send a full 512-channel frame on
                        // the new handle.
                        first = false;
                        Array.Clear(last);
                    }
                }
            }
        }
    }

    private bool Reopen()
    {
        try
        {
            // Opens the new handle before closing the old one. If that open fails, usb still holds
            // the previous handle and the loop keeps retrying on it.
            IntPtr h = lu.Open(ctx, (ushort)vid, (ushort)pid);
            if (h == IntPtr.Zero) return false;
            lu.Close(usb);
            usb = h;
            return true;
        }
        catch (Exception) { return false; }
    }

    public void Dispose()
    {
        stop = true;
        // Wakes the worker so it sees stop without waiting out its poll.
        wake.Set();
        // The handle and context are released only after the worker has exited, so no transfer is
        // running on them. If the join times out they stay open.
        if (!worker.Join(FullRefreshMs)) return;
        lu.Close(usb);
        lu.Exit(ctx);
        wake.Dispose();
    }

    public static string LibraryState()
    {
        // Load throws when libusb cannot be found or bound, so the returned text only ever reports
        // success.
        Load();
        return "libusb-1.0 chargée";
    }

    public static string Probe()
    {
        try
        {
            Api a = Load();
            // Uses its own short-lived context, independent of any open output, and checks only
            // the default IDs.
            if (a.Init(out IntPtr c) != 0) return Loc.T("libusb : initialisation impossible ({0})", "init");
            IntPtr h = a.Open(c, DefaultVid, DefaultPid);
            if (h != IntPtr.Zero) a.Close(h);
            a.Exit(c);
            return h != IntPtr.Zero ? Loc.T("uDMX détecté") : Loc.T("uDMX non détecté");
        }
        catch (Exception e) { return "uDMX : " + e.Message; }
    }
}
