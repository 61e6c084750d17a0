using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>The world-side callback Igi2 weapon uses to release grenades.</summary>
public interface IIgi2GrenadeWorld
{
    /// <summary>
    /// Takes over a grenade built by Igi2GrenadeThrow.Of. The projectile launches below default to
    /// doing nothing, so an implementation only has to handle grenades.
    /// </summary>
    void Launch(in Igi2GrenadeThrow grenade);

    /// <summary>Ballistic launch.</summary>
    void LaunchImpact(in Igi2ProjectileLaunch launch, GameTask fireType)
    {
    }

    /// <summary>Missile launch.</summary>
    void LaunchMissile(in Igi2ProjectileLaunch launch, GameTask fireType)
    {
    }
}

/// <summary>Placeholder world: grenade throws are dropped.</summary>
public sealed class Igi2NoGrenades : IIgi2GrenadeWorld
{
    /// <summary>
    /// Ignores the grenade on purpose, so a throw with this world leaves nothing behind.
    /// </summary>
    public void Launch(in Igi2GrenadeThrow grenade)
    {
    }
}
