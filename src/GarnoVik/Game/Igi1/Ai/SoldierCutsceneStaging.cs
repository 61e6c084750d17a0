/*
 * Ties cutscene soldiers to whatever carries them and reports where the cutscene runtime should
 * find them. A soldier whose AI graph sits in a vehicle's frame attaches to that vehicle.
 * Otherwise a downward trace under the probe point looks for a moving platform.
 * AttachStagedActorsToVehicles runs this for brainless cutscene actors, scaling their model-unit
 * positions by 4096. CutscenePose reads an attached draw transform first, and otherwise picks the
 * view pose, a ground-snapped view pose or the declared task pose, all from the shared
 * SoldierContext.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.Ai;

/// <summary>Cutscene attachment and staged pose reads: how a spawned soldier rides the
/// vehicle or mover under it, and where <see cref="CutsceneRuntime"/> finds it then.</summary>
internal sealed class SoldierCutsceneStaging
{
	/// <summary>
	/// The probe starts 1638.4 units above the probe point, less the root sample height, and
	/// reaches 40960 units down from there.
	/// </summary>
	private const double HumanGroundCheckLiftInUnits = 40960.0 / 25.0;
	private const double HumanGroundProbeDownInUnits = 40960.0;

	private readonly SoldierContext _context;

	public SoldierCutsceneStaging(SoldierContext context)
	{
		_context = context;
	}

	/// <summary>The vehicle a cutscene soldier is staged on, for draw transforms.</summary>
	/// <param name="attachmentPosition">
	/// Attachment offset origin. <paramref name="probePosition"/> grounds the probe;
	/// sitting soldiers put their offset at their body centre instead.
	/// </param>
	public void AttachCutsceneActorToMovingGround(SoldierView view, Vector3d probePosition,
		Vector3d? attachmentPosition = null, WorldTraceMask mask = WorldTraceMask.Movable,
		bool includeInactiveOwners = false)
	{
		ObjectCollisionIndex? solids = _context.Solids;
		CutsceneRuntime? runtime = _context.Cutscenes;
		if (solids is null || runtime is null)
			return;
		// Detaching an inactive attachment ends this call, so no new attachment is tried until a
		// later call.
		if (runtime.TryDetachInactiveAttachment(view.Soldier))
			return;
		// A vehicle carrier from the graph takes precedence over the trace. It attaches at the
		// soldier's declared position only when nothing is attached yet.
		GameTask? carrier = GraphCarrierOf(view);
		if (carrier is not null)
		{
			if (!runtime.TryGetAttachedDrawTransform(view.Soldier, out _, out _))
				runtime.TryAttachActorToTask(view.Soldier, carrier, view.Soldier.Position,
					view.Orientation);
			return;
		}
		// An existing attachment is kept, so the trace runs only for unattached actors.
		if (runtime.TryGetAttachedDrawTransform(view.Soldier, out _, out _))
			return;
		double probeZ = probePosition.Z + HumanGroundCheckLiftInUnits - view.RootSample.Z;
		var ray = new WorldTraceRequest(new Vector3d(probePosition.X, probePosition.Y, probeZ),
			new Vector3d(probePosition.X, probePosition.Y, probeZ - HumanGroundProbeDownInUnits),
			mask, view.Soldier, null, includeInactiveOwners, false, null, false);
		// Only a hit owned by a moving-platform task attaches; a miss or any other owner leaves
		// the actor free.
		if (solids.TryTrace(ref ray, out WorldTraceHit hit) &&
			hit.Owner is GameTask owner && CinematicActor.IsMovingPlatform(owner))
			runtime.TryAttachActorToTask(view.Soldier, owner,
				attachmentPosition ?? probePosition, view.Orientation);
	}

	/// <summary>Attaches idle cutscene actors that are already sitting on moving vehicles.</summary>
	public void AttachStagedActorsToVehicles()
	{
		// Actors that have a brain are skipped here.
		foreach (SoldierModelGroup group in _context.Roster)
			foreach (SoldierAgent member in group.Agents)
				if (member.IsCutsceneActor && !_context.Brains.ContainsKey(member.View))
					AttachStagedActor(member);
	}

	public void AttachStagedActor(SoldierAgent member)
	{
		if (_context.Solids is null || _context.Cutscenes is null ||
			!ConditionalContainerGate.IsTaskActive(member.View.Soldier))
			return;
		// Member positions are held in model units, so multiplying by 4096 gives world units for
		// the probe.
		AttachCutsceneActorToMovingGround(member.View, member.Position * 4096.0);
	}

	/// <summary>
	/// Reads the actor tracked by <paramref name="taskId"/>. A live humanoid supplies a
	/// translation-only attachment pose; vehicle and mechanism frames remain authoritative.
	/// </summary>
	public CutsceneTargetPose? CutscenePose(int taskId)
	{
		// A matching id whose task is inactive is skipped and the search continues; if nothing
		// matches, the result is null.
		foreach (SoldierModelGroup group in _context.Roster)
			foreach (SoldierAgent member in group.Agents)
				if (member.View.Soldier.Id == taskId &&
					ConditionalContainerGate.IsTaskActive(member.View.Soldier))
				{
					if (_context.Cutscenes?.TryGetAttachedDrawTransform(member.View.Soldier, out Vector3d attachedPivot,
							out Matrix3f attachedMatrix) == true)
						return new CutsceneTargetPose(attachedPivot * 4096.0, attachedMatrix);
					if (member.IsCutsceneActor)
					{
						// A soldier standing on its own ground-checked graph in world frame uses
						// its view position raised by the root sample.
						if (!member.HasCutsceneGameplayMovement &&
							_context.Brains.TryGetValue(member.View, out Igi1HumanAi? brain) &&
							brain.HasGraph && brain.HasGroundQuery && !brain.GraphInParentFrame &&
							brain.StoodOnGraph)
						{
							return new CutsceneTargetPose(member.View.Position + new Vector3d(0, 0,
								member.View.RootSample.Z), member.View.Orientation);
						}
						if (member.HasCutsceneGameplayMovement)
						{
							// Snapped heights are cached per exact point until ForgetGroundSnaps,
							// so each new position is probed once.
							double snapped = _context.SnapToGround(member.View.Position.X,
								member.View.Position.Y, member.View.Position.Z);
							return new CutsceneTargetPose(new Vector3d(member.View.Position.X,
								member.View.Position.Y, snapped + member.View.RootSample.Z),
								member.View.Orientation);
						}
						if (member.HasCutsceneRootMotion)
							return new CutsceneTargetPose(member.View.Position, member.View.Orientation);
						// With neither gameplay movement nor root motion, the declared task
						// position is used with only its Gamma yaw.
						HumanSoldierTask soldier = member.View.Soldier;
						return new CutsceneTargetPose(soldier.Position,
							Matrix3f.FromEngineEulerAngles(0f, 0f, soldier.Gamma));
					}
					return new CutsceneTargetPose(member.View.Position, member.View.Orientation);
				}
		return null;
	}

	/// <summary>
	/// Returns a vehicle only when three things hold: the brain's graph is in its parent frame, the
	/// AI task names a positive graph id, and that graph's parent task is a vehicle.
	/// </summary>
	private GameTask? GraphCarrierOf(SoldierView view)
	{
		if (!_context.Brains.TryGetValue(view, out Igi1HumanAi? brain) || !brain.GraphInParentFrame)
			return null;
		HumanAiTask? mind = SoldierContext.FindMind(view);
		if (mind is null || mind.GraphId <= 0)
			return null;
		GameTask? owner = view.Soldier.Tree.FromId(mind.GraphId)?.Parent;
		return owner is not null && CinematicActor.IsVehicle(owner) ? owner : null;
	}
}
