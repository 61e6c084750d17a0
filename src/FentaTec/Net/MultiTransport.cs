namespace FentaTec.Net;

/// <summary>
/// Several transports behaving as one, for instance an IPv4 and an IPv6 listener side by side.
/// </summary>
/// <remarks>
/// Sends go to the part a destination was heard on, or else one whose address kind matches; receives poll each in
/// turn, starting one further along so that none is always first.
/// </remarks>
public sealed class MultiTransport : INetTransport
{
    private readonly INetTransport[] _parts;
    private int _next;

    public MultiTransport(params INetTransport[] parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        if (parts.Length == 0)
        {
            throw new ArgumentException("A transport needs at least one part.", nameof(parts));
        }

        _parts = parts.ToArray();
        // The smallest limit among the parts, so any datagram fits whichever part sends it.
        MaxDatagramSize = _parts.Min(p => p.MaxDatagramSize);
    }

    public IReadOnlyList<INetTransport> Parts => _parts;

    public NetAddress LocalAddress => _parts[0].LocalAddress;

    public int MaxDatagramSize { get; }

    public T? Part<T>() where T : class, INetTransport => _parts.OfType<T>().FirstOrDefault();

    public void Send(NetAddress destination, ReadOnlySpan<byte> datagram) => For(destination).Send(destination, datagram);

    public bool TryReceive(Span<byte> buffer, out NetAddress source, out int length)
    {
        for (int step = 0; step < _parts.Length; step++)
        {
            var part = _parts[(_next + step) % _parts.Length];
            if (part.TryReceive(buffer, out source, out length))
            {
                // The whole map is cleared rather than evicting one entry. Senders are then routed
                // by address kind until heard from again.
                if (_heardOn.Count > MaxRemembered)
                {
                    _heardOn.Clear();
                }

                _heardOn[source] = part;
                // The next poll starts after the part that just answered, so a busy part cannot
                // starve the rest.
                _next = (_next + step + 1) % _parts.Length;
                return true;
            }
        }

        source = default;
        length = 0;
        return false;
    }

    public int Backlog(NetAddress destination) => For(destination).Backlog(destination);

    public void Dispose()
    {
        foreach (var part in _parts)
        {
            part.Dispose();
        }
    }

    private const int MaxRemembered = 4096;
    private readonly Dictionary<NetAddress, INetTransport> _heardOn = [];

    private INetTransport For(NetAddress destination)
    {
        // The part a sender was last heard on answers it; failing that, a part of the same address kind; failing that,
        // one on the same side of peer and non-peer; failing that, the first.
        if (_heardOn.TryGetValue(destination, out var heard))
        {
            return heard;
        }

        foreach (var part in _parts)
        {
            if (part.LocalAddress.Kind == destination.Kind)
            {
                return part;
            }
        }

        // Any non-peer destination, even IP against loopback, falls back to a non-peer part.
        bool peer = destination.Kind == NetAddressKind.Peer;
        foreach (var part in _parts)
        {
            if ((part.LocalAddress.Kind == NetAddressKind.Peer) == peer)
            {
                return part;
            }
        }

        return _parts[0];
    }
}
