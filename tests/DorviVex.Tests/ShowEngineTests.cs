/*
 * Compiles a two-scene show, the par group in red and then in blue, against the rig and runs it in
 * Engine with an output that keeps the last frame of each universe. Because the engine sends
 * frames on its own timing, every check polls with Until instead of reading once. Each test calls
 * Start before Go.
 */
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using static DorviVex.Tests.Waiting;

namespace DorviVex.Tests;

/// <summary>A show compiled against a venue, played by the 40 Hz engine into an output.</summary>
public class ShowEngineTests
{
    private static Show TwoScenes() => new()
    {
        Steps =
        [
            new ShowStep { Name = "Rouge", Final = new SceneState { Groups = [new GroupState { Group = "pars", Dimmer = 1, Rgb = [255, 0, 0] }] } },
            new ShowStep { Name = "Bleu", Final = new SceneState { Groups = [new GroupState { Group = "pars", Dimmer = 1, Rgb = [0, 0, 255] }] } },
        ],
    };

    [Fact]
    public void GoSendsEachSceneToTheOutput()
    {
        using var rig = new TestRig();
        var patch = rig.Patch();
        var steps = ShowCompiler.Compile(patch, TwoScenes());
        var output = new CaptureOutput();
        using var engine = new Engine(output, steps, patch.UniverseCount);
        engine.Start();
        engine.Go();
        // Byte 0 is the par dimmer, byte 1 red and byte 3 blue, so this waits for the first scene,
        // "Rouge".
        Until(() => output.Frame(0) is { } f && f[0] == 255 && f[1] == 255 && f[3] == 0);
        engine.Go();
        Until(() => output.Frame(0) is { } f && f[1] == 0 && f[3] == 255);
        // GO on the last scene leaves it playing: its clock runs on.
        Until(() => engine.Snapshot().SecondsInStep > 1);
        // The frame count is noted so the next wait proves at least five more frames ran after the
        // extra GO.
        long frames = engine.Snapshot().Frames;
        engine.Go();
        Until(() => engine.Snapshot().Frames > frames + 4);
        // The scene clock was not reset by the GO on the last scene.
        Assert.True(engine.Snapshot().SecondsInStep > 1);
    }

    [Fact]
    public void BlackoutZeroesTheOutputUntilReleased()
    {
        using var rig = new TestRig();
        var patch = rig.Patch();
        var output = new CaptureOutput();
        using var engine = new Engine(output, ShowCompiler.Compile(patch, TwoScenes()), patch.UniverseCount);
        engine.Start();
        engine.Go();
        Until(() => output.Frame(0) is { } f && f[1] == 255);
        engine.Blackout = true;
        // Every byte of the universe goes to 0, not only the channels the scene sets.
        Until(() => output.Frame(0) is { } f && f.All(b => b == 0));
        engine.Blackout = false;
        // Once released, the scene's levels come back without another GO.
        Until(() => output.Frame(0) is { } f && f[1] == 255);
    }
}
