using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using DorviVex.Mac;

namespace DorviVex.Tests;

/// <summary>Scene editing in the main window, from the program's start: scene panel, plan and 3D views, palettes, workspace modes.</summary>
public class SceneEditingTests
{
    private static T F<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>Raises a timer's Tick now: the headless loop does not fire timers while a test runs.</summary>
    private static void Fire(DispatcherTimer t) =>
        ((EventHandler?)typeof(DispatcherTimer).GetField("Tick", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(t))?.Invoke(t, EventArgs.Empty);

    private static void Tick(MainWindow w) => Fire(F<DispatcherTimer>(w, "timer"));

    /// <summary>A fresh copy of the bundled demo (show, venue, fixtures): each job starts from the same show.</summary>
    private static string Demo()
    {
        var data = DataLocator.FindDataDir()!;
        var dir = Directory.CreateTempSubdirectory("dorvivex-scene-").FullName;
        var show = Path.GetFileName(UserData.EnsureAndFindDemo()!);
        foreach (var f in Directory.EnumerateFiles(Path.Combine(data, "fixtures"), "*", SearchOption.AllDirectories).Append(Path.Combine(data, show)).Append(Path.Combine(data, "demo.venue.json")))
        {
            var to = Path.Combine(dir, Path.GetRelativePath(data, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        return Path.Combine(dir, show);
    }

    private static (MainWindow W, ShowSession S, ScenePanel P) Open(int scene, string? show = null)
    {
        var w = HeadlessApp.OpenMain(show ?? Demo());
        HeadlessApp.SceneList(w);
        var s = HeadlessApp.Until(() => F<ShowSession?>(w, "session"));
        Assert.True(w.AutomationScene(scene));
        HeadlessApp.Until(() => { Tick(w); return F<int>(w, "shownStep") == scene ? "" : null; });
        return (w, s, F<ScenePanel>(w, "scenePanel"));
    }

    private static void Click(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static byte[] Render(ShowSession s, SceneState scene)
    {
        var levels = Enumerable.Range(0, 4).Select(_ => new byte[512]).ToArray();
        SceneRenderer.Render(s.Patch, scene, levels);
        return levels[0];
    }

    [AvaloniaFact]
    public void ScenePanelSetsIntensityColourAndPositionOfTheSelection()
    {
        var (w, s, p) = Open(1);
        Click(p, Loc.T("Tout"));
        Assert.Contains("PAR", p.Selected());
        Assert.Equal(Loc.T("Réglages — {0} cibles", p.Selected().Length), F<TextBlock>(p, "selLabel").Text);
        var scene = s.Show.Steps[1].Final;
        GroupState Par() => scene.Groups.First(g => g.Group == "PAR");
        F<Slider>(p, "intensity").Value = 50;
        Fire(F<DispatcherTimer>(p, "intensityDebounce"));
        Assert.Equal(0.5, Par().Dimmer);
        F<List<Button>>(p, "swatchButtons")[2].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));   // rouge
        Fire(F<DispatcherTimer>(p, "throttle"));
        Assert.Equal([255, 0, 0], Par().Rgb);
        F<Slider>(p, "gS").Value = 128;
        Fire(F<DispatcherTimer>(p, "throttle"));
        Assert.Equal([255, 128, 0], Par().Rgb);
        F<Slider>(p, "panS").Value = 25;
        Fire(F<DispatcherTimer>(p, "throttle"));
        Assert.Contains(scene.Groups, g => g.Pan == 0.25);
        // PAR 1 at address 1 (R G B W Dimmer Control) renders what the panel set
        var dmx = Render(s, scene);
        Assert.Equal(new byte[] { 255, 128, 0 }, dmx[..3]);
        Assert.InRange(dmx[4], 127, 128);
        w.AutomationSave();   // a changed show would ask before closing
        w.Close();
    }

    [AvaloniaFact]
    public void StrobeKnobAtZeroOpensTheShutterAndReadsBackAtZero()
    {
        using var rig = new TestRig();
        var show = Path.Combine(rig.Dir, "s.show.json");
        File.WriteAllText(show, """{"schemaVersion":1,"name":"S","venue":"Test","steps":[{"name":"A","trigger":"go","final":{"groups":[{"group":"spots","dimmer":1}]}}]}""");
        var (w, s, p) = Open(0, show);
        Assert.Equal("ok 1", w.AutomationPick("spot-1"));
        var strobe = F<Slider>(p, "strobe");
        strobe.Value = 0.5;
        Fire(F<DispatcherTimer>(p, "strobeDebounce"));
        strobe.Value = 0;                                 // the Shutter channel reads Closed 0-7, Open 8-15, Strobe 16-255
        Fire(F<DispatcherTimer>(p, "strobeDebounce"));
        Assert.Equal(11, Render(s, s.Show.Steps[0].Final)[15]);
        p.Refresh();                                      // the scene read back into the panel: the knob stays at 0
        Assert.Equal(0, strobe.Value);
        w.AutomationSave();
        w.Close();
    }

    /// <summary>A plan point (metres) in window coordinates, as the plan drew it last.</summary>
    private static Point OnPlan(MainWindow w, PlanView plan, double x, double y)
    {
        var scale = HeadlessApp.Until(() => F<double>(plan, "planScale") is > 0 and var k ? (object)k : null);
        return plan.TranslatePoint(new Point(F<double>(plan, "ox") + x * (double)scale, F<double>(plan, "oy") + y * (double)scale), w)!.Value;
    }

    [AvaloniaFact]
    public void PlanViewSelectsMovesAimsAndCoversAZone()
    {
        var (w, s, p) = Open(1);
        var plan = F<PlanView>(w, "plan");
        var lyre = s.Patch.Venue.Fixtures.First(f => f.Id == "lyre-1");
        // a click on the fixture selects it, on the plan and in the scene panel
        var at = OnPlan(w, plan, lyre.Position![0], lyre.Position[1]);
        w.MouseDown(at, MouseButton.Left); w.MouseUp(at, MouseButton.Left);
        Assert.Equal(["lyre-1"], plan.Selection);
        Assert.Equal(["lyre-1"], p.Selected());
        // Move tool: dragging the fixture moves it in the venue, on a 5 cm grid
        p.SetTool(PlanView.Tool.Move);
        var to = OnPlan(w, plan, 3.0, 2.5);
        w.MouseDown(at, MouseButton.Left); w.MouseMove(to, RawInputModifiers.LeftMouseButton); w.MouseUp(to, MouseButton.Left);
        Assert.Equal([3.0, 2.5], lyre.Position[..2]);
        Assert.True(s.VenueDirty);
        // Aim: the lyre's pan/tilt written into the scene, following the point clicked
        var scene = s.Show.Steps[1].Final;
        GroupState? Lyre() => scene.Groups.FirstOrDefault(g => g.Group == "lyre-1");
        Assert.StartsWith("ok 2D", w.AutomationPlanGesture(["plan", "aim", "0.9", "0.9"]));
        var aimed = (Lyre()!.Pan, Lyre()!.Tilt);
        Assert.NotNull(aimed.Pan);
        Assert.NotNull(aimed.Tilt);
        Assert.StartsWith("ok 2D", w.AutomationPlanGesture(["plan", "aim", "0.1", "0.1"]));
        Assert.NotEqual(aimed, (Lyre()!.Pan, Lyre()!.Tilt));
        // Zone: the lyre is aimed at the zone drawn
        var before = (Lyre()!.Pan, Lyre()!.Tilt);
        Assert.StartsWith("ok 2D", w.AutomationPlanGesture(["plan", "zone", "0.6", "0.6", "0.9", "0.9"]));
        Assert.NotEqual(before, (Lyre()!.Pan, Lyre()!.Tilt));
        w.AutomationSave();
        w.Close();
    }

    [AvaloniaFact]
    public void APlainParOnItsStrobeFlashesInTheSimulation()
    {
        using var rig = new TestRig();
        // the rig's par gets a shutter channel, which the scene sets to a strobe rate
        File.WriteAllText(Path.Combine(rig.Dir, "fixtures", "Test", "Test-Par.qxf"), TestRig.ParQxf
            .Replace("<Mode Name=\"4ch\">", "<Channel Name=\"Shutter\"><Capability Min=\"0\" Max=\"255\" Preset=\"StrobeSlowToFast\">Strobe</Capability></Channel><Mode Name=\"4ch\">")
            .Replace("<Channel Number=\"3\">Blue</Channel>", "<Channel Number=\"3\">Blue</Channel><Channel Number=\"4\">Shutter</Channel>"));
        var show = Path.Combine(rig.Dir, "strobe.show.json");
        JsonStore.Save(show, new Show { Name = "Strobe", Venue = "Test", Steps = [new ShowStep { Name = "Un", Final = new SceneState { Groups =
            [new GroupState { Group = "par-1", Dimmer = 1, Rgb = [255, 0, 0], Channels = new() { ["Shutter"] = 128 } }] } }] });
        var (w, s, _) = Open(0, show);
        var plan = F<PlanView>(w, "plan");
        plan.Readout.Build(s, s.CopyFrame(null!));
        Assert.True(plan.Readout.HasStrobe);      // the plan keeps repainting the flashes
        w.Close();
    }

    [AvaloniaFact]
    public void View3DOpensDrawsBeamsAndFollowsTheSelection()
    {
        var (w, s, _) = Open(1);
        var plan = F<PlanView>(w, "plan");
        var view = F<StageView3D>(w, "view3d");
        Assert.True(w.AutomationView("3d"));
        Assert.True(view.IsVisible);
        Assert.False(plan.IsVisible);
        Frames();
        // drawn with the lit fixtures' beams
        HeadlessApp.Until(() => { Tick(w); AvaloniaHeadlessPlatform.ForceRenderTimerTick(); var t = view.Stats.Take(); return t.Frames > 0 && t.Beams > 0 ? "" : null; });
        // a selection made elsewhere redraws the 3D view with it
        view.Stats.Take();
        Assert.Equal("ok 1", w.AutomationPick("lyre-2"));
        Assert.Same(plan, view.Plan);
        Frames();
        Assert.True(view.Stats.Take().Frames > 0);
        // a gesture goes to the 3D view while it shows
        Assert.StartsWith("ok 3D", w.AutomationPlanGesture(["plan", "aim", "0.5", "0.8"]));
        Assert.Contains(s.Show.Steps[1].Final.Groups, g => g.Group == "lyre-2" && g.Pan != null);
        Assert.True(w.AutomationView("2d"));
        Assert.True(plan.IsVisible);
        w.AutomationSave();
        w.Close();
        static void Frames() { Dispatcher.UIThread.RunJobs(); AvaloniaHeadlessPlatform.ForceRenderTimerTick(); Dispatcher.UIThread.RunJobs(); }
    }

    [AvaloniaFact]
    public void PalettesWindowCreatesRenamesAndAppliesAPalette()
    {
        var (w, s, p) = Open(1);
        Click(p, Loc.T("Tout"));
        Click(p, Loc.T("Palettes…"));
        var pal = HeadlessApp.Until(() => w.OwnedWindows.OfType<PalettesWindow>().FirstOrDefault());
        // the selection's colour in scene 2 (index 1) becomes a palette
        var rgb = s.Show.Steps[1].Final.Groups.First(g => g.Group == "PAR").Rgb!;
        Assert.StartsWith(Loc.T("Palette « {0} » enregistrée.", "Essai").Split('.')[0], pal.SaveAs("color", "Essai").Result);
        Assert.Equal(rgb, s.Patch.Palettes.Find("color", "Essai")!.Rgb);
        // rename it through its button's menu and the name prompt
        Button Btn(string name) => pal.GetLogicalDescendants().OfType<Button>().First(b => b.Content is StackPanel sp && sp.Children.OfType<TextBlock>().Any(t => t.Text == name));
        ((MenuItem)Btn("Essai").ContextMenu!.Items[1]!).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var prompt = HeadlessApp.Until(() => pal.OwnedWindows.FirstOrDefault());
        prompt.GetLogicalDescendants().OfType<TextBox>().First().Text = "Rouge maison";
        Click(prompt, Loc.T("OK"));
        HeadlessApp.Until(() => s.Patch.Palettes.Find("color", "Rouge maison"));
        Assert.Null(s.Patch.Palettes.Find("color", "Essai"));
        // while an effect is edited, the palette goes into the effect and the scene stays as it is
        Assert.Null(s.CreateEffect("Lueur", 1, ["*"]));
        s.EditEffect("Lueur", 1);
        Btn("Rouge maison").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("Rouge maison", s.EditingEffect!.Scene.Groups.First(g => g.Group == "PAR").ColorPalette);
        Assert.Null(s.Show.Steps[1].Final.Groups.First(g => g.Group == "PAR").ColorPalette);
        s.EndEffectEdit(1);
        // applied to the selection of scene 4 (index 3): the scene takes its colour and follows it
        Assert.True(w.AutomationScene(3));
        HeadlessApp.Until(() => { Tick(w); return F<int>(w, "shownStep") == 3 ? "" : null; });
        Click(p, Loc.T("Tout"));
        Btn("Rouge maison").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var par = s.Show.Steps[3].Final.Groups.First(g => g.Group == "PAR");
        Assert.Equal(rgb, par.Rgb);
        Assert.Equal("Rouge maison", par.ColorPalette);
        Assert.Equal(rgb.Select(v => (byte)v), Render(s, s.Show.Steps[3].Final)[..3]);
        pal.Close();
        w.AutomationSave();
        w.Close();
    }

    [AvaloniaFact]
    public void ScenePanelCreatesUpdatesAndDeletesAGroup()
    {
        var (w, s, p) = Open(1);
        var venue = s.Patch.Venue;
        w.AutomationPick("par-1,par-2");
        F<TextBox>(p, "groupName").Text = "Face";
        Click(p, Loc.T("Créer le groupe"));
        Assert.Equal(["par-1", "par-2"], venue.Groups.First(g => g.Name == "Face").Fixtures.Order());
        var pick = F<ComboBox>(p, "groupPick");
        Assert.Contains("Face", (IEnumerable<string>)pick.ItemsSource!);
        Assert.Contains("Face", (IEnumerable<string>)F<ListBox>(F<LibraryPanel>(w, "library"), "groups").ItemsSource!);   // the timeline's group list too
        // the group picked in the list takes the plan's new selection
        pick.SelectedItem = "Face";
        w.AutomationPick("par-3");
        Click(p, Loc.T("Mettre à jour le groupe choisi"));
        Assert.Equal(["par-3"], venue.Groups.First(g => g.Name == "Face").Fixtures);
        // a group a scene uses stays; an unused one goes
        pick.SelectedItem = "PAR";
        Click(p, Loc.T("Supprimer le groupe choisi"));
        Assert.Contains(venue.Groups, g => g.Name == "PAR");
        pick.SelectedItem = "Face";
        Click(p, Loc.T("Supprimer le groupe choisi"));
        Assert.DoesNotContain(venue.Groups, g => g.Name == "Face");
        Assert.DoesNotContain("Face", (IEnumerable<string>)pick.ItemsSource!);
        w.AutomationSave();
        w.Close();
    }

    [AvaloniaFact]
    public void WorkspaceModesShowHideAndDetachPanels()
    {
        var (w, _, _) = Open(1);
        var simple = MacUiMode.Simple;
        string Mode() => w.AutomationScreenMode(["screenmode"]);
        Assert.Equal("ok essential", w.AutomationScreenMode(["screenmode", "essential"]));
        Assert.True(MacUiMode.Simple);
        Assert.Equal("ok light", w.AutomationScreenMode(["screenmode", "light"]));
        Assert.False(MacUiMode.Simple);
        Assert.Equal("ok light ws=light", Mode());
        Assert.Equal("ok write", w.AutomationScreenMode(["screenmode", "write"]));
        Assert.Equal("ok write ws=write", Mode());
        // Perso 1: hide a panel, show it again, detach it into its own window and dock it back
        w.AutomationScreenMode(["screenmode", "custom1"]);
        Assert.StartsWith("ok custom1", w.AutomationCustomMode(["custommode", "status"]));
        Assert.Equal("ok", w.AutomationCustomMode(["custommode", "show", "right", "off"]));
        Assert.Contains("right=lib-", w.AutomationCustomMode(["custommode", "status"]));
        Assert.Equal("ok", w.AutomationCustomMode(["custommode", "show", "right", "on"]));
        Assert.Contains("right=lib ", w.AutomationCustomMode(["custommode", "status"]));
        Assert.Equal("ok", w.AutomationCustomMode(["custommode", "float", "log"]));
        Assert.Contains("bottom=log^", w.AutomationCustomMode(["custommode", "status"]));
        Assert.Equal("ok", w.AutomationCustomMode(["custommode", "dock", "log"]));
        Assert.DoesNotContain("log^", w.AutomationCustomMode(["custommode", "status"]));
        // All: the usual layout, where the Windows menu detaches a panel (a side tab, a part of the band) and docks it back
        Assert.Equal("ok all", w.AutomationScreenMode(["screenmode", "all"]));
        foreach (var name in new[] { Loc.T("Bibliothèque"), Loc.T("Réglages des projecteurs") })
        {
            Assert.True(w.InvokeMenu(name));
            var floated = HeadlessApp.Until(() => w.OwnedWindows.FirstOrDefault(x => x.Title == "DorviVex — " + name));
            var body = Assert.IsAssignableFrom<Control>(floated.Content);
            Assert.True(w.InvokeMenu(name));
            HeadlessApp.Until(() => w.OwnedWindows.Contains(floated) ? null : "");
            Assert.Same(w, AppWindows.Of(body));
        }
        // simple mode from the Help menu, and back
        Assert.True(w.InvokeMenu(Loc.T("Mode simple")));
        Assert.True(MacUiMode.Simple);
        Assert.True(w.InvokeMenu(Loc.T("Mode simple")));
        Assert.False(MacUiMode.Simple);
        MacUiMode.Set(simple);   // as the other tests found it
        w.Close();
    }
}
