namespace DorviVex.Core;

/// <summary>A scene: a target level per channel (0-255), grouped into universes (512 ch each).</summary>
public sealed class Step
{
    public required string Name { get; init; }

    public string? Label { get; init; }

    public double FadeSeconds { get; init; }
    /// <summary>If set: advance automatically N seconds after entering the scene.</summary>
    public double? AutoAdvanceSeconds { get; init; }
    public double? LoopSeconds { get; init; }

    public required byte[][] Levels { get; init; }       // [universe][channel]
    public byte[][]? BaseMask { get; init; }
    public Chase? Chase { get; init; }
    public IReadOnlyList<LightBlock> LightBlocks { get; init; } = [];
    public IReadOnlyList<Cue> Cues { get; init; } = [];
    public IReadOnlyList<DmxBlock> DmxBlocks { get; init; } = [];
    public IReadOnlyList<TrajectoryBlock> TrajBlocks { get; init; } = [];
}

/// <summary>Chase along a band of channels.</summary>
public sealed class Chase
{
    public int Universe { get; init; }
    public int FirstChannel { get; init; }
    public int Count { get; init; }
    public double PeriodSeconds { get; init; } = 1;
    public byte Level { get; init; } = 255;
}

public sealed class LightBlock
{
    public double Start { get; init; }
    public double Duration { get; init; }
    public double FadeIn { get; init; }
    public double FadeOut { get; init; }
    public required byte[][] Levels { get; init; }      // [universe][channel]
    public required byte[][] Mask { get; init; }        // [universe][channel]
    /// <summary>If true, the last levels of the block remain at the end of the scene.</summary>
    public bool Hold { get; init; }
    public bool Blackout { get; init; }
    /// <summary>Block this one mixes from, between MixStart and MixEnd.</summary>
    public LightBlock? MixFrom { get; init; }
    public double MixStart { get; init; }
    public double MixEnd { get; init; }
    /// <summary>Block this one mixes into.</summary>
    public LightBlock? MixInto { get; set; }
}

/// <summary>
/// Recorded frames played over the base light between Start and Start + Duration.
/// </summary>
public sealed class TrajectoryBlock
{
    public required byte[][][] Frames { get; init; }
    public required byte[][] Mask { get; init; }
    public double Start { get; init; }
    public double Duration { get; init; }
    public double FadeIn { get; init; }
    public double FadeOut { get; init; }
    public bool Hold { get; init; }
    public const double FrameSeconds = 0.040;
}

public sealed class DmxBlock
{
    public string Path { get; init; } = "";
    public double Start { get; init; }
    public double Duration { get; init; }
}

/// <summary>A timed cue in a scene.</summary>
public sealed class Cue
{
    public double Time { get; init; }
    public CueKind Kind { get; init; }
    public string? MediaName { get; init; }
    public double? MediaDuration { get; init; }
    public double? MediaOffset { get; init; }
    public string? AudioSpec { get; init; }
    public string Module { get; init; } = "";
    public string Payload { get; init; } = "";
    public string Preload { get; init; } = "scene";
    public string? Screen { get; init; }
    public int? Monitor { get; init; }
    public string? Track { get; init; }
    public double? FadeIn { get; init; }
    public double? FadeOut { get; init; }
    public double? VolumeLeft { get; init; }
    public double? VolumeRight { get; init; }
    public bool MasterFade { get; init; }
}
