/*
 * Runs a loopback-only HTTP/1.1 endpoint that takes MCP JSON-RPC messages and hands them to
 * McpServer.Handle together with the supplied host. The constructor starts the listener and a
 * background accept thread, and each accepted connection is served on a thread-pool thread.
 * Serving reads the header block, then the body by Content-Length, then checks path, origin,
 * token, method and empty body in that order before dispatching. Every reply closes the
 * connection. Requests and LastRequest are updated once per dispatched request, and Dispose clears
 * running and stops the listener so the accept loop exits.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorviVex.Core;
using DorviVex.Core.Mcp;

namespace DorviVex.App;

/// <summary>
/// The live DorviVex answering MCP clients. An HTTP listener on
/// 127.0.0.1 only, one thread per connection, the protocol rules in
/// DorviVex.Core.Mcp.McpServer.
///
/// Local alone is not enough: a web page can reach 127.0.0.1 if it knows the
/// number. So every request carries the token from mcp.json, and anything
/// with an Origin other than this machine is refused before it is looked at.
/// Nothing listens unless the user switched it on in File > MCP connector.
/// </summary>
public sealed class McpHttpServer : IDisposable
{
    private readonly TcpListener listener;
    private readonly IMcpHost host;
    /// <summary>
    /// Read through the delegate on every request, so a new value takes effect on the next request
    /// without restarting the listener.
    /// </summary>
    private readonly Func<string> token;

    public int Port { get; }
    public int Requests;
    public DateTime LastRequest;
    private volatile bool running = true;

    public McpHttpServer(int port, IMcpHost host, Func<string> token)
    {
        Port = port;
        this.host = host;
        this.token = token;
        // Binding to IPAddress.Loopback means only connections from this machine ever reach the
        // accept loop.
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(AcceptLoop) { IsBackground = true, Name = "mcp-http" }.Start();
    }

    private void AcceptLoop()
    {
        while (running)
        {
            TcpClient client;
            // Stopping the listener makes AcceptTcpClient throw. With running false the loop ends,
            // and any other failure just waits for the next client.
            try { client = listener.AcceptTcpClient(); }
            catch { if (!running) break; continue; }
            ThreadPool.QueueUserWorkItem(_ => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                // A client that stays silent for 10 seconds makes Read throw, which lands in the
                // catch below and drops the connection.
                client.ReceiveTimeout = 10000;
                var stream = client.GetStream();
                var (line, h, head) = ReadHead(stream);
                var parts = line.Split(' ');
                if (parts.Length < 2) return;
                string method = parts[0], target = parts[1];

                // A missing or unparsable Content-Length counts as 0, so a POST to /mcp without
                // one gets 400 "empty body".
                int len = h.TryGetValue("content-length", out var cl) && int.TryParse(cl, out var n) ? n : 0;
                if (len < 0 || len > 1_000_000) { Reply(stream, 400, "text/plain", "bad length"); return; }
                var body = new byte[len];
                // ReadHead may already hold bytes past the blank line, and those bytes start the
                // body. For example, with len 300 and 120 bytes held, only 180 more are read from
                // the stream. Held bytes beyond len are dropped.
                int got = Math.Min(head.Length, len);
                Array.Copy(head, body, got);
                while (got < len)
                {
                    int r = stream.Read(body, got, len - got);
                    // If the peer closes before the full body arrives, the connection is dropped
                    // with no reply.
                    if (r <= 0) return;
                    got += r;
                }

                // The path check ignores the query string and a trailing slash, so "/mcp/?token=x"
                // matches.
                if (target.Split('?')[0].TrimEnd('/') != "/mcp") { Reply(stream, 404, "text/plain", "not found"); return; }
                // A request with no Origin passes this check. One whose Origin is not local gets
                // 403 before its token is even looked at.
                if (h.TryGetValue("origin", out var origin) && !IsLocalOrigin(origin))
                    { Reply(stream, 403, "application/json", "{\"jsonrpc\":\"2.0\",\"error\":{\"code\":-32600,\"message\":\"Forbidden origin\"}}"); return; }
                if (!Authorized(h, target))
                    { Reply(stream, 401, "application/json", "{\"jsonrpc\":\"2.0\",\"error\":{\"code\":-32600,\"message\":\"Unauthorized: DorviVex MCP token missing or wrong\"}}",
                        "WWW-Authenticate: Bearer realm=\"dorvivex\"\r\n"); return; }
                if (method != "POST") { Reply(stream, 405, "text/plain", "method not allowed", "Allow: POST\r\n"); return; }
                if (len == 0) { Reply(stream, 400, "text/plain", "empty body"); return; }

                // Interlocked because several connections can be served at the same time.
                Interlocked.Increment(ref Requests);
                LastRequest = DateTime.Now;
                var reply = McpServer.Handle(Encoding.UTF8.GetString(body), h, host);
                // A null body from the handler, as for a notification, is answered with 202 and no
                // content.
                if (reply.Body == null) Reply(stream, 202, null, "");
                else Reply(stream, reply.Status, "application/json; charset=utf-8", reply.Body);
            }
            catch (Exception ex) { AppLog.Warn("mcp", ex.Message); }
        }
    }

    // Bearer header, or a query key for clients that cannot set headers.
    private bool Authorized(Dictionary<string, string> h, string target)
    {
        string tok = token();
        // An empty token never authorizes, so every request is refused until the delegate returns
        // a non-empty value.
        if (tok.Length == 0) return false;
        if (h.TryGetValue("authorization", out var a) && a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && Same(a["Bearer ".Length..].Trim(), tok)) return true;
        // The key is found anywhere in the target, and its value is taken up to the next '&' and
        // URL-decoded. The 6 skips "token=".
        int q = target.IndexOf("token=", StringComparison.Ordinal);
        if (q >= 0 && Same(Uri.UnescapeDataString(target[(q + 6)..].Split('&')[0]), tok)) return true;
        return false;
    }

    // Constant-time comparison of the token.
    private static bool Same(string a, string b)
        => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
               Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>
    /// An Origin that does not parse as an absolute URI counts as foreign and is refused.
    /// </summary>
    private static bool IsLocalOrigin(string origin)
        => Uri.TryCreate(origin, UriKind.Absolute, out var u) && (u.IsLoopback || u.Host == "localhost");

    private static (string, Dictionary<string, string>, byte[]) ReadHead(NetworkStream s)
    {
        var buf = new byte[8192];
        var all = new MemoryStream();
        int end = -1;
        // Reading stops once about 64 KB are buffered or the stream ends. Whatever was read is
        // then parsed as header.
        while (all.Length < 65536)
        {
            int r = s.Read(buf, 0, buf.Length);
            if (r <= 0) break;
            all.Write(buf, 0, r);
            var b = all.GetBuffer();
            // Scanning restarts 3 bytes before the new chunk, so a CRLFCRLF split across two reads
            // is still found.
            for (int i = Math.Max(0, (int)all.Length - r - 3); i + 3 < all.Length; i++)
                if (b[i] == 13 && b[i + 1] == 10 && b[i + 2] == 13 && b[i + 3] == 10) { end = i; break; }
            if (end >= 0) break;
        }
        var raw = all.ToArray();
        // With no blank line found, the whole buffer is treated as header and no body bytes are
        // returned.
        if (end < 0) end = raw.Length;
        var lines = Encoding.ASCII.GetString(raw, 0, end).Split("\r\n");
        var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in lines.Skip(1))
        {
            int c = l.IndexOf(':');
            if (c > 0) h[l[..c].Trim()] = l[(c + 1)..].Trim();
        }
        // rest holds the bytes after the blank line, and it is empty when the header filled the
        // whole buffer.
        var rest = end + 4 <= raw.Length ? raw[(end + 4)..] : Array.Empty<byte>();
        return (lines[0], h, rest);
    }

    private static void Reply(NetworkStream s, int code, string? type, string body, string extra = "")
    {
        var b = Encoding.UTF8.GetBytes(body);
        // Any code not listed here is sent with the reason phrase "Error".
        var sb = new StringBuilder($"HTTP/1.1 {code} {code switch { 200 => "OK", 202 => "Accepted", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed", _ => "Error" }}\r\n");
        if (type != null) sb.Append($"Content-Type: {type}\r\n");
        // extra must hold whole header lines ending in CRLF, such as "Allow: POST\r\n", because
        // the blank line follows it directly.
        sb.Append($"Content-Length: {b.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n").Append(extra).Append("\r\n");
        s.Write(Encoding.ASCII.GetBytes(sb.ToString()));
        if (b.Length > 0) s.Write(b);
    }

    /// <summary>
    /// running is cleared before Stop so the accept loop reads the resulting exception as a
    /// shutdown.
    /// </summary>
    public void Dispose() { running = false; try { listener.Stop(); } catch { } }
}
