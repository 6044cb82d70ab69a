/*
 * Handles the timeline side of the main window: turning drag-and-drop payloads into timeline
 * blocks, snapping drop times to other blocks' edges, zooming, reordering and naming tracks, and
 * the periodic playhead refresh driven by the engine. During a drag, ShowDragGhost draws a dashed
 * preview on a single canvas until RemoveDragGhost clears it, and SnapTime shows or hides the
 * vertical SnapLine guide as it aligns times. Code that edits a step's tracks, such as MoveTrack
 * and OnAddSceneBlock, then calls BuildTimeline and MarkDirty. UpdatePlayhead reads one engine
 * snapshot per call and uses it to move the playhead, pause at the end of manually navigated
 * scenes, update the status text and buttons, keep the step list in sync and throttle preview
 * refreshes. pxPerSec is the shared time-to-pixel scale, and the playhead and snap lines add a
 * 70-pixel offset that the track canvases do not use.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using Point = System.Windows.Point;

namespace DorviVex.App;

public partial class MainWindow
{
    /// <summary>
    /// Does nothing when no step is selected.
    /// </summary>
    private void OnAddSceneBtn(object sender, RoutedEventArgs e) { if (Selected is { } s) OnAddSceneBlock(s); }

    // Drag aperçu : un cadre pointillé suit le curseur pendant le glisser.
    private void ShowDragGhost(Canvas canvas, double timeSec, string label, double? widthPx = null)
    {
        // The ghost belongs to one canvas at a time, so moving over another canvas removes it and
        // it is rebuilt on the new one.
        if (dragGhostCanvas != canvas) RemoveDragGhost();
        // The ghost is built once per canvas, and later calls only resize, relabel and move it.
        if (dragGhostRect == null)
        {
            dragGhostRect = new Rectangle { Height = LaneH, Stroke = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
                                            StrokeThickness = 1.4, StrokeDashArray = new DoubleCollection { 3, 2 }, IsHitTestVisible = false,
                                            Fill = new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)) };
            dragGhostLabel = new TextBlock { FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
                                             IsHitTestVisible = false };
            Canvas.SetTop(dragGhostRect, 2);
            // The high z-indexes keep the preview above the blocks and put the label above its
            // rectangle.
            Panel.SetZIndex(dragGhostRect, 90); Panel.SetZIndex(dragGhostLabel, 91);
            canvas.Children.Add(dragGhostRect); canvas.Children.Add(dragGhostLabel);
            dragGhostCanvas = canvas;
        }
        // With no explicit pixel width, the width is ten seconds at the current zoom and never
        // less than 24 px. For example, at 2 px/s, 20 becomes 24.
        dragGhostRect.Width = Math.Max(24, widthPx ?? (10 * pxPerSec));
        dragGhostLabel.Text = label;
        // The left edge is the time converted with pxPerSec, and the label sits 5 px inside it.
        Canvas.SetLeft(dragGhostRect, timeSec * pxPerSec);
        Canvas.SetLeft(dragGhostLabel, timeSec * pxPerSec + 5);
        Canvas.SetTop(dragGhostLabel, 7);
    }

    // Magnetisme : aligne t sur le repère le plus proche (début ou fin d'un autre élément, à 0)
    private double SnapTime(double t, ShowStep step, TimelineItem? exclude, double? duration)
    {
        // The tolerance is 8 screen pixels expressed in seconds, so it shrinks as the zoom grows.
        // At 40 px/s it is 0.2 s.
        double tol = 8.0 / pxPerSec;
        double best = t, bestDist = double.MaxValue, bestGuide = 0;
        // For each anchor, this finds the start time that puts the item's left edge (offset 0) or
        // right edge (offset = duration) on that anchor. Negative starts are rejected, and the
        // closest start within tolerance wins, with the first one found kept on ties.
        void Consider(double candidate, double anchorOffset)
        {
            double snapped = candidate - anchorOffset;   // l'élément s'aligne de son bord (début ou fin) sur le repère
            if (snapped < 0) return;
            double d = Math.Abs(snapped - t);
            if (d <= tol && d < bestDist) { bestDist = d; best = snapped; bestGuide = candidate; }
        }
        // The anchors are time 0 plus the start and end of every other item on all tracks, with an
        // item that has no duration counted as 5 s.
        var anchors = new List<double> { 0 };
        foreach (var it in step.Tracks.SelectMany(tr => tr.Items))
        {
            // The excluded item adds no anchors of its own.
            if (it == exclude) continue;
            anchors.Add(it.Start);
            anchors.Add(it.Start + (it.Duration ?? 5));
        }
        foreach (double a in anchors)
        {
            Consider(a, 0);                              // bord gauche de l'élément sur ce repère
            // Right-edge alignment is tried only when a positive duration is given.
            if (duration is > 0) Consider(a, duration.Value);   // bord droit sur ce repère
        }
        // The snapped start is rounded to the millisecond, but the guide is drawn at the anchor.
        // Example: t = 12.1, anchor 15, duration 3, tolerance 0.2 gives a start of 12 (distance
        // 0.1), so 12 is returned and the guide sits at 15.
        if (bestDist < double.MaxValue) { ShowSnapGuide(bestGuide); return Math.Round(best * 1000) / 1000; }
        HideSnapGuide();
        // With no anchor in range, t comes back unchanged and unrounded, and the guide is hidden.
        return t;
    }

    private void ShowSnapGuide(double t)
    {
        if (SnapLine == null) return;
        // The guide's X uses the same 70-pixel offset as the playhead, and the line spans the
        // panel's full height.
        SnapLine.X1 = SnapLine.X2 = 70 + t * pxPerSec;
        SnapLine.Y1 = 0; SnapLine.Y2 = TimelinePanel.ActualHeight;
        SnapLine.Visibility = Visibility.Visible;
    }

    private void HideSnapGuide()
    {
        if (SnapLine != null) SnapLine.Visibility = Visibility.Collapsed;
    }

    private void RemoveDragGhost()
    {
        if (dragGhostCanvas != null)
        {
            if (dragGhostRect != null) dragGhostCanvas.Children.Remove(dragGhostRect);
            if (dragGhostLabel != null) dragGhostCanvas.Children.Remove(dragGhostLabel);
        }
        // The fields are reset even when no canvas was set, so the next ShowDragGhost builds a
        // fresh ghost.
        dragGhostCanvas = null; dragGhostRect = null; dragGhostLabel = null;
    }

    private void OnRewind(object sender, RoutedEventArgs e)
    {
        // Does nothing without an engine.
        if (engine == null) return;
        // Si la scène sélectionnée n'est pas celle en cours, y sauter d'abord (en gardant l'état lecture/pause),
        // puis revenir au début de la scène.
        if (engine.Snapshot().CurrentStep != StepList.SelectedIndex && StepList.SelectedIndex >= 0)
        {
            // Jumping to a step may change the pause state, so it is set again from
            // timelinePlaying to keep play or pause as it was.
            engine.JumpTo(StepList.SelectedIndex);
            engine.Paused = !timelinePlaying;
        }
        // Always ends by seeking to the start of whatever step the engine is now on.
        engine.SeekInStep(0);
    }
    /// <summary>
    /// 0.8 and 1.25 are reciprocals, so zooming out and back in returns to the same scale unless
    /// the clamp in ZoomTimeline intervened.
    /// </summary>
    private void OnZoomOutBtn(object sender, RoutedEventArgs e) => ZoomTimeline(0.8);
    private void OnZoomInBtn(object sender, RoutedEventArgs e) => ZoomTimeline(1.25);
    private Track TargetTrack(ShowStep step, string defaultName)
    {
        // Prefers the track named by currentTrack, compared case-insensitively, and otherwise
        // falls back to the default name.
        Track? t = currentTrack != null ? step.Tracks.FirstOrDefault(x => x.Name.Equals(currentTrack, StringComparison.OrdinalIgnoreCase)) : null;
        t ??= step.Tracks.FirstOrDefault(x => x.Name.Equals(defaultName, StringComparison.OrdinalIgnoreCase));
        // When neither name matches, a new track is appended, so the returned track always belongs
        // to step.Tracks.
        if (t == null) { t = new Track { Name = defaultName }; step.Tracks.Add(t); }
        return t;
    }
    private void MoveTrack(ShowStep step, Track track, int dir)
    {
        // dir is a position offset, for example -1 to move up or +1 to move down.
        int i = step.Tracks.IndexOf(track), ni = i + dir;
        // A track that is not in the step, or a move past either end, does nothing and triggers no
        // rebuild. Example: index 0 with dir -1 gives -1 and returns.
        if (i < 0 || ni < 0 || ni >= step.Tracks.Count) return;
        step.Tracks.RemoveAt(i); step.Tracks.Insert(ni, track);
        BuildTimeline(step); MarkDirty();
    }

    private static string UniqueTrackName(ShowStep step, string baseName)
    {
        string name = baseName; int n = 2;
        // Adds " (2)", " (3)" and so on until no name matches case-insensitively. If "Lumière"
        // exists, the result is "Lumière (2)".
        while (step.Tracks.Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) { name = $"{baseName} ({n})"; n++; }
        return name;
    }

    /// <summary>Crée un bloc de calque typé pour le glisser/déposer d'un bouton (scène/effet/musique/autres).</summary>
    private bool AddDroppedBlock(ShowStep step, Track track, DragEventArgs e, double t)
    {
        // Payload formats are checked in this fixed order and only the first one present is used.
        // The method returns true only after an item is added, and false for unknown payloads,
        // cancelled dialogs or a missing patch.
        if (e.Data.GetDataPresent("dsGroup"))
        {
            // A group drop makes a 10 s scene block that holds the group's captured state.
            string ref_ = (string)e.Data.GetData("dsGroup")!;
            track.Items.Add(new TimelineItem
            {
                Type = "scene", Start = t, Duration = 10,
                Ref = ref_, Scene = new SceneState { Groups = { CaptureGroupState(ref_, true) } },
            });
        }
        else if (e.Data.GetDataPresent("dsEffect"))
        {
            track.Items.Add(new TimelineItem { Type = "effect", Start = t, Duration = 10, Ref = (string)e.Data.GetData("dsEffect")! });
        }
        else if (e.Data.GetDataPresent("dsTraj"))
        {
            string name = (string)e.Data.GetData("dsTraj")!;
            // The trajectory is loaded only when TrajDir is set. Its duration is rounded up to a
            // tenth of a second (7.23 becomes 7.3), with 10 s used when it cannot be read or is
            // not positive.
            var traj = TrajDir is { } td ? Trajectory.TryLoad(td, name) : null;
            track.Items.Add(new TimelineItem
            {
                Type = "trajectory", Start = t, Ref = name,
                Duration = traj is { Duration: > 0 } ? Math.Ceiling(traj.Duration * 10) / 10 : 10,
            });
        }
        else if (e.Data.GetDataPresent("dsMedia"))
        {
            string name = (string)e.Data.GetData("dsMedia")!;
            if (ShowCompiler.IsDmxFile(name))
            {
                // DMX files take their duration from the file in the show's media folder, rounded
                // up to a tenth like trajectories. A zero result or no media folder falls back to
                // 10 s.
                double dd = MediaDirForShow() is { } dm ? DmxStream.DurationSeconds(System.IO.Path.Combine(dm, name)) : 0;
                track.Items.Add(new TimelineItem
                {
                    Type = "dmx", Start = t, Ref = name,
                    Duration = dd > 0 ? Math.Ceiling(dd * 10) / 10 : 10,
                });
            }
            else
            {
                FirstStepDone("music");
                // Other media start with the probed duration, or 30 s, and the same item and step
                // are then passed to RefineMediaDurationAsync.
                var tl = new TimelineItem { Type = "media", Start = t, Duration = ProbeMediaDuration(name) ?? 30, Ref = name };
                track.Items.Add(tl);
                RefineMediaDurationAsync(tl, step, true);      // vraie durée probée en tâche de fond
            }
        }
        else if (e.Data.GetDataPresent("dsOther"))
        {
            // The payload is normalised by OtherKey and then matched against the Other* keys.
            string o = OtherKey((string)e.Data.GetData("dsOther")!);
            if (o == OtherStopSound) track.Items.Add(new TimelineItem { Type = "audio-stop", Start = t, Duration = 0, Ref = OtherStopSound });
            else if (o == OtherVolume)
                track.Items.Add(new TimelineItem { Type = "audio-volume", Start = t, Duration = 5, Ref = OtherVolume,
                                                    VolumeLeft = AVolL is { } vl ? vl.Value / 100.0 : keySettings.VolumeLeft,
                                                    VolumeRight = AVolR is { } vr ? vr.Value / 100.0 : keySettings.VolumeRight });
            else if (o == OtherSilence) track.Items.Add(new TimelineItem { Type = "silence", Start = t, Duration = 3, Ref = OtherSilence });
            else if (o == OtherBlackout) track.Items.Add(new TimelineItem { Type = "blackout", Start = t, Duration = 10, Ref = OtherBlackout });
            else if (o == OtherGoto)
            {
                // Cancelling the step picker adds nothing.
                if (PickStep(Loc.T("Aller à la scène"), Loc.T("Sauter vers la scène :")) is not { } gidx) return false;
                track.Items.Add(new TimelineItem { Type = "goto", Start = t, Duration = 0, Ref = StepRef(gidx) });
            }
            else if (o == OtherParallel || o == OtherParallelEnd)
            {
                // Bloc parallèle : paramètres saisis dans le dialogue avant l'insertion
                bool entry = o == OtherParallel;
                // A parallel entry defaults to the step after the selected one, capped at the last
                // step: with 5 steps, selection 2 gives step 3 and selection 4 stays at 4. Value
                // is 1 for the entry and 2 for the end.
                var par = new TimelineItem { Type = entry ? "parallel" : "parallel-end", Start = t, Duration = 0,
                    Ref = entry ? StepRef(Math.Min((StepList.SelectedIndex) + 1, show.Steps.Count - 1)) : null,
                    Value = entry ? 1 : 2 };
                // The block is added only if the edit dialog is confirmed.
                if (!EditItemDialog(par, step)) return false;
                track.Items.Add(par);
            }
            else if (o == OtherTogglePause) track.Items.Add(new TimelineItem { Type = "togglepause", Start = t, Duration = 0 });
            else if (o == OtherDynFx)
            {
                // The effect's target defaults to the first available target, or an empty string,
                // and the block stores the dialog's result rather than this draft.
                var d = new DynFx { Target = DynFxTargets().FirstOrDefault() ?? "" };
                var dwin = new DynFxWindow(this, d, DynFxTargets()); LocUi.Localize(dwin);
                if (!dwin.ShowDialog().GetValueOrDefault()) return false;
                track.Items.Add(new TimelineItem { Type = "dynfx", Start = t, Duration = 10, Fx = dwin.Result });
            }
            else if (o == OtherPixelMap)
            {
                // A pixel map needs a patch, and without one nothing is added.
                if (patch == null) return false;
                var pm = new PixelMap { Target = DynFxTargets().FirstOrDefault() ?? "" };
                var pw = new PixelMapWindow(this, pm, DynFxTargets(), patch, MediaDirForShow()); LocUi.Localize(pw);
                if (!pw.ShowDialog().GetValueOrDefault()) return false;
                track.Items.Add(new TimelineItem { Type = "pixelmap", Start = t, Duration = 10, Pix = pw.Result });
            }
            else if (o == OtherWaitKey)
            {
                // A key wait defaults to the Space key with an empty message command, and the user
                // can change both before it is added.
                var w = new TimelineItem { Type = "waitkey", Start = t, Duration = 0, Ref = "Space", Command = "" };
                if (!EditItemDialog(w, step)) return false;
                track.Items.Add(w);
            }
            else if (o == OtherWaitLine)
            {
                var w = new TimelineItem { Type = "waitline", Start = t, Duration = 0 };
                if (!EditWaitLineDialog(w)) return false;
                track.Items.Add(w);
            }
            else if (o == OtherWait)
            {
                // A timed wait defaults to the "time" command with 18:30, editable before
                // insertion.
                var w = new TimelineItem { Type = "wait", Start = t, Duration = 0, Command = "time", Param = "18:30", Value = 0 };
                if (!EditItemDialog(w, step)) return false;
                track.Items.Add(w);
            }
            else if (o == OtherMonitor)
            {
                var w = new TimelineItem { Type = "monitor", Start = t, Duration = 0, Command = "", Monitors = new System.Collections.Generic.List<string>() };
                if (!EditItemDialog(w, step)) return false;
                track.Items.Add(w);
            }
            else if (o == OtherPlug)
            {
                var w = new TimelineItem { Type = "plug", Start = t, Duration = 0, Command = "on" };
                if (!EditPlugDialog(w)) return false;
                track.Items.Add(w);
            }
            else if (o == OtherRobot || o == OtherMask)
            {
                // Robot and mask blocks share one dialog and differ only in their type string.
                var w = new TimelineItem { Type = o == OtherRobot ? "robot" : "masque", Start = t, Duration = 3 };
                if (!EditRobotMaskDialog(w)) return false;
                track.Items.Add(w);
            }
            else return false;
        }
        else return false;
        // Reached only by branches that added an item.
        return true;
    }

    private void ZoomTimeline(double factor)
    {
        // The scale stays between 0.5 and 200 px/s, and the view is rebuilt only when a step is
        // selected.
        pxPerSec = Math.Clamp(pxPerSec * factor, 0.5, 200);
        if (Selected is { } s) BuildTimeline(s);
    }

    private DispatcherTimer MakeSimDelayTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        // The timer is one-shot: it stops itself on its first tick, 30 ms after being started, and
        // then refreshes the preview.
        t.Tick += (_, _) => { t.Stop(); RefreshSim(); };
        return t;
    }

    private static string FormatTime(double t)
    {
        // Minutes are truncated. Example: 75.5 gives "1:15.50", while 42.3 gives "42.30 s" because
        // there are no full minutes.
        int m = (int)(t / 60);
        double r = t - m * 60;
        return m > 0 ? $"{m}:{r:00.00}" : $"{r:0.00} s";
    }

    private void UpdatePlayhead()
    {
        if (engine == null || PlayheadLine == null) return;
        // A single snapshot feeds every decision below, so they all see the same engine state.
        var stats = engine.Snapshot();
        MaybeWriteRecovery(stats);
        SpeechWatch(stats);
        // The playhead shows only while the engine's current step is the one selected in the list.
        bool sel = stats.CurrentStep >= 0 && stats.CurrentStep == StepList.SelectedIndex;
        PlayheadLine.Visibility = sel ? Visibility.Visible : Visibility.Collapsed;
        double pos = stats.SecondsInStep;

        // fin de la scène = fin réelle de ses pistes
        var curStep = stats.CurrentStep >= 0 && stats.CurrentStep < show.Steps.Count ? show.Steps[stats.CurrentStep] : null;
        // The scene's end is the latest item end over all tracks, with a missing duration counted
        // as 5 s, and 0 for an empty or unknown step.
        double stepEnd = curStep != null
            ? curStep.Tracks.SelectMany(t => t.Items).Select(i => i.Start + (i.Duration ?? 5)).DefaultIfEmpty(0).Max() : 0;

        // Once the engine reaches the step launched by Go, the pending marker is cleared. Until
        // then, goPlaying suppresses the end-of-scene blocking.
        if (pendingGoStep >= 0 && stats.CurrentStep == pendingGoStep) pendingGoStep = -1;  // « Joué » atteint la scène choisie
        bool goPlaying = pendingGoStep >= 0;   // « Joué » vient de lancer une scène
        // srvBlock marks a scene that will not move on by itself: outside Showtime, no pending Go,
        // not looping, and a trigger that neither starts with "auto" nor equals "chain".
        bool srvBlock = !ShowtimeActive && !goPlaying && curStep is { Loop: false }
                        && !curStep.Trigger.StartsWith("auto", StringComparison.OrdinalIgnoreCase)
                        && !curStep.Trigger.Equals("chain", StringComparison.OrdinalIgnoreCase);
        // In these cases the playhead stops at the scene's end instead of running past it.
        if (ShowtimeActive || srvBlock) pos = Math.Min(pos, stepEnd);

        // Fin de scène dépassée sans passage automatique à la suivante (navigation manuelle seule) : mise en pause.
        bool beyond = false;
        // The engine pauses only while playing with no fade left and at least 0.06 s past the end.
        // beyond stops the toggle sync further down from undoing the unchecked state.
        if (srvBlock && timelinePlaying && !stats.Paused && stats.FadeRemaining <= 0 && stats.SecondsInStep >= stepEnd + 0.06)
        {
            engine.Paused = true; timelinePlaying = false;
            if (PlayToggle != null) { PlayToggle.IsChecked = false; ((ContentControl)PlayToggle).Content = "▶"; }
            beyond = true;
        }
        // Playhead X is the position at the current zoom plus the fixed 70-pixel offset.
        PlayheadLine.X1 = PlayheadLine.X2 = 70 + pos * pxPerSec;
        PlayheadLine.Y1 = 0; PlayheadLine.Y2 = TimelinePanel.ActualHeight;
        // Auto-extension and follow-scrolling run only while playing and while the left mouse
        // button is up.
        if (sel && !stats.Paused && Mouse.LeftButton != MouseButtonState.Pressed)
        {
            // hors Showtime : étendre les pistes quand la lecture approche de la fin de la durée affichée
            if (!ShowtimeActive && stats.SecondsInStep > timelineTotalSec - 5
                && Selected is { } selfLive)
                BuildTimeline(selfLive);
            // suivi de la tête de lecture si elle sort de la vue
            double px = 70 + pos * pxPerSec;          // position de la tête de lecture en pixels du canvas
            // The view scrolls when the playhead passes 8 px before the right edge or goes behind
            // the left edge, and the playhead is then placed at 20 % of the viewport. Example: a
            // width of 1000 and X of 1500 give an offset of 1300.
            double off = PanelTimeline.HorizontalOffset, vw = PanelTimeline.ViewportWidth;
            if (vw > 0 && (px > off + vw - 8 || px < off))
                PanelTimeline.ScrollToHorizontalOffset(Math.Max(0, px - vw * 0.2));
        }

        // The status text uses the first that applies: a clock wait, a key or spoken-line wait,
        // fade remaining or position for the selected step, and otherwise empty.
        if (TimePosText is { } tpt)
        {
            // The time remaining is appended only while the target moment is still in the future.
            if (stats.WaitUntil is { } wu)
                tpt.Text = $"⏳ {stats.WaitLabel} → {wu:ddd HH}h{wu:mm}"
                         + (wu - DateTime.Now is { TotalSeconds: > 0 } dt ? Loc.T(" (dans {0})", WaitSchedule.Hms(dt.TotalSeconds)) : "");
            else if (stats.WaitKey != null)
                tpt.Text = IsLineWait(stats.WaitKey)
                    ? "🎤 « " + FirstLine(stats.WaitMessage, 40) + " »  " + SpeechStatus()
                    : Loc.T("⌨ attente {0}→ « {1} »", string.IsNullOrWhiteSpace(stats.WaitMessage) ? "" : "« " + stats.WaitMessage + " » ", KeyLabel(stats.WaitKey));
            else if (sel)
                tpt.Text = stats.FadeRemaining > 0 ? Loc.T("fondu {0:0.0} s", stats.FadeRemaining) : FormatTime(pos);
            else tpt.Text = "";
        }
        if (GoButton != null)
        {
            // A disallowed Go is disabled and drawn at 40 % opacity.
            bool go = GoAllowed(engine, show, stats);
            GoButton.IsEnabled = go; GoButton.Opacity = go ? 1 : 0.4;
        }
        // l'état lu/pause reste reflété même scène sélectionnée (sinon figé à « ⏸ » sans réaction au clic)
        if (!beyond && PlayToggle != null && PlayToggle.IsChecked == stats.Paused) PlayToggle.IsChecked = !stats.Paused;
        // The box is checked when auto-advance is off, and it is only written when it disagrees
        // with the engine.
        if (AutoFadeOff != null && AutoFadeOff.IsChecked == engine.AutoAdvanceEnabled)
            AutoFadeOff.IsChecked = !engine.AutoAdvanceEnabled;
        ApplyLiveOutput();   // accroche la sortie artistique (Live) aux changements de l'état du moteur
        // tient la liste des scènes alignée sur la scène jouée, en Showtime ou en Live
        if (stats.CurrentStep >= 0 && stats.CurrentStep < StepList.Items.Count
            && stats.CurrentStep != lastEngineStep)
        {
            // The list follows the engine only when the played step changes, so a user selection
            // made afterwards is left alone.
            lastEngineStep = stats.CurrentStep;
            // The selection is changed only in Showtime or when Live is on.
            if (stats.CurrentStep != StepList.SelectedIndex && (ShowtimeActive || LiveToggle.IsChecked == true))
                StepList.SelectedIndex = stats.CurrentStep;
        }

        // aperçu avec fondu : l'état simulé suit la position + la part écoulée du fondu en cours.
        double simT = stats.SecondsInStep + Math.Max(0, stats.FadeSeconds - stats.FadeRemaining);
        // Preview time adds the elapsed part of the current fade. Example: 4 s in, a 2 s fade with
        // 0.5 s left gives 5.5. At most one refresh happens per call, and none during rubber-band,
        // aim or orbit drags, with strobe refreshes every 100 ms and chase refreshes every 50 ms
        // as fallbacks.
        if (sel && Math.Abs(simT - lastSimTime) > 0.02 && rubberRect == null && !aimDragging && !aim3dDragging && !orbiting)
        { lastSimTime = simT; RefreshSim(); }
        // Strobe pendant la lecture : rafraîchir l'aperçu périodiquement.
        else if (simHasStrobe && Environment.TickCount64 - lastStrobeTick >= 100
                 && rubberRect == null && !aimDragging && !aim3dDragging && !orbiting)
        { lastStrobeTick = Environment.TickCount64; RefreshSim(); }
        // Poursuite active : re-synthèse périodique pendant la lecture.
        else if (PoursuiteEngaged && Environment.TickCount64 - lastPoursuiteSimTick >= 50
                 && rubberRect == null && !aimDragging && !aim3dDragging && !orbiting)
        { lastPoursuiteSimTick = Environment.TickCount64; RefreshSim(); }
    }

    /// <summary>Bloc de scène depuis la sélection courante.</summary>
    private void OnAddSceneBlock(ShowStep step)
    {
        // Stops with a message when nothing is ticked.
        if (selectedTargets.Count == 0) { MessageBox.Show(Loc.T("Cochez d'abord des groupes ou fixtures à mettre dans le bloc."), "DorviVex"); return; }
        // The block goes to the current track or to the localised "Lumière" track, which is
        // created if needed.
        var track = TargetTrack(step, Loc.T("Lumière"));
        // The block starts at 0 s, lasts 10 s with 1 s fades, and is labelled with the target
        // names joined by " + ".
        track.Items.Add(new TimelineItem
        {
            Type = "scene", Start = 0, Duration = 10, FadeIn = 1, FadeOut = 1,
            Scene = BuildSceneFromSelection(),
            Ref = string.Join(" + ", EffectiveTargets()),
        });
        BuildTimeline(step); MarkDirty();
    }

    /// <summary>État d'une scène depuis les curseurs courants. La position n'est définie que pour les cibles qui en ont une.</summary>
    private SceneState BuildSceneFromSelection()
    {
        var scene = new SceneState();
        foreach (string r in EffectiveTargets())
        {
            // Each target starts from its captured state before the sliders override it.
            var g = CaptureGroupState(r, false);
            // Slider values are percentages scaled to 0–1.
            g.Dimmer = DimS.Value / 100.0;
            // The RGB comes from a copy of globalRgb when parts are targeted, so later changes to
            // that array do not alter the scene. Otherwise it comes from the RGB sliders.
            g.Rgb = PartsTargeted ? (int[])globalRgb.Clone() : new[] { (int)RS.Value, (int)GS.Value, (int)BS.Value };
            // Pan, tilt and the head defaults are set only for targets that have a position.
            if (HasPosition(r)) { g.Pan = PanS.Value / 100.0; g.Tilt = TiltS.Value / 100.0; AddHeadDefaults(g); }
            scene.Groups.Add(g);
        }
        return scene;
    }

    // Les pistes mêlant blocs audio et autres blocs prennent deux rangées.
    private static bool TrackTwoLane(Track t) => t.Items.Any(i => i.IsAudioEvent) && t.Items.Any(i => !i.IsAudioEvent);

}
