/*
 * Chooses which animation clip a soldier's view plays each tick, and turns a clip change into the
 * body's step. Play checks a fixed order of cases: flinch, requested clip, stance-held clip,
 * combat movement, mounted, the caller's combat state, prone, crouch, gait, then a default. The
 * first case that matches plays its clip. Most cases try a state clip first and fall back to the
 * walk clip, moving or standing, when that clip is negative or refused. StepBody compares the
 * rotation-channel clip with the one from before, and CarriesGaitPhase decides when that swap
 * keeps the old clip's phase.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Animation;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Player;

namespace GarnoVik.Game.Igi1.Ai;

/// <summary>The clip-choice branches for a soldier's body.</summary>
internal static class SoldierClipSelection
{
	// Body machine states the clip choice keys on.
	private const int CreepingState = 1;
	private const int RunningState = 2;
	private const int WalkingState = 3;
	private const int CombatWalkingState = 17;
	private const int CombatRunningState = 18;

	/// <summary>Picks and plays the clip for the soldier's current body and AI state.</summary>
	public static void Play(
		SoldierView view, Igi1HumanAi brain, int? combatState, HashSet<SoldierView> combatClipMissing)
	{
		HumanSoldierClass cls = brain.SoldierClass;
		bool machine = brain.Body is HumanSoldierBodyMachine;
		bool keptStride = brain.Body.KeptStrideThisTick;
		// A body machine takes its walk clip from its state table, while other bodies use the
		// class's walk clip. Every fallback below goes through this clip with keptStride false.
		int walk = machine ? brain.Body.StateTable.AnimationOf(WalkingState) : cls.WalkAnimation;
		int run = brain.Body.StateTable.AnimationOf(cls.RunState);
		// Only the non-machine gait branch reads stride, and there it always equals run.
		int stride = machine ? brain.Body.StateTable.AnimationOf(RunningState) : run;
		if (brain.Body.IsFlinching)
		{
			// A refused flinch clip adds the view to combatClipMissing; the combat-state branch
			// removes it once its clip plays.
			if (!view.PlayStateAnimation(brain.Body.CurrentAnimation, cls.States.Loops(brain.Body.State)))
				combatClipMissing.Add(view);
		}
		else if (brain.RequestedAnimation >= 0)
		{
			// Requested and stance-held clips play once rather than looped, and a refusal here has
			// no fallback.
			view.PlayStateAnimation(brain.RequestedAnimation, false);
		}
		else if (AiCombatChannels.IsInStance(brain.Type, AiStanceChannel.AnimationPlaying, brain.CombatState)
			&& brain.Body.CurrentAnimation >= 0)
		{
			view.PlayStateAnimation(brain.Body.CurrentAnimation, false);
		}
		else if ((brain.IsMovingInCombat || brain.Activity == AiSoldierActivity.Panicking && brain.WalksForward) &&
			(!machine || brain.CombatState is CreepingState or RunningState or WalkingState
				or CombatWalkingState or CombatRunningState))
		{
			// Only a machine body in combat running keeps its current clip; every other case
			// drives the run clip. If that clip is negative or SetMoving refuses it, the walk clip
			// moves instead without the kept stride.
			int drive = machine && brain.CombatState == CombatRunningState
				&& brain.Body.CurrentAnimation >= 0 ? brain.Body.CurrentAnimation : run;
			if (drive < 0 || !view.SetMoving(true, drive, keptStride))
				view.SetMoving(true, walk, keptStride: false);
		}
		else if (brain.IsMounted)
		{
			int mounted = AiCombatChannels.StateOf(brain.Type, AiStanceChannel.Mounted);
			int mountedAnimation = brain.Body.StateTable.AnimationOf(mounted);
			// A missing or refused mounted clip leaves the soldier standing on the walk clip
			// rather than moving.
			if (mountedAnimation < 0 ||
				!view.PlayStateAnimation(mountedAnimation, cls.States.Loops(mounted)))
				view.SetMoving(false, walk, keptStride: false);
		}
		else if (combatState is { } combat)
		{
			int driven = brain.Body.CurrentAnimation;
			// The loop flag comes from the caller's combatState, not from the body's own state.
			if (driven >= 0 && view.PlayStateAnimation(driven, cls.States.Loops(combat)))
				combatClipMissing.Remove(view);
			else
			{
				// Straight on the base clips so the feet keep planting, then queue the
				// requested cycle for when it lands.
				view.SetMoving(false, walk, keptStride: false);
				combatClipMissing.Add(view);
			}
		}
		else if (brain.Activity == AiSoldierActivity.FallenFlat)
		{
			int prone = AiCombatChannels.StateOf(brain.Type, AiStanceChannel.Prone);
			int proneAnimation = brain.Body.StateTable.AnimationOf(prone);
			if (proneAnimation < 0 ||
				!view.PlayStateAnimation(proneAnimation, cls.States.Loops(prone)))
				view.SetMoving(false, walk, keptStride: false);
		}
		else if (brain.IsCrouching)
		{
			int crouch = brain.CombatState;
			int crouchAnimation = brain.Body.CurrentAnimation;
			if (crouchAnimation < 0 || !view.PlayStateAnimation(crouchAnimation,
				brain.Body.StateTable.Loops(crouch)))
				view.SetMoving(false, walk, keptStride: false);
		}
		else if (machine && brain.CombatState is CreepingState or RunningState or WalkingState)
		{
			if (brain.Body.CurrentAnimation < 0 || !view.SetMoving(true,
				brain.Body.CurrentAnimation, keptStride))
				view.SetMoving(true, walk, keptStride: false);
		}
		else if (!machine && brain.WalksForward && !brain.WalkGait)
		{
			if (stride < 0 || !view.SetMoving(true, stride, keptStride))
				view.SetMoving(true, walk, keptStride: false);
		}
		else
		{
			// In the default case a machine body always stands on the walk clip, and a plain body
			// moves only while WalksForward.
			view.SetMoving(!machine && brain.WalksForward, walk, keptStride: false);
		}
	}

	/// <summary>Hands the body its step for this tick. When the clip changed, the new
	/// clip's root displacement replaces the step; across a gait swap the new clip first
	/// takes over the old clip's phase.</summary>
	public static void StepBody(SoldierView view, Igi1HumanAi brain,
		BoneClip? clipBefore, int animationBefore, double travel, double lateral)
	{
		BoneClip? currentClip = view.Bones.SourceOf(BoneClipFile.Channel.Rotation);
		double stepped = travel;
		double sideways = lateral;
		// When the clip is unchanged, the caller's travel and lateral values pass through
		// untouched.
		if (currentClip is not null && currentClip != clipBefore)
		{
			Vector3f displacement = default;
			// A changed clip with no phase carry leaves displacement at zero, so the body does not
			// step this tick.
			if (clipBefore is not null && CarriesGaitPhase(brain, animationBefore, view.CurrentAnimation))
			{
				// Example: an old clip at 0.3 s of 1.2 s gives phase 0.25, so a 0.8 s new clip is
				// set to 0.2 s. The step is then its root offset from time 0 to that point.
				float phase = clipBefore.Time /
					clipBefore.Animation.Duration;
				currentClip.SetTime(currentClip.Animation.Duration * phase);
				Vector3f endpoint = currentClip.SampleRoot();
				Vector3f start = currentClip.SampleRoot(0f);
				displacement = new Vector3f(endpoint.X - start.X, endpoint.Y - start.Y,
					endpoint.Z - start.Z);
			}
			// Root Y becomes forward travel and root X becomes sideways travel.
			stepped = displacement.Y;
			sideways = displacement.X;
		}
		brain.StepBodyAfterClip(stepped, sideways);
	}

	// Swaps into the run clip or into the walk clip from one of the other gait clips
	// keep the gait phase.
	private static bool CarriesGaitPhase(Igi1HumanAi brain, int fromAnimation, int toAnimation)
	{
		// Only a body machine's state table is keyed by these state numbers.
		if (brain.Body is not HumanSoldierBodyMachine)
			return false;
		HumanBodyStateTable table = brain.Body.StateTable;
		static bool Plays(HumanBodyStateTable table, int animation, int state)
		{
			return table.AnimationOf(state) == animation;
		}
		bool fromCreeping = Plays(table, fromAnimation, CreepingState);
		bool fromRunning = Plays(table, fromAnimation, RunningState);
		bool fromWalking = Plays(table, fromAnimation, WalkingState);
		bool fromCombatWalking = Plays(table, fromAnimation, CombatWalkingState);
		// Combat walking carries phase only into running. Any target other than the running or
		// walking clip returns false, and a clip shared by two states counts as both.
		return Plays(table, toAnimation, RunningState) && (fromCreeping || fromWalking || fromCombatWalking) ||
			Plays(table, toAnimation, WalkingState) && (fromCreeping || fromRunning);
	}
}
