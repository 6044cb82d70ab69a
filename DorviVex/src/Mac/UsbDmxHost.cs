/*
 * The seam through which a host that reaches USB DMX interfaces by its own API (the Android USB
 * host) tells the shared code what is plugged in. Both hooks stay null where the interfaces are
 * reached through serial ports and libusb instead; the connections window and the self-test then
 * fall back to their own texts and checks.
 */
using System;
using System.Collections.Generic;

namespace DorviVex.Mac;

/// <summary>Interfaces USB DMX vues par l'hôte USB de la plateforme (Android) ; null ailleurs.</summary>
public static class UsbDmxHost
{
    /// <summary>Noms des interfaces USB DMX branchées (Enttec USB PRO, uDMX) ; null = pas d'hôte USB propre à la plateforme.</summary>
    public static Func<IReadOnlyList<string>>? Detected { get; set; }

    /// <summary>Exemple d'adresse affiché dans le champ vide d'une route ; null = exemple par défaut.</summary>
    public static Func<string>? AddressHint { get; set; }
}
