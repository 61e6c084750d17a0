namespace FentaTec.Net;

/// <summary>What a <see cref="NetEvent"/> is about.</summary>
public enum NetEventKind : byte
{
    /// <summary>The connection was accepted.</summary>
    Connected = 0,
    /// <summary>A connection ended, deliberately or not.</summary>
    Disconnected = 1,
    /// <summary>A message arrived.</summary>
    Message = 2,
    /// <summary>An attempt to connect was refused or got no answer.</summary>
    Rejected = 3,
}

/// <summary>Something that happened to a connection or an attempt at one; the <see cref="Kind"/> tells it apart.</summary>
/// <remarks>Payload accompanies connect and disconnect events, Message only packets.</remarks>
public readonly record struct NetEvent(
    NetEventKind Kind,
    int Peer,
    NetMessage Message,
    string Reason,
    byte[]? Payload);
