/*
 * Handles the trajectory and effect editing modes, the trajectory and effect lists, and two small
 * modal dialogs. A trajectory is edited through the same path as an effect: entering trajectory
 * mode sets editingEffect to a temporary Effect whose Scene is the selected key's state, so the
 * sliders, final list and compiler work unchanged. State is shared through editingTraj,
 * editingEffect, trajEditor, trajStep and trajTracks. Entering either mode first ends the other
 * one. The trajectory editor window reports back through callbacks for key selection, preview,
 * save, insertion and close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;
using DorviVex.Core.Render;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
{
    private void OnDeleteTrajectory(object sender, RoutedEventArgs e)
    {
        // Deletion requires a selected name and a located trajectory folder.
        if (TrajList.SelectedItem is not string name || TrajDir == null) return;
        if (MessageBox.Show(
                Loc.T("Supprimer la trajectoire « {0} » ?\n\nLe fichier est effacé définitivement. ", name) +
                Loc.T("Les blocs déjà posés sur une timeline resteront mais ne joueront plus rien."),
                Loc.T("Supprimer la trajectoire"),
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // If the trajectory being deleted is open, its editor is closed first. If trajEditor is
        // still set after Close, deletion stops; otherwise the mode is ended directly.
        if (editingTraj is { } open && open.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        { trajEditor?.Close(); if (trajEditor != null) return; EndTrajectoryMode(open); }
        // Timeline items keep only the name, so they stay in place after the file is deleted.
        try { File.Delete(Trajectory.PathFor(TrajDir, name)); }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.T("Suppression")); return; }
        AppLog.Info("trajectoire", Loc.T("« {0} » supprimée", name));
        RefreshTrajList();
        Recompile();
    }

    /// <summary>Ouvre la trajectoire portée par un bloc : charge le fichier du dossier des
    /// trajectoires (le fichier fait foi, pas une copie gardée dans le bloc), puis passe en
    /// mode trajectoire.</summary>
    private bool OpenTrajectoryOf(TimelineItem item)
    {
        string traj = item.Ref;
        // An item with no reference, or no trajectory folder, opens nothing and returns false.
        if (string.IsNullOrEmpty(traj) || TrajDir is not { } dir) return false;
        Trajectory? found = Trajectory.TryLoad(dir, traj);
        if (found == null)
        {
            MessageBox.Show(this, Loc.T("Trajectoire « {0} » introuvable ou illisible.", traj), "DorviVex");
            return false;
        }
        // The list selection is synced only when the name is listed there.
        if (TrajList.Items.Contains(traj)) TrajList.SelectedItem = traj;
        EnterTrajectoryMode(found);
        return true;
    }

    /// <summary>Édite une trajectoire (située dans le dossier des trajectoires) avec la même
    /// structure que les effets : l'état de scène de la clé sélectionnée devient l'état d'édition,
    /// les cibles de la trajectoire sont cochées, puis la sélection et le compilateur font le reste.
    /// </summary>

    private void EnterTrajectoryMode(Trajectory traj)
    {
        // An already open editor is closed, and any effect edit is ended, which also saves the
        // effect library.
        if (editingTraj != null) trajEditor?.Close();
        if (editingEffect != null) OnEndEffectEdit(this, null);
        editingTraj = traj;
        editingEffect = new Effect
        {
            Name = Loc.T("(trajectoire)"),
            Scene = traj.Keys.Count > 0 ? traj.Keys[0].State : new SceneState(),
        };
        ModeBanner.Background = new SolidColorBrush(Color.FromRgb(74, 46, 8));
        ModeText.Foreground = new SolidColorBrush(Color.FromRgb(246, 207, 142));
        ModeText.Text = Loc.T("MODE TRAJECTOIRE — « {0} » : les réglages modifient l'image clé sélectionnée", traj.Name);
        EndEffectBtn.Visibility = Visibility.Visible;
        FinalHeader.Text = Loc.T("Image clé de « {0} »", traj.Name);
        // loadingUi is set only while every check is cleared; the trajectory targets are then
        // checked with it off.
        loadingUi = true;
        foreach (string id in targetChecks.Keys.ToList()) SetChecked(id, false);
        loadingUi = false;
        foreach (string id in traj.Targets) SetChecked(id, true);
        OnSelectionChanged();
        LoadSelectionIntoSliders();
        RefreshFinalList();
        Recompile();
        // The step and its track labels are captured now; InsertTrajectoryItem compares against
        // them later. Unnamed tracks get "Piste N" labels.
        trajStep = Selected;
        trajTracks = Selected?.Tracks.Select((t, i) => string.IsNullOrEmpty(t.Name) ? Loc.T("Piste {0}", i + 1) : t.Name).ToList() ?? new List<string>();
        trajEditor = new TrajectoryEditorWindow(traj,
            trajTracks,
            key =>
            {
                // Callbacks that arrive after another mode or trajectory took over are ignored.
                if (editingEffect == null || editingTraj != traj) return;
                // Selecting a key drops any preview overlay, so the output shows the key again
                // rather than a sampled time.
                if (trajPreviewOut != null) { trajPreviewOut = null; PushManualOverlay(); }
                // La clé qu'on édite : ses réglages deviennent l'état d'édition…
                editingEffect.Scene = key.State;
                // …et sa zone (réalisateur ou touché à la main) s'affiche à sa place, pour
                // que ce qu'on voit soit ce que la lecture produira ici.
                if (key.Zone != null) { zone = ToZoneShape(key.Zone); if (ZoneToggle != null) ZoneToggle.IsChecked = true; ShowZoneShape(); }
                ModeText.Text = Loc.T("MODE TRAJECTOIRE — « {0} » — clé à t = {1:0.00} s", traj.Name, key.Time) + (key.Zone != null ? " (zone)" : "");
                LoadSelectionIntoSliders();
                RefreshFinalList();
                Recompile();
            },
            (scene, t) =>
            {
                if (editingEffect == null || editingTraj != traj) return;
                // Une trajectoire de zone s'ÉCHANTILLONNE par l'algorithme AU TEMPS t : zone
                // courante → affectation des groupes → pan/tilt re-calculés ici.
                ZoneField? at = traj.SampleZone(t);
                // Only zone trajectories get a sampled zone. Non-zone previews use the scene as
                // given.
                if (at != null && patch != null)
                {
                    ZonePlanner.Cover(patch, at, traj.Targets, null, scene, out _);
                    EnsureTrajPanSeq(traj);
                    foreach (GroupState sg in scene.Groups)
                        if (sg.Pan != null && TrajPanAt(sg.Group, t) is { } bp) sg.Pan = bp;
                    zone = ToZoneShape(at); ShowZoneShape();
                    PushZoneTo3D(); sim3d?.RefreshZone(RoomW, RoomD);
                }
                editingEffect.Scene = scene;
                // trajPreviewOut marks that the overlay shows a preview. Key selection and
                // EndTrajectoryMode clear it.
                trajPreviewOut = scene;
                PushManualOverlay();
                ModeText.Text = Loc.T("MODE TRAJECTOIRE — « {0} » — aperçu à t = {1:0.00} s (pas une clé)", traj.Name, t);
                RefreshFinalList(); RefreshSim();
            },
            () => SaveTrajectory(traj),
            trackIdx => InsertTrajectoryItem(traj, trackIdx),
            () => EndTrajectoryMode(traj)) { Owner = this };
        trajEditor.Show();
    }

    /// <summary>Combien de blocs des timelines referent la trajectoire : la modifier sur place
    /// les changerait tous (et chaque lecture où elle apparaît).</summary>

    private int TrajectoryUsageCount(string name)
    {
        // Counts timeline items of type "trajectory" whose reference matches case-insensitively,
        // across every track of every step. With no show, the count is 0.
        int n = 0;
        foreach (ShowStep s in show?.Steps ?? new())
            foreach (Track tk in s.Tracks)
                foreach (TimelineItem item in tk.Items)
                    if (item.Type == "trajectory" && string.Equals(item.Ref, name, StringComparison.OrdinalIgnoreCase)) n++;
        return n;
    }

    private void SaveTrajectory(Trajectory traj)
    {
        if (TrajDir is not { } dir) return;
        Directory.CreateDirectory(dir);
        int usedBy = TrajectoryUsageCount(traj.Name);
        // A trajectory used by no block is written straight to its file.
        if (usedBy > 0)
        {
            var ans = MessageBox.Show(
                Loc.T("« {0} » est utilisée par {1} bloc(s) sur des timelines.\n\n", traj.Name, usedBy) +
                Loc.T("• Oui — remplacer la trajectoire partout (tous ces blocs changent)\n") +
                Loc.T("• Non — enregistrer sous un NOUVEAU nom (l'originale reste intacte)\n") +
                "• Annuler — ne rien enregistrer",
                Loc.T("Trajectoire déjà utilisée"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (ans == MessageBoxResult.Cancel) return;
            if (ans == MessageBoxResult.No)
            {
                string newName = PromptText(Loc.T("Enregistrer sous"), Loc.T("Nouveau nom de la trajectoire :"), traj.Name + " (copie)") ?? "";
                if (string.IsNullOrWhiteSpace(newName)) return;
                // Invalid file-name characters are removed. For example, "arc/2" becomes "arc2".
                newName = string.Concat(newName.Trim().Split(Path.GetInvalidFileNameChars()));
                if (File.Exists(Trajectory.PathFor(dir, newName)))
                {
                    MessageBox.Show(Loc.T("Une trajectoire porte déjà ce nom."), "DorviVex");
                    return;
                }
                // The in-memory trajectory is renamed, so later saves from this editor go to the
                // new file and the original stays untouched.
                traj.Name = newName;
                trajEditor?.SetTitle(Loc.T("Trajectoire — {0}", newName));
            }
        }
        JsonStore.Save(Trajectory.PathFor(dir, traj.Name), traj);
        AppLog.Info("trajectoire", Loc.T("« {0} » enregistrée : {1} clé(s), {2:0.0} s", traj.Name, traj.Keys.Count, traj.Duration));
        RefreshTrajList();
        if (TrajList is { }) TrajList.SelectedItem = traj.Name;
        Recompile();
    }

    // ----- left tab: trajectories -----

    private void EndTrajectoryMode(Trajectory traj)
    {
        // Ignored unless this exact trajectory is still the one being edited.
        if (editingTraj != traj) return;
        // trajEditor is cleared but not closed here; this method is the editor's own close
        // callback.
        trajEditor = null;
        editingTraj = null;
        editingEffect = null;
        if (trajPreviewOut != null) { trajPreviewOut = null; PushManualOverlay(); }
        ModeBanner.Background = new SolidColorBrush(Color.FromRgb(35, 35, 41));
        ModeText.Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165));
        ModeText.Text = Loc.T("Mode séquence — les réglages définissent l'éclairage de l'étape");
        EndEffectBtn.Visibility = Visibility.Collapsed;
        FinalHeader.Text = Loc.T("État final (double-clic = reprendre)");
        RefreshFinalList();
        LoadSelectionIntoSliders();
        RefreshTrajList();
        Recompile();
    }

    /// <summary>Pose l'instance d'une trajectoire réutilisable sur la scène sélectionnée — c'est là
    /// qu'on règle SA durée et SON départ, exactement comme un effet posé. Mémoire : l'item garde le
    /// nom de la trajectoire ; on ne copie donc pas les keyframes, pour ne pas devenir obsolète.</summary>
    private void InsertTrajectoryItem(Trajectory traj, int trackIdx)
    {
        ShowStep? st = Selected;
        // The track index only makes sense for the scene whose tracks were listed when the editor
        // opened.
        if (st == null) { MessageBox.Show(Loc.T("Sélectionnez d'abord une scène."), "DorviVex"); return; }
        // L'indice de piste vient des pistes de la scène choisie à l'ouverture de l'éditeur.
        if (st != trajStep && !st.Tracks.Select((t, i) => string.IsNullOrEmpty(t.Name) ? Loc.T("Piste {0}", i + 1) : t.Name).SequenceEqual(trajTracks))
        { MessageBox.Show(Loc.T("La scène sélectionnée a changé depuis l'ouverture de l'éditeur : rouvrez-le pour choisir une piste de cette scène."), "DorviVex"); return; }
        // A scene with no tracks gets one, so the clamp below always finds a track.
        if (st.Tracks.Count == 0) st.Tracks.Add(new Track { Name = Loc.T("Piste 1") });
        // Out-of-range indices are clamped. For example, index 5 on a three-track scene picks the
        // last track.
        Track track = st.Tracks[Math.Clamp(trackIdx, 0, st.Tracks.Count - 1)];

        // Pose sur le playhead de la step qui joue ; sinon au début de la piste.
        double start = 0;
        EngineStats? s = engine?.Snapshot();
        // Only when the engine is playing the selected step does the item start at the playhead,
        // rounded to 0.1 s (3.47 s becomes 3.5 s).
        if (s is { } st2 && st2.CurrentStep == StepList.SelectedIndex)
            start = Math.Round(st2.SecondsInStep * 10d) / 10d;

        track.Items.Add(new TimelineItem
        {
            Type = "trajectory",
            Ref = traj.Name,
            Start = start,
            // Durée par défaut = celle de la trajectoire fixe (redimensionnable ensuite).
            Duration = Math.Max(0.5, Math.Ceiling(Math.Max(0.04, traj.Duration) * 10d) / 10d),
        });
        BuildTimeline(st);
        MarkDirty();
        AppLog.Info("trajectoire", Loc.T("« {0} » insérée sur « {1} » à {2:0.0} s", traj.Name, track.Name, start));
    }

    private void RefreshEffectsList()
    {
        // Trajectories are refreshed even when the effects list is not built yet.
        RefreshTrajList();
        if (EffectsList == null) return;
        EffectsList.Items.Clear();
        // Effects are listed by name, sorted case-insensitively.
        foreach (Effect ef in effectLibrary.Effects.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
            EffectsList.Items.Add(ef.Name);
    }

    private void SaveEffects()
    {
        if (effectsPath == null) return;
        try { JsonStore.Save(effectsPath, effectLibrary); }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.T("Enregistrement des effets")); }
    }

    private void OnCreateEffect(object sender, RoutedEventArgs e)
    {
        // An effect is built from the checked targets, so it needs at least one.
        if (selectedTargets.Count == 0)
        {
            MessageBox.Show(Loc.T("Cochez des groupes/fixtures et faites vos réglages, ") + Loc.T("puis créez l'effet."), "DorviVex");
            return;
        }
        string? name = PromptText(Loc.T("Nouvel effet"), Loc.T("Nom de l'effet :"));
        if (string.IsNullOrWhiteSpace(name)) return;
        // Names already used are refused, as reported by effectLibrary.Find.
        if (effectLibrary.Find(name) != null) { MessageBox.Show(Loc.T("Un effet porte déjà ce nom."), "DorviVex"); return; }
        effectLibrary.Effects.Add(new Effect { Name = name, Scene = BuildSceneFromSelection() });
        SaveEffects(); RefreshEffectsList();
    }

    private void OnEditEffect(object sender, MouseButtonEventArgs e)
    {
        if (EffectsList.SelectedItem is not string name) return;
        Effect? ef = effectLibrary.Find(name);
        if (ef == null) return;
        EnterEffectMode(ef);
    }

    private void EnterEffectMode(Effect ef)
    {
        // An open trajectory edit is closed and ended before the effect takes over editingEffect.
        if (editingTraj is { } openTraj) { trajEditor?.Close(); EndTrajectoryMode(openTraj); }
        editingEffect = ef;
        ModeBanner.Background = new SolidColorBrush(Color.FromRgb(74, 46, 8));
        ModeText.Foreground = new SolidColorBrush(Color.FromRgb(250, 199, 117));
        ModeText.Text = Loc.T("MODE EFFET — « {0} » : les réglages modifient l'effet, pas la séquence", ef.Name);
        EndEffectBtn.Visibility = Visibility.Visible;
        FinalHeader.Text = Loc.T("Contenu de l'effet « {0} »", ef.Name);
        loadingUi = true;
        foreach (string id in targetChecks.Keys.ToList()) SetChecked(id, false);
        loadingUi = false;
        // Only the effect's own groups are checked, so the sliders load what the effect contains.
        foreach (GroupState sg in ef.Scene.Groups) SetChecked(sg.Group, true);
        OnSelectionChanged(); LoadSelectionIntoSliders(); RefreshFinalList(); Recompile();
    }

    private void OnEndEffectEdit(object sender, RoutedEventArgs? e)
    {
        // In trajectory mode this only closes the editor; nothing is saved and the banner is not
        // reset here.
        if (editingTraj != null) { trajEditor?.Close(); return; }
        editingEffect = null;
        // Leaving effect mode saves the whole effect library.
        SaveEffects();
        ModeBanner.Background = new SolidColorBrush(Color.FromRgb(35, 35, 41));
        ModeText.Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165));
        ModeText.Text = Loc.T("Mode séquence — les réglages définissent l'éclairage de l'étape");
        EndEffectBtn.Visibility = Visibility.Collapsed;
        FinalHeader.Text = Loc.T("État final (double-clic = reprendre)");
        RefreshFinalList(); LoadSelectionIntoSliders(); Recompile();
    }

    private void DeleteSelectedEffect()
    {
        if (EffectsList.SelectedItem is not string name) return;
        if (MessageBox.Show(Loc.T("Supprimer l'effet « {0} » ?", name), "DorviVex", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Ending the edit first saves the library, before the effect is removed.
        if (editingEffect?.Name.Equals(name, StringComparison.OrdinalIgnoreCase) == true) OnEndEffectEdit(this, null);
        // Every effect with that name is removed, compared case-insensitively.
        effectLibrary.Effects.RemoveAll(ef => ef.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        SaveEffects(); RefreshEffectsList(); Recompile();
    }

    private void DeleteSelectedGroup()
    {
        if (patch == null || venuePath == null) return;
        if (GroupsList.SelectedItem is not string name) return;
        if (MessageBox.Show(Loc.T("Supprimer le groupe « {0} » du patch de salle ?\n", name) +
                (Loc.T("(Les fixtures restent, seules les entrées de show qui ") + Loc.T("visent ce groupe ne cibleront plus rien.)")), "DorviVex", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // The group is removed from the in-memory venue before saving. If the save fails, the
        // removal stays in memory and the UI is still reloaded.
        patch.Venue.Groups.RemoveAll(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        try
        {
            JsonStore.Save(venuePath, patch.Venue, true);
            // venueRevision is bumped only when the save succeeds.
            venueRevision++;
            NoteChange();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.T("Enregistrement du patch")); }
        ReloadPatchUi();
    }

    /// <summary>Rafraîchit toute l'UI après un changement du patch de salle (groupes…).</summary>
    private void ReloadPatchUi()
    {
        if (patch == null) return;
        // A new runtime is built from the current venue object and the venue file's folder, so
        // data derived from the patch follows edits to it.
        patch = new PatchRuntime(patch.Venue, Path.GetDirectoryName(Path.GetFullPath(venuePath!)) ?? ".");
        // The manual window is rebound only while it is loaded.
        if (manualWin is { IsLoaded: true }) manualWin.Rebind(patch);
        GroupsList.Items.Clear();
        foreach (FixtureGroup g in patch.Venue.Groups) GroupsList.Items.Add(g.Name);
        BuildTargetTree();
        SimCanvas.ContextMenu = BuildSelectionMenu();
        TargetTree.ContextMenu = BuildSelectionMenu();
        OnSelectionChanged();
    }

    // ----- modales legers -----

    private int? PickStep(string title, string label)
    {
        int? result = null;
        var win = new Window { Title = title, Width = 340, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Background = new SolidColorBrush(Color.FromRgb(30, 30, 34)) };
        if (AppIcon != null) win.Icon = AppIcon;
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165)) });
        var combo = new ComboBox { Margin = new Thickness(0, 6, 0, 0), FontSize = 12 };
        for (int i = 0; i < show!.Steps.Count; i++) combo.Items.Add($"{i + 1} · {show.Steps[i].Name}");
        // Preselects the step after the current one, capped at the last step. With no selection
        // (index −1) it preselects the first step; with no steps nothing is selected.
        combo.SelectedIndex = Math.Min(StepList.SelectedIndex + 1, show.Steps.Count - 1);
        panel.Children.Add(combo);
        var ok = new Button { Content = "OK", MinWidth = 70, IsDefault = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        // The result stays null unless OK is pressed with a step chosen. Closing the window
        // returns null.
        ok.Click += (_, _) => { if (combo.SelectedIndex >= 0) result = combo.SelectedIndex; win.Close(); };
        panel.Children.Add(ok);
        win.Content = panel;
        win.ShowDialog();
        return result;
    }

    /// <summary>
    /// Static and ownerless, so the dialog is centred on the screen. It returns the trimmed text on
    /// OK, or null when closed any other way.
    /// </summary>
    private static string? PromptText(string title, string label, string initial = "")
    {
        string? result = null;
        var win = new Window { Title = title, Width = 300, Height = 140, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Background = new SolidColorBrush(Color.FromRgb(30, 30, 34)) };
        if (AppIcon != null) win.Icon = AppIcon;
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165)) });
        var box = new TextBox { Margin = new Thickness(0, 6, 0, 0), Text = initial, Background = new SolidColorBrush(Color.FromRgb(38, 38, 44)), Foreground = new SolidColorBrush(Color.FromRgb(232, 232, 238)) };
        box.SelectAll();
        // Garantit le focus ET la sélection une fois la zone de texte chargée.
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        panel.Children.Add(box);
        var ok = new Button { Content = "OK", MinWidth = 70, IsDefault = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        ok.Click += (_, _) => { result = box.Text.Trim(); win.Close(); };
        panel.Children.Add(ok);
        win.Content = panel;
        box.Focus();
        win.ShowDialog();
        return result;
    }

    private void LoadSelectionIntoSliders()
    {
        LoadSelectionIntoSlidersCore();
        // Parts are loaded into the sliders only when parts exist and are targeted. Their swatches
        // are refreshed whenever parts exist.
        if (parts.Count > 0)
        {
            if (PartsTargeted) LoadPartIntoSliders();
            RefreshPartSwatches(true);
        }
    }
}
