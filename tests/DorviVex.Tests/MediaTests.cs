using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using DorviVex.Core;
using DorviVex.Mac;
using static DorviVex.Tests.Waiting;

namespace DorviVex.Tests;

/// <summary>
/// Music files as the AI windows and the first-show wizard read them: decoding, duration, tempo; and, from the
/// program's start, sound and video through LibVLC and live capture, on a private PulseAudio daemon.
/// </summary>
public class MediaTests
{
    /// <summary>A 10 s mono click track at 120 BPM (a short 1 kHz burst every 0.5 s), 16-bit WAV.</summary>
    private const int Rate = 44100;

    private static short[] Clicks()
    {
        var samples = new short[Rate * 10];
        for (int beat = 0; beat < 20; beat++)
            for (int i = 0; i < Rate / 50; i++)
                samples[beat * Rate / 2 + i] = (short)(20000 * Math.Sin(2 * Math.PI * 1000 * i / Rate) * (1 - i / (Rate / 50.0)));
        return samples;
    }

    private static string ClickTrack(string dir)
    {
        const int rate = Rate;
        var path = Path.Combine(dir, "clic.wav");
        var samples = Clicks();
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        return path;
    }

    [Fact]
    public async Task MusicFileIsConvertedTimedAndItsTempoFound()
    {
        var dir = Directory.CreateTempSubdirectory("dorvivex-media-").FullName;
        var wav = ClickTrack(dir);
        var ogg = Path.Combine(dir, "clic.ogg");
        using (var p = System.Diagnostics.Process.Start("ffmpeg", ["-nostdin", "-v", "error", "-y", "-i", wav, "-c:a", "libvorbis", ogg]))
            p!.WaitForExit();

        Assert.Equal("clic.wav", MacAudioDecode.EnsureWav(dir, "clic.wav"));   // already WAV: used as it is
        File.Delete(wav);
        Assert.Equal("clic.wav", MacAudioDecode.EnsureWav(dir, "clic.ogg"));   // converted beside the original
        Assert.True(File.Exists(wav));

        Assert.InRange(await MacAudioSink.ProbeDuration(ogg) ?? 0, 9.9, 10.1);
        var a = MacAudioDecode.Analyze(ogg);
        Assert.InRange(a.Duration, 9.9, 10.1);
        Assert.InRange(a.Bpm, 118, 122);
        Assert.InRange(a.Beats.Count, 17, 21);
    }

    /// <summary>A show of three scenes on the test rig; <paramref name="media"/> is the second scene's block (on <paramref name="screen"/>), if any.</summary>
    private static string Show(TestRig rig, string? media, string screen = "")
    {
        var dir = Directory.CreateDirectory(Path.Combine(rig.Dir, "medias", "media")).FullName;
        ClickTrack(dir);
        var block = media == null ? "" : $$"""
            "tracks":[{"name":"Media","items":[{"type":"media","start":0,"duration":10,"ref":"{{media}}","screen":"{{screen}}"}]}],
            """;
        var path = Path.Combine(rig.Dir, "media.show.json");
        File.WriteAllText(path, $$$"""
            {"schemaVersion":1,"name":"Media","venue":"Test","steps":[
             {"name":"A","trigger":"go","final":{"groups":[{"group":"pars","dimmer":1}]}},
             {"name":"B","trigger":"go",{{{block}}}"final":{}},
             {"name":"C","trigger":"go","final":{}}]}
            """);
        return path;
    }

    private static MainWindow Open(params string[] args)
    {
        var w = new MainWindow(["--no-welcome", "--no-recovery", .. args]);
        w.Show();
        return w;
    }

    private static object Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    private static ShowSession Session(MainWindow w) => HeadlessApp.Until(() => Field(w, "session") as ShowSession);

    [AvaloniaFact]
    public void SceneSoundPlaysIntoTheSinkAtTheMasterVolumeUntilStopAll()
    {
        using var rig = new TestRig();
        using var pulse = new NullAudio();
        var show = Show(rig, "clic.wav");
        var w = Open("--no-devices", show);
        Session(w);
        w.AutomationVolume(50);
        Until(() => w.AutomationStep() == 0);                       // the first scene is up: a GO before would only reach it
        w.AutomationGo();                                           // scene B and its sound
        Until(() => pulse.Pactl("list", "sink-inputs").Contains(": 32768 /  50%"));   // the master slider at 50
        Assert.InRange(pulse.Peak("dv_out.monitor"), 1000, 32767);  // clicks heard on the sink
        var stop = w.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == Loc.T("🔇 Couper les sons"));
        stop.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Until(() => pulse.Pactl("list", "short", "sink-inputs").Trim() == "");
        w.Close();

        var muted = Open("--no-devices", "--mute", show);            // --mute: the master is 0
        Session(muted);
        Until(() => muted.AutomationStep() == 0);
        muted.AutomationGo();
        Until(() => pulse.Pactl("list", "sink-inputs").Contains(": 0 /   0%"));
        muted.Close();
    }

    [AvaloniaFact]
    public void VideoBlockPlaysOnItsScreenWindowAndInThePreview()
    {
        using var rig = new TestRig();
        rig.Venue.Screens = [new Core.Files.ScreenDecl { Name = "Écran", Monitor = 1, Place = new() }];
        Core.Files.JsonStore.Save(rig.VenuePath, rig.Venue);
        var show = Show(rig, "mire.mp4", "Écran");
        using (var p = Process.Start("ffmpeg", ["-nostdin", "-v", "error", "-y", "-f", "lavfi", "-i", "color=c=red:s=320x240:d=10",
                   "-c:v", "mpeg4", Path.Combine(rig.Dir, "medias", "media", "mire.mp4")]))
            p!.WaitForExit();
        var w = Open("--no-devices", "--mute", "--windowed-video", show);
        var video = Field(Session(w).Audio, "forward");             // the video sink behind the sound's
        w.AutomationView("3d");                                     // the 3D view previews the screens
        Until(() => w.AutomationStep() == 0);
        w.AutomationGo();
        var screens = (System.Collections.IDictionary)Field(video, "screens");
        var screen = HeadlessApp.Until(() => screens[1] as Window);
        Until(() => ((Image)screen.Content!).Source is WriteableBitmap { PixelSize: { Width: 320, Height: 240 } });   // the clip's frames
        Assert.Equal(960, screen.Width);                            // a window on monitor 1, not the whole screen
        var feeds = (System.Collections.IDictionary)Field(Field(w, "screenSim"), "feeds");
        Until(() => feeds["Écran"] is { } f && f.GetType().GetProperty("Bitmap")!.GetValue(f) is WriteableBitmap { PixelSize.Width: 320 });
        w.Close();
        Until(() => !screen.IsVisible);                             // quitting closes the screen windows too
    }

    [AvaloniaFact]
    public void SoundToLightHearsTheTempoOfTheSourceAndGoesOnItsBeats()
    {
        using var rig = new TestRig();
        using var pulse = new NullAudio();
        var w = Open("--mute", Show(rig, null));                    // devices on: the capture is one
        var platform = (MacPlatform)Field(w, "platform");
        Assert.True(w.InvokeMenu(Loc.T("Son-lumière et tempo…")));
        var win = HeadlessApp.Until(() => w.OwnedWindows.OfType<SoundToLightWindow>().FirstOrDefault());
        var tap = win.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "TAP");
        for (int i = 0; i < 3; i++, Thread.Sleep(600)) tap.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("tap", platform.Tempo.Source);
        Assert.InRange(platform.Tempo.Bpm, 95, 101);                // tapped every 0.6 s
        win.GetVisualDescendants().OfType<TextBox>().Last().Text = "4";   // GO every 4 beats
        win.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == Loc.T("▶ Écouter et moduler"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Until(() => platform.SoundToLightOn);
        using var play = pulse.Play("dv_in", Path.Combine(rig.Dir, "medias", "media", "clic.wav"));
        Until(() => platform.Tempo.Source == "audio" && Session(w).Engine.Snapshot().CurrentStep == 2);
        Assert.InRange(platform.Tempo.Bpm, 118, 122);
        w.Close();
        Assert.False(platform.SoundToLightOn);
        platform.Settings.S2lAutoGoBeats = 0;
        platform.Settings.Save();
    }
}

/// <summary>
/// A private PulseAudio daemon (Debian's pulseaudio, run as the test's child): the null sink dv_out is the default
/// output; what is played into the null sink dv_in comes back as the source dv_mic, the default input. This
/// process (libpulse in VLC and in the capture included) points at it through PULSE_SERVER.
/// </summary>
internal sealed class NullAudio : IDisposable
{
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    private readonly string dir = Directory.CreateTempSubdirectory("dorvivex-pulse-").FullName;
    private readonly Process daemon;

    public NullAudio()
    {
        var socket = Path.Combine(dir, "native");
        var psi = new ProcessStartInfo("pulseaudio") { RedirectStandardError = true };
        foreach (var a in new[] { "-n", "--daemonize=no", "--exit-idle-time=-1", "--use-pid-file=no",
                     "--load=module-null-sink sink_name=dv_out", "--load=module-null-sink sink_name=dv_in",
                     "--load=module-remap-source master=dv_in.monitor source_name=dv_mic",
                     $"--load=module-native-protocol-unix socket={socket} auth-anonymous=1" })
            psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = psi.Environment["XDG_RUNTIME_DIR"] = dir;
        daemon = Process.Start(psi)!;
        daemon.ErrorDataReceived += (_, _) => { };
        daemon.BeginErrorReadLine();
        Environment.SetEnvironmentVariable("PULSE_SERVER", "unix:" + socket);   // for the children (pactl)
        setenv("PULSE_SERVER", "unix:" + socket, 1);                            // for libpulse in this process
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!Pactl("info").Contains("Default Source: dv_mic"))
        {
            if (DateTime.UtcNow > until || daemon.HasExited) throw new InvalidOperationException("pulseaudio did not start");
            Thread.Sleep(100);
        }
    }

    private static Process Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["LC_ALL"] = "C";
        return Process.Start(psi)!;
    }

    public string Pactl(params string[] args)
    {
        using var p = Start("pactl", args);
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }

    /// <summary>The loudest sample heard on a source over a second and a half.</summary>
    public int Peak(string source)
    {
        using var p = Start("parec", "-d", source, "--raw", "--format=s16le", "--channels=1", "--rate=8000");
        var buf = new byte[24000];
        int n = 0;
        while (n < buf.Length && p.StandardOutput.BaseStream.Read(buf, n, buf.Length - n) is > 0 and var r) n += r;
        p.Kill();
        return Enumerable.Range(0, n / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(buf, 2 * i)));
    }

    /// <summary>Plays a file into a sink; disposing the result stops it.</summary>
    public IDisposable Play(string sink, string file) => new Killer(Start("paplay", "-d", sink, file));

    private sealed class Killer(Process p) : IDisposable
    {
        public void Dispose() { if (!p.HasExited) p.Kill(); p.Dispose(); }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PULSE_SERVER", null);
        unsetenv("PULSE_SERVER");
        daemon.Kill();
        daemon.WaitForExit();
        try { Directory.Delete(dir, true); } catch { }
    }
}
