namespace FentaTec.Net;

/// <summary>The type of a datagram on the wire.</summary>
internal enum PacketKind : byte
{
    /// <summary>
    /// Numbering starts at 1, so a zero byte is never a valid kind.
    /// </summary>
    ConnectionRequest = 1,
    Challenge = 2,
    ChallengeResponse = 3,
    Accepted = 4,
    Rejected = 5,
    Payload = 6,
    Disconnect = 7,
    InfoRequest = 8,
    InfoResponse = 9
}
