using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace FentaTec.Net.Udp;

/// <summary>The real UDP <see cref="IBroadcastTransport"/> over a non-blocking socket.</summary>
public sealed class UdpTransport : IBroadcastTransport, System.IDisposable
{
    public const int DefaultServerPort = 26001;
    public const int DefaultClientPort = 26015;

    // SIO_UDP_CONNRESET: stop ICMP port-unreachable datagrams (left over from a peer
    // that has gone away) being reported as errors on the next receive.
    private const int SioUdpConnReset = unchecked((int)0x9800000C);

    private readonly Socket _socket;
    /// <summary>
    /// This buffer and the send cache are shared without locking, so one instance must not be used
    /// from several threads at once.
    /// </summary>
    private readonly SocketAddress _receiveAddress;
    private readonly bool _isIPv6;
    private readonly Dictionary<NetAddress, SocketAddress> _sendAddresses = new();

    private UdpTransport(Socket socket, bool isIPv6)
    {
        _socket = socket;
        _isIPv6 = isIPv6;
        _receiveAddress = new SocketAddress(isIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
        // LocalEndPoint is only known after Bind, which is why Configure binds before it
        // constructs the transport.
        LocalAddress = FromEndPoint((IPEndPoint)socket.LocalEndPoint!);
    }

    public NetAddress LocalAddress { get; }

    public int MaxDatagramSize => 1200;

    /// <summary>
    /// Binds a UDP transport on the given port. By default a dual-mode IPv6 socket,
    /// so both IPv4 and IPv6 peers are reachable; <paramref name="ipv4Only"/> restricts
    /// it to IPv4. Falls back to pure IPv4 where IPv6 is unavailable.
    /// </summary>
    /// <exception cref="SocketException">The port is already in use.</exception>
    public static UdpTransport Open(int port, bool ipv4Only = false)
    {
        if (!ipv4Only && Socket.OSSupportsIPv6)
        {
            try
            {
                Socket v6 = new(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp)
                {
                    DualMode = true,
                };
                return Configure(v6, new IPEndPoint(IPAddress.IPv6Any, port), isIPv6: true);
            }
            catch (SocketException) { /* fall through to IPv4 */ }
        }

        Socket v4 = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        return Configure(v4, new IPEndPoint(IPAddress.Any, port), isIPv6: false);
    }

    public static NetAddress FromEndPoint(IPEndPoint endPoint)
    {
        ArgumentNullException.ThrowIfNull(endPoint);
        IPAddress ip = endPoint.Address.AddressFamily == AddressFamily.InterNetwork
            ? endPoint.Address.MapToIPv6()
            : endPoint.Address;
        Span<byte> bytes = stackalloc byte[16];
        ip.TryWriteBytes(bytes, out _);
        return new NetAddress(NetAddressKind.Ip, BinaryPrimitives.ReadUInt128BigEndian(bytes), endPoint.Port);
    }

    public static IPEndPoint ToEndPoint(NetAddress address)
    {
        if (address.Kind != NetAddressKind.Ip)
        {
            throw new ArgumentException("Not an IP address.", nameof(address));
        }

        Span<byte> bytes = stackalloc byte[16];
        BinaryPrimitives.WriteUInt128BigEndian(bytes, address.Host);
        IPAddress ip = new(bytes);
        // Mapped addresses go back to plain IPv4 so an IPv4-only socket can use the endpoint.
        return new IPEndPoint(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip, address.Port);
    }

    /// <summary>
    /// Parses 'host', 'host:port', or a literal 'v6addr'/'[v6addr]:port'. Bare IPv6
    /// literals keep their colons; the port is the text after the last colon when
    /// there is exactly one. Returns null if the host does not resolve.
    /// </summary>
    public static NetAddress? Parse(string text, int defaultPort = DefaultServerPort)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (IPEndPoint.TryParse(text, out IPEndPoint? literal))
        {
            // A literal without a port parses with port 0, so an explicit ":0" also falls back to
            // the default port.
            return FromEndPoint(literal.Port == 0
                ? new IPEndPoint(literal.Address, defaultPort)
                : literal);
        }

        string host = text;
        int port = defaultPort;
        int colon = text.LastIndexOf(':');
        // This point is reached only for non-literals. Text like "host:abc" keeps its colon and is
        // looked up whole. A leading colon is never split off.
        if (colon > 0 && int.TryParse(text.AsSpan(colon + 1), out int parsedPort))
        {
            host = text[..colon];
            port = parsedPort;
        }

        try
        {
            IPAddress[] addresses = Dns.GetHostAddresses(host);
            // IPv4 results are preferred so the address also works from an IPv4-only socket.
            IPAddress? address = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? addresses.FirstOrDefault();
            return address is null ? null : FromEndPoint(new IPEndPoint(address, port));
        }
        catch (SocketException)
        {
            return null;
        }
    }

    public void Send(NetAddress destination, ReadOnlySpan<byte> datagram)
    {
        // Non-IP destinations and datagrams larger than MaxDatagramSize are dropped silently
        // rather than reported.
        if (destination.Kind != NetAddressKind.Ip || datagram.Length > MaxDatagramSize)
        {
            return;
        }
        if (!_isIPv6 && !destination.IsIPv4)
        {
            return;     // an IPv6 address cannot be reached from an IPv4 socket
        }

        // Reuse the serialized remote address: the rebroadcast filter multiplies sends
        // per second, and Serialize() allocates a fresh SocketAddress each time.
        if (!_sendAddresses.TryGetValue(destination, out SocketAddress? remote))
        {
            IPEndPoint endPoint = ToEndPoint(destination);
            // A dual-mode socket needs an IPv6-family sockaddr, so IPv4 destinations are sent to
            // their mapped form.
            if (_isIPv6 && endPoint.AddressFamily == AddressFamily.InterNetwork)
            {
                endPoint = new IPEndPoint(endPoint.Address.MapToIPv6(), endPoint.Port);
            }
            remote = endPoint.Serialize();
            // Once the cache exceeds 4096 entries it is emptied whole, not trimmed.
            if (_sendAddresses.Count > 4096)
            {
                _sendAddresses.Clear();     // bound the cache; it repopulates on demand
            }
            _sendAddresses[destination] = remote;
        }

        try
        {
            _socket.SendTo(datagram, SocketFlags.None, remote);
        }
        catch (SocketException)
        {
            // Dropping is the model: datagrams are unreliable and best-effort.
        }
    }

    public void Broadcast(int port, ReadOnlySpan<byte> datagram)
    {
        // The limited broadcast address reaches every host on the local network.
        NetAddress broadcast = NetAddress.IPv4(255, 255, 255, 255, port);
        Send(broadcast, datagram);
    }

    public bool TryReceive(Span<byte> buffer, out NetAddress source, out int length)
    {
        // This never blocks: it returns false once nothing is pending. A receive that fails drops
        // that datagram and moves on to the next one.
        while (_socket.Available > 0)
        {
            try
            {
                length = _socket.ReceiveFrom(buffer, SocketFlags.None, _receiveAddress);
            }
            catch (SocketException)
            {
                continue;       // e.g. an ICMP error carried over from a previous send
            }
            source = Decode(_receiveAddress);
            return true;
        }
        source = default;
        length = 0;
        return false;
    }

    public void Dispose() => _socket.Dispose();

    private static UdpTransport Configure(Socket socket, IPEndPoint bindTo, bool isIPv6)
    {
        try
        {
            socket.Blocking = false;
            socket.EnableBroadcast = true;
            socket.ReceiveBufferSize = 1 << 20;
            socket.SendBufferSize = 1 << 20;
            if (OperatingSystem.IsWindows())
            {
                // An input value of zero turns off the connection-reset reporting described at
                // SioUdpConnReset.
                socket.IOControl(SioUdpConnReset, new byte[4], null);
            }
            socket.Bind(bindTo);
            return new UdpTransport(socket, isIPv6);
        }
        catch
        {
            // The socket is disposed on any failure so its handle does not leak. A SocketException
            // then lets Open retry with IPv4.
            socket.Dispose();
            throw;
        }
    }

    private static NetAddress Decode(SocketAddress address)
    {
        ReadOnlySpan<byte> b = address.Buffer.Span;
        // A sockaddr buffer starts with a two-byte family, then the port. The IPv4 address follows
        // at bytes 4 to 7. In the IPv6 layout, bytes 4 to 7 hold the flow info and the address
        // sits at bytes 8 to 23.
        int port = (b[2] << 8) | b[3];      // sockaddr ports are network byte order
        if (address.Family == AddressFamily.InterNetworkV6)
        {
            return new NetAddress(NetAddressKind.Ip,
                BinaryPrimitives.ReadUInt128BigEndian(b.Slice(8, 16)), port);
        }
        return NetAddress.IPv4(b[4], b[5], b[6], b[7], port);
    }
}
