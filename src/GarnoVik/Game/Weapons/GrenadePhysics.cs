using GarnoVik.Core.Numerics;

namespace GarnoVik.Game.Weapons;

/// <summary>
/// The grenade object's rigid-body properties.
///
/// <para><b>Collider</b> — the grenade is a box:</para>
/// <code>
/// height 0.3 m = 1228.8 world units -> half 614.4
/// width  0.2 m =  819.2 world units -> half 409.6
/// mass   0.3 kg
/// </code>
/// </summary>
public static class GrenadePhysics
{
    /// <summary>
    /// Spin the flight model applies per simulation tick.
    /// </summary>
    public const float TumbleRadiansPerTick = 0.31f;

    /// <summary>Grenade mass in kilograms.</summary>
    public const float MassKilograms = 0.3f;

    /// <summary>
    /// Impact restitution applied to the normal velocity component.
    /// </summary>
    public const float Restitution = 0.3f;

    /// <summary>
    /// Fraction of tangential speed kept per impact.
    /// </summary>
    public const float TangentialKeep = 0.75f;

    /// <summary>Half height of the grenade's box collider.</summary>
    public const float HalfHeightUnits = 614.4f;

    /// <summary>Half width of the grenade's box collider.</summary>
    public const float HalfWidthUnits = 409.6f;

    /// <summary>Offset of a proximity mine from its contact point along the surface normal.</summary>
    public const float MineContactOffsetUnits = 0f;

    /// <summary>The fuse: 4 seconds at a 30 Hz tick.</summary>
    public const float FuseSeconds = 4.0f;

    /// <summary>The fuse in ticks.</summary>
    public const int FuseTicks = 120;

    /// <summary>
    /// Gravity applied to the grenade body.
    /// </summary>
    public const float GravityPerTick = 44.600887f;

    /// <summary>
    /// Speed below which the body is settled outright.
    /// </summary>
    public const float RestSpeedUnitsPerTick = 40.96f;

    /// <summary>
    /// Quiet time, in ticks, before another bounce sound may play.
    /// </summary>
    public const int BounceQuietTicks = 10;

    /// <summary>
    /// Distance along <paramref name="normal"/> from the body's position to its box
    /// surface.
    /// </summary>
    public static float SupportExtentUnits(Vector3f normal)
    {
        // Box support distance: X and Y both use the half width and Z the half height. Example:
        // normal (0, 0, 1) gives 614.4; (0.6, 0.8, 0) gives 409.6.
        return MathF.Abs(normal.X) * HalfWidthUnits
             + MathF.Abs(normal.Y) * HalfWidthUnits
             + MathF.Abs(normal.Z) * HalfHeightUnits;
    }

    /// <summary>
    /// Orientation for a grenade or mine placed along <paramref name="direction"/>;
    /// a zero-length direction yields the identity.
    /// </summary>
    public static Matrix3f PlacementOrientation(Vector3f direction)
    {
        float length = direction.Length;

        // Guards the division below; a zero or denormal length would produce infinities or NaN.
        if (length <= float.Epsilon)
        {
            return Matrix3f.Identity;
        }

        // The direction is normalised before the launch orientation is built.
        return M203Physics.LaunchOrientation(direction / length);
    }

    /// <summary>Orientation for a body resting against a surface with the given normal.</summary>
    public static Matrix3f SurfaceOrientation(Vector3f normal)
    {
        return PlacementOrientation(normal);
    }

    /// <summary>The model id drawn for a grenade of the given explosion type.</summary>
    public static string ModelOf(GrenadeExplosionType type)
    {
        // Every explosion type other than Flashbang draws the same model.
        if (type != GrenadeExplosionType.Flashbang)
        {
            return "135_01_1";
        }

        return "137_01_1";
    }

    /// <summary>
    /// The orientation a grenade is drawn with: the spinning flight pose while it is in
    /// free flight, otherwise its stored orientation.
    /// </summary>
    public static GarnoVik.Core.Numerics.Matrix3f PresentationOrientation(
        LiveGrenade grenade,
        float alpha)
    {
        ArgumentNullException.ThrowIfNull(grenade);

        // Only free flight spins: having a body, resting, a captured landed pose or surface
        // contact each freezes the pose at Orientation.
        if (grenade.Body is null && !grenade.Resting && !grenade.LandedPoseCaptured && !grenade.SurfaceContact)
        {
            // Free flight: the spin clock advances with the ticks plus the
            // interpolation fraction.
            return FlightOrientation(grenade.TumbleTicks + alpha);
        }

        return grenade.Orientation;
    }

    public static GarnoVik.Core.Numerics.Vector3d MineContactPosition(
        GarnoVik.Core.Numerics.Vector3d contact,
        GarnoVik.Core.Numerics.Vector3f normal)
    {
        // With the offset at zero the mine sits exactly on the contact point.
        return new GarnoVik.Core.Numerics.Vector3d(
            contact.X + normal.X * MineContactOffsetUnits,
            contact.Y + normal.Y * MineContactOffsetUnits,
            contact.Z + normal.Z * MineContactOffsetUnits);
    }

    /// <summary>
    /// The in-flight spin pose: yaw and pitch turn monotonically with the clock;
    /// roll stays at 0.
    /// </summary>
    public static GarnoVik.Core.Numerics.Matrix3f FlightOrientation(float clock)
    {
        // Pitch advances at 0.63 of the yaw rate. Example: clock 10 gives yaw 3.1 and pitch 1.953
        // radians.
        return GarnoVik.Core.Numerics.Matrix3f.RotationY(clock * TumbleRadiansPerTick)
             * GarnoVik.Core.Numerics.Matrix3f.FromEngineEulerAngles(
                clock * TumbleRadiansPerTick * 0.63f,
                0f,
                0f);
    }
}
