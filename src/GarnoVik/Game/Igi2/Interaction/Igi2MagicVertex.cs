/*
 * Moves a fragment model's magic vertex into world space: the vertex is multiplied by the
 * row-major 3×3 matrix m and offset by position, with every product and sum done in X87Single
 * precision.
 */
using System.Collections.Generic;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.World;

namespace GarnoVik.Game.Igi2.Interaction;

/// <summary>The fragment model's declared explosion position, in its own orientation.</summary>
internal static class Igi2MagicVertex
{
    public static Vector3d Position(MefModel model, int index, IReadOnlyList<float> m, Vector3d position)
    {
        // If model is null or has no vertex at index, the zero vector is used, so the result is
        // just position.
        var v = model is not null && model.TryGetMagicVertex(index, out var vertex) ? vertex : default;
        return new Vector3d(
            ((X87Single)v.Z * (X87Single)m[2] + (X87Single)v.Y * (X87Single)m[1] + (X87Single)v.X * (X87Single)m[0] + (X87Single)position.X).Value,
            ((X87Single)v.Z * (X87Single)m[5] + (X87Single)v.Y * (X87Single)m[4] + (X87Single)v.X * (X87Single)m[3] + (X87Single)position.Y).Value,
            ((X87Single)v.Z * (X87Single)m[8] + (X87Single)v.Y * (X87Single)m[7] + (X87Single)v.X * (X87Single)m[6] + (X87Single)position.Z).Value);
    }
}
