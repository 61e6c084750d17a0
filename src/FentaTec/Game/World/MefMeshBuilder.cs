using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// Flattens a <see cref="MefModel"/> into a <see cref="MeshGeometry"/>: each draw record becomes
/// one <see cref="MeshSubset"/> (a contiguous run of indices), with its material slot and additive/alpha-test flags carried through.
/// Scale converts the model's native units to floor units.
/// </summary>
public static class MefMeshBuilder
{
    private const float SkinPlaneToleranceUnits = 0.5f;

    /// <summary>Null when the model failed to parse or has no geometry (the object then simply renders nothing).</summary>
    public static MeshGeometry? Build(MefModel model, float scale = 1f)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.IsEmpty || model.DrawRecords.Count == 0) return null;

        // Use the material normals when present (and flip the winding), otherwise derive polygon normals.
        var vertices = new Vertex3D[model.Vertices.Length];
        for (var i = 0; i < model.Vertices.Length; i++)
        {
            MefVertex v = model.Vertices[i];
            vertices[i] = new Vertex3D(new(v.Position.X * scale, v.Position.Y * scale, (float)(v.Position.Z * scale)),
                v.Normal, v.DiffuseU, v.DiffuseV, v.LightmapU, v.LightmapV);
        }

        // All indices are counted first so that one array holds every subset back to back, and
        // each subset refers to its run by start and length.
        var totalIndices = 0;
        foreach (var r in model.DrawRecords) totalIndices += r.Indices.Length;
        var indices = new ushort[totalIndices];
        var subsets = new List<MeshSubset>(model.DrawRecords.Count);
        var cursor = 0;
        foreach (var r in model.DrawRecords)
        {
            var span = r.Indices.Span;
            var start = cursor;
            // Indices are narrowed to ushort, so a vertex index above 65535 wraps around.
            foreach (var i in span) indices[cursor++] = (ushort)r.ToVertexIndex(i);
            // Additive is checked first, then transparent, then alpha-test, so a record that sets
            // several flags gets the first one that matches.
            var blend = r.IsAdditive ? SubsetBlend.Additive : r.IsTransparent ? SubsetBlend.Translucent : r.IsAlphaTested ? SubsetBlend.AlphaTested : SubsetBlend.Opaque;
            subsets.Add(new MeshSubset(start, span.Length, r.MaterialSlot, r.LightmapPage, Blend: blend));
        }

        var hasMaterialNormals = HasNormals(vertices);
        if (hasMaterialNormals)
        {
            MirrorWinding(indices);
        }
        else
        {
            FaceNormals(vertices, indices);
        }

        // The plane tolerance is in native units, so it is scaled the same way as the positions;
        // for example, at scale 2 it becomes 1 floor unit.
        var partitionedSubsets = CoincidentSkins.Partition(vertices, indices, subsets, SkinPlaneToleranceUnits * scale);

        return new MeshGeometry(vertices, indices, partitionedSubsets) { HasDerivedNormals = !hasMaterialNormals };
    }

    /// <summary>
    /// Derives per-vertex shading normals by summing the normals of the triangles that use each vertex and normalizing the sum.
    /// </summary>
    public static void FaceNormals(Vertex3D[] vertices, ushort[] indices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        ArgumentNullException.ThrowIfNull(indices);

        var faceNormals = new Vector3f[vertices.Length];
        // A trailing partial triangle is skipped, and any triangle that refers to a vertex outside
        // the array adds nothing.
        for (var i = 0; i + 2 < indices.Length; i += 3)
        {
            var a = indices[i];
            var b = indices[i + 1];
            var c = indices[i + 2];
            if (a >= vertices.Length || b >= vertices.Length || c >= vertices.Length) continue;
            Vector3f e1 = vertices[b].Position - vertices[a].Position;
            Vector3f e2 = vertices[c].Position - vertices[a].Position;
            // The cross product is left unnormalized, so larger triangles weigh more in each
            // vertex's summed normal.
            Vector3f normal = new(
                (e2.Y * e1.Z) - (e2.Z * e1.Y),
                (e2.Z * e1.X) - (e2.X * e1.Z),
                (e2.X * e1.Y) - (e2.Y * e1.X));
            faceNormals[a] += normal;
            faceNormals[b] += normal;
            faceNormals[c] += normal;
        }

        for (var vertexIndex = 0; vertexIndex < vertices.Length; vertexIndex++)
        {
            var length = MathF.Sqrt(faceNormals[vertexIndex].LengthSquared);
            // A vertex with no usable sum, such as one used by no triangle or only by degenerate
            // ones, keeps its original normal.
            if (length <= 1e-12f || !float.IsFinite(length)) continue;
            var vertex = vertices[vertexIndex];
            vertices[vertexIndex] = new Vertex3D(
                vertex.Position,
                new(faceNormals[vertexIndex].X / length, faceNormals[vertexIndex].Y / length, faceNormals[vertexIndex].Z / length),
                vertex.DiffuseU, vertex.DiffuseV,
                vertex.LightmapU, vertex.LightmapV);
        }
    }

    /// <summary>Swaps every triangle's second and third indices, reversing the winding of each triangle.</summary>
    public static void MirrorWinding(ushort[] indices)
    {
        ArgumentNullException.ThrowIfNull(indices);
        // Running this twice restores the original order, so it must run only once per index
        // buffer.
        for (var i = 0; i + 2 < indices.Length; i += 3) (indices[i + 1], indices[i + 2]) = (indices[i + 2], indices[i + 1]);
    }

    public static bool HasNormals(Vertex3D[] vertices)
        => Array.TrueForAll(vertices, v => float.IsFinite(v.Normal.LengthSquared) && v.Normal.LengthSquared > 0.000001f);
}
