using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Per-patrol marksman state. A body beside a stationary gun mounts it once a target has
/// stayed inside the gun's cone for a grace window. A mounted gun is kept through brief
/// concealment; a target that stays out of the cone for the grace window dismounts the gun.
/// </summary>
public sealed class AiGunnerCombat
{
    /// <summary>
    /// Ticks of grace before an in-cone target is mounted, or before an out-of-cone target
    /// dismounts the gun.
    /// </summary>
    public const int ConeGraceTicks = 30;

    /// <summary>
    /// The owner is the identity passed to the gun's mount and dismount calls, so it must stay the
    /// same object for the life of this state.
    /// </summary>
    private readonly object _owner;
    private AiStationaryGun? _mounted;
    /// <summary>
    /// Starts full so the first in-cone target still waits the whole window before the gun is
    /// mounted.
    /// </summary>
    private int _coneTicks = ConeGraceTicks;

    public AiGunnerCombat(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
    }

    /// <summary>The gun the body is bound to while aiming/firing;
    /// <c>null</c> when unmounted.</summary>
    public AiStationaryGun? MountedGun => _mounted;

    public bool IsMounted => _mounted is not null;

    public int ConeTicks => _coneTicks;

    /// <summary>Open a contact: fresh grace window.</summary>
    public void Begin() => _coneTicks = ConeGraceTicks;

    /// <summary>Mount <paramref name="gun"/> immediately. Returns whether the bind took.</summary>
    public bool MountImmediately(AiStationaryGun gun)
    {
        ArgumentNullException.ThrowIfNull(gun);
        // A body holds at most one gun, so binding a different gun first gives up the current one.
        if (_mounted is not null && !ReferenceEquals(_mounted, gun))
        {
            _mounted.Dismount(_owner);
            _mounted = null;
        }

        if (!gun.TryMount(_owner))
        {
            // A refused mount restarts the window rather than leaving a partly spent count behind.
            _coneTicks = ConeGraceTicks;
            return false;
        }

        _mounted = gun;
        _coneTicks = ConeGraceTicks;
        return true;
    }

    /// <summary>The tick's gun decision: whether to fire the carried or the mounted weapon,
    /// and whether the gun was mounted or dismounted this tick.</summary>
    public AiGunnerCommand Update(AiStationaryGun? gun, Vector3d target, bool hasDetectionSlot)
    {
        if (!hasDetectionSlot)
        {
            // Captured before End clears the mount, so the command can still report a dismount.
            bool wasMounted = IsMounted;
            End();
            return new AiGunnerCommand(MountChannelValue: wasMounted ? 1f : null, DismountedThisTick: wasMounted, Ended: true);
        }

        // A gun other than the mounted one releases the mount.
        if (_mounted is not null && !ReferenceEquals(_mounted, gun))
        {
            _mounted.Dismount(_owner);
            _mounted = null;
        }

        // A gun held by another body never counts as in cone, so this body keeps its carried
        // weapon instead of competing for it.
        bool inCone = gun is not null
            && (!gun.IsOccupied || gun.IsOccupiedBy(_owner))
            && gun.Contains(target);

        if (_mounted is null)
        {
            // Unmounted: an in-cone target is only mounted once the grace window has run out;
            // until then the carried weapon is used.
            if (!inCone)
            {
                _coneTicks = ConeGraceTicks;
                return new AiGunnerCommand(RunCarriedWeapon: true);
            }

            // With the default of 30, the target must be in cone on 31 ticks in a row: 30
            // decrements, then the mount on the next tick.
            if (_coneTicks != 0)
            {
                _coneTicks--;
                return new AiGunnerCommand(RunCarriedWeapon: true);
            }

            if (!gun!.TryMount(_owner))
            {
                _coneTicks = ConeGraceTicks;
                return new AiGunnerCommand(RunCarriedWeapon: true);
            }

            _mounted = gun;
            _coneTicks = ConeGraceTicks;
            // The mount channel carries the gun's task id; a dismount sends 1 on the same channel.
            return new AiGunnerCommand(MountChannelValue: (float)gun.TaskId, MountedThisTick: true);
        }

        // Mounted: an out-of-cone target only lets go of the gun once it stays out for the
        // grace window.
        if (inCone)
        {
            // Any in-cone tick refills the window, so only an unbroken run of out-of-cone ticks
            // dismounts.
            _coneTicks = ConeGraceTicks;
            return new AiGunnerCommand(RunMountedWeapon: true);
        }

        if (_coneTicks != 0)
        {
            _coneTicks--;
            return new AiGunnerCommand(RunMountedWeapon: true);
        }

        _mounted.Dismount(_owner);
        _mounted = null;
        return new AiGunnerCommand(MountChannelValue: 1f, DismountedThisTick: true);
    }

    public void End()
    {
        // Does nothing when unmounted, so it can be called more than once.
        _mounted?.Dismount(_owner);
        _mounted = null;
    }
}

/// <summary>The per-tick combat-branch decision of <see cref="AiGunnerCombat"/>.</summary>
public readonly record struct AiGunnerCommand(
    bool RunCarriedWeapon = false,
    bool RunMountedWeapon = false,
    float? MountChannelValue = null,
    bool MountedThisTick = false,
    bool DismountedThisTick = false,
    bool Ended = false);
