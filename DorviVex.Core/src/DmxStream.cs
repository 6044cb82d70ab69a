/*
 * Loads recorded DMX streams for playback, either .dsx files read by DmxStream2 or a raw format of
 * length-prefixed frames, and wraps both as a Playable with a fixed time step. Open picks the
 * format and Get parses the raw one; both cache the parsed content per path and reload only when
 * the file's last-write time changes, all under one static lock. A failed load logs one warning
 * per path and yields an empty track whose Apply does nothing. Apply writes one frame's values
 * into universe buffers; MarkDriven flags every channel the track controls.
 */
namespace DorviVex.Core;

/// <summary>
/// Piste de streaming DMX importée (Capture DMX) : la séquence est échantillonnée
/// au pas de sa trame et rejouée avec le contenu exact du fichier.
/// </summary>
public static class DmxStream
{
    /// <summary>
    /// Raw frames have no stored timing and are always played at this step.
    /// </summary>
    public const double FrameSeconds = 0.01; // 100 Hz
    public const string Extension2 = ".DmxStreaming";

    /// <summary>Piste rejouable : trames à pas fixe posées sur les univers.</summary>
    public abstract class Playable
    {
        public abstract double FrameSeconds { get; }
        public abstract int FrameCount { get; }
        /// <summary>
        /// Example: 300 frames at 0.01 s last 3 seconds.
        /// </summary>
        public double DurationSeconds => FrameCount * FrameSeconds;

        /// <summary>Pose les canaux adressés à la trame <paramref name="frameIndex"/> (hors bornes = bornée à la dernière).</summary>
        public abstract void Apply(int frameIndex, byte[][] universes);
        /// <summary>
        /// Sets 1 in the mask for every slot the track writes, leaving other slots as they are.
        /// </summary>
        public abstract void MarkDriven(byte[][] mask);
    }

    /// <summary>Format .dsx : canaux étiquetés, éventuellement multi-univers, délai libre.</summary>
    private sealed class Dsx2Playable : Playable
    {
        private readonly DmxStream2.Stream s;
        private readonly DmxStream2.Stream.Cursor cursor;
        /// <summary>
        /// The parsed Stream may be shared through the cache, but each playable has its own cursor.
        /// </summary>
        public Dsx2Playable(DmxStream2.Stream s) { this.s = s; cursor = new DmxStream2.Stream.Cursor(s); }
        public override double FrameSeconds => s.FrameSeconds;
        public override int FrameCount => s.FrameCount;
        public override void Apply(int frameIndex, byte[][] universes)
        {
            if (s.FrameCount == 0) return;
            var vals = cursor.ValuesAt(frameIndex);
            var ch = s.Channels;
            for (int i = 0; i < ch.Length; i++)
            {
                // Universe is zero-based and address one-based: universe 0 address 1 lands in
                // universes[0][0]; channels outside the given buffers are skipped.
                int u = ch[i].Universe, a = ch[i].Address - 1;
                if (u < universes.Length && a >= 0 && a < universes[u].Length)
                    universes[u][a] = vals[i];
            }
        }
        public override void MarkDriven(byte[][] mask)
        {
            foreach (var ch in s.Channels)
            {
                int u = ch.Universe, a = ch.Address - 1;
                if (u < mask.Length && a >= 0 && a < mask[u].Length) mask[u][a] = 1;
            }
        }
    }

    /// <summary>Frames brutes (univers 1 seul).</summary>
    private sealed class RawPlayable : Playable
    {
        private readonly IReadOnlyList<byte[]> frames;
        public RawPlayable(IReadOnlyList<byte[]> frames) { this.frames = frames; }
        public override double FrameSeconds => DmxStream.FrameSeconds;
        public override int FrameCount => frames.Count;
        public override void Apply(int frameIndex, byte[][] universes)
        {
            if (frames.Count == 0 || universes.Length == 0) return;
            // Out-of-range indices are clamped: -5 plays the first frame, past the end plays the
            // last.
            var f = frames[Math.Clamp(frameIndex, 0, frames.Count - 1)];
            // A frame shorter than the buffer only overwrites its leading slots.
            Array.Copy(f, universes[0], Math.Min(f.Length, universes[0].Length));
        }
        public override void MarkDriven(byte[][] mask)
        {
            // Raw streams drive the whole of universe 0 only.
            if (mask.Length > 0) Array.Fill(mask[0], (byte)1);
        }
    }

    /// <summary>Ouvre un streaming (<c>.dsx</c> ou brut, cache par date de fichier) ; rien si l'import a cassé.</summary>
    public static Playable Open(string path)
    {
        if (DmxStream2.IsDsx(path))
        {
            lock (sync)
            {
                DateTime stamp;
                // An unreadable file yields an empty raw track: FrameCount 0 and Apply does
                // nothing.
                try { stamp = File.GetLastWriteTimeUtc(path); }
                catch { WarnOnce(path, Loc.T("fichier inaccessible")); return new RawPlayable(Array.Empty<byte[]>()); }
                // Parsed again only on first use or when the last-write time differs from the
                // cached one.
                if (!cache2.TryGetValue(path, out var hit) || hit.stamp != stamp)
                {
                    try { hit = (stamp, DmxStream2.Read(path)); }
                    catch (Exception e) { WarnOnce(path, e.Message); return new RawPlayable(Array.Empty<byte[]>()); }
                    cache2[path] = hit;
                    // Clearing the warned flag lets a later failure on this path log again.
                    warned.Remove(path);
                    AppLog.Info("dmx", Loc.T("Streaming DMX chargé : {0} ", Path.GetFileName(path))
                        + Loc.T("({0} trames, {1:0.0} s, {2} canaux, {3} univers)",
                                hit.value.FrameCount, hit.value.DurationSeconds, hit.value.Channels.Length,
                                hit.value.Channels.Select(c => c.Universe).Distinct().Count()));
                }
                return new Dsx2Playable(hit.value);
            }
        }
        // Non-.dsx paths go through Get, which returns an empty list on failure.
        return new RawPlayable(Get(path));
    }

    /// <summary>Frames brutes d'un streaming (cache par date de fichier), pas de 10 ms.</summary>
    public static IReadOnlyList<byte[]> Get(string path)
    {
        lock (sync)
        {
            DateTime stamp;
            try { stamp = File.GetLastWriteTimeUtc(path); }
            catch { return WarnOnce(path, Loc.T("fichier inaccessible")); }
            if (cache.TryGetValue(path, out var hit) && hit.stamp == stamp) return hit.frames;

            var frames = new List<byte[]>();
            try
            {
                using var s = File.OpenRead(path);
                var lenBuf = new byte[2];
                // Each record is a 2-byte little-endian length followed by that many bytes: 0x00
                // 0x02 announces 512.
                while (ReadFull(s, lenBuf, 2))
                {
                    int len = lenBuf[0] | (lenBuf[1] << 8);
                    // A zero or over-2048 length ends reading and keeps the frames already read; a
                    // truncated last frame is dropped the same way.
                    if (len <= 0 || len > 2048) break;
                    // Les octets de la trame sont rejoués tels quels.
                    var frame = new byte[len];
                    if (!ReadFull(s, frame, len)) break;
                    frames.Add(frame);
                }
            }
            catch (Exception e) { return WarnOnce(path, e.Message); }
            // Empty results are not cached, so each later call reads the file again.
            if (frames.Count == 0) return WarnOnce(path, Loc.T("aucune trame reconnue"));
            cache[path] = (stamp, frames);
            warned.Remove(path);
            AppLog.Info("dmx", Loc.T("Streaming DMX chargé : {0} ", Path.GetFileName(path))
                + $"({frames.Count} trames, {frames.Count * FrameSeconds:0.0} s)");
            return frames;
        }
    }

    /// <summary>
    /// Guards cache, cache2 and warned together.
    /// </summary>
    private static readonly object sync = new();
    private static readonly Dictionary<string, (DateTime stamp, List<byte[]> frames)> cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> warned = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, (DateTime stamp, DmxStream2.Stream value)> cache2 =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Goes through Open, so it may load, cache and log like a playback request.
    /// </summary>
    public static double DurationSeconds(string path) => Open(path).DurationSeconds;

    private static IReadOnlyList<byte[]> WarnOnce(string path, string why)
    {
        // HashSet.Add returns false when the path was already warned about, so the warning appears
        // once until a successful load.
        if (warned.Add(path))
            AppLog.Warn("dmx", Loc.T("Streaming DMX illisible : {0} ({1})", path, why));
        return Array.Empty<byte[]>();
    }

    private static bool ReadFull(Stream s, byte[] buf, int len)
    {
        int done = 0;
        while (done < len)
        {
            // Stream.Read may return fewer bytes than asked, hence the loop; 0 means the stream
            // ended early.
            int n = s.Read(buf, done, len - done);
            if (n <= 0) return false;
            done += n;
        }
        return true;
    }
}
