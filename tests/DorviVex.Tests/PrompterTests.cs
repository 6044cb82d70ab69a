/*
 * Checks the prompter and the spoken-line waits against a speech library loaded from stubs/vosk,
 * whose model folder's transcript.txt sets the words it reports. The static constructor loads that
 * library before any test runs here. Model and MakeModel write model folders, Wav writes a tone
 * followed by silence, and Blocks cuts a WAV into 0.1 s sample arrays. These are fed either
 * through WavMic or straight to SpeechCue.Push. The tests cover turning prompter pages by buttons
 * and conductor keys, following the line being said, releasing a wait only on its own line, and
 * downloading a missing model from a local HTTP server.
 */
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Mac;
using NAudio.Wave;

namespace DorviVex.Tests;

/// <summary>The prompter followed by voice and the spoken-line waits, heard through stubs/vosk (libvosk's
/// stand-in, built by the README's gcc command): its "model" folder holds transcript.txt, the words it hears,
/// one per 0.3 s of sound in the WAV fed to the program's microphone path.</summary>
public class PrompterTests
{
    /// <summary>
    /// The 16 kHz rate drives the WAVs, the microphone's reported rate and the cues' ExternalRate
    /// alike.
    /// </summary>
    const int Rate = 16000;

    /// <summary>
    /// Walks up from the output directory until stubs/vosk is found, then loads libvosk.so once,
    /// before any test in the class runs.
    /// </summary>
    static PrompterTests()
    {
        // Loaded by its soname: the DllImport of "libvosk" then finds it already in the process.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "vosk"))) dir = dir.Parent;
        NativeLibrary.Load(Path.Combine(dir!.FullName, "stubs", "vosk", "libvosk.so"));
    }

    /// <summary>A model folder of this language next to the program, hearing these words.</summary>
    static void Model(string code, string words)
    {
        // The folder sits under vosk next to the program, named after the language's model from
        // SpeechModels.
        var path = Path.Combine(AppContext.BaseDirectory, "vosk", SpeechModels.Get(code).Model);
        MakeModel(path, words);
    }

    static void MakeModel(string path, string words)
    {
        // Only transcript.txt has content; the am and conf folders are created empty.
        Directory.CreateDirectory(Path.Combine(path, "am"));
        Directory.CreateDirectory(Path.Combine(path, "conf"));
        File.WriteAllText(Path.Combine(path, "transcript.txt"), words);
    }

    /// <summary>A WAV: <paramref name="voice"/> seconds of a 220 Hz tone then 2 s of silence.</summary>
    static string Wav(double voice)
    {
        // Each call gets its own temporary folder, so WAVs from different calls never share a
        // path.
        var path = Path.Combine(Directory.CreateTempSubdirectory("dorvivex-wav-").FullName, "mic.wav");
        using var w = new WaveFileWriter(path, new WaveFormat(Rate, 16, 1));
        // The sample count is (voice + 2) × Rate. Wav(3.6) writes 89,600 samples, of which the
        // first 57,600 are a tone at amplitude 0.3.
        for (int i = 0; i < (voice + 2) * Rate; i++)
            w.WriteSample(i < voice * Rate ? (float)(0.3 * Math.Sin(2 * Math.PI * 220 * i / Rate)) : 0f);
        return path;
    }

    /// <summary>The WAV in 0.1 s blocks of 16-bit samples, as a microphone delivers them.</summary>
    static IEnumerable<short[]> Blocks(string wav)
    {
        using var r = new WaveFileReader(wav);
        // 3,200 bytes hold 1,600 16-bit samples, which is 0.1 s at 16 kHz.
        var buf = new byte[Rate / 10 * 2];
        int n;
        while ((n = r.Read(buf, 0, buf.Length)) > 0)
        {
            // Each block holds n / 2 samples, so a short final read gives a shorter block.
            var pcm = new short[n / 2];
            Buffer.BlockCopy(buf, 0, pcm, 0, n);
            yield return pcm;
        }
    }

    /// <summary>A microphone that plays a WAV file.</summary>
    sealed class WavMic(string wav) : IMicSource
    {
        public string Name => "wav";
        public int SampleRate => Rate;
        public event Action<short[], int>? Samples;
        /// <summary>
        /// Start returns at once. A pool thread then raises Samples for every block as fast as the
        /// file reads, not at real-time pace.
        /// </summary>
        public void Start() => Task.Run(() => { foreach (var b in Blocks(wav)) Samples?.Invoke(b, b.Length); });
        public void Dispose() { }
    }

    [AvaloniaFact]
    public void PrompterWindowTurnsTheImportedScriptsPages()
    {
        // The script as the window's import reads it: a .txt with its speakers.
        var dir = Directory.CreateTempSubdirectory("dorvivex-prompter-").FullName;
        var txt = Path.Combine(dir, "script.txt");
        // Two lines use the "NAME : text" form and one uses "@NAME text". Speakers lists each
        // speaker once, ALICE then BOB.
        File.WriteAllText(txt, "ALICE : Bonsoir.\nBOB : Bienvenue.\n@ALICE Merci d'être venus.\n");
        var data = DataLocator.FindDataDir()!;
        File.Copy(Path.Combine(data, "demo.venue.json"), Path.Combine(dir, "demo.venue.json"));
        var show = JsonStore.Load<Show>(Path.Combine(data, "demo-en.show.json"));
        show.Prompter = new PrompterScript { Zone = "plateau", Lines = Prompter.Parse(Prompter.ReadText(txt)) };
        Assert.Equal(["ALICE", "BOB"], Prompter.Speakers(show.Prompter));
        var path = Path.Combine(dir, "prompter.show.json");
        JsonStore.Save(path, show);

        // The conductor's view turns the prompter with the keys set in the remote-keys editor.
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        // conduite.json in the settings folder assigns PageDown and PageUp to the prompter's next
        // and previous keys.
        Directory.CreateDirectory(AccueilSettings.Dir);
        File.WriteAllText(Path.Combine(AccueilSettings.Dir, "conduite.json"), """{ "prompterNextKeys": ["PageDown"], "prompterPrevKeys": ["PageUp"] }""");
        var w = new MainWindow(["--no-welcome", "--no-recovery", "--mute"]);   // with devices: 8091 starts
        w.Show();
        HeadlessApp.SceneList(w);
        Assert.Equal("ok", w.AutomationOpenShow(path));
        w.InvokeMenu(Loc.T("Prompteur…"));
        var win = HeadlessApp.Until(() => w.OwnedWindows.OfType<PrompteurWindow>().FirstOrDefault());
        Button B(string text) => win.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == Loc.T(text));
        // The position line is found by the first five characters of the localised "Écran {0} /
        // {1}" template, formatted with empty arguments.
        string Pos() => win.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").First(t => t.StartsWith(Loc.T("Écran {0} / {1}", "", "")[..5]));
        // Starting from page 1 of 3: Next gives 2, then 3; a third Next stays on 3, and Previous
        // returns to 2.
        foreach (var (b, want) in new[] { ("Suivant ▶", 2), ("Suivant ▶", 3), ("Suivant ▶", 3), ("◀ Précédent", 2) })
        {
            B(b).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The lambda returns "" or null because Until needs a reference type. Null keeps it
            // polling, for at most 5 s.
            HeadlessApp.Until(() => Pos() == Loc.T("Écran {0} / {1}", want, 3) ? "" : null, 5);
        }
        w.InvokeMenu(Loc.T("Mode show"));
        var conductor = HeadlessApp.Until(() => w.OwnedWindows.OfType<ShowWindow>().FirstOrDefault());
        // PageUp sent to the conductor window, not the prompter window, moves the page from 2 back
        // to 1.
        conductor.KeyPress(Avalonia.Input.Key.PageUp, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.PageUp, null);
        conductor.KeyRelease(Avalonia.Input.Key.PageUp, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.PageUp, null);
        HeadlessApp.Until(() => Pos() == Loc.T("Écran {0} / {1}", 1, 3) ? "" : null, 5);
        conductor.Close();
        w.Close();
    }

    [Fact]
    public void VoiceTurnsThePrompterToThePageBeingSaid()
    {
        // The heard words match Alice's third line, which is index 2.
        Model("en", "the river runs softly under the old stone bridge tonight");
        var script = new PrompterScript
        {
            Lines =
            [
                new PrompterLine { Who = "Alice", Text = "Good evening and welcome to our little theatre everyone." },
                new PrompterLine { Who = "Bob", Text = "I have waited three long winters for this moment to come." },
                new PrompterLine { Who = "Alice", Text = "The river runs softly under the old stone bridge tonight." },
            ],
        };
        // The callboard on port 8091 holds the prompter state that the voice moves.
        using var cb = new CallboardServer(CallboardPages.Page, 8091, CallboardPages.Control);
        cb.SetPrompter(script, false);
        // 3.6 s of tone at one word per 0.3 s gives room for 12 words, enough for all ten before
        // the 2 s of silence.
        using var voice = new MacPrompterVoice(cb, script, () => new WavMic(Wav(3.6)), "en");
        // Polls for up to 10 s; on failure the message shows what the voice heard.
        Assert.True(SpinWait.SpinUntil(() => cb.PrompterState.Pos == 2, 10000), voice.Heard);
    }

    [Fact]
    public void LineWaitReleasesOnlyOnceItsLineIsSaid()
    {
        // The German model hears six words, which 2 s of tone covers (6 × 0.3 s = 1.8 s).
        Model("de", "ich bin der könig von england");
        using var cue = new SpeechCue { ExternalRate = Rate, Language = () => "de" };
        var released = new List<string>();
        cue.Release += released.Add;

        // Start takes a key, the expected line and a number, separated by U+001F. Here the
        // expected line differs from what is heard.
        cue.Start("autre\u001FGuten Morgen meine Damen und Herren\u001F0");
        foreach (var b in Blocks(Wav(2))) cue.Push(b, b.Length);
        // This is checked straight after the pushes, so any release must already have fired during
        // them, as the second cue relies on.
        Assert.Empty(released);

        // The expected line has the same words as those heard, differing only in case, so the wait
        // releases with its key "roi".
        cue.Start("roi\u001FIch bin der König von England\u001F0");
        foreach (var b in Blocks(Wav(2))) cue.Push(b, b.Length);
        Assert.Equal(["roi"], released);
    }

    [Fact]
    public void MissingModelIsDownloadedThenFound()
    {
        var lang = SpeechModels.Get("it");
        // The download's destination under LocalApplicationData is deleted first, so Find starts
        // with no Italian model.
        var user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DorviVex", "vosk", lang.Model);
        if (Directory.Exists(user)) Directory.Delete(user, true);
        Assert.Null(SpeechModels.Find("it"));

        // The model's zip, served on 127.0.0.1 where DORVIVEX_VOSK_URL points.
        var src = Directory.CreateTempSubdirectory("dorvivex-zip-").FullName;
        MakeModel(Path.Combine(src, "m", lang.Model), "buongiorno");
        var zip = Path.Combine(src, "m.zip");
        ZipFile.CreateFromDirectory(Path.Combine(src, "m"), zip);
        // Binding to port 0 gets a free port from the system. The listener is stopped at once so
        // that HttpListener can take the port.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start(); int p = ((IPEndPoint)port.LocalEndpoint).Port; port.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{p}/");
        http.Start();
        // Answers a single request: the model's zip for /<model>.zip, or an empty 404 for any
        // other path.
        _ = Task.Run(async () =>
        {
            var c = await http.GetContextAsync();
            var body = c.Request.Url!.AbsolutePath == $"/{lang.Model}.zip" ? File.ReadAllBytes(zip) : [];
            c.Response.StatusCode = body.Length > 0 ? 200 : 404;
            c.Response.Close(body, false);
        });
        // Points model downloads at the local server.
        Environment.SetEnvironmentVariable("DORVIVEX_VOSK_URL", $"http://127.0.0.1:{p}");
        try
        {
            // With no model present, constructing a listener throws instead of starting.
            Assert.Throws<SpeechModelMissingException>(() => new SpeechListener(Rate, null, "it"));
            using var cue = new SpeechCue { ExternalRate = Rate, Language = () => "it" };
            cue.Start("k\u001Fbuongiorno\u001F0");
            // The cue reports a problem and does not listen, while the download goes on without
            // blocking Start.
            Assert.NotNull(cue.Problem);
            Assert.False(cue.Listening);
            // Passes once the unpacked model is found in the user folder; the failure message is
            // the cue's problem text.
            Assert.True(SpinWait.SpinUntil(() => SpeechModels.Find("it") == user, 10000), cue.Problem);
        }
        finally
        {
            // The URL is cleared and the model removed even on failure, so later tests start with
            // no URL and no Italian model.
            Environment.SetEnvironmentVariable("DORVIVEX_VOSK_URL", null);
            if (Directory.Exists(user)) Directory.Delete(user, true);
        }
    }
}
