/*
 * Drives a show session through each of its remote inputs from loopback clients and checks how the
 * engine reacts. The inputs are OSC over UDP, the HTTP web remote, WebSocket tablets and callboard
 * displays, the TCP automation port, captured GO keys and raw MIDI bytes. Most tests open the demo
 * show or the main window, start one server, send commands, then poll with Until until the step,
 * blackout or output bytes change. Off runs awaited network calls on a pool thread while the
 * headless UI keeps pumping. The timecode tests build LTC audio and MTC quarter frames by hand and
 * feed them to the decoders.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Mac;
using static DorviVex.Tests.Waiting;

namespace DorviVex.Tests;

/// <summary>The remotes: OSC, web remote, follow-spot tablets, backstage displays, automation port,
/// remote GO keys and conductor, MIDI mappings, timecode (LTC, MTC).</summary>
public class RemotesTests
{
    /// <summary>
    /// Opens the bundled English demo with routes from default MacSettings; callers dispose it with
    /// using, which closes the session and what it started.
    /// </summary>
    private static ShowSession Demo() =>
        ShowSession.Open(Path.Combine(DataLocator.FindDataDir()!, "demo-en.show.json"), new MacSettings().RoutesFor);

    /// <summary>Runs <paramref name="work"/> off the UI thread while the UI jobs it waits on keep running.</summary>
    private static T Off<T>(Func<Task<T>> work)
    {
        // Task.Run moves the awaits off the UI thread, so the server jobs they wait on can still
        // run there.
        var t = Task.Run(work);
        // Pumps UI jobs until the task completes; returning the task rather than null is what ends
        // the wait.
        HeadlessApp.Until(() => t.IsCompleted ? t : null);
        // GetAwaiter().GetResult() rethrows the task's own exception instead of wrapping it in an
        // AggregateException.
        return t.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Before the first GO the step is -1, as the web remote test asserts; steps are 0-based.
    /// </summary>
    private static int Step(ShowSession s) => s.Engine.Snapshot().CurrentStep;

    [AvaloniaFact]
    public void OscDrivesTheShowAndSendsFeedback()
    {
        using var s = Demo();
        // Feedback goes to loopback on OscFeedbackPort, which the test binds below to read what
        // the remote sends back.
        var settings = new MacSettings { OscEnabled = true, OscLocalOnly = true, OscFeedbackHost = "127.0.0.1" };
        using var remote = new MacRemote(settings, () => s, () => s.ConductorGo());
        remote.StartOsc();
        // Bound before any command is sent, so feedback for every command has a socket to land in.
        using var feedback = new UdpClient(new IPEndPoint(IPAddress.Loopback, settings.OscFeedbackPort));
        using var tx = new UdpClient();
        void Send(string address, params object[] args)
        {
            var b = OscCodec.Encode(OscMessage.Of(address, args));
            tx.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, settings.OscPort));
        }

        // GO from the unstarted state (-1) lands on step 0.
        Send("/dorvivex/go");
        Until(() => Step(s) == 0);
        // OSC scene numbers are 1-based: scene 3 selects step 2.
        Send("/dorvivex/scene", 3);
        Until(() => Step(s) == 2);
        Send("/dorvivex/blackout", 1);
        Send("/dorvivex/pause");
        // The engine applies commands asynchronously, so both flags are polled together.
        Until(() => s.Engine.Blackout && s.Engine.Paused);

        var seen = new List<OscMessage>();
        var ep = new IPEndPoint(IPAddress.Any, 0);
        Until(() =>
        {
            // Drains every pending datagram on each poll, because feedback can arrive across
            // several datagrams and Parse can return more than one message.
            while (feedback.Available > 0) { var d = feedback.Receive(ref ep); seen.AddRange(OscCodec.Parse(d, d.Length)); }
            // Feedback also reports the scene 1-based: step 2 comes back as scene 3.
            return seen.Any(m => m.Address == "/dorvivex/scene" && m.Number(0) == 3)
                && seen.Any(m => m.Address == "/dorvivex/blackout" && m.Number(0) == 1);
        });
        // The scene name is sent as a separate address with the name as a string argument.
        Assert.Contains(seen, m => m.Address == "/dorvivex/scene/name" && (string)m.Args[0] == "Song");
    }

    [AvaloniaFact]
    public void WebRemoteRefusesAWrongPinAndItsGoAdvancesTheShow()
    {
        using var s = Demo();
        // The PIN is checked on every API call, including /api/state.
        var settings = new MacSettings { WebRemoteEnabled = true, WebRemoteLocalOnly = true, WebRemotePin = "4321" };
        using var remote = new MacRemote(settings, () => s, () => s.ConductorGo());
        remote.StartWeb();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{settings.WebRemotePort}") };

        // With the wrong PIN the server answers 403 and the GO is not run, so the step stays at
        // -1.
        var refused = Off(() => http.GetAsync("/api/do?c=go&pin=0000"));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal(-1, Step(s));

        // Only the side effect matters here; the step changes later, hence the wait.
        Off(() => http.GetStringAsync("/api/do?c=go&pin=4321"));
        Until(() => Step(s) == 0);
        var state = JsonDocument.Parse(Off(() => http.GetStringAsync("/api/state?pin=4321"))).RootElement;
        // State reports the current scene 1-based (step 0 is scene 1) and the next scene's name.
        Assert.Equal(1, state.GetProperty("scene").GetInt32());
        Assert.Equal("Opening", state.GetProperty("next").GetString());
        // The root path serves the remote page, whose GO button calls run('go').
        Assert.Contains("run('go')", Off(() => http.GetStringAsync("/")));
    }

    [AvaloniaFact]
    public void TabletAimMovesTheMovingHeadItDrives()
    {
        using var s = Demo();
        using var p = new MacPoursuite(() => s);
        // Routes the session's live overlay through the tablet server, so tablet aims reach the
        // engine's output.
        s.LiveOverlay = (m, v) => p.AddOverlay(m, v);
        // Start returns null on success and a message otherwise.
        Assert.Null(p.Start());
        using var ws = new ClientWebSocket();
        Off(async () => { await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{MacPoursuite.Port}/ws"), default); return 0; });
        // Waits until the server has registered exactly this one tablet.
        Until(() => p.Connected().Count == 1);
        var lyre = s.Patch.Venue.Fixtures.Single(f => f.Id == "lyre-1");
        var other = s.Patch.Venue.Fixtures.Single(f => f.Id == "lyre-2");
        // Reads the head's first four channels; the address is 1-based, the engine's Peek index is
        // 0-based.
        byte[] Head(PatchedFixture f) => Enumerable.Range(f.Address - 1, 4).Select(a => s.Engine.Peek(f.Universe, a)).ToArray();
        // The tablet is keyed by its IP and made to drive only lyre-1, then activated; an inactive
        // tablet is not expected to move anything.
        p.SetLyre("127.0.0.1", lyre.Id, true);
        p.SetActive("127.0.0.1", true);

        byte[] Aim(double u, double v)
        {
            // Builds the aim JSON with the invariant culture so 0.2 is not written as 0,2.
            Off(async () => { await ws.SendAsync(Encoding.UTF8.GetBytes(FormattableString.Invariant($"{{\"t\":\"aim\",\"u\":{u},\"v\":{v}}}")), WebSocketMessageType.Text, true, default); return 0; });
            // Waits until the server has stored the new U under its Gate lock, so the overlay
            // below uses this aim.
            Until(() => { lock (p.Gate) return p.Tablets["127.0.0.1"].U == u; });
            int n = s.Patch.UniverseCount;
            var mask = Enumerable.Range(0, n).Select(_ => new byte[512]).ToArray();
            var vals = Enumerable.Range(0, n).Select(_ => new byte[512]).ToArray();
            // Calls the overlay directly on empty buffers to learn which values it writes; it
            // returns true when it wrote any.
            Assert.True(p.AddOverlay(mask, vals));
            // Takes the four bytes from Address-1 up to Address+3, the same span Head reads.
            var want = vals[lyre.Universe][(lyre.Address - 1)..(lyre.Address + 3)];
            Until(() => Head(lyre).SequenceEqual(want));     // what the engine sends out
            return want;
        }
        var otherBefore = Head(other);
        var a = Aim(0.2, 0.3);
        var b = Aim(0.8, 0.7);
        // Two different aim points must give different head values.
        Assert.NotEqual(a, b);
        Assert.Equal(otherBefore, Head(other));      // the head the tablet does not drive stays with the scene
    }

    private static string Display(string zone)
    {
        using var ws = new ClientWebSocket();
        // Blocking Wait is used because these callboard tests are plain Facts with no UI thread to
        // keep free.
        ws.ConnectAsync(new Uri($"ws://127.0.0.1:8091/ws?zone={zone}"), default).Wait();
        return Next(ws);
    }

    private static string Next(ClientWebSocket ws)
    {
        var buf = new byte[8192];
        // A 5-second token makes a silent server fail the test instead of hanging it.
        var r = ws.ReceiveAsync(buf, new CancellationTokenSource(5000).Token).Result;
        // A JSON message without a msg property is returned as its raw text; non-JSON text makes
        // Parse throw.
        return JsonDocument.Parse(buf.AsMemory(0, r.Count)).RootElement.TryGetProperty("msg", out var m) ? m.GetString()! : Encoding.UTF8.GetString(buf, 0, r.Count);
    }

    [Fact]
    public void BackstageDisplayShowsItsZoneText()
    {
        using var cb = new CallboardServer(CallboardPages.Page, 8091, CallboardPages.Control);
        // The zone list is ';'-separated and followed by the 0x1F unit separator and the text, so
        // regie and loges both get this line.
        cb.Dispatch("regie;loges\u001fStand by GO 1");
        cb.Dispatch("plateau\u001fActe 2");
        Assert.Equal("Stand by GO 1", Display("regie"));
        Assert.Equal("Acte 2", Display("plateau"));
        // A zone that was never sent anything gets an empty message.
        Assert.Equal("", Display("foyer"));
        using var http = new HttpClient();
        // A plain HTTP request for a zone gets the display's HTML page.
        Assert.StartsWith("<!doctype html>", http.GetStringAsync("http://127.0.0.1:8091/?zone=regie").Result);
    }

    [Fact]
    public void PrompterRemoteTurnsThePageOnItsZone()
    {
        using var cb = new CallboardServer(CallboardPages.Page, 8091, CallboardPages.Control);
        // The script targets zone plateau with names hidden.
        cb.SetPrompter(new PrompterScript
        {
            Zone = "plateau", ShowNames = false,
            Lines = [new PrompterLine { Who = "Alice", Text = "Bonsoir." }, new PrompterLine { Who = "Bob", Text = "Bienvenue." }],
        }, false);
        using var display = new ClientWebSocket();
        display.ConnectAsync(new Uri("ws://127.0.0.1:8091/ws?zone=plateau"), default).Wait();
        // A display on the prompter's zone first receives the current line, the first one.
        Assert.EndsWith("Bonsoir.", Next(display));
        using var phone = new ClientWebSocket();
        // ctl=prompteur opens a control connection, whose first message carries the whole script.
        phone.ConnectAsync(new Uri("ws://127.0.0.1:8091/ws?ctl=prompteur"), default).Wait();
        Assert.Contains("Bienvenue.", Next(phone));            // the script
        phone.SendAsync(Encoding.UTF8.GetBytes("next"), WebSocketMessageType.Text, true, default).Wait();
        Assert.EndsWith("Bienvenue.", Next(display));
        Assert.Equal(1, cb.PrompterState.Pos);
        // The control page on /prompteur connects back through /ws.
        Assert.Contains("/ws", new HttpClient().GetStringAsync("http://127.0.0.1:8091/prompteur").Result);
    }

    [AvaloniaFact]
    public void PrompterPagesStayServedWhenTheShowIsOpenedAgain()
    {
        var dir = Directory.CreateTempSubdirectory("dorvivex-prompter-").FullName;
        var data = DataLocator.FindDataDir()!;
        // The venue is copied next to the saved show so the show can find it when opened from the
        // temp directory.
        File.Copy(Path.Combine(data, "demo.venue.json"), Path.Combine(dir, "demo.venue.json"));
        var show = JsonStore.Load<Show>(Path.Combine(data, "demo-en.show.json"));
        // A prompter script in the show makes opening it start the callboard server on 8091.
        show.Prompter = new PrompterScript { Zone = "plateau", Lines = [new PrompterLine { Text = "Bonsoir." }] };
        var path = Path.Combine(dir, "prompter.show.json");
        JsonStore.Save(path, show);
        var w = new MainWindow(["--no-welcome", "--no-recovery", "--mute"]);   // with devices: the servers start
        w.Show();
        HeadlessApp.SceneList(w);
        Assert.Equal("ok", w.AutomationOpenShow(path));
        // Opening the same show a second time must still succeed and leave the prompter page
        // reachable afterwards.
        Assert.Equal("ok", w.AutomationOpenShow(path));     // the new show opens while the old one still holds 8091
        using var http = new HttpClient();
        Assert.Contains("/ws", Off(() => http.GetStringAsync("http://127.0.0.1:8091/prompteur")));
        w.Close();
    }

    [AvaloniaFact]
    public void AutomationPortDrivesTheProgram()
    {
        // Opens the French demo explicitly rather than reusing whichever show another test left
        // open.
        var w = HeadlessApp.OpenMain(Path.Combine(DataLocator.FindDataDir()!, "demo-fr.show.json"));   // not the last show of another test
        HeadlessApp.SceneList(w);
        // Port 0 lets the OS pick a free port; the listener is stopped so the automation server
        // can bind that number.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        new MacAutomation(w, w.InvokeMenu).Start(port);
        var replies = Off(async () =>
        {
            using var c = new TcpClient();
            await c.ConnectAsync(IPAddress.Loopback, port);
            var r = new StreamReader(c.GetStream());
            var wr = new StreamWriter(c.GetStream()) { AutoFlush = true };
            // The protocol answers each command line with one reply line, so every Ask pairs one
            // write with one read.
            async Task<string> Ask(string line) { await wr.WriteLineAsync(line); return (await r.ReadLineAsync())!; }
            // Replies: 0 ping, 1 step before GO, 2 go; later 3 step after GO, 4 blackout, 5
            // unknown command.
            var got = new List<string> { await Ask("ping"), await Ask("step"), await Ask("go") };
            // Polls up to 100 times, 50 ms apart (about 5 s), until the step reply differs from
            // the one before GO.
            for (int i = 0; i < 100 && await Ask("step") == got[1]; i++) await Task.Delay(50);
            got.Add(await Ask("step"));
            got.Add(await Ask("blackout 1"));
            got.Add(await Ask("bogus"));
            return got;
        });
        Assert.StartsWith("ok ", replies[0]);
        // Strips "ok " from the first step reply and expects one more: "ok 1" before GO means "ok
        // 2" after.
        Assert.Equal("ok " + (int.Parse(replies[1][3..]) + 1), replies[3]);    // the open show sits on its selected scene
        Assert.StartsWith("ok", replies[4]);
        Assert.StartsWith("err", replies[5]);
        w.Close();
    }

    [AvaloniaFact]
    public void CapturedRemoteKeyDrivesTheConductor()
    {
        // Starts with Space as GO, Back as previous and N as blackout, and two empty lists.
        var editor = new RemoteEditorWindow(["Space"], ["Back"], ["N"], [], []);
        editor.Show();
        Button Named(string text) => editor.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);
        // The first "+ Touche…" button belongs to the GO section, so the key pressed next is added
        // to GO.
        Named(Loc.T("+ Touche…")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));   // the GO section comes first
        editor.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
        Named("OK").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var r = editor.Result!.Value;
        // The captured key is appended after the existing one.
        Assert.Equal(["Space", "F5"], r.Go);

        using var s = Demo();
        // Passes the edited key lists to the show window, which maps key presses to conductor
        // actions.
        var keys = new ConduiteSettings { GoKeys = r.Go, PrevKeys = r.Prev, BlackoutKeys = r.Blackout };
        var show = new ShowWindow(() => s, keys);
        show.Show();
        // F5 is now a GO key: the step moves from -1 to 0.
        show.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
        Until(() => Step(s) == 0);
        // N toggles blackout on the spot, so no wait is needed.
        show.KeyPress(Key.N, RawInputModifiers.None, PhysicalKey.N, "n");
        Assert.True(s.Engine.Blackout);
        show.Close();
    }

    [AvaloniaFact]
    public void ControllerBytesRunTheirMappings()
    {
        var w = HeadlessApp.OpenMain();
        // Reads MainWindow's private fields by reflection.
        object? Field(string name) => typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w);
        var platform = (MacPlatform)Field("platform")!;
        // The session field is filled after the window opens, so it is polled.
        var s = HeadlessApp.Until(() => Field("session") as ShowSession);
        MidiMapping[] mappings =
        [
            new() { Kind = "note", Channel = 1, Number = 36, Action = "go" },
            new() { Kind = "note", Channel = 0, Number = 38, Action = "scene", Arg = "4" },
            new() { Kind = "cc", Channel = 1, Number = 7, Action = "blackout" },
        ];
        // Added to the live settings and removed in the finally block so later tests see the
        // original mappings.
        platform.Settings.MidiMappings.AddRange(mappings);
        // A controller's input joined as StartMidi joins it: the bytes it reads split by Feed, each event to OnMidi.
        var input = (MacMidiInput)RuntimeHelpers.GetUninitializedObject(typeof(MacMidiInput));
        var onMidi = typeof(MacPlatform).GetMethod("OnMidi", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Each parsed event goes to the platform's handler under the device name "nanoPAD".
        input.Received += (_, e) => onMidi.Invoke(platform, ["nanoPAD", e]);
        var feed = typeof(MacMidiInput).GetMethod("Feed", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Feed takes a buffer and its length, as a device read would give them.
        void Bytes(params byte[] b) => feed.Invoke(input, [b, b.Length]);
        try
        {
            // The opened window's session must have reached step 0 before bytes are fed.
            Until(() => Step(s) == 0);
            // Note-on on channel 1 (status 0x90), note 36: the first mapping's GO moves step 0 to
            // 1.
            Bytes(0x90, 36, 100);                                       // GO
            Until(() => Step(s) == 1);
            // 0x9A is note-on on channel 11; the second mapping's channel 0 matches it, and the
            // 0xF8 clock bytes between the data bytes are skipped. Scene 4 selects step 3.
            Bytes(0xF8, 0x9A, 38, 0xF8, 90);                            // any channel, clock bytes inside
            Until(() => Step(s) == 3);
            // CC 7 at 127 on channel 1 turns blackout on.
            Bytes(0xB0, 7, 127);
            Assert.True(s.Engine.Blackout);
            // Without a new status byte, 0xB0 carries over: CC 7 at 0 turns blackout off.
            Bytes(7, 0);                                                // running status
            Assert.False(s.Engine.Blackout);
        }
        finally
        {
            platform.Settings.MidiMappings.RemoveAll(mappings.Contains);
            w.Close();
        }
    }

    // ------------------------------------------------------------------ timecode

    /// <summary>Linear timecode at 48 kHz: <paramref name="count"/> biphase-mark frames from h:m:s:f.</summary>
    private static float[] Ltc(int h, int m, int s, int f, int fps, int count, bool drop = false)
    {
        const int rate = 48000;
        // Samples per bit with 80 bits per frame: 48000/(25·80) = 24 at 25 fps, 20 at 30 fps.
        int perBit = rate / (fps * 80);
        // 4800 zero samples, a tenth of a second, before the first frame.
        var samples = new List<float>(new float[rate / 10]);   // a short silence first
        float level = 0.5f;
        // at counts frames from midnight: 1:00:04:20 at 25 fps is 3604·25+20 = 90120.
        for (int k = 0, at = ((h * 60 + m) * 60 + s) * fps + f; k < count; k++, at++)
        {
            (h, m, s, f) = (at / fps / 3600 % 24, at / fps / 60 % 60, at / fps % 60, at % fps);
            var bits = new int[80];
            // BCD digits are written least significant bit first.
            void Bcd(int pos, int len, int v) { for (int i = 0; i < len; i++) bits[pos + i] = v >> i & 1; }
            Bcd(0, 4, f % 10); Bcd(8, 2, f / 10); bits[10] = drop ? 1 : 0;
            Bcd(16, 4, s % 10); Bcd(24, 3, s / 10);
            Bcd(32, 4, m % 10); Bcd(40, 3, m / 10);
            Bcd(48, 4, h % 10); Bcd(56, 2, h / 10);
            // The 16-bit sync word fills bits 64–79, also least significant bit first.
            Bcd(64, 16, 0b1011_1111_1111_1100);
            foreach (var b in bits)
            {
                // Biphase mark: the level flips at the start of every bit, and a 1 flips it again
                // halfway through.
                level = -level;
                for (int i = 0; i < perBit; i++)
                {
                    if (b == 1 && i == perBit / 2) level = -level;
                    samples.Add(level);
                }
            }
        }
        return samples.ToArray();
    }

    private static string WavOf(float[] samples)
    {
        var path = Path.Combine(HeadlessApp.Home, "ltc.wav");
        using var w = new BinaryWriter(File.Create(path));
        // A 44-byte header for 16-bit mono PCM; the RIFF size is 36 plus the data bytes.
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt "u8);
        // Byte rate 96000 = 48000 Hz × 2 bytes, block align 2, 16 bits per sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Length * 2);
        // The ±0.5 levels become ±16383.
        foreach (var x in samples) w.Write((short)(x * 32767));
        return path;
    }

    [AvaloniaFact]
    public void LtcFromAWavPicksTheSceneToPlay()
    {
        var wav = File.ReadAllBytes(WavOf(Ltc(1, 0, 4, 20, 25, 10)));
        // Reads the samples back after the 44-byte header and scales them by 1/32768.
        var pcm = new float[(wav.Length - 44) / 2];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = BitConverter.ToInt16(wav, 44 + 2 * i) / 32768f;
        var decoder = new LtcDecoder(48000);
        var frames = new List<Timecode>();
        decoder.Frame += (tc, _) => frames.Add(tc);
        decoder.Process(pcm);
        var last = frames.Last();
        // Ten frames from 1:00:04:20 end at 1:00:05:04 (frames 20 to 29, with 25 rolling to the
        // next second).
        Assert.Equal(new Timecode(1, 0, 5, 4, 25), last);      // the last frame is read at the next one's first edge
        var drop = new LtcDecoder(48000);
        // This decoder adds to the same list, so Last below is its frame.
        drop.Frame += (tc, _) => frames.Add(tc);
        drop.Process(Ltc(0, 1, 0, 2, 30, 4, drop: true));
        Assert.Equal(29.97, frames.Last().Fps);                 // the drop-frame bit of a 30 i/s signal

        using var s = Demo();
        // Step 1 starts at 3600 s (1:00:00:00), step 2 at 3610 s.
        s.Show.Steps[1].TcStart = 3600;
        s.Show.Steps[2].TcStart = 3610;
        using var platform = new MacPlatform(() => s, _ => { });
        // 1:00:05:04 is 3605 + 4/25 = 3605.16 s: inside step 1, 5.16 s after its start.
        var (step, offset) = platform.SceneAtTimecode(last.Seconds)!.Value;
        Assert.Equal(1, step);
        Assert.Equal(5.16, offset, 3);
        // 3599 s comes before step 1's start, so no scene is found.
        Assert.Null(platform.SceneAtTimecode(3599));
    }

    /// <summary>The eight quarter frames of h:m:s:f at 25 i/s, piece 0 first.</summary>
    private static int[] Quarters(int h, int m, int s, int f) =>
        [0x00 | f & 15, 0x10 | f >> 4, 0x20 | s & 15, 0x30 | s >> 4, 0x40 | m & 15, 0x50 | m >> 4, 0x60 | h & 15, 0x70 | 1 << 1 | h >> 4];

    [Fact]
    public void MtcQuarterFramesRebuildTheTimeAndAGapWaitsForTheNextStart()
    {
        var mtc = new MtcDecoder();
        var got = new List<Timecode>();
        mtc.Time += got.Add;
        foreach (var q in Quarters(1, 2, 3, 4)) mtc.QuarterFrame(q);
        // Pieces of 1:02:03:04 give frame 6: the frame read plus the two frames the eight pieces
        // took.
        Assert.Equal([new Timecode(1, 2, 3, 6, 25)], got);          // two frames after piece 0
        var gap = Quarters(1, 2, 3, 6);
        // Piece 4 (minutes, low nibble) is left out, so the run is incomplete and reports no time.
        foreach (var q in gap.Where((_, i) => i != 4)) mtc.QuarterFrame(q);
        // A reversed run does not rebuild a time either.
        foreach (var q in gap.Reverse()) mtc.QuarterFrame(q);         // played backwards
        Assert.Single(got);
        // A complete forward run starting on piece 0 reports again, this time frame 8 + 2.
        foreach (var q in Quarters(1, 2, 3, 8)) mtc.QuarterFrame(q);
        Assert.Equal(new Timecode(1, 2, 3, 10, 25), got.Last());
    }

    [Fact]
    public void MidiMapTurnsEventsIntoCommands()
    {
        // Both helpers use channel 0; Cmd gives the mapping the event's own number, so it always
        // matches that event's number.
        static MidiEvent Note(int n, int v) => new(0x90, 0, n, v);
        static MidiEvent Cc(int n, int v) => new(0xB0, 0, n, v);
        static string? Cmd(string action, MidiEvent e, string? arg = null) =>
            MidiMap.ToCommand(new MidiMapping { Action = action, Arg = arg!, Number = e.Data1 }, e)?.ToString();

        Assert.Equal("/dorvivex/go", Cmd("go", Note(1, 90)));
        Assert.Null(Cmd("go", Note(1, 0)));                          // note on at 0 is a release
        // For a CC, GO fires at values of 64 and above.
        Assert.Equal("/dorvivex/go", Cmd("go", Cc(1, 64)));
        Assert.Null(Cmd("go", Cc(1, 63)));
        // A blackout CC sets the state from the same threshold: 100 gives 1, 10 gives 0.
        Assert.Equal("/dorvivex/blackout 1", Cmd("blackout", Cc(2, 100)));
        Assert.Equal("/dorvivex/blackout 0", Cmd("blackout", Cc(2, 10)));
        Assert.Equal("/dorvivex/blackout", Cmd("blackout", Note(2, 1)));   // a button toggles
        Assert.Equal("/dorvivex/scene 12", Cmd("scene", Note(3, 1), "12"));
        // Scene 0 is not a valid 1-based scene, so no command is built.
        Assert.Null(Cmd("scene", Note(3, 1), "0"));
        // Arg "2.12" names universe 2, channel 12; CC 127 is scaled to 255, and a note-off (0x80)
        // gives 0.
        Assert.Equal("/dorvivex/fader 2 12 255", Cmd("fader", Cc(4, 127), "2.12"));
        Assert.Equal("/dorvivex/fader 2 12 0", Cmd("fader", new MidiEvent(0x80, 0, 4, 64), "2.12"));
        // Channel 513 is past the 512 channels of a universe.
        Assert.Null(Cmd("fader", Cc(4, 127), "1.513"));
        // An argument that does not parse gives a bare release; "1/7" is passed on as two numbers.
        Assert.Equal("/dorvivex/release", Cmd("release", Note(5, 1), "x"));
        Assert.Equal("/dorvivex/release 1 7", Cmd("release", Note(5, 1), "1/7"));

        var m = new MidiMapping { Kind = "cc", Channel = 3, Number = 9, Device = "nanoKONTROL2" };
        // Device names match regardless of case; mapping channel 3 is the event's 0-based channel
        // 2.
        Assert.True(m.Matches("NANOKONTROL2", new MidiEvent(0xB0, 2, 9, 1)));
        Assert.False(m.Matches("nanoKONTROL2", new MidiEvent(0xB0, 0, 9, 1)));    // channel
        Assert.False(m.Matches("other", new MidiEvent(0xB0, 2, 9, 1)));
        Assert.False(m.Matches("nanoKONTROL2", new MidiEvent(0x90, 2, 9, 1)));   // kind
        Assert.False(new MidiMapping { Kind = "cc", Channel = 0 }.Matches("", new MidiEvent(0xB0, 0, 0, 1)));   // not learnt

        var st = new MidiMap.State(Scene: 2, Paused: false, Blackout: false, Live: true, GoAllowed: true);
        // Play is lit while a scene is running and goes off at scene 0.
        Assert.True(MidiMap.LedOn(new MidiMapping { Action = "play" }, st));
        Assert.False(MidiMap.LedOn(new MidiMapping { Action = "play" }, st with { Scene = 0 }));
        // A scene mapping is lit when its argument is the current scene.
        Assert.True(MidiMap.LedOn(new MidiMapping { Action = "scene", Arg = "2" }, st));
    }
}
