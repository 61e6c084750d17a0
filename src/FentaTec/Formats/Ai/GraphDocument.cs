using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Ai;

/// <summary>
/// PositionRecord is the index of the node's position field in the record list, or -1 when the node
/// has none.
/// </summary>
public readonly record struct GraphDocumentNode(int Id, Vector3d Position, int PositionRecord);

/// <summary>
/// A named .ai file as its ordered stream of fields, edited in place and written back out. The
/// fields a file has stay what they were; nodes, links and the route table are views read off
/// them, recomputed after every edit — no structure behind the fields can drift from the fields
/// themselves.
/// </summary>
public sealed class GraphDocument
{
    private const int ValueOffset = 8;
    /// <summary>
    /// Route table fields have their payload at this offset; the table is copied in there.
    /// </summary>
    private const int RoutePayloadOffset = 14;

    private static readonly uint NodeIdHash = GraphFieldHash.Of("nNodeID");
    private static readonly uint PositionHash = GraphFieldHash.Of("tNodePosition");
    private static readonly uint LinkFromHash = GraphFieldHash.Of("nLinkID1");
    private static readonly uint LinkToHash = GraphFieldHash.Of("nLinkID2");
    private static readonly uint LinkTypeHash = GraphFieldHash.Of("eLinkType");
    private static readonly uint RouteTableHash = GraphFieldHash.Of("RouteTable");
    private static readonly uint MaxNodesHash = GraphFieldHash.Of("nMaxNodes");

    private int _routeRecord = -1;
    private readonly List<(int First, int Second)> _linkRecords = new();
    private readonly List<byte[]> _records = new();
    private readonly List<uint> _hashes = new();

    private GraphDocument()
    {
    }

    public IReadOnlyList<GraphDocumentNode> Nodes { get; private set; } = Array.Empty<GraphDocumentNode>();

    public IReadOnlyList<(int A, int B)> Links { get; private set; } = Array.Empty<(int A, int B)>();

    public IReadOnlyList<int> LinkTypes { get; private set; } = Array.Empty<int>();

    public int MaxNodes { get; private set; }

    public bool HasRouteTable => _routeRecord >= 0;

    /// <summary>Every field as it sits in the file, by the stream's own record indexing.</summary>
    public int RecordCount => _records.Count;

    public static bool IsNamed(ReadOnlySpan<byte> data)
    {
        // The first four bytes are the named-file marker; anything shorter is never named.
        return data.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(data) == 0xFFEEDDCCu;
    }

    public static GraphDocument Read(ReadOnlyMemory<byte> data)
    {
        if (!IsNamed(data.Span))
        {
            throw new GraphFormatException("Only named graph files can be edited; this one is positional.");
        }

        var document = new GraphDocument();
        var reader = new GraphStreamReader(data);
        // This skips the four-byte marker, which Write adds back, so records hold only the fields
        // after it.
        reader.ReadRawUInt32();

        while (!reader.IsAtEnd)
        {
            int start = reader.Position;
            uint hash = reader.ReadUInt32();
            // The first value is skipped for every field; what follows is a blob for the route
            // table and one more value otherwise.
            reader.SkipValue();

            if (hash == RouteTableHash)
            {
                reader.ReadBlob(out _, out int length, 0);
                reader.ReadBlobPayload(length);
            }
            else
            {
                reader.SkipValue();
            }

            document._hashes.Add(hash);
            // Each field is copied out whole, so edits change these copies and never the input
            // buffer.
            document._records.Add(data.Slice(start, reader.Position - start).ToArray());
        }

        document.Index();
        return document;
    }

    public byte[] Write()
    {
        // The output is the marker plus every record in order, so an unedited document writes back
        // byte for byte.
        var output = new byte[4 + _records.Sum(record => record.Length)];
        BinaryPrimitives.WriteUInt32LittleEndian(output, 0xFFEEDDCCu);
        int offset = 4;
        foreach (byte[] record in _records)
        {
            record.CopyTo(output, offset);
            offset += record.Length;
        }

        return output;
    }

    /// <summary>Move a node; returns false when no node has that id or it has no position field.</summary>
    public bool SetNodePosition(int id, Vector3d position)
    {
        int index = -1;
        for (int i = 0; i < Nodes.Count; i++)
        {
            // Only nodes with a position field can move; the first match wins when ids repeat.
            if (Nodes[i].Id == id && Nodes[i].PositionRecord >= 0)
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            return false;
        }

        Span<byte> record = _records[Nodes[index].PositionRecord];
        // The write overwrites the three doubles in place, so the record length and every other
        // field stay as they were.
        BinaryPrimitives.WriteDoubleLittleEndian(record.Slice(ValueOffset), position.X);
        BinaryPrimitives.WriteDoubleLittleEndian(record.Slice(ValueOffset + 8), position.Y);
        BinaryPrimitives.WriteDoubleLittleEndian(record.Slice(ValueOffset + 16), position.Z);
        Index();
        return true;
    }

    public bool AreLinked(int a, int b)
    {
        return Links.Any(l => (l.A == a && l.B == b) || (l.A == b && l.B == a));
    }

    /// <summary>Link two nodes, with the given type or else the one the file's links use most.</summary>
    public bool AddLink(int from, int to, int? type = null)
    {
        if (from == to
            || AreLinked(from, to)
            || Nodes.All(n => n.Id != from)
            || Nodes.All(n => n.Id != to))
        {
            return false;
        }

        // Each new field is a copy of the first node id field with its hash and value rewritten,
        // placed after the last link's fields.
        int nodeRecord = _hashes.IndexOf(NodeIdHash);
        if (nodeRecord < 0)
        {
            return false;
        }

        int linkType = type ?? (LinkTypes.Count == 0
            ? 0
            : LinkTypes.GroupBy(t => t).OrderByDescending(g => g.Count()).First().Key);
        // New links go straight after the last link's type field, or at the end of the file when
        // there are none.
        int insertAt = (_linkRecords.Count > 0
            ? _linkRecords[^1].Second + 1
            : _records.Count);

        (uint Hash, int Value)[] fields =
        {
            (LinkFromHash, from),
            (LinkToHash, to),
            (LinkTypeHash, linkType),
        };

        for (int i = 0; i < fields.Length; i++)
        {
            var record = (byte[])_records[nodeRecord].Clone();
            // The hash lives at byte 1 and the value at byte 8 of the copied field; the rest of
            // the template is kept.
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(1), fields[i].Hash);
            BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(ValueOffset), fields[i].Value);
            _records.Insert(insertAt + i, record);
            _hashes.Insert(insertAt + i, fields[i].Hash);
        }

        Index();
        return true;
    }

    /// <summary>Remove the link between two nodes, returning its type (null when there was no such link).</summary>
    public int? RemoveLink(int a, int b)
    {
        for (int i = 0; i < Links.Count; i++)
        {
            if ((Links[i].A == a && Links[i].B == b) || (Links[i].A == b && Links[i].B == a))
            {
                int type = LinkTypes[i];
                (int firstRecord, int lastRecord) = _linkRecords[i];
                // A link's fields run from its first field through its type field, so the whole
                // run goes and later indices shift.
                _records.RemoveRange(firstRecord, lastRecord - firstRecord + 1);
                _hashes.RemoveRange(firstRecord, lastRecord - firstRecord + 1);
                // Re-indexing after the removal keeps link and record indices in step with the new
                // record list.
                Index();
                return type;
            }
        }

        return null;
    }

    /// <summary>Recompute the route table over the current nodes and links, in place.</summary>
    public bool RebuildRoutes()
    {
        if (_routeRecord < 0)
        {
            return false;
        }

        byte[] record = _records[_routeRecord];
        int maxNodes = MaxNodes;
        // Nodes without a position are left out of the route table.
        var nodes = Nodes.Where(n => n.PositionRecord >= 0).Select(n => (n.Id, n.Position)).ToList();
        byte[] table = GraphRouteBuilder.Build(maxNodes, nodes, Links);
        // The table is never resized: a table of a different size fails, leaving the record
        // unchanged.
        if (record.Length != RoutePayloadOffset + table.Length)
        {
            return false;
        }

        table.CopyTo(record, RoutePayloadOffset);
        return true;
    }

    private void Index()
    {
        var nodes = new List<GraphDocumentNode>();
        var links = new List<(int A, int B)>();
        var linkTypes = new List<int>();
        _linkRecords.Clear();
        // Every view is rebuilt from scratch on each call, so after any edit nothing stale
        // survives.
        _routeRecord = -1;

        int currentNode = -1;
        int linkFrom = -1, linkTo = -1, linkRecordStart = -1;
        for (int i = 0; i < _records.Count; i++)
        {
            uint hash = _hashes[i];
            if (hash == NodeIdHash)
            {
                currentNode = Int32Value(_records[i]);
                nodes.Add(new GraphDocumentNode(currentNode, default, -1));
            }
            else if (hash == PositionHash && nodes.Count > 0 && nodes[^1].Id == currentNode && _records[i].Length >= ValueOffset + 24)
            {
                ReadOnlySpan<byte> record = _records[i];
                var position = new Vector3d(
                    BinaryPrimitives.ReadDoubleLittleEndian(record.Slice(ValueOffset)),
                    BinaryPrimitives.ReadDoubleLittleEndian(record.Slice(ValueOffset + 8)),
                    BinaryPrimitives.ReadDoubleLittleEndian(record.Slice(ValueOffset + 16)));
                nodes[^1] = nodes[^1] with { Position = position, PositionRecord = i };
            }
            else if (hash == LinkFromHash)
            {
                linkFrom = Int32Value(_records[i]);
                linkTo = -1;
                linkRecordStart = i;
            }
            else if (hash == LinkToHash)
            {
                linkTo = Int32Value(_records[i]);
            }
            else if (hash == LinkTypeHash)
            {
                links.Add((linkFrom, linkTo));
                linkTypes.Add(Int32Value(_records[i]));
                // A type field with no preceding source field counts as a link of that one field.
                _linkRecords.Add((linkRecordStart >= 0 ? linkRecordStart : i, i));
                linkRecordStart = -1;
            }
            else if (hash == MaxNodesHash)
            {
                MaxNodes = Int32Value(_records[i]);
            }
            else if (hash == RouteTableHash)
            {
                _routeRecord = i;
            }
        }

        Nodes = nodes;
        Links = links;
        LinkTypes = linkTypes;
    }

    // The int at a field's value offset, or -1 where the field is too short to hold one.
    private static int Int32Value(byte[] record)
    {
        return record.Length >= ValueOffset + sizeof(int)
            ? BinaryPrimitives.ReadInt32LittleEndian(record.AsSpan(ValueOffset))
            : -1;
    }
}

public static class GraphDocumentEdits
{
    /// <summary>
    /// The step the node capacity is rounded up to when a new id needs more room.
    /// </summary>
    public const int SlotStep = 100;

    /// <summary>
    /// A new node at a position, given the next free id and linked to the listed existing nodes.
    /// The route table is left for the caller to rebuild.
    /// </summary>
    public static GraphDocument WithNode(
        this GraphDocument graph,
        Vector3d position,
        IReadOnlyList<int> linkTo,
        out int id)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(linkTo);

        var document = GraphFile.Read(graph.Write(), 1000);
        // The new id is one past the largest, so ids freed by earlier removals are not reused.
        id = document.Nodes.Count == 0 ? 1 : document.Nodes.Max(n => n.Id) + 1;
        // Capacity rounds up to the next step above the id: id 250 gives 300, and id 300 gives
        // 400.
        int maxNodes = Math.Max(document.MaxNodes, (id / SlotStep + 1) * SlotStep);

        var nodes = document.Nodes
            .Select(n => new GraphWriteNode(n.Id, n.Position, n.Gamma, n.Radius, n.MaterialId, n.CriteriaName))
            .ToList();
        nodes.Add(new GraphWriteNode(id, position, 0f, 0.5f, -1, ""));

        int added = id;
        var links = new List<GraphLink>();
        links.AddRange(document.Links);
        // Links to the node itself, to unknown ids or repeated ids are dropped.
        links.AddRange(linkTo.Where(n => n != added && document.Nodes.Any(f => f.Id == n)).Distinct()
            .Select(n => new GraphLink(n, added, 1)));

        return GraphDocument.Read(GraphFileWriter.Write(maxNodes, nodes, links));
    }

    /// <summary>
    /// Take a node out of a named graph file, links and all. The route table is left for the
    /// caller to rebuild, the same as WithNode.
    /// </summary>
    public static GraphDocument WithoutNode(this GraphDocument graph, int id)
    {
        ArgumentNullException.ThrowIfNull(graph);

        var document = GraphFile.Read(graph.Write(), 1000);
        if (document.Nodes.All(n => n.Id != id))
        {
            // An unknown id gives back the same document, not a copy.
            return graph;
        }

        var nodes = document.Nodes
            .Where(n => n.Id != id)
            .Select(n => new GraphWriteNode(n.Id, n.Position, n.Gamma, n.Radius, n.MaterialId, n.CriteriaName))
            .ToArray();
        // Removing a node drops every link touching it, in either direction.
        var links = document.Links.Where(l => l.NodeA != id && l.NodeB != id).ToArray();
        return GraphDocument.Read(GraphFileWriter.Write(document.MaxNodes, nodes, links));
    }
}
