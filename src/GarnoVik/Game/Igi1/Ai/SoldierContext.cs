using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Level;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.Ai;

/// <summary>The services the soldier AI shares: world queries, the live roster and its
/// health, the detector markers, and the player's standing as a target.</summary>
internal sealed class SoldierContext
{
	public const string LogCategory = "Soldier";

	/// <summary>How far above the declared height a ground probe starts.</summary>
	public const double ProbeAboveInUnits = 2048.0;

	/// <summary>How far below the declared height a ground probe reaches.</summary>
	public const double ProbeBelowInUnits = 16385.0;

	// Ground heights already probed, by declared position.
	private readonly Dictionary<Vector3d, double> _groundSnaps = [];

	public SoldierContext(IGarnoVikLogger logger)
	{
		Logger = logger;
	}

	public IGarnoVikLogger Logger { get; }

	/// <summary>The spawned squads.</summary>
	public List<SoldierModelGroup> Roster { get; } = [];

	public Dictionary<SoldierView, HumanHealth> Health { get; } = [];

	/// <summary>Detector marker diameters, in metres, per soldier.</summary>
	public Dictionary<SoldierView, float> DetectorMarkerScaleMetres { get; } = [];

	/// <summary>The AI's random source.</summary>
	public IgiRandom AiRandom { get; set; } = new(1);

	/// <summary>Per-soldier combat parameters.</summary>
	public Dictionary<SoldierView, AiCombatParameters> Combat { get; } = [];

	/// <summary>Each soldier's AI.</summary>
	public Dictionary<SoldierView, Igi1HumanAi> Brains { get; } = [];

	public Dictionary<int, Igi1HumanAi> BrainsByRuntimeId { get; } = [];

	/// <summary>Soldier views by their task.</summary>
	public Dictionary<HumanTask, SoldierView> ViewsByTask { get; } = [];

	public int TickCount { get; set; }

	public int PlayerTeam { get; set; }

	public HumanPlayerTask? PlayerTask { get; set; }

	public AiCombatTarget PlayerTarget { get; set; } = new("HumanPlayer");

	public IGroundHeightField? Terrain { get; set; }

	public WorldRayCast? Cast { get; set; }

	public WorldRayCast? Sight { get; set; }

	public WorldTraceCast? SightTrace { get; set; }

	public WorldInteractionRegistry? Interactions { get; set; }

	public ObjectCollisionIndex? Solids { get; set; }

	public CutsceneRuntime? Cutscenes { get; set; }

	/// <summary>
	/// Raised when a body is taken out of its roster group.
	/// </summary>
	public Action<SoldierAgent>? BodyRemoved { get; set; }

	public void ForgetGroundSnaps() => _groundSnaps.Clear();

	/// <summary>The soldier's position stood on the highest ground under it, scaled to
	/// model units and measured from the body's lowest vertex.</summary>
	public static Vector3d Stand(
		HumanSoldierTask soldier, SoldierModelGroup group, IGroundHeightField? terrain, WorldRayCast? cast)
	{
		const double ProbeAbove = ProbeAboveInUnits;
		const double ProbeBelow = ProbeBelowInUnits;
		Vector3d position = soldier.Position;
		// Mesh geometry first, then the terrain where it is higher.
		double probeZ = position.Z + ProbeAbove;
		// MinValue stands for "no surface yet", and anySurface guards it, so an unhit probe never
		// yields that height.
		double snapped = double.MinValue;
		bool anySurface = false;
		if (cast is not null && cast(new Vector3d(position.X, position.Y, probeZ),
			new Vector3d(position.X, position.Y, position.Z - ProbeBelow), out WorldRayHit hit))
		{
			snapped = hit.Position.Z;
			anySurface = true;
		}
		if (terrain is not null && terrain.TryGetGround(position.X, position.Y, probeZ,
			out TerrainGround ground) && ground.Height >= position.Z - ProbeBelow && ground.Height <= probeZ)
		{
			// Mesh and terrain hits are merged by taking the higher one, so a soldier under a roof
			// still lands on the roof.
			snapped = anySurface ? Math.Max(snapped, ground.Height) : ground.Height;
			anySurface = true;
		}
		if (!anySurface)
			snapped = position.Z;
		// World units are divided by 4096 to get model units. Subtracting the lowest vertex puts
		// the feet, not the origin, on the ground.
		return new Vector3d(
			position.X / 4096.0,
			position.Y / 4096.0,
			snapped / 4096.0 - group.Body.LowestVertexZ);
	}

	/// <summary>
	/// The highest ground under a point, remembered per point until
	/// <see cref="ForgetGroundSnaps"/>.
	/// </summary>
	public double SnapToGround(double x, double y, double declaredZ)
	{
		// The cache key is the exact declared point, so any different coordinate probes again.
		// ForgetGroundSnaps is needed once the geometry moves.
		var key = new Vector3d(x, y, declaredZ);
		if (_groundSnaps.TryGetValue(key, out double snapped))
			return snapped;
		double probeZ = declaredZ + ProbeAboveInUnits;
		double result = double.MinValue;
		bool anySurface = false;
		if (Cast is not null && Cast(new Vector3d(x, y, probeZ),
			new Vector3d(x, y, declaredZ - ProbeBelowInUnits), out WorldRayHit hit))
		{
			result = hit.Position.Z;
			anySurface = true;
		}
		if (Terrain is not null && Terrain.TryGetGround(x, y, probeZ, out TerrainGround ground) &&
			ground.Height >= declaredZ - ProbeBelowInUnits && ground.Height <= probeZ)
		{
			result = anySurface ? Math.Max(result, ground.Height) : ground.Height;
			anySurface = true;
		}
		// With no hit, the declared height is both returned and cached.
		double stood = anySurface ? result : declaredZ;
		_groundSnaps[key] = stood;
		return stood;
	}

	/// <summary>
	/// A ground query over the ray cast and the terrain; `null` when neither is set.
	/// </summary>
	public Igi1HumanAi.GroundQuery? MakeGroundQuery()
	{
		IGroundHeightField? terrain = Terrain;
		WorldRayCast? cast = Cast;
		if (terrain is null && cast is null)
			return null;
		return (double x, double y, double z, out double groundZ) =>
		{
			groundZ = double.MinValue;
			bool anySurface = false;
			// This query probes downward from z itself, not from above it, across the full
			// above-plus-below span. Terrain above z is rejected.
			if (cast is not null && cast(new Vector3d(x, y, z),
				new Vector3d(x, y, z - ProbeBelowInUnits - ProbeAboveInUnits), out WorldRayHit hit))
			{
				groundZ = hit.Position.Z;
				anySurface = true;
			}
			if (terrain is not null && terrain.TryGetGround(x, y, z, out TerrainGround ground) &&
				ground.Height >= z - ProbeBelowInUnits - ProbeAboveInUnits && ground.Height <= z)
			{
				if (ground.Height > groundZ)
					groundZ = ground.Height;
				anySurface = true;
			}
			return anySurface;
		};
	}

	public SoldierModelGroup? FindRoster(SoldierView view)
	{
		foreach (SoldierModelGroup group in Roster)
			foreach (SoldierAgent member in group.Agents)
				if (ReferenceEquals(member.View, view))
					return group;
		return null;
	}

	public SoldierAgent? FindAgent(SoldierView view)
	{
		foreach (SoldierModelGroup group in Roster)
			foreach (SoldierAgent member in group.Agents)
				if (ReferenceEquals(member.View, view))
					return member;
		return null;
	}

	/// <summary>
	/// Bodies taken out of their group, with the group they left.
	/// </summary>
	public Dictionary<SoldierView, (SoldierAgent Member, SoldierModelGroup Group)> GoneBodies { get; } = [];

	/// <summary>
	/// Takes a body out of its group and out of the world, then raises
	/// <see cref="BodyRemoved"/>.
	/// </summary>
	public void RemoveBody(SoldierView view)
	{
		SoldierAgent? agent = FindAgent(view);
		// The roster is scanned twice. The body is skipped entirely if it is in no group.
		SoldierModelGroup? group = agent is null ? null : FindRoster(view);
		if (agent is null || group is null)
			return;
		group.Remove(agent);
		if (Brains.TryGetValue(view, out Igi1HumanAi? brain))
			BrainsByRuntimeId.Remove(brain.RuntimeId);
		view.Soldier.IsOutOfWorld = true;
		GoneBodies[view] = (agent, group);
		BodyRemoved?.Invoke(agent);
	}

	/// <summary>
	/// The soldier's AI task, if one is among its task's children.
	/// </summary>
	public static HumanAiTask? FindMind(SoldierView view)
	{
		foreach (GameTask child in view.Soldier.Children)
			if (child is HumanAiTask ai)
				return ai;
		return null;
	}

	/// <summary>
	/// World position of <paramref name="view"/> raised by its root sample height.
	/// </summary>
	public static Vector3d OccupantOrigin(SoldierView view) =>
		new(view.Position.X, view.Position.Y,
			view.Position.Z + view.RootSample.Z);

	/// <summary>
	/// The body's eyes: the AI's position raised by the root sample height and a
	/// crouching or standing eye offset.
	/// </summary>
	public static Vector3d ViewPosition(SoldierView view, Igi1HumanAi brain)
	{
		Vector3d feet = brain.Position;
		double root = feet.Z + view.RootSample.Z;
		return new Vector3d(feet.X, feet.Y,
			root + (brain.Body.CrouchByte ? 1433.6 : 2867.24));
	}

	/// <summary>Whether the stationary gun of <paramref name="owner"/> is manned by the
	/// looking or the seen human.</summary>
	public bool GunStandsAside(GameTask owner, int looker, int seen)
	{
		object? gun = Interactions?.FindStationaryGun(owner.Id)?.Occupant;
		return gun is not null && (IsOn(gun, owner.Id, looker) || IsOn(gun, owner.Id, seen));
	}

	private bool IsOn(object user, int gunTaskId, int human)
	{
		// A human id of -1 means the player, whose occupancy is asked of the interaction registry
		// instead of matched against the brains.
		if (human != -1)
		{
			return Brains.Any(pair => pair.Key.Soldier.Id == human && ReferenceEquals(pair.Value, user));
		}
		return Interactions?.IsPlayerOnStationaryGun(gunTaskId) ?? false;
	}

	public HumanHealth HealthOf(SoldierView soldier)
	{
		// Health is created lazily. With no combat row, the maximum health is 1.
		if (!Health.TryGetValue(soldier, out HumanHealth? found))
		{
			found = NewHealth(soldier);
			Health[soldier] = found;
		}
		return found;
	}

	public HumanHealth NewHealth(SoldierView soldier)
	{
		return new HumanHealth(soldier.Soldier.Class.HitZones,
			Combat.TryGetValue(soldier, out AiCombatParameters? row) ? row.MaximumHealth : 1f);
	}
}
