/*
 * Holds per-machine platform preferences and stores them as indented camelCase JSON in
 * platform.json. Load returns defaults when the file is missing, unreadable or null. Save creates
 * the folder, writes the whole object and logs any failure instead of throwing. Property
 * initializers supply defaults for keys absent from the file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Préférences plateforme — Bridge, MIDI, timecode, voix — persistées dans platform.json
/// une fois choisies.
/// </summary>
public sealed class MacPlatformSettings
{
    /// <summary>
    /// Reading ignores the case of key names, so older files with other casing still load;
    /// camelCase only shapes what Save writes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Load and Save both read this, so they always target the same location for the running OS.
    /// </summary>
    private static string PathOf => OperatingSystem.IsMacOS()
        ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Application Support", "DorviVex", "platform.json")
        // Hors macOS : repli sur le dossier ApplicationData.
        : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DorviVex", "platform.json");

    public string S2lDevice { get; set; }
    public string S2lGroup { get; set; }
    public string S2lMode { get; set; } = "beat";
    public double S2lDepth { get; set; } = 0.8;
    public double S2lSensitivity { get; set; } = 1.4;

    public int S2lAutoGoBeats { get; set; }

    public string TcDevice { get; set; }
    public int TcChannel { get; set; }

    public string SpeechMic { get; set; }

    public List<string> MidiInputs { get; set; } = new();
    public List<MidiMapping> MidiMappings { get; set; } = new();

    public string TcSource { get; set; } = "ltc";

    /// <summary>
    /// Ce que fait le système quand un timecode externe s'arrête ; une valeur absente
    /// retombe sur « pause ».
    /// </summary>
    public string TcStopBehaviour { get; set; } = "pause";

    public static MacPlatformSettings Load()
    {
        // Any exception, such as a missing file or malformed JSON, yields a fresh default
        // instance, and a literal JSON null does too.
        try { return JsonSerializer.Deserialize<MacPlatformSettings>(File.ReadAllText(PathOf), Json) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        try
        {
            // Creates the folder for the first save, when it may not exist yet.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathOf)!);
            File.WriteAllText(PathOf, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) { AppLog.Warn("réglages", ex.Message); }
    }
}
