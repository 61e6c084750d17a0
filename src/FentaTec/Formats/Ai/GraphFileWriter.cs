using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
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

    /// <summary>
    /// Writes a graph in the self-describing layout <see cref="GraphFile"/> and
    /// <see cref="GraphDocument"/> read: the magic, the slot count, every node, every link, then
    /// the route table the links give.
    /// </summary>
    /// <remarks>
    /// Each node is written as id, position, gamma, radius, material and criteria, the criteria
    /// last because it is the field that commits a node on reading; each link as its two ends and
    /// then its type, which commits it. The route table is built by
    /// <see cref="GraphRouteBuilder.Build"/> and is left out for fewer than two slots, where the
    /// reader expects none.
    /// </remarks>
    /// <param name="maxNodes">The slot count; node ids run from zero to one less.</param>
    /// <param name="nodes">The nodes, in the order they are written.</param>
    /// <param name="links">The links, in the order they are written.</param>
    /// <returns>The graph bytes.</returns>
    /// <exception cref="ArgumentException">A criteria name is longer than a length byte can count.</exception>
    public static byte[] Write(int maxNodes, IReadOnlyList<GraphWriteNode> nodes, IReadOnlyList<GraphLink> links)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxNodes);
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(links);

        using var stream = new MemoryStream();
        Span<byte> magic = stackalloc byte[sizeof(uint)];
        // The magic is the one raw word of the stream: it has no tag in front of it.
        BinaryPrimitives.WriteUInt32LittleEndian(magic, GraphFile.Magic);
        stream.Write(magic);

        Int32(stream, "nMaxNodes", maxNodes);
        foreach (GraphWriteNode node in nodes)
        {
            Int32(stream, "nNodeID", node.Id);
            Position(stream, "tNodePosition", node.Position);
            Real32(stream, "vNodeGamma", node.Gamma);
            Real32(stream, "vNodeRadius", node.Radius);
            Int32(stream, "nNodeMaterial", node.Material);
            String8(stream, "nNodeCriteria", node.Criteria);
        }

        foreach (GraphLink link in links)
        {
            Int32(stream, "nLinkID1", link.NodeA);
            Int32(stream, "nLinkID2", link.NodeB);
            Int32(stream, "eLinkType", link.LinkType);
        }

        if (maxNodes > 1)
        {
            byte[] table = GraphRouteBuilder.Build(
                maxNodes,
                nodes.Select(n => (n.Id, n.Position)).ToArray(),
                links.Select(l => (l.NodeA, l.NodeB)).ToArray());
            Blob(stream, "RouteTable", table);
        }

        return stream.ToArray();
    }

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

    private static void Position(Stream stream, string field, Vector3d value)
    {
        Head(stream, field, GraphValueType.Real64x3);
        Span<byte> bytes = stackalloc byte[3 * sizeof(double)];
        // Three doubles back to back, the order ReadVector3d takes them in.
        BinaryPrimitives.WriteDoubleLittleEndian(bytes, value.X);
        BinaryPrimitives.WriteDoubleLittleEndian(bytes[8..], value.Y);
        BinaryPrimitives.WriteDoubleLittleEndian(bytes[16..], value.Z);
        stream.WriteByte((byte)GraphValueType.Real64x3);
        stream.Write(bytes);
    }

    private static void String8(Stream stream, string field, string value)
    {
        // Latin-1 keeps one byte per char, the encoding the reader decodes with. The text is
        // stored with its terminating nul, which the reader trims.
        byte[] text = Encoding.Latin1.GetBytes(value + "\0");
        if (text.Length > byte.MaxValue)
            throw new ArgumentException($"'{value}' is too long for a one-byte length.", nameof(value));

        Head(stream, field, GraphValueType.String8);
        stream.WriteByte((byte)GraphValueType.String8);
        stream.WriteByte((byte)text.Length);
        stream.Write(text);
    }

    private static void Blob(Stream stream, string field, byte[] payload)
    {
        Head(stream, field, GraphValueType.Blob);
        // The blob tag, an element type byte the reader does not check, then the length as a
        // tagged Int32 and the bytes themselves.
        stream.WriteByte((byte)GraphValueType.Blob);
        stream.WriteByte((byte)GraphValueType.Int8);
        Tagged(stream, GraphValueType.Int32, payload.Length);
        stream.Write(payload);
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
