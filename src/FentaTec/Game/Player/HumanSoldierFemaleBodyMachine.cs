/*
 * Runs the body state machine for one soldier variant, using the state numbers and rendering table
 * from HumanSoldierFemaleStates. Each tick, NextState records any scripted-animation request and
 * packs the input into Signals. Airborne, flinch, death and use-object are resolved directly in
 * NextState. Every other state first asks the base Interrupt for an airborne, flinch or death
 * override and falls back to Act when Interrupt returns null. The remaining overrides tell the
 * base about view alignment, the airborne state and which transitions keep the stride.
 */
namespace FentaTec.Game.Player;

public sealed class HumanSoldierFemaleBodyMachine : HumanBodyMachine
{
    /// <summary>
    /// These slot numbers are read through HumanBodyInput.IsSet; the scripted-animation slot is
    /// also handed to NoteScriptedAnimationRequest on every tick.
    /// </summary>
    private const int FireSlot = 6;
    private const int ReloadSlot = 8;
    private const int ScriptedAnimationSlot = 21;
    private const int UseObjectSlot = 22;
    private const int WeaponDrawnSlot = 23;

    /// <summary>
    /// Hands the base, in order, the rendering table, the starting stand state, the hit zones, and
    /// the flinch and scripted-animation states.
    /// </summary>
    public HumanSoldierFemaleBodyMachine()
        : base(HumanSoldierFemaleStates.Table,
            HumanSoldierFemaleStates.StandState,
            HumanHitZoneTable.FemaleSoldier,
            HumanSoldierFemaleStates.FlinchState,
            HumanSoldierFemaleStates.ScriptedAnimationState)
    {
    }

    /// <summary>
    /// Only the firing state counts as firing; aiming, raising the weapon and reloading do not.
    /// </summary>
    public override bool IsFiring =>
        State == HumanSoldierFemaleStates.FiringState;

    /// <summary>
    /// Only walk and run count as moving; airborne does not, whatever the forward input is.
    /// </summary>
    public override bool IsMoving =>
        State is HumanSoldierFemaleStates.RunState
            or HumanSoldierFemaleStates.WalkState;

    protected override int NextState(in HumanBodyInput input)
    {
        // This runs before any state is chosen, so a request is noted even in states that ignore
        // it, such as death.
        NoteScriptedAnimationRequest(input, ScriptedAnimationSlot);
        var signal = Signals.Pack(input);

        // States handled here never reach Act, so fire, reload or a drawn weapon have no effect in
        // them. Airborne checks flinch before death. Flinch checks for leaving the ground before
        // death. Death has no exit, and use-object only leaves when its animation is done.
        return State switch
        {
            HumanSoldierFemaleStates.AirborneState =>
                input.Flinch ? HumanSoldierFemaleStates.FlinchState
                    : input.Dead ? HumanSoldierFemaleStates.DeathState
                    : input.OnGround ? HumanSoldierFemaleStates.StandState
                    : HumanSoldierFemaleStates.AirborneState,
            HumanSoldierFemaleStates.FlinchState =>
                !input.OnGround ? HumanSoldierFemaleStates.AirborneState
                    : input.Dead ? HumanSoldierFemaleStates.DeathState
                    : signal.AnimationDone ? HumanSoldierFemaleStates.StandState
                    : HumanSoldierFemaleStates.FlinchState,
            HumanSoldierFemaleStates.DeathState => HumanSoldierFemaleStates.DeathState,
            HumanSoldierFemaleStates.UseObjectState =>
                signal.AnimationDone ? HumanSoldierFemaleStates.StandState
                    : HumanSoldierFemaleStates.UseObjectState,
            _ => Interrupt(input,
                    HumanSoldierFemaleStates.AirborneState,
                    HumanSoldierFemaleStates.FlinchState,
                    HumanSoldierFemaleStates.DeathState)
                ?? Act(signal),
        };
    }

    /// <summary>
    /// Ordinary actions for grounded states. In stand, walk and run, a drawn weapon outranks
    /// reload, so with both set the body raises the weapon first. Firing and reload return to aim
    /// while the weapon stays drawn. Firing waits for its animation to end and fire to be released.
    /// Any state not listed keeps its current value.
    /// </summary>
    private int Act(in Signals s) => State switch
    {
        HumanSoldierFemaleStates.StandState =>
            s.WeaponDrawn ? HumanSoldierFemaleStates.RaiseWeaponState
                : s.Reload ? HumanSoldierFemaleStates.ReloadState
                : s.ScriptedAnimationRequested ? HumanSoldierFemaleStates.ScriptedAnimationState
                : s.MovingForward
                    ? (s.Running ? HumanSoldierFemaleStates.WalkState : HumanSoldierFemaleStates.RunState)
                    : HumanSoldierFemaleStates.StandState,
        HumanSoldierFemaleStates.WalkState =>
            s.WeaponDrawn ? HumanSoldierFemaleStates.RaiseWeaponState
                : s.Reload ? HumanSoldierFemaleStates.ReloadState
                : s is { Running: true, MovingForward: false } ? HumanSoldierFemaleStates.StandState
                : !s.Running ? HumanSoldierFemaleStates.RunState
                : HumanSoldierFemaleStates.WalkState,
        HumanSoldierFemaleStates.RunState =>
            s.WeaponDrawn ? HumanSoldierFemaleStates.RaiseWeaponState
                : s.Reload ? HumanSoldierFemaleStates.ReloadState
                : s.Running ? HumanSoldierFemaleStates.WalkState
                : !s.MovingForward ? HumanSoldierFemaleStates.StandState
                : HumanSoldierFemaleStates.RunState,
        HumanSoldierFemaleStates.FiringState =>
            s.AnimationDone && !s.FireHeld
                ? (s.WeaponDrawn ? HumanSoldierFemaleStates.AimState : HumanSoldierFemaleStates.LowerWeaponState)
                : HumanSoldierFemaleStates.FiringState,
        HumanSoldierFemaleStates.ReloadState =>
            s.AnimationDone ? (s.WeaponDrawn ? HumanSoldierFemaleStates.AimState : HumanSoldierFemaleStates.StandState)
                : HumanSoldierFemaleStates.ReloadState,
        HumanSoldierFemaleStates.AimState =>
            !s.WeaponDrawn ? HumanSoldierFemaleStates.LowerWeaponState
                : s.FireHeld ? HumanSoldierFemaleStates.FiringState
                : HumanSoldierFemaleStates.AimState,
        HumanSoldierFemaleStates.RaiseWeaponState =>
            s.AnimationDone ? HumanSoldierFemaleStates.AimState : HumanSoldierFemaleStates.RaiseWeaponState,
        HumanSoldierFemaleStates.LowerWeaponState =>
            s.AnimationDone ? HumanSoldierFemaleStates.StandState : HumanSoldierFemaleStates.LowerWeaponState,
        HumanSoldierFemaleStates.ScriptedAnimationState =>
            s.EndsScriptedAnimation || ScriptedAnimationCancelled
                ? HumanSoldierFemaleStates.StandState
                : HumanSoldierFemaleStates.ScriptedAnimationState,
        _ => State,
    };

    /// <summary>
    /// Clears view alignment on entering flinch, death or a scripted animation. It restores
    /// alignment only when stand follows flinch or a scripted animation, so after death it is never
    /// restored. Any other transition leaves the flag as it was.
    /// </summary>
    protected override void OnEntered(int state)
    {
        if (state is HumanSoldierFemaleStates.FlinchState
            or HumanSoldierFemaleStates.DeathState
            or HumanSoldierFemaleStates.ScriptedAnimationState)
        {
            LooksAlongView = false;
        }
        else if (PreviousState is HumanSoldierFemaleStates.FlinchState or HumanSoldierFemaleStates.ScriptedAnimationState
            && state == HumanSoldierFemaleStates.StandState)
        {
            LooksAlongView = true;
        }
    }

    /// <summary>
    /// Only the airborne state is reported as airborne.
    /// </summary>
    protected override bool IsAirborne(int state) =>
        state == HumanSoldierFemaleStates.AirborneState;

    /// <summary>
    /// Walk-to-run and run-to-walk both return true; for example, leaving walk (2) for run (1)
    /// matches.
    /// </summary>
    protected override bool KeepsStride(int left, int entered) =>
        (left, entered) is
            (HumanSoldierFemaleStates.WalkState, HumanSoldierFemaleStates.RunState)
            or (HumanSoldierFemaleStates.RunState, HumanSoldierFemaleStates.WalkState);

    /// <summary>
    /// What one tick brings, packed for the reads above.
    /// </summary>
    private readonly record struct Signals(
        bool AnimationDone,
        bool MovingForward,
        bool Running,
        bool FireHeld,
        bool Reload,
        bool WeaponDrawn,
        bool ScriptedAnimationRequested,
        bool EndsScriptedAnimation)
    {
        /// <summary>
        /// EndsScriptedAnimation is set by an action request, a drawn weapon, the use-object slot
        /// or a finished animation. Any one of them returns the scripted state to stand.
        /// </summary>
        public static Signals Pack(in HumanBodyInput input)
        {
            // This is read once so that the same value feeds both WeaponDrawn and
            // EndsScriptedAnimation.
            bool weaponDrawn = input.IsSet(WeaponDrawnSlot);

            return new Signals(
                input.AnimationDone,
                input.MovingForward,
                input.Running,
                input.IsSet(FireSlot),
                input.IsSet(ReloadSlot),
                weaponDrawn,
                input.IsSet(ScriptedAnimationSlot),
                input.AsksForAction || weaponDrawn || input.IsSet(UseObjectSlot) || input.AnimationDone);
        }
    }
}
