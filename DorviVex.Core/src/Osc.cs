using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DorviVex.Core;

/// <summary>
/// Open Sound Control, the wire protocol behind QLab, Isadora, TouchDesigner and most
/// creative software that isn't Crestron. Only the subset those apps actually use is
/// here: no blobs, no clumps, no 64-bit times. UDP, because every sender and receiver
/// in this world is UDP and loses nothing important doing so on a LAN.
/// </summary>
public sealed record OscMessage(string Address, object[] Args)
{
    public static OscMessage Of(string address, params object[] args) => new(address, args);

    /// <summary>The argument at <paramref name="i"/> as a number, whatever it was sent as.</summary>
    public double? Number(int i)
    {
        if (i >= Args.Length) return null;
        return Args[i] switch
        {
            int n => n,
            float f => f,
            double d => d,
            bool b => b ? 1 : 0,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            _ => null
        };
    }

    public bool IsFloat(int i) => i < Args.Length && Args[i] is float or double;

    public override string ToString() => Address + (Args.Length == 0 ? "" :
        " " + string.Join(" ", Args.Select(a => a is float f ? f.ToString("0.###", CultureInfo.InvariantCulture)
            : a is string s ? "\"" + s + "\"" : a?.ToString() ?? "nil")));
}

public static class OscCodec
{
    public static List<OscMessage> Parse(byte[] data, int length)
    {
        var list = new List<OscMessage>();
        ParseInto(data, 0, length, list, 0);
        return list;
    }

    static void ParseInto(byte[] d, int start, int end, List<OscMessage> list, int depth)
    {
        if (depth > 8 || end - start < 4) return;
        var p = start;
        var addr = ReadString(d, ref p, end);

        // A bundle is what you get when a sender times things itself: a timetag
        // and then every message stamped for that moment. We treat the contents as
        // immediate.
        if (addr == "#bundle")
        {
            p += 8;
            while (p + 4 <= end)
            {
                var len = ReadInt(d, ref p);
                if (len <= 0 || p + len > end) return;
                ParseInto(d, p, p + len, list, depth + 1);
                p += len;
            }
            return;
        }

        if (!addr.StartsWith('/')) return;
        var args = new List<object>();
        if (p < end && d[p] == ',')
        {
            var tags = ReadString(d, ref p, end).AsSpan(1);
            foreach (var t in tags)
                switch (t)
                {
                    case 'i': if (p + 4 > end) return; args.Add(ReadInt(d, ref p)); break;
                    case 'f': if (p + 4 > end) return; args.Add(BitConverter.Int32BitsToSingle(ReadInt(d, ref p))); break;
                    case 'd': if (p + 8 > end) return; args.Add(BitConverter.Int64BitsToDouble((long)ReadInt(d, ref p) << 32 | (uint)ReadInt(d, ref p))); break;
                    case 'h': if (p + 8 > end) return; args.Add((int)((long)ReadInt(d, ref p) << 32 | (uint)ReadInt(d, ref p))); break;
                    case 's': case 'S': args.Add(ReadString(d, ref p, end)); break;
                    case 'T': args.Add(true); break;
                    case 'F': args.Add(false); break;
                    case 'N': case 'I': args.Add(null!); break;
                    case 'b':
                        if (p + 4 > end) return;
                        var n = ReadInt(d, ref p);
                        p += (n + 3) & ~3;
                        args.Add(null!); break;
                    default: return; // a tag we don't know the length of, so can't step past
                }
        }
        list.Add(new OscMessage(addr, args.ToArray()));
    }

    static int ReadInt(byte[] d, ref int p)
    { var v = d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3]; p += 4; return v; }

    static string ReadString(byte[] d, ref int p, int end)
    {
        var start = p;
        while (p < end && d[p] != 0) p++;
        var s = Encoding.UTF8.GetString(d, start, p - start);
        p = Math.Min(end, (p + 4) & ~3);
        return s;
    }

    public static byte[] Encode(OscMessage m)
    {
        var list = new List<byte>(64);
        WriteString(list, m.Address);
        var tags = new StringBuilder(",");
        foreach (var a in m.Args) tags.Append(a is int ? 'i' : a is float or double ? 'f'
            : a is string ? 's' : a is true ? 'T' : a is false ? 'F' : 'N');
        WriteString(list, tags.ToString());
        foreach (var a in m.Args)
        {
            switch (a)
            {
                case int i: WriteInt(list, i); break;
                case float f: WriteInt(list, BitConverter.SingleToInt32Bits(f)); break;
                case double f: WriteInt(list, BitConverter.SingleToInt32Bits((float)f)); break;
                case string s: WriteString(list, s); break;
            }
        }
        return list.ToArray();
    }

    static void WriteInt(List<byte> b, int v) { b.Add((byte)(v >> 24)); b.Add((byte)(v >> 16)); b.Add((byte)(v >> 8)); b.Add((byte)v); }

    static void WriteString(List<byte> b, string s)
    {
        b.AddRange(Encoding.UTF8.GetBytes(s));
        b.Add(0);
        while (b.Count % 4 != 0) b.Add(0);
    }
}

/// <summary>
/// Listens on one UDP port and hands every message to <see cref="Received"/>. The
/// port is fixed because the person on the other end is going to type it once and
/// then trust it; DorviVex saying "no port free, I picked 9001" would be useless.
/// </summary>
public sealed class OscServer : IDisposable
{
    readonly UdpClient udp;
    readonly Thread thread;
    volatile bool running = true;
    public int Port { get; }
    public event Action<OscMessage, IPEndPoint>? Received;

    public OscServer(int port, IPAddress? bind = null)
    {
        Port = port;
        udp = new UdpClient(new IPEndPoint(bind ?? IPAddress.Any, port));
        udp.EnableBroadcast = true;
        // A datagram that arrives for a port with nobody listening makes Windows raise
        // an error on the *next* receive. That is not an error for us, it is one
        // listener's business, and we would die every time someone's QLab restarted.
        try { udp.Client.IOControl(-1744830452, new byte[4], null); } catch { }
        udp.Client.ReceiveTimeout = 500;
        thread = new Thread(Loop) { IsBackground = true, Name = "osc" };
        thread.Start();
    }

    void Loop()
    {
        var any = new IPEndPoint(IPAddress.Any, 0);
        while (running)
        {
            byte[] data;
            try { data = udp.Receive(ref any); }
            catch (SocketException) { if (!running) break; continue; }
            catch (ObjectDisposedException) { break; }

            List<OscMessage> msgs;
            try { msgs = OscCodec.Parse(data, data.Length); }
            catch { continue; } // a bad datagram must never kill the listener

            foreach (var m in msgs)
                try { Received?.Invoke(m, any); }
                catch (Exception ex) { AppLog.Warn("osc", ex.Message); }
        }
    }

    public void Send(IPEndPoint to, OscMessage m)
    {
        var b = OscCodec.Encode(m);
        try { udp.Send(b, b.Length, to); } catch (SocketException) { }
    }

    public void Dispose() { running = false; udp.Dispose(); }
}
