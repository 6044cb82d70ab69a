using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DorviVex.Core;

/// <summary>
/// Écoute les répliques réalisateur et donne le top quand l'acteur a dit sa ligne.
/// Une seule reconnaissance sur le flux micro, avec une grammaire courte (le vocabulaire,
/// la ligne et la phrase clé) : la ligne est suivie, la phrase clé de secours aussi. Le
/// silence qui suit se mesure sur le niveau brut du micro. La ligne reconnue s'écrit
/// dans le journal. Le micro d'écoute est celui des répliques (Microphone), sinon celui
/// du système.
/// </summary>
public sealed class SpeechCue : IDisposable
{
    /// <summary>La régie transmet cette clé au fil de scène ; elle ne s'y envoie jamais.</summary>
    public const string KeyPrefix = "🎤";
    const string Log = "répliques";

    readonly object gate = new();
    MicInput? mic;                // micro privé, celui des répliques
    string? micName;              // son nom demandé, pour permuter au besoin
    SpeechListener? listener;
    LineFollower? follower, keyFollower;
    string? key;                  // lié pendant l'attente
    string? line;                 // ligne à tenir pour ce top
    string? keyPhrase;            // phrase clé de secours pour ce top
    double fallback;              // délai de secours, 0 = aucun
    double startedAt;             // position d'écoute au top, le secours s'y mesure
    bool releasing;
    bool released;                // le top a été envoyé
    int generation;               // un Start démarré puis annulé a fini : sans ça il ressuscite l'écoute

    /// <summary>Les mots à supposer dans la ligne. Chaque top bâtit sa grammaire avec.</summary>
    public System.Func<IEnumerable<string>> Vocabulary { get; set; } = () => Array.Empty<string>();

    /// <summary>Le micro des répliques, nom d'un périphérique, null ou "" pour celui du
    /// système. Lu à chaque top : la permutation se fait avant l'attente.</summary>
    public System.Func<string?> Microphone { get; set; } = () => null;

    /// <summary>La langue de reconnaissance ; elle règle aussi SpeechWords.Language.</summary>
    public System.Func<string?> Language { get; set; } = () => null;

    /// <summary>Débit d'une source extérieure (Push) : aucun micro n'est alors ouvert.</summary>
    public int? ExternalRate { get; set; }

    /// <summary>Échantillons venus d'une source extérieure, traités comme ceux du micro.</summary>
    public void Push(short[] pcm, int n) => OnSamples(pcm, n);

    /// <summary>Un top détecté : la régie allume le vert et laisse passer la suite.</summary>
    public event System.Action<string>? Release;

    /// <summary>Ce que le micro a entendu jusqu'ici, le mot par mot de la régie.</summary>
    public string Heard
    {
        get { lock (gate) return follower?.Heard ?? ""; }
    }

    /// <summary>Temps de recours encore libre, en secondes, le bouton de la régie se cadence
    /// dessus ; rien sans recours (réglé à 0) ou sans attente.</summary>
    public double? FallbackLeft
    {
        get
        {
            lock (gate)
                return key != null && listener != null && fallback > 0
                    ? System.Math.Max(0, fallback - (listener.Seconds - startedAt))
                    : null;
        }
    }

    /// <summary>Le micro tourne et écoute une réplique.</summary>
    public bool Listening
    {
        get { lock (gate) return key != null && listener != null; }
    }

    /// <summary>Phrase clé déclarée pour la réplique en cours d'écoute : son arrivée compte
    /// comme les mots de la ligne.</summary>
    public string? KeyPhrase
    {
        get { lock (gate) return key == null ? null : keyPhrase; }
    }

    /// <summary>Dernière panne (langue absente, micro introuvable…), affichée à la régie.</summary>
    public string? Problem { get; private set; }

    /// <param name="payload">clé + ligne (réplique) + délai de secours en secondes (réglé,
    /// 0 : aucun) + bouton « Sans préciser » (1) + phrase clé, tous \u001F.</param>
    public void Start(string payload)
    {
        var parts = payload.Split('\u001F');
        if (parts.Length < 2) return;
        double fb = parts.Length > 2
            && double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        bool loose = parts.Length > 3 && parts[3] == "1";
        string? keyPhrase = parts.Length > 4 && SpeechWords.Keys(parts[4]).Length > 0
            ? parts[4].Trim() : null;
        int gen, rate;
        lock (gate)
        {
            key = parts[0];
            line = parts[1];
            this.keyPhrase = keyPhrase;
            fallback = fb;
            releasing = released = false;
            listener?.Dispose();              // un ancien top encore ouvert cède la place
            listener = null;
            follower = keyFollower = null;
            gen = ++generation;               // le démarrage peut tarder : voir plus bas

            try
            {
                EnsureMic();
                rate = ExternalRate ?? mic!.SampleRate;
            }
            catch (System.Exception ex)
            {
                Failed(ex, parts[0], fb);
                return;
            }
        }

        try
        {
            // Le vocabulaire, la ligne et la phrase clé.
            var all = Vocabulary().Append(parts[1]).Append(keyPhrase ?? "").ToList();
            // Les mots, et aussi leurs morceaux autour des apostrophes.
            var vocab = all.SelectMany(SpeechWords.Tokens)
                .SelectMany(t => t.Split('\'').Where(s => s.Length > 0).Prepend(t))
                .ToHashSet();
            // Chaque entrée en phrase entière, pour la grammaire.
            var phrases = all
                .Select(t => string.Join(' ', SpeechWords.Tokens(t)))
                .Where(t => t.Length > 0);
            var code = SpeechModels.Get(Language()).Code;
            SpeechWords.Language = code;   // Temps d'écoute et suivi de la ligne en tiennent compte
            var created = new SpeechListener(rate, vocab, code, phrases);

            lock (gate)
            {
                if (gen != generation) { created.Dispose(); return; }  // le GO est parti pendant le démarrage
                listener = created;
                listener.PartialText += t =>
                {
                    Hit(follower?.Partial(t));
                    Hit(keyFollower?.Partial(t), byKey: true);
                };
                listener.FinalText += t => { Hit(follower?.Final(t)); Hit(keyFollower?.Final(t), byKey: true); };
                follower = new LineFollower(new[] { parts[1] })
                {
                    LooseCoverage = loose ? 0 : 0.5
                };
                keyFollower = keyPhrase != null
                    ? new LineFollower(new[] { keyPhrase }) { LooseCoverage = 0 }
                    : null;
                startedAt = 0;
                Problem = null;
            }
            AppLog.Info(Log, Loc.T("Écoute : « {0} »", Short(parts[1]))
                + (fb > 0 ? Loc.T(" (secours {0:0.#} s)", fb) : "")
                + (keyPhrase != null ? Loc.T(" — phrase clé « {0} »", keyPhrase) : ""));
        }
        catch (System.Exception ex)
        {
            // Annulé pendant le démarrage : rien n'est dû, ni écoute ni récupérable.
            lock (gate)
            {
                if (gen != generation) return;
                Failed(ex, parts[0], fb);
            }
        }
    }

    /// <summary>Le micro ne répond pas : la réplique attend le GO, ou le délai de secours
    /// s'il est réglé. Langue absente du disque : téléchargement en arrière-plan.</summary>
    void Failed(System.Exception ex, string k, double fb)
    {
        Problem = ex.Message;
        listener = null;
        follower = keyFollower = null;
        if (ex is SpeechModelMissingException missing)
            SpeechModels.EnsureAsync(missing.Lang.Code).ContinueWith(t =>
            {
                if (t.IsFaulted)
                    AppLog.Warn(Log, Loc.T("Téléchargement du modèle {0} impossible : {1}",
                        missing.Lang.Name, t.Exception?.InnerException?.Message ?? ""));
            });
        AppLog.Warn(Log, Loc.T("Écoute impossible ({0}) : la réplique attend le GO",
            ex.Message) + (fb > 0 ? Loc.T(" ou le délai de secours.") : "."));
        if (fb > 0) FallbackTimer(k, fb);       // pas plus d'attente qu'annoncé au démarrage
    }

    public void Stop()
    {
        lock (gate)
        {
            generation++;               // un démarrage encore en cours s'annule à l'arrivée
            if (key == null) return;
            key = null;
            line = null;
            follower = keyFollower = null;
            listener?.Dispose();
            listener = null;
        }
    }

    /// <summary>La clé de la réplique en attente, null sinon.</summary>
    public string? WaitingKey
    {
        get { lock (gate) return key; }
    }

    void EnsureMic()
    {
        if (ExternalRate.HasValue) return;
        var want = Microphone();                      // vide ou absent : le micro du système
        if (mic != null && micName == want) return;
        var old = mic;
        if (old != null)
        {
            old.Samples -= OnSamples;
            _ = System.Threading.Tasks.Task.Run(old.Dispose);   // libéré en arrière-plan
        }
        mic = null;
        string? id = null;
        if (!string.IsNullOrWhiteSpace(want))
        {
            // L'utilisateur a choisi : pas de repli silencieux si ce micro a disparu entre-temps.
            var dev = MicInput.Devices().FirstOrDefault(d => d.Name.Contains(want,
                System.StringComparison.OrdinalIgnoreCase));
            if (dev.Id == null)
                throw new System.InvalidOperationException(Loc.T("micro « {0} » introuvable", want));
            id = dev.Id;
        }
        var created = new MicInput(id);
        created.Samples += OnSamples;
        created.Start();
        mic = created;
        micName = want;
        AppLog.Info(Log, Loc.T("Micro des répliques : {0} ({1} Hz)", created.Name, created.SampleRate));
    }

    void OnSamples(short[] pcm, int n)
    {
        string? toRelease = null;
        lock (gate)
        {
            if (key == null || listener == null || follower == null || released) return;
            listener.Feed(pcm, n);
            if (!releasing)
                Hit(follower.Idle(listener.PauseFor));    // le silence depuis la dernière syllabe
            if (!releasing && fallback > 0 && listener.Seconds - startedAt >= fallback)
            {
                AppLog.Warn(Log, Loc.T("Réplique non reconnue après {0:0.#} s : délai de secours, la régie continue (« {1} »).",
                    fallback, Short(line ?? "")));
                releasing = true;                   // on cesse de juger, la régie passe à la suite
            }
            if (releasing) { released = true; toRelease = key; }
        }
        if (toRelease != null) Release?.Invoke(toRelease);
    }

    /// <summary>Le top part maintenant : aucun mot de plus ne nourrira le suivi.</summary>
    void Hit(LineFollower.Hit? hit, bool byKey = false)
    {
        if (hit == null || releasing || listener == null) return;
        releasing = true;
        if (byKey)
            AppLog.Warn(Log, Loc.T("Phrase clé de secours « {0} » entendue : la régie continue (réplique attendue : « {1} »).",
                keyPhrase ?? "", Short(line ?? "")));
        else
            AppLog.Info(Log, Loc.T("Réplique reconnue ({0:P0} des mots{1}) : « {2} »", hit.Coverage,
                hit.Loose ? Loc.T(", approximative") : "", Short(line ?? "")));
    }

    async System.Threading.Tasks.Task FallbackTimer(string k, double seconds)
    {
        await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(seconds));
        bool go;
        lock (gate) { go = key == k && !releasing; if (go) releasing = released = true; }
        if (!go) return;
        AppLog.Warn(Log, Loc.T("Délai de secours écoulé : la régie continue."));
        Release?.Invoke(k);
    }

    static string Short(string s) => s.Length <= 60 ? s : s[..57] + "…";

    public void Dispose()
    {
        Stop();
        MicInput? old;
        lock (gate) { old = mic; mic = null; micName = null; }   // le micro des répliques est à nous seul
        if (old != null)
        {
            old.Samples -= OnSamples;
            old.Dispose();
        }
    }
}
