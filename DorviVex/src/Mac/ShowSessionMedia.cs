/*
 * Saves the venue's plugs and their gateway, rebuilds the plug hub and then notifies listeners
 * that devices changed.
 */
using DorviVex.Core.Files;

namespace DorviVex.Mac;

public sealed partial class ShowSession
{
    /// <summary>Enregistre les prises et leur passerelle, puis reconstruit leur liaison.</summary>
    public void ApplyPlugs(List<PlugDecl> plugs, PlugGateway gateway)
    {
        SaveVenueSection(v => { v.Plugs = JsonStore.Clone(plugs); v.PlugGateway = JsonStore.Clone(gateway); });
        RebuildPlugHub();
        DevicesChanged?.Invoke();
    }
}
