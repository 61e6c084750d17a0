namespace FentaTec.Game.Weapons;

/// <summary>
/// The splash-damage law for a detonating body (<c>EntityExplosionDamage</c>,
/// <c>DamagePlaneGetDose</c>): the distance from the blast centre, less the target's body
/// radius — one third of its collision radius — and the blast's nominal radius, gives the
/// dose: the full damage factor within the radius, shrinking linearly to <c>0</c> across the
/// blast's falloff. The defaults are the grenade's radius 7 m and falloff 4 m, and the
/// flashbang's radius 10 m and falloff 15 m.
/// </summary>
public static class ExplosionDamage
{
	/// <summary>The body zone splash damage is dealt to.</summary>
	public const int Zone = 13;

	/// <summary>The share of the collision radius that counts as the target's body radius.</summary>
	public const float BodyRadiusScale = 1f / 3f;

	/// <summary>In-game units per metre.</summary>
	public const float UnitsPerMetre = 4096f;

	/// <summary>The grenade's damage factor.</summary>
	public const float DefaultGrenadeDamageFactor = 1.3f;

	/// <summary>The grenade's nominal blast radius, in metres.</summary>
	public const float DefaultGrenadeRadiusMetres = 7f;

	/// <summary>The grenade's falloff, in metres.</summary>
	public const float DefaultGrenadeFalloffMetres = 4f;

	/// <summary>The flashbang's nominal blast radius, in metres.</summary>
	public const float DefaultFlashbangRadiusMetres = 10f;

	/// <summary>The flashbang's falloff, in metres.</summary>
	public const float DefaultFlashbangFalloffMetres = 15f;

	/// <summary>The flashbang's damage factor.</summary>
	public const float DefaultFlashbangDamageFactor = 1f;

	/// <summary>
	/// The splash dose at a distance from the target's centre — <paramref name="distanceInUnits"/>
	/// being straight-line from the blast centre — exactly as the call site composes it.
	/// </summary>
	public static float Dose(float distanceInUnits, float bodyRadiusInUnits, float radiusInUnits,
		float falloffInUnits, float damageFactor)
	{
		// Distance minus the target's body radius minus the blast radius: the full dose
		// inside the radius, nothing at or past the falloff, a linear share in between.
		float remaining = distanceInUnits - bodyRadiusInUnits - radiusInUnits;
		// Inside the radius the dose is the full factor, e.g. grenade at radius 28672 units.
		if (remaining < 0f)
			return damageFactor;

		// Example: falloff 16384, remaining 8192, factor 1.3 gives (16384-8192)*1.3/16384 = 0.65;
		// at remaining 16384 or more it is 0.
		return remaining >= falloffInUnits ? 0f : (falloffInUnits - remaining) * damageFactor / falloffInUnits;
	}

	/// <summary>The body radius damage is measured to: one third of the collision radius.</summary>
	public static float EffectiveBodyRadius(float collisionRadiusInUnits) => collisionRadiusInUnits * BodyRadiusScale;

	/// <summary>Converts metres to the engine's units.</summary>
	public static float ToUnits(float metres) => metres * UnitsPerMetre;
}
