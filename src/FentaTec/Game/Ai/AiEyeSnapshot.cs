using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Ai;

/// <summary>
/// One view cone a snapshot stores: its angle limits and its range.
/// </summary>
public readonly record struct AiSnapshotCone(double Alpha, double Gamma, double Length);

/// <summary>
/// Where the eye was and how far it could see at the sweep, kept raw for the intersection test.
/// </summary>
/// <param name="position">Engine coordinates at the sweep.</param>
/// <param name="orientation">The eye's orientation.</param>
/// <param name="primary">Primary range and angle limits.</param>
/// <param name="secondary">Secondary range and angle limits, used when <c>SecondaryEnabled</c>.</param>
/// <param name="secondaryEnabled">Whether the secondary cone is tested.</param>
public readonly struct AiEyeSnapshot(Vector3d position, Matrix3f orientation,
    AiSnapshotCone primary, AiSnapshotCone secondary, bool secondaryEnabled)
{
    /// <summary>
    /// Engine coordinates at the sweep.
    /// </summary>
    public Vector3d Position { get; } = position;

    /// <summary>
    /// The eye's orientation.
    /// </summary>
    public Matrix3f Orientation { get; } = orientation;

    /// <summary>
    /// Primary range and angle limits.
    /// </summary>
    public AiSnapshotCone Primary { get; } = primary;

    /// <summary>
    /// Secondary range and angle limits, used when <c>SecondaryEnabled</c>.
    /// </summary>
    public AiSnapshotCone Secondary { get; } = secondary;

    /// <summary>
    /// Whether the secondary cone is tested.
    /// </summary>
    public bool SecondaryEnabled { get; } = secondaryEnabled;

    /// <summary>
    /// Whether a point lies within the primary cone, or within the secondary cone when it is enabled.
    /// </summary>
    public bool IsVisible(Vector3d target)
    {
        // Both cones use the same distance and angles; a point may pass either one.
        var (distance, angleAlpha, angleGamma) = Locate(target);

        // Range is inclusive and angles are exclusive, so a point at exactly the limit angle is
        // outside.
        if (distance <= Primary.Length && angleAlpha < Primary.Alpha && angleGamma < Primary.Gamma)
        {
            return true;
        }

        return SecondaryEnabled && distance <= Secondary.Length
                                && angleAlpha < Secondary.Alpha && angleGamma < Secondary.Gamma;
    }

    public (double Distance, double AngleAlpha, double AngleGamma) Locate(Vector3d target)
    {
        var delta = new Vector3d(target.X - Position.X, target.Y - Position.Y, target.Z - Position.Z);
        // Each axis multiplies the delta by one column of the orientation matrix, which projects
        // it into the eye's frame.
        var forward = Orientation.M31 * delta.Z + Orientation.M21 * delta.Y + Orientation.M11 * delta.X;
        var side = Orientation.M32 * delta.Z + Orientation.M22 * delta.Y + Orientation.M12 * delta.X;
        var up = Orientation.M33 * delta.Z + Orientation.M23 * delta.Y + Orientation.M13 * delta.X;
        var distance = System.Math.Sqrt(forward * forward + side * side + up * up);
        // Absolute angles make each cone symmetric about the forward axis, so the limits act as
        // half-angles.
        return (distance,
            System.Math.Abs(AiVision.AngleFromForward(side, up)),
            System.Math.Abs(AiVision.AngleFromForward(side, forward)));
    }
}
