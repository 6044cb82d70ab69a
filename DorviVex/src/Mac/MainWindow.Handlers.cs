/*
 * Handles the main window's actions on the loaded show session: renaming, deleting and jumping
 * between scenes, linked stereo master volume with delayed saving, stopping sounds, side-panel
 * help and timeline row sizing. Most actions do nothing while no session is loaded. Scene edits
 * redraw the step list by index afterwards. Closing is held back until unsaved changes or an
 * active showtime on the conduite host are confirmed. A test routine groups fixtures, applies a
 * light to the first step and saves.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using SkiaSharp;

namespace DorviVex.Mac;

public sealed partial class MainWindow : Window
{
    private string FixtureLabel(string id)
    {
        // Needs a loaded session and an id present in the venue, since First has no fallback.
        return id + "@" + session!.Patch.Venue.Fixtures.First(f => f.Id == id).Address.ToString();
    }

    private void TestFixture()
    {
        if (session == null) return;
        List<string> t = session.Patch.Venue.Fixtures.Take(3).Select(f => f.Id).ToList();
        plan.SetSelection(t);
        // A null result from CreateGroup is logged as "ok".
        AppLog.Info("test", $"create: {session.CreateGroup("Essai groupe", plan.Selection) ?? "ok"}");
        // Picks a group that some step's final state uses, so the delete exercises the in-use
        // path.
        var g = session.Patch.Venue.Groups.FirstOrDefault(g => session.Show.Steps.Any(st => st.Final.Groups.Any(gs => gs.Group == g.Name)));
        if (g != null) AppLog.Info("test", $"delete used: {session.DeleteGroup(g.Name) ?? "ok"}");
        string snap = session.Apply(0, "set_light", new { targets = new[] { "Essai groupe" }, intensity = 100.0, color = "#00FF00" });
        AppLog.Info("test", $"apply: {snap.Split('\n')[0]}");
        SaveShow();
    }

    private async void OnEditConnections(object? sender, EventArgs e)
    {
        await EditConnections();
    }

    private async void OnPickShow(object? sender, EventArgs e)
    {
        await PickShow();
    }

    private async void OnClosing(object? o, WindowClosingEventArgs e)
    {
        if (closingConfirmed) return;
        ConduiteHost? h = conduite;
        bool farClient = h != null && h.ShowtimeActive;
        if (!farClient && (session == null || !session.Dirty)) return;
        // Cancel must be set before the first await, because the close proceeds as soon as this
        // handler yields.
        e.Cancel = true;
        if (farClient && !await conduite!.ConfirmQuit()) return;
        if (!await ConfirmDiscard()) return;
        // The flag lets the Close() call re-enter this handler and return at once instead of
        // asking again.
        closingConfirmed = true;
        Close();
    }

    private async void DeleteSelectedScene()
    {
        if (session == null || steps.SelectedIndex < 0) return;
        int at = steps.SelectedIndex;
        if (!await MacDialogs.Confirm(this, Loc.T("Supprimer la scène « {0} » ?", session.Show.Steps[at].Name), "DorviVex", MacIcon.Question)) return;
        int refs = session.DeleteStep(at);
        // Keeps the selection in range: deleting index 4 of 5 steps selects index 3.
        RefreshSteps(Math.Min(at, session.Show.Steps.Count - 1));
        if (refs > 0) await MacDialogs.Info(this, Loc.T("{0} « aller à la scène » pointai(en)t vers la scène supprimée : ", refs) + Loc.T("à corriger (affiché en rouge ⚠ sur la timeline)."), "DorviVex", MacIcon.Warning);
    }

    private void OnStatsToggled(MenuItem statsItem)
    {
        usage.SetEnabled(statsItem.IsChecked);
    }

    private void CommitStepRename(TextBox rename)
    {
        if (session == null || steps.SelectedIndex < 0) return;
        int at = steps.SelectedIndex;
        // An unchanged name skips the rename and the list refresh.
        if ((rename.Text ?? "") == session.Show.Steps[at].Name) return;
        session.RenameStep(at, rename.Text ?? "");
        RefreshSteps(at);
    }

    private void OnRenameKeyDown(TextBox rename, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || session == null || steps.SelectedIndex < 0) return;
        int at = steps.SelectedIndex;
        session.RenameStep(at, rename.Text ?? "");
        RefreshSteps(at);
        e.Handled = true;
    }

    private void ShowVolumes(TextBlock volLeftText, TextBlock volRightText)
    {
        volLeftText.Text = "🔊 " + Loc.T("G {0:0} %", volume.Value);
        volRightText.Text = Loc.T("D {0:0} %", volumeRight.Value);
    }

    private void SaveVolumesNow(DispatcherTimer volSave)
    {
        volSave.Stop();
        settings.Save();
    }

    private void OnVolumeMoved(Slider moved, Slider other, DispatcherTimer volSave, ref bool volSyncing, TextBlock volLeftText, TextBlock volRightText)
    {
        // Setting the other slider fires this handler again; the flag stops that nested call.
        if (volSyncing) return;
        volSave.Stop();
        // Restarting the timer on every move delays the settings save until the slider rests.
        volSave.Start();
        if (volumeLink.IsChecked == true)
        {
            volSyncing = true;
            other.Value = moved.Value;
            volSyncing = false;
        }
        // Slider percentages become fractions, so 75 % is stored as 0.75.
        settings.VolumeLeft = volume.Value / 100.0;
        settings.VolumeRight = volumeRight.Value / 100.0;
        ShowVolumes(volLeftText, volRightText);
        // While muted, only the settings change and the audio master is left alone.
        if (session != null && !mute) session.Audio.SetMaster(settings.VolumeLeft, settings.VolumeRight);
    }

    private void StopAllSounds(Button stopSounds)
    {
        // The "*" track target is sent to the audio channel with the stop command; the button then
        // shows that sounds were cut.
        session?.Audio.Send("audio", "stoptrack:*");
        ShowSoundsCut(stopSounds);
    }

    private void OnSideTabChanged(TabControl side)
    {
        if (side.SelectedIndex == 1) library.Refresh();
    }

    private void OpenSideHelp(TabControl side)
    {
        // Tab 0 and any other index fall back to the scene settings topic.
        string topic = side.SelectedIndex switch
        {
            1 => "bibliotheques",
            2 => "journal-audio-horloge",
            _ => "reglages-de-la-scene",
        };
        MacHelp.Open(topic);
    }

    private void FitTimelineRow(AvaloniaPropertyChangedEventArgs e, Grid work)
    {
        if (e.Property != Visual.BoundsProperty || timelineDragged || WorkCollapsed || work.Bounds.Height <= 0) return;
        // The row takes 40 % of the work area, clamped to 150–320: 500 gives 200, 1000 gives 320.
        double height = Math.Clamp(Math.Round(work.Bounds.Height * 0.4), 150.0, 320.0);
        // The 1-pixel tolerance stops small rounding differences from reassigning the row on every
        // bounds change.
        if (Math.Abs(work.RowDefinitions[2].Height.Value - height) > 1.0)
            work.RowDefinitions[2].Height = new GridLength(height);
    }

    private void JumpToStepNumber(int sn)
    {
        // Step numbers start at 1 and the engine's indices at 0.
        session?.Engine.JumpTo(sn - 1);
    }

    private async void OpenWithMedia(string media)
    {
        if (session == null) return;
        // The media is added only after the engine and the timeline view are both on the first
        // step.
        session.Engine.JumpTo(0);
        timeline.View.ShowStep(0);
        await timeline.AddMediaFile(media);
    }
}
