using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using DorviVex.Mac;

namespace DorviVex.Tests;

/// <summary>Help, language, licence and the first-show templates, as the program runs them.</summary>
public class HelpAndSettingsTests
{
    private static string Data => DataLocator.FindDataDir()!;

    [AvaloniaFact]
    public void HelpShowsAPageAndFollowsItsLink()
    {
        var w = new HelpWindow { Width = 1000, Height = 700 };
        w.Show();
        w.Navigate("premiers-pas");
        bool Titled(string t) => w.GetVisualDescendants().OfType<TextBlock>().Any(b => b.Text == t);
        HeadlessApp.Until(() => Titled("Premiers pas") ? w : null);
        var link = HeadlessApp.Until(() => w.GetVisualDescendants().OfType<TextBlock>()
            .FirstOrDefault(b => b.TextDecorations != null && b.Inlines?.OfType<Run>().Any(r => r.Text == "Créer mon premier show") == true && b.IsEffectivelyVisible));
        var at = link.TranslatePoint(new Point(3, 3), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        HeadlessApp.Until(() => Titled("Créer mon premier show") ? w : null);
        w.Close();
    }

    [AvaloniaFact]
    public void WelcomeOpensAtStartUnlessSkipped()
    {
        AccueilSettings.Current.WelcomeAtStartup = true;
        var w = new MainWindow(["--no-recovery", "--mute", "--no-devices"]);
        w.Show();
        var welcome = HeadlessApp.Until(() => w.OwnedWindows.OfType<WelcomeWindow>().FirstOrDefault());
        welcome.Close();
        var settled = DateTime.UtcNow.AddSeconds(1);                 // the welcome's follow-up (first steps) runs on close
        HeadlessApp.Until(() => DateTime.UtcNow > settled ? w : null);
        w.Close();
        var skipped = HeadlessApp.OpenMain();
        HeadlessApp.SceneList(skipped);
        Assert.Empty(skipped.OwnedWindows.OfType<WelcomeWindow>());
        skipped.Close();
    }

    [Fact]
    public void EnglishCatalogueTranslatesAndAMissingOneFallsBackToFrench()
    {
        var before = Loc.Current;
        try
        {
            Loc.Load(Data, "en");
            Assert.Equal("File", Loc.T("Fichier"));
            Assert.Equal("Salut {0}", Loc.T("Salut {0}"));   // a text the catalogue lacks stays French
            Loc.Load(Data, "zh");                             // no zh.json shipped
            Assert.Equal("Fichier", Loc.T("Fichier"));
        }
        finally { Loc.Load(Data, before); }
    }

    [Fact]
    public void EveryFeatureStaysOpenWithoutALicence()
    {
        var state = Licensing.Evaluate(null, DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow);
        Assert.True(Licensing.AllFree);
        Assert.True(state.DmxOutput);
        Assert.True(state.PlayerExport);
        Assert.True(state.StageDevices);
        Assert.False(state.Paid);
    }

    [Fact]
    public void EachStarterTemplateGivesAPlayableShow()
    {
        foreach (var t in Starter.Templates)
        {
            var patch = Starter.Patch(Starter.BuildTemplate(t.Key, true), Data);
            Assert.All(patch.Venue.Fixtures, f => Assert.NotNull(patch.ModeOf(f)));   // every definition found in data/fixtures
            var r = Starter.BuildTheatre(patch, Starter.DefaultCues(), "Essai", true);
            var steps = ShowCompiler.Compile(patch, r.Show);
            Assert.Equal(Starter.DefaultCues().Count, steps.Count);
            using var engine = new Engine(new CaptureOutput(), steps, patch.UniverseCount);
            engine.JumpTo(1);                                  // "Ouverture": a lit scene
            engine.RenderTick(0);
            Assert.Contains(engine.RenderFrame.SelectMany(u => u), b => b > 0);
        }
    }
}
