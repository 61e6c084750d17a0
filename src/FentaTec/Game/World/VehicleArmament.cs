/*
 * Holds one vehicle's armament: its legacy weapon type, its gun states and a fresh AI combat
 * object.
 */
using System.Collections.Generic;
using FentaTec.Game.Ai;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.World;

internal sealed class VehicleArmament(WeaponType legacyWeapon, List<VehicleGunState> guns)
{
	public AiVehicleCombat Sight { get; } = new();
	public WeaponType LegacyWeapon { get; } = legacyWeapon;
	public List<VehicleGunState> Guns { get; } = guns;
	public bool Seated { get; set; }
}
