using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace FentaTec.Net;

/// <summary>
/// An address a <see cref="INetTransport"/> can mean. The 128-bit field is wide enough for an IPv6 address; one that
/// holds an IPv4 address uses the IPv4-mapped <c>::ffff:0:0/96</c> form, which is how a dual-stack socket reports one.
/// </summary>
public readonly record struct NetAddress(NetAddressKind Kind, UInt128 Host, int Port)
{
    public static NetAddress Loopback(int port) => new(NetAddressKind.Loopback, UInt128.Zero, port);

    /// <summary>
    /// Only the id's 32 bits are kept, read back as unsigned by ToString.
    /// </summary>
    public static NetAddress Peer(int id) => new(NetAddressKind.Peer, (uint)id, 0);

    public static NetAddress IPv4(byte a, byte b, byte c, byte d, int port) =>
        new(NetAddressKind.Ip, 0x0000_FFFF_0000_0000UL | ((ulong)a << 24) | ((ulong)b << 16) | ((ulong)c << 8) | d, port);

    /// <summary>
    /// Reads an IP literal — dotted IPv4 or IPv6 — with the port beside it; no name is looked up.
    /// An IPv4 address comes out in the mapped form <see cref="IPv4"/> makes.
    /// </summary>
    public static bool TryParseIp(string? host, int port, out NetAddress address)
    {
        address = default;
        if (host is null || !IPAddress.TryParse(host, out IPAddress? ip))
            return false;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
            ip = ip.MapToIPv6();
        Span<byte> bytes = stackalloc byte[16];
        ip.TryWriteBytes(bytes, out _);
        address = new NetAddress(NetAddressKind.Ip, BinaryPrimitives.ReadUInt128BigEndian(bytes), port);
        return true;
    }

    /// <summary>
    /// Only the mapped prefix counts as IPv4. Everything else is treated as IPv6.
    /// </summary>
    public bool IsIPv4 => Kind == NetAddressKind.Ip && (Host >> 32) == 0xFFFF;

    /// <summary>Write the wrapped form: one kind byte, then sixteen bytes of host, then the port in two bytes.</summary>
    public void WriteTo(Span<byte> destination)
    {
        // The destination must hold at least 19 bytes. The host is written big-endian and the port
        // keeps only its low 16 bits.
        destination[0] = (byte)Kind;

        // Split once into halves, so the loop shifts plain 64-bit values.
        ulong high = (ulong)(Host >> 64), low = (ulong)Host;
        for (int index = 0; index < 8; index++)
        {
            destination[1 + index] = (byte)(high >> (56 - (8 * index)));
            destination[9 + index] = (byte)(low >> (56 - (8 * index)));
        }

        destination[17] = (byte)(Port >> 8);
        destination[18] = (byte)Port;
    }

    /// <summary>e.g. <c>203.0.113.7:16667</c>, or <c>[20010db8000000000000000000000001]:16667</c>.</summary>
    public override string ToString() => Kind switch
    {
        NetAddressKind.Loopback => string.Create(CultureInfo.InvariantCulture, $"loopback:{Port}"),
        NetAddressKind.Peer => string.Create(CultureInfo.InvariantCulture, $"peer:{(uint)Host}"),
        NetAddressKind.Stream => string.Create(CultureInfo.InvariantCulture, $"stream:{(ulong)Host}"),
        NetAddressKind.Ip when IsIPv4 => string.Create(CultureInfo.InvariantCulture, $"{(uint)Host >> 24}.{((uint)Host >> 16) & 255}.{((uint)Host >> 8) & 255}.{(uint)Host & 255}:{Port}"),

        // Two halves, each as sixteen hex digits.
        NetAddressKind.Ip => string.Create(CultureInfo.InvariantCulture, $"[{(ulong)(Host >> 64):x16}{(ulong)Host:x16}]:{Port}"),
        _ => "none",
    };
}
