/*
 * Moves a loose gun through the world one step at a time, decides whether someone may take it, and
 * saves or restores its state. Fall fills the shared _fall buffer with six segments: four side
 * probes laid flat against GroundNormal and pushed ahead by the speed, plus one long probe down
 * and one up. It traces them, pushes the gun back out of whatever the side probes hit, and slows
 * the speed against hit normals through Rub. When the ground is close it lands the gun and turns
 * it to lie along the ground with LieAlong. IsAbleToPickup, Offer and Pickup check reach and
 * sight, then hand the gun over. WriteState and Saved.Read must walk the same field order.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Physics;
using FentaTec.Game.Saves;
using System.Linq;

namespace FentaTec.Game.Igi2.Pickups;

/// <summary>
/// Living loose-gun pickup: its placed state and game-owned physics.
/// </summary>
public sealed partial class Igi2GunPickup : ISavedState
{
	/// <summary>
	/// SpeedLimitDown is the lowest vertical speed Fall allows; for example, a vertical speed of
	/// -1500 leaves a step as -1228.8.
	/// </summary>
	static Igi2GunPickup()
	{
		SpeedLimitDown = -1228.8f;
	}

	/// <summary>Ammo counts carried by the gun, one per fire type.</summary>
	public IReadOnlyList<int> AmmoForFireType => _ammoForFireType;

	/// <summary>One physics step of the moving gun.</summary>
	public void Fall(IIgi2CollisionQuery world, IgiRandom random, Action<string, Vector3d> playSound)
	{
		// Nulls are rejected before the moving check, so even a resting gun throws on them.
		ArgumentNullException.ThrowIfNull(world);
		ArgumentNullException.ThrowIfNull(random);
		ArgumentNullException.ThrowIfNull(playSound);
		if (!IsMoving)
			return;

		// Gravity is taken from the vertical speed before probing, so the probes end where this
		// step's accelerated motion would carry the gun.
		float sx = Speed.X, sy = Speed.Y, sz = ((X87Single)Speed.Z - (X87Single)FallGravity).F;
		// The largest of the three Scale components times ModelRadius gives the probe radius; for
		// example, scale (1, 2, 1.5) gives 2 × ModelRadius.
		float scale = Scale.Y <= Scale.Z ? Scale.Z : Scale.Y;
		float radius = ((X87Single)(scale >= Scale.X ? scale : Scale.X) * (X87Single)ModelRadius).F;
		Vector3f gn = GroundNormal;
		float p08Z = ((X87Single)gn.Z * (X87Single)0f).F, p08X = ((X87Single)gn.X * (X87Single)0f).F, p08Y = ((X87Single)gn.Y * (X87Single)0f).F;
		// middle and lower project (0, ±radius, 0) onto GroundNormal, and upper and below project
		// (0, 0, ±819.2). The lateral entries subtract that projection, leaving only the part that
		// lies in the ground plane. With gn = (0, 0, 1), probe 0 becomes (0, radius, 0) and probe
		// 1 becomes (0, 0, 0).
		X87Single middle = (X87Single)radius * (X87Single)gn.Y + (X87Single)p08X + (X87Single)p08Z;
		X87Single upper = (X87Single)gn.Z * (X87Single)819.2f + (X87Single)p08Y + (X87Single)p08X;
		X87Single lower = -(X87Single)radius * (X87Single)gn.Y + (X87Single)p08X + (X87Single)p08Z;
		X87Single below = (X87Single)p08Y - (X87Single)gn.Z * (X87Single)819.2f + (X87Single)p08X;

		Vector3d start = Position;
		(double dx, double dy, double dz)[] lateral =
		[
			(-((X87Single)gn.X * middle).Value, ((X87Single)radius - (X87Single)((X87Single)gn.Y * middle).F).Value, -((X87Single)gn.Z * middle).F),
			(-((X87Single)gn.X * upper).Value, -((X87Single)gn.Y * upper).F, ((X87Single)819.2f - (X87Single)((X87Single)gn.Z * upper).F).Value),
			(-((X87Single)gn.X * lower).Value, (-(X87Single)radius - (X87Single)((X87Single)gn.Y * lower).F).Value, -((X87Single)gn.Z * lower).F),
			(-((X87Single)gn.X * below).Value, -((X87Single)gn.Y * below).F, ((X87Single)(-819.2f) - (X87Single)((X87Single)gn.Z * below).F).Value)
		];
		// Each side probe starts at the current position and ends at that position plus its
		// in-plane offset plus this step's speed.
		for (int i = 0; i < 4; i++)
		{
			_fall.Starts[i] = start;
			_fall.Ends[i] = new Vector3d(((X87Single)lateral[i].dx + (X87Single)start.X + (X87Single)sx).Value,
				((X87Single)lateral[i].dy + (X87Single)start.Y + (X87Single)sy).Value,
				((X87Single)lateral[i].dz + (X87Single)start.Z + (X87Single)sz).Value);
		}
		// Probes 4 and 5 ignore the speed: they reach 8192 below and 20480 above to find ground
		// and ceiling.
		_fall.Starts[4] = start;
		_fall.Starts[5] = start;
		_fall.Ends[4] = new Vector3d(start.X, start.Y, ((X87Single)start.Z - (X87Single)8192d).Value);
		_fall.Ends[5] = new Vector3d(start.X, start.Y, ((X87Single)start.Z + (X87Single)20480d).Value);
		// TraceLines fills _fall.Intersections in probe order. _fall is reused on every call, so
		// every entry the code reads is rewritten here first.
		_fall.Evaluator = this;
		world.TraceLines(_fall, FallGroups);

		WorldIntersection ground = _fall.Intersections[4], ceiling = _fall.Intersections[5];
		// When nothing is hit, the speed is applied unchanged after the gravity and the downward
		// clamp.
		bool anyHit = _fall.Intersections[0].IsHit || _fall.Intersections[1].IsHit
			|| _fall.Intersections[2].IsHit || _fall.Intersections[3].IsHit || _fall.Intersections[4].IsHit || _fall.Intersections[5].IsHit;
		if (anyHit)
		{
			X87Single ox = (X87Single)0f, oy = (X87Single)0f;
			float offZ = 0f;
			int count = 0;
			// A gun whose weapon id matches FlatWeaponId lands on water, is lifted out of water
			// hit from above, and is never tilted by LieAlong.
			bool isFlat = string.Equals(WeaponType.WeaponId, FlatWeaponId, StringComparison.Ordinal);
			for (int i = 0; i < 4; i++)
			{
				WorldIntersection lateralHit = _fall.Intersections[i];
				// Terrain and water hits on side probes are ignored; only other colliders push the
				// gun back or slow it.
				if (!lateralHit.IsHit || lateralHit.HitObject is Igi2TerrainCollider or Igi2WaterBody)
					continue;
				Vector3f normal = Unit(lateralHit.Normal);
				lateralHit.Normal = normal;
				// When the speed runs into the surface (dot < 0), Rub removes the part along the
				// normal. For example, normal (1, 0, 0) and speed (-10, 0, 0) give dot -10 and sx
				// = -10 - (-10) = 0. When dot ≥ 0, the normal is flipped, so Rub adds normal × dot
				// instead.
				X87Single dot = (X87Single)normal.X * (X87Single)sx + (X87Single)normal.Y * (X87Single)sy + (X87Single)sz * (X87Single)normal.Z;
				Vector3f reflected = !(dot.Value >= 0d) ? normal : new Vector3f(normal.X * -1f, normal.Y * -1f, normal.Z * -1f);
				(sx, sy, sz) = Rub(sx, sy, sz, reflected, dot);
				count++;
				// Each hit adds the gap from its probe's end to the hit point; the gun's start is
				// later moved by this total, or by the average when several probes hit.
				ox = ox + (X87Single)lateralHit.Position.X - (X87Single)_fall.Ends[i].X;
				oy = oy + (X87Single)((X87Single)lateralHit.Position.Y - (X87Single)_fall.Ends[i].Y).F;
				offZ = ((X87Single)((X87Single)lateralHit.Position.Z - (X87Single)_fall.Ends[i].Z).F + (X87Single)offZ).F;
			}
			// With one hit the gap is used as it is; with none the offsets stay zero and start
			// does not move.
			if (count > 1)
			{
				X87Single inv = (X87Single)1d / (X87Single)(double)count;
				ox *= inv;
				oy *= inv;
				offZ = (inv * (X87Single)offZ).F;
			}
			start = new Vector3d((ox + (X87Single)start.X).Value, (oy + (X87Single)start.Y).Value, ((X87Single)offZ + (X87Single)start.Z).Value);
			// Water counts as ground only for the flat weapon.
			if (ground.IsHit && (ground.HitObject is not Igi2WaterBody || isFlat))
			{
				GroundNormal = Unit(ground.Normal);
				// The height is taken from the position before the side push-back, because
				// Starts[4] still holds the original start.
				X87Single height = (X87Single)_fall.Starts[4].Z - (X87Single)ground.Position.Z;
				// Close to the ground, the vertical speed is clamped to the range [-409.6, 0]:
				// -600 becomes -409.6, and +50 becomes 0.
				if (height.Value < 2048d)
					sz = sz >= -409.6f ? (sz <= 0f ? sz : 0f) : -409.6f;
				if (height.Value <= 819.2f)
				{
					Vector3f landedNormal = Unit(ground.Normal);
					ground.Normal = landedNormal;
					if (!IsLanded)
					{
						// The low 16 bits of the raw random number are scaled into [0, 1) and pick
						// one of two sounds. IsLanded makes the sound play only on the first
						// landing.
						string sound = (ushort)random.NextRaw() / 65536d <= 0.5D ? "weapondrop_02" : "weapondrop_01";
						playSound(sound, start);
						IsLanded = true;
					}
					// On ground whose normal has Z ≤ 0.8, the gun keeps sliding through Rub. On
					// flatter ground all speed is cleared, but IsMoving ends only on terrain or on
					// a collider whose owner is a sector.
					if (landedNormal.Z <= 0.8f)
					{
						X87Single distance = (X87Single)landedNormal.Z * (X87Single)sz + (X87Single)landedNormal.Y * (X87Single)sy + (X87Single)landedNormal.X * (X87Single)sx;
						(sx, sy, sz) = Rub(sx, sy, sz, landedNormal, distance);
					}
					else
					{
						sx = sy = sz = 0f;
						if (ground.HitObject is Igi2TerrainCollider || ground.HitObject?.Owner is Igi2CollisionOwner { IsSector: true })
							IsMoving = false;
						start = new Vector3d(start.X, start.Y, ground.Position.Z);
					}
					// Subtracting delta puts Z at ground + 122.88 whichever branch ran; for
					// example, ground Z 100 gives Z 222.88 before the speed is added.
					X87Single delta = (X87Single)start.Z - (X87Single)ground.Position.Z - (X87Single)122.88f;
					start = new Vector3d(start.X, start.Y, ((X87Single)start.Z - delta).Value);
					LieAlong(landedNormal);
				}
			}
			// Only an upward-facing surface hit above the gun counts. Water lifts only the flat
			// weapon and sets it moving again. Any other surface lifts the gun 2048 above it only
			// when no upward-facing ground was found below.
			if (ceiling.IsHit && ceiling.Normal.Z > 0f)
			{
				if (ceiling.HitObject is Igi2WaterBody)
				{
					if (isFlat)
					{
						IsMoving = true;
						start = new Vector3d(start.X, start.Y, ((X87Single)ceiling.Position.Z + (X87Single)2048d).Value);
					}
				}
				else if (!ground.IsHit || !(ground.Normal.Z > 0f))
					start = new Vector3d(start.X, start.Y, ((X87Single)ceiling.Position.Z + (X87Single)2048d).Value);
			}
		}
		// The clamped speed is both stored and used to step the position, so the position never
		// moves down faster than SpeedLimitDown.
		Speed = new Vector3f(sx, sy, sz = sz <= SpeedLimitDown ? SpeedLimitDown : sz);
		Position = new Vector3d(((X87Single)sx + (X87Single)start.X).Value, ((X87Single)sy + (X87Single)start.Y).Value, ((X87Single)sz + (X87Single)start.Z).Value);
	}

	/// <summary>
	/// Removes n × d from the speed, then takes away the Friction fraction of each component. The
	/// result is (v - n·d)(1 - Friction); for example, v = (3, 0, -4), n = (0, 0, 1) and d = -4
	/// give (3, 0, 0) before friction.
	/// </summary>
	private static (float X, float Y, float Z) Rub(float sx, float sy, float sz, Vector3f n, X87Single d)
	{
		float ay = ((X87Single)n.Y * d).F;
		float bz = ((X87Single)n.Z * d).F;
		sx = ((X87Single)sx - (X87Single)n.X * d).F;
		sy = ((X87Single)sy - (X87Single)ay).F;
		sz = ((X87Single)sz - (X87Single)bz).F;
		float frictionY = ((X87Single)sy * (X87Single)Friction).F;
		float frictionZ = ((X87Single)sz * (X87Single)Friction).F;
		sx = ((X87Single)sx - (X87Single)sx * (X87Single)Friction).F;
		sy = ((X87Single)sy - (X87Single)frictionY).F;
		sz = ((X87Single)sz - (X87Single)frictionZ).F;
		return (sx, sy, sz);
	}

	/// <summary>
	/// A zero vector comes back unchanged, which avoids dividing by a zero magnitude; any other
	/// vector is divided by its length.
	/// </summary>
	private static Vector3f Unit(Vector3f v)
	{
		if (v.X == 0f && v.Y == 0f && v.Z == 0f)
			return v;
		X87Single magnitude = X87Single.Sqrt((X87Single)v.X * (X87Single)v.X + (X87Single)v.Y * (X87Single)v.Y + (X87Single)v.Z * (X87Single)v.Z);
		X87Single inv = (X87Single)1d / (X87Single)magnitude.F;
		return new Vector3f(((X87Single)v.X * inv).F, ((X87Single)v.Y * inv).F, ((X87Single)v.Z * inv).F);
	}

	/// <summary>
	/// Expresses n against the three axes held in orientation elements i, 3+i and 6+i. Pitch and
	/// yaw come from the ratios rz/rx and ry/rx, which are left at zero for the flat weapon or when
	/// rx is 0. The turn matrix is then combined with the orientation.
	/// </summary>
	private void LieAlong(Vector3f n)
	{
		float[] orientation = Orientation;
		float rx = ((X87Single)n.Y * (X87Single)orientation[3] + (X87Single)n.Z * (X87Single)orientation[6] + (X87Single)n.X * (X87Single)orientation[0]).F;
		float ry = ((X87Single)n.Y * (X87Single)orientation[4] + (X87Single)n.Z * (X87Single)orientation[7] + (X87Single)n.X * (X87Single)orientation[1]).F;
		float rz = ((X87Single)n.Y * (X87Single)orientation[5] + (X87Single)n.Z * (X87Single)orientation[8] + (X87Single)n.X * (X87Single)orientation[2]).F;
		float yaw = 0f, pitch = 0f;
		if (!string.Equals(WeaponType.WeaponId, FlatWeaponId, StringComparison.Ordinal) && rx != 0f)
		{
			pitch = (-(X87Single)Math.Atan(((X87Single)rz / (X87Single)rx).Value)).F;
			yaw = ((X87Single)Math.Atan(((X87Single)ry / (X87Single)rx).Value)).F;
		}
		float[] turn = EngineEuler.Rotation(0f, pitch, yaw);
		// The product is built in a separate array because every element reads the whole old
		// orientation; writing into Orientation directly would mix old and new values.
		float[] copy = new float[9];
		for (int i = 0; i < 3; i++)
		{
			copy[i] = ((X87Single)turn[6 + i] * (X87Single)orientation[2] + (X87Single)turn[3 + i] * (X87Single)orientation[1] + (X87Single)turn[i] * (X87Single)orientation[0]).F;
			copy[3 + i] = ((X87Single)turn[6 + i] * (X87Single)orientation[5] + (X87Single)turn[i] * (X87Single)orientation[3] + (X87Single)turn[3 + i] * (X87Single)orientation[4]).F;
			copy[6 + i] = ((X87Single)turn[6 + i] * (X87Single)orientation[8] + (X87Single)turn[3 + i] * (X87Single)orientation[7] + (X87Single)turn[i] * (X87Single)orientation[6]).F;
		}
		Array.Copy(copy, Orientation, 9);
	}

	/// <summary>Pickup reach from the scaled model radius, never below the minimum reach.</summary>
	public float Reach
	{
		get
		{
			// The same largest-scale radius Fall uses, so a scaled radius of 3000 still gives
			// MinimumReach because it is below 4096.
			float scale = Scale.Y <= Scale.Z ? Scale.Z : Scale.Y;
			X87Single horizontal = (X87Single)(scale >= Scale.X ? scale : Scale.X) * (X87Single)ModelRadius;
			return horizontal.Value < 4096d ? MinimumReach : horizontal.F;
		}
	}

	/// <summary>Whether the gun lies within reach of the eyes and is visible along one of three sight lines.</summary>
	public bool IsAbleToPickup(Vector3d eyes, float tolerance, IIgi2SightQuery sight, Igi2GameMaterials materials)
	{
		ArgumentNullException.ThrowIfNull(sight);
		ArgumentNullException.ThrowIfNull(materials);
		// A gun still in flight that has never landed cannot be taken.
		if (IsMoving && !IsLanded)
			return false;
		float reach = Reach;
		X87Single x = (X87Single)Position.X - (X87Single)eyes.X, y = (X87Single)Position.Y - (X87Single)eyes.Y, z = (X87Single)Position.Z - (X87Single)eyes.Z;
		X87Single horizontal = X87Single.Sqrt(y * y + x * x);
		// The horizontal distance must be under tolerance + reach. The gun's height relative to
		// the eyes must lie strictly between -8192 - reach and reach + HeightReach.
		if (((X87Single)tolerance + (X87Single)reach).Value <= horizontal.Value
			|| ((X87Single)(-8192f) - (X87Single)reach).Value >= z.Value
			|| ((X87Single)reach + (X87Single)HeightReach).Value <= z.Value)
			return false;
		float[] orientation = Orientation;
		// Three targets are tried along one axis of the gun, at offsets -reach, 0 and reach from
		// its position; the first clear sight line succeeds.
		float[] source = [-reach, 0f, reach];
		foreach (float ax in source)
		{
			X87Single py = (X87Single)orientation[1] * (X87Single)ax + (X87Single)orientation[0] * (X87Single)0f + (X87Single)orientation[2] * (X87Single)0f;
			X87Single pz = (X87Single)orientation[4] * (X87Single)ax + (X87Single)orientation[3] * (X87Single)0f + (X87Single)orientation[5] * (X87Single)0f;
			X87Single pbit = (X87Single)orientation[7] * (X87Single)ax + (X87Single)orientation[6] * (X87Single)0f + (X87Single)orientation[8] * (X87Single)0f;
			Vector3d target = new((py + (X87Single)Position.X).Value, (pz + (X87Single)Position.Y).Value, (pbit + (X87Single)Position.Z).Value);
			if (sight.LineOfSight(new WorldLineOfSight(eyes, target, materials), SightGroups))
				return true;
		}
		return false;
	}

	/// <summary>Offers the gun to a taker; refused when out of reach or when the taker's ammo for it is full.</summary>
	public bool Offer(in Igi2PickupOffer offer, IIgi2SightQuery sight, Igi2GameMaterials materials)
	{
		ArgumentNullException.ThrowIfNull(offer.Taker);
		if (!IsAbleToPickup(offer.Eyes, 0f, sight, materials))
			return false;
		// Guns whose category is carried as rounds are refused when the taker's matching ammo
		// already equals its limit. A taker without an inventory, ammo info or a matching ammo
		// entry is not refused here.
		if (Igi2WeaponCategory.IsCarriedAsRounds(WeaponType.WeaponCategory)
			&& offer.Taker.Inventory is { } inventory
			&& WeaponType.AmmoInfo(0, inventory.Tables).AmmoType is { } ammoType
			&& inventory.FindAmmo(ammoType.AmmoId) is { } ammo
			&& ammo.Count == ammo.Limit)
			return false;
		// Without auto pickup, true only reports that the gun may be taken; the caller must call
		// Pickup itself.
		if (offer.IsAutoPickup)
			Pickup(offer.Taker);
		return true;
	}

	/// <summary>Hands the gun, its clip and its ammo counts to the taker and marks the pickup deleted.</summary>
	public void Pickup(IIgi2PickupTaker taker)
	{
		ArgumentNullException.ThrowIfNull(taker);
		// The spread builds a new array, so later changes to _ammoForFireType do not reach the
		// grant. Setting IsDelete also turns IsSaved false.
		taker.PickUpGun(new Igi2GunPickupGrant(WeaponType, AmmoInClip, [.. _ammoForFireType]));
		IsDelete = true;
	}

	/// <summary>Saved as part of its parent.</summary>
	public bool IsSavedWithParent => true;

	/// <summary>Not saved once the pickup is deleted.</summary>
	public bool IsSaved => !IsDelete;

	/// <summary>Writes the model state, ammo, motion, weapon identity and flags.</summary>
	public void WriteState(StateWriter writer)
	{
		ArgumentNullException.ThrowIfNull(writer);
		// Position appears both in the model state and again as Real64x3; Saved.Read reads and
		// discards the second copy, so the two orders must stay in step.
		Igi2ModelObjState.Write(writer, Position, Orientation, true);
		writer.Int(AmmoInClip);
		writer.Array(_ammoForFireType);
		writer.Real64x3(Position);
		writer.Real3(Speed);
		writer.Real64(0d);
		writer.Int(WeaponNumber);
		writer.Text(WeaponType.WeaponId);
		writer.Int(0);
		// The respawn time written comes from Task when it is non-empty, and otherwise from
		// DefaultRespawnTime.
		writer.Text(Task?.RespawnTime is { Length: > 0 } time ? time : DefaultRespawnTime);
		writer.Int(DefaultRespawnTicks);
		writer.Int(0);
		writer.Bool(IsDelete);
		writer.Bool(IsMoving);
		writer.Bool(IsLanded);
	}

	/// <summary>Reads a saved pickup and applies it.</summary>
	public void ReadState(StateReader reader)
	{
		Saved saved = Saved.Read(reader);
		Apply(saved);
	}

	/// <summary>Restores the state of a saved pickup.</summary>
	public void Apply(in Saved saved)
	{
		Position = saved.Position;
		// Orientation and the ammo array keep their existing arrays; values are copied into them.
		saved.Orientation.CopyTo(Orientation, 0);
		AmmoInClip = saved.AmmoInClip;
		// The live array keeps its length: a shorter save is padded with zeros and a longer one is
		// cut. For example, saved [5] into a length-2 array gives [5, 0].
		for (int i = 0; i < _ammoForFireType.Length; i++)
			_ammoForFireType[i] = i < saved.AmmoForFireType.Length ? saved.AmmoForFireType[i] : 0;
		Speed = saved.Speed;
		IsDelete = saved.IsDelete;
		IsMoving = saved.IsMoving;
		IsLanded = saved.IsLanded;
	}

	/// <summary>Marks the pickup deleted.</summary>
	public void Delete() => IsDelete = true;

	/// <summary>A gun pickup as read from a saved game.</summary>
	public readonly record struct Saved(Vector3d Position, float[] Orientation, int AmmoInClip, int[] AmmoForFireType,
		Vector3f Speed, string WeaponId, bool IsDelete, bool IsMoving, bool IsLanded)
	{
		/// <summary>
		/// Reads every value WriteState writes, in the same order, discarding the repeated
		/// position, weapon number, respawn time and the other fillers so that the three flags at
		/// the end stay aligned.
		/// </summary>
		public static Saved Read(StateReader reader)
		{
			ArgumentNullException.ThrowIfNull(reader);
			(Vector3d position, float[] orientation, _) = Igi2ModelObjState.Read(reader);
			int ammoInClip = reader.Int();
			int[] ammoForFireType = reader.IntArray();
			reader.Real64x3();
			Vector3f speed = reader.Real3();
			reader.Real64();
			reader.Int();
			string weaponId = reader.Text();
			reader.Int();
			reader.Text();
			reader.Int();
			reader.Int();
			bool isDelete = reader.Bool();
			bool isMoving = reader.Bool();
			bool isLanded = reader.Bool();
			return new Saved(position, orientation, ammoInClip, ammoForFireType, speed, weaponId, isDelete, isMoving, isLanded);
		}
	}
}
