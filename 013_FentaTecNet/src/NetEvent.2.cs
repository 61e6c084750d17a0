namespace FentaTec.Net;

public enum NetEventKind { Connected, Disconnected, Packet }

/// <summary>
/// Payload accompanies connect and disconnect events, Message only packets.
/// </summary>
public readonly record struct NetEvent(NetEventKind Kind, int Peer, NetMessage Message, string Reason, byte[] Payload);
