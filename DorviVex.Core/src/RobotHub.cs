using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorviVex.Core.Files;

namespace DorviVex.Core;

/// <summary>
/// Liaison TCP avec les robots déclarés. Le pupitre écoute les annonces UDP
/// « DORVIVEX-ROBOT » pour connaître l'adresse de chaque robot, sauf si une adresse est
/// fixée dans sa déclaration. Il garde un fil ouvert par robot, suit son état en direct et
/// entretient le fil par un keep-alive qui le rappelle s'il tombe.
/// </summary>
public sealed class RobotHub : IDisposable
{
    public const char Sep = '\u001f';
    /// <summary>Port d'écoute UDP des annonces « DORVIVEX-ROBOT » (robot → pupitre).</summary>
    public const int BeaconPort = 5211;

    public event Action<RobotState>? Changed;
    /// <summary>Interrupteur de sécurité : sans lui, seules les commandes sûres partent.</summary>
    public bool Armed { get; set; }
    /// <summary>Durée de tenue (s) demandée à chaque renouvellement de CUSTOM par le keep-alive.</summary>
    private const int CustomHoldSeconds = 8;
    private readonly Dictionary<string, Link> links = new(StringComparer.OrdinalIgnoreCase);
    private readonly Thread keeper;
    private UdpClient? beacon;
    private volatile bool disposed;

    private sealed class Link
    {
        public required RobotDecl Decl;
        public required RobotState State;
        public TcpClient? Client;
        public NetworkStream? Stream;
        /// <summary>Le mode connu vient du fil courant : le keep-alive n'envoie CUSTOM qu'une fois
        /// le mode reçu sur ce fil, jamais d'après l'état d'une connexion précédente.</summary>
        public volatile bool StateOnThisLink;
        public DateTime LastFailUtc;
        public readonly object WriteLock = new();
    }

    public RobotHub(IEnumerable<RobotDecl> decls)
    {
        foreach (var d in decls)
            if (!string.IsNullOrWhiteSpace(d.Name))
                links[d.Name] = new Link { Decl = d, State = new RobotState { Name = d.Name, Host = string.IsNullOrWhiteSpace(d.Host) ? null : d.Host, Port = d.Port } };
        StartBeaconListener();
        keeper = new Thread(KeepAlive) { IsBackground = true, Name = "robot-keepalive" };
        keeper.Start();
    }

    public IReadOnlyList<RobotState> States => links.Values.Select(l => l.State).ToList();
    public RobotState? StateOf(string name) => links.TryGetValue(name, out var l) ? l.State : null;

    // ---------------------------------------------------------- annonce

    /// <summary>Les robots annoncent « DORVIVEX-ROBOT name=… port=… » (UDP 5211). On écoute
    /// pour garder leur adresse à jour.</summary>
    private void StartBeaconListener()
    {
        try
        {
            beacon = new UdpClient();
            beacon.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            beacon.Client.Bind(new IPEndPoint(IPAddress.Any, BeaconPort));
            beacon.Client.ReceiveTimeout = 500;
            new Thread(BeaconLoop) { IsBackground = true, Name = "robot-beacon" }.Start();
        }
        catch (Exception ex) { AppLog.Warn("robot", Loc.T("Écoute des annonces impossible (port UDP {0}) : {1}", BeaconPort, ex.Message)); }
    }

    private void BeaconLoop()
    {
        var any = new IPEndPoint(IPAddress.Any, 0);
        while (!disposed)
        {
            byte[] data;
            var sender = any;
            try { data = beacon!.Receive(ref sender); }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut) { continue; }
            catch { if (disposed) break; Thread.Sleep(500); continue; }
            var line = Encoding.UTF8.GetString(data).Trim();
            if (!line.StartsWith("DORVIVEX-ROBOT", StringComparison.Ordinal)) continue;
            var kv = ParseKv(line);
            if (!kv.TryGetValue("name", out var rname)) continue;
            var port = kv.TryGetValue("port", out var ps) && int.TryParse(ps, out var p) ? p : 5210;
            if (!links.TryGetValue(rname, out var link))
            {
                // Un seul robot déclaré : il s'annonce sous son nom réel ; on le prend.
                if (links.Count != 1) continue;
                link = links.Values.First();
            }
            // Une adresse déclarée dans le .hub prime sur l'annonce.
            if (!string.IsNullOrWhiteSpace(link.Decl.Host)) continue;
            var ip = sender.Address.ToString();
            if (link.State.Host == ip && link.State.Port == port) continue;
            link.State.Host = ip;
            link.State.Port = port;
            AppLog.Info("robot", Loc.T("{0} annoncé sur {1}:{2}", link.Decl.Name, ip, port));
            Changed?.Invoke(link.State);
        }
    }

    private static Dictionary<string, string> ParseKv(string line)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tok in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = tok.IndexOf('=');
            if (eq > 0) d[tok[..eq]] = tok[(eq + 1)..];
        }
        return d;
    }

    /// <summary>Tentative de connexion bornée : TcpClient n'a pas de timeout propre ; on passe
    /// par ConnectAsync annulable.</summary>
    private static void ConnectWithTimeout(TcpClient client, string host, int port, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        try { client.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { throw new TimeoutException(Loc.T("pas de réponse de {0}:{1} en {2} ms", host, port, timeoutMs)); }
    }

    // ---------------------------------------------------------- connexion maître

    private bool EnsureConnected(Link link, bool retryNow = false)
    {
        var alive = link.Client;
        if (alive is { Connected: true } && link.Stream is not null) return true;
        var host = link.State.Host;
        if (string.IsNullOrEmpty(host)) return false;
        // Après un échec, on attend 2 s avant de réessayer, sauf demande explicite (retryNow).
        if (!retryNow && DateTime.UtcNow - link.LastFailUtc < TimeSpan.FromSeconds(2)) return false;
        try
        {
            link.Client?.Dispose();
            ForgetMode(link);
            var c = new TcpClient { NoDelay = true };
            try { ConnectWithTimeout(c, host, link.State.Port, 800); }
            catch { c.Dispose(); throw; }
            link.Client = c;
            link.Stream = c.GetStream();
            link.State.Connected = true;
            link.State.LastError = "";
            link.State.LastSeen = DateTime.Now;
            new Thread(() => ReadLoop(link, c)) { IsBackground = true, Name = "robot-read-" + link.Decl.Name }.Start();
            AppLog.Info("robot", Loc.T("{0} connecté ({1}:{2})", link.Decl.Name, host, link.State.Port));
            Changed?.Invoke(link.State);
            return true;
        }
        catch (Exception ex)
        {
            link.Client?.Dispose();
            link.Client = null;
            link.Stream = null;
            link.LastFailUtc = DateTime.UtcNow;
            if (link.State.Connected || link.State.LastError.Length == 0)
            {
                link.State.Connected = false;
                link.State.LastError = ex is AggregateException ae ? ae.InnerException?.Message ?? ex.Message : ex.Message;
                Changed?.Invoke(link.State);
            }
            return false;
        }
    }

    /// <summary>Lit les lignes du robot sur le fil ouvert. À la fin du flux, signale la perte
    /// du fil : c'est ainsi que le pupitre voit qu'un robot est tombé.</summary>
    private void ReadLoop(Link link, TcpClient client)
    {
        try
        {
            using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            string? raw;
            while ((raw = reader.ReadLine()) != null)
            {
                link.State.LastSeen = DateTime.Now;
                HandleLine(link, raw.Trim());
            }
        }
        catch { }
        if (ReferenceEquals(link.Client, client))
        {
            link.State.Connected = false;
            ForgetMode(link);
            link.Client = null;
            link.Stream = null;
            AppLog.Warn("robot", Loc.T("{0} déconnecté", link.Decl.Name));
            Changed?.Invoke(link.State);
        }
    }

    /// <summary>Au changement de fil, le mode de la session précédente n'est plus une vérité sur
    /// le robot : on l'oublie jusqu'au prochain « STATE ».</summary>
    private static void ForgetMode(Link link)
    {
        link.StateOnThisLink = false;
        link.State.Mode = "";
    }

    private void HandleLine(Link link, string line)
    {
        if (line.Length == 0) return;
        var s = link.State;
        if (line.StartsWith("STATE", StringComparison.OrdinalIgnoreCase))
        {
            var kv = ParseKv(line);
            if (kv.TryGetValue("mode", out var m))
            {
                s.Mode = m;
                link.StateOnThisLink = true;
            }
            if (kv.TryGetValue("battery", out var b) && int.TryParse(b, out var mv)) s.Battery = mv;
            if (kv.TryGetValue("fallen", out var f)) s.Fallen = f == "1";
            if (kv.TryGetValue("busy", out var busy)) s.Busy = busy == "-" ? "" : busy;
            if (kv.TryGetValue("sim", out var sim)) s.Simulated = sim == "1";
            if (kv.TryGetValue("idle", out var idle)) s.Idle = idle == "1";
            if (kv.TryGetValue("arms", out var arms)) s.IdleArms = arms == "1";
            // Alignement (mark) : repris de chaque état envoyé par le robot.
            s.KnowsMark = kv.ContainsKey("mark");
            s.FromMark = kv.TryGetValue("mark", out var mk) && mk == "1"
                && int.TryParse(kv.GetValueOrDefault("fwd"), out var mf)
                && int.TryParse(kv.GetValueOrDefault("left"), out var ml)
                && int.TryParse(kv.GetValueOrDefault("rot"), out var mr)
                ? (mf, ml, mr) : null;
            Changed?.Invoke(s);
        }
        else if (line.StartsWith("ERR", StringComparison.OrdinalIgnoreCase))
        {
            s.LastError = line.Length > 4 ? line[4..] : "erreur";
            AppLog.Warn("robot", Loc.T("{0} : {1}", link.Decl.Name, s.LastError));
            Changed?.Invoke(s);
        }
        else if (line.StartsWith("DONE", StringComparison.OrdinalIgnoreCase))
            AppLog.Info("robot", Loc.T("{0} : terminé {1}", link.Decl.Name, line.Length > 5 ? line[5..] : ""));
    }

    /// <summary>Écrit une ligne sur le fil du robot, en l'ouvrant si besoin. Rend false si le
    /// robot est injoignable ou si l'écriture échoue ; le fil est alors fermé.</summary>
    private bool WriteLine(Link link, string line, bool retryNow = false)
    {
        // Le verrou sérialise les écritures du keep-alive et des envois ponctuels.
        lock (link.WriteLock)
        {
            if (!EnsureConnected(link, retryNow)) return false;
            try
            {
                var buf = Encoding.UTF8.GetBytes(line + "\n");
                link.Stream!.Write(buf, 0, buf.Length);
                return true;
            }
            catch (Exception ex)
            {
                link.State.Connected = false;
                link.State.LastError = ex.Message;
                ForgetMode(link);
                link.Client?.Dispose();
                link.Client = null;
                link.Stream = null;
                link.LastFailUtc = DateTime.UtcNow;
                Changed?.Invoke(link.State);
                return false;
            }
        }
    }

    /// <summary>Entretien des fils toutes les 2 s : PING, ou renouvellement de CUSTOM.</summary>
    private void KeepAlive()
    {
        while (!disposed)
        {
            foreach (var link in links.Values)
            {
                if (disposed) return;
                if (link.State.Host is null) continue;
                // CUSTOM seulement quand le pupitre est armé et que le robot est connu sur CE fil
                // en mode kCustom ; sinon un simple PING.
                var custom = Armed && link.StateOnThisLink && link.State.Mode.Equals("kCustom", StringComparison.OrdinalIgnoreCase);
                WriteLine(link, custom ? $"CUSTOM ON {CustomHoldSeconds}" : "PING", retryNow: true);
            }
            Thread.Sleep(2000);
        }
    }

    /// <summary>Exécute une commande « robot␟ligne » : la ligne part au robot nommé.</summary>
    public void Dispatch(string payload)
    {
        var at = payload.IndexOf(Sep);
        if (at <= 0) { AppLog.Warn("robot", Loc.T("Commande mal formée : ") + payload); return; }
        Send(payload[..at], payload[(at + 1)..]);
    }

    /// <summary>Envoi d'une ligne protocole à un robot déclaré. Désarmé, seules STOP, SOUNDSTOP,
    /// PING et MARK partent ; toute autre commande est ignorée et signalée au journal.</summary>
    public bool Send(string robot, string line)
    {
        if (!links.TryGetValue(robot, out var link)) { AppLog.Warn("robot", Loc.T("Robot inconnu « {0} » pour : {1}", robot, line)); return false; }
        var safeOnOwnLink = line.StartsWith("STOP", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("SOUNDSTOP", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("PING", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("MARK", StringComparison.OrdinalIgnoreCase);
        if (!Armed && !safeOnOwnLink) { AppLog.Warn("robot", Loc.T("{0} DÉSARMÉ — commande ignorée : {1}", robot, line)); return false; }
        var ok = WriteLine(link, line);
        if (ok) AppLog.Info("robot", Loc.T("{0} ← {1}", robot, line));
        else AppLog.Warn("robot", Loc.T("{0} injoignable — commande perdue : {1}", robot, line));
        return ok;
    }

    /// <summary>STOP à tous les robots déclarés.</summary>
    public void StopAll()
    {
        foreach (var name in links.Keys.ToList()) Send(name, "STOP");
    }

    /// <summary>Arrêt D'URGENCE d'un robot, hors armement : « STOP » puis « MODE damping »,
    /// écrits directement sur son fil, réouvert sans attendre si besoin.</summary>
    public void EmergencyStop(string robot)
    {
        if (!links.TryGetValue(robot, out var link))
        {
            AppLog.Warn("robot", Loc.T("Robot inconnu « {0} » (arrêt d'urgence)", robot));
            return;
        }
        AppLog.Warn("robot", Loc.T("{0} ← ARRÊT D'URGENCE (STOP + amorti)", robot));
        WriteLine(link, "STOP", retryNow: true);
        WriteLine(link, "MODE damping", retryNow: true);
    }

    /// <summary>EmergencyStop sur tous les robots déclarés.</summary>
    public void EmergencyStopAll()
    {
        foreach (var name in links.Keys.ToList()) EmergencyStop(name);
    }

    /// <summary>Le robot a-t-il déjà ce fichier (nom sans espace, taille) ? Demande « HAS » sur
    /// une connexion dédiée ; false si la réponse n'est pas « YES » ou si le robot est
    /// injoignable.</summary>
    public bool HasFile(string robot, string name, long size)
    {
        if (!links.TryGetValue(robot, out var link)) return false;
        var host = link.State.Host;
        if (string.IsNullOrEmpty(host)) return false;
        try
        {
            using var tcp = new TcpClient { NoDelay = true };
            ConnectWithTimeout(tcp, host, link.State.Port, 1500);
            using var s = tcp.GetStream();
            var rq = Encoding.UTF8.GetBytes($"HAS {name} {size}\n");
            s.Write(rq, 0, rq.Length);
            tcp.ReceiveTimeout = 3000;
            using var rd = new StreamReader(s, Encoding.UTF8);
            string? one;
            do one = rd.ReadLine();
            while (one != null && one.StartsWith("STATE", StringComparison.OrdinalIgnoreCase));
            return one != null && one.StartsWith("YES", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Envoie un fichier local au robot (PUT) sur une connexion dédiée et rend sa
    /// réponse (OK ou ERR …), ou « ERR … » en cas d'échec.</summary>
    public string PutFile(string robot, string localPath, string? remoteName = null)
    {
        if (!links.TryGetValue(robot, out var link)) return "ERR robot inconnu";
        var host = link.State.Host;
        if (string.IsNullOrEmpty(host)) return Loc.T("ERR robot non découvert (pas d'adresse)");
        if (!File.Exists(localPath)) return Loc.T("ERR fichier introuvable : ") + localPath;
        remoteName ??= Path.GetFileName(localPath);
        try
        {
            using var tcp = new TcpClient { NoDelay = true };
            ConnectWithTimeout(tcp, host, link.State.Port, 1500);
            using var s = tcp.GetStream();
            var bytes = System.IO.File.ReadAllBytes(localPath);
            var head = Encoding.UTF8.GetBytes($"PUT {remoteName} {bytes.Length}\n");
            s.Write(head, 0, head.Length);
            s.Write(bytes, 0, bytes.Length);
            s.Flush();
            // Le robot a 15 s pour confirmer la réception.
            tcp.ReceiveTimeout = 15000;
            using var rd = new StreamReader(s, Encoding.UTF8);
            // Le flux de réponse peut porter des lignes STATE avant l'OK/ERR — on les ignore.
            string? one;
            do one = rd.ReadLine();
            while (one != null && one.StartsWith("STATE", StringComparison.OrdinalIgnoreCase));
            return one ?? Loc.T("ERR pas de réponse");
        }
        catch (Exception ex) { return "ERR " + ex.Message; }
    }

    public void Dispose()
    {
        disposed = true;
        try { beacon?.Dispose(); } catch { }
        foreach (var l in links.Values) try { l.Client?.Dispose(); } catch { }
    }
}
