/*
 * Keeps at most one voice listener, identified by a signature string built from the show's server,
 * prompter, microphone and language. Update rebuilds the listener only when that signature
 * changes. Each start runs on a background task and posts its outcome back to the UI thread.
 * There, a signature that changed in the meantime means the new listener is disposed instead of
 * kept. A missing speech model starts a download that clears the signature when it ends, so the
 * next Update tries again.
 */
#nullable enable

using Avalonia.Threading;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;
using System.Runtime.CompilerServices;

namespace DorviVex.Mac;

/// <summary>Cycle de vie des <see cref="IPrompterVoice" />, partagé par toutes
/// les fenêtres : 0 ou 1 instance, reconstruite quand la configuration
/// (serveur, script, micro, langue) change, et relâchée à la fermeture du
/// spectacle.</summary>
public sealed class PrompterVoiceHost : IDisposable
{
    /// <summary>Branché au démarrage. Nul tant que l'écoute n'est pas
    /// disponible sur cette plateforme : alors on l'indique franchement.</summary>
    public static IPrompterVoiceBackend? Backend { get; set; }

    private IPrompterVoice? voice;
    /// <summary>
    /// Empty means nothing is listening, or that the next Update must retry; any non-empty value
    /// describes the setup now running or starting.
    /// </summary>
    private string sig = "";

    /// <summary>Pourquoi la bande à la voix ne marche pas, sinon null.</summary>
    public string? Problem { get; private set; }

    /// <summary>Nom du micro utilisé, ou null (contrôle : pourquoi ça n'écoute pas).</summary>
    public string? MicName => voice?.MicName;

    /// <summary>Ce que l'acteur vient de dire (contrôle).</summary>
    public string? Heard => voice?.Heard;

    public IReadOnlyList<string> Microphones()
    {
        try
        {
            // With no backend, or if the backend throws, the list is empty.
            return Backend?.Microphones() ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>Force une nouvelle tentative au prochain <see cref="Update" />.</summary>
    public void Retry() => sig = "";

    /// <summary>Appelé à chaque renouvellement de cue. <paramref name="s" /> nul
    /// = spectacle fermé, rien à écouter.</summary>
    public void Update(ShowSession? s, string? mic)
    {
        var srv = s?.Callboard;
        var p = s?.Show.Prompter;
        var active = srv is not null && p is { VoiceFollow: true, Lines.Count: > 0 };
        var lang = s?.Show.SpeechLanguage;
        // Reference hash codes make a new session or prompter object count as a change even when
        // its content is equal. MaxChars and the line count catch edits made in place. A
        // microphone switch from null to a named device also changes the string.
        var sig = active
            ? $"{RuntimeHelpers.GetHashCode(srv!)}|{RuntimeHelpers.GetHashCode(p!)}|{p!.MaxChars}|{p.Lines.Count}|{mic}|{SpeechModels.Get(lang).Code}"
            : "";
        // Same setup: keep the current listener or the start already under way.
        if (sig == this.sig) return;
        this.sig = sig;
        var old = voice;
        voice = null;
        Problem = null;
        // The old listener is disposed off the UI thread, so a slow release does not block it.
        if (old is not null) _ = Task.Run(old.Dispose);
        if (!active) return;

        var backend = Backend;
        if (backend is null)
        {
            Problem = Loc.T("l'écoute au micro n'est pas encore disponible sur Mac");
            return;
        }

        // Each start keeps its own signature to tell, once it finishes, whether it is still
        // wanted.
        var mine = sig;
        _ = Task.Run(() =>
        {
            try
            {
                var v = backend!.Start(srv!, p!, mic, lang);
                Dispatcher.UIThread.Post(() =>
                {
                    // If the settings changed or the host was disposed during the start, the fresh
                    // listener is thrown away.
                    if (this.sig == mine) voice = v; else _ = Task.Run(v.Dispose);
                });
            }
            catch (SpeechModelMissingException)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (this.sig != mine) return;
                    var msg = DownloadText(lang);
                    Problem = msg is { Length: > 0 } ? msg : Loc.T("téléchargement du modèle {0}…", SpeechModels.Get(lang).Name);
                    // Once the download ends, EnsureModel clears the signature, so the next Update
                    // starts again.
                    EnsureModel(lang);
                });
            }
            catch (Exception ex)
            {
                // Only the current attempt may show its error, but every failure is logged.
                Dispatcher.UIThread.Post(() => { if (this.sig == mine) Problem = ex.Message; });
                AppLog.Warn("prompteur", Loc.T("Prompteur à la voix impossible : {0}", ex.Message));
            }
        });
    }

    /// <summary>Télécharge le modèle de la langue en arrière-plan ; relance le
    /// prompteur quand le téléchargement se termine. Sans effet sans
    /// <see cref="Backend" />.</summary>
    public void EnsureModel(string code)
    {
        if (Backend is null) return;
        var lang = SpeechModels.Get(code);
        if (SpeechModels.Find(lang.Code) is not null) return;
        _ = SpeechModels.EnsureAsync(lang.Code).ContinueWith(t =>
            Dispatcher.UIThread.Post(() =>
            {
                if (t.IsFaulted) AppLog.Warn("répliques", Loc.T("Téléchargement du modèle {0} impossible : {1}", lang.Name, t.Exception?.InnerException?.Message ?? ""));
                // Cleared even after a failed download, so the next Update starts again.
                sig = "";
            }));
    }

    /// <summary>Ligne « Téléchargement du modèle … » (ou vide) pour les
    /// fenêtres qui veulent l'afficher.</summary>
    public static string DownloadText(string code)
    {
        var dl = SpeechModels.Downloading(code);
        // A progress of 0.42 shows as 42 %.
        return dl is null ? "" : Loc.T("Téléchargement du modèle {0} : {1:0} %", SpeechModels.Get(code).Name, dl.Value * 100);
    }

    public void Dispose()
    {
        // Update never builds a signature starting with a null character, so starts still running
        // are always discarded.
        sig = "\0disposed";
        var old = voice;
        voice = null;
        if (old is not null) _ = Task.Run(old.Dispose);
    }
}
