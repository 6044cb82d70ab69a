using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace DorviVex.Core;

public static class Tempo
{
    /// <summary>Tempo d’après les intervalles entre temps détectés (s). 60/médiane, ramené en 70–180.</summary>
    public static double FromIntervals(IReadOnlyList<double> iv)
    {
        if (iv.Count < 3) return 0;
        var sorted = iv.OrderBy(x => x).ToList();
        double med = sorted[sorted.Count / 2];
        if (med <= 0) return 0;
        double bpm = 60 / med;
        while (bpm < 70) bpm *= 2;
        while (bpm > 180) bpm /= 2;
        return Math.Round(bpm, 1);
    }
}

/// <summary>
/// Horloge musicale : donne en continu le tempo et émet les battements. Les sources (tap, horloge
/// MIDI, détection audio) règlent le tempo et posent chacune leur battement ; entre deux, le
/// métronome continue seul au tempo courant.
/// </summary>
public sealed class TempoClock
{
    public double Bpm { get; private set; } = 120;
    /// <summary>"tap" | "midi" | "audio" — d'où vient le tempo courant.</summary>
    public string Source { get; private set; } = "";
    /// <summary>Instant du dernier battement (s). NaN = aucun.</summary>
    public double LastBeat { get; private set; } = double.NaN;
    /// <summary>Nombre de battements émis depuis le démarrage (pour calculer la position de mesure).</summary>
    public long Beats { get; private set; }
    /// <summary>Appelé sur chaque battement, depuis le thread qui a poussé le temps.</summary>
    public event Action? Beat;

    public const double MinBpm = 30, MaxBpm = 300;
    private readonly List<double> taps = [];
    private readonly List<double> clockTicks = [];
    private long clockCount;

    /// <summary>Un tap (bouton, touche Espace, ou poke API). Le tempo est la moyenne des derniers
    /// intervalles entre taps.</summary>
    public void Tap(double t)
    {
        if (taps.Count > 0 && t - taps[^1] < 0.20) return;      // double-déclenchement
        if (taps.Count > 0 && t - taps[^1] > 2.5) taps.Clear(); // pause trop longue : on repart à zéro
        taps.Add(t);
        if (taps.Count > 8) taps.RemoveAt(0);
        if (taps.Count >= 2)
        {
            var ivs = taps.Zip(taps.Skip(1), (a, b) => b - a).ToList();
            Bpm = Math.Clamp(Math.Round(60.0 / ivs.Average(), 1), MinBpm, MaxBpm);
            Source = "tap";
        }
        Fire(t);
    }

    /// <summary>Impulsion d'horloge MIDI (24 par noire).</summary>
    public void ClockTick(double t)
    {
        clockTicks.Add(t);
        if (clockTicks.Count > 24 * 4 + 1) clockTicks.RemoveAt(0);
        if (clockTicks.Count >= 25)
        {
            double span = clockTicks[^1] - clockTicks[0];
            if (span > 0) Bpm = Math.Clamp(Math.Round(60.0 / (span / (clockTicks.Count - 1) * 24), 1), MinBpm, MaxBpm);
            Source = "midi";
        }
        if (++clockCount % 24 == 0) Fire(t);                     // un battement par noire = métronome
    }

    public void MidiStart(double t) { clockTicks.Clear(); clockTicks.Add(t); clockCount = 0; Fire(t); }

    /// <summary>Attaque repérée par l'analyseur audio, avec le tempo mesuré (0 = inconnu). Ignorée
    /// tant que l'horloge MIDI est active.</summary>
    public void AudioOnset(double t, double bpm)
    {
        if (Source == "midi" && clockTicks.Count > 0 && t - clockTicks[^1] < 1.0) return; // l'horloge a le dernier mot
        if (bpm > 0) { Bpm = bpm; Source = "audio"; }
        Fire(t);
    }

    /// <summary>Entre deux attaques, le métronome continue seul au tempo courant, phase calée sur
    /// le dernier battement ; après une longue pause, il repart à l'instant donné.</summary>
    public void Poll(double t)
    {
        if (double.IsNaN(LastBeat) || Bpm <= 0 || Source == "") return;
        double period = 60.0 / Bpm;
        if (t - LastBeat > 2 * period) { Fire(t); return; }       // pause longue : on repart ici
        if (t - LastBeat >= period * 1.02) Fire(LastBeat + period);
    }

    private void Fire(double t) { LastBeat = t; Beats++; Beat?.Invoke(); }

    /// <summary>Impulsion décroissante depuis le dernier temps : 1 au battement, puis exp(-Δt/decay).
    /// 0 = aucun temps encore.</summary>
    public double Pulse(double t, double decay = 0.18) =>
        double.IsNaN(LastBeat) ? 0 : Math.Exp(-Math.Max(0, t - LastBeat) / Math.Max(0.02, decay));

}

/// <summary>
/// Entrées audio live pour la boîte de dialogue Audio : un micro ou l'entrée de ligne, ou la sortie
/// audio de ce PC (loopback). Le signal, ramené en mono, alimente l'analyseur de temps.
/// </summary>
public sealed class LiveAudioInput : IDisposable
{
    public BeatAnalyzer Analyzer { get; }
    public string Name { get; }
    private readonly IWaveIn capture;
    public const string LoopbackId = "loopback";

    /// <summary>(id, nom) pour remplir le choix d'entrée : la sortie de ce PC en premier.</summary>
    public static List<(string id, string name)> Devices()
    {
        var list = new List<(string, string)> { (LoopbackId, Loc.T("Ce que joue ce PC (sortie audio)")) };
        try
        {
            using var en = new MMDeviceEnumerator();
            foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                list.Add((d.ID, d.FriendlyName));
        }
        catch { }
        return list;
    }

    public LiveAudioInput(string deviceId)
    {
        if (deviceId == LoopbackId)
        {
            capture = new WasapiLoopbackCapture();
            Name = Loc.T("Ce que joue ce PC (sortie audio)");
        }
        else
        {
            using var en = new MMDeviceEnumerator();
            var dev = en.GetDevice(deviceId);
            Name = dev.FriendlyName;
            capture = new WasapiCapture(dev);
        }
        var fmt = capture.WaveFormat;
        Analyzer = new BeatAnalyzer(fmt.SampleRate);
        int ch = Math.Max(1, fmt.Channels);
        bool isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat ||
                       (fmt is WaveFormatExtensible && fmt.BitsPerSample == 32);
        float[] mono = [];
        capture.DataAvailable += (_, e) =>
        {
            int sampleBytes = fmt.BitsPerSample / 8;
            int frames = e.BytesRecorded / (sampleBytes * ch);
            if (mono.Length < frames) mono = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                double s = 0;
                for (int c = 0; c < ch; c++)
                {
                    int o = (i * ch + c) * sampleBytes;
                    s += isFloat ? BitConverter.ToSingle(e.Buffer, o) :
                         sampleBytes switch
                         {
                             3 => ((e.Buffer[o] | (e.Buffer[o + 1] << 8) | (((sbyte)e.Buffer[o + 2]) << 16)) / 8388608.0),
                             2 => BitConverter.ToInt16(e.Buffer, o) / 32768.0,
                             _ => BitConverter.ToInt32(e.Buffer, o) / 2147483648.0
                         };
                }
                mono[i] = (float)(s / ch);
            }
            Analyzer.Process(mono.AsSpan(0, frames));
            Interlocked.Exchange(ref lastDataMs, Environment.TickCount64);
        };
        capture.RecordingStopped += (_, e) => Stopped?.Invoke(e.Exception?.Message ?? "");
        try { capture.StartRecording(); }
        catch { capture.Dispose(); throw; }
    }

    private long lastDataMs = Environment.TickCount64;
    /// <summary>Aucune donnée depuis 150 ms : la source ne fournit plus rien.</summary>
    public bool Silent => Environment.TickCount64 - Interlocked.Read(ref lastDataMs) > 150;

    /// <summary>Déclenché si la capture s'arrête (entrée débranchée…).</summary>
    public event Action<string>? Stopped;

    public void Dispose() { try { capture.StopRecording(); } catch { } capture.Dispose(); }
}

/// <summary>
/// Internationalisation de l'Interface. Un catalogue data/lang/&lt;code&gt;.json fait correspondre
/// chaque texte français à sa traduction. Le français est la langue pleine : si le catalogue est
/// indisponible (absent, fichier illisible), il tient lieu de repli — une erreur de catalogue ne
/// dégrade jamais l'outil utilisé en direct.
/// </summary>
public static class Loc
{
    public sealed record Language(string Code, string Name);
    public static readonly Language[] Languages =
    [
        new("en", "English"), new("de", "Deutsch"), new("es", "Español"),
        new("fr", "Français"), new("it", "Italiano"), new("zh", "中文"),
    ];

    public const string French = "fr";
    public const string Default = "en";
    /// <summary>Langue retenue à partir de la culture de Windows, ou l'anglais.</summary>
    public static string FromSystem()
    {
        string c = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        return Languages.Any(l => l.Code == c) ? c : Default;
    }

    public static string Current { get; private set; } = French;
    private static Dictionary<string, string> table = new(StringComparer.Ordinal);

    /// <summary>Les textes français demandés mais absents du catalogue, triés. Sert à vérifier
    /// qu'un catalogue couvre toute l'Interface.</summary>
    private static readonly SortedSet<string> missing = new(StringComparer.Ordinal);
    public static IReadOnlyCollection<string> Missing => missing;

    public static string NameOf(string code)
    {
        return Languages.FirstOrDefault(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase))?.Name ?? code;
    }

    /// <summary>Charge une langue. Catalogue manquant ou illisible : repli sur le français.</summary>
    public static void Load(string dataDir, string code)
    {
        Current = string.IsNullOrWhiteSpace(code) ? French : code.Trim().ToLowerInvariant();
        table = new Dictionary<string, string>(StringComparer.Ordinal);
        missing.Clear();
        if (Current == French || dataDir == null) return;
        string path = System.IO.Path.Combine(dataDir, "lang", Current + ".json");
        try
        {
            if (!System.IO.File.Exists(path))
            {
                AppLog.Warn("langue", $"Catalogue introuvable : {path} — affichage en français.");
                return;
            }
            var d = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(path));
            if (d != null) foreach (var (k, v) in d)
                    if (!string.IsNullOrEmpty(v)) table[k] = v;
            AppLog.Info("langue", T("{0} : {1} textes chargés.", NameOf(Current), table.Count));
        }
        catch (Exception e) { AppLog.Error("langue", $"Catalogue {path} illisible : {e.Message} — affichage en français."); }
    }

    /// <summary>Traduction du texte : inchangé en français, repli sur le français (et note du
    /// manque) si le catalogue n'en a pas.</summary>
    public static string T(string french)
    {
        if (table.Count == 0) return french;
        if (table.TryGetValue(french, out var v)) return v;
        missing.Add(french);
        return french;
    }

    /// <summary>Phrase composée : le motif français est traduit, puis comblé (format .NET dans les
    /// deux langues — un catalogue n'a donc pas à savoir l'ordre des valeurs).</summary>
    public static string T(string frenchPattern, params object[] args)
    {
        string pattern = T(frenchPattern);
        try { return string.Format(pattern, args); }
        catch (FormatException) { AppLog.Warn("langue", T("Motif invalide « {0} » — texte français utilisé.").Replace("{0}", pattern)); return string.Format(frenchPattern, args); }
    }
}
