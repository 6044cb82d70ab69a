using System.Net;
using System.Net.Sockets;
using DorviVex.Core;

namespace DorviVex.Tests;

/// <summary>Art-Net, sACN and OSC on the wire, on 127.0.0.1.</summary>
public class OutputsTests
{
    private static byte[] Receive(UdpClient rx)
    {
        var t = rx.ReceiveAsync();
        Assert.True(t.Wait(TimeSpan.FromSeconds(5)), "no packet received");
        return t.Result.Buffer;
    }

    [Fact]
    public void ArtNetPacketCarriesUniverseAndLevels()
    {
        using var rx = new UdpClient(new IPEndPoint(IPAddress.Loopback, ArtNetOutput.Port));
        using var tx = new ArtNetOutput("127.0.0.1");
        var data = new byte[512];
        data[0] = 255; data[9] = 42;
        tx.SendDmx(3, data);
        var p = Receive(rx);
        var (awi, offset, count) = DmxInput.ParseArtNet(p)!.Value;
        Assert.Equal(3, awi);
        Assert.Equal(512, count);
        Assert.Equal(255, p[offset]);
        Assert.Equal(42, p[offset + 9]);
    }

    [Fact]
    public void SacnPacketCarriesUniverseAndLevels()
    {
        using var rx = new UdpClient(new IPEndPoint(IPAddress.Loopback, SacnOutput.Port));
        using var tx = new SacnOutput("127.0.0.1");
        var data = new byte[512];
        data[1] = 128; data[511] = 7;
        tx.SendDmx(0, data);            // sACN universes start at 1: universe 0 is not sent
        tx.SendDmx(1, data);
        var p = Receive(rx);
        var (awi, offset, count) = DmxInput.ParseSacn(p)!.Value;
        Assert.Equal(0, awi);
        Assert.Equal(512, count);
        Assert.Equal(128, p[offset + 1]);
        Assert.Equal(7, p[offset + 511]);
    }

    [Fact]
    public void DmxInputRejectsOtherPackets()
    {
        Assert.Null(DmxInput.ParseArtNet("Art-Net\0"u8.ToArray().Concat(new byte[20]).ToArray()));   // opcode 0, not OpDmx
        Assert.Null(DmxInput.ParseSacn(new byte[126]));
    }

    [Fact]
    public void OscMessageRoundTrips()
    {
        var m = OscMessage.Of("/dorvivex/scene", 3, 0.5f, "salut");
        var back = OscCodec.Parse(OscCodec.Encode(m), OscCodec.Encode(m).Length);
        var one = Assert.Single(back);
        Assert.Equal("/dorvivex/scene", one.Address);
        Assert.Equal(3, one.Number(0));
        Assert.Equal(0.5, one.Number(1));
        Assert.True(one.IsFloat(1));
        Assert.Equal("salut", one.Args[2]);
    }

    [Fact]
    public void OscBundleContentsAreParsedAndUnknownTagsStop()
    {
        var inner = OscCodec.Encode(OscMessage.Of("/blackout", 1));
        var bundle = new List<byte>("#bundle\0"u8.ToArray());
        bundle.AddRange(new byte[8]);                                   // timetag
        bundle.AddRange(BitConverter.GetBytes(inner.Length).Reverse());  // big-endian size
        bundle.AddRange(inner);
        var one = Assert.Single(OscCodec.Parse(bundle.ToArray(), bundle.Count));
        Assert.Equal("/blackout", one.Address);
        Assert.Equal(1, one.Number(0));
        // "/x" with a tag of unknown length: dropped, not misread.
        var odd = "/x\0\0,q\0\0"u8.ToArray();
        Assert.Empty(OscCodec.Parse(odd, odd.Length));
    }
}
