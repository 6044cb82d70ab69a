// Shared types of the .show file format: timeline items and scene states.

using System.Text.Json;
using System.Text.Json.Serialization;
using DorviVex.Core.Render;

namespace DorviVex.Core.Files;

/// <summary>
/// One timed event of the timeline. The <see cref="Type"/> decides which of the
/// optional fields apply:
/// "scene" (timed automatic scene), "pa" (timed preset for the group /
/// for the channels), "audio-stop" / "audio-volume" (timed changes of the
/// running audio tracks).
/// </summary>
public sealed class TimelineItem
{
    /// <summary>Kind of the timed event; "scene" by default.</summary>
    public string Type { get; set; } = "scene";
    public double Start { get; set; }
    /// <summary>Step duration in seconds.</summary>
    public double? Duration { get; set; }
    /// <summary>Dimmer fade-in at the start of the step, in seconds.</summary>
    public double? FadeIn { get; set; }
    /// <summary>Dimmer fade-out at the end of the step, in seconds.</summary>
    public double? FadeOut { get; set; }
    /// <summary>Media track name to launch. Null: nothing launched.</summary>
    public string? Ref { get; set; }
    /// <summary>Optional inline command to execute at this timed cue.</summary>
    public string? Command { get; set; }
    public SceneState? Scene { get; set; }
    /// <summary>Media volume (0..1) of the left channel.</summary>
    public double? VolumeLeft { get; set; }
    /// <summary>Media volume (0..1) of the right channel.</summary>
    public double? VolumeRight { get; set; }
    public bool MasterFade { get; set; }
    public bool Hold { get; set; }
    /// <summary>Names of the tracks this step stops.</summary>
    public List<string>? StopTracks { get; set; }
    /// <summary>Media song position, in seconds.</summary>
    public double? MediaOffset { get; set; }
    public string? Preload { get; set; }
    /// <summary>Name of the area this step applies to. null = automatic.</summary>
    public string? Screen { get; set; }
    public DynFx? Fx { get; set; }
    public DorviVex.Core.Render.PixelMap? Pix { get; set; }
    /// <summary>Monitor names targeted by this step.</summary>
    public List<string>? Monitors { get; set; }
    /// <summary>Day filter for this cue. null/empty: always eligible.</summary>
    public string? Days { get; set; }
    /// <summary>Name of the parameter a "param-fx" step sets.</summary>
    public string? Param { get; set; }
    /// <summary>
    /// Target numeric <see cref="Param"/> value.
    /// </summary>
    public double? Value { get; set; }
    public string? KeyPhrase { get; set; }
    public string? Mask { get; set; }
    public bool Pa { get; set; }
    [JsonIgnore]
    public bool IsAudioEvent => Type.Equals("audio-stop", StringComparison.OrdinalIgnoreCase)
        || Type.Equals("audio-volume", StringComparison.OrdinalIgnoreCase);

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>
/// A scene state: the groups of fixtures with their levels, plus optional module commands.
/// </summary>
public sealed class SceneState
{
    public List<GroupState> Groups { get; set; } = [];
    /// <summary>Module commands carried with the scene.</summary>
    public List<ModuleState>? Modules { get; set; }
    /// <summary>Unknown SceneState fields written by a newer build are kept here.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>A SceneState group: dimmer, RGB, optional raw channels (spot/beam/prism...), optional
/// pan/tilt and optional palette references.</summary>
public sealed class GroupState
{
    public string Group { get; set; } = "";
    public double? Dimmer { get; set; }
    public int[]? Rgb { get; set; }
    public double? Pan { get; set; }
    public double? Tilt { get; set; }
    /// <summary>Optional non-RGB light channels (spot/beam/prism...), full 8-bit values.</summary>
    public Dictionary<string, int>? Channels { get; set; }
    public string? ColorPalette { get; set; }
    public string? PositionPalette { get; set; }
    public string? BeamPalette { get; set; }
    /// <summary>Fields written by a newer build but unknown to this one.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// The group state reproducing a captured current state: dimmer defaults to 1, RGB to white,
    /// pan/tilt and channels are copied; with no channels, a position selection gets an open shutter.
    /// The palettes are dropped unless <paramref name="keepPaletteRefs"/>.
    /// </summary>
    public static GroupState CaptureForBlock(GroupState? src, string group, bool hasPosition, bool keepPaletteRefs)
    {
        var c = new GroupState
        {
            Group = group,
            Dimmer = src?.Dimmer ?? 1,
            Rgb = src is { Rgb.Length: 3 } ? (int[])src.Rgb.Clone() : new[] { 255, 255, 255 },
            Pan = src?.Pan,
            Tilt = src?.Tilt
        };
        if (src?.Channels is { Count: > 0 } ch) c.Channels = new Dictionary<string, int>(ch);
        else if (hasPosition) c.Channels = new Dictionary<string, int> { ["Shutter"] = 255 };
        if (keepPaletteRefs && src is not null)
        {
            c.ColorPalette = src.ColorPalette;
            c.PositionPalette = src.PositionPalette;
            c.BeamPalette = src.BeamPalette;
        }
        return c;
    }
}
/// <summary>A module command kept in a scene state.</summary>
public sealed class ModuleState
{
    public string Module { get; set; } = "";
    public string Command { get; set; } = "";
}
