using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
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

    private static (MainWindow W, ShowSession S, ScenePanel P) Open(int scene)
    {
        var w = HeadlessApp.OpenMain();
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
}
