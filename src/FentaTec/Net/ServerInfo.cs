namespace FentaTec.Net;

/// <summary>The server's admission answer.</summary>
/// <param name="IsAccepted">Whether the client is admitted.</param>
/// <param name="Reason">The refusal reason; empty when accepted.</param>
/// <param name="Payload">Data sent to the client with the answer.</param>
public readonly record struct NetAdmission(bool IsAccepted, string Reason, byte[] Payload)
{
    /// <summary>
    /// A null payload becomes an empty array, so Payload is never null from Accept.
    /// </summary>
    public static NetAdmission Accept(byte[]? payload = null) => new(true, string.Empty, payload ?? []);
    /// <summary>
    /// A rejection always carries an empty payload.
    /// </summary>
    public static NetAdmission Reject(string reason) => new(false, reason, []);
}

/// <summary>A parsed server information answer.</summary>
/// <param name="Address">The server that answered the query.</param>
/// <param name="Info">The opaque server information blob returned by the server.</param>
/// <param name="Ping">The round-trip time measured from the query.</param>
public readonly record struct NetServerInfo(NetAddress Address, byte[] Info, double Ping);
