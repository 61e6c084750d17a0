using FentaTec.Formats.World;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// One mesh level, decoded: the ray arrays (<see cref="RetailRayMesh"/>) plus the lightmap, portal and
/// material tables.
/// </summary>
public sealed class Igi2CollisionMesh
{
    /// <summary>
    /// Decodes one level of a model's collision: the ray arrays, each ray face's lightmap, and each
    /// material's portal entry and row.
    /// </summary>
    public Igi2CollisionMesh(MefCollisionMesh mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        Arrays = new RetailRayMesh(mesh);
        // The ray arrays hold the faces in their sphere-tree order, so each ray face takes the
        // lightmap of the decoded face with the same corners and material, a repeated face taking
        // the repeats' lightmaps in turn.
        var lightmaps = new Dictionary<(int, int, int, int), Queue<int>>();
        foreach (var face in mesh.Faces)
        {
            var key = (face.I0, face.I1, face.I2, face.Material);
            if (!lightmaps.TryGetValue(key, out var queue))
                lightmaps[key] = queue = new Queue<int>();
            queue.Enqueue(face.Lightmap);
        }
        Lightmaps = new int[Arrays.FaceCount];
        for (int f = 0; f < Lightmaps.Length; f++)
        {
            var key = (Arrays.Faces[4 * f], Arrays.Faces[4 * f + 1], Arrays.Faces[4 * f + 2], Arrays.Faces[4 * f + 3]);
            Lightmaps[f] = lightmaps.TryGetValue(key, out var queue) && queue.Count > 0
                ? queue.Dequeue()
                : MefCollisionMesh.NoLightmap;
        }
        // One portal entry and one row per material the ray arrays reach.
        Portals = new int[Arrays.GlobalMaterial.Length];
        Rows = new int[Arrays.GlobalMaterial.Length];
        for (int m = 0; m < Rows.Length; m++)
        {
            Portals[m] = mesh.PortalIndex(m);
            Rows[m] = mesh.MaterialRow(m);
        }
    }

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
