namespace FentaTec.Formats.World;

/// <summary>
/// The eight orientations a node can be reached in, and how they compose.
/// </summary>
public static class TerrainOrientation
{
    /// <summary>The orientations a node can be reached in.</summary>
    public const int Count = 8;

    /// <summary>Bit 0: the x and y offsets are exchanged.</summary>
    public const int SwapAxes = 1;

    /// <summary>Bit 1: the x and y offsets are negated.</summary>
    public const int Negate = 2;

    /// <summary>Bit 2: the x offset is negated before the other bits apply.</summary>
    public const int Mirror = 4;

    /// <summary>The identity orientation.</summary>
    public const int Identity = 0;

    /// <summary>
    /// For every orientation, the child slot that lands on each octant.
    /// </summary>
    private static readonly byte[] SlotTable =
    [
        //  octant:    0  1  2  3  4  5  6  7
        /* 0 */      0, 1, 2, 3, 4, 5, 6, 7,
        /* 1 */      2, 0, 3, 1, 6, 4, 7, 5,
        /* 2 */      3, 2, 1, 0, 7, 6, 5, 4,
        /* 3 */      1, 3, 0, 2, 5, 7, 4, 6,
        /* 4 */      1, 0, 3, 2, 5, 4, 7, 6,
        /* 5 */      3, 1, 2, 0, 7, 5, 6, 4,
        /* 6 */      2, 3, 0, 1, 6, 7, 4, 5,
        /* 7 */      0, 2, 1, 3, 4, 6, 5, 7,
    ];

    /// <summary>
    /// Row-major by orientation, eight octants per row, as ChildSlot indexes it.
    /// </summary>
    public static ReadOnlySpan<byte> Slots => SlotTable;

    /// <summary>The child slot an octant indexes in the node bearing this orientation.</summary>
    /// <param name="orientation">The node's orientation, 0 to 7.</param>
    /// <param name="octant">The octant, 0 to 7.</param>
    public static int ChildSlot(int orientation, int octant)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(orientation);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(orientation, Count);
        ArgumentOutOfRangeException.ThrowIfNegative(octant);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(octant, Count);
        return SlotTable[orientation * Count + octant];
    }

    /// <summary>
    /// Composes a parent's orientation with the rotation bits of a child link.
    /// </summary>
    /// <param name="parent">The parent's orientation.</param>
    /// <param name="child">The child's own rotation bits.</param>
    public static int Compose(int parent, int child)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(parent);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(parent, Count);
        ArgumentOutOfRangeException.ThrowIfNegative(child);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(child, Count);

        if ((parent & Mirror) != 0)
            return (child & Mirror) ^ Mirror | ((parent - child) & 3);

        // Without mirror, rotations add modulo 4, e.g. parent 3 with child 2 gives 1.
        return (child & Mirror) | ((parent + child) & 3);
    }

    /// <summary>Transforms a node's signed half size into a child's own frame.</summary>
    /// <param name="orientation">The parent orientation.</param>
    /// <param name="x">The x half size.</param>
    /// <param name="y">The y half size.</param>
    public static (int X, int Y) Transform(int orientation, int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(orientation);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(orientation, Count);
        // Mirror negates x first; the swap and negate bits then act on the result.
        var mirrored = (orientation & Mirror) != 0 ? -x : x;
        if ((orientation & SwapAxes) != 0)
            return (orientation & Negate) == 0 ? (-y, mirrored) : (y, -mirrored);
        return (orientation & Negate) == 0 ? (mirrored, y) : (-mirrored, -y);
    }
}
