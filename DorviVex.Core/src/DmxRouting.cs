/*
 * Maps each rendered universe to a hardware sink described by a UniverseRoute. RoutedOutput's
 * constructor builds the route table once, sharing one output object per address among universes
 * of the same kind, limiting routing to the licensed number of universes and composing a readable
 * description. SendDmx then forwards each frame to its universe's sink with the remote universe
 * number, logging send failures at a limited rate. Dispose releases every output object the
 * constructor created.
 */
namespace DorviVex.Core;

/// <summary>Route d'un univers de rendu vers une sortie matérielle.</summary>
public sealed class UniverseRoute
{
    public int Index { get; set; }
    public int Remote { get; set; }
    /// <summary>
    /// A shallow copy is enough because every property is an int or an immutable string.
    /// </summary>
    public UniverseRoute Clone() => (UniverseRoute)MemberwiseClone();
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "artnet";
    public string Address { get; set; } = "127.0.0.1";
}

/// <summary>
/// Routage univers patché → matériel : le rendu se poursuit inchangé, chaque univers
/// sérialise sa frame vers la sortie choisie (Art-Net, sACN, U-DMX ou USB).
/// </summary>
public sealed class RoutedOutput : IDmxOutput
{
    public string Description { get; }
    /// <summary>
    /// Collects construction failures, one per route that threw; those universes stay without a
    /// sink.
    /// </summary>
    public List<string> Errors { get; } = new();
    public int UniverseCount => routes.Length;
    /// <summary>Routes ignorées faute de licence (univers au-delà du nombre autorisé).</summary>
    public int Unlicensed { get; }

    /// <summary>Le routage est-il actif (licence, statut) pour cet univers de rendu ?</summary>
    public bool IsLive(int universe) => universe >= 0 && universe < routes.Length && routes[universe].sink is not null;
    /// <summary>
    /// Indexed by render universe; a null sink means the universe sends nothing (no route,
    /// unlicensed, failed or unknown kind). remote is the universe number given to the sink.
    /// </summary>
    private readonly (IDmxOutput? sink, int remote)[] routes;
    /// <summary>
    /// Each distinct output object appears once here even when several universes share it, so
    /// Dispose closes it only once.
    /// </summary>
    private readonly List<IDmxOutput> owned = new();

    /// <summary>Fabrique des interfaces U-DMX (branchée par l'entrée, gardée hors du Core).</summary>
    public static Func<string, IDmxOutput?>? UdmxFactory;
    /// <summary>
    /// When set, used instead of UsbProOutput, and the route description shows the sink's own
    /// Description.
    /// </summary>
    public static Func<string, IDmxOutput?>? UsbProFactory;

    public RoutedOutput(IReadOnlyList<UniverseRoute> spec, int patchedCount = 0,
        int allowedUniverses = int.MaxValue)
    {
        int n = patchedCount;
        // Sized to cover both the patched count and the highest routed index: 4 patched with a
        // route on index 7 gives 8 slots.
        foreach (var r in spec) n = Math.Max(n, r.Index + 1);
        routes = new (IDmxOutput?, int)[n];
        var artnet = new Dictionary<string, ArtNetOutput>(StringComparer.OrdinalIgnoreCase);
        var sacn = new Dictionary<string, SacnOutput>(StringComparer.OrdinalIgnoreCase);
        var usb = new Dictionary<string, IDmxOutput>(StringComparer.OrdinalIgnoreCase);
        var udmx = new Dictionary<string, IDmxOutput>(StringComparer.OrdinalIgnoreCase);
        var desc = new List<string>();
        // Univers réellement routés : ceux permis par la licence, classés par numéro (stable).
        var active = new HashSet<int>(spec.Where(r => r.Index >= 0
            && !"none".Equals(r.Kind, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Index).Distinct().OrderBy(i => i).Take(Math.Max(0, allowedUniverses)));
        // active holds the first allowedUniverses distinct non-"none" indices in ascending order:
        // with 2 allowed and indices 5, 1 and 3, only 1 and 3 are routed and 5 counts as
        // unlicensed.
        foreach (var r in spec)
        {
            // Negative indices are skipped without description or counting.
            if (r.Index < 0) continue;
            string key = (r.Address ?? "").Trim();
            // "none" routes are never counted as unlicensed; they reach the default branch.
            if (!active.Contains(r.Index) && !"none".Equals(r.Kind, StringComparison.OrdinalIgnoreCase))
            {
                desc.Add(Loc.T("U{0}→hors licence", r.Index + 1));
                Unlicensed++;
                continue;
            }
            // A constructor that throws records the error and a failure entry, leaves the slot
            // null, and the loop goes on.
            try
            {
                switch ((r.Kind ?? "").ToLowerInvariant())
                {
                    case "artnet":
                        // One ArtNetOutput per address, compared case-insensitively after
                        // trimming.
                        if (!artnet.TryGetValue(key, out var o)) { o = new ArtNetOutput(key); artnet[key] = o; owned.Add(o); }
                        routes[r.Index] = (o, r.Remote);
                        desc.Add($"U{r.Index + 1}→Art-Net {key}/{r.Remote}");
                        break;
                    case "sacn":
                        // Every multicast address shares one SacnOutput; unicast targets get one
                        // each.
                        string mode = SacnOutput.IsMulticast(key) ? "multicast" : key;
                        if (!sacn.TryGetValue(mode, out var s)) { s = new SacnOutput(mode, "DorviVex", 100); sacn[mode] = s; owned.Add(s); }
                        // Remote sert d'univers sACN ; défaut = le numéro de l'univers.
                        int universe = r.Remote is >= 1 and <= 63999 ? r.Remote : r.Index + 1;
                        // A remote outside 1 to 63999 falls back to the render number: index 2
                        // with remote 0 sends on sACN universe 3.
                        routes[r.Index] = (s, universe);
                        desc.Add($"U{r.Index + 1}→sACN {(mode == "multicast" ? "multicast" : mode)}/{universe}");
                        break;
                    case "udmx":
                        if (!udmx.TryGetValue(key, out var z))
                        {
                            // A factory returning null falls back to the built-in U-DMX output.
                            z = UdmxFactory?.Invoke(key) ?? new UdmxOutput(key);
                            udmx[key] = z;
                            owned.Add(z);
                        }
                        routes[r.Index] = (z, 0);
                        desc.Add($"U{r.Index + 1}→{z.Description}");
                        break;
                    case "usb":
                        if (!usb.TryGetValue(key, out var u))
                        {
                            u = UsbProFactory?.Invoke(key) ?? new UsbProOutput(key);
                            usb[key] = u;
                            owned.Add(u);
                        }
                        routes[r.Index] = (u, 0);
                        desc.Add(UsbProFactory is null ? $"U{r.Index + 1}→USB {key}" : $"U{r.Index + 1}→{u.Description}");
                        break;
                    // Unknown kinds, "none" included, are described but keep a null sink.
                    default:
                        desc.Add($"U{r.Index + 1}→—");
                        break;
                }
            }
            catch (Exception e) { Errors.Add($"Univers {r.Index + 1} ({r.Kind} {key}) : {e.Message}"); desc.Add(Loc.T("U{0}→ÉCHEC", r.Index + 1)); }
        }
        // Univers patchés sans route : silence explicite.
        var routed = new HashSet<int>(spec.Select(r => r.Index));
        // Patched universes with no route at all are listed as removed; their slots stay null.
        for (int i = 0; i < patchedCount; i++)
            if (!routed.Contains(i)) desc.Add(Loc.T("U{0}→(retiré)", i + 1));
        // A licence of zero universes replaces the whole description.
        Description = allowedUniverses <= 0
            ? Loc.T("Sortie DMX coupée : version gratuite (? → Licence…)")
            : desc.Count == 0 ? Loc.T("aucune sortie DMX") : string.Join(" · ", desc);
    }

    /// <summary>
    /// Shared by all universes, so at most one warning every 5 s in total, not per universe.
    /// </summary>
    private long lastErrorLog;

    public void SendDmx(int universe, byte[] data, int length = 512)
    {
        // Out-of-range universes are ignored, and a null sink makes the call a no-op.
        if (universe < 0 || universe >= routes.Length) return;
        var (sink, remote) = routes[universe];
        try { sink?.SendDmx(remote, data, length); }
        catch (Exception e)
        {
            // Loggué au plus toutes les 5 s pour ne pas noyer le journal.
            if (Environment.TickCount64 - lastErrorLog > 5000)
            {
                lastErrorLog = Environment.TickCount64;
                // A host-unreachable socket error on macOS gets a message about the local network
                // permission instead of the raw error.
                bool mac = OperatingSystem.IsMacOS()
                    && e is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.HostUnreachable };
                AppLog.Warn("dmx", mac
                    ? Loc.T("U{0} : macOS bloque l'accès au réseau local. Autorisez DorviVex dans Réglages Système › Confidentialité et sécurité › Réseau local, puis relancez DorviVex.",
                        universe + 1)
                    : Loc.T("U{0} : envoi impossible ({1})", universe + 1, e.Message));
            }
        }
    }

    public void Dispose()
    {
        // Errors while closing one output do not stop the others from closing.
        foreach (var o in owned) try { o.Dispose(); } catch { }
        owned.Clear();
    }
}
