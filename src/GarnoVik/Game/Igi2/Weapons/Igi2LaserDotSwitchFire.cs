namespace GarnoVik.Game.Igi2.Weapons;

/// <summary>
/// Fire and release (<c>igi2sp.exe</c> <c>0x49BE20</c> / <c>0x49C95F</c> toggle the held laser dot): the toggle is
/// mode-independent state on the wielding operator, not a scenario-task parameter.
/// </summary>
internal sealed class Igi2LaserDotSwitchFire : IIgi2FireHandler
{
    public bool HasRelease => true;

    public Igi2FireResult Fire(in Igi2FireRequest request) => Igi2FireResult.Nothing;

    public Igi2FireResult Release(in Igi2FireRequest request)
    {
        // The toggle happens on release only, so one press and release flips the dot once; with no
        // held item nothing changes.
        Igi2WeaponItem? item = request.Weapon.Inventory.Current;
        if (item is not null)
            item.IsLaserDotOn = !item.IsLaserDotOn;
        return Igi2FireResult.Nothing;
    }
}
