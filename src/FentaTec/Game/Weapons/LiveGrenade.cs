using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Weapons;

/// <summary>
/// One thrown grenade in flight: position/velocity (engine units per tick, positive Y up),
/// its fuse in ticks, and the blast parameters, defaulting by the grenade's type.
/// </summary>
public sealed class LiveGrenade(
	Vector3d position, Vector3f velocity, GrenadeExplosionType type,
	int fuseTicks, float? radiusMetres = null, float? falloffMetres = null, float? damageFactor = null)
{
	/// <summary>
	/// The grenade's orientation: the body transform, updated as the grenade tumbles until it
	/// comes to rest, then the surface pose.
	/// </summary>
	public Matrix3f Orientation { get; set; } = Matrix3f.Identity;

	/// <summary>The current position.</summary>
	public Vector3d Position { get; set; } = position;

	/// <summary>The position at the previous tick.</summary>
	public Vector3d PreviousPosition { get; set; } = position;

	/// <summary>The current velocity, in engine units per tick.</summary>
	public Vector3f Velocity { get; set; } = velocity;

	/// <summary>The blast type this grenade throws.</summary>
	public GrenadeExplosionType Type { get; } = type;

	/// <summary>The damage factor.</summary>
	public float DamageFactor { get; } = damageFactor
		?? (type == GrenadeExplosionType.Flashbang ? ExplosionDamage.DefaultFlashbangDamageFactor : ExplosionDamage.DefaultGrenadeDamageFactor);

	/// <summary>The blast radius, in engine units.</summary>
	public float RadiusUnits { get; } = ExplosionDamage.ToUnits(radiusMetres ?? (type == GrenadeExplosionType.Flashbang
		? ExplosionDamage.DefaultFlashbangRadiusMetres : ExplosionDamage.DefaultGrenadeRadiusMetres));

	/// <summary>The blast falloff, in engine units.</summary>
	public float FalloffUnits { get; } = ExplosionDamage.ToUnits(falloffMetres ?? (type == GrenadeExplosionType.Flashbang
		? ExplosionDamage.DefaultFlashbangFalloffMetres : ExplosionDamage.DefaultGrenadeFalloffMetres));

	/// <summary>The remaining fuse, in ticks.</summary>
	public int FuseTicks { get; set; } = fuseTicks;

	/// <summary>True once the body reported resting, ending the bounce simulation.</summary>
	public bool Resting { get; set; }

	/// <summary>True once the grenade has arrived on a surface at least once.</summary>
	public bool SurfaceContact { get; set; }

	/// <summary>True once the resting pose has been captured.</summary>
	public bool LandedPoseCaptured { get; set; }

	/// <summary>The ticks of tumble accumulated in flight.</summary>
	public int TumbleTicks { get; set; }

	/// <summary>True once the close-arrival bounce sound has played.</summary>
	public bool BounceSounded { get; set; }

	/// <summary>Ticks since the grenade last arrived on a surface.</summary>
	public int TicksSinceContact { get; set; }

	/// <summary>The dynamic body while the physics runtime simulates it.</summary>
	public RetailPhysicsObjectBody? Body { get; set; }

	/// <summary>The last physics tick that emitted a bounce (de-duplicates a body step over multiple render frames).</summary>
	public int LastBounceTick { get; set; }

	/// <summary>The grenade's collision model.</summary>
	public RetailRayModel? Solid { get; set; }
}
