namespace FentaTec.Net;

/// <summary>
/// CRC-32 with the reflected polynomial <c>0xEDB88320</c>.
/// </summary>
/// <remarks>
/// An integrity check, which is the only thing it is asked to be. It says whether the bytes on this end are the bytes
/// that were sent; it says nothing about who sent them, and it must never be reached for to establish identity.
/// </remarks>
public static class Crc32
{
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(initial =>
    {
        uint crc = (uint)initial;
        for (int bit = 0; bit < 8; bit++)
        {
            // Reflected form: shift right and xor in the polynomial whenever the low bit falls
            // out.
            crc = (crc & 1) != 0 ? 0xEDB8_8320 ^ (crc >> 1) : crc >> 1;
        }

        return crc;
    }).ToArray();

    /// <summary>Running value, for a packet assembled from a header and a payload without copying them together.</summary>
    public static uint Append(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (byte value in data)
        {
            crc = Table[(byte)(crc ^ value)] ^ (crc >> 8);
        }

        return crc;
    }

    /// <summary>
    /// Standard start value and final inversion. To chain, call Append with 0xFFFFFFFF and invert
    /// only at the end.
    /// </summary>
    public static uint Compute(ReadOnlySpan<byte> data) => ~Append(0xFFFF_FFFF, data);
}
