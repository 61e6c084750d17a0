using System.Diagnostics;
using FentaTec.Net;
using FentaTec.Net.Udp;

namespace FentaTec.Tests.Transports;

public class UdpTransportTests
{
    static NetAddress LocalHost(UdpTransport transport) => NetAddress.IPv4(127, 0, 0, 1, transport.LocalAddress.Port);

    /// <summary>Polls the non-blocking receive for up to two seconds.</summary>
    static bool Receive(UdpTransport transport, Span<byte> buffer, out NetAddress source, out int length)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(2))
        {
            if (transport.TryReceive(buffer, out source, out length))
            {
                return true;
            }
            Thread.Sleep(5);
        }
        // On timeout the out parameters are set to default and zero, as C# requires before
        // returning false.
        source = default;
        length = 0;
        return false;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Two_transports_on_loopback_exchange_a_datagram_and_see_its_sender(bool ipv4Only)
    {
        using var server = UdpTransport.Open(0, ipv4Only);
        using var client = UdpTransport.Open(0, ipv4Only);
        // Sized to MaxDatagramSize, so any datagram the server accepts fits.
        var buffer = new byte[server.MaxDatagramSize];

        client.Send(LocalHost(server), "hello"u8);

        Assert.True(Receive(server, buffer, out var sender, out var length));
        Assert.Equal("hello"u8.ToArray(), buffer[..length]);
        // In both settings the sender must compare equal to the plain IPv4 loopback address of the
        // client.
        Assert.Equal(LocalHost(client), sender);

        // The sender seen is an address the reply reaches.
        server.Send(sender, "welcome"u8);
        Assert.True(Receive(client, buffer, out _, out length));
        Assert.Equal("welcome"u8.ToArray(), buffer[..length]);
    }

    [Fact]
    public void A_datagram_over_the_size_limit_is_dropped_not_sent()
    {
        using var server = UdpTransport.Open(0);
        using var client = UdpTransport.Open(0);
        var buffer = new byte[2048];

        // The oversized datagram goes first and is dropped; the exact-limit one after it is the
        // only one to arrive.
        client.Send(LocalHost(server), new byte[client.MaxDatagramSize + 1]);
        client.Send(LocalHost(server), new byte[client.MaxDatagramSize]);

        Assert.True(Receive(server, buffer, out _, out var length));
        Assert.Equal(client.MaxDatagramSize, length);
        // With nothing left queued, the oversized datagram never reached the server.
        Assert.False(server.TryReceive(buffer, out _, out _));
    }

    [Theory]
    [InlineData("127.0.0.1:26010", "127.0.0.1:26010")]
    [InlineData("127.0.0.1", "127.0.0.1:26001")]
    [InlineData("127.0.0.1:0", "127.0.0.1:26001")]
    [InlineData("localhost:4000", "127.0.0.1:4000")]
    [InlineData("[::1]:5000", "[00000000000000000000000000000001]:5000")]
    public void Parse_reads_host_and_port_and_falls_back_to_the_server_port(string text, string expected)
    {
        // A missing or zero port falls back to 26001, and localhost resolves to 127.0.0.1. IPv6
        // hosts print as 32 hex digits in brackets, and null output would fail every case.
        Assert.Equal(expected, UdpTransport.Parse(text)?.ToString());
    }
}
