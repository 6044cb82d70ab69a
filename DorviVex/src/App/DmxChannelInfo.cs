using System.Linq;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.App;

/// <summary>Which fixture and which function each of the 512 DMX channels of a universe belongs to,
/// according to the patch and the fixture library (the same modes as the console's faders): what the
/// DMX sequencer's groups of channels and fade-out curves talk about.</summary>
public sealed class DmxChannelInfo
{
    public static DmxChannelInfo Build(PatchRuntime? patch, int universe)
    {
        var info = new DmxChannelInfo();
        if (patch is null) return info;
        int index = 0;
        foreach (var fixture in patch.Venue.Fixtures.Where(f => f.Universe == universe).OrderBy(f => f.Address))
        {
            index++;
            var mode = patch.ModeOf(fixture);
            int count = mode?.Channels.Count ?? 1;
            for (int i = 0; i < count; i++)
            {
                int c = fixture.Address - 1 + i;
                if (c is < 0 or >= 512) continue;
                info.Fixture[c] = fixture.Name;
                info.Channel[c] = mode is null ? "" : mode.Channels[i].Channel.Name;
                info.Owner[c] = index;
            }
        }
        return info;
    }

    /// <summary>Fixture and channel function ("Dimmer" ...) of an absolute channel; "canal libre" if
    /// nothing is patched there.</summary>
    public string Describe(int c)
    {
        string? fixture = Fixture[c];
        if (fixture is null) return Loc.T("canal libre");
        string? channel = Channel[c];
        return string.IsNullOrEmpty(channel) ? fixture : fixture + " · " + channel;
    }

    public string?[] Fixture = new string[512];
    public string?[] Channel = new string[512];
    public int[] Owner = new int[512];   // 1..N = index of the fixture in the universe (0 = none)
}
