/*
 * Names fixed indices into the 16 render buckets, leaving slots such as 4, 6 and 8 unnamed, and
 * checks that an index lies in 0 to 15.
 */
namespace FentaTec.Game.Igi2.World;

/// <summary>Verified I.G.I. 2 render-group-task indices.</summary>
public static class Igi2RenderGroups
{
    /// <summary>Number of original render buckets.</summary>
    public const int Count = 16;
    public const int Sky = 0;
    public const int InsideSectorObject = 1;
    public const int Terrain = 2;
    public const int SectorObject = 3;
    public const int Default = 5;
    public const int Vehicle = 7;
    public const int Human = 9;
    public const int SectorInterior = 12;
    public const int Water = 14;

    public static bool IsValid(int group) => group is >= 0 and < Count;
}
