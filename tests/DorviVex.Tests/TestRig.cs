/*
 * Provides the shared test helpers. TestRig writes two fixture definitions into a fresh temporary
 * folder and saves a venue that patches a 4-channel par at address 1 and a 6-channel 16-bit spot
 * at address 11, each in its own group. Patch loads that venue from disk again on each call.
 * CaptureOutput keeps the last frame per universe under a lock, so sends and test reads don't
 * interleave. Waiting.Until polls a condition up to a deadline.
 */
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.Tests;

/// <summary>A temporary venue folder: two QLC+ definitions (an RGB par, a 16-bit moving head), a venue that patches one of each.</summary>
public sealed class TestRig : IDisposable
{
    /// <summary>
    /// Each rig gets its own temporary folder, removed again by Dispose.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("dorvivex-test-").FullName;
    public string VenuePath => Path.Combine(Dir, "test.venue.json");
    public Venue Venue { get; }

    /// <summary>
    /// Channel order dimmer, red, green, blue sets the par's bytes 0-3 at address 1.
    /// </summary>
    public const string ParQxf = """
        <?xml version="1.0" encoding="UTF-8"?>
        <FixtureDefinition xmlns="http://www.qlcplus.org/FixtureDefinition">
         <Manufacturer>Test</Manufacturer><Model>Par</Model><Type>Color Changer</Type>
         <Channel Name="Dimmer" Preset="IntensityDimmer"/>
         <Channel Name="Red" Preset="IntensityRed"/>
         <Channel Name="Green" Preset="IntensityGreen"/>
         <Channel Name="Blue" Preset="IntensityBlue"/>
         <Mode Name="4ch">
          <Channel Number="0">Dimmer</Channel><Channel Number="1">Red</Channel>
          <Channel Number="2">Green</Channel><Channel Number="3">Blue</Channel>
         </Mode>
         <Physical><Lens DegreesMin="25" DegreesMax="25"/><Focus Type="Fixed" PanMax="0" TiltMax="0"/></Physical>
        </FixtureDefinition>
        """;

    /// <summary>
    /// The Shutter ranges are Closed 0-7, Open 8-15 and Strobe 16-255; the renderer test expects 11
    /// for an open shutter, inside the Open range.
    /// </summary>
    public const string SpotQxf = """
        <?xml version="1.0" encoding="UTF-8"?>
        <FixtureDefinition xmlns="http://www.qlcplus.org/FixtureDefinition">
         <Manufacturer>Test</Manufacturer><Model>Spot</Model><Type>Moving Head</Type>
         <Channel Name="Pan" Preset="PositionPan"/>
         <Channel Name="Pan fine" Preset="PositionPanFine"/>
         <Channel Name="Tilt" Preset="PositionTilt"/>
         <Channel Name="Tilt fine" Preset="PositionTiltFine"/>
         <Channel Name="Dimmer" Preset="IntensityDimmer"/>
         <Channel Name="Shutter"><Group Byte="0">Shutter</Group>
          <Capability Min="0" Max="7" Preset="ShutterClose">Closed</Capability>
          <Capability Min="8" Max="15" Preset="ShutterOpen">Open</Capability>
          <Capability Min="16" Max="255" Preset="StrobeSlowToFast">Strobe</Capability>
         </Channel>
         <Mode Name="16bit">
          <Channel Number="0">Pan</Channel><Channel Number="1">Pan fine</Channel>
          <Channel Number="2">Tilt</Channel><Channel Number="3">Tilt fine</Channel>
          <Channel Number="4">Dimmer</Channel><Channel Number="5">Shutter</Channel>
         </Mode>
         <Physical><Lens DegreesMin="15" DegreesMax="15"/><Focus Type="Head" PanMax="540" TiltMax="270"/></Physical>
        </FixtureDefinition>
        """;

    public TestRig()
    {
        // The definitions sit under fixtures/Test, inside the "fixtures" library folder the venue
        // lists.
        var lib = Directory.CreateDirectory(Path.Combine(Dir, "fixtures", "Test")).FullName;
        File.WriteAllText(Path.Combine(lib, "Test-Par.qxf"), ParQxf);
        File.WriteAllText(Path.Combine(lib, "Test-Spot.qxf"), SpotQxf);
        // Addresses count from 1: the par takes channels 1-4 (bytes 0-3) and the spot takes 11-16
        // (bytes 10-15).
        Venue = new Venue
        {
            Name = "Test",
            FixtureLibraries = ["fixtures"],
            Fixtures =
            [
                new PatchedFixture { Id = "par-1", Name = "Par 1", Definition = "Test/Par", Mode = "4ch", Address = 1, Position = [4, 2, 5] },
                new PatchedFixture { Id = "spot-1", Name = "Spot 1", Definition = "Test/Spot", Mode = "16bit", Address = 11, Position = [8, 2, 5] },
            ],
            Groups =
            [
                new FixtureGroup { Name = "pars", Fixtures = ["par-1"] },
                new FixtureGroup { Name = "spots", Fixtures = ["spot-1"] },
            ],
        };
        JsonStore.Save(VenuePath, Venue);
    }

    /// <summary>
    /// Each call builds a new PatchRuntime from the saved file.
    /// </summary>
    public PatchRuntime Patch() => PatchRuntime.Load(VenuePath);

    public void Dispose()
    {
        // Delete errors are ignored, so a file still held open does not fail the test.
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>An IDmxOutput that keeps the last frame of each universe.</summary>
public sealed class CaptureOutput : IDmxOutput
{
    public readonly Dictionary<int, byte[]> Last = new();
    public string Description => "capture";
    public void SendDmx(int universe, byte[] data, int length = 512)
    {
        // The range copies the first length bytes, so the sender can reuse its buffer without
        // changing the stored frame.
        lock (Last) Last[universe] = data[..length].ToArray();
    }
    /// <summary>
    /// Null until something has been sent for that universe.
    /// </summary>
    public byte[]? Frame(int universe) { lock (Last) return Last.TryGetValue(universe, out var f) ? f : null; }
    public void Dispose() { }
}

/// <summary>The tests' one wait: until the condition holds, running the UI jobs and timers meanwhile when on the UI thread.</summary>
public static class Waiting
{
    public static void Until(Func<bool> ok, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!ok())
        {
            // Fails with a TimeoutException once the default 20 seconds pass with the condition
            // still false.
            if (DateTime.UtcNow > until) throw new TimeoutException("the program never reached the state the test waits for");
            // The loop has no sleep of its own; StandIn.Pump is called between checks.
            StandIn.Pump();
        }
    }
}
