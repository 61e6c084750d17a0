namespace FentaTec.Core.Numerics;

/// <summary>
/// Animation interpolation primitives, rotation blending.
/// </summary>
public static class Interpolation
{
    /// <summary>
    /// Linearly interpolates between two angles, wrapping the difference via
    /// the IEEE remainder so travel is along the shorter arc.
    /// </summary>
    public static float LerpAngle(float from, float to, float t)
    {
        // The IEEE remainder lands in [-π, π], so 350° to 10° travels +20°, not -340°. The result
        // is not wrapped back into range.
        var difference = MathF.IEEERemainder(to - from, 2f * MathF.PI);
        return from + (difference * t);
    }

    /// <summary>
    /// Interpolates between two rotation matrices by blending rows 1 and 3,
    /// normalising row 1, and rebuilding the other two rows from cross
    /// products so the basis stays orthonormal.
    /// </summary>
    public static Matrix3f InterpolateRotation(in Matrix3f from, in Matrix3f to, float t)
    {
        var row1 = (from.Row1 + ((to.Row1 - from.Row1) * t)).Normalized();
        // Blended row 3 is crossed with row 1 so that row 2 is perpendicular to both. Rows whose
        // blend is near zero or parallel make the normalisation degenerate.
        var row2 = Vector3f.Cross(from.Row3 + ((to.Row3 - from.Row3) * t), row1).Normalized();
        // Both rows are unit length and perpendicular, so no normalisation is needed here.
        var row3 = Vector3f.Cross(row1, row2);
        return Matrix3f.FromRows(row1, row2, row3);
    }
}
