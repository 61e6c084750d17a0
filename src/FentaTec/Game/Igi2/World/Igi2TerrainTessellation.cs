namespace FentaTec.Game.Igi2.World;

/// <summary>
/// A level's surface after the patch walk: the mesh that is drawn, and the
/// counts of what the walk kept and what it set aside.
/// </summary>
/// <remarks>
/// Counts are per patch at the start of the level, not per player, and fixed
/// for the walk to come: the walk reads the ground the player is on and cannot
/// feed back into its own culling (recovery doc §11.14). An editor that changes
/// the ground re-tessellates, which is the point of it being a value rather than
/// a query.
/// </remarks>
public readonly record struct Igi2TerrainTessellation(
    Igi2TerrainMesh Mesh,
    int SquaresDrawn,
    int SquaresCulled,
    int SquaresVisited,
    long CoveredArea,
    long SupersededArea)
{
    /// <summary>
    /// The resolution that survived between two of these values: the total
    /// area of the leaves larger than a new sample's full square, divided by
    /// how many full squares fit across the same region.
    /// </summary>
    /// <remarks>
    /// Zero unless set, including on a default-constructed value.
    /// </remarks>
    public int LargestLeafOverSubmap { get; init; } = 0;
}
