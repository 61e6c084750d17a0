namespace FentaTec.Net;

/// <summary>The conditions a link is given: how long it is held, how it varies, what it takes and
/// what it gives away, and how much of it there is.</summary>
public sealed class SimulatedLinkSettings
{
    /// <summary>Seconds every datagram is held back for.</summary>
    public double Latency { get; set; }

    /// <summary>Up to this many extra seconds are added at random to each datagram.</summary>
    public double Jitter { get; set; }

    /// <summary>The chance, from 0 to 1, that a datagram never arrives. Independent draws, so
    /// losses are uncorrelated.</summary>
    public double Loss { get; set; }

    /// <summary>The chance, from 0 to 1, that a datagram that survived is delivered twice.</summary>
    public double Duplicate { get; set; }

    /// <summary>How many bytes a second the link will take. Past it datagrams queue and wait their
    /// turn rather than leaving at once, so a link with a backlog is slower and not only holding
    /// on to datagrams.</summary>
    public double Bandwidth { get; set; }

    /// <summary>True when the link does nothing, which lets the wrapper step aside entirely.</summary>
    public bool IsPerfect => Latency <= 0 && Jitter <= 0 && Loss <= 0 && Duplicate <= 0 && Bandwidth <= 0;
}

/// <summary>A <see cref="INetTransport"/> that holds datagrams on their way to and from a wrapped
/// transport, against a clock the test advances by hand.
///
/// Conditions are applied on both sides, to what is sent and to what is received, and a fixed seed
/// keeps the outcome deterministic.</summary>
public sealed class SimulatedLinkTransport : INetTransport
{
    readonly record struct Pending(NetAddress Address, byte[] Datagram);

    /// <summary>A wire has a speed, so datagrams queue behind one another: each holds the wire to
    /// itself for length divided by bandwidth, and the one after cannot leave until it is done.
    /// <see cref="Waiting"/> keeps them with their sizes until they have left, since only they
    /// say how much of the wire a pile holds; a wire is one way and one destination.</summary>
    sealed class Wire
    {
        public double FreeAt { get; set; } = double.NegativeInfinity;
        public Queue<(double Leaves, int Size)> Waiting { get; } = new();
    }

    readonly INetTransport _inner;
    readonly Func<double> _clock;
    readonly Random _random;
    readonly byte[] _scratch;
    readonly PriorityQueue<Pending, (double Arrives, long Order)> _outgoing = new();
    readonly PriorityQueue<Pending, (double Arrives, long Order)> _incoming = new();
    readonly Dictionary<NetAddress, Wire> _wires = new();
    readonly Dictionary<NetAddress, Wire> _receiveWires = new();
    long _order;

    public SimulatedLinkTransport(INetTransport inner, Func<double> clock, int seed = 1)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _random = new Random(seed);
        _scratch = new byte[inner.MaxDatagramSize];
    }

    /// <summary>The link out of this machine, applied to everything sent.</summary>
    public SimulatedLinkSettings Send { get; } = new();

    /// <summary>The link into this machine, applied to everything received.</summary>
    public SimulatedLinkSettings Receive { get; } = new();

    public NetAddress LocalAddress => _inner.LocalAddress;
    public int MaxDatagramSize => _inner.MaxDatagramSize;
    public bool IsEncrypted => _inner.IsEncrypted;

    /// <summary>The bytes still queued on the simulated wire to this destination, and whatever the
    /// wrapped transport still holds.</summary>
    public int Backlog(NetAddress destination)
    {
        var held = 0;
        if (_wires.TryGetValue(destination, out var wire))
        {
            var now = _clock();
            // Entries whose leave time has passed are no longer on the wire, so they are dropped
            // before summing.
            while (wire.Waiting.TryPeek(out var next) && next.Leaves <= now)
                wire.Waiting.Dequeue();
            held = wire.Waiting.Sum(w => w.Size);
        }
        return held + _inner.Backlog(destination);
    }

    /// <inheritdoc />
    void INetTransport.Send(NetAddress destination, ReadOnlySpan<byte> datagram)
    {
        // Due datagrams go out before this one is scheduled, so earlier sends leave first.
        FlushOutgoing();
        // The wrapper is bypassed only when nothing is still queued, so a perfect link set mid-run
        // cannot overtake datagrams still held back.
        if (Send.IsPerfect && _outgoing.Count == 0)
        {
            _inner.Send(destination, datagram);
            return;
        }
        var now = _clock();
        if (Send.Bandwidth > 0)
        {
            // The wire is busy until the datagram before this one has left, and this one then
            // takes its own time on it.
            if (!_wires.TryGetValue(destination, out var wire)) _wires[destination] = wire = new Wire();
            // Each datagram occupies the wire for Length / Bandwidth seconds after the later of
            // now and when the previous one finished; 1000 bytes at 10000 B/s adds 0.1 s.
            wire.FreeAt = Math.Max(wire.FreeAt, now) + datagram.Length / Send.Bandwidth;
            now = wire.FreeAt;
            wire.Waiting.Enqueue((now, datagram.Length));
        }
        Schedule(_outgoing, Send, destination, datagram, now);
        FlushOutgoing();
    }

    /// <inheritdoc />
    public bool TryReceive(Span<byte> buffer, out NetAddress source, out int length)
    {
        FlushOutgoing();
        while (_inner.TryReceive(_scratch, out var from, out var size))
        {
            var leaves = _clock();
            if (Receive.Bandwidth > 0)
            {
                if (!_receiveWires.TryGetValue(from, out var wire)) _receiveWires[from] = wire = new Wire();
                wire.FreeAt = Math.Max(wire.FreeAt, leaves) + size / Receive.Bandwidth;
                leaves = wire.FreeAt;
            }
            Schedule(_incoming, Receive, from, _scratch.AsSpan(0, size), leaves);
        }
        if (_incoming.TryPeek(out var pending, out var arrives) && arrives.Arrives <= _clock())
        {
            _incoming.Dequeue();
            // CopyTo throws if buffer is shorter than the datagram; the caller must size it for
            // MaxDatagramSize.
            pending.Datagram.CopyTo(buffer);
            source = pending.Address;
            length = pending.Datagram.Length;
            return true;
        }
        source = default;
        length = 0;
        return false;
    }

    public void Dispose() => _inner.Dispose();

    /// <summary>Runs a datagram through a line's conditions and leaves it queued on the way there.
    /// A lost one never arrives and a duplicate arrives twice, each copy drawing its own
    /// jitter.</summary>
    void Schedule(PriorityQueue<Pending, (double Arrives, long Order)> queue, SimulatedLinkSettings line,
        NetAddress address, ReadOnlySpan<byte> datagram, double leaves)
    {
        // Loss is drawn once per datagram, before duplication, so a lost datagram is never
        // duplicated.
        if (line.Loss > 0 && _random.NextDouble() < line.Loss) return;
        var copies = line.Duplicate > 0 && _random.NextDouble() < line.Duplicate ? 2 : 1;
        for (var copy = 0; copy < copies; copy++)
        {
            var arrives = leaves + line.Latency + line.Jitter * _random.NextDouble();
            // ToArray copies because the span may be the shared scratch buffer, which the next
            // receive overwrites.
            queue.Enqueue(new Pending(address, datagram.ToArray()), (arrives, _order++));
        }
    }

    void FlushOutgoing()
    {
        var now = _clock();
        while (_outgoing.TryPeek(out var next, out var arrives) && arrives.Arrives <= now)
        {
            _outgoing.Dequeue();
            // Queued sends reach the wrapped transport only when Send or TryReceive runs, so the
            // test must keep calling one as the clock advances.
            _inner.Send(next.Address, next.Datagram);
        }
    }
}
