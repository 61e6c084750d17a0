using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// One grenade explosion: the impact translation, the floor under it, and the radial damage
/// envelope the grenade resolver applies on every character in range.
/// </summary>
/// <param name="Position">The impact translation of the grenade.</param>
/// <param name="Ground">The floor under the grenade, the impact distance and normal.</param>
/// <param name="DamageFactor">The spatial damage factor of the explosion, a fraction of one.</param>
/// <param name="FullRange">The full damage area radius, in world units.</param>
/// <param name="FalloffRange">The damage falloff range, in world units, past <paramref name="FullRange"/>.</param>
/// <param name="Thrower">The character that threw the grenade, for the AI noise; <see langword="null"/> for none.</param>
/// <remarks>
/// Source: IGI 2: Covert Strike v1.3 retail binary, <c>player.dll</c>, functions
/// <c>0x100225D0</c> (<c>Grenade::ControlBounce</c>) and <c>0x10020880</c>
/// (<c>Gameplay::Character::HaveExplosion</c>).
/// </remarks>
public readonly record struct Igi2GrenadeExplosion(
    Vector3d Position,
    WorldIntersection Ground,
    float DamageFactor,
    float FullRange,
    float FalloffRange,
    IIgi2WeaponOwner? Thrower)
{
    /// <summary>The model of the explosion.</summary>
    public const string Model = "1009_01_1";

    /// <summary>The key of the detonation sound.</summary>
    public const string Sound = "explo_grenade";
}
