/*
 * Checks formats that cross the wire. An encoded ServerInfo decodes back equal but fails when cut
 * short or when its protocol is too low. A sealed packet opens only at full length, with the
 * sealing seed and unchanged. Browser keys made from IPv4 or IPv6 addresses parse back to the same
 * address, while room keys and host-name keys do not.
 */
using FentaTec.Net;
using FentaTec.Net.Browsing;

namespace FentaTec.Tests.Net;

/// <summary>What goes on the wire: a server's answer, packet framing, and remembered addresses.</summary>
public class NetWireTests
{
    /// <summary>
    /// Protocol is set outside the constructor so a test can change only it with a with-expression.
    /// </summary>
    private static ServerInfo Info() =>
        new("igi", "Night Ops", "7", "coop", 3, 8, true, "1.2") { Protocol = 21 };

    [Fact]
    public void ServerInfoReadsBackAsWritten()
    {
        byte[] wire = Info().Encode();

        Assert.Equal(Info(), ServerInfo.Decode(wire));
        Assert.Null(ServerInfo.Decode(wire.AsSpan(0, wire.Length / 2)));   // truncated
        Assert.Null(ServerInfo.Decode((Info() with { Protocol = 3 }).Encode()));   // protocol below 16
    }

    [Theory]
    [InlineData(4, 0, false)]    // shorter than the 5-byte header
    [InlineData(40, 0, true)]
    [InlineData(40, 1, false)]   // another protocol's seed
    [InlineData(40, 2, false)]   // a corrupted byte
    public void PacketFramingRejectsShortOrForeignPackets(int length, int spoil, bool opens)
    {
        // Random contents, then Seal writes its header over them. A four-byte packet is left
        // unsealed because it can't hold the five-byte header.
        var packet = new byte[length];
        Random.Shared.NextBytes(packet);
        if (length >= 5)
            PacketCodec.Seal(packet, PacketKind.Payload, 42);
        // Flipping one bit of the last byte after sealing must make TryOpen fail.
        if (spoil == 2)
            packet[^1] ^= 0x10;

        // Case 1 opens with seed 43 against the 42 used to seal.
        Assert.Equal(opens, PacketCodec.TryOpen(packet, spoil == 1 ? 43UL : 42UL, out PacketKind kind));
        if (opens)
            Assert.Equal(PacketKind.Payload, kind);
    }

    [Fact]
    public void RememberedServerKeysTurnBackIntoAddresses()
    {
        NetAddress v4 = NetAddress.IPv4(203, 0, 113, 7, 16667);
        Assert.True(ServerBrowser.TryAddressOf(BrowserServer.KeyOf(v4), out NetAddress back));
        Assert.Equal(v4, back);

        Assert.True(NetAddress.TryParseIp("2001:db8::1", 16667, out NetAddress v6));
        Assert.True(ServerBrowser.TryAddressOf(BrowserServer.KeyOf(v6), out back));
        Assert.Equal(v6, back);

        Assert.False(ServerBrowser.TryAddressOf(BrowserServer.KeyOfRoom("ab12"), out _));
        // A key naming a host instead of a numeric address does not convert back.
        Assert.False(ServerBrowser.TryAddressOf("udp:game.example:16667", out _));
    }
}
