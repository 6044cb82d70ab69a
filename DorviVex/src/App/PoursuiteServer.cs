/*
 * Serves the follow-spot tablets on the local network: GET / returns the page built by the
 * caller, and /ws upgrades to a WebSocket whose text messages go to the caller's callback with
 * the tablet's IP address. One accept thread, one task per connection. The tablets connected at
 * a given moment are the open sockets, grouped by address; ClientsChanged is raised on a network
 * thread whenever one connects or leaves. LanWeb holds the few HTTP and WebSocket steps shared
 * with CallboardServer, and LocalIp the address other machines use to reach this one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorviVex.Core;

namespace DorviVex.App;

/// <summary>
/// Serveur des tablettes Poursuite : la page du plan de salle et sa liaison WebSocket.
/// Chaque message texte reçu d'une tablette est remis tel quel avec l'adresse de la tablette.
/// </summary>
public sealed class PoursuiteServer
{
    /// <summary>Une tablette connectée, connue par son adresse.</summary>
    public sealed record TabletInfo(string Ip);

    private readonly Action<string, string> onMessage;
    private readonly Func<string> page;
    private readonly List<(string Ip, WebSocket Ws)> clients = new();
    private TcpListener? listener;
    private volatile bool running;

    /// <summary>Une tablette s'est connectée ou est partie (thread réseau).</summary>
    public event Action? ClientsChanged;

    public PoursuiteServer(Action<string, string> onMessage, Func<string> page)
    {
        this.onMessage = onMessage;
        this.page = page;
    }

    /// <summary>Écoute sur toutes les interfaces ; lève une exception si le port est pris.</summary>
    public void Start(int port)
    {
        listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        running = true;
        new Thread(AcceptLoop) { IsBackground = true, Name = "poursuite" }.Start();
        AppLog.Info("poursuite", Loc.T("Tablettes Poursuite : http://{0}:{1}", LocalIp(), port));
    }

    public void Stop()
    {
        running = false;
        try { listener?.Stop(); } catch { }
        List<WebSocket> open;
        lock (clients) open = clients.Select(c => c.Ws).ToList();
        foreach (var ws in open) ws.Abort();
    }

    /// <summary>Les tablettes connectées, une par adresse.</summary>
    public List<TabletInfo> ConnectedTablets()
    {
        lock (clients)
            return clients.Select(c => c.Ip).Distinct(StringComparer.OrdinalIgnoreCase).Select(ip => new TabletInfo(ip)).ToList();
    }

    /// <summary>Envoie un message texte à toutes les tablettes.</summary>
    public void Broadcast(string text)
    {
        List<WebSocket> open;
        lock (clients) open = clients.Select(c => c.Ws).ToList();
        foreach (var ws in open) LanWeb.Send(ws, text);
    }

    /// <summary>Envoie un message texte aux connexions d'une tablette.</summary>
    public void SendTo(string ip, string text)
    {
        List<WebSocket> open;
        lock (clients) open = clients.Where(c => c.Ip.Equals(ip, StringComparison.OrdinalIgnoreCase)).Select(c => c.Ws).ToList();
        foreach (var ws in open) LanWeb.Send(ws, text);
    }

    private void AcceptLoop()
    {
        while (running)
        {
            TcpClient client;
            try { client = listener!.AcceptTcpClient(); }
            catch { if (!running) break; Thread.Sleep(100); continue; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            WebSocket? ws = null;
            string ip = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "?";
            try
            {
                var stream = client.GetStream();
                var (target, h) = LanWeb.ReadHead(client, stream);
                string path = target.Split('?')[0];
                if (path == "/ws" && (ws = LanWeb.Accept(stream, h)) != null)
                {
                    lock (clients) clients.Add((ip, ws));
                    ClientsChanged?.Invoke();
                    await LanWeb.Receive(ws, text => onMessage(ip, text));
                }
                else if (path == "/" || path == "/index.html") LanWeb.Reply(stream, 200, "text/html; charset=utf-8", page());
                else LanWeb.Reply(stream, 404, "text/plain", "not found");
            }
            catch { }
            finally
            {
                if (ws != null)
                {
                    lock (clients) clients.RemoveAll(c => ReferenceEquals(c.Ws, ws));
                    ws.Dispose();
                    ClientsChanged?.Invoke();
                }
            }
        }
    }

    /// <summary>L'adresse IPv4 de ce poste sur le réseau local (celle à taper sur une tablette) ;
    /// une interface avec passerelle est préférée, 127.0.0.1 sans réseau.</summary>
    public static string LocalIp()
    {
        string? best = null;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var props = nic.GetIPProperties();
                var v4 = props.UnicastAddresses.Select(u => u.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
                if (v4 == null) continue;
                if (props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                    && !g.Address.Equals(IPAddress.Any))) return v4.ToString();
                best ??= v4.ToString();
            }
        }
        catch { }
        return best ?? "127.0.0.1";
    }
}

/// <summary>
/// The HTTP and WebSocket steps the LAN servers share: one request head per connection, plain
/// replies that close, and the RFC 6455 upgrade over the same stream.
/// </summary>
internal static class LanWeb
{
    private const string Magic = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    /// <summary>Reads the request up to the blank line; returns the target and the headers
    /// (names in any case).</summary>
    public static (string Target, Dictionary<string, string> Headers) ReadHead(TcpClient client, NetworkStream s)
    {
        client.ReceiveTimeout = 5000;
        var head = new MemoryStream();
        var one = new byte[1];
        // Byte by byte, so nothing past the head is taken from a WebSocket stream.
        while (head.Length < 16 * 1024 && s.Read(one, 0, 1) == 1)
        {
            head.WriteByte(one[0]);
            var b = head.GetBuffer();
            long n = head.Length;
            if (n >= 4 && b[n - 4] == 13 && b[n - 3] == 10 && b[n - 2] == 13 && b[n - 1] == 10) break;
        }
        client.ReceiveTimeout = 0;
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        var parts = lines[0].Split(' ');
        var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in lines.Skip(1))
        {
            int c = l.IndexOf(':');
            if (c > 0) h[l[..c].Trim()] = l[(c + 1)..].Trim();
        }
        return (parts.Length >= 2 ? parts[1] : "", h);
    }

    /// <summary>Query string values of a request target, decoded.</summary>
    public static Dictionary<string, string> Query(string target)
    {
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int at = target.IndexOf('?');
        if (at < 0) return query;
        foreach (string pair in target[(at + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            string name = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            query[name] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
        }
        return query;
    }

    public static void Reply(NetworkStream s, int code, string type, string body)
    {
        byte[] data = Encoding.UTF8.GetBytes(body);
        string status = code switch { 200 => "OK", 400 => "Bad Request", _ => "Not Found" };
        s.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {status}\r\nContent-Type: {type}\r\nContent-Length: {data.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n"));
        s.Write(data);
    }

    /// <summary>Answers the upgrade and returns the server side of the socket; null (after a 400)
    /// when the request is not a WebSocket handshake.</summary>
    public static WebSocket? Accept(NetworkStream s, Dictionary<string, string> h)
    {
        if (!h.TryGetValue("sec-websocket-key", out var key) || !h.TryGetValue("upgrade", out var up)
            || !up.Equals("websocket", StringComparison.OrdinalIgnoreCase))
        {
            Reply(s, 400, "text/plain", "websocket expected");
            return null;
        }
        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key.Trim() + Magic)));
        s.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
        return WebSocket.CreateFromStream(s, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.FromSeconds(20));
    }

    /// <summary>Hands each text message to <paramref name="onText"/> until the peer closes.</summary>
    public static async Task Receive(WebSocket ws, Action<string> onText)
    {
        var buf = new byte[4096];
        var msg = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
                break;
            }
            msg.Write(buf, 0, r.Count);
            if (msg.Length > 256 * 1024) break;
            if (!r.EndOfMessage) continue;
            if (r.MessageType == WebSocketMessageType.Text) onText(Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length));
            msg.SetLength(0);
        }
    }

    /// <summary>One text message; one send at a time per socket, and a peer that does not take it
    /// within three seconds is dropped.</summary>
    public static void Send(WebSocket ws, string text)
    {
        lock (ws)
        {
            if (ws.State != WebSocketState.Open) return;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cts.Token).GetAwaiter().GetResult();
            }
            catch { ws.Abort(); }
        }
    }
}
