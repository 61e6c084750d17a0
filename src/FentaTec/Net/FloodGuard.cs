namespace FentaTec.Net;

/// <summary>
/// Limits how fast each sender may have datagrams handled, with a token bucket per sender and a bounded table of
/// senders.
/// </summary>
public sealed class FloodGuard
{
    private const double ForgetSeconds = 10;

    /// <summary>IP senders are keyed by host alone; other kinds by host and port.</summary>
    private readonly Dictionary<(NetAddressKind Kind, UInt128 Host, int Port), (TokenBucket Bucket, double LastHeard)> _senders = [];

    public FloodGuard(double perSecond, double burst, int maxTracked = 8192)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(perSecond);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(burst);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxTracked);
        PerSecond = perSecond;
        Burst = burst;
        MaxTracked = maxTracked;
    }

    public double PerSecond { get; }
    public double Burst { get; }
    public int MaxTracked { get; }

    /// <summary>Datagrams refused because their sender had already been given its share, or the table was full.</summary>
    public long Refused { get; private set; }

    public bool TrySpend(NetAddress sender, double now, double cost = 1)
    {
        // An IP sender cannot get a fresh bucket for each source port.
        var key = KeyOf(sender);

        if (!_senders.TryGetValue(key, out var entry))
        {
            // New senders are refused only while the table is full and nobody has been silent long
            // enough to drop.
            if (_senders.Count >= MaxTracked && !MakeRoom(now))
            {
                Refused++;
                return false;
            }

            entry = (new TokenBucket(PerSecond, Burst), now);
        }

        bool spent = entry.Bucket.TrySpend(now, cost);
        // Written back because the tuple is a copy. Refreshing LastHeard even on refusal keeps a
        // flooding sender from being forgotten.
        _senders[key] = (entry.Bucket, now);
        if (!spent)
        {
            Refused++;
        }

        return spent;
    }

    /// <summary>
    /// Account work that a sender caused but that was not answered with a datagram of its own. Only senders already
    /// tracked are charged, in whole units, until their bucket runs dry.
    /// </summary>
    public void Charge(NetAddress sender, double now, double cost)
    {
        var key = KeyOf(sender);
        if (_senders.TryGetValue(key, out var entry))
        {
            // Fractions below one are never charged, and charging stops at the first failed spend.
            for (; cost >= 1 && entry.Bucket.TrySpend(now, 1); cost--)
            {
            }
        }
    }

    private static (NetAddressKind Kind, UInt128 Host, int Port) KeyOf(NetAddress sender) =>
        sender.Kind == NetAddressKind.Ip
            ? (sender.Kind, sender.Host, 0)
            : (sender.Kind, sender.Host, sender.Port);

    /// <summary>Drop the senders not heard from for <see cref="ForgetSeconds"/>; false when none could be dropped.</summary>
    private bool MakeRoom(double now)
    {
        int before = _senders.Count;
        // The keys are collected before removing, since a dictionary cannot be changed while it is
        // being enumerated.
        foreach (var key in _senders.Where(s => now - s.Value.LastHeard > ForgetSeconds).Select(s => s.Key).ToArray())
        {
            _senders.Remove(key);
        }

        return _senders.Count < before;
    }
}
