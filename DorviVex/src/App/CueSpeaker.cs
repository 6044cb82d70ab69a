using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;
using Path = System.IO.Path;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }
    private struct RECT { public int Left, Top, Right, Bottom; }
    private delegate bool MonitorEnum(IntPtr hMon, IntPtr hdc, ref RECT rc, IntPtr data);
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    private enum Workspace { None, Light, Write, Custom1, Custom2 }
    private enum ZoneGesture { None, Trace, Move, Resize, Rotate }
}

/// <summary>Speaks prompter lines with neural French voices (fr-FR / fr-BE / fr-CA / fr-CH) synthesised
/// by edge-tts into a local cache, falling back to installed Windows voices.</summary>
public sealed class CueSpeaker : IDisposable
{
    public sealed record VoiceInfo(string Name, bool Female, string Label);

    /// <summary>The cast: French neural voices from four regions, the monolingual <c>*Neural</c> ones
    /// only — the Multilingual models would let lines jump between languages.</summary>
    public static readonly VoiceInfo[] Neural =
    [
        new("fr-FR-HenriNeural",       false, "Henri (France)"),
        new("fr-FR-DeniseNeural",      true,  "Denise (France)"),
        new("fr-BE-GerardNeural",      false, "Gérard (Belgique)"),
        new("fr-BE-CharlineNeural",    true,  "Charline (Belgique)"),
        new("fr-CH-FabriceNeural",     false, "Fabrice (Suisse)"),
        new("fr-CH-ArianeNeural",      true,  "Ariane (Suisse)"),
        new("fr-CA-AntoineNeural",     false, "Antoine (Québec)"),
        new("fr-CA-SylvieNeural",      true,  "Sylvie (Québec)"),
        new("fr-CA-JeanNeural",        false, "Jean (Québec)"),
        new("fr-CA-ThierryNeural",     false, "Thierry (Québec)"),
        new("fr-FR-EloiseNeural",      true,  "Éloïse (France, enfant)"),
    ];

    public static bool IsNeural(string voice) => voice.EndsWith("Neural", StringComparison.OrdinalIgnoreCase);
    // Multilingual voices are never handed out automatically: a saved one is replaced by a regional voice.
    public static bool SwitchesLanguage(string voice) => voice.Contains("Multilingual", StringComparison.OrdinalIgnoreCase);

    public static List<string> WindowsVoices()
    {
        try
        {
            using var synth = new System.Speech.Synthesis.SpeechSynthesizer();
            return synth.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo.Name).ToList();
        }
        catch { return []; }
    }

    static readonly HashSet<string> FemaleNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "MARIE", "SYLVIE", "JEANNE", "ANNE", "SOPHIE", "JULIE", "CLAIRE", "LUCIE", "ALICE", "EMMA",
        "LEA", "CHLOE", "CAMILLE", "NATHALIE", "ISABELLE", "CATHERINE", "MADAME", "MME", "MADEMOISELLE",
        "LA", "ELLE", "FEMME", "MERE", "FILLE",
    };

    public static bool LooksFemale(string name)
    {
        var words = Prompter.Key(name).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Any(FemaleNames.Contains)
            || words.LastOrDefault() is { } last && (last.EndsWith("INE") || last.EndsWith("ETTE") || last.EndsWith("ELLE") || last.EndsWith("IE") || last.EndsWith("ANNE"));
    }

    /// <summary>The voice of each speaking character of the script: the one saved in the rehearsal,
    /// else an unused neural voice, of the character's apparent gender when possible. The rehearsed
    /// role gets none.</summary>
    public static Dictionary<string, string> Voices(PrompterScript s)
    {
        var rehearsal = s.Rehearsal;
        var voices = rehearsal?.Voices ?? [];
        // Distinct characters should not share a voice: voices already saved are taken.
        var used = new HashSet<string>(voices.Values.Where(v => !SwitchesLanguage(v)), StringComparer.OrdinalIgnoreCase);
        var by = new Dictionary<string, string>();
        foreach (var who in Prompter.Speakers(s))
        {
            // The rehearsed role is spoken by the user: it needs no voice.
            if (rehearsal is not null && Prompter.Key(who) == Prompter.Key(rehearsal.Role)) continue;
            var key = Prompter.Key(who);
            var saved = voices.GetValueOrDefault(key);
            // A saved voice stays pinned to the character, unless it is a Multilingual one.
            if (saved is not null && saved.Length > 0 && !SwitchesLanguage(saved)) by[key] = saved;
            else
            {
                bool female = LooksFemale(who);
                var choice = Neural.FirstOrDefault(n => n.Female == female && !used.Contains(n.Name))
                    ?? Neural.FirstOrDefault(n => !used.Contains(n.Name)) ?? Neural[0];
                by[key] = choice.Name;
                used.Add(choice.Name);
            }
        }
        return by;
    }

    /// <summary>Gives every character of the script its own voice and records it in the rehearsal, so
    /// that later edits don't change who says what. Returns whether anything was recorded.</summary>
    public static bool AssignVoices(PrompterScript s)
    {
        if (s.Rehearsal is not { } rehearsal) return false;
        bool changed = false;
        foreach (var (who, voice) in Voices(s))
            if (!rehearsal.Voices.TryGetValue(who, out var saved) || SwitchesLanguage(saved))
            {
                rehearsal.Voices[who] = voice;
                changed = true;
            }
        return changed;
    }

    public static string VoiceOf(PrompterScript s, string who)
        => Voices(s).GetValueOrDefault(Prompter.Key(who)) ?? Neural[0].Name;

    public static string CacheDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorviVex", "voix-prompteur");

    public static string ClipPath(string voice, string text)
        => Path.Combine(CacheDir, Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(voice + "\n" + text.Trim()))).ToLowerInvariant() + ".mp3");

    public static bool HasClip(string voice, string text) => !IsNeural(voice) || File.Exists(ClipPath(voice, text));

    const string Log = "prompteur";

    /// <summary>The Python interpreter that has edge-tts; "" once it was searched for in vain.</summary>
    static string? python;
    /// <summary>edge-tts driver: the line travels over standard input rather than the command line, so
    /// apostrophes and quotes need no escaping; the voice is the first argument and the MP3 goes to
    /// standard output.</summary>
    const string PyScript = """
import sys,asyncio,edge_tts
async def m():
    t=sys.stdin.buffer.read().decode('utf-8')
    o=sys.stdout.buffer
    async for c in edge_tts.Communicate(t,sys.argv[1]).stream():
        if c['type']=='audio': o.write(c['data'])
    o.flush()
asyncio.run(m())
""";
    /// <summary>Clips the synthesis service refused (<c>NoAudioReceived</c>): remembered instead of
    /// being retried.</summary>
    static readonly HashSet<string> refused = [];
    static readonly object pyLock = new();

    public static string? EdgeTtsPython()
    {
        lock (pyLock)
        {
            if (python is not null) return python.Length > 0 ? python : null;
            python = "";
            foreach (var candidate in new[] { "python", "py" })
                try { if (Run(candidate, ["-c", "import edge_tts"], null, 15000).Item1 == 0) { python = candidate; break; } }
                catch { }
            if (python.Length == 0) AppLog.Warn(Log, Loc.T("edge-tts introuvable (pip install edge-tts) : les répliques seront dites par une voix Windows."));
            return python.Length > 0 ? python : null;
        }
    }

    /// <summary>Synthesises a line into the cache unless it is already there. A line the service refuses
    /// (<c>NoAudioReceived</c>) is remembered and refused at once next time; other errors, such as a
    /// network failure, are not remembered.</summary>
    public static void MakeClip(string voice, string text, CancellationToken ct = default)
    {
        string p = ClipPath(voice, text);
        if (File.Exists(p)) return;
        lock (refused)
            if (refused.Contains(p)) throw new InvalidOperationException(Loc.T("réplique refusée par le service de synthèse"));
        try { MakeClipNow(voice, text, p, ct); }
        catch (InvalidOperationException e) when (e.Message.Contains("NoAudioReceived"))
        {
            lock (refused) refused.Add(p);
            throw;
        }
    }

    /// <summary>Runs edge-tts with a one-minute timeout. Writes to a temporary name and moves it in one
    /// piece, so an interruption never leaves a partial clip in the cache.</summary>
    static void MakeClipNow(string voice, string text, string path, CancellationToken ct)
    {
        var (code, audio, err) = Run(EdgeTtsPython() ?? throw new InvalidOperationException(Loc.T("edge-tts introuvable (pip install edge-tts)")), ["-c", PyScript, voice], System.Text.Encoding.UTF8.GetBytes(text.Trim()), 60000, ct);
        if (code != 0 || audio.Length < 512) throw new InvalidOperationException(Loc.T("synthèse impossible : {0}", (err.Trim().Split('\n').LastOrDefault() ?? code.ToString())));
        Directory.CreateDirectory(CacheDir);
        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, audio);
        File.Move(tmp, path, true);
    }

    static (int Code, byte[] Out, string Err) Run(string exe, string[] args, byte[]? stdin, int timeoutMs, CancellationToken ct = default)
    {
        var start = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args)
            start.ArgumentList.Add(a);
        start.Environment["PYTHONIOENCODING"] = "utf-8";
        using var p = Process.Start(start) ?? throw new InvalidOperationException(exe);
        var output = new MemoryStream();
        var drain = p.StandardOutput.BaseStream.CopyToAsync(output);
        var errDrain = p.StandardError.ReadToEndAsync();
        if (stdin is not null) p.StandardInput.BaseStream.Write(stdin);
        p.StandardInput.Close();
        // Cancelling the token kills the process instead of waiting for it.
        using (ct.Register(() => { try { p.Kill(); } catch { } }))
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } throw new TimeoutException(exe); }
        drain.Wait(5000);
        ct.ThrowIfCancellationRequested();
        return (p.ExitCode, output.ToArray(), errDrain.Wait(2000) ? errDrain.Result : "");
    }

    /// <summary>The distinct lines of the script with their voice, as the prompter reads them.</summary>
    public static List<(string Voice, string Text)> Needed(PrompterScript s)
    {
        var voices = Voices(s);
        return [.. Prompter.Pages(s).SelectMany(p => Prompter.ToRead(s, p))
            .Select(q => (voices.GetValueOrDefault(Prompter.Key(q.Who)) ?? Neural[0].Name, q.Text))
            .Distinct()];
    }

    /// <summary>How many of the lines to play already have their clip.</summary>
    public static (int Ready, int Total) Readiness(PrompterScript s)
    {
        var lines = Needed(s);
        return (lines.Count(x => HasClip(x.Voice, x.Text)), lines.Count);
    }

    readonly object gate = new();
    CancellationTokenSource? playing;

    public bool Busy { get { lock (gate) return playing is not null; } }

    /// <summary>Why the last line fell back to a Windows voice or could not be read at all.</summary>
    public string? LastProblem { get; private set; }

    public void Play(IReadOnlyList<(string Voice, string Text)> lines, Action<bool> done, int delayMs = 0, Action<int>? onLine = null)
    {
        CancellationTokenSource cts;
        lock (gate) { playing?.Cancel(); playing = cts = new(); }
        Task.Run(() =>
        {
            bool complete = true;
            try
            {
                if (delayMs > 0) Task.Delay(delayMs, cts.Token).Wait();
                for (int i = 0; i < lines.Count; i++)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    try { onLine?.Invoke(i); } catch { }   // the playhead moves with what is being read
                    if (!Say(lines[i].Voice, lines[i].Text, cts.Token)) complete = false;
                }
                Task.Delay(150, cts.Token).Wait();          // short tail after the last line
            }
            catch (Exception e) when (e is OperationCanceledException or { InnerException: OperationCanceledException })
            {
                complete = false;                           // asked to stop, whatever the wrapper type
            }
            catch (Exception e)
            {
                complete = false;
                LastProblem = e.Message;
                AppLog.Warn(Log, Loc.T("Lecture de la réplique impossible : {0}", e.Message));
            }
            bool current;
            lock (gate) { current = ReferenceEquals(playing, cts); if (current) playing = null; }
            if (current) done(complete);                    // a stopped playback counts as not complete
            cts.Dispose();
        });
    }

    public void Stop()
    {
        lock (gate) { playing?.Cancel(); playing = null; }
    }

    /// <returns>True once the line has been spoken, by its neural voice or, failing that, by a Windows
    /// voice.</returns>
    bool Say(string voice, string text, CancellationToken ct)
    {
        if (IsNeural(voice))
        {
            try
            {
                MakeClip(voice, text, ct);   // throws, instead of going mute, when the service refuses
                using var player = new NAudio.Wave.MediaFoundationReader(ClipPath(voice, text));
                PlayAll(Trimmed(player.ToSampleProvider()), ct);
                LastProblem = null;
                return true;
            }
            catch (OperationCanceledException) { throw; }   // asked to stop: never swapped for a Windows voice
            catch (Exception e) { ct.ThrowIfCancellationRequested(); LastProblem = e.Message; AppLog.Warn(Log, Loc.T("Voix {0} indisponible ({1}) : voix Windows à la place.", voice, e.Message)); }
        }
        using var wav = new MemoryStream();
        using (var synth = new System.Speech.Synthesis.SpeechSynthesizer())
        {
            var installed = synth.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo).ToList();
            var pick = installed.FirstOrDefault(v => v.Name == voice) ?? installed.FirstOrDefault(v => v.Culture.TwoLetterISOLanguageName == "fr");
            if (pick is not null) synth.SelectVoice(pick.Name);
            synth.SetOutputToWaveStream(wav);
            synth.Speak(text);
        }
        wav.Position = 0;
        using var reader = new NAudio.Wave.WaveFileReader(wav);
        // Windows' TTS pads every line with silence at both ends.
        PlayAll(Trimmed(reader.ToSampleProvider()), ct);
        return true;
    }

    /// <summary>Removes the engine's leading and trailing silences (threshold ≈ −40 dB). A line with no
    /// sound at all is left as is rather than emptied out.</summary>
    static NAudio.Wave.ISampleProvider Trimmed(NAudio.Wave.ISampleProvider src)
    {
        var samples = new List<float>();
        var buf = new float[8192];
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0) samples.AddRange(buf.AsSpan(0, n).ToArray());
        var all = samples.ToArray();
        int ch = src.WaveFormat.Channels, rate = src.WaveFormat.SampleRate * ch;
        const float floor = 0.01f;
        int a = Array.FindIndex(all, x => Math.Abs(x) >= floor), b = Array.FindLastIndex(all, x => Math.Abs(x) >= floor);
        if (a < 0) return new ArraySamples(src.WaveFormat, all, 0, all.Length);
        a = Math.Max(0, a - rate * 30 / 1000) / ch * ch;     // 30 ms before the attack
        b = Math.Min(all.Length, b + rate * 80 / 1000) / ch * ch;   // 80 ms of tail
        return new ArraySamples(src.WaveFormat, all, a, b - a);
    }

    sealed class ArraySamples(NAudio.Wave.WaveFormat format, float[] data, int start, int count) : NAudio.Wave.ISampleProvider
    {
        int pos = start;
        readonly int end = start + count;
        public NAudio.Wave.WaveFormat WaveFormat => format;
        public int Read(float[] buffer, int offset, int wanted)
        {
            int n = Math.Min(wanted, end - pos);
            if (n <= 0) return 0;
            Array.Copy(data, pos, buffer, offset, n);
            pos += n;
            return n;
        }
    }

    /// <summary>Plays through WASAPI in shared mode. Blocks until done or cancelled; rethrows a playback
    /// error.</summary>
    static void PlayAll(NAudio.Wave.ISampleProvider source, CancellationToken ct)
    {
        using var output = new NAudio.Wave.WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, 60);
        using var stopped = new ManualResetEventSlim();
        Exception? failed = null;
        output.PlaybackStopped += (_, e) => { failed = e.Exception; stopped.Set(); };
        output.Init(new NAudio.Wave.SampleProviders.SampleToWaveProvider16(source));
        output.Play();
        WaitHandle.WaitAny([stopped.WaitHandle, ct.WaitHandle]);
        if (!stopped.IsSet) output.Stop();
        ct.ThrowIfCancellationRequested();
        if (failed is not null) throw failed;
    }

    public void Dispose() => Stop();
}
