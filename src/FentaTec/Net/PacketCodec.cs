using System.Buffers.Binary;
using System.Text;

namespace FentaTec.Net;

/// <summary>
/// Packet framing shared by client and server.
/// </summary>
/// <remarks>
/// <para>The connectionless packets have no shared secret — that is the point of the challenge — so
/// the framing checks them only by CRC-32, which catches transport corruption and nothing said by an
/// attacker.</para>
///
/// <para>CRC is computed with a seed of the protocol identifier rather than a key, because there is no
/// key to hide: what it buys is that a datagram from an unrelated protocol on the same port cannot be
/// mistaken for this one, and the seed costs nothing to read.</para>
/// </remarks>
internal static class PacketCodec
{
    public static void Seal(Span<byte> packet, PacketKind kind, ulong protocolId)
    {
        packet[0] = (byte)kind;
        // The kind is written before the checksum is computed, since the checksum covers byte 0.
        BinaryPrimitives.WriteUInt32LittleEndian(packet[1..], Checksum(packet, protocolId));
    }

    public static bool TryOpen(ReadOnlySpan<byte> packet, ulong protocolId, out PacketKind kind)
    {
        kind = default;
        if (packet.Length < 5)
            return false;
        if (BinaryPrimitives.ReadUInt32LittleEndian(packet[1..]) != Checksum(packet, protocolId))
            return false;
        kind = (PacketKind)packet[0];
        return true;
    }

    /// <summary>Writes a short string as length-prefixed UTF-8, truncated to what one datagram holds.</summary>
    public static int WriteString(Span<byte> destination, string value)
    {
        // The length prefix is one byte, so a string is cut to 255 bytes or to the space left,
        // whichever is less; a cut may split a multi-byte UTF-8 character.
        int available = Math.Min(byte.MaxValue, destination.Length - 1);
        var bytes = Encoding.UTF8.GetBytes(value);
        int length = Math.Min(bytes.Length, available);
        destination[0] = (byte)length;
        bytes.AsSpan(0, length).CopyTo(destination[1..]);
        return length + 1;
    }

    public static string ReadString(ReadOnlySpan<byte> source)
    {
        if (source.IsEmpty)
            return string.Empty;
        // A prefix longer than the bytes present is clamped to them rather than rejected.
        int length = Math.Min(source[0], source.Length - 1);
        return Encoding.UTF8.GetString(source.Slice(1, length));
    }

    private static uint Checksum(ReadOnlySpan<byte> packet, ulong protocolId)
    {
        Span<byte> seed = stackalloc byte[sizeof(ulong)];
        BinaryPrimitives.WriteUInt64LittleEndian(seed, protocolId);
        // The checksum skips bytes 1 to 4 where it is stored, covering the kind byte and the body
        // after the protocol id seed.
        uint crc = Crc32.Append(Crc32.Append(Crc32.Append(uint.MaxValue, seed), packet[..1]), packet[5..]);
        return ~crc;
    }
}
