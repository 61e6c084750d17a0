namespace FentaTec.Net;

/// <summary>
/// Counters and smoothed measurements for one connection. Plain data, readable from any thread once
/// the owner has finished updating.
/// </summary>
public sealed class NetStatistics
{
    // Small enough for the estimate to follow a changing route, large enough that one delayed ack
    // does not read as a jitter spike.
    private const double Smoothing = 0.1;

    /// <summary>Smoothed round-trip time, in seconds.</summary>
    public double RoundTripTime { get; private set; }

    /// <summary>Smoothed variation of the round-trip time, in seconds.</summary>
    public double RoundTripJitter { get; private set; }

    /// <summary>Smoothed fraction of datagrams this endpoint declared lost, 0–1.</summary>
    public double PacketLoss { get; private set; }

    /// <summary>Bytes sent during the last complete second.</summary>
    public double BytesSentPerSecond { get; private set; }

    /// <summary>Bytes received during the last complete second.</summary>
    public double BytesReceivedPerSecond { get; private set; }

    /// <summary>Datagrams sent.</summary>
    public long PacketsSent { get; private set; }

    /// <summary>Datagrams received and accepted.</summary>
    public long PacketsReceived { get; private set; }

    /// <summary>Bytes sent, including all headers.</summary>
    public long BytesSent { get; private set; }

    /// <summary>Bytes received, including all headers.</summary>
    public long BytesReceived { get; private set; }

    /// <summary>Reliable messages retransmitted because their acknowledgement did not arrive in time.</summary>
    public long ReliableResends { get; private set; }

    /// <summary>
    /// A zero average is treated as no sample yet, so the first sample seeds it with jitter at half
    /// the round trip.
    /// </summary>
    internal void AddRoundTripSample(double seconds)
    {
        if (RoundTripTime == 0)
        {
            RoundTripTime = seconds;
            RoundTripJitter = seconds / 2;
            return;
        }

        // Jitter is updated against the previous average before that average moves, so a sample is
        // measured against what was expected.
        RoundTripJitter += Smoothing * (Math.Abs(seconds - RoundTripTime) - RoundTripJitter);
        RoundTripTime += Smoothing * (seconds - RoundTripTime);
    }

    internal void AddLossSample(bool lost)
    {
        // Exponential average: with Smoothing 0.1 one lost packet after a clean run lifts the
        // figure from 0 to 0.1.
        PacketLoss += Smoothing * ((lost ? 1.0 : 0.0) - PacketLoss);
    }

    internal void CountSent(int bytes, double now)
    {
        PacketsSent++;
        BytesSent += bytes;
        _windowBytesSent += bytes;
        RollWindow(now);
    }

    internal void CountReceived(int bytes, double now)
    {
        PacketsReceived++;
        BytesReceived += bytes;
        _windowBytesReceived += bytes;
        RollWindow(now);
    }


    /// <summary>Messages counted as choked.</summary>
    public long Choked { get; private set; }

    /// <summary>Received datagrams authentication refused.</summary>
    public long Unopened { get; private set; }

    internal void CountResend()
    {
        ReliableResends++;
    }

    internal void CountChoked(int messages)
    {
        Choked += Math.Max(0, messages);
    }

    internal void CountUnopened()
    {
        Unopened++;
    }

    private void RollWindow(double now)
    {
        if (double.IsNaN(_rateWindowStart))
            _rateWindowStart = now;

        double elapsed = now - _rateWindowStart;
        // Rates are divided by the real elapsed time, so a window closed at 1.5 seconds with 3000
        // bytes reports 2000 per second; between packets the figures stay at their last values.
        if (elapsed >= 1)
        {
            BytesSentPerSecond = _windowBytesSent / elapsed;
            BytesReceivedPerSecond = _windowBytesReceived / elapsed;
            _windowBytesSent = 0;
            _windowBytesReceived = 0;
            _rateWindowStart = now;
        }
    }

    private double _rateWindowStart = double.NaN;
    private long _windowBytesSent;
    private long _windowBytesReceived;
}
