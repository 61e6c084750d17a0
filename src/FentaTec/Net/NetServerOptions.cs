namespace FentaTec.Net;

/// <summary>
/// Settings and application hooks for a server.
/// </summary>
public sealed class NetServerOptions
{
    /// <summary>The shared protocol identity.</summary>
    public ulong ProtocolId { get; set; }
    /// <summary>The protocol's version.</summary>
    public ushort ProtocolVersion { get; set; }
    /// <summary>Approves or refuses a connect request.</summary>
    public Func<NetConnectRequest, NetAdmission>? Admit { get; set; }
    /// <summary>Builds the opaque server information blob returned for an info request.</summary>
    public Func<NetAddress, byte[]>? Info { get; set; }
    /// <summary>Outgoing bandwidth limit in bytes per second.</summary>
    public int Rate { get; set; } = 256 * 1024;
    /// <summary>Maximum simultaneous client slots.</summary>
    public int MaxClients { get; set; } = 32;
    /// <summary>Seconds of silence before a client is timed out.</summary>
    public double Timeout { get; set; } = 10;
    /// <summary>Cap on datagrams drained per update.</summary>
    public int MaxPacketsPerUpdate { get; set; } = 4096;
    /// <summary>Per-source request rate.</summary>
    public double RequestsPerSecond { get; set; } = 8;
    /// <summary>Maximum burst of requests from one source.</summary>
    public double RequestBurst { get; set; } = 16;
    /// <summary>Per-source byte budget for traffic from unconnected sources.</summary>
    public int UnconnectedBytesPerSecond { get; set; } = 256 * 1024;
    /// <summary>Maximum simultaneous client slots from one source.</summary>
    public int MaxClientsPerAddress { get; set; } = 4;
    /// <summary>Per-client receive datagram budget.</summary>
    public double ClientPacketsPerSecond { get; set; } = 1000;
}
