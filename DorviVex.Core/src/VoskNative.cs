using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace DorviVex.Core;

/// <summary>
/// Vosk relié en direct par P/Invoke, sans package ; les modèles sont des dossiers. Les
/// chaînes de retour sont rendues par la lib jusqu'au prochain appel : elles se lisent
/// tout de suite.
/// </summary>
internal static class VoskNative
{
    const string Lib = "libvosk";

    [DllImport(Lib)] public static extern void vosk_set_log_level(int level);
    [DllImport(Lib)] public static extern nint vosk_model_new(byte[] path);
    [DllImport(Lib)] public static extern void vosk_model_free(nint model);
    [DllImport(Lib)] public static extern nint vosk_recognizer_new(nint model, float rate);
    [DllImport(Lib)] public static extern nint vosk_recognizer_new_grm(nint model, float rate, byte[] grammar);
    [DllImport(Lib)] public static extern int vosk_recognizer_accept_waveform_s(nint rec, short[] data, int length);
    [DllImport(Lib)] public static extern nint vosk_recognizer_result(nint rec);
    [DllImport(Lib)] public static extern nint vosk_recognizer_partial_result(nint rec);
    [DllImport(Lib)] public static extern void vosk_recognizer_reset(nint rec);
    [DllImport(Lib)] public static extern void vosk_recognizer_free(nint rec);

    public static byte[] Z(string s) => Encoding.UTF8.GetBytes(s + "\0");
    public static string S(nint p) => Marshal.PtrToStringUTF8(p) ?? "";
}

/// <summary>
/// Une reconnaissance vocale hors-ligne. Le modèle se charge une fois (lourd), chaque
/// <see cref="SpeechListener"/> prend ensuite ses échantillons 16 bits mono au débit du
/// micro. PartialText vient du thread du micro, FinalText aussi : le consommateur ramène
/// sur son thread d'UI.
/// </summary>
public sealed class SpeechListener : IDisposable
{
    static readonly Dictionary<string, nint> models = new();    // un modèle par chemin, gardé en mémoire
    static readonly object modelLock = new();
    /// <summary>Niveau de log de la lib : -1 silencieux. Ne sert qu'au diagnostic.</summary>
    public static int LogLevel = -1;
    readonly object recLock = new();
    nint rec;
    readonly int rate;
    public event Action<string>? PartialText;
    public event Action<string>? FinalText;
    bool muted;
    long fed;                                      // échantillons entrés
    double frameAcc;
    int frameN;
    double lastWords;                              // position du dernier mot dit
    /// <summary>Dernière position où le niveau dépasse le plancher de bruit.</summary>
    long lastVoice = long.MinValue / 2;
    double floor = 0.003;                          // plancher de bruit, lent

    public SpeechListener(int sampleRate, IEnumerable<string>? vocabulary,
        string? language = null, IEnumerable<string>? phrases = null)
    {
        var lang = SpeechModels.Get(language);
        var path = SpeechModels.Find(lang.Code)
            ?? throw new SpeechModelMissingException(lang);

        nint model;
        lock (modelLock)
            if (!models.TryGetValue(path, out model))
            {
                VoskNative.vosk_set_log_level(LogLevel);
                model = VoskNative.vosk_model_new(VoskNative.Z(path));
                if (model == nint.Zero)
                    throw new InvalidDataException(Loc.T("Modèle de reconnaissance vocale illisible : {0}", path));
                models[path] = model;
            }

        rate = sampleRate;
        if (vocabulary == null)
            rec = VoskNative.vosk_recognizer_new(model, sampleRate);
        else
        {
            /* Grammaire JSON : les mots puis les phrases, sans doublons, et « [unk] » pour
               tout le reste. Guillemets et barres obliques inverses sont ôtés. */
            var words = vocabulary.Concat(phrases ?? Array.Empty<string>()).Distinct().Append("[unk]");
            var grammar = "[" + string.Join(",",
                words.Select(w => "\"" + w.Replace("\\", "").Replace("\"", "") + "\"")) + "]";
            rec = VoskNative.vosk_recognizer_new_grm(model, sampleRate, VoskNative.Z(grammar));
        }
        if (rec == nint.Zero) throw new InvalidOperationException("vosk_recognizer_new");
    }

    public int SampleRate => rate;
    public double Seconds => (double)fed / rate;
    /// <summary>Temps écoulé depuis le dernier mot entendu.</summary>
    public double QuietFor => Seconds - lastWords;
    /// <summary>Le temps depuis le dernier mot, dès que le son est retombé depuis au moins
    /// 0,25 s ; 0 sinon.</summary>
    public double PauseFor => SilenceFor >= 0.25 ? QuietFor : 0;

    public double SilenceFor => Math.Max(0, (double)(fed - lastVoice) / rate);
    public bool Muted { get => muted; set { if (muted == value) return; muted = value; if (!value) ResetUtterance(); } }

    public void ResetUtterance()
    {
        lock (recLock)
            if (rec != nint.Zero) VoskNative.vosk_recognizer_reset(rec);
    }

    public void Feed(short[] pcm, int count)
    {
        Track(pcm, count);
        fed += count;
        if (muted) return;
        string json;
        bool final;
        lock (recLock)
        {
            if (rec == nint.Zero) return;
            final = VoskNative.vosk_recognizer_accept_waveform_s(rec, pcm, count) != 0;
            json = VoskNative.S(final ? VoskNative.vosk_recognizer_result(rec)
                                      : VoskNative.vosk_recognizer_partial_result(rec));
        }
        var text = Read(json, final ? "text" : "partial");
        if (final)
        {
            if (text.Length > 0 && text != lastPartial)
                lastWords = Math.Max(lastWords, Seconds - SilenceFor);
            lastPartial = "";
            if (text.Length > 0) FinalText?.Invoke(text);
        }
        else if (text.Length > 0)
        {
            if (text != lastPartial) { lastPartial = text; lastWords = Seconds; }  // seul un partiel nouveau compte
            PartialText?.Invoke(text);
        }
    }

    /// <summary>Le dernier partiel : un partiel qui se répète ne compte pas comme un mot
    /// nouveau.</summary>
    string lastPartial = "";

    void Track(short[] pcm, int count)
    {
        int frame = Math.Max(1, rate / 50);   // trames de 20 ms
        for (int i = 0; i < count; i++)
        {
            double s = pcm[i] / 32768.0;
            frameAcc += s * s;
            if (++frameN >= frame)
            {
                var level = Math.Sqrt(frameAcc / frameN);
                frameAcc = 0; frameN = 0;
                // Le plancher descend vite avec le silence et ne monte que lentement.
                floor = level < floor ? floor + (level - floor) * 0.2
                                      : floor + (level - floor) * 0.002;
                if (level > Math.Max(floor * 4, 0.01))
                    lastVoice = fed + i;
            }
        }
    }

    static string Read(string json, string field)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(field, out var v)
                ? (v.GetString() ?? "").Trim() : "";
        }
        catch { return ""; }
    }

    public void Dispose()
    {
        lock (recLock)
        {
            if (rec != nint.Zero) VoskNative.vosk_recognizer_free(rec);
            rec = nint.Zero;
        }
    }
}
