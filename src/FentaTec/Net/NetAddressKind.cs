namespace FentaTec.Net;

/// <summary>What kind of endpoint an address names.</summary>
public enum NetAddressKind : byte
{
    /// <summary>
    /// Byte-sized and explicit because the kind is part of an encoded address.
    /// </summary>
    None = 0,
    Loopback = 1,
    Ip = 2,
    Stream = 3,
    Peer = 4
}
