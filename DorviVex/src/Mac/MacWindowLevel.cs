/*
 * Keeps an Avalonia window above everything on macOS by sending Objective-C messages to its
 * NSWindow. Cover finds the native window, then sets the level and collection behaviour,
 * optionally moves the window onto a chosen screen, and brings it to the front. Any exception is
 * logged, and the window keeps whatever state was set before the failure.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>macOS : monte la fenêtre au niveau « screen saver », la rend présente sur tous les
/// Spaces, la place sur l'écran voulu et l'amène au premier plan.
/// Tout défensif : un échec laisse la fenêtre telle qu'Avalonia l'a mise.</summary>
internal static class MacWindowLevel
{
    const long NSScreenSaverWindowLevel = 1000;
    const ulong Behavior = 1UL << 0   // canJoinAllSpaces
                         | 1UL << 4   // stationary (Exposé)
                         | 1UL << 6   // ignoresCycle (⌘`)
                         | 1UL << 8;  // fullScreenAuxiliary

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "sel_registerName")]
    private static extern nint Sel(string name);

    /// <summary>
    /// Each extern binds objc_msgSend with one signature, because the arguments must match the
    /// types the target method expects.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendLong(nint receiver, nint selector, long arg);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendULong(nint receiver, nint selector, ulong arg);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPtr(nint receiver, nint selector);

    /// <summary>setFrame:display: avec le NSRect passé par valeur (4 doubles).</summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendFrame(nint receiver, nint selector, CGRect frame,
        [MarshalAs(UnmanagedType.I1)] bool display);

    [StructLayout(LayoutKind.Sequential)]
    private struct CGRect { public double X, Y, W, H; }

    /// <summary>Pose le niveau et le comportement de la fenêtre ; avec <paramref name="display"/>,
    /// la place aussi sur cet écran (coordonnées Cocoa, origine en bas de l'écran principal).</summary>
    public static void Cover(Window w, Avalonia.Platform.Screen? display = null,
        System.Collections.Generic.IReadOnlyList<Avalonia.Platform.Screen>? all = null)
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            var win = NsWindow(w);
            // Without a native window nothing is changed.
            if (win == 0) return;
            SendLong(win, Sel("setLevel:"), NSScreenSaverWindowLevel);
            SendULong(win, Sel("setCollectionBehavior:"), Behavior);
            if (display is not null)
            {
                var nsScreen = (all?.FirstOrDefault(s => s.IsPrimary)) ?? display;   // écran principal : référence des coordonnées Cocoa
                // Bounds are in pixels, and dividing by scaling gives points; zero or negative
                // scaling counts as 1 so there is never a division by zero.
                var k = display.Scaling > 0 ? display.Scaling : 1;
                var p = nsScreen.Scaling > 0 ? nsScreen.Scaling : 1;
                // Cocoa's Y grows upward from the primary screen's bottom. Example: primary 2160
                // px tall at scale 2 gives 1080 pt; a display at Y 2160, 1080 px tall at scale 1,
                // gets Y = 1080 − (2160 + 1080) = −2160.
                SendFrame(win, Sel("setFrame:display:"),
                    new CGRect { X = display.Bounds.X / k, Y = nsScreen.Bounds.Height / p - (display.Bounds.Y / k + display.Bounds.Height / k),
                        W = display.Bounds.Width / k, H = display.Bounds.Height / k },
                    true);
            }
            // orderFrontRegardless brings the window forward even when the app is not active.
            SendPtr(win, Sel("orderFrontRegardless"));
        }
        catch (Exception ex) { AppLog.Warn("vidéo", "niveau de fenêtre macOS : " + ex.Message); }
    }

    /// <summary>Le pointeur natif Avalonia est le NSView content : la fenêtre est alors son window.</summary>
    private static nint NsWindow(Window w)
    {
        var h = w.TryGetPlatformHandle();
        if (h?.Handle is not nint p || p == 0) return 0;
        // An NSView handle is asked for its window; any other descriptor is taken as the window
        // itself.
        return h.HandleDescriptor == "NSView" ? SendPtr(p, Sel("window")) : p;
    }
}
