namespace FentaTec.Net;

/// <summary>
/// Incoming connection request surfaced by the server; the caller accepts or rejects it.
/// </summary>
public readonly record struct NetConnectRequest(NetAddress Address, byte[] Payload, int Slot);
