namespace FentaTec.Net;

/// <summary>One message received on a channel.</summary>
public readonly record struct NetMessage(NetChannel Channel, byte[] Data);
