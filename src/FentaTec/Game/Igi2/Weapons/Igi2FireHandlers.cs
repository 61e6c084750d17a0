/*
 * Maps a task parameter object to its fire handler and implements the handler that cycles a
 * weapon's fire mode. Create builds each handler once, so every request for a given task type gets
 * the same shared instance.
 */
using FentaTec.Game.Igi2.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

public static class Igi2FireHandlers
{
    public static Func<object, IIgi2FireHandler?> Create(Igi2WeaponTables tables)
    {
        var gun = new Igi2GunFire(tables);
        var fireMode = new Igi2FireModeFire();
        var zoom = new Igi2ZoomFire();
        var knife = new Igi2KnifeFire();
        var pin = new Igi2PullPinFire();
        var launcher = new Igi2ProjectileLauncherFire(tables);
        var designator = new Igi2LaserDesignatorFire();
        // Both mine task types share one handler class, told apart only by the remote flag.
        var proximityMine = new Igi2ProximityMineFire(remote: false);
        var remoteMine = new Igi2ProximityMineFire(remote: true);
        var laserDotSwitch = new Igi2LaserDotSwitchFire();
        var medipack = new Igi2MedipackFire();
        // Objects matching no arm yield null, and when an object matches several arms the first
        // one wins.
        return parameters => parameters switch
        {
            Igi2PullPinTask => pin,
            Igi2ProjectileLauncherTask => launcher,
            Igi2KnifeTask => knife,
            Igi2GunTask => gun,
            Igi2FireModeTask => fireMode,
            Igi2ZoomTask => zoom,
            Igi2LaserDesignatorTask => designator,
            Igi2ProximityMineTask => proximityMine,
            Igi2RemoteMineTask => remoteMine,
            Igi2LaserDotSwitchTask => laserDotSwitch,
            Igi2MedipackTask => medipack,
            _ => null,
        };
    }
}

public sealed class Igi2FireModeFire : IIgi2FireHandler
{
    public bool HasRelease => false;

    public Igi2FireResult Fire(in Igi2FireRequest request)
    {
        if (request.Weapon.Inventory.Status == Igi2WeaponStatus.Ready)
        {
            var current = request.Weapon.Inventory.Current;
            if (current is not null)
            {
                // Wraps to zero past the last mode: with three modes, mode 2 becomes 3, which is
                // not below 3, so it resets to 0.
                int mode = current.ActiveFireMode + 1;
                current.ActiveFireMode = mode >= request.WeaponType.AvailableFireModes ? 0 : mode;
            }
        }
        // Nothing is returned whether or not a mode changed.
        return Igi2FireResult.Nothing;
    }

    public Igi2FireResult Release(in Igi2FireRequest request) => default;
}
