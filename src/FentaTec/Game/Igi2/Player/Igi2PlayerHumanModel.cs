/*
 * This part of the player class holds the movement tables for gaits, crawling, swimming, hits and
 * deaths, and runs wire climbing and slide-wire movement. RunClimbWire reads the Signal bits on
 * each call to start, stop or keep a vertical step, and plays a drag sound that alternates between
 * two names. EnterSlideWire clears the velocities and installs RunSlideWire as the locomotion
 * step. RunSlideWire then builds a decaying speed along SlideWireDirection. The remaining members
 * adapt TaskStateMachine callbacks and explicit interface calls to the class's own methods.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Player;

public sealed partial class Igi2HumanPlayer : Igi2Human, IIgi2BoneCallbacks, IIgi2ExplosionTarget, IExplosionHitTarget, IIgi2ElectricTarget, IIgi2LadderClimber, IIgi2PickupTaker, IIgi2WeaponHitTarget, IWeaponHitTarget, IAiPlayer, IAiHuman, IIgi2GunOperator
{
    /// <summary>
    /// Takes whatever Igi2CombatProfile.FireTypeChannel holds when the class is initialized.
    /// </summary>
    private static readonly Igi2HumanChannel[] FireTypeChannels =
        Igi2CombatProfile.FireTypeChannel;

    /// <summary>
    /// 0.3333333f, just under one third.
    /// </summary>
    private static readonly float HitTimeScale = 0.3333333f;

    /// <summary>
    /// Four rows of two animation numbers each, so a lookup needs a row from 0 to 3 and a column of
    /// 0 or 1.
    /// </summary>
    private static readonly int[][] ShortHitAnimations =
    [
        [149, 150],
        [146, 147],
        [148, 145],
        [144, 143],
    ];

    private static readonly int[] StandDeathAnimations = [182, 183, 184, 185];

    /// <summary>
    /// Has the same length as StandDeathAnimations and the same first entry, 182, so an index that
    /// is valid for one array is valid for the other.
    /// </summary>
    private static readonly int[] KneelDeathAnimations = [182, 198, 199, 103];

    public static readonly int[] LadderFootstepOrder = [2, 1, 0, 8];

    private static readonly Vector3f Up = new(0f, 1f, 0f);
    /// <summary>
    /// Forward is negative Z with Y up. RunSlideWire follows the same convention: a wire direction
    /// with negative Z speeds the player up.
    /// </summary>
    private static readonly Vector3f Ahead = new(0f, 0f, -1f);

    private void RunClimbWire()
    {
        // Signal is read only once, so the Forward and Backward checks below see the bits as they
        // were before StopAnimation was cleared.
        var presses = Signal;

        if ((presses & Igi2PlayerSignal.StopAnimation) != 0)
        {
            // Only the StopAnimation bit is cleared. The movement bits stay in place, so a held
            // Forward can start a new step in this same call.
            Signal &= ~Igi2PlayerSignal.StopAnimation;
            SetClimbRate(0.0);
            LadderStepChange = 0;
        }

        // A step starts only when none is running. LadderStepChange keeps its value from call to
        // call until StopAnimation resets it, so the player keeps moving without held input.
        if (LadderStepChange == 0)
        {
            if ((presses & Igi2PlayerSignal.Forward) != 0)
            {
                LadderStepChange = 1;
                SetClimbRate(1.0);
            }
            // This check comes after Forward, so when both are pressed Backward wins, with a step
            // of -1 and a rate of -1.
            if ((presses & Igi2PlayerSignal.Backward) != 0)
            {
                LadderStepChange = -1;
                SetClimbRate(-1.0);
            }
            if (LadderStepChange != 0)
            {
                var startIndex = WireDragOrder[ClimbWireSoundSequence];
                // (seq - 1) & 1 flips the value between 0 and 1: 0 gives -1 & 1 = 1, and 1 gives
                // 0. ClimbWireSoundSequence must be 0 or 1 before the first step, or the lookup
                // above goes out of range.
                ClimbWireSoundSequence = (ClimbWireSoundSequence - 1) & 1;
                // With WireDragOrder set to [0, 1], the sounds alternate between wire_drag_1 and
                // wire_drag_2.
                Surroundings.StartSound($"wire_drag_{startIndex + 1}");
            }
        }

        if (LadderStepChange != 0)
        {
            // Step 1 moves 221.86667 units along +Y, and step -1 moves the same distance down.
            MoveFree(LadderStepChange * 221.86667f, new Vector3f(0f, 1f, 0f), true);
        }
    }

    /// <summary>
    /// Puts the player upright, clears Speed, ImpactSpeed and SlidingSpeed, and hands each later
    /// locomotion step to RunSlideWire. SlideWireSpeed itself is not reset here.
    /// </summary>
    private void EnterSlideWire()
    {
        Pose = Igi2HumanPose.Standing;
        BeginLadderState(false);
        Speed = default;
        ImpactSpeed = default;
        SlidingSpeed = default;
        // The lambda ignores both of its arguments, and RunSlideWire reads everything it needs
        // from fields.
        Locomotion.Current = (_, _) => RunSlideWire();
    }

    private void RunSlideWire()
    {
        var direction = SlideWireDirection;
        // Only the Z part of the direction drives the acceleration. Negative Z adds speed, and
        // positive Z lowers the speed and can make it negative.
        var accel = (X87Single)(-direction.Z) * (X87Single)88.30976f;
        // Each step keeps 0.99 of the old speed and adds accel, computed in X87Single and turned
        // back into a float with .F. With direction.Z = -1 and a start speed of 0, the speed goes
        // to 88.30976, then to 88.30976 + 0.99 × 88.30976 ≈ 175.736. It approaches 100 × accel ≈
        // 8830.976.
        var speed = (accel + (X87Single)SlideWireSpeed * (X87Single)0.99f).F;
        SlideWireSpeed = speed;
        // Set again on every step for as long as this locomotion runs.
        IsProtectedFromFallDamage = true;
        // The velocity is the scalar speed times the direction, so its length equals |speed| only
        // when SlideWireDirection has unit length.
        Speed = new Vector3f(speed * direction.X, speed * direction.Y, speed * direction.Z);
    }

    /// <summary>
    /// Has no entries, so every index into it is out of range.
    /// </summary>
    public static readonly IReadOnlyList<string> ExplosionHitSounds = [];

    /// <summary>
    /// Each explicit interface member here only forwards to the class's own method of the same
    /// name.
    /// </summary>
    void IIgi2ExplosionTarget.ExplosionHit(in Igi2ExplosionHit hit) => ExplosionHit(in hit);

    void IIgi2PickupTaker.PickUpGun(in Igi2GunPickupGrant grant) => PickUpGun(in grant);
    void IIgi2WeaponHitTarget.WeaponHit(in Igi2WeaponHit hit) => WeaponHit(in hit);

    /// <summary>
    /// These adapters fit the TaskStateMachine callback shape and ignore both the machine and the
    /// argument.
    /// </summary>
    private void ChangeWeaponDrawnState(TaskStateMachine machine, object argument) => RunChangeWeaponDrawn();

    private void FireReleaseState(TaskStateMachine machine, object argument) => RunFireRelease();

    /// <summary>
    /// Runs the same method as ChangeWeaponDrawnState.
    /// </summary>
    private void ChangeWeaponDrawnNextState(TaskStateMachine machine, object argument) => RunChangeWeaponDrawn();

    private void ReloadLoopState(TaskStateMachine machine, object argument) => RunReloadLoop();

    private void RaiseAfterSwimState(TaskStateMachine machine, object argument) => RunRaiseAfterSwim();

    /// <summary>
    /// Matches an item only when all three hold: it is an Igi2GunPickup, the context is this exact
    /// give object, and the pickup's weapon type is the same instance as give's. give must be set
    /// before Matches is called.
    /// </summary>
    private sealed class GunPickupFilter
    {
        public Igi2WeaponTypeTask give;

        internal bool Matches(object item, object context) =>
            item is Igi2GunPickup g && ReferenceEquals(context, give) && ReferenceEquals(g.WeaponType, give.WeaponType);
    }

    private enum GaitFamily
    {
        Run,
        Walk,
        CrouchWalk,
    }

    /// <summary>
    /// Counterpart and KeepPhaseFrom are state numbers. Direction picks the animation state
    /// from the current input.
    /// </summary>
    private sealed record Gait(
        GaitFamily Family,
        int State,
        float ForwardTarget,
        float ForwardStep,
        float SideTarget,
        float SideStep,
        float? TimeScale,
        int Counterpart,
        int[] KeepPhaseFrom,
        bool CutAfterJump,
        Func<Igi2HumanPlayer, int> Direction);

    /// <summary>
    /// The run, walk and crouched-walk gaits by their state numbers (<see cref="Igi2PlayerState"/>): forward,
    /// forward-right, forward-left, backward, backward-right, backward-left, right and left. A side
    /// speed is positive to the right.
    /// </summary>
    private static readonly Gait[] Gaits =
    [
        new(GaitFamily.Run, 3, RunForwardSpeed, GroundAcceleration, 0, SideStep, null, 11, [4, 5, 11, 12, 13], false, Straight(Igi2PlayerSignal.Forward, 4, 5, 0)),
        new(GaitFamily.Run, 4, RunForwardSpeed, GroundAcceleration, SideSpeed, SideStep, null, 12, [3, 5, 11, 12, 13], false, Diagonal(Igi2PlayerSignal.Forward, Igi2PlayerSignal.Right, 3, 9)),
        new(GaitFamily.Run, 5, RunForwardSpeed, GroundAcceleration, -SideSpeed, SideStep, null, 13, [3, 4, 11, 12, 13], false, Diagonal(Igi2PlayerSignal.Forward, Igi2PlayerSignal.Left, 3, 10)),
        new(GaitFamily.Run, 6, RunBackwardSpeed, RunBackwardStep, 0, SideStep, null, 14, [7, 8, 14, 15, 16], false, Straight(Igi2PlayerSignal.Backward, 7, 8, 0)),
        new(GaitFamily.Run, 7, RunBackwardSpeed, RunBackwardStep, SideSpeed, SideStep, null, 15, [6, 8, 14, 15, 16], false, Diagonal(Igi2PlayerSignal.Backward, Igi2PlayerSignal.Right, 6, 9)),
        new(GaitFamily.Run, 8, RunBackwardSpeed, RunBackwardStep, -SideSpeed, SideStep, null, 16, [6, 7, 14, 15, 16], false, Diagonal(Igi2PlayerSignal.Backward, Igi2PlayerSignal.Left, 6, 10)),
        new(GaitFamily.Run, 9, 0, GroundAcceleration, SideSpeed, SideStep, null, 17, [10, 17, 18], false, Side(Igi2PlayerSignal.Right, 4, 7, 0)),
        new(GaitFamily.Run, 10, 0, GroundAcceleration, -SideSpeed, SideStep, null, 18, [9, 17, 18], false, Side(Igi2PlayerSignal.Left, 5, 8, 0)),
        new(GaitFamily.Walk, 11, WalkSpeed, WalkStep, 0, WalkStep, null, 3, [12, 13, 3, 4, 5], false, Straight(Igi2PlayerSignal.Forward, 12, 13, 0)),
        new(GaitFamily.Walk, 12, WalkSpeed, WalkStep, WalkSpeed, WalkStep, null, 4, [11, 13, 3, 4, 5], false, Diagonal(Igi2PlayerSignal.Forward, Igi2PlayerSignal.Right, 11, 17)),
        new(GaitFamily.Walk, 13, WalkSpeed, WalkStep, -WalkSpeed, WalkStep, null, 5, [11, 12, 3, 4, 5], false, Diagonal(Igi2PlayerSignal.Forward, Igi2PlayerSignal.Left, 11, 18)),
        new(GaitFamily.Walk, 14, -WalkSpeed, WalkStep, 0, WalkStep, null, 6, [15, 16, 6, 7, 8], false, Straight(Igi2PlayerSignal.Backward, 15, 16, 0)),
        new(GaitFamily.Walk, 15, -WalkSpeed, WalkStep, WalkSpeed, WalkStep, null, 7, [14, 16, 6, 7, 8], false, Diagonal(Igi2PlayerSignal.Backward, Igi2PlayerSignal.Right, 14, 17)),
        new(GaitFamily.Walk, 16, -WalkSpeed, WalkStep, -WalkSpeed, WalkStep, null, 8, [14, 15, 6, 7, 8], false, Diagonal(Igi2PlayerSignal.Backward, Igi2PlayerSignal.Left, 14, 18)),
        new(GaitFamily.Walk, 17, 0, WalkStep, WalkSpeed, WalkStep, null, 9, [18, 9, 10], false, Side(Igi2PlayerSignal.Right, 12, 15, 0)),
        new(GaitFamily.Walk, 18, 0, WalkStep, -WalkSpeed, WalkStep, null, 10, [17, 9, 10], false, Side(Igi2PlayerSignal.Left, 13, 16, 0)),
        new(GaitFamily.CrouchWalk, 26, CrouchWalkSpeed, CrouchWalkStep, 0, CrouchWalkStep, 0.8f, 26, [27, 28], true, Straight(Igi2PlayerSignal.Forward, 27, 28, 23)),
        new(GaitFamily.CrouchWalk, 27, CrouchWalkSpeed, CrouchWalkStep, CrouchWalkSpeed, CrouchWalkStep, 0.8f, 27, [26, 28], true, Diagonal(Igi2PlayerSignal.Forward, Igi2PlayerSignal.Right, 26, 32)),
        new(GaitFamily.CrouchWalk, 28, CrouchWalkSpeed, CrouchWalkStep, -CrouchWalkSpeed, CrouchWalkStep, 0.8f, 28, [26, 27], true, Diagonal(Igi2PlayerSignal.Forward, Igi2PlayerSignal.Left, 26, 33)),
        new(GaitFamily.CrouchWalk, 29, -CrouchWalkSpeed, CrouchWalkStep, 0, CrouchWalkStep, 0.8f, 29, [30, 31], true, Straight(Igi2PlayerSignal.Backward, 30, 31, 23)),
        new(GaitFamily.CrouchWalk, 30, -CrouchWalkSpeed, CrouchWalkStep, CrouchWalkSpeed, CrouchWalkStep, 0.8f, 30, [29, 31], true, Diagonal(Igi2PlayerSignal.Backward, Igi2PlayerSignal.Right, 29, 32)),
        new(GaitFamily.CrouchWalk, 31, -CrouchWalkSpeed, CrouchWalkStep, -CrouchWalkSpeed, CrouchWalkStep, 0.8f, 31, [29, 30], true, Diagonal(Igi2PlayerSignal.Backward, Igi2PlayerSignal.Left, 29, 33)),
        new(GaitFamily.CrouchWalk, 32, 0, CrouchWalkStep, CrouchWalkSpeed, CrouchWalkStep, 0.8f, 32, [33], true, Side(Igi2PlayerSignal.Right, 27, 30, 23)),
        new(GaitFamily.CrouchWalk, 33, 0, CrouchWalkStep, -CrouchWalkSpeed, CrouchWalkStep, 0.8f, 33, [32], true, Side(Igi2PlayerSignal.Left, 28, 31, 23)),
    ];

    /// <summary>
    /// Twelve pairs of forward and side speeds. The side value is nonzero only at indexes 1, 5, 8
    /// and 9.
    /// </summary>
    private static readonly (float Forward, float Side)[] CrawlSpeeds =
    [
        (20.39f, 0.0f),
        (26.29f, 0.65612663f),
        (16.0f, 0.0f),
        (14.4f, 0.0f),
        (4.25f, 0.0f),
        (2.45f, 0.28474054f),
        (2.25f, 0.0f),
        (2.05f, 0.0f),
        (2.3f, 0.28478608f),
        (0.98f, 0.29166696f),
        (1.55f, 0.0f),
        (1.38f, 0.0f),
    ];

    /// <summary>
    /// 2/30, about 0.0667.
    /// </summary>
    private static readonly float BulletShakeTime = 2.0f / 30.0f;

    /// <summary>
    /// Has no initializer, so it starts as (0.0, 0.0).
    /// </summary>
    public static readonly (double, double) GunStance;

    /// <summary>
    /// Five rows of five. Every row uses the same offsets from its smallest entry, 3, 0, 2, 1 and 4
    /// (for example 48 + 3 = 51 and 8 + 4 = 12).
    /// </summary>
    private static readonly int[] SwimStrokes =
    [
        51, 48, 50, 49, 52,
        91, 88, 90, 89, 92,
        71, 68, 70, 69, 72,
        31, 28, 30, 29, 32,
        11, 8, 10, 9, 12,
    ];

    /// <summary>
    /// Three distances: the first is 0.0 and the other two are 0.4.
    /// </summary>
    private static readonly double[] ViewProbeDistances = [0.0, 0.4, 0.4];

    /// <summary>
    /// RunClimbWire indexes this array by ClimbWireSoundSequence, and each entry plus one gives the
    /// number in the wire_drag sound name.
    /// </summary>
    public static readonly int[] WireDragOrder = [0, 1];
}

/// <summary>
/// Holds a single tick count. Because it is a class, every reference to one instance sees any write
/// to LastTick.
/// </summary>
public sealed class Igi2WhizzbyClock
{
    public int LastTick { get; set; }
}
