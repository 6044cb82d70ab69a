/*
 * Keeps a crash marker on disk while a show runs and offers to resume from it at the next start.
 * Tick, called regularly, serializes the show path, step, position, pause flag, showtime flag and
 * any wait deadline into a RecoveryState, and replaces the file through a temporary copy. Clear
 * and Exit delete the marker on a clean stop. Offer must run first at startup: until it sets
 * resolved, Tick writes nothing, so the previous run's marker can't be overwritten before it is
 * read. Once the user agrees, Offer reopens the show if needed and jumps the engine to the saved
 * step and position.
 */
using System.Text.Json;
using Avalonia.Controls;
using DorviVex.App;
using DorviVex.Core;
namespace DorviVex.Mac;

/// <summary>Reprise après interruption :
///
///  • marqueur d'exécution JSON — show, scène, position, et l'horodatage-cible
///    d'une attente en cours (<c>WaitUntilUtc</c>, absent sinon) ; écrit pendant
///    le show, effacé à l'arrêt propre — un marqueur trouvé au démarrage, c'est
///    un crash ;
///  • dialogue « reprendre ? » au démarrage qui saute à la scène marquée, avec
///    la position restaurée. Une échéance d'attente déjà passée au retour fait
///    reprendre juste après l'attente.
/// </summary>
public sealed class MacRecovery
{
    /// <summary>
    /// macOS and Linux use recovery.json, any other OS uses mac-recovery.json, both in
    /// AccueilSettings.Dir.
    /// </summary>
    public static string FilePath =>
        OperatingSystem.IsMacOS() || HostOs.IsLinux
            ? Path.Combine(AccueilSettings.Dir, "recovery.json")
            : Path.Combine(AccueilSettings.Dir, "mac-recovery.json");

    /// <summary>
    /// Offer discards a marker whose Utc stamp is older than this instead of offering it.
    /// </summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(6);

    private readonly Func<ShowSession?> session;
    private readonly bool disabled;
    /// <summary>
    /// TickCount64 value of the last write; Clear sets it to zero so the next Tick writes at once.
    /// </summary>
    private long lastMs;
    /// <summary>
    /// False until Offer has read or dismissed the marker, and false again while the resume dialog
    /// is open; Tick writes only while it is true.
    /// </summary>
    private bool resolved;
    /// <summary>
    /// Set by Exit so that a late Tick can't recreate the marker Exit has just deleted.
    /// </summary>
    private bool shuttingDown;

    /// <summary>
    /// session is called on every use, so Tick and Offer see whichever session is open at that
    /// moment; disabled turns off both reading and writing.
    /// </summary>
    public MacRecovery(Func<ShowSession?> session, bool disabled)
    {
        this.session = session;
        this.disabled = disabled;
    }

    /// <summary>Appelé régulièrement : écrit le marqueur du point courant, au
    /// plus une fois par seconde.</summary>
    public void Tick()
    {
        // Nothing is written when recovery is disabled, during shutdown, or before Offer has
        // settled the previous marker.
        if (disabled || shuttingDown || !resolved) return;
        ShowSession? ss = session();
        if (ss == null) return;
        long now = Environment.TickCount64;
        // At most one write per 1000 ms: a Tick 400 ms after the last write returns without doing
        // anything.
        if (now - lastMs < 1000) return;
        EngineStats s = ss.Engine.Snapshot();
        // A negative CurrentStep means no step is running; lastMs stays unchanged, so the next
        // Tick checks again.
        if (s.CurrentStep < 0) return;
        lastMs = now;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Sec holds WaitAt while the engine is waiting and SecondsInStep otherwise; Showtime
            // is true whenever ShowStart is set; the wait deadline is stored in UTC.
            var state = new RecoveryState(ss.ShowPath, s.CurrentStep,
                s.WaitAt ?? s.SecondsInStep, s.Paused, DateTime.UtcNow, AppInfo.Version,
                s.ShowStart != null,
                s.WaitUntil is { } wu ? wu.ToUniversalTime() : null);
            string tmp = FilePath + ".tmp";        // écriture atomique
            File.WriteAllText(tmp, JsonSerializer.Serialize(state));
            // Any failure is ignored; because lastMs is already updated, the next attempt comes
            // one second later.
            File.Move(tmp, FilePath, true);
        }
        catch { }
    }

    public void Clear()
    {
        // Resetting lastMs lets the following Tick write a fresh marker without waiting out the
        // throttle.
        lastMs = 0;
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }

    public void Exit()
    {
        shuttingDown = true;
        Clear();
    }

    /// <summary>Au démarrage : marqueur présent → dialogue « reprendre ? » →
    /// saut à la scène marquée, position restaurée. Non → marqueur effacé.
    /// <paramref name="openShow"/> ouvre le show marqué s'il n'est pas déjà
    /// ouvert.</summary>
    public async Task Offer(Window owner, Func<string, Task> openShow)
    {
        if (disabled)
        {
            resolved = true;
            return;
        }   // reprise désactivée : le marqueur n'est jamais lu
        RecoveryState? st;
        try
        {
            // No marker means the last run stopped cleanly; the finally still sets resolved, so
            // Tick starts writing.
            if (!File.Exists(FilePath))
            {
                AppLog.Info("app", Loc.T("Reprise : aucun marqueur ({0}).", FilePath));
                return;
            }
            st = JsonSerializer.Deserialize<RecoveryState>(File.ReadAllText(FilePath));
        }
        catch (Exception ex)
        {
            // Unreadable JSON is logged with its message and the file is deleted, so it is never
            // offered again.
            AppLog.Warn("app", Loc.T("Reprise : marqueur illisible — ignoré (") + ex.Message + ")");
            Clear();
            return;
        }
        finally { resolved = true; }   // Tick peut de nouveau écrire le marqueur
        // A null result, an empty show path, or a marker older than MaxAge is rejected; a stamp
        // seven hours old, for example, is cleared without asking.
        if (st == null || string.IsNullOrEmpty(st.ShowPath) || DateTime.UtcNow - st.Utc > MaxAge)
        {
            AppLog.Info("app", Loc.T("Reprise : marqueur ignoré (périmé ou vide) — dernier point {0}.",
                st == null ? "?" : st.Utc.ToLocalTime().ToString("HH:mm")));
            Clear();
            return;
        }
        resolved = false;      // pendant la question, Tick n'écrase pas le marqueur
        try
        {
        // Time and position are formatted once and reused by the log line and the dialog; the step
        // is shown one-based.
        string at = st.Utc.ToLocalTime().ToString("HH:mm");
        string pos = FormatTime(st.Sec);
        string file = Path.GetFileName(st.ShowPath);
        AppLog.Info("app", Loc.T("Reprise : marqueur trouvé (show {0}, scène {1}, {2}) — dialogue affiché.",
            file, st.Step + 1, pos));
        string mode = st.Showtime ? Loc.T("pendant un spectacle") : Loc.T("en cours d'édition");
        if (!await AskResume(owner,
                Loc.T("DorviVex s'est arrêté {0} (dernier point : {1}).\n\n", mode, at) +
                Loc.T("Show : {0}\n", file) +
                Loc.T("Scène : {0}\n", st.Step + 1) +
                Loc.T("Position : {0}\n\n", pos) +
                Loc.T("Reprendre exactement à cet endroit ?")))
        {
            // Declining deletes the marker, and the finally then lets Tick write new markers for
            // this session.
            Clear();
            return;
        }
        // Rouvrir le show (via openShow) si ce n'est pas celui qui est ouvert.
        if (!string.Equals(Path.GetFullPath(st.ShowPath), session() is { } cur ? Path.GetFullPath(cur.ShowPath) : null, StringComparison.OrdinalIgnoreCase)
            && File.Exists(st.ShowPath))
            await openShow(st.ShowPath);
        // Paths are compared as full paths, ignoring case. After openShow, the open session must
        // be the marked show and must still have the step; otherwise the resume is abandoned and
        // the marker cleared.
        if (session() is not { } ss
            || !string.Equals(Path.GetFullPath(ss.ShowPath), Path.GetFullPath(st.ShowPath), StringComparison.OrdinalIgnoreCase)
            || st.Step >= ss.Show.Steps.Count)
        {
            AppLog.Warn("app", Loc.T("Reprise impossible : la scène n'existe plus dans ce show."));
            Clear();
            return;
        }
        double resumeSec = st.Sec;
        // Échéance d'attente passée pendant l'interruption : reprise 1 ms plus
        // loin, le show continue.
        if (st.WaitUntilUtc is { } due && DateTime.UtcNow >= due)
        {
            // With Sec at 42.0, the jump goes to 42.001, just past the saved wait point.
            resumeSec = st.Sec + 0.001;
            AppLog.Info("app", Loc.T("Reprise : l'échéance de l'attente ({0:HH:mm}) est passée pendant l'interruption, le show continue.", due.ToLocalTime()));
        }
        // Jump first, then unpause, so the show runs from the restored point straight away.
        ss.Engine.JumpTo(st.Step, resumeSec);
        ss.Engine.Paused = false;
        AppLog.Info("app", Loc.T("Reprise (mode show) : scène {0}, position {1}.", st.Step + 1, pos));
        }
        finally { resolved = true; }
    }

    /// <summary>m:ss.cc au-delà d'une minute, sinon les secondes seules.</summary>
    private static string FormatTime(double t)
    {
        // 125.5 gives min 2 and sec 5.5, shown as 2:05.50; 42.3 has no whole minute and shows as
        // 42.30 s.
        int min = (int)(t / 60);
        double sec = t - min * 60;
        return min > 0 ? $"{min}:{sec:00.00}" : $"{sec:0.00} s";
    }

    private static async Task<bool> AskResume(Window owner, string message)
    {
        // Stays false unless the yes button closes the window, so closing it any other way counts
        // as a refusal.
        bool result = false;
        var win = new Window
        {
            Title = Loc.T("Reprise après interruption"),
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true,
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(38, 38, 44)),
        };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(18), MaxWidth = 460 };
        panel.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = Avalonia.Media.Brushes.White,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 14,
            Margin = new Avalonia.Thickness(0, 0, 0, 16),
        });
        var line = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8 };
        // IsCancel ties Escape to this button and IsDefault ties Enter to yes.
        var no = new Button { Content = Loc.T("Non"), IsCancel = true, MinWidth = 80, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        var yes = new Button { Content = Loc.T("Oui, reprendre"), IsDefault = true, MinWidth = 120, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        yes.Click += (_, _) => { result = true; win.Close(); };
        no.Click += (_, _) => { result = false; win.Close(); };
        line.Children.Add(no);
        line.Children.Add(yes);
        panel.Children.Add(line);
        win.Content = panel;
        // Once open, the window is activated and yes takes focus; any failure there is ignored.
        win.Opened += (_, _) =>
        {
            try { win.Activate(); yes.Focus(); } catch { }
        };
        // A visible owner gets a modal dialog. At startup the owner may still be hidden, so the
        // window is shown on its own and a TaskCompletionSource completed on Closed lets the
        // method await it the same way.
        if (owner.IsVisible)
            await win.ShowDialog(owner);
        else
        {
            var done = new TaskCompletionSource();
            win.Closed += (_, _) => done.TrySetResult();
            win.Show();
            await done.Task;
        }
        return result;
    }

    // =====================================================================
    //  Marqueur — show, scène, position où le show tournait.
    //  Utc = horodatage du marqueur (contrôle de l'âge) ; Showtime = pendant
    //  un spectacle.
    // =====================================================================
    private sealed record RecoveryState(string ShowPath, int Step, double Sec, bool Paused, DateTime Utc, string Version,
        bool Showtime = false,
        // Horodatage-cible d'une attente en cours (null hors attente).
        DateTime? WaitUntilUtc = null);
}
