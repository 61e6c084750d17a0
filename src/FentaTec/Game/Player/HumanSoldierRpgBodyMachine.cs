/*
 * Runs the body state machine for another soldier variant, using HumanSoldierRpgStates. Aiming
 * comes from its own slot rather than from a drawn weapon. Firing can go through a hip path (hip
 * raise, hip firing) that returns to stand, or through a shoulder path (shoulder raise, aim,
 * aim-to-fire, aimed firing) that returns to aim. NextState resolves airborne, death, flinch and
 * the shoulder raise and lower directly. Every other state goes through the base Interrupt and
 * then Act.
 */
namespace FentaTec.Game.Player;

public sealed class HumanSoldierRpgBodyMachine : HumanBodyMachine
{
    /// <summary>
    /// These slot numbers are read through HumanBodyInput.IsSet, and the scripted-animation slot
    /// also goes to NoteScriptedAnimationRequest.
    /// </summary>
    private const int FireSlot = 6;
    private const int ReloadSlot = 8;
    private const int AimSlot = 21;
    private const int ScriptedAnimationSlot = 22;

    /// <summary>
    /// Passes the rendering table, the starting stand state, the hit zones, and the flinch and
    /// scripted-animation states to the base.
    /// </summary>
    public HumanSoldierRpgBodyMachine()
        : base(HumanSoldierRpgStates.Table,
            HumanSoldierRpgStates.StandState,
            HumanHitZoneTable.RpgSoldier,
            HumanSoldierRpgStates.FlinchState,
            HumanSoldierRpgStates.ScriptedAnimationState)
    {
    }

    /// <summary>
    /// Both hip and aimed firing count as firing; the hip-raise and aim-to-fire lead-ins do not.
    /// </summary>
    public override bool IsFiring =>
        State is HumanSoldierRpgStates.HipFiringState
            or HumanSoldierRpgStates.AimedFiringState;

    /// <summary>
    /// Only walk and run count as moving.
    /// </summary>
    public override bool IsMoving =>
        State is HumanSoldierRpgStates.WalkState
            or HumanSoldierRpgStates.RunState;

    protected override int NextState(in HumanBodyInput input)
    {
        // This runs before any state is chosen, so a request is noted even while dead or airborne.
        NoteScriptedAnimationRequest(input, ScriptedAnimationSlot);
        var signal = Signals.Pack(input);

        // Airborne has no flinch check here. While off the ground it returns
        // Restart(AirborneState) instead of the bare state. Shoulder raise, shoulder lower and
        // flinch bypass Act, so fire and reload wait until their animation ends. Shoulder raise
        // ends in aim; the other two end in stand.
        return State switch
        {
            HumanSoldierRpgStates.AirborneState =>
                !input.OnGround ? Restart(HumanSoldierRpgStates.AirborneState)
                    : input.Dead ? HumanSoldierRpgStates.DeathState
                    : HumanSoldierRpgStates.StandState,
            HumanSoldierRpgStates.ShoulderRaiseState =>
                !input.OnGround ? HumanSoldierRpgStates.AirborneState
                    : input.Dead ? HumanSoldierRpgStates.DeathState
                    : signal.AnimationDone ? HumanSoldierRpgStates.AimState
                    : HumanSoldierRpgStates.ShoulderRaiseState,
            HumanSoldierRpgStates.ShoulderLowerState or HumanSoldierRpgStates.FlinchState =>
                !input.OnGround ? HumanSoldierRpgStates.AirborneState
                    : input.Dead ? HumanSoldierRpgStates.DeathState
                    : signal.AnimationDone ? HumanSoldierRpgStates.StandState
                    : State,
            HumanSoldierRpgStates.DeathState => HumanSoldierRpgStates.DeathState,
            _ => Interrupt(input,
                    HumanSoldierRpgStates.AirborneState,
                    HumanSoldierRpgStates.FlinchState,
                    HumanSoldierRpgStates.DeathState)
                ?? Act(signal),
        };
    }

    /// <summary>
    /// In stand, walk and run the order is fire, then reload, then movement, then aim. For example,
    /// fire and aim together go to hip raise. Reload from these states first goes to shoulder
    /// raise, and only aim enters reload, which returns to aim. Walk moves to run on Running alone,
    /// before checking forward movement.
    /// </summary>
    private int Act(in Signals s) => State switch
    {
        HumanSoldierRpgStates.StandState =>
            s.FireHeld ? HumanSoldierRpgStates.HipRaiseState
                : s.Reload ? HumanSoldierRpgStates.ShoulderRaiseState
                : s.ScriptedAnimationRequested ? HumanSoldierRpgStates.ScriptedAnimationState
                : s.MovingForward
                    ? (s.Running ? HumanSoldierRpgStates.RunState : HumanSoldierRpgStates.WalkState)
                    : s.Aim ? HumanSoldierRpgStates.ShoulderRaiseState : HumanSoldierRpgStates.StandState,
        HumanSoldierRpgStates.WalkState =>
            s.FireHeld ? HumanSoldierRpgStates.HipRaiseState
                : s.Reload ? HumanSoldierRpgStates.ShoulderRaiseState
                : s.Running ? HumanSoldierRpgStates.RunState
                : !s.MovingForward ? HumanSoldierRpgStates.StandState
                : s.Aim ? HumanSoldierRpgStates.ShoulderRaiseState : HumanSoldierRpgStates.WalkState,
        HumanSoldierRpgStates.RunState =>
            s.FireHeld ? HumanSoldierRpgStates.HipRaiseState
                : s.Reload ? HumanSoldierRpgStates.ShoulderRaiseState
                : !s.Running ? HumanSoldierRpgStates.WalkState
                : !s.MovingForward ? HumanSoldierRpgStates.StandState
                : s.Aim ? HumanSoldierRpgStates.ShoulderRaiseState : HumanSoldierRpgStates.RunState,
        HumanSoldierRpgStates.HipFiringState =>
            s.AnimationDone && !s.FireHeld ? HumanSoldierRpgStates.StandState : HumanSoldierRpgStates.HipFiringState,
        HumanSoldierRpgStates.HipRaiseState =>
            s.AnimationDone ? HumanSoldierRpgStates.HipFiringState : HumanSoldierRpgStates.HipRaiseState,
        HumanSoldierRpgStates.AimState =>
            s.FireHeld ? HumanSoldierRpgStates.AimToFireState
                : s.Reload ? HumanSoldierRpgStates.ReloadState
                : !s.Aim ? HumanSoldierRpgStates.ShoulderLowerState : HumanSoldierRpgStates.AimState,
        HumanSoldierRpgStates.AimedFiringState =>
            s.AnimationDone && !s.FireHeld ? HumanSoldierRpgStates.AimState : HumanSoldierRpgStates.AimedFiringState,
        HumanSoldierRpgStates.ReloadState =>
            s.AnimationDone ? HumanSoldierRpgStates.AimState : HumanSoldierRpgStates.ReloadState,
        HumanSoldierRpgStates.AimToFireState =>
            s.AnimationDone ? HumanSoldierRpgStates.AimedFiringState : HumanSoldierRpgStates.AimToFireState,
        HumanSoldierRpgStates.ScriptedAnimationState =>
            s.EndsScriptedAnimation || ScriptedAnimationCancelled
                ? HumanSoldierRpgStates.StandState
                : HumanSoldierRpgStates.ScriptedAnimationState,
        _ => State,
    };

    /// <summary>
    /// Only the airborne state is reported as airborne.
    /// </summary>
    protected override bool IsAirborne(int state) =>
        state == HumanSoldierRpgStates.AirborneState;

    /// <summary>
    /// Only walk-to-run keeps the stride; the reverse transition returns false.
    /// </summary>
    protected override bool KeepsStride(int left, int entered) =>
        (left, entered) is (HumanSoldierRpgStates.WalkState, HumanSoldierRpgStates.RunState);

    /// <summary>
    /// What one tick brings, packed for the reads above.
    /// </summary>
    private readonly record struct Signals(
        bool AnimationDone,
        bool MovingForward,
        bool Running,
        bool FireHeld,
        bool Reload,
        bool Aim,
        bool ScriptedAnimationRequested,
        bool EndsScriptedAnimation)
    {
        /// <summary>
        /// EndsScriptedAnimation is set by an action request, the aim slot or a finished animation.
        /// Any one of them returns the scripted state to stand.
        /// </summary>
        public static Signals Pack(in HumanBodyInput input)
        {
            // This is read once and feeds both Aim and EndsScriptedAnimation.
            bool aim = input.IsSet(AimSlot);

            return new Signals(
                input.AnimationDone,
                input.MovingForward,
                input.Running,
                input.IsSet(FireSlot),
                input.IsSet(ReloadSlot),
                aim,
                input.IsSet(ScriptedAnimationSlot),
                input.AsksForAction || aim || input.AnimationDone);
        }
    }
}
