/*
 * Tests the show timeline in two ways. The first tests build a one-scene show in memory, compile
 * it with ShowCompiler and drive the Engine by hand through JumpTo and RenderTick, reading
 * universe 0 of RenderFrame at chosen seconds. Others start the engine and poll its Snapshot with
 * Until while it runs its own clock. The Avalonia tests open the real main window on a show file
 * written as JSON and drive it through mouse events, raised click events and automation saves,
 * then read the file back to check what the timeline wrote.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using ToggleButton = Avalonia.Controls.Primitives.ToggleButton;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using DorviVex.Mac;
using SkiaSharp;
using static DorviVex.Tests.Waiting;

namespace DorviVex.Tests;

/// <summary>The timeline: blocks compiled by ShowCompiler and played by the engine, the step extra
/// commands, the wait rules; in the main window, block editing, the timeline player and the block editors.</summary>
public class TimelineTests
{
    /// <summary>
    /// Stopwatch ticks per second; RenderTick takes a time in these ticks, so 1.5 s is passed as
    /// 1.5 × Sec.
    /// </summary>
    private static readonly long Sec = Stopwatch.Frequency;

    /// <summary>One scene holding the given blocks on one track, played tick by tick.</summary>
    private static (Engine engine, CaptureOutput output) Play(TestRig rig, string? mediaDir, params TimelineItem[] items)
    {
        // JumpTo(0) followed by RenderTick(0) enters the single step at time zero, so later ticks
        // measure seconds from the step start. The caller owns the engine and must dispose it.
        var patch = rig.Patch();
        var show = new Show { Steps = [new ShowStep { Name = "T", Tracks = [new Track { Name = "Piste 1", Items = [.. items] }] }] };
        var output = new CaptureOutput();
        var engine = new Engine(output, ShowCompiler.Compile(patch, show, null, mediaDir), patch.UniverseCount);
        engine.JumpTo(0);
        engine.RenderTick(0);
        return (engine, output);
    }

    /// <summary>
    /// Renders the frame at the given time, then returns one channel of universe 0. Each call moves
    /// the engine's clock, so the samples in a test are taken in increasing time order.
    /// </summary>
    private static byte At(Engine e, double seconds, int channel) { e.RenderTick((long)(seconds * Sec)); return e.RenderFrame[0][channel]; }

    [Fact]
    public void LightBlockLightsItsSpanOnly()
    {
        using var rig = new TestRig();
        // The block spans 1 s to 3 s (Start 1, Duration 2). Samples at 0.5 s, 2 s and 4 s fall
        // before, inside and after it. Only the middle sample shows red at 255 on channel 1.
        var red = new SceneState { Groups = [new GroupState { Group = "pars", Dimmer = 1, Rgb = [255, 0, 0] }] };
        var (e, _) = Play(rig, null, new TimelineItem { Type = "scene", Start = 1, Duration = 2, Scene = red });
        using (e)
        {
            Assert.Equal(0, At(e, 0.5, 1));
            Assert.Equal(255, At(e, 2, 1));
            Assert.Equal(0, At(e, 4, 1));
        }
    }

    [Fact]
    public void DmxStreamBlockReplaysItsFileFromTheBlockStart()
    {
        using var rig = new TestRig();
        var media = Directory.CreateDirectory(Path.Combine(rig.Dir, "medias")).FullName;
        // Two frames over channels 1 and 2 of universe 0. The second channel is 20 in both frames,
        // so it must read 20 whatever frame is playing.
        using (var w = new DmxStream2.Writer(Path.Combine(media, "flux" + DmxStream.Extension2), [(0, 1), (0, 2)], 0.5))
        {
            w.WriteFrame([10, 20]);
            w.WriteFrame([200, 20]);
        }
        // The block starts at 1 s. Sampling at 1.2 s and 1.7 s is 0.2 s and 0.7 s into the file,
        // and these land on the first frame (10) and the second frame (200). The 0.5 s sample is
        // before the block and reads 0.
        var (e, _) = Play(rig, media, new TimelineItem { Type = "dmx", Start = 1, Duration = 2, Ref = "flux.DmxStreaming" });
        using (e)
        {
            Assert.Equal(0, At(e, 0.5, 0));
            Assert.Equal(10, At(e, 1.2, 0));
            Assert.Equal(200, At(e, 1.7, 0));
            Assert.Equal(20, e.RenderFrame[0][1]);
        }
    }

    [Fact]
    public void DynamicEffectBlockDrivesItsTarget()
    {
        using var rig = new TestRig();
        // Low and High are both 1, so the square shape holds the dimmer at full for the whole 4 s
        // block. At 5 s the block has ended and the dimmer falls back to 0.
        var fx = new DynFx { Target = "pars", Attribute = "dimmer", Shape = "square", Low = 1, High = 1 };
        var (e, _) = Play(rig, null, new TimelineItem { Type = "dynfx", Start = 0, Duration = 4, Fx = fx });
        using (e)
        {
            Assert.Equal(255, At(e, 1, 0));
            Assert.Equal(0, At(e, 5, 0));
        }
    }

    [Fact]
    public void PixelMapBlockPaintsTheImageLoadedThroughMacImage()
    {
        using var rig = new TestRig();
        var media = Directory.CreateDirectory(Path.Combine(rig.Dir, "medias")).FullName;
        using (var bmp = new SKBitmap(4, 4))
        {
            bmp.Erase(new SKColor(0, 255, 0));
            using var png = File.Create(Path.Combine(media, "vert.png"));
            bmp.Encode(png, SKEncodedImageFormat.Png, 100);
        }
        // ImageLoader is static, so this assignment stays in force for every later test in the
        // process that renders a pixel map.
        PixelMap.ImageLoader = path => MacImage.Load(path) is { } i ? (i.w, i.h, i.rgb) : null;
        var pix = new PixelMap { Target = "pars", Content = "image", Image = "vert.png" };
        var (e, _) = Play(rig, media, new TimelineItem { Type = "pixelmap", Start = 0, Duration = 4, Pix = pix });
        using (e)
        {
            // The block starts at 0 and runs 4 s, so 1 s is inside it. A fully green image leaves
            // red (channel 1) at 0 and drives green (channel 2) high.
            e.RenderTick(Sec);
            Assert.Equal(0, e.RenderFrame[0][1]);
            Assert.True(e.RenderFrame[0][2] > 200, "the green image never reached the par");
        }
    }

    [Fact]
    public void ClockKeyAndPauseWaitsHoldTheScene()
    {
        using var rig = new TestRig();
        var patch = rig.Patch();
        var show = new Show
        {
            Steps =
            [
                new ShowStep { Tracks = [new Track { Items = [new TimelineItem { Type = "wait", Command = "duration", Value = 3600 }] }] },
                new ShowStep { Tracks = [new Track { Items = [new TimelineItem { Type = "waitkey", Ref = "F5", Command = "Prêt ?" }] }] },
                new ShowStep { Tracks = [new Track { Items = [new TimelineItem { Type = "togglepause" }] }] },
            ],
        };
        // The three steps are a 3600 s duration wait, a wait for the F5 key, and a pause toggle.
        // Each Go moves on by one step.
        using var engine = new Engine(new CaptureOutput(), ShowCompiler.Compile(patch, show), patch.UniverseCount);
        engine.Start();
        engine.Go();
        // A 3600 s wait puts WaitUntil about an hour ahead, which is past the 59-minute bound, and
        // the engine must also report Paused while it waits.
        Until(() => engine.Snapshot().WaitUntil is { } u && u > DateTime.Now.AddMinutes(59) && engine.Paused);
        engine.Go();
        Until(() => engine.Snapshot().WaitKey == "F5");
        // Leaving the clock wait clears WaitUntil. Releasing a key other than the awaited one
        // returns false and leaves the wait in place. Releasing F5 returns true and unpauses the
        // engine.
        Assert.Null(engine.Snapshot().WaitUntil);
        Assert.False(engine.ReleaseWaitKey("Space"));
        Assert.True(engine.ReleaseWaitKey("F5"));
        Assert.False(engine.Paused);
        engine.Go();
        Until(() => engine.Snapshot().CurrentStep == 2 && engine.Paused);
    }

    [Fact]
    public void SunWaitFollowsTheVenuePosition()
    {
        // Paris, 21 June 2026: sunrise about 03:47 UTC, sunset about 19:58 UTC.
        var rs = Solar.RiseSet(new DateTime(2026, 6, 21), 48.8566, 2.3522)!.Value;
        // The rise and set times are checked against windows of about 15 minutes, not exact
        // values.
        Assert.InRange(rs.Rise.ToUniversalTime().TimeOfDay.TotalMinutes, 3 * 60 + 40, 3 * 60 + 55);
        Assert.InRange(rs.Set.ToUniversalTime().TimeOfDay.TotalMinutes, 19 * 60 + 50, 20 * 60 + 5);
        // At latitude 78 the sun does not rise on this date, so RiseSet returns null.
        Assert.Null(Solar.RiseSet(new DateTime(2026, 12, 21), 78, 15));          // polar night
        var now = new DateTime(2026, 6, 21, 12, 0, 0, DateTimeKind.Utc);
        // The offset is in minutes: -30 gives thirty minutes before that day's computed sunset,
        // which is still ahead at noon.
        var sunset = WaitSchedule.NextUtc(WaitSchedule.Sun, "sunset", -30, WaitSchedule.EveryDay, now, 48.8566, 2.3522, TimeZoneInfo.Utc)!.Value;
        Assert.Equal(rs.Set.ToUniversalTime().AddMinutes(-30), sunset);
        // An empty day mask is accepted like EveryDay. Sunrise has already passed at noon, so
        // NextUtc returns the next day's sunrise.
        var sunrise = WaitSchedule.NextUtc(WaitSchedule.Sun, "sunrise", 0, "", now, 48.8566, 2.3522, TimeZoneInfo.Utc)!.Value;
        Assert.Equal(new DateTime(2026, 6, 22), sunrise.Date);                   // this morning's has passed
    }

    [Fact]
    public void ClockAndDateWaitsTakeTheNextAllowedOccurrence()
    {
        var utc = TimeZoneInfo.Utc;
        // All of these run from 20:00 UTC. 21h30 is still ahead the same evening, while 8:00 has
        // passed and rolls to the next morning.
        var now = new DateTime(2026, 12, 18, 20, 0, 0, DateTimeKind.Utc);   // a Friday
        Assert.Equal(new DateTime(2026, 12, 18, 21, 30, 0), WaitSchedule.NextUtc(WaitSchedule.Time, "21h30", 0, "", now, 0, 0, utc));
        Assert.Equal(new DateTime(2026, 12, 19, 8, 0, 0), WaitSchedule.NextUtc(WaitSchedule.Time, "8:00", 0, "", now, 0, 0, utc));
        // With the single leading 1 in the mask, only one weekday is allowed, so 8:00 moves three
        // days ahead to that weekday.
        Assert.Equal(new DateTime(2026, 12, 21, 8, 0, 0), WaitSchedule.NextUtc(WaitSchedule.Time, "8:00", 0, "1000000", now, 0, 0, utc)); // Mondays
        // A 29/2 date is pushed to the next year that has that day. A date without a time, such as
        // 1/1, resolves to midnight.
        Assert.Equal(new DateTime(2028, 2, 29, 12, 0, 0), WaitSchedule.NextUtc(WaitSchedule.Date, "29/2 12:00", 0, "", now, 0, 0, utc));
        Assert.Equal(new DateTime(2027, 1, 1), WaitSchedule.NextUtc(WaitSchedule.Date, "1/1", 0, "", now, 0, 0, utc));
        // An hour out of range gives null rather than an exception.
        Assert.Null(WaitSchedule.NextUtc(WaitSchedule.Time, "25:00", 0, "", now, 0, 0, utc));
        // "1:30" is read as hours and minutes, giving 1 × 3600 + 30 × 60 = 5400 s, while "2min"
        // gives 120 s.
        Assert.True(WaitSchedule.ParseDuration("1:30", out var s) && s == 5400);
        Assert.True(WaitSchedule.ParseDuration("2min", out s) && s == 120);
    }

    [Fact]
    public void ExecAndChainExtrasRunAtTheSceneStart()
    {
        using var rig = new TestRig();
        var patch = rig.Patch();
        var mark = Path.Combine(rig.Dir, "exec mark");
        // Three extra lines: a line starting with # is skipped, EXEC runs a shell command that
        // creates the mark file, and CHAIN names a show file and a number.
        var show = new Show { Steps = [new ShowStep { ExtraCommands = $"# commentaire\nEXEC=/bin/sh -c \"touch '{mark}'\"\nCHAIN=finale.show.json, 3" }] };
        using var engine = new Engine(new CaptureOutput(), ShowCompiler.Compile(patch, show), patch.UniverseCount);
        (string, int)? chained = null;
        engine.ChainRequested += (f, n) => chained = (f, n);
        engine.JumpTo(0);
        engine.RenderTick(0);
        // ChainRequested has fired by the time the first RenderTick returns, so it is checked at
        // once. The EXEC command's file only appears some time later, so it is polled.
        Assert.Equal(("finale.show.json", 3), chained);
        Until(() => File.Exists(mark));
    }

    [Fact]
    public void ModuleExtrasReachTheirModules()
    {
        using var rig = new TestRig();
        // Port 0 lets the OS choose a free port. The chosen port is written into the venue so the
        // module bus connects to this listener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var venue = JsonStore.Load<Venue>(rig.VenuePath);
        venue.Modules = [new ModuleDecl { Name = "holofan", Transport = "tcp", Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port }];
        JsonStore.Save(rig.VenuePath, venue);
        var patch = rig.Patch();
        // HOLOFAN goes to the declared TCP module as its raw payload. VP goes to the "video"
        // handler. Each PPIP line goes to the "ppip" handler, with the bracketed list turned into
        // a "12;13|" prefix and a bare command given the "*|" prefix.
        var show = new Show { Steps = [new ShowStep { ExtraCommands = "HOLOFAN=play:logo\nVP=play:intro.mp4\nPPIP=[12;13]DCIMA0\nPPIP=STOP" }] };
        using var bus = new ModuleBus(patch.Venue.Modules);
        var got = new List<string>();
        // The handlers can be called off the test thread, so the list is locked on every access.
        bus.RegisterHandler("video", p => { lock (got) got.Add("video " + p); });
        bus.RegisterHandler("ppip", p => { lock (got) got.Add("ppip " + p); });
        using var engine = new Engine(new CaptureOutput(), ShowCompiler.Compile(patch, show), patch.UniverseCount);
        engine.SetModuleSink(bus);
        engine.JumpTo(0);
        engine.RenderTick(0);
        using var peer = listener.AcceptTcpClient();
        var buf = new byte[64];
        var n = peer.GetStream().Read(buf);
        // Up to 64 bytes are read in one call, and trailing NUL bytes are trimmed before the
        // payload is compared.
        Assert.Equal("play:logo", System.Text.Encoding.Latin1.GetString(buf, 0, n).TrimEnd('\0'));
        Until(() => { lock (got) return got.Count == 3; });
        Assert.Equal(["video play:intro.mp4", "ppip 12;13|DCIMA0", "ppip *|STOP"], got);
        listener.Stop();
    }

    [Fact]
    public void ReplayDmxAndAmbilightExtrasFeedTheOutput()
    {
        using var rig = new TestRig();
        var patch = rig.Patch();
        using (var f = File.Create(Path.Combine(rig.Dir, "rec.bin")))
            for (var i = 0; i < 400; i++) { f.Write([4, 0]); f.Write([7, 8, 9, 10]); }
        var show = new Show
        {
            Steps =
            [
                new ShowStep { ExtraCommands = "REPLAYDMX=rec.bin" },
                new ShowStep { ExtraCommands = "AMBILIGHT=20/30W" },
            ],
        };
        var output = new CaptureOutput();
        using var engine = new Engine(output, ShowCompiler.Compile(patch, show), patch.UniverseCount);
        engine.Start();
        engine.Go();
        Until(() => output.Frame(0) is { } fr && fr[0] == 7 && fr[3] == 10);
        engine.Go();
        Until(() =>
        {
            // The colours are set again on every poll, because the AMBILIGHT step may not be
            // active yet when the first calls are made.
            engine.SetAmbiColors(200, 100, 50, 10, 20, 30);
            return output.Frame(0) is { } fr && fr[19] == 200 && fr[21] == 50 && fr[29] == 10 && fr[32] == 10;
        });
    }

    // ---- in the main window, from the program's start ----

    /// <summary>A show on the test rig: scene A holds the given tracks, scene B is empty.</summary>
    private static string ShowFile(TestRig rig, string tracks)
    {
        var path = Path.Combine(rig.Dir, "tl.show.json");
        // Scene B is empty but gives GO a next step to move to. Both steps use a zero fade, so
        // values change without ramps.
        File.WriteAllText(path, "{\"schemaVersion\":1,\"name\":\"TL\",\"venue\":\"Test\",\"steps\":[" +
            "{\"name\":\"A\",\"trigger\":\"go\",\"fadeSeconds\":0,\"tracks\":" + tracks + "}," +
            "{\"name\":\"B\",\"trigger\":\"go\",\"fadeSeconds\":0}]}");
        return path;
    }

    /// <summary>The main window on the show, at the size of the screen the program runs on (at 1280×800 the
    /// side-by-side layout leaves the timeline no visible row), with its timeline on scene A.</summary>
    private static (MainWindow w, ShowSession s, TimelineBar bar, TimelineView tv) Open(string show)
    {
        // The size is set before waiting for layout, so the timeline gets visible rows before any
        // coordinates are used.
        var w = HeadlessApp.OpenMain(show);
        w.Width = 1600; w.Height = 1000;
        // Reads the window's private "session" field by reflection, so renaming that field breaks
        // every test that uses Open. Until polls until the field is set.
        var s = HeadlessApp.Until(() => typeof(MainWindow).GetField("session", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w) as ShowSession);
        var bar = HeadlessApp.Until(() => w.GetVisualDescendants().OfType<TimelineBar>().FirstOrDefault());
        var tv = bar.View;
        // Waits for the view to show step 0 and to have a height, so that TranslatePoint and hit
        // tests land on real rows.
        Until(() => tv.Step == 0 && tv.Bounds.Height > 0);
        return (w, s, bar, tv);
    }

    /// <summary>A point of the timeline view (ruler at y 10, first row's blocks at y 37) in window coordinates.</summary>
    private static Point At(TimelineView tv, Window w, double x, double y) => tv.TranslatePoint(new Point(x, y), w)!.Value;

    /// <summary>A mouse press, a few moves and a release, as a hand drags.</summary>
    private static void Drag(Window w, Point from, double dx)
    {
        w.MouseDown(from, MouseButton.Left);
        // Four intermediate moves, each a quarter of dx, then a release at the full offset.
        // RunJobs applies the drag before the caller reads the result.
        for (int k = 1; k <= 4; k++) w.MouseMove(from + new Point(dx * k / 4, 0));
        w.MouseUp(from + new Point(dx, 0), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Opens the « ＋ Autre… » menu with the mouse (nothing may lie over the button) and picks an entry by its place.</summary>
    private static void AddOther(Window w, TimelineBar bar, int entry)
    {
        // The « Autre » button is the only button in the bar whose flyout is a MenuFlyout. It is
        // clicked with the mouse so the flyout opens as it does for a user.
        var other = bar.GetLogicalDescendants().OfType<Button>().First(b => b.Flyout is MenuFlyout);
        var at = other.TranslatePoint(new Point(other.Bounds.Width / 2, other.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        var menu = (MenuFlyout)other.Flyout!;
        Until(() => menu.IsOpen);
        // Entries are picked by position, so reordering the menu changes which block each index
        // adds.
        menu.Items.OfType<MenuItem>().ElementAt(entry).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        menu.Hide();
    }

    /// <summary>
    /// Raises Click directly on the first matching button, with no hit test, so it works even when
    /// the button is covered or off screen.
    /// </summary>
    private static void Click(Control root, Func<Button, bool> which) =>
        root.GetLogicalDescendants().OfType<Button>().First(which).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static List<TimelineItem> Saved(MainWindow w, string show)
    {
        // Saves through automation, which must report "ok". The items of every track of the first
        // step are then read back from the file.
        Assert.StartsWith("ok", w.AutomationSave());
        return JsonStore.Load<Show>(show).Steps[0].Tracks.SelectMany(t => t.Items).ToList();
    }

    [AvaloniaFact]
    public void TimelineAddsMovesResizesEditsAndDeletesABlock()
    {
        using var rig = new TestRig();
        var show = ShowFile(rig, "[]");
        var (w, s, bar, tv) = Open(show);
        AddOther(w, bar, 5);                                              // « Noir » : 10 s at the red line
        Until(() => tv.SelectedItem is { Type: "blackout" });
        // The view draws 20 px per second from X0. A new blackout at the line at 0 s ends at 10 s,
        // so X0 + 200 − 3 grabs its right edge. 40 px is +2 s, giving a duration of 12.
        Drag(w, At(tv, w, TimelineView.X0 + 10 * 20 - 3, 37), 40);     // right edge: +2 s
        // Grabbing 50 px in (2.5 s) hits the body. A 60 px drag moves the start by 3 s, to 3.0,
        // and keeps the 12 s duration.
        Drag(w, At(tv, w, TimelineView.X0 + 50, 37), 60);              // body: +3 s
        var it = Assert.Single(Saved(w, show));
        Assert.Equal(("blackout", 3.0, 12.0), (it.Type, it.Start, it.Duration!.Value));
        // 5 s lies inside the block, which now spans 3 s to 15 s. Two quick press-release pairs
        // count as a double click.
        var body = At(tv, w, TimelineView.X0 + 5 * 20, 37);
        for (int k = 0; k < 2; k++) { w.MouseDown(body, MouseButton.Left); w.MouseUp(body, MouseButton.Left); }   // double click: its sheet
        var sheet = HeadlessApp.Until(() => w.OwnedWindows.OfType<BlockPropertiesWindow>().FirstOrDefault());
        // The first text box of the sheet is the start time. After OK, the saved start is 4.
        sheet.GetLogicalDescendants().OfType<TextBox>().First().Text = "4";
        Click(sheet, b => b.Content as string == "OK");
        Until(() => !w.OwnedWindows.Contains(sheet));
        Assert.Equal(4, Assert.Single(Saved(w, show)).Start);
        Click(bar, b => b.Content as string == Loc.T("Supprimer le bloc"));
        Assert.Empty(Saved(w, show));
        // a field typed into, then another block picked before the typing applies: it stays with its block
        AddOther(w, bar, 5);
        var first = HeadlessApp.Until(() => tv.SelectedItem);
        AddOther(w, bar, 5);
        var second = HeadlessApp.Until(() => tv.SelectedItem != first ? tv.SelectedItem : null);
        tv.SelectItem(first);
        bar.GetLogicalDescendants().OfType<NumericUpDown>().ElementAt(2).Value = 1.5m;   // « Fondu entrée (s) »
        tv.SelectItem(second);
        Assert.Equal([1.5, null], Saved(w, show).Select(i => i.FadeIn));
        w.Close();
    }

    [AvaloniaFact]
    public void TimelinePlayerSeeksPlaysFromABlockAndStopsAtTheEnd()
    {
        using var rig = new TestRig();
        var show = ShowFile(rig, """[{"name":"Lumière","items":[{"type":"scene","start":1,"duration":2,"scene":{"groups":[{"group":"pars","dimmer":1,"rgb":[255,0,0]}]}}]}]""");
        var (w, s, bar, tv) = Open(show);
        var e = s.Engine;
        // y 10 is the ruler, and 1.5 × 20 px is 1.5 s. That point is inside the 1–3 s red block,
        // so seeking there pauses the engine with red at 255.
        w.MouseDown(At(tv, w, TimelineView.X0 + 1.5 * 20, 10), MouseButton.Left);     // the ruler: seek into the block
        w.MouseUp(At(tv, w, TimelineView.X0 + 1.5 * 20, 10), MouseButton.Left);
        Until(() => e.Snapshot() is { Paused: true, SecondsInStep: > 1.4 and < 1.6 } && e.RenderFrame[0][1] == 255);
        var play = bar.GetLogicalDescendants().OfType<ToggleButton>().First(b => b.Content as string == "▶");
        play.IsChecked = true;
        play.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Until(() => e.Snapshot() is { Paused: false, SecondsInStep: > 1.8 });
        // Stopping leaves the engine paused. The position must not move by more than 0.05 s over
        // 300 ms.
        play.IsChecked = false;                                                       // stop
        play.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var held = e.Snapshot().SecondsInStep;
        Thread.Sleep(300);
        Assert.True(e.Snapshot().Paused && Math.Abs(e.Snapshot().SecondsInStep - held) < 0.05);
        // Playing again runs to the end of the last block at 3 s, where the player pauses by
        // itself with the red cleared. The position is allowed to pass the end by up to 0.5 s.
        play.IsChecked = true;                                                        // on to the end of the timeline
        play.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Until(() => e.Snapshot() is { Paused: true, SecondsInStep: > 3 } && e.RenderFrame[0][1] == 0);
        Assert.InRange(e.Snapshot().SecondsInStep, 3, 3.5);
        Click(w, b => b.Content as string == Loc.T("GO (Espace)"));                    // the step player: next scene
        Until(() => e.Snapshot().CurrentStep == 1);
        w.AutomationSave();
        w.Close();
    }

    [AvaloniaFact]
    public void BlockEditorsOpenFromTheTimelineAndWriteTheirBlock()
    {
        using var rig = new TestRig();
        // A plug and a robot are declared so their editors have a target to put in the block by
        // default.
        rig.Venue.Plugs = [new PlugDecl { Name = "lampe", Kind = "shelly", Target = "127.0.0.1:1" }];
        rig.Venue.Robots = [new RobotDecl { Name = "R2", Host = "127.0.0.1" }];
        JsonStore.Save(rig.VenuePath, rig.Venue);
        // The image sits in medias/tl, the folder named after the tl.show.json show. The pixel map
        // refers to it by file name only.
        var media = Directory.CreateDirectory(Path.Combine(rig.Dir, "medias", "tl")).FullName;   // the show's media folder
        using (var bmp = new SKBitmap(4, 4))
        {
            bmp.Erase(new SKColor(0, 255, 0));
            using var png = File.Create(Path.Combine(media, "vert.png"));
            bmp.Encode(png, SKEncodedImageFormat.Png, 100);
        }
        var show = ShowFile(rig, "[]");
        var (w, s, bar, tv) = Open(show);
        // Adds the block through the « Autre » entry at the given index and waits for the editor
        // window it opens.
        T Editor<T>(int entry) where T : Window
        {
            AddOther(w, bar, entry);
            return HeadlessApp.Until(() => w.OwnedWindows.OfType<T>().FirstOrDefault());
        }
        void Ok(Window dlg) { Click(dlg, b => b.Content as string == "OK"); Until(() => !w.OwnedWindows.Contains(dlg)); }

        // The entries are picked by index: 10 goto, 7 key wait, 12 plug, 13 robot, 15 dynamic
        // effect, 17 pixel map. Each dialog is confirmed with OK and must close.
        Ok(Editor<StepPickWindow>(10));                                             // « Aller à la scène… » : the next one
        var keyWait = Editor<BlockPropertiesWindow>(7);                             // « Attendre une touche… »
        keyWait.GetLogicalDescendants().OfType<TextBox>().First(t => t.AcceptsReturn).Text = "Prêt ?";
        Ok(keyWait);
        Ok(Editor<PlugBlockWindow>(12));
        Ok(Editor<RobotMaskBlockWindow>(13));
        var dyn = Editor<DynFxWindow>(15);
        dyn.GetLogicalDescendants().OfType<ComboBox>().ElementAt(1).SelectedIndex = Array.IndexOf(DynFx.Shapes, "square");
        Ok(dyn);
        var pix = Editor<PixelMapWindow>(17);
        pix.GetLogicalDescendants().OfType<ComboBox>().ElementAt(1).SelectedIndex = Array.IndexOf(PixelMap.Contents, "image");
        pix.GetLogicalDescendants().OfType<TextBox>().First(t => t.Width == 300).Text = "vert.png";
        Ok(pix);

        // Keying the items by Type requires that each block type appears only once in the saved
        // step.
        var items = Saved(w, show).ToDictionary(i => i.Type);
        Assert.Equal(s.StepRef(1), items["goto"].Ref);
        Assert.Equal("Prêt ?", items["waitkey"].Command);
        // The plug and robot blocks keep the editor's defaults: the first plug with "on", and the
        // first robot with the first catalog action.
        Assert.Equal(("lampe", "on"), (items["plug"].Ref, items["plug"].Command));
        Assert.Equal(("R2", RobotCatalog.Actions[0].Key), (items["robot"].Ref, items["robot"].Command));
        Assert.Equal(("pars", "square"), (items["dynfx"].Fx!.Target, items["dynfx"].Fx!.Shape));
        Assert.Equal(("image", "vert.png"), (items["pixelmap"].Pix!.Content, items["pixelmap"].Pix!.Image));
        // The playing engine renders the green image on the par, so green is above 200 and red is
        // 0.
        Until(() => s.Engine.RenderFrame[0][2] > 200 && s.Engine.RenderFrame[0][1] == 0);   // the image, read through MacImage, on the par
        w.Close();
    }
}
