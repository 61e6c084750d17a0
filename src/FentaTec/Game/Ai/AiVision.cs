using FentaTec.Core.Numerics;

namespace FentaTec.Game.Ai;

/// <summary>
/// One AI actor's vision, as the script has set it: the two cones and whether the second is in use.
/// <para>
/// Angles here are radians and distances are game units; see <see cref="AiViewCone"/>.
/// </para>
/// </summary>
public sealed class AiVision
{
    /// <summary>
    /// Gets or sets whether <see cref="Secondary"/> is in use. The flag travels with each captured snapshot.
    /// </summary>
    public bool SecondaryEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the primary cone.
    /// </summary>
    public AiViewCone Primary { get; set; } = AiViewCone.DefaultPrimary;

    /// <summary>
    /// Gets or sets the secondary cone.
    /// </summary>
    public AiViewCone Secondary { get; set; } = AiViewCone.DefaultSecondary;

    /// <summary>
    /// Captures the actor's eye, orientation and both cones, with the ranges in force for the alarm state.
    /// </summary>
    public AiEyeSnapshot Capture(
        Vector3d eye,
        Matrix3f orientation,
        bool alerted)
    {
        return new AiEyeSnapshot(
            eye,
            orientation,
            primary: new AiSnapshotCone(
                Alpha: Primary.Alpha,
                Gamma: Primary.Gamma,
                Length: Primary.RangeAt(alerted)),
            secondary: new AiSnapshotCone(
                Alpha: Secondary.Alpha,
                Gamma: Secondary.Gamma,
                Length: Secondary.RangeAt(alerted)),
            SecondaryEnabled);
    }

    /// <summary>
    /// Tells whether an actor with this eye and orientation would see a point inside either cone. Points behind
    /// the actor's view axis are never seen.
    /// </summary>
    public bool IsVisible(
        Vector3d eye,
        Matrix3f orientation,
        Vector3d target,
        bool alerted)
    {
        Vector3d delta = target - eye;
        // The rows of the orientation give forward (column 1), up (column 2) and right (column 3)
        // components of the offset.
        double forward = orientation.M31 * delta.Z + orientation.M21 * delta.Y + orientation.M11 * delta.X;
        double up = orientation.M32 * delta.Z + orientation.M22 * delta.Y + orientation.M12 * delta.X;
        double right = orientation.M33 * delta.Z + orientation.M23 * delta.Y + orientation.M13 * delta.X;

        // Targets with negative "up" never pass, whatever the cones allow. This is what the
        // summary calls "behind the view axis".
        if (up < 0)
        {
            return false;
        }

        double distance = Math.Sqrt(forward * forward + up * up + right * right);
        // Both angles are measured from the "up" component, so the elevation and azimuth are abs
        // values in [0, π].
        double elevation = Math.Abs(AngleFromForward(up, right));
        double azimuth = Math.Abs(AngleFromForward(up, forward));

        return InCone(Primary, distance, elevation, azimuth, alerted)
               || (SecondaryEnabled && InCone(Secondary, distance, elevation, azimuth, alerted));
    }

    /// <summary>
    /// The angle in radians between an axis and a direction given by its component along the axis and one across
    /// it: zero dead ahead, up to a half turn straight behind, negative where the across component is negative.
    /// </summary>
    public static double AngleFromForward(
        double forward,
        double up)
    {
        double magnitude = Math.Sqrt(forward * forward + up * up);
        if (magnitude == 0)
        {
            return 0;
        }

        double angle = Math.Acos(Math.Clamp(forward / magnitude, -1, 1));
        // A zero across component gives the positive angle.
        return up < 0 ? -angle : angle;
    }

    // The distance against the range in force, and the angles against the half-angles.
    private static bool InCone(
        AiViewCone cone,
        double distance,
        double elevation,
        double azimuth,
        bool alerted)
    {
        // The range is inclusive but the angles are strict: a half-angle of zero admits nothing.
        return distance <= cone.RangeAt(alerted)
               && elevation < cone.Alpha
               && azimuth < cone.Gamma;
    }
}
