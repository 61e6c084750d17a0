using System.Numerics;
using FentaTec.Core.Numerics;

namespace FentaTec.Core.Graphics;

/// <summary>
/// A camera: a position in double precision and an orientation.
/// </summary>
public readonly struct Camera3D
{
    public Camera3D(Vector3d position, Matrix3f orientation)
    {
        Position = position;
        Orientation = orientation;
    }

    public Vector3d Position { get; }

    public Matrix3f Orientation { get; }

    /// <summary>A camera at the origin with zero yaw and pitch.</summary>
    public static Camera3D Default => new(default, LookRotation(yaw: 0f, pitch: 0f));

    /// <summary>
    /// The orientation for <paramref name="yaw"/> and <paramref name="pitch"/> in
    /// radians, with the right, up and forward directions as its rows.
    /// </summary>
    public static Matrix3f LookRotation(float yaw, float pitch)
    {
        var cosY = MathF.Cos(yaw);
        var sinY = MathF.Sin(yaw);
        var cosP = MathF.Cos(pitch);
        var sinP = MathF.Sin(pitch);

        // With yaw and pitch both zero, forward is +Y, right is +X and up is +Z; yaw turns forward
        // toward +X.
        var forward = new Vector3f(sinY * cosP, cosY * cosP, sinP);
        var right = new Vector3f(cosY, -sinY, 0f);
        // Up is the cross product of right and forward, so the rows stay orthonormal for any
        // angles.
        var up = new Vector3f(-sinY * sinP, -cosY * sinP, cosP);

        return Matrix3f.FromRows(right, up, forward);
    }

    /// <summary>
    /// The model-view matrix of a model at <paramref name="modelPosition"/> with
    /// <paramref name="modelOrientation"/>. The offset from the camera is taken in
    /// double precision before it is narrowed, so distant positions keep their detail.
    /// </summary>
    public Matrix4f CreateModelView(Vector3d modelPosition, Matrix3f modelOrientation)
    {
        var offset = new Vector3d(
            modelPosition.X - Position.X, modelPosition.Y - Position.Y, modelPosition.Z - Position.Z);
        // The transpose of the orthonormal orientation is its inverse, bringing the world offset
        // into camera axes.
        var translation = Orientation.Transposed().Transform(offset);

        // Narrowing to float comes only after the subtraction, so large world coordinates do not
        // lose the small difference between camera and model.
        return Matrix4f.CreateRigid(Orientation * modelOrientation, new Vector3f(
            (float)translation.X, (float)translation.Y, (float)translation.Z));
    }

    /// <summary>
    /// The model-view matrix of an unrotated model at <paramref name="modelPosition"/>.
    /// </summary>
    public Matrix4f CreateModelView(Vector3d modelPosition) => CreateModelView(modelPosition, Matrix3f.Identity);

    /// <summary>
    /// The view matrix: the orientation with the camera position moved to the origin.
    /// </summary>
    public Matrix4f GetViewMatrix()
    {
        var translation = Orientation.Transposed().Transform(new Vector3d(-Position.X, -Position.Y, -Position.Z));

        return Matrix4f.CreateRigid(Orientation, new Vector3f(
            (float)translation.X, (float)translation.Y, (float)translation.Z));
    }

    public override string ToString() => $"camera at {Position}";
}
