using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Pulls a grenade's pin: arms the inventory's fuse timer from the task's explode time, with no
/// fire delay.
/// </summary>
internal sealed class Igi2PullPinFire : IIgi2FireHandler
{
    /// <summary>
    /// The recoil kick of pulling the pin.
    /// </summary>
    internal const float Kick = 0.01f;

    internal const float KickDamping = 0.1f;

    public bool HasRelease => false;

    public Igi2FireResult Fire(in Igi2FireRequest request)
    {
        Igi2PullPinTask Task = (Igi2PullPinTask)request.FireTypeParameters;

        Igi2Inventory Inventory = request.Weapon.Inventory;
        // The launcher reads this flag and Timer on the next throw and resets both afterwards.
        Inventory.IsPinPulled = true;
        // Fuse in frames at 30 per second, e.g. 3 s gives 90; the launcher hands whatever remains
        // to the projectile.
        Inventory.Timer = (int)((X87Single)Task.ExplodeTimeSeconds * 30f);

        // Zero shots and zero fire delay, so pulling the pin lets the throw follow at once.
        return new Igi2FireResult(0, 0, KickDamping, 1f, Kick, Kick);
    }

    public Igi2FireResult Release(in Igi2FireRequest request) => Igi2FireResult.Nothing;
}
