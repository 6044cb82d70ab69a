using DorviVex.Mac;

namespace DorviVex.Tests;

/// <summary>Music files as the AI windows and the first-show wizard read them: decoding, duration, tempo.</summary>
public class MediaTests
{
    /// <summary>A 10 s mono click track at 120 BPM (a short 1 kHz burst every 0.5 s), 16-bit WAV.</summary>
    private static string ClickTrack(string dir)
    {
        const int rate = 44100;
        var path = Path.Combine(dir, "clic.wav");
        var samples = new short[rate * 10];
        for (int beat = 0; beat < 20; beat++)
            for (int i = 0; i < rate / 50; i++)
                samples[beat * rate / 2 + i] = (short)(20000 * Math.Sin(2 * Math.PI * 1000 * i / rate) * (1 - i / (rate / 50.0)));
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
}
