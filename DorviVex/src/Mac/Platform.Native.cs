/*
 * Runs diagnostic checks for the native tools the app needs and also keeps a small frame counter.
 * Run chooses one branch by operating system. It passes each check to the caller's check delegate
 * as a label and an unevaluated function, so when the check runs and how failures are caught is up
 * to the caller. A check reports success by returning text and failure by throwing with a message.
 * SimStats keeps its counters between Add and Take calls.
 */
using System.Runtime.InteropServices;

namespace DorviVex.Mac;

/// <summary>
/// Compteur du cadre de simulation : Take rend ensemble le nombre de cadres, le pire temps (ms)
/// et le nombre de faisceaux, puis remet le compteur et le maximum à zéro.
/// </summary>
public sealed class SimStats
{
    /// <summary>
    /// These hold the frame count and peak time since the last Take, while beams holds only the
    /// latest count.
    /// </summary>
    private int frames;
    private int beams;
    private double maxMs;
    public void Add(double ms, int beamCount)
    {
        frames++;
        maxMs = Math.Max(maxMs, ms);
        // The beam count is overwritten, not summed: Add(5, 10) then Add(12, 8) leaves beams at 8.
        beams = beamCount;
    }
    /// <summary>
    /// After Add(5, 10) and Add(12, 8), Take returns (2, 12, 8). A following Take with no Add
    /// returns (0, 0, 8), because beams is never reset.
    /// </summary>
    public (int Frames, double MaxMs, int Beams) Take()
    {
        var result = (frames, maxMs, beams);
        frames = 0;
        maxMs = 0;
        return result;
    }
}

/// <summary>
/// Autocontrôle de la plateforme : dit tout de suite si l'installation a les bibliothèques
/// et outils natifs (MIDI, audio, voix, DMX USB) selon le système.
/// </summary>
public static class PlatformSelfTest
{
    public static void Run(Action<string, Func<string>> check)
    {
        if (OperatingSystem.IsAndroid())
        {
            // When the detector is null, the Android branch falls through to the later checks.
            // When it is present, USB DMX is the only check reported.
            var usb = UsbDmxHost.Detected;
            if (usb != null)
            {
                check("USB DMX (hôte USB Android)", () =>
                {
                    var names = usb();
                    return names.Count == 0 ? "aucune interface branchée" : string.Join(" ; ", names);
                });
                return;
            }
        }

        if (HostOs.IsLinux)
        {
            RunLinux(check);
            return;
        }

        // Any system that is not the handled Android case, Linux or macOS gets a single
        // placeholder entry instead of real checks.
        if (!OperatingSystem.IsMacOS())
        {
            check("MIDI, audio, voix, uDMX", () => "pas un Mac (ignoré)");
            return;
        }

        check("CoreMIDI", () =>
        {
            var ins = MacMidi.Inputs();
            var outs = MacMidi.Outputs();
            return $"{ins.Count} entrée(s) [{string.Join(", ", ins)}], {outs.Count} sortie(s)";
        });
        check("Entrées audio (CoreAudio)", () =>
        {
            var devs = MacAudioCapture.Devices();
            var loop = MacAudioCapture.VirtualLoopback();
            return (devs.Count == 0 ? "aucune" : string.Join(", ", devs.Select(d => d.Name)))
                   + (loop != null ? " — boucle : " + loop.Value.Name : " — pas de BlackHole (« ce que joue ce Mac » indisponible)");
        });
        // A null result from Permission is reported as not refused.
        check("Accès au micro", () => MacAudioCapture.Permission() ?? "non refusé (macOS le demandera à la première écoute)");
        check("Reconnaissance vocale (libvosk)", () =>
        {
            var lib = Path.Combine(AppContext.BaseDirectory, "libvosk.dylib");
            if (!File.Exists(lib))
                throw new Exception("libvosk.dylib absent du paquet");
            // The library is loaded only to prove that it loads, and its handle is freed at once.
            // A missing French model still returns normally, with "ABSENT" in the text.
            if (!NativeLibrary.TryLoad(lib, out var h))
                throw new Exception("libvosk.dylib ne se charge pas (signature ?)");
            NativeLibrary.Free(h);
            var model = DorviVex.Core.SpeechModels.Find("fr");
            return "chargée — modèle français " + (model != null ? Path.GetFileName(model) : "ABSENT");
        });
        // This is passed as a method group, so the caller evaluates it like the other checks.
        check("uDMX (libusb)", DorviVex.Core.UdmxOutput.LibraryState);
    }

    /// <summary>
    /// Diagnostic côté Linux : MIDI, PulseAudio, VLC, ffmpeg, vosk, et la règle udev pour l'USB.
    /// </summary>
    private static void RunLinux(Action<string, Func<string>> check)
    {
        check("MIDI (séquenceur ALSA)", () =>
        {
            var ins = MacMidi.Inputs();
            var outs = MacMidi.Outputs();
            return $"{ins.Count} entrée(s) [{string.Join(", ", ins)}], {outs.Count} sortie(s)";
        });
        check("Son du système (PulseAudio / PipeWire)", () =>
        {
            // Loading by bare file name leaves the search to the system loader, and a failure
            // throws with the package hint.
            if (!NativeLibrary.TryLoad("libpulse-simple.so.0", out var h))
                throw new Exception("libpulse-simple.so.0 absente (paquet libpulse0)");
            NativeLibrary.Free(h);
            var devs = MacAudioCapture.Devices();
            return "chargé — entrées : " + (devs.Count == 0 ? "aucune listée (pactl absent ou pas de serveur son)"
                : string.Join(", ", devs.Select(d => d.Name)));
        });
        check("Lecteur son et vidéo (VLC)", () =>
        {
            if (!NativeLibrary.TryLoad("libvlc.so.5", out var h))
                throw new Exception("libvlc.so.5 absente : sudo apt install vlc");
            NativeLibrary.Free(h);
            return "libvlc.so.5 chargée";
        });
        // Only two fixed paths are checked, not PATH, so an ffmpeg installed anywhere else reports
        // as absent.
        check("Décodage des sons (ffmpeg)", () =>
            File.Exists("/usr/bin/ffmpeg") || File.Exists("/usr/local/bin/ffmpeg") ? "ffmpeg présent"
            : "ffmpeg absent : seuls les .wav sont analysés (sudo apt install ffmpeg)");
        check("Reconnaissance vocale (libvosk)", () =>
        {
            // The error names the process architecture because a missing file here means no build
            // was bundled for that architecture.
            var lib = Path.Combine(AppContext.BaseDirectory, "libvosk.so");
            if (!File.Exists(lib))
                throw new Exception("libvosk.so absente du paquet ("
                                    + RuntimeInformation.ProcessArchitecture + " : pas de libvosk pour cette architecture)");
            if (!NativeLibrary.TryLoad(lib, out var h))
                throw new Exception("libvosk.so ne se charge pas");
            NativeLibrary.Free(h);
            var model = DorviVex.Core.SpeechModels.Find("fr");
            return "chargée — modèle français " + (model != null ? Path.GetFileName(model) : "ABSENT");
        });
        check("uDMX (libusb)", DorviVex.Core.UdmxOutput.LibraryState);
        // Finding the rule in any one of the three locations is enough for it to count as
        // installed.
        check("Accès USB DMX (règle udev)", () =>
            File.Exists("/etc/udev/rules.d/60-dorvivex.rules")
            || File.Exists("/usr/lib/udev/rules.d/60-dorvivex.rules")
            || File.Exists("/lib/udev/rules.d/60-dorvivex.rules")
                ? "règle installée" : "pas de règle udev DorviVex (installée par le paquet .deb ; sinon accès USB à donner à la main)");
    }
}
