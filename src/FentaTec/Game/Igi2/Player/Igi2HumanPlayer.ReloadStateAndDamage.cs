/*
 * Drives the player's reload, silent-kill, stationary-gun and swim transitions, turns weapon hits
 * into damage, screen shake, directional flash and push, and saves and restores the player's
 * state. Each Enter method sets pose, animation and locks, then installs a Run delegate on
 * Action.Current or Locomotion.Current, which is called every frame until the animation-ended or
 * activate signal moves it on. Reloading chains RunReload, RunReloadLoop and RunReloadEnd through
 * these delegates, and a pending weapon change aborts any of the first two. WeaponHit scales
 * damage by difficulty and hands it to HandleDamage, which fills the four _damageFlash lanes that
 * UpdateDamageFlash then fades. WritePlayerState and ReadPlayerState share one fixed field order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Player;

/// <summary>The IGI-2 player: owns the per-frame action machine, signals, and weapon flow.</summary>
public sealed partial class Igi2HumanPlayer : Igi2Human,
    IIgi2BoneCallbacks,
    IIgi2ExplosionTarget,
    IIgi2ElectricTarget,
    IIgi2LadderClimber,
    IIgi2PickupTaker,
    IIgi2WeaponHitTarget,
    IAiPlayer,
    IIgi2GunOperator
{
    private void Crawl(bool soundAlive)
    {
        // Each axis packs its two keys into 0..3, so pressing both directions gives 3, not 0; for
        // example Left plus Forward gives x = 1 and z = 2.
        int x = (Has(Igi2PlayerSignal.Left) ? 1 : 0) + (Has(Igi2PlayerSignal.Right) ? 2 : 0);
        int z = (Has(Igi2PlayerSignal.Backward) ? 1 : 0) + (Has(Igi2PlayerSignal.Forward) ? 2 : 0);
        // The loop sound starts only on the first moving frame (soundAlive false) and stops on the
        // first idle frame, so it is never restarted while already playing.
        if (x != 0 || z != 0)
        {
            if (!soundAlive)
            {
                _crawlSound = Surroundings.StartSound("crawl_loop");
            }
        }
        else if (soundAlive)
        {
            StopCrawlSound();
        }

        (float lateral, float forward) = CrawlSpeeds[x + (4 * z)];
        MoveOnGround(
            ((X87Single)forward * (X87Single)MovementSpeedScale).F,
            CrawlStep,
            ((X87Single)lateral * (X87Single)MovementSpeedScale).F,
            CrawlStep);
    }

    private void StopCrawlSound()
    {
        _crawlSound?.Delete();
        // Clearing the field after Delete keeps a later call from deleting the same sound twice.
        _crawlSound = null;
    }

    private int ToggledCrouch()
    {
        // Resets the held flag so the crouch is not toggled again on the next frame.
        CrouchIsHeld = false;
        return 23;
    }

    private void EnterReload()
    {
        FireType = 0;
        SetUpperBody(8);
        // Reload runs as a chain of action delegates: this one waits for the reload-start
        // animation, RunReloadLoop repeats per round, and RunReloadEnd returns to action 1.
        Action.Current = (_, _) => RunReload();
    }

    private void RunReload()
    {
        // Zeroed on every reload frame, so the perfect-shot timer cannot build up while reloading.
        PerfectShotTimer = 0;
        Igi2WeaponItem? item = HeldItem;
        if (item is null)
        {
            GoAction(1);
            return;
        }

        // A pending weapon change (any id other than -1) takes priority over the reload and leaves
        // zoom first.
        if (ChangeWeaponId != -1)
        {
            View.DisableZoomMode();
            GoAction(6);
            return;
        }

        if ((ActionSignal & Igi2PlayerSignal.AnimationEnded) == 0)
        {
            return;
        }

        // Weapons without a looped reload animation reload in one step and return straight to
        // action 1.
        if (Weapon!.GetAnim(Igi2WeaponAnimRequest.FirstReloadLoop, View.ObjectRig, FireType) is null)
        {
            Weapon.Firing?.Reload();
            SendHandleWeaponAiEvent();
            GoAction(1);
            return;
        }

        // The comparison uses the count read before this frame's Reload call; with an 8-round clip
        // and 5 loaded the loop is entered, while 7 loaded (RoundsPerClip - 1) or a held Fire goes
        // straight to the end animation.
        Igi2FireTypeRounds magazine = Weapon.Inventory.FireTypeRounds(item, 0);
        if ((ActionSignal & Igi2PlayerSignal.Fire) == 0
            && magazine.Loaded != magazine.RoundsPerClip - 1)
        {
            SetUpperBody(9);
            Action.Current = (_, _) => RunReloadLoop();
        }
        else
        {
            EndReload();
        }

        Weapon.Firing?.Reload();
        SendHandleWeaponAiEvent();
    }

    private void RunReloadLoop()
    {
        PerfectShotTimer = 0;
        // Death starts the end animation, but the code below still runs this frame and may switch
        // the delegate again.
        if ((Signal & Igi2PlayerSignal.Dead) != 0)
        {
            EndReload();
        }

        if (ChangeWeaponId != -1)
        {
            View.DisableZoomMode();
            GoAction(6);
        }
        else
        {
            // Each loop iteration waits for the current loop animation to finish and for a held
            // item before deciding anything.
            if ((ActionSignal & Igi2PlayerSignal.AnimationEnded) == 0
                || HeldItem is not { } item)
            {
                return;
            }

            Igi2FireTypeRounds magazine = Weapon!.Inventory.FireTypeRounds(item, 0);
            // The loop stops when Fire is pressed, when at most one round is available, or when
            // the clip is one short of full; otherwise upper-body state 9 is replayed for another
            // round.
            if ((ActionSignal & Igi2PlayerSignal.Fire) != 0
                || magazine.Available <= 1
                || magazine.Loaded == magazine.RoundsPerClip - 1)
            {
                EndReload();
            }
            else
            {
                SetUpperBody(9);
            }

            Weapon.Firing?.Reload();
            SendHandleWeaponAiEvent();
        }
    }

    private void EndReload()
    {
        SetUpperBody(10);
        Action.Current = (_, _) => RunReloadEnd();
    }

    private void RunReloadEnd()
    {
        PerfectShotTimer = 0;
        // The delegate stays in place until the end animation finishes, then control returns to
        // action 1.
        if ((ActionSignal & Igi2PlayerSignal.AnimationEnded) != 0)
        {
            GoAction(1);
        }
    }

    public int SavesUsed { get; set; }

    /// <summary>
    /// The field order here must match ReadPlayerState exactly, because the stream has no tags; the
    /// zeros, falses and empty arrays hold fixed slots that the reader skips.
    /// </summary>
    public void WritePlayerState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        WriteHumanState(writer, new Igi2HumanSaveExtras
        {
            IsWeaponReady = IsWeaponReady,
            IsWeaponFire = IsFire,
            IsDisableDeltaTranslationScale = IsDisableDeltaTranslationScale,
            IsLockActivate = IsActivateLocked,
            IsCheckActivateButton = IsCheckActivateButton,
            ActivateTime = ActivateTime,
            Difficulty = (int)Difficulty,
            TimesAlarmTriggered = TimesAlarmTriggered,
            Health = MissionHealth,
            VisibilityFactor = VisibilityFactor
        });

        writer.Int((int)Action.Flags);
        writer.Int(0);
        writer.Int(Action.PreviousState);
        writer.Int(0);
        writer.Int(Action.CurrentState);
        writer.Array(ReadOnlySpan<byte>.Empty);
        writer.Bool(IsLockAction);
        writer.Bool(IsWalk);
        writer.Int(WeaponCycleIndex);
        writer.Int(ChangeWeaponId);
        writer.Int(0);
        writer.Int(FireType);
        writer.Int((int)PrecisionType);
        writer.Real(IdealWeaponPrecision);
        writer.Real(ActualWeaponPrecision);
        writer.Real(IdealModifiedPrecision);
        writer.Real(ActualModifiedPrecision);
        writer.Int(CurrentUpperBody);
        writer.Int(RequestedUpperBody);
        writer.Int(TimedActionTime);
        writer.Int(TimedActionTimer);
        writer.Bool(IsProgressBar);
        writer.Int(0);
        writer.Int(SearchPhase);
        writer.Bool(IsInitClimbLadder);
        writer.Bool(IsClimbLadder);
        writer.Bool(IsDeInitClimbLadder);
        writer.Bool(IsLadderActivateTop);
        writer.Int(LadderSteps);
        writer.Int(LadderStep);
        writer.Int(LadderStepChange);
        writer.Bool(IsInitClimbFence);
        writer.Bool(IsClimbFence);
        writer.Bool(IsDeInitClimbFence);
        writer.Bool(IsInitClimbWire);
        writer.Bool(IsClimbWire);
        writer.Int(0);
        writer.Int(ClimbWireSoundSequence);
        writer.Bool(IsInitSlideWire);
        writer.Bool(IsSlideWire);
        writer.Real3(SlideWireDirection);
        writer.Real(SlideWireSpeed);
        writer.Bool(false);
        writer.Bool(false);
        // Exactly four flash lanes are written, matching the four values Flash sets.
        for (int i = 0; i < 4; i++)
        {
            writer.Real(_damageFlash[i]);
        }

        writer.Real(FlashBangFlash);
        writer.Int(ElectricDamageTimeout);
        writer.Bool(false);
        writer.Bool(IsActivateLocked);
        writer.Int(SavesUsed);
        writer.Bool(IsSwimming);
        writer.Bool(false);
        writer.Bool(false);
        writer.Bool(false);
        writer.Int((int)WeaponStatus);
        writer.Int(GrenadeTickTime);
        writer.Int(GrenadeHeld);
        writer.Real(MovementSpeedScale);
        writer.Array(ReadOnlySpan<byte>.Empty);
        writer.Int(0);
        writer.Int(PerfectShotTimer);
        writer.Bool(false);
        writer.Bool(false);
        writer.Bool(false);
        writer.Bool(IsUnlimitedAmmo);
        writer.Bool(IsFire);
        writer.Bool(IsFirstFire);
        writer.Int(JumpWaitTimer);
        writer.Real(CrossHairDamping);
        writer.Int(TbaTimeout);
    }

    public void ReadPlayerState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The human base state comes first in the stream, so it must be read before any player
        // field.
        Igi2HumanSaveExtras extras = ReadHumanState(reader);

        // The action menu history is cleared before state is restored.
        ActionMenu.ClearHistory();
        IsWeaponReady = extras.IsWeaponReady;
        IsDisableDeltaTranslationScale = extras.IsDisableDeltaTranslationScale;
        IsCheckActivateButton = extras.IsCheckActivateButton;
        TimesAlarmTriggered = extras.TimesAlarmTriggered;
        MissionHealth = extras.Health;
        VisibilityFactor = extras.VisibilityFactor;
        uint actionFlags = (uint)reader.Int();
        _ = reader.Int();
        int previous = reader.Int();
        _ = reader.Int();
        int current = reader.Int();
        reader.Array();
        // An out-of-range stored state leaves the action machine as it is, but the rest of the
        // stream is still read so later fields stay aligned.
        if (current >= 0 && current < Action.StateCount)
        {
            Action.Enter(current, this);
            Action.RestorePreviousState(previous);
        }

        // Flags are assigned after Enter and RestorePreviousState, so the saved value is what
        // remains.
        Action.Flags = actionFlags;
        IsLockAction = reader.Bool();
        IsWalk = reader.Bool();
        WeaponCycleIndex = reader.Int();
        ChangeWeaponId = reader.Int();
        _ = reader.Int();
        FireType = reader.Int();
        PrecisionType = (Igi2PrecisionType)reader.Int();
        IdealWeaponPrecision = reader.Real();
        ActualWeaponPrecision = reader.Real();
        IdealModifiedPrecision = reader.Real();
        ActualModifiedPrecision = reader.Real();
        CurrentUpperBody = reader.Int();
        RequestedUpperBody = reader.Int();
        TimedActionTime = reader.Int();
        TimedActionTimer = reader.Int();
        IsProgressBar = reader.Bool();
        _ = reader.Int();
        SearchPhase = reader.Int();
        IsInitClimbLadder = reader.Bool();
        IsClimbLadder = reader.Bool();
        IsDeInitClimbLadder = reader.Bool();
        IsLadderActivateTop = reader.Bool();
        LadderSteps = reader.Int();
        LadderStep = reader.Int();
        LadderStepChange = reader.Int();
        IsInitClimbFence = reader.Bool();
        IsClimbFence = reader.Bool();
        IsDeInitClimbFence = reader.Bool();
        IsInitClimbWire = reader.Bool();
        IsClimbWire = reader.Bool();
        _ = reader.Int();
        ClimbWireSoundSequence = reader.Int();
        IsInitSlideWire = reader.Bool();
        IsSlideWire = reader.Bool();
        SlideWireDirection = reader.Real3();
        SlideWireSpeed = reader.Real();
        // Each discarded read consumes a placeholder slot written by WritePlayerState; removing
        // one would shift every later field.
        _ = reader.Bool();
        _ = reader.Bool();
        for (int i = 0; i < 4; i++)
        {
            _damageFlash[i] = reader.Real();
        }

        FlashBangFlash = reader.Real();
        ElectricDamageTimeout = reader.Int();
        _ = reader.Bool();
        IsActivateLocked = reader.Bool();
        SavesUsed = reader.Int();
        IsSwimming = reader.Bool();
        _ = reader.Bool();
        _ = reader.Bool();
        _ = reader.Bool();
        WeaponStatus = (Igi2PlayerWeaponStatus)reader.Int();
        GrenadeTickTime = reader.Int();
        GrenadeHeld = reader.Int();
        MovementSpeedScale = reader.Real();
        reader.Array();
        _ = reader.Int();
        PerfectShotTimer = reader.Int();
        _ = reader.Bool();
        _ = reader.Bool();
        _ = reader.Bool();
        IsUnlimitedAmmo = reader.Bool();
        IsFire = reader.Bool();
        IsFirstFire = reader.Bool();
        JumpWaitTimer = reader.Int();
        CrossHairDamping = reader.Real();
        TbaTimeout = reader.Int();
    }

    public void ScriptActivate(IIgi2Activatable target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Setting EvaluateTarget before InitActivate lets scripts start an activation without the
        // player aiming at the target.
        EvaluateTarget = target;
        View.DisableZoomMode();
        InitActivate(target);
    }

    public void LockActivate(int value)
    {
        // Only the low byte counts: 0x100 unlocks, while 0x01 or 0x1FF lock.
        IsActivateLocked = (value & 0xFF) != 0;
    }

    public void DisableAllWeapons()
    {
        Igi2Inventory? inventory = Weapon!.Inventory;
        if (inventory is null)
        {
            return;
        }

        // Every weapon is disabled and its carried ammo removed before the knife is looked up, so
        // the knife is the only one activated afterwards.
        foreach (Igi2WeaponItem weapon in inventory.Weapons)
        {
            inventory.Disable(weapon, removeCarriedAmmo: true);
        }

        inventory.EnableWeaponType("WEAPON_ID_KNIFE", false);
        Igi2WeaponItem? knife = inventory.FindWeapon("WEAPON_ID_KNIFE");
        if (knife is not null)
        {
            // If no knife exists the inventory is left with nothing activated.
            inventory.Activate(knife);
        }

        CurrentUpperBody = 0;
    }

    public void GoToDefaultState()
    {
        // Ends any activation before resetting locomotion to state 0 and the action machine to
        // action 1.
        EndActivate();
        Go(0);
        GoAction(1);
    }

    protected override bool IsThePlayer => true;

    protected override bool IsTurningOnTheSpot
    {
        get
        {
            int state = Locomotion.CurrentState;
            // Locomotion states 1 and 24 count as turning on the spot.
            return state == 1 || state == 24;
        }
    }

    /// <summary>The object that killed the player, or null while still alive.</summary>
    public object? Killer { get; private set; }

    private void EnterSilentKill()
    {
        // Does nothing unless the activation target is a soldier, so the locomotion delegate is
        // not replaced in that case.
        if (ActivatingTarget is not Igi2HumanSoldier target)
        {
            return;
        }

        // The pose before the kill is stored so it can be restored once the timed action ends.
        PreviousStance = Pose;
        Pose = Igi2HumanPose.Standing;
        CurrentUpperBody = 0;
        RequestedUpperBody = 0;
        Animation.ClearUpperBody(0.4f);
        AimPrecision(Igi2PrecisionType.Standing);
        Animation.PlayNamed(SilentKillAnimation, 0, 0f);
        // The target is killed and credited to the player as the animation starts, not when it
        // ends.
        target.KillSilently(Gamma, Position);
        KilledByYou(target);
        IsLockAction = true;
        TimedActionTimer = 0;
        CameraMode = 3;
        IsProgressBar = true;
        IsDisableDeltaTranslationScale = true;
        // TimedActionTime is the animation's total time divided by 160, and RunSilentKill advances
        // the progress-bar timer toward it one step per frame.
        TimedActionTime = Animation.MainTotalTime / 160;
        View.LookAhead();
        View.IsLockOrientation = true;
        MoveOnGround(0f, 1781.4868f, 0f, 1781.4868f);
        IsLockOrientation = true;
        Locomotion.Current = (_, _) => RunSilentKill();
    }

    private void RunSilentKill()
    {
        ActionMenu.SetNoDrawTimeout(10);
        // The timer stops at TimedActionTime, so the progress bar never overshoots even if the
        // animation runs longer.
        if (TimedActionTimer < TimedActionTime)
        {
            TimedActionTimer++;
        }

        if (!Has(Igi2PlayerSignal.AnimationEnded))
        {
            return;
        }

        // Activation is unlocked only once the kill animation has ended.
        IsActivateLocked = false;
        EndTimedAction();
    }

    /// <summary>True while crouching or lying flat in one of the low locomotion states.</summary>
    public bool IsKeepingLow
    {
        get
        {
            // Low means crouching in locomotion state 23, or lying flat in state 75 or 80.
            bool low = Pose == Igi2HumanPose.Crouching && Locomotion.CurrentState == 23;
            low = low || (Pose == Igi2HumanPose.LyingFlat && Locomotion.CurrentState is 75 or 80);
            return low;
        }
    }

    /// <summary>Optional hook that suppresses the spotted counter while true.</summary>
    public Func<bool>? IsSpottedIncreaseDisabled { get; set; }

    /// <summary>Counts a successful spotting, unless the spotted-increase hook is currently suppressing it.</summary>
    public void NoteDetected()
    {
        // A null hook, or one returning false, lets the count increase; only a hook returning true
        // suppresses it.
        if (IsSpottedIncreaseDisabled?.Invoke() != true)
        {
            TimesSpotted++;
        }
    }

    float IIgi2GunOperator.LookAcross => Channels[Igi2HumanChannel.LookX];

    float IIgi2GunOperator.LookUp => Channels[Igi2HumanChannel.LookY];

    float IIgi2GunOperator.FireChannel => Channels[Igi2HumanChannel.Fire];

    /// <summary>
    /// Reads slot 6 of the previous frame's channel values rather than the current Fire channel.
    /// </summary>
    float IIgi2GunOperator.LastFireChannel => Channels.Last[6];

    /// <summary>
    /// The player supplies no aim frame to the gun.
    /// </summary>
    IReadOnlyList<float>? IIgi2GunOperator.AimFrame => null;

    void IIgi2GunOperator.CountShot() => CountShots(1);

    private void EnterActivateStationaryGun()
    {
        // Targets other than a stationary gun are ignored and no gun delegate is installed.
        if (ActivatingTarget is not Igi2StationaryGunTask gun)
        {
            return;
        }

        // The stance is saved so GoBackToStance can restore it when the player leaves the gun.
        StanceBeforeClimb = Pose;
        Pose = Igi2HumanPose.Standing;
        // The nine parameters are used as a 3x3 matrix in rows of three; column 0 is multiplied by
        // zero, so the player is placed at the gun position minus GunStance.Item1 along column 1
        // and minus GunStance.Item2 along column 2.
        Vector3d position = gun.ActivatePosition(out IReadOnlyList<float> parameters);
        PopPosition(new Vector3d(
            ((X87Single)position.X
                + ((X87Single)parameters[2] * (X87Single)(-GunStance.Item2))
                - ((X87Single)parameters[1] * (X87Single)GunStance.Item1)
                + ((X87Single)parameters[0] * (X87Single)0d)).Value,
            ((X87Single)position.Y
                + ((X87Single)parameters[5] * (X87Single)(-GunStance.Item2))
                - ((X87Single)parameters[4] * (X87Single)GunStance.Item1)
                + ((X87Single)parameters[3] * (X87Single)0d)).Value,
            (((X87Single)parameters[8] * (X87Single)(-GunStance.Item2))
                - ((X87Single)parameters[7] * (X87Single)GunStance.Item1)
                + ((X87Single)parameters[6] * (X87Single)0d)
                + (X87Single)position.Z).Value));
        GroundMovementSpeed = default;
        // The player's yaw is taken from the third angle derived from the same parameters.
        PopOrientation(Igi2Pose.Angles(parameters).Item3);
        CurrentUpperBody = 0;
        RequestedUpperBody = 0;
        Animation.ClearUpperBody(0.4f);
        AimPrecision(Igi2PrecisionType.Standing);
        IsLockAction = true;
        Animation.PlayState(StationaryGunClip, 0, 0f);
        View.LookAhead();
        View.IsLockOrientation = true;
        IsLockOrientation = true;
        IsDisableDeltaTranslationScale = true;
        // The player's own weapon is put away while operating the gun, and restored when leaving.
        IsWeaponReady = false;
        AttachTo(gun, Position, parameters);
        Locomotion.Current = (_, _) => RunActivateStationaryGun(gun);
    }

    private void RunActivateStationaryGun(Igi2StationaryGunTask gun)
    {
        MoveOnGround(0f, GroundAcceleration, 0f, GroundAcceleration);
        ActionMenu.SetNoDrawTimeout(10);
        // Leaving needs an Activate signal while slot 9 of the previous frame's channels was zero,
        // or death.
        if (!(((Signal & Igi2PlayerSignal.Activate) != 0 && Channels.Last[9] == 0f)
            || (Signal & Igi2PlayerSignal.Dead) != 0))
        {
            return;
        }

        IsWeaponReady = true;
        IsLockAction = false;
        View.IsLockOrientation = false;
        IsLockOrientation = false;
        // The gun is deactivated and the player detached before the activation ends and the stance
        // is restored.
        gun.Deactivate();
        Detach();
        EndActivate();
        IsDisableDeltaTranslationScale = false;
        GoBackToStance();
    }

    private void EnterSwim()
    {
        // Peek speed depth is zeroed and its offset depth set to 2048, leaving the other two
        // components as they were.
        View.PeekSpeed = new Vector3f(View.PeekSpeed.X, View.PeekSpeed.Y, 0f);
        View.PeekOffset = new Vector3f(View.PeekOffset.X, View.PeekOffset.Y, 2048f);
        Igi2WeaponFiring? firing = Weapon!.Firing;
        if (firing is not null)
        {
            // Auto-fire, weapon sounds and overlays are stopped so nothing keeps firing or playing
            // in the water.
            firing.ReleaseAutoFire();
            firing.Effects.StopAllSounds();
            firing.SetOverlayStatus(Igi2WeaponOverlayStatus.None);
        }

        int state = Locomotion.CurrentState;
        Animation.PlayState(state, 0, 0.2f);
        int previous = Locomotion.PreviousState;
        // Coming from locomotion states 19, 20 or 21 keeps the current action; any other previous
        // state locks actions and plays the weapon's first-activate animation.
        if (previous is not (19 or 20 or 21))
        {
            Action.Current = (_, _) => RunLock();
            SetWeaponTypeAnim(Igi2WeaponAnimRequest.FirstActivate, 0, false);
        }

        Speed = default;
        // The mask clears only bit 0x2 of Signal and keeps every other bit.
        Signal &= unchecked((Igi2PlayerSignal)0xFFFFFFFD);
        DropGround();
        IsLockAction = true;
        IsSwimming = true;
        CurrentUpperBody = 0;
        RequestedUpperBody = 0;
        // Entering in state 21 treads water and stirs the surface; any other state swims and sets
        // StopAnimation.
        if (state == 21)
        {
            Locomotion.Current = (_, _) => RunTreadWater();
            Surroundings.StirWater(IsRunning);
        }
        else
        {
            Signal |= Igi2PlayerSignal.StopAnimation;
            Locomotion.Current = (_, _) => RunSwim();
        }
    }

    /// <summary>
    /// Seven names, player_hurt_01 through player_hurt_07, built once and shared by every player.
    /// </summary>
    public static IReadOnlyList<string> HurtSounds { get; } = Enumerable.Range(1, 7)
        .Select(index => $"player_hurt_{index:00}").ToArray();

    public void WeaponHit(in Igi2WeaponHit hit)
    {
        Weapon!.LeaveZoomAlternateFireMode();
        X87Single damage = (X87Single)hit.Damage;
        // Easy scales damage by 0.75 and Hard by 1.25; any other difficulty leaves it as is, so a
        // 40-point hit becomes 30 on Easy and 50 on Hard before the body-part multiplier.
        switch (Difficulty)
        {
            case AiDifficulty.Easy:
                damage = damage * (X87Single)0.75f;
                break;
            case AiDifficulty.Hard:
                damage = damage * (X87Single)1.25f;
                break;
        }

        HandleDamage(DamagePartOf(hit), damage.F, hit.ShotVector);
        // Only the first fatal hit with a known shooter sets Killer; later hits never replace it.
        if (Damage.IsFatal && Killer is null)
        {
            IIgi2WeaponOwner? owner = hit.Shooter;
            if (owner is not null)
            {
                Killer = owner;
            }
        }

        // The flesh effect is created for every hit, fatal or not.
        CreateFleshEnterEffect(hit.ShotVector, hit.Intersection.Position, this);
    }

    public void HandleDamage(Igi2DamagePart part, float hitDamage, Vector3f direction)
    {
        Damage.LastPart = part;
        // The hit's damage is multiplied by the body part's multiplier before being added to the
        // damage record.
        Damage.Add(part, ((X87Single)hitDamage * (X87Single)Damage.Multiplier(part)).F);
        Signal |= Igi2PlayerSignal.Hit;
        if(!IsDead) PlayHitSound(HurtSounds);
        double random = Random.NextDouble();
        // The random factor is kept at 0.25 or more, so a roll of 0.1 becomes 0.25 and gives a
        // shake range of 51.2 (204.8 times 0.25).
        random = random < 0.25 ? 0.25 : random > 1d ? 1d : random;
        View.ShakeFactor = 1f;
        View.ShakeTime = BulletShakeTime;
        View.ShakeRange = ((X87Single)204.8f * (X87Single)random).F;
        View.ShakeAngle = ((X87Single)random * (X87Single)PlayerShakeAngle).F;
        // A zero direction flashes all four lanes equally with a value in [0.4, 0.8) and skips the
        // push, since no side can be chosen.
        if (direction.X == 0f && direction.Y == 0f && direction.Z == 0f)
        {
            float undirected = (((X87Single)Random.NextDouble() + (X87Single)1d) * (X87Single)0.4).F;
            Flash(undirected, undirected, undirected, undirected);
        }
        else
        {
            FlashFrom(direction);
            // The push is skipped while translation scaling is disabled, as in silent kills and on
            // stationary guns.
            if (!IsDisableDeltaTranslationScale)
            {
                Push(direction);
            }
        }
    }

    private void FlashFrom(Vector3f d)
    {
        // The strong value lies in [0.4, 0.8) and the weak one is a quarter of it.
        X87Single random = ((X87Single)Random.NextDouble() + (X87Single)1d) * (X87Single)0.4;
        Matrix3f o = View.Orientation;
        // Projects the hit direction onto the view's three axes, multiplying by the first, second
        // and third column of the orientation matrix.
        float across = (((X87Single)o.M31 * (X87Single)d.Z) + ((X87Single)o.M21 * (X87Single)d.Y) + ((X87Single)o.M11 * (X87Single)d.X)).F;
        float up = (((X87Single)o.M32 * (X87Single)d.Z) + ((X87Single)o.M22 * (X87Single)d.Y) + ((X87Single)o.M12 * (X87Single)d.X)).F;
        X87Single forward = ((X87Single)o.M33 * (X87Single)d.Z) + ((X87Single)o.M23 * (X87Single)d.Y) + ((X87Single)o.M13 * (X87Single)d.X);
        float strong = random.F;
        float weak = (random * (X87Single)0.25f).F;
        float overAxis = MathF.Abs(across), overUp = MathF.Abs(up);
        double overForward = Math.Abs(forward.Value);
        // The largest absolute component picks the pattern; ties between across and up go to up,
        // and forward wins only when it is strictly larger than both.
        if (overAxis > overUp && overAxis > overForward)
        {
            if (across > 0f)
            {
                Flash(strong, strong, weak, weak);
            }
            else
            {
                Flash(weak, weak, strong, strong);
            }
        }
        else if (overUp >= overAxis && overUp >= overForward)
        {
            if (up > 0f)
            {
                Flash(weak, strong, strong, weak);
            }
            else
            {
                Flash(strong, strong, strong, strong);
            }
        }
        else if (forward.Value > 0d)
        {
            Flash(weak, strong, strong, weak);
        }
        else
        {
            Flash(strong, weak, weak, strong);
        }
    }

    /// <summary>
    /// Lanes keep their order a, b, c, d in _damageFlash slots 0 to 3.
    /// </summary>
    private void Flash(float a, float b, float c, float d)
    {
        _damageFlash[0] = a;
        _damageFlash[1] = b;
        _damageFlash[2] = c;
        _damageFlash[3] = d;
    }

    /// <summary>Decays the directional damage flash lanes toward zero.</summary>
    private void UpdateDamageFlash()
    {
        for (int i = 0; i < _damageFlash.Length; i++)
        {
            // Lanes already at zero are skipped so they stay exactly zero.
            if (_damageFlash[i] != 0f)
            {
                // Each call removes about 0.0222; the largest flash of 0.8 fades fully in 36
                // calls.
                X87Single next = (X87Single)_damageFlash[i] - (X87Single)0.02222222276031971;
                // Values that would go negative are clamped to zero.
                _damageFlash[i] = next.Value < 0d ? 0f : next.F;
            }
        }
    }

    private void Push(Vector3f d)
    {
        X87Single x = (X87Single)d.X;
        float y = d.Y;
        // Only a non-zero direction is normalised, to a unit vector.
        if (d.X != 0f || d.Y != 0f || d.Z != 0f)
        {
            X87Single radius = (X87Single)1d / X87Single.Sqrt(
                ((X87Single)d.X * (X87Single)d.X) + ((X87Single)d.Y * (X87Single)d.Y) + ((X87Single)d.Z * (X87Single)d.Z));
            x = (X87Single)d.X * radius;
            y = ((X87Single)d.Y * radius).F;
        }

        Vector3f speed = ImpactSpeed;
        // Only the horizontal X and Y components receive BulletPush times the unit direction,
        // added to the current impact speed; Z is kept.
        ImpactSpeed = new Vector3f(
            ((x * (X87Single)BulletPush) + (X87Single)speed.X).F,
            (((X87Single)y * (X87Single)BulletPush) + (X87Single)speed.Y).F,
            speed.Z);
    }

    /// <summary>Ticks within which a repeated whizz-by sound may be skipped.</summary>
    private const int WhizzbyCooldownTicks = 15;

    /// <summary>Chance of skipping a whizz-by sound inside the cooldown.</summary>
    private const double WhizzbyChance = 0.5;

    protected override void HearBulletPass(in WeaponCollisionQuery query)
    {
        // Bullets the player fired, or queries that ignore the player, make no whizz-by sound.
        if (ReferenceEquals(query.Ignore, this) || ReferenceEquals(query.Shooter, this))
        {
            return;
        }

        int now = LevelTick();
        // Inside the 15-tick cooldown half of the passes are skipped without resetting the clock;
        // with the last sound at tick 100, a pass at tick 110 may be skipped, while one at 120
        // always plays.
        if (now - WhizzbyClock.LastTick < WhizzbyCooldownTicks && Random.NextDouble() < WhizzbyChance)
        {
            return;
        }

        WhizzbyClock.LastTick = now;
        // Picks one of twelve sounds, whizzby_00 through whizzby_11, with two-digit formatting
        // that does not depend on the culture.
        uint index = Random.NextRaw() % 12u;
        Surroundings.PlaySound("whizzby_" + index.ToString("00", CultureInfo.InvariantCulture));
    }
}
