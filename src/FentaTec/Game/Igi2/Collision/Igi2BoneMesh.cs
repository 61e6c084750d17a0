using System;
using System.Linq;
using FentaTec.Formats;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// A model's collision mesh, already indexed for probing, with one bone per vertex.
/// </summary>
public sealed class Igi2BoneMesh
{
    public Igi2BoneMesh(MefCollisionMesh mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // Built from the same mesh, so its material array length sets how many rows are read
        // below.
        Arrays = new RetailRayMesh(mesh);
        // Copied, so the bone array is kept apart from the source mesh's collection.
        Bones = mesh.VertexBones.ToArray();

        // One row per global material entry, found by index i through MaterialRow.
        Rows = new int[Arrays.GlobalMaterial.Length];
        for (int i = 0; i < Rows.Length; i++)
            Rows[i] = mesh.MaterialRow(i);
    }

    /// <summary>The mesh arrays as the ray tests consume them.</summary>
    public RetailRayMesh Arrays { get; }

    /// <summary>One bone per vertex.</summary>
    public int[] Bones { get; }

    /// <summary>The material row per global material entry.</summary>
    public int[] Rows { get; }

    /// <summary>
    /// The two bone meshes a decoded model carries, or null for a model that
    /// ships no collision mesh with faces.
    /// </summary>
    public static Igi2BoneMesh[]? Of(MefModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        Igi2BoneMesh[] meshes = new Igi2BoneMesh[2];
        bool found = false;
        // The index doubles as the role passed to TryRead, so slot 0 holds role 0 and slot 1 holds
        // role 1.
        for (int role = 0; role < meshes.Length; role++)
        {
            if (!MefCollisionMesh.TryRead(model.Container, role, out MefCollisionMesh? mesh, AssetFormatProfile.Igi2.Collision) || mesh == null)
                continue;
            // A mesh with no faces is treated as absent and its slot stays null.
            if (mesh.Faces.Length == 0)
                continue;

            meshes[role] = new Igi2BoneMesh(mesh);
            found = true;
        }

        // When found, one slot can still be null if only one role was read with faces; callers
        // must check each entry.
        return found ? meshes : null;
    }
}
