/*
 * Drives the program end to end and checks what reaches the wire. A three-scene show is opened in
 * the headless main window or a bare ShowSession, then moved through by keys, command-line flags,
 * dialogs and Engine.JumpTo. The resulting levels are read back by a DmxInput on loopback, from a
 * pty pair for the USB Pro frame, from a log file for uDMX, or from a module sink. Each test gets
 * a fresh TestRig whose venue file the constructor rewrites, and most checks poll with Until
 * because output arrives asynchronously. Private fields are reached by reflection.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Mac;
using static DorviVex.Tests.Waiting;

namespace DorviVex.Tests;

/// <summary>
/// Playback and DMX out, from the program's start: a show on the test rig whose venue routes U1 to Art-Net
/// and U2 to sACN on 127.0.0.1, received by the program's own DmxInput.
/// </summary>
public sealed class PlaybackTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own rig, and Dispose
    /// releases it.
    /// </summary>
    readonly TestRig rig = new();
    string ShowPath => Path.Combine(rig.Dir, "play.show.json");

    /// <summary>
    /// Par 2 joins the group "pars", so every group level in the show lands on both universes. The
    /// routes send U1 as Art-Net port-address 0 and U2 as sACN, both to loopback, and the venue is
    /// saved before any test opens the show.
    /// </summary>
    public PlaybackTests()
    {
        // A second par on universe 2, so that both routes carry a level.
        rig.Venue.Fixtures.Add(new PatchedFixture { Id = "par-2", Name = "Par 2", Definition = "Test/Par", Mode = "4ch", Universe = 1, Address = 1, Position = [6, 2, 5] });
        rig.Venue.Groups[0].Fixtures.Add("par-2");
        rig.Venue.Connections =
        [
            new UniverseRoute { Index = 0, Kind = "artnet", Address = "127.0.0.1", Remote = 0 },
            new UniverseRoute { Index = 1, Kind = "sacn", Address = "127.0.0.1", Remote = 2 },
        ];
        JsonStore.Save(rig.VenuePath, rig.Venue);
        File.WriteAllText(ShowPath, """
            {"schemaVersion":1,"name":"Play","venue":"Test","steps":[
             {"name":"A","trigger":"go","fadeSeconds":0,"final":{"groups":[{"group":"pars","dimmer":1,"rgb":[255,0,0]}]}},
             {"name":"B","trigger":"go","fadeSeconds":0,"final":{"groups":[{"group":"pars","dimmer":0.5,"rgb":[0,0,255]}]}},
             {"name":"C","trigger":"go","fadeSeconds":0,"final":{"groups":[{"group":"pars","dimmer":0.2,"rgb":[0,255,0]}]}}]}
            """);
    }

    public void Dispose() => rig.Dispose();

    /// <summary>
    /// Reads MainWindow's private session field by reflection, polling until it is non-null so that
    /// a test never gets the field before it is set.
    /// </summary>
    static ShowSession Session(MainWindow w) => HeadlessApp.Until(() =>
        typeof(MainWindow).GetField("session", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w) as ShowSession);

    /// <summary>
    /// Returns the first non-public instance field declared exactly as T. First throws if there is
    /// none, and the value is cast without a null check.
    /// </summary>
    static T Field<T>(object o) where T : class =>
        (T)o.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).First(f => f.FieldType == typeof(T)).GetValue(o)!;

    /// <summary>The first channels of a universe as the receiver last saw them.</summary>
    static string Seen(DmxInput input, int universe) => string.Join(",", input.CopyTo(null, input.Universes)[universe][..4]);

    /// <summary>
    /// Sends a full key down and up, then runs the dispatcher's pending jobs so the key handlers
    /// have acted before the caller checks anything.
    /// </summary>
    static void Press(Window w, Key key, PhysicalKey physical)
    {
        w.KeyPress(key, RawInputModifiers.None, physical, null);
        w.KeyRelease(key, RawInputModifiers.None, physical, null);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void KeysDriveTheEngineOutToArtNetAndSacn()
    {
        // Listens on loopback for two universes. Unlike the tests that pass false as the third
        // argument, this one reads universe 1, which the venue sends over sACN.
        using var input = new DmxInput(2, true, true, IPAddress.Loopback);
        var w = HeadlessApp.OpenMain(ShowPath);
        var s = Session(w);
        Assert.Equal(ShowPath, s.ShowPath);
        // JumpTo goes straight to scene A with no key. Dimmer 1 and red 255 give 255,255,0,0 on
        // channels 1 to 4 of both universes.
        s.Engine.JumpTo(0);
        Until(() => Seen(input, 0) == "255,255,0,0" && Seen(input, 1) == "255,255,0,0");
        Press(w, Key.Enter, PhysicalKey.Enter);                 // GO: scene B
        // Scene B's dimmer 0.5 becomes 128 (0.5 × 255 = 127.5, rounded up), with blue at 255.
        Until(() => Seen(input, 0) == "128,0,0,255" && Seen(input, 1) == "128,0,0,255");
        // With the LIVE toggle focused, a plain Space would normally press it. The next steps
        // check that Space still plays GO and leaves output on.
        w.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.ToggleButton>().First(b => b.Content as string == " LIVE ").Focus();
        Press(w, Key.Space, PhysicalKey.Space);                 // GO: scene C, though a toolbar button has the focus
        // Scene C's dimmer 0.2 gives 51 (0.2 × 255).
        Until(() => s.Engine.Snapshot().CurrentStep == 2 && Seen(input, 1) == "51,0,255,0");
        Assert.True(s.Engine.OutputEnabled);                    // and the button did not take it
        Press(w, Key.Back, PhysicalKey.Backspace);              // previous: scene B
        Until(() => s.Engine.Snapshot().CurrentStep == 1 && Seen(input, 0) == "128,0,0,255");
        Press(w, Key.N, PhysicalKey.N);                         // blackout
        Until(() => Seen(input, 0) == "0,0,0,0" && Seen(input, 1) == "0,0,0,0");
        // A second N lifts the blackout, and scene B's levels return on the wire.
        Press(w, Key.N, PhysicalKey.N);
        Until(() => Seen(input, 0) == "128,0,0,255");
        Press(w, Key.P, PhysicalKey.P);                         // pause toggles
        // Only the change is asserted, not the starting state: the first press may leave pause
        // either way, but the second must flip it.
        bool paused = s.Engine.Snapshot().Paused;
        Press(w, Key.P, PhysicalKey.P);
        Assert.NotEqual(paused, s.Engine.Snapshot().Paused);
        w.AutomationLive(false);                                // live off: the next scene stays off the wire
        Assert.False(s.Engine.OutputEnabled);
        Press(w, Key.Enter, PhysicalKey.Enter);
        // The step still advances with output off; only the wire is held back.
        Until(() => s.Engine.Snapshot().CurrentStep == 2);
        // The sleep gives a stray packet time to arrive, so the unchanged B levels show that none
        // was sent.
        Thread.Sleep(300);
        Assert.Equal("128,0,0,255", Seen(input, 0));
        w.AutomationLive(true);
        // Turning live back on sends the current scene C without another GO.
        Until(() => Seen(input, 1) == "51,0,255,0");
        w.Close();
    }

    [AvaloniaFact]
    public void GoAndSceneOnTheCommandLinePlayTheShow()
    {
        var go = HeadlessApp.OpenMain(ShowPath, "--go");
        var s = Session(go);
        Until(() => s.Engine.Snapshot().CurrentStep == 1);     // the first scene is loaded on opening, GO plays the second
        go.Close();
        var scene = HeadlessApp.OpenMain(ShowPath, "--scene", "3");
        // --scene takes a 1-based number: "3" opens step index 2.
        Until(() => scene.AutomationStep() == 2);
        scene.Close();
    }

    [AvaloniaFact]
    public void ConnectionsWindowRoutesAUniverseAndSavesItInTheVenue()
    {
        // The venue is saved with no routes, so the only route afterwards is the one made in the
        // dialog.
        rig.Venue.Connections = [];
        JsonStore.Save(rig.VenuePath, rig.Venue);
        // Six universes are received so that index 5, where port-address 5 arrives, can be read.
        using var input = new DmxInput(6, true, false, IPAddress.Loopback);
        var w = HeadlessApp.OpenMain(ShowPath, "--connections");
        // --connections opens the dialog as an owned window of the main one, and Until waits for
        // it to appear.
        var dlg = HeadlessApp.Until(() => w.OwnedWindows.OfType<ConnectionsWindow>().FirstOrDefault());
        // The kind selectors are picked out by an item list containing "Art-Net", which tells them
        // apart from any other combo box in the dialog.
        var kinds = dlg.GetVisualDescendants().OfType<ComboBox>().Where(c => c.ItemsSource is List<string> l && l.Contains("Art-Net")).ToList();
        Assert.Equal(2, kinds.Count);                           // one row per patched universe
        kinds[1].SelectedIndex = 1;                             // U2 → Art-Net 127.0.0.1, port-address 5
        // The kind selector, address box and port number share a StackPanel row, so that row's
        // first TextBox and NumericUpDown belong to U2.
        var row = (StackPanel)kinds[1].Parent!;
        row.Children.OfType<TextBox>().First().Text = "127.0.0.1";
        row.Children.OfType<NumericUpDown>().First().Value = 5;
        // Raising Click directly runs the OK handler without any pointer input on the headless
        // platform.
        dlg.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "OK")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // The route must reach the venue file on disk, not only the running output.
        Until(() => JsonStore.Load<Venue>(rig.VenuePath).Connections.Any(r => r is { Index: 1, Kind: "artnet", Remote: 5 }));
        // U2 is now live, and U1, which has no route, is not.
        Until(() => Session(w).Output.IsLive(1) && !Session(w).Output.IsLive(0));
        Session(w).Engine.JumpTo(0);
        Until(() => Seen(input, 5) == "255,255,0,0");
        // Nothing routes U1, so the receiver's universe 0 stays at zero while the engine lights
        // it.
        Assert.Equal("0,0,0,0", Seen(input, 0));
        w.Close();
    }

    [Fact]
    public void UsbProRouteWritesTheEnttecFrameToTheSerialPort()
    {
        // socat links two pseudo-terminals: the program writes to the one at path a as its serial
        // port, and the test reads the other at path b.
        string a = Path.Combine(rig.Dir, "usbpro"), b = Path.Combine(rig.Dir, "peer");
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}")!;
        try
        {
            // The links exist only once socat has started, so the test waits for both before
            // opening b.
            Until(() => File.Exists(a) && File.Exists(b));
            using var peer = new FileStream(b, FileMode.Open, FileAccess.Read);
            rig.Venue.Connections = [new UniverseRoute { Index = 0, Kind = "usb", Address = a }];
            JsonStore.Save(rig.VenuePath, rig.Venue);
            // This static flag is set before Open and stays set for the rest of the process.
            ShowSession.NoDevices = true;
            using var s = ShowSession.Open(ShowPath, _ => []);
            Assert.Empty(s.Output.Errors);
            s.Engine.JumpTo(0);
            // 518 bytes is one whole frame: start byte, label, two length bytes, 513 data bytes
            // and the end byte.
            var packet = new byte[518];
            var read = Task.Run(() =>
            {
                // Whole frames are read and discarded until index 5, the first level after the
                // start code at index 4, is 255. This keeps the first lit frame.
                do peer.ReadExactly(packet); while (packet[5] != 255);
            });
            Assert.True(read.Wait(10_000), "no lit frame came out of the serial port");
            // The length 513 is 0x0201, written low byte first as 0x01, 0x02.
            Assert.Equal([0x7E, 6, 0x01, 0x02, 0, 255, 255, 0, 0], packet[..9]);   // label 6, 513 bytes, start code, levels
            Assert.Equal(0xE7, packet[^1]);
        }
        finally { socat.Kill(); }
    }

    /// <summary>
    /// Walks up from the test output directory until a folder holds stubs/libusb, then loads the
    /// library once for the class, before any test here builds a UdmxOutput.
    /// </summary>
    static PlaybackTests()
    {
        // libusb's stand-in (stubs/libusb), loaded by its soname: UdmxOutput then finds it already in the process.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "libusb"))) dir = dir.Parent!;
        NativeLibrary.Load(Path.Combine(dir.FullName, "stubs", "libusb", "libusb-1.0.so.0"));
    }

    /// <summary>The stand-in reads the process's own environment, which Environment.SetEnvironmentVariable leaves alone.</summary>
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    [Fact]
    public void UdmxRouteFailsWithoutADeviceAndSendsChangedRangesWithOne()
    {
        // No uDMX of these ids: the route fails, its universe stays silent, the others keep going.
        using (var routed = new RoutedOutput([new UniverseRoute { Index = 0, Kind = "udmx", Address = "1234:5678" }, new UniverseRoute { Index = 1, Kind = "artnet", Address = "127.0.0.1" }]))
        {
            // The missing device is recorded in Errors rather than thrown from the constructor,
            // and only its own universe goes dark.
            Assert.Single(routed.Errors);
            Assert.False(routed.IsLive(0));
            Assert.True(routed.IsLive(1));
        }
        // The stand-in's uDMX on the venue's route: each control transfer is a line "request value index bytes".
        var log = Path.Combine(rig.Dir, "udmx.log");
        // An overwrite flag of 1 replaces any value left by an earlier test in the same process.
        setenv("DORVIVEX_UDMX_LOG", log, 1);
        // Lines returns an empty array until the library writes its first line, so the polls below
        // can start before the log exists.
        string[] Lines() => File.Exists(log) ? File.ReadAllLines(log) : [];
        rig.Venue.Connections = [new UniverseRoute { Index = 0, Kind = "udmx", Address = "16c0:05dc" }];
        JsonStore.Save(rig.VenuePath, rig.Venue);
        var show = Path.Combine(rig.Dir, "udmx.show.json");           // B differs from A by the blue (channel 4) alone
        File.WriteAllText(show, """
            {"schemaVersion":1,"name":"Udmx","venue":"Test","steps":[
             {"name":"A","trigger":"go","fadeSeconds":0,"final":{"groups":[{"group":"pars","dimmer":1,"rgb":[255,0,0]}]}},
             {"name":"B","trigger":"go","fadeSeconds":0,"final":{"groups":[{"group":"pars","dimmer":1,"rgb":[255,0,255]}]}}]}
            """);
        ShowSession.NoDevices = true;
        using var s = ShowSession.Open(show, _ => []);
        Assert.Empty(s.Output.Errors);
        s.Engine.JumpTo(0);
        Until(() => Lines().Length > 0);
        // Request 2 with value 512 and index 0 sends all 512 channels from the first one.
        Assert.StartsWith("2 512 0 ", Lines()[0]);                     // the whole universe first
        // A transfer starting at index 0 whose first two bytes are 255 shows that scene A's dimmer
        // and red have gone out.
        Until(() => Lines().Any(l => l.Split(' ') is [_, _, "0", "255", "255", ..]));
        // Then only what changed; the keep-alive resends from channel 1 every 100 ms, so a change
        // that falls on it is made again until one goes out alone.
        for (int i = 0; !Lines().Any(l => l.Split(' ') is ["2", "1", "3", _]); i++)
        {
            Assert.True(i < 20, "no changed range went out alone");
            // 1 - i % 2 alternates B, A, B and so on, so blue flips on every pass. The 150 ms
            // sleep spans at least one 100 ms keep-alive between flips.
            s.Engine.JumpTo(1 - i % 2);
            Thread.Sleep(150);
        }
    }

    [AvaloniaFact]
    public void FadersAndMonitorShowTheEngineLevelsAndAFaderOverridesAChannel()
    {
        using var input = new DmxInput(2, true, false, IPAddress.Loopback);
        var w = HeadlessApp.OpenMain(ShowPath);
        var s = Session(w);
        s.Engine.JumpTo(0);
        // Tools comes from the window's private DmxMenu field.
        var tools = Field<DmxMenu>(w).Tools;
        tools.OpenFaders(w, 0, 0);
        var faders = HeadlessApp.Until(() => w.OwnedWindows.OfType<DmxFadersWindow>().FirstOrDefault());
        var sliders = faders.GetVisualDescendants().OfType<Slider>().ToList();
        // The sliders follow the engine: channels 1 to 3 of universe 0 read scene A's 255, 255 and
        // 0.
        Until(() => sliders[0].Value == 255 && sliders[1].Value == 255 && sliders[2].Value == 0);
        sliders[2].Value = 200;                                 // the green of par 1, taken by hand
        Until(() => Seen(input, 0) == "255,255,200,0");
        // The channel is universe 0, zero-based channel 2, the slider moved above.
        Assert.True(tools.Faders.IsTaken(0, 2));
        tools.OpenMonitor(w);                                   // the monitor shows the line as it goes out
        var grid = HeadlessApp.Until(() => w.OwnedWindows.OfType<DmxMonitorWindow>().FirstOrDefault()?.GetVisualDescendants().OfType<DmxGrid>().FirstOrDefault());
        // The grid's byte array is its first private field of that type, and its first four bytes
        // must show the fader's 200.
        Until(() => Field<byte[]>(grid) is [255, 255, 200, 0, ..]);
        tools.ReleaseAll();
        // Once released, the channel goes back to the engine's scene A value of 0.
        Until(() => Seen(input, 0) == "255,255,0,0");
        var box = sliders[2].FindAncestorOfType<DockPanel>()!.GetVisualDescendants().OfType<TextBox>().Single();
        box.Focus();
        box.Text = "50%";                                       // a typed percentage of full
        Press(faders, Key.Enter, PhysicalKey.Enter);
        // 50% of 255 is 127.5, which is sent as 128.
        Until(() => Seen(input, 0) == "255,255,128,0");
        w.Close();
    }

    [AvaloniaFact]
    public void ManualControlHoldsAFixtureOverTheScenes()
    {
        // spot-1 is already in the rig's venue. It is marked manual with six zero levels, and the
        // window is expected to show six sliders for it.
        var spot = rig.Venue.Fixtures.Single(f => f.Id == "spot-1");
        spot.Manual = true;
        spot.ManualLevels = new int[6];
        JsonStore.Save(rig.VenuePath, rig.Venue);
        using var input = new DmxInput(2, true, false, IPAddress.Loopback);
        var w = HeadlessApp.OpenMain(ShowPath);
        var s = Session(w);
        s.Engine.JumpTo(0);
        Field<DmxMenu>(w).OpenManual();
        var manual = HeadlessApp.Until(() => w.OwnedWindows.OfType<ManualControlWindow>().FirstOrDefault());
        var sliders = HeadlessApp.Until(() => manual.GetVisualDescendants().OfType<Slider>().ToList() is { Count: 6 } l ? l : null);
        sliders[4].Value = 180;                                 // the spot's dimmer (address 15)
        // CopyTo(null, 2)[0][14] is universe 0 at zero-based index 14, which is address 15. The
        // pars must still show scene A at the same time.
        Until(() => input.CopyTo(null, 2)[0][14] == 180 && Seen(input, 0) == "255,255,0,0");
        Press(w, Key.Enter, PhysicalKey.Enter);                 // the scenes move on, the spot stays
        Until(() => Seen(input, 0) == "128,0,0,255");
        // GO changed the pars, but the manual spot kept its 180.
        Assert.Equal(180, input.CopyTo(null, 2)[0][14]);
        w.Close();
    }

    [AvaloniaFact]
    public void VisualiserShowsReceivedArtNetAndRecordsAReplayableStream()
    {
        // With no routes, only the test's ArtNetOutput puts packets on loopback.
        rig.Venue.Connections = [];
        JsonStore.Save(rig.VenuePath, rig.Venue);
        var w = HeadlessApp.OpenMain(ShowPath);
        var s = Session(w);
        var vis = Field<DmxMenu>(w).Visualizer;
        vis.Settings.VisualizerArtNet = true;
        vis.Settings.VisualizerSacn = false;
        vis.Settings.VisualizerBind = "127.0.0.1";
        Assert.Equal("", vis.Start());
        Assert.False(s.Engine.OutputEnabled);                  // receiving: the program sends nothing
        using var sender = new ArtNetOutput("127.0.0.1");
        var frame = new byte[512];
        frame[0] = 42; frame[3] = 7;
        var into = new byte[1][];
        // The frame is resent on each poll until the session's copy of universe 0 shows 42, so no
        // single packet has to get through.
        Until(() => { sender.SendDmx(0, frame); return s.CopyFrame(into)[0][0] == 42; });
        string path = Path.Combine(rig.Dir, "capture" + DmxStream.Extension2);
        vis.Input!.StartRecording(path, 1, "test");
        // Ten frames sent 20 ms apart keep the recording fed for about 200 ms.
        for (int i = 0; i < 10; i++) { sender.SendDmx(0, frame); Thread.Sleep(20); }
        Until(() => vis.Input.RecordedLength.TotalSeconds > 0.1);
        vis.Input.StopRecording();
        var replay = DmxStream.Open(path);
        // At least 4 of the 10 frames sent must have been stored.
        Assert.True(replay.FrameCount >= 4);
        var universes = new[] { new byte[512] };
        // Applying the last frame writes its levels into the given universe arrays.
        replay.Apply(replay.FrameCount - 1, universes);
        Assert.Equal((42, 7), (universes[0][0], universes[0][3]));
        vis.Stop();
        // Stopping the visualiser turns engine output back on.
        Assert.True(s.Engine.OutputEnabled);
        w.Close();
    }

    /// <summary>Keeps what the engine sends to the media modules.</summary>
    sealed class ModuleCapture : IModuleSink
    {
        /// <summary>
        /// Send adds to the list under a lock on it, and the test locks the same list to read it,
        /// so the engine's calls and the test's checks do not overlap.
        /// </summary>
        public readonly List<(string module, string payload)> Sent = [];
        public void Send(string module, string payload) { lock (Sent) Sent.Add((module, payload)); }
    }

    [Fact]
    public void LeavingASceneStopsItsIpScreenWithThePlayersStop()
    {
        var sink = new ModuleCapture();
        byte[][] dark = [new byte[512]];
        Step[] steps =
        [
            new() { Name = "image", Levels = dark, Cues = [new Cue { Kind = CueKind.MediaPlay, Module = "ppip", Payload = "P1|DCIMA0", MediaName = "a.png" }] },
            new() { Name = "next", Levels = dark },
        ];
        using var engine = new Engine(new CaptureOutput(), steps, 1);
        engine.SetModuleSink(sink);
        // The engine is started before any JumpTo.
        engine.Start();
        engine.JumpTo(0);
        // Step 0's MediaPlay cue reaches module ppip with its payload unchanged.
        Until(() => { lock (sink.Sent) return sink.Sent.Contains(("ppip", "P1|DCIMA0")); });
        engine.JumpTo(1);
        // Step 1 has no cues, so a second ppip message is one that leaving step 0 sent.
        Until(() => { lock (sink.Sent) return sink.Sent.Count(m => m.module == "ppip") > 1; });
        // The stop keeps the P1 prefix from the play payload.
        lock (sink.Sent) Assert.Equal("P1|STOP", sink.Sent.Last(m => m.module == "ppip").payload);
    }
}
