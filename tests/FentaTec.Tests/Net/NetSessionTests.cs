/*
 * Runs a NetServer and NetClients over a LoopbackNetwork in this process and checks the handshake,
 * shared session keys, reliable messages both ways, rejection by a full server and reuse of a
 * freed slot. Server opens port 26000 with a client limit. Client opens an unnumbered socket and
 * connects with its name's UTF-8 bytes as the payload. Pump steps all clients, then the server,
 * for several rounds at one fixed time before the tests read events. Drain empties a client's
 * queue.
 */
using System.Text;
using FentaTec.Net;

namespace FentaTec.Tests.Net;

/// <summary>A client and a server talking over the in-process loopback network.</summary>
public class NetSessionTests
{
    /// <summary>
    /// Server options and every client are given this same protocol id.
    /// </summary>
    private const ulong Protocol = 0x46656E7461546563;

    private static (NetServer Server, LoopbackNetwork Network) Server(int maxClients = 4)
    {
        var network = new LoopbackNetwork();
        var server = new NetServer(network.Open(26000), new NetServerOptions { ProtocolId = Protocol, MaxClients = maxClients });
        return (server, network);
    }

    private static NetClient Client(LoopbackNetwork network, string name, double now, bool seal = true)
    {
        var client = new NetClient(network.Open(), Protocol) { Seal = seal };
        client.Connect(NetAddress.Loopback(26000), Encoding.UTF8.GetBytes(name), now);
        return client;
    }

    /// <summary>
    /// Time stays at now for every round, so nothing can time out while packets cross. Server
    /// events are gathered each round, and client events stay queued for Drain.
    /// </summary>
    private static List<NetEvent> Pump(NetServer server, double now, params NetClient[] clients)
    {
        var events = new List<NetEvent>();
        // Each round lets clients send, then lets the server read and answer. Four rounds give the
        // handshake room for several exchanges.
        for (int round = 0; round < 4; round++)
        {
            foreach (var client in clients) { client.Update(now); client.Flush(now); }
            server.Update(now);
            server.Flush(now);
            while (server.TryReceive(out NetEvent e)) events.Add(e);
        }
        // The server's last Flush is only read here, so the client sees the final answer before
        // the test drains it.
        foreach (var client in clients) client.Update(now);
        return events;
    }

    private static List<NetEvent> Drain(NetClient client)
    {
        var events = new List<NetEvent>();
        while (client.TryReceive(out NetEvent e)) events.Add(e);
        return events;
    }

    [Fact]
    public void SealedClientConnectsAndMessagesArriveBothWays()
    {
        var (server, network) = Server();
        using var _ = server;
        using var client = Client(network, "ana", 0);

        // Exactly one server event is expected. Peer 0 is the first slot, and the payload is the
        // name passed to Connect.
        NetEvent joined = Assert.Single(Pump(server, 0, client));
        Assert.Equal((NetEventKind.Connected, 0, "ana"), (joined.Kind, joined.Peer, Encoding.UTF8.GetString(joined.Payload!)));
        Assert.Equal(NetClientState.Connected, client.State);
        // The client raises its own Connected event besides the server's.
        Assert.Equal(NetEventKind.Connected, Assert.Single(Drain(client)).Kind);

        // Both ends derived the same session keys: both are sealed and share one channel binding.
        NetConnection serverSide = server.GetConnection(0)!;
        Assert.True(serverSide.IsSealed && client.Connection!.IsSealed);
        Assert.NotEmpty(serverSide.ChannelBinding);
        Assert.Equal(serverSide.ChannelBinding, client.Connection.ChannelBinding);

        client.Send(NetChannel.Reliable, "hello"u8);
        server.Send(0, NetChannel.Reliable, "welcome"u8);
        // Pumping at 0.1 carries both queued sends. The server reports hello, and welcome waits in
        // the client's queue after the last Update.
        NetEvent heard = Assert.Single(Pump(server, 0.1, client));
        Assert.Equal((NetEventKind.Message, 0, NetChannel.Reliable), (heard.Kind, heard.Peer, heard.Message.Channel));
        Assert.Equal("hello", Encoding.UTF8.GetString(heard.Message.Data));
        NetEvent answer = Assert.Single(Drain(client));
        Assert.Equal("welcome", Encoding.UTF8.GetString(answer.Message.Data));
    }

    [Fact]
    public void FullServerRejectsAndFreedSlotIsTakenAgain()
    {
        // With one slot, a second client must be refused. Sealing is off for both clients.
        var (server, network) = Server(maxClients: 1);
        using var _ = server;
        using var first = Client(network, "ana", 0, seal: false);
        Pump(server, 0, first);
        using var second = Client(network, "ben", 0, seal: false);
        Pump(server, 0, second);

        NetEvent refused = Assert.Single(Drain(second));
        Assert.Equal((NetEventKind.Rejected, "server is full"), (refused.Kind, refused.Reason));
        Assert.Equal(NetClientState.Disconnected, second.State);

        // The second argument is the time of the disconnect. Pumping at that same time delivers
        // the goodbye with its reason.
        first.Disconnect("bye", 1);
        NetEvent left = Assert.Single(Pump(server, 1, first));
        Assert.Equal((NetEventKind.Disconnected, 0, "bye"), (left.Kind, left.Peer, left.Reason));

        // The rejected client object is reused. It joins as peer 0 again, the slot the first
        // client freed.
        second.Connect(NetAddress.Loopback(26000), "ben"u8, 1);
        NetEvent joined = Assert.Single(Pump(server, 1, second));
        Assert.Equal((NetEventKind.Connected, 0, "ben"), (joined.Kind, joined.Peer, Encoding.UTF8.GetString(joined.Payload!)));
    }
}
