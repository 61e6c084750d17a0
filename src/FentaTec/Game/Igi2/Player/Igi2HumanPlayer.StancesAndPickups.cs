/*
 * Runs the player's posture and movement as a state machine, along with the gun-pickup logic. Each
 * Enter method sets the pose, starts an animation, requests an upper-body mode and adopts an aim
 * precision. It then installs its Run method as Locomotion.Current. Each Run method moves the body
 * on the ground, tests the Signal bits in a fixed priority order and calls Go with a state id to
 * switch state. Fields such as _turnAnimationDone, CrouchIsHeld and GroundTolerance carry state
 * from an Enter to its Run. Peeking also claims the Action task, and Pickup walks the pickup list,
 * offering guns, registering swaps on the action menu or swapping at once on Activate.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The player-controlled human: the character extended with the player's input,
/// inventory, posture handling and pickup behaviour.
/// </summary>
public sealed partial class Igi2HumanPlayer : Igi2Human, IIgi2BoneCallbacks, IIgi2ExplosionTarget, IExplosionHitTarget, IIgi2ElectricTarget, IIgi2LadderClimber, IIgi2PickupTaker, IIgi2WeaponHitTarget, IWeaponHitTarget, IAiPlayer, IAiHuman, IIgi2GunOperator
{
    /// <summary>Adopts an aim precision for the posture, widening it as the man turns faster.</summary>
    private void AimPrecision(Igi2PrecisionType type)
    {
        // Posture counts only when the weapon has an active precision. The ideal value is
        // |TurningSpeed| × TurningModifier × 3 plus the posture's base. Example: a turning speed
        // of -0.5, a modifier of 2 and a walking base of 4 give 0.5 × 2 × 3 + 4 = 7.
        if (Weapon.ActivePrecision is { } precision)
        {
            PrecisionType = type;
            IdealModifiedPrecision = (X87Single.Abs((X87Single)TurningSpeed) * (X87Single)precision.TurningModifier *
                          (X87Single)3f + Posture(type, precision)).F;
        }
        else
        {
            // Without an active precision, the type falls back to Standing and the ideal precision
            // to zero, whatever posture was asked for.
            PrecisionType = Igi2PrecisionType.Standing;
            IdealModifiedPrecision = 0;
        }
    }

    /// <summary>
    /// The jump types stack the jump modifier on the running value. Crouch jumping also adds the
    /// crouch-walking value. Any type not listed, including Standing, uses the standing value.
    /// </summary>
    private static X87Single Posture(Igi2PrecisionType type, Igi2WeaponPrecision p) => type switch
    {
        Igi2PrecisionType.Running => (X87Single)p.Running,
        Igi2PrecisionType.Walking => (X87Single)p.Walking,
        Igi2PrecisionType.Crouching => (X87Single)p.Crouching,
        Igi2PrecisionType.CrouchWalking => (X87Single)p.CrouchWalking,
        Igi2PrecisionType.LyingFlat => (X87Single)p.LyingFlat,
        Igi2PrecisionType.Crawling => (X87Single)p.Crawling,
        Igi2PrecisionType.Jumping => (X87Single)p.JumpingModifier + (X87Single)p.Running,
        Igi2PrecisionType.CrouchJumping => (X87Single)p.JumpingModifier + (X87Single)p.CrouchWalking + (X87Single)p.Running,
        _ => (X87Single)p.Standing
    };

    /// <summary>Enters another state of the locomotion machine by its id.</summary>
    private void Go(int state) => Locomotion.Enter(state, this);

    /// <summary>
    /// Signal is a bit set, and Has is true when any bit of the argument is set. A combined mask
    /// such as RaiseStance | StandUp therefore matches either one.
    /// </summary>
    private bool Has(Igi2PlayerSignal bit) => (Signal & bit) != 0;
    /// <summary>
    /// Same any-bit test against the stances the current place allows.
    /// </summary>
    private bool Allows(Igi2AllowedStance stance) => (AllowedStance & stance) != 0;

    /// <summary>Breaks to death, swimming, falling or being struck when the signal asks for it.</summary>
    private bool TryStandingInterruptions()
    {
        // The order sets priority. Dead is tested first here, so a dead man who is also airborne
        // enters state 55 rather than 37.
        if (Has(Igi2PlayerSignal.Dead)) { Go(55); return true; }
        if (Has(Igi2PlayerSignal.Swimming)) { Go(21); return true; }
        // The fall state is triggered by a missing Grounded bit, not a set one.
        if (!Has(Igi2PlayerSignal.Grounded)) { Go(37); return true; }
        if (Has(Igi2PlayerSignal.Hit)) { Go(54); return true; }
        return false;
    }

    /// <summary>The same checks with swimming and falling tested before death.</summary>
    private bool TryMovingInterruptions()
    {
        // Unlike the standing checks, swimming and leaving the ground win over Dead here. A moving
        // man who dies in water therefore enters state 21.
        if (Has(Igi2PlayerSignal.Swimming)) { Go(21); return true; }
        if (!Has(Igi2PlayerSignal.Grounded)) { Go(37); return true; }
        if (Has(Igi2PlayerSignal.Dead)) { Go(55); return true; }
        if (Has(Igi2PlayerSignal.Hit)) { Go(54); return true; }
        return false;
    }

    /// <summary>Lowering the stance crouches as a toggle; the crouch signal, or a place that forbids standing, crouches
    /// for as long as it is held.</summary>
    private bool TryCrouch()
    {
        // LowerStance is tested first and clears CrouchIsHeld, so this crouch outlasts the key.
        // TryCrouchedExits stands up from a held crouch only once the Crouch signal drops.
        if (Has(Igi2PlayerSignal.LowerStance))
        {
            CrouchIsHeld = false;
            Go(23);
            return true;
        }
        // A place that forbids standing forces a crouch, but only if crouching is allowed there.
        // When neither is allowed, the method returns false.
        if ((Has(Igi2PlayerSignal.Crouch) || !Allows(Igi2AllowedStance.Stand)) && Allows(Igi2AllowedStance.Crouch))
        {
            CrouchIsHeld = true;
            Go(23);
            return true;
        }
        return false;
    }

    /// <summary>Lies down on request when lying is allowed and the surroundings have room for a prone body.</summary>
    private bool TryLieDown(Igi2PlayerSignal request)
    {
        if ((Signal & request) == 0 || !Allows(Igi2AllowedStance.Lie))
            return false;

        // Pose becomes LyingFlat only for the fit test and is restored at once. The check sees a
        // prone body, while the real pose stays unchanged if the man does not fit.
        Igi2HumanPose previous = Pose;
        Pose = Igi2HumanPose.LyingFlat;
        bool fits = Surroundings.FitsLyingFlat();
        Pose = previous;
        if (!fits) return false;

        Go(75);
        return true;
    }

    /// <summary>Any held direction: a run or a walk forward, back or to a side, as the walking signal asks.</summary>
    private bool TryStartMoving()
    {
        // Forward wins over Backward, then Right over Left. Each direction has a run state and a
        // walk state; for Forward these are 3 and 11.
        bool walk = Has(Igi2PlayerSignal.Walking);
        if (Has(Igi2PlayerSignal.Forward))  { Go(walk ? 11 : 3); return true; }
        if (Has(Igi2PlayerSignal.Backward)) { Go(walk ? 14 : 6); return true; }
        if (Has(Igi2PlayerSignal.Right))    { Go(walk ? 17 : 9); return true; }
        if (Has(Igi2PlayerSignal.Left))     { Go(walk ? 18 : 10); return true; }
        return false;
    }

    private bool TryJump()
    {
        // A jump needs both a press on the Jump channel and the Jump stance permission. State 36,
        // entered here, is also the one EnterGait checks for CutAfterJump.
        if (!Channels.WasPressed(Igi2HumanChannel.Jump) || !Allows(Igi2AllowedStance.Jump))
            return false;
        Go(36);
        return true;
    }

    /// <summary>The main animation's current time, carried over so a new gait continues the phase of the previous one.</summary>
    private int PhaseContinuationTime()
    {
        // MainTime is turned into a fraction of MainTotalTime and scaled back. A total of zero
        // gives phase 0 instead of dividing. Example: time 300 of a total of 1200 gives phase
        // 0.25, and the result is 300.
        int total = Animation.MainTotalTime;
        X87Single phase = total != 0
            ? (X87Single)(double)Animation.MainTime / (X87Single)(double)total
            : (X87Single)0f;
        return X87Single.ToInt32((X87Single)(double)total * phase);
    }

    // --- standing ---------------------------------------------------------------
    private void EnterStand()
    {
        // Peek offset and speed are reset, so standing up does not keep a camera shift from an
        // earlier peek.
        View.PeekOffset = default;
        View.PeekSpeed = default;
        Pose = Igi2HumanPose.Standing;
        Animation.PlayState(2, 0, 0.2f);
        RequestedUpperBody = 1;
        AimPrecision(Igi2PrecisionType.Standing);
        // The Run delegate is installed last, so per-tick logic starts only after pose, animation
        // and precision are set.
        Locomotion.Current = (_, _) => RunStand();
    }

    private void RunStand()
    {
        // Zero targets on both axes slow the body down at GroundAcceleration while standing.
        MoveOnGround(0f, GroundAcceleration, 0, GroundAcceleration);
        // Short-circuit order is the priority: interruptions, crouch, lie down, start moving,
        // jump. The first that enters a state ends the tick.
        if (TryStandingInterruptions() || TryCrouch() || TryLieDown(Igi2PlayerSignal.LieDown) || TryStartMoving() || TryJump()) return;
        // Turning with no other request enters state 1.
        if (Has(Igi2PlayerSignal.Turning)) Go(1);
    }

    private void EnterStandTurn()
    {
        // The latch is reset on entry, so the turn cannot end before AnimationEnded has been seen
        // at least once.
        _turnAnimationDone = false;

        Pose = Igi2HumanPose.Standing;
        Animation.PlayState(1, 0, 0.2f);
        RequestedUpperBody = 1;
        Animation.LoopMain();
        AimPrecision(Igi2PrecisionType.Standing);
        Locomotion.Current = (_, _) => RunStandTurn();
    }

    private void RunStandTurn()
    {
        MoveOnGround(0f, GroundAcceleration, 0, GroundAcceleration);
        if (TryStandingInterruptions() || TryCrouch() || TryLieDown(Igi2PlayerSignal.LieDown) || TryStartMoving() || TryJump()) return;

        // The flag latches. Once AnimationEnded has been seen, the turn goes to state 0 on the
        // first tick without Turning, even if the looped animation has started again.
        if (Has(Igi2PlayerSignal.AnimationEnded)) _turnAnimationDone = true;
        if (_turnAnimationDone && !Has(Igi2PlayerSignal.Turning)) Go(0);
    }

    /// <summary>
    /// Direction rule for a straight gait. Right or Left redirects to onRight or onLeft, with Right
    /// first. Holding only the along key returns -1 to stay, and releasing everything returns
    /// still.
    /// </summary>
    private static Func<Igi2HumanPlayer, int> Straight(Igi2PlayerSignal along,
        int onRight, int onLeft, int still)
        => p => p.Has(Igi2PlayerSignal.Right) ? onRight
             : p.Has(Igi2PlayerSignal.Left) ? onLeft
             : p.Has(along) ? -1 : still;

    /// <summary>
    /// Direction rule for a diagonal gait. It returns -1 while both keys stay held and innerLost
    /// when only the inner key is released. It returns outerLost whenever the outer key is
    /// released, whatever the inner key does.
    /// </summary>
    private static Func<Igi2HumanPlayer, int> Diagonal(Igi2PlayerSignal outer,
        Igi2PlayerSignal inner, int innerLost, int outerLost)
        => p => p.Has(outer) ? p.Has(inner) ? -1 : innerLost : outerLost;

    /// <summary>
    /// Direction rule for a sideways gait. While the side key is held, Forward gives withForward,
    /// Backward gives withBackward, and neither gives -1. Releasing the side key returns still.
    /// </summary>
    private static Func<Igi2HumanPlayer, int> Side(Igi2PlayerSignal side,
        int withForward, int withBackward, int still)
        => p => p.Has(side) ? (p.Has(Igi2PlayerSignal.Forward) ? withForward
                : p.Has(Igi2PlayerSignal.Backward) ? withBackward : -1) : still;

    /// <summary>Enters a gait, carrying over the animation phase when it comes from one of the gaits it continues.</summary>
    private void EnterGait(Gait gait)
    {
        // Only the CrouchWalk family crouches; run and walk gaits stand.
        Pose = gait.Family == GaitFamily.CrouchWalk ? Igi2HumanPose.Crouching : Igi2HumanPose.Standing;
        int from = Locomotion.PreviousState;
        // KeepPhaseFrom must be non-null here. When the previous state is listed, the animation
        // starts at the carried-over time, so the stride continues instead of restarting at zero.
        if (Array.IndexOf(gait.KeepPhaseFrom!, from) >= 0)
            Animation.PlayState(gait.State, PhaseContinuationTime(), 0.2f);
        else
            Animation.PlayState(gait.State, 0, gait.CutAfterJump && from == 36 ? 0 : 0.2f);
        // The family picks the upper-body request and precision: run uses 3, walk uses 2, and
        // crouch walk (the default) uses 5.
        switch (gait.Family)
        {
            case GaitFamily.Run:
                RequestedUpperBody = 3;
                AimPrecision(Igi2PrecisionType.Running);
                break;
            case GaitFamily.Walk:
                RequestedUpperBody = 2;
                AimPrecision(Igi2PrecisionType.Walking);
                break;
            default:
                RequestedUpperBody = 5;
                AimPrecision(Igi2PrecisionType.CrouchWalking);
                break;
        }
        // The lambda captures gait, so one RunGait serves every gait with that gait's targets,
        // counterpart and direction rule.
        Locomotion.Current = (_, _) => RunGait(gait);
    }

    private void RunGait(Gait gait)
    {
        // Only gaits with a TimeScale adjust their animation speed.
        if (gait.TimeScale is { } scale)
            ControlGait(scale);

        // Targets are the gait's values scaled by MovementSpeedScale. Example: a scale of 0.5 and
        // a ForwardTarget of 400 give a forward target of 200, reached in ForwardStep increments.
        MoveOnGround(((X87Single)MovementSpeedScale * (X87Single)gait.ForwardTarget).F,
            gait.ForwardStep,
            ((X87Single)MovementSpeedScale * (X87Single)gait.SideTarget).F,
            gait.SideStep);

        // Crouch walks use the crouched exits instead of the standing ones, then follow the
        // direction rule or the water-depth check. They never reach the run/walk swap below.
        if (gait.Family == GaitFamily.CrouchWalk)
        {
            if (!TryCrouchedExits())
                GoOrCheckWaterDepth(gait.Direction(this));
            return;
        }

        if (TryMovingInterruptions()) return;

        // When the walking signal disagrees with the family (walking during a run, or not walking
        // during a walk), the gait switches to its counterpart.
        if (Has(Igi2PlayerSignal.Walking) == (gait.Family == GaitFamily.Run))
        {
            Go(gait.Counterpart);
            return;
        }
        if (TryJump()) return;

        // -1 from the direction rule means keep the current gait.
        int next = gait.Direction(this);
        if (next != -1) { Go(next); return; }

        if (TryCrouch() || TryLieDown(Igi2PlayerSignal.LieDown)) return;
        // Reached only when the gait continues this tick; the argument says whether it is a run.
        SendWalkEvent(gait.Family == GaitFamily.Run);
    }

    /// <summary>
    /// Shared by crouch, crouch turn and crouch walks, so these states leave for the same reasons.
    /// </summary>
    private bool TryCrouchedExits()
    {
        if (TryMovingInterruptions()) return true;
        // Stands up when standing is allowed and either a held crouch was released, or RaiseStance
        // or StandUp is set. A toggled crouch (CrouchIsHeld false) ignores the Crouch signal.
        if (Allows(Igi2AllowedStance.Stand) && ((CrouchIsHeld && !Has(Igi2PlayerSignal.Crouch)) || Has(Igi2PlayerSignal.RaiseStance | Igi2PlayerSignal.StandUp)))
        {
            Go(0);
            return true;
        }
        // From a crouch, LowerStance as well as LieDown asks to lie down.
        return TryLieDown(Igi2PlayerSignal.LowerStance | Igi2PlayerSignal.LieDown) || TryJump();
    }

    /// <summary>Enters the state a signal asked for, or stands the man up when the water is too deep to crouch in and
    /// no direction was given.</summary>
    private void GoOrCheckWaterDepth(int next)
    {
        if (next != -1) { Go(next); return; }
        // Depth is checked only when no direction was given. At 3276.8 or deeper the man goes to
        // state 0 instead of staying crouched.
        if (WaterDepth >= 3276.8f) Go(0);
    }

    /// <summary>Where a crouch move's strafe part sends it: right, left, forward or backward, -1 if none applies.</summary>
    private int CrouchedStart()
    {
        // Here the strafes win over Forward and Backward, the reverse of TryStartMoving's order.
        if (Has(Igi2PlayerSignal.Right)) return 32;
        if (Has(Igi2PlayerSignal.Left)) return 33;
        if (Has(Igi2PlayerSignal.Forward)) return 26;
        if (Has(Igi2PlayerSignal.Backward)) return 29;
        return -1;
    }

    private void EnterCrouched(int animation)
    {
        // The zoom alternate fire mode is left only when rising out of a prone pose.
        if (Pose == Igi2HumanPose.LyingFlat)
            Weapon.LeaveZoomAlternateFireMode();
        Pose = Igi2HumanPose.Crouching;
        Animation.PlayState(animation, 0, 0.2f);
        RequestedUpperBody = 4;
        AimPrecision(Igi2PrecisionType.Crouching);
    }

    // --- crouch / crouch turn ------------------------------------------------------
    private void EnterCrouch()
    {
        EnterCrouched(25);
        Locomotion.Current = (_, _) => RunCrouch();
    }

    private void RunCrouch()
    {
        MoveOnGround(0f, GroundAcceleration, 0, GroundAcceleration);
        if (TryCrouchedExits()) return;

        int next = CrouchedStart();
        // Turning counts only when no direction is held, and it maps to state 24. With neither, -1
        // falls through to the water-depth check.
        GoOrCheckWaterDepth(next == -1 && Has(Igi2PlayerSignal.Turning) ? 24 : next);
    }

    private void EnterCrouchTurn()
    {
        _turnAnimationDone = false;
        EnterCrouched(24);
        Locomotion.Current = (_, _) => RunCrouchTurn();
    }

    private void RunCrouchTurn()
    {
        MoveOnGround(0f, GroundAcceleration, 0, GroundAcceleration);
        if (TryCrouchedExits()) return;
        int direction = CrouchedStart();
        if (direction != -1) { Go(direction); return; }
        // The latch is tested before it is set. The tick that first sees AnimationEnded stays in
        // the turn, so the exit to state 23 comes one tick later at the earliest.
        if (!Has(Igi2PlayerSignal.Turning) && _turnAnimationDone) { Go(23); return; }
        if (Has(Igi2PlayerSignal.AnimationEnded)) _turnAnimationDone = true;
        GoOrCheckWaterDepth(-1);
    }

    // --- peeking -------------------------------------------------------------------
    /// <summary>Inverts the vertical look input while peeking.</summary>
    public bool InvertMouse { get; set; }

    /// <summary>Enters the peeking state, sets the ideal object orientation for it, locks further orientation
    /// movement and claims the Action task.</summary>
    private void EnterPeekAction()
    {
        // Activation is locked before entering state 52, then the orientation target is set and
        // orientation locked. Only after that does RunPeekAction become the action task.
        IsActivateLocked = true;
        Go(52);
        SetIdealObjectOrientation(PeekObjectPitch, PeekObjectYaw);
        IsLockOrientation = true;
        Action.Current = (_, _) => RunPeekAction();
    }

    private void RunPeekAction()
    {
        // The Dead test reads ActionSignal rather than Signal.
        if (Channels[Igi2HumanChannel.Peek] != 0 && (ActionSignal & Igi2PlayerSignal.Dead) == 0)
            return;   // keep the peek pose while the button is held and the man is alive

        // Undoes what EnterPeekAction set and clears the peek offset. It then returns to the
        // posture's resting state: 23 when crouched, 75 when prone, otherwise 0.
        IsCheckActivateButton = true;
        IsLockOrientation = false;
        IsActivateLocked = false;
        View.PeekOffset = default;

        Go(Pose switch
        {
            Igi2HumanPose.Crouching => 23,
            Igi2HumanPose.LyingFlat => 75,
            _ => 0
        });

        // The ideal orientation returns to zero at the same peek step sizes, and the action task
        // moves to state 1.
        SetIdealObjectOrientation(0f, 0f);
        GoAction(1);
    }

    private void EnterPeek()
    {
        // The animation follows the pose kept from before the peek: 23 crouched, 75 prone,
        // otherwise 52.
        int animation = Pose switch
        {
            Igi2HumanPose.Crouching => 23,
            Igi2HumanPose.LyingFlat => 75,
            _ => 52
        };
        Animation.PlayState(animation, 0, 0.2f);
        // Precision is the standing one in every pose while peeking.
        AimPrecision(Igi2PrecisionType.Standing);
        Locomotion.Current = (_, _) => RunPeek();
    }

    private void RunPeek()
    {
        MoveOnGround(0f, GroundAcceleration, 0, GroundAcceleration);
        CheckBinoculars(true);

        Igi2HumanPlayerGeneral general = General;
        Vector3f offset = View.PeekOffset;
        Vector3f speed = View.PeekSpeed;

        float lookRight = Channels[Igi2HumanChannel.LookX];
        if (lookRight != 0)
        {
            // Horizontal speed is PeekOffsetX / PeekTime. The offset grows by the look input times
            // PeekLookScale and is clamped to ±PeekOffsetX. Example: extent 30, offset 25 and
            // input 2 at scale 5 give 35, which is clamped to 30.
            speed = new Vector3f(((X87Single)general.PeekOffsetX / (X87Single)(float)general.PeekTime).F, speed.Y, speed.Z);
            float extent = general.PeekOffsetX;
            X87Single sway = (X87Single)lookRight * (X87Single)PeekLookScale + (X87Single)offset.X;
            float clamped = sway.F;
            offset = new Vector3f(-extent > clamped ? -extent : extent >= clamped ? clamped : extent, offset.Y, offset.Z);
        }

        float lookUp = Channels[Igi2HumanChannel.LookY];
        // Vertical peeking works only when crouched or prone. InvertMouse flips the sign, and the
        // result is clamped to 0..PeekOffsetZ, so it never goes negative.
        if ((Pose is Igi2HumanPose.Crouching or Igi2HumanPose.LyingFlat) && lookUp != 0)
        {
            speed = new Vector3f(speed.X, speed.Y, ((X87Single)general.PeekOffsetZ / (X87Single)(float)general.PeekTime).F);
            X87Single tilt = (X87Single)(InvertMouse ? 1.0 : -1.0) * (X87Single)lookUp * (X87Single)PeekLookScale + (X87Single)offset.Z;
            float climb = tilt.Value < 0 ? 0f : tilt.Value <= general.PeekOffsetZ ? tilt.F : general.PeekOffsetZ;
            offset = new Vector3f(offset.X, offset.Y, climb);
        }

        View.PeekOffset = offset;
        View.PeekSpeed = speed;

        // Both look channels are zeroed after being read, consuming the input.
        Channels[Igi2HumanChannel.LookX] = 0;
        Channels[Igi2HumanChannel.LookY] = 0;
    }

    private void SetIdealObjectOrientation(float pitch, float yaw)
    {
        View.IdealObjectPitch = pitch;
        View.IdealObjectYaw = yaw;
        // Every caller gets the peek step sizes, including the return to zero.
        View.ObjectPitchStep = PeekObjectPitchStep;
        View.ObjectYawStep = PeekObjectYawStep;
    }

    // --- pickups -------------------------------------------------------------------
    public Igi2PickupList? Pickups { get; set; }

    /// <summary>The player's weapon inventory, as pickups see it.</summary>
    Igi2Inventory IIgi2PickupTaker.Inventory => Weapon.Inventory!;

    /// <summary>Hands over a picked-up gun: a weapon the player does not carry is enabled with the grant's ammunition,
    /// otherwise the ammunition is added to the stock; then the pickup sound plays.</summary>
    public void PickUpGun(in Igi2GunPickupGrant grant)
    {
        // Nothing is granted, and no sound plays, while the man is dead or has no inventory.
        Igi2Inventory? inventory = Weapon.Inventory;
        if (inventory == null || IsDead)
            return;

        Igi2WeaponTypeTask type = grant.WeaponType;
        // If EnableWeaponType returns true, the grant's clip and per-mode ammunition are set on
        // the new slot. If it returns false, the ammunition is added to stock instead.
        if (inventory.EnableWeaponType(type.WeaponId, addAmmo: false))
        {
            Surroundings.ShowStatusMessage(PickedUpMessagePrefix + type.WeaponName);
            Igi2WeaponItem? slot = inventory.FindWeapon(type.WeaponId);
            if (slot != null)
                inventory.SetAmmoForWeapon(slot, grant.AmmoInClip, grant.AmmoForFireType);
        }
        else
        {
            // Fire modes 0 and 1 each add their granted ammunition to their ammo type's stock. A
            // mode without an ammo type is skipped.
            for (int mode = 0; mode < 2; mode++)
            {
                Igi2AmmoTypeTask? ammoType = type.AmmoInfo(mode, inventory.Tables).AmmoType;
                if (ammoType != null)
                    inventory.AddAmmo(ammoType.AmmoId, grant.AmmoForFireType[mode]);
            }

            // The clip rounds also go to mode 0's ammo type, unless the category is carried as
            // rounds.
            Igi2AmmoTypeTask? ammo = type.AmmoInfo(0, inventory.Tables).AmmoType;
            if (ammo != null && !Igi2WeaponCategory.IsCarriedAsRounds(type.WeaponCategory))
                inventory.AddAmmo(ammo.AmmoId, grant.AmmoInClip);
        }

        Surroundings.PlaySound(PickupSound);
    }

    /// <summary>Offers each generic pickup still in the world to the given view position.</summary>
    public void OfferGenericPickups(Vector3d viewPosition)
    {
        foreach (Igi2GenericPickupTask pickup in GenericPickups)
        {
            if (pickup.IsInWorld)
                pickup.Offer(viewPosition);
        }
    }

    private void Pickup()
    {
        // A dead man offers nothing. Otherwise generic pickups are offered first, then each gun
        // pickup in the list.
        if (IsDead)
            return;

        OfferGenericPickups(View.Position);

        Igi2PickupList? pickups = Pickups;
        if (pickups == null)
            return;

        IReadOnlyList<Igi2GunPickup> items = pickups.Items;
        for (int i = 0, count = items.Count; i < count; i++)
        {
            Igi2GunPickup pickup = items[i];
            // While ActionState is 6 or a previous weapon type is set, every gun pickup is
            // skipped.
            if (ActionState == 6 || PreviousWeaponType != null)
                continue;

            bool notify = false;
            bool take = false;
            Igi2Inventory? inventory = Weapon.Inventory;
            int category = pickup.WeaponType.WeaponCategory;
            // The exchange candidate starts at the first carried weapon of the pickup's category,
            // or null if none is carried.
            Igi2WeaponItem? swap = inventory?.NextInCategory(category, null);

            // On Activate, the carried weapons of the category are walked. The pickup is taken in
            // exchange for the first one that the action menu lists first for this pickup.
            if (Channels.WasPressed(Igi2HumanChannel.Activate))
            {
                for (; swap != null; swap = inventory!.NextInCategory(category, swap.WeaponType))
                {
                    if (ActionMenu.IsFirst(pickup, swap.WeaponType))
                    {
                        notify = true;
                        take = true;
                        break;
                    }
                }
            }
            else
            {
                // Without Activate, an active weapon of the same type only notifies and clears
                // swap, so no swap offers follow. An empty category means take without exchange.
                Igi2WeaponItem? auto = inventory?.FindWeapon(pickup.WeaponType.WeaponId);
                if (auto is { IsActive: true })
                {
                    notify = true;
                    swap = null;
                }
                else if (swap == null)
                {
                    notify = true;
                    take = true;
                }
            }

            // The offer result decides the outcome. Accepted but not taken, with no
            // EvaluateTarget, registers a swap offer for each carried weapon of the category from
            // swap onward.
            bool accepted = pickup.Offer(new Igi2PickupOffer(this, View.Position, notify),
                pickups.Sight, pickups.Materials);

            if (!take)
            {
                if (accepted && EvaluateTarget == null && inventory != null)
                {
                    for (Igi2WeaponItem? carried = swap; carried != null;
                         carried = inventory.NextInCategory(category, carried.WeaponType))
                        RegisterWeaponSwap(pickup, carried.WeaponType);
                }
            }
            else if (accepted && swap != null)
            {
                // An accepted take with a weapon to exchange swaps and ends the whole scan. A take
                // with nothing to exchange moves on to the next pickup.
                SwapFor(pickup, swap);
                return;
            }
        }
    }

    /// <summary>Offers on the action menu to take the pickup in place of a carried weapon, unless that swap is already offered.</summary>
    private void RegisterWeaponSwap(Igi2GunPickup pickup, Igi2WeaponTypeTask give)
    {
        // The match uses reference equality on both the given weapon type and the pickup's weapon
        // type. The same exchange is therefore registered only once, however often the scan
        // repeats.
        if (ActionMenu.IsOffered((item, context) =>
                item is Igi2GunPickup offered && ReferenceEquals(context, give) && ReferenceEquals(offered.WeaponType, pickup.WeaponType)))
            return;

        ActionMenu.Register(pickup, give);
    }

    /// <summary>Throws the carried weapon down in exchange for the pickup, keeping its ammunition when both use the same
    /// type, and switches to the picked-up weapon when the thrown one was held.</summary>
    private void SwapFor(Igi2GunPickup pickup, Igi2WeaponItem carried)
    {
        Igi2Inventory? inventory = Weapon.Inventory;
        if (inventory == null)
            return;

        Igi2WeaponTypeTask give = carried.WeaponType;
        // Ammunition counts as shared when both weapons' mode-0 ammo types are the same object.
        // Only then is the carried ammunition kept when throwing.
        bool shareAmmo = ReferenceEquals(pickup.WeaponType.AmmoInfo(0, inventory.Tables).AmmoType,
            give.AmmoInfo(0, inventory.Tables).AmmoType);
        // Whether the thrown weapon is held is recorded before ThrowWeapon runs.
        bool heldGiven = ReferenceEquals(HeldItem?.WeaponType, give);
        ThrowWeapon(give, removeCarriedAmmo: !shareAmmo);

        if (heldGiven)
            ChangeWeaponId = inventory.FindWeapon(pickup.WeaponType.WeaponId)?.Number ?? ChangeWeaponId;
    }

    // --- lying flat / crawling -----------------------------------------------------
    public Matrix3f FlatOrientation { get; private set; }

    /// <summary>Lies the player flat, clearing the upper-body animation and keeping the orientation it lay down in.</summary>
    private void EnterFlat()
    {
        // Unlike EnterCrouched, zoom is left when the pose was not already prone.
        if (Pose != Igi2HumanPose.LyingFlat)
            Weapon.LeaveZoomAlternateFireMode();
        Pose = Igi2HumanPose.LyingFlat;

        Animation.PlayState(75, 0, 0.2f);

        // The upper body is cleared twice: with 0.4 before the orientation is saved, then with 0
        // after.
        CurrentUpperBody = 0;
        RequestedUpperBody = 0;
        Animation.ClearUpperBody(0.4f);

        AimPrecision(Igi2PrecisionType.LyingFlat);

        FlatOrientation = Orientation;
        Animation.ClearUpperBody(0f);

        // The tolerance is 2048 while prone. Each exit through RunFlat sets it back to 819.2
        // before calling Go.
        GroundTolerance = 2048f;

        Locomotion.Current = (_, _) => RunFlat();
    }

    private void RunFlat()
    {
        // Zero targets on both axes, with RunForwardSpeed as the step for each.
        MoveOnGround(0f, RunForwardSpeed, 0f, RunForwardSpeed);

        int next;
        // Checked in order: airborne, lying no longer allowed (crouch if allowed, else stand),
        // StandUp, RaiseStance, then Dead. Any direction or turn while ActionState is 1 starts the
        // crawl in state 80. Otherwise the man stays prone and keeps the 2048 tolerance.
        if (!Has(Igi2PlayerSignal.Grounded))
            next = 37;
        else if (!Allows(Igi2AllowedStance.Lie))
            next = Allows(Igi2AllowedStance.Crouch) ? ToggledCrouch() : 0;
        else if (Has(Igi2PlayerSignal.StandUp) && Allows(Igi2AllowedStance.Stand))
            next = 0;
        else if (Has(Igi2PlayerSignal.RaiseStance) && Allows(Igi2AllowedStance.Crouch))
            next = ToggledCrouch();
        else if (Has(Igi2PlayerSignal.Dead))
            next = 55;
        else if ((Signal & (Igi2PlayerSignal.Left | Igi2PlayerSignal.Right | Igi2PlayerSignal.Forward | Igi2PlayerSignal.Backward | Igi2PlayerSignal.Turning)) != 0
                 && ActionState == 1)
            next = 80;
        else
            return;

        GroundTolerance = 819.2f;
        Go(next);
    }

    private void EnterFlatCrawl()
    {
        Pose = Igi2HumanPose.LyingFlat;
        Animation.PlayState(80, 0, 0.2f);
        AimPrecision(Igi2PrecisionType.LyingFlat);
        // The crawl sound is cleared, so the first tick sees looping as false.
        _crawlSound = null;

        GroundTolerance = 2048f;
        Locomotion.Current = (_, _) => RunFlatCrawl();
    }

    private void RunFlatCrawl()
    {
        // A live crawl sound is moved with the body each tick, and looping tells Crawl whether one
        // is already playing.
        bool looping = _crawlSound is { IsAlive: true };
        if (looping) _crawlSound!.MoveToHuman();

        // Any held direction uses the crawling precision; turning alone keeps the lying-flat one.
        if ((Signal & (Igi2PlayerSignal.Left | Igi2PlayerSignal.Right | Igi2PlayerSignal.Forward | Igi2PlayerSignal.Backward)) != 0) AimPrecision(Igi2PrecisionType.Crawling);
        else AimPrecision(Igi2PrecisionType.LyingFlat);

        int next = -1;
        // A direction or turn keeps crawling through Crawl and leaves next at -1. Fire, Reload or
        // no input returns to state 75.
        if (Has(Igi2PlayerSignal.Dead)) next = 55;
        else if (!Has(Igi2PlayerSignal.Grounded)) next = 37;
        else if (Has(Igi2PlayerSignal.RaiseStance) && Allows(Igi2AllowedStance.Crouch)) next = ToggledCrouch();
        else if (Has(Igi2PlayerSignal.StandUp) && Allows(Igi2AllowedStance.Stand)) next = 0;
        else if (Has(Igi2PlayerSignal.Fire | Igi2PlayerSignal.Reload)) next = 75;
        else if ((Signal & (Igi2PlayerSignal.Left | Igi2PlayerSignal.Right | Igi2PlayerSignal.Forward | Igi2PlayerSignal.Backward | Igi2PlayerSignal.Turning)) != 0) Crawl(looping);
        else next = 75;

        // Water at 819.2 or deeper overrides every other choice, Dead included, and sends the man
        // to state 0.
        if (WaterDepth >= 819.2f) { Go(0); return; }
        if (next != -1) Go(next);
    }

    /// <summary>Leaves the crawl: restores the ground tolerance and stops the crawl sound.</summary>
    private void ExitFlatCrawl()
    {
        // Restores the tolerance that EnterFlatCrawl raised to 2048.
        GroundTolerance = 819.2f;
        StopCrawlSound();
    }
}
