using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// One mesh level, decoded: the ray arrays (<see cref="RetailRayMesh"/>) plus the lightmap, portal and
/// material tables.
/// </summary>
public sealed class Igi2CollisionMesh
{
    /// <summary>The tables of <paramref name="source"/> over other ray arrays.</summary>
    public Igi2CollisionMesh(Igi2CollisionMesh source, RetailRayMesh arrays)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(arrays);
        Arrays = arrays;
        // The tables are shared by reference with the source, so a change to one mesh's rows shows
        // in both.
        Lightmaps = source.Lightmaps;
        Portals = source.Portals;
        Rows = source.Rows;
    }

    public RetailRayMesh Arrays { get; }

    /// <summary>The lightmap table.</summary>
    public int[] Lightmaps { get; }

    /// <summary>The portal table; an entry other than <see cref="Igi2MeshSearch.None"/> marks a portal.</summary>
    public int[] Portals { get; }

    /// <summary>Material rows (<see cref="Igi2MeshSearch.None"/> marks a cell with none).</summary>
    public int[] Rows { get; }
}
