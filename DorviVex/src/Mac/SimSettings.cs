/*
 * Loads and saves per-user simulation settings as indented camelCase JSON under the user's
 * application-data folder, apart from any project. Load falls back to a default instance on any
 * read or parse failure, and Save logs its failures instead of throwing, so neither call raises to
 * its caller. Property initializers supply the defaults for keys that are absent from the file.
 */
using System;
using System.IO;
using System.Text.Json;
using DorviVex.Core;
namespace DorviVex.Mac;
/// <summary>
/// Réglages de l'outil de simulation (simulation.json), indépendants du projet.
/// Éclairage simulé coupé (<see cref="SimulationOff"/>) +
/// catégories masquées (<see cref="HiddenSimCategories"/>).
/// </summary>
public sealed class SimSettings
{
    /// <summary>
    /// Names are written in camelCase, but reading ignores case, so a file with differently cased
    /// keys still loads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Recomputed on each access: on macOS it points under Library/Application Support in the home
    /// folder, elsewhere under the roaming ApplicationData folder.
    /// </summary>
    private static string PathOf =>
        OperatingSystem.IsMacOS()
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "DorviVex", "simulation.json")
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorviVex", "simulation.json");

    public static SimSettings Load()
    {
        // A missing file, an I/O error or malformed JSON all reach the catch and yield defaults; a
        // file holding JSON null deserializes to null, hence the fallback.
        try { return JsonSerializer.Deserialize<SimSettings>(File.ReadAllText(PathOf), Json) ?? new SimSettings(); }
        catch { return new SimSettings(); }
    }

    public void Save()
    {
        try
        {
            // WriteAllText does not create folders, so the folder must exist before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!);
            File.WriteAllText(PathOf, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) { AppLog.Warn("réglages", ex.Message); }
    }

    /// <summary>Simulation outil allumée/off.</summary>
    public bool SimulationOff { get; set; }
    /// <summary>
    /// Has no initializer, so a fresh instance or a file without this key gives 0.
    /// </summary>
    public int Sim3DQuality { get; set; }
    /// <summary>Lux du plan à intensité 100 (défaut 1000).</summary>
    public double SimExposureLux { get; set; } = 1000;
    /// <summary>Catégories de projecteurs masquées dans la sim.</summary>
    public System.Collections.Generic.List<string> HiddenSimCategories { get; set; } = new();
    /// <summary>
    /// Fond du plan affiché. On peut le couper : plan noir.
    /// </summary>
    public bool ShowPlanBackground { get; set; } = true;
}
