namespace FentaTec.Net.Rooms;

/// <summary>A datagram channel between two peers.</summary>
public interface IRtcPeer : IDisposable
{
    /// <summary>
    /// State and Failure are read by polling; nothing here raises events.
    /// </summary>
    RtcPeerState State { get; }
    string? Failure { get; }
    void SetRemoteDescription(string kind, string sdp);
    void AddRemoteCandidate(string candidate, string? mid);

    /// <summary>`Value` is the session description when `Kind` is offer or answer, and the candidate line
    /// when it is candidate; `Mid` belongs to candidates only.</summary>
    bool TryTakeSignal(out RtcSignal signal);

    /// <summary>Takes a datagram for the link.</summary>
    void Send(ReadOnlySpan<byte> datagram);

    /// <summary>
    /// Returns false when no datagram is waiting; length is only meaningful on true.
    /// </summary>
    bool TryReceive(Span<byte> buffer, out int length);

    /// <summary>Whether the pair is talking through a relay rather than directly.</summary>
    bool Relayed => false;

    /// <summary>Datagrams taken for sending and not yet sent. Zero where a peer cannot say.</summary>
    int Backlog => 0;

    /// <summary>How the pair is talking, descriptively: the direct route or the relayed one.</summary>
    string Route => Relayed ? "relay" : "direct";

    /// <summary>Datagrams taken for sending that were thrown away because the outgoing queue was
    /// full; zero where a peer cannot say.</summary>
    long Dropped => 0;
}
