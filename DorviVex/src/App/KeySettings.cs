/*
 * Holds the shared settings read from dorvivex.settings.json in the data folder: key bindings, DMX
 * output routes, remote control, visualizer, timecode and preference values. Load returns a fresh
 * default instance when the folder is null, the file is absent or reading throws. Key lists are
 * stored as WPF Key names and matched on each key press by parsing every name. The label
 * properties show only the first bound key of each list. EffectiveRoutes builds a sorted route
 * list from either the explicit universe list or the older single Output setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.App;

/// <summary>
/// Réglages partagés dorvivex.settings.json : touches, sortie DMX, pilotage et préférences.
/// </summary>
public sealed class KeySettings
{
    public string GoldWavePath { get; set; }
    /// <summary>
    /// Names are parsed against the WPF Key enum only when a key is pressed, so an entry that does
    /// not parse is ignored rather than rejected.
    /// </summary>
    public List<string> GoKeys { get; set; } = new() { "Space", "Enter" };
    public List<string> PrevKeys { get; set; } = new() { "Back" };
    public List<string> BlackoutKeys { get; set; } = new() { "N" };
    /// <summary>
    /// LegacyRoute checks only for "usb" in any case; every other value, including this default,
    /// yields Art-Net routes.
    /// </summary>
    public string Output { get; set; } = "artnet";
    public string ArtnetIp { get; set; } = "127.0.0.1";
    public string UsbPort { get; set; } = "COM5";
    public List<UniverseRoute> Universes { get; set; } = new();
    public double VolumeLeft { get; set; } = 1.0;
    public double VolumeRight { get; set; } = 1.0;
    public bool VolumeLinked { get; set; } = true;
    public List<string> RecentShows { get; set; } = new();
    public string LastVenue { get; set; }
    public string Language { get; set; } = Loc.FromSystem();
    public bool ConductorMini { get; set; }
    public string SpeechMic { get; set; }
    public bool SimulationOff { get; set; }

    /// <summary>Univers actifs, triés par index. Sans liste réglée, l'ancien réglage unique
    /// fournit une route pour chaque univers patché.</summary>
    public List<UniverseRoute> EffectiveRoutes(int patchedCount)
    {
        // Routes with a negative Index are dropped, so if every configured route is negative the
        // list is empty and the legacy fallback below takes over.
        var routes = Universes.Where(r => r.Index >= 0).Select(r => r.Clone()).ToList();
        // Fallback example: Output "usb" with patchedCount 3 gives universe 0 as usb on UsbPort
        // and universes 1 and 2 as "none". With Art-Net, each universe u goes to ArtnetIp with
        // Remote u. A patchedCount of zero or less leaves the list empty.
        if (routes.Count == 0)
            for (int u = 0; u < patchedCount; u++)
                routes.Add(LegacyRoute(u));
        // Sorting by Index makes the output order independent of the saved order; routes sharing
        // an Index are all kept.
        routes.Sort((a, b) => a.Index.CompareTo(b.Index));
        return routes;
    }

    /// <summary>Route tirée du réglage unique (le seul qui existait avant).</summary>
    private UniverseRoute LegacyRoute(int u) =>
        Output.Equals("usb", StringComparison.OrdinalIgnoreCase)
            ? new UniverseRoute { Index = u, Kind = u == 0 ? "usb" : "none", Address = UsbPort }
            : new UniverseRoute { Index = u, Kind = "artnet", Address = ArtnetIp, Remote = u };

    // Pilotage OSC : écoute entrante + retour.
    public bool OscEnabled { get; set; }
    public int OscPort { get; set; } = 8000;
    public string OscFeedbackHost { get; set; }
    public int OscFeedbackPort { get; set; } = 9000;
    public bool OscLocalOnly { get; set; }

    // Pilotage MIDI : ports d'entrée + correspondances entrée→action.
    public List<string> MidiInputs { get; set; } = new();
    public List<MidiMapping> MidiMappings { get; set; } = new();

    // Télécommande web.
    public bool WebRemoteEnabled { get; set; }
    public int WebRemotePort { get; set; } = 8092;
    public string WebRemotePin { get; set; }
    public string WebRemoteFaders { get; set; }
    public string WebRemoteBind { get; set; }

    public bool CheckUpdates { get; set; } = true;

    // Visionneuse : protocoles écoutés et interface d'écoute.
    public bool VisualizerArtNet { get; set; } = true;
    public bool VisualizerSacn { get; set; } = true;
    public string VisualizerBind { get; set; }

    public string S2lDevice { get; set; }
    public string S2lGroup { get; set; }
    public int S2lAutoGoBeats { get; set; }
    public string S2lMode { get; set; } = "beat";
    public double S2lDepth { get; set; } = 0.8;
    public double S2lSensitivity { get; set; } = 1.4;

    // Conduite : code temporel, entrée audio, comportement à l'arrêt.
    public string TcDevice { get; set; }
    public int TcChannel { get; set; }
    public string TcSource { get; set; } = "ltc";
    public string TcStopBehaviour { get; set; } = "pause";

    public string PlayerAddress { get; set; }
    public string FixtureLibraryUrl { get; set; }

    public bool PlayerPlayAfterSend { get; set; } = true;

    // ---- Aide au premier démarrage ----
    public bool? WelcomeAtStartup { get; set; }
    public List<string> FirstStepsDone { get; set; } = new();

    // ---- Mode d'interface ----
    public string UiMode { get; set; }

    // ---- Statistiques d'usage anonymes : compteurs en attente d'envoi ----
    public bool UsageStats { get; set; } = true;
    public int[] UsagePending { get; set; } = new int[5];

    // ---- Écrans personnalisés ----
    public CustomScreenLayout Custom1 { get; set; }
    public CustomScreenLayout Custom2 { get; set; }
    public string NewsletterUrl { get; set; }
    public string LastUpdateCheck { get; set; }
    public string SupportUrl { get; set; }
    public string VersionUrl { get; set; }
    public string UsageId { get; set; }
    public string UsageIdDate { get; set; }
    public string UsageLastSent { get; set; }
    public string UsageUrl { get; set; }

    // ---- Assistant ----
    public string AssistantKey { get; set; }
    public string AssistantModel { get; set; }

    // ---- Serveur MCP local ----
    public bool McpEnabled { get; set; }
    public int McpPort { get; set; }
    public string McpToken { get; set; }

    /// <summary>
    /// Any exception from the path handling or JsonStore.Load is swallowed, and a new default
    /// instance is returned, as it is for a null dataDir or a missing file.
    /// </summary>
    public static KeySettings Load(string dataDir)
    {
        try
        {
            if (dataDir != null)
            {
                // Lecture seule : un réglage illisible donne les valeurs par défaut sans toucher au fichier.
                string path = Path.Combine(dataDir, "dorvivex.settings.json");
                if (File.Exists(path))
                    return JsonStore.Load<KeySettings>(path);
            }
        }
        catch { }
        return new KeySettings();
    }

    /// <summary>
    /// True when any name parses, ignoring case, to the pressed key; an empty list or unparseable
    /// names give false. Enum.TryParse also accepts numeric strings, so a stored number matches the
    /// key with that value.
    /// </summary>
    private static bool Match(List<string> names, Key key) =>
        names.Any(n => Enum.TryParse(n, ignoreCase: true, out Key k) && k == key);

    public bool IsGo(Key k) => Match(GoKeys, k);
    public bool IsPrev(Key k) => Match(PrevKeys, k);
    public bool IsBlackout(Key k) => Match(BlackoutKeys, k);

    /// <summary>
    /// Empty by default, so IsPrompterNext and IsPrompterPrev return false until keys are
    /// configured.
    /// </summary>
    public List<string> PrompterNextKeys { get; set; } = new();   // ligne suivante
    public List<string> PrompterPrevKeys { get; set; } = new();   // ligne précédente
    public bool IsPrompterNext(Key k) => Match(PrompterNextKeys, k);
    public bool IsPrompterPrev(Key k) => Match(PrompterPrevKeys, k);

    /// <summary>
    /// Only the first bound key is labelled; an empty list yields an empty string.
    /// </summary>
    public string GoLabel => GoKeys.Count > 0 ? Pretty(GoKeys[0]) : "";
    public string PrevLabel => PrevKeys.Count > 0 ? Pretty(PrevKeys[0]) : "";
    public string BlackoutLabel => BlackoutKeys.Count > 0 ? Pretty(BlackoutKeys[0]) : "";

    /// <summary>
    /// Matching is exact and case-sensitive, so a stored "space" is shown as written, while "Enter"
    /// and "Return" both get the same translated label.
    /// </summary>
    private static string Pretty(string k) => k switch
    {
        "Space" => Loc.T("Espace"),
        "Back" => Loc.T("Retour"),
        "Enter" or "Return" => Loc.T("Entrée"),
        _ => k
    };
}
