namespace DorviVex.Core;

/// <summary>
/// Analyse en direct de ce qui passe dans les haut-parleurs : le niveau
/// d'ensemble, l'énergie dans le grave (grosse caisse) et une estimation du
/// tempo. Ne touche jamais le son joué : l'analyseur reçoit une copie des
/// échantillons.
///
/// Pure et sans entrée audio : des échantillons en entrée, un instantané
/// en sortie. C'est ce qui rend le détecteur testable sans carte son.
/// </summary>
public sealed class BeatAnalyzer
{
    private readonly int rate;
    private const int Window = 256;            // soit 5,8 ms à 44,1 kHz

    // Filtre passe-bas RC à ~150 Hz, état réutilisé d'un appel à l'autre.
    private double lowState;

    private double levelEnv;   // niveau d'ensemble, rapporté à son propre maximum récent
    private double bassEnv;    // énergie des graves, idem
    private double bassAvg = 1e-6;    // moyenne mobile lente de l'énergie des graves
    private double peakLevel = 1e-6, peakBass = 1e-6; // maxima lents (~8 s)

    // Accumulation de la fenêtre en cours, d'un appel à l'autre.
    private double accLevel, accBass;
    private int accN;

    private long samples;          // échantillons vus depuis le départ
    private long lastOnsetSample = long.MinValue / 2;
    private readonly List<double> intervals = new();

    public double Level => levelEnv;
    public double Bass => bassEnv;
    public double Bpm { get; private set; }
    /// <summary>Position dans le flux, en secondes : à rapprocher des
    /// horodatages de lecture.</summary>
    public double Seconds => samples / (double)rate;

    /// <summary>Sensibilité du détecteur de grosse caisse : l'énergie des
    /// graves doit dépasser cette marge au-dessus de sa moyenne lente.</summary>
    public double Sensitivity { get; set; } = 1.4;

    /// <summary>Déclenché à chaque grosse caisse détectée, avec la position
    /// dans le flux (<see cref="Seconds"/>) plutôt que l'horloge murale.</summary>
    public event Action<double>? Onset;

    public BeatAnalyzer(int sampleRate) => rate = sampleRate;

    /// <summary>Analyse des échantillons mono déjà mélangés, par fenêtre de
    /// <see cref="Window"/> échantillons.</summary>
    public void Process(ReadOnlySpan<float> mono)
    {
        double a = 1 - Math.Exp(-2 * Math.PI * 150 / rate); // coefficient du passe-bas
        foreach (var x in mono)
        {
            lowState += a * (x - lowState);
            accLevel += x * x;
            accBass += lowState * lowState;
            accN++;
            samples++;
            if (accN >= Window)
            {
                double level = Math.Sqrt(accLevel / accN);
                double bass = Math.Sqrt(accBass / accN);
                accLevel = accBass = 0;
                accN = 0;
                Step(level, bass);
            }
        }
    }

    private void Step(double level, double bass)
    {
        double dt = (double)Window / rate;
        peakLevel = Math.Max(level, peakLevel * Math.Exp(-dt / 8));
        peakBass = Math.Max(bass, peakBass * Math.Exp(-dt / 8));
        double rl = level / Math.Max(peakLevel, 1e-4);
        double rb = bass / Math.Max(peakBass, 1e-4);
        // Attaque instantanée, relâchement de ~120 ms.
        levelEnv = rl > levelEnv ? rl : levelEnv + (rl - levelEnv) * (1 - Math.Exp(-dt / 0.12));
        bassEnv = rb > bassEnv ? rb : bassEnv + (rb - bassEnv) * (1 - Math.Exp(-dt / 0.1));

        bassAvg += (bass - bassAvg) * (1 - Math.Exp(-dt / 0.6));

        // Grosse caisse : pic d'énergie grave au-dessus de la moyenne lente,
        // avec un temps mort de 280 ms.
        long minGap = (long)(0.28 * rate);
        if (bass > bassAvg * Sensitivity && bass > peakBass * 0.3 && samples - lastOnsetSample > minGap)
        {
            if (lastOnsetSample > 0)
            {
                double iv = (samples - lastOnsetSample) / (double)rate;
                if (iv < 2) { intervals.Add(iv); if (intervals.Count > 16) intervals.RemoveAt(0); }
                Bpm = Tempo.FromIntervals(intervals);
            }
            lastOnsetSample = samples;
            Onset?.Invoke(Seconds);
        }
    }
}
