namespace FentaTec.Game.Igi2.Flow;

using FentaTec.Core.Numerics;

/// <summary>An oriented box: a centre, a local-to-world frame built from three Euler angles, and half-extents.</summary>
public struct Igi2OrientedBox
{
    /// <summary>
    /// Null in a default-constructed box; IsInside then falls back to the identity frame.
    /// </summary>
    private float[] _frame;
    private Vector3f _half;

    public Vector3d Centre { get; private set; }

    // The half-extents are taken in the engine's x87 arithmetic.
    public static Igi2OrientedBox From(Vector3d centre, Vector3f angles, Vector3f dimensions) => new() { Centre = centre, _frame = EngineEuler.Rotation(angles.X, angles.Y, angles.Z), _half = new(((X87Single)dimensions.X * (X87Single)0.5).F, ((X87Single)dimensions.Y * (X87Single)0.5).F, ((X87Single)dimensions.Z * (X87Single)0.5).F) };

    /// <summary>Membership in the box at its own centre: the offset rotated by the box's angles.</summary>
    public readonly bool IsInside(Vector3d point) => IsInside(point, Centre);

    /// <summary>Membership of a point in the box placed at another centre.</summary>
    public readonly bool IsInside(Vector3d point, Vector3d centre)
    {
        // The offset is rotated into the box's frame by the transpose of its rotation, in the engine's x87 arithmetic.
        var frame = _frame ?? Identity;
        var dx = (X87Single)point.X - (X87Single)centre.X;
        var dy = (X87Single)point.Y - (X87Single)centre.Y;
        var dz = (X87Single)point.Z - (X87Single)centre.Z;

        // Each term takes a column of the frame, so the offset is multiplied by the transposed
        // rotation and lands in the box's local axes.
        var rx = (dz * (X87Single)frame[6] + dy * (X87Single)frame[3] + dx * (X87Single)frame[0]).F;
        var ry = (dz * (X87Single)frame[7] + dy * (X87Single)frame[4] + dx * (X87Single)frame[1]).F;
        var rz = (dz * (X87Single)frame[8] + dy * (X87Single)frame[5] + dx * (X87Single)frame[2]).F;

        // Written as negated comparisons so that a point exactly on a face counts as inside, and a
        // NaN coordinate also passes every test.
        return !(rx > _half.X) && !(ry > _half.Y) && !(rz > _half.Z) && !(-_half.X > rx) && !(-_half.Y > ry) && !(-_half.Z > rz);
    }

    // The rotation at angles (0, 0, 0), the frame of a default box, which has none of its own.
    private static readonly float[] Identity = EngineEuler.Rotation(0, 0, 0);
}
