using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Ai;

/// <summary>
/// A graph node to hand to <see cref="GraphFileWriter"/>.
/// </summary>
public sealed record GraphWriteNode(
    int Id,
    Vector3d Position,
    float Gamma = 0,
    float Radius = 0.5f,
    int Material = -1,
    string Criteria = "");

/// <summary>Produces the self-describing graph layout.</summary>
public static class GraphFileWriter
{
    /// <summary>The link type written for a walkable link.</summary>
    public const int WalkLink = 1;

    private static void Head(Stream stream, string field, GraphValueType type)
    {
        // The field name goes out as its hash, tagged as UInt32. The cast keeps the bits unchanged
        // for hashes above int.MaxValue.
        Tagged(stream, GraphValueType.UInt32, unchecked((int)GraphFieldHash.Of(field)));
        // A zero byte sits between the hash and the type byte that the named reader reads back.
        stream.WriteByte(0);
        stream.WriteByte((byte)type);
    }

    private static void Int32(Stream stream, string field, int value)
    {
        Head(stream, field, GraphValueType.Int32);
        Tagged(stream, GraphValueType.Int32, value);
    }

    private static void Real32(Stream stream, string field, float value)
    {
        Head(stream, field, GraphValueType.Real32);
        Tagged(stream, GraphValueType.Real32, BitConverter.SingleToInt32Bits(value));
    }

    /// <summary>One scalar: its tag byte and its four value bytes.</summary>
    private static void Tagged(Stream stream, GraphValueType tag, int bits)
    {
        Span<byte> four = stackalloc byte[sizeof(int)];
        // Five bytes in total: the tag, then the value in little-endian order whatever the host
        // byte order.
        BinaryPrimitives.WriteInt32LittleEndian(four, bits);
        stream.WriteByte((byte)tag);
        stream.Write(four);
    }
}
