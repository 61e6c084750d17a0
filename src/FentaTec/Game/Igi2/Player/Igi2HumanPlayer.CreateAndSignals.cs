/*
 * Implements the player-controlled human: the constructor binds a weapon controller and installs
 * body and view trigger targets, and Create resets collision, locomotion, damage and interaction
 * state for a level, scaling maximum damage by difficulty. Each frame PackSignal turns the input
 * channels into a signal flag word stored in Locomotion.Flags, which also drives firing, zoom and
 * action-menu scrolling and resets PerfectShotTimer on movement, stance and zoom input. RunDelayed
 * then recomputes movement speed scale, smoothed precision, visibility, mission health and the
 * action menu before the weapon's own delayed update. Computer menu switching and closing, weapon
 * drop and throw, and the explosion and electric handlers all work on the shared Damage,
 * _damageFlash, PerfectShotTimer and Weapon state.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Computer;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Physics;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The player avatar — an IGI2 human driven by its input channels rather than by AI.
/// Below the Igi2Human layer it owns the player signal packing, the first-person weapon,
/// the computer screens and the precision and visibility tracking.
/// </summary>
public sealed partial class Igi2HumanPlayer : Igi2Human, IIgi2BoneCallbacks, IIgi2ExplosionTarget, IExplosionHitTarget, IIgi2ElectricTarget, IIgi2LadderClimber, IIgi2PickupTaker, IIgi2WeaponHitTarget, IWeaponHitTarget, IAiPlayer, IAiHuman, IIgi2GunOperator
{
    /// <summary>
    /// The locomotion factory passed to the base casts its argument to Igi2HumanPlayer and calls
    /// CreateLocomotion on it.
    /// </summary>
    public Igi2HumanPlayer(
        IIgi2PlayerWeaponControl weapon,
        IIgi2HumanAnimation animation,
        IIgi2HumanSurroundings surroundings)
        : base(animation, surroundings, human => ((Igi2HumanPlayer)human).CreateLocomotion())
    {
        // The weapon is stored before Bind is called, so the controller is already reachable
        // through Weapon while it binds to this player.
        ArgumentNullException.ThrowIfNull(weapon);
        _weapon = weapon;
        weapon.Bind(this);
        BodyTriggers = new Igi2PlayerBodyTriggers(this);
        // Replaces the view's object-animation target with player view triggers; BodyTriggers
        // covers the body side.
        View.ObjectAnimation.Target = new Igi2PlayerViewTriggers(this);
    }

    /// <summary>The play-on-frame body cue target.</summary>
    public IIgi2AnimTriggerTarget BodyTriggers { get; }

    /// <inheritdoc/>
    protected override IIgi2HumanWeapon HumanWeapon => Weapon;

    /// <summary>The player weapon controller.</summary>
    public IIgi2PlayerWeaponControl Weapon
    {
        get => _weapon;
        // A null value throws before assignment, so the previous controller stays in place; every
        // accepted controller is bound to this player, as in the constructor.
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            _weapon = value;
            value.Bind(this);
        }
    }

    /// <summary>The pending weapon switch, -1 for none (original Igi2Human.changeWeaponId).</summary>
    public int ChangeWeaponId { get; set; } = -1;

    /// <summary>The NextWeapon cycle, ascending weapon ids (original Igi2Human.weaponList).</summary>
    public IReadOnlyList<int> WeaponCycle { get; set; } = Array.Empty<int>();

    /// <summary>The generic pickups the player can take.</summary>
    public IReadOnlyList<Igi2GenericPickupTask> GenericPickups { get; set; } = Array.Empty<Igi2GenericPickupTask>();

    /// <summary>
    /// The general.ldm block: the maximum damage scale, the damage multipliers and the
    /// electric-fence damage scale. Unset until the level applies it.
    /// </summary>
    public Igi2HumanPlayerGeneral General { get; set; } = Igi2HumanPlayerGeneral.Unset;

    /// <summary>The per-frame player signal word.</summary>
    public Igi2PlayerSignal Signal
    {
        // Signal has no storage of its own: it reinterprets Locomotion.Flags, so writing Signal
        // changes the locomotion flags and the reverse.
        get => (Igi2PlayerSignal)Locomotion.Flags;
        set => Locomotion.Flags = (uint)value;
    }

    /// <summary>When set the player walks by default and holding ModifyWalkRun runs.</summary>
    public bool IsWalk { get; set; }

    /// <summary>The movement-speed scale: one minus the weapon slow-down (capped at a half), halved while the jump wait runs.</summary>
    public float MovementSpeedScale { get; set; } = 1f;

    /// <summary>How fast the actual weapon precision chases the ideal one.</summary>
    public float CrossHairDamping { get; set; } = 1f;

    /// <summary>The perfect-shot timer, counted up each frame and reset by any movement or stance change.</summary>
    public int PerfectShotTimer { get; set; }

    /// <summary>The horizontal ground movement speed.</summary>
    public Vector3f GroundMovementSpeed { get; set; }

    /// <summary>The current precision regime.</summary>
    public Igi2PrecisionType PrecisionType { get; private set; }

    /// <summary>The ideal and actual precision pairs; each frame the actual values chase the ideal ones.</summary>
    public float IdealModifiedPrecision { get; private set; }
    public float ActualModifiedPrecision { get; private set; }
    public float IdealWeaponPrecision { get; set; }
    public float ActualWeaponPrecision { get; private set; }

    public int CurrentUpperBody { get; private set; }
    public int RequestedUpperBody { get; private set; }
    public bool CrouchIsHeld { get; private set; }

    /// <summary>How many times the alarm has been triggered.</summary>
    public int TimesAlarmTriggered { get; set; }

    /// <summary>The mission player task supplying the visibility curve.</summary>
    public Igi2HumanPlayerTask Task { get; set; }

    /// <summary>
    /// Fixed at four slots and refilled in place by ExplosionHit and ElectricDamage; callers see it
    /// only through the read-only DamageFlash view.
    /// </summary>
    private readonly float[] _damageFlash = new float[4];

    /// <summary>The four random [0.4..0.8] damage-flash amplitudes powering the fade stack.</summary>
    public IReadOnlyList<float> DamageFlash => _damageFlash;

    /// <summary>The mission health percentage: 100 minus the damage share, clamped to 0..100.</summary>
    public int MissionHealth { get; private set; } = 100;

    /// <summary>The clock timing the whizz-by shouts.</summary>
    public Igi2WhizzbyClock WhizzbyClock { get; set; } = new();

    /// <summary>The level's running tick counter.</summary>
    public Func<int> LevelTick { get; set; } = static () => 0;

    /// <summary>Whether the first-person held weapon is shown.</summary>
    public bool IsWeaponDisplay { get; private set; } = true;

    private readonly WorldLineTrace _viewProbe = new(2) { Mesh = 1 };

    public Igi2ActionMenu ActionMenu { get; } = new();

    /// <summary>The difficulty the player was created with.</summary>
    public AiDifficulty Difficulty { get; private set; }

    /// <summary>
    /// Detection reads VisibilityFactor, which UpdateVisibilityFactor recomputes on each RunDelayed
    /// call.
    /// </summary>
    protected override float DetectionVisibility => VisibilityFactor;

    /// <summary>Resets the player for a new level at the given difficulty.</summary>
    public void Create(AiDifficulty difficulty)
    {
        Difficulty = difficulty;
        IsGroundCollision = true;
        IsObjectCollision = true;
        IsHumanCollision = true;
        Locomotion.TransitionTo(0);
        Signal = Igi2PlayerSignal.None;

        // General is read at call time, so the level's general block should be assigned before
        // Create; otherwise the Unset values are used.
        float maxDamageScale = General.MaxDamageScale;
        // With MaxDamageScale 100, Normal gives 70, Hard gives 40, and any other difficulty keeps
        // the full 100.
        Damage.MaxDamage = difficulty switch
        {
            AiDifficulty.Normal => ((X87Single)maxDamageScale * (X87Single)0.7f).F,
            AiDifficulty.Hard => ((X87Single)maxDamageScale * (X87Single)0.4f).F,
            _ => maxDamageScale,
        };
        Damage.Clear(General.DamageMultipliers);
        Damage.LastPart = Igi2DamagePart.None;

        IsWalk = false;
        IsActivateLocked = false;
        IsActivating = false;
        IsCheckActivateButton = false;
        EvaluateTarget = null;
        ActivatingTarget = null;
        IsSwimming = false;
        // Stays zero until RunDelayed recomputes it from the weapon slow-down.
        MovementSpeedScale = 0f;
        JumpWaitTimer = 0;
        PerfectShotTimer = 0;
        GroundMovementSpeed = default;
    }

    /// <summary>Packs the input channels into the per-frame signal word.</summary>
    public void PackSignal()
    {
        var channels = Channels;
        // Only the bits in Carried survive from the previous word; every other bit is rebuilt from
        // the channels below.
        var signal = Signal & Igi2PlayerSignal.Carried;

        if (channels.IsHeld(Igi2HumanChannel.LookX))
            signal |= Igi2PlayerSignal.Turning;

        if (Animation.MainEnded)
            signal |= Igi2PlayerSignal.AnimationEnded;

        // Running happens when IsWalk matches the ModifyWalkRun hold: not walk-by-default and not
        // held runs, walk-by-default and held runs, any mismatch sets Walking.
        if (IsWalk == channels.IsHeld(Igi2HumanChannel.ModifyWalkRun))
        {
            IsRunning = true;
            signal &= ~Igi2PlayerSignal.Walking;
        }
        else
        {
            IsRunning = false;
            signal |= Igi2PlayerSignal.Walking;
        }

        // Held sets the bit and also resets PerfectShotTimer, so any held movement key restarts
        // the perfect-shot count.
        signal |= Held(Igi2HumanChannel.MoveLeft, Igi2PlayerSignal.Left);
        signal |= Held(Igi2HumanChannel.MoveRight, Igi2PlayerSignal.Right);
        signal |= Held(Igi2HumanChannel.MoveForwards, Igi2PlayerSignal.Forward);
        signal |= Held(Igi2HumanChannel.MoveBackwards, Igi2PlayerSignal.Backward);

        // When the active category is 10, holding Fire calls Fire(1) only if zoom fire mode is off
        // and clears the delay every frame; releasing Fire while that mode is on calls Fire(1)
        // once more.
        bool isZoomCategory = Weapon.ActiveCategory == 10;
        if (channels.IsHeld(Igi2HumanChannel.Fire))
        {
            if (isZoomCategory)
            {
                if (!Weapon.IsZoomFireModeActive)
                    Weapon.Fire(1);
                Weapon.ClearDelay();
            }
            signal |= Igi2PlayerSignal.Fire;
        }
        else if (isZoomCategory && Weapon.IsZoomFireModeActive)
        {
            Weapon.Fire(1);
        }

        if (channels.IsHeld(Igi2HumanChannel.AlternateFire))
        {
            // Suppression zeroes the channel itself rather than just withholding the bit, so later
            // readers of AlternateFire also see it released.
            if (isZoomCategory || (Weapon.ActiveIsZoom && !IsZoomedModeAllowed))
                channels[Igi2HumanChannel.AlternateFire] = 0f;
            else
                signal |= Igi2PlayerSignal.AlternateFire;
        }

        signal |= Held(Igi2HumanChannel.Reload, Igi2PlayerSignal.Reload);
        signal |= Held(Igi2HumanChannel.Activate, Igi2PlayerSignal.Activate);
        // Stance changes use Pressed, so they fire once per press instead of every held frame.
        signal |= Pressed(Igi2HumanChannel.RaiseStance, Igi2PlayerSignal.RaiseStance);
        signal |= Pressed(Igi2HumanChannel.LowerStance, Igi2PlayerSignal.LowerStance);

        if (channels.WasPressed(Igi2HumanChannel.ToggleStandLie))
        {
            // The same key yields StandUp when lying flat and LieDown from any other pose.
            signal |= Pose == Igi2HumanPose.LyingFlat ? Igi2PlayerSignal.StandUp : Igi2PlayerSignal.LieDown;
            PerfectShotTimer = 0;
        }

        // ModifyWalkRun and Crouch are tested directly, so holding them does not reset
        // PerfectShotTimer.
        if (channels.IsHeld(Igi2HumanChannel.ModifyWalkRun))
            signal |= Igi2PlayerSignal.ModifyWalkRun;

        if (channels.IsHeld(Igi2HumanChannel.Crouch))
            signal |= Igi2PlayerSignal.Crouch;

        // The timer resets only when the current crouch hold differs from the value in Last[10].
        if (channels.IsHeld(Igi2HumanChannel.Crouch) != (channels.Last[10] != 0f))
            PerfectShotTimer = 0;

        signal |= Held(Igi2HumanChannel.Jump, Igi2PlayerSignal.Jump);
        signal |= Held(Igi2HumanChannel.NextWeapon, Igi2PlayerSignal.NextWeapon);

        // ZoomIn and ZoomOut presses do double duty: they scroll the action menu by one step and
        // zoom the weapon, each zoom also resetting the timer.
        if (channels.WasPressed(Igi2HumanChannel.ZoomIn))
            ActionMenu.RequestScroll(1);
        if (channels.WasPressed(Igi2HumanChannel.ZoomOut))
            ActionMenu.RequestScroll(-1);

        if (channels.WasPressed(Igi2HumanChannel.ZoomIn))
        {
            Weapon.Zoom(true);
            PerfectShotTimer = 0;
        }
        if (channels.WasPressed(Igi2HumanChannel.ZoomOut))
        {
            Weapon.Zoom(false);
            PerfectShotTimer = 0;
        }

        // The word is written once at the end, so Locomotion.Flags never holds a partly built
        // signal.
        Signal = signal;
    }

    /// <summary>
    /// Returns None with no side effect when the channel is not held.
    /// </summary>
    private Igi2PlayerSignal Held(Igi2HumanChannel channel, Igi2PlayerSignal bit)
    {
        if (!Channels.IsHeld(channel))
            return Igi2PlayerSignal.None;

        PerfectShotTimer = 0;
        return bit;
    }

    /// <summary>
    /// Edge-triggered counterpart of Held with the same timer reset.
    /// </summary>
    private Igi2PlayerSignal Pressed(Igi2HumanChannel channel, Igi2PlayerSignal bit)
    {
        if (!Channels.WasPressed(channel))
            return Igi2PlayerSignal.None;

        PerfectShotTimer = 0;
        return bit;
    }

    /// <summary>Whether the current locomotion and action states allow the zoomed mode.</summary>
    public bool IsZoomedModeAllowed
    {
        get
        {
            // State 80 allows zoom only when all four movement channels are exactly zero; for
            // example locomotion state 12 with action state 9 allows it, but action state 0 or 5
            // does not.
            bool stateAllows = Locomotion.CurrentState switch
            {
                0 or 1 or (>= 11 and <= 18) or 23 or 24 or (>= 26 and <= 33) or 75 => true,
                80 => Channels[Igi2HumanChannel.MoveLeft] == 0f
                    && Channels[Igi2HumanChannel.MoveRight] == 0f
                    && Channels[Igi2HumanChannel.MoveForwards] == 0f
                    && Channels[Igi2HumanChannel.MoveBackwards] == 0f,
                _ => false,
            };
            int action = Action.CurrentState;
            return stateAllows && action > 0 && (action <= 4 || action == 9);
        }
    }

    /// <summary>
    /// Returns true when a menu change applied; Map takes priority, and the others are checked in
    /// the order Log, Save from the IgiHq channel, then Objectives, with no request made when the
    /// chosen menu is already active.
    /// </summary>
    private bool TurnComputer(Igi2Computer computer)
    {
        var active = computer.ActiveMenu;
        if (Channels[Igi2HumanChannel.ComputerMap] != 0f)
        {
            if (active == Igi2ComputerMenu.Map)
                return false;

            if (computer.IsEnabled)
            {
                computer.RequestMenu(Igi2ComputerMenu.Map);
                return true;
            }
            // With the computer disabled no request is made, yet the result is true unless
            // Objectives is active.
            return active != Igi2ComputerMenu.Objectives;
        }

        var requested = Channels[Igi2HumanChannel.ComputerLog] != 0f ? Igi2ComputerMenu.Log
            : Channels[Igi2HumanChannel.ComputerIgiHq] != 0f ? Igi2ComputerMenu.Save
            : Channels[Igi2HumanChannel.ComputerObjectives] != 0f ? Igi2ComputerMenu.Objectives
            : Igi2ComputerMenu.None;
        if (requested == Igi2ComputerMenu.None || requested == active)
            return false;

        computer.RequestMenu(requested);
        return true;
    }

    private void CloseComputer(Igi2PlayerSignal signal)
    {
        IsQuitComputer = false;
        View.IsLockOrientation = false;
        IsLockOrientation = false;
        // A non-zero TempSaveSlot is promoted to both SaveSlot and QuickLoadSlot and then cleared,
        // so it is applied only once.
        if (TempSaveSlot != 0)
        {
            SaveSlot = TempSaveSlot;
            TempSaveSlot = 0;
            QuickLoadSlot = SaveSlot;
        }

        Computer?.Close();
        ImpactSpeed = default;

        // When a previous weapon type is recorded, the weapon leaves its overlay, fires with mode
        // 0, marks fire type 0 as released and returns the inventory to Ready.
        if (PreviousWeaponType is not null)
        {
            Weapon.ClearOverlay();
            Weapon.Fire(0);
            if (Weapon.Firing is { } firing)
            {
                firing.FireTypeState(0).IsReleaseFire = true;
                if (Weapon.Inventory is { } inventory)
                    inventory.Status = Igi2WeaponStatus.Ready;
            }
        }

        var currentType = Weapon.Inventory?.Current?.WeaponType;
        // If the binocular or thermal channel is held but the current weapon is not the matching
        // id, CheckBinoculars(false) runs; a null inventory or weapon counts as not matching.
        if (Channels[Igi2HumanChannel.Binoculars] != 0f && currentType?.WeaponId != BinocularsWeaponId)
            CheckBinoculars(false);
        if (Channels[Igi2HumanChannel.Thermal] != 0f && currentType?.WeaponId != ThermalWeaponId)
            CheckBinoculars(false);

        // The Dead bit takes precedence: locomotion goes to state 55 and the gun and pose branches
        // are skipped.
        if ((signal & Igi2PlayerSignal.Dead) != 0)
        {
            Go(55);
            return;
        }

        // Coming back from state 41 with a stationary gun as the activation target resumes that
        // gun and returns to state 41.
        if (Locomotion.PreviousState == 41 && ActivatingTarget is Igi2StationaryGunTask gun)
        {
            gun.Unpause(this);
            Go(41);
            return;
        }

        // Otherwise the target state follows the pose: 23 when crouching, 75 when lying flat, 0 in
        // any other pose.
        Go(Pose switch
        {
            Igi2HumanPose.Crouching => 23,
            Igi2HumanPose.LyingFlat => 75,
            _ => 0,
        });
    }

    private void UpdateVisibilityFactor()
    {
        // Standing leaves speakSpeed null; crouching and lying pass the float values 0.8 and 0.6
        // widened to double.
        double? speakSpeed = Pose switch
        {
            Igi2HumanPose.Crouching => 0.800000011920929,
            Igi2HumanPose.LyingFlat => 0.6000000238418579,
            _ => default(double?),
        };
        float vertSpeed = Locomotion.CurrentState switch
        {
            1 or 24 or 80 => 0.05f,
            >= 3 and <= 10 => 0.15f,
            (>= 11 and <= 18) or (>= 26 and <= 33) => 0.1f,
            _ => 0f,
        };
        // Without a Task the gamma defaults to 1 and the minimum and maximum to negative and
        // positive infinity.
        VisibilityFactor = Igi2VisibilityFactor.Measure(
            IgnoreLightEffectOnVisibilityTimer != 0,
            Lightmap,
            Task?.VisibilityGamma ?? 1f,
            speakSpeed,
            vertSpeed,
            Task?.VisibilityMinimum ?? float.NegativeInfinity,
            Task?.VisibilityMaximum ?? float.PositiveInfinity);
    }

    protected override void OnBlockedByHuman()
    {
        // Raises AI event 9 from the view position with this player as originator and reference,
        // using flags 1090 and radius 12288.
        Surroundings.SendAiEvent(new Igi2AiEvent(
            Event: 9,
            Team: Team,
            Flags: 1090,
            Radius: 12288f,
            Position: View.Position,
            Direction: default,
            Originator: this,
            Reference: this,
            Specific: null));
    }

    private void TryDropWeapon()
    {
        // Requires a fresh DropWeapon press, an active held item droppable in single player and an
        // inventory; any failure returns with nothing changed.
        if (!Channels.WasPressed(Igi2HumanChannel.DropWeapon) || HeldItem is not { IsActive: true } item || !item.WeaponType.CanWeaponBeDroppedInSinglePlayerGame || Weapon.Inventory is not { } inventory)
            return;

        var type = item.WeaponType;
        // The throw is deferred: the type and flag are recorded here and DropWeapon performs it
        // later, after the switch below.
        _dropWeaponType = type;
        _isDropWeapon = true;
        // Switches to the next weapon in the same category when one exists, otherwise forces a
        // cycle.
        if (inventory.NextInCategory(type.WeaponCategory, type) is { } next)
        {
            ChangeWeaponId = next.Number;
            SelectWeapon(forceCycle: false);
        }
        else SelectWeapon(forceCycle: true);
    }

    private void DropWeapon()
    {
        if (!_isDropWeapon)
            return;

        // The flag and stored type are cleared before throwing, so a repeated call does nothing.
        _isDropWeapon = false;
        var type = _dropWeaponType;
        _dropWeaponType = null;
        if (type is not null)
            ThrowWeapon(type, removeCarriedAmmo: true);
    }

    private void ThrowWeapon(Igi2WeaponTypeTask type, bool removeCarriedAmmo)
    {
        // Returns silently when there is no inventory or the weapon id is not in it.
        if (Weapon.Inventory is not { } inventory || inventory.FindWeapon(type.WeaponId) is not { } item)
            return;

        Matrix3f placement = WeaponPlacement().Item2;
        Vector3d root = HeldRootPosition();
        // The pickup spawns 1228.8 units above the held root on Z.
        var origin = new Vector3d(root.X, root.Y, root.Z + 1228.800048828125);
        Matrix3f orientation = Orientation;
        float yaw = Igi2Pose.Angles([
            orientation.M11, orientation.M12, orientation.M13,
            orientation.M21, orientation.M22, orientation.M23,
            orientation.M31, orientation.M32, orientation.M33]).Item3;
        // The low 16 random bits scaled by 1/65536 give a value in [0, 1); times pi/2 minus pi/4
        // spreads the heading within a quarter turn around yaw, so raw 0x8000 gives exactly yaw.
        float heading = ((X87Single)(float)((ushort)Random.NextRaw() * 1.52587890625e-05) * (X87Single)1.5707963705062866 + (X87Single)yaw - (X87Single)0.7853981852531433).F;

        int[] carriedAmmo = new int[2];
        for (int i = 0; i < carriedAmmo.Length; i++)
        {
            Igi2FireTypeRounds rounds = inventory.FireTypeRounds(item, i);
            // Each of the two fire types carries its available rounds only when it has an ammo
            // type and removeCarriedAmmo is set; otherwise zero.
            carriedAmmo[i] = rounds.AmmoType is null || !removeCarriedAmmo ? 0 : rounds.Available;
        }

        Surroundings.ThrowGunPickup(
            type,
            origin,
            [
                placement.M11, placement.M12, placement.M13,
                placement.M21, placement.M22, placement.M23,
                placement.M31, placement.M32, placement.M33,
            ],
            heading,
            item.Loaded(0),
            carriedAmmo,
            false);
        // The inventory entry is disabled only after the pickup has been thrown.
        inventory.Disable(item, removeCarriedAmmo);
    }

    public void ExplosionHit(in Igi2ExplosionHit hit)
    {
        Damage.LastPart = Igi2DamagePart.Chest;
        Vector3f rootTranslation = RootTranslation;
        // The hit radius is a third of root translation length plus ModelRadius: root (3, 4, 0)
        // and model radius 1 give (5 + 1) / 3 = 2.
        float radius = ((X87Single.Sqrt((X87Single)rootTranslation.X * (X87Single)rootTranslation.X + (X87Single)rootTranslation.Y * (X87Single)rootTranslation.Y + (X87Single)rootTranslation.Z * (X87Single)rootTranslation.Z) + (X87Single)ModelRadius) * (X87Single)0.33333334f).F;
        X87Single hitResult = hit.Resolve(Position, radius, this);
        if (hitResult.Value != 0.0)
        {
            // Non-zero damage is scaled by the chest multiplier and then by difficulty: 100 with
            // multiplier 1 on Hard becomes 125, on Easy 75.
            hitResult *= (X87Single)Damage.Multiplier(Igi2DamagePart.Chest);
            hitResult = Difficulty switch
            {
                AiDifficulty.Easy => hitResult * (X87Single)0.75f,
                AiDifficulty.Hard => hitResult * (X87Single)1.25f,
                _ => hitResult,
            };
            Damage.Add(Igi2DamagePart.Chest, hitResult.F);
        }

        // The view shakes even for zero damage; the return below skips only the sound and the
        // flash.
        ShakeView(hit, 0.01308997f);

        if (hitResult.Value == 0.0)
            return;

        if (!IsDead)
            PlayHitSound(ExplosionHitSounds);

        // Each amplitude is (r + 1) * 0.4 with r from NextDouble in [0, 1), giving [0.4, 0.8).
        for (int i = 0; i < _damageFlash.Length; i++)
            _damageFlash[i] = (((X87Single)Random.NextDouble() + (X87Single)1d) * (X87Single)0.4).F;
    }

    public bool IsInitClimbFence { get; private set; }
    public bool IsClimbFence { get; private set; }
    public bool IsDeInitClimbFence { get; private set; }

    public int ElectricDamageTimeout { get; set; }

    public void ElectricDamage()
    {
        // Further calls are ignored until ElectricDamageTimeout is back at zero.
        if (!IsActive || ElectricDamageTimeout != 0)
            return;

        Damage.LastPart = Igi2DamagePart.Chest;
        ElectricDamageTimeout = ElectricTimeout;
        // Damage equals the fence damage scale times the chest multiplier, with no difficulty
        // factor, unlike ExplosionHit.
        Damage.Add(Igi2DamagePart.Chest, (float)(General.ElectricFenceDamageScale * Damage.Multiplier(Igi2DamagePart.Chest)));
        View.ShakeFactor = 1f;
        View.ShakeRange = 204.8f;
        View.ShakeAngle = 0.01308997f;
        View.ShakeTime = 0.022222223f;

        for (int i = 0; i < _damageFlash.Length; i++)
            _damageFlash[i] = (((X87Single)Random.NextDouble() + (X87Single)1d) * (X87Single)0.4).F;

        // The spark sound plays only while accumulated damage is still below the maximum.
        if (Damage.Damage < Damage.MaxDamage)
            Surroundings.StartSound(ElectricSparkSound);
    }

    public void RunDelayed()
    {
        HandleBreathViewOffset();
        float weaponDrag = Weapon.SummedMovementSlowDown;
        // Weapon drag is capped at 0.5: drag 0.3 gives 0.7, or 0.35 while the jump wait runs; drag
        // 0.8 gives 0.5.
        X87Single slowDown = (X87Single)1d - (X87Single)(weaponDrag < 0.5f ? weaponDrag : 0.5f);

        MovementSpeedScale = JumpWaitTimer != 0 ? (slowDown * (X87Single)0.5).F : slowDown.F;

        // Actual modified precision closes 70% of the gap per call: ideal 1 from actual 0 goes
        // 0.7, then 0.91; weapon precision uses CrossHairDamping instead, so damping 1 snaps
        // straight to the ideal.
        ActualModifiedPrecision = (((X87Single)IdealModifiedPrecision - (X87Single)ActualModifiedPrecision) * (X87Single)0.7f + (X87Single)ActualModifiedPrecision).F;
        ActualWeaponPrecision = (((X87Single)IdealWeaponPrecision - (X87Single)ActualWeaponPrecision) * (X87Single)CrossHairDamping + (X87Single)ActualWeaponPrecision).F;

        // Zoom alternate fire is dropped as soon as the current states stop allowing zoomed mode.
        if (!IsZoomedModeAllowed)
            Weapon.LeaveZoomAlternateFireMode();

        MaintainRunningSound();
        MaintainFatigue();
        // True only for weapon type 9; a missing inventory or current weapon yields false.
        IsInfraEnabled = Weapon.Inventory?.Current?.WeaponType.WeaponType == 9;
        UpdateVisibilityFactor();

        // Damage 30 of max 100 gives 30, so MissionHealth is 70; damage beyond the maximum clamps
        // it to 0.
        int integer = X87Single.ToInt32((X87Single)Damage.Damage / (X87Single)Damage.MaxDamage * (X87Single)100d);
        MissionHealth = Math.Clamp(100 - integer, 0, 100);

        this.Animation.AutoStep();

        TouchPose();

        // Counts up on each call; the resets in PackSignal restart it from zero.
        ++PerfectShotTimer;
        MaintainCollisionZOffset();

        // The evaluated target is registered before Update unless activation is locked.
        if (!IsActivateLocked && EvaluateTarget is { } interactable)
            ActionMenu.Register(interactable, null);

        ActionMenu.Update();
        Weapon.RunDelayed();
    }
}
