using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Ai;

/// <summary>
/// A routing node of the AI world graph: one waypoint, at a world position, with the
/// per-node settings that decide how a route may legally pass through it.
/// </summary>
/// <remarks>
/// A node is not a marker dropped into the level for AI to follow: the character solves a
/// nearest-node query, moves to that node, and only then asks the graph what it is
/// connected to.
/// </remarks>
public sealed class GraphNode
{
    /// <summary>Most nodes a graph may hold; FOX2.EXE gives up past this.</summary>
    public const int IdLimit = 1000;

    /// <summary>
    /// Units in one metre on the graph's own scale.
    /// </summary>
    public const double MetreInUnits = 4096.0;

    /// <param name="id">The node's number within its graph.</param>
    public GraphNode(int id, Vector3d position, float gamma, float radius, int materialId,
        string criteriaName, GraphNodeCriteria criteria)
    {
        // Only the name is checked. A null name would fail later in ResolveCriteria callers and in
        // ToString, while Id, Radius and the other numbers are stored without range checks.
        ArgumentNullException.ThrowIfNull(criteriaName);

        Id = id;
        Position = position;
        Gamma = gamma;
        Radius = radius;
        MaterialId = materialId;
        CriteriaName = criteriaName;
        Criteria = criteria;
    }

    /// <summary>The node's number within its graph; <see cref="IdLimit"/> is the most a graph holds.</summary>
    public int Id
    { get; }

    /// <summary>Where the node stands.</summary>
    public Vector3d Position
    { get; internal set; }

    /// <summary>The node's recorded gamma value.</summary>
    public float Gamma
    { get; }

    /// <summary>
    /// Extra distance applied when checking whether the node is anywhere near something.
    /// </summary>
    /// <remarks>
    /// A nearest-node query first rejects <see cref="GraphNodeCriteria.View"/> nodes, as tested by
    /// <see cref="IsExcludedFromNearestQuery"/>.
    /// </remarks>
    public float Radius
    { get; }

    /// <summary>Material id recorded for this node.</summary>
    public int MaterialId
    { get; }

    /// <summary>
    /// The node's name in the criteria table (<c>NODECRITERIA_DOOR</c>, <c>NODECRITERIA_STAIR</c>,
    /// <c>NODECRITERIA_VIEW</c>).
    /// </summary>
    public string CriteriaName
    { get; }

    /// <summary>
    /// What the node is <i>for</i>, resolved from its criteria name.
    /// </summary>
    public GraphNodeCriteria Criteria
    { get; }

    /// <summary>
    /// Whether the node is a view node, which a nearest-node query skips.
    /// </summary>
    public bool IsExcludedFromNearestQuery
    {
        // This is a bit test, not an equality test, so a node that carries View together with Door
        // or Stair is still skipped.
        get { return (Criteria & GraphNodeCriteria.View) != 0; }
    }

    /// <summary>Maps a criteria name to what it is for; <see cref="GraphNodeCriteria.None"/> for an unknown name.</summary>
    public static GraphNodeCriteria ResolveCriteria(string name)
    {
        // The match is exact and case-sensitive. Only one flag is ever returned, so a combined
        // value such as Door | View can come from the constructor but never from here.
        return name switch {
            "NODECRITERIA_DOOR" => GraphNodeCriteria.Door,
            "NODECRITERIA_VIEW" => GraphNodeCriteria.View,
            "NODECRITERIA_STAIR" => GraphNodeCriteria.Stair,
            _ => GraphNodeCriteria.None
        };
    }

    /// <summary>Describes the node's id, position and radius.</summary>
    public override string ToString()
    {
        // A None node prints no bracket. A flagged one prints its enum name, for example "node 7
        // at ... r=1.5m [Door]".
        string criteria = Criteria == GraphNodeCriteria.None
            ? string.Empty
            : $" [{Criteria}]";

        return $"node {Id} at {Position} r={Radius}m{criteria}";
    }
}
