namespace FentaTec.Game.World.Sectors;

/// <summary>
/// A rectangle on the screen in pixels, from its top-left (<see cref="MinX"/>, <see cref="MinY"/>)
/// to its bottom-right (<see cref="MaxX"/>, <see cref="MaxY"/>): a window one sector is seen through.
/// </summary>
public readonly record struct SectorScreenRect(float MinX, float MinY, float MaxX, float MaxY)
{
    public float Width => MaxX - MinX;

    public float Height => MaxY - MinY;

    /// <summary>The part of this rectangle inside <paramref name="other"/>.</summary>
    public SectorScreenRect Intersect(SectorScreenRect other) => new(
        Math.Max(MinX, other.MinX), Math.Max(MinY, other.MinY),
        Math.Min(MaxX, other.MaxX), Math.Min(MaxY, other.MaxY));

    /// <summary>The smallest rectangle holding both this one and <paramref name="other"/>.</summary>
    public SectorScreenRect Union(SectorScreenRect other) => new(
        Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
        Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));
}
