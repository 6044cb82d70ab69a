using System.Text;

namespace DorviVex.Core;

/// <summary>
/// DSX2 — a streaming, keyframed, delta-encoded DMX recording of a selective
/// channel set. A periodic full keyframe lets a cursor reconstruct the look at
/// any position without replaying the whole recording.
/// </summary>
public static class DmxStream2
{
    public const string Magic = "DSX2";

    public static bool IsDsx(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var m = new byte[4];
            return fs.Read(m, 0, 4) == 4 && Encoding.ASCII.GetString(m) == Magic;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>One stream frame, decoded: full=true means Index/Value is the
    /// whole record in channel order; otherwise it's a delta.</summary>
    public readonly struct Delta
    {
        public readonly bool Full;
        public readonly ushort[] Index; // entry idx per change
        public readonly byte[] Value;
        public Delta(bool full, ushort[] index, byte[] value)
        {
            Full = full;
            Index = index;
            Value = value;
        }
    }

    public sealed class Channel
    {
        public byte Universe;
        public ushort Address;
    }

    public sealed class Stream
    {
        public Channel[] Channels = Array.Empty<Channel>();
        public List<Delta> Frames = new();
        public double FrameSeconds = 0.01;
        public string Note = "";
        public int FrameCount => Frames.Count;
        public double DurationSeconds => Frames.Count * FrameSeconds;
        /// <summary>Frame indices that are full keyframes — the cursor's restore points.</summary>
        public List<int> KeyframeAt = new();

        /// <summary>A reconstructing cursor — reading in timeline order is pure
        /// delta application; any other jump is one keyframe seek then replay.</summary>
        public sealed class Cursor
        {
            private readonly Stream s;
            private readonly byte[] values;
            private int at = -1;

            public Cursor(Stream s)
            {
                this.s = s;
                values = new byte[s.Channels.Length];
            }

            /// <summary>The full record at frame <paramref name="idx"/>. The
            /// returned array is the cursor's working buffer — read, don't keep.</summary>
            public byte[] ValuesAt(int idx)
            {
                if (s.Frames.Count == 0) return values;
                idx = Math.Clamp(idx, 0, s.Frames.Count - 1);
                if (idx != at + 1 || at < 0)
                {
                    // seek: nearest keyframe at or before idx, then replay
                    int kf = -1;
                    foreach (var k in s.KeyframeAt)
                    {
                        if (k > idx) break;
                        kf = k;
                    }
                    if (kf < 0) kf = 0;
                    Array.Clear(values);
                    for (int i = kf; i < idx; i++) Apply(s.Frames[i]);
                }
                Apply(s.Frames[idx]);
                at = idx;
                return values;
            }

            private void Apply(in Delta d)
            {
                var ix = d.Index;
                var v = d.Value;
                for (int i = 0; i < ix.Length; i++)
                    if (ix[i] < values.Length) values[ix[i]] = v[i];
            }
        }
    }

    public static Stream Read(string path)
    {
        using var fs = File.OpenRead(path);
        using var r = new BinaryReader(fs);
        if (Encoding.ASCII.GetString(r.ReadBytes(4)) != Magic)
            throw new InvalidDataException("not a DSX2 stream");
        var version = r.ReadUInt16();
        if (version != 1) throw new InvalidDataException($"DSX2 version {version} unsupported");
        r.ReadUInt16();
        var us = r.ReadUInt32();
        var count = r.ReadUInt32();
        var n = r.ReadUInt16();
        var s = new Stream { FrameSeconds = Math.Max(0.001, us / 1_000_000.0) };
        s.Channels = new Channel[n];
        for (int i = 0; i < n; i++)
            s.Channels[i] = new Channel { Universe = r.ReadByte(), Address = r.ReadUInt16() };
        var noteLen = r.ReadUInt16();
        s.Note = Encoding.UTF8.GetString(r.ReadBytes(noteLen));
        s.Frames.Capacity = (int)Math.Min(count, 10_000_000);
        bool untilEnd = count == 0; // "unknown" sentinel: crashed writer
        for (uint f = 0; untilEnd || f < count; f++)
        {
            if (fs.Position >= fs.Length) break;
            try
            {
                var kind = r.ReadByte();
                var len = r.ReadUInt16();
                var idxs = new ushort[len];
                var vals = new byte[len];
                for (int i = 0; i < len; i++)
                {
                    idxs[i] = r.ReadUInt16();
                    vals[i] = r.ReadByte();
                }
                if (kind == 1) s.KeyframeAt.Add(s.Frames.Count);
                s.Frames.Add(new Delta(kind == 1, idxs, vals));
            }
            catch (EndOfStreamException)
            {
                break; // partial last frame
            }
        }
        return s;
    }

    /// <summary>Writes a DSX2 file from dense frames: keyframe every N frames,
    /// deltas between.</summary>
    public sealed class Writer : IDisposable
    {
        private readonly BinaryWriter w;
        private readonly long countPos;
        private readonly int n;
        private readonly int keyEvery;
        private readonly byte[] last;
        private int written;
        private bool first = true;

        public Writer(string path, IReadOnlyList<(byte u, ushort a)> channels, double frameSeconds = 0.01,
            string note = "", int keyframeEvery = 100)
        {
            n = channels.Count;
            keyEvery = Math.Max(1, keyframeEvery);
            last = new byte[n];
            w = new BinaryWriter(File.Create(path));
            w.Write(Encoding.ASCII.GetBytes(Magic));
            w.Write((ushort)1);
            w.Write((ushort)0);
            w.Write((uint)Math.Round(frameSeconds * 1_000_000.0));
            countPos = w.BaseStream.Position;
            w.Write(0u); // count patched at each keyframe and at Dispose
            w.Write((ushort)n);
            foreach (var (u, a) in channels) { w.Write(u); w.Write(a); }
            var note8 = Encoding.UTF8.GetBytes(note ?? "");
            w.Write((ushort)Math.Min(note8.Length, 65535));
            w.Write(note8, 0, Math.Min(note8.Length, 65535));
        }

        public void WriteFrame(ReadOnlySpan<byte> values)
        {
            if (values.Length != n) throw new ArgumentException("frame length must equal the channel count");
            bool key = first || written % keyEvery == 0;
            if (key && !first)
            {
                // rewrite the count field so a crashed export leaves a readable, if truncated, file
                var resume = w.BaseStream.Position;
                w.BaseStream.Position = countPos;
                w.Write((uint)written);
                w.BaseStream.Position = resume;
                w.Flush();
            }
            if (key)
            {
                w.Write((byte)1);
                w.Write((ushort)n);
                for (int i = 0; i < n; i++) { w.Write((ushort)i); w.Write(values[i]); }
            }
            else
            {
                int c = 0;
                for (int i = 0; i < n; i++) if (values[i] != last[i]) c++;
                w.Write((byte)0);
                w.Write((ushort)c);
                for (int i = 0; i < n; i++)
                    if (values[i] != last[i]) { w.Write((ushort)i); w.Write(values[i]); }
            }
            values.CopyTo(last);
            first = false;
            written++;
        }

        public void Dispose()
        {
            w.BaseStream.Position = countPos;
            w.Write((uint)written);
            w.Dispose();
        }
    }
}
