/*
 * Routes datagrams between endpoints in one process through a shared port table. LoopbackNetwork
 * owns the table and hands out LoopbackTransport endpoints from Open. An endpoint's Send calls
 * back into the network's Deliver, which copies the datagram into the destination endpoint's
 * locked inbox, and TryReceive drains that inbox in arrival order. Disposing an endpoint removes
 * its port, after which datagrams sent to it are silently dropped and the port may be opened
 * again.
 */
using System.Threading;

namespace FentaTec.Net;

/// <summary>
/// Endpoints in one process, as a <see cref="INetTransport"/>. Delivery is synchronous and immediate, which makes a
/// networked session as deterministic as a local one.
/// </summary>
public sealed class LoopbackNetwork
{
    private readonly Dictionary<int, LoopbackTransport> _endpoints = new();
    private readonly Lock _gate = new();

    public LoopbackTransport Open(int port = 0)
    {
        lock (_gate)
        {
            // Port zero asks for the lowest free port from 50000 up; with 50000 and 50001 open it
            // yields 50002.
            if (port == 0)
            {
                port = 50_000;
                while (_endpoints.ContainsKey(port))
                {
                    port++;
                }
            }

            if (_endpoints.ContainsKey(port))
            {
                throw new InvalidOperationException($"Loopback port {port} is already open.");
            }

            var endpoint = new LoopbackTransport(this, port);
            _endpoints.Add(port, endpoint);
            return endpoint;
        }
    }

    internal void Deliver(int fromPort, int toPort, ReadOnlySpan<byte> datagram)
    {
        LoopbackTransport? endpoint;
        lock (_gate)
        {
            _endpoints.TryGetValue(toPort, out endpoint);
        }

        // The datagram is copied because the span belongs to the sender. It is enqueued after the
        // network lock is released, so the two locks are never held together. An unknown or closed
        // port drops it.
        endpoint?.Enqueue(NetAddress.Loopback(fromPort), datagram.ToArray());
    }

    internal void Close(int port)
    {
        lock (_gate)
        {
            _endpoints.Remove(port);
        }
    }
}

public sealed class LoopbackTransport : INetTransport
{
    private readonly LoopbackNetwork _network;
    private readonly Queue<(NetAddress Source, byte[] Datagram)> _inbox = new();
    private readonly Lock _gate = new();
    private bool _disposed;

    internal LoopbackTransport(LoopbackNetwork network, int port)
    {
        _network = network;
        LocalAddress = NetAddress.Loopback(port);
    }

    public NetAddress LocalAddress { get; }

    public int MaxDatagramSize => 1200;

    public void Send(NetAddress destination, ReadOnlySpan<byte> datagram)
    {
        // These cases return silently, as the transport contract's silence-on-failure rule
        // requires.
        if (_disposed || destination.Kind != NetAddressKind.Loopback || datagram.Length > MaxDatagramSize)
        {
            return;
        }

        _network.Deliver(LocalAddress.Port, destination.Port, datagram);
    }

    public bool TryReceive(Span<byte> buffer, out NetAddress source, out int length)
    {
        lock (_gate)
        {
            if (_inbox.TryDequeue(out var received))
            {
                // The buffer must be at least as long as the datagram, which is at most
                // MaxDatagramSize bytes.
                received.Datagram.CopyTo(buffer);
                source = received.Source;
                length = received.Datagram.Length;
                return true;
            }
        }

        source = default;
        length = 0;
        return false;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _network.Close(LocalAddress.Port);
    }

    internal void Enqueue(NetAddress source, byte[] datagram)
    {
        lock (_gate)
        {
            _inbox.Enqueue((source, datagram));
        }
    }
}
