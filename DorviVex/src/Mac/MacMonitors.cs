/*
 * Lists the monitors the system reports, numbered from 1 in the order of Avalonia's Screens.All,
 * which is the order the built-in video player uses to pick a monitor number. Each entry keeps the
 * Avalonia screen, its size in pixels, whether it is the primary screen and a label for lists.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>Moniteurs vus par le système, numérotés comme le lecteur vidéo intégré (1 = premier de Screens.All).</summary>
public static class MacMonitors
{
    /// <summary>Un moniteur : numéro (dès 1), écran Avalonia, taille en pixels, principal ou non, libellé.</summary>
    public sealed record Info(int Index, Screen Screen, int Width, int Height, bool Primary, string Label);

    /// <summary>Moniteurs connus de la fenêtre <paramref name="owner"/> (liste vide si aucun).</summary>
    public static List<Info> All(Window owner) => owner.Screens.All.Select((s, i) =>
    {
        // Example: the second screen, 1920×1080 and primary, gives "Moniteur 2 : 1920 × 1080 (principal)".
        var label = Loc.T("Moniteur {0} : {1} × {2}", i + 1, s.Bounds.Width, s.Bounds.Height)
            + (s.IsPrimary ? Loc.T(" (principal)") : "");
        return new Info(i + 1, s, s.Bounds.Width, s.Bounds.Height, s.IsPrimary, label);
    }).ToList();
}
