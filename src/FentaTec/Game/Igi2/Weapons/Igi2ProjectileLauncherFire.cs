using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Launches a projectile along the weapon's aim, unless the task is a tripwire (type 512) or
/// creates its projectile on release; a pulled pin hands its remaining fuse to the projectile.
/// </summary>
internal sealed class Igi2ProjectileLauncherFire : IIgi2FireHandler
{
    private Igi2WeaponTables _tables;

    /// <summary>
    /// The sound slot the launch sound plays in.
    /// </summary>
    internal const int FireSoundSlot = 1;

    public Igi2ProjectileLauncherFire(Igi2WeaponTables tables)
    {
        _tables = tables;
    }

    public bool HasRelease => true;

    public Igi2FireResult Fire(in Igi2FireRequest request)
    {
        // The cast throws InvalidCastException if the request carries any other task type; this
        // handler is only bound to projectile launcher tasks.
        Igi2ProjectileLauncherTask ProjectileLauncherTask = (Igi2ProjectileLauncherTask)request.FireTypeParameters;
        if (ProjectileLauncherTask.ProjectileQTaskType == 512 || ProjectileLauncherTask.CreateOnRelease)
        {
            return Igi2FireResult.Nothing;
        }

        Igi2Inventory Inventory = request.Weapon.Inventory;
        // A pulled pin keeps counting, so the projectile inherits what is left; otherwise the full
        // fuse starts at launch, e.g. 2.5 s gives 75 frames at 30 per second.
        int FuseTimer = Inventory.IsPinPulled
            ? Inventory.Timer
            : (int)((X87Single)ProjectileLauncherTask.ExplodeTimeSeconds * 30f);

        Igi2WeaponFiring Weapon = request.Weapon;
        Igi2ProjectileLaunch Launch = new(ProjectileLauncherTask.ProjectileQTaskType, request.Position, [.. request.Orientation], request.ParentSpeed, ProjectileLauncherTask.SpeedMps, ProjectileLauncherTask.EffectiveRangeMeters, request.HeldTime, request.WeaponType, _tables.Ammo(ProjectileLauncherTask.AmmoType), FuseTimer, request.Operator);
        Weapon.CreateProjectile(in Launch, ProjectileLauncherTask);

        // Clearing the pin after launch makes the next throw start a fresh fuse.
        Inventory.IsPinPulled = false;
        Inventory.Timer = 0;

        // Frames between shots at 30 per second: 60 rounds per minute gives 30 frames.
        int FireDelayFrames = (int)((X87Single)60f / ProjectileLauncherTask.RoundsPerMinute * 30f);

        request.Weapon.Effects.PlaySound(FireSoundSlot, ProjectileLauncherTask.FireSound, false);

        return new Igi2FireResult(1, FireDelayFrames, 0.1f, 1f, 0.01f, 0.01f);
    }

    public Igi2FireResult Release(in Igi2FireRequest request) => Igi2FireResult.Nothing;
}
