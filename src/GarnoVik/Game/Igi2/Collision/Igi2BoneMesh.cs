/*
 * Builds collision data for a model from up to two collision meshes read from its container at
 * indexes 0 and 1. Each kept mesh becomes an instance holding its ray mesh arrays, its vertex bone
 * list and one material row per GlobalMaterial entry.
 */
using GarnoVik.Formats;
using GarnoVik.Formats.World;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi2.Collision;

public sealed class Igi2BoneMesh
{
    public Igi2BoneMesh(MefCollisionMesh mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        Arrays = new(mesh);
        Bones = mesh.VertexBones.ToArray();
        Rows = new int[Arrays.GlobalMaterial.Length];
        for (int i = 0; i < Rows.Length; i++) Rows[i] = mesh.MaterialRow(i);
    }

    public RetailRayMesh Arrays { get; }
    public int[] Bones { get; }
    /// <summary>Each triangle's material row.</summary>
    public int[] Rows { get; }

    public static Igi2BoneMesh[]? Of(MefModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var found = new Igi2BoneMesh[2];
        var any = false;
        for (int bone = 0; bone < found.Length; bone++)
        {
            if (MefCollisionMesh.TryRead(model.Container, bone, out var mesh, AssetFormatProfile.Igi2.Collision) == false ||
                mesh is null || mesh.Faces.Length == 0)
                continue;
            found[bone] = new(mesh);
            any = true;
        }
        // A slot stays null when its read fails, yields null or has no faces; the whole result is
        // null only when both slots are empty.
        if (any == false) return null;
        return found;
    }
}
