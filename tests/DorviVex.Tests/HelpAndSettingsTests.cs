/*
 * UI tests run on Avalonia's headless platform, plus plain tests of localisation, starter
 * templates and wizard file handling. The UI tests open real windows, wait with HeadlessApp.Until,
 * whose condition returns the object once ready and null to keep polling, then drive them with
 * pointer events, key presses, raised Click events or menu invocation. Loc.Current and
 * AccueilSettings.Current are process-wide: tests set the settings they depend on first, and the
 * language tests restore the previous language in finally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using DorviVex.Mac;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace DorviVex.Tests;

/// <summary>Help, language, licence and the first-show templates, as the program runs them.</summary>
public class HelpAndSettingsTests
{
    /// <summary>
    /// Data folder found by DataLocator. The `!` means the tests assume it is found; every Loc.Load
    /// and Starter.Patch call uses it.
    /// </summary>
    private static string Data => DataLocator.FindDataDir()!;

    [AvaloniaFact]
    public void HelpShowsAPageAndFollowsItsLink()
    {
        var w = new HelpWindow { Width = 1000, Height = 700 };
        w.Show();
        w.Navigate("premiers-pas");
        // Exact match on a TextBlock's Text; it is used both for the page title and for the link's
        // target page.
        bool Titled(string t) => w.GetVisualDescendants().OfType<TextBlock>().Any(b => b.Text == t);
        HeadlessApp.Until(() => Titled("Premiers pas") ? w : null);
        // The link is the visible, decorated TextBlock holding a Run with the target title.
        // Waiting for IsEffectivelyVisible keeps the click off a hidden copy.
        var link = HeadlessApp.Until(() => w.GetVisualDescendants().OfType<TextBlock>()
            .FirstOrDefault(b => b.TextDecorations != null && b.Inlines?.OfType<Run>().Any(r => r.Text == "Créer mon premier show") == true && b.IsEffectivelyVisible));
        // Maps a point just inside the link's top-left corner to window coordinates, so the press
        // and release pair is a real pointer click on it rather than a raised event.
        var at = link.TranslatePoint(new Point(3, 3), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        HeadlessApp.Until(() => Titled("Créer mon premier show") ? w : null);
        w.Close();
    }

    [AvaloniaFact]
    public void WelcomeOpensAtStartUnlessSkipped()
    {
        // Set before the window is built, so the welcome is due at start-up.
        AccueilSettings.Current.WelcomeAtStartup = true;
        var w = new MainWindow(["--no-recovery", "--mute", "--no-devices"]);
        w.Show();
        var welcome = HeadlessApp.Until(() => w.OwnedWindows.OfType<WelcomeWindow>().FirstOrDefault());
        welcome.Close();
        var settled = DateTime.UtcNow.AddSeconds(1);                 // the welcome's follow-up (first steps) runs on close
        HeadlessApp.Until(() => DateTime.UtcNow > settled ? w : null);
        w.Close();
        // The window HeadlessApp.OpenMain opens must own no WelcomeWindow.
        var skipped = HeadlessApp.OpenMain();
        HeadlessApp.SceneList(skipped);
        Assert.Empty(skipped.OwnedWindows.OfType<WelcomeWindow>());
        skipped.Close();
    }

    [Fact]
    public void EnglishCatalogueTranslatesAndAMissingOneFallsBackToFrench()
    {
        // Keeps the current language so finally can reload it; other tests expect the usual
        // catalogue.
        var before = Loc.Current;
        try
        {
            Loc.Load(Data, "en");
            Assert.Equal("File", Loc.T("Fichier"));
            // The placeholder comes back untouched, so String.Format still works on the fallback.
            Assert.Equal("Salut {0}", Loc.T("Salut {0}"));   // a text the catalogue lacks stays French
            Loc.Load(Data, "pt");                             // no catalogue for it
            Assert.Equal("Fichier", Loc.T("Fichier"));
        }
        finally { Loc.Load(Data, before); }
    }

    [AvaloniaFact]
    public void OnLinuxMacWordingReadsInTheShownLanguage()
    {
        var before = Loc.Current;
        try
        {
            Loc.Load(Data, "it");
            // A plain TextBlock, with no Loc.T call, reads back rewritten Mac wording in the
            // loaded language: "computer" in Italian, "ordenador" in Spanish.
            Assert.Equal("Copia del computer", new TextBlock { Text = "Copia del Mac" }.Text);
            Loc.Load(Data, "es");
            Assert.Equal("Copia del ordenador", new TextBlock { Text = "Copia del Mac" }.Text);
        }
        finally { Loc.Load(Data, before); }
    }

    /// <summary>
    /// For each template: build its venue, patch it against the data fixtures, make a theatre show
    /// from the default cues, compile it and render one tick of step 1.
    /// </summary>
    [Fact]
    public void EachStarterTemplateGivesAPlayableShow()
    {
        foreach (var t in Starter.Templates)
        {
            var patch = Starter.Patch(Starter.BuildTemplate(t.Key, true), Data);
            Assert.All(patch.Venue.Fixtures, f => Assert.NotNull(patch.ModeOf(f)));   // every definition found in data/fixtures
            var r = Starter.BuildTheatre(patch, Starter.DefaultCues(), "Essai", true);
            var steps = ShowCompiler.Compile(patch, r.Show);
            // Compiling yields one step per default cue.
            Assert.Equal(Starter.DefaultCues().Count, steps.Count);
            using var engine = new Engine(new CaptureOutput(), steps, patch.UniverseCount);
            engine.JumpTo(1);                                  // "Ouverture": a lit scene
            engine.RenderTick(0);
            // RenderFrame is one byte array per universe. Any nonzero byte means at least one
            // channel is lit.
            Assert.Contains(engine.RenderFrame.SelectMany(u => u), b => b > 0);
        }
    }

    /// <summary>
    /// Waits for an enabled button whose Content is exactly this string, then raises Click on it
    /// directly, without a pointer.
    /// </summary>
    private static void Click(Window w, string text) =>
        HeadlessApp.Until(() => w.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == text && b.IsEnabled))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static bool Shows(Window w, string text) => w.GetVisualDescendants().OfType<TextBlock>().Any(b => b.Text == text);

    /// <summary>The page the help window shows is the one its contents list marks.</summary>
    private static bool OnPage(HelpWindow h, string id) => h.GetVisualDescendants().OfType<ListBox>().Any(l => l.SelectedItem is ListBoxItem { Tag: string t } && t == id);

    [AvaloniaFact]
    public void FirstShowWizardTurnsASongIntoAShowThatPlaysAndTakesGo()
    {
        var song = Path.Combine(Directory.CreateTempSubdirectory("dorvivex-song-").FullName, "Ma chanson.wav");
        WaveFileWriter.CreateWaveFile16(song, new SignalGenerator(44100, 1) { Type = SignalGeneratorType.Square, Frequency = 2, Gain = 0.5 }
            .Take(TimeSpan.FromSeconds(6)));                  // a beat every quarter second
        var w = HeadlessApp.OpenMain();
        HeadlessApp.SceneList(w);
        Assert.True(w.InvokeMenu(Loc.T("Bienvenue et premiers pas…")));
        var welcome = HeadlessApp.Until(() => w.OwnedWindows.OfType<WelcomeWindow>().FirstOrDefault());
        // The welcome button's content is a TextBlock, so the text is found first and its Button
        // ancestor clicked.
        welcome.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == Loc.T("Créer mon premier show"))
            .FindAncestorOfType<Button>()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var wiz = HeadlessApp.Until(() => w.OwnedWindows.OfType<FirstShowWizard>().FirstOrDefault());
        Click(wiz, Loc.T("Suivant →"));                        // a musical show
        Click(wiz, Loc.T("Suivant →"));                        // the small-room template
        var data = new DataObject();
        // The drop carries a storage file resolved from the song's path; .Result blocks until it
        // is found.
        data.Set(DataFormats.Files, new[] { wiz.StorageProvider.TryGetFileFromPathAsync(song).Result! });
        // DragEnter then Drop, in that order, at one point on the wizard window.
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.Drop })    // dropped on the window
            wiz.DragDrop(new Point(100, 100), step, data, DragDropEffects.Copy);
        // The wizard lists the dropped song as cue 1.
        HeadlessApp.Until(() => Shows(wiz, "1.  ♫  Ma chanson.wav") ? wiz : null);
        Click(wiz, Loc.T("Suivant →"));
        Click(wiz, Loc.T("Créer le show ✨"));                  // energetic mood; the song is analysed by ffmpeg
        Click(wiz, Loc.T("Voir et écouter le show ▶"));
        // Waits until the main window has opened the new show and its automation position starts
        // "ok 0 " and ends "playing".
        HeadlessApp.Until(() => w.Title!.Contains("Ma chanson.show.json") && w.AutomationPosition() is var p && p.StartsWith("ok 0 ") && p.EndsWith("playing") ? w : null);
        // The song is copied to medias/<song name>/ beside the created show.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(wiz.CreatedShow)!, "medias", "Ma chanson", "Ma chanson.wav")));
        HeadlessApp.Until(() => w.GetVisualDescendants().OfType<Button>()   // the song plays; GO is greyed until its end
            .FirstOrDefault(b => b.Content as string == Loc.T("GO (Espace)") && !b.IsEnabled));
        Click(w, Loc.T("GO (Espace)"));
        HeadlessApp.Until(() => w.AutomationStep() == 1 ? w : null);   // the bows
        w.Close();
    }

    /// <summary>
    /// Two cue sounds both named x.wav, in folders A and B, each file holding its folder's name.
    /// </summary>
    [Fact]
    public void FirstShowWizardKeepsTwoCueSoundsOfOneNameApart()
    {
        var dir = Directory.CreateTempSubdirectory("dorvivex-wizard-").FullName;
        string Sound(string folder)
        {
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, folder)).FullName, "x.wav");
            File.WriteAllText(path, folder);
            return path;
        }
        var plan = new FirstShowWizard.Plan { Theatre = true, Cues = [new Starter.Cue { Sound = Sound("A") }, new Starter.Cue { Sound = Sound("B") }] };
        var (show, _) = FirstShowWizard.Generate(dir, null, true, "club", plan);
        // The media folder is medias/ plus the show file's name without its ".show.json" suffix:
        // "x.show.json" gives "x".
        var media = Path.Combine(dir, "medias", Path.GetFileName(show)[..^".show.json".Length]);
        // After Generate each cue's Sound names a file in that folder. Reading "A" then "B" shows
        // neither copy overwrote the other and cue order is kept.
        Assert.Equal(["A", "B"], plan.Cues.Select(c => File.ReadAllText(Path.Combine(media, c.Sound!))));
    }

    [AvaloniaFact]
    public void FirstStepsListOpensFromItsMenuAndTicksAStepDoneInTheProgram()
    {
        // Clears the shared set so the count starts at 0 of 6.
        AccueilSettings.Current.FirstStepsDone.Clear();
        var w = HeadlessApp.OpenMain();
        HeadlessApp.SceneList(w);
        Assert.True(w.InvokeMenu(Loc.T("Liste des premiers pas…")));
        var steps = HeadlessApp.Until(() => w.OwnedWindows.OfType<FirstStepsWindow>().FirstOrDefault());
        Assert.True(Shows(steps, Loc.T("{0} sur {1}", 0, 6)));
        var settled = DateTime.UtcNow.AddSeconds(1);           // the list takes the show's state first
        HeadlessApp.Until(() => DateTime.UtcNow > settled ? w : null);
        Click(w, "+");                                          // a scene added
        var done = AccueilSettings.Current.FirstStepsDone;
        // done is the live settings set: the wait ends once "scene" is in it and the label shows
        // its current count out of 6.
        HeadlessApp.Until(() => done.Contains("scene") && Shows(steps, Loc.T("{0} sur {1}", done.Count, 6)) ? steps : null);
        Click(steps, Loc.T("Comment ?"));                      // the bubble beside the 3D button
        Click(steps, Loc.T("Fermer"));
        Assert.Equal("ok", w.AutomationSave());                // the scene kept, so the window closes without asking
        w.Close();
    }

    [AvaloniaFact]
    public void AboutNamesTheVersionTheLicenceAndTheComponents()
    {
        var w = HeadlessApp.OpenMain();
        Assert.True(w.InvokeMenu(Loc.T("À propos de DorviVex…")));
        var about = HeadlessApp.Until(() => w.OwnedWindows.OfType<AboutWindow>().FirstOrDefault());
        // The version line must show the same AppInfo.Version through the same format text.
        HeadlessApp.Until(() => Shows(about, Loc.T("Version {0}", DorviVex.App.AppInfo.Version)) ? about : null);
        Assert.True(Shows(about, Loc.T("Licence : {0}", Licensing.EditionName(Licensing.Current.Level))));
        Assert.True(Shows(about, "LibVLCSharp"));
        Click(about, Loc.T("Fermer"));
        // Closing About leaves the main window with no owned windows.
        HeadlessApp.Until(() => w.OwnedWindows.Count == 0 ? w : null);
        w.Close();
    }

    [AvaloniaFact]
    public void F1AndTheQuestionButtonOpenTheWindowsOwnPage()
    {
        HelpWindow? help = null;
        // Registered before anything opens, so the help window is caught however it is opened. The
        // class handler stays registered for the process.
        Window.WindowOpenedEvent.AddClassHandler<HelpWindow>((h, _) => help = h);
        var w = HeadlessApp.OpenMain();
        var about = new AboutWindow();
        about.Show(w);
        // F1 on the About window opens its page, installation-et-mises-a-jour.
        about.KeyPress(Key.F1, RawInputModifiers.None, PhysicalKey.F1, null);
        HeadlessApp.Until(() => help != null && OnPage(help, "installation-et-mises-a-jour") ? help : null);
        var steps = new FirstStepsWindow([], _ => true);
        steps.Show(w);
        // The "?" button of the first-steps window moves help to premiers-pas.
        HeadlessApp.Until(() => steps.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == "?"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        HeadlessApp.Until(() => OnPage(help!, "premiers-pas") ? help : null);
        // A window no table names: its title, else its owner's page, else the welcome page.
        var titled = new Window { Title = "Propriétés du robot" };
        var plain = new Window();
        titled.Show(about);
        plain.Show(about);
        // A title is enough to pick a page: "Propriétés du robot" gives robots.
        Assert.Equal("robots", MacHelp.TopicFor(titled));
        // An untitled window owned by About falls back to About's page.
        Assert.Equal("installation-et-mises-a-jour", MacHelp.TopicFor(plain));
        plain.Close();
        // A fresh window with no owner, since the previous one was closed.
        plain = new Window();
        plain.Show();
        Assert.Equal("bienvenue", MacHelp.TopicFor(plain));
        MacHelp.Open("page-absente");                            // a page the manual lacks
        // A missing page shows the "Page introuvable" text naming it.
        HeadlessApp.Until(() => Shows(help!, Loc.T("Page introuvable : {0}", "page-absente")) ? help : null);
        // Closes every window opened here, the main window last.
        foreach (var x in new Window[] { plain, titled, steps, about, help!, w }) x.Close();
    }
}
