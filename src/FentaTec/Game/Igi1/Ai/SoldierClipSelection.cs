using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>Per-frame clip selection for soldier bodies. Picks the algorithmic clip from the brain's
/// activity and stance, requests a one-shot animation when the brain has one pending, and continues an
/// active combat animation the actuator is playing.</summary>
internal static class SoldierClipSelection
{
    // State numbers read from the body state table and the brain's combat state.
    private const int StrafingState = 1;
    private const int RunningState = 2;
    private const int WalkingState = 3;
    private const int SwimmingState = 17;
    private const int SwimmingUnderwaterState = 18;

    /// <summary>
    /// The branches run in priority order: flinch, requested one-shot, play-to-end combat clip,
    /// combat movement, mounted, combat state, then the idle stances. Each returns once it has set
    /// a clip, so moving a branch changes which one wins.
    /// </summary>
    public static void Play(
        SoldierView view,
        Igi1HumanAi brain,
        int? combatState,
        HashSet<SoldierView> combatClipMissing)
    {
        HumanSoldierClass soldierClass = brain.SoldierClass;
        // Only a machine body reads walk and sprint clips from its state table; any other body
        // uses the class walk clip and runs for sprint.
        bool machineBody = brain.Body is HumanSoldierBodyMachine;
        bool step = brain.Body.KeptStrideThisTick;
        int walkAnimation = machineBody
            ? brain.Body.StateTable.AnimationOf(WalkingState)
            : soldierClass.WalkAnimation;
        int runAnimation = brain.Body.StateTable.AnimationOf(soldierClass.RunState);
        int sprintAnimation = machineBody
            ? brain.Body.StateTable.AnimationOf(RunningState)
            : runAnimation;
        // A flinch is checked before a pending request, so a requested one-shot waits until the
        // pain reaction ends.
        if (brain.Body.IsFlinching)
        {
            // Reactions own the body: the pain clip plays in the body's current state.
            if (!view.PlayStateAnimation(
                    brain.Body.CurrentAnimation,
                    soldierClass.States.Loops(brain.Body.State)))
                combatClipMissing.Add(view);
            return;
        }
        if (brain.RequestedAnimation >= 0)
        {
            // A one-shot request plays without a loop; whether the clip exists is not checked
            // here, so a missing clip does not mark the view.
            view.PlayStateAnimation(brain.RequestedAnimation, loops: false);
            return;
        }
        if (AiCombatChannels.IsInStance(
                brain.Type,
                AiStanceChannel.AnimationPlaying,
                brain.CombatState)
            && brain.Body.CurrentAnimation >= 0)
        {
            // A brain-owned play-to-end clip keeps the body playing it.
            view.PlayStateAnimation(brain.Body.CurrentAnimation, loops: false);
            return;
        }
        bool inCombatMovement = brain.IsMovingInCombat
            || (brain.Activity == AiSoldierActivity.Panicking && brain.WalksForward);
        // A machine body moves here only in a gait or swim state; in any other combat state it
        // falls through to the later branches.
        if (inCombatMovement && (!machineBody || brain.CombatState is
                StrafingState or RunningState or WalkingState
                or SwimmingState or SwimmingUnderwaterState))
        {
            // Underwater swimming keeps the actuator's own clip, since the run clip is not a swim
            // stroke.
            int gait = machineBody && brain.CombatState == SwimmingUnderwaterState
                && brain.Body.CurrentAnimation >= 0
                    ? brain.Body.CurrentAnimation
                    : runAnimation;
            // A missing or unplayable gait falls back to the walk clip with no stride kept, so the
            // body still moves.
            if (gait < 0 || !view.SetMoving(walking: true, gait, step))
                view.SetMoving(walking: true, walkAnimation, keepPhase: false);
            return;
        }
        if (brain.IsMounted)
        {
            int state = AiCombatChannels.StateOf(brain.Type, AiStanceChannel.Mounted);
            int mounted = brain.Body.StateTable.AnimationOf(state);
            if (mounted < 0 || !view.PlayStateAnimation(mounted, soldierClass.States.Loops(state)))
                view.SetMoving(walking: false, walkAnimation, keepPhase: false);
            return;
        }
        // Reached only when no earlier branch returned, so a combat state never overrides flinch,
        // request, movement or mount.
        if (combatState is { } activeCombatState)
        {
            // A combat activity with no brain-set animation plays its combat clip.
            int clip = brain.Body.CurrentAnimation;
            if (clip >= 0 && view.PlayStateAnimation(clip, soldierClass.States.Loops(activeCombatState)))
            {
                // A clip that plays again clears an earlier missing mark for this view.
                combatClipMissing.Remove(view);
                return;
            }
            // The actuator asked for this clip, but the class has none, so the body
            // idles. Remember the view, a class' clip set never changes during a run.
            view.SetMoving(walking: false, walkAnimation, keepPhase: false);
            combatClipMissing.Add(view);
            return;
        }
        if (brain.Activity == AiSoldierActivity.FallenFlat)
        {
            int state = AiCombatChannels.StateOf(brain.Type, AiStanceChannel.Prone);
            int prone = brain.Body.StateTable.AnimationOf(state);
            if (prone < 0 || !view.PlayStateAnimation(prone, soldierClass.States.Loops(state)))
                view.SetMoving(walking: false, walkAnimation, keepPhase: false);
        }
        else if (brain.IsCrouching)
        {
            int combatCrouch = brain.CombatState;
            int clip = brain.Body.CurrentAnimation;
            // Looping follows the body's state table at the combat state, not the class state list
            // the other branches use.
            if (clip < 0 || !view.PlayStateAnimation(clip, brain.Body.StateTable.Loops(combatCrouch)))
                view.SetMoving(walking: false, walkAnimation, keepPhase: false);
        }
        else if (machineBody
            && brain.CombatState is StrafingState or RunningState or WalkingState)
        {
            int walkClip = brain.Body.CurrentAnimation;
            if (walkClip < 0 || !view.SetMoving(walking: true, walkClip, step))
                view.SetMoving(walking: true, walkAnimation, keepPhase: false);
        }
        else if (!machineBody && brain.WalksForward && !brain.WalkGait)
        {
            if (sprintAnimation < 0 || !view.SetMoving(walking: true, sprintAnimation, step))
                view.SetMoving(walking: true, walkAnimation, keepPhase: false);
        }
        else
        {
            // A machine body never walks in this fallback; other bodies walk only when the brain
            // walks forward.
            view.SetMoving(walking: !machineBody && brain.WalksForward, walkAnimation, keepPhase: false);
        }
    }

    /// <summary>Advances a view's body by one locomotion tick. When the body changed clips, the
    /// displacement is sampled from the new clip's root, at the previous clip's playback phase when
    /// the gait carries over, and replaces the caller's travel and lateral distances.</summary>
    public static void StepBody(
        SoldierView view,
        Igi1HumanAi brain,
        BoneClip? clipBefore,
        int animationBefore,
        double travel,
        double lateral)
    {
        BoneClip? currentClip = view.Bones.SourceOf(bone: 0);
        double clampedTravel = travel;
        double clampedLateral = lateral;
        // The clip reference changes on a clip switch; an unchanged clip keeps the caller's
        // distances.
        if (currentClip is not null && !ReferenceEquals(currentClip, clipBefore))
        {
            Vector3f displacement = default;
            // Without a phase carry-over the displacement stays zero, so the switch tick moves the
            // body neither forward nor sideways.
            if (clipBefore is not null && CarriesGaitPhase(brain, animationBefore, view.CurrentAnimation))
            {
                // Phase is a fraction of duration, so the new clip resumes at the same point of
                // its cycle. For example, 0.3 s into a 1.2 s clip is 0.25, which is 0.2 s into a
                // 0.8 s clip.
                float timeFraction = clipBefore.Time / clipBefore.Animation.Duration;
                currentClip.SetTime(currentClip.Animation.Duration * timeFraction);
                Vector3f after = currentClip.SampleRoot();
                Vector3f before = currentClip.SampleRoot(0f);
                displacement = new Vector3f(after.X - before.X, after.Y - before.Y, after.Z - before.Z);
            }
            // Root Y is forward travel and X is lateral; this root delta from the clip's start
            // replaces the caller's values.
            clampedTravel = displacement.Y;
            clampedLateral = displacement.X;
        }
        brain.StepBodyAfterClip(clampedTravel, clampedLateral);
    }

    /// <summary>Whether the body keeps the previous clip's phase across the change from one gait
    /// clip to another.</summary>
    private static bool CarriesGaitPhase(Igi1HumanAi brain, int fromAnimation, int toAnimation)
    {
        if (brain.Body is not HumanSoldierBodyMachine)
            return false;
        HumanBodyStateTable table = brain.Body.StateTable;
        bool Plays(int animation, int state) => table.AnimationOf(state) == animation;
        bool strafe = Plays(fromAnimation, StrafingState);
        bool run = Plays(fromAnimation, RunningState);
        bool walk = Plays(fromAnimation, WalkingState);
        bool swim = Plays(fromAnimation, SwimmingState);
        // Phase carries only into run from strafe, walk or swim, and into walk from strafe or run;
        // any other pair restarts the clip.
        return (Plays(toAnimation, RunningState) && (strafe || walk || swim))
            || (Plays(toAnimation, WalkingState) && (strafe || run));
    }
}
