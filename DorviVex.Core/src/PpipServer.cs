namespace DorviVex.Core;

using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Serveur TCP où les players viennent se connecter (protocole ppip). Sous-ensemble utilisé :
///   → « OK:smallpp[id] »      : le player s'identifie
///   → « OK… »                 : accusé (ex. fin d'un UCIM/UCVI) ; « OK:SLEEP:ENTERSLEEP » / « OK:SLEEP:WAKEUP » : veille
///   ← « ALIVE » (20 octets)   : maintien de la connexion, chaque seconde
///   ← UCIM=/UCVI= + slot + taille sur 10 chiffres, suivi du fichier ; les autres commandes partent telles quelles
/// </summary>
public sealed class PpipServer : IDisposable
{
    private readonly TcpListener listener;
    private readonly List<Client> clients = [];
    private readonly object sync = new();
    private readonly Func<string, string> resolveFile;
    private readonly object uploadGate = new();   // un seul téléversement d'écran à la fois
    private volatile bool running = true;

    public int Port { get; }
    public event Action? ClientsChanged;

    public PpipServer(Func<string, string> resolveFile, int port = 5555)
    {
        this.resolveFile = resolveFile;
        Port = port;
        listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        AppLog.Info("ppip", Loc.T("Serveur ppip démarré (port {0})", port));
        new Thread(AcceptLoop) { IsBackground = true, Name = "ppip-accept" }.Start();
        new Thread(AliveLoop) { IsBackground = true, Name = "ppip-alive" }.Start();
    }

    private void AcceptLoop()
    {
        while (running)
        {
            TcpClient tcp;
            try { tcp = listener.AcceptTcpClient(); }
            catch { break; }

            var ep = tcp.Client.RemoteEndPoint as IPEndPoint;
            tcp.SendTimeout = 10000;
            var c = new Client { Tcp = tcp, Stream = tcp.GetStream(), Ip = ep?.Address.ToString() ?? "?", IpByte = ep?.Address.GetAddressBytes() is { Length: > 0 } b ? b[^1] : -2, ConnectedAt = DateTime.Now };
            lock (sync) clients.Add(c);
            AppLog.Info("ppip", Loc.T("player [{0}] connecté", Who(c)));
            Changed();
            new Thread(() => ReadLoop(c)) { IsBackground = true, Name = "ppip-read" }.Start();
        }
    }

    private void ReadLoop(Client c)
    {
        var buf = new byte[512];
        try
        {
            while (running)
            {
                int n = c.Stream.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                c.LongLoad = false;
                string text = Encoding.ASCII.GetString(buf, 0, n).TrimEnd('\0', ' ', '\r', '\n');

                if (text.StartsWith("OK:smallpp", StringComparison.Ordinal))
                {
                    int s = text.IndexOf('['), e = text.IndexOf(']');
                    if (s >= 0 && e > s) { c.PlayerId = text[(s + 1)..e].Trim(); AppLog.Info("ppip", Loc.T("player « {0} » identifié ({1})", c.PlayerId, c.Ip)); Changed(); }
                }
                if (text.StartsWith("OK:SLEEP:ENTERSLEEP", StringComparison.Ordinal)) c.Sleeping = true;
                if (text.StartsWith("OK:SLEEP:WAKEUP", StringComparison.Ordinal)) c.Sleeping = false;

                string who = Who(c);
                if (text.StartsWith("OK", StringComparison.Ordinal)) { c.Ack.Set(); AppLog.Info("ppip", Loc.T("player [{0}] dit [{1}]", who, text)); }
                else AppLog.Warn("ppip", Loc.T("player [{0}] dit [{1}]", who, text));
            }
        }
        catch { }
        Drop(c, Loc.T("déconnecté"));
    }

    private void Changed() { try { ClientsChanged?.Invoke(); } catch { } }

    /// <summary>Nom affichable d'un player côté log : « id @ ip » s'il s'est identifié ; sinon juste l'IP.</summary>
    private static string Who(Client c) => string.IsNullOrEmpty(c.PlayerId) ? c.Ip : c.PlayerId + " @ " + c.Ip;

    private void Drop(Client c, string why)
    {
        bool removed;
        lock (sync) removed = clients.Remove(c);
        try { c.Tcp.Close(); } catch { }
        if (removed) { AppLog.Info("ppip", Loc.T("player [{0}] {1}", Who(c), why)); Changed(); }
    }

    private void AliveLoop()
    {
        // « ALIVE » + 15 octets de padding = 20 octets fixes (comme les trames du protocole)
        byte[] alive = Encoding.ASCII.GetBytes("ALIVE".PadRight(20));
        while (running)
        {
            Thread.Sleep(1000);
            Client[] snapshot;
            lock (sync) snapshot = clients.ToArray();
            foreach (var c in snapshot)
            {
                if (c.Sleeping || c.LongLoad) continue;                 // en veille / en plein chargement long, pas d'ALIVE
                if (!Monitor.TryEnter(c.WriteLock)) continue;   // occupé (autre envoi en cours) → on ne s'intercale pas dans la trame, et cet autre envoi garde déjà la connexion vivante
                try { c.Stream.Write(alive, 0, alive.Length); }
                catch { Drop(c, Loc.T("déconnecté (keepalive)")); }
                finally { Monitor.Exit(c.WriteLock); }
            }
        }
    }

    /// <summary>Un player connecté : id (vide = pas encore identifié), IP, dernier octet de l'IP, heure de connexion.</summary>
    public sealed record PlayerInfo(string Id, string Ip, int IpByte, DateTime ConnectedAt);

    /// <summary>Les players connectés, par ordre de connexion — <c>Id</c> vide s'il ne s'est pas encore identifié.</summary>
    public IReadOnlyList<PlayerInfo> ConnectedPlayers()
    {
        lock (sync) return [.. clients.Select(c => new PlayerInfo(c.PlayerId, c.Ip, c.IpByte, c.ConnectedAt)).OrderBy(p => p.ConnectedAt)];
    }

    /// <summary>Y a-t-il un player connecté qui correspond à ce jeton — id, IP complète, ou dernier octet de l'IP ?</summary>
    public bool IsConnected(string target) { lock (sync) return clients.Any(c => Matches(c, target)); }

    private static bool Matches(Client c, string token) =>
        string.Equals(c.PlayerId, token, StringComparison.OrdinalIgnoreCase)
        || string.Equals(c.Ip, token, StringComparison.OrdinalIgnoreCase)
        || (int.TryParse(token, out int s) && s == c.IpByte);

    /// <summary>
    /// Envoie une commande ppip complète : <c>[cibles|]commande</c> — cibles : id, IP complète ou dernier octet (séparés par ';'), « * » ou rien pour tout le monde.
    /// « UCIM=xfichier » / « UCVI=xfichier » : le fichier est résolu puis envoyé derrière l'en-tête (slot x + taille sur 10 chiffres).
    /// </summary>
    public void Dispatch(string payload)
    {
        int pipe = payload.IndexOf('|');
        string targets = pipe >= 0 ? payload[..pipe].Trim() : "*";
        string cmd = (pipe >= 0 ? payload[(pipe + 1)..] : payload).Trim();
        if (cmd.Length == 0) return;
        // Aucun slot associé au fichier : on le signale, rien n'est envoyé.
        if (cmd.StartsWith("NOSLOT:", StringComparison.Ordinal))
        { AppLog.Warn("ppip", Loc.T("Écran IP [{0}] : aucun slot n'est associé au fichier « {1} » ", targets, cmd[7..]) + Loc.T("(à définir dans Salle → Écrans).")); return; }

        byte[]? body = null;
        if (cmd.Length > 6 && (cmd.StartsWith("UCIM=", StringComparison.OrdinalIgnoreCase) || cmd.StartsWith("UCVI=", StringComparison.OrdinalIgnoreCase)))
        {
            string path = resolveFile(cmd[6..].Trim());
            try { body = File.ReadAllBytes(path); }
            catch (Exception ex) { AppLog.Error("ppip", Loc.T("envoi impossible, fichier [{0}] : {1}", path, ex.Message)); return; }
            cmd = $"{cmd[..5].ToUpperInvariant()}{cmd[5]}{body.Length:0000000000}    ";
        }

        SendRaw(targets, cmd, body);
    }

    private int SendRaw(string targets, string cmd, byte[]? body)
    {
        if (cmd.Length < 20) cmd = cmd.PadRight(20);
        var set = targets is "*" or "" ? null : targets.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        Client[] snapshot; lock (sync) snapshot = clients.ToArray();
        int sent = 0;
        foreach (Client c in snapshot)
        {
            if (set is not null && !set.Any(t => Matches(c, t))) continue;
            if (c.Sleeping && !cmd.Contains("WAKEUP", StringComparison.OrdinalIgnoreCase)) continue;
            string who = Who(c);
            try
            {
                AppLog.Info("ppip", Loc.T("player [{0}] envoi {1}", who, cmd.TrimEnd()));
                if (body is not null) c.LongLoad = true;                // pas de ALIVE pendant un transfert long (voir Client.LongLoad)
                lock (c.WriteLock)
                {
                    c.Stream.Write(Encoding.ASCII.GetBytes(cmd));
                    if (body is not null) { AppLog.Info("ppip", Loc.T("player [{0}] envoi de {1} octets…", who, body.Length)); WriteChunked(c.Stream, body); }
                    c.Stream.Flush();
                }
                if (cmd.Contains("SLEEP", StringComparison.OrdinalIgnoreCase) && !cmd.Contains("WAKEUP", StringComparison.OrdinalIgnoreCase)) c.Sleeping = true;
                if (body is not null) AppLog.Info("ppip", Loc.T("player [{0}] {1} octets envoyés", who, body.Length));
                sent++;
            }
            catch { Drop(c, Loc.T("déconnecté (envoi)")); }
        }
        if (sent == 0) AppLog.Warn("ppip", Loc.T("ppip : aucun player {0}connecté — commande perdue : {1}", set is not null ? "[" + targets + "] " : "", cmd.TrimEnd()));
        return sent;
    }

    /// <summary>
    /// Envoie une commande brute ; <paramref name="playerId"/> peut cibler plusieurs players (séparés par ';'), « * » pour tous.
    /// Renvoie le nombre de players qui l'ont reçue.
    /// </summary>
    public int SendCommand(string playerId, string cmd) => SendRaw(playerId, cmd, null);

    /// <summary>
    /// Téléverse un média dans un slot d'un écran : en-tête UCIM= (image) ou UCVI= (vidéo) + slot + taille, puis le fichier ;
    /// attend ensuite l'accusé « OK » du player.
    /// </summary>
    public (bool Ok, bool Confirmed, string Text) UploadFile(string target, char slot, string fullPath, bool video)
    {
        byte[] data;
        try { data = File.ReadAllBytes(fullPath); }
        catch (Exception ex) { return (false, false, "Lecture impossible : " + ex.Message); }
        if (data.Length == 0) return (false, false, Loc.T("Fichier vide."));

        string cmd = $"{(video ? "UCVI=" : "UCIM=")}{char.ToUpperInvariant(slot)}{data.Length:0000000000}    ";
        byte[] head = Encoding.ASCII.GetBytes(cmd);

        lock (uploadGate)       // le lock couvre l'envoi ET l'attente d'accusé : un téléversement à la fois
        {
            Client? c;
            lock (sync) c = clients.FirstOrDefault(x => Matches(x, target));
            if (c is null) return (false, false, Loc.T("Boîtier non connecté."));
            string who = Who(c);
            int kb = data.Length / 1024;

            try
            {
                c.Ack.Reset();
                AppLog.Info("ppip", Loc.T("player [{0}] téléversement slot {1} ({2} Ko)…", who, slot, kb));
                lock (c.WriteLock)
                {
                    c.Stream.Write(head);
                    WriteChunked(c.Stream, data);
                    c.Stream.Flush();
                }
            }
            catch (Exception ex)
            {
                Drop(c, Loc.T("déconnecté (téléversement)"));
                return (false, false, "Envoi interrompu : " + ex.Message);
            }

            // SmallVp répond une fois le fichier complet écrit : délai proportionnel à la taille, plafonné à 3 min
            int timeoutMs = 12000 + data.Length / 1048576 * 2000;
            if (c.Ack.Wait(Math.Min(timeoutMs, 180000)))
            {
                AppLog.Info("ppip", Loc.T("player [{0}] slot {1} confirmé (OK)", who, slot));
                return (true, true, Loc.T("Téléversement terminé — {0} Ko, confirmé par SmallVp.", kb));
            }
            AppLog.Warn("ppip", Loc.T("player [{0}] slot {1} : aucun accusé (délai dépassé)", who, slot));
            return (true, false, Loc.T("{0} Ko envoyés, mais aucun accusé de SmallVp (non confirmé).", kb));
        }
    }

    private static void WriteChunked(Stream s, byte[] body)
    {
        for (int o = 0; o < body.Length;) { int n = Math.Min(65536, body.Length - o); s.Write(body, o, n); o += n; }
    }
    public void Dispose()
    {
        running = false;
        try { listener.Stop(); } catch { }
        lock (sync) { foreach (var c in clients) try { c.Tcp.Close(); } catch { } clients.Clear(); }
    }

    private sealed class Client
    {
        public TcpClient Tcp = null!;
        public NetworkStream Stream = null!;
        public string Ip = "";
        public int IpByte;                                   // dernier octet de l'IP, utilisable comme cible (ex. 192.168.0.101 → 101) ; -2 si inconnu
        public volatile string? PlayerId;
        public DateTime ConnectedAt;
        public volatile bool Sleeping;
        public volatile bool LongLoad;                  // transfert volumineux en cours : pas d'ALIVE jusqu'à la prochaine réponse du player
        public readonly object WriteLock = new();        // sérialise TOUTES les écritures du socket (commandes + ALIVE) : le keepalive ne doit jamais s'entrelacer avec un envoi en cours
        public readonly ManualResetEventSlim Ack = new(false);   // signale « OK » reçu (réponse du player à un UCIM/UCVI)
    }
}
