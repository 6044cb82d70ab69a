/*
 * Keeps a 512-slot flag array and a value array for each universe that holds operator channels. A
 * universe's arrays are allocated on its first Take and dropped when its last channel is released.
 * AddOverlay copies the held values into the caller's mask and value frames so that they win over
 * every other source.
 */
namespace DorviVex.Mac;

/// <summary>
/// Faders DMX manuels par (univers, position) : une position prise impose sa
/// valeur par-dessus chaque sortie, quoi qu'envoient le moteur et les plugins.
/// Non-thread-safe (appelants sur le thread UI).
/// </summary>
public sealed class MacDmxFaders
{
    /// <summary>Univers → (positions prises, valeurs manuelles).</summary>
    private readonly Dictionary<int, (bool[] F, byte[] V)> taken = new();

    /// <summary>Au moins un fader pris.</summary>
    public bool Any => taken.Count > 0;

    /// <summary>Position prise ?</summary>
    public bool IsTaken(int u, int c)
        => taken.TryGetValue(u, out var t) && c >= 0 && c < 512 && t.F[c];

    /// <summary>Prend un fader (valeur manuelle). true si pris ; position hors
    /// 0..511 ou univers hors 0..engineUniverses-1 = ignoré.</summary>
    public bool Take(int u, int c, byte v, int engineUniverses)
    {
        if (c < 0 || c >= 512 || u < 0 || u >= engineUniverses) return false;
        if (!taken.TryGetValue(u, out var t))
            taken[u] = t = (new bool[512], new byte[512]);
        // Taking a position that is already held just replaces its value.
        t.F[c] = true;
        t.V[c] = v;
        return true;
    }

    /// <summary>Relâche un fader. true si changé.</summary>
    public bool Release(int u, int c)
    {
        if (!taken.TryGetValue(u, out var t) || c < 0 || c >= 512 || !t.F[c])
            return false;
        t.F[c] = false;
        // Removing empty universes keeps Any accurate and stops AddOverlay from growing frames for
        // universes that hold nothing.
        if (!t.F.Any(x => x)) taken.Remove(u);
        return true;
    }

    /// <summary>Largage panique : tous les faders relâchés.</summary>
    public bool ReleaseAll()
    {
        if (taken.Count == 0) return false;
        taken.Clear();
        return true;
    }

    /// <summary>Rejeu des faders dans un frame destiné aux sorties : les
    /// positions prises écrasent moteur ET plugins. Les tableaux passés par
    /// référence sont agrandis au besoin, sans dépasser engineUniverses
    /// (jamais rétrécis). True si au moins un octet rejoué.</summary>
    public bool AddOverlay(ref byte[][] mask, ref byte[][] vals, int engineUniverses)
    {
        if (taken.Count == 0) return false;
        // Growth is capped by engineUniverses and never goes below the current length: with one
        // frame, held universes 0 and 3 and engineUniverses 2, want = min(max(1,4), max(1,2)) = 2.
        int want = Math.Min(Math.Max(mask.Length, taken.Keys.Max() + 1),
                            Math.Max(mask.Length, engineUniverses));
        if (want > mask.Length)
        {
            int old = mask.Length;
            Array.Resize(ref mask, want);
            Array.Resize(ref vals, want);
            for (int u = old; u < want; u++)
            {
                mask[u] = new byte[512];
                vals[u] = new byte[512];
            }
        }
        bool any = false;
        foreach (var (u, t) in taken)
        {
            // Held universes beyond the frames, such as 3 in the example above, are skipped rather
            // than written.
            if (u >= mask.Length) continue;
            for (int c = 0; c < 512; c++)
                if (t.F[c])
                {
                    // Only held positions are written; untaken positions keep whatever the caller
                    // already put in both arrays.
                    mask[u][c] = 1;
                    vals[u][c] = t.V[c];
                    any = true;
                }
        }
        return any;
    }
}
