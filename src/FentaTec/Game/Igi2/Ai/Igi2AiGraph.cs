using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Formats.Ilff;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Ai;

/// <summary>One node of the I.G.I. 2 navigation graph.</summary>
///
/// <remarks>
///   <see cref="Criteria"/> is the hash of the node's criteria text, the
///   value the closest-node queries filter on.
/// </remarks>
public sealed class Igi2AiGraphNode
{
    private readonly IAttachParent? _parent;
    private readonly List<Igi2AiGraphLink> _links = new();

    /// <summary>
    ///   The AI occupying the node; -1 when none.
    /// </summary>
    public int OccupiedById { get; set; } = -1;

    /// <summary>The most links a node holds.</summary>
    ///
    /// <remarks>
    ///   Links past this count are not attached to the node.
    /// </remarks>
    public const int MaxLinks = 64;

    internal Igi2AiGraphNode(int id, Vector3d position, float gamma, float radius,
        int material, float light, int terrain, string criteriaText, int criteria,
        IAttachParent? parent = null)
    {
        Id = id;
        LocalPosition = position;
        _parent = parent;
        Gamma = gamma;
        Radius = radius;
        // The radius is added to itself in single precision, so the diameter rounds exactly as the
        // graph stream's arithmetic does.
        Diameter = (float)((float)radius + radius);
        Material = material;
        LightValue = light;
        Terrain = terrain;
        CriteriaText = criteriaText;
        Criteria = criteria;
    }

    /// <summary>Graph-node id from the graph stream.</summary>
    public int Id { get; }

    /// <summary>
    ///   Node position before the attachment's transform is applied.
    /// </summary>
    public Vector3d LocalPosition { get; }

    /// <summary>World position in engine space.</summary>
    public Vector3d Position
    {
        get
        {
            if (_parent is null) return LocalPosition;

            Vector3d local = LocalPosition;
            IReadOnlyList<float> rotation = _parent.AttachOrientation;
            Vector3d origin = _parent.AttachPosition;
            // Each row of the 3×3 attach orientation is multiplied by the local position, summed
            // from Z back to X. Single-precision x87 steps keep the rounding of each step.
            double x = ((X87Single)rotation[2] * (X87Single)local.Z
                + (X87Single)rotation[1] * (X87Single)local.Y
                + (X87Single)rotation[0] * (X87Single)local.X).Value;
            double y = ((X87Single)rotation[5] * (X87Single)local.Z
                + (X87Single)rotation[4] * (X87Single)local.Y
                + (X87Single)rotation[3] * (X87Single)local.X).Value;
            double z = ((X87Single)rotation[8] * (X87Single)local.Z
                + (X87Single)rotation[7] * (X87Single)local.Y
                + (X87Single)rotation[6] * (X87Single)local.X).Value;
            // The attachment origin is added after rotating, so the node turns about the
            // attachment's own origin.
            return new Vector3d(
                ((X87Single)origin.X + (X87Single)x).Value,
                ((X87Single)origin.Y + (X87Single)y).Value,
                ((X87Single)origin.Z + (X87Single)z).Value);
        }
    }

    /// <summary>Graph-node gamma value.</summary>
    public float Gamma { get; }

    /// <summary>Graph-node radius.</summary>
    public float Radius { get; }

    /// <summary>Radius times two.</summary>
    public float Diameter { get; }

    /// <summary>Material id parsed from the graph stream.</summary>
    public int Material { get; }

    /// <summary>Node light value.</summary>
    public float LightValue { get; }

    /// <summary>Terrain id parsed from the graph stream.</summary>
    public int Terrain { get; }

    /// <summary>
    ///   The node's criteria text as the graph stores it.
    /// </summary>
    public string CriteriaText { get; }

    /// <summary>
    ///   The hash of <see cref="CriteriaText"/>.
    /// </summary>
    public int Criteria { get; }

    /// <summary>Every link the node takes part in, in the order each was made.</summary>
    public IReadOnlyList<Igi2AiGraphLink> Links => _links;

    internal void Attach(Igi2AiGraphLink link)
    {
        // Links past MaxLinks are dropped silently. They are still kept in the graph's own link
        // list.
        if (_links.Count < MaxLinks)
        {
            _links.Add(link);
        }
    }

    /// <summary>
    ///   Weight added to this node; never below zero when set through
    ///   <see cref="Igi2AiGraph.AddWeight"/>.
    /// </summary>
    public float Weight { get; set; }

    /// <summary>
    ///   A sector a caller has assigned to the node.
    /// </summary>
    public object? Sector { get; set; }
}

/// <summary>
///   One link between two graph nodes — a pair of node ids, the link type
///   and the distance between the two nodes.
/// </summary>
public sealed record Igi2AiGraphLink(int NodeA, int NodeB, int Type, float Length)
{
    /// <summary>The other end of the link.</summary>
    public int Other(int id) => id == NodeA ? NodeB : NodeA;
}

/// <summary>
///   I.G.I. 2's navigation graph.
/// </summary>
///
/// <remarks>
///   The stream opens with a 32-bit identifier and then holds field values
///   keyed by the hash of the field's name, each behind a tag byte.
/// </remarks>
public sealed partial class Igi2AiGraph
{
    /// <summary>Node ids at or past this value are ignored.</summary>
    public const int IdLimit = 2000;

    private readonly Dictionary<int, Igi2AiGraphNode> _nodes = new();
    private readonly List<Igi2AiGraphLink> _links = new();
    private IWorldCollider? _ground;

    private Igi2AiGraph(int maxNodes)
    {
        MaxNodes = maxNodes;
    }

    /// <summary>
    ///   The graph's own id.
    /// </summary>
    public int Id { get; set; } = -1;

    /// <summary>
    ///   The attachment the nodes are placed on; null when none.
    /// </summary>
    public IAttachParent? Parent { get; private init; }

    /// <summary>
    ///   One past the highest node id the graph addresses.
    /// </summary>
    public int MaxNodes { get; private set; }

    /// <summary>
    ///   Every node, keyed by the id the graph records.
    /// </summary>
    public IReadOnlyDictionary<int, Igi2AiGraphNode> Nodes => _nodes;

    /// <summary>Every link between two of the nodes.</summary>
    public IReadOnlyList<Igi2AiGraphLink> Links => _links;

    /// <summary>
    ///   One node, or nothing when the graph has no node under that id.
    /// </summary>
    public Igi2AiGraphNode? Node(int id) => _nodes.GetValueOrDefault(id);

    /// <summary>
    ///   Reads a graph stream.
    /// </summary>
    ///
    /// <remarks>
    ///   <paramref name="criteria"/> hashes a node's criteria text.
    /// </remarks>
    public static Igi2AiGraph Read(ReadOnlyMemory<byte> data, Igi2AiGraphPlacement placement,
        Func<string, int> criteria)
    {
        ArgumentNullException.ThrowIfNull(placement);
        ArgumentNullException.ThrowIfNull(criteria);

        GraphStreamReader reader = new(data);
        // The first four bytes must hold the graph identifier. Shorter data fails here instead of
        // inside the reader.
        if (data.Length < 4 || reader.ReadRawUInt32() != 0xFFEEDDCCu)
        {
            throw new GraphFormatException(
                "An I.G.I. 2 graph is the named stream.");
        }

        Igi2AiGraph graph = new(placement.MaxNodes){ Parent = placement.Parent };
        List<uint> skipped = new();

        // Nodes and links are formed in the order their fields come.
        int pendingNodeId = 0;
        Vector3d pendingPosition = default;
        float pendingGamma = 0f, pendingRadius = 0f;
        int pendingMaterial = -1, pendingTerrain = 0;
        float pendingLight = 0f;
        int pendingNodeA = -1, pendingNodeB = -1;

        while (!reader.IsAtEnd)
        {
            uint key = reader.ReadUInt32();
            // An unknown field still carries a tag and a value, so both are skipped to stay
            // aligned with the stream.
            if (!Fields.TryGetValue(key, out string? field))
            {
                skipped.Add(key);
                reader.SkipValue();
                reader.SkipValue();
                continue;
            }

            // This reads the tag byte ahead of a known field's value; its contents are not used.
            reader.ReadByte();
            switch (field)
            {
                case "nMaxNodes":
                    graph.MaxNodes = reader.ReadInt32();
                    // A new node count discards any nodes read before it, so nodes read earlier
                    // are lost.
                    graph._nodes.Clear();
                    break;
                case "nNodeID":
                    // Each new node id resets every pending field, so one node's values never
                    // carry into the next.
                    pendingNodeId = reader.ReadInt32();
                    pendingPosition = default;
                    pendingGamma = pendingRadius = 0f;
                    pendingMaterial = -1;
                    pendingTerrain = 0;
                    pendingLight = 0f;
                    break;
                case "tNodePosition":
                    pendingPosition = placement.Place(reader.ReadVector3d());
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
                case "nNodeOnTerrain":
                    int terrain = reader.ReadInt32();
                    // A terrain of -1 is stored as 0.
                    pendingTerrain = terrain == -1 ? 0 : terrain;
                    break;
                case "vNodeLightValue":
                {
                    float light = reader.ReadSingle();
                    // Light values at or below zero are clamped to zero.
                    pendingLight = light <= 0f ? 0f : light;
                    break;
                }
                case "nNodeCriteria":
                {
                    // The criteria string completes the pending node.
                    string text = reader.ReadString();
                    // A node only comes into being when its criteria field arrives. Fields that
                    // come after it belong to no node until the next id.
                    graph.Add(pendingNodeId, pendingPosition, pendingGamma,
                        pendingRadius, pendingMaterial, pendingLight, pendingTerrain,
                        text, criteria);
                    break;
                }
                case "nLinkID1":
                    pendingNodeA = reader.ReadInt32();
                    // A link end left at -1 makes Link throw unless a node -1 exists, and Add
                    // never stores negative ids.
                    pendingNodeB = -1;
                    break;
                case "nLinkID2":
                    pendingNodeB = reader.ReadInt32();
                    break;
                case "eLinkType":
                    // Links are built as soon as their type arrives, so both end nodes must come
                    // earlier in the stream.
                    graph.Link(pendingNodeA, pendingNodeB, reader.ReadInt32());
                    break;
            }
        }

        graph.SkippedFields = skipped;
        return graph;
    }

    /// <summary>
    ///   Builds the graph from a graph file that has already been read,
    ///   moving each node into the parent's frame when a parent is given.
    /// </summary>
    public static Igi2AiGraph From(GraphFile placed, Func<string, int> criteria,
        IAttachParent? parent = null)
    {
        ArgumentNullException.ThrowIfNull(placed);
        ArgumentNullException.ThrowIfNull(criteria);

        Igi2AiGraph graph = new(placed.MaxNodes){ Parent = parent };
        foreach (GraphNode node in placed.Nodes)
        {
            // Nodes are moved into the parent's frame here and also carry Parent, so Position
            // applies the attachment transform on top of that.
            Vector3d position = parent is null
                ? node.Position
                : placed.ToParentFrame(node.Position);
            graph.Add(node.Id, position, node.Gamma, node.Radius, node.MaterialId,
                0f, 0, node.CriteriaName, criteria);
        }
        foreach (GraphLink link in placed.Links)
        {
            graph.Link(link.NodeA, link.NodeB, link.LinkType);
        }
        return graph;
    }

    private void Add(int id, Vector3d position, float gamma, float radius,
        int material, float light, int terrain, string text, Func<string, int> criteria)
    {
        // The unsigned cast drops negative ids along with ids at or past IdLimit, without an
        // error.
        if ((uint)id >= IdLimit) return;
        // MaxNodes grows to cover every stored id, so id loops up to MaxNodes reach each node.
        if (id >= MaxNodes) MaxNodes = id + 1;
        // A repeated id throws rather than replacing the earlier node, whose links might already
        // refer to it.
        if (_nodes.ContainsKey(id))
        {
            throw new GraphFormatException(string.Create(
                CultureInfo.InvariantCulture,
                $"Graph node {id} is made twice (GRAPHNODE ID ALREADY USED)."));
        }

        _nodes[id] = new Igi2AiGraphNode(
            id, position, gamma, radius, material, light, terrain, text,
            criteria(text), Parent);
    }

    private void Link(int a, int b, int type)
    {
        if (Node(a) is not { } nodeA || Node(b) is not { } nodeB)
        {
            throw new GraphFormatException(string.Create(
                CultureInfo.InvariantCulture,
                $"Graph link {a}-{b} names a node the graph lacks."));
        }

        // Length uses world positions, so attached nodes are measured after their transform is
        // applied.
        float dx = ((X87Single)nodeA.Position.X - (X87Single)nodeB.Position.X).F;
        float dy = ((X87Single)nodeA.Position.Y - (X87Single)nodeB.Position.Y).F;
        X87Single dz = (X87Single)nodeA.Position.Z - (X87Single)nodeB.Position.Z;
        float length = X87Single.Sqrt((X87Single)dx * (X87Single)dx
                                      + (X87Single)dy * (X87Single)dy
                                      + dz * dz).F;

        Igi2AiGraphLink link = new(a, b, type, length);
        _links.Add(link);
        // A link whose two ends are the same node attaches to that node twice.
        nodeA.Attach(link);
        nodeB.Attach(link);
    }

    /// <summary>
    ///   The ground the graph's queries test against, made on first use.
    /// </summary>
    public IWorldCollider Ground => _ground
        ??= new Igi2AiGraphGround(this);

    /// <summary>
    ///   The graph's own cover list, looked up by node id through
    ///   <see cref="CoverOf"/>.
    /// </summary>
    public IReadOnlyList<Igi2AiCoverItem> Cover => _cover;

    /// <summary>
    ///   One node, or nothing for an id the graph does not hold.
    /// </summary>
    public Igi2AiGraphNode? NodeAt(int id)
    {
        if (id < 0 || id >= MaxNodes) return null;
        return Node(id);
    }

    /// <summary>
    ///   Whether a position is within a node's bounds.
    /// </summary>
    /// <remarks>
    ///   A position level with the node's origin in plan never matches.
    ///   The plan test runs against 4096 times the node radius plus
    ///   <paramref name="deviance"/> either way; with
    ///   <paramref name="checkHeight"/> set, the height may differ from the
    ///   node's by at most 4096.
    /// </remarks>
    public static bool IsPositionOnNode(
        Vector3d position,
        Igi2AiGraphNode node,
        double deviance,
        bool checkHeight)
    {
        ArgumentNullException.ThrowIfNull(node);
        Vector3d nodePosition = node.Position;
        X87Single dx = (X87Single)position.X - (X87Single)nodePosition.X;
        X87Single dy = (X87Single)position.Y - (X87Single)nodePosition.Y;
        X87Single dz = (X87Single)position.Z - (X87Single)nodePosition.Z;
        if (checkHeight && X87Single.Abs(dz).Value > 4096d) return false;
        // A position level with the node in plan is rejected outright, before the bounds test.
        if (dx.Value == 0d && dy.Value == 0d) return false;

        // The zero terms leave plane equal to dx and perpendicular equal to dy. They are kept so
        // the rounding follows the same x87 sequence of operations.
        X87Single plane = (X87Single)0d * dy + (X87Single)1d * dx + (X87Single)0d * (X87Single)0d;
        X87Single perpendicular = (X87Single)1d * dy + (X87Single)0d * dx + (X87Single)0d * (X87Single)0d;
        X87Single extent = (X87Single)node.Radius + (X87Single)deviance;
        double negativeHalf = ((X87Single)(-4096d) * extent).Value;
        double halfHeight = (extent * (X87Single)4096d).Value;
        // The bounds are a square of half-width 4096·(radius + deviance) around the node in plan.
        // With radius 1 and deviance 0, dx and dy must each lie within ±4096.
        return !(plane.Value < negativeHalf) && plane.Value <= halfHeight
            && perpendicular.Value >= negativeHalf && perpendicular.Value <= halfHeight;
    }

    /// <summary>
    ///   The closest node to a position and whether the position lies
    ///   inside it.
    /// </summary>
    /// <remarks>
    ///   View nodes are never picked, vehicle nodes only when
    ///   <paramref name="allowVehicleNodes"/> is set. Of equally close
    ///   nodes the lowest id wins.
    /// </remarks>
    public Igi2AiClosestNode ClosestNode(
        Vector3d position,
        bool allowVehicleNodes,
        out Igi2AiGraphNode? node)
    {
        node = null;
        // The start value is never compared, because the first candidate is taken while node is
        // still null.
        double best = 0d;
        for (int id = 0; id < MaxNodes; id++)
        {
            if (Node(id) is not { } candidate) continue;
            if ((candidate.Criteria & ViewCriteria) != 0) continue;
            if (!allowVehicleNodes && (candidate.Criteria & VehicleCriteria) != 0)
                continue;
            Vector3d deltaVector = candidate.Position;
            X87Single dz = (X87Single)deltaVector.Z - (X87Single)position.Z;
            X87Single dy = (X87Single)deltaVector.Y - (X87Single)position.Y;
            X87Single dx = (X87Single)deltaVector.X - (X87Single)position.X;
            double distance = (dz * dz + dy * dy + dx * dx).Value;
            // The strict less-than keeps the first of equally close nodes, and ids are walked
            // upward, so the lowest id wins a tie.
            if (node is null || distance < best)
            {
                best = distance;
                node = candidate;
            }
        }

        if (node is null) return Igi2AiClosestNode.NoNode;
        // The node counts as inside when radius·4096 exceeds the squared distance divided by 4096
        // (0.000244140625 is 1/4096). For example, radius 1 and a squared distance of 16,000,000
        // give 4096 against 3906.25, so the position is inside.
        return !(((X87Single)node.Radius * (X87Single)4096d).Value
                <= ((X87Single)best * (X87Single)0.000244140625).Value)
                ? Igi2AiClosestNode.InsideNode
                : Igi2AiClosestNode.OutsideNode;
    }

    /// <summary>
    ///   The node <see cref="ClosestNode"/> picks, without its verdict.
    /// </summary>
    public Igi2AiGraphNode? Nearest(Vector3d position, bool allowVehicleNodes)
    {
        _ = ClosestNode(position, allowVehicleNodes, out Igi2AiGraphNode? node);
        return node;
    }

    /// <summary>
    ///   Walks from <paramref name="start"/> toward
    ///   <paramref name="position"/>: each step takes the linked node
    ///   nearest to the position, for as long as that node is nearer than
    ///   the last one reached and for at most <paramref name="maxSteps"/>
    ///   steps. Returns the last node reached, or
    ///   <paramref name="start"/> when no step is taken.
    /// </summary>
    /// <remarks>
    ///   A walk never steps from a non-vehicle node onto a vehicle node.
    /// </remarks>
    public Igi2AiGraphNode? ClosestNodeFromStartingNode(
        Igi2AiGraphNode start,
        Vector3d position,
        int maxSteps)
    {
        ArgumentNullException.ThrowIfNull(start);
        Igi2AiGraphNode? closest = null;
        float distance = 0f;
        Igi2AiGraphNode current = start;
        // A maxSteps of zero returns start at once. A negative value never reaches zero, so only a
        // stop condition ends the walk.
        for (; maxSteps != 0; maxSteps--)
        {
            Igi2AiGraphNode? nearest = null;
            float nearestDistance = 0f;
            foreach (Igi2AiGraphLink link in current.Links)
            {
                if (NodeAt(link.Other(current.Id)) is not { } other) continue;
                // Only leaving a non-vehicle node is barred. Moves from a vehicle node to any node
                // are allowed.
                if ((current.Criteria & VehicleCriteria) == 0
                    && (other.Criteria & VehicleCriteria) != 0)
                    continue;
                Vector3d otherPosition = other.Position;
                float dx = ((X87Single)otherPosition.X - (X87Single)position.X).F;
                float dy = ((X87Single)otherPosition.Y - (X87Single)position.Y).F;
                X87Single dz = (X87Single)otherPosition.Z - (X87Single)position.Z;
                X87Single otherDistance = X87Single.Sqrt(
                    (X87Single)dx * (X87Single)dx + (X87Single)dy * (X87Single)dy
                    + dz * dz);
                if (nearest is null || otherDistance.Value < nearestDistance)
                {
                    nearestDistance = otherDistance.F;
                    nearest = other;
                }
            }

            // The walk stops when a step no longer gets strictly nearer. This ends back-and-forth
            // between two nodes that are equally near.
            if (nearest is null || (closest is not null && nearestDistance >= distance))
            {
                break;
            }

            distance = nearestDistance;
            closest = nearest;
            current = nearest;
        }

        return closest ?? start;
    }

    /// <summary>
    ///   Adds a weight to a node; the result never drops below zero. Ids
    ///   the graph does not hold are ignored.
    /// </summary>
    public void AddWeight(int id, float weight)
    {
        if (NodeAt(id) is { } node)
        {
            X87Single total = (X87Single)weight + (X87Single)node.Weight;
            // Totals at or below zero are stored as 0, so a weight never goes negative.
            node.Weight = total.Value <= 0d ? 0f : total.F;
        }
    }

    /// <summary>Criteria bit of a vehicle node.</summary>
    public const int VehicleCriteria = 0x0001;

    /// <summary>Criteria bit of a door node.</summary>
    public const int DoorCriteria = 0x0002;

    /// <summary>Criteria bit of a view node; closest-node queries skip these.</summary>
    public const int ViewCriteria = 0x0004;

    /// <summary>Criteria bit of a stair node.</summary>
    public const int StairCriteria = 0x0008;

    /// <summary>
    ///   How far a cover ray reaches from its node.
    /// </summary>
    public const double CoverReach = 8192d;

    /// <summary>
    ///   The trace groups the cover rays test against.
    /// </summary>
    public const uint CoverGroups = 0x18000002u;

    /// <summary>
    ///   Height above the node at which each level of cover rays runs.
    /// </summary>
    public static readonly float[] CoverHeights = { 1228.8f, 2048f, 4915.2f, 7782.4f };

    /// <summary>
    ///   Field ids the graph stream carried that this reader's own map
    ///   does not list.
    /// </summary>
    public IReadOnlyList<uint> SkippedFields { get; private set; } = Array.Empty<uint>();

    /// <summary>
    ///   The graph stream's field names, keyed by their hash.
    /// </summary>
    private static readonly Dictionary<uint, string> Fields = new[]
    {
        "nMaxNodes", "nNodeID", "tNodePosition", "vNodeGamma", "vNodeRadius",
        "nNodeMaterial", "nNodeOnTerrain", "vNodeLightValue", "nNodeCriteria",
        "nLinkID1", "nLinkID2", "eLinkType",
    }.ToDictionary(GraphFieldHash.Of);

    /// <summary>
    ///   The graph's cover items.
    /// </summary>
    private readonly List<Igi2AiCoverItem> _cover = new();

    /// <summary>
    ///   The sector, 0 to 32, of the direction from a node to a position;
    ///   0 when the two coincide.
    /// </summary>
    public static int CoverSector(Vector3d node, Vector3d position)
    {
        X87Single dx = (X87Single)position.X - (X87Single)node.X;
        X87Single dy = (X87Single)position.Y - (X87Single)node.Y;
        X87Single dz = (X87Single)position.Z - (X87Single)node.Z;
        X87Single length = X87Single.Sqrt(dx * dx + dy * dy + dz * dz);
        // A zero length would divide by zero below; coinciding points are put in sector 0.
        if (length.Value == 0d) return 0;

        float cos = ((X87Single)1d / length * dx).F;
        float sin = ((X87Single)1d / length * dy).F;
        X87Single angle = (X87Single)Igi2Pose.Acos(cos);
        if (sin < 0f)
        {
            // Acos only yields 0 to π, so a negative sine folds the angle into π to 2π to cover
            // the full circle.
            angle = (X87Single)6.2831854820251465 - angle;
        }
        // 32 sectors over a full turn of 2π radians: 5.0929… is 32/2π, so an angle of π lands on
        // sector 16. An angle of exactly 2π gives 32, which callers must treat as past the last
        // sector.
        return X87Single.ToInt32((X87Single)5.092957973480225 * angle);
    }

    /// <summary>
    ///   Whether a cover item's node shields against a position, judged by
    ///   the circle flag of the position's sector.
    /// </summary>
    public bool ProvidesCover(Igi2AiCoverItem item, Vector3d position)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (NodeAt(item.NodeId) is not { } node) return false;

        int sector = CoverSector(node.Position, position);
        // Sector 32 has no slot in the 32-entry circle, so indexing it would throw; it is answered
        // from the node id instead.
        if (sector >= 32) return item.NodeId != 0;
        return item.CoverCircle[sector] != 0;
    }

    /// <summary>
    ///   Clears the lock flag of the first cover item on a node.
    /// </summary>
    public void UnlockCover(int nodeId)
    {
        foreach (Igi2AiCoverItem item in _cover)
        {
            if (item.NodeId == nodeId)
            {
                // Only the first matching item is unlocked, just as CoverOf returns only the
                // first.
                item.Flags &= ~1;
                return;
            }
        }
    }

    /// <summary>
    ///   The first cover item on a node, or nothing.
    /// </summary>
    public Igi2AiCoverItem? CoverOf(int nodeId) =>
        _cover.FirstOrDefault(item => item.NodeId == nodeId);

    /// <summary>
    ///   Reads the graph's cover list from an ILFF stream; any other data
    ///   leaves the list empty.
    /// </summary>
    public void LoadCover(ReadOnlyMemory<byte> data)
    {
        _cover.Clear();
        if (!IlffContainer.IsIlff(data.Span)) return;

        IlffContainer container = IlffContainer.Read(data);
        if (container.Chunks.Count == 0
            || container.Chunks[0].Payload.Length < 8
            || BitConverter.ToInt32(container.Chunks[0].Payload.Span.Slice(4, 4)) != 1)
        {
            return;
        }

        foreach (IlffChunk chunk in container.Chunks.Skip(1))
        {
            ReadOnlySpan<byte> payload = chunk.Payload.Span;
            // Each item needs 32 four-byte circle flags starting at offset 12 and ending at 140,
            // followed by the node id at 140.
            if (payload.Length < 140 + 4) continue;

            int[] circles = new int[32];
            for (int c = 0; c < 32; c++)
            {
                circles[c] = BitConverter.ToInt32(payload.Slice(12 + 4 * c));
            }

            _cover.Add(new Igi2AiCoverItem
            {
                NodeId = BitConverter.ToInt32(payload.Slice(140)),
                CoverCircle = circles,
            });
        }
    }

    /// <summary>
    ///   Rebuilds the cover list by tracing 32 rays at each of the
    ///   <see cref="CoverHeights"/> around every node.
    /// </summary>
    /// <remarks>
    ///   A node is kept when more than two of its sectors were hit at one of
    ///   the three lowest heights but not at the highest.
    /// </remarks>
    public void UpdateCover(IIgi2CollisionQuery world)
    {
        ArgumentNullException.ThrowIfNull(world);
        _cover.Clear();

        // One trace buffer is reused for every node. Every ray slot is rewritten before each
        // trace.
        WorldLineTrace lines = new(CoverHeights.Length * 32);

        for (int nodeId = 0; nodeId < MaxNodes; nodeId++)
        {
            if (NodeAt(nodeId) is not { } node) continue;

            Vector3d origin = node.Position;
            for (int level = 0; level < CoverHeights.Length; level++)
            {
                double height = CoverHeights[level] + origin.Z;
                for (int sector = 0; sector < 32; sector++)
                {
                    // Ray sectors start at +X and go counter-clockwise in steps of 2π/32. This
                    // matches the sector numbering of CoverSector.
                    double angle = sector * 6.2831854820251465 * (1.0 / 32.0);
                    int ray = level * 32 + sector;
                    lines.Starts[ray] = new Vector3d(origin.X, origin.Y, height);
                    lines.Ends[ray] = new Vector3d(
                        Math.Cos(angle) * CoverReach + origin.X,
                        Math.Sin(angle) * CoverReach + origin.Y,
                        height);
                }
            }

            lines.Count = CoverHeights.Length * 32;
            world.TraceLines(lines, CoverGroups);

            int[] flags = new int[32];
            bool foundCover = false;
            for (int level = 0; level < CoverHeights.Length; level++)
            {
                for (int sector = 0; sector < 32; sector++)
                {
                    if (lines.Intersections[level * 32 + sector].IsHit)
                    {
                        // Bit n of a sector's flag records a hit at height level n, so bit 3
                        // (value 8) is the highest level.
                        flags[sector] |= 1 << level;
                        foundCover = true;
                    }
                }
            }

            if (foundCover)
            {
                // Sectors blocked only above the lowest three heights, or blocked at the highest
                // one, do not count as cover.
                int covered = flags.Count(bits => (bits & 7) != 0 && (bits & 8) == 0);
                if (covered > 2)
                {
                    _cover.Add(new Igi2AiCoverItem
                    {
                        NodeId = node.Id,
                        CoverCircle = flags,
                    });
                }
            }
        }
    }

    /// <summary>
    ///   The name of the cover resource for a task's graph.
    /// </summary>
    public static string CoverResourceNameFor(int taskId) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"MISSION:graphs/graphcover{taskId}.dat");
}
