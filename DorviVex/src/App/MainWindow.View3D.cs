/*
 * Handles the 3D simulation view and the step timeline. Mouse handlers on the 3D host set flags on
 * press (orbiting, panning3d, aim3dDragging, or a zone gesture), follow them on move and clear
 * them on release, holding mouse capture on Sim3DHost the whole time. Ray casts from the view turn
 * a screen point into a hit on the stage, floor or walls, either to aim the selected heads or to
 * report a surface. A drawn zone is handed to ZonePlanner for the selected heads. The timeline is
 * rebuilt from scratch on each call: a clickable ruler, one row per track, or a drop zone when the
 * step has no tracks.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Core;
using DorviVex.Core.Capture;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Qxw;
using DorviVex.Core.Render;
using Microsoft.Win32;

namespace DorviVex.App;

public partial class MainWindow : Window
{
    // ===================== Zone de couverture (ZonePlanner) =================
    /// <summary>Couvre la zone indiquée par les lyres SÉLECTIONNÉES.</summary>
    private void AimCoverZone(ZoneShape zone, bool quiet = false)
    {
        // Without a patch or an editable group list nothing happens; gs is also what the planner
        // works on, through the SceneState built below.
        var gs = EditGroups();
        if (patch == null || gs == null) return;
        var members = new List<(PatchedFixture f, double[] pos, QlcFixtureDef def)>();
        foreach (var f in patch.Venue.Fixtures)
        {
            // Skips fixtures marked out of order, those without an x/y/z position, and those whose
            // definition is missing or has no pan range, so only heads that can pan take part.
            if (f.OutOfOrder || f.Position is not { Length: >= 3 }) continue;
            patch.Definitions.TryGetValue(f.Definition, out var def);
            if (def == null || def.PanMaxDeg <= 0) continue;
            // A fixture counts as selected if its own id is in selectedTargets or if any group it
            // belongs to is.
            bool sel = selectedTargets.Contains(f.Id) || (groupsOfFixture.TryGetValue(f.Id, out var gsOf) && gsOf.Any(selectedTargets.Contains));
            if (sel) members.Add((f, f.Position, def));
        }
        if (members.Count == 0)
        {
            StatsText.Text = Loc.T("Zone : sélectionnez d'abord une ou plusieurs lyres");
            return;
        }
        // A and B are half-axes, so A = 3 and B = 1.5 give a 6 × 3 m zone in the message.
        double major = 2 * zone.A, minor = 2 * zone.B;
        int n = members.Count;

        var fixedPan = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Groups whose state already has a Pan are handed to the planner as fixed pans, keyed by
        // group name with case ignored.
        foreach (var g0 in gs) if (g0.Pan is double ap && g0.Group != null) fixedPan[g0.Group] = ap;

        var planZone = ToZoneField(zone);
        // The planner reports the style it chose and the grid size nx × ny; those values only feed
        // the status text here.
        ZonePlanner.Cover(patch, planZone, members.Select(m => m.f.Id), fixedPan, new SceneState { Groups = gs }, out var style, out var nx, out var ny);
        // The style is a " + "-joined list, so each part is translated on its own and then joined
        // again.
        string styleLabel = string.Join(" + ", style.Split(" + ").Select(Loc.T));
        string shape = Loc.T(zone.Ellipse ? "ellipse" : "rectangle");
        StatsText.Text = quiet
            ? Loc.T("Zone ({0}) : {1} lyre(s) — centre {2:0.0} ; {3:0.0} m", styleLabel, n, zone.Cx, zone.Cy)
            : Loc.T("Zone ({0}, {1}) : {2} lyre(s) sur {3:0.0} × {4:0.0} m ({5}×{6})", styleLabel, shape, n, major, minor, nx, ny);

        // When a trajectory key is being edited, the zone is stored on it as well.
        var tKey = CurrentTrajKey();
        if (tKey != null) tKey.Zone = ToZoneField(zone);
        RefreshFinalList();
        RefreshSim();
        // Inside the effect editor the effect is recompiled; otherwise the show is only marked
        // modified.
        if (editingEffect != null) Recompile(); else MarkDirty();
    }

    // ===================== Simu 3D (clics) =============================
    private void On3DMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A left click is checked against the zone toggle first, then the aim toggle, and only
        // then starts an orbit.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left && ZoneToggle.IsChecked == true)
        {
            var sp = e.GetPosition(Sim3D);
            // A null result means the point does not land on the plan, so the click is ignored.
            var w = Plan3DHit(sp);
            if (w == null) return;
            // The projection callback maps plan points at height 0.1 back to the screen, so the
            // gesture can follow handles drawn in 3D.
            ZoneBegin(w.Value.x, w.Value.y, sp, (px, py) => sim3d?.Project(ZoneWorld3D(px, py, 0.1).pos),
                ZoneRotDist3D);
            PushZoneTo3D();
            sim3d?.RefreshZone(RoomW, RoomD);
            Sim3DHost.CaptureMouse();
            return;
        }
        // Mode visée : un clic-glisser oriente les lyres sélectionnées.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left && AimToggle.IsChecked == true)
        {
            aim3dDragging = true;
            Sim3DHost.CaptureMouse();
            Aim3DAt(e.GetPosition(Sim3D));
            return;
        }
        // Orbit starts unmoved so that a release without a drag can still select a fixture.
        orbiting = true;
        orbitMoved = false;
        orbitLast = e.GetPosition(Sim3DHost);
        Sim3DHost.CaptureMouse();   // pour orbiter aussi quand on sort de la fenêtre 3D
    }

    /// <summary>Clic-milieu = PANORAMIQUE (glisser le modèle).</summary>
    private void On3DPanDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only the middle button pans; marking the event handled stops it from going any further.
        if (e.ChangedButton != System.Windows.Input.MouseButton.Middle) return;
        panning3d = true;
        orbitLast = e.GetPosition(Sim3DHost);
        Sim3DHost.CaptureMouse();
        e.Handled = true;
    }
    private void On3DPanUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton != System.Windows.Input.MouseButton.Middle || !panning3d) return;
        panning3d = false;
        Sim3DHost.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void On3DMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (zoneGesture != ZoneGesture.None && ZoneToggle.IsChecked == true)
        {
            var w = Plan3DHit(e.GetPosition(Sim3D));
            if (w == null) return;
            ZoneUpdate(w.Value.x, w.Value.y);
            PushZoneTo3D();
            sim3d?.RefreshZone(RoomW, RoomD);
            ZoneLiveApply();
            return;
        }
        // Clic-milieu ou (Maj + clic gauche) : PANORAMIQUE. Les faisceaux GPU sont
        // redessinés à chaque déplacement.
        bool panMod = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift;
        // Panning also covers a Shift-held orbit drag; setting orbitMoved keeps the release from
        // being read as a selection click.
        if (panning3d || (orbiting && panMod))
        {
            var p = e.GetPosition(Sim3DHost);
            sim3d?.Pan(p.X - orbitLast.X, p.Y - orbitLast.Y, Sim3DHost.ActualWidth);
            RedrawGpuBeams();
            orbitLast = p;
            orbitMoved = true;
            return;
        }
        // Mode visée : le drag suit la 3D ; sinon orbite.
        if (aim3dDragging)
        {
            Aim3DAt(e.GetPosition(Sim3D));
            return;
        }
        if (!orbiting) return;
        var q = e.GetPosition(Sim3DHost);
        double dx = q.X - orbitLast.X, dy = q.Y - orbitLast.Y;
        // Each move is compared with the previous point, so dx = 2, dy = 2 gives 4 > 3 and counts
        // as a drag.
        if (Math.Abs(dx) + Math.Abs(dy) > 3) orbitMoved = true;
        // Angles are scaled by 0.008 per pixel, with the horizontal direction inverted.
        sim3d?.Orbit(-dx * 0.008, dy * 0.008);
        RedrawGpuBeams();
        orbitLast = q;
    }
    private void On3DMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // When ZoneEnd returns true the selected heads are re-aimed at the zone; otherwise only
        // the drawn zone and the simulation are refreshed.
        if (zoneGesture != ZoneGesture.None)   // bouton relâché : on sort de la zone prise en main
        {
            Sim3DHost.ReleaseMouseCapture();
            if (ZoneEnd()) AimCoverZone(zone);
            else { PushZoneTo3D(); sim3d?.RefreshZone(RoomW, RoomD); RefreshSim(); }
            return;
        }
        // Relâchement d'un clic-glisser de visée 3D : rien à appliquer (pan/tilt restent en place).
        if (aim3dDragging)
        {
            aim3dDragging = false;
            Sim3DHost.ReleaseMouseCapture();
            return;
        }
        if (!orbiting) return;
        orbiting = false;
        Sim3DHost.ReleaseMouseCapture();
        // Only an unmoved left-button release toggles the checked state of the fixture under the
        // cursor.
        if (orbitMoved || e.ChangedButton != System.Windows.Input.MouseButton.Left) return;   // orbite ou pan → pas de sélection
        var hit = sim3d?.HitWorld(e.GetPosition(Sim3D));
        if (hit?.id != null)
        {
            SetChecked(hit.Value.id, !GetChecked(hit.Value.id));
            SyncParentChecks();
            ExpandSelectionInTree();
        }
    }

    /// <summary>
    /// Surface la plus proche du rayon lancé depuis l'écran : plancher ou plateforme (0),
    /// mur de face (1), mur gauche (2), mur droit (3), mur du fond (4), avec les
    /// coordonnées du point touché dans le plan de cette surface.
    /// </summary>
    private (int surf, double u, double v)? Surface3DHit(Point p)
    {
        // Each plane hit uses t = (plane − origin) / direction; with o.Y = 5 and d.Y = −1 the
        // floor is reached at t = 5.
        if (sim3d?.Ray(p) is not { } ray) return null;
        var (o, d) = ray;
        (int surf, double u, double v)? hit = null;
        double best = double.MaxValue;
        void Keep(double t, int surf, double u, double v)
        {
            // Keeps only hits in front of the camera, at most 500 units away, and nearer than the
            // best hit so far.
            if (t <= 0 || t > 500 || t >= best) return;
            best = t;
            hit = (surf, u, v);
        }

        // Directions that are nearly parallel to a plane (component under 1e-6) are skipped, which
        // avoids dividing by almost zero.
        if (Math.Abs(d.Y) > 1e-6)
        {
            // Plateforme puis plancher.
            double t = (StageH - o.Y) / d.Y;
            double x = o.X + d.X * t, z = o.Z + d.Z * t;
            if (x >= StageX0 && x <= StageX0 + StageW && z >= 0 && z <= StageD) Keep(t, 0, x, z);
            t = -o.Y / d.Y;
            x = o.X + d.X * t;
            z = o.Z + d.Z * t;
            if (x >= 0 && x <= RoomW && z >= 0 && z <= RoomD) Keep(t, 0, x, z);
        }
        if (Math.Abs(d.Z) > 1e-6)
        {
            // Mur de face puis mur du fond.
            double t = -o.Z / d.Z;
            double x = o.X + d.X * t, y = o.Y + d.Y * t;
            if (x >= 0 && x <= RoomW && y >= 0 && y <= RoomH) Keep(t, 1, x, y);
            t = (RoomD - o.Z) / d.Z;
            x = o.X + d.X * t;
            y = o.Y + d.Y * t;
            if (x >= 0 && x <= RoomW && y >= 0 && y <= RoomH) Keep(t, 4, x, y);
        }
        if (Math.Abs(d.X) > 1e-6)
        {
            // Mur gauche puis mur droit.
            double t = -o.X / d.X;
            double z = o.Z + d.Z * t, y = o.Y + d.Y * t;
            if (z >= 0 && z <= RoomD && y >= 0 && y <= RoomH) Keep(t, 2, z, y);
            t = (RoomW - o.X) / d.X;
            z = o.Z + d.Z * t;
            y = o.Y + d.Y * t;
            if (z >= 0 && z <= RoomD && y >= 0 && y <= RoomH) Keep(t, 3, z, y);
        }
        return hit;
    }

    private static double YawOf(PatchedFixture f)
    {
        var rot = f.Rotation;
        // Yaw is the third rotation component, or 0 when the rotation has fewer than three values.
        return rot == null || rot.Length < 3 ? 0 : rot[2];
    }

    /// <summary>Valeurs par défaut d'une tête ajoutée : obturateur ouvert et vitesse pan/tilt au plus rapide.</summary>
    private void AddHeadDefaults(GroupState gs)
    {
        (gs.Channels ??= new Dictionary<string, int>()).TryAdd("Shutter", 255);
        if (patch == null) return;
        // A group with children applies the speed defaults to each child fixture; otherwise the
        // group name is looked up as a fixture id.
        IEnumerable<string> ids = childrenOfGroup.TryGetValue(gs.Group, out var kids) ? kids : new[] { gs.Group };
        foreach (var id in ids)
        {
            var fx = patch.Venue.Fixtures.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
            if (fx == null) continue;
            var mode = patch.ModeOf(fx);
            if (mode == null) continue;
            foreach (var mc in mode.Channels)
            {
                var ch = mc.Channel;
                // For SlowFast channels 255 is the fastest value and for FastSlow channels it is
                // 0; TryAdd leaves values that are already set untouched.
                if (ch.Preset.Equals("SpeedPanTiltSlowFast", StringComparison.OrdinalIgnoreCase))
                    gs.Channels.TryAdd(ch.Name, 255);
                else if (ch.Preset.Equals("SpeedPanTiltFastSlow", StringComparison.OrdinalIgnoreCase))
                    gs.Channels.TryAdd(ch.Name, 0);
            }
        }
    }

    /// <summary>
    /// Vise par clic-glisser en 3D : rayon du point cliqué jusqu'à la SURFACE la plus
    /// proche (plancher, murs, plateforme).
    /// </summary>
    private void Aim3DAt(Point p)
    {
        // Uses the same ray cast as Surface3DHit, but keeps a world point ordered (across, depth,
        // height), so a floor hit gives (x, z, 0).
        if (sim3d?.Ray(p) is not { } ray) return;
        var (o, d) = ray;
        (double x, double y, double z)? target = null;
        double bestT = double.MaxValue;
        void Consider(double t, double x, double y, double z)
        {
            if (t <= 0 || t > 500 || t >= bestT) return;
            bestT = t;
            target = (x, y, z);
        }

        if (Math.Abs(d.Y) > 1e-6)
        {
            double t = (StageH - o.Y) / d.Y;
            double x = o.X + d.X * t, z = o.Z + d.Z * t;
            if (x >= StageX0 && x <= StageX0 + StageW && z >= 0 && z <= StageD) Consider(t, x, z, StageH);
            t = -o.Y / d.Y;
            x = o.X + d.X * t;
            z = o.Z + d.Z * t;
            if (x >= 0 && x <= RoomW && z >= 0 && z <= RoomD) Consider(t, x, z, 0);
        }
        if (Math.Abs(d.Z) > 1e-6)
        {
            double t = -o.Z / d.Z;
            double x = o.X + d.X * t, y = o.Y + d.Y * t;
            if (x >= 0 && x <= RoomW && y >= 0 && y <= RoomH) Consider(t, x, 0, y);
            t = (RoomD - o.Z) / d.Z;
            x = o.X + d.X * t;
            y = o.Y + d.Y * t;
            if (x >= 0 && x <= RoomW && y >= 0 && y <= RoomH) Consider(t, x, RoomD, y);
        }
        if (Math.Abs(d.X) > 1e-6)
        {
            double t = -o.X / d.X;
            double z = o.Z + d.Z * t, y = o.Y + d.Y * t;
            if (z >= 0 && z <= RoomD && y >= 0 && y <= RoomH) Consider(t, 0, z, y);
            t = (RoomW - o.X) / d.X;
            z = o.Z + d.Z * t;
            y = o.Y + d.Y * t;
            if (z >= 0 && z <= RoomD && y >= 0 && y <= RoomH) Consider(t, RoomW, z, y);
        }

        // The nearest surface aims every selected head there; a miss is only written to the debug
        // log.
        if (target is { } hit)
        {
            AppLog.Debug("visée", $"3D → ({hit.x:0.##} ; {hit.y:0.##} ; {hit.z:0.##})");
            AimSelectedAt(hit.x, hit.y, hit.z);
            return;
        }
        AppLog.Debug("visée", Loc.T("3D : aucune surface sous le curseur"));
    }

    private void OnImportLyrescal()
    {
        if (patch == null) return;
        var dlg = new OpenFileDialog
        {
            Title = Loc.T("Importer lyrescal.ini"),
            Filter = "Calibration ppshow|*.ini",
            FileName = "lyrescal.ini",
            InitialDirectory = Directory.Exists("C:\\ppshow") ? "C:\\ppshow" : "",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Calibrations are matched against the venue group named "Lyres"; when that group is
            // missing, an empty list is passed.
            var lyres = patch.Venue.Groups.FirstOrDefault(g => g.Name.Equals("Lyres", StringComparison.OrdinalIgnoreCase))?.Fixtures
                        ?? new List<string>();
            int count = LyreAim.ImportLyrescalIni(dlg.FileName, patch.Venue, lyres);
            // The venue is saved straight away when it has a path, and the revision bump plus
            // NoteChange record the import as a change that can be undone.
            if (venuePath != null) JsonStore.Save(venuePath, patch.Venue, true);
            venueRevision++;
            NoteChange();
            MessageBox.Show(Loc.T("{0} calibration(s) importée(s) et enregistrée(s) dans le patch.", count), "DorviVex");
            RefreshSim();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Loc.T("Import calibration"));
        }
    }

    // ===================== Timeline =============================
    private void BuildTimeline(ShowStep step)
    {
        TimelinePanel.Children.Clear();
        trackRowCanvases.Clear();
        // The length is the latest item end (Start + Duration, with 5 s when no duration is set)
        // plus 10 s, with a minimum of 60 s; an item at 80 s with no duration gives 95 s.
        double totalSec = Math.Max(60, step.Tracks.SelectMany(t => t.Items)
                                           .Select(i => i.Start + (i.Duration ?? 5))
                                           .DefaultIfEmpty(0)
                                           .Max() + 10);
        if (engine != null)
        {
            var st = engine.Snapshot();
            // While the engine plays the selected step outside showtime, the length grows to the
            // play position + 30 s so the playhead stays on the ruler.
            if (st.CurrentStep >= 0 && st.CurrentStep == StepList.SelectedIndex && !ShowtimeActive)
                totalSec = Math.Max(totalSec, st.SecondsInStep + 30);
        }
        timelineTotalSec = totalSec;
        // The ruler and rows sit 70 px to the right, and width is just the time span in pixels.
        double width = totalSec * pxPerSec;

        var ruler = new Canvas
        {
            Height = 18,
            Width = width + 70,
            Margin = new Thickness(70, 0, 0, 2),
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = Loc.T("Clic = positionner la ligne d'exécution"),
        };
        // If the engine is on another step, it first jumps to the selected one, and its pause
        // state follows the play toggle.
        ruler.MouseLeftButtonDown += (_, e) =>
        {
            if (engine == null) return;
            double sec = Math.Max(0, e.GetPosition(ruler).X / pxPerSec);
            if (engine.Snapshot().CurrentStep != StepList.SelectedIndex && StepList.SelectedIndex >= 0)
            {
                engine.JumpTo(StepList.SelectedIndex);
                engine.Paused = !timelinePlaying;
            }
            engine.SeekInStep(sec);
            e.Handled = true;
        };

        // Tick spacing follows the zoom: at 10 px/s labels fall every 10 s (100 px apart), and
        // from 60 px/s every second.
        int tick = pxPerSec >= 60 ? 1 : pxPerSec >= 25 ? 5 : pxPerSec >= 8 ? 10 : pxPerSec >= 2.5 ? 30 : 60;
        for (int s = 0; s <= totalSec; s += tick)
        {
            var label = new TextBlock
            {
                Text = s >= 60 ? $"{s / 60}:{s % 60:00}" : s.ToString(),
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165)),
            };
            Canvas.SetLeft(label, s * pxPerSec);
            ruler.Children.Add(label);
        }
        TimelinePanel.Children.Add(ruler);

        foreach (var track in step.Tracks)
            TimelinePanel.Children.Add(BuildTrackRow(step, track, width));
        if (step.Tracks.Count == 0)
            TimelinePanel.Children.Add(BuildEmptyDropZone(step, width));
    }

    private void ResetTimelineScroll()
    {
        // Layout runs first so that the scroll extent matches the timeline that was just built.
        PanelTimeline.UpdateLayout();
        double offset = 0;
        if (engine != null)
        {
            var st = engine.Snapshot();
            if (st.CurrentStep >= 0 && st.CurrentStep == StepList.SelectedIndex)
                offset = Math.Max(0, st.SecondsInStep * pxPerSec - PanelTimeline.ViewportWidth * 0.2);
        }
        PanelTimeline.ScrollToHorizontalOffset(offset);
    }

    /// <summary>Zone de dépôt affichée quand l'étape n'a aucune piste : un dépôt crée « Piste 1 ».</summary>
    private FrameworkElement BuildEmptyDropZone(ShowStep step, double width)
    {
        var canvas = new Canvas
        {
            Height = AudioLaneTop,
            Width = width,
            Margin = new Thickness(70, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(34, 34, 40)),
            AllowDrop = true,
        };
        var hint = new TextBlock
        {
            Text = Loc.T("Glissez un élément ici pour créer une piste"),
            FontSize = 11,
            FontStyle = FontStyles.Italic,
            Foreground = new SolidColorBrush(Color.FromRgb(119, 119, 130)),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(hint, 8);
        Canvas.SetTop(hint, 8);
        canvas.Children.Add(hint);

        canvas.DragOver += (_, e) =>
        {
            // The label comes from the first drag format found, in a fixed order; trajectories get
            // an arrow prefix, and any other data is ignored.
            string? label = e.Data.GetDataPresent("dsGroup") ? (string)e.Data.GetData("dsGroup")
                : e.Data.GetDataPresent("dsEffect") ? (string)e.Data.GetData("dsEffect")
                : e.Data.GetDataPresent("dsTraj") ? "↝ " + (string)e.Data.GetData("dsTraj")
                : e.Data.GetDataPresent("dsMedia") ? (string)e.Data.GetData("dsMedia")
                : e.Data.GetDataPresent("dsOther") ? (string)e.Data.GetData("dsOther")
                : null;
            if (label == null) return;
            // The drop time is rounded to 0.1 s, held at 0 or above, then snapped; 124 px at 20
            // px/s gives 6.2 s before snapping.
            double at = SnapTime(Math.Max(0, Math.Round(e.GetPosition(canvas).X / pxPerSec * 10) / 10), step, null, null);
            ShowDragGhost(canvas, at, label, null);
        };
        canvas.DragLeave += (_, _) =>
        {
            RemoveDragGhost();
            HideSnapGuide();
        };
        canvas.Drop += (_, e) =>
        {
            double at = SnapTime(Math.Max(0, Math.Round(e.GetPosition(canvas).X / pxPerSec * 10) / 10), step, null, null);
            HideSnapGuide();
            // The track is added before the block because the block is placed into it, and it is
            // removed again if the drop is refused.
            var track = new Track { Name = Loc.T("Piste 1") };
            step.Tracks.Add(track);
            if (AddDroppedBlock(step, track, e, at))
            {
                currentTrack = track.Name;
                BuildTimeline(step);
                MarkDirty();
                return;
            }
            step.Tracks.Remove(track);
        };
        return canvas;
    }

    private void OnPlayToggle(object sender, RoutedEventArgs e)
    {
        // Pause follows the toggle, and starting playback cancels any pending wait for a time or a
        // key.
        timelinePlaying = PlayToggle.IsChecked == true;
        PlayToggle.Content = timelinePlaying ? "⏸" : "▶";
        if (engine == null) return;
        if (timelinePlaying)
        {
            var st = engine.Snapshot();
            if (st.WaitUntil.HasValue || st.WaitKey != null) engine.CancelWait();
        }
        engine.Paused = !timelinePlaying;
    }

    private void OnAutoFadeToggle(object sender, RoutedEventArgs e)
    {
        // When AutoFadeOff is checked, automatic advance is turned off.
        if (engine != null) engine.AutoAdvanceEnabled = AutoFadeOff.IsChecked != true;
    }

    private void OnAddTrackBtn(object sender, RoutedEventArgs e)
    {
        var step = Selected;
        if (step == null) return;
        // The new track is numbered one past the current count, so two existing tracks give track
        // 3.
        step.Tracks.Add(new Track { Name = Loc.T("Piste {0}", step.Tracks.Count + 1) });
        BuildTimeline(step);
        MarkDirty();
    }
}
