// DorviVex's venue file format (.venue.json): the room, its patch and its stage devices. The show
// (.show) names a venue and stays portable from one venue to another. Loaded and saved through
// JsonStore (camelCase); unknown keys survive a save (Extra).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Core.Files;

/// <summary>A venue: room, stage, patched fixtures, groups and the devices of the place.</summary>
public sealed class Venue
{
    public string Name { get; set; } = "";
    public int Universes { get; set; } = 1;
    /// <summary>Room size [width, depth, height], metres.</summary>
    public double[] RoomSize { get; set; } = { 12, 18, 6 };
    /// <summary>Stage: left edge (m from the room's left wall), width (0 = to the right wall), depth, height.</summary>
    public double StageX { get; set; }
    public double StageWidth { get; set; }
    public double StageDepth { get; set; } = 4.5;
    public double StageHeight { get; set; } = 0.6;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public int RobotVoiceDelayMs { get; set; }
    /// <summary>Fixture-definition folders, relative to the venue file.</summary>
    public List<string> FixtureLibraries { get; set; } = new();
    public List<PatchedFixture> Fixtures { get; set; } = new();
    public List<FixtureGroup> Groups { get; set; } = new();
    public List<ModuleDecl> Modules { get; set; } = new();
    public List<MaskDecl> Masks { get; set; } = new();
    public List<ScreenDecl> Screens { get; set; } = new();
    public List<RobotDecl> Robots { get; set; } = new();
    public List<PlugDecl> Plugs { get; set; } = new();
    public PlugGateway? PlugGateway { get; set; }
    /// <summary>DMX routes per universe; empty = the default outputs.</summary>
    public List<UniverseRoute> Connections { get; set; } = new();
    /// <summary>Backstage display zones (pages served by the callboard).</summary>
    public List<string> Monitors { get; set; } = new();
    public List<MonitorLayout>? MonitorLayouts { get; set; }
    public List<ManualPreset>? ManualPresets { get; set; }
    /// <summary>Plan image drawn under the plan view, relative to the venue file.</summary>
    public string? PlanImage { get; set; }
    public double PlanOpacity { get; set; } = 0.5;
    /// <summary>Mask controller program started with the show, if any.</summary>
    public string? MaskCtlExe { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>One fixture of the patch.</summary>
public sealed class PatchedFixture
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Fixture-definition key (manufacturer/model).</summary>
    public string Definition { get; set; } = "";
    public string Mode { get; set; } = "";
    /// <summary>0-based universe.</summary>
    public int Universe { get; set; }
    /// <summary>1-based DMX address.</summary>
    public int Address { get; set; } = 1;
    /// <summary>[x, y, z] in the room, metres.</summary>
    public double[]? Position { get; set; }
    /// <summary>[x, y, z] rotation, degrees.</summary>
    public double[]? Rotation { get; set; }
    /// <summary>Standing on the floor (true) or hung (false).</summary>
    public bool Upright { get; set; }
    public bool OutOfOrder { get; set; }
    public bool NoDirection { get; set; }
    public bool Invisible { get; set; }
    /// <summary>Driven by hand (manual control) rather than by the show.</summary>
    public bool Manual { get; set; }
    public bool ManualAuto { get; set; }
    public int[]? ManualLevels { get; set; }
    /// <summary>Winch: three stored positions, recalled from the manual controls.</summary>
    public int[]? WinchPresets { get; set; }
    /// <summary>"zero" (default) or "hold": what a scene that does not mention the fixture does.</summary>
    public string OnUnmentioned { get; set; } = "zero";
    public LyreCalibration? Calibration { get; set; }
    public PhotoCalibration? Photo { get; set; }
    /// <summary>Measured luminous flux, lm (null = from the library).</summary>
    public double? Lumens { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class FixtureGroup
{
    public string Name { get; set; } = "";
    public List<string> Fixtures { get; set; } = new();
}

/// <summary>An outside module reached over the module bus (named pipe or TCP).</summary>
public sealed class ModuleDecl
{
    public string Name { get; set; } = "";
    /// <summary>"pipe" or "tcp".</summary>
    public string Transport { get; set; } = "pipe";
    public string? PipeName { get; set; }
    public string? Host { get; set; }
    public int? Port { get; set; }
    /// <summary>"len32" = each frame prefixed by its 32-bit length.</summary>
    public string? Framing { get; set; }
    /// <summary>Command names of a module block mapped to what the module is sent.</summary>
    public Dictionary<string, string> Commands { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A smart plug: Shelly, Tasmota, Home Assistant or MQTT.</summary>
public sealed class PlugDecl
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "shelly";
    /// <summary>Address, entity or topic, by kind.</summary>
    public string Target { get; set; } = "";
    /// <summary>0-based relay of a multi-channel plug.</summary>
    public int Channel { get; set; }
}

/// <summary>Home Assistant and MQTT access shared by the plugs.</summary>
public sealed class PlugGateway
{
    public string HaUrl { get; set; } = "";
    public string HaToken { get; set; } = "";
    public string MqttHost { get; set; } = "";
    public int MqttPort { get; set; } = 1883;
    public string MqttUser { get; set; } = "";
    public string MqttPassword { get; set; } = "";
}

/// <summary>A stage robot on the TCP text link (found by its UDP beacon when Host is empty).</summary>
public sealed class RobotDecl
{
    public string Name { get; set; } = "";
    public string? Host { get; set; }
    public int Port { get; set; } = 5210;
}

/// <summary>An LED mask driven through a module.</summary>
public sealed class MaskDecl
{
    public string Name { get; set; } = "";
    public string Module { get; set; } = "";
    public string Target { get; set; } = "";
    public int Brightness { get; set; } = 255;
}

/// <summary>A video screen: a monitor of this computer or a PPIP player on the network.</summary>
public sealed class ScreenDecl
{
    public string Name { get; set; } = "";
    /// <summary>"monitor" or "ip".</summary>
    public string Kind { get; set; } = "monitor";
    public int Monitor { get; set; } = 1;
    /// <summary>PPIP player address (Kind "ip").</summary>
    public string? Player { get; set; }
    public List<PpipSlot> Slots { get; set; } = new();
    /// <summary>3D placement in the room, null = not drawn.</summary>
    public ScreenPlacement? Place { get; set; }
}

/// <summary>Where a screen stands in the room: centre of its bottom edge, size, facing.</summary>
public sealed class ScreenPlacement
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double Width { get; set; } = 4;
    public double Height { get; set; } = 2.25;
    public double Yaw { get; set; }
}

/// <summary>A media slot (letter) of a PPIP player.</summary>
public sealed class PpipSlot
{
    public string Slot { get; set; } = "A";
    public string? File { get; set; }
    public bool Video { get; set; }
}

/// <summary>Framing of one backstage display page; all zero = the whole page.</summary>
public sealed class MonitorLayout
{
    public string Zone { get; set; } = "";
    public int FrameW { get; set; }
    public int FrameH { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public bool Mirror { get; set; }
    public bool HideBar { get; set; }

    [JsonIgnore]
    public bool IsDefault => FrameW == 0 && FrameH == 0 && X == 0 && Y == 0 && W == 0 && H == 0 && !Mirror && !HideBar;

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>
/// A moving head's aim measured on the stage: pan/tilt (0–1) at the four stage corners, and
/// optionally at the two bottom corners of the back wall.
/// </summary>
public sealed class LyreCalibration
{
    public bool Ok { get; set; }
    public double[] Pan { get; set; } = new double[4];
    public double[] Tilt { get; set; } = new double[4];
    public bool WallOk { get; set; }
    public double[] WPan { get; set; } = new double[2];
    public double[] WTilt { get; set; } = new double[2];
}

/// <summary>Measured photometry: illuminance at a distance for the widest and narrowest beam.</summary>
public sealed class PhotoCalibration
{
    public double DistanceM { get; set; } = 5;
    public double WideDeg { get; set; }
    public double WideLux { get; set; }
    public double NarrowDeg { get; set; }
    public double NarrowLux { get; set; }

    [JsonIgnore]
    public bool Ok => DistanceM > 0 && WideDeg > 0 && WideLux > 0 && NarrowDeg > 0 && NarrowLux > 0;
}
