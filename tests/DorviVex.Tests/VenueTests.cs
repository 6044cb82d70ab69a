/*
 * Tests the venue windows reached from the Salle menu, then the rules under them. Most tests open
 * the main window on a two-step show over the test rig, open a window through InvokeMenu or the
 * native menu, and drive it by raising button clicks, setting control values or calling its
 * Automate commands. They then reload the venue, show or trajectory files from disk to check what
 * was saved. Pump runs the UI dispatcher for a while, because saves and window openings finish
 * through queued jobs. The last tests call LyreAim and PixelMap directly, without any window.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;
using DorviVex.Core.Render;
using DorviVex.Mac;

namespace DorviVex.Tests;

/// <summary>The venue from the menu Salle: editor, manager, fixture library, calibration, screens, displays, masks,
/// robots, plugs, trajectories; then the rules they rest on.</summary>
public class VenueTests
{
    /// <summary>A show on the test rig's venue, opened by the program's main window.</summary>
    private static (TestRig Rig, MainWindow Main) Open()
    {
        // The rig belongs to the caller, which disposes it. Each test does this with a using
        // declaration.
        var rig = new TestRig();
        var show = Path.Combine(rig.Dir, "essai.show.json");
        var s = new Show { Name = "Essai", Venue = "Test" };
        s.Steps.Add(new ShowStep { Name = "Un" });
        s.Steps.Add(new ShowStep { Name = "Deux" });
        JsonStore.Save(show, s);
        var w = HeadlessApp.OpenMain(show);
        HeadlessApp.SceneList(w);
        return (rig, w);
    }

    /// <summary>Every window owned (directly or not) by <paramref name="w"/>.</summary>
    private static IEnumerable<Window> Owned(Window w) => w.OwnedWindows.SelectMany(o => Owned(o).Prepend(o));

    private static T Win<T>(Window main, Func<T, bool>? match = null) where T : Window =>
        HeadlessApp.Until(() => Owned(main).OfType<T>().LastOrDefault(x => match?.Invoke(x) ?? true));

    private static Window Dialog(Window main, string title) =>
        HeadlessApp.Until(() => Owned(main).LastOrDefault(x => (x.Title ?? "").Contains(Loc.T(title), StringComparison.OrdinalIgnoreCase)));

    private static void Click(Window w, string text)
    {
        // Labels are compared after trimming and localizing. First throws when no button matches,
        // which makes a renamed label fail loudly.
        var b = w.GetLogicalDescendants().OfType<Button>().First(x => x.Content is string s && s.Trim() == Loc.T(text));
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private static void Answer(Window main, string title, string text)
    {
        var d = Dialog(main, title);
        d.GetLogicalDescendants().OfType<TextBox>().First().Text = text;
        Click(d, "OK");
    }

    /// <summary>Clicks an entry of the native menu bar, as the menu does.</summary>
    private static void NativeClick(Window main, params string[] path)
    {
        // Walks the menu headers one level at a time. If a header is missing, it throws with the
        // headers that level does offer.
        var menu = NativeMenu.GetMenu(main)!;
        NativeMenuItem item = null!;
        foreach (var h in path) { item = menu.Items.OfType<NativeMenuItem>().FirstOrDefault(i => i.Header == Loc.T(h)) ?? throw new Exception(string.Join(",", menu.Items.OfType<NativeMenuItem>().Select(i => i.Header))); menu = item.Menu!; }
        // The click is raised through a RaiseClicked method found on one of the interfaces
        // NativeMenuItem implements, called by reflection.
        typeof(NativeMenuItem).GetInterfaces().Select(i => i.GetMethod("RaiseClicked")).First(m => m != null)!.Invoke(item, null);
        Dispatcher.UIThread.RunJobs();
    }

    private static void Pump(int ms = 200)
    {
        // Runs dispatcher jobs every 10 ms until the time is up, giving queued saves and layout
        // passes time to land.
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
    }

    [AvaloniaFact]
    public void VenueEditorAddsSetsDuplicatesDeletesAndSaves()
    {
        var (rig, main) = Open();
        using var _ = rig;
        Assert.True(main.InvokeMenu("Fixtures, adresses, positions"));
        var ed = Win<VenueEditorWindow>(main);

        // « + Ajouter » : the picker lists the library; a tap on Test/Par adds it at the next free address.
        Click(ed, "+ Ajouter");
        var picker = Dialog(main, "Ajouter une fixture");
        var keys = picker.GetLogicalDescendants().OfType<ListBox>().First();
        keys.SelectedItem = "Test/Par";
        // A tap on the selected key adds that fixture. It becomes par-2, the next free id after
        // the rig's par-1.
        keys.RaiseEvent(new TappedEventArgs(Gestures.TappedEvent, null!));
        Pump();
        Assert.Equal("ok par-2", ed.Automate(["select", "par-2"]).Result);
        Assert.Contains("stored=0", ed.Automate(["fx"]).Result);

        // Address, universe, position, orientation, flags.
        ed.Automate(["set", "univ", "2"]).Wait();
        ed.Automate(["set", "addr", "100"]).Wait();
        ed.Automate(["set", "x", "3.5"]).Wait();
        ed.Automate(["set", "yaw", "90"]).Wait();
        foreach (var flag in new[] { "En panne", "Invisible" })
            ed.GetLogicalDescendants().OfType<CheckBox>().First(c => (c.Content as string ?? "").StartsWith(Loc.T(flag))).IsChecked = true;

        // A series of two copies chained after it, then one deleted.
        Assert.Equal("ok 5", ed.Automate(["dup", "2", "1", "0", "0"]).Result);
        Click(ed, "− Supprimer");
        // Deleting asks for confirmation in a dialog titled « DorviVex — Salle », answered « Oui
        // ».
        Click(Dialog(main, "DorviVex — Salle"), "Oui");
        Pump();
        Assert.Equal("ok", ed.Automate(["save"]).Result);
        Pump();

        var v = JsonStore.Load<Venue>(rig.VenuePath);
        Assert.Equal(4, v.Fixtures.Count);
        var par = v.Fixtures.Single(f => f.Id == "par-2");
        Assert.Equal((1, 100, 3.5, true, true), (par.Universe, par.Address, par.Position![0], par.OutOfOrder, par.Invisible));
        // The yaw is not stored as a field of its own; it is read back through FixtureAim.YawOf,
        // to 3 decimals.
        Assert.Equal(90, FixtureAim.YawOf(par), 3);
        var copy = v.Fixtures.Single(f => f.Id == "par-3");
        Assert.Equal((1, 104, 4.5), (copy.Universe, copy.Address, copy.Position![0]));
        ed.Close();
        main.Close();
    }

    /// <summary>The venue the open show is on, as the show file records it once saved.</summary>
    private static string ShowVenue(MainWindow main, TestRig rig)
    {
        // Saves first, because the show file on disk records its venue only after a save.
        Assert.Equal("ok", main.AutomationSave());
        return JsonStore.Load<Show>(Path.Combine(rig.Dir, "essai.show.json")).Venue;
    }

    [AvaloniaFact]
    public void VenueManagerMakesRenamesDuplicatesSwitchesAndDeletes()
    {
        var (rig, main) = Open();
        using var _ = rig;
        NativeClick(main, "Salle", "Changer de salle", "Nouvelle salle…");
        Answer(main, "Nouvelle salle", "Grande salle");
        Pump();
        // The new venue's file name is a lowercase, hyphenated form of its name. Renaming later
        // changes the name inside the file, not the path.
        var made = Path.Combine(rig.Dir, "grande-salle.venue.json");
        Assert.Equal(("Grande salle", "Grande salle"), (JsonStore.Load<Venue>(made).Name, ShowVenue(main, rig)));

        Assert.True(main.InvokeMenu("Renommer la salle"));
        Answer(main, "Renommer la salle", "Salle B");
        Pump();
        Assert.Equal(("Salle B", "Salle B"), (JsonStore.Load<Venue>(made).Name, ShowVenue(main, rig)));

        Assert.True(main.InvokeMenu("Dupliquer la salle"));
        Answer(main, "Dupliquer la salle", "Salle C");
        Pump();
        Assert.Equal("Salle C", ShowVenue(main, rig));
        // Test, Salle B and the duplicate Salle C make three venue files.
        Assert.Equal(3, Directory.GetFiles(rig.Dir, "*.venue.json").Length);

        NativeClick(main, "Salle", "Changer de salle", "Test");
        Pump();
        Assert.Equal("Test", ShowVenue(main, rig));
        Assert.True(main.InvokeMenu("Supprimer la salle"));
        Click(Dialog(main, "Supprimer la salle"), "Oui");
        Pump();
        // Deleting the current venue removes its file and moves the show to another venue.
        Assert.False(File.Exists(rig.VenuePath));
        Assert.Equal("Salle B", ShowVenue(main, rig));   // the first other venue, by file name
        main.Close();
    }

    [AvaloniaFact]
    public void VenueWizardMakesAVenueAndAShowOnIt()
    {
        var (rig, main) = Open();
        using var _ = rig;
        Assert.True(main.InvokeMenu("Bienvenue et premiers pas"));
        Win<WelcomeWindow>(main).GetLogicalDescendants().OfType<Button>()
            .First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == Loc.T("Décrire ma salle")))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var wiz = Win<VenueWizard>(main);
        var boxes = wiz.GetLogicalDescendants().OfType<TextBox>().ToList();   // name, search, count, group
        boxes[0].Text = "Club";
        boxes[1].Text = "spot";
        Pump();
        var results = wiz.GetLogicalDescendants().OfType<ListBox>().First();
        results.SelectedIndex = 0;
        // The first search result for "spot" is picked, with a count of 3. The three fixtures get
        // addresses 1, 7 and 13, six channels apart, and one group named after the model.
        boxes[2].Text = "3";
        Click(wiz, "Ajouter ↓");
        Click(wiz, "Créer la salle");
        // After the venue is made, a question titled « Déclarer mes projecteurs » follows. It is
        // answered « Non » so no further window opens.
        Click(HeadlessApp.Until(() => Owned(main).LastOrDefault(x => x is not VenueWizard && x.Title == Loc.T("Déclarer mes projecteurs"))), "Non");
        Pump();

        var v = JsonStore.Load<Venue>(Path.Combine(rig.Dir, "Club.venue.json"));
        Assert.Contains("Test/Spot", PatchRuntime.Load(Path.Combine(rig.Dir, "Club.venue.json")).Definitions.Keys);   // from the library it was picked in
        Assert.Equal(new[] { "spot-1", "spot-2", "spot-3" }, v.Fixtures.Select(f => f.Id));
        Assert.Equal(new[] { 1, 7, 13 }, v.Fixtures.Select(f => f.Address));
        Assert.Equal("Spot", v.Groups.Single().Name);
        Assert.Equal("Club", JsonStore.Load<Show>(Path.Combine(rig.Dir, "Club.show.json")).Venue);
        main.Close();
    }

    private static string Root()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d!.FullName, "DorviVex.sln"))) d = d.Parent;
        return d.FullName;
    }

    /// <summary>The stand-in library site (stubs/fixture-index) over <paramref name="dir"/>; its address for DORVIVEX_FIXTURES_URL.</summary>
    private static (Process Proc, string Url) IndexStub(string dir)
    {
        var stub = Path.Combine(Root(), "stubs", "fixture-index", "fixture_index.py");
        // Runs the index server script with python3 over the given folder. Its first output line
        // carries the port as its second space-separated word. The caller must kill the process.
        var p = Process.Start(new ProcessStartInfo("python3", [stub, dir]) { RedirectStandardOutput = true })!;
        var line = p.StandardOutput.ReadLine()!;
        return (p, $"http://127.0.0.1:{line.Split(' ')[1]}/");
    }

    [AvaloniaFact]
    public void FixtureLibraryImportsQxfAndUpdatesFromTheIndex()
    {
        var (rig, main) = Open();
        using var _ = rig;
        var site = Directory.CreateDirectory(Path.Combine(rig.Dir, "site", "ADB")).FullName;
        // These tests read QLC+ fixture files from the system fixtures folder, so they need that
        // folder installed.
        File.Copy("/usr/share/qlcplus/fixtures/ADB/ADB-Warp-M.qxf", Path.Combine(site, "ADB-Warp-M.qxf"));
        var (stub, url) = IndexStub(Path.GetDirectoryName(site)!);
        // The library's online update reads its index address from this variable. It is cleared in
        // finally so that later tests use the default address again.
        Environment.SetEnvironmentVariable("DORVIVEX_FIXTURES_URL", url);
        try
        {
            Assert.True(main.InvokeMenu("Bibliothèque de projecteurs"));
            var lib = Win<FixtureLibraryWindow>(main);
            var libDir = Path.Combine(rig.Dir, "fixtures");
            // One file is imported by hand, and one definition is published by the local index.
            // The update status must then report one published and one added.
            FixtureLibraryWindow.ImportFile(libDir, "/usr/share/qlcplus/fixtures/ADB/ADB-ALC4.qxf");
            Click(lib, "Mettre à jour en ligne");
            HeadlessApp.Until(() => lib.GetLogicalDescendants().OfType<TextBlock>()
                .FirstOrDefault(t => t.Text?.StartsWith(Loc.T("Bibliothèque à jour : {0} définitions publiées, {1} ajoutée(s), {2} mise(s) à jour, {3} inchangée(s), {4} retirée(s).", 1, 1, 0, 0, 0)) == true));
            var keys = FixtureLibrary.Scan(libDir).Select(e => (e.Key, e.Source)).ToList();
            Assert.Contains(keys, k => k.Source == FixtureLibrary.Source.Online && k.Key.Contains("Warp"));
            Assert.Contains(keys, k => k.Source == FixtureLibrary.Source.Imported && k.Key.Contains("ALC4"));
            lib.Close();
        }
        finally { stub.Kill(); Environment.SetEnvironmentVariable("DORVIVEX_FIXTURES_URL", null); }
        main.Close();
    }

    [AvaloniaFact]
    public void FixtureLibraryImportsGdtfAndFxt()
    {
        var (rig, main) = Open();
        using var _ = rig;
        var gdtf = Path.Combine(rig.Dir, "spot.gdtf");
        // A GDTF file is a zip holding description.xml. This one has 16-bit Pan and Tilt (two
        // offsets each), an 8-bit Dimmer and an 8-bit ColorAdd_R.
        using (var zip = System.IO.Compression.ZipFile.Open(gdtf, System.IO.Compression.ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("description.xml").Open()))
            w.Write("""
                <GDTF DataVersion="1.2"><FixtureType Name="Spot" LongName="Mini Spot" Manufacturer="Acme">
                 <Geometries><Geometry Name="Base"><Axis Name="Yoke"><Axis Name="Head"><Beam Name="Beam" BeamAngle="14" LuminousFlux="8000"/></Axis></Axis></Geometry></Geometries>
                 <DMXModes><DMXMode Name="Std" Geometry="Base"><DMXChannels>
                  <DMXChannel Offset="1,2" Geometry="Yoke"><LogicalChannel Attribute="Pan"><ChannelFunction Attribute="Pan" DMXFrom="0/2" PhysicalFrom="-270" PhysicalTo="270"/></LogicalChannel></DMXChannel>
                  <DMXChannel Offset="3,4" Geometry="Head"><LogicalChannel Attribute="Tilt"><ChannelFunction Attribute="Tilt" DMXFrom="0/2" PhysicalFrom="-135" PhysicalTo="135"/></LogicalChannel></DMXChannel>
                  <DMXChannel Offset="5" Geometry="Beam"><LogicalChannel Attribute="Dimmer"><ChannelFunction Attribute="Dimmer" DMXFrom="0/1"/></LogicalChannel></DMXChannel>
                  <DMXChannel Offset="6" Geometry="Beam"><LogicalChannel Attribute="ColorAdd_R"><ChannelFunction Attribute="ColorAdd_R" DMXFrom="0/1"/></LogicalChannel></DMXChannel>
                 </DMXChannels></DMXMode></DMXModes>
                </FixtureType></GDTF>
                """);
        var fxt = Path.Combine(rig.Dir, "wash.fxt");
        // A plain-text FXT fixture with four channels.
        File.WriteAllText(fxt, "DJworld\nWash 4\n4\nRed\nGreen\nBlue\nDimmer\n0\n");

        Assert.True(main.InvokeMenu("Bibliothèque de projecteurs"));
        var lib = Win<FixtureLibraryWindow>(main);
        var libDir = Path.Combine(rig.Dir, "fixtures");
        // ImportFile writes each fixture into the library folder and returns the saved path.
        // Rescan must then list each saved path as the Tag of a row.
        var saved = new[] { gdtf, fxt }.Select(f => FixtureLibraryWindow.ImportFile(libDir, f).Path).ToList();
        lib.Rescan();
        var rows = lib.GetLogicalDescendants().OfType<ListBox>().First().Items.OfType<ListBoxItem>().Select(i => i.Tag as string);
        Assert.All(saved, p => Assert.Contains(p, rows));
        var defs = FixtureLibrary.Scan(libDir).Where(e => e.Source == FixtureLibrary.Source.Imported).ToDictionary(e => e.Key, e => e.Def);
        var spot = defs["Acme/Mini Spot"];
        Assert.Equal(("Moving Head", 14.0), (spot.Type, spot.LensMaxDeg));
        // Each two-offset channel becomes a coarse and a fine channel, giving six channels from
        // four DMX channel entries. ColorAdd_R becomes Red with the IntensityRed preset.
        Assert.Equal(["Pan", "Pan fine", "Tilt", "Tilt fine", "Dimmer", "Red"], spot.Modes.Single().Channels.Select(c => c.Channel.Name));
        Assert.Equal("IntensityRed", spot.Modes.Single().Channels[^1].Channel.Preset);
        var wash = defs["Import/Wash 4"];
        Assert.Equal(["IntensityRed", "IntensityGreen", "IntensityBlue", "IntensityMasterDimmer"], wash.Modes.Single().Channels.Select(c => c.Channel.Preset));
        lib.Close();
        main.Close();
    }

    [AvaloniaFact]
    public void ScreensEditorAddsAScreenShowsItsTestCardAndSaves()
    {
        var (rig, main) = Open();
        using var _ = rig;
        var opened = new List<Window>();
        // A class handler sees every window that opens, including the test card, which is found by
        // type name only. Disposing the handler at the end of the test removes it.
        using var watch = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => opened.Add(w));
        Assert.True(main.InvokeMenu("Écrans"));
        var ed = Win<ScreensEditorWindow>(main);
        Click(ed, "+ Écran");
        Click(ed, "🔎 Identifier l'écran");
        var card = HeadlessApp.Until(() => opened.FirstOrDefault(w => w.GetType().Name == "ScreenTestCard"));
        Assert.Contains(Loc.T("Écran {0}", 1), card.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        card.Close();
        Click(ed, "Enregistrer");
        Pump();
        var screen = JsonStore.Load<Venue>(rig.VenuePath).Screens.Single();
        Assert.Equal((Loc.T("Écran {0}", 1), "monitor", 1), (screen.Name, screen.Kind, screen.Monitor));
        ed.Close();
        main.Close();
    }

    [AvaloniaFact]
    public void BackstageDisplaysEditorSavesADisplayServedOn8091()
    {
        using var rig = new TestRig();
        var show = Path.Combine(rig.Dir, "essai.show.json");
        JsonStore.Save(show, new Show { Name = "Essai", Venue = "Test", Steps = [new ShowStep { Name = "Un" }] });
        // This window is built directly, without --no-devices, so the backstage server on port
        // 8091 starts.
        var main = new MainWindow(["--no-welcome", "--no-recovery", "--mute", show]);   // with devices: 8091 starts
        main.Show();
        HeadlessApp.SceneList(main);
        try
        {
            Assert.True(main.InvokeMenu("Afficheurs backstage"));
            var ed = Win<AfficheursEditorWindow>(main);
            Click(ed, "+ Afficheur");
            ed.GetLogicalDescendants().OfType<TextBox>().First().Text = "Régie";
            Pump();
            var url = ed.GetLogicalDescendants().OfType<TextBox>().First(t => t.IsReadOnly).Text!;
            // The zone name goes into the URL percent-encoded as UTF-8, so « Régie » appears as
            // R%C3%A9gie.
            Assert.EndsWith(":8091/?zone=R%C3%A9gie", url);
            Click(ed, "Enregistrer");
            Assert.Equal(["Régie"], JsonStore.Load<Venue>(rig.VenuePath).Monitors);
            using var http = new HttpClient();
            // The request runs on a task while Until polls for its completion, and the answer must
            // be an HTML page.
            var t = Task.Run(() => http.GetStringAsync("http://127.0.0.1:8091/?zone=R%C3%A9gie"));
            HeadlessApp.Until(() => t.IsCompleted ? t : null);
            Assert.StartsWith("<!doctype html>", t.Result, StringComparison.OrdinalIgnoreCase);
            ed.Close();
        }
        finally { main.Close(); ShowSession.NoDevices = true; }
    }

    [AvaloniaFact]
    public void CalibrationWindowAimsCapturesAndSaves()
    {
        var (rig, main) = Open();
        using var _ = rig;
        // The calibration window acts on the picked fixture, here the rig's moving head.
        main.AutomationPick("spot-1");
        Assert.True(main.InvokeMenu("Calibrer"));
        var cal = Win<CalibrationWindow>(main);
        Click(cal, "Pré-remplir tout (modèle)");
        // Pan 30 % is stored as 0.3 in the first corner's pan, and aiming at that corner
        // afterwards gives the same pan.
        cal.GetLogicalDescendants().OfType<NumericUpDown>().First().Value = 30;   // pan 30 %: the head is driven there
        Click(cal, "Capturer");                                                      // the first corner
        Click(cal, "Enregistrer le calibrage");
        Pump();
        var c = JsonStore.Load<Venue>(rig.VenuePath).Fixtures.Single(f => f.Id == "spot-1").Calibration!;
        Assert.True(c.Ok && c.WallOk);
        Assert.Equal(0.3, c.Pan[0], 4);
        var (p0, t0) = LyreAim.FromCalibration(c, 0, 0);   // aiming at that corner now takes the captured values
        Assert.Equal((0.3, c.Tilt[0]), (Math.Round(p0, 4), t0));
        // a beam aimed at a back wall point lands on the wall at the height the model aimed it
        var patch = rig.Patch();
        var spot = patch.Venue.Fixtures.Single(f => f.Id == "spot-1");
        var room = SimRoom.Of(patch.Venue);
        // The wall point captured second is aimed with its stored pan and tilt. The beam must land
        // on the stage's right edge, at y 0, halfway between the room height and the stage height.
        var wall = FixtureAim.BeamImpact(spot, patch.Definitions[spot.Definition], spot.Position!, c.WPan[1], c.WTilt[1], true,
            room.W, room.D, room.H, room.StageX0, room.StageW, room.StageD, room.StageH)!.Value;
        Assert.Equal((room.StageX0 + room.StageW, 0, (room.H + room.StageH) / 2), (Math.Round(wall.X, 2), wall.Y, Math.Round(wall.Z, 2)));
        main.Close();
    }

    [AvaloniaFact]
    public void TrajectoryMadeEditedSavedAndDuplicated()
    {
        var (rig, main) = Open();
        using var _ = rig;
        main.AutomationPick("spot-1");
        Assert.True(main.InvokeMenu("Trajectoires"));
        var lib = Win<TrajectoriesWindow>(main);
        Click(lib, "+ trajectoire (sélection)");
        Answer(main, "Nouvelle trajectoire", "Balayage");
        var ed = Win<TrajectoryEditorWindow>(main);
        // The new trajectory starts with one key at 0 s. This button adds a second key 2 s later,
        // so the saved keys are 0 and 2.
        Click(ed, "+ Clé à la fin (+2 s)");
        Click(ed, "Enregistrer");
        Pump();
        var dir = Path.Combine(rig.Dir, "trajectoires");
        var t = JsonStore.Load<Trajectory>(Trajectory.PathFor(dir, "Balayage"));
        Assert.Equal([0.0, 2.0], t.Keys.Select(k => k.Time));
        Assert.Equal(["spots"], t.Targets);   // the group that holds just the pick
        ed.Close();

        lib.GetLogicalDescendants().OfType<ListBox>().First().SelectedItem = "Balayage";
        // The duplicate keeps both keys, and the list shows the names sorted.
        Click(lib, "Dupliquer…");
        Answer(main, "Dupliquer la trajectoire", "Retour");
        Pump();
        Assert.Equal(2, JsonStore.Load<Trajectory>(Trajectory.PathFor(dir, "Retour")).Keys.Count);
        Assert.Equal(["Balayage", "Retour"], lib.GetLogicalDescendants().OfType<ListBox>().First().Items.Cast<string>());
        lib.Close();
        main.Close();
    }

    [AvaloniaFact]
    public void EachVenueWindowOpensFromTheMenu()
    {
        var (rig, main) = Open();
        using var _ = rig;
        foreach (var (menu, type) in new (string, Type)[]
        {
            ("Écrans", typeof(ScreensEditorWindow)), ("Afficheurs backstage", typeof(AfficheursEditorWindow)),
            ("Masques LED", typeof(MasksWindow)), ("Robots", typeof(RobotsWindow)), ("Prises connectées", typeof(PlugsWindow)),
            ("Trajectoires", typeof(TrajectoriesWindow)), ("Calibrer", typeof(CalibrationWindow)),
        })
        {
            // The calibration window needs a single moving head picked before it opens.
            if (type == typeof(CalibrationWindow)) main.AutomationPick("spot-1");   // one moving head at a time
            Assert.True(main.InvokeMenu(menu), menu);
            // Waits up to 10 for each window. The pumps before and after closing it let it open
            // and close fully before the next one.
            var w = HeadlessApp.Until(() => Owned(main).FirstOrDefault(type.IsInstanceOfType), 10);
            Pump(100);
            w.Close();
            Pump(100);
        }
        main.Close();
    }

    [Fact]
    public void LyrescalRoundTripsAndMatchesByLyreOrder()
    {
        using var rig = new TestRig();
        var v = rig.Venue;
        v.Fixtures[1].Calibration = new LyreCalibration { Ok = true, Pan = [0.1, 0.2, 0.3, 0.4], Tilt = [0.5, 0.6, 0.7, 0.8], WallOk = true };
        var ini = Path.Combine(rig.Dir, "lyrescal.ini");
        // Only the one calibrated fixture is exported, so the count is 1.
        Assert.Equal(1, LyreAim.ExportLyrescalIni(v, ini));
        // Two more sections are appended: lyre1 with pan0 at 65535 (full scale, read as 1.0) and
        // lyre2 marked not ok.
        File.AppendAllText(ini, "[lyre1]\nok=1\npan0=65535\n[lyre2]\nok=0\n");
        var back = JsonStore.Load<Venue>(rig.VenuePath);
        // Two sections are imported. The second fixture gets back its exported 0.3, and the first
        // takes the appended full-scale pan of 1.0.
        Assert.Equal(2, LyreAim.ImportLyrescalIni(ini, back, ["par-1"]));
        Assert.Equal(0.3, back.Fixtures[1].Calibration!.Pan[2], 4);
        Assert.Equal(1.0, back.Fixtures[0].Calibration!.Pan[0], 4);
    }

    [Fact]
    public void PixelMapTakesPositionYAsDepth()
    {
        using var rig = new TestRig();
        // par-2's y position is 6, deeper than par-1. For both layouts its pixel must have a
        // smaller V than par-1, so deeper fixtures come first.
        rig.Venue.Fixtures[1] = new PatchedFixture { Id = "par-2", Name = "Par 2", Definition = "Test/Par", Mode = "4ch", Address = 11, Position = [4, 6, 5] };
        rig.Venue.Groups = [new FixtureGroup { Name = "pars", Fixtures = ["par-1", "par-2"] }];
        JsonStore.Save(rig.VenuePath, rig.Venue);
        var patch = rig.Patch();
        foreach (var layout in new[] { "rows", "stage" })
        {
            var px = new PixelMap { Target = "pars", Layout = layout }.Pixels(patch);
            Assert.True(px.Single(p => p.Fixture.Id == "par-2").V < px.Single(p => p.Fixture.Id == "par-1").V, layout);   // deeper first
        }
    }
}
