/*
 * Receives Art-Net and/or sACN over UDP on background threads, one per socket, and turns each
 * datagram into a slice of one universe through ParseArtNet or ParseSacn. The slice is copied into
 * a 512-byte buffer per universe, and the receive time is noted per universe and per sender
 * address, all under the shared sync lock. CopyTo and Activity read that state under the same
 * lock. StartRecording samples the buffers on a timer into a DmxStream2.Writer. Dispose stops the
 * threads and any recording, then disposes the sockets.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DorviVex.Core;

/// <summary>
/// Entrée de contrôle Art-Net et/ou sACN sur les premiers ports UDP standards.
/// Les frames reçues pilotent les univers patchés depuis une autre console.
/// </summary>
public sealed class DmxInput : IDisposable
{
    public const int ArtNetPort = 6454;

    private readonly object sync = new();
    private readonly List<UdpClient> sockets = new();
    private readonly List<Thread> threads = new();
    /// <summary>
    /// Zero-based universe buffers of 512 bytes each, written by the receive threads and read by
    /// CopyTo and the recording timer, always under sync.
    /// </summary>
    private readonly byte[][] frames;
    /// <summary>
    /// Receive time per universe; the default DateTime means nothing has arrived yet, so Activity
    /// never lists that universe.
    /// </summary>
    private readonly DateTime[] lastSeen;
    /// <summary>
    /// Keyed by the sender's IP text and refreshed on every accepted packet; Activity keeps only
    /// entries from the last 3 seconds.
    /// </summary>
    private readonly Dictionary<string, DateTime> sources = new();
    /// <summary>
    /// Volatile so the receive threads see the false written by Dispose on their next loop turn.
    /// </summary>
    private volatile bool running = true;
    /// <summary>
    /// packets counts copied frames; ignored counts only parsed packets whose universe falls
    /// outside the buffers, not datagrams the parsers reject.
    /// </summary>
    private long packets, ignored;

    public int Universes => frames.Length;
    public long Packets => Interlocked.Read(ref packets);
    public long Ignored => Interlocked.Read(ref ignored);

    public DmxInput(int universes, bool artNet, bool sacn, IPAddress? bind = null)
    {
        // For example 0 becomes 1 and 200 becomes 127.
        int n = Math.Clamp(universes, 1, 127);
        frames = new byte[n][];
        for (int i = 0; i < n; i++) frames[i] = new byte[512];
        lastSeen = new DateTime[n];
        IPAddress at = bind ?? IPAddress.Any;

        if (artNet)
            Listen(Open(at, ArtNetPort), ParseArtNet, "artnet-in");
        if (sacn)
        {
            UdpClient u;
            // If the sACN port cannot be opened, Dispose stops the Art-Net thread already started
            // before the exception propagates.
            try { u = Open(at, SacnOutput.Port); } // lit aussi les univers "multicast"
            catch { Dispose(); throw; }
            // UdpClient.JoinMulticastGroup fixe sa propre option (IP_ADD_MEMBERSHIP) sans
            // l'interface : le noyau joint alors sur l'interface du routeur. On joint donc
            // explicitement sur chaque interface IPv4 active.
            if (!IPAddress.IsLoopback(at))
            {
                var ips = LocalIPv4();
                // i is the one-based sACN universe, so group i feeds buffer i-1 after ParseSacn
                // subtracts one.
                for (int i = 1; i <= n; i++)
                {
                    var group = SacnOutput.MulticastAddress(i);
                    bool joined = false;
                    foreach (var ip in ips)
                    {
                        try { u.JoinMulticastGroup(group, ip); joined = true; }
                        catch { /* interface sans multicast : on continue */ }
                    }
                    // Used when no interface accepted the join, including when LocalIPv4 returned
                    // nothing.
                    if (!joined) { try { u.JoinMulticastGroup(group); } catch { } }
                }
            }
            Listen(u, ParseSacn, "sacn-in");
        }
    }

    /// <summary>Adresses IPv4 des interfaces actives, pour épingler l'adhésion sACN.</summary>
    private static List<IPAddress> LocalIPv4()
    {
        var r = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || !nic.SupportsMulticast) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var a in nic.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork && !r.Contains(a.Address))
                        r.Add(a.Address);
            }
        }
        catch (NetworkInformationException) { }
        // On NetworkInformationException the addresses gathered so far are returned, possibly
        // none, which makes the constructor fall back to an unpinned join.
        return r;
    }

    private UdpClient Open(IPAddress at, int port)
    {
        var u = new UdpClient(AddressFamily.InterNetwork);
        // Must be set before Bind to take effect; it lets the port be bound while another socket
        // already uses it.
        u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        u.Client.Bind(new IPEndPoint(at, port));
        // Receive then throws a SocketException after 500 ms without data, giving the loop a
        // chance to check running.
        u.Client.ReceiveTimeout = 500; // permet d'arrêter le thread
        sockets.Add(u);
        return u;
    }

    /// <summary>Thread de réception : chaque paquet reconnu est copié dans son univers.</summary>
    private void Listen(UdpClient s, Func<byte[], (int universe, int offset, int count)?> parse, string name)
    {
        var t = new Thread(() =>
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (running)
            {
                byte[] d;
                // A timeout comes back as SocketException: the loop continues while running,
                // otherwise exits; a disposed socket ends the thread.
                try { d = s.Receive(ref from); }
                catch (SocketException) { if (!running) break; continue; }
                catch (ObjectDisposedException) { break; }
                // Datagrams the parser rejects are dropped without touching any counter.
                if (parse(d) is not { } p) continue;
                if (p.universe < 0 || p.universe >= frames.Length)
                {
                    Interlocked.Increment(ref ignored);
                    continue;
                }
                lock (sync)
                {
                    // Only the received slots are overwritten: a 24-channel Art-Net frame updates
                    // slots 0 to 23 and the rest keep their earlier values.
                    Array.Copy(d, p.offset, frames[p.universe], 0, Math.Min(p.count, 512));
                    lastSeen[p.universe] = DateTime.Now;
                    // from now holds the sender filled in by Receive.
                    sources[from.Address.ToString()] = DateTime.Now;
                }
                Interlocked.Increment(ref packets);
            }
        }) { IsBackground = true, Name = name };
        threads.Add(t);
        t.Start();
    }

    // ─── parsing ──────────────────────────────────────────────────────
    /// <summary>Art-Net DMX (OpDmx = 0x5000) vers un univers 0-indexé unique Net/Sub/Univ.</summary>
    public static (int universe, int offset, int count)? ParseArtNet(byte[] d)
    {
        // Needs at least the 18-byte header; only the letters "Art" and the zero at byte 7 are
        // checked from the ID.
        if (d.Length < 18 || d[0] != 'A' || d[1] != 'r' || d[2] != 't' || d[7] != 0) return null;
        // Opcode is little-endian in bytes 8 and 9.
        ushort op = (ushort)(d[8] | (d[9] << 8));
        if (op != 0x5000) return null;
        // Net (low 7 bits of byte 15) and SubUni (byte 14) form the index: byte 15 = 1 and byte 14
        // = 0x23 give 0x123, that is 291.
        int universe = ((d[15] & 0x7F) << 8) | d[14];
        int length = (d[16] << 8) | d[17];
        // Length is big-endian and capped to the bytes actually present: a declared 512 with 100
        // data bytes gives 100.
        int count = Math.Min(length, d.Length - 18);
        if (count <= 0) return null;
        return (universe, 18, count);
    }

    /// <summary>sACN ACN vers un univers 0-indexé fondé sur l'univers complet 15 bits.</summary>
    public static (int universe, int offset, int count)? ParseSacn(byte[] d)
    {
        // El. racine ACN + vecteur de données DMX (0x02).
        if (d.Length < 126 || d[4] != 'A' || d[5] != 'S' || d[6] != 'C') return null;
        // Checks the low byte of the E1.31 root, framing and DMP vectors.
        if (d[21] != 0x04 || d[43] != 0x02 || d[117] != 0x02) return null;
        // Bits 7 and 6 of the options byte mark preview data and a terminated stream.
        if ((d[112] & 0xC0) != 0) return null; // options : aperçu ou flux terminé
        if (d[125] != 0) return null;          // slot 0 NULL STARTCODE
        // sACN universes are one-based; universe 0 becomes -1 and is counted as ignored.
        int universe = (d[113] << 8) | d[114];
        int propCount = (d[123] << 8) | d[124];
        // The property count includes the start code, hence minus one: 513 in a 638-byte packet
        // gives 512.
        int count = Math.Min(propCount - 1, d.Length - 126);
        if (count <= 0) return null;
        return (universe - 1, 126, count);
    }

    // ─── API ──────────────────────────────────────────────────────────
    /// <summary>Capture atomique des univers reçus, prête pour les FX/DMX.</summary>
    public byte[][] CopyTo(byte[][]? dst, int universes)
    {
        int n = Math.Max(universes, 1);
        // A dst of the right length is reused; its inner arrays must then hold at least 512 bytes.
        if (dst is null || dst.Length != n)
        {
            dst = new byte[n][];
            for (int i = 0; i < n; i++) dst[i] = new byte[512];
        }
        lock (sync)
        {
            // Requested universes beyond the received ones are cleared rather than left stale.
            for (int i = 0; i < n; i++)
                if (i < frames.Length) Array.Copy(frames[i], dst[i], 512);
                else Array.Clear(dst[i]);
        }
        return dst;
    }

    /// <summary>Univers ayant reçu des données récentes et leur source, pour l'UI.</summary>
    public (List<int> universes, List<string> sources) Activity()
    {
        var limit = DateTime.Now.AddSeconds(-3);
        lock (sync)
            return (Enumerable.Range(0, frames.Length).Where(i => lastSeen[i] > limit).ToList(),
                sources.Where(kv => kv.Value > limit).Select(kv => kv.Key).ToList());
    }

    // ─── enregistrement ───────────────────────────────────────────────
    public string? RecordingPath { get; private set; }
    /// <summary>
    /// Example: 400 written frames give 10 seconds.
    /// </summary>
    public TimeSpan RecordedLength => TimeSpan.FromSeconds(recordedFrames * RecordFrameSeconds);

    public const double RecordFrameSeconds = 0.025;

    private DmxStream2.Writer? recorder;
    private Timer? recordTimer;
    private int recordedFrames;
    private readonly Stopwatch recordClock = new();

    /// <summary>
    /// Démarre l'enregistrement en streaming (.dsx) : un échantillonnage régulier des
    /// univers reçus, écrit au fil de l'eau. Le fichier se clôt seul à <see cref="StopRecording"/>.
    /// </summary>
    public void StartRecording(string path, int universes, string note)
    {
        StopRecording();
        // Also clamped to the received universes, so the copy below never overruns frames.
        int n = Math.Clamp(universes, 1, Math.Min(frames.Length, 127));
        // Universe-major order, address 1 to 512, matching the interleaved layout where slot u*512
        // + a-1 holds that channel.
        var ch = new List<(byte universe, ushort address)>(n * 512);
        for (int u = 0; u < n; u++)
            for (int a = 1; a <= 512; a++) ch.Add(((byte)u, (ushort)a));
        recorder = new DmxStream2.Writer(path, ch, RecordFrameSeconds, note, 100);
        RecordingPath = path;
        recordedFrames = 0;
        var interleaved = new byte[n * 512];
        recordClock.Restart();
        // Every 10 ms, writes as many copies of the current snapshot as wall-clock time calls for:
        // after 1 s, due is 40; a late tick repeats the same snapshot to catch up.
        recordTimer = new Timer(_ =>
        {
            lock (sync)
            {
                // A callback already queued can run after StopRecording; the null check under the
                // lock keeps it from writing to a closed writer.
                if (recorder is null) return;
                for (int u = 0; u < n; u++) Array.Copy(frames[u], 0, interleaved, u * 512, 512);
                int due = (int)(recordClock.Elapsed.TotalSeconds / RecordFrameSeconds);
                while (recordedFrames < due)
                {
                    recorder.WriteFrame(interleaved);
                    recordedFrames++;
                }
            }
        }, null, 0, 10);
    }

    public void StopRecording()
    {
        // The timer is stopped first, and the writer is closed under the lock so a tick in
        // progress finishes its frames before disposal.
        recordTimer?.Dispose(); recordTimer = null;
        lock (sync) { recorder?.Dispose(); recorder = null; }
    }

    public void Dispose()
    {
        // Cleared before the sockets are disposed so threads hitting the resulting exceptions exit
        // instead of looping.
        running = false;
        StopRecording();
        foreach (var s in sockets)
            try { s.Dispose(); } catch { }
    }
}
