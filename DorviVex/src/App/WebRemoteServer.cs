/*
 * Serves a small HTTP remote. The constructor starts a TcpListener and a background thread that
 * accepts connections and hands each one to the thread pool. Serve reads only the request header
 * and answers one request before closing: the page at / or /index.html, state JSON at /api/state,
 * or a command at /api/do forwarded as an OscMessage under /dorvivex/. When pin returns a
 * non-empty string, /api/ requests need a matching pin parameter, and wrong tries are counted per
 * address in a table shared under a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DorviVex.Core;

namespace DorviVex.App;

/// <summary>
/// Serveur de la page de commande web, embarqué. Un seul thread qui accepte, une requête par
/// connexion, réponse fermée : pas besoin d'un serveur web complet pour si peu. Les routes
/// /api/ demandent le PIN quand il est défini.
/// </summary>
public sealed class WebRemoteServer : IDisposable
{
    private readonly TcpListener listener;
    private readonly Func<string> page, state;
    private readonly Action<OscMessage> command;
    private readonly Func<string> pin;
    /// <summary>
    /// Written by Dispose and read by the accept thread, hence volatile.
    /// </summary>
    private volatile bool running = true;

    public int Port { get; }

    private const int MaxFailures = 10;

    // Les essais ratés, par adresse : quatre chiffres se brutent en une seconde sur un réseau
    // ordinaire. Dix essais en une minute et l'adresse est refusée sans vérifier le PIN.
    private readonly Dictionary<string, (DateTime When, int Count)> failures = new();

    public WebRemoteServer(int port, Func<string> page, Func<string> state, Action<OscMessage> command, Func<string> pin, IPAddress? bind = null)
    {
        Port = port;
        this.page = page;
        this.state = state;
        this.command = command;
        this.pin = pin;
        listener = new TcpListener(bind ?? IPAddress.Any, port);
        listener.Start();
        new Thread(AcceptLoop) { IsBackground = true, Name = "web-remote" }.Start();
    }

    private void AcceptLoop()
    {
        while (running)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch { if (!running) break; Thread.Sleep(100); continue; }
            ThreadPool.QueueUserWorkItem(_ => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                // A read or write blocked longer than 3 s throws, the catch below swallows it, and
                // the connection is closed.
                client.ReceiveTimeout = 3000;
                client.SendTimeout = 3000;
                NetworkStream stream = client.GetStream();

                string head = ReadHead(stream);
                // Only the request line is used: for "GET /api/do?c=go&a=1 HTTP/1.1" the target is
                // "/api/do?c=go&a=1" and the path is "/api/do".
                string[] parts = head.Split("\r\n")[0].Split(' ');
                if (parts.Length < 2) return;

                string target = parts[1];
                string path = target.Split('?')[0];
                Dictionary<string, string> q = Query(target);

                if (path == "/" || path == "/index.html")
                {
                    Reply(stream, 200, "text/html; charset=utf-8", page());
                    return;
                }
                if (path.StartsWith("/api/"))
                {
                    string pin = this.pin();
                    if (!string.IsNullOrEmpty(pin))
                    {
                        string who = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "?";
                        // A blocked address is refused even with the right PIN, and that refusal
                        // is also counted as a failure.
                        if (TooManyFailures(who) || !q.TryGetValue("pin", out string? given) || given != pin)
                        {
                            NoteFailure(who);
                            Reply(stream, 403, "application/json", "{\"error\":\"pin\"}");
                            return;
                        }
                    }
                    if (path == "/api/state")
                    {
                        Reply(stream, 200, "application/json; charset=utf-8", state());
                        return;
                    }
                    if (path == "/api/do" && q.TryGetValue("c", out string? cmd) && IsSafe(cmd))
                    {
                        // Mêmes commandes que l'OSC.
                        object[] args = (q.TryGetValue("a", out string? a) ? a : "")
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => int.TryParse(x, out int n) ? (object)n : x).ToArray();
                        command(new OscMessage("/dorvivex/" + cmd, args));
                        Reply(stream, 200, "application/json", "{\"ok\":true}");
                        return;
                    }
                }
                // Anything else gets 404, including /api/do with a missing or rejected c.
                Reply(stream, 404, "text/plain", "not found");
            }
            catch { }
        }
    }

    /// <summary>
    /// Dix essais ratés en une minute bloquent l'adresse jusqu'à la fin de cette minute :
    /// un PIN à quatre chiffres, ça se brute en moins d'une seconde.
    /// </summary>
    private bool TooManyFailures(string who)
    {
        lock (failures)
        {
            if (!failures.TryGetValue(who, out var f)) return false;
            // The address is blocked only while the first failure of its current window is under a
            // minute old and the count has reached ten.
            return DateTime.UtcNow - f.When < TimeSpan.FromMinutes(1) && f.Count >= MaxFailures;
        }
    }

    private void NoteFailure(string who)
    {
        lock (failures)
        {
            DateTime now = DateTime.UtcNow;
            // The window restarts at a count of one when none exists or the last one began a
            // minute or more ago. Inside a window, When keeps the first failure, so later failures
            // do not extend the block.
            if (!failures.TryGetValue(who, out var f) || now - f.When >= TimeSpan.FromMinutes(1)) f = (now, 0);
            failures[who] = (f.When, f.Count + 1);
            // Past 256 addresses the whole table is emptied, which also resets every count.
            if (failures.Count > 256) failures.Clear();
        }
    }

    // Des lettres, des chiffres et des barres seulement.
    private static bool IsSafe(string cmd) => cmd.Length is > 0 and < 32 && cmd.All(ch => char.IsLetterOrDigit(ch) || ch == '/');

    private static string ReadHead(NetworkStream s)
    {
        byte[] buffer = new byte[4096];
        StringBuilder head = new();
        // Reads 4 KB chunks until the blank line ending the header appears, the peer closes, or at
        // least 16 KB has been gathered; any body is left unread.
        while (head.Length < 16 * 1024)
        {
            int read = s.Read(buffer, 0, buffer.Length);
            if (read <= 0) break;
            head.Append(Encoding.ASCII.GetString(buffer, 0, read));
            if (head.ToString().Contains("\r\n\r\n")) break;
        }
        return head.ToString();
    }

    private static Dictionary<string, string> Query(string target)
    {
        Dictionary<string, string> query = new(StringComparer.OrdinalIgnoreCase);
        int at = target.IndexOf('?');
        if (at < 0) return query;
        // Keys compare case-insensitively, and a later duplicate replaces an earlier one. A pair
        // without '=' gets an empty value, and '+' becomes a space only in values.
        foreach (string pair in target[(at + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            string name = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            string value = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            query[name] = value;
        }
        return query;
    }

    private static void Reply(NetworkStream s, int code, string type, string body)
    {
        byte[] data = Encoding.UTF8.GetBytes(body);
        // Any code other than 200 or 403 is labelled Not Found, which fits the only other code
        // sent, 404.
        string status = code switch { 200 => "OK", 403 => "Forbidden", _ => "Not Found" };
        // Content-Length is the UTF-8 byte count rather than the string length, and Connection:
        // close matches the one-request-per-connection model.
        byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {status}\r\nContent-Type: {type}\r\nContent-Length: {data.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        s.Write(head);
        s.Write(data);
    }

    public void Dispose()
    {
        running = false;
        // Stopping the listener unblocks AcceptTcpClient, so AcceptLoop sees running as false and
        // exits.
        try { listener.Stop(); } catch { }
    }
}
