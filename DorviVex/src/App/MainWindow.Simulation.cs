/*
 * Drives the live lighting simulation view: it reads each fixture's state, draws a 2D plan on a
 * canvas and, when the 3D host is shown, updates the 3D scene and GPU beams. RefreshSim runs one
 * frame: BuildSimData, then Render2D, then the 3D update, and it keeps per-second timing figures.
 * Render2D computes simScale, simOx and simOy, and the mouse handlers use the same fields to turn
 * canvas pixels back into plan coordinates. The static plan is rebuilt only when a scene signature
 * changes, while beams, dots and arrows are updated every frame. The aim and zone toggles exclude
 * each other, and they decide whether a press aims fixtures, edits the zone or starts a
 * rubber-band selection.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;
using Colors_WM = System.Windows.Media.Colors;
using Colour = System.Windows.Media.Color;
using Brushes_WM = System.Windows.Media.Brushes;
using Shape = System.Windows.Shapes.Shape;
using Rectangle = System.Windows.Shapes.Rectangle;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using CheckBox = System.Windows.Controls.CheckBox;
using Label = System.Windows.Controls.Label;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Slider = System.Windows.Controls.Slider;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace DorviVex.App;

public partial class MainWindow
{
    /// <summary>État live d'une fixture, lu canal par canal via <see cref="SimPeek"/> : dim, couleur de rendu, shutter, pan/tilt, angle de faisceau, couleurs des modules, puis strobe (fréquence, type) et anneau.</summary>
    private (double Dim, Color Color, int Shutter, double Pan, double Tilt, double BeamDeg, Color[]? Modules, (double StrobeHz, int StrobeKind, Color? Ring) Strobe) ReadLiveFixture(PatchedFixture fx, QlcMode mode, QlcFixtureDef def)
    {
        // Channel values are read through SimPeek, and the colours are then converted to WPF
        // colours with Wpf.
        var state = FixtureReadback.Read(fx, mode, def, SimPeek);
        // When the readback has no modules, the result stays null rather than becoming an empty
        // array.
        Color[]? modules = state.Modules?.Select(m => Wpf(m)).ToArray();
        Color? ring = state.Ring is { } r ? Wpf(r) : null;
        return (state.Dim, Wpf(state.Colour), state.Shutter, state.Pan, state.Tilt, state.BeamDeg, modules, (state.StrobeHz, state.StrobeKind, ring));
    }

    /// <summary>Interrupteur de la simulation : éteinte, plus aucune frame n'est calculée ; la sortie DMX continue.</summary>
    private void OnSimRenderChanged(object sender, RoutedEventArgs e)
    {
        // Returns early while the named toggle is still null.
        if (SimRenderToggle == null) return;
        bool on = SimRenderToggle.IsChecked == true;
        // Unchanged state does nothing, so the setting is not saved again and the log line is not
        // repeated.
        if (on == simRenderOn) return;
        simRenderOn = on;
        // Settings are saved only for changes made outside loadingUi, and they are stored inverted
        // as SimulationOff.
        if (!loadingUi)
        {
            keySettings.SimulationOff = !on;
            SaveSettings();
        }
        ApplySimRender();
        AppLog.Info("ui", on ? Loc.T("Simulation rallumée") : Loc.T("Simulation désactivée (la sortie DMX continue)"));
    }

    /// <summary>
    /// Shows exactly one of the off text, the 2D canvas or the 3D host; view mode index 1 means 3D.
    /// </summary>
    private void ApplySimRender()
    {
        bool is3D = SimViewMode.SelectedIndex == 1;
        SimOffText.Visibility = simRenderOn ? Visibility.Collapsed : Visibility.Visible;
        SimCanvas.Visibility = simRenderOn && !is3D ? Visibility.Visible : Visibility.Collapsed;
        Sim3DHost.Visibility = simRenderOn && is3D ? Visibility.Visible : Visibility.Collapsed;
        if (!simRenderOn)
        {
            PauseScreenFeeds();
            if (SimFpsText != null) SimFpsText.Text = "";
            return;
        }
        if (is3D && sim3d != null)
        {
            // Framing is deferred to Loaded priority so it runs after layout has sized the newly
            // visible 3D host, and the deferred call then refreshes again.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                sim3d.FrameAll(RoomW, RoomD, RoomH);
                RefreshSim();
            }), DispatcherPriority.Loaded);
        }
        RefreshSim();
    }

    /// <summary>Recalcule la simulation (données, 2D, 3D) puis, chaque seconde, met à jour le bandeau de débit et les mesures de la dernière fenêtre.</summary>
    private void RefreshSim()
    {
        // Does nothing without a patch or a canvas, or while the simulation is switched off.
        if (patch is null || SimCanvas is null || !simRenderOn) return;
        var swSample = Stopwatch.StartNew();
        var data = BuildSimData();
        // One stopwatch runs across the whole frame, so each stage time is its elapsed value minus
        // the time already counted.
        double tData = swSample.Elapsed.TotalMilliseconds;
        Render2D(data);
        double t2d = swSample.Elapsed.TotalMilliseconds - tData;
        PushZoneTo3D();
        // Stays 0 when 3D is hidden, so those frames still count toward the 3D average.
        double t3d = 0;
        if (Sim3DHost.Visibility == Visibility.Visible && sim3d != null)
        {
            var sw3 = Stopwatch.StartNew();
            sim3d.Update(RoomW, RoomD, RoomH, StageD, StageX0, StageW, StageH, data);
            UpdateScreens3D();
            RenderGpuBeams(data);
            t3d = sw3.Elapsed.TotalMilliseconds;
        }
        else if (screenFeeds.Count > 0)
            PauseScreenFeeds(); // 3D caché ou pas encore construit : les feeds vidéo sont mis en pause.
        simStatCount++;
        simStatMaxMs = Math.Max(simStatMaxMs, swSample.Elapsed.TotalMilliseconds);
        simStatData += tData; simStat2D += t2d; simStat3D += t3d;
        long ge = Environment.TickCount64;
        // On the first call simStatWindow is 0, so the one-second test passes at once; the guards
        // below then only start the window and publish nothing.
        if (ge - simStatWindow >= 1000)
        {
            if (simStatWindow != 0 && simStatCount > 0 && SimFpsText != null)
            {
                // Frames per second over the real window length, for example 45 refreshes in 1000
                // ms give 45.
                double rate = simStatCount * 1000.0 / (ge - simStatWindow);
                string part3d = Sim3DHost.Visibility == Visibility.Visible
                    ? Loc.T(" · 3D {0:0.0} ms, {1} modèles", (sim3d?.LastBeamBuildMs ?? 0) + (sim3d?.LastBeamApplyMs ?? 0), sim3d?.LastBeamModels ?? 0)
                      + (sim3dQuality >= 2 && gpuBeams != null ? Loc.T(" · GPU {0}", gpuBeams.AdapterName) : "")
                    : "";
                SimFpsText.Text = Loc.T("{0:0} i/s · {1:0.0} ms/image", rate, simStatMaxMs) + part3d;
            }
            if (simStatWindow != 0 && simStatCount > 0)
            {
                // The averages of the finished window are kept in the *Last fields, where they
                // survive the reset below.
                simRateLast = simStatCount * 1000.0 / (ge - simStatWindow);
                simUiMaxLast = simStatMaxMs;
                simDataLast = simStatData / simStatCount;
                sim2DLast = simStat2D / simStatCount;
                sim3DLast = simStat3D / simStatCount;
            }
            if (simStatWindow != 0 && simStatCount > 0)
                AppLog.Debug("ui", Loc.T("sim : {0:0.0} rafr./s — ", simStatCount * 1000.0 / (ge - simStatWindow))
                    + Loc.T("UI max {0:0.0} ms (données {1:0.00}, ", simStatMaxMs, simStatData / simStatCount)
                    + $"2D {simStat2D / simStatCount:0.00}, 3D sync {simStat3D / simStatCount:0.00}) ; "
                    + $"3D worker {(sim3d?.LastBeamBuildMs ?? 0):0.0} ms, pose {(sim3d?.LastBeamApplyMs ?? 0):0.00} ms, "
                    + Loc.T("{0} modèles", sim3d?.LastBeamModels ?? 0));
            // Starts a new window, so the max and the averages cover only the next second.
            simStatWindow = ge; simStatCount = 0; simStatMaxMs = 0;
            simStatData = simStat2D = simStat3D = 0;
        }
    }

    /// <summary>
    /// A frozen brush cannot be changed and can be shared between elements.
    /// </summary>
    private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Geometry MakeSimArrow()
    {
        // Arrow shape pointing along +X, from 4 to 20 units away from its origin, which is placed
        // on the fixture's centre.
        var g = Geometry.Parse("M 4,-1.8 L 12,-1.8 L 12,-5 L 20,0 L 12,5 L 12,1.8 L 4,1.8 Z");
        g.Freeze();
        return g;
    }

    /// <summary>Oriente et allonge la flèche de direction d'une fixture ; couleur du faisceau si elle est allumée, sinon couleur de sélection ou de repos.</summary>
    private void UpdateSimArrow(SimFixtureView f)
    {
        // Only fixtures that were given an arrow in BuildSimScene have an entry here.
        if (!simArrowOf.TryGetValue(f.Id, out var arrow)) return;
        if (f.Dir is not { } dir)
        {
            arrow.Item1.Visibility = Visibility.Hidden;
            return;
        }
        arrow.Item1.Visibility = Visibility.Visible;
        double len = Math.Sqrt(dir.Item1 * dir.Item1 + dir.Item2 * dir.Item2);
        // With a near-zero direction the previous angle is kept, because Atan2 of (0,0) would give
        // a meaningless heading.
        if (len > 1e-6) arrow.Item2.Angle = Math.Atan2(dir.Item2, dir.Item1) * 180 / Math.PI;
        // The length maps 0–1 to a scale of 0.3–1; for example a length of 0.5 gives 0.65.
        arrow.Item3.ScaleX = 0.3 + 0.7 * len;
        // Beam colour is used only if the fixture is lit and its brightest channel is above 40;
        // otherwise the selected or idle brush is used.
        var fill = f.Lit && Math.Max(f.Color.R, Math.Max(f.Color.G, f.Color.B)) > 40 ? Frozen(f.Color) : f.Selected ? SimArrowSel : SimArrowIdle;
        // The brush is reassigned only when the colour really changes, which avoids invalidating
        // an unchanged arrow.
        if (arrow.Item1.Fill is not SolidColorBrush cur || cur.Color != fill.Color)
            arrow.Item1.Fill = fill;
    }

    /// <summary>Rendu 2D complet. Le fond/les étiquettes ne sont reconstruits que si la scène change, les faisceaux et les dots suivent chaque frame.</summary>
    private void Render2D(List<SimFixtureView> data)
    {
        Point ToScreen(double mx, double my) => new(simOx + mx * simScale, simOy + my * simScale);

        // Fallback sizes are used while the canvas has not been laid out yet.
        double cw = SimCanvas.ActualWidth > 0 ? SimCanvas.ActualWidth : 200;
        double ch = SimCanvas.ActualHeight > 0 ? SimCanvas.ActualHeight : 320;
        // In zone mode the room height is reserved on every side for the unfolded wall strips.
        double zh = ZoneToggle?.IsChecked == true ? RoomH : 0;
        // Example: a canvas of 412×332 and a room of 20×10 with no zone gives min(400/20, 320/10)
        // = 20 px per unit; with the zone and RoomH 5 it gives min(400/30, 320/20) ≈ 13.3.
        simScale = Math.Max(0, Math.Min((cw - 12) / (RoomW + 2 * zh), (ch - 12) / (RoomD + 2 * zh)));
        // Centres the room on the canvas.
        simOx = (cw - RoomW * simScale) / 2;
        simOy = (ch - RoomD * simScale) / 2;

        // The signature covers everything the static scene depends on: canvas size, plan and zone
        // flags, room, stage, screens, and each fixture's id, flags and rounded position. Colour
        // and direction are left out, so they never force a rebuild.
        var sig = new StringBuilder(data.Count * 16)
            .Append((int)cw).Append('x').Append((int)ch).Append(showPlan ? 'P' : 'p').Append(zh > 0 ? 'Z' : 'z')
            .Append(RoomW).Append(',').Append(RoomD).Append(',').Append(RoomH).Append('|')
            .Append(StageX0.ToString("0.#")).Append(',').Append(StageW.ToString("0.#")).Append(',').Append(StageD.ToString("0.#")).Append('|')
            .Append(ScreensSig()).Append('|');
        foreach (var f in data)
            sig.Append(f.Id).Append(f.Mover ? 'M' : '.').Append(f.Selected ? 'S' : '.')
               .Append(f.Mover || f.Dir != null ? 'A' : '.')
               .Append(f.Pos[0].ToString("0.##")).Append(',').Append(f.Pos[1].ToString("0.##")).Append(';');
        string simSig = sig.ToString();
        // simBeams being null forces the first build.
        if (simSig != simSceneSig || simBeams == null)
        {
            simSceneSig = simSig;
            BuildSimScene(data, cw, ch);
        }
        // BuildSimScene clears the canvas and resets zoneShape, so the zone outline has to be
        // shown again.
        if (zone != null) ShowZoneShape();

        // Calque faisceaux/impacts redessiné en entier ; les dots et flèches ne sont touchés que si leur couleur ou leur direction change.
        simBeams.Beams.Clear();
        simBeams.Rings.Clear();
        foreach (var f in data)
        {
            // Rings whose colour is fully black are skipped.
            if (f.Ring is not { } ring || (ring.R | ring.G | ring.B) == 0) continue;
            simBeams.Rings.Add(new BeamLayer.Ring(ToScreen(f.Pos[0], f.Pos[1]), ring, simScale));
        }
        foreach (var f in data)
        {
            if (!f.Lit || f.Impact is not { } impact) continue;
            var (ix, iy) = impact;
            var p0 = ToScreen(f.Pos[0], f.Pos[1]);
            var p1 = ToScreen(ix, iy);
            // lum is the brightest channel scaled to 0–1; it dims both the beam level and the spot
            // level.
            double lum = Math.Max(f.Color.R, Math.Max(f.Color.G, f.Color.B)) / 255.0;
            double beamLevel = lum * f.BeamLevel;
            double spotLevel = lum * f.SpotLevel;
            double sw = 0;
            // Width is the 3D distance from the fixture (Pos[2] as height) to the impact, times
            // the tangent of half the beam angle. For example, 10 units at 20° gives about 1.76 ×
            // simScale, with a minimum of 2 px. A BeamDeg of 0 leaves the width at 0.
            if (f.BeamDeg > 0)
            {
                double fx2 = ix - f.Pos[0], fy2 = iy - f.Pos[1];
                double d = Math.Sqrt(fx2 * fx2 + fy2 * fy2 + f.Pos[2] * f.Pos[2]);
                sw = Math.Max(2, d * Math.Tan(f.BeamDeg * Math.PI / 360) * simScale);
            }
            simBeams.Beams.Add(new BeamLayer.Beam(p0, p1, f.Color, beamLevel, spotLevel, simScale, sw, f.Modules));
        }
        // The beam layer is redrawn in full every frame.
        simBeams.InvalidateVisual();
        UpdateSimScreens2D();
        foreach (var f in data)
        {
            if (simDotOf.TryGetValue(f.Id, out var dot))
            {
                // As with the arrows, a new frozen brush is created only on a colour change.
                if (dot.Fill is not SolidColorBrush cur || cur.Color != f.Color)
                {
                    var nb = new SolidColorBrush(f.Color); nb.Freeze(); dot.Fill = nb;
                }
            }
            UpdateSimArrow(f);
        }
    }

    /// <summary>Tracé complet du plan : bandes des murs en mode zone, plan de la salle, scène, écrans, calque des faisceaux, puis flèches, halos de sélection et dots des projecteurs (clic = sélection).</summary>
    private void BuildSimScene(List<SimFixtureView> data, double w, double h)
    {
        Point ToScreen(double mx, double my) => new(simOx + mx * simScale, simOy + my * simScale);

        // Clearing the canvas also drops the zone shape and its handles, so their references are
        // reset too.
        SimCanvas.Children.Clear();
        zoneShape = null;
        zoneHandles.Clear();
        if (ZoneToggle?.IsChecked == true)
        {
            // Murs dépliés à plat autour de la salle : c'est ce qui rend la « zone d'action » lisible dans l'espace.
            var stripFill = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)); stripFill.Freeze();
            var stripEdge = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)); stripEdge.Freeze();
            void Strip(double at, double cb, double sw, double sh, string label)
            {
                var r = new Rectangle { Width = Math.Max(1, sw), Height = Math.Max(1, sh), Fill = stripFill, Stroke = stripEdge, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 3 }, IsHitTestVisible = false };
                Canvas.SetLeft(r, at); Canvas.SetTop(r, cb); SimCanvas.Children.Add(r);
                var t = new TextBlock { Text = label, FontSize = 9, IsHitTestVisible = false, Foreground = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)) };
                Canvas.SetLeft(t, at + 3); Canvas.SetTop(t, cb + 1); SimCanvas.Children.Add(t);
            }
            // Each strip is one room height thick in pixels and sits against the back, front, left
            // or right edge of the room.
            double t = RoomH * simScale, rw = RoomW * simScale, rd = RoomD * simScale;
            Strip(simOx, simOy - t, rw, t, Loc.T("mur du fond"));
            Strip(simOx, simOy + rd, rw, t, "mur avant");
            Strip(simOx - t, simOy, t, rd, "jardin");
            Strip(simOx + rw, simOy, t, rd, "cour");
        }

        // These maps are rebuilt together with the canvas children, so they never point to removed
        // elements.
        simScreenPos.Clear(); simDotOf.Clear(); simArrowOf.Clear();
        var planImg = showPlan && patch != null ? VenueEditorWindow.PlanElement(VenueDir, patch.Venue, simOx, simOy, RoomW * simScale, RoomD * simScale) : null;
        if (planImg != null) SimCanvas.Children.Add(planImg);
        // The stage is opaque without a plan image and translucent over one, so the plan stays
        // visible.
        var standBrush = new SolidColorBrush(planImg == null ? Color.FromRgb(36, 36, 48) : Color.FromArgb(70, 96, 96, 144)); standBrush.Freeze();
        var stage = new Rectangle { Width = StageW * simScale, Height = StageD * simScale, Fill = standBrush, RadiusX = 3, RadiusY = 3, IsHitTestVisible = false };
        Canvas.SetLeft(stage, simOx + StageX0 * simScale); Canvas.SetTop(stage, simOy);
        SimCanvas.Children.Add(stage);
        var stageLbl = new TextBlock { Text = Loc.T("scène"), FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 102)), IsHitTestVisible = false };
        Canvas.SetLeft(stageLbl, simOx + StageX0 * simScale + 4); Canvas.SetTop(stageLbl, simOy + 2);
        SimCanvas.Children.Add(stageLbl);

        AddSimScreens2D((mx, my) => ToScreen(mx, my));

        // Children added later are drawn on top, so beams cover the floor, stage and screens but
        // lie under the arrows, halos and dots.
        simBeams = new BeamLayer { Width = w, Height = h };
        SimCanvas.Children.Add(simBeams);

        foreach (var f in data)
        {
            var sp = ToScreen(f.Pos[0], f.Pos[1]);
            simScreenPos[f.Id] = sp;
            // Movers get a slightly smaller dot than other fixtures.
            double d = f.Mover ? 10 : 11;
            if (f.Mover || f.Dir != null)
            {
                // The group applies the scale first and then the rotation; UpdateSimArrow
                // immediately overwrites these initial values.
                var rotate = new RotateTransform(90);
                var scale = new ScaleTransform(1, 1);
                var rt = new TransformGroup();
                rt.Children.Add(scale);
                rt.Children.Add(rotate);
                var arrow = new Path { Data = SimArrowGeometry, Stroke = SimArrowEdge, StrokeThickness = 0.8, Fill = SimArrowIdle, RenderTransform = rt, IsHitTestVisible = false };
                Canvas.SetLeft(arrow, sp.X);
                Canvas.SetTop(arrow, sp.Y);
                SimCanvas.Children.Add(arrow);
                simArrowOf[f.Id] = (arrow, rotate, scale);
                UpdateSimArrow(f);
            }
            if (f.Selected)
            {
                // The halo is 14 px wider than the dot and is centred on the same point.
                var halo = new Ellipse { Width = d + 14, Height = d + 14, Stroke = new SolidColorBrush(Color.FromArgb(90, 255, 159, 39)), StrokeThickness = 5, IsHitTestVisible = false };
                Canvas.SetLeft(halo, sp.X - (d + 14) / 2); Canvas.SetTop(halo, sp.Y - (d + 14) / 2);
                SimCanvas.Children.Add(halo);
            }
            var dot = new Ellipse { Width = d, Height = d };
            var fill = new SolidColorBrush(f.Color); fill.Freeze();
            var border = new SolidColorBrush(f.Selected ? Color.FromRgb(255, 159, 39) : Color.FromRgb(69, 69, 79)); border.Freeze();
            dot.Fill = fill;
            dot.Stroke = border;
            dot.StrokeThickness = f.Selected ? 2.5 : 1;
            dot.ToolTip = f.Name;
            dot.Cursor = Cursors.Hand;
            var cap = f.Id; // cliché par itération pour la closure
            // A click toggles that fixture's selection, syncs the parent checks and expands the
            // tree; marking the event handled stops it bubbling to parent handlers.
            dot.MouseLeftButtonDown += (_, e) => { SetChecked(cap, !GetChecked(cap)); SyncParentChecks(); ExpandSelectionInTree(); e.Handled = true; };
            Canvas.SetLeft(dot, sp.X - d / 2);
            Canvas.SetTop(dot, sp.Y - d / 2);
            SimCanvas.Children.Add(dot);
            simDotOf[f.Id] = dot;
        }
    }

    /// <summary>
    /// Aim and zone modes exclude each other.
    /// </summary>
    private void OnAimToggleChecked(object sender, RoutedEventArgs e)
    {
        if (ZoneToggle != null) ZoneToggle.IsChecked = false;
    }

    /// <summary>
    /// Refreshing re-lays out the canvas with the room-height wall strips.
    /// </summary>
    private void OnZoneToggleChecked(object sender, RoutedEventArgs e)
    {
        if (AimToggle != null) AimToggle.IsChecked = false;
        RefreshSim();
    }

    /// <summary>
    /// Clears the zone and any gesture in progress, then redraws without the wall strips.
    /// </summary>
    private void OnZoneToggleUnchecked(object sender, RoutedEventArgs e)
    {
        zone = null;
        zoneGesture = ZoneGesture.None;
        HideZoneShape();
        RefreshSim();
    }

    private void OnSimMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Canvas points become plan coordinates through the inverse of ToScreen: (p − offset) /
        // simScale.
        var p = e.GetPosition(SimCanvas);
        if (AimToggle.IsChecked == true)
        {
            aimDragging = true;
            SimCanvas.CaptureMouse();
            AimSelectedAt((p.X - simOx) / simScale, (p.Y - simOy) / simScale, 0);
            e.Handled = true;
            return;
        }
        if (ZoneToggle.IsChecked == true)
        {
            double plx = (p.X - simOx) / simScale, ply = (p.Y - simOy) / simScale;
            // The 22 px handle radius is converted to plan units so hit testing stays the same
            // size on screen at any zoom.
            ZoneBegin(plx, ply, p, (px, py) => PlanToScreen(px, py), 22 / simScale, 9);
            ShowZoneShape();
            SimCanvas.CaptureMouse();
            e.Handled = true;
            return;
        }
        // With neither mode active, a rubber-band rectangle of zero size starts at the press
        // point.
        rubberStart = p;
        rubberRect = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 2 },
            Fill = new SolidColorBrush(Color.FromArgb(30, 120, 160, 255)),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(rubberRect, p.X);
        Canvas.SetTop(rubberRect, p.Y);
        SimCanvas.Children.Add(rubberRect);
        // Capturing the mouse keeps move events arriving even when the pointer leaves the canvas.
        SimCanvas.CaptureMouse();
    }

    private void OnSimMouseMove(object sender, MouseEventArgs e)
    {
        // While aiming, each move re-aims the selected fixtures at the plan point under the
        // cursor.
        if (aimDragging)
        {
            var p = e.GetPosition(SimCanvas);
            AimSelectedAt((p.X - simOx) / simScale, (p.Y - simOy) / simScale, 0);
            return;
        }
        // Zone gestures are updated only while the canvas still holds the capture taken on mouse
        // down.
        if (zoneGesture != ZoneGesture.None && SimCanvas.IsMouseCaptured)
        {
            var p = e.GetPosition(SimCanvas);
            ZoneUpdate((p.X - simOx) / simScale, (p.Y - simOy) / simScale);
            PlaceZoneShape();
            ZoneLiveApply();
            return;
        }
        if (rubberRect == null || !SimCanvas.IsMouseCaptured) return;
        var q = e.GetPosition(SimCanvas);
        // Using the minimum corner and absolute sizes keeps the width and height positive when
        // dragging up or left.
        Canvas.SetLeft(rubberRect, Math.Min(q.X, rubberStart.X));
        Canvas.SetTop(rubberRect, Math.Min(q.Y, rubberStart.Y));
        rubberRect.Width = Math.Abs(q.X - rubberStart.X);
        rubberRect.Height = Math.Abs(q.Y - rubberStart.Y);
    }
}
