/*
 * Computes a keyed 64-bit SipHash-2-4 digest of a byte span. Four state words are seeded from the
 * two key halves. Each whole little-endian 8-byte word is mixed in with two rounds, then a final
 * block that holds the length and the leftover bytes. Four finishing rounds then fold the state
 * into one value. The state lives only in locals passed by reference, so calls share nothing.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace FentaTec.Net;

/// <summary>SipHash-2-4, a keyed 64-bit hash.</summary>
public static class SipHash
{
    /// <summary>Hashes <paramref name="data"/> under the 128-bit key.</summary>
    public static ulong Compute(ulong key0, ulong key1, ReadOnlySpan<byte> data)
    {
        var v0 = 0x736f6d6570736575UL ^ key0;
        var v1 = 0x646f72616e646f6dUL ^ key1;
        var v2 = 0x6c7967656e657261UL ^ key0;
        var v3 = 0x7465646279746573UL ^ key1;

        var offset = 0;
        // Rounds the length down to a multiple of eight; 13 bytes gives 8 whole bytes and a 5-byte
        // tail.
        var whole = data.Length & ~7;
        while (offset < whole)
        {
            var word = BinaryPrimitives.ReadUInt64LittleEndian(data[offset..]);
            v3 ^= word;
            Round(ref v0, ref v1, ref v2, ref v3);
            Round(ref v0, ref v1, ref v2, ref v3);
            v0 ^= word;
            offset += 8;
        }

        // The length goes in the top byte of the final block, with whatever is left over below it.
        ulong last = (ulong)data.Length << 56;
        // Tail byte i lands at bit 8*i, little-endian like the whole words; only the length's low
        // byte survives the shift by 56, so a 300-byte input records 44.
        for (var i = 0; i < data.Length - whole; i++)
            last |= (ulong)data[whole + i] << (8 * i);

        v3 ^= last;
        Round(ref v0, ref v1, ref v2, ref v3);
        Round(ref v0, ref v1, ref v2, ref v3);
        v0 ^= last;

        // Marks finalization; the four rounds here are the 4 of 2-4, while each block above gets
        // two.
        v2 ^= 0xff;
        for (var i = 0; i < 4; i++) Round(ref v0, ref v1, ref v2, ref v3);

        return v0 ^ v1 ^ v2 ^ v3;
    }

    static void Round(ref ulong v0, ref ulong v1, ref ulong v2, ref ulong v3)
    {
        // The rotation amounts and their order are fixed by the algorithm; changing any breaks
        // agreement with other SipHash implementations.
        v0 += v1; v1 = BitOperations.RotateLeft(v1, 13); v1 ^= v0; v0 = BitOperations.RotateLeft(v0, 32);
        v2 += v3; v3 = BitOperations.RotateLeft(v3, 16); v3 ^= v2;
        v0 += v3; v3 = BitOperations.RotateLeft(v3, 21); v3 ^= v0;
        v2 += v1; v1 = BitOperations.RotateLeft(v1, 17); v1 ^= v2; v2 = BitOperations.RotateLeft(v2, 32);
    }
}
