using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;
using SharpDX.Direct3D11;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
{
    /// <summary>Les voix des personnages, créées à la première demande.</summary>
    CueSpeaker CueVoices => cueVoices ??= new CueSpeaker();

    /// <summary>Pourquoi la voix du prompteur n'est pas branchée — affiché en clair, personne ne devine.</summary>
    public string? PrompterVoiceProblem { get; private set; }

    /// <summary>La voix du prompteur en cours, s'il y en a une.</summary>
    public PrompterVoice? PrompterVoiceNow => prompterVoice;

    /// <summary>Met en route, relance ou coupe la voix du prompteur selon le spectacle, la répétition
    /// et votre micro. Si le modèle de la langue manque, il se télécharge.</summary>
    void UpdatePrompterVoice()
    {
        var srv = callboardServer;
        var sp = show.Prompter;
        bool rehearsing = sp is not null && Prompter.Rehearsing(sp);
        bool wanted = srv is not null && sp is not null
            && (sp.VoiceFollow || rehearsing) && sp.Lines.Count > 0;

        // Une répétition change aussi ce qui est dit — le rôle, qui lit en entier ou seul le sien.
        string reh = rehearsing
            ? $"|{sp!.Rehearsal.Role}|{sp.Rehearsal.ReadAll}|{sp.Rehearsal.ReadBefore}|{string.Join(",", sp.Rehearsal.Voices.OrderBy(kv => kv.Key).Select(kv => kv.Value))}"
            : "";
        string sig = wanted
            ? $"{RuntimeHelpers.GetHashCode(sp!)}|{sp.MaxChars}|{sp.Lines.Count}"
              + $"|{keySettings.SpeechMic}|{SpeechModels.Get(show.SpeechLanguage).Code}{reh}"
            : "";
        if (sig == prompterVoiceSig) return;

        prompterVoiceSig = sig;
        var old = prompterVoice;
        prompterVoice = null;
        PrompterVoiceProblem = null;
        if (old is not null) _ = Task.Run(old.Dispose);
        if (!wanted) return;

        string mic = keySettings.SpeechMic;
        string lang = show.SpeechLanguage;
        var cues = CueVoices;
        _ = Task.Run(() =>
        {
            try
            {
                var v = new PrompterVoice(srv!, sp!, mic, lang, cues);
                Dispatcher.BeginInvoke(() =>
                {
                    if (prompterVoiceSig == sig) prompterVoice = v;
                    else _ = Task.Run(v.Dispose);
                });
            }
            catch (SpeechModelMissingException)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (prompterVoiceSig != sig) return;
                    string t = SpeechDownloadText(lang);
                    PrompterVoiceProblem = t is { Length: > 0 } ? t
                        : Loc.T("téléchargement du modèle {0}…", SpeechModels.Get(lang).Name);
                    EnsureSpeechModel();
                });
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(() => { if (prompterVoiceSig == sig) PrompterVoiceProblem = ex.Message; });
                AppLog.Warn("prompteur", Loc.T("Prompteur à la voix impossible : {0}", ex.Message));
            }
        });
    }

    /// <summary>Télécharge le modèle de reconnaissance de la langue du spectacle s'il manque et que
    /// le spectacle en a besoin.</summary>
    void EnsureSpeechModel()
    {
        if (!ShowUsesSpeech()) return;                    // aucune réplique à reconnaître : rien à lire
        var l = SpeechModels.Get(show.SpeechLanguage);
        if (SpeechModels.Find(l.Code) is not null) return;   // déjà là
        _ = SpeechModels.EnsureAsync(l.Code).ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            if (t.IsFaulted)
                AppLog.Warn("répliques", Loc.T("Téléchargement du modèle {0} impossible : {1}",
                    l.Name, t.Exception?.InnerException?.Message ?? ""));
            prompterVoiceSig = "";                        // le prompteur se réinstalle à la prochaine mise à jour
        }));
    }

    /// <summary>L'attente que la voix écoute est passée : l'écoute s'arrête.</summary>
    void SpeechWatch(EngineStats s)
    {
        string? key = speechCue?.WaitingKey;
        if (key is not null && s.WaitKey != key) speechCue!.Stop();
    }

    /// <summary>Lâche l'attente du moteur si c'est une attente de réplique : le GO pendant l'écoute
    /// fait continuer la régie.</summary>
    bool ReleaseLineWait()
    {
        string? key = engine?.Snapshot().WaitKey;
        if (key is null || !IsLineWait(key)) return false;
        if (!engine!.ReleaseWaitKey(key)) return false;
        AppLog.Info("répliques", Loc.T("GO pendant l'écoute : la régie continue."));
        return true;
    }

    /// <summary>Les textes et phrases clés des attentes de réplique du spectacle.</summary>
    IEnumerable<string> ShowLines()
        => show.Steps.SelectMany(s => s.Tracks).SelectMany(t => t.Items)
            .Where(i => i.Type == "waitline").SelectMany(i => new[] { i.Command, i.KeyPhrase })
            .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!).ToList();

    /// <summary>Les MOTS de la réplique, pas ses lettres : un <c>…</c>, un <c>,</c> — rien de tout
    /// cela ne doit décider.</summary>
    static bool KeyPhraseInLine(string keyPhrase, string line)
    {
        string[] key = SpeechWords.Keys(keyPhrase ?? "");
        if (key.Length == 0) return false;
        string[] heard = SpeechWords.Keys(line ?? "");
        return key.All(w => heard.Any(x => SpeechWords.Alike(w, x)));
    }

    /// <summary>Une attente de réplique : sa clé commence par 🎤.</summary>
    public static bool IsLineWait(string? waitKey) => waitKey?.StartsWith("🎤", StringComparison.Ordinal) == true;

    // ───────────────────────── prompteur à la voix ─────────────────────────

    /// <summary>Le code de la langue que prend un nouveau spectacle : celle de la régie, si un modèle
    /// la connaît ; sinon le français.</summary>
    static string NewShowSpeechLanguage()
        => SpeechModels.All.Any(l => l.Code == Loc.Current) ? Loc.Current : "fr";

    /// <summary>Le spectacle a besoin de la voix : un prompteur qui suit la voix, ou une attente de
    /// réplique.</summary>
    bool ShowUsesSpeech()
        => show.Prompter?.VoiceFollow == true
           || show.Steps.SelectMany(s => s.Tracks).SelectMany(t => t.Items)
                 .Any(i => i.Type == "waitline");

    /// <summary>Le choix de la langue de la voix : une liste de langues, chacune par son nom — pas
    /// une liste de codes.</summary>
    static ComboBox SpeechLanguageBox(string current)
    {
        var box = new ComboBox { FontSize = 12, MinWidth = 220, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (var l in SpeechModels.All)
            box.Items.Add(new ComboBoxItem
            {
                Tag = l.Code,
                Content = SpeechModels.Find(l.Code) is not null ? l.Name
                    : Loc.T("{0} (à télécharger, {1} Mo)", l.Name, l.SizeMb),
            });
        box.SelectedIndex = Math.Max(0, Array.FindIndex(SpeechModels.All, l =>
            l.Code == SpeechModels.Get(current).Code));
        return box;
    }

    /// <summary>Le texte du ruban de téléchargement du modèle, ou "" s'il n'y en a pas.</summary>
    static string SpeechDownloadText(string code)
    {
        double? f = SpeechModels.Downloading(code);
        return f is { } p
            ? Loc.T("Téléchargement du modèle {0} : {1:0} %", SpeechModels.Get(code).Name, p * 100)
            : "";
    }

    /// <summary>Ce que la voix dit du GO, pour le pupitre : ce qu'elle entend, la phrase clé
    /// attendue, le secours. Quand elle ne joue pas, ce qu'elle n'a pas pu faire.
    /// Traduisible — le XAML ne tient que l'emplacement.</summary>
    string SpeechStatus()
    {
        if (speechCue is null) return "";
        if (speechCue.Problem is { } why)
        {
            // le modèle se télécharge encore : le dire plutôt que l'erreur
            string dl = SpeechDownloadText(show.SpeechLanguage);
            return dl.Length > 0 ? Loc.T("⚠ {0} — GO pour continuer", dl)
                : Loc.T("⚠ écoute impossible : {0} — GO pour continuer", why);
        }
        if (!speechCue.Listening) return "";
        var heard = speechCue.Heard;
        string what = heard.Length == 0 ? Loc.T("j'écoute…")
            : Loc.T("entendu : {0}", heard.Length <= 70 ? heard : "…" + heard[^69..]);
        if (speechCue.FallbackLeft is { } left)
            what += Loc.T("  ·  secours dans {0:0} s", Math.Ceiling(left));
        return speechCue.KeyPhrase is { } key ? what + Loc.T("  ·  phrase clé « {0} »", key) : what;
    }
}
