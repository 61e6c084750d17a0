using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Player;

// Arms the player: carries single weapons, or every weapon of a roster that the player does
// not already carry, each with its calibre's ammunition when one is registered.
//
internal static class PlayerArsenal
{
    // Carry `weapon` with `ammo`; returns false when there are no player weapons.
    //
    internal static bool Carry(PlayerWeapons? weapons, WeaponType weapon, AmmoType? ammo)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        if (weapons is null) return false;
        weapons.Carry(weapon, ammo);
        return true;
    }

    // Ensure every weapon of the roster is carried and in the cycle. Returns how many were added.
    //
    internal static int EnsureAllWeapons(
        PlayerWeapons? weapons,
        IReadOnlyList<WeaponType> roster,
        AmmoTypeRegistry ammunition)
    {
        ArgumentNullException.ThrowIfNull(roster);
        ArgumentNullException.ThrowIfNull(ammunition);
        if (weapons is null) return 0;
        int added = 0;
        foreach (var weapon in roster)
        {
            // Weapons already carried are skipped, so calling again adds nothing and keeps their
            // current ammunition.
            if (weapons.HasWeapon(weapon.WeaponId)) continue;
            // A calibre with no registered ammunition still gets the weapon carried, with null
            // ammunition.
            var calibre = ammunition.TryGetByCalibre(weapon.CalibreId, out var ammo) ? ammo : null;
            weapons.Carry(weapon, calibre);
            // Carrying alone is not relied on to put the weapon in the cycle; this makes it
            // selectable.
            weapons.EnsureCycleContains(weapon.WeaponId);
            added++;
        }
        return added;
    }
}
