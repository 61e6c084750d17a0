/*
 * Moves a model's magic vertex offset into world space by multiplying it by the nine-entry matrix
 * m, row by row, and adding position.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.Interaction;

internal static class Igi2MagicVertex
{
    public static Vector3d Position(MefModel? model, int index, IReadOnlyList<float> m, Vector3d position)
    {
        // With no model or no vertex at that index, the offset falls back to its type's default
        // value.
        var offset = model is not null && model.TryGetMagicVertex(index, out var value) ? value : default;

        return new Vector3d(
            (double)offset.Z * m[2] + (double)offset.Y * m[1] + (double)offset.X * m[0] + position.X,
            (double)offset.Z * m[5] + (double)offset.Y * m[4] + (double)offset.X * m[3] + position.Y,
            ((double)offset.Z * m[8] + (double)offset.Y * m[7] + (double)offset.X * m[6]) + position.Z
        );
    }
}
