/*
 * Holds the program's settings as one mutable object, loaded from and saved to a single JSON file
 * in the user's profile. Names are written in camel case and read without regard to case. Load
 * never throws: a missing file gives defaults, and a file that exists but cannot be read or parsed
 * is first copied aside with an extra suffix. Save writes a temporary file and moves it over the
 * real one, and logs a failure instead of throwing. Custom layouts and floating panels are stored
 * as nested objects in the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using DorviVex.Core;

namespace DorviVex.Mac;

/// Settings of the Mac product, kept as JSON in
/// %APPDATA%\DorviVex\mac.json or ~/Library/Application Support/DorviVex/mac.json.
public sealed class MacSettings
{
    public string? LastShow { get; set; }
    public List<string> RecentShows { get; set; } = new();
    public string? Language { get; set; }
    /// Levels of the left and right channel; when unset, Volume applies.
    public double? LevelLeft { get; set; }
    public double? LevelRight { get; set; }

    /// Effective channel volumes, falling back to the shared Volume.
    [System.Text.Json.Serialization.JsonIgnore]
    public double VolumeLeft { get => LevelLeft ?? Volume; set => LevelLeft = value; }
    /// <summary>
    /// JsonIgnore keeps the derived volumes out of the file; only LevelLeft, LevelRight and Volume
    /// are stored. For example, LevelLeft null with Volume 0.8 gives VolumeLeft 0.8, and setting
    /// VolumeLeft writes LevelLeft.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double VolumeRight { get => LevelRight ?? Volume; set => LevelRight = value; }
    public List<UniverseRoute> Routes { get; set; } = new();
    public double Volume { get; set; } = 1;
    public bool VolumeLinked { get; set; } = true;

    /// Anonymous usage statistics; on by default.
    public bool UsageStats { get; set; } = true;
    public string? UsageId { get; set; }
    public string? UsageIdDate { get; set; }
    public string? UsageLastSent { get; set; }
    public int[]? UsagePending { get; set; }

    public bool McpEnabled { get; set; }
    public int McpPort { get; set; }
    public string? McpToken { get; set; }
    public bool OscEnabled { get; set; }
    /// <summary>
    /// These defaults apply whenever a key is absent from the file, because the deserializer keeps
    /// initializer values for properties it does not find.
    /// </summary>
    public int OscPort { get; set; } = 8000;
    public int OscFeedbackPort { get; set; } = 9000;
    public string? OscFeedbackHost { get; set; }
    public bool OscLocalOnly { get; set; }

    public bool WebRemoteEnabled { get; set; }
    public int WebRemotePort { get; set; } = 8092;
    public string? WebRemotePin { get; set; }
    public bool WebRemoteLocalOnly { get; set; }
    public string? WebRemoteFaders { get; set; }

    public List<PanelFloat> Floats { get; set; } = new();
    public bool ExternalVideoPlayer { get; set; } = false;
    public string? ScreenMode { get; set; }

    /// The user's own layout.
    public MacCustomLayout? Custom1 { get; set; }
    /// A second user slot next to Custom1.
    public MacCustomLayout? Custom2 { get; set; }

    private static string PathOf
    {
        get
        {
            // Non-macOS systems use the ApplicationData folder. macOS uses Library/Application
            // Support under the home folder.
            if (!OperatingSystem.IsMacOS())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                    "DorviVex", "mac.json");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "DorviVex", "mac.json");
        }
    }

    /// <summary>
    /// Case-insensitive matching lets files with any casing of a property name load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static MacSettings Load()
    {
        try
        {
            // A file containing a JSON null deserializes to null, which is replaced by defaults.
            return JsonSerializer.Deserialize<MacSettings>(File.ReadAllText(PathOf), Json) ?? new MacSettings();
        }
        catch (Exception ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException)
        {
            // An unreadable file is copied aside so that it is not lost.
            try
            {
                // With overwrite on, only the most recent unreadable file is kept aside. If the
                // copy itself fails, the error is ignored and defaults are still returned.
                File.Copy(PathOf, PathOf + ".illisible", overwrite: true);
                AppLog.Warn("réglages", DorviVex.Core.Loc.T("Réglages illisibles, mis de côté : {0}", PathOf + ".illisible"));
            }
            catch { }
            return new MacSettings();
        }
        catch
        {
            // Reached for a missing file or folder, which returns defaults without making a copy.
            return new MacSettings();
        }
    }

    /// One route per universe; a universe without a stored route gets
    /// the kind "none".
    public List<UniverseRoute> RoutesFor(int universes)
    {
        var list = new List<UniverseRoute>();
        for (var u = 0; u < universes; u++)
        {
            // With duplicate indexes, the first stored route wins. Stored routes whose index is at
            // or beyond universes are left out. For universes 3 with stored routes 0 and 5, the
            // result is the stored route 0 followed by defaults for 1 and 2.
            var found = Routes.FirstOrDefault(r => r.Index == u)?.Clone();
            // The default route points at the same remote number as its local index.
            list.Add(found ?? new UniverseRoute { Index = u, Kind = "none", Address = "", Remote = u });
        }
        return list;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!);
            var tmp = PathOf + ".tmp";
            // Writing to .tmp and then moving it over the target means a failed write leaves the
            // previous mac.json in place.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, PathOf, overwrite: true);
        }
        catch (Exception ex)
        {
            // A failed save is only logged, so callers never see an exception and the settings
            // remain unsaved.
            AppLog.Warn("réglages", ex.Message);
        }
    }
}

/// A user layout: which panels sit in which slots, which are hidden,
/// the divider sizes and the floating panels.
public sealed class MacCustomLayout
{
    /// Slot name → panel tag.
    public Dictionary<string, string> Slots { get; set; } = new();

    /// Panels that are hidden.
    public List<string> Hidden { get; set; } = new();

    /// Divider sizes by key.
    public Dictionary<string, double> Sizes { get; set; } = new();

    /// Panels that float outside the slots.
    public List<PanelFloat> Floats { get; set; } = new();
}

/// A floating panel with its position and size.
public sealed class PanelFloat
{
    public string Panel { get; set; } = "";
    /// <summary>
    /// The position is stored as whole numbers and the size as doubles.
    /// </summary>
    public int X { get; set; }
    public int Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
}
