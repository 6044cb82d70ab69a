/*
 * The ring (halo, background accent) of a fixture follows the beam colour of its scene entry as
 * long as the entry holds no channel of its own for it. Before the beam colour of an entry
 * changes, Keep writes the ring's present colour into the entry's channels under the ring's
 * channel names, so the ring keeps the colour it shows now.
 */
using DorviVex.Core.Files;

namespace DorviVex.Core.Render;

/// <summary>
/// Couleur de la couronne (anneau, fond) des projecteurs qui en ont une.
/// </summary>
public static class RingColour
{
    /// <summary>
    /// Fige la couleur actuelle de la couronne des projecteurs de <paramref name="gs"/> dans ses
    /// canaux, avant qu'on change la couleur du faisceau. <paramref name="entries"/> : les entrées
    /// de scène dans l'ordre d'application (la dernière qui couvre un projecteur l'emporte).
    /// Vrai si des canaux ont été écrits ; faux sans couronne, si elle est déjà figée ou sans couleur.
    /// </summary>
    public static bool Keep(PatchRuntime patch, IEnumerable<GroupState>? entries, GroupState gs)
    {
        var context = (entries ?? []).Where(e => !ReferenceEquals(e, gs)).Append(gs).ToList();
        foreach (var fx in patch.Resolve(gs.Group))
        {
            if (patch.ModeOf(fx) is not { } mode || FixtureReadback.RingGroup(mode) is not { } ring) continue;
            string? Name(int i) => i >= 0 ? mode.Channels[i].Channel.Name : null;
            var names = new[] { Name(ring.r), Name(ring.g), Name(ring.b), Name(ring.w) };
            if (gs.Channels is { } own && names.Any(n => n != null && own.ContainsKey(n))) return false; // déjà figée

            // Couleur visible : la dernière entrée qui couvre ce projecteur, par ses canaux de
            // couronne s'il en a, sinon par la couleur du faisceau que la couronne suit.
            int[]? colour = null;
            foreach (var e in context)
            {
                if (!ReferenceEquals(e, gs) && !patch.Resolve(e.Group).Any(f => f.Id.Equals(fx.Id, StringComparison.OrdinalIgnoreCase))) continue;
                if (e.Channels is { } ch && names.Any(n => n != null && ch.ContainsKey(n)))
                    colour = names.Select(n => n != null && ch.TryGetValue(n, out var v) ? v : 0).ToArray();
                else if (e.Rgb is { Length: 3 } rgb)
                    colour = [rgb[0], rgb[1], rgb[2], 0];
            }
            if (colour == null) return false;
            gs.Channels ??= new Dictionary<string, int>();
            for (int i = 0; i < 4; i++)
                if (names[i] is { } n) gs.Channels[n] = Math.Clamp(colour[i], 0, 255);
            return true;
        }
        return false;
    }
}
