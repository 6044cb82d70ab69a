/*
 * Follows the performer's voice through the prompter script. Microphone samples go to a
 * SpeechListener, its partial and final texts feed a PrompterFollower, and each page the follower
 * picks is sent to the CallboardServer through PrompterGoto. Moves made elsewhere on the server
 * flow back the other way and resync the follower, except the echo of our own moves, which is
 * recognised by the thread that issued them. The gate lock guards the follower, the disposed flag
 * and the optional recording and journal against the audio callback. The constructor must open the
 * mic before it builds the listener, and Dispose unhooks events before it stops the mic outside
 * the lock.
 */
using System.Text;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;
using NAudio.Wave;

namespace DorviVex.Mac;

/// <summary>Le prompteur « à la voix » Mac : capture micro, reconnaissance
/// (lexique + Vosk), PrompterFollower, et le lien entre la lecture du
/// prompteur sur le CallboardServer et la voix.</summary>
public sealed class MacPrompterVoice : IDisposable
{
    /// <summary>
    /// Category name passed to AppLog for every entry this class writes.
    /// </summary>
    private const string Log = "prompteur";

    private readonly CallboardServer server;
    private readonly PrompterScript script;
    private readonly PrompterFollower follower;
    private readonly IMicSource mic;
    private readonly SpeechListener listener;
    private readonly WaveFileWriter? wav;
    private readonly StreamWriter? journal;
    /// <summary>
    /// Taken by OnSamples, OnServerMoved, Heard and Dispose; Moved takes no lock of its own.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Set once in Dispose under gate; a callback that arrives afterwards returns without touching
    /// the follower or the files.
    /// </summary>
    private bool disposed;
    // Thread qui exécute notre propre PrompterGoto : OnServerMoved en ignore
    // l'écho. -1 = personne.
    private int selfThread = -1;

    /// <summary>Nom du micro — affiché en sous-titre.</summary>
    public string MicName => mic.Name;
    /// <summary>Le script sur lequel le prompteur travaille.</summary>
    public PrompterScript Script => script;
    // Sous le verrou : les callbacks audio modifient le suivi.
    public string Heard { get { lock (gate) return follower.Heard; } }

    public MacPrompterVoice(CallboardServer server, PrompterScript script, Func<IMicSource> openMic, string language)
    {
        this.server = server;
        this.script = script;

        // Langue du lexique.
        string lang = SpeechModels.Get(language).Code;
        SpeechWords.Language = lang;
        var pages = Prompter.Pages(script);
        follower = new PrompterFollower(pages.Select(p => p.Text));
        // Following starts at the page the server currently shows, not at page zero.
        follower.Sync(server.PrompterState.Pos);

        // The recogniser's vocabulary is every token of the script, plus each non-empty piece
        // around an apostrophe, so l'acteur adds l'acteur, l and acteur.
        var vocab = new HashSet<string>();
        foreach (string w in pages.SelectMany(p => SpeechWords.Tokens(p.Text)))
        {
            vocab.Add(w);                 // forme entière
            foreach (string part in w.Split('\''))
                if (part.Length > 0)
                    vocab.Add(part);      // morceaux des élisions
        }

        // Le micro d'abord : il donne le taux d'échantillonnage dont Vosk
        // a besoin.
        mic = openMic();
        // One space-joined line per page; pages that yield no tokens are dropped.
        var lines = pages.Select(p => string.Join(' ', SpeechWords.Tokens(p.Text))).Where(l => l.Length > 0);
        // If the listener can't be built, the mic that is already open is released before
        // rethrowing, because Dispose never runs on a half-built object.
        try
        {
            listener = new SpeechListener(mic.SampleRate, vocab, lang, lines);
        }
        catch
        {
            mic.Dispose();
            throw;
        }

        // Journal d'écoute (option) : DORVIVEX_PROMPTEUR_JOURNAL=1
        // conserve un .wav du micro et un .txt — ce que Vosk a entendu et ce
        // qui a décidé les déplacements. L'horodatage du journal est le temps
        // Vosk.
        if (Environment.GetEnvironmentVariable("DORVIVEX_PROMPTEUR_JOURNAL") == "1")
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      "DorviVex", "journal-prompteur");
            Directory.CreateDirectory(dir);
            string stem = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // 16-bit mono at the mic's rate, matching the short samples that OnSamples writes.
            wav = new WaveFileWriter(stem + ".wav", new WaveFormat(mic.SampleRate, 16, 1));
            // AutoFlush puts each journal line on disk as soon as it is written.
            journal = new StreamWriter(stem + ".txt", false, new UTF8Encoding(false)) { AutoFlush = true };
            journal.WriteLine($"micro {mic.Name}, {pages.Count} écrans, départ écran {follower.Current + 1}");
        }

        // Partial and final results both go through Moved; only a final result also journals the
        // follower's LastSearch, and only when it is non-empty.
        listener.PartialText += t =>
        {
            Note("…", t);
            Moved(follower.Partial(t));
        };
        listener.FinalText += t =>
        {
            Note("=", t);
            Moved(follower.Final(t));
            if (follower.LastSearch.Length > 0)
                Note("~", follower.LastSearch);
        };
        // Hooks are added before Start; if Start throws, the server hook is removed and the mic
        // and listener are released before rethrowing.
        server.PrompterChanged += OnServerMoved;
        mic.Samples += OnSamples;
        try
        {
            mic.Start();
        }
        catch
        {
            server.PrompterChanged -= OnServerMoved;
            mic.Dispose();
            listener.Dispose();
            wav?.Dispose();
            journal?.Dispose();
            throw;
        }
        AppLog.Info(Log, Loc.T("Prompteur à la voix : écoute sur {0}", mic.Name));
    }

    private void OnSamples(short[] pcm, int n)
    {
        lock (gate)
        {
            if (disposed)
                return;
            if (wav is not null)
            {
                // n counts samples and each 16-bit sample is two bytes, so 480 samples become 960
                // raw bytes in the WAV.
                var b = new byte[n * 2];
                Buffer.BlockCopy(pcm, 0, b, 0, n * 2);
                wav.Write(b, 0, b.Length);
            }
            listener.Feed(pcm, n);
            // Pause prolongée : le suivi peut avancer sur le silence
            // (PrompterFollower.Idle).
            Moved(follower.Idle(listener.PauseFor));
        }
    }

    private void Moved(int? page)
    {
        // A null page means the follower stays put: nothing is journaled or sent.
        if (page is not { } i) return;
        Note("→", $"écran {i + 1}{(follower.LastJump is { Resync: true } ? " (recalage)" : "")}");
        if (server.PrompterState.Playing)
        {
            // Pendant une lecture, la voix ne déplace pas le prompteur :
            // le suivi se recale sur la position du serveur.
            follower.Sync(server.PrompterState.Pos);
            return;
        }
        // Les recalages vont aussi au journal applicatif.
        if (follower.LastJump is { Resync: true })
            AppLog.Info(Log, Loc.T("Prompteur recalé à la voix sur l'écran {0}", i + 1));
        // The calling thread is recorded so that a PrompterChanged raised on this thread by
        // PrompterGoto is skipped in OnServerMoved; the finally clears it even if the move throws.
        selfThread = Environment.CurrentManagedThreadId;
        try { server.PrompterGoto(i); } finally { selfThread = -1; }
    }

    private void OnServerMoved()
    {
        // Nos propres déplacements ont déjà géré le suivi dans Moved : ici ne
        // passent que les commandes venues d'ailleurs.
        if (Environment.CurrentManagedThreadId == selfThread)
            return;
        lock (gate)
        {
            if (disposed)
                return;
            var s = server.PrompterState;
            // The follower is resynced only when the server really points elsewhere; an equal
            // position leaves its state untouched.
            if (s.Pos != follower.Current)
            {
                Note("main", $"écran {s.Pos + 1}");
                follower.Sync(s.Pos);
            }
        }
    }

    private void Note(string kind, string text)
    {
        // Nothing is written when no journal is open or the text is empty, and write errors are
        // swallowed so journaling can't break listening.
        if (journal is null || text.Length == 0)
            return;
        // Each line is the Vosk time in seconds, right-aligned over eight characters with two
        // decimals, then the kind marker and the text, for example "   12.50 = bonjour".
        try { journal.WriteLine($"{listener.Seconds,8:0.00} {kind} {text}"); } catch { }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
                return;
            // Flag and unhooking happen under the lock, so a sample callback that was already
            // waiting on gate sees disposed and returns.
            disposed = true;
            server.PrompterChanged -= OnServerMoved;
            mic.Samples -= OnSamples;
        }
        // Le micro s'arrête hors du verrou : son callback prend le même
        // verrou.
        mic.Dispose();
        listener.Dispose();    // libère le recogniseur natif
        lock (gate)
        {
            // The files close last, after the mic and listener have stopped.
            wav?.Dispose();
            journal?.Dispose();
        }
        AppLog.Info(Log, Loc.T("Prompteur à la voix arrêté"));
    }
}
