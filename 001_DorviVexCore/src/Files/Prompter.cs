/*
 * Defines the JSON shape of prompter.json and the records used to build prompter screens.
 * PrompterScript holds the display settings, the lines and optional rehearsal settings. Each
 * serialized class keeps unknown JSON properties in Extra, so reading then writing the document
 * preserves fields this code does not model. PrompterPage and PrompterCue are immutable positional
 * records.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Core.Files;

/// Prompter document (#25 & #81): prompter.json inside the project archive, read by the prompter app.
public sealed class PrompterScript {
    public string Title { get; set; } = "";
    public string Zone { get; set; } = "";
    public int MaxChars { get; set; } = 160;
    public bool ShowNames { get; set; } = true;
    public bool FollowScenes { get; set; } = true;
    public bool VoiceFollow { get; set; }
    public bool ShowNext { get; set; }
    public List<PrompterLine> Lines { get; set; } = new();
    public PrompterRehearsal? Rehearsal { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class PrompterLine {
    public string Who { get; set; } = "";
    public string Text { get; set; } = "";
    public string? Scene { get; set; }  // associated scene (#70)
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed record PrompterCue(int Line, string Who, string Text, string Color);

/// <summary>One screen of the prompter (#81).</summary>
public sealed record PrompterPage(int Line, string Who, string Text, string? Scene, string? Color,
    int Part, int Parts, IReadOnlyList<PrompterCue>? Cues = null) {
    /// <summary>Primary target: the last cue of the page, null when there is none.</summary>
    public PrompterCue? Cue => Cues is { Count: > 0 } ? Cues[^1] : null;
}

/// <summary>Prompter rehearsal mode: who reads whom.</summary>
public sealed class PrompterRehearsal {
    public bool On { get; set; }
    public string Role { get; set; } = "";
    public bool ReadAll { get; set; }
    public int ReadBefore { get; set; } = 5;
    /// <summary>
    /// Built with the default comparer, so role keys match case-sensitively.
    /// </summary>
    public Dictionary<string, string> Voices { get; set; } = new(); // role → who reads him
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}
