/*
 * Relays MCP over standard input and output: each non-blank input line is one message, posted to
 * the local /mcp endpoint with a bearer token, and the response body is written back as one output
 * line. The port and token come from the --port and --token arguments or, for whichever is
 * missing, from mcp.json under local application data. When forwarding fails for any reason,
 * including a 401, the same message is answered locally by McpServer.Handle with an Offline host,
 * whose tool calls all return an error telling the user how to open the application and enable the
 * connector.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorviVex.Core.Mcp;

namespace DorviVex.App;

/// <summary>
/// A stdio MCP server that forwards each message to the live DorviVex on
/// 127.0.0.1.
///
/// It does not start a second DorviVex; it only relays the protocol to the
/// running one.
/// </summary>
public static class McpStdioBridge
{
    /// <summary>
    /// Set once by Run and read by every Forward call.
    /// </summary>
    private static int? argPort;
    private static string? argToken;

    public static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "DorviVex", "mcp.json");

    public static int Run(string[] args)
    {
        // Arguments are read in pairs. A flag in last position with no value is ignored, and a
        // non-numeric port leaves argPort null.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i].Equals("--port", StringComparison.OrdinalIgnoreCase) && int.TryParse(args[i + 1], out int p)) argPort = p;
            if (args[i].Equals("--token", StringComparison.OrdinalIgnoreCase)) argToken = args[i + 1];
        }
        // Raw UTF-8 without BOM, LF line endings.
        var inp = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // AutoFlush sends each reply to the client at once, and LF is the line ending.
        var outp = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        // The two-minute timeout bounds long tool calls. When it expires, the resulting
        // TaskCanceledException is answered with the offline reply.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        // When the running DorviVex does not answer, every call still gets an
        // error the client can read.
        var fallback = new Offline();
        string? line;
        while ((line = inp.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            string? reply;
            // Every exception from Forward leads to the offline reply, including an unreadable
            // config and a rejected token. That reply is built with no request headers.
            try { reply = Forward(http, line); } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException) { reply = McpServer.Handle(line, null, fallback).Body; } catch (Exception) { reply = McpServer.Handle(line, null, fallback).Body; }
            // Line breaks are flattened because each output line must hold exactly one message. A
            // null reply, from a 202 or an empty body, writes nothing.
            if (reply != null) outp.WriteLine(reply.Replace("\r", "").Replace("\n", " "));
        }
        return 0;
    }

    private static string? Forward(HttpClient http, string line)
    {
        // Command-line values win; otherwise the port and token come from the
        // config file.
        int port; string token;
        // The config file is skipped only when both arguments were given. Otherwise it must exist
        // and parse, and it fills in whichever argument is missing.
        if (argPort is int p1 && argToken != null) { port = p1; token = argToken; }
        else
        {
            var cfg = JsonNode.Parse(File.ReadAllText(ConfigPath)) ?? throw new InvalidDataException();
            // A config without a port throws InvalidDataException, which Run answers with the
            // offline reply.
            port = argPort ?? (int)(cfg["port"] ?? throw new InvalidDataException());
            // A missing token becomes empty, and the server always rejects an empty token with
            // 401.
            token = argToken ?? (string?)cfg["token"] ?? "";
        }
        using var req = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/mcp")
        {
            Content = new StringContent(line, new UTF8Encoding(false), "application/json"),
        };
        req.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        // The protocol version, the method and the tool name also go as
        // headers. Printable ASCII goes as itself, anything else as base64.
        if (JsonNode.Parse(line) is JsonObject m && m["params"]?["_meta"]?["io.modelcontextprotocol/protocolVersion"] is JsonValue pv)
        {
            req.Headers.TryAddWithoutValidation("MCP-Protocol-Version", (string?)pv);
            if ((string?)m["method"] is string verb)
            {
                req.Headers.TryAddWithoutValidation("Mcp-Method", verb);
                if ((string?)m["params"]?["name"] is string target)
                    req.Headers.TryAddWithoutValidation("Mcp-Name",
                        target.All(c => c >= 33 && c <= 126) && !target.StartsWith("=?base64?")
                            ? target : "=?base64?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(target)) + "?=");
            }
        }
        using var resp = http.Send(req);
        // A 202 means the message needed no answer, so nothing is written.
        if (resp.StatusCode == System.Net.HttpStatusCode.Accepted) return null;
        // Throwing here makes Run answer with the offline message instead of relaying the
        // rejection.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new InvalidDataException("token");
        var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        return body.Length > 0 ? body : null;
    }

    /// <summary>
    /// Host used only when the live application cannot be reached: every tool call is flagged as an
    /// error and returns user-facing text in French.
    /// </summary>
    private sealed class Offline : IMcpHost
    {
        public string ServerVersion => "2026.296";
        public string Call(string name, IReadOnlyDictionary<string, JsonElement> args, out bool error)
        {
            error = true;
            return "DorviVex n'est pas ouvert, ou son connecteur MCP n'est pas activé. "
                 + "Ouvrez DorviVex, puis Fichier > Connecteur MCP… et cochez « Activer le connecteur ». Réessayez ensuite.";
        }
    }
}
