/*
 * SMPTE timecode: the Timecode value (hours, minutes, seconds, frames at a rate) with its text
 * form, the LTC decoder that reads linear timecode from audio samples (biphase-mark code, 80-bit
 * frames closed by a sync word) and the MTC decoder that rebuilds the time from MIDI quarter
 * frames. Both decoders are pure: samples or MIDI bytes in, Timecode events out.
 */
using System.Globalization;

namespace DorviVex.Core;

/// <summary>
/// Un timecode SMPTE : heures, minutes, secondes et images à une cadence donnée
/// (24, 25, 29,97 drop-frame ou 30 i/s).
/// </summary>
public readonly record struct Timecode(int Hours, int Minutes, int Secs, int Frames, double Fps)
{
    /// <summary>Position en secondes lue sur l'étiquette : 01:00:00:12 à 25 i/s donne 3600,48.</summary>
    public double Seconds => Hours * 3600 + Minutes * 60 + Secs + Frames / (double)Nominal(Fps);

    /// <summary>Le timecode <paramref name="plus"/> images après h:m:s:f (repasse à 0 après 23 h).</summary>
    internal static Timecode After(int h, int m, int s, int f, double fps, int plus)
    {
        int n = Nominal(fps);
        long total = ((((long)h * 60 + m) * 60 + s) * n + f + plus) % (24L * 3600 * n);
        return new Timecode((int)(total / n / 3600), (int)(total / n / 60 % 60), (int)(total / n % 60), (int)(total % n), fps);
    }

    /// <summary>Images par seconde de l'étiquette : 29,97 se compte sur 30 images.</summary>
    private static int Nominal(double fps) => Math.Max(1, (int)Math.Round(fps));

    /// <summary>Secondes → « HH:MM:SS:FF », à l'image commencée (l'heure repasse à 0 après 23).</summary>
    public static string Format(double seconds, double fps)
    {
        int n = Nominal(fps);
        long frames = (long)Math.Floor(Math.Max(0, seconds) * n + 1e-6);
        long s = frames / n;
        return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}:{3:00}",
            s / 3600 % 24, s / 60 % 60, s % 60, frames % n);
    }

    /// <summary>
    /// Lit « HH:MM:SS:FF » (« ; » accepté avant les images), « HH:MM:SS[.ss] », « MM:SS[.ss] »
    /// ou un nombre de secondes. Faux si le texte n'est pas un temps valable.
    /// </summary>
    public static bool TryParse(string text, out double seconds, double fps)
    {
        seconds = 0;
        var parts = (text ?? "").Trim().Replace(',', '.').Split(':', ';');
        if (parts.Length is < 1 or > 4 || parts.Any(p => p.Length == 0)) return false;
        int n = Nominal(fps);
        double frames = 0;
        bool smpte = parts.Length == 4;
        if (smpte)
        {
            if (!int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out var f) || f >= n) return false;
            frames = f / (double)n;
            parts = parts[..3];
        }
        double total = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            bool last = i == parts.Length - 1;
            if (!double.TryParse(parts[i], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v)) return false;
            // seules les secondes portent des décimales ; minutes et secondes restent sous 60
            if ((!last || smpte) && v != Math.Floor(v)) return false;
            if (i > 0 && v >= 60) return false;
            total = total * 60 + v;
        }
        seconds = total + frames;
        return true;
    }
}

/// <summary>
/// Décodeur LTC (SMPTE 12M) : des échantillons audio mono en entrée, un timecode à chaque trame
/// de 80 bits complète. Le code biphase-mark change de niveau à chaque bit, et encore au milieu
/// d'un bit « 1 » ; la durée d'un bit s'adapte au signal (24 à 30 i/s, lecture un peu variée).
/// </summary>
public sealed class LtcDecoder
{
    // Mot de synchro (bits 64–79 dans l'ordre d'émission : 0011 1111 1111 1101), bit 64 en poids faible.
    private const int SyncWord = 0xBFFC;
    private readonly int rate;

    private double dc, peak;            // composante continue et crête récente (hystérésis)
    private bool high;                  // niveau courant du signal
    private long sample;                // échantillons vus depuis le départ
    private long lastEdge;              // échantillon du dernier changement de niveau
    private double bitLen;              // durée estimée d'un bit, en échantillons
    private bool half;                  // une demi-période courte attend sa jumelle (bit « 1 »)
    private UInt128 reg;                // les 80 derniers bits, le plus ancien en poids faible
    private int bits;                   // bits reçus depuis la dernière synchro
    private long lastSync = -1;         // échantillon de la dernière synchro complète

    /// <summary>Trame décodée (sur le fil de l'appelant) avec ses 32 bits utilisateur.</summary>
    public event Action<Timecode, uint>? Frame;

    public LtcDecoder(int sampleRate)
    {
        rate = sampleRate;
        bitLen = rate / 2000.0; // 25 i/s × 80 bits, à corriger dès les premiers fronts
    }

    /// <summary>Analyse des échantillons mono, dans l'ordre du flux.</summary>
    public void Process(ReadOnlySpan<float> mono)
    {
        foreach (var x in mono)
        {
            sample++;
            dc += (x - dc) * 0.001;
            double v = x - dc;
            peak = Math.Max(Math.Abs(v), peak * 0.9995);
            double th = peak * 0.25;
            if (peak < 0.005 || (high ? v > -th : v < th)) continue; // silence ou pas de front
            high = !high;
            Edge(sample - lastEdge);
            lastEdge = sample;
        }
    }

    /// <summary>Un front, <paramref name="span"/> échantillons après le précédent.</summary>
    private void Edge(long span)
    {
        if (span > bitLen * 1.6 || span < bitLen * 0.25) { half = false; bits = 0; return; } // signal perdu ou parasite
        if (span < bitLen * 0.75)
        {
            bitLen += (2 * span - bitLen) * 0.1;
            if (half) Bit(1);
            half = !half;
        }
        else
        {
            bitLen += (span - bitLen) * 0.1;
            half = false;
            Bit(0);
        }
        bitLen = Math.Clamp(bitLen, rate / 3000.0, rate / 1500.0);
    }

    private void Bit(int b)
    {
        reg = (reg >> 1) | ((UInt128)(uint)b << 79);
        bits++;
        if (bits < 80 || Field(64, 16) != SyncWord) return;
        bool steady = bits == 80 && lastSync >= 0;
        long frameLen = sample - lastSync;
        lastSync = sample;
        bits = 0;

        int fu = Field(0, 4), su = Field(16, 4), mu = Field(32, 4), hu = Field(48, 4);
        int f = fu + 10 * Field(8, 2), s = su + 10 * Field(24, 3), m = mu + 10 * Field(40, 3), h = hu + 10 * Field(56, 2);
        if (fu > 9 || su > 9 || mu > 9 || hu > 9 || f > 29 || s > 59 || m > 59 || h > 23) return;
        bool drop = Field(10, 1) == 1;
        // cadence : durée mesurée entre deux trames, sinon durée d'un bit × 80
        double measured = rate / (steady ? frameLen : bitLen * 80);
        double fps = drop ? 29.97 : new[] { 24.0, 25.0, 30.0 }.MinBy(c => Math.Abs(c - measured));
        uint user = 0;
        for (int i = 0; i < 8; i++) user |= (uint)Field(4 + 8 * i, 4) << (4 * i);
        // L'étiquette date du début de la trame : elle vient de finir, une image s'est écoulée.
        Frame?.Invoke(Timecode.After(h, m, s, f, fps, 1), user);
    }

    private int Field(int start, int len) => (int)(uint)((reg >> start) & (UInt128)((1u << len) - 1));
}

/// <summary>
/// Décodeur MTC (MIDI Time Code) : les huit quarts d'image (message F1) portent chacun un
/// morceau du temps ; quand les huit sont arrivés dans l'ordre, le temps complet est émis.
/// </summary>
public sealed class MtcDecoder
{
    private readonly int[] pieces = new int[8];
    private int seen;       // masque des morceaux reçus depuis le morceau 0
    private int expected;   // prochain morceau attendu

    /// <summary>Temps reconstitué, tous les huit quarts d'image (soit deux images).</summary>
    public event Action<Timecode>? Time;

    /// <summary>Octet de données d'un quart d'image (0nnn dddd : numéro du morceau, valeur).</summary>
    public void QuarterFrame(int data)
    {
        int piece = (data >> 4) & 7;
        if (piece == 0) seen = 0;
        else if (piece != expected) { seen = 0; expected = 0; return; } // trou ou lecture à l'envers : on attend le prochain départ
        pieces[piece] = data & 0x0F;
        seen |= 1 << piece;
        expected = (piece + 1) & 7;
        if (piece != 7 || seen != 0xFF) return;

        int rateCode = (pieces[7] >> 1) & 3;
        double fps = rateCode switch { 0 => 24, 1 => 25, 2 => 29.97, _ => 30 };
        int n = (int)Math.Round(fps);
        int f = pieces[0] | (pieces[1] & 1) << 4, s = pieces[2] | (pieces[3] & 3) << 4;
        int m = pieces[4] | (pieces[5] & 3) << 4, h = pieces[6] | (pieces[7] & 1) << 4;
        if (f >= n || s > 59 || m > 59 || h > 23) return;
        // Le temps porté date du morceau 0 : deux images se sont écoulées depuis.
        Time?.Invoke(Timecode.After(h, m, s, f, fps, 2));
    }
}
