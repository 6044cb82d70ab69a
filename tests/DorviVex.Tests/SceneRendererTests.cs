/*
 * Checks SceneRenderer.Render on the two-fixture rig. A helper hands it one 512-byte universe
 * prefilled with a chosen byte, an empty mask and an empty set, then returns all three. The tests
 * read back which bytes were written, which were flagged in the mask and which fixture ids were
 * collected. One test traces group and fixture entries onto par bytes 0-3 and spot bytes 10-15;
 * the other shows later entries overriding earlier ones while unset attributes keep the fill byte.
 */
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.Tests;

/// <summary>The renderer that turns a scene into DMX, on the two-fixture test venue.</summary>
public class SceneRendererTests
{
    private static (byte[][] levels, byte[][] mask, HashSet<string> mentioned) Render(PatchRuntime patch, SceneState scene, byte fill = 0)
    {
        // A non-zero fill lets a test tell a channel the renderer never touched from one it wrote
        // as zero.
        var levels = new[] { Enumerable.Repeat(fill, 512).ToArray() };
        var mask = new[] { new byte[512] };
        var mentioned = new HashSet<string>();
        SceneRenderer.Render(patch, scene, levels, mentioned, mask);
        return (levels, mask, mentioned);
    }

    [Fact]
    public void GroupAndFixtureEntriesLandOnTheirChannels()
    {
        using var rig = new TestRig();
        var scene = new SceneState
        {
            Groups =
            [
                new GroupState { Group = "pars", Dimmer = 0.5, Rgb = [255, 128, 0] },
                new GroupState { Group = "spot-1", Dimmer = 1, Pan = 0.5, Tilt = 0.25, Channels = new() { ["Shutter"] = 255 } },
            ],
        };
        var (lv, mask, mentioned) = Render(rig.Patch(), scene);
        var u = lv[0];
        // Dimmer 0.5 of 255 is 127.5, expected as 128; the Rgb triple lands unchanged on bytes
        // 1-3.
        Assert.Equal([128, 255, 128, 0], u[0..4]);                       // par at 1: dimmer, R, G, B
        int pan = u[10] << 8 | u[11], tilt = u[12] << 8 | u[13];          // spot at 11: 16-bit pan/tilt
        // Pan 0.5 of the 65536 steps is 32768 and tilt 0.25 is 16384, each split into a coarse and
        // a fine byte.
        Assert.Equal(32768, pan);
        Assert.Equal(16384, tilt);
        Assert.Equal(255, u[14]);
        Assert.Equal(11, u[15]);                                          // the generic open 255: the Open slot, not strobe
        // The set holds fixture ids, so the group "pars" shows up as par-1; Order() sorts them for
        // the comparison.
        Assert.Equal(["par-1", "spot-1"], mentioned.Order());
        // Four par channels plus six spot channels give the ten mask bytes set.
        Assert.Equal(10, mask[0].Count(m => m != 0));
    }

    [Fact]
    public void LaterEntriesWinAndUnsetChannelsAreLeftAlone()
    {
        using var rig = new TestRig();
        var scene = new SceneState
        {
            Groups =
            [
                new GroupState { Group = "pars", Rgb = [255, 0, 0] },
                new GroupState { Group = "par-1", Rgb = [0, 0, 255] },
                new GroupState { Group = "spot-1", Dimmer = 0 },
            ],
        };
        // Fill 7 marks every byte the scene leaves alone.
        var (lv, mask, _) = Render(rig.Patch(), scene, fill: 7);
        Assert.Equal([7, 0, 0, 255], lv[0][0..4]);   // the par's dimmer is not in the scene: untouched
        // The mask stays 0 where nothing was written, so it follows the scene and not the level
        // values.
        Assert.Equal(0, mask[0][0]);
        Assert.Equal(7, lv[0][10]);                   // nor the spot's pan
        // Dimmer 0 is written as an explicit 0, unlike an unset dimmer, which keeps the 7.
        Assert.Equal(0, lv[0][14]);
    }
}
