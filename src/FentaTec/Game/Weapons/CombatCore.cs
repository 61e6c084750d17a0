/*
 * Declares what can be shot, hit by weapons or explosions, or asked about weapon collision, and
 * the three outcomes of a gun shot.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Weapons;

public interface IShootableBody
{
    FentaTec.Engine.Tasks.GameTask Task { get; }

    /// <summary>
    /// hit is an out value, so every implementation must assign it whatever it returns.
    /// </summary>
    bool TryMeet(Vector3d origin, Vector3d target, out HumanHit hit);
}

public interface IWeaponHitTarget
{
    void WeaponHit(in WeaponHit hit);
}

public interface IExplosionHitTarget
{
    void ExplosionHit(in ExplosionHit hit);
}

public interface IWeaponCollisionTarget
{
    bool EvaluateWeaponCollision(in WeaponCollisionQuery query);
}

public enum GunShotImpact
{
    Stopped,
    Penetrated,
    Deflected
}
