/*
 * Answers one JSON-RPC message at a time for a Model Context Protocol endpoint and returns a
 * status and an optional body. Handle wraps HandleCore, which parses the message and answers
 * notifications and client responses with 202. A request with no protocol version in params._meta
 * goes to Legacy_. A request with the modern version must also carry client capabilities and, over
 * HTTP, headers that match the body. Both paths route ping, tools/list and tools/call to ToolsList
 * and ToolsCall, and ToolsCall forwards to the IMcpHost. Null headers mean a non-HTTP transport,
 * where most errors use status 200.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DorviVex.Core.Assistant;

namespace DorviVex.Core.Mcp;

/// <summary>
/// Status is 200, 202, 400 or 404. Body is null only for 202 replies.
/// </summary>
public sealed record McpReply(int Status, string? Body);

public static class McpServer
{
    /// <summary>
    /// The only version accepted in params._meta. Any other value there is rejected with -32022.
    /// </summary>
    public const string Modern = "2026-07-28";
    /// <summary>
    /// Versions offered through initialize when no _meta version is sent. The first entry is the
    /// fallback and also appears in discovery and error data.
    /// </summary>
    static readonly string[] Legacy = { "2025-11-25", "2025-06-18", "2025-03-26", "2024-11-05" };
    const string ServerName = "dorvivex";
    /// <summary>
    /// Sent to clients by initialize and server/discover. It is written in French, like the tool
    /// titles and descriptions.
    /// </summary>
    public const string Instructions =
        "DorviVex est un logiciel de régie lumière, son et vidéo. Ces outils règlent la SCÈNE SÉLECTIONNÉE dans DorviVex, en direct : l'opérateur voit le résultat dans la simulation. Commence par get_venue (salle, groupes, projecteurs, repère, palettes), puis list_scenes / select_scene si l'opérateur parle d'une autre scène. Droite et gauche s'entendent VUES DU PUBLIC (droite = cour, gauche = jardin). Repère du plateau : x 0 = jardin → 1 = cour, y 0 = face → 1 = lointain. « Plein feu » = intensité 100 %. Ne modifie que ce qui est demandé ; n'invente aucun nom. Les changements restent annulables : keep_changes les valide, undo_changes les annule.";

    /// <summary>MCP-only tools. In AllTools, get_venue comes first, ahead of
    /// SceneToolDefs.Scene; the other host tools follow.</summary>
    public static readonly IReadOnlyList<SceneToolDefs.Def> HostTools =
    [
        new SceneToolDefs.Def("get_venue", "Décrire la salle", "Décrit la salle chargée dans DorviVex : dimensions du plateau, repère, groupes, chaque projecteur (type, position, possibilités) et palettes. À lire avant de régler une scène.", "{\"type\":\"object\",\"properties\":{},\"required\":[],\"additionalProperties\":false}", true),
        new SceneToolDefs.Def("list_scenes", "Lister les scènes", "Liste les scènes du show ouvert, avec leur numéro, et indique la scène sélectionnée.", "{\"type\":\"object\",\"properties\":{},\"required\":[],\"additionalProperties\":false}", true),
        new SceneToolDefs.Def("select_scene", "Sélectionner une scène", "Sélectionne la scène à régler, par son numéro (1 = première) tel que donné par list_scenes.", "{\"type\":\"object\",\"properties\":{\"number\":{\"type\":\"integer\"}},\"required\":[\"number\"],\"additionalProperties\":false}", false),
        new SceneToolDefs.Def("keep_changes", "Garder les changements", "Valide les changements faits par l'IA dans la scène (ils ne pourront plus être annulés par undo_changes).", "{\"type\":\"object\",\"properties\":{},\"required\":[],\"additionalProperties\":false}", false),
        new SceneToolDefs.Def("undo_changes", "Annuler les changements", "Remet la scène exactement comme avant les changements de l'IA non encore validés.", "{\"type\":\"object\",\"properties\":{},\"required\":[],\"additionalProperties\":false}", false),
    ];

    /// <summary>
    /// tools/list reports tools in this order, and ToolsCall accepts only names found here.
    /// </summary>
    public static IEnumerable<SceneToolDefs.Def> AllTools =>
        HostTools.Take(1).Concat(SceneToolDefs.Scene).Concat(HostTools.Skip(1));

    public static McpReply Handle(string body, IReadOnlyDictionary<string, string>? headers, IMcpHost host)
    {
        // Any exception that escapes HandleCore becomes an Invalid Request error with no id. The
        // status is 400 over HTTP and 200 otherwise.
        try { return HandleCore(body, headers, host); }
        catch (Exception) { return Error(headers is null ? 200 : 400, null, -32600, "Invalid Request"); }
    }

    static McpReply HandleCore(string body, IReadOnlyDictionary<string, string>? headers,
        IMcpHost host)
    {
        bool http = headers is not null;
        JsonNode? msg;
        try { msg = JsonNode.Parse(body); }
        catch (JsonException) { return Error(http ? 400 : 200, null, -32700, "Parse error"); }
        if (msg is not JsonObject jo) return Error(http ? 400 : 200, null, -32600,
            "Invalid Request: one JSON-RPC object per message (batches are not supported)");

        string? method = (string?)jo["method"];
        // DeepClone detaches the id from the parsed message. A JsonNode can have only one parent,
        // so the original could not be placed in the reply object.
        JsonNode? id = jo["id"]?.DeepClone();
        var p = jo["params"] as JsonObject;
        // An id key whose value is null still counts as a request.
        bool isRequest = jo.ContainsKey("id");

        // With no method, the message is a client response. One that has an id but neither result
        // nor error is malformed.
        if (method is null)
        {
            // Response or error from the client: we hold no pending server call.
            if (isRequest && !jo.ContainsKey("result") && !jo.ContainsKey("error"))
                return Error(http ? 400 : 200, id, -32600, "Invalid Request");
            return new McpReply(202, null);
        }
        if (!isRequest) return new McpReply(202, null); // notification

        // The string cast throws if the value is not a JSON string, and Handle turns that into
        // Invalid Request. A _meta that is not an object counts as no version.
        string? meta = (string?)((p?["_meta"] as JsonObject)?["io.modelcontextprotocol/protocolVersion"]);
        if (meta is null)
            return Legacy_(method, id, p, host, http);
        // The error data names the modern version and the newest legacy version as supported.
        if (meta != Modern)
            return Error(http ? 400 : 200, id, -32022, "Unsupported protocol version", new JsonObject
            {
                ["supported"] = new JsonArray(Modern, Legacy[0]),
                ["requested"] = meta,
            });
        // The cast cannot fail here, because meta is non-null only when _meta is a JsonObject.
        if (((JsonObject)p!["_meta"]!)["io.modelcontextprotocol/clientCapabilities"] is null)
            return Error(http ? 400 : 200, id, -32602,
                "Invalid params: missing _meta io.modelcontextprotocol/clientCapabilities");
        if (http)
        {
            string? m = CheckHeaders(headers!, meta, method, p);
            if (m is not null) return Error(400, id, -32020,
                "Header mismatch: " + m);
        }

        // ToolsCall reports an unknown tool through an __invalid marker rather than null, so it
        // gets -32602 instead of Method not found.
        JsonObject? result = method switch
        {
            "server/discover" => new JsonObject { ["supportedVersions"] = new JsonArray(Modern, Legacy[0], Legacy[1], Legacy[2], Legacy[3]),
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() }, ["instructions"] = Instructions },
            "ping" => new JsonObject(),
            "tools/list" => ToolsList(),
            "tools/call" => ToolsCall(p, host),
            _ => null,
        };
        if (result is null) return Error(http ? 404 : 200, id, -32601, "Method not found: " + method);
        if (result["__invalid"] is JsonValue inv) return Error(http ? 400 : 200, id, -32602, (string)inv);
        // resultType and server info in _meta are added only on this path; Legacy_ returns results
        // without them.
        result["resultType"] = "complete";
        result["_meta"] = new JsonObject { ["io.modelcontextprotocol/serverInfo"] = Info(host) };
        return Ok(id, result);
    }

    static McpReply Legacy_(string method, JsonNode? id, JsonObject? p, IMcpHost host, bool http)
    {
        JsonObject? result;
        switch (method)
        {
            case "initialize":
            {
                // A missing or unknown requested version gets the newest legacy version in the
                // reply instead of an error.
                string? req = (string?)p?["protocolVersion"];
                result = new JsonObject
                {
                    ["protocolVersion"] = Array.IndexOf(Legacy, req) >= 0 ? req : Legacy[0],
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
                    ["serverInfo"] = Info(host),
                    ["instructions"] = Instructions,
                };
                break;
            }
            // server/discover needs the _meta version, so on this path it is an invalid-params
            // error.
            case "server/discover":
                return Error(http ? 400 : 200, id, -32602,
                    "Invalid params: missing _meta io.modelcontextprotocol/protocolVersion");
            case "ping":
                result = new JsonObject();
                break;
            case "tools/list":
                result = ToolsList();
                break;
            case "tools/call":
                result = ToolsCall(p, host);
                break;
            default:
                // On this path an unknown method or tool gets status 200 even over HTTP.
                return Error(200, id, -32601, "Method not found: " + method);
        }
        if (result["__invalid"] is JsonValue inv) return Error(200, id, -32602, (string)inv);
        return Ok(id, result);
    }

    static JsonObject Info(IMcpHost host) => new()
    { ["name"] = ServerName, ["title"] = "DorviVex", ["version"] = host.ServerVersion };

    /// <summary>
    /// SchemaJson is parsed on each call. A malformed schema string throws, and Handle reports it
    /// as Invalid Request.
    /// </summary>
    static JsonObject ToolsList()
    {
        var tools = new JsonArray();
        // Each tool is marked non-destructive and closed-world, and readOnlyHint comes from its
        // definition.
        foreach (var t in AllTools) tools.Add(new JsonObject
        {
            ["name"] = t.Name,
            ["title"] = t.Title,
            ["description"] = t.Description,
            ["inputSchema"] = JsonNode.Parse(t.SchemaJson),
            ["annotations"] = new JsonObject { ["readOnlyHint"] = t.ReadOnly, ["destructiveHint"] = false, ["openWorldHint"] = false },
        });
        return new JsonObject { ["tools"] = tools };
    }

    static JsonObject ToolsCall(JsonObject? p, IMcpHost host)
    {
        string? name = (string?)p?["name"];
        if (name is null || !AllTools.Any(t => t.Name == name))
            return new JsonObject { ["__invalid"] = "Unknown tool: " + name };
        var args = new Dictionary<string, JsonElement>();
        // Each argument is copied into a JsonElement keyed by name. Missing or non-object
        // arguments give the host an empty dictionary.
        if (p!["arguments"] is JsonObject jo)
            foreach (var kv in jo) args[kv.Key] = JsonSerializer.SerializeToElement(kv.Value);
        string text;
        bool err;
        // A host exception becomes a tool result with isError true and the exception message, not
        // a JSON-RPC error.
        try { text = host.Call(name, args, out err); }
        catch (Exception e) { text = "Erreur dans DorviVex : " + e.Message; err = true; }
        return new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["isError"] = err,
        };
    }

    /// <summary>Every standard header must equal its body value on HTTP.</summary>
    static string? CheckHeaders(IReadOnlyDictionary<string, string> h, string version,
        string method, JsonObject? p)
    {
        // Keys are looked up in lowercase, so the dictionary must use lowercase keys or a
        // case-insensitive comparer. Values are trimmed before comparison.
        string? v = H("mcp-protocol-version");
        if (v is null) return "missing MCP-Protocol-Version";
        if (v != version) return $"MCP-Protocol-Version '{v}' does not match body '{version}'";
        string? m = H("mcp-method");
        if (m is null) return "missing Mcp-Method";
        if (m != method) return $"Mcp-Method '{m}' does not match body '{method}'";
        // Only tools/call must carry a name header. It is compared with the body's tool name after
        // optional Base64 decoding.
        if (method == "tools/call")
        {
            string? n = H("mcp-name");
            if (n is null) return "missing Mcp-Name";
            var name = Decode(n);
            if (name != (string?)p?["name"]) return "Mcp-Name '" + name + "' does not match body";
        }
        return null;
        string? H(string k) => h.TryGetValue(k, out var x) ? x.Trim() : null;
    }

    /// <summary>Mcp-Name may be Base64-encoded (=?base64?...?=) to carry Unicode on HTTP.</summary>
    static string? Decode(string v)
    {
        if (v.StartsWith("=?base64?", StringComparison.Ordinal) && v.EndsWith("?=", StringComparison.Ordinal))
        {
            // v[9..^2] drops the nine-character prefix and the two-character suffix. Invalid
            // Base64 falls through, and the raw header value is then compared.
            try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(v[9..^2])); }
            catch { }
        }
        return v;
    }

    static McpReply Ok(JsonNode? id, JsonObject result) => new(200, new JsonObject
    { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }.ToJsonString());

    static McpReply Error(int status, JsonNode? id, int code, string message,
        JsonNode? data = null)
    {
        var err = new JsonObject { ["code"] = code, ["message"] = message };
        if (data is not null) err["data"] = data;
        var msg = new JsonObject { ["jsonrpc"] = "2.0" };
        // The id is left out when there is none, as with parse errors, and also when the client
        // sent a JSON null id.
        if (id is not null) msg["id"] = id;
        msg["error"] = err;
        return new McpReply(status, msg.ToJsonString());
    }
}
