using FentaTec.Core.Numerics;

namespace FentaTec.Game.Weapons;

/// <summary>One thrown grenade's fuse ran out: where, what type, and its damage and blast parameters.</summary>
/// <param name="Position">The detonation point (the grenade's body origin).</param>
/// <param name="Type">The grenade's blast type — which model, sound and flash effect apply.</param>
/// <param name="DamageFactor">The damage factor.</param>
/// <param name="RadiusUnits">The blast radius, in engine units.</param>
/// <param name="FalloffUnits">The blast falloff, in engine units.</param>
public readonly record struct GrenadeDetonation(
	Vector3d Position, GrenadeExplosionType Type,
	float DamageFactor, float RadiusUnits, float FalloffUnits);
