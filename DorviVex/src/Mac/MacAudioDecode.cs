/*
 * Decodes sound files outside the Windows media stack, which the core's AudioAnalysis.Decode needs.
 * ffmpeg (beside the program, in /usr/bin, /usr/local/bin or Homebrew's folder) turns any format
 * into mono 32-bit float at 44.1 kHz on its standard output, reads a duration from its banner, and
 * writes the WAV copies that robot and mask voices use. Without ffmpeg only .wav files are read,
 * through NAudio's WaveFileReader.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DorviVex.Core;
using NAudio.Wave;

namespace DorviVex.Mac;

/// <summary>
/// Décodage des sons pour l'analyse musicale, la durée des fichiers et les copies WAV :
/// ffmpeg quand il est là, sinon les seuls .wav.
/// </summary>
public static class MacAudioDecode
{
    /// <summary>Taux du décodage par ffmpeg ; l'analyse le ramène elle-même à 22,05 kHz.</summary>
    const int Rate = 44100;

    /// <summary>Chemin de ffmpeg, ou null s'il n'est pas installé.</summary>
    static string? Ffmpeg => new[]
    {
        Path.Combine(AppContext.BaseDirectory, "ffmpeg"), "/usr/bin/ffmpeg", "/usr/local/bin/ffmpeg", "/opt/homebrew/bin/ffmpeg",
    }.FirstOrDefault(File.Exists);

    static bool IsWav(string path) => path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase);

    static ProcessStartInfo Start(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>Analyse musicale d'un fichier son (tempo, temps, sections...).</summary>
    public static AudioAnalysis Analyze(string path)
    {
        var (samples, rate) = Decode(path);
        var result = AudioAnalysis.Analyze(samples, rate);
        result.File = Path.GetFileName(path);
        return result;
    }

    /// <summary>Le son en mono float (moyenne des canaux) et son taux d'échantillonnage.</summary>
    static (float[] Samples, int SampleRate) Decode(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException(Loc.T("Fichier introuvable : {0}", path), path);
        var ffmpeg = Ffmpeg;
        if (ffmpeg == null)
        {
            if (!IsWav(path))
                throw new InvalidOperationException(Loc.T("ffmpeg absent : seuls les .wav sont analysés (sudo apt install ffmpeg)"));
            using var reader = new WaveFileReader(path);
            var sp = reader.ToSampleProvider();
            int ch = sp.WaveFormat.Channels;
            var buffer = new float[sp.WaveFormat.SampleRate * ch];
            var mono = new List<float>();
            int read;
            while ((read = sp.Read(buffer, 0, buffer.Length)) > 0)
                for (int i = 0; i + ch <= read; i += ch)
                {
                    float s = 0;
                    for (int c = 0; c < ch; c++) s += buffer[i + c];
                    mono.Add(s / ch);
                }
            return (mono.ToArray(), sp.WaveFormat.SampleRate);
        }
        using var p = Process.Start(Start(ffmpeg, "-nostdin", "-v", "error", "-i", path, "-vn", "-ac", "1", "-ar",
            Rate.ToString(CultureInfo.InvariantCulture), "-f", "f32le", "-")) ?? throw new InvalidOperationException("ffmpeg");
        // stderr is drained in the background so a chatty ffmpeg cannot block on a full pipe.
        var errors = p.StandardError.ReadToEndAsync();
        using var bytes = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(bytes);
        p.WaitForExit();
        if (p.ExitCode != 0 || bytes.Length == 0)
            throw new InvalidOperationException(Loc.T("Décodage impossible : {0}", errors.Result.Trim() is { Length: > 0 } e ? e : Path.GetFileName(path)));
        var samples = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes.GetBuffer(), 0, samples, 0, samples.Length * 4);
        return (samples, Rate);
    }

    /// <summary>Durée du fichier en secondes, null si elle ne se lit pas.</summary>
    public static Task<double?> Duration(string path) => Task.Run<double?>(() =>
    {
        try
        {
            var ffmpeg = Ffmpeg;
            if (ffmpeg == null)
            {
                if (!IsWav(path)) return null;
                using var reader = new WaveFileReader(path);
                return reader.TotalTime.TotalSeconds;
            }
            // Without an output file ffmpeg exits with an error after printing the banner, where
            // "Duration: 00:03:12.34" is read.
            using var p = Process.Start(Start(ffmpeg, "-nostdin", "-hide_banner", "-i", path));
            if (p == null) return null;
            string banner = p.StandardError.ReadToEnd();
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            var m = Regex.Match(banner, @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
            if (!m.Success) return null;
            double secs = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 3600
                + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 60
                + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            return secs > 0 ? secs : null;
        }
        catch (Exception ex)
        {
            AppLog.Warn("audio", Loc.T("Durée illisible : {0} ({1})", Path.GetFileName(path), ex.Message));
            return null;
        }
    });

    /// <summary>
    /// Nom du fichier WAV à utiliser pour <paramref name="file"/> du dossier des médias : le
    /// fichier lui-même s'il est déjà en WAV, sinon une copie « nom.wav » faite par ffmpeg (refaite
    /// si l'original est plus récent). Null si la conversion échoue.
    /// </summary>
    public static string? EnsureWav(string mediaDir, string file)
    {
        if (IsWav(file)) return file;
        string src = Path.Combine(mediaDir, file);
        string name = Path.GetFileNameWithoutExtension(file) + ".wav";
        string dest = Path.Combine(mediaDir, name);
        try
        {
            if (File.Exists(dest) && File.GetLastWriteTimeUtc(dest) >= File.GetLastWriteTimeUtc(src)) return name;
            if (!File.Exists(src) || Ffmpeg is not { } ffmpeg) return null;
            using var p = Process.Start(Start(ffmpeg, "-nostdin", "-v", "error", "-y", "-i", src, "-vn", dest));
            if (p == null) return null;
            var errors = p.StandardError.ReadToEndAsync();
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode == 0 && File.Exists(dest)) return name;
            AppLog.Warn("audio", Loc.T("Conversion en WAV impossible : {0} ({1})", file, errors.Result.Trim()));
        }
        catch (Exception ex)
        {
            AppLog.Warn("audio", Loc.T("Conversion en WAV impossible : {0} ({1})", file, ex.Message));
        }
        return null;
    }
}
