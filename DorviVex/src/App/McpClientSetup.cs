/*
 * Writes, checks and removes the DorviVex entry in the MCP configuration of AI clients. The entry
 * tells the client to start this program with --mcp-stdio --port N --token T, which relays to the
 * running DorviVex. A JSON client keeps its servers in one object of its config file ("mcpServers",
 * or "servers" for VS Code); a TOML client (Codex) in a [mcp_servers.dorvivex] table. The rest of
 * the file is kept as it was read. A file that cannot be read is never overwritten: the error text
 * goes back to the caller. Manual clients have no file; the window shows the text to copy instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorviVex.Core;

namespace DorviVex.App;

/// <summary>Branche DorviVex dans la configuration MCP des IA installées sur ce poste.</summary>
public static class McpClientSetup
{
    /// <summary>Nom de l'entrée DorviVex dans les fichiers des clients.</summary>
    private const string Entry = "dorvivex";

    public enum Kind
    {
        /// <summary>Le client lit un fichier de configuration que DorviVex peut écrire.</summary>
        FileConfig,
        /// <summary>Configuration à la main (textes à copier).</summary>
        Manual,
    }

    /// <summary>Un client MCP : son fichier de configuration et ce que la fenêtre en dit.</summary>
    public sealed class Client
    {
        public string Id { get; init; } = "";
        /// <summary>Nom affiché (traduit par la fenêtre).</summary>
        public string Name { get; init; } = "";
        public Kind Kind { get; init; }
        /// <summary>Fichiers de configuration possibles ; le premier qui existe est écrit, sinon le premier.</summary>
        public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
        /// <summary>Objet JSON qui range les serveurs.</summary>
        public string Key { get; init; } = "mcpServers";
        /// <summary>Valeur « type » de l'entrée, pour les clients qui la demandent.</summary>
        public string? EntryType { get; init; }
        public bool Toml { get; init; }
        public bool Installed { get; init; }
        public string? Download { get; init; }
        /// <summary>Consigne « quittez le client » ({0} = son nom), ou null s'il lit sa configuration à chaque lancement.</summary>
        public string? Quit { get; init; }
        /// <summary>Ce qu'il faut faire après la connexion.</summary>
        public string After { get; init; } = "";
        /// <summary>Noms des processus du client, pour savoir s'il est encore ouvert.</summary>
        public IReadOnlyList<string> Processes { get; init; } = Array.Empty<string>();
    }

    /// <summary>Écrit l'entrée DorviVex ; null si c'est fait, sinon la raison de l'échec.</summary>
    public static string? Connect(Client c, string exe, int port, string token)
    {
        if (c.Kind != Kind.FileConfig || c.Files.Count == 0) return Loc.T("{0} se configure à la main : voir les réglages avancés.", c.Name);
        string file = c.Files.FirstOrDefault(File.Exists) ?? c.Files[0];
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            string text = File.Exists(file) ? File.ReadAllText(file) : "";
            if (c.Toml) text = TomlWithout(text).TrimEnd() + (text.Trim().Length > 0 ? "\n\n" : "") + TomlEntry(exe, port, token);
            else
            {
                var root = ParseRoot(text);
                if (root[c.Key] is not JsonObject servers) root[c.Key] = servers = new JsonObject();
                servers[Entry] = JsonEntry(c, exe, port, token);
                text = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n";
            }
            Write(file, text);
            AppLog.Info("mcp", Loc.T("DorviVex ajouté à {0} ({1})", c.Name, file));
            return null;
        }
        catch (Exception ex) { return Loc.T("{0} : {1}", file, ex.Message); }
    }

    /// <summary>Retire l'entrée DorviVex de chaque fichier qui l'a ; null si c'est fait.</summary>
    public static string? Disconnect(Client c)
    {
        foreach (var file in c.Files.Where(File.Exists))
        {
            try
            {
                string text = File.ReadAllText(file);
                if (c.Toml)
                {
                    string without = TomlWithout(text);
                    if (without != text) Write(file, without.TrimEnd() + "\n");
                }
                else if (ParseRoot(text) is var root && root[c.Key] is JsonObject servers && servers.Remove(Entry))
                    Write(file, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
            }
            catch (Exception ex) { return Loc.T("{0} : {1}", file, ex.Message); }
        }
        return null;
    }

    /// <summary>(l'entrée DorviVex existe, elle pointe sur ce programme avec ce port et ce jeton).</summary>
    public static (bool, bool) State(Client c, string exe, int port, string token)
    {
        bool present = false;
        foreach (var file in c.Files.Where(File.Exists))
        {
            try
            {
                string text = File.ReadAllText(file);
                if (c.Toml)
                {
                    if (TomlSection(text) is not { } section) continue;
                    present = true;
                    if (section.Trim() == TomlEntry(exe, port, token).Trim()) return (true, true);
                }
                else if (ParseRoot(text)[c.Key]?[Entry] is JsonObject entry)
                {
                    present = true;
                    if (JsonNode.DeepEquals(entry, JsonEntry(c, exe, port, token))) return (true, true);
                }
            }
            catch { }
        }
        return (present, false);
    }

    /// <summary>Le client est-il ouvert ?</summary>
    public static bool IsRunning(Client c)
    {
        foreach (var name in c.Processes)
        {
            var found = Process.GetProcessesByName(name);
            bool any = found.Length > 0;
            foreach (var p in found) p.Dispose();
            if (any) return true;
        }
        return false;
    }

    // ----- formats ----------------------------------------------------------

    private static JsonObject JsonEntry(Client c, string exe, int port, string token)
    {
        var entry = new JsonObject();
        if (c.EntryType != null) entry["type"] = c.EntryType;
        entry["command"] = exe;
        entry["args"] = new JsonArray("--mcp-stdio", "--port", port.ToString(), "--token", token);
        return entry;
    }

    /// <summary>An empty file gives a new object; anything else must be a JSON object (comments and
    /// trailing commas allowed, as the clients write them).</summary>
    private static JsonObject ParseRoot(string text)
    {
        if (text.Trim().Length == 0) return new JsonObject();
        return JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
            ?? throw new InvalidDataException(Loc.T("le fichier n'est pas un objet JSON"));
    }

    private static string TomlEntry(string exe, int port, string token)
    {
        // JSON string escapes are valid TOML basic-string escapes.
        string S(string v) => JsonSerializer.Serialize(v);
        return $"[mcp_servers.{Entry}]\ncommand = {S(exe)}\nargs = [{string.Join(", ", new[] { "--mcp-stdio", "--port", port.ToString(), "--token", token }.Select(S))}]\n";
    }

    private static bool IsOurHeader(string line) => line.Trim() == $"[mcp_servers.{Entry}]";

    /// <summary>The [mcp_servers.dorvivex] table, header included, up to the next table; null when absent.</summary>
    private static string? TomlSection(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        int start = Array.FindIndex(lines, IsOurHeader);
        if (start < 0) return null;
        var sb = new StringBuilder();
        for (int i = start; i < lines.Length && (i == start || !lines[i].TrimStart().StartsWith('[')); i++) sb.Append(lines[i]).Append('\n');
        return sb.ToString();
    }

    private static string TomlWithout(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var kept = new List<string>();
        bool skipping = false;
        foreach (var line in lines)
        {
            if (line.TrimStart().StartsWith('[')) skipping = IsOurHeader(line);
            if (!skipping) kept.Add(line);
        }
        return string.Join('\n', kept);
    }

    /// <summary>Writes through a temporary file, so a client never reads half a file.</summary>
    private static void Write(string file, string text)
    {
        string tmp = file + ".tmp";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        File.Move(tmp, file, overwrite: true);
    }
}
