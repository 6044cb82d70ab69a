namespace DorviVex.Core.Render;

/// <summary>
/// The stroboscope modes, read off DMX capability TEXT.
/// </summary>
public static class StrobeGate
{
    public const int Square = 0, PulseOpen = 1, PulseClose = 2, Sine = 3,
        RandomPulse = 4, BurstOpen = 5, BurstClose = 6, RandomSquare = 7;

    public static int KindOf(string capabilityText)
    {
        bool Has(string s) => capabilityText.Contains(s, StringComparison.OrdinalIgnoreCase);
        bool rand = Has("random");
        if (Has("sine"))
            return Sine;
        if (Has("burst"))
            return Has("clos") ? BurstClose : BurstOpen;
        if (Has("pulse"))
            return rand ? RandomPulse : Has("open") ? PulseOpen : PulseClose;
        return rand ? RandomSquare : Square;
    }

    /// <summary>0..1 per-pixel gate at time <paramref name="nowMs"/>. Hz = strobe frequency.</summary>
    public static double Level(int kind, double hz, long nowMs, int seed)
    {
        int periodMs = Math.Max(80, (int)(1000 / Math.Max(0.1, hz)));
        long t = nowMs + seed, slot = t / periodMs;
        double phase = (double)(t % periodMs) / periodMs;
        return kind switch
        {
            PulseOpen => phase,
            PulseClose => 1 - phase,
            Sine => 0.5 - 0.5 * Math.Cos(2 * Math.PI * phase),
            RandomPulse => (1 - phase) * (0.35 + 0.65 * Rnd01(slot, seed)),
            BurstOpen => phase < 0.5 ? Flutter(phase * 2) : 0,
            BurstClose => phase < 0.5 ? 1 : Flutter((phase - 0.5) * 2),
            RandomSquare => Rnd01(t / Math.Max(40, periodMs / 2), seed) < 0.55 ? 1 : 0,
            _ => phase < 0.5 ? 1 : 0,                                 // Square
        };
    }

    /// <summary>Fast on/off flicker over 0..1 - the busy half of a burst.</summary>
    private static double Flutter(double x) => ((int)(x * 6) & 1) == 0 ? 1 : 0;

    /// <summary>0..1 value stable for one slot, deterministic per seed.</summary>
    private static double Rnd01(long slot, int seed)
    {
        long x = slot * 2654435761L ^ (uint)seed * 40503L;
        x = (x ^ (x >>> 13)) * unchecked((long)0x9E3779B97F4A7C15);
        x = x ^ (x >>> 32);
        return (x & 0xFFFF) / 65535.0;
    }
}
