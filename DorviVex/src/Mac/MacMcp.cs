/*
 * The MCP connector of the Mac program: starts and stops McpHttpServer on 127.0.0.1, keeps the
 * port and token in the settings, and writes them to mcp.json, where the --mcp-stdio bridge
 * started by an AI client reads them. It is also the IMcpHost the server calls: each tool call is
 * run on the UI thread against the open show. Scene tools act on the scene selected in the editor;
 * the first change keeps a copy of that scene, so undo_changes can put it back until
 * keep_changes (or a change to another scene) validates it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Threading;
using DorviVex.App;
using DorviVex.Core;
using DorviVex.Core.Assistant;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;

namespace DorviVex.Mac;

/// <summary>Connecteur MCP : le serveur local, son jeton, les clients branchés, et les outils
/// appliqués au show ouvert.</summary>
public sealed class MacMcp : IMcpHost
{
    /// <summary>Port utilisé tant que le réglage n'en donne pas.</summary>
    public const int DefaultPort = 8097;

    private readonly MacSettings settings;
    private readonly Func<ShowSession?> session;
    private readonly Func<int> stepIndex;
    private readonly Action<int> selectStep;
    private readonly Action refresh;
    private McpHttpServer? server;
    private int toolCalls;
    /// <summary>The scene as it was before the AI's pending changes, and the step it belongs to.</summary>
    private SceneState? pending;
    private ShowStep? pendingStep;

    public MacMcp(MacSettings settings, Func<ShowSession?> session, Func<int> stepIndex, Action<int> selectStep, Action refresh)
    {
        this.settings = settings;
        this.session = session;
        this.stepIndex = stepIndex;
        this.selectStep = selectStep;
        this.refresh = refresh;
    }

    /// <summary>Le programme que les clients lancent avec --mcp-stdio.</summary>
    public static string Exe => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "DorviVex");

    public int Port => settings.McpPort > 0 ? settings.McpPort : DefaultPort;

    /// <summary>Le jeton : créé au premier besoin et gardé, pour que les clients branchés restent valides.</summary>
    public string Token
    {
        get
        {
            if (string.IsNullOrEmpty(settings.McpToken))
            {
                settings.McpToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                settings.Save();
            }
            return settings.McpToken;
        }
    }

    public bool Running => server != null;
    public int Requests => server?.Requests ?? 0;
    public int ToolCalls => toolCalls;

    /// <summary>À l'ouverture de la fenêtre principale.</summary>
    public void Activate() => StartIfEnabled();

    /// <summary>Démarre si le réglage le veut, puis met à jour les clients déjà branchés.</summary>
    public void StartIfEnabled()
    {
        if (settings.McpEnabled && Start() == null) RefreshClients();
    }

    /// <summary>Active ou coupe le connecteur ; null, ou la raison de l'échec.</summary>
    public string? SetEnabled(bool on)
    {
        settings.McpEnabled = on;
        settings.Save();
        if (on) return Start();
        Stop();
        return null;
    }

    public void Stop()
    {
        server?.Dispose();
        server = null;
    }

    /// <summary>Nouveau jeton : mcp.json et les clients branchés suivent.</summary>
    public void RenewToken()
    {
        settings.McpToken = null;
        _ = Token;
        if (server != null) WriteConfig();
        RefreshClients();
    }

    private string? Start()
    {
        Stop();
        try
        {
            server = new McpHttpServer(Port, this, () => Token);
            WriteConfig();
            AppLog.Info("mcp", Loc.T("Connecteur MCP actif : http://127.0.0.1:{0}/mcp", Port));
            return null;
        }
        catch (Exception ex)
        {
            server = null;
            var message = Loc.T("Le connecteur MCP n'a pas pu ouvrir le port {0} : {1}", Port, ex.Message);
            AppLog.Warn("mcp", message);
            return message;
        }
    }

    /// <summary>Le fichier où le pont stdio lit le port et le jeton.</summary>
    private void WriteConfig()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(McpStdioBridge.ConfigPath)!);
            File.WriteAllText(McpStdioBridge.ConfigPath,
                new JsonObject { ["port"] = Port, ["token"] = Token, ["version"] = ServerVersion }.ToJsonString());
        }
        catch (Exception ex) { AppLog.Warn("mcp", ex.Message); }
    }

    /// <summary>Réécrit, en arrière-plan, la configuration des clients branchés qui ne sont plus à jour.</summary>
    private void RefreshClients()
    {
        var (exe, port, token) = (Exe, Port, Token);
        Task.Run(() =>
        {
            foreach (var client in MacMcpClients.Clients())
            {
                if (client.Kind != McpClientSetup.Kind.FileConfig) continue;
                var (connected, current) = McpClientSetup.State(client, exe, port, token);
                if (!connected || current) continue;
                if (McpClientSetup.Connect(client, exe, port, token) is { } error) AppLog.Warn("mcp", error);
            }
        });
    }

    // ----- IMcpHost ---------------------------------------------------------

    public string ServerVersion => AppInfo.Version;

    /// <summary>Arrive sur un thread du serveur : l'outil s'exécute sur le thread de l'interface.</summary>
    public string Call(string name, IReadOnlyDictionary<string, JsonElement> args, out bool error)
    {
        System.Threading.Interlocked.Increment(ref toolCalls);
        bool failed = true;
        var result = Dispatcher.UIThread.Invoke(() => CallOnUi(name, args, out failed));
        error = failed;
        return result;
    }

    private string CallOnUi(string name, IReadOnlyDictionary<string, JsonElement> args, out bool error)
    {
        error = true;
        if (session() is not { } s) return Loc.T("Aucun show n'est ouvert dans DorviVex.");
        var show = s.Show;
        error = false;
        if (name == "get_venue") return SceneAssistant.VenueBrief(s.Patch);
        if (name == "list_scenes")
        {
            int selected = stepIndex();
            var sb = new StringBuilder(Loc.T("Show « {0} », {1} scène(s) :", show.Name, show.Steps.Count) + "\n");
            for (int i = 0; i < show.Steps.Count; i++)
            {
                var st = show.Steps[i];
                var title = string.IsNullOrWhiteSpace(st.Label) ? st.Name : $"{st.Label} — {st.Name}";
                sb.Append($"{i + 1}. {title} ").Append(Loc.T("({0} réglage(s))", st.Final.Groups.Count))
                  .Append(i == selected ? Loc.T("  ← sélectionnée") : "").Append('\n');
            }
            if (s.EditingSomethingElse) sb.Append(Loc.T("Attention : un effet est en cours d'édition dans DorviVex ; il faut le fermer pour régler une scène.")).Append('\n');
            return sb.ToString();
        }
        if (name == "select_scene")
        {
            int n = args.TryGetValue("number", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
            if (n < 1 || n > show.Steps.Count) { error = true; return Loc.T("Numéro de scène invalide : {0} (1 à {1}).", n, show.Steps.Count); }
            if (pendingStep != null && pendingStep != show.Steps[n - 1]) Keep();
            selectStep(n - 1);
            return Loc.T("Scène {0} sélectionnée : {1}.", n, show.Steps[n - 1].Name);
        }
        if (name == "keep_changes")
        {
            if (pending == null) return Loc.T("Aucun changement en attente.");
            Keep();
            return Loc.T("Changements gardés.");
        }
        if (name == "undo_changes")
        {
            if (pending == null) return Loc.T("Aucun changement à annuler.");
            int at = show.Steps.IndexOf(pendingStep!);
            if (at >= 0)
            {
                pendingStep!.Final = pending;
                s.Changed(at);
                refresh();
            }
            Keep();
            return Loc.T("Changements annulés : la scène est revenue à son état d'avant.");
        }

        int index = stepIndex();
        if (s.EditingSomethingElse) { error = true; return Loc.T("Un effet est en cours d'édition dans DorviVex : il faut le fermer pour régler une scène."); }
        if (index < 0 || index >= show.Steps.Count) { error = true; return Loc.T("Aucune scène n'est sélectionnée : utilise list_scenes puis select_scene."); }
        var step = show.Steps[index];
        if (pendingStep != null && pendingStep != step) Keep();
        var before = JsonStore.Clone(step.Final);
        var tools = new SceneTools(s.Patch, step.Final);
        var result = tools.Execute(name, args, out error);
        if (tools.Changed)
        {
            if (pending == null) (pending, pendingStep) = (before, step);
            s.Changed(index);
            refresh();
            AppLog.Info("mcp", Loc.T("IA (MCP) : {0}", string.Join(" ; ", tools.Done)));
        }
        return result;
    }

    /// <summary>Les changements en attente deviennent définitifs.</summary>
    private void Keep() => (pending, pendingStep) = (null, null);
}
