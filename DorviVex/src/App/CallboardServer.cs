/*
 * Serves the backstage displays and the prompter remote on the local network (port 8091):
 * GET /?zone=NAME returns the display page, GET /prompteur the phone remote, and /ws upgrades to
 * a WebSocket. A display socket (ws?zone=...) receives its whole state as one JSON message on
 * connect and after each change: its message, the current and next scene, the show's start and
 * end times, its layout and whether it shows the test pattern. A remote socket (ws?ctl=prompteur)
 * receives the prompter script on connect and the position after each move, and sends next, prev,
 * blank, again and goto:i. The prompter writes the current page, through Prompter.Message, as the
 * message of the script's zone; monitor blocks of the show write the message of the zones they
 * name. All state sits under one lock, and sockets are written outside it. PrompterChanged is
 * raised on the thread that made the move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.App;

/// <summary>
/// Serveur des afficheurs backstage et du prompteur : pages web, état poussé par WebSocket,
/// télécommande du prompteur depuis un téléphone.
/// </summary>
public sealed class CallboardServer : IDisposable
{
    /// <summary>Position du prompteur : écran en cours, nombre d'écrans, noir ; Playing pendant
    /// une lecture des répliques.</summary>
    public readonly record struct PrompterPosition(int Pos, int Total, bool Blank)
    {
        public bool Playing { get; init; }
        public static implicit operator PrompterPosition((int Pos, int Total, bool Blank) t) => new(t.Pos, t.Total, t.Blank);
    }

    private sealed record Display(WebSocket Ws, string Zone);

    private readonly Func<string> page, control;
    private readonly TcpListener listener;
    private volatile bool running = true;
    private readonly object gate = new();
    private readonly List<Display> displays = new();
    private readonly List<WebSocket> controls = new();
    /// <summary>Message of each zone, by zone name in any case.</summary>
    private readonly Dictionary<string, string> messages = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MonitorLayout> layouts = new(StringComparer.OrdinalIgnoreCase);
    private string? patternZone;
    private string scene = "", next = "";
    private long startMs, endMs;
    private PrompterScript? script;
    private List<PrompterPage> pages = new();
    private int pos;
    private bool blank;
    /// <summary>The zone the prompter last wrote to, so a zone change clears the old one.</summary>
    private string? prompterZone;

    /// <summary>Le prompteur a changé d'écran ou de noir (thread de l'appelant ou du réseau).</summary>
    public event Action? PrompterChanged;

    public CallboardServer(Func<string> page, int port, Func<string> control)
    {
        this.page = page;
        this.control = control;
        listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        new Thread(AcceptLoop) { IsBackground = true, Name = "callboard" }.Start();
        AppLog.Info("afficheurs", Loc.T("Afficheurs backstage : http://{0}:{1}/?zone=…", LocalIp(), port));
    }

    /// <summary>L'adresse de ce poste sur le réseau local.</summary>
    public static string LocalIp() => PoursuiteServer.LocalIp();

    // ----- état poussé ------------------------------------------------------

    /// <summary>Mises en page des afficheurs ; <paramref name="patternZone"/> montre la mire.</summary>
    public void SetLayouts(List<MonitorLayout>? list, string? patternZone = null)
    {
        lock (gate)
        {
            layouts.Clear();
            foreach (var l in list ?? new List<MonitorLayout>())
                if (!string.IsNullOrWhiteSpace(l.Zone)) layouts[l.Zone.Trim()] = l;
            this.patternZone = string.IsNullOrWhiteSpace(patternZone) ? null : patternZone.Trim();
        }
        PushDisplays(null);
    }

    /// <summary>Un bloc « Afficheur » du show : « zone;zone␟message », message vide = écran effacé.</summary>
    public void Dispatch(string payload)
    {
        int sep = payload.IndexOf('\u001f');
        var zones = (sep < 0 ? payload : payload[..sep]).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string msg = sep < 0 ? "" : payload[(sep + 1)..];
        lock (gate)
            foreach (var z in zones) messages[z] = msg;
        foreach (var z in zones) PushDisplays(z);
    }

    /// <summary>Scène en cours et suivante, début et fin du show (millisecondes Unix, 0 = inconnu).</summary>
    public void SetState(string current, string following, long showStartMs, long showEndMs)
    {
        lock (gate)
        {
            if (scene == current && next == following && startMs == showStartMs && endMs == showEndMs) return;
            (scene, next, startMs, endMs) = (current, following, showStartMs, showEndMs);
        }
        PushDisplays(null);
    }

    // ----- prompteur --------------------------------------------------------

    /// <summary>Le texte du prompteur (null = aucun) ; <paramref name="keepPosition"/> garde l'écran en
    /// cours après une modification, sinon le texte repart du premier écran.</summary>
    public void SetPrompter(PrompterScript? s, bool keepPosition)
    {
        lock (gate)
        {
            script = s;
            pages = s == null ? new List<PrompterPage>() : Prompter.Pages(s);
            pos = keepPosition ? Math.Clamp(pos, 0, Math.Max(0, pages.Count - 1)) : 0;
        }
        var text = ScriptJson();
        foreach (var ws in Controls()) LanWeb.Send(ws, text);
        Moved();
    }

    /// <summary>Une scène du show commence : le prompteur saute à la scène du texte du même nom
    /// (nom ou libellé), si le texte suit les scènes.</summary>
    public void PrompterFollowScene(string name, string? label)
    {
        int found;
        lock (gate)
        {
            if (script is not { FollowScenes: true }) return;
            string k1 = Prompter.Key(name), k2 = label == null ? "" : Prompter.Key(label);
            found = pages.FindIndex(p => p.Scene != null && (Prompter.Key(p.Scene) == k1 || (k2.Length > 0 && Prompter.Key(p.Scene) == k2)));
            if (found < 0 || found == pos) return;
        }
        PrompterGoto(found);
    }

    /// <summary>Avance ou recule de <paramref name="delta"/> écrans.</summary>
    public void PrompterMove(int delta)
    {
        int to;
        lock (gate) to = pos + delta;
        PrompterGoto(to);
    }

    /// <summary>Affiche l'écran <paramref name="index"/> (borné au texte).</summary>
    public void PrompterGoto(int index)
    {
        lock (gate)
        {
            if (pages.Count == 0) return;
            pos = Math.Clamp(index, 0, pages.Count - 1);
        }
        Moved();
    }

    /// <summary>Noir : le texte disparaît de l'afficheur, ou revient.</summary>
    public void PrompterBlank()
    {
        lock (gate) blank = !blank;
        Moved();
    }

    /// <summary>Écran en cours, nombre d'écrans, noir.</summary>
    public PrompterPosition PrompterState
    {
        get { lock (gate) return new PrompterPosition(pos, pages.Count, blank); }
    }

    /// <summary>Téléphones connectés à la télécommande du prompteur.</summary>
    public int PrompterControllers()
    {
        lock (gate) return controls.Count;
    }

    /// <summary>Les zones dont un afficheur est connecté.</summary>
    public IReadOnlyList<string> ConnectedZones()
    {
        lock (gate)
            return displays.Select(d => d.Zone).Where(z => z.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The page on the prompter's zone, the position to the remotes, then the listeners.</summary>
    private void Moved()
    {
        string? cleared = null, zone = null;
        lock (gate)
        {
            zone = script is { Zone.Length: > 0 } ? script.Zone.Trim() : null;
            if (prompterZone != null && !prompterZone.Equals(zone, StringComparison.OrdinalIgnoreCase))
            {
                messages.Remove(prompterZone);
                cleared = prompterZone;
            }
            prompterZone = zone;
            if (zone != null)
                messages[zone] = blank || pages.Count == 0 ? ""
                    : Prompter.Message(script!, pages[pos], pos + 1 < pages.Count ? pages[pos + 1] : null);
        }
        if (cleared != null) PushDisplays(cleared);
        if (zone != null) PushDisplays(zone);
        var text = PositionJson();
        foreach (var ws in Controls()) LanWeb.Send(ws, text);
        PrompterChanged?.Invoke();
    }

    private void Command(string c)
    {
        if (c == "next") PrompterMove(1);
        else if (c == "prev") PrompterMove(-1);
        else if (c == "blank") PrompterBlank();
        // Redire : l'écran en cours est renvoyé, et ceux qui lisent les répliques les relisent.
        else if (c == "again") Moved();
        else if (c.StartsWith("goto:") && int.TryParse(c[5..], out int i)) PrompterGoto(i);
    }

    // ----- messages ---------------------------------------------------------

    private List<WebSocket> Controls()
    {
        lock (gate) return controls.ToList();
    }

    /// <summary>Sends its state to each display of <paramref name="zone"/>, or to all.</summary>
    private void PushDisplays(string? zone)
    {
        List<(WebSocket, string)> sends;
        lock (gate)
            sends = displays.Where(d => zone == null || d.Zone.Equals(zone, StringComparison.OrdinalIgnoreCase))
                .Select(d => (d.Ws, DisplayJson(d.Zone))).ToList();
        foreach (var (ws, text) in sends) LanWeb.Send(ws, text);
    }

    /// <summary>Under the lock: the whole state of one display.</summary>
    private string DisplayJson(string zone)
    {
        layouts.TryGetValue(zone, out var l);
        object? lay = l == null || l.IsDefault ? null
            : new { fw = l.FrameW, fh = l.FrameH, x = l.X, y = l.Y, w = l.W, h = l.H, mirror = l.Mirror, nobar = l.HideBar };
        return JsonSerializer.Serialize(new
        {
            msg = messages.TryGetValue(zone, out var m) ? m : "",
            scene, next, startMs, endMs, lay,
            pattern = patternZone != null && patternZone.Equals(zone, StringComparison.OrdinalIgnoreCase),
        });
    }

    private string ScriptJson()
    {
        lock (gate)
            return JsonSerializer.Serialize(new
            {
                type = "script",
                title = script?.Title ?? "",
                rehearse = script != null && Prompter.Rehearsing(script),
                pages = pages.Select(p => new
                {
                    s = p.Scene,
                    q = p.Cue is { } c ? new { w = c.Who, t = c.Text, c = c.Color } : null,
                    w = p.Who, c = p.Color, n = p.Part, t = p.Text,
                }),
                idx = pos, blank,
            });
    }

    private string PositionJson()
    {
        lock (gate) return JsonSerializer.Serialize(new { idx = pos, blank });
    }

    // ----- réseau -----------------------------------------------------------

    private void AcceptLoop()
    {
        while (running)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch { if (!running) break; Thread.Sleep(100); continue; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            WebSocket? ws = null;
            try
            {
                var stream = client.GetStream();
                var (target, h) = LanWeb.ReadHead(client, stream);
                string path = target.Split('?')[0].TrimEnd('/');
                var q = LanWeb.Query(target);
                if (path == "/ws" && (ws = LanWeb.Accept(stream, h)) != null)
                {
                    if (q.ContainsKey("ctl"))
                    {
                        lock (gate) controls.Add(ws);
                        LanWeb.Send(ws, ScriptJson());
                        await LanWeb.Receive(ws, Command);
                    }
                    else
                    {
                        string zone = (q.TryGetValue("zone", out var z) ? z : "").Trim();
                        AppLog.Info("afficheurs", Loc.T("Afficheur « {0} » connecté : page {1}, dpr {2}, écran {3}",
                            zone, q.GetValueOrDefault("taille", "?"), q.GetValueOrDefault("dpr", "?"), q.GetValueOrDefault("ecran", "?")));
                        string state;
                        lock (gate)
                        {
                            displays.Add(new Display(ws, zone));
                            state = DisplayJson(zone);
                        }
                        LanWeb.Send(ws, state);
                        await LanWeb.Receive(ws, _ => { });
                    }
                }
                else if (path is "" or "/index.html") LanWeb.Reply(stream, 200, "text/html; charset=utf-8", page());
                else if (path == "/prompteur") LanWeb.Reply(stream, 200, "text/html; charset=utf-8", control());
                else LanWeb.Reply(stream, 404, "text/plain", "not found");
            }
            catch { }
            finally
            {
                if (ws != null)
                {
                    lock (gate)
                    {
                        displays.RemoveAll(d => ReferenceEquals(d.Ws, ws));
                        controls.Remove(ws);
                    }
                    ws.Dispose();
                }
            }
        }
    }

    public void Dispose()
    {
        running = false;
        try { listener.Stop(); } catch { }
        List<WebSocket> open;
        lock (gate) open = displays.Select(d => d.Ws).Concat(controls).ToList();
        foreach (var ws in open) ws.Abort();
    }
}
