/*
 * Drives the main window headlessly on copies of the demo show. It covers opening from the command
 * line, editing the scene list through toolbar buttons and keys, creating a show, the save
 * question on close and resuming from a recovery marker. Two tests without a window cover
 * UndoHistory and the ppshow import. Helpers find buttons by tooltip or caption passed through
 * Loc.T, take a dialog to be the window's last owned window, and read scene names back from the
 * file, so each edit is checked on disk.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Mac;

namespace DorviVex.Tests;

/// <summary>Shows and scenes: open, new, save, scene list, ask-to-save, recovery; the undo, archive and ppshow rules.</summary>
public class ShowsTests
{
    /// <summary>A fresh folder holding a copy of the delivered demo show and its venue.</summary>
    private static string DemoCopy()
    {
        var data = DataLocator.FindDataDir()!;
        // Each test gets its own folder, so saves never write to the delivered data.
        var dir = Directory.CreateTempSubdirectory("dorvivex-shows-").FullName;
        File.Copy(Path.Combine(data, "demo.venue.json"), Path.Combine(dir, "demo.venue.json"));
        // The show is renamed a.show.json, the name the title waits look for, and the venue keeps
        // its file name beside it.
        File.Copy(Path.Combine(data, "demo-fr.show.json"), Path.Combine(dir, "a.show.json"));
        return Path.Combine(dir, "a.show.json");
    }

    /// <summary>
    /// Waits until the window owns another window and returns the newest one.
    /// </summary>
    private static Window Dialog(Window owner) => HeadlessApp.Until(() => owner.OwnedWindows.LastOrDefault());

    /// <summary>
    /// Waits for the button to exist, then raises its Click event directly, with no pointer input.
    /// </summary>
    private static void Click(Control root, Func<Button, bool> which) =>
        HeadlessApp.Until(() => root.GetLogicalDescendants().OfType<Button>().FirstOrDefault(which))!
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void Click(Control root, string text) => Click(root, b => b.Content as string == text);

    /// <summary>
    /// Unlike Click, this looks once, and First throws if no button has that localized tooltip.
    /// </summary>
    private static Button Tool(Window w, string tip) =>
        w.GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == Loc.T(tip));

    private static List<string> Names(string path) => JsonStore.Load<Show>(path).Steps.Select(s => s.Name).ToList();

    [AvaloniaFact]
    public void PathAfterASwitchValueOpensAndJoinsTheRecentShows()
    {
        var path = DemoCopy();
        // The show path follows the value of --scene, so the path must not be taken for the
        // switch's value.
        var w = HeadlessApp.OpenMain("--scene", "1", path);
        // HeadlessApp.Until keeps waiting while the function returns null; the title carries the
        // file name once the show is loaded.
        HeadlessApp.Until(() => w.Title?.Contains("a.show.json") == true ? w.Title : null);
        // The recent list stores the full path and puts the newest show first.
        Assert.Equal(Path.GetFullPath(path), MacSettings.Load().RecentShows[0]);
        w.Close();
    }

    [AvaloniaFact]
    public void SceneListButtonsEditTheShowAndSaveWritesIt()
    {
        var path = DemoCopy();
        var before = Names(path);
        var w = HeadlessApp.OpenMain(path);
        var list = HeadlessApp.SceneList(w);
        HeadlessApp.Until(() => w.Title?.Contains("a.show.json") == true ? w.Title : null);
        list.SelectedIndex = 0;
        Tool(w, "Dupliquer").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));        // copy after the first
        Tool(w, "Descendre la scène").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); // copy moves to third
        Tool(w, "Nouvelle scène après la scène sélectionnée").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The " *" in the title marks unsaved changes.
        Assert.Contains(" *", w.Title);
        list.SelectedIndex = 1;
        Tool(w, "Supprimer la scène sélectionnée").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Deleting asks for confirmation, answered "Oui" here.
        Click(Dialog(w), Loc.T("Oui"));
        HeadlessApp.Until(() => ((IEnumerable<string>)list.ItemsSource!).Count() == before.Count + 1 ? "" : null);
        list.SelectedIndex = 2;
        var rename = w.GetLogicalDescendants().OfType<TextBox>().First(t => t.Watermark == Loc.T("Nom de la scène"));
        rename.Text = "  Entracte ";
        // The name is applied on losing focus, with surrounding spaces trimmed to "Entracte".
        rename.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        Assert.Equal("ok", w.AutomationSave());
        Assert.DoesNotContain(" *", w.Title);

        var after = Names(path);
        // With scenes A, B, C…: duplicate gives A, A #2, B, C; moving down gives A, B, A #2, C; a
        // new scene after the copy gives A, B, A #2, new, C; deleting B and renaming the new scene
        // gives A, A #2, Entracte, C.
        Assert.Equal([before[0], before[0] + " #2", "Entracte", .. before.Skip(2)], after);
        w.Close();
    }

    [AvaloniaFact]
    public async Task CtrlZTakesBackEachSceneEditAndCtrlYBringsItAgain()
    {
        var path = DemoCopy();
        var before = Names(path);
        var w = HeadlessApp.OpenMain(path);
        var list = HeadlessApp.SceneList(w);
        HeadlessApp.Until(() => w.Title?.Contains("a.show.json") == true ? w.Title : null);
        List<string> Rows() => ((IEnumerable<string>)list.ItemsSource!).ToList();
        // Sends a press and a release of the physical key with the given modifiers to the window.
        void Keys(Key key, PhysicalKey at, RawInputModifiers mods) { w.KeyPress(key, mods, at, null); w.KeyRelease(key, mods, at, null); }
        list.SelectedIndex = 0;
        Tool(w, "Supprimer la scène sélectionnée").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Click(Dialog(w), Loc.T("Oui"));
        HeadlessApp.Until(() => Rows().Count == before.Count - 1 ? "" : null);
        await Task.Delay(700);                                          // the edit settles into its own step
        Tool(w, "Nouvelle scène après la scène sélectionnée").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Keys(Key.Z, PhysicalKey.Z, RawInputModifiers.Control);          // takes back the new scene only
        Assert.Equal(before.Count - 1, Rows().Count);
        // Rows carry text before the scene name, hence EndsWith; row 0 is still the old second
        // scene.
        Assert.EndsWith(before[1], Rows()[0]);
        Keys(Key.Z, PhysicalKey.Z, RawInputModifiers.Control);          // then the deletion
        Assert.Equal(before.Count, Rows().Count);
        Assert.EndsWith(before[0], Rows()[0]);
        // Ctrl+Y redoes the deletion and Ctrl+Shift+Z redoes the new scene, so the count is back
        // to before.Count with the first scene gone.
        Keys(Key.Y, PhysicalKey.Y, RawInputModifiers.Control);
        Keys(Key.Z, PhysicalKey.Z, RawInputModifiers.Control | RawInputModifiers.Shift);
        Keys(Key.S, PhysicalKey.S, RawInputModifiers.Control | RawInputModifiers.Shift);   // « Enregistrer sous… »: not written in place
        // The file still holds the original scenes at this point.
        Assert.Equal(before, Names(path));
        Assert.Equal("ok", w.AutomationSave());
        var after = Names(path);
        Assert.Equal(before.Count, after.Count);
        Assert.Equal(before[1], after[0]);
        w.Close();
    }

    [AvaloniaFact]
    public void NewShowFromTheFileMenuIsWrittenBesideTheOpenOne()
    {
        var path = DemoCopy();
        var w = HeadlessApp.OpenMain(path);
        HeadlessApp.Until(() => w.Title?.Contains("a.show.json") == true ? w.Title : null);
        // InvokeMenu must find the "Nouveau show" entry.
        Assert.True(w.InvokeMenu("Nouveau show"));
        var prompt = Dialog(w);
        prompt.GetLogicalDescendants().OfType<TextBox>().First().Text = "Gala";
        Click(prompt, Loc.T("OK"));
        HeadlessApp.Until(() => w.Title?.Contains("Gala.show.json") == true ? w.Title : null);
        // The new show is written in the open show's folder, named from the typed text plus
        // .show.json.
        var made = JsonStore.Load<Show>(Path.Combine(Path.GetDirectoryName(path)!, "Gala.show.json"));
        Assert.Single(made.Steps);
        // It holds one scene and points at the same venue as the show it was made from.
        Assert.Equal(JsonStore.Load<Show>(path).Venue, made.Venue);
        w.Close();
    }

    [AvaloniaFact]
    public void ClosingAChangedShowAsksAndSaves()
    {
        var path = DemoCopy();
        var count = Names(path).Count;
        var w = HeadlessApp.OpenMain(path);
        HeadlessApp.SceneList(w);
        HeadlessApp.Until(() => w.Title?.Contains("a.show.json") == true ? w.Title : null);
        Tool(w, "Nouvelle scène après la scène sélectionnée").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        w.Close();
        Assert.True(w.IsVisible);                       // held open by the question
        // "Enregistrer" saves and then lets the window close; the file gains the added scene.
        Click(Dialog(w), Loc.T("Enregistrer"));
        HeadlessApp.Until(() => w.IsVisible ? null : "");
        Assert.Equal(count + 1, Names(path).Count);
    }

    [AvaloniaFact]
    public void AfterAnUncleanStopTheMarkedSceneIsOfferedAndResumed()
    {
        var path = DemoCopy();
        Directory.CreateDirectory(Path.GetDirectoryName(MacRecovery.FilePath)!);
        // The marker records the show, step 1 paused at 0.5 s, the time and a version.
        void Mark() => File.WriteAllText(MacRecovery.FilePath, System.Text.Json.JsonSerializer.Serialize(new
            { ShowPath = path, Step = 1, Sec = 0.5, Paused = true, Utc = DateTime.UtcNow, Version = "t", Showtime = false }));

        Mark();
        var skip = HeadlessApp.OpenMain(path);          // --no-recovery: no question, the marker stays
        HeadlessApp.SceneList(skip);
        // The UI jobs run for about a second, 50 rounds of 20 ms, giving a question time to appear
        // before checking that none did.
        for (int i = 0; i < 50; i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(20); }
        Assert.Empty(skip.OwnedWindows);
        Assert.True(File.Exists(MacRecovery.FilePath));
        skip.Close();

        // Written again because the first window's close can clear it.
        Mark();

        // Built directly rather than through OpenMain, so --no-recovery is absent and the question
        // is asked.
        var w = new MainWindow(["--no-welcome", "--mute", "--no-devices", path]);
        w.Show();
        Click(Dialog(w), Loc.T("Oui, reprendre"));
        // Resuming goes to step 1, the step stored in the marker.
        HeadlessApp.Until(() => w.AutomationStep() == 1 ? "" : null);
        w.Close();
        Assert.False(File.Exists(MacRecovery.FilePath));  // a clean stop clears the marker
    }

    [Fact]
    public void UndoKeepsTheNewestStepsUpToItsDepthAndANewEditDropsRedo()
    {
        static UndoHistory.State S(int i) => new("show" + i, "venue");
        var h = new UndoHistory(maxSteps: 3);
        // Six commits, S(0) to S(5), with a depth of 3: only S(2), S(3) and S(4) can still be
        // undone to.
        for (int i = 0; i <= 5; i++) h.Commit(S(i), "edit " + i);
        Assert.Equal(3, h.UndoCount);
        Assert.Equal(S(4), h.Undo());
        Assert.Equal(S(3), h.Undo());
        Assert.Equal(S(2), h.Undo());
        Assert.Null(h.Undo());                          // the oldest steps were dropped
        // After undoing down to S(2), redo gives S(3) back.
        Assert.Equal(S(3), h.Redo());
        // A commit with new content counts as a step and empties the redo side.
        Assert.True(h.Commit(S(9)));
        Assert.False(h.CanRedo);
        Assert.False(h.Commit(S(9)));                   // the same content is no step

        // With a limit of one character every state is over the bound, yet one undo step is kept.
        var small = new UndoHistory(maxChars: 1);
        small.Commit(S(0)); small.Commit(S(1)); small.Commit(S(2));
        Assert.Equal(1, small.UndoCount);               // over the size bound, one step still stays
    }

    [Fact]
    public void PpshowDmxIniBecomesScenesWithFadersNamesSoundsAndGotos()
    {
        using var rig = new TestRig();
        var pp = Directory.CreateDirectory(Path.Combine(rig.Dir, "pp")).FullName;
        Directory.CreateDirectory(Path.Combine(pp, "step1"));
        // Only the file's presence matters; it is copied into the sounds folder.
        File.WriteAllText(Path.Combine(pp, "step1", "intro.wav"), "RIFF");
        // Keys are "step$setting" in the [show] section, steps 0 to 4. The name is a verbatim
        // string, so its \r\n is literal text that the import turns into a line break.
        File.WriteAllText(Path.Combine(pp, "dmx.ini"), string.Join("\r\n",
            "[show]", @"0$name=Ouverture\r\nacte 1", "0$1=256", "0$fadet=2.5", "0$playatbegin=1", "0$soundnameatbegin=intro",
            "0$stepsound=1", "0$sound1=5000", "1$autofade=1", "1$fadet=1", "1$1=128", "2$autofade=1", "2$fadet=1", "2$1=257",
            "3$1=257", "4$goto=1", "4$gotostep=1", "4$keycode=65"));
        var sounds = Path.Combine(rig.Dir, "medias", "pp");

        var r = PpshowImport.Import(pp, rig.Patch(), sounds);
        Assert.Equal(5, r.Steps);
        // Steps 1-3 fold into one scene, so five ppshow steps give three scenes.
        Assert.Equal(3, r.Show.Steps.Count);            // steps 1-3 fade on by themselves: one scene
        Assert.Equal(3, r.Merged);
        var first = r.Show.Steps[0];
        Assert.Equal("Ouverture", first.Name);
        Assert.Equal("Ouverture\nacte 1", first.Note);
        Assert.Equal(2.5, first.FadeSeconds);
        // Channel value 256 is expected as full dimmer, 1.0.
        Assert.Equal(1.0, first.Final.Groups.Single(g => g.Group == "par-1").Dimmer);
        var vol = first.Tracks.SelectMany(t => t.Items).Single(i => i.Type == "audio-volume");
        // sound1=5000 is expected as a left volume of 0.5.
        Assert.Equal(0.5, vol.VolumeLeft);
        Assert.Equal("intro.wav", first.Tracks.SelectMany(t => t.Items).Single(i => i.Type == "media").Ref);
        Assert.True(File.Exists(Path.Combine(sounds, "intro.wav")));
        // Channel value 128 is expected as 128/255 on the merged scene.
        Assert.Equal(128 / 255.0, r.Show.Steps[1].Final.Groups.Single().Dimmer!.Value, 6);
        // One light item for each of the three merged steps.
        Assert.Equal(3, r.Show.Steps[1].Tracks.Single(t => t.Name == "Lumière").Items.Count);
        var last = r.Show.Steps[2];
        Assert.Equal("1", last.Tracks.SelectMany(t => t.Items).Single(i => i.Type == "goto").Ref);   // ppshow step 1 now starts scene 2
        // The key code has no scene field of its own, so it is written into the note.
        Assert.Contains("Touche ppshow : 65", last.Note);
    }
}
