using FentaTec.Game.Player;

namespace FentaTec.Game.Weapons;

/// <summary>
/// How a held weapon occupies the hero's stowage, and whether one may be carried to join those
/// already held: each slot holds one weapon, and a different carried weapon in the same slot
/// is in the way; counted and free weapons never displace a carried one.
/// </summary>
public static class CarrySlots
{
	/// <summary>The script-data ids of the weapons carried as sub-machineguns.</summary>
	private static readonly HashSet<string> SubMachineGuns = new(StringComparer.OrdinalIgnoreCase)
	{
		"WEAPON_ID_UZI", "WEAPON_ID_UZIX2", "WEAPON_ID_MP5SD", "WEAPON_ID_MP5",
		"WEAPON_ID_MAC10", "WEAPON_ID_SMG2", "WEAPON_ID_TYPE64SMG"
	};

	/// <summary>The slot a weapon is carried in.</summary>
	public static CarrySlot Of(WeaponType weapon)
	{
		ArgumentNullException.ThrowIfNull(weapon);

		// Only guns listed by script id count as sub-machineguns; every other gun and every
		// shotgun share the primary slot.
		return weapon.Category switch
		{
			WeaponCategory.Knife => CarrySlot.Knife,
			WeaponCategory.Pistol => CarrySlot.Secondary,
			WeaponCategory.Gun => SubMachineGuns.Contains(weapon.ScriptId) ? CarrySlot.SubMachinegun : CarrySlot.Primary,
			WeaponCategory.Shotgun => CarrySlot.Primary,
			WeaponCategory.Grenade or WeaponCategory.Medipack or WeaponCategory.ProximityMine => CarrySlot.Counted,
			_ => CarrySlot.Free,
		};
	}

	/// <summary>
	/// The single-incumbent displacement choice: the held weapon whose slot <paramref name="weapon"/>
	/// would claim, or <see langword="null"/> when no incumbent stands in its way — the slot is
	/// empty, it is <see cref="CarrySlot.Counted"/> (which joins the set) or <see cref="CarrySlot.Free"/>
	/// (which takes no slot), or only the very same weapon already fills it.
	/// </summary>
	public static CarriedWeapon? InTheWay(PlayerWeapons weapons, WeaponType weapon)
	{
		ArgumentNullException.ThrowIfNull(weapons);

		CarrySlot slot = Of(weapon);

		// A free weapon takes no slot; a counted item stacks into the set beside the primaries
		// alike — neither ever displaces a carried weapon.
		if (slot is CarrySlot.Counted or CarrySlot.Free)
			return null;

		// The first carried weapon found in the same slot is returned, even if several occupy it;
		// a carried weapon with the same id never blocks its own pickup.
		foreach (CarriedWeapon carried in weapons.Carried)
			if (carried.Weapon.WeaponId != weapon.WeaponId && Of(carried.Weapon) == slot)
				return carried;

		return null;
	}

	/// <summary>
	/// Whether the hero admits one more of <paramref name="weapon"/>: a displaced one asks
	/// whether its slot is free (<see cref="InTheWay"/>); a counted one stacks up to the carried
	/// <paramref name="ammo"/>'s round limit.
	/// </summary>
	public static bool Admits(PlayerWeapons weapons, WeaponType weapon, AmmoType? ammo)
	{
		ArgumentNullException.ThrowIfNull(weapons);
		ArgumentNullException.ThrowIfNull(weapon);

		if (Of(weapon) == CarrySlot.Counted)
		{
			// Without an ammo type there is no limit; a negative limit also means unlimited.
			int limit = ammo is null ? -1 : weapons.Ammunition.Limit(ammo.AmmoId);
			// ammo is non-null here whenever limit is not negative, since a null ammo gives -1 and
			// short-circuits. Stacking stops once the count reaches the limit, e.g. limit 3 admits
			// counts 0-2.
			return limit < 0 || weapons.Ammunition.Count(ammo!.AmmoId) < limit;
		}

		return InTheWay(weapons, weapon) is null;
	}
}
