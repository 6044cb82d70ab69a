/*
 * Plays one audio file through macOS AVAudioPlayer by sending Objective-C messages directly
 * through libobjc, with no binding library. Open probes AVFoundation once, builds a file URL, then
 * creates and prepares a player and wraps its handle. Play, Pause, Time, SetVolume and SetPan then
 * message that handle, and Dispose stops and releases it. Selector handles are cached in a static
 * dictionary that every instance shares.
 */
using System.Runtime.InteropServices;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>AVAudioPlayer par P/Invoke objc brut (aucune dépendance bindings) —
/// lecteur direct des fichiers audio sous macOS.</summary>
internal sealed class MacAvPlayer : IDisposable
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Msg(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Msg(nint receiver, nint selector, nint a);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Msg(nint receiver, nint selector, nint a, nint b);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool MsgBool(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void MsgFloat(nint receiver, nint selector, float value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void MsgDouble(nint receiver, nint selector, double value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern double MsgGetDouble(nint receiver, nint selector);
    /// <summary>
    /// Selector cache: each name is registered with the runtime only on first use and read from the
    /// dictionary after that.
    /// </summary>
    private static readonly Dictionary<string, nint> sels = new();
    private static nint Sel(string name)
        => sels.TryGetValue(name, out var s) ? s : sels[name] = sel_registerName(name);

    /// <summary>
    /// Tri-state probe result: null until the first Open, then true or false; once false, every
    /// later Open returns null without touching native code.
    /// </summary>
    private static bool? available;

    /// <summary>Null si AVFoundation ou le fichier est indisponibles.</summary>
    public static MacAvPlayer? Open(string path)
    {
        if (!OperatingSystem.IsMacOS() || available == false) return null;
        try
        {
            available ??= NativeLibrary.TryLoad(
                    "/System/Library/Frameworks/AVFoundation.framework/AVFoundation", out _)
                && objc_getClass("AVAudioPlayer") != 0;
            if (!available.Value) return null;
            nint ns = MacNative.CfString(path);
            nint url = Msg(objc_getClass("NSURL"), Sel("fileURLWithPath:"), ns);
            MacNative.CFRelease(ns);
            if (url == 0) return null;
            nint alloc = Msg(objc_getClass("AVAudioPlayer"), Sel("alloc"));
            // The error out-pointer is passed as zero, so a failure shows up only as a zero
            // handle.
            nint player = Msg(alloc, Sel("initWithContentsOfURL:error:"), url, 0);
            if (player == 0) return null;
            MsgBool(player, Sel("prepareToPlay"));
            return new MacAvPlayer(player);
        }
        catch (Exception ex)
        {
            available = false;
            AppLog.Warn("audio", "AVAudioPlayer : " + ex.Message);
            return null;
        }
    }

    private nint player;
    /// <summary>
    /// The start values lie outside the clamped ranges, so the first SetVolume or SetPan call
    /// always reaches the player.
    /// </summary>
    private float volume = -1f, pan = 2f;

    private MacAvPlayer(nint p) => player = p;

    public void Play() { if (player != 0) MsgBool(player, Sel("play")); }
    public void Pause() { if (player != 0) Msg(player, Sel("pause")); }
    public double Time
    {
        get => player != 0 ? MsgGetDouble(player, Sel("currentTime")) : 0;
        set { if (player != 0) MsgDouble(player, Sel("setCurrentTime:"), Math.Max(0, value)); }
    }

    /// <summary>Volume borné à 0..1, envoyé seulement s'il change.</summary>
    public void SetVolume(double v)
    {
        float gain = (float)Math.Clamp(v, 0, 1);
        // The comparison uses the clamped value: after SetVolume(1.4) sends 1, a later
        // SetVolume(1.2) also clamps to 1 and sends nothing.
        if (player == 0 || gain == volume) return;
        volume = gain;
        MsgFloat(player, Sel("setVolume:"), gain);
    }

    /// <summary>Balance L/R bornée à -1..1, envoyée seulement si elle change.</summary>
    public void SetPan(double p)
    {
        float v = (float)Math.Clamp(p, -1, 1);
        if (player == 0 || v == pan) return;
        pan = v;
        MsgFloat(player, Sel("setPan:"), v);
    }

    public void Dispose()
    {
        if (player == 0) return;
        var p = player;
        // The handle is cleared before messaging, so a second Dispose and any later Play, Pause or
        // setter call become no-ops; native exceptions are swallowed.
        player = 0;
        try
        {
            Msg(p, Sel("stop"));
            Msg(p, Sel("release"));
        }
        catch { }
    }
}
