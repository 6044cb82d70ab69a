/*
 * Opens show files from the picker, a startup argument, the last show or the demo, loads them on a
 * worker thread and hands the new session to Adopt, which wires views, audio and the scene list to
 * it. TickNow, when called, reads one engine snapshot and refreshes the plan or 3D view, timeline,
 * progress, state text, clock, status bar and Go button from it. The editor controls (Go, scene
 * click, play/pause, rewind, stop at end) share timelinePlaying and pendingGoStep. The fixture and
 * DMX connection dialogs rebuild the session and jump back to the current step. The importing flag
 * blocks opening and saving. Undo and redo keep the show and its venue as saved, committed 400 ms
 * after the session reports an edit and restored through the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A null conduite counts as not in showtime, so only the playingPage flag can then turn this
    /// on.
    /// </summary>
    private bool Showtime => conduite?.ShowtimeActive == true || playingPage;
    private static bool FloatsSupported => true;
    private static bool WideInspector => true;
    /// <summary>
    /// True as soon as any one of the three panels is out.
    /// </summary>
    private bool WorkCollapsed => simOut || timelineOut || inspectorOut;

    /// <summary>
    /// Only a local path is used: when TryGetLocalPath gives null, nothing opens. The
    /// unsaved-changes prompt comes after the picker, so cancelling the picker never asks anything.
    /// </summary>
    private async Task PickShow()
    {
        string? path = null;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Ouvrir un show…"),
            AllowMultiple = false,
            SuggestedStartLocation = await UserData.PickerStart(StorageProvider, UserData.Dir),
            FileTypeFilter = [new FilePickerFileType("DorviVex") { Patterns = ["*.show.json"] }],
        });
        if (files.Count > 0) path = files[0].TryGetLocalPath();
        if (path is not null && await ConfirmDiscard()) await OpenShowAsync(path);
    }

    /// <summary>
    /// Synchronous variant run on the calling thread; on failure the current session stays and only
    /// the status bar reports the error.
    /// </summary>
    private void OpenShow(string path)
    {
        if (importing) { status.Text = Loc.T("Import du projet en cours…"); return; }
        try { AdoptOpened(ShowSession.Open(path, settings.RoutesFor), path); }
        catch (Exception e) { status.Text = Loc.T("Impossible d'ouvrir ce show : {0}", e.Message); }
    }

    private async Task OpenShowAsync(string path)
    {
        if (importing) { status.Text = Loc.T("Import du projet en cours…"); return; }
        status.Text = Loc.T("Chargement de la salle et du show…");
        var slow = SlowLoadHint();
        try
        {
            // The open runs on a thread-pool thread; if an import started meanwhile, the new
            // session is disposed instead of adopted.
            var opened = await Task.Run(() => ShowSession.Open(path, settings.RoutesFor));
            if (importing) { opened.Dispose(); return; }
            AdoptOpened(opened, path);
        }
        catch (Exception e) { status.Text = Loc.T("Impossible d'ouvrir ce show : {0}", e.Message); }
        finally { slow.Stop(); }
    }

    /// <summary>Signale dans la barre d'état une ouverture qui dure plus de six secondes.</summary>
    private DispatcherTimer SlowLoadHint()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        // The handler stops its own timer, so the hint is shown once at most.
        t.Tick += (_, _) => { t.Stop(); status.Text = Loc.T("L'ouverture prend plus de temps que d'habitude : le fichier est peut-être téléchargé depuis un stockage réseau ou cloud (Google Drive, iCloud)…"); };
        t.Start(); return t;
    }

    /// <summary>Affiche dans l'interface le résultat d'une ouverture hors du fil d'interface.</summary>
    private void AdoptOpened(ShowSession s, string path)
    {
        // The previous session is disposed before the new one is wired in, so only one show holds
        // outputs at a time.
        session?.Dispose();               // libère l'ancien show
        Adopt(s);
        // Ouvert pendant que l'ancien show tenait encore le port 8091 : le serveur du prompteur démarre maintenant.
        if (s.Show.Prompter is not null) s.EnsureCallboardServer();
        // With no scenes the list keeps no selection.
        if (s.Show.Steps.Count > 0) steps.SelectedIndex = 0;
        Title = "DorviVex — " + Path.GetFileName(path);
        settings.LastShow = path;
        AddRecentShow(path);
        AppLog.Info("show", Loc.T("Show ouvert : {0} ({1} scènes)", Path.GetFileName(path), s.Show.Steps.Count));
    }

    /// <summary>
    /// Target order is the startup argument, then the last show, then the demo, and each candidate
    /// must exist on disk. Updating the library and opening both happen off the UI thread.
    /// </summary>
    private async Task OpenInitialShow(string? startupArg)
    {
        var slow = SlowLoadHint();
        try
        {
            var (opened, openedPath) = await Task.Run<(ShowSession?, string?)>(() =>
            {
                UserData.UpdateLibrary();
                string? target = startupArg ?? settings.LastShow;
                if (target is null || !File.Exists(target)) target = UserData.EnsureAndFindDemo();
                if (target is null || !File.Exists(target)) return (null, null);
                return (ShowSession.Open(target, settings.RoutesFor), target);
            });
            if (opened is null) { status.Text = Loc.T("Ouvrez un show (bouton en haut)."); return; }
            if (importing) { opened.Dispose(); return; }
            AdoptOpened(opened, openedPath!);
            // Clears the loading text only if nothing else has replaced it in the meantime.
            if (status.Text == Loc.T("Chargement de la salle et du show…")) status.Text = "";
        }
        catch (Exception e) { status.Text = Loc.T("Impossible d'ouvrir ce show : {0}", e.Message); }
        finally { slow.Stop(); }
    }



    /// <summary>
    /// Only assigns and wires the session; disposing the previous one is left to the caller.
    /// </summary>
    private void Adopt(ShowSession s)
    {
        // Another show or venue starts a fresh undo history; a rebuild of the same one keeps it.
        bool fresh = session is null || session.Show != s.Show || session.VenuePath != s.VenuePath;
        session = s;
        s.Edited = NoteChange;
        s.LiveOverlay = (m, v) => poursuite.AddOverlay(m, v);
        AdoptPorted(s);
        // Muted: master forced to 0; otherwise the stored left and right volumes are applied.
        if (mute) s.Audio.Master = 0; else s.Audio.SetMaster(settings.VolumeLeft, settings.VolumeRight);
        plan.SetSession(s);
        view3d.SetSession(s);
        timeline.View.SetSession(s);
        // syncingList is raised around the list update, so selection changes made here can be told
        // apart from user clicks. Labels are 1-based: index 0 shows as "1 · …".
        syncingList = true;
        steps.ItemsSource = Enumerable.Range(0, s.Show.Steps.Count).Select(i => $"{i + 1} · {s.StepLabel(i)}").ToList();
        syncingList = false;
        // -1 makes the next TickNow treat the current step as new and resync the list, scene panel
        // and rename box.
        shownStep = -1;
        title.Text = $"{s.Show.Name} @ {s.Patch.Venue.Name}";
        scenePanel.Refresh();
        library.Refresh();
        UpdateTitle();
        if (fresh) ResetHistory();
    }

    private void OpenManual()
    {
        // Manuel : PDF dans la langue courante, sinon en anglais ou en français.
        var root = new[] { DorviVex.Core.Files.DataLocator.FindDataDir(), Path.Combine(AppContext.BaseDirectory, "data") }
            .Where(d => d != null).Select(d => Path.Combine(d!, "help")).FirstOrDefault(Directory.Exists);
        // Language folders are tried in the order current, en, fr; Distinct drops the duplicate
        // when the current language is en or fr. The first PDF of the first existing folder wins.
        string? pdf = root is null ? null : new[] { Loc.Current, "en", "fr" }.Distinct()
            .Select(c => Path.Combine(root, c)).Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, "*.pdf"))
            .FirstOrDefault();
        if (pdf is null) { status.Text = Loc.T("Manuel introuvable."); return; }
        // DeviceOpen is tried first; the shell open is the fallback.
        if (DeviceOpen.Try(pdf)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdf) { UseShellExecute = true }); }
        catch (Exception e) { status.Text = e.Message; }
    }


    private void OpenPoursuite()
    {
        if (session is null) { status.Text = Loc.T("Ouvrez d'abord un show."); return; }
        // Start returns an error text or null; with NoDevices the window opens without starting
        // the follow-spot.
        if (!ShowSession.NoDevices)
        {
            string? error = poursuite.Start();
            if (error is not null) { status.Text = Loc.T("Poursuite") + " : " + error; return; }
        }
        // One window at most; the Closed handler clears the field so the next call builds a new
        // one.
        if (poursuiteWindow is not null) { poursuiteWindow.Activate(); return; }
        poursuiteWindow = new PoursuiteWindow(poursuite);
        poursuiteWindow.Closed += (_, _) => { poursuiteWindow = null; };
        poursuiteWindow.Show(this);
    }

    private void OpenMcp()
    {
        // Same single-instance pattern as the follow-spot window.
        if (mcpWindow is not null) { mcpWindow.Activate(); return; }
        mcpWindow = new McpWindow(mcp);
        mcpWindow.Closed += (_, _) => { mcpWindow = null; };
        mcpWindow.Show(this);
    }

    private void OpenAssistant()
    {
        if (session is null) { status.Text = Loc.T("Ouvrez d'abord un show."); return; }
        if (assistantWindow is not null) { assistantWindow.Activate(); return; }
        // The lambdas are read at each call, so the assistant sees the session and selected scene
        // of that moment, even after a rebuild.
        assistantWindow = new AssistantWindow(() => session, () => steps.SelectedIndex, () =>
        {
            scenePanel.Refresh();
            UpdateTitle();
        });
        assistantWindow.Closed += (_, _) => { assistantWindow = null; };
        assistantWindow.Show(this);
    }

    private void ShowView3D(bool on)
    {
        // Plan and 3D view are mutually exclusive, and the toggle buttons mirror that.
        view3d.IsVisible = on;
        plan.IsVisible = !on;
        planButton.IsChecked = !on;
        view3dButton.IsChecked = on;
    }

    /// <summary>Confirme furtivement le coupe-son (l'audio ne se voit pas comme la lumière) — même bouton, libellé qui change.</summary>
    public static void ShowSoundsCut(Button b)
    {
        b.Content = Loc.T("✓ Sons coupés");
        // After 1.5 seconds the button label goes back to the cut action.
        DispatcherTimer.RunOnce(() => b.Content = Loc.T("🔇 Couper les sons"), TimeSpan.FromSeconds(1.5));
    }

    /// <summary>
    /// The start timestamp lets PerfTick measure how long TickNow took.
    /// </summary>
    private void Tick() { long t0 = System.Diagnostics.Stopwatch.GetTimestamp(); TickNow(); PerfTick(t0); }

    private void TickNow()
    {
        if (session is null) return;
        if (view3d.IsVisible) view3d.Refresh();
        else plan.Refresh();
        var st = session.Engine.Snapshot();
        // Everything tied to the current scene is refreshed only when the step changes, not on
        // every tick.
        if (st.CurrentStep != shownStep)
        {
            shownStep = st.CurrentStep;
            syncingList = true;
            steps.SelectedIndex = shownStep;
            syncingList = false;
            scenePanel.Refresh();
            assistantWindow?.UpdateSceneLabel();
            // The rename box is not overwritten while the user is typing in it; an out-of-range
            // step leaves it empty.
            if (!renameBox.IsFocused) renameBox.Text = shownStep >= 0 && shownStep < session.Show.Steps.Count ? session.Show.Steps[shownStep].Name : "";
        }
        UpdateTitle();
        // Tête de lecture et durée restante de la partie courante.
        timeline.View.ShowStep(st.CurrentStep);
        timeline.View.SetPlayHead(st.CurrentStep, st.SecondsInStep);
        int total = session.Show.Steps.Count, cur = st.CurrentStep;
        nowName.Text = cur >= 0 && cur < total ? $"{cur + 1}. {session.StepLabel(cur)}" : Loc.T("Prêt");
        int next = cur + 1;
        nextName.Text = next < total ? Loc.T("Ensuite : {0}", $"{next + 1}. {session.StepLabel(next)}") : Loc.T("Dernière scène");
        double stepLen = cur >= 0 && cur < total ? session.StepLength(cur) : 0;
        // Example: 3 s into a 12 s scene gives 0.25; past the end it stays clamped at 1, and a
        // scene of length 0 shows 0.
        progress.Value = stepLen > 0 ? Math.Clamp(st.SecondsInStep / stepLen, 0, 1) : 0;
        // Priority order: blackout, then the platform's line-wait text, then a key wait (custom
        // message or key name), pause, timed wait, fade, and finally elapsed over total time.
        stateText.Text = st.Blackout ? Loc.T("⬛ NOIR")
            : platform?.LineWaitText(st) is { } lineText ? lineText
            : st.WaitKey is not null ? (string.IsNullOrWhiteSpace(st.WaitMessage) ? Loc.T("En attente de la touche {0}", st.WaitKey) : st.WaitMessage)
            : st.Paused ? Loc.T("⏸ EN PAUSE")
            : st.WaitUntil is not null ? Loc.T("En attente : {0}", st.WaitLabel ?? "")
            : st.FadeRemaining > 0 ? Loc.T("Fondu… {0:0.0} s", st.FadeRemaining)
            : $"{st.SecondsInStep:0.0} s" + (stepLen > 0 ? $" / {stepLen:0.0} s" : "");
        stateText.Foreground = st.Blackout || st.Paused ? Brushes.Orange : Brushes.White;
        blackout.IsChecked = st.Blackout;
        pause.IsChecked = st.Paused;
        var clock = DateTime.Now;
        // Duration runs from show start to ShowEnd, or to now while the show is running. Hours use
        // TotalHours, so they keep counting past 24; 1 h 5 min 9 s reads "1:05:09".
        clockLine.Text = $"{clock:HH:mm:ss}" + (st.ShowStart is { } start
            ? $"   {Loc.T("début  {0:HH:mm:ss}", start)}   {Loc.T("durée  {0:0}:{1:00}:{2:00}", (int)(st.ShowEnd.GetValueOrDefault(clock) - start).TotalHours, (st.ShowEnd.GetValueOrDefault(clock) - start).Minutes, (st.ShowEnd.GetValueOrDefault(clock) - start).Seconds)}" : "");
        string warnings = session.Warnings.Count > 0 ? "   ⚠ " + string.Join(" ; ", session.Warnings) : "";
        string callboardNote = session.CallboardAddress is null ? "" : $"   ·   {Loc.T("Afficheurs : {0}", session.CallboardAddress)}";
        status.Text = $"{EngineStatsText(st)}   ·   {Loc.T("Sortie DMX : {0}", session.Output.Description)}{OutputNote}{callboardNote}{warnings}";
        // Le bouton Go est grisé quand la scène ne peut pas avancer, sauf pendant une attente de ligne.
        bool goOk = Conduct.GoAllowed(session.Engine, session.Show) || MacPlatform.IsLineWait(st.WaitKey);
        // Go stays enabled during a line wait even when Conduct would refuse it, so that Go can
        // release the wait.
        goButton.IsEnabled = goOk;
        goButton.Opacity = goOk ? 1 : 0.4;
        session.PushCallboardState();
        TickPorted();
        starter.Tick();
        recovery.Tick();
        robotsArm.IsVisible = session.Robots is not null;
        if (session.RobotArmLabel() is { } roboLabel) robotsArm.Content = roboLabel;
        robotsArm.IsChecked = session.RobotsArmed;
        // Armed robots get a dark red button with pale text; ClearValue restores the style's
        // colours when disarmed.
        if (session.RobotsArmed) { robotsArm.Background = new SolidColorBrush(Color.FromRgb(0x7A, 0x1E, 0x1E)); robotsArm.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xD0, 0xD0)); }
        else { robotsArm.ClearValue(BackgroundProperty); robotsArm.ClearValue(ForegroundProperty); }
    }

    /// <summary>Propose d'enregistrer les modifications avant de changer de show.</summary>
    private async Task<bool> ConfirmDiscard()
    {
        // No session, or nothing unsaved: proceed without asking.
        if (session is not { Dirty: true }) return true;
        var dlg = new AskSaveDialog(session.Show.Name);
        await dlg.ShowDialog(this);
        // A null answer means cancel: the caller must not change show.
        if (dlg.Answer is null) return false;
        if (dlg.Answer == true) SaveShow();
        // After "save", true comes back only if the save cleared Dirty, so a failed save blocks
        // the change; "discard" always proceeds.
        return session is not { Dirty: true } || dlg.Answer == false;
    }

    /// <summary>
    /// Rebuilds the scene list for the same session; select is applied while syncingList is still
    /// raised.
    /// </summary>
    private void RefreshSteps(int select)
    {
        if (session is null) return;
        var s = session;
        syncingList = true;
        steps.ItemsSource = Enumerable.Range(0, s.Show.Steps.Count).Select(i => $"{i + 1} · {s.StepLabel(i)}").ToList();
        steps.SelectedIndex = select;
        syncingList = false;
        shownStep = -1;
        timeline.View.SetSession(s);
        scenePanel.Refresh();
        UpdateTitle();
    }

    private void UpdateTitle()
    {
        if (session is null) return;
        Title = "DorviVex — " + Path.GetFileName(session.ShowPath) + (session.Dirty ? " *" : "") + OutputNote;
    }

    private void SaveShow()
    {
        if (session is null) return;
        if (importing) { status.Text = Loc.T("Import du projet en cours…"); return; }
        // The save counts as a done starter step only when it succeeds; the title is refreshed
        // either way to show or drop the asterisk.
        try { session.Save(); status.Text = Loc.T("Show enregistré : {0}", Path.GetFileName(session.ShowPath)); starter.StepDone("save"); }
        catch (Exception e) { status.Text = Loc.T("Enregistrement impossible : {0}", e.Message); }
        UpdateTitle();
    }

    // ---------- Annuler / Rétablir ----------
    /// <summary>La salle, sans l'état manuel des projecteurs (niveaux réglés en direct : l'annuler trahirait ce qui est affiché).</summary>
    private string VenueSnapshot()
    {
        var v = JsonStore.Clone(session!.Patch.Venue);
        foreach (var f in v.Fixtures) f.ManualLevels = null;
        return JsonStore.ToJson(v);
    }
    private UndoHistory.State CaptureState() => new(JsonStore.ToJson(session!.Show), VenueSnapshot());

    /// <summary>Une édition vient d'avoir lieu : elle est consignée après 400 ms de calme.</summary>
    private void NoteChange()
    {
        if (restoringUndo) return;
        if (undoTimer == null)
        {
            undoTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            undoTimer.Tick += (_, _) => CommitHistory();
        }
        undoTimer.Stop();
        undoTimer.Start();
    }
    private void CommitHistory()
    {
        undoTimer?.Stop();
        if (restoringUndo || session is null) return;
        try { history.Commit(CaptureState()); }
        catch (Exception ex) { AppLog.Warn("ui", Loc.T("Historique d'annulation : {0}", ex.Message)); }
    }
    private void ResetHistory()
    {
        undoTimer?.Stop();
        try { history.Reset(CaptureState()); }
        catch (Exception ex) { AppLog.Warn("ui", Loc.T("Historique d'annulation : {0}", ex.Message)); }
    }
    private void DoUndo()
    {
        CommitHistory();
        string? what = history.UndoLabel;
        var st = history.Undo();
        if (st == null) { status.Text = Loc.T("Rien à annuler"); return; }
        RestoreState(st);
        status.Text = Loc.T("Annulé : {0}", what ?? "");
    }
    private void DoRedo()
    {
        CommitHistory();
        string? what = history.RedoLabel;
        var st = history.Redo();
        if (st == null) { status.Text = Loc.T("Rien à rétablir"); return; }
        RestoreState(st);
        status.Text = Loc.T("Rétabli : {0}", what ?? "");
    }
    /// <summary>Remet le show et la salle sur un état capturé, en gardant les niveaux manuels des projecteurs
    /// et la scène sélectionnée.</summary>
    private void RestoreState(UndoHistory.State st)
    {
        if (session is null) return;
        undoTimer?.Stop();
        restoringUndo = true;
        try
        {
            if (VenueSnapshot() != st.Venue)
            {
                var s = session;
                var venue = JsonStore.FromJson<Venue>(st.Venue);
                foreach (var f in venue.Fixtures)                   // le snapshot ne porte pas de niveaux manuels : ceux du direct se gardent
                    f.ManualLevels = s.Patch.Venue.Fixtures.FirstOrDefault(c => string.Equals(c.Id, f.Id, StringComparison.OrdinalIgnoreCase))?.ManualLevels;
                int pos = s.Engine.Snapshot().CurrentStep;
                // Applied as the venue editor applies it; new universes or routes need a rebuild.
                if (s.ApplyVenue(venue)) { Adopt(s.Rebuild(settings.RoutesFor)); if (pos >= 0) session.Engine.JumpTo(pos); }
                VenueEdited();
            }
            if (JsonStore.ToJson(session.Show) != st.Show)
            {
                var show = JsonStore.FromJson<Show>(st.Show);
                int sel = Math.Clamp(steps.SelectedIndex, 0, Math.Max(0, show.Steps.Count - 1));
                session.RestoreShow(show, sel);
                RefreshSteps(sel);
            }
            history.Rebase(CaptureState());
        }
        catch (Exception ex) { AppLog.Error("ui", Loc.T("Annulation impossible : {0}", ex.Message)); status.Text = Loc.T("Annulation impossible : {0}", ex.Message); }
        finally { restoringUndo = false; undoTimer?.Stop(); UpdateTitle(); }
    }

    private async Task AddFixtures()
    {
        if (session is null) { status.Text = Loc.T("Ouvrez d'abord un show."); return; }
        var dlg = new AddFixtureWindow(session.Patch.FullLibrary(), session.Patch.UniverseCount + 1);
        await dlg.ShowDialog(this);
        if (dlg.Result is not { } r) return;
        var added = session.AddFixtures(r.Marque, r.Mode, r.Univers, r.Nombre);
        // When the patch needs more universes than the engine was built with, the session is
        // rebuilt and then jumps back to the scene it was on; with no current scene (-1) there is
        // nothing to restore.
        if (session.Patch.UniverseCount > session.EngineUniverses)   // le nouveau patch dépasse les univers prévus : on reconstruit avec des sorties de plus
        {
            int pos = session.Engine.Snapshot().CurrentStep;
            Adopt(session.Rebuild(settings.RoutesFor));
            if (pos >= 0) session.Engine.JumpTo(pos);
        }
        plan.SetSessionKeepSelection();
        plan.SetSelection(added);
        scenePanel.Refresh();
        UpdateTitle();
        status.Text = Loc.T("{0} projecteur(s) ajouté(s) : déplacez-les sur le plan, puis « Enregistrer ».", added.Count);
    }

    private async Task EditConnections()
    {
        if (session is null) { status.Text = Loc.T("Ouvrez d'abord un show."); return; }
        var known = session.Routes;
        // Une ligne par univers du patch ; un univers sans route explicite reçoit une route vide.
        var routes = Enumerable.Range(0, Math.Max(1, session.Patch.UniverseCount))
            .Select(u => known.FirstOrDefault(r => r.Index == u)?.Clone() ?? new UniverseRoute { Index = u, Kind = "none", Address = "", Remote = u }).ToList();
        var dlg = new ConnectionsWindow(routes, false) { Title = Loc.T("Connexions DMX — {0}", session.Patch.Venue.Name) };
        await dlg.ShowDialog(this);
        var result = dlg.Result;
        if (result is null) return;
        // Univers au-delà de ceux de ce rig : les conserver tels quels, pour qu'un changement ici ne les efface pas dans le rig.
        result.AddRange(known.Where(r => r.Index >= routes.Count).Select(r => r.Clone()));
        // Les connexions sont enregistrées dans le lieu.
        session.Patch.Venue.Connections = result;
        session.SaveVenueNow();
        AppLog.Info("dmx", Loc.T("Connexions enregistrées dans {0} : {1} univers", Path.GetFileName(session.VenuePath), result.Count));
        int stepBefore = session.Engine.Snapshot().CurrentStep;
        // The new connections only take effect through the rebuild; the current scene is then
        // restored.
        Adopt(session.Rebuild(settings.RoutesFor));                     // reconstruit la sortie comme à l'ouverture du show
        if (stepBefore >= 0) session.Engine.JumpTo(stepBefore);
        // Interfaces that failed on rebuild are listed in one dialog.
        if (session.Output.Errors.Count > 0) await MacDialogs.Info(this, string.Join("\n", session.Output.Errors),
            Loc.T("Connexions DMX — interfaces en échec"), MacIcon.Warning);
    }

    /// <summary>Go depuis l'éditeur.</summary>
    private void EditorGo()
    {
        var session = this.session; if (session is null) return;
        var engine = session.Engine;
        // Une attente de ligne en cours est d'abord libérée.
        if (session.ReleaseLineWait()) return;
        if (!Conduct.GoAllowed(engine, session.Show)) return;
        int beforeGo = engine.Snapshot().CurrentStep;
        engine.Go();
        UsageCounters.CountGo();
        starter.StepDone("go");
        // During showtime Go only advances; the pause state and the editor's playback are left as
        // they are.
        if (Showtime) return;      // spectacle : on ne touche à rien d'autre
        // Hors spectacle, la lecture suit l'avancement automatique.
        bool play = engine.AutoAdvanceEnabled;
        engine.Paused = !play;
        timelinePlaying = play;
        // pendingGoStep is the scene the Go should reach: -1 becomes 0, 2 becomes 3, and with 5
        // scenes 4 stays 4. It keeps EditStopAtEnd from pausing before the engine reports that
        // scene.
        pendingGoStep = play ? (beforeGo < 0 ? 0 : Math.Min(beforeGo + 1, session.Show.Steps.Count - 1)) : -1;
    }

    /// <summary>Un clic dans le conducteur choisit la scène.</summary>
    private void SceneChosen(int index)
    {
        var session = this.session; if (session is null || index < 0 || index >= session.Show.Steps.Count) return;
        // Clicking the scene already playing does nothing; RewindScene is the way to restart it.
        if (session.Engine.Snapshot().CurrentStep == index) return;
        session.Engine.JumpTo(index);
        // Outside showtime, the engine stays paused unless the editor's playback is on.
        session.Engine.Paused = !Showtime && !timelinePlaying;
    }

    /// <summary>Lecture / pause de la lecture dans le lecteur.</summary>
    private void SetTimelinePlaying(bool play)
    {
        var session = this.session; if (session is null) return;
        timelinePlaying = play;
        var state = session.Engine.Snapshot();
        // Starting playback cancels a pending timed or key wait, so playback actually moves.
        if (play && (state.WaitUntil != null || state.WaitKey != null))
            session.Engine.CancelWait();
        session.Engine.Paused = !play;
    }

    /// <summary>Reprend depuis le début la scène sélectionnée du conducteur.</summary>
    private void RewindScene()
    {
        var session = this.session; if (session is null) return;
        int i = steps.SelectedIndex; if (i < 0) return;
        // Unlike a scene click, this jumps even to the current scene, restarting it.
        session.Engine.JumpTo(i);
        session.Engine.Paused = !Showtime && !timelinePlaying;
    }

    /// <summary>La lecture s'arrête quand la scène en cours se termine, si elle ne s'enchaîne pas automatiquement.</summary>
    private void EditStopAtEnd(EngineStats st)
    {
        var session = this.session; if (session is null) return;
        // Once the expected scene is reached, the Go guard is dropped.
        if (pendingGoStep >= 0 && st.CurrentStep == pendingGoStep) pendingGoStep = -1;
        if (Showtime || pendingGoStep >= 0 || !timelinePlaying || st.Paused || st.FadeRemaining > 0) return;
        if (st.CurrentStep < 0 || st.CurrentStep >= session.Show.Steps.Count) return;
        var step = session.Show.Steps[st.CurrentStep];
        // Looping scenes and those triggered by "auto…" or "chain" keep playing on their own and
        // are never stopped here.
        if (step.Loop || step.Trigger.StartsWith("auto", StringComparison.OrdinalIgnoreCase)
            || step.Trigger.Equals("chain", StringComparison.OrdinalIgnoreCase)) return;
        // The end is the latest item end, and an item without a duration counts as 5 s. Example:
        // an item at 2 s without duration and one at 4 s lasting 3 s give an end of 7 s; the pause
        // happens once 7.06 s is reached. With no items the end is 0.
        double end = step.Tracks.SelectMany(t => t.Items).Select(i => i.Start + (i.Duration ?? 5)).DefaultIfEmpty(0).Max();
        if (st.SecondsInStep < end + 0.06) return;
        session.Engine.Paused = true;
        timelinePlaying = false;
    }

    private static Button FloatButton()
    {
        // Visibility follows FloatsSupported, which is always true here.
        var b = new Button { Content = "⧉", Padding = new Thickness(8, 2), Focusable = false, IsVisible = FloatsSupported };
        ToolTip.SetTip(b, Loc.T("Détacher ce panneau dans sa propre fenêtre"));
        return b;
    }

    /// <summary>
    /// True only when the key is registered and its window currently exists.
    /// </summary>
    private bool IsFloating(string key) => floats.TryGetValue(key, out var s) && s.Window is not null;
}
