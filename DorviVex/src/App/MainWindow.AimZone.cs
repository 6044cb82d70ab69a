using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
{
    private void OnSimMouseUp(object sender, MouseButtonEventArgs e)
    {
        // JeBonus A : fin du viser au glissé.
        if (aimDragging)
        {
            aimDragging = false;
            SimCanvas.ReleaseMouseCapture();
            return;
        }
        if (zoneGesture != ZoneGesture.None)
        {
            SimCanvas.ReleaseMouseCapture();
            if (ZoneEnd()) { ShowZoneShape(); AimCoverZone(zone, false); }
            else { HideZoneShape(); RefreshSim(); }
            return;
        }
        if (rubberRect == null) return;
        SimCanvas.ReleaseMouseCapture();
        var end = e.GetPosition(SimCanvas);
        var rb = new Rect(rubberStart, end);
        SimCanvas.Children.Remove(rubberRect);
        rubberRect = null;
        if (rb.Width < 5 && rb.Height < 5) return; // pas un vrai glisser = c'était un clic (déjà traité)

        // Kit 19.17 ter : Ctrl+glisser = AJOUTER à la sélection. Solo = « aimantage ».
        bool add = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        loadingUi = true;
        if (!add)
            foreach (var k in targetChecks.Keys.ToList()) SetChecked(k, false);
        foreach (var (gid, pos) in simScreenPos)
            if (rb.Contains(pos)) SetChecked(gid, true);
        loadingUi = false;
        SyncParentChecks();
        OnSelectionChanged();
        ExpandSelectionInTree();
    }

    /// <summary>Règle le zoom d'un spot pour matérialiser spotM mètres de diamètre sur la
    /// cible (ouverture bornée aux limites de l'optique). Sans canal de zoom matériel : rien.</summary>
    private void SetZoomForSpot(GroupState gs, PatchedFixture fx, QlcFixtureDef def, double[] pos, double mx, double my, double mz, double spotM)
    {
        if (patch == null || def.LensMaxDeg <= 0) return;
        QlcMode qlcMode = patch.ModeOf(fx);
        if (qlcMode == null) return;
        var z = ZonePlanner.FindZoomChannel(qlcMode);
        int zIdx = z.Item1;
        string zCh = z.Item2;
        bool zInv = z.Item3;
        if (zIdx < 0) return;
        double d = Math.Sqrt((pos[0] - mx) * (pos[0] - mx) + (pos[1] - my) * (pos[1] - my) + (pos[2] - mz) * (pos[2] - mz));
        double bh = Math.Atan2(spotM / 2, Math.Max(0.5, d)) * 180 / Math.PI * 2; // ouverture voulue (largeur)
        double t = Math.Clamp((bh - def.LensMinDeg) / Math.Max(0.01, def.LensMaxDeg - def.LensMinDeg), 0, 1);
        (gs.Channels ??= new())[zCh] = (int)Math.Round(255 * (zInv ? 1 - t : t));
    }

    /// <summary>JeBonus A : vise le point (mx, my, tz) avec chaque lyre sélectionnée — par la
    /// calibration mesurée quand le point est sur la scène, sinon par le calcul géométrique.</summary>
    private void AimSelectedAt(double mx, double my, double tz = 0)
    {
        List<GroupState> eff = EditGroups();
        if (patch == null || eff == null) return;
        bool any = false;
        foreach (var fx in patch.Venue.Fixtures)
        {
            var pos = fx.Position;
            if (pos == null || pos.Length < 3) continue;
            if (!patch.Definitions.TryGetValue(fx.Definition, out var def) || def.PanMaxDeg <= 0) continue;
            if (!(selectedTargets.Contains(fx.Id)
                  || (groupsOfFixture.TryGetValue(fx.Id, out var glist) && glist.Any(selectedTargets.Contains)))) continue;
            double pan, tilt;
            if (fx.Calibration is { Ok: true } cal && tz <= StageH + 0.05 && mx >= StageX0 && mx <= StageX0 + StageW && my >= 0 && my <= StageD)
            {
                // Sur la scène : calibration MESURÉE, point normalisé dans le cadre de scène.
                (pan, tilt) = LyreAim.FromCalibration(cal, (mx - StageX0) / StageW, my / StageD);
            }
            else
            {
                (pan, tilt) = LyreAim.AimAt(pos, mx, my, def.PanMaxDeg, def.TiltMaxDeg, tz,
                                            eff.FirstOrDefault(g => string.Equals(g.Group, fx.Id, StringComparison.OrdinalIgnoreCase))?.Pan,
                                            fx.Upright, YawOf(fx));
            }
            var gs = eff.FirstOrDefault(g => string.Equals(g.Group, fx.Id, StringComparison.OrdinalIgnoreCase));
            if (gs == null) { gs = new GroupState { Group = fx.Id }; eff.Add(gs); }
            gs.Pan = pan;
            gs.Tilt = tilt;
            gs.Dimmer ??= 1.0; // intensité pleine par défaut
            DetachPosition(gs);
            AddHeadDefaults(gs);
            // Zoom = diamètre ciblé : spot élargi loin / resserré près. Sans canal Zoom
            // matériel ou décoché → inchangé. Inverse : 0 = ÉTROIT → on envoie 1 − t.
            if (AimZoomBox?.IsChecked == true) SetZoomForSpot(gs, fx, def, pos, mx, my, tz, 1.0);
            any = true;
        }
        if (!any) { StatsText.Text = Loc.T("Viser : sélectionnez d'abord une ou plusieurs lyres"); return; }
        RefreshFinalList();
        RefreshSim();
        if (editingEffect != null) Recompile();
        else MarkDirty();
    }
    /// <summary>Hauteur du sol en un point du plan : la hauteur de scène dans la zone de
    /// scène, 0 partout ailleurs.</summary>
    private double FloorHeightAt(double x, double y)
        => (x >= StageX0 && x <= StageX0 + StageW && y >= 0 && y <= StageD) ? StageH : 0.0;

    /// <summary>Surface d'un point du plan : 0 sol, 1 mur du fond, 2 jardin,
    /// 3 cour, 4 mur avant (côté spectateur).</summary>
    private int ZoneSurfaceAt(double x, double y)
    {
        if (y < 0) return 1;
        if (y > RoomD) return 4;
        if (x < 0) return 2;
        if (x > RoomW) return 3;
        return 0;
    }

    /// <summary>Hauteur du sol au pied d'un mur, à la position <paramref name="along"/> le long du mur.</summary>
    private double WallBaseAt(int surf, double along)
        => surf switch
        {
            1 => FloorHeightAt(along, 0),
            4 => FloorHeightAt(along, RoomD),
            2 => FloorHeightAt(0, along),
            3 => FloorHeightAt(RoomW, along),
            _ => 0
        };

    /// <summary>Point réel (x, y, hauteur) d'un point du plan : au sol dans la salle ; au-delà
    /// d'un bord, déplié sur le mur correspondant (hauteur bornée au plafond).</summary>
    private (double, double, double) ZonePoint(double x, double y)
    {
        return ZoneSurfaceAt(x, y) switch
        {
            1 => (Math.Clamp(x, 0, RoomW), 0, Math.Min(WallBaseAt(1, Math.Clamp(x, 0, RoomW)) - y, RoomH)),
            4 => (Math.Clamp(x, 0, RoomW), RoomD, Math.Min(WallBaseAt(4, Math.Clamp(x, 0, RoomW)) + y - RoomD, RoomH)),
            2 => (0, Math.Clamp(y, 0, RoomD), Math.Min(WallBaseAt(2, Math.Clamp(y, 0, RoomD)) - x, RoomH)),
            3 => (RoomW, Math.Clamp(y, 0, RoomD), Math.Min(WallBaseAt(3, Math.Clamp(y, 0, RoomD)) + x - RoomW, RoomH)),
            _ => (x, y, FloorHeightAt(x, y)),
        };
    }

    private static string ZoneSurfaceName(int s) => s switch
    {
        1 => Loc.T("mur du fond"),
        2 => "mur jardin",
        3 => "mur cour",
        4 => "mur avant",
        _ => "sol",
    };

    /// <summary>Point 3D (repère monde 3D) + normale sortante de surface d'un point de la
    /// zone, légèrement décollés de la surface (éviter le z-fighting).</summary>
    private (Point3D, Vector3D) ZoneWorld3D(double x, double y, double lift)
    {
        var (rx, ry, rz) = ZonePoint(x, y);
        Vector3D n = ZoneSurfaceAt(x, y) switch
        {
            1 => new Vector3D(0, 0, 1),
            4 => new Vector3D(0, 0, -1),
            2 => new Vector3D(1, 0, 0),
            3 => new Vector3D(-1, 0, 0),
            _ => new Vector3D(0, 1, 0)
        };
        return (new Point3D(rx, rz, ry) + n * lift, n);
    }

    /// <summary>Hit-test plan depuis un point de la vue 3D (mur ou sol) : null hors surfaces.</summary>
    private (double, double)? Plan3DHit(Point p)
    {
        var hit = Surface3DHit(p);
        if (hit == null) return null;
        return hit.Value.Item1 switch
        {
            0 => (hit.Value.Item2, hit.Value.Item3),
            1 => (hit.Value.Item2, -Math.Max(0, hit.Value.Item3 - WallBaseAt(1, hit.Value.Item2))),
            4 => (hit.Value.Item2, RoomD + Math.Max(0, hit.Value.Item3 - WallBaseAt(4, hit.Value.Item2))),
            2 => (-Math.Max(0, hit.Value.Item3 - WallBaseAt(2, hit.Value.Item2)), hit.Value.Item2),
            _ => (RoomW + Math.Max(0, hit.Value.Item3 - WallBaseAt(3, hit.Value.Item2)), hit.Value.Item2),
        };
    }

    private static double Dist(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Début d'un geste de zone (pixels). Avec une zone déjà tracée, prime : poignée de
    /// rotation (au-dessus) > poignée de coin > intérieur (glisser) ; sinon : tracé. [Kit 24]</summary>
    private void ZoneBegin(double x, double y, Point screen,
                           Func<double, double, Point?> project, double rotDist, double tolPx)
    {
        zoneOrig = zone?.Clone();
        zoneGrab = new Point(x, y);
        var z = zone;
        if (z != null)
        {
            var (jx, jy) = z.ToPlan(0, -z.B - rotDist);
            var jp = project(jx, jy);
            if (jp != null && Dist(jp.Value, screen) <= tolPx)
            {
                zoneGesture = ZoneGesture.Rotate;
                zoneRotPrev = Math.Atan2(y - z.Cy, x - z.Cx) + Math.PI / 2; // repère du plan (sens horaire à l'écran = +)
                return;
            }
            foreach (var (ex, ey) in z.Corners())
            {
                var ep = project(ex, ey);
                if (ep != null && Dist(ep.Value, screen) <= tolPx) { zoneGesture = ZoneGesture.Resize; return; }
            }
            if (z.Contains(x, y)) { zoneGesture = ZoneGesture.Move; return; }
        }
        zoneGesture = ZoneGesture.Trace;
        zone = new ZoneShape { Cx = x, Cy = y, A = 0, B = 0, Ellipse = zoneEllipse };
    }

    private void ZoneUpdate(double x, double y)
    {
        var z = zone;
        if (z == null) return;
        switch (zoneGesture)
        {
            case ZoneGesture.Trace:
                z.Cx = (zoneGrab.X + x) / 2; z.Cy = (zoneGrab.Y + y) / 2;
                z.A = Math.Abs(x - zoneGrab.X) / 2; z.B = Math.Abs(y - zoneGrab.Y) / 2;
                break;
            case ZoneGesture.Move:
                z.Cx = zoneOrig.Cx + (x - zoneGrab.X); z.Cy = zoneOrig.Cy + (y - zoneGrab.Y);
                break;
            case ZoneGesture.Resize:
            {
                var (lx, ly) = zoneOrig.ToLocal(x, y);
                z.A = Math.Max(0.05, Math.Abs(lx)); z.B = Math.Max(0.05, Math.Abs(ly));
                break;
            }
            case ZoneGesture.Rotate:
            {
                double a = Math.Atan2(y - z.Cy, x - z.Cx) + Math.PI / 2;
                double d = a - zoneRotPrev;
                while (d > Math.PI) d -= 2 * Math.PI; while (d < -Math.PI) d += 2 * Math.PI;
                z.Angle += d;
                zoneRotPrev = a;
                break;
            }
        }
        z.Cx = Math.Clamp(z.Cx, -RoomH, RoomW + RoomH);
        z.Cy = Math.Clamp(z.Cy, -RoomH, RoomD + RoomH);
    }

    /// <summary>Fin d'un geste : un tracé minuscule est jeté ; un autre geste qui rend la zone
    /// minuscule revient à la zone d'origine.</summary>
    private bool ZoneEnd()
    {
        var g = zoneGesture; zoneGesture = ZoneGesture.None;
        if (zone != null && (zone.A < 0.05 || zone.B < 0.05)) zone = g == ZoneGesture.Trace ? null : zoneOrig;
        return zone != null;
    }

    /// <summary>Zone utilisable : demi-axes d'au moins 5 cm.</summary>
    private bool ZoneUsable => zone != null && zone.A >= 0.05 && zone.B >= 0.05;

    /// <summary>Pendant un geste de zone : re-vise les lyres sur la zone en DIRECT.
    /// Limité à une application toutes les 25 ms.</summary>
    private void ZoneLiveApply()
    {
        if (Environment.TickCount64 - lastZoneApply < 25) return;
        lastZoneApply = Environment.TickCount64;
        if (ZoneUsable) AimCoverZone(zone, true);
        else RefreshSim();
    }

    private void OnEllipseToggleChanged(object sender, RoutedEventArgs e)
    {
        zoneEllipse = EllipseToggle.IsChecked == true;
        if (zone != null) { zone.Ellipse = zoneEllipse; ShowZoneShape(); if (ZoneUsable) AimCoverZone(zone, false); else RefreshSim(); }
    }

    private void OnZoneRotKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { ApplyZoneRotation(); e.Handled = true; }
    }

    private void OnZoneRotCommit(object sender, RoutedEventArgs e) => ApplyZoneRotation();

    private void ApplyZoneRotation()
    {
        var z = zone;
        if (z == null || ZoneRotBox == null) return;
        if (!double.TryParse(ZoneRotBox.Text.Trim().Replace(',', '.'),
                             NumberStyles.Any, CultureInfo.InvariantCulture, out double deg)) return;
        z.Angle = deg * Math.PI / 180;
        zoneRotPrev = z.Angle; // reprise du geste à jour
        ShowZoneShape();
        PushZoneTo3D();
        sim3d?.RefreshZone(RoomW, RoomD);
        if (ZoneUsable) AimCoverZone(z, false);
        else RefreshSim();
    }

    /// <summary>Angle actuel dans la case (les poignées/le geste souris mettent à jour).</summary>
    private void UpdateZoneRotBox()
    {
        if (ZoneRotBox == null || ZoneRotBox.IsFocused) return;
        ZoneRotBox.Text = zone == null ? "" : (zone.Angle * 180 / Math.PI).ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>Pousse le contour + poignées de la zone au spectateur 3D.</summary>
    private void PushZoneTo3D()
    {
        if (sim3d == null) return;
        var z = zone;
        if (z == null) { sim3d.ZoneOutline = null; sim3d.ZoneHandles = null; return; }
        const double rotDist3D = ZoneRotDist3D; // saillie de la poignée ↻ (m, normalisé)
        var poly = new List<(Point3D, Vector3D)>(64);
        foreach (var (x, y) in z.Outline(64)) poly.Add(ZoneWorld3D(x, y, 0.08));
        var handles = new List<(Point3D, bool)>(5);
        foreach (var (x, y) in z.Corners()) handles.Add((ZoneWorld3D(x, y, 0.10).Item1, false));
        // Poignée de rotation : au-dessus du milieu du BORD HAUT.
        var (hx, hy) = z.ToPlan(0, -z.B - rotDist3D);
        handles.Add((ZoneWorld3D(hx, hy, 0.10).Item1, true));
        sim3d.ZoneOutline = poly;
        sim3d.ZoneHandles = handles;
    }

    /// <summary>Crée au besoin la forme de zone, l'ajoute au plan et la place avec ses
    /// poignées ; sans zone, la retire.</summary>
    private void ShowZoneShape()
    {
        if (zone == null) { HideZoneShape(); return; }
        if (zoneShape == null)
        {
            zoneShape = new Path
            {
                Stroke = new SolidColorBrush(Color.FromArgb(230, 0xFF, 0x9F, 0x27)),
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = new SolidColorBrush(Color.FromArgb(26, 0xFF, 0x9F, 0x27)),
                IsHitTestVisible = false,
                RenderTransformOrigin = new Point(0.5, 0.5),
                ToolTip = Loc.T("Zone couverte — glissez-la, les lyres suivent ; angles = taille, rond = rotation"),
            };
        }
        if (!SimCanvas.Children.Contains(zoneShape)) SimCanvas.Children.Add(zoneShape);
        Panel.SetZIndex(zoneShape, 60);
        PlaceZoneShape();
    }

    /// <summary>Conversion plan (m) → écran (px) — Kit 24.</summary>
    private Point PlanToScreen(double x, double y) => new(simOx + x * simScale, simOy + y * simScale);

    /// <summary>Place la forme de zone dans le plan et reconstruit ses poignées : un carré
    /// par coin (taille) et un rond relié au milieu du bord haut (rotation).</summary>
    private void PlaceZoneShape()
    {
        if (zoneShape == null || zone is not { } z) return;
        double wPx = Math.Max(1.0, 2.0 * z.A * simScale);
        double hPx = Math.Max(1.0, 2.0 * z.B * simScale);
        zoneShape.Data = z.Ellipse
            ? new EllipseGeometry(new Point(wPx / 2, hPx / 2), wPx / 2, hPx / 2)
            : new RectangleGeometry(new Rect(0, 0, wPx, hPx));
        zoneShape.Width = wPx;
        zoneShape.Height = hPx;
        zoneShape.RenderTransform = new RotateTransform(z.Angle * 180 / Math.PI);
        var centre = PlanToScreen(z.Cx, z.Cy);
        Canvas.SetLeft(zoneShape, centre.X - wPx / 2);
        Canvas.SetTop(zoneShape, centre.Y - hPx / 2);

        foreach (var s in zoneHandles) SimCanvas.Children.Remove(s);
        zoneHandles.Clear();
        var accent = new SolidColorBrush(Color.FromArgb(255, 0xFF, 0x9F, 0x27));
        accent.Freeze();
        var dark = new SolidColorBrush(Color.FromArgb(200, 0x20, 0x20, 0x24));
        dark.Freeze();
        foreach (var (xp, yp) in z.Corners())
        {
            var p = PlanToScreen(xp, yp);
            var r = new Rectangle
            {
                Width = 8, Height = 8,
                Fill = accent, Stroke = dark, StrokeThickness = 1,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(r, p.X - 4);
            Canvas.SetTop(r, p.Y - 4);
            zoneHandles.Add(r);
        }
        // Poignée de rotation : 22 px d'écran au-dessus du milieu du bord haut.
        var (hx, hy) = z.ToPlan(0, -z.B);
        var (qx, qy) = z.ToPlan(0, -z.B - 22.0 / simScale);
        var ph = PlanToScreen(hx, hy);
        var pq = PlanToScreen(qx, qy);
        var ray = new Line
        {
            X1 = ph.X, Y1 = ph.Y, X2 = pq.X, Y2 = pq.Y,
            Stroke = accent, StrokeThickness = 1,
            IsHitTestVisible = false,
        };
        zoneHandles.Add(ray);
        var b = new Ellipse
        {
            Width = 11, Height = 11,
            Fill = dark, Stroke = accent, StrokeThickness = 1.5,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(b, pq.X - 5.5); Canvas.SetTop(b, pq.Y - 5.5);
        zoneHandles.Add(b);
        foreach (var s in zoneHandles)
        {
            SimCanvas.Children.Add(s);
            Panel.SetZIndex(s, 61);
        }
        UpdateZoneRotBox();
    }

    /// <summary>Retire du plan la forme de zone et ses poignées.</summary>
    private void HideZoneShape()
    {
        if (zoneShape != null && SimCanvas.Children.Contains(zoneShape))
            SimCanvas.Children.Remove(zoneShape);
        zoneShape = null;
        foreach (var s in zoneHandles) SimCanvas.Children.Remove(s);
        zoneHandles.Clear();
    }

    /// <summary>Clé de la trajectoire éditée qui correspond à la scène de l'effet édité.</summary>
    private TrajectoryKey CurrentTrajKey()
    {
        if (editingTraj == null) return null;
        return editingTraj.Keys.FirstOrDefault(k => k.State == editingEffect?.Scene);
    }

    private static ZoneField ToZoneField(ZoneShape z) => new()
    {
        Cx = z.Cx, Cy = z.Cy, A = z.A, B = z.B, Angle = z.Angle, Ellipse = z.Ellipse,
    };

    private static ZoneShape ToZoneShape(ZoneField z) => new()
    {
        Cx = z.Cx, Cy = z.Cy, A = z.A, B = z.B, Angle = z.Angle, Ellipse = z.Ellipse,
    };
}
