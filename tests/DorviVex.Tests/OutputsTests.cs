/*
 * Checks the packet parsers directly, with no network. DmxInput must return null for an Art-Net
 * header whose opcode is not OpDmx and for a blank sACN buffer. OscCodec must round-trip a
 * message's typed arguments, unwrap a bundle, and drop a message whose type tag it cannot size.
 */
using DorviVex.Core;

namespace DorviVex.Tests;

/// <summary>Art-Net, sACN and OSC packets.</summary>
public class OutputsTests
{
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
        // Parse takes the buffer and how many of its bytes to read; here that is the whole encoded
        // message.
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
        // The reversal makes the size big-endian only on a little-endian host.
        bundle.AddRange(BitConverter.GetBytes(inner.Length).Reverse());  // big-endian size
        bundle.AddRange(inner);
        // The bundle yields the inner message alone, with no entry for the bundle itself.
        var one = Assert.Single(OscCodec.Parse(bundle.ToArray(), bundle.Count));
        Assert.Equal("/blackout", one.Address);
        Assert.Equal(1, one.Number(0));
        // "/x" with a tag of unknown length: dropped, not misread.
        var odd = "/x\0\0,q\0\0"u8.ToArray();
        Assert.Empty(OscCodec.Parse(odd, odd.Length));
    }
}
