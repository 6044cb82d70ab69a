using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Net.Http;
using System.Text.Json;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;
using DorviVex.Core.Render;
using DorviVex.Core.Preview;
using Monitor = DorviVex.Core.Monitoring.LiveMonitor;
using System.Windows.Threading;
using DorviVex.Core.Qlc;

namespace DorviVex.App;

/// <summary>
/// Editor window logic. UI layout (XAML) refers to controls by x:Name.
/// </summary>
public partial class MainWindow : Window, IMcpHost
{
    // State entry of a fixture for a step: targeting by fixture ID or, backward
    // compat, by one of its groups.
    private GroupState? StateEntryFor(ShowStep? step, PatchedFixture fx)
    {
        if (step == null) return null;
        var entry = step.Final.Groups.FirstOrDefault(g => string.Equals(g.Group, fx.Id, StringComparison.OrdinalIgnoreCase));
        if (entry == null && groupsOfFixture.TryGetValue(fx.Id, out var gl))
            entry = step.Final.Groups.FirstOrDefault(g => gl.Contains(g.Group, StringComparer.OrdinalIgnoreCase));
        return entry;
    }

    // Fixture state at the editing cursor — read directly from the effect being
    // edited (single source of truth: it is the window that writes it). Camera
    // path is out of scope here. Falls back to the step in play otherwise.
    private GroupState? SimStateFor(ShowStep? step, PatchedFixture fx)
    {
        var ed = editingEffect;
        if (ed != null)
        {
            var entry = ed.Scene.Groups.FirstOrDefault(g => string.Equals(g.Group, fx.Id, StringComparison.OrdinalIgnoreCase));
            if (entry == null && groupsOfFixture.TryGetValue(fx.Id, out var gl))
                entry = ed.Scene.Groups.FirstOrDefault(g => gl.Contains(g.Group, StringComparer.OrdinalIgnoreCase));
            if (entry != null) return entry;
        }
        return StateEntryFor(step, fx);
    }

    // Class + RGB color of a fixture for the 3D view (informative, derives from the final state).
    private Color FixtureViewColor(PatchedFixture fx, GroupState? gs)
    {
        if (gs == null) return Color.FromRgb(46, 46, 54);
        if (patch != null) gs = patch.Palettes.Resolve(gs, fx.Id);
        double dim = gs.Dimmer ?? ((gs.Channels is { Count: > 0 }) ? 1 : 0);
        if (dim <= 0) return Color.FromRgb(46, 46, 54);
        int r = 255, g = 255, b = 255; // white by default
        if (gs.Rgb is { Length: 3 })
        {
            r = gs.Rgb[0]; g = gs.Rgb[1]; b = gs.Rgb[2];
        }
        else if (gs.Channels is { Count: > 0 } && patch != null)
        {
            // Color channels without RGB computed by palette: approximate via the Colour capability.
            var mode = patch.ModeOf(fx);
            if (mode != null)
                foreach (var (ch, val) in gs.Channels)
                {
                    var idx = mode.IndexByName(ch);
                    if (idx < 0) continue;
                    var qc = mode.Channels[idx].Channel;
                    if (!string.Equals(qc.Group, "Colour", StringComparison.OrdinalIgnoreCase)) continue;
                    var cap = qc.Capabilities.FirstOrDefault(cp => val >= cp.Min && val <= cp.Max);
                    if (cap?.Color() is { } ct) { r = ct.Item1; g = ct.Item2; b = ct.Item3; break; }
                }
        }
        var f = 0.25 + 0.75 * Math.Clamp(dim, 0, 1);
        return Color.FromRgb((byte)(r * f), (byte)(g * f), (byte)(b * f));
    }

    public static string CategoryOf(PatchedFixture fx, QlcFixtureDef? def)
    {
        var model = def?.Model ?? fx.Definition;
        if (model.StartsWith("Relais", StringComparison.OrdinalIgnoreCase)) return "Relais";
        return (def?.Type) switch
        {
            "Moving Head" => "Lyres",
            "Color Changer" => Core.Loc.T("LEDs couleur"),
            "Dimmer" => "Dimmers",
            "Scanner" => "Scanners",
            "Smoke" => Core.Loc.T("Fumée"),
            _ => "Autres",
        };
    }

    private void BuildSimFilters()
    {
        if (patch == null || SimFilterPanel == null) return;
        SimFilterPanel.Children.Clear();
        var cats = patch.Venue.Fixtures
            .Select(f => CategoryOf(f, patch.Definitions.GetValueOrDefault(f.Definition))).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        // All / None, then one checkbox per category.
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var all = new Button { Content = Core.Loc.T("Tout"), Padding = new Thickness(12, 2, 12, 2) };
        var none = new Button { Content = Core.Loc.T("Rien"), Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(6, 0, 0, 0) };
        all.Click += (_, _) => { hiddenSimCats.Clear(); BuildSimFilters(); RefreshSim(); SaveLayout(); };
        none.Click += (_, _) => { foreach (var c in cats) hiddenSimCats.Add(c); BuildSimFilters(); RefreshSim(); SaveLayout(); };
        bar.Children.Add(all); bar.Children.Add(none);
        SimFilterPanel.Children.Add(bar);
        foreach (var cat in cats)
        {
            var c = cat; var col = VenueEditorWindow.CategoryColor(c);
            var cb = new CheckBox
            {
                Content = c, IsChecked = !hiddenSimCats.Contains(c),
                Foreground = new SolidColorBrush(col), Margin = new Thickness(0, 2, 0, 2)
            };
            cb.Checked += (_, _) => { hiddenSimCats.Remove(c); RefreshSim(); SaveLayout(); };
            cb.Unchecked += (_, _) => { hiddenSimCats.Add(c); RefreshSim(); SaveLayout(); };
            SimFilterPanel.Children.Add(cb);
        }
        SimFilterPanel.Children.Add(new Separator { Margin = new Thickness(0, 4, 0, 4) });
        var plan = new CheckBox
        {
            Content = Core.Loc.T("Plan de fond"), IsChecked = showPlan,
            Margin = new Thickness(0, 2, 0, 2), Foreground = new SolidColorBrush(Color.FromRgb(232, 232, 238)),
            ToolTip = Core.Loc.T("Image de plan définie dans l'éditeur de salle (Fichier → Salle…)"),
            IsEnabled = !string.IsNullOrWhiteSpace(patch.Venue.PlanImage)
        };
        plan.Checked += (_, _) => { showPlan = true; RefreshSim(); SaveLayout(); };
        plan.Unchecked += (_, _) => { showPlan = false; RefreshSim(); SaveLayout(); };
        SimFilterPanel.Children.Add(plan);
        if (SimFilterToggle != null) SimFilterToggle.Content = hiddenSimCats.Count == 0
            ? Core.Loc.T("Afficher ▾")
            : Core.Loc.T("Afficher ({0} masquées) ▾", hiddenSimCats.Count);
    }

    // DMX value of the frame being simulated at the given address — truth of what is sent.
    private byte SimPeek(int u, int c)
    {
        var o = simOut;
        if (o == null || u < 0 || u >= o.Length || c < 0 || c >= o[u].Length)
            return engine?.Peek(u, c) ?? 0;
        return o[u][c];
    }

    // Pan/tilt speed factor from a QLC+ speed channel: SlowFast is fastest at 255,
    // FastSlow is fastest at 0. Read from the DMX when live, from the state otherwise.
    private double PanTiltSpeedFactor(PatchedFixture fx, QlcMode mode, GroupState? gs, bool live)
    {
        for (int i = 0; i < mode.Channels.Count; i++)
        {
            var qc = mode.Channels[i].Channel;
            bool ss = qc.Preset.Equals("SpeedPanTiltSlowFast", StringComparison.OrdinalIgnoreCase);
            bool sfs = qc.Preset.Equals("SpeedPanTiltFastSlow", StringComparison.OrdinalIgnoreCase);
            if (!ss && !sfs) continue;
            int v = live && engine != null
                ? SimPeek(fx.Universe, fx.Address - 1 + i)
                : (gs?.Channels is { } chs && chs.TryGetValue(qc.Name, out var cv) ? cv : (sfs ? 0 : 255));
            return Math.Clamp(ss ? v / 255.0 : 1.0 - v / 255.0, 0.12, 1.0);
        }
        return 1.0;
    }

    // Fixtures to draw in the simulation, with their beam state.
    private List<SimFixtureView> BuildSimData()
    {
        var list = new List<SimFixtureView>();
        if (patch == null) return list;
        var step = Selected;
        var snap = engine?.Snapshot();
        if (engine != null && studioFrame == null) simOut = engine.CopyOutput(simOut);
        if (visInput != null && studioFrame == null) simOut = VisualizerFrame(simOut);
        // Live when DMX is received or the show plays the selected step: the actual
        // DMX is read; otherwise the preview frame of the step is used.
        byte[][]? preview = null;
        bool live = visInput != null || (snap is { CurrentStep: >= 0 } sn && sn.CurrentStep == StepList.SelectedIndex);
        bool anyStrobe = false;
        // Beam travel runs on monotonic time (Stopwatch), immune to a clock change.
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        double dt = slewTick == 0 ? 0 : Math.Clamp((now - slewTick) / (double)System.Diagnostics.Stopwatch.Frequency, 0, 0.15);
        slewTick = now;
        // Clock only when the show is running: paused or stopped, the beam stays frozen.
        bool tick = (snap is { Paused: false, CurrentStep: >= 0 })
                    || (trajEditor?.IsPlaying == true);
        // Studio frame from the effect: the beams match what is sent.
        if (studioFrame != null) { simOut = studioFrame; live = true; dt = Math.Max(0, studioDt); tick = studioDt > 0; }

        foreach (var fx in patch.Venue.Fixtures)
        {
            if (fx.OutOfOrder || fx.Invisible) continue;
            var pos = fx.Position;
            if (pos == null || pos.Length < 3) continue;
            patch.Definitions.TryGetValue(fx.Definition, out var def);
            if (hiddenSimCats.Count > 0 && hiddenSimCats.Contains(CategoryOf(fx, def))) continue;
            var mode = patch.ModeOf(fx);
            bool isMover = def is { PanMaxDeg: > 0 } && mode?.IndexByPreset("PositionPan") >= 0;
            bool isSel = selectedTargets.Contains(fx.Id)
                         || (groupsOfFixture.TryGetValue(fx.Id, out var gl) && gl.Any(selectedTargets.Contains));
            double dim, pan = 0.5, tilt = 0.5, pw = 0;
            double strobeHz = 0;
            int shutter, strobeKind = 0;
            Color color; Color[]? modColors = null;
            Color? ringColor = null;
            bool moving = PoursuiteControls(fx.Id);

            if ((live || moving) && editingEffect == null && mode != null)
            {
                // Truth of the received (live) or transmitted (followspot-driven) value.
                (dim, color, shutter, pan, tilt, pw, modColors, strobeHz, strobeKind, ringColor) = ReadLiveFixture(fx, mode, def);
            }
            else if (mode != null)
            {
                // Editing: raw reproduction of the transmitted image, as if physically received.
                preview ??= BuildPreviewFrame(step);
                var st = FixtureReadback.Read(fx, mode, def, (u, c) => preview is { } d && u < d.Length && c < d[u].Length ? d[u][c] : (byte)0);
                dim = st.Dim; color = Wpf(st.Colour);
                shutter = st.Shutter;
                (pan, tilt) = (st.Pan, st.Tilt);
                pw = st.BeamDeg;
                var mc = st.Modules;
                modColors = mc == null ? null : mc.Select(Wpf).ToArray();
                strobeHz = st.StrobeHz; strobeKind = st.StrobeKind;
                ringColor = st.Ring is { } rr ? Wpf(rr) : null;
            }
            else
            {
                // No mode: derived from the state.
                var gs = SimStateFor(step, fx);
                dim = gs?.Dimmer ?? 0;
                shutter = gs?.Channels?.GetValueOrDefault("Shutter", 0) ?? 0;
                pan = gs?.Pan ?? 0.5; tilt = gs?.Tilt ?? 0.5;
                color = FixtureViewColor(fx, gs);
            }

            // Slew: the output fan-out pushes pan/tilt straight to DMX with no inertia,
            // so the head's visible travel is simulated here.
            if (isMover && def != null && mode != null)
            {
                double tp = Math.Clamp(pan, 0, 1), tt = Math.Clamp(tilt, 0, 1);
                if (tick)
                {
                    if (!slewAngle.TryGetValue(fx.Id, out var a)) a = (tp, tt);
                    var gs = live ? null : SimStateFor(step, fx);
                    double spd = PanTiltSpeedFactor(fx, mode!, gs, live);
                    double panStep = PanSlewFastDeg * spd / Math.Max(1, def!.PanMaxDeg) * dt;
                    double tiltStep = TiltSlewFastDeg * spd / Math.Max(1, def!.TiltMaxDeg) * dt;
                    a.Item1 += Math.Clamp(tp - a.Item1, -panStep, panStep);
                    a.Item2 += Math.Clamp(tt - a.Item2, -tiltStep, tiltStep);
                    slewAngle[fx.Id] = a;
                    pan = a.Item1; tilt = a.Item2;
                }
                else slewAngle[fx.Id] = (tp, tt);
            }

            // Shutter closed or no dimmer: no beam (QLC isOpen threshold > 2).
            bool lit = isMover && dim > 0 && shutter > 2 && Math.Max(color.R, Math.Max(color.G, color.B)) > 8;
            if (!lit && !isMover)
            {
                string cat = CategoryOf(fx, def);
                double envelope = dim * Math.Max(color.R, Math.Max(color.G, color.B)) / 255.0;
                if ((cat == Core.Loc.T("LEDs couleur") || cat == "Dimmers") && envelope > 0.03) lit = true; // washes: light cone
            }
            if (lit && strobeHz > 0) // FX Strobe: shutter gate, as written to DMX
            {
                anyStrobe = true;
                int phase = (fx.Id.GetHashCode() & 0xff) * 37; // unit desynchronized
                double gate = StrobeGate.Level(strobeKind, strobeHz, Environment.TickCount64, phase);
                if (gate <= 0.08) lit = false;
                else if (gate < 0.97)
                {
                    double s = 0.25 + 0.75 * gate; // visual-only transient filtering
                    color = Color.FromRgb((byte)(color.R * s), (byte)(color.G * s), (byte)(color.B * s));
                    if (modColors != null)
                        for (int i = 0; i < modColors.Length; i++)
                            modColors[i] = Color.FromRgb((byte)(modColors[i].R * s), (byte)(modColors[i].G * s), (byte)(modColors[i].B * s));
                }
            }
            (double X, double Y)? imp = null; double impZ = 0;
            if (lit)
            {
                if (FixtureAim.BeamImpact(fx, def, pos, pan, tilt, isMover, RoomW, RoomD, RoomH, StageX0, StageW, StageD, StageH) is { } hit)
                {
                    imp = (hit.Item1, hit.Item2);
                    impZ = hit.Item3;
                }
            }
            double beamLevel = 1, spotLevel = 1;
            if (lit && imp is { } impXY)
            {
                // Source intensity of the fixture (calibration or declared flux), scaled by its colour.
                double maxC = Math.Max(color.R, Math.Max(color.G, color.B)) / 255.0;
                double lux = 0;
                if (fx.Photo is { Ok: true } ph)
                    lux = Photometry.IntensityFromCalibration(ph.WideDeg, ph.WideLux, ph.NarrowDeg, ph.NarrowLux, ph.DistanceM, pw) * maxC;
                else
                {
                    double lm = Photometry.Flux(fx.Lumens, def?.LumensDeclared ?? 0, def?.PowerW ?? 0, def?.BulbType ?? "");
                    if (lm > 0) lux = Photometry.Intensity(lm * maxC, pw);
                }
                if (lux > 0)
                {
                    double ix = impXY.X - pos[0], iy = impXY.Y - pos[1], iz = impZ - pos[2];
                    double dd = Math.Max(0.5, Math.Sqrt(ix * ix + iy * iy + iz * iz));
                    double rayCos = CosIncidence(ix / dd, iy / dd, iz / dd, impXY.X, impXY.Y, impZ);
                    // Beam brightness = source intensity toned by the exposure; spot brightness =
                    // illuminance at the impact, which varies with distance, incidence and exposure.
                    beamLevel = Photometry.ToneMap(lux, simExposureLux * BeamRefDistSq);
                    spotLevel = Photometry.ToneMap(Photometry.IlluminanceFrom(lux, dd, rayCos), simExposureLux);
                }
            }
            list.Add(new SimFixtureView
            {
                Id = fx.Id, Name = fx.Name, Pos = pos, Color = color,
                Selected = isSel, Mover = isMover, Lit = lit,
                Impact = imp, ImpactZ = impZ,
                Dir = FixtureAim.BeamDirection(fx, def, pos, pan, tilt, isMover, RoomW, RoomD, StageX0, StageW, StageD, RoomH),
                BeamDeg = pw, Modules = modColors, Ring = ringColor,
                BeamLevel = beamLevel, SpotLevel = spotLevel
            });
        }
        simHasStrobe = anyStrobe;
        return list;
    }

    // Simulation exposure: 100 × 10^(slider/50) lx → 100..10000 lx.
    private static double SliderToLux(double v) => 100.0 * Math.Pow(10.0, Math.Clamp(v, 0, 100) / 50.0);
    private static double LuxToSlider(double lux) => Math.Clamp(50.0 * Math.Log10(Math.Max(1, lux) / 100.0), 0, 100);

    private void OnAimZoomChanged(object sender, RoutedEventArgs e)
    {
        if (loadingUi || layoutLoading) return;
        SaveLayout();
    }

    private void OnExposureChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (ExpoText == null) return;
        simExposureLux = SliderToLux(ExpoSlider.Value);
        ExpoText.Text = Core.Loc.T("{0:0} lx", simExposureLux);
        if (loadingUi || layoutLoading) return;
        RefreshSim();
        SaveLayout();
    }

    // |cos| of the incidence of the unit ray u on the surface hit at i: on the floor
    // (iz ≈ 0) the vertical component; otherwise a wall, taken on the dominant horizontal axis.
    private static double CosIncidence(double ux, double uy, double uz, double ix, double iy, double iz)
    {
        if (iz <= 0.05) return Math.Abs(uz);
        return Math.Abs(ux) > Math.Abs(uy) ? Math.Abs(ux) : Math.Abs(uy);
    }

    // Opaque WPF colour from a physical RGB.
    private static Color Wpf(Rgb c) => Color.FromRgb(c.R, c.G, c.B);
}
