/*
 * Opens and keeps the show-running windows of the main window: the conductor (ShowWindow), the
 * prompter, the remote-keys editor and the backstage displays editor, one of each at a time,
 * always over the session the callback returns at that moment. While the conductor is open the
 * show is running (ShowtimeActive): the main window forwards its keys here first and asks before
 * quitting. Opening the conductor starts the show from the top, or where it was when the
 * conductor was last closed on the same session. The key bindings and the prompter microphone
 * live in ConduiteSettings, loaded once here.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>Fenêtres de la conduite : mode show, prompteur, télécommande, afficheurs backstage.</summary>
public sealed class ConduiteHost : IDisposable
{
    private readonly Window owner;
    private readonly Func<ShowSession?> session;
    /// <summary>The prompter's voice following, shared by every prompter window.</summary>
    private readonly PrompterVoiceHost voice = new();
    private ShowWindow? conductor;
    private PrompteurWindow? prompter;
    private AfficheursEditorWindow? monitors;
    /// <summary>Where the show stood when the conductor closed, for that session only.</summary>
    private (ShowSession Session, int Step, double At)? resume;
    /// <summary>Set by Dispose: the windows then close with the main one, which is not brought back.</summary>
    private bool disposed;

    /// <summary>Message pour la barre d'état de la fenêtre principale.</summary>
    public Action<string>? Status { get; init; }
    /// <summary>Ouvre les contrôles manuels (bouton du mode show).</summary>
    public Action<Window>? OpenManual { get; init; }
    /// <summary>Un projecteur au moins a des contrôles manuels.</summary>
    public Func<bool>? HasManual { get; init; }

    /// <summary>Touches de la télécommande et micro des répliques.</summary>
    public ConduiteSettings Keys { get; } = ConduiteSettings.Load();

    /// <summary>Le spectacle est en cours : la fenêtre de conduite est ouverte.</summary>
    public bool ShowtimeActive => conductor != null;

    public ConduiteHost(Window owner, Func<ShowSession?> session)
    {
        this.owner = owner;
        this.session = session;
    }

    /// <summary>Mode show : la fenêtre de conduite (ou la ramène devant).</summary>
    public void OpenConductor()
    {
        if (session() is not { } s) { Status?.Invoke(Loc.T("Ouvrez d'abord un show.")); return; }
        if (conductor != null) { conductor.Activate(); return; }
        var engine = s.Engine;
        // Reprise là où la conduite avait été quittée, sinon le show repart du début (avant la scène 1).
        if (resume is { } r && ReferenceEquals(r.Session, s) && r.Step < s.Show.Steps.Count) engine.JumpTo(r.Step, r.At);
        else engine.Reset();
        engine.Paused = false;
        var w = new ShowWindow(session, Keys) { OpenManual = OpenManual, HasManual = HasManual };
        w.Closed += (_, _) =>
        {
            conductor = null;
            var st = s.Engine.Snapshot();
            resume = st.CurrentStep < 0 ? null : (s, st.CurrentStep, st.WaitAt ?? st.SecondsInStep);
            if (!disposed) owner.Activate();
        };
        conductor = w;
        w.Show(owner);
    }

    /// <summary>Le prompteur ; le serveur des afficheurs démarre si la salle en déclare.</summary>
    public void OpenPrompter()
    {
        if (session() is not { } s) { Status?.Invoke(Loc.T("Ouvrez d'abord un show.")); return; }
        if (prompter != null) { prompter.Activate(); return; }
        if (s.Patch.Venue.Monitors.Count > 0) s.EnsureCallboardServer();
        voice.Update(s, Keys.SpeechMic);
        prompter = new PrompteurWindow(session, voice, Keys);
        prompter.Closed += (_, _) => prompter = null;
        prompter.Show(owner);
    }

    /// <summary>Éditeur des afficheurs backstage de la salle ; le serveur démarre pour l'aperçu.</summary>
    public void OpenMonitors()
    {
        if (session() is not { } s) { Status?.Invoke(Loc.T("Ouvrez d'abord un show.")); return; }
        if (monitors != null) { monitors.Activate(); return; }
        s.EnsureCallboardServer();
        var v = s.Patch.Venue;
        AfficheursEditorWindow? w = null;
        w = new AfficheursEditorWindow(v.Monitors, v.MonitorLayouts, v.Name, async (names, layouts) =>
            {
                try { s.ApplyMonitors(names, layouts); return true; }
                catch (Exception ex)
                {
                    await MacDialogs.Info(w, Loc.T("Enregistrement impossible : {0}", ex.Message), "DorviVex", MacIcon.Warning);
                    return false;
                }
            },
            s.PreviewMonitorLayouts, s.RevertMonitorLayouts, s.ConnectedZones);
        w.Closed += (_, _) => monitors = null;
        monitors = w;
        w.Show(owner);
    }

    /// <summary>Éditeur des touches de la télécommande ; OK les enregistre.</summary>
    public async Task OpenKeys()
    {
        var w = new RemoteEditorWindow(Keys.GoKeys, Keys.PrevKeys, Keys.BlackoutKeys, Keys.PrompterNextKeys, Keys.PrompterPrevKeys);
        await w.ShowDialog(owner);
        if (w.Result is not { } r) return;
        Keys.GoKeys = r.Go;
        Keys.PrevKeys = r.Prev;
        Keys.BlackoutKeys = r.Blackout;
        Keys.PrompterNextKeys = r.PrompterNext;
        Keys.PrompterPrevKeys = r.PrompterPrev;
        Keys.Save();
        Status?.Invoke(Loc.T("Touches de la télécommande enregistrées."));
    }

    /// <summary>Une touche reçue par la fenêtre principale pendant le spectacle ; true si la conduite l'a prise.</summary>
    public bool ForwardKey(KeyEventArgs e, bool repeat) => conductor?.ForwardKey(e, repeat) ?? false;

    /// <summary>Quitter pendant le spectacle ?</summary>
    public Task<bool> ConfirmQuit() =>
        MacDialogs.Confirm(owner, Loc.T("Un spectacle est EN COURS.\n\nQuitter DorviVex malgré tout ?"), "DorviVex", MacIcon.Warning);

    public void Dispose()
    {
        disposed = true;
        conductor?.Close();
        prompter?.Close();
        monitors?.Close();
        voice.Dispose();
    }
}
