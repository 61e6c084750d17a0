/*
 * Builds short diagnostic text describing how a network transport reaches an address, for logs
 * under the NetDiag category.
 */
using FentaTec.Net;
using FentaTec.Net.Rooms;

namespace FentaTec.Host.Multiplayer;

public static class NetDiagnostics
{
    public const string LogCategory = "NetDiag";
    public const double IntervalSeconds = 2.0;

    /// <summary>How a transport routes an address, one fragment.</summary>
    public static string Route(INetTransport transport, NetAddress address)
    {
        // A room transport is found directly or as a part of a multi-transport; anything else, or
        // any non-peer address, is reported as plain UDP.
        var room = transport as RoomTransport ?? (transport as MultiTransport)?.Part<RoomTransport>();
        return room is { } r && address.Kind == NetAddressKind.Peer
            ? $"route {r.Route(address)} dropped {r.Dropped(address)}"
            : $"udp {address}";
    }
}
