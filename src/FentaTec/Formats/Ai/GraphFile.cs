using System.Buffers.Binary;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Ai;

/// <summary>
/// The AI line graph as stored in a track directory's <c>ai.igb</c>.
/// </summary>
/// <remarks>
/// <para>
/// Two layouts exist and both are read here. One is self-describing, its fields
/// named by hash, and starts with <see cref="Magic"/>. The other is positional: a
/// count, then the nodes, then the links, with no names at all.
/// </para>
/// <para>
/// A catalogued graph is a graph with gaps. A slot addressed by id may hold no node,
/// and here such a slot answers <see cref="NodeAt"/> with <see langword="null"/>.
/// </para>
/// </remarks>
public sealed class GraphFile
{
    public const uint Magic = 0xFFEEDDCC;

    // { name hash, value type } for the self-describing layout. The reader insists
    // that a field's declared type matches the one registered here before any of it
    // is believed.
    private static readonly (string Name, GraphValueType Type)[] FieldTable =
    [
        ("nMaxNodes", GraphValueType.Int32),
        ("nNodeID", GraphValueType.Int32),
        ("tNodePosition", GraphValueType.Real64x3),
        ("vNodeGamma", GraphValueType.Real32),
        ("vNodeRadius", GraphValueType.Real32),
        ("nNodeMaterial", GraphValueType.Int32),
        ("nNodeCriteria", GraphValueType.String8),
        ("nLinkID1", GraphValueType.Int32),
        ("nLinkID2", GraphValueType.Int32),
        ("eLinkType", GraphValueType.Int32),
        ("RouteTable", GraphValueType.Blob),
    ];

    /// <summary>
    /// Built once when the type is first used. A hash collision throws here, so it surfaces as a
    /// TypeInitializationException on first use of GraphFile rather than as a wrong field later.
    /// </summary>
    private static readonly Dictionary<uint, (string Name, GraphValueType Type)> FieldsByHash = BuildFieldTable();

    private static Dictionary<uint, (string, GraphValueType)> BuildFieldTable()
    {
        var table = new Dictionary<uint, (string, GraphValueType)>();
        foreach (var (Name, Type) in FieldTable)
        {
            uint hash = GraphFieldHash.Of(Name);
            if (!table.TryAdd(hash, (Name, Type)))
                throw new InvalidOperationException($"Graph field hash collision on '{Name}'.");
        }
        return table;
    }

    /// <summary>
    /// Indexed by node id. Holes stay null, and the length can exceed the number of nodes read.
    /// </summary>
    private readonly GraphNode?[] _slots;

    private GraphFile(
        bool positional, int maxNodes, GraphNode?[] slots, List<GraphNode> nodes, List<GraphLink> links,
        GraphRouteTable? routeTable, List<GraphPositionalNodeExtras> extras, List<uint> unknownFields,
        List<int> discardedNodeIds, int consumed, int length)
    {
        IsPositional = positional; MaxNodes = maxNodes; _slots = slots; Nodes = nodes; Links = links;
        RouteTable = routeTable;
        PositionalExtras = extras; UnknownFieldHashes = unknownFields; DiscardedNodeIds = discardedNodeIds;
        BytesConsumed = consumed; Length = length;
    }

    public bool IsPositional { get; }

    /// <summary>The engine's graph-size constant. Ids run from zero to one less.</summary>
    public int MaxNodes { get; }

    public IReadOnlyList<GraphNode> Nodes { get; }
    public IReadOnlyList<GraphLink> Links { get; }

    /// <summary>
    /// The file's own node-to-node routing table, when it carries one.
    /// </summary>
    /// <remarks>
    /// The named layout carries it in a field called <c>RouteTable</c>, and the positional
    /// layout after its links, as <c>8 × MaxNodes²</c> bytes in one
    /// <see cref="GraphValueType.Blob"/>. Where it is absent,
    /// <see cref="RouteFromLinks"/> is how one is made.
    /// </remarks>
    public GraphRouteTable? RouteTable { get; private set; }

    /// <summary>
    /// Computes a routing table from the links and stores it where one was absent,
    /// and leaves it alone where one was read.
    /// </summary>
    public void RouteFromLinks() => RouteTable ??= GraphRouteTable.FromLinks(MaxNodes, Nodes, Links);

    public IReadOnlyList<GraphPositionalNodeExtras> PositionalExtras { get; }

    /// <summary>
    /// The hash of every self-describing field that is not in the table, in file
    /// order, once for each time it occurs.
    /// </summary>
    public IReadOnlyList<uint> UnknownFieldHashes { get; }

    /// <summary>
    /// The ids at or above the read's id limit, whose nodes were dropped.
    /// </summary>
    public IReadOnlyList<int> DiscardedNodeIds { get; }

    /// <summary>
    /// Moves every node the callback places to the position it gives.
    /// </summary>
    public void PlaceNodes(Func<int, Vector3d?> placed)
    {
        ArgumentNullException.ThrowIfNull(placed);
        foreach (GraphNode node in Nodes)
            if (placed(node.Id) is { } position)
                node.Position = position;
    }

    /// <summary>
    /// Translates every node by the placeholder's own position.
    /// </summary>
    /// <remarks>
    /// Adds the position without rotating.
    /// </remarks>
    public void ApplyWorldOffset(Vector3d graphPosition)
    {
        foreach (GraphNode node in Nodes)
            node.Position = new Vector3d(
                X87.Add(graphPosition.X, node.Position.X),
                X87.Add(graphPosition.Y, node.Position.Y),
                X87.Add(graphPosition.Z, node.Position.Z));
    }

    /// <summary>
    /// Places every node for a graph held in a <em>child</em> frame: offsets it,
    /// rotates it by the parent's matrix and adds the parent's position.
    /// </summary>
    public void ApplyWorldOffset(Vector3d graphPosition, Vector3d parentPosition, ReadOnlySpan<float> parentMatrix)
    {
        // Only the first nine entries are used and copied, so a longer span is accepted.
        if (parentMatrix.Length < 9)
            throw new ArgumentException("A 3x3 needs nine entries.", nameof(parentMatrix));

        // The parent frame is recorded before any node moves. A second call overwrites it and
        // offsets nodes that were already placed, so the offsets compound.
        InParentFrame = true;
        ParentPosition = parentPosition;
        ParentMatrix = parentMatrix[..9].ToArray();

        foreach (GraphNode node in Nodes)
        {
            // The graph offset is added first and rotated with the node, so it is expressed in the
            // child frame, not the parent's.
            double x = X87.Add(graphPosition.X, node.Position.X);
            double y = X87.Add(graphPosition.Y, node.Position.Y);
            double z = X87.Add(graphPosition.Z, node.Position.Z);
            node.Position = new Vector3d(
                X87.Add(parentPosition.X, RowProduct(parentMatrix, 0, x, y, z)),
                X87.Add(parentPosition.Y, RowProduct(parentMatrix, 3, x, y, z)),
                X87.Add(parentPosition.Z, RowProduct(parentMatrix, 6, x, y, z)));
        }
    }

    public double CoverMidOffsetMetres { get; set; } = 1.0;

    /// <summary>The parent's matrix, which is what carries between this graph's frame and its parent's.</summary>
    public IReadOnlyList<float> ParentMatrix { get; private set; } = [];

    /// <summary>
    /// Whether the nodes have been carried into a parent frame.
    /// </summary>
    public bool InParentFrame { get; private set; }

    public Vector3d ParentPosition { get; private set; }

    /// <summary>
    /// Carries a world point back through the parent's position and matrix, the
    /// inverse of what <see cref="ApplyWorldOffset(Vector3d, Vector3d, ReadOnlySpan{float})"/> applied.
    /// </summary>
    /// <remarks>
    /// Until that call has placed anything the frames are one and this is the identity.
    /// </remarks>
    public Vector3d ToParentFrame(Vector3d world)
    {
        if (!InParentFrame)
            return world;

        // This multiplies by the transpose in plain double arithmetic, not x87. It undoes the
        // forward rotation only when the matrix is orthonormal.
        IReadOnlyList<float> m = ParentMatrix;
        Vector3d d = world - ParentPosition;
        return new(
            m[0] * d.X + m[3] * d.Y + m[6] * d.Z,
            m[1] * d.X + m[4] * d.Y + m[7] * d.Z,
            m[2] * d.X + m[5] * d.Y + m[8] * d.Z);
    }

    /// <summary>Carries a parent placeholder's displacement onto this graph.</summary>
    public void MoveParent(Vector3d displacement)
    {
        // Does nothing before the graph is in a parent frame, so a world-placed graph ignores
        // parent moves.
        if (!InParentFrame || displacement == Vector3d.Zero)
            return;

        // The stored parent position moves with the nodes, which keeps ToParentFrame consistent
        // with them.
        ParentPosition += displacement;

        foreach (GraphNode node in Nodes)
            node.Position += displacement;
    }

    /// <summary>
    /// One row of the matrix times a point, in x87 arithmetic.
    /// </summary>
    internal static double RowProduct(ReadOnlySpan<float> m, int row, double x, double y, double z)
        => X87.Add(X87.Add(X87.Multiply(m[row + 2], z), X87.Multiply(m[row + 1], y)), X87.Multiply(m[row], x));

    public int BytesConsumed { get; }
    public int Length { get; }

    /// <summary>
    /// False when trailing bytes went unread, or when the reader stopped past the declared length.
    /// </summary>
    public bool IsExact => BytesConsumed == Length;

    /// <summary>The node addressed by an id, or <see langword="null"/> where the catalogue has a hole.</summary>
    public GraphNode? NodeAt(int id) => id >= 0 && id < _slots.Length ? _slots[id] : null;

    /// <summary>Every link that names a node, in either position.</summary>
    public IReadOnlyList<GraphLink> LinksOf(int id)
    {
        var attached = new List<GraphLink>();
        foreach (GraphLink link in Links)
            if (link.NodeA == id || link.NodeB == id)
                attached.Add(link);
        return attached;
    }

    /// <summary>Reads one graph file of either layout.</summary>
    public static GraphFile Read(ReadOnlyMemory<byte> data, int idLimit = 1000)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(idLimit);

        var reader = new GraphStreamReader(data);
        // Files shorter than four bytes cannot carry the magic, so they go straight to the
        // positional reader.
        if (data.Length >= 4 && reader.ReadRawUInt32() == Magic)
            return ReadNamed(reader, data.Length, idLimit);

        // The four bytes read while testing for the magic are part of the positional count, so
        // reading restarts at the beginning.
        reader.Rewind();
        return ReadPositional(reader, data.Length);
    }

    private static GraphFile ReadNamed(GraphStreamReader reader, int length, int idLimit)
    {
        var builder = new Builder(false, idLimit);
        int pendingId = 0;
        Vector3d pendingPosition = default;
        float pendingGamma = 0, pendingRadius = 0;
        int pendingMaterial = 0;
        int linkA = -1, linkB = -1;

        while (!reader.IsAtEnd)
        {
            // A field this table cannot answer for is remembered and skipped rather than trusted.
            uint key = reader.ReadUInt32();
            // The hash and both values after it are passed over, so one unknown field cannot
            // desynchronise the fields that follow.
            if (!FieldsByHash.TryGetValue(key, out var field))
            {
                builder.UnknownFields.Add(key);
                reader.SkipValue();
                reader.SkipValue();
                continue;
            }

            // Only the declared type is read here. It is compared against the registered type
            // after the arm below has consumed the value, and a mismatch still aborts the whole
            // read.
            var type = (GraphValueType)reader.ReadByte();

            switch (field.Name)
            {
                case "nMaxNodes":
                    builder.SetMaxNodes(reader.ReadInt32());
                    break;
                case "nNodeID":
                    // Each new id clears the pending fields. A node that omits position, gamma,
                    // radius or material gets zero for it, never the previous node's value.
                    pendingId = reader.ReadInt32();
                    pendingPosition = default;
                    pendingGamma = pendingRadius = 0;
                    pendingMaterial = 0;
                    break;
                case "tNodePosition":
                    pendingPosition = reader.ReadVector3d();
                    break;
                case "vNodeGamma":
                    pendingGamma = reader.ReadSingle();
                    break;
                case "vNodeRadius":
                    pendingRadius = reader.ReadSingle();
                    break;
                case "nNodeMaterial":
                    pendingMaterial = reader.ReadInt32();
                    break;
                case "nNodeCriteria":
                    // The criteria field commits the node, so any node field that arrives after it
                    // belongs to nothing until the next criteria.
                    builder.AddNode(pendingId, pendingPosition, pendingGamma, pendingRadius, pendingMaterial, reader.ReadString());
                    break;
                case "nLinkID1":
                    linkA = reader.ReadInt32();
                    // The second end is reset so a link missing nLinkID2 is stored with -1 rather
                    // than the previous link's end.
                    linkB = -1;
                    break;
                case "nLinkID2":
                    linkB = reader.ReadInt32();
                    break;
                case "eLinkType":
                    // The type field commits the link, so ends arriving after it start a new one.
                    builder.Links.Add(new(linkA, linkB, reader.ReadInt32()));
                    break;
                case "RouteTable":
                    builder.ReadRouteTable(reader);
                    break;
                default:
                    // A name the table holds but this switch does not. A blank arm would walk
                    // straight past the fault and build a graph the file no longer means.
                    throw new GraphFormatException($"Field '{field.Name}' has no reader.");
            }

            if (type != field.Type)
                throw new GraphFormatException($"Field '{field.Name}' declares type {type} where the engine registers {field.Type}.");
        }

        return builder.Build(reader.Position, length);
    }

    private static GraphFile ReadPositional(GraphStreamReader reader, int length)
    {
        // The positional layout always uses an id limit of 1000, whatever the caller passed to
        // Read.
        var builder = new Builder(true, idLimit: 1000);

        int pointCount = reader.ReadInt32();
        builder.SetMaxNodes(reader.ReadInt32());
        int linkCount = reader.ReadInt32();

        // Once a node names a material, every one after it keeps the same one until
        // another does.
        int material = 0;
        for (int i = 0; i < pointCount; i++)
        {
            int id = reader.ReadInt32();
            Vector3d position = reader.ReadVector3d();
            float gamma = reader.ReadSingle();
            float radius = reader.ReadSingle();
            // The optional float after the radius is told apart by its type tag.
            float? nodeGamma = null;
            // Each optional value is present only when the next tag matches. Gamma has to be
            // tested before the material, because that is the order in which they are stored.
            if (reader.PeekTag() == GraphValueType.Real32)
                nodeGamma = reader.ReadSingle();
            if (reader.PeekTag() == GraphValueType.Int32)
            {
                int resource = reader.ReadInt32();
                // A resource of -1 keeps the carried material instead of replacing it.
                if (resource != -1)
                    material = resource;
            }

            builder.AddNode(id, position, gamma, radius, material, reader.ReadString());
            // The extras list records every node read, including those AddNode discarded for their
            // id, so it can be longer than Nodes.
            builder.Extras.Add(new(id, nodeGamma, ReadPairs(reader), ReadPairs(reader)));
        }

        for (int i = 0; i < linkCount; i++)
        {
            int a = reader.ReadInt32();
            int b = reader.ReadInt32();
            builder.Links.Add(new(a, b, reader.ReadInt32()));
        }

        // The route table is optional. Its presence is inferred only from bytes remaining after
        // the links.
        if (!reader.IsAtEnd)
            builder.ReadRouteTable(reader);

        return builder.Build(reader.Position, length);
    }

    private static (int, int)[] ReadPairs(GraphStreamReader reader)
    {
        int count = reader.ReadInt32();
        // A negative count is rejected before it can size an array. A large positive count is left
        // to the reader running out of data.
        if (count < 0)
            throw new GraphFormatException($"A graph node hook list cannot hold {count} pairs.");
        var pairs = new (int, int)[count];
        for (int i = 0; i < count; i++)
            pairs[i] = (reader.ReadInt32(), reader.ReadInt32());
        return pairs;
    }

    private sealed class Builder
    {
        private GraphNode?[] _slots = [];
        private readonly bool _positional;
        private readonly int _idLimit;
        private int _maxNodes;
        private GraphRouteTable? _routeTable;

        public Builder(bool positional, int idLimit = 1000)
        {
            _positional = positional;
            _idLimit = idLimit;
        }

        public List<GraphNode> Nodes { get; } = [];
        public List<GraphLink> Links { get; } = [];
        public List<GraphPositionalNodeExtras> Extras { get; } = [];
        public List<uint> UnknownFields { get; } = [];
        public List<int> Discarded { get; } = [];

        public void SetMaxNodes(int maxNodes)
        {
            if (maxNodes < 0)
                throw new GraphFormatException($"A graph cannot declare {maxNodes} slots.");
            _maxNodes = maxNodes;
            // Ids at or above the id limit are discarded, so no slot beyond it is ever filled.
            Array.Resize(ref _slots, Math.Max(_slots.Length, Math.Min(maxNodes, _idLimit)));
        }

        public void AddNode(
            int id, Vector3d position, float gamma, float radius, int materialId, string criteriaName)
        {
            // The limit is checked before the sign, so any id at or above the limit is recorded as
            // discarded rather than rejected.
            if (id >= _idLimit)
            {
                Discarded.Add(id);
                return;
            }

            if (id < 0)
                throw new GraphFormatException($"A graph node cannot have id {id}.");

            // An id past the declared size still gets a slot, so a node is never lost to an
            // nMaxNodes that came late or too small.
            if (id >= _slots.Length)
                Array.Resize(ref _slots, id + 1);

            // Duplicate ids throw instead of overwriting, so each slot and Nodes agree one to one.
            if (_slots[id] is not null)
                throw new GraphFormatException($"Graph node id {id} is used twice.");

            var node = new GraphNode(id, position, gamma, radius, materialId, criteriaName,
                GraphNode.ResolveCriteria(criteriaName));
            _slots[id] = node;
            Nodes.Add(node);
        }

        public void ReadRouteTable(GraphStreamReader reader)
        {
            // This rejects sizes whose byte count would overflow int. For example, 100 slots need
            // 8 × 100 × 100 = 80000 bytes.
            if ((long)_maxNodes * _maxNodes > int.MaxValue / 8)
                throw new GraphFormatException($"A route table for {_maxNodes} slots is larger than a graph file can hold.");
            // With zero or one slot no table is expected. The blob must then declare 0 bytes, and
            // RouteTable stays null.
            int expected = _maxNodes > 1 ? 8 * _maxNodes * _maxNodes : 0;
            var blob = reader.ReadBlob(out var tag, out int size, expected);
            if (size != expected)
                throw new GraphFormatException($"A route table blob declares {size} bytes where {_maxNodes} slots need {expected}.");
            _routeTable = expected == 0 ? null : new(blob, _maxNodes);
        }

        public GraphFile Build(int consumed, int length) => new(_positional, _maxNodes, _slots, Nodes, Links,
            _routeTable, Extras, UnknownFields, Discarded, consumed, length);
    }

    public override string ToString()
        => $"{(IsPositional ? "positional" : "named")} graph, {Nodes.Count} of {MaxNodes} slots, {Links.Count} links";
}
