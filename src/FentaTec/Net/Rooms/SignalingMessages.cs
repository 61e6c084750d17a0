namespace FentaTec.Net.Rooms;

/// <summary>One ICE server: a STUN or TURN URL, with credentials when it is a TURN relay.</summary>
public sealed record IceServer(IReadOnlyList<string> Urls, string? Username = null, string? Credential = null);

/// <summary>One message in a peer connection's exchange.
///
/// Offers and answers carry a session description and candidates carry an address.</summary>
public readonly record struct RtcSignal(string Kind, string Value, string? Mid = null);
