using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.App;

public partial class MainWindow {
    void EnsureTrajPanSeq(Trajectory traj) {
        if (ReferenceEquals(trajPanFor, traj) && trajPanSeq.Count > 0) return;
        trajPanFor = traj;
        trajPanSeq.Clear();
        if (patch == null) { trajPanTimes = Array.Empty<double>(); return; }
        double dur = Math.Max(0.04, traj.Duration);
        int n = (int)Math.Ceiling(dur / 0.04) + 1;
        trajPanTimes = new double[n];
        var samples = new SceneState[n];
        var frames = new List<(ZoneField, SceneState)>();
        for (int i = 0; i < n; i++) {
            double t = Math.Min(dur, i * 0.04);
            trajPanTimes[i] = t;
            samples[i] = traj.Sample(t);
            var field = traj.SampleZone(t);
            if (field != null) frames.Add((field, samples[i]));
        }
        if (frames.Count == 0) return;
        ZonePlanner.CoverSequence(patch, frames, traj.Targets);
        foreach (var s in samples)
            foreach (var g in s.Groups)
                if (g.Pan != null && !trajPanSeq.ContainsKey(g.Group))
                    trajPanSeq[g.Group] = new double[n];
        for (int i = 0; i < n; i++)
            foreach (var g in samples[i].Groups)
                if (g.Pan is double p && trajPanSeq.TryGetValue(g.Group, out var arr)) arr[i] = p;
    }

    /// <summary>Valeur de pan programmée pour un sujet à t dans l'enveloppe préparée.</summary>
    double? TrajPanAt(string fixtureId, double t) {
        if (!trajPanSeq.TryGetValue(fixtureId, out var arr) || arr.Length == 0) return null;
        int i = trajPanTimes.Length == 0 ? 0 : Math.Clamp((int)Math.Round(t / 0.04), 0, arr.Length - 1);
        return arr[i];
    }

    void Recompile() {
        ScheduleRobotPrepare();
        trajPanFor = null;
        if (patch == null || engine == null) return;
        try {
            var sw = Stopwatch.StartNew();
            var steps = ShowCompiler.Compile(patch, show, effectLibrary, MediaDirForShow(), TrajDir);
            DorviVex.Core.AppLog.Debug("ui", DorviVex.Core.Loc.T("recompilation {0:0.0} ms", sw.Elapsed.TotalMilliseconds));
            if (editingEffect != null && StepList.SelectedIndex >= 0 && StepList.SelectedIndex < steps.Count)
                SceneRenderer.Render(patch, editingEffect.Scene, steps[StepList.SelectedIndex].Levels);
            engine.SetSteps(steps);
            compiledSteps = steps;
            if (LiveToggle.IsChecked == true && StepList.SelectedIndex >= 0) {
                var snap = engine.Snapshot();
                if (snap.CurrentStep != StepList.SelectedIndex) {
                    engine.JumpTo(StepList.SelectedIndex);
                }
                else if (snap.FadeRemaining <= 0) engine.SeekInStep(snap.SecondsInStep);
                engine.Paused = !ShowtimeActive && !timelinePlaying;
            }
            simDelayTimer ??= MakeSimDelayTimer();
            simDelayTimer.Stop();
            simDelayTimer.Start();
        } catch (Exception ex) {
            StatsText.Text = DorviVex.Core.Loc.T("erreur de compilation : ") + ex.Message;
        }
    }

    void MarkDirty() { dirty = true; DirtyMark.Text = " *"; if (!recompileTimer.IsEnabled) recompileTimer.Start(); NoteChange(); }

    void OnStepSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        if (loadingUi) return;
        var step = Selected;
        if (step == null) return;
        FillInspector(step);
        RefreshFinalList();
        LoadSelectionIntoSliders();
        UpdateSettingsPanel();
        BuildTimeline(step);
        ResetTimelineScroll();               // chaque scène démarre le curseur en vue
        RefreshSim();
        if (LiveToggle.IsChecked == true && engine != null && engine.Snapshot().CurrentStep != StepList.SelectedIndex) {
            engine.JumpTo(StepList.SelectedIndex);
            engine.Paused = !ShowtimeActive && !timelinePlaying;
        }
    }

    /// <summary>Vrai quand la fenêtre de spectacle est ouverte.</summary>
    bool ShowtimeActive => showWindow is { IsLoaded: true };

    /// <summary>Libellé affiché d'une scène : « 3 · Couplets [intro] » — le libellé
    /// (@nom) est le repère stable des goto.</summary>
    string StepDisplay(int i) {
        if (i < 0 || i >= show.Steps.Count) return "?";
        string n = $"{i + 1} · {show.Steps[i].Name}";
        string lab = show.Steps[i].Label;
        return n + (lab is { Length: > 0 } ? "  [" + lab + "]" : "");
    }

    /// <summary>Cible d'un goto : numéro d'index (« 3 ») ou repère (« @nom »).
    /// Le repère est lu en direct à chaque exécution — renommer une scène ne
    /// casse donc jamais les renvois.</summary>
    int? StepIndexOf(string reference) {
        if (string.IsNullOrWhiteSpace(reference)) return null;
        string r = reference.Trim();
        if (r.StartsWith('@')) {
            int j = show.Steps.FindIndex(s => string.Equals(s.Label?.Trim(),
                r[1..].Trim(), StringComparison.OrdinalIgnoreCase));
            return j >= 0 ? j : null;
        }
        return int.TryParse(r, out int i) && i >= 0 && i < show.Steps.Count ? i : null;
    }

    /// <summary>Référence d'une scène vers l'index i : son repère s'il en a un
    /// (stable), sinon son numéro.</summary>
    string StepRef(int index) {
        string lab = show.Steps[index].Label;
        return lab is { Length: > 0 } ? "@" + lab.Trim() : index.ToString();
    }

    /// <summary>Insertion en position at : les renvois numériques (index absolus —
    /// y compris l'ancre execute d'un parallèle) pointant >= at suivent ; les repères
    /// suivent la scène d'eux-mêmes.</summary>
    void RenumberGotosOnInsert(int at) {
        foreach (var it in show.Steps.SelectMany(s => s.Tracks).SelectMany(t => t.Items))
            if (it.Type is "goto" or "parallel" or "parallel-end"
                && int.TryParse(it.Ref, out int r) && r >= at) it.Ref = (r + 1).ToString();
    }

    /// <summary>Suppression de la scène removed (index) : renvois numériques en cascade ;
    /// renvoi vers la scène supprimée → renvoi cassé (« -1 »).
    /// Retourne le nombre de renvois cassés.</summary>
    int RenumberGotosOnDelete(int removed) {
        int broke = 0;
        foreach (var it in show.Steps.SelectMany(s => s.Tracks).SelectMany(t => t.Items))
            if (it.Type is "goto" or "parallel" or "parallel-end"
                && int.TryParse(it.Ref, out int r)) {
                if (r == removed) { it.Ref = "-1"; broke++; }
                else if (r > removed) it.Ref = (r - 1).ToString();
            }
        return broke;
    }

    void OnAddStep(object sender, RoutedEventArgs e) {
        FirstStepDone("scene");
        int at = StepList.SelectedIndex < 0 ? show.Steps.Count : StepList.SelectedIndex + 1;
        show.Steps.Insert(at, new ShowStep { Name = DorviVex.Core.Loc.T("Scène {0}", show.Steps.Count + 1) });
        RenumberGotosOnInsert(at);
        BuildStepList();
        StepList.SelectedIndex = at;
        MarkDirty();
    }
}
