using DorviVex.Mac;

namespace DorviVex.Tests;

/// <summary>Music files as the AI windows and the first-show wizard read them: decoding, duration, tempo.</summary>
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

    [Fact]
    public void SoundToLightFindsTheBeatOfLiveSamples()
    {
        var x = Clicks().Select(v => v / 32768f).ToArray();
        var beat = new Core.BeatAnalyzer(Rate);
        int onsets = 0;
        beat.Onset += _ => onsets++;
        for (int i = 0; i < x.Length; i += 512)                  // as the capture hands its buffers over
            beat.Process(x.AsSpan(i, Math.Min(512, x.Length - i)));
        Assert.InRange(beat.Bpm, 118, 122);
        Assert.InRange(onsets, 17, 21);
    }
}
