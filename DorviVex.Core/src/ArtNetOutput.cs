/*
 * Builds Art-Net DMX packets in one reused buffer and sends them over UDP to a single endpoint;
 * the constructor writes the fixed header once and SendDmx fills the per-frame fields and payload.
 */
namespace DorviVex.Core;

using System.Linq;
using System.Net;
using System.Net.Sockets;

/// <summary>Art-Net 4 (ArtDmx, UDP 6454) to a target IP (broadcast supported).</summary>
public sealed class ArtNetOutput : IDmxOutput
{
    public const int Port = 6454;
    private readonly UdpClient udp;
    private readonly IPEndPoint target;
    public string Description { get; }

    public ArtNetOutput(string targetIp)
    {
        Description = Loc.T("Art-Net vers {0}", targetIp);
        target = new IPEndPoint(IPAddress.Parse(targetIp), Port);
        udp = new UdpClient();
        if (target.Address.Equals(IPAddress.Broadcast) || target.Address.GetAddressBytes()[3] == 255)
            udp.EnableBroadcast = true;
        "Art-Net\0"u8.ToArray().CopyTo(packet, 0);
        packet[8] = 0x00; packet[9] = 0x50; packet[10] = 0x00; packet[11] = 0x0E;
    }

    private readonly byte[] packet = new byte[18 + 512];
    private readonly byte[] sequence = new byte[256];

    public void SendDmx(int universe, byte[] data, int length = 512)
    {
        // Each low universe byte has its own counter, which wraps from 255 to 0.
        packet[12] = ++sequence[universe & 255];
        packet[13] = 0;
        packet[14] = (byte)(universe & 0xFF);
        // Universe 300 gives 0x2C then 0x01.
        packet[15] = (byte)((universe >> 8) & 0x7F);
        // The length goes high byte first, so 512 gives 0x02, 0x00.
        packet[16] = (byte)(length >> 8);
        packet[17] = (byte)(length & 0xFF);
        Array.Copy(data, 0, packet, 18, length);
        udp.Send(packet, 18 + length, target);
    }

    public void Dispose() => udp.Dispose();
}
