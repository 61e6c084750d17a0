/*
 * Finds the texture on the nearest render triangle that a segment crosses for one world placement.
 * TryFindTexture walks each material-bearing draw record three indices at a time. It builds each
 * triangle's corners with TryCorner and tests them with TryHit, keeping the nearest hit's material
 * slot, which the placement's pack then turns into a texture name.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// Base/bank probe using retail render faces, not collision primitives.
/// </summary>
public static partial class RenderSurfaceProbe
{
    public static bool TryFindTexture(WorldPlacement placement, Vector3d originUnits,
        Vector3d directionUnits, out string texture, out double distanceUnits)
    {
        ArgumentNullException.ThrowIfNull(placement);
        texture = string.Empty;
        distanceUnits = 0.0;
        MefModel model = placement.Model;
        ReadOnlySpan<MefVertex> vertices = model.Vertices;
        if (vertices.IsEmpty) return false;
        // The placement position is scaled by 4096 into ray units, while model vertices are added
        // to it unscaled.
        Vector3d cell = new(placement.Position.X * 4096.0, placement.Position.Y * 4096.0, placement.Position.Z * 4096.0);
        double best = double.MaxValue;
        // 65535 marks that no triangle has been hit yet.
        int slot = 65535;
        foreach (MefDrawRecord batch in model.DrawRecords)
        {
            if (!batch.HasMaterial) continue;
            ReadOnlySpan<ushort> indices = batch.Indices.Span;
            // Indices are read as a plain triangle list, and one or two leftover indices at the
            // end form no triangle.
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                if (!TryCorner(vertices, batch, indices[i], placement, cell, out Vector3d a) ||
                    !TryCorner(vertices, batch, indices[i + 1], placement, cell, out Vector3d b) ||
                    !TryCorner(vertices, batch, indices[i + 2], placement, cell, out Vector3d c)) continue;
                // A hit no nearer than the best is skipped, so on a tie the first triangle found
                // keeps its material.
                if (!TryHit(originUnits, directionUnits, a, b, c, out double distance) || distance >= best) continue;
                best = distance; slot = batch.MaterialSlot;
            }
        }

        if (slot == 65535 || !placement.Pack.TryGetTextureName(placement.Instance, slot, out string name)) return false;
        texture = name;
        distanceUnits = best;
        return true;
    }

    /// <summary>
    /// One triangle corner in ray units: the strip's stored index resolved to a model vertex, turned
    /// by the placement's orientation (applied transposed, as the collision mesh is) and moved to
    /// <paramref name="cell"/>. An index past the model's vertices gives no corner.
    /// </summary>
    static bool TryCorner(ReadOnlySpan<MefVertex> vertices, MefDrawRecord batch, ushort index,
        WorldPlacement placement, Vector3d cell, out Vector3d corner)
    {
        int vertex = batch.ToVertexIndex(index);
        if ((uint)vertex >= (uint)vertices.Length)
        {
            corner = default;
            return false;
        }

        Vector3f turned = placement.Orientation.Transposed().Transform(vertices[vertex].Position);
        corner = new Vector3d(cell.X + turned.X, cell.Y + turned.Y, cell.Z + turned.Z);
        return true;
    }

    /// <summary>
    /// Tests the segment origin + t·direction against triangle abc for t in (1e-9, 1], from either
    /// face, by the Möller–Trumbore method. The distance is t times the direction's length, so it
    /// is a length in ray units, not a fraction.
    /// </summary>
    static bool TryHit(Vector3d origin, Vector3d direction, Vector3d a, Vector3d b, Vector3d c, out double distance)
    {
        distance = 0.0;
        Vector3d ab = new(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
        Vector3d ac = new(c.X - a.X, c.Y - a.Y, c.Z - a.Z);
        Vector3d p = Vector3d.Cross(direction, ac);
        double determinant = Vector3d.Dot(ab, p);
        // A determinant near zero means the segment runs parallel to the triangle's plane.
        if (Math.Abs(determinant) < 1e-9) return false;
        double inverse = 1.0 / determinant;
        Vector3d offset = new(origin.X - a.X, origin.Y - a.Y, origin.Z - a.Z);
        double u = Vector3d.Dot(offset, p) * inverse;
        if (u is < 0.0 or > 1.0) return false;
        Vector3d q = Vector3d.Cross(offset, ab);
        double v = Vector3d.Dot(direction, q) * inverse;
        if (v < 0.0 || u + v > 1.0) return false;
        double t = Vector3d.Dot(ac, q) * inverse;
        // A t at or below 1e-9 lies at or behind the origin, and a t above 1 lies past the segment
        // end.
        if (t <= 1e-9 || t > 1.0) return false;
        distance = t * Math.Sqrt(Vector3d.Dot(direction, direction));
        return true;
    }
}
