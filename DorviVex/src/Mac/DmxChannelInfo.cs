/*
 * Builds three 512-entry tables for one universe, indexed by channel minus one, holding the
 * fixture name, its mode channel name and a running fixture number. DmxGrid reads Owner to draw
 * outlines, and Describe turns one entry into a label.
 */
using System.Linq;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

/// <summary>Canal adresse → appareil + fonction, pour la vue DMX (curseur de restitution).</summary>
public sealed class DmxChannelInfo
{
    public string[] Fixture = new string[512];
    public string[] Channel = new string[512];
    /// <summary>Numéro d'appareil (1, 2, 3…) occupant l'adresse, 0 si libre : permet de souligner
    /// en contour unique le pavé de chaque appareil dans le tableau 16×32.</summary>
    public int[] Owner = new int[512];

    public static DmxChannelInfo Build(PatchRuntime? patch, int universe)
    {
        var info = new DmxChannelInfo();
        if (patch is null) return info;
        int n = 0;
        // Fixtures are numbered 1, 2, 3… in address order, so neighbouring fixtures get different
        // Owner values. A fixture that overlaps an earlier one overwrites its entries.
        foreach (var fx in patch.Venue.Fixtures.Where(f => f.Universe == universe).OrderBy(f => f.Address))
        {
            n++;
            var mode = patch.ModeOf(fx);
            // Without a known mode, a fixture takes one channel with an empty function name.
            int count = mode?.Channels.Count ?? 1;
            for (int i = 0; i < count; i++)
            {
                // Addresses are 1-based. Address 510 with 4 channels fills indices 509 to 511 and
                // drops index 512.
                int c = fx.Address - 1 + i;
                if (c < 0 || c >= 512) continue;
                info.Fixture[c] = fx.Name;
                info.Channel[c] = mode is null ? "" : mode.Channels[i].Channel.Name;
                info.Owner[c] = n;
            }
        }
        return info;
    }

    public string Describe(int c)
    {
        var f = Fixture[c];
        if (f is null) return Loc.T("canal libre");
        var ch = Channel[c];
        // Free channels have a null name, and an empty function gives the fixture name alone.
        return ch is { Length: > 0 } ? $"{f} · {ch}" : f;
    }
}
