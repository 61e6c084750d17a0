using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Pickups;

/// <summary>
/// The gun pickup's placed state: what it is, where it lies, how it moves and the ammunition it
/// carries.
/// </summary>
public sealed partial class Igi2GunPickup
{
	/// <summary>Fall speed lost each step, before any trace.</summary>
	public const float FallGravity = 40.96f;

	/// <summary>Share of the speed left along a surface that rubbing takes off each step.</summary>
	public const float Friction = 0.2f;

	/// <summary>The least reach a gun is picked up from, whatever its model size.</summary>
	public const float MinimumReach = 4096f;

	/// <summary>How far above the eyes, beyond the reach, a gun can still be picked up.</summary>
	public const float HeightReach = 4096f;

	/// <summary>The item that lies flat, floats on water and comes back up out of it.</summary>
	public const string FlatWeaponId = "WEAPON_ID_MEDIPACK";

	/// <summary>The respawn time saved for a gun whose node gives none.</summary>
	public const string DefaultRespawnTime = "0";

	/// <summary>The respawn ticks saved with every gun.</summary>
	public const int DefaultRespawnTicks = 0;

	/// <summary>Terrain, water, splines, rigid objects and forests stop a falling gun; bodies do not.</summary>
	public const uint FallGroups = Igi2CollisionWorld.TerrainGroup | Igi2Water.Group | Igi2CollisionWorld.SplineGroup
		| Igi2RigidObject.RigidGroup | Igi2CollisionWorld.ForestGroup;

	/// <summary>The sight line to a gun is blocked by terrain, splines, rigid objects and forests.</summary>
	public const uint SightGroups = Igi2CollisionWorld.TerrainGroup | Igi2CollisionWorld.SplineGroup
		| Igi2RigidObject.RigidGroup | Igi2CollisionWorld.ForestGroup;

	/// <summary>Horizontal and upward speed per step of a gun thrown away.</summary>
	public const float LongThrowSpeed = 204.8f;

	/// <summary>Horizontal and upward speed per step of a gun let fall.</summary>
	public const float ShortThrowSpeed = 81.92f;

	/// <summary>The fall speed is never let below this per step.</summary>
	public static readonly float SpeedLimitDown;

	private readonly int[] _ammoForFireType = new int[Igi2WeaponTypeTask.FireTypeSlots];

	/// <summary>Four side rays, one down and one up, traced each step of a fall.</summary>
	private readonly WorldLineTrace _fall = new(6);

	/// <summary>Builds a gun lying still where it was placed, loaded with one clip and one clip of spare
	/// ammunition for each fire type.</summary>
	public Igi2GunPickup(Igi2GunPickupTask? task, Igi2WeaponTypeTask weaponType, Igi2WeaponTables? tables,
		Vector3d position, IReadOnlyList<float> orientation, float modelRadius)
	{
		ArgumentNullException.ThrowIfNull(weaponType);
		ArgumentNullException.ThrowIfNull(orientation);
		Task = task;
		WeaponType = weaponType;
		Tables = tables;
		Position = position;
		for (int i = 0; i < Orientation.Length; i++)
			Orientation[i] = orientation[i];
		ModelRadius = modelRadius;
		if (tables is not null)
		{
			AmmoInClip = weaponType.AmmoInfo(0, tables).RoundsPerClip;
			for (int i = 0; i < _ammoForFireType.Length; i++)
			{
				Igi2FireTypeAmmo ammo = weaponType.AmmoInfo(i, tables);
				_ammoForFireType[i] = ammo.AmmoType is null ? 0 : ammo.RoundsPerClip;
			}
		}
	}

	/// <summary>
	/// A gun thrown or dropped by a body: it leaves along <paramref name="throwGamma"/>, farther when
	/// not thrown short, and carries the given clip and ammunition (none where no counts are given).
	/// </summary>
	public static Igi2GunPickup Thrown(Igi2WeaponTypeTask weaponType, Igi2WeaponTables tables, Vector3d position,
		IReadOnlyList<float> orientation, float throwGamma, bool isMoving, bool isThrowShort, int ammoInClip,
		IReadOnlyList<int>? ammoForFireType, float modelRadius)
	{
		Igi2GunPickup gun = new(null, weaponType, tables, position, orientation, modelRadius)
		{
			AmmoInClip = ammoInClip,
			IsMoving = isMoving,
		};
		for (int i = 0; i < gun._ammoForFireType.Length; i++)
			gun._ammoForFireType[i] = ammoForFireType is not null && i < ammoForFireType.Count ? ammoForFireType[i] : 0;
		float speed = isThrowShort ? ShortThrowSpeed : LongThrowSpeed;
		gun.Speed = new Vector3f(((X87Single)X87Single.Cos((X87Single)throwGamma).F * (X87Single)speed).F,
			((X87Single)X87Single.Sin((X87Single)throwGamma).F * (X87Single)speed).F, speed);
		return gun;
	}

	/// <summary>The node that placed the gun; null for a thrown or restored gun.</summary>
	public Igi2GunPickupTask? Task { get; }

	/// <summary>The task a gun without a node is saved under; null saves it with the level.</summary>
	public GameTask? Holder { get; init; }

	/// <summary>The id the gun is saved with.</summary>
	public int LevelId { get; set; } = -1;

	public Igi2WeaponTypeTask WeaponType { get; }

	/// <summary>The weapon catalogue the gun's ammunition is read from, if known.</summary>
	public Igi2WeaponTables? Tables { get; }

	/// <summary>The weapon type's place in the catalogue, -1 where it is not there.</summary>
	public int WeaponNumber => Tables is { } tables ? IndexOf(tables.WeaponTypes, WeaponType) : -1;

	public Vector3d Position { get; set; }

	/// <summary>The gun's frame, nine floats in row order.</summary>
	public float[] Orientation { get; } = [1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f];

	public Vector3f Scale { get; set; } = new(1f, 1f, 1f);

	/// <summary>The bound of the gun's model at scale 1.</summary>
	public float ModelRadius { get; }

	/// <summary>The normal of the ground the gun last lay on; straight up until it lands.</summary>
	public Vector3f GroundNormal { get; set; } = new(0f, 0f, 1f);

	/// <summary>Speed per step.</summary>
	public Vector3f Speed { get; set; }

	public int AmmoInClip { get; set; }

	/// <summary>Whether the gun is still falling or sliding.</summary>
	public bool IsMoving { get; set; }

	/// <summary>Whether the gun has touched ground since it was thrown.</summary>
	public bool IsLanded { get; set; }

	/// <summary>Whether the gun has been taken or removed.</summary>
	public bool IsDelete { get; set; }

	/// <summary>Whether a task or dynamic driver steps the gun, so the list's own run leaves it.</summary>
	public bool IsDriven { get; set; }

	private static int IndexOf(IReadOnlyList<Igi2WeaponTypeTask> types, Igi2WeaponTypeTask type)
	{
		for (int i = 0; i < types.Count; i++)
		{
			if (ReferenceEquals(types[i], type))
				return i;
		}
		return -1;
	}
}
