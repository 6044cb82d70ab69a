/*
 * Implements a minimal MQTT client over a raw TCP socket. The constructor connects, sends CONNECT
 * and waits synchronously for the CONNACK. It then starts a background reader thread and a
 * 30-second PINGREQ timer. Publish and Subscribe build each packet body and pass it to Write,
 * which adds the remaining-length prefix and serialises socket writes. The reader raises Message
 * only for incoming PUBLISH packets. A read error or a failed ping calls Close, which clears open
 * so later writes throw.
 */
namespace DorviVex.Core;

using System.Net.Sockets;
using System.Text;

/// <summary>Client MQTT 3.1.1 minimal (QoS 0) — connexion authentifiée, publish, subscribe. Aucun paquet NuGet.</summary>
public sealed class MiniMqtt : IDisposable
{
    private readonly TcpClient tcp = new();
    private readonly object writeLock = new();
    private NetworkStream? stream;
    private Timer? ping;
    private volatile bool open = true;
    private ushort packetId;

    public event Action<string, string>? Message;
    public bool Connected => open && tcp.Connected;

    public MiniMqtt(string host, int port, string? user, string? password)
    {
        // If the connection or handshake fails, the TcpClient is disposed before the exception
        // reaches the caller.
        try { Open(host, port, user, password); }
        catch { try { tcp.Dispose(); } catch { } ; throw; }
    }

    private void Open(string host, int port, string? user, string? password)
    {
        // The connect attempt is bounded to 3 seconds, and a timeout is rethrown as an
        // IOException.
        using (var cts = new CancellationTokenSource(3000))
            try { tcp.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { throw new IOException(Loc.T("pas de réponse du serveur MQTT {0}:{1}", host, port)); }
        stream = tcp.GetStream();
        // This read timeout only covers the CONNACK wait; it is removed before the read loop
        // starts, so that loop can block indefinitely.
        stream.ReadTimeout = 5000;

        var var = new List<byte>();
        AddString(var, "MQTT"); var.Add(4);
        // 0x02 requests a clean session. 0x80 marks a username, and 0x40 marks a password, which
        // is only set when a username is also present.
        byte flags = 0x02;
        if (!string.IsNullOrEmpty(user)) flags |= 0x80;
        if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password)) flags |= 0x40;
        var.Add(flags);
        // Keep-alive of 60 seconds as a big-endian pair; the ping timer fires every 30 seconds.
        var.Add(0); var.Add(60);
        // The client id is "dorvivex-" plus the first 8 hex characters of a new GUID, so each
        // connection gets a fresh id.
        AddString(var, "dorvivex-" + Guid.NewGuid().ToString("N")[..8]);
        if (!string.IsNullOrEmpty(user)) AddString(var, user);
        if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password)) AddString(var, password);
        Write(0x10, var);

        byte[] ack = new byte[4];
        // CONNACK is 4 bytes: type 0x20, length 2, session-present flag, return code. Codes 4 and
        // 5 are the credential refusals.
        ReadExact(ack);
        if (ack[0] != 0x20) throw new IOException(Loc.T("réponse MQTT inattendue"));
        if (ack[3] != 0)
        {
            string why = ack[3] is 4 or 5 ? Loc.T("serveur MQTT : identifiant ou mot de passe refusé")
                : Loc.T("serveur MQTT : connexion refusée (code {0})", ack[3]);
            throw new IOException(why);
        }

        stream.ReadTimeout = -1;
        new Thread(ReadLoop) { IsBackground = true, Name = "mqtt-read" }.Start();
        // Sends PINGREQ (0xC0, empty body); any write failure closes the client.
        ping = new Timer(_ => { try { Write(0xC0, []); } catch { Close(); } }, null, 30000, 30000);
    }

    public void Publish(string topic, string payload)
    {
        var var = new List<byte>();
        AddString(var, topic);
        // The payload is raw UTF-8 with no length prefix, and there is no packet id because this
        // is a QoS 0 publish.
        var.AddRange(Encoding.UTF8.GetBytes(payload));
        Write(0x30, var);
    }

    public void Subscribe(string topic)
    {
        var var = new List<byte>();
        // Increments the id and skips 0 on wraparound, so 65535 is followed by 1.
        ushort id = ++packetId == 0 ? ++packetId : packetId;
        var.Add((byte)(id >> 8)); var.Add((byte)id);
        AddString(var, topic);
        // Requests QoS 0; 0x82 is SUBSCRIBE with its required flag bits.
        var.Add(0);
        Write(0x82, var);
    }

    private static void AddString(List<byte> b, string s)
    {
        byte[] v = Encoding.UTF8.GetBytes(s);
        b.Add((byte)(v.Length >> 8)); b.Add((byte)v.Length);
        b.AddRange(v);
    }

    private void Write(byte header, List<byte> body)
    {
        var packet = new List<byte> { header };
        int rem = body.Count;
        // Uses 7 bits per byte, low group first, with the high bit meaning more bytes follow; for
        // example, 300 becomes 0xAC 0x02.
        do { byte b = (byte)(rem % 128); rem /= 128; if (rem > 0) b |= 0x80; packet.Add(b); } while (rem > 0);
        packet.AddRange(body);
        // The ping timer and caller threads share the stream, so whole packets are written under
        // this lock.
        lock (writeLock)
        {
            if (!open) throw new IOException(Loc.T("connexion MQTT fermée"));
            stream!.Write(packet.ToArray());
            stream.Flush();
        }
    }

    private void ReadExact(byte[] buf)
    {
        int r = 0;
        while (r < buf.Length)
        {
            int n = stream!.Read(buf, r, buf.Length - r);
            if (n <= 0) throw new IOException(Loc.T("connexion MQTT fermée"));
            r += n;
        }
    }

    private void ReadLoop()
    {
        try
        {
            byte[] one = new byte[1];
            while (open)
            {
                ReadExact(one);
                byte header = one[0];
                int len = 0, mul = 1;
                while (true)
                {
                    ReadExact(one);
                    len += (one[0] & 0x7F) * mul;
                    if ((one[0] & 0x80) == 0) break;
                    mul *= 128;
                    // mul runs 1, 128, 16384, 2097152, so a fifth length byte throws.
                    if (mul > 128 * 128 * 128) throw new IOException("bad length");
                }
                byte[] body = new byte[len];
                if (len > 0) ReadExact(body);
                // Only PUBLISH (type 3) is decoded; other packets, such as SUBACK and PINGRESP,
                // are read and dropped.
                if ((header & 0xF0) == 0x30 && len >= 2)
                {
                    int tl = (body[0] << 8) | body[1];
                    int qos = (header >> 1) & 0x3;
                    // With QoS above 0, a 2-byte packet id follows the topic; for example, topic
                    // length 5 at QoS 1 puts the payload at offset 9.
                    int pay = 2 + tl + (qos > 0 ? 2 : 0);
                    if (pay <= body.Length)
                    {
                        string topic = Encoding.UTF8.GetString(body, 2, tl);
                        string text = Encoding.UTF8.GetString(body, pay, body.Length - pay);
                        // Handler exceptions are swallowed so a subscriber cannot end the read
                        // loop.
                        try { Message?.Invoke(topic, text); } catch { }
                    }
                }
            }
        }
        catch { }
        Close();
    }

    private void Close()
    {
        if (!open) return;
        open = false;
        try { tcp.Close(); } catch { }
    }

    public void Dispose()
    {
        try { ping?.Dispose(); } catch { }
        // DISCONNECT (0xE0) is attempted only while still open, and errors are ignored.
        try { if (open) Write(0xE0, []); } catch { }
        Close();
    }
}
