/*
 * Tracks one vehicle gun while it runs: a turret built from the gun's mount, cooldown, ammunition,
 * firing counters, and the mount and weapon poses.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;

namespace FentaTec.Game.World;

internal sealed class VehicleGunState(VehicleGun gun)
{
	public VehicleGun Gun { get; } = gun;
	public VehicleGunTurret Turret { get; } = new(gun.Mount);
	public int Cooldown { get; set; }
	/// <summary>
	/// Starts at the mount's ammunition value, read once when this state is built.
	/// </summary>
	public int Ammunition { get; set; } = gun.Mount.Ammunition;
	public int RoundsThisPull { get; set; }
	public bool Hold { get; set; }
	public int RoundsFiredThisTick { get; set; }
	public int ShotSequence { get; set; }
	public Vector3d MountPosition { get; set; }
	public Matrix3f MountOrientation { get; set; } = Matrix3f.Identity;
	public Vector3d WeaponPosition { get; set; }
	public Matrix3f WeaponOrientation { get; set; } = Matrix3f.Identity;
}
