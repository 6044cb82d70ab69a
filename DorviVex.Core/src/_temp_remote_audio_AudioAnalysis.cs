/*
 * Decodes an audio file to mono samples and derives, offline, the timing and structure used for
 * lighting cues: tempo, beat and downbeat times, a per-beat energy string, onsets, strong hits,
 * the end of the music and loudness/register sections. Analyze(path) decodes and then calls
 * Analyze(samples, rate), which computes one 1024-point spectrum per 10 ms hop and derives from it
 * per-frame spectral flux, loudness, a bass sum and 24 log-band magnitudes. The normalized flux
 * goes through Tempo, RefineGrid and TrackBeats in that order, and then PickOnsets; the band
 * magnitudes feed Structure, whose section bounds are then snapped to nearby downbeats. A second
 * static class builds a fixed three-step DMX demo sequence of level tables for four 512-channel
 * universes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NAudio.Wave;

namespace DorviVex.Core;

/// <summary>
/// Analyse audio hors temps réel : tempo, battements, sections de volume (+ registre), hits.
/// Décodage MP3/WAV via MediaFoundationReader.
///
/// Analyse signal pour cue sheets DMX : flux spectral sur une grille de temps de 10 ms,
/// estimation du BPM par auto-corrélation + tracking dynamique des battements, détection des
/// downbeats, et segmentation structurelle (nouveauté d'une matrice d'auto-similarité de
/// couleurs spectrales, par blocs de 0,5 s).
/// </summary>
public sealed class AudioAnalysis
{
    /// <summary>Pas de la grille fine interne, en secondes.</summary>
    private const double Grid = 0.01;

    /// <summary>Durée d'un bloc de la segmentation structurelle, en secondes.</summary>
    private const double BlockSeconds = 0.5;

    /// <summary>Nombre de bandes spectrales (log) des couleurs.</summary>
    private const int Bands = 24;

    /// <summary>
    /// Only the file name, set by the path overload; it stays empty when samples are analysed
    /// directly.
    /// </summary>
    public string File = "";
    /// <summary>
    /// Sample count divided by the rate after downsampling; each halving drops the last sample of
    /// an odd-length signal, so this can fall short of the source length by a few samples.
    /// </summary>
    public double Duration;

    /// <summary>BPM estimé.</summary>
    public double Bpm;

    /// <summary>Fin de la musique (après le dernier battement non calme), en secondes.</summary>
    public double MusicEnd;

    /// <summary>Battements en secondes (suivis sur la grille fine interne Grid).</summary>
    public List<double> Beats = [];

    /// <summary>Downbeats (premier temps des mesures) en secondes.</summary>
    public List<double> Downbeats = [];

    /// <summary>Sections structurelles.</summary>
    public List<Section> Sections = [];

    /// <summary>Breaks / drops (instants forts et isolés) en secondes.</summary>
    public List<double> Hits = [];

    /// <summary>
    /// Vignette d'énergie par battement : un chiffre 0..9 par tick de Beats
    /// (normalisé par le maximum de la chanson entière).
    /// Longueur = Beats.Count.
    /// </summary>
    public string BeatEnergy = "";

    /// <summary>
    /// Onsets (pics d'énergie locaux isolés), en secondes.
    /// </summary>
    public List<double> Onsets = [];

    /// <summary>
    /// Start and End are in seconds. Consecutive sections share a boundary, which stays shared
    /// after downbeat snapping because both sides are moved together.
    /// </summary>
    public sealed class Section
    {
        public double Start;
        public double End;

        /// <summary>Niveau sonore moyen relatif à la moyenne de la chanson (1 = moyenne).</summary>
        public double Level;

        /// <summary>Texture dominante : <c>"grave"</c>, <c>"medium"</c> ou <c>"aigu"</c>.</summary>
        public string Register = "";
    }

    // ------------------------------------------------------------------ decode

    /// <summary>
    /// Décode un fichier audio en mono float (downmix), au taux d'échantillonnage natif.
    /// Retourne (samples, sampleRate).
    /// </summary>
    public static (float[] Samples, int SampleRate) Decode(string path)
    {
        using var reader = new NAudio.Wave.MediaFoundationReader(path);
        var sp = reader.ToSampleProvider();
        int ch = sp.WaveFormat.Channels;
        int sr = sp.WaveFormat.SampleRate;
        // The buffer holds one second of interleaved samples (sr * ch floats) per Read call.
        var buffer = new float[sr * ch];
        // Capacity is preallocated for 240 s of mono audio; longer files make the list grow past
        // it.
        var mono = new List<float>(sr * 240);
        int read;
        while ((read = sp.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Only complete interleaved groups of ch samples within one read are averaged; a
            // trailing incomplete group is not.
            for (int i = 0; i + ch <= read; i += ch)
            {
                float s = 0;
                for (int c = 0; c < ch; c++) s += buffer[i + c];
                // Downmix by averaging channels: a stereo pair (0.4, 0.2) gives 0.3.
                mono.Add(s / ch);
            }
        }
        return (mono.ToArray(), sr);
    }

    /// <summary>Analyse un fichier audio.</summary>
    public static AudioAnalysis Analyze(string path)
    {
        var (x, sr) = Decode(path);
        var result = Analyze(x, sr);
        result.File = Path.GetFileName(path);
        return result;
    }

    /// <summary>Analyse des samples mono.</summary>
    public static AudioAnalysis Analyze(float[] x, int sr)
    {
        // Réduction d'échantillonnage simple : moyenne de 2 samples tant que sr >= 40 kHz
        while (sr >= 40000)
        {
            // Each pass averages adjacent pairs and halves the rate, so 44100 becomes 22050, 48000
            // becomes 24000, and 96000 takes two passes down to 24000; an odd final sample is
            // dropped.
            var half = new float[x.Length / 2];
            for (int i = 0; i < half.Length; i++) half[i] = 0.5f * (x[2 * i] + x[2 * i + 1]);
            x = half;
            sr /= 2;
        }

        var result = new AudioAnalysis { Duration = (double)x.Length / sr };

        // Samples per 10 ms hop: 240 at 24000 Hz, and 220 at 22050 Hz because Math.Round sends
        // 220.5 to the even neighbour.
        int hop = (int)Math.Round(Grid * sr);
        const int nfft = 1024;
        int bins = nfft / 2 + 1;
        // One frame per full 1024-sample window, with at least one frame even for very short
        // input, which is then zero-padded. Example: 10 s at 24000 Hz gives (240000 - 1024) / 240
        // + 1 = 996 frames.
        int frames = Math.Max(1, (x.Length - nfft) / hop + 1);

        var hann = new double[nfft];
        // Periodic Hann window applied to every frame before the FFT.
        for (int i = 0; i < nfft; i++) hann[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / nfft);

        // At 24000 Hz a bin is 23.4375 Hz wide, so bassLo = 0 and bassHi = 5: bins 0 to 4, up to
        // about 94 Hz, form the bass sum.
        double binHz = (double)sr / nfft;
        int bassLo = (int)(20.0 / binHz);
        int bassHi = Math.Max(bassLo + 1, (int)(120.0 / binHz));

        // Bornes des bandes log entre 40 Hz et min(16 kHz, Nyquist)
        var edges = new double[Bands + 1];
        double logLo = Math.Log10(40.0);
        // The top edge stays below Nyquist: 11999 Hz at 24000 Hz, 11024 Hz at 22050 Hz.
        double logTop = Math.Log10(Math.Min(16000.0, sr / 2.0 - 1.0));
        // Geometric spacing: each band covers the same frequency ratio, (top / 40)^(1/24).
        for (int b = 0; b <= Bands; b++) edges[b] = Math.Pow(10.0, logLo + b * (logTop - logLo) / Bands);

        var bandOf = new int[bins];
        for (int k = 0; k < bins; k++)
        {
            double hz = k * binHz;
            // Bins below 40 Hz or at or above the top edge keep -1 and contribute to no band.
            bandOf[k] = -1;
            for (int b = 0; b < Bands; b++)
            {
                if (hz >= edges[b] && hz < edges[b + 1])
                {
                    bandOf[k] = b;
                    break;
                }
            }
        }

        var flux = new double[frames];
        var loud = new double[frames];
        var bass = new double[frames];
        var feat = new double[frames, Bands];
        var re = new double[nfft];
        var im = new double[nfft];
        // prev and cur are swapped after each frame, so prev always holds the previous frame's
        // magnitudes without copying.
        var prev = new double[bins];
        var cur = new double[bins];

        for (int fr = 0; fr < frames; fr++)
        {
            int off = fr * hop;
            for (int i = 0; i < nfft; i++)
            {
                // Samples past the end of the signal are read as zero.
                re[i] = (off + i < x.Length ? x[off + i] : 0f) * hann[i];
                im[i] = 0;
            }
            Fft(re, im);
            double sf = 0, energy = 0, low = 0;
            for (int k = 0; k < bins; k++)
            {
                double mag = Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
                cur[k] = mag;
                double diff = mag - prev[k];
                // Half-wave rectified flux: only magnitude increases count. Frame 0 is skipped
                // because prev is still all zeros and would count the whole spectrum as an onset.
                if (diff > 0 && fr > 0) sf += diff;
                energy += mag * mag;
                if (k >= bassLo && k < bassHi) low += mag;
                // Band features sum raw magnitudes per log band; Structure later averages and
                // log-compresses them.
                if (bandOf[k] >= 0) feat[fr, bandOf[k]] += mag;
            }
            (prev, cur) = (cur, prev);
            flux[fr] = sf;
            // Loudness is the square root of the summed squared magnitudes of the frame.
            loud[fr] = Math.Sqrt(energy);
            bass[fr] = low;
        }

        // Smooth then map the 2nd to 97th percentile range onto 0..1 with clamping; later fixed
        // thresholds such as the 0.35 hit level assume this scale.
        flux = Norm(Smooth(flux, 3), 2, 97);
        var loudN = Norm(Smooth(loud, 5), 2, 97);
        var bassN = Norm(Smooth(bass, 5), 2, 97);

        // Tempo et battements
        int lag = Tempo(flux, 50, 200).Lag;
        // Refines the integer autocorrelation lag to a fractional period in steps of 0.02 frame.
        var (period, _) = RefineGrid(flux, lag);
        // BPM from the period in frames: 50 frames is 0.5 s, so 120 BPM; a period of 46.5 gives 60
        // / 0.465 = 129.03.
        result.Bpm = Math.Round(60.0 / (period * Grid), 2);
        // Beat positions come back as frame indices and are converted to seconds below.
        var beats = TrackBeats(flux, period, 100);
        result.Beats = beats.Select(i => Math.Round(i * Grid, 3)).ToList();

        // Downbeats : la phase (sur 4 temps) où les graves sont les plus forts
        int bestPhase = 0;
        // Starts at -1 so the first phase that has any beat wins, since normalized bass values are
        // never negative.
        double bestMean = -1;
        // Tries the four phases of a four-beat bar; with fewer than four beats only the existing
        // phases are tried.
        for (int phase = 0; phase < 4 && phase < beats.Count; phase++)
        {
            double sum = 0;
            int count = 0;
            for (int k = phase; k < beats.Count; k += 4)
            {
                sum += bassN[beats[k]];
                count++;
            }
            if (count > 0 && sum / count > bestMean)
            {
                bestMean = sum / count;
                bestPhase = phase;
            }
        }
        // Every fourth beat from the winning phase is a downbeat, which assumes four beats per
        // bar.
        for (int k = bestPhase; k < beats.Count; k += 4) result.Downbeats.Add(result.Beats[k]);

        // Énergie par battement
        var beatEnergy = new double[beats.Count];
        for (int k = 0; k < beats.Count; k++)
        {
            int from = beats[k];
            // The last beat's span runs to the end of the track.
            int to = k + 1 < beats.Count ? beats[k + 1] : frames;
            double sum = 0;
            for (int i = from; i < to; i++) sum += loudN[i];
            // Dividing by at least 1 keeps an empty span, from two equal beat indices, at zero
            // instead of NaN.
            beatEnergy[k] = sum / Math.Max(1, to - from);
        }
        // Scale against the loudest beat of the song; 1e-6 guards a silent track and an empty list
        // uses 1.
        double maxEnergy = beatEnergy.Length != 0 ? Math.Max(1e-6, beatEnergy.Max()) : 1.0;
        var sb = new StringBuilder();
        // One digit per beat: a beat at half the maximum gives (int)4.995 = 4, the loudest beat
        // gives 9.
        foreach (double e in beatEnergy) sb.Append((char)('0' + Math.Clamp((int)(9.99 * e / maxEnergy), 0, 9)));
        result.BeatEnergy = sb.ToString();

        // Onsets et hits (au plus 3 par fenêtre de 8 s)
        var onsets = PickOnsets(flux, 0.08, 1.6, 0.5);
        // Onset times are rounded to 10 ms.
        result.Onsets = onsets.Select(i => Math.Round(i * Grid, 2)).ToList();

        var hits = new List<int>();
        // Walks the song in 8 s windows and keeps, in each, at most the three strongest onsets
        // whose flux reaches 0.35.
        for (double w0 = 0; w0 < result.Duration; w0 += 8.0)
        {
            // The filter reads this per-window copy of the window start.
            double start = w0;
            hits.AddRange(onsets
                .Where(i => i * Grid >= start && i * Grid < start + 8.0 && flux[i] >= 0.35)
                .OrderByDescending(i => flux[i])
                .Take(3));
        }
        // Hits are merged from all windows and sorted by time.
        result.Hits = hits.OrderBy(i => i).Select(i => Math.Round(i * Grid, 2)).ToList();

        // Fin de la musique : après le dernier battement d'énergie >= 2
        int lastLoud = result.BeatEnergy.LastIndexOfAny("23456789".ToCharArray());
        // The music ends at the start of the beat following the last beat with digit 2 or more,
        // i.e. where that beat's span ends. Example: BeatEnergy "0357210" has its last such digit
        // at index 4, so MusicEnd = Beats[5]. If no beat qualifies, or the last beat does,
        // Duration is used.
        result.MusicEnd = lastLoud < 0
            ? result.Duration
            : Math.Round(Math.Min(result.Duration, lastLoud + 1 < result.Beats.Count ? result.Beats[lastLoud + 1] : result.Duration), 2);

        // Sections, bornes recalées sur le downbeat le plus proche (à 1 s près)
        result.Sections = Structure(feat, frames, loud, result.Duration);
        // Pairs each section with its successor; the last section keeps its End.
        foreach (var (s, next) in result.Sections.Zip(result.Sections.Skip(1)))
        {
            // Downbeats within 1 s of the boundary, nearest first.
            var near = result.Downbeats
                .Where(d => Math.Abs(d - s.End) <= 1.0)
                .OrderBy(d => Math.Abs(d - s.End))
                .ToList();
            // Moving both the end and the next start keeps the sections contiguous.
            if (near.Count > 0) s.End = next.Start = near[0];
        }

        return result;
    }

    // ------------------------------------------------------------------ structure

    private static List<Section> Structure(double[,] feat10ms, int frames, double[] loud, double duration)
    {
        // 50 frames of 10 ms per 0.5 s block.
        int block = (int)Math.Round(BlockSeconds / Grid);
        // Frames after the last full block are ignored; a track shorter than one block still gets
        // one block.
        int blocks = Math.Max(1, frames / block);
        var colors = new double[blocks, Bands];
        var blockLoud = new double[blocks];

        for (int b = 0; b < blocks; b++)
        {
            // The Math.Min bound matters only in the single-block case, when there are fewer
            // frames than a block.
            for (int fr = b * block; fr < Math.Min(frames, (b + 1) * block); fr++)
            {
                for (int k = 0; k < Bands; k++) colors[b, k] += feat10ms[fr, k];
                blockLoud[b] += loud[fr];
            }
            // Each block's colour is log(1 + mean band magnitude per frame), which compresses loud
            // blocks so similarity follows spectral shape more than level.
            for (int k = 0; k < Bands; k++) colors[b, k] = Math.Log(1.0 + colors[b, k] / block);
            blockLoud[b] /= block;
        }

        var norm = new double[blocks];
        for (int b = 0; b < blocks; b++)
        {
            double sum = 0;
            for (int k = 0; k < Bands; k++) sum += colors[b, k] * colors[b, k];
            // The epsilon keeps a silent block from dividing by zero in Sim, which is the cosine
            // similarity of two colour vectors; the colours are non-negative, so the result lies
            // in 0..1.
            norm[b] = Math.Sqrt(sum) + 1e-9;
        }

        double Sim(int a, int b)
        {
            double dot = 0;
            for (int k = 0; k < Bands; k++) dot += colors[a, k] * colors[b, k];
            return dot / (norm[a] * norm[b]);
        }

        // Nouveauté : noyau en damier gaussien le long de la diagonale
        int kernel = Math.Max(2, (int)Math.Round(8.0 / BlockSeconds));
        var novelty = new double[blocks];
        for (int y = 0; y < blocks; y++)
        {
            double sum = 0;
            for (int a = -kernel; a <= kernel; a++)
            {
                for (int b = -kernel; b <= kernel; b++)
                {
                    int i = y + a;
                    int j = y + b;
                    if (i >= 0 && j >= 0 && i < blocks && j < blocks)
                    {
                        // Gaussian taper with a standard deviation of kernel / 2 = 8 blocks, so
                        // distant block pairs weigh less.
                        double taper = Math.Exp(-0.5 * (a / (kernel * 0.5)) * (a / (kernel * 0.5)))
                                     * Math.Exp(-0.5 * (b / (kernel * 0.5)) * (b / (kernel * 0.5)));
                        // Math.Sign(a + 0.5) is +1 for a >= 0 and -1 for a < 0, so pairs on the
                        // same side of the centre add their similarity and cross pairs subtract
                        // it. Novelty is high when the past and the future are each self-similar
                        // but unlike each other.
                        sum += Sim(i, j) * taper * Math.Sign(a + 0.5) * Math.Sign(b + 0.5);
                    }
                }
            }
            novelty[y] = sum;
        }
        // Map the 5th to 99th percentile range onto 0..1 so the threshold and local-maximum tests
        // work on a fixed scale.
        novelty = Norm(novelty, 5, 99);

        // Peaks closer than 24 blocks (12 s) compete, and only one of them is kept.
        int minGap = Math.Max(1, (int)Math.Round(12.0 / BlockSeconds));
        double threshold = Percentile(novelty, 70);
        var peaks = new List<int>();
        // The first and last blocks are never boundary candidates.
        for (int i = 1; i < blocks - 1; i++)
        {
            double localMax = 0;
            // Maximum over the five blocks i-2..i+2; a block that equals it still passes, so flat
            // tops count as peaks.
            for (int j = Math.Max(0, i - 2); j < Math.Min(blocks, i + 3); j++) localMax = Math.Max(localMax, novelty[j]);
            if (novelty[i] < threshold || novelty[i] < localMax) continue;
            // Within 12 s of the previous peak the stronger one wins; a replacement moves the peak
            // later, and the next gap is measured from the new position.
            if (peaks.Count > 0 && i - peaks[^1] < minGap)
            {
                if (novelty[i] > novelty[peaks[^1]]) peaks[^1] = i;
            }
            else
            {
                peaks.Add(i);
            }
        }

        var bounds = new List<double> { 0 };
        foreach (int p in peaks)
        {
            // Block index to seconds, rounded to 0.1 s.
            double t = Math.Round(p * BlockSeconds, 1);
            // A bound is kept only if it lies at least 12 s after the previous kept bound and at
            // least 12 s before the end, so every section except a whole-song one lasts at least
            // 12 s, and a song shorter than 24 s yields one section.
            if (t - bounds[^1] >= 12.0 && duration - t >= 12.0) bounds.Add(t);
        }
        bounds.Add(Math.Round(duration, 2));

        // Section levels are relative to this mean raw loudness, so 1 means average; a silent song
        // falls back to 1 to avoid dividing by zero.
        double avgLoud = blockLoud.Average();
        if (avgLoud <= 0) avgLoud = 1;

        // Répartition globale grave / medium / aigu
        double lowAll = 0, midAll = 0, highAll = 0;
        for (int b = 0; b < blocks; b++)
        {
            for (int k = 0; k < Bands; k++)
            {
                // Undoes log(1 + x) to recover the mean band magnitude; bands 0 to 7 count as low,
                // 8 to 15 as mid and 16 to 23 as high.
                double e = Math.Exp(colors[b, k]) - 1.0;
                if (k < 8) lowAll += e;
                else if (k < 16) midAll += e;
                else highAll += e;
            }
        }
        double totalAll = Math.Max(1e-9, lowAll + midAll + highAll);

        var sections = new List<Section>();
        for (int s = 0; s + 1 < bounds.Count; s++)
        {
            // Seconds to block range: bounds 12.3 and 30.0 give blocks 24 to 60. The end is forced
            // past the start and kept within the block count.
            int from = (int)(bounds[s] / BlockSeconds);
            int to = Math.Min(blocks, Math.Max(from + 1, (int)(bounds[s + 1] / BlockSeconds)));
            double level = 0, low = 0, mid = 0, high = 0;
            for (int b = from; b < to; b++)
            {
                level += blockLoud[b];
                for (int k = 0; k < Bands; k++)
                {
                    double e = Math.Exp(colors[b, k]) - 1.0;
                    if (k < 8) low += e;
                    else if (k < 16) mid += e;
                    else high += e;
                }
            }
            level /= Math.Max(1, to - from);
            double total = Math.Max(1e-9, low + mid + high);
            // Each share is taken relative to the song-wide share. A section with 50 % low energy
            // in a song with 25 % gets lowRel = 2.
            double lowRel = low / total / Math.Max(1e-9, lowAll / totalAll);
            double midRel = mid / total / Math.Max(1e-9, midAll / totalAll);
            double highRel = high / total / Math.Max(1e-9, highAll / totalAll);
            // The register is the group most above its song-wide share; ties go to grave, then to
            // medium.
            string register = lowRel >= midRel && lowRel >= highRel ? "grave" : midRel >= highRel ? "medium" : "aigu";
            sections.Add(new Section
            {
                Start = bounds[s],
                End = bounds[s + 1],
                Level = Math.Round(level / avgLoud, 2),
                Register = register,
            });
        }
        return sections;
    }

    // ------------------------------------------------------------------ tempo

    private static (double Bpm, int Phase, int Lag) Tempo(double[] flux, double bpmLo = 50, double bpmHi = 200)
    {
        int n = flux.Length;
        double mean = flux.Average();
        // Lag bounds in frames: 200 BPM gives 30 and 50 BPM gives 120, capped at n - 1.
        int minLag = (int)Math.Round(60.0 / bpmHi / Grid);
        int maxLag = Math.Min(n - 1, (int)Math.Round(60.0 / bpmLo / Grid));
        // Too little signal for any lag range falls back to lag 50, i.e. 120 BPM.
        if (maxLag <= minLag) return (120, 0, 50);

        // Meilleure phase pour une période donnée : (moyenne du flux sur la grille, phase)
        (double Mean, int Phase) PhaseStrength(int lag)
        {
            // Lags below 2 score -1 so they never win.
            if (lag < 2) return (-1, 0);
            double best = -1;
            int bestPhase = 0;
            // For each phase, the mean flux at phase, phase + lag, ... with at least 4 samples;
            // the best phase and its mean are returned.
            for (int phase = 0; phase < lag; phase++)
            {
                double sum = 0;
                int count = 0;
                for (int i = phase; i < n; i += lag)
                {
                    sum += flux[i];
                    count++;
                }
                if (count >= 4 && sum / count > best)
                {
                    best = sum / count;
                    bestPhase = phase;
                }
            }
            return (best, bestPhase);
        }

        // Grid strength weighted by a preference for tempos near 120 BPM.
        double Score(int lag) => PhaseStrength(lag).Mean * TempoPrior(lag);

        int bestLag = minLag;
        double bestCorr = double.MinValue;
        // Unnormalized autocorrelation of the mean-removed flux for lags minLag up to maxLag - 1.
        for (int lag = minLag; lag < maxLag; lag++)
        {
            double corr = 0;
            for (int i = 0; i + lag < n; i++) corr += (flux[i] - mean) * (flux[i + lag] - mean);
            if (corr > bestCorr)
            {
                bestCorr = corr;
                bestLag = lag;
            }
        }

        var candidates = new HashSet<int>();
        // Tries quarter, half, single, double and quadruple the lag. From lag 60: 15 and 240 are
        // out of range, leaving 30, 60 and 120; the HashSet drops duplicates.
        foreach (double mult in new[] { 0.25, 0.5, 1.0, 2.0, 4.0 })
        {
            int cand = (int)Math.Round(bestLag * mult);
            if (cand >= minLag && cand <= maxLag) candidates.Add(cand);
        }
        // Picks the candidate with the highest Score.
        bestLag = candidates.OrderByDescending(Score).First();

        // Diviser la période par deux tant que les contretemps restent forts
        while (bestLag / 2 >= minLag)
        {
            int half = bestLag / 2;
            int phase = PhaseStrength(half).Phase;
            double onSum = 0, offSum = 0;
            int onCount = 0, offCount = 0;
            // On positions repeat every two half-periods from the best phase of the half lag, and
            // off positions sit half a period later.
            for (int i = phase; i < n; i += 2 * half)
            {
                onSum += flux[i];
                onCount++;
            }
            for (int i = phase + half; i < n; i += 2 * half)
            {
                offSum += flux[i];
                offCount++;
            }
            // Halving stops when fewer than 4 off samples exist, the on mean is not positive, or
            // the off mean is below 55 % of the on mean. Example: lag 80 with on mean 0.6 and off
            // mean 0.4 (at least 0.33) halves to 40, and then half = 20 < 30 ends the loop.
            if (offCount < 4 || onCount == 0 || onSum / onCount <= 0 || offSum / offCount < 0.55 * (onSum / onCount)) break;
            bestLag = half;
        }
        // Integer halving can lose half a frame: lag 61 becomes 30.
        return (60.0 / (bestLag * Grid), 0, bestLag);
    }

    /// <summary>A priori log-gaussien centré sur 120 BPM.</summary>
    private static double TempoPrior(int lag)
    {
        // Distance from 120 BPM in octaves, scaled by 0.9. Lag 50 (120 BPM) gives a prior of 1;
        // lag 100 (60 BPM) gives -1.111 octaves and exp(-0.617) ≈ 0.54.
        double octaves = Math.Log2(60.0 / (lag * Grid) / 120.0) / 0.9;
        return Math.Exp(-0.5 * octaves * octaves);
    }

    private static List<int> TrackBeats(double[] flux, double period, double tightness = 100)
    {
        int n = flux.Length;
        double mean = flux.Average();
        // The sample standard deviation scales the flux to unit spread without removing the mean;
        // a constant signal uses 1.
        double sd = Math.Sqrt(flux.Sum(v => (v - mean) * (v - mean)) / Math.Max(1, n - 1));
        if (sd <= 0) sd = 1;
        double[] onset = flux.Select(v => v / sd).ToArray();

        var score = new double[n];
        var back = new int[n];
        // A beat's predecessor must lie between half and twice the period back: a period of 46.5
        // gives steps 23 to 93.
        int minStep = (int)Math.Round(period / 2);
        int maxStep = (int)Math.Round(2 * period);
        for (int j = 0; j < n; j++)
        {
            double best = double.NegativeInfinity;
            int bestPrev = -1;
            for (int step = minStep; step <= maxStep; step++)
            {
                int p = j - step;
                // Larger steps only go further back, so the search can stop at the start of the
                // signal.
                if (p < 0) break;
                double dev = Math.Log(step / period);
                // Log-squared deviation penalty: a step equal to the period costs 0, and a step 10
                // % long costs 100 * 0.0091 ≈ 0.91.
                double cand = score[p] - tightness * dev * dev;
                if (cand > best)
                {
                    best = cand;
                    bestPrev = p;
                }
            }
            // A predecessor chain is extended only if its penalized score is positive; otherwise
            // the frame starts a new chain and back marks it with -1, which ends the backtrace.
            score[j] = onset[j] + (bestPrev >= 0 ? Math.Max(0, best) : 0);
            back[j] = bestPrev >= 0 && best > 0 ? bestPrev : -1;
        }

        int last = n - 1;
        // The final beat is the best-scoring frame within the last period of the signal.
        for (int r = Math.Max(0, n - (int)Math.Ceiling(period)); r < n; r++)
        {
            if (score[r] > score[last]) last = r;
        }

        var beats = new List<int>();
        // Follows back links from the final beat to the chain start, then reverses the list into
        // time order.
        for (int s = last; s >= 0; s = back[s]) beats.Add(s);
        beats.Reverse();
        while (beats.Count > 0 && beats[0] - period >= 0) beats.Insert(0, (int)Math.Round(beats[0] - period));
        return beats;
    }

    /// <summary>Affine la période (au 1/50 de frame) et la phase de la grille des battements.</summary>
    private static (double Period, double Phase) RefineGrid(double[] flux, int lag)
    {
        int n = flux.Length;
        var peak = new double[n];
        for (int i = 0; i < n; i++)
        {
            double m = 0;
            // Maximum flux within ±2 frames, squared, so a grid point that misses a peak by up to
            // two frames still scores and strong peaks dominate.
            for (int j = Math.Max(0, i - 2); j <= Math.Min(n - 1, i + 2); j++) m = Math.Max(m, flux[j]);
            peak[i] = m * m;
        }

        double bestPeriod = lag;
        double bestPhase = 0;
        double bestMean = -1;
        // 101 trial periods from lag - 1 to lag + 1 in 0.02 steps; the epsilon keeps the upper end
        // despite floating-point accumulation.
        for (double period = lag - 1.0; period <= lag + 1.0 + 1e-9; period += 0.02)
        {
            // Only integer phases below the period are tried.
            for (int phase = 0; phase < (int)Math.Ceiling(period); phase++)
            {
                double sum = 0;
                int count = 0;
                for (double t = phase; t < n; t += period)
                {
                    int idx = (int)Math.Round(t);
                    // Rounding can reach n near the end, so the index is clamped to the last
                    // frame.
                    sum += peak[idx < n ? idx : n - 1];
                    count++;
                }
                // A period and phase need at least 4 grid points; if none qualify, the integer lag
                // and phase 0 are returned.
                if (count >= 4 && sum / count > bestMean)
                {
                    bestMean = sum / count;
                    bestPeriod = period;
                    bestPhase = phase;
                }
            }
        }
        return (bestPeriod, bestPhase);
    }

    private static List<int> PickOnsets(double[] flux, double mingap = 0.08, double k = 1.6, double halo = 0.5)
    {
        int n = flux.Length;
        // The 0.5 s halo gives a 101-frame moving average as the local reference, and the 0.08 s
        // gap means 8 frames between onsets.
        int haloFrames = Math.Max(3, (int)Math.Round(halo / Grid));
        int gapFrames = Math.Max(1, (int)Math.Round(mingap / Grid));
        double[] local = Smooth(flux, 2 * haloFrames + 1);
        var onsets = new List<int>();
        // Starts far negative so the first peak passes the gap test without overflowing i - last.
        int last = int.MinValue / 2;
        for (int i = 1; i < n - 1; i++)
        {
            // Candidates must be positive and at least 1.6 times the local mean.
            if (flux[i] < local[i] * k || flux[i] <= 0) continue;
            bool isPeak = true;
            // Peaks must not be exceeded within ±3 frames; equal neighbours also pass, and the
            // 8-frame gap then keeps only the first of them.
            for (int j = Math.Max(0, i - 3); j < Math.Min(n, i + 4); j++)
            {
                if (flux[j] > flux[i])
                {
                    isPeak = false;
                    break;
                }
            }
            if (isPeak && i - last >= gapFrames)
            {
                onsets.Add(i);
                last = i;
            }
        }
        return onsets;
    }

    // ------------------------------------------------------------------ helpers

    private static double[] Smooth(double[] v, int win)
    {
        // Windows below 2 return the input array itself, not a copy.
        if (win < 2) return v;
        var result = new double[v.Length];
        int halfWin = win / 2;
        for (int i = 0; i < v.Length; i++)
        {
            double sum = 0;
            // The window covers win samples from i - win/2. Samples outside the array count as
            // zero but the divisor stays win, so the ends taper: [1, 1, 1] with win 3 gives 0.667
            // at index 0.
            for (int j = i - halfWin; j <= i - halfWin + win - 1; j++)
            {
                if (j >= 0 && j < v.Length) sum += v[j];
            }
            result[i] = sum / win;
        }
        return result;
    }

    private static double Percentile(double[] v, double p)
    {
        var sorted = (double[])v.Clone();
        Array.Sort(sorted);
        if (sorted.Length == 0) return 0;
        // Linear interpolation between neighbouring sorted values: with 5 values and p = 70, pos =
        // 2.8 gives sorted[2] + 0.8 * (sorted[3] - sorted[2]).
        double pos = p / 100.0 * (sorted.Length - 1);
        int lo = (int)Math.Floor(pos);
        int hi = Math.Min(sorted.Length - 1, lo + 1);
        return sorted[lo] + (sorted[hi] - sorted[lo]) * (pos - lo);
    }

    private static double[] Norm(double[] v, double lo = 2, double hi = 97)
    {
        double low = Percentile(v, lo);
        double high = Percentile(v, hi);
        var result = new double[v.Length];
        // A flat signal, where the percentiles coincide, maps to all zeros.
        if (high <= low) return result;
        // The lo percentile maps to 0 and the hi percentile to 1; values outside that range are
        // clamped.
        for (int i = 0; i < v.Length; i++) result[i] = Math.Clamp((v[i] - low) / (high - low), 0.0, 1.0);
        return result;
    }

    /// <summary>FFT radix-2 en place (longueur puissance de 2).</summary>
    private static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        // Bit-reversal permutation: the inner loop adds one to j in reversed bit order, and
        // swapping only when i < j exchanges each pair once.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        // Butterfly stages of doubling length. The twiddle factor (cr, ci) is advanced by complex
        // multiplication with e^(-2πi/len), and the output is not scaled.
        for (int len = 2; len <= n; len <<= 1)
        {
            double angle = -2 * Math.PI / len;
            double wr = Math.Cos(angle);
            double wi = Math.Sin(angle);
            for (int start = 0; start < n; start += len)
            {
                double cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = start + k;
                    int b = a + len / 2;
                    double tr = re[b] * cr - im[b] * ci;
                    double ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                    double next = cr * wr - ci * wi;
                    ci = cr * wi + ci * wr;
                    cr = next;
                }
            }
        }
    }
}

/// <summary>Séquence de démonstration DMX.</summary>
public static class DemoShow
{
    /// <summary>Nombre d'univers DMX de la séquence de démonstration.</summary>
    public const int Universes = 4;

    /// <summary>
    /// Séquence de démonstration : un niveau par (univers, canal DMX), avec fondu entre
    /// les étapes.
    /// </summary>
    public static IReadOnlyList<Step> Steps() =>
    [
        // Préchauffe : seuls les canaux 0..31 de l'univers 0, à 40 %
        new Step { Name = Loc.T("Préchauffe"), FadeSeconds = 2.0,
            Levels = Levels((u, c) => u == 0 && c < 32 ? (byte)102 : (byte)0) },
        // Chenillard : fond faible sur les canaux 0..31, un canal plein à la fois sur 32..55, 1,2 s de période
        new Step { Name = "Chenillard", FadeSeconds = 0.5,
            Levels = Levels((u, c) => u == 0 && c < 32 ? (byte)40 : (byte)0),
            Chase = new Chase { Universe = 0, FirstChannel = 32, Count = 24, PeriodSeconds = 1.2, Level = 255 } },
        // Plein feux : tous les univers, un canal sur trois à fond, les autres à 180
        new Step { Name = "Plein feux", FadeSeconds = 3.0, Levels = Levels((u, c) =>
            (byte)(c % 3 == 0 ? 255 : 180)) },
    ];

    /// <summary>Niveaux d'une étape : f(univers, canal 0-indexé) pour chaque canal des univers.</summary>
    private static byte[][] Levels(Func<int, int, byte> f)
    {
        // Allocates new arrays on each call, so the steps never share level tables. f is called
        // once per channel, universe by universe, for four universes of 512 channels each.
        var a = new byte[Universes][];
        for (int u = 0; u < Universes; u++)
        {
            a[u] = new byte[512];
            for (int c = 0; c < 512; c++) a[u][c] = f(u, c);
        }
        return a;
    }
}
