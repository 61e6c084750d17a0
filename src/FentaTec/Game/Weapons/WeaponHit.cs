using FentaTec.Core.Numerics;
using FentaTec.Game.Player;

namespace FentaTec.Game.Weapons;

/// <summary>
/// One damage impact, as the runtime host resolved it. <see cref="Bone"/>
/// defaults to -1, and <see cref="Context"/> is an opaque host handle.
/// </summary>
/// <param name="ShotVector">The aim line's direction up to the hit.</param>
/// <param name="Shooter">The firing object, else null.</param>
/// <param name="Context">The firing origin as the host resolved it.</param>
/// <param name="Credit">The tally the shot is credited to, if any.</param>
public readonly record struct WeaponHit(
    Vector3d Position,
    Vector3f Normal,
    float Damage,
    Vector3f ShotVector,
    object? Shooter,
    object? Context,
    WeaponCategory Category = WeaponCategory.Gun,
    int Bone = -1,
    ShotTally? Credit = null);
