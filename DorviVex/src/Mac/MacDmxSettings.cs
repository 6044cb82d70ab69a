/*
 * Loads and saves DMX tool settings as indented camel-case JSON in a per-user file. On macOS the
 * file sits under Library/Application Support/DorviVex, and elsewhere under the application-data
 * folder. Properties missing from the file keep their initialiser defaults.
 */
using System.Text.Json;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Réglages des outils DMX, persistés dans dmx-tools.json.
/// </summary>
public sealed class MacDmxSettings
{
    public string? VisualizerBind { get; set; }

    public bool VisualizerArtNet { get; set; } = true;

    public bool VisualizerSacn { get; set; } = true;

    public string? PlayerAddress { get; set; }
    public bool PlayerPlayAfterSend { get; set; } = true;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private static string PathOf => OperatingSystem.IsMacOS()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Application Support", "DorviVex", "dmx-tools.json")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DorviVex", "dmx-tools.json");

    public static MacDmxSettings Load()
    {
        try
        {
            // A missing or unreadable file, invalid JSON or a literal null all yield a default
            // instance; no error is thrown.
            return JsonSerializer.Deserialize<MacDmxSettings>(File.ReadAllText(PathOf), Json)
                   ?? new MacDmxSettings();
        }
        catch { return new MacDmxSettings(); }
    }

    public void Save()
    {
        try
        {
            // The folder is created first so that the first save works; failures are only logged.
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!);
            File.WriteAllText(PathOf, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex)
        {
            AppLog.Warn("réglages", ex.Message);
        }
    }
}
