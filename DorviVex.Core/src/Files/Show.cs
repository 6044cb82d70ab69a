using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace DorviVex.Core.Files;

/// <summary>
/// The show: an ordered list of steps, each a GO, each carrying its own
/// tracks. Unknown keys survive a save (Extra).
/// </summary>
public sealed class Show
{
    public int SchemaVersion { get; set; } = 1;
    public string Name { get; set; } = "";
    public string Venue { get; set; } = "";
    public List<ShowStep> Steps { get; set; } = new();
    /// <summary>The play script drawn on the prompter output.</summary>
    public PrompterScript? Prompter { get; set; }
    /// <summary>Show-level speech language; null when not set.</summary>
    public string? SpeechLanguage { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>One step of the show with its tracks and final scene state.</summary>
public sealed class ShowStep
{
    public string Name { get; set; } = "";
    public string Trigger { get; set; } = "go";
    public string? Label { get; set; }
    public string Note { get; set; } = "";
    public List<Track> Tracks { get; set; } = new();
    public SceneState Final { get; set; } = new();
    public double? TcStart { get; set; }
    public bool Loop { get; set; }
    public double? LoopMaxSeconds { get; set; }
    public double FadeSeconds { get; set; }
    public string? ExtraCommands { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class Track
{
    public string Name { get; set; } = "";
    public List<TimelineItem> Items { get; set; } = new();
}
