/*
 * Lists the AI clients the "connect an AI" window offers, with where each keeps its MCP
 * configuration on this system (macOS, Linux or Windows) and whether it looks installed. Paths
 * start from the user's home, or from DORVIVEX_MCP_HOME when that variable is set, so a test can
 * point the whole list at a folder of its own. The texts are French and translated by the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DorviVex.App;

namespace DorviVex.Mac;

/// <summary>Les IA que DorviVex sait brancher sur ce poste.</summary>
public static class MacMcpClients
{
    public static List<McpClientSetup.Client> Clients()
    {
        string? over = Environment.GetEnvironmentVariable("DORVIVEX_MCP_HOME");
        string home = string.IsNullOrWhiteSpace(over) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : over;
        // Dossier des réglages des applications de bureau.
        string appData = OperatingSystem.IsMacOS() ? Path.Combine(home, "Library", "Application Support")
            : OperatingSystem.IsWindows() ? Path.Combine(home, "AppData", "Roaming")
            : string.IsNullOrWhiteSpace(over) && Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } xdg ? xdg
            : Path.Combine(home, ".config");
        bool App(string name) => OperatingSystem.IsMacOS() && Directory.Exists(Path.Combine("/Applications", name + ".app"));

        string claude = Path.Combine(appData, "Claude", "claude_desktop_config.json");
        string cursor = Path.Combine(home, ".cursor", "mcp.json");
        string vscode = Path.Combine(appData, "Code", "User", "mcp.json");
        string codex = Path.Combine(home, ".codex", "config.toml");
        string claudeCode = Path.Combine(home, ".claude.json");
        const string quit = "Quittez complètement {0} (menu {0} → Quitter) : fermer sa fenêtre ne suffit pas.";
        return
        [
            new()
            {
                Id = "claude", Name = "Claude", Kind = McpClientSetup.Kind.FileConfig, Files = [claude],
                Installed = App("Claude") || Directory.Exists(Path.GetDirectoryName(claude)),
                Download = "https://claude.ai/download", Quit = quit, Processes = ["Claude", "claude-desktop"],
                After = "DorviVex apparaît dans les outils de Claude (bouton des connecteurs, sous la zone de saisie).",
            },
            new()
            {
                Id = "chatgpt", Name = "ChatGPT (Codex)", Kind = McpClientSetup.Kind.FileConfig, Files = [codex], Toml = true,
                Installed = App("Codex") || Directory.Exists(Path.GetDirectoryName(codex)),
                After = "Relancez Codex (application, extension ou commande codex) : DorviVex apparaît dans ses serveurs MCP.",
            },
            new()
            {
                Id = "claude-code", Name = "Claude Code", Kind = McpClientSetup.Kind.FileConfig, Files = [claudeCode],
                Installed = File.Exists(claudeCode) || Directory.Exists(Path.Combine(home, ".claude")),
                After = "Lancez claude dans un nouveau terminal : la commande /mcp montre DorviVex.",
            },
            new()
            {
                Id = "cursor", Name = "Cursor", Kind = McpClientSetup.Kind.FileConfig, Files = [cursor],
                Installed = App("Cursor") || Directory.Exists(Path.GetDirectoryName(cursor)),
                Download = "https://cursor.com/download", Quit = quit, Processes = ["Cursor"],
                After = "DorviVex apparaît dans Réglages → MCP ; activez-le si besoin.",
            },
            new()
            {
                Id = "vscode", Name = "VS Code", Kind = McpClientSetup.Kind.FileConfig, Files = [vscode],
                Key = "servers", EntryType = "stdio",
                Installed = App("Visual Studio Code") || Directory.Exists(Path.Combine(appData, "Code")),
                Download = "https://code.visualstudio.com/download", Quit = quit, Processes = ["Code", "code"],
                After = "Dans le chat de Copilot en mode Agent, DorviVex apparaît dans la liste des outils.",
            },
            new() { Id = "other", Name = "Autre IA", Kind = McpClientSetup.Kind.Manual },
        ];
    }
}
