namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The world-space extent of a terrain region, as the four outermost grid lines it spans.
/// </summary>
/// <remarks>
/// Two extents are tested against one edge of each other with a <see cref="Tolerance"/> of a whole terrain grid
/// square, because a tile's edge vertex and its neighbour's share a position only insofar as its generator rounds
/// both the same way.
/// </remarks>
public readonly record struct Igi2TerrainExtent(double Left, double Top, double Right, double Bottom)
{
    /// <summary>I.G.I. 2's terrain grid-square size, by which two extents' edges may differ and still meet.</summary>
    public const double Tolerance = 4.096;

    /// <summary>Whether the given rectangle lies within this extent, give or take <see cref="Tolerance"/>.</summary>
    public bool Contains(double left, double top, double right, double bottom) =>
        left >= Left - Tolerance && right <= Right + Tolerance
        && top >= Top - Tolerance && bottom <= Bottom + Tolerance;

    /// <summary>Whether this extent and the given rectangle share area more than <see cref="Tolerance"/> deep.</summary>
    public bool Overlaps(double left, double top, double right, double bottom) =>
        left < Right - Tolerance && right > Left + Tolerance
        && top < Bottom - Tolerance && bottom > Top + Tolerance;

    /// <summary>Whether this extent and the given rectangle overlap or come within <see cref="Tolerance"/> of each other.</summary>
    public bool Touches(double left, double top, double right, double bottom) =>
        left <= Right + Tolerance && right >= Left - Tolerance
        && top <= Bottom + Tolerance && bottom >= Top - Tolerance;

    /// <summary>Whether (<paramref name="x"/>, <paramref name="y"/>) lies on this extent's own boundary within <see cref="Tolerance"/>.</summary>
    public bool IsOnEdge(double x, double y) =>
        Touches(x, y, x, y)
        && (Math.Abs(x - Left) <= Tolerance || Math.Abs(x - Right) <= Tolerance
            || Math.Abs(y - Top) <= Tolerance || Math.Abs(y - Bottom) <= Tolerance);
}
