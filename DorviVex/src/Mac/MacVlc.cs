/*
 * Loads the native libVLC once per process, before LibVLCSharp is used. On macOS it loads from the
 * per-architecture folder shipped beside the app, on Linux through an import resolver bound to a
 * system library, and elsewhere through the default lookup. Init is serialised by a lock and a
 * flag that is set before any attempt, so a failed load is never retried. LibDir records the
 * folder or Linux library name that was used, and Error keeps the message to show.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Platform;
using DorviVex.Core;
using LibVLCSharp.Shared;

namespace DorviVex.Mac;

/// <summary>chargement de libVLC : sur macOS depuis les bundles libvlc/&lt;rid&gt;/lib livrés avec
/// l'application, sous Linux depuis la bibliothèque système, ailleurs par la résolution par défaut.
/// En cas d'échec, le message est gardé dans <see cref="Error"/>.</summary>
public static class MacVlc
{
    /// <summary>
    /// Set before the try, so after a throw later Init calls return silently; only the first caller
    /// sees the exception.
    /// </summary>
    static bool done;
    static readonly object gate = new();
    /// <summary>
    /// Handle of the loaded Linux library; zero means no candidate loaded, which the catch uses to
    /// pick the install hint.
    /// </summary>
    static nint linuxLib;

    public static string? LibDir { get; private set; }

    /// <summary>le message affiché avec la bannière « Installer VLC » (null = rien à installer).</summary>
    public static string? Error { get; private set; }

    /// <summary>RV32 / BGRA : le format des images vidéo rendues.</summary>
    public static readonly byte[] FrameChroma = [(byte)'R', (byte)'V', (byte)'3', (byte)'2'];
    public static readonly PixelFormat FramePixels = PixelFormat.Bgra8888;

    public static void Init()
    {
        lock (gate)
        {
            if (done) return;
            done = true;
            try
            {
                if (OperatingSystem.IsMacOS())
                {
                    // ProcessArchitecture is the process's own, so an x64 process on Apple silicon
                    // gets osx-x64.
                    var rid = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
                    var libDir = Path.Combine(AppContext.BaseDirectory, "libvlc", rid, "lib");
                    // bundle de l'architecture absent : retomber sur le premier bundle présent.
                    if (!File.Exists(Path.Combine(libDir, "libvlc.dylib")))
                        libDir = new[] { "osx-arm64", "osx-x64" }.Select(r => Path.Combine(AppContext.BaseDirectory, "libvlc", r, "lib"))
                            .FirstOrDefault(d => File.Exists(Path.Combine(d, "libvlc.dylib"))) ?? libDir;
                    LibDir = libDir;
                    // Plugins du bundle (vlc/plugins), sauf si VLC_PLUGIN_PATH est déjà défini.
                    var plugins = Path.Combine(libDir, "vlc", "plugins");
                    // An existing VLC_PLUGIN_PATH from the environment wins over the bundled
                    // folder.
                    if (Directory.Exists(plugins) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VLC_PLUGIN_PATH")))
                        Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", plugins);
                    // If no bundle had libvlc.dylib, libDir is still the architecture path and the
                    // load fails into the catch.
                    LibVLCSharp.Shared.Core.Initialize(libDir);
                }
                else if (HostOs.IsLinux)
                {
                    // The resolver must be in place before Core.Initialize triggers the first
                    // libvlc import.
                    LinuxResolver();
                    LibVLCSharp.Shared.Core.Initialize();
                }
                else LibVLCSharp.Shared.Core.Initialize();   // résolution par défaut de LibVLCSharp
            }
            catch (Exception ex)
            {
                // Only Linux with no library loaded gets the install hint; every other failure
                // shows the raw exception message.
                Error = HostOs.IsLinux && linuxLib == 0
                    ? Loc.T("VLC introuvable : installez-le pour le son et la vidéo des shows (sudo apt install vlc)")
                    : ex.Message;
                AppLog.Error("vidéo", "libVLC : " + ex.Message + (LibDir != null ? $" ({LibDir})" : ""));
                // Rethrown so the caller also sees the failure once Error and the log are set.
                throw;
            }
        }
    }

    /// <summary>Linux : charge libvlc.so.5, sinon libvlc.so, et y redirige les imports libvlc
    /// de LibVLCSharp.</summary>
    static void LinuxResolver()
    {
        // The versioned name is tried first; here LibDir holds a library name rather than a
        // folder.
        foreach (var n in new[] { "libvlc.so.5", "libvlc.so" })
            if (NativeLibrary.TryLoad(n, out linuxLib)) { LibDir = n; break; }
        if (linuxLib == 0) throw new DllNotFoundException("libvlc.so.5");
        // Imports whose name starts with libvlc but is not libvlccore go to the loaded handle;
        // returning 0 leaves the rest to default resolution.
        try { NativeLibrary.SetDllImportResolver(typeof(LibVLC).Assembly,
            (name, _, _) => name.StartsWith("libvlc", StringComparison.Ordinal) && !name.Contains("core") ? linuxLib : 0); }
        catch (InvalidOperationException) { }   // résolveur déjà posé
    }
}
