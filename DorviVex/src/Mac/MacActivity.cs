/*
 * Asks macOS, through raw Objective-C runtime calls, to treat the process as running a
 * user-initiated, latency-critical activity so that App Nap leaves it alone. Begin gets the shared
 * process-info object, wraps the reason in an NSString and starts the activity. It then retains
 * the returned object in a static field that nothing releases, so the assertion lasts for the life
 * of the process. Calling Begin again, or off macOS, does nothing.
 */
using System;
using System.Runtime.InteropServices;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Empêche macOS de mettre l'app en sommeil pendant que tourne un spectacle.
/// <para>
/// Une app Mac en retrait (fenêtre masquée, par exemple derrière le plein écran du
/// vidéoprojecteur) se fait geler par l'« App Nap » : l'horloge du spectacle, les
/// minuteurs et la surveillance du son s'arrêtent. On déclare donc une activité tant que
/// l'app est ouverte.
/// </para>
/// </summary>
internal static class MacActivity
{
    const ulong
        UserInitiated = 0x00FFFFFFUL,    // NSActivityUserInitiated
        LatencyCritical = 0xFF00000000UL; // NSActivityLatencyCritical : timers & réveil précis

    static IntPtr token; // activité maintenue (retenue) jusqu'à la fin de l'app

    [DllImport("/usr/lib/libobjc.dylib")] static extern IntPtr objc_getClass(string name);
    [DllImport("/usr/lib/libobjc.dylib")] static extern IntPtr sel_registerName(string name);
    /// <summary>
    /// objc_msgSend has no fixed signature, so each call shape (no argument, one string, or options
    /// plus an object) gets its own import bound to the same entry point.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    static extern IntPtr Send(IntPtr receiver, IntPtr selector);
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    static extern IntPtr SendStr(IntPtr receiver, IntPtr selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string s);
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    static extern IntPtr SendActivity(IntPtr receiver, IntPtr selector, ulong options, IntPtr reason);

    public static void Begin(string reason)
    {
        // token also serves as the "already begun" flag: once an activity is held, later calls
        // return at once.
        if (!OperatingSystem.IsMacOS() || token != IntPtr.Zero) return;
        try
        {
            var info = Send(objc_getClass("NSProcessInfo"), sel_registerName("processInfo"));
            // The reason is marshalled as UTF-8, which matches the stringWithUTF8String:
            // constructor it is passed to.
            var why = SendStr(objc_getClass("NSString"),
                sel_registerName("stringWithUTF8String:"), reason);
            var activity = SendActivity(info,
                sel_registerName("beginActivityWithOptions:reason:"),
                UserInitiated | LatencyCritical, why);
            // L'activité n'est retenue que si l'on retient la référence jusqu'à la fin.
            token = activity != IntPtr.Zero ? Send(activity, sel_registerName("retain")) : IntPtr.Zero;
            AppLog.Info("app", token != IntPtr.Zero
                ? "macOS : App Nap désactivé pour ce lancement"
                : "macOS : App Nap non désactivé (activité refusée)");
        }
        catch (Exception e)
        {
            // Any failure, such as the runtime library or class not being found, is only logged,
            // so the app keeps running without App Nap protection.
            AppLog.Warn("app", "macOS : App Nap non désactivé : " + e.Message);
        }
    }
}
