using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.World;

/// <summary>
/// The per-level dynamic parts placed by a scene's own vehicles' attachment
/// trees: each helicopter's rocket pods and sliding doors, gathered per
/// helicopter so whichever of them that helicopter carries are configured and
/// driven together, and each plane's gears, hatch, rudders and cockpit shield.
/// </summary>
internal sealed class VehicleParts
{
	public const string RocketModel = "700_10_1";
	private const string RocketPodTaskTypeName = "TASKTYPE_ROCKETPOD";
	private const string HeliDoorTaskTypeName = "TASKTYPE_HELIDOOR";
	private readonly LevelMotionContext _context;
	private readonly VehicleArmaments _armament;
	/// <summary>
	/// Keyed by task identity rather than value equality, so two helicopters with equal fields keep
	/// separate parts.
	/// </summary>
	private readonly Dictionary<GameTask, HeliParts> _byVehicle = new(ReferenceEqualityComparer.Instance);

	/// <summary>
	/// Which plane part a placement's model is and, for gears and rudders,
	/// which of that plane's own group it is, in declaration order.
	/// </summary>
	private enum PlanePartKind { Gear, Hatch, Canopy, Rudder }

	/// <summary>
	/// Index counts gears or rudders per plane in placement order; TryGetPlanePartDraw uses it to
	/// pick the matching entry of the plane body's lists.
	/// </summary>
	private readonly Dictionary<WorldPlacement, (PlanePartKind Kind, int Index)> _planeParts = new(ReferenceEqualityComparer.Instance);

	public VehicleParts(LevelMotionContext context, VehicleArmaments armament)
	{
		_context = context;
		_armament = armament;
	}

	/// <summary>
	/// The seed every rocket pod's own jitter is drawn from.
	/// </summary>
	public IgiRandom? Random { get; set; }

	/// <summary>
	/// Gathers each helicopter's rocket pods and sliding doors, and each
	/// plane's moving parts, from <paramref name="scene"/>'s own placements,
	/// resolved through <paramref name="magic"/>.
	/// </summary>
	public void Configure(
		WorldScene scene,
		System.Func<string, MagicObjectDefinition?> magic,
		System.Func<MagicObjectDefinition, string> taskTypeName)
	{
		System.ArgumentNullException.ThrowIfNull(scene);
		System.ArgumentNullException.ThrowIfNull(magic);
		System.ArgumentNullException.ThrowIfNull(taskTypeName);

		// Configure can run again for a new scene, so every earlier gathering is dropped first.
		_byVehicle.Clear();
		_pods.Clear();
		_doors.Clear();
		_planeParts.Clear();
		Dictionary<GameTask, int> gearSeen = new(ReferenceEqualityComparer.Instance);
		Dictionary<GameTask, int> rudderSeen = new(ReferenceEqualityComparer.Instance);

		foreach (WorldPlacement placement in scene.Placements)
		{
			// Plane placements are fully handled in this branch and never fall through to the
			// helicopter checks below.
			if (string.Equals(placement.Owner.Type.Name, PlaneTask.TypeName, System.StringComparison.Ordinal))
			{
				switch (placement.MagicTaskTypeName)
				{
					case "TASKTYPE_GEAR":
					{
						// The first gear of a plane gets index 0; each further gear on the same
						// plane gets the next number.
						int index = gearSeen.GetValueOrDefault(placement.Owner);
						gearSeen[placement.Owner] = index + 1;
						_planeParts[placement] = (PlanePartKind.Gear, index);
						// Tells the plane its placements are now claimed by moving parts.
						placement.Owner.PlacementsChanged();
						break;
					}

					case "TASKTYPE_HATCH":
						_planeParts[placement] = (PlanePartKind.Hatch, 0);
						placement.Owner.PlacementsChanged();
						break;

					case "TASKTYPE_RUDDER":
					{
						int index = rudderSeen.GetValueOrDefault(placement.Owner);
						rudderSeen[placement.Owner] = index + 1;
						_planeParts[placement] = (PlanePartKind.Rudder, index);
						placement.Owner.PlacementsChanged();
						break;
					}

					case "TASKTYPE_COCKPITSHIELD":
						_planeParts[placement] = (PlanePartKind.Canopy, 0);
						placement.Owner.PlacementsChanged();
						break;
				}

				continue;
			}

			if (placement.MagicTaskTypeName
				is not (RocketPodTaskTypeName or HeliDoorTaskTypeName))
			{
				continue;
			}

			// A pod or door counts only on a helicopter that already has a transform and a MAGIC
			// definition; otherwise it is skipped entirely.
			if (!string.Equals(placement.Owner.Type.Name, HeliTask.TypeName, System.StringComparison.Ordinal)
				|| !_context.TaskTransforms.TryGetValue(placement.Owner, out TaskTransformState transform)
				|| magic(placement.Instance.Name) is not { } definition)
			{
				continue;
			}

			if (!_byVehicle.TryGetValue(placement.Owner, out HeliParts? parts))
			{
				_byVehicle[placement.Owner] = parts = new HeliParts();
			}

			// A pod with a missing or zero delay is not gathered, so Made later finds nothing for
			// it.
			if (taskTypeName(definition) == RocketPodTaskTypeName
				&& definition.RocketPodDelayTicks is { } delayTicks
				&& delayTicks > 0)
			{
				// The placement is scaled by 4096 into the transform's units, made relative to the
				// helicopter origin and turned into its authored frame, giving the pod's fixed
				// offset on the body.
				Vector3d offset = transform.AuthoredOrientation.Transform(
					placement.Position * 4096d - transform.OriginPosition);
				RocketPod rocketPod = new(
					offset,
					transform.AuthoredOrientation.Transposed() * placement.Orientation,
					delayTicks);
				parts.Pods.Add(rocketPod);
				_pods[placement] = rocketPod;
			}
			else if (
				taskTypeName(definition) == HeliDoorTaskTypeName
				&& definition.HeliDoor is { } door)
			{
				SlidingDoor slide = new(door);
				parts.Doors.Add(slide);
				_doors[placement] = slide;
			}
		}
	}

	/// <summary>
	/// Creates the rocket pod gathered for <paramref name="placement"/>, when
	/// there is one and a seed is set. Placements <see cref="Configure"/> never
	/// gathered (a delay of zero) are filtered out here.
	/// </summary>
	public void Made(WorldPlacement placement)
	{
		// Without a seed the pod is left uncreated; Remake creates it later once one is set.
		if (_pods.TryGetValue(placement, out RocketPod? pod) && this.Random is { } seed)
		{
			pod.Create(seed);
		}
	}

	public void TickDoor(GameTask heli)
	{
		// Only the first sliding door follows the Open door condition.
		if (!_byVehicle.TryGetValue(heli, out HeliParts? parts) || parts.Doors.Count == 0 || heli is not MotorVehicleTask vehicle)
		{
			return;
		}

		string source = vehicle.OpenDoor;
		// An empty condition leaves the door in whatever state it already has.
		if (string.IsNullOrEmpty(source))
		{
			return;
		}

		// The false argument is presumably the fallback result when the condition cannot be
		// evaluated.
		parts.Doors[0].IsOpen = _context.Expressions.EvaluateCondition(source, false, heli);
	}

	public void Remake(GameTask heli)
	{
		if (!_byVehicle.TryGetValue(heli, out HeliParts? parts))
		{
			return;
		}

		foreach (SlidingDoor door in parts.Doors)
		{
			door.Create();
		}

		if (this.Random is { } seed)
		{
			foreach (RocketPod pod in parts.Pods)
			{
				pod.Create(seed);
			}
		}
	}

	public void Run(GameTask heli, TaskTransformState transform)
	{
		if (!_byVehicle.TryGetValue(heli, out HeliParts? parts))
		{
			return;
		}

		foreach (SlidingDoor door in parts.Doors)
		{
			door.Run();
		}

		// Doors run even without a seed; pods need one to fire.
		if (this.Random is not { } seed || parts.Pods.Count == 0)
		{
			return;
		}

		// The enemy list is taken once per tick and shared by every pod of this helicopter.
		Vector3d[] targets = [.. _armament.EnemiesSeenBy(heli)];
		foreach (RocketPod pod in parts.Pods)
		{
			(Vector3d origin, Matrix3f orientation) = pod.Pose(transform.Position, transform.Orientation);
			pod.Run(
				seed,
				origin,
				orientation,
				transform.Speed,
				targets,
				(from, to) => _armament.PartSees(heli, from, to),
				launch => _armament.FireRocket(
					heli,
					new VehicleCombatShot(
						launch.Origin,
						launch.Target,
						launch.Orientation.Transposed().Transform(Vector3f.UnitY),
						MissileType.HindHelicopter,
						launch.SpeedMetresPerSecond,
						RocketModel)
					{
						Owner = heli
					}));
		}
	}

	/// <summary>
	/// One sliding door's own displacement from its model's own origin --
	/// <c>Zero</c> for a placement that isn't a sliding door at all.
	/// </summary>
	public bool TryGetDoorSlide(WorldPlacement placement, out Vector3d slide)
	{
		if (_doors.TryGetValue(placement, out SlidingDoor? door))
		{
			slide = door.Displacement;
			return true;
		}

		slide = default;
		return false;
	}

	/// <summary>
	/// Whether <paramref name="placement"/> is one of the plane parts that move
	/// on their own -- their own placements belong to them rather than to the
	/// running plane's body, so they never draw at the plane's own pose too.
	/// </summary>
	public bool ClaimsPart(WorldPlacement placement)
	{
		return _planeParts.ContainsKey(placement);
	}

	/// <summary>
	/// <paramref name="placement"/>'s own plane part's live world pose, when it
	/// is one (<see cref="RetailPlanePart"/>), in this port's own units and
	/// frame. <c>false</c> for a placement that isn't one, or when no plane
	/// body owns it this frame.
	/// </summary>
	public bool TryGetPlanePartDraw(WorldPlacement placement, out Vector3d position, out Matrix3f orientation)
	{
		RetailPlanePart? part = null;
		if (_planeParts.TryGetValue(placement, out (PlanePartKind Kind, int Index) found)
			&& _context.TaskTransforms.TryGetValue(placement.Owner, out TaskTransformState transform)
			&& transform.RetailPlane is { } body)
		{
			part = found.Kind switch
			{
				PlanePartKind.Gear => found.Index < body.Gears.Count ? body.Gears[found.Index] : null,
				PlanePartKind.Hatch => body.Hatch,
				PlanePartKind.Rudder => found.Index < body.Rudders.Count ? body.Rudders[found.Index] : null,
				_ => body.Shield
			};
		}

		if (part is null)
		{
			position = default;
			orientation = Matrix3f.Identity;
			return false;
		}

		// Part positions are in units 4096 times this port's, so 8192 becomes 2.
		position = new Vector3d(part.World[0], part.World[1], part.World[2]) / 4096d;
		orientation = part.DrawOrientation;
		return true;
	}

	private sealed class HeliParts
	{
		public List<RocketPod> Pods { get; } = [];

		public List<SlidingDoor> Doors { get; } = [];
	}

	private readonly Dictionary<WorldPlacement, RocketPod> _pods = new(ReferenceEqualityComparer.Instance);
	private readonly Dictionary<WorldPlacement, SlidingDoor> _doors = new(ReferenceEqualityComparer.Instance);
}
