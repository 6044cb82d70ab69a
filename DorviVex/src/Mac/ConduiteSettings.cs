/*
 * Holds the show-mode (conduite) settings: the keys bound to GO, previous step, blackout and the
 * prompter's next and previous page, and the microphone of the voice-following prompter. They are
 * stored as indented camelCase JSON in conduite.json. Keys are stored as Avalonia key names and
 * matched case-insensitively, so a USB remote's button, captured in RemoteEditorWindow, acts like
 * any keyboard key. Load returns defaults when the file is missing, unreadable or null, and Save
 * logs any failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Input;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Réglages de la conduite (conduite.json) : touches GO, précédent, noir et prompteur (clavier ou
/// télécommande USB), micro du prompteur à la voix.
/// </summary>
public sealed class ConduiteSettings
{
    /// <summary>
    /// Reading ignores the case of key names; camelCase only shapes what Save writes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private static string PathOf => Path.Combine(AccueilSettings.Dir, "conduite.json");

    /// <summary>Micro choisi dans le prompteur : l'hôte le recopie dans les réglages de la plateforme.</summary>
    public static Action<string>? MicChanged;

    public List<string> GoKeys { get; set; } = new() { "Space", "Enter" };
    public List<string> PrevKeys { get; set; } = new() { "Back" };
    public List<string> BlackoutKeys { get; set; } = new() { "N" };
    /// <summary>Écran suivant du prompteur.</summary>
    public List<string> PrompterNextKeys { get; set; } = new();
    /// <summary>Écran précédent du prompteur.</summary>
    public List<string> PrompterPrevKeys { get; set; } = new();
    /// <summary>Micro du prompteur à la voix (partie du nom) ; null = micro par défaut.</summary>
    public string? SpeechMic { get; set; }

    public static ConduiteSettings Load()
    {
        // A missing file, malformed JSON or a literal JSON null all give a default instance.
        try { return JsonSerializer.Deserialize<ConduiteSettings>(File.ReadAllText(PathOf), Json) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AccueilSettings.Dir);
            File.WriteAllText(PathOf, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) { AppLog.Warn("réglages", ex.Message); }
    }

    /// <summary>
    /// Names that are not Avalonia keys never match; "space" and "Space" both match Key.Space.
    /// </summary>
    private static bool Match(List<string> names, Key key) =>
        names.Any(n => Enum.TryParse(n, ignoreCase: true, out Key k) && k == key);

    public bool IsGo(Key k) => Match(GoKeys, k);
    public bool IsPrev(Key k) => Match(PrevKeys, k);
    public bool IsBlackout(Key k) => Match(BlackoutKeys, k);
    public bool IsPrompterNext(Key k) => Match(PrompterNextKeys, k);
    public bool IsPrompterPrev(Key k) => Match(PrompterPrevKeys, k);

    /// <summary>
    /// The labels show the first key of each list; JsonIgnore keeps them out of the file.
    /// </summary>
    [JsonIgnore] public string GoLabel => GoKeys.Count > 0 ? Pretty(GoKeys[0]) : "";
    [JsonIgnore] public string PrevLabel => PrevKeys.Count > 0 ? Pretty(PrevKeys[0]) : "";
    [JsonIgnore] public string BlackoutLabel => BlackoutKeys.Count > 0 ? Pretty(BlackoutKeys[0]) : "";

    private static string Pretty(string k) => k switch
    {
        "Space" => Loc.T("Espace"),
        "Back" => Loc.T("Retour"),
        "Enter" or "Return" => Loc.T("Entrée"),
        _ => k
    };
}
