using FentaTec.Core.Numerics;

namespace FentaTec.Game.Weapons;

/// <summary>
/// The thrown grenade's flight constants — its body's mass, restitution and box extents, the
/// fuse, gravity, the resting speed and the tumble — and the orientations it is presented in.
/// </summary>
public static class GrenadePhysics
{
	/// <summary>The tumble accumulated per tick, in radians.</summary>
	public const float TumbleRadiansPerTick = 0.31f;

	/// <summary>The grenade body's 0.3 kg mass.</summary>
	public const float MassKilograms = 0.3f;

	/// <summary>The grenade body's 0.3 coefficient of restitution.</summary>
	public const float Restitution = 0.3f;

	/// <summary>The share of tangential velocity the grenade body keeps on a bounce.</summary>
	public const float TangentialKeep = 0.75f;

	/// <summary>Half the grenade box's 0.3 m height, in engine units.</summary>
	public const float HalfHeightUnits = 614.4f;

	/// <summary>Half the grenade box's 0.2 m width (and depth), in engine units.</summary>
	public const float HalfWidthUnits = 409.6f;

	/// <summary>The literal 4 s fuse.</summary>
	public const float FuseSeconds = 4f;

	/// <summary>That fuse in simulation ticks.</summary>
	public const int FuseTicks = 120;

	/// <summary>The gravity added per tick, in engine units.</summary>
	public const float GravityPerTick = 44.600887f;

	/// <summary>The speed the body rests below, in engine units per tick.</summary>
	public const float RestSpeedUnitsPerTick = 40.96f;

	/// <summary>The quiet window between bounce sounds, in ticks.</summary>
	public const int BounceQuietTicks = 10;

	/// <summary>
	/// The box's extent along the arriving face's unit normal: its half-extents projected onto
	/// the normal's absolute components.
	/// </summary>
	public static float SupportExtentUnits(Vector3f normal) =>
		MathF.Abs(normal.X) * HalfWidthUnits + MathF.Abs(normal.Y) * HalfWidthUnits
		+ MathF.Abs(normal.Z) * HalfHeightUnits;

	/// <summary>The model a grenade of <paramref name="type"/> renders with.</summary>
	public static string ModelOf(GrenadeExplosionType type) =>
		type == GrenadeExplosionType.Flashbang ? "137_01_1" : "135_01_1";

	/// <summary>
	/// The orientation a grenade is drawn in: the interpolated flight tumble while it flies
	/// free of any body and surface, otherwise its stored orientation.
	/// </summary>
	public static Matrix3f PresentationOrientation(LiveGrenade grenade, float alpha)
	{
		ArgumentNullException.ThrowIfNull(grenade);

		// Any body, rest, captured pose or past surface contact switches to the stored
		// orientation, so the tumble only draws while airborne.
		bool flyingFree = grenade.Body is null && !grenade.Resting && !grenade.LandedPoseCaptured && !grenade.SurfaceContact;
		// alpha adds the fraction of a tick between simulation steps, keeping the tumble smooth
		// between ticks.
		return flyingFree ? FlightOrientation(grenade.TumbleTicks + alpha) : grenade.Orientation;
	}

	/// <summary>The orientation a grenade is placed in along <paramref name="direction"/>; identity for a zero direction.</summary>
	public static Matrix3f PlacementOrientation(Vector3f direction)
	{
		float length = direction.Length;
		// Normalising first keeps the launch orientation independent of speed; a length at or
		// below float.Epsilon would divide to non-finite values, so identity is used.
		return length > float.Epsilon ? M203Physics.LaunchOrientation(direction / length) : Matrix3f.Identity;
	}

	/// <summary>The tumbling flight orientation at <paramref name="clock"/> ticks.</summary>
	public static Matrix3f FlightOrientation(float clock)
	{
		float angle = clock * TumbleRadiansPerTick;
		// The pitch turns at 0.63 of the yaw rate, e.g. 10 ticks give a 3.1 rad yaw and about 1.95
		// rad pitch.
		return Matrix3f.RotationY(angle) * Matrix3f.FromEngineEulerAngles(angle * 0.63f, 0f, 0f);
	}
}
