using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DorviVex.Core;

/// <summary>Sortie sACN (ANSI E1.31) : un univers = 512 canaux = un datagramme de 638 octets.
/// Multicast (239.255.hi.lo par univers) par défaut, ou unicast si une adresse IP est
/// renseignée. En multicast, l'émission passe par UN ÉMETTEUR PAR INTERFACE réseau retenue,
/// en imposant l'interface de sortie. Aucune dépendance native.</summary>
public sealed class SacnOutput : IDmxOutput, IDisposable
{
    public const int Port = 5568;
    /// <summary>Adresse spéciale (comme une adresse vide) qui choisit le multicast.</summary>
    public const string Multicast = "multicast";
    /// <summary>Taille d'un paquet sACN portant un univers complet.</summary>
    public const int PacketSize = 638;
    public const byte DefaultPriority = 100;

    private readonly UdpClient udp;
    private readonly IPEndPoint? unicast;                                  // null => multicast
    /// <summary>Un émetteur épinglé par interface réseau. Vide en unicast ou quand aucune
    /// interface n'est découverte : on retombe alors sur l'émetteur unique.</summary>
    private readonly List<UdpClient> perInterface = new();
    public string Description { get; }

    public SacnOutput(string address, string sourceName = "DorviVex", byte priority = 100)
    {
        udp = new UdpClient();
        if (IsMulticast(address))
        {
            Description = Loc.T("sACN multicast");
            // TTL multicast 8.
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 8);
            foreach (var iface in MulticastInterfaces())
            {
                try
                {
                    var one = new UdpClient(new IPEndPoint(iface, 0));
                    one.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, iface.GetAddressBytes());
                    one.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 8);
                    perInterface.Add(one);
                }
                catch (SocketException) { /* interface indisponible : les autres suffisent */ }
            }
        }
        else
        {
            try { unicast = new IPEndPoint(IPAddress.Parse(address.Trim()), Port); }
            catch { udp.Dispose(); throw; }
            Description = Loc.T("sACN vers {0}", address.Trim());
        }
        BuildHeader(packet, Cid(), sourceName, priority);
    }

    private readonly byte[] packet = new byte[PacketSize];
    private readonly Dictionary<int, byte> sequence = new();
    private readonly Dictionary<int, IPEndPoint> multicastTarget = new();

    public static bool IsMulticast(string? address) =>
        string.IsNullOrWhiteSpace(address) || address.Trim().Equals(Multicast, StringComparison.OrdinalIgnoreCase);

    /// <summary>Adresse multicast sACN d'un univers : 239.255.(univers >> 8).(univers &amp; 0xFF).</summary>
    public static IPAddress MulticastAddress(int universe) =>
        new(new byte[] { 239, 255, (byte)(universe >> 8), (byte)(universe & 0xFF) });

    /// <summary>Adresses locales pour l'envoi multicast : celle de la route par défaut, plus
    /// celles des cartes Ethernet actives (hors cartes virtuelles, VPN, WSL, loopback et
    /// Bluetooth).</summary>
    private static List<IPAddress> MulticastInterfaces()
    {
        var list = new List<IPAddress>();
        try
        {
            // Une socket UDP « connectée » n'émet aucun paquet, mais le noyau choisit la carte
            // pour joindre cette adresse — c'est la route par défaut.
            using var route = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            route.Connect(MulticastAddress(1), Port);
            if (route.LocalEndPoint is IPEndPoint local && !IPAddress.Any.Equals(local.Address))
                list.Add(local.Address);
        }
        catch (SocketException) { /* pas de route : les cartes Ethernet servent de filet */ }
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || !nic.SupportsMulticast) continue;
                if (nic.NetworkInterfaceType is not (NetworkInterfaceType.Ethernet
                    or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.GigabitEthernet)) continue;
                var desc = nic.Description + " " + nic.Name;
                if (new[] { "virtual", "hyper-v", "vmware", "vpn", "tap-", "wsl", "loopback", "bluetooth" }
                    .Any(w => desc.Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
                foreach (var u in nic.GetIPProperties().UnicastAddresses)
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork && !list.Contains(u.Address))
                        list.Add(u.Address);
            }
        }
        catch (NetworkInformationException) { }
        return list;
    }

    /// <summary>CID de la source : MD5 du nom de la machine, stable d'une session à l'autre.</summary>
    private static byte[] Cid() => MD5.HashData(Encoding.UTF8.GetBytes("DorviVex sACN " + Environment.MachineName));

    /// <summary>Construit l'en-tête sACN (ASC-E1.17) d'un paquet de 638 octets portant un univers
    /// complet (512 canaux + start code). Séquence, options et univers sont posés à l'envoi.</summary>
    public static void BuildHeader(byte[] p, byte[] cid, string sourceName, byte priority)
    {
        Array.Clear(p);
        // Root layer
        p[1] = 16;                                           // préambule 16
        Encoding.ASCII.GetBytes("ASC-E1.17").CopyTo(p, 4);
        Put16(p, 16, 0x726E);                                // flags + longueur (0x7000 + 638 - 16)
        p[21] = 0x04;                                        // vecteur Root : E1.31 = 0x00000004
        Array.Copy(cid, 0, p, 22, 16);                       // CID 16 octets
        // Framing layer
        Put16(p, 38, 0x7258);                                // flags + longueur (0x7000 + 638 - 38)
        p[43] = 0x02;                                        // vecteur framing = 2
        var name = Encoding.UTF8.GetBytes(sourceName);
        Array.Copy(name, 0, p, 44, Math.Min(name.Length, 63));   // nom source, tronqué
        p[108] = priority;                                   // priorité (100 par défaut)
        // DMP layer
        Put16(p, 115, 0x720B);                               // flags + longueur (0x7000 + 638 - 115)
        p[117] = 0x02;                                       // vecteur DMP = 2
        p[118] = 0xa1;                                       // DMP property-value, start-address + incr
        Put16(p, 119, 0x0000);
        Put16(p, 121, 0x0001);
        Put16(p, 123, 0x0201);                               // 513 = 512 + start code
        p[125] = 0x00;                                       // start code 0 (DMX)
    }

    private static void Put16(byte[] p, int at, int v) { p[at] = (byte)(v >> 8); p[at + 1] = (byte)v; }

    public void SendDmx(int universe, byte[] data, int length = 512) => Send(universe, data, length, 0);

    /// <param name="options">Octet d'options E1.31 : 0 = normal, 0x40 = fin de flux.</param>
    private void Send(int universe, byte[]? data, int length, byte options)
    {
        if (universe is < 1 or > 63999) return;
        sequence.TryGetValue(universe, out var seq); sequence[universe] = ++seq;
        packet[111] = seq;                                   // séquence (1 octet)
        packet[112] = options;                               // options (0x40 = fin de flux)
        Put16(packet, 113, universe);                        // univers
        Array.Clear(packet, 126, 512);                       // valeurs DMX (zéros sans donnée)
        if (data is not null)
            Array.Copy(data, 0, packet, 126, Math.Min(Math.Min(length, 512), data.Length));

        if (unicast is not null) { udp.Send(packet, PacketSize, unicast); return; }
        var target = TargetFor(universe);
        if (perInterface.Count == 0) { udp.Send(packet, PacketSize, target); return; }
        foreach (var one in perInterface)
        {
            try { one.Send(packet, PacketSize, target); }
            catch (SocketException) { /* une interface ne doit pas bloquer les autres */ }
        }
    }

    private IPEndPoint TargetFor(int universe)
    {
        if (!multicastTarget.TryGetValue(universe, out var t))
            multicastTarget[universe] = t = new IPEndPoint(MulticastAddress(universe), Port);
        return t;
    }

    public void Dispose()
    {
        // Fin de flux : trois paquets « Stream_Terminated » (options 0x40) par univers émis,
        // pour que les récepteurs lâchent la source sans attendre leur délai de perte.
        try
        {
            foreach (var universe in sequence.Keys.ToList())
                for (int i = 0; i < 3; i++)
                    Send(universe, null, 0, 0x40);
        }
        catch { }
        udp.Dispose();
        foreach (var one in perInterface) one.Dispose();
    }
}
