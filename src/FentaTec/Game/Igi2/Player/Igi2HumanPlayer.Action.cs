using System;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Player;

// Igi2HumanPlayer.Action.cs: the weapon cycle, the activation family
// (lockpick/hack/timed actions), the AI alerts, and the jump and fall states.
public sealed partial class Igi2HumanPlayer
{
    // The weapon controls: a weapon-category key points the inventory's own
    // NextInCategory cycle at its first weapon and requests the change.
    public void SelectWeaponFromCategory()
    {
        var category = 0;
        if (Channels.WasPressed(Igi2HumanChannel.WeaponCategory1)) category = 1;
        category = CategoryKey(Igi2HumanChannel.WeaponCategory2, 2, category);
        category = CategoryKey(Igi2HumanChannel.WeaponCategory3, 3, category);
        category = CategoryKey(Igi2HumanChannel.WeaponCategory4, 4, category);
        category = CategoryKey(Igi2HumanChannel.WeaponCategory5, 9, category);
        category = CategoryKey(Igi2HumanChannel.WeaponCategory6, 5, category);
        category = CategoryKey(Igi2HumanChannel.WeaponCategory7, 10, category);
        category = CategoryKey(Igi2HumanChannel.WeaponCategory9, 8, category);
        // A category of 0 means no category key was pressed this tick. Later keys in the chain
        // above override earlier ones, so the last pressed key wins.
        if (category == 0 || Weapon.Inventory is not { } inventory) return;
        var display = inventory.StatusDisplay?.WeaponType;
        // Pressing category 4 while the shown weapon already has a type steps from that type's
        // category through 4, 6 and 7. It stops at the first category the inventory can supply. If
        // none can, category stays 4.
        if (display is not null && category == 4)
        {
            // cycle through categories 4, 6 and 7, taking the first one
            // that holds a weapon.
            var target = display.WeaponCategory;
            for (var step = 0; step < 3; step++)
            {
                target = target switch
                {
                    4 => 6,
                    6 => 7,
                    _ => 4,
                };
                if (inventory.NextInCategory(target, null) is not null)
                {
                    category = target;
                    break;
                }
            }
        }

        // The shown weapon is passed to NextInCategory only when it belongs to the chosen
        // category. If that call yields nothing, the plain first weapon of the category is used.
        if (display?.WeaponCategory != category) display = null;
        if ((inventory.NextInCategory(category, display) ??
            inventory.NextInCategory(category, null)) is { } next)
            Channels[Igi2HumanChannel.SelectWeapon] = next.Number;
    }

    public void SelectWeapon(bool forceCycle)
    {
        if (Weapon.Inventory is not { } inventory) return;
        var displayId = inventory.StatusDisplay?.Number ?? -1;
        var selected = int.CreateTruncating(Channels[Igi2HumanChannel.SelectWeapon]);
        if (inventory.WeaponByNumber(selected) is { } selectedWeapon)
        {
            if (inventory.IsSelectable(selectedWeapon))
            {
                // A selectable requested weapon moves the cycle index onto it, so a later Next or
                // Prev steps from there. If the number appears twice, the last match wins.
                for (var i = 0; i < WeaponCycle.Count; i++)
                    if (WeaponCycle[i] == selected)
                        WeaponCycleIndex = i;
            }
            else
            {
                // An unselectable request falls through to stepping the cycle, as if no weapon had
                // been requested.
                selected = -1;
            }
        }

        if (selected == -1)
            selected = StepCycle(inventory, forceCycle);

        // A change is requested only when the weapon differs from the one on the status display
        // and the number resolves. The -1 from an exhausted cycle never resolves.
        if (selected != displayId &&
            inventory.WeaponByNumber(selected) is not null)
        {
            ChangeWeaponId = selected;
        }
    }

    private int StepCycle(Igi2Inventory inventory, bool forceCycle)
    {
        // An unset index (-1) or a forced cycle moves forward even without input. Next and Prev
        // pressed together cancel to 0, which returns -1.
        var step = WeaponCycleIndex == -1 || forceCycle ||
            Channels.WasPressed(Igi2HumanChannel.NextWeapon)
            ? 1
            : 0;
        if (Channels.WasPressed(Igi2HumanChannel.PrevWeapon)) --step;
        if (step == 0) return -1;
        if (inventory.StatusDisplay is { } status)
        {
            // resync the cycle index to wherever the status display is
            WeaponCycleIndex = 0;
            // If the display's number is not in WeaponCycle, the index ends at Count. The first
            // step then wraps it to 0 going forward, or to Count-1 going back.
            while (WeaponCycleIndex < WeaponCycle.Count &&
                WeaponCycle[WeaponCycleIndex] != status.Number)
                ++WeaponCycleIndex;
        }

        // Each entry is tried at most once per call, so a cycle where nothing is selectable ends
        // with -1 instead of looping forever. An empty cycle also returns -1.
        for (var remaining = WeaponCycle.Count; remaining > 0; remaining--)
        {
            WeaponCycleIndex += step;
            if (WeaponCycleIndex >= WeaponCycle.Count)
                WeaponCycleIndex = 0;
            else if (WeaponCycleIndex < 0)
                WeaponCycleIndex = WeaponCycle.Count - 1;
            var number = WeaponCycle[WeaponCycleIndex];
            if (inventory.WeaponByNumber(number) is { } candidate &&
                inventory.IsSelectable(candidate))
                return number;
        }

        return -1;
    }

    private int CategoryKey(Igi2HumanChannel channel, int category, int current) =>
        Channels.WasPressed(channel) ? category : current;

    private Igi2PlayerSignal HeldBit(Igi2HumanChannel channel, Igi2PlayerSignal bit) =>
        Channels.IsHeld(channel) ? bit : Igi2PlayerSignal.None;

    // The activation family: the EvaluateActivate scan, then the door/
    // ladder/wire/cabinet/gun/terminal actions.

    /// <summary>Gets the object the activation scan would activate.</summary>
    public IIgi2Activatable? EvaluateTarget { get; private set; }

    /// <summary>Gets the object currently being activated.</summary>
    public IIgi2Activatable? ActivatingTarget { get; private set; }

    /// <summary>Gets a value indicating whether an activation action is running.</summary>
    public bool IsActivating { get; private set; }

    /// <summary>Gets or sets a value indicating whether the TBA's Activate latch may reset.</summary>
    public bool IsCheckActivateButton { get; set; }

    /// <summary>Gets how many ticks the current activation has run.</summary>
    public int ActivateTime { get; private set; }

    /// <summary>Gets the timed-action total tick count.</summary>
    public int TimedActionTime { get; private set; }

    /// <summary>Gets the timed-action elapsed tick count.</summary>
    public int TimedActionTimer { get; private set; }

    /// <summary>Gets a value indicating whether the progress bar draws while a timed action runs.</summary>
    public bool IsProgressBar { get; private set; }

    /// <summary>Gets the accumulated activate-button release tolerance for TBA actions.</summary>
    public int TbaTimeout { get; private set; }

    /// <summary>Gets the pose held across the door/TBA actions.</summary>
    public Igi2HumanPose PreviousStance { get; private set; }

    /// <summary>Evaluates the activatables in reach this tick.</summary>
    public void UpdateActivate()
    {
        EvaluateTarget = null;
        // The scan runs only while grounded and idle, so EvaluateTarget stays null in the air or
        // during an action.
        if ((Signal & Igi2PlayerSignal.Grounded) != 0 && !IsActivating)
        {
            var orientation = View.Orientation;
            var evaluate = new Igi2EvaluateActivate(
                View.Position,
                [
                    orientation.M11, orientation.M12, orientation.M13,
                    orientation.M21, orientation.M22, orientation.M23,
                    orientation.M31, orientation.M32, orientation.M33,
                ],
                true)
            {
                Activator = this,
            };
            var movement = RootTranslation;
            // Search range is this tick's root movement length plus the model radius. For example,
            // a movement of (3,4,0) with radius 10 gives 15.
            var range = (X87Single.Sqrt(
                (X87Single)movement.X * (X87Single)movement.X +
                (X87Single)movement.Y * (X87Single)movement.Y +
                (X87Single)movement.Z * (X87Single)movement.Z) + (X87Single)ModelRadius).F;
            foreach (var activatable in Surroundings.FindActivatables(Position, range))
                activatable.EvaluateActivate(evaluate);
            EvaluateTarget = evaluate.Best;
        }

        if (ActivatingTarget is { } targeted)
        {
            if (targeted is Igi2StationaryGunTask gun)
                gun.Man(this, ActivateTime);
            else
                targeted.Activate(ActivateTime);
            // ActivateTime counts ticks from 0, starting from the tick after InitActivate resets
            // it. A stationary gun receives it through Man instead of Activate.
            ActivateTime++;
        }
    }

    /// <summary>Starts the action of the best in-reach target when Activate was pressed.</summary>
    private void TryActivateFromIdle()
    {
        if (EvaluateTarget is not { } target ||
            Channels[Igi2HumanChannel.Activate] == 0f ||
            !ActionMenu.IsFirst(target, null)) return;
        View.DisableZoomMode();
        InitActivate(target);
    }

    /// <summary>Dispatches the activatable to the action the player can take.</summary>
    /// <param name="target">The activatable to start.</param>
    private void InitActivate(IIgi2Activatable target)
    {
        // The target comes from EvaluateTarget, not from the parameter. It must be set when
        // InitActivate runs, as TryActivateFromIdle ensures.
        ActivatingTarget = EvaluateTarget;
        IsActivating = true;
        ActivateTime = 0;
        switch (target.Kind)
        {
            case Igi2ActivateKind.Switch:
                (ActivatingTarget as IIgi2Pressable)?.Press(0);
                EndActivate();
                break;
            case Igi2ActivateKind.Door:
                if (ActivatingTarget is IIgi2Door door)
                    if (door.IsLocked)
                    {
                        // A locked door that cannot be picked starts no action, and the activation
                        // ends at once.
                        if (door.IsPickable) Go(38);
                        else EndActivate();
                    }
                    else
                    {
                        // When Channels.Last[9] is nonzero, the unlocked door is not toggled, but
                        // the activation still ends at once.
                        if (Channels.Last[9] == 0f)
                        {
                            door.ToggleOpen(Position);
                            SendDoorAiEvent(door);
                        }

                        EndActivate();
                    }

                break;
            case Igi2ActivateKind.Ladder:
                if (Channels.Last[9] != 0f)
                    EndActivate();
                else
                    IsInitClimbLadder = true;

                break;
            case Igi2ActivateKind.Wire:
                if (ActivatingTarget is IIgi2Wire wire)
                    if (Channels.Last[9] != 0f)
                        EndActivate();
                    else if (wire.IsSliding)
                        IsInitSlideWire = true;
                    else
                        IsInitClimbWire = true;

                break;
            case Igi2ActivateKind.Cabinet:
                if (Channels.Last[9] != 0f)
                    EndActivate();
                else
                    Go(39);

                break;
            case Igi2ActivateKind.StationaryGun:
                if (Channels.Last[9] != 0f)
                    EndActivate();
                else
                    Go(41);

                break;
            case Igi2ActivateKind.SilentKill:
                Go(108);
                break;
            case Igi2ActivateKind.Fence:
                if (Channels.Last[9] != 0f)
                    EndActivate();
                else
                    IsInitClimbFence = true;
                break;
            case Igi2ActivateKind.Terminal:
            case Igi2ActivateKind.GenericTba:
                if (Channels.Last[9] != 0f)
                    EndActivate();
                else
                    Go(target.Kind == Igi2ActivateKind.Terminal ? 40 : 42);

                break;
        }
    }

    /// <summary>Starts the lockpick animation and its timed action.</summary>
    private void EnterActivateDoor()
    {
        if (ActivatingTarget is not IIgi2Door door) return;
        PreviousStance = Pose;
        Pose = Igi2HumanPose.Standing;
        CurrentUpperBody = RequestedUpperBody = 0;
        Animation.ClearUpperBody(0.4f);
        Animation.PlayState(PickLockAnimation, 0, StateBlendSeconds);
        Animation.StepMain();
        TouchPose();
        var orientation = door.CurrentOrientation.ToArray();
        var magicVertex = door.MagicVertex;
        X87Single dx = (X87Single)Position.X - (X87Single)magicVertex.X,
            dy = (X87Single)Position.Y - (X87Single)magicVertex.Y,
            dz = (X87Single)Position.Z - (X87Single)magicVertex.Z;
        // Dot of the offset from the magic vertex with the orientation's second column gives which
        // side of the door's facing the player stands on.
        var dot = (X87Single)orientation[7] * dz + (X87Single)orientation[4] * dy +
            (X87Single)orientation[1] * dx;

        // turn around when the player stands behind the door's facing
        if (dot.Value < 0d) orientation = Igi2Pose.RotateGamma(orientation, HalfTurn);
        X87Single forwardSide = (X87Single)orientation[2] + (X87Single)orientation[0],
            strafeSide = (X87Single)orientation[5] + (X87Single)orientation[3],
            verticalSide = (X87Single)orientation[8] + (X87Single)orientation[6],
            reach = (X87Single)3481.6,
            x = forwardSide * (X87Single)0d + (X87Single)orientation[1] * reach + (X87Single)magicVertex.X,
            y = strafeSide * (X87Single)0d + (X87Single)orientation[4] * reach + (X87Single)magicVertex.Y,
            z = verticalSide * (X87Single)0d + (X87Single)orientation[7] * reach;
        // Z is added after the multiply, to mirror the X and Y sums, which include the vertex
        // inside.
        PopPosition(new Vector3d(x.Value, y.Value, (z + (X87Single)magicVertex.Z).Value));
        GroundMovementSpeed = default;
        SnapToGround();
        // The orientation is turned a half turn from the object's yaw, so the player faces the
        // door.
        PopOrientation(((X87Single)Igi2Pose.Gamma(orientation[0], orientation[3]) + (X87Single)HalfTurn).F);
        BeginTimedAction(door.PickLockTime);
        IsLockAction = true;
        // The activate sound only starts for door status 0 or 1.
        if (door.Status is 0 or 1)
        {
            _timedActionSound?.Delete();
            _timedActionSound = Surroundings.StartSound(door.ActivateSound);
        }

        AimPrecision(Igi2PrecisionType.Standing);
        TbaTimeout = 20;
        Locomotion.Current = new TaskStateFunction((_, _) => RunActivateDoor(door));
    }

    /// <summary>Runs the lockpick action until its timed action fires and opens the door.</summary>
    /// <param name="door">The door being picked.</param>
    private void RunActivateDoor(IIgi2Door door)
    {
        MoveOnGround(0f, GroundAcceleration, 0, GroundAcceleration);
        ActionMenu.SetNoDrawTimeout(10);
        if (StepTimedAction() is { } completed)
        {
            if (completed)
            {
                door.IsPicked = true;
                door.ToggleOpen(Position);
                SendDoorAiEvent(door);
                Surroundings.StartSound(PickedSound);
            }

            EndTimedAction();
        }
    }

    /// <summary>Starts the generic timed-action activation.</summary>
    private void EnterActivateGenericTba()
    {
        if (ActivatingTarget is not IIgi2TimedAction action) return;
        BeginWork(action, 3481.6, () => Animation.PlayNamed(action.ActivateAnimation, 0, StateBlendSeconds), null);
    }

    /// <summary>Starts the terminal-hack activation.</summary>
    private void EnterActivateTerminal()
    {
        if (ActivatingTarget is not IIgi2WorkedActivatable terminal) return;
        BeginWork(terminal, HackReach, () => Animation.PlayState(HackAnimation, 0, StateBlendSeconds), HackedSound);
    }

    /// <summary>Starts a timed-action activation: center on the magic vertex, snap to the ground, then run the TBA.</summary>
    /// <param name="action">The work being performed.</param>
    /// <param name="reach">The distance from the magic vertex along the object's facing axis.</param>
    /// <param name="playClip">The hand invoked to play the pose for the work.</param>
    /// <param name="finishedSound">The sound played when the timed action finishes; null keeps silence.</param>
    private void BeginWork(
        IIgi2WorkedActivatable action,
        double reach,
        Action playClip,
        string? finishedSound)
    {
        PreviousStance = Pose;
        Pose = Igi2HumanPose.Standing;
        CurrentUpperBody = RequestedUpperBody = 0;
        Animation.ClearUpperBody(0.4f);
        AimPrecision(Igi2PrecisionType.Standing);
        playClip();
        Animation.StepMain();
        TouchPose();
        var orientation = action.CurrentOrientation;
        var magicVertex = action.MagicVertex;
        X87Single x = (X87Single)magicVertex.X +
                ((X87Single)orientation[2] + (X87Single)orientation[0]) * (X87Single)0d +
                (X87Single)orientation[1] * (X87Single)reach,
            y = (X87Single)magicVertex.Y +
                ((X87Single)orientation[5] + (X87Single)orientation[3]) * (X87Single)0d +
                (X87Single)orientation[4] * (X87Single)reach,
            z = ((X87Single)orientation[8] + (X87Single)orientation[6]) * (X87Single)0d +
                (X87Single)orientation[7] * (X87Single)reach;
        PopPosition(new Vector3d(x.Value, y.Value, ((X87Single)magicVertex.Z + z).Value));
        GroundMovementSpeed = default;
        SnapToGround();
        // Unlike the door action, work drops the ground reference after snapping.
        DropGround();
        PopOrientation(((X87Single)Igi2Pose.Gamma(orientation[0], orientation[3]) +
            (X87Single)HalfTurn).F);
        IsLockAction = true;
        BeginTimedAction(action.ActivateTime);
        _timedActionSound?.Delete();
        _timedActionSound = Surroundings.StartSound(action.ActivateSound);
        TbaTimeout = 20;
        Locomotion.Current = new TaskStateFunction((_, _) =>
            RunWork(action, finishedSound));
    }

    /// <summary>Runs the work with the timed action primed and finishes the action when the timer completes.</summary>
    /// <param name="action">The work being performed.</param>
    /// <param name="finishedSound">The sound to play on completion, or null to stay silent.</param>
    private void RunWork(IIgi2WorkedActivatable action, string? finishedSound)
    {
        MoveOnGround(0f, GroundAcceleration, 0, GroundAcceleration);
        ActionMenu.SetNoDrawTimeout(10);
        if (StepTimedAction() is { } completed)
        {
            if (completed)
            {
                action.Finish();
                if (finishedSound is not null)
                    Surroundings.StartSound(finishedSound);
            }

            EndTimedAction();
        }
    }

    // Arms the timed action: the time in seconds counted at 30 ticks a
    // second, the camera and orientation locked in place, and the progress
    // bar switched on.
    private void BeginTimedAction(float seconds)
    {
        // Seconds become ticks at 30 per second. For example, 2.5 seconds gives 75 ticks, so the
        // progress bar fills after 75 calls to StepTimedAction.
        TimedActionTime = X87Single.ToInt32((X87Single)seconds * (X87Single)30f);
        TimedActionTimer = 0;
        CameraMode = 3;
        IsProgressBar = true;
        IsDisableDeltaTranslationScale = true;
        View.LookAhead();
        View.IsLockOrientation = true;
        IsLockOrientation = true;
    }

    // Advances the timed action one tick. Releasing Activate once the grace
    // ticks have run out, or being dead or hit, aborts it (true when the work
    // finishes, false when it was aborted, null while running).
    private bool? StepTimedAction()
    {
        var aborted = false;
        // The first 20 ticks after BeginWork or EnterActivateDoor ignore the Activate channel, so
        // a released button only aborts once TbaTimeout has counted down to 0. Dead or Hit aborts
        // on any tick.
        if (TbaTimeout != 0)
            TbaTimeout--;
        else if (Channels[Igi2HumanChannel.Activate] == 0)
            aborted = true;
        aborted = aborted || Has(Igi2PlayerSignal.Dead) || Has(Igi2PlayerSignal.Hit);
        var timeout = TimedActionTime;
        if (TimedActionTimer < timeout) TimedActionTimer++;
        // Completion needs the timer to sit exactly on TimedActionTime and no abort this tick.
        // With a total of 0 the first tick completes at once. An abort on the finishing tick
        // returns false, so the work is not finished.
        if (TimedActionTimer == timeout && !aborted) return true;
        return aborted ? false : null;
    }

    // Shared tail: releases the camera and orientation locks, clears the
    // activation state, and goes back to locomotion. A hit goes to the hurt
    // state, otherwise back to the stance the action interrupted.
    private void EndTimedAction()
    {
        View.IsLockOrientation = IsLockOrientation = false;
        IsActivating = false;
        IsCheckActivateButton = true;
        IsLockAction = false;
        ActivatingTarget = null;
        CameraMode = 1;
        IsDisableDeltaTranslationScale = false;
        IsProgressBar = false;
        _timedActionSound?.Delete();
        _timedActionSound = null;
        // A hit during the action leaves in the hurt state, whatever the stance was before.
        if (Has(Igi2PlayerSignal.Hit))
        {
            Go(54);
            return;
        }

        // The player returns to the stance held before the action, which the action had forced to
        // Standing. Crouching maps to 23, lying flat to 75, and anything else to 0.
        Go(PreviousStance switch
            {
                Igi2HumanPose.Crouching => 23,
                Igi2HumanPose.LyingFlat => 75,
                _ => 0,
            }
        );
    }

    // Stands down an activation that finished or aborted the same tick.
    private void EndActivate()
    {
        IsActivating = false;
        IsCheckActivateButton = true;
        ActivatingTarget = null;
    }

    // Surroundings.

    /// <summary>Sends an AI alert that a weapon is being handled.</summary>
    private void SendHandleWeaponAiEvent() =>
        Surroundings.SendAiEvent(new Igi2AiEvent(
            44,
            Team,
            1090,
            20480f,
            Position,
            default,
            this,
            null,
            null));

    /// <summary>Sends an AI alert that the player walked, at the material's step-sound falloff range.</summary>
    /// <param name="isRun">True for the run-sound set, false for walk.</param>
    private void SendWalkEvent(bool isRun)
    {
        var radius = 20480f;
        if (GroundIntersection.EnterMaterial is { } material &&
            Surroundings.Material(material) is { } walk)
        {
            var sounds = isRun ? walk.RunSounds : walk.WalkSounds;
            if (sounds.Count > 0 &&
                Surroundings.SoundFalloffEnd(sounds[0]) is { } falloff)
                radius = falloff * 3072;
        }

        Surroundings.SendAiEvent(new Igi2AiEvent(
            9,
            Team,
            1090,
            radius,
            Position,
            default,
            this,
            null,
            null));
    }

    /// <summary>Sends an AI alert at the player's position about the door.</summary>
    private void SendDoorAiEvent(object? door)
    {
        Surroundings.SendAiEvent(new Igi2AiEvent(
            11,
            Team,
            1090,
            20480f,
            Position,
            default,
            this,
            door,
            null));
    }

    // The plain jump and landing-gait handoffs.

    /// <summary>Starts the jump: upward impulse, leaves the ground, runs the fall until grounded.</summary>
    private void EnterJump()
    {
        // No jump starts on an elevator, and the player goes straight back to state 0.
        if (Surroundings.IsOnElevator)
        {
            Go(0);
            return;
        }

        Animation.PlayState(Pose == Igi2HumanPose.Crouching ? 68 : 36, 0, 0.2f);
        AimJumpPrecision(Pose == Igi2HumanPose.Crouching);
        Surroundings.PlaySound("jump_1");
        var forwardSpeed = AccumulatedSpeed;
        Speed = new Vector3f(forwardSpeed.X, forwardSpeed.Y,
            General.UpwardJumpSpeed + forwardSpeed.Z);
        // Clearing Grounded and zeroing the tolerance keeps the first airborne ticks from snapping
        // back to the ground.
        Signal &= ~Igi2PlayerSignal.Grounded;
        LeaveGround();
        GroundTolerance = 0;
        Locomotion.Current = new TaskStateFunction((_, _) => RunJump());
    }

    /// <summary>Runs the jump until landing: positional input and the aim, then the landing gait.</summary>
    private void RunJump()
    {
        ControlInAir();
        // The ground tolerance returns only once the jump is descending, at 64*0.8*16 = 819.2.
        if (Speed.Z <= 0f) GroundTolerance = 64 * 0.8f * 16;
        AimJumpPrecision(Has(Igi2PlayerSignal.Crouch));
        // Entering water ends the jump before any ground check, in swim state 21.
        if (Has(Igi2PlayerSignal.Swimming))
        {
            Surroundings.PlaySound("water_land_02");
            Go(21);
            return;
        }

        if (!Has(Igi2PlayerSignal.Grounded)) return;
        PlayLandingSound();
        // A landing that makes the damage fatal goes to death state 55 instead of a gait.
        if (Damage.IsFatal)
        {
            UpdateDie();
            Go(55);
            return;
        }

        Go(LandingGait());
    }

    // Jump exit: clears the fall state and re-arms the ground tolerance.
    private void ExitJump()
    {
        Speed = ImpactSpeed = default;
        GroundTolerance = 64 * 0.8f * 16;
    }

    /// <summary>
    /// Picks the locomotion state to land into from the held movement direction and pose, walk- or run-based.
    /// </summary>
    private int LandingGait()
    {
        int forward, back, right, left, stationary;
        if (Pose != Igi2HumanPose.Crouching)
        {
            (forward, back, right, left, stationary) = Has(Igi2PlayerSignal.Walking)
                ? (11, 14, 17, 18, 0)
                : (3, 6, 9, 10, 0);
        }
        else
        {
            (forward, back, right, left, stationary) = (26, 29, 32, 33, 23);
        }

        // Directions are checked in priority order: forward, back, right, then left. With none
        // held, the stand or crouch idle is used.
        if (Has(Igi2PlayerSignal.Forward)) return forward;
        if (Has(Igi2PlayerSignal.Backward)) return back;
        if (Has(Igi2PlayerSignal.Right)) return right;
        return Has(Igi2PlayerSignal.Left) ? left : stationary;
    }

    private void AimJumpPrecision(bool crouched) =>
        AimPrecision(crouched
            ? Igi2PrecisionType.CrouchJumping
            : Igi2PrecisionType.Jumping);

    /// <summary>Starts the falling pose and runs the fall until grounded.</summary>
    private void EnterFall()
    {
        // Only standing, crouching and lying poses get a fall clip. Any other pose keeps its
        // current animation.
        if (Pose switch
            {
                Igi2HumanPose.Standing => 0,
                Igi2HumanPose.Crouching => 23,
                Igi2HumanPose.LyingFlat => 75,
                _ => (int?)null,
            } is { } falling)
            Animation.PlayState(falling, 0, StateBlendSeconds);
        Speed = AccumulatedSpeed;
        AimPrecision(Igi2PrecisionType.Running);
        Locomotion.Current = new TaskStateFunction((_, _) => RunFall());
    }
}
