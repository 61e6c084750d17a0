/*
 * Runs the player's airborne ticks and landing, the binoculars and thermal toggle, upper-body bone
 * tilting, scope breath sway, running fatigue and its sounds, the timed cabinet search and the
 * computer session. RunFall calls ControlInAir each tick, which folds gravity and movement input
 * into Speed; on the grounded tick Land turns the impact speed, taken relative to any moving
 * ground, into view dip and fall damage. Cabinet search and computer use each install a per-tick
 * delegate on Locomotion.Current from their Enter method, and the Run methods release the locks
 * and leave when done. The slot properties store a zero-based slot plus one, so zero means none.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Computer;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The human player: responds to user input through its channels and runs a state machine over its actions.
/// </summary>
public sealed partial class Igi2HumanPlayer : Igi2Human, IIgi2BoneCallbacks, IIgi2ExplosionTarget, IExplosionHitTarget,
    IIgi2ElectricTarget, IIgi2LadderClimber, IIgi2PickupTaker, IIgi2WeaponHitTarget, IWeaponHitTarget,
    IAiPlayer, IAiHuman, IIgi2GunOperator
{
    /// <summary>
    /// Air control runs before the landing checks, so on the landing tick Land has already added
    /// any fall damage before the next state is chosen.
    /// </summary>
    private void RunFall()
    {
        ControlInAir();
        if (Has(Igi2PlayerSignal.Swimming))
        {
            // Water is checked before ground, so a fall that ends in water takes the swimming
            // route even if the Grounded signal is also set.
            Surroundings.PlaySound("water_land_02");
            Go(21);
        }
        else if (Has(Igi2PlayerSignal.Grounded))
        {
            PlayLandingSound();
            // Both speeds are zeroed before the next state is chosen, so that state starts from
            // rest.
            Speed = default;
            ImpactSpeed = default;
            // Damage.IsFatal already includes damage that Land added this tick, so a deadly fall
            // goes straight to dying.
            if (Damage.IsFatal)
            {
                UpdateDie();
                Go(55);
            }
            else
            {
                Go(Pose switch
                {
                    Igi2HumanPose.Crouching => 23,
                    Igi2HumanPose.LyingFlat => 75,
                    _ => 0,
                });
            }
        }
    }

    private void PlayLandingSound()
    {
        // Water takes priority: under water the depth is stored and the water sound plays;
        // otherwise the sound comes from the entered ground material, and nothing plays when there
        // is no material or the lookup gives null.
        float waterDepth;
        if (Surroundings.IsUnderWater(out waterDepth))
        {
            WaterDepth = waterDepth;
            Surroundings.PlaySound("water_land_01");
        }
        else if (GroundIntersection.EnterMaterial is int material
            && Surroundings.LandingSound(material) is { } landingSound)
        {
            Surroundings.PlaySound(landingSound);
        }
    }

    private void ControlInAir()
    {
        // Gravity is taken off the vertical speed once per tick before movement input is added.
        X87Single vertical = (X87Single)Speed.Z - (X87Single)GravityPerTick;
        float horizontalSpeed = General.InAirControlSpeed;
        // Opposite keys cancel: with only MoveLeft held strafe is -InAirControlSpeed, and also
        // holding MoveRight adds it back to 0; forward and back work the same way.
        float strafe = 0;
        if (Channels.IsHeld(Igi2HumanChannel.MoveLeft))
        {
            strafe = -horizontalSpeed;
        }
        if (Channels.IsHeld(Igi2HumanChannel.MoveRight))
        {
            strafe = ((X87Single)horizontalSpeed + (X87Single)strafe).F;
        }
        X87Single forward = (X87Single)0;
        if (Channels.IsHeld(Igi2HumanChannel.MoveForwards))
        {
            forward = (X87Single)horizontalSpeed;
        }
        if (Channels.IsHeld(Igi2HumanChannel.MoveBackwards))
        {
            forward -= (X87Single)horizontalSpeed;
        }
        var matrix = this.Orientation;
        // Forward maps through the M12/M22/M32 entries and strafe through M11/M21/M31; the M*3
        // entries are multiplied by a zero input and add nothing. The Z term is added to the
        // gravity-reduced vertical speed.
        float moveX = (forward * (X87Single)matrix.M12 + (X87Single)strafe * (X87Single)matrix.M11 + (X87Single)matrix.M13 * (X87Single)0).F;
        float moveY = (forward * (X87Single)matrix.M22 + (X87Single)strafe * (X87Single)matrix.M21 + (X87Single)matrix.M23 * (X87Single)0).F;
        X87Single moveZ = forward * (X87Single)matrix.M32 + (X87Single)strafe * (X87Single)matrix.M31 + (X87Single)matrix.M33 * (X87Single)0;
        // The control offset is added to the stored speed, so held keys keep adding to velocity
        // tick after tick rather than setting it.
        float x = ((X87Single)moveX + (X87Single)Speed.X).F;
        float y = ((X87Single)moveY + (X87Single)Speed.Y).F;
        vertical += moveZ;
        Speed = new(x, y, vertical.F);
        if (!Has(Igi2PlayerSignal.Grounded))
        {
            // While airborne, the protection flag is sampled every tick, so Land uses the value
            // from the last airborne tick, not the landing tick.
            _fallDamageProtected = IsProtectedFromFallDamage;
            return;
        }
        Land(x, y, vertical);
    }

    private void Land(float x, float y, X87Single vertical)
    {
        // The ground object's displacement since its previous position is subtracted from the
        // velocity, so landing on moving ground counts only the speed relative to it; with no
        // ground object nothing is subtracted.
        X87Single carriedX = (X87Single)0, carriedY = (X87Single)0, carriedZ = (X87Single)0;
        if (TryGetGroundObjectPosition(out var position))
        {
            carriedX = (X87Single)position.X - (X87Single)GroundPreviousPosition.X;
            carriedY = (X87Single)position.Y - (X87Single)GroundPreviousPosition.Y;
            carriedZ = (X87Single)position.Z - (X87Single)GroundPreviousPosition.Z;
        }
        X87Single speed;
        if (_fallDamageProtected)
        {
            // A protected fall counts only the absolute vertical speed and ignores horizontal
            // speed and ground motion.
            speed = X87Single.Abs(vertical);
        }
        else
        {
            float dx = ((X87Single)x - carriedX).F;
            float dy = ((X87Single)y - carriedY).F;
            X87Single dz = vertical - carriedZ;
            speed = X87Single.Sqrt((X87Single)dx * (X87Single)dx + (X87Single)dy * (X87Single)dy + dz * dz);
        }
        // Speed is scaled by 1/4096 and by 30 into footSpeed, and one eighth of that, clamped to
        // 0..1, sets the view dip; e.g. speed 1024 gives footSpeed 7.5, impact 0.9375 and an
        // ImpactOffset of -960.
        X87Single footSpeed = speed * (X87Single)0.00024414062f * (X87Single)30f;
        X87Single impact = (X87Single)0.125f * footSpeed;
        if (impact.Value < 0d)
        {
            impact = (X87Single)0f;
        }
        else if (impact.Value > 1d)
        {
            impact = (X87Single)1f;
        }
        View.ImpactOffset = (impact * (X87Single)(-1024d)).F;
        View.ImpactAngle = 0f;
        // Damage grows with how far footSpeed exceeds SafeLandingSpeed, scaled by
        // LandingDamagePerMetrePerSecond and MaxDamage; at or below the safe speed there is no
        // damage and no pain sound.
        X87Single over = footSpeed - (X87Single)SafeLandingSpeed;
        if (over.Value > 0d)
        {
            Damage.LastPart = Igi2DamagePart.Chest;
            float damage = (over * (X87Single)LandingDamagePerMetrePerSecond * (X87Single)Damage.MaxDamage).F;
            // A dead player takes no further damage, but LastPart is still set and the pain sound
            // still plays.
            if (!IsDead)
            {
                Damage.Add(Igi2DamagePart.Chest, damage);
            }
            if (damage != 0)
            {
                // The pain sound is picked by damage as a share of MaxDamage: under 10% the first,
                // under 20% the second, otherwise the third.
                Surroundings.PlaySound(((X87Single)Damage.MaxDamage * (X87Single)0.1f).Value > damage ? "player_fall_1"
                    : ((X87Single)Damage.MaxDamage * (X87Single)0.2f).Value > damage ? "player_fall_2" : "player_fall_3");
            }
        }
        // The landing event is sent on every grounded landing, hurt or not.
        Surroundings.SendLandingEvent();
    }

    /// <summary>The weapon carried before the binoculars or infra took its place, restored on toggle.</summary>
    public Igi2WeaponTypeTask? PreviousWeaponType { get; set; }

    /// <summary>True while the thermal sight is up.</summary>
    public bool IsInfraEnabled { get; set; }

    private void CheckBinoculars(bool forceChangeWeapon)
    {
        // Returns early unless the inventory holds a selectable binoculars item.
        if (Weapon.Inventory is not { } inventory
            || inventory.FindWeapon(BinocularsWeaponId) is not { } weapon
            || !inventory.IsSelectable(weapon))
        {
            return;
        }
        var currentType = inventory.StatusDisplay?.WeaponType;
        // Held state decides which device a press refers to; the press check below only gates
        // whether anything happens this tick.
        bool binocularsPressed = Channels[Igi2HumanChannel.Binoculars] != 0;
        bool thermalPressed = Channels[Igi2HumanChannel.Thermal] != 0;
        if (!Channels.WasPressed(Igi2HumanChannel.Binoculars) && !Channels.WasPressed(Igi2HumanChannel.Thermal))
        {
            return;
        }
        var weaponType = weapon.WeaponType;
        // The item found by ThermalWeaponId must exist for either key to do anything, even a
        // binoculars press.
        var binocularDevice = inventory.FindWeapon(ThermalWeaponId);
        if (binocularDevice is null)
        {
            return;
        }
        var infra = binocularDevice.WeaponType;
        // && binds tighter than ||, so this holds when the device already shown belongs to the key
        // now held, and the press then switches back.
        if (weaponType == currentType && binocularsPressed || infra == currentType && thermalPressed)
        {
            if (PreviousWeaponType is { } previousType
                && inventory.FindWeapon(previousType.WeaponId) is { } previous)
            {
                // forceChangeWeapon activates the old weapon at once; otherwise ChangeWeaponId is
                // set so the change happens later.
                if (forceChangeWeapon)
                {
                    ActivateWeapon(previous);
                }
                else
                {
                    ChangeWeaponId = previous.Number;
                }
            }
            // The remembered weapon is dropped even when it is no longer in the inventory.
            PreviousWeaponType = null;
            Weapon.ClearOverlay();
            SetWeaponPrecision();
            return;
        }
        // When the Binoculars channel reads zero, the press came from Thermal, so infra is turned
        // on and the thermal device is shown.
        if (!binocularsPressed)
        {
            IsInfraEnabled = true;
            ActivateWeapon(binocularDevice);
        }
        else
        {
            ActivateWeapon(weapon);
        }
        // PreviousWeaponType is only replaced from an ordinary weapon, so switching straight
        // between binoculars and thermal keeps the weapon to return to.
        if (currentType != weaponType && currentType != infra)
        {
            PreviousWeaponType = currentType;
        }
        // Fire type 0 is marked as release fire and the inventory set Ready after Fire(0).
        Weapon.Fire(0);
        if (Weapon.Firing is { } firing)
        {
            firing.FireTypeState(0).IsReleaseFire = true;
            inventory.Status = Igi2WeaponStatus.Ready;
        }
        SetWeaponPrecision();
    }

    private void ActivateWeapon(Igi2WeaponItem item)
    {
        // WeaponStatus becomes Activated only when the activation was accepted.
        if (Weapon.Activate(item))
        {
            WeaponStatus = Igi2PlayerWeaponStatus.Activated;
        }
    }

    /// <summary>
    /// Keeps the collision z offset zero except crouched short of the tuck clip, where it is raised.
    /// </summary>
    public void MaintainCollisionZOffset()
    {
        switch (Pose)
        {
            case Igi2HumanPose.Standing:
            case Igi2HumanPose.Crouching:
                // Standing and crouching share this branch: only the Crouch signal together with
                // locomotion state 36 gives the raised 0x800 offset and tucked ground check.
                if (Signal.HasFlag(Igi2PlayerSignal.Crouch) && Locomotion.CurrentState == 36)
                {
                    CollisionZOffset = 0x800;
                    GroundCheckZOffset = TuckedGroundCheck;
                }
                else
                {
                    CollisionZOffset = 0;
                    GroundCheckZOffset = UprightGroundCheck;
                }
                break;
            case Igi2HumanPose.LyingFlat:
                CollisionZOffset = 0;
                // Lying flat uses the upright ground check when the ground collider's owner has
                // TrainType, otherwise the lying one; any other pose leaves both values as they
                // were.
                GroundCheckZOffset = GroundCollider?.Owner is Igi2CollisionOwner owner
                    && owner.TypeName == TrainType ? UprightGroundCheck : LyingGroundCheck;
                break;
        }
    }

    /// <summary>The body model for bone callbacks: the player poses only the upper body.</summary>
    protected override IIgi2BoneCallbacks? BoneCallbacks => this;

    /// <summary>
    /// Player body bone callback: the shoulders and the upper body tilt by
    /// <see cref="Igi2FirstPersonView.ShouldersPitch"/>, each by its own share looking up or down;
    /// the lower body applies its clip rotation, eases the shoulders pitch and tilts as well.
    /// </summary>
    public void Run(Igi2BoneBuffer bones, int bone, int parent)
    {
        ArgumentNullException.ThrowIfNull(bones);
        var model = Model;
        // Bones stay untouched with no model or when dead; only the shoulders, upper body and
        // lower body bones are changed.
        if (model is null || this.IsDead)
        {
            return;
        }
        if (bone == model.ShouldersBone)
        {
            // Each share is the fraction of ShouldersPitch applied to the bone; e.g. an upward
            // pitch of 170 tilts the shoulders by 42 and the upper body by 57.
            Tilt(bones, bone, upShare: 42f / 170f, downShare: 80f / 450f);
            return;
        }
        if (bone == model.UpperBodyBone)
        {
            Tilt(bones, bone, upShare: 57f / 170f, downShare: 140f / 450f);
            return;
        }
        if (bone == model.LowerBodyBone)
        {
            TurnLowerBack(bones, bone, parent);
        }
    }

    private void TurnLowerBack(Igi2BoneBuffer bones, int bone, int parent)
    {
        // The upper-body clip's active rotation key is applied to this bone against its parent
        // before the tilt.
        if (this.Animation is Igi2HumanAnimation mainAnimation && mainAnimation.UpperBody is { } upperBody
            && upperBody.ActiveRotationKey(0) is { } key)
        {
            Igi2BoneMath.SwapParentTurn(bones, bone, parent, key.Rotation, key.Ops);
        }
        int state = Locomotion.CurrentState;
        float targetPitch = state == 0 || state == UnusedStandingState ? View.Pitch : 0;
        // ShouldersPitch moves 20% of the remaining way each call, toward View.Pitch in state 0 or
        // UnusedStandingState and toward 0 otherwise; e.g. from 0 toward 100 it goes 20, 36, 48.8.
        View.ShouldersPitch = (((X87Single)targetPitch - (X87Single)View.ShouldersPitch) * (X87Single)0.2f + (X87Single)View.ShouldersPitch).F;
        Tilt(bones, bone, upShare: 55f / 170f, downShare: 85f / 170f);
    }

    private void Tilt(Igi2BoneBuffer bones, int bone, float upShare, float downShare)
    {
        float pitch = View.ShouldersPitch;
        // The up share applies for zero or positive pitch, the down share for negative pitch.
        Igi2BoneMath.TiltAboutX(bones, bone, (X87Single)pitch * (X87Single)(pitch >= 0 ? upShare : downShare));
    }

    /// <summary>How winded the player is, 0 to 1.</summary>
    public float Fatigue { get; private set; }

    private bool IsRunningState
    {
        get
        {
            int state = Locomotion.CurrentState;
            // States 3 through 10 inclusive count as running; this drives both fatigue and the
            // running sound.
            return state >= 3 && state <= 10;
        }
    }

    /// <summary>Applies the periodic scope sway for the aimed pose, building up once the aim has been held a while.</summary>
    private void HandleBreathViewOffset()
    {
        if (Weapon.ActiveScope is not { } zoom)
        {
            // Without a scope the phase resets and the hold counter drops by 2 a tick down to
            // zero, so re-aiming soon after keeps part of the built-up hold.
            _breathPhase = 0;
            _breathHold = _breathHold <= 0 ? 0 : _breathHold - 2;
            return;
        }
        // The phase is taken over a 120-tick cycle and scaled to a 0..1 fraction, then to a cosine
        // over a full turn, times the pose's offset converted from degrees to radians.
        X87Single sway = (X87Single)(double)(_breathPhase % 120) * (X87Single)0.008333333767950535;
        if (pitch() is { } degrees)
        {
            sway = X87Single.Cos(sway * (X87Single)6.2831854820251465) * ((X87Single)degrees * (X87Single)0.01745329238474369);
        }
        _breathHold++;
        X87Single strength;
        // No sway for the first PerfectShotTicks of aiming; after that strength grows by 1/240 a
        // tick, and the hold cap of 300 limits it to (300 - PerfectShotTicks)/240, e.g. 1.0 when
        // PerfectShotTicks is 60.
        if (_breathHold <= PerfectShotTicks)
        {
            strength = (X87Single)0d;
        }
        else
        {
            if (_breathHold >= 300)
            {
                _breathHold = 300;
            }
            strength = (X87Single)(double)(_breathHold - PerfectShotTicks) * (X87Single)0.004166666883975267;
            if (strength.Value <= 0d)
            {
                strength = (X87Single)0d;
            }
            // The phase advances only once sway has begun, so each new aim starts its cycle from
            // phase 0.
            _breathPhase++;
        }
        View.BreathPitchOffset = (strength * sway).F;
        float? pitch() => Pose switch
        {
            Igi2HumanPose.Standing => zoom.StandBreathOffsetDegrees,
            Igi2HumanPose.Crouching => zoom.CrouchBreathOffsetDegrees,
            Igi2HumanPose.LyingFlat => zoom.FlatBreathOffsetDegrees,
            _ => null,
        };
    }

    private void MaintainRunningSound()
    {
        if (!IsRunningState)
        {
            // Leaving a running state deletes the sound; while running it is restarted once it has
            // ended, so at most one instance is held.
            _runningSound?.Delete();
            _runningSound = null;
            return;
        }
        if (_runningSound is null || !_runningSound.IsAlive)
        {
            _runningSound = Surroundings.StartSound(RunningSound);
        }
    }

    private void MaintainFatigue()
    {
        // Fatigue heads toward 1 while running and toward 0 otherwise, rising at most 1/600 and
        // falling at most 2/300 a tick; e.g. from 0 it takes 600 running ticks to reach 1 and 150
        // resting ticks to fall back.
        X87Single fatigueChange = IsRunningState ? (X87Single)1d - (X87Single)Fatigue : -(X87Single)Fatigue;
        const float FatigueSlow = 2f / 300f, FatigueFast = 1f / 600f;
        if (fatigueChange.Value < -(double)FatigueSlow)
        {
            fatigueChange = (X87Single)(-(double)FatigueSlow);
        }
        else if (fatigueChange.Value > (double)FatigueFast)
        {
            fatigueChange = (X87Single)FatigueFast;
        }
        Fatigue = (fatigueChange + (X87Single)Fatigue).F;
        if (fatigueChange.Value < 0d)
        {
            // A falling fatigue ends the breathing loop and plays the stop sound once, since the
            // loop field is then null.
            if (_breatheLoop is not null)
            {
                _breatheLoop.Delete();
                _breatheLoop = null;
                _breatheStop = Surroundings.StartSound(BreatheStopSound);
            }
        }
        else
        {
            // Loop volume is 0 at fatigue 0.7 and 1 at fatigue 1.0; below 0.7 the loop is stopped.
            float volume = (((X87Single)Fatigue - (X87Single)0.699999988079071) * (X87Single)3.3333332538604736).F;
            if (volume < 0f)
            {
                _breatheLoop?.Delete();
                _breatheLoop = null;
            }
            else
            {
                if (_breatheLoop is null || !_breatheLoop.IsAlive)
                {
                    // Starting a new loop cancels a stop sound that is still playing.
                    _breatheStop?.Delete();
                    _breatheStop = null;
                    _breatheLoop = Surroundings.StartSound(BreatheLoopSound);
                }
                _breatheLoop.SetVolumes(volume, 1f);
            }
        }
    }

    /// <summary>How far the cabinet-search clip has played.</summary>
    public int SearchPhase { get; private set; }

    private void EnterActivateCabinet()
    {
        // Only a cabinet target starts a search; otherwise nothing is changed.
        if (ActivatingTarget is not IIgi2Cabinet cabinet)
        {
            return;
        }
        StanceBeforeClimb = Pose;
        Pose = Igi2HumanPose.Standing;
        CurrentUpperBody = 0;
        RequestedUpperBody = 0;
        this.Animation.ClearUpperBody(0.4f);
        this.Animation.PlayState(SearchStartClip, 0, 0f);
        SearchPhase = 0;
        this.Animation.StepMain();
        var frame = cabinet.Frame;
        var vertex = cabinet.SearchVertex;
        // The spot is the search vertex plus 3481.6 times the frame's middle entry in each row;
        // the outer entries are multiplied by zero.
        PopPosition(new(
            (((X87Single)frame[2] + (X87Single)frame[0]) * (X87Single)0 + (X87Single)frame[1] * (X87Single)3481.6 + (X87Single)vertex.X).Value,
            (((X87Single)frame[5] + (X87Single)frame[3]) * (X87Single)0 + (X87Single)frame[4] * (X87Single)3481.6 + (X87Single)vertex.Y).Value,
            (((X87Single)frame[8] + (X87Single)frame[6]) * (X87Single)0 + (X87Single)frame[7] * (X87Single)3481.6 + (X87Single)vertex.Z).Value));
        GroundMovementSpeed = default;
        SnapToGround();
        // The player is turned to the frame's third angle plus HalfTurn.
        PopOrientation(((X87Single)Igi2Pose.Angles(frame).Item3 + (X87Single)HalfTurn).F);
        IsLockAction = true;
        _timedActionSound?.Delete();
        _timedActionSound = Surroundings.StartSound("tba_searchcab");
        // SearchTime becomes ticks at 30 per unit; e.g. 2.5 gives 75 ticks.
        TimedActionTime = X87Single.ToInt32((X87Single)cabinet.SearchTime * (X87Single)30d);
        CameraMode = 3;
        IsProgressBar = true;
        IsDisableDeltaTranslationScale = true;
        View.LookAhead();
        View.IsLockOrientation = true;
        IsLockOrientation = true;
        AimPrecision(Igi2PrecisionType.Standing);
        // For the first 20 ticks, releasing Activate does not end the search.
        TbaTimeout = 20;
        Locomotion.Current = (_, _) => RunActivateCabinet(cabinet);
    }

    private void RunActivateCabinet(IIgi2Cabinet cabinet)
    {
        bool giveUp = false;
        MoveOnGround(0, GroundAcceleration, 0, GroundAcceleration);
        ActionMenu.SetNoDrawTimeout(10);
        // SearchPhase runs 0 for the start clip, 1 for the loop and 2 for the end clip.
        if (SearchPhase == 1)
        {
            // The end clip starts so it finishes with the timer: its total time over 4800, using
            // integer division, times 30 gives the ticks; e.g. 9600 gives 60, so it starts once
            // fewer than 60 ticks remain.
            int pageTime = 30 * (Animation.StateTotalTime(SearchEndClip) / 4800);
            if (TimedActionTimer > TimedActionTime - pageTime)
            {
                Animation.PlayState(SearchEndClip, 0, 0.2f);
                SearchPhase = 2;
            }
        }
        else if (SearchPhase == 0 && Has(Igi2PlayerSignal.AnimationEnded))
        {
            Animation.PlayState(SearchLoopClip, 0, 0f);
            SearchPhase = 1;
        }
        if (TbaTimeout != 0)
        {
            TbaTimeout--;
        }
        else if (Channels[Igi2HumanChannel.Activate] == 0)
        {
            giveUp = true;
        }
        var signal = Signal;
        // Being hit or killed also ends the search early.
        giveUp |= (signal & (Igi2PlayerSignal.Hit | Igi2PlayerSignal.Dead)) != 0;
        if (TimedActionTimer < TimedActionTime)
        {
            TimedActionTimer++;
        }
        if ((signal & Igi2PlayerSignal.OpenDrawer) != 0)
        {
            // Drawer signals are cleared from Signal as handled so each acts once; the local copy
            // still holds them for this tick's checks.
            Signal &= ~Igi2PlayerSignal.OpenDrawer;
            cabinet.OpenDrawer();
        }
        if ((signal & Igi2PlayerSignal.CloseDrawer) != 0)
        {
            Signal &= ~Igi2PlayerSignal.CloseDrawer;
            cabinet.CloseDrawer();
        }
        // The search completes only when the timer reaches TimedActionTime on a tick without
        // giving up; ticks that neither finish nor give up return before the cleanup.
        if (TimedActionTimer == TimedActionTime && !giveUp)
        {
            cabinet.Searched();
        }
        else if (giveUp)
        {
            cabinet.SnapDrawerClosed();
            _timedActionSound?.Delete();
            _timedActionSound = null;
        }
        else
        {
            return;
        }
        IsLockAction = false;
        View.IsLockOrientation = false;
        IsLockOrientation = false;
        EndActivate();
        CameraMode = 1;
        IsProgressBar = false;
        IsDisableDeltaTranslationScale = false;
        // A hit leaves through state 54; otherwise GoBackToStance is called.
        if ((signal & Igi2PlayerSignal.Hit) != 0)
        {
            Go(54);
        }
        else
        {
            GoBackToStance();
        }
    }

    /// <summary>The computer this player carries.</summary>
    public Igi2Computer? Computer { get; set; }

    /// <summary>True once the player has quit the computer, so the next frame closes it out.</summary>
    public bool IsQuitComputer { get; set; }

    /// <summary>The slot the player has chosen for the next transient save, one-based (0 none).</summary>
    public int TempSaveSlot { get; set; }

    /// <summary>A slot the player has chosen, one-based (0 none).</summary>
    public int SaveSlot { get; set; }

    /// <summary>A located load slot the player has chosen, one-based (0 none).</summary>
    public int LoadSlot { get; set; }

    /// <summary>The slot the player last saved or loaded, one-based (0 none).</summary>
    public int QuickLoadSlot { get; private set; }

    /// <summary>True when the player is not locked in an action.</summary>
    public bool IsSaveAllowed => !IsLockAction;

    /// <summary>Records a chosen slot awaiting its profile name and counts the save.</summary>
    public void BeginSaveToSlot(int slot)
    {
        // Each begun save increments SavesUsed, even if it is never finished.
        TempSaveSlot = slot + 1;
        SavesUsed++;
    }

    /// <summary>Records the finished save as this player's quick-save slot.</summary>
    public void FinishSaveToSlot(int slot)
    {
        // Setting QuickLoadSlot too makes a later quick load use the slot just saved.
        SaveSlot = slot + 1;
        QuickLoadSlot = slot + 1;
    }

    /// <summary>Records a located load, which becomes the quick-load slot.</summary>
    public void LoadFromSlot(int slot)
    {
        LoadSlot = slot + 1;
        QuickLoadSlot = slot + 1;
    }

    /// <summary>Ends a computer session.</summary>
    public void QuitComputer() => IsQuitComputer = true;

    /// <summary>
    /// True on a press of any of the four computer page keys this tick; RunComputer uses it to
    /// switch pages or close.
    /// </summary>
    private bool IsActivateComputer() => Channels.WasPressed(Igi2HumanChannel.ComputerMap)
        || Channels.WasPressed(Igi2HumanChannel.ComputerLog)
        || Channels.WasPressed(Igi2HumanChannel.ComputerObjectives)
        || Channels.WasPressed(Igi2HumanChannel.ComputerIgiHq);

    /// <summary>
    /// Opens the computer on whichever page was pressed, leaves zoom and goes into the computer action.
    /// </summary>
    private void ActivateComputer()
    {
        // With several page keys held, ComputerIgiHq (the Save menu) wins, then Objectives, then
        // Log; Map is the fallback.
        var desiredMode =
            Channels[Igi2HumanChannel.ComputerIgiHq] != 0 ? Igi2ComputerMenu.Save
            : Channels[Igi2HumanChannel.ComputerObjectives] != 0 ? Igi2ComputerMenu.Objectives
            : Channels[Igi2HumanChannel.ComputerLog] != 0 ? Igi2ComputerMenu.Log
            : Igi2ComputerMenu.Map;
        if (this.Computer is { } computer)
        {
            computer.StartupMode = desiredMode;
        }
        View.IsZoomMode = false;
        // Leaving zoom resets both fields of view to tangents: tan(45°) = 1 and tan(30°) ≈ 0.577.
        View.FieldOfView = (float)Math.Tan(MathF.PI / 4);
        View.ObjectFieldOfView = (float)Math.Tan(MathF.PI / 6);
        GoAction(8);
    }

    private void EnterComputerAction()
    {
        // The weapon is lowered for the clip; RunComputerAction raises it again once locomotion
        // leaves state 53.
        Go(53);
        IsWeaponReady = false;
        Action.Current = (_, _) => RunComputerAction();
    }

    // Holds until the computer clip has ended, then goes back to holding the weapon.
    private void RunComputerAction()
    {
        if (Locomotion.CurrentState != 53)
        {
            IsWeaponReady = true;
            GoAction(1);
        }
    }

    private void EnterComputer()
    {
        if (ActivatingTarget is Igi2StationaryGunTask gun)
        {
            // A stationary gun being operated is paused while the computer is open.
            gun.Pause();
        }
        // The pose's own state clip is replayed with a 0.2 blend; standing and crouching also
        // request upper body 4.
        if (Pose == Igi2HumanPose.LyingFlat)
        {
            Animation.PlayState(75, 0, 0.2f);
        }
        else
        {
            Animation.PlayState(
                Pose == Igi2HumanPose.Crouching
                    ? 23 : 0,
                0, 0.2f);
            RequestedUpperBody = 4;
        }
        AimPrecision(Igi2PrecisionType.Standing);
        View.IsLockOrientation = true;
        IsLockOrientation = true;
        Computer?.Open();
        Locomotion.Current = (_, _) => RunComputer();
    }

    private void RunComputer()
    {
        // The player is braked every tick until any quit input arrives: a page key, binoculars,
        // thermal, weapon cycling or category keys, a quit request, or a hit or death.
        MoveOnGround(0, GroundAcceleration, 0, GroundAcceleration);
        var signal = Signal;
        bool activate = IsActivateComputer();
        bool quit = activate || Channels[Igi2HumanChannel.Binoculars] != 0
            || Channels[Igi2HumanChannel.Thermal] != 0 || Channels[Igi2HumanChannel.NextWeapon] != 0
            || Channels[Igi2HumanChannel.PrevWeapon] != 0 || IsQuitComputer
            || (signal & (Igi2PlayerSignal.Hit | Igi2PlayerSignal.Dead)) != 0;
        // Any weapon selection key from WeaponCategory1 through WeaponCategory9 also closes the computer.
        for (var channel = Igi2HumanChannel.WeaponCategory1; !quit && channel <= Igi2HumanChannel.WeaponCategory9; channel++)
        {
            quit = Channels[channel] != 0;
        }
        if (!quit)
        {
            return;
        }
        // Cycling channels are cleared so the press that closed the computer does not also change
        // the weapon.
        Channels[Igi2HumanChannel.NextWeapon] = 0;
        Channels[Igi2HumanChannel.PrevWeapon] = 0;
        // A page key with a computer present goes to TurnComputer; when it returns true the
        // computer stays open, otherwise CloseComputer runs with this tick's signals.
        if (Computer is { } computer && activate && TurnComputer(computer))
        {
            return;
        }
        CloseComputer(signal);
    }
}
