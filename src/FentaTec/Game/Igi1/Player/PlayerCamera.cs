/*
 * Simulates the first-person player one fixed tick at a time and serves smoothed views of the
 * result for drawing. The class is a facade over helper objects: body, input, random source, shot
 * resolver, ladder, interaction driver, locomotion, pickups, footsteps, first-person view and
 * weapons. All of them share one PlayerBody, and the public members mostly forward to them. The
 * Use* methods attach walls, materials, ladders, pickups, animations and the weapon cycle before
 * ticking; until then the nullable parts are skipped. TickFrame runs the tick in a fixed order:
 * input, interactions, weapons, movement, pickups, view, fire, projectiles, and a final capture
 * for interpolation. The Smoothed* members read that capture at a blend alpha.
 */
namespace FentaTec.Game.Igi1.Player;

using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game;
using FentaTec.Game.Ai;
using FentaTec.Game.Config;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Game.Weapons;
using FentaTec.Input;

/// <summary>
///     The first-person viewpoint: a human body standing on the level, bound to a <see cref="Camera3D"/> at its
///     eyes and driven by an <see cref="InputState"/>, placed at the level's player spawn point through
///     <see cref="PlaceAt"/>, with an optional level-authored height field underfoot.
///     <para>
///         Integrated at the fixed simulation rate, not the render rate; rendering interpolates the resulting eye.
///     </para>
/// </summary>
public sealed partial class PlayerCamera : IPlayerInteractionHost, IWeaponWheelPlayer
{
    /// <summary>
    /// Set once the first-person rig has started the planting weapon clip, so the clip is started
    /// only once; cleared when planting stops, which sends the hands back to the held weapon's
    /// idle.
    /// </summary>
    private bool _armsPlanting;

    public const float WalkDeltaPerTick = 170f;
    public const float RunDeltaPerTick = 430f;
    /// <summary>
    /// World units per metre; for example, ThrowAway's lift of 0.3 m becomes 0.3 × 4096 = 1228.8
    /// units.
    /// </summary>
    public const double UnitsPerMetre = 4096d;

    /// <summary>
    /// Each helper below is built once in the constructor around the same _body, so all of them
    /// read and move the same feet, yaw and pitch.
    /// </summary>
    private readonly PlayerFirstPersonView _firstPerson;
    private readonly PlayerPickups _pickups;
    private readonly PlayerShotResolver _shots;
    private readonly PlayerInteractionDriver _interaction;
    private readonly PlayerLadderController _ladder;
    private readonly PlayerFootsteps _footsteps;
    private readonly PlayerWallBlockLog _wallBlocks;
    private readonly PlayerWeaponActions _weaponActions;
    private readonly PlayerLocomotion _locomotion;
    /// <summary>
    /// Null until UseWalls; it is handed to the world traces and the wall-block log, which then get
    /// no wall index.
    /// </summary>
    private ObjectCollisionIndex? _walls;
    /// <summary>
    /// Null until UseWeaponCycle. Members reading it fall back while it is null: FiredThisTick
    /// gives false, ShotSequence 0 and AimPitch no recoil.
    /// </summary>
    private PlayerWeapons? _weapons;
    /// <summary>
    /// The weapon last acknowledged as drawn; WeaponChanged compares it by reference with
    /// HeldWeaponType.
    /// </summary>
    private WeaponType? _drawnWeapon;
    /// <summary>
    /// Null until UseInteractions; the per-tick interaction update is then skipped through the
    /// null-conditional calls.
    /// </summary>
    private WorldInteractionRegistry? _interactions;
    private bool _mapComputerOpen;

    /// <summary>
    /// 1228800 / 4096 = 300 metres.
    /// </summary>
    public const double AimConvergenceReachInUnits = 1228800d;
    /// <summary>
    /// 8192 / 4096 = 2 metres.
    /// </summary>
    public const double KnifeReachInUnits = 8192d;

    /// <summary>
    /// Set by TickDrop on a fresh drop press while a bomb-category weapon is in hand. Cleared by
    /// TakeBombDrop, or by TickDrop as soon as no bomb is in hand.
    /// </summary>
    private bool _bombDropAsked;

    /// <summary>Whether a world interaction (not a mounted gun) plays its own body clip.</summary>
    public bool PlaysInteractionClip => IsInWorldInteraction && !IsMountedStationaryGun && InteractionAnimation >= 0;

    /// <summary>The body animation for a ladder traversal, decided from the phase the player is in; -1 off a ladder.</summary>
    public int LadderAnimation => IsOnLadder ? (LadderPhase switch
    {
        LadderTraversalPhase.GettingOffTop or LadderTraversalPhase.GettingOnTop => LadderTopAnimation,
        LadderTraversalPhase.SlidingDown => LadderSlideAnimation,
        _ => LadderClimbAnimation,
    }) : -1;

    /// <summary>The body clip that wears this tick: a ladder climb, a world interaction, or the mode clip the level decided.</summary>
    public PlayerBodyClip? BodyClip => LadderAnimation >= 0 ? new PlayerBodyClip(LadderAnimation, LadderFeet, LadderFacing, true)
        : PlaysInteractionClip ? new PlayerBodyClip(InteractionAnimation, InteractionFeet, InteractionFacing, false)
        : ModeAnimation < 0 ? null
        : new PlayerBodyClip(ModeAnimation, Body.Position, -Body.Yaw, false);

    /// <summary>The time into the mode clip, set together with it by <see cref="PlayModeClip"/>.</summary>
    public float ModeClipTime { get; private set; }
    /// <summary>
    /// A negative animation means no mode clip; its time is then forced to 0, so ModeClipTime never
    /// keeps a stale value from the previous clip.
    /// </summary>
    public void PlayModeClip(int animation, float time)
    {
        ModeAnimation = animation;
        ModeClipTime = animation >= 0 ? time : 0f;
    }

    /// <summary>The mode clip's time while the mode clip is the body clip shown; null while another body clip wears.</summary>
    public float? ModeClipTimeShown => ModeAnimation >= 0 && LadderAnimation < 0 && !PlaysInteractionClip ? ModeClipTime : null;

    /// <summary>Whether the body plays one of the bomb-planting mode clips (900, 901).</summary>
    public bool HandsOnBomb => ModeAnimation is 900 or 901;
    /// <summary>
    /// Compares the in-hand weapon's id with 200; with no weapons or nothing in hand the lifted
    /// comparison is against null and gives false.
    /// </summary>
    public bool HoldsBomb => _weapons?.InHand?.Weapon.WeaponId == 200;

    /// <summary>The first-person weapon clip and its time while the bomb is held or being planted; null while neither holds.</summary>
    public (int Animation, float Time)? FirstPersonBombClip
    {
        // Read from the rig's current weapon clip; a missing rig or clip gives null even while the
        // bomb is held.
        get { var clip = HoldsBomb || _armsPlanting ? _firstPerson.Rig?.WeaponClip : null; return clip is null ? null : (clip.Animation.Id, clip.Time); }
    }

    /// <summary>
    /// Ticks the weapon actions and, while the body plays mode clip 900, keeps the first-person
    /// arms on the planting clip in step with the body.
    /// </summary>
    private void TickWeapons()
    {
        // Without a weapon set there is nothing to tick and the planting state stays as it was.
        if (_weapons is null) return;
        var fp = _firstPerson.Rig;
        // Planting counts only with a rig to show it. While planting, the weapon actions get a
        // null rig so they do not drive the arms the planting clip owns.
        var plantingBomb = HandsOnBomb && fp is not null;
        if (_weaponActions.Tick(_weapons, _input, plantingBomb ? null : fp, _body, LocomotionState)) PoseChanged = true;
        // The weapon actions above still tick without a rig; only the arm handling below needs
        // one.
        if (fp is null) return;
        // Under mode clip 901, which HandsOnBomb also accepts, this branch is skipped; an arms
        // clip already planting then falls to the else branch and returns to idle.
        if (plantingBomb && ModeAnimation == 900)
        {
            // The planting clip starts once on the first-person rig, then follows the mode clip's time.
            if (!_armsPlanting && fp.PlayWeaponAnimation(902, false, 0.15f) is null) return;
            _armsPlanting = true;
            // Every tick the arms clip is moved to the time mapped from the body's mode clip time,
            // so both clips advance together rather than by their own clocks.
            fp.SkipTo(Igi1BombAnimations.FirstPersonTime(ModeClipTime));
            PoseChanged = true;
        }
        else if (_armsPlanting)
        {
            // Out of planting: the hands go back to the held weapon's idle.
            _armsPlanting = false;
            // With no weapon in hand the hands are left on whatever pose the planting clip
            // reached.
            if (_weapons.InHand?.Weapon is { } held) _weaponActions.Play(fp, held, WeaponAction.Stand);
            PoseChanged = true;
        }
    }

    public static bool IsLadderAnimation(int animation) => animation == LadderClimbAnimation || animation == LadderSlideAnimation || animation == LadderTopAnimation;

    /// <summary>Whether a mode animation keeps the body's height through its cycle: all but locomotion state 41's clip
    ///     and the wire clips.</summary>
    public static bool KeepsRootHeight(int animation) => animation != HumanLocomotionStates.For(41).AnimationId && !SoldierSimulation.IsWireAnimation(animation);

    /// <summary>Clears this tick's impacts and advances the projectiles already in flight, without firing.</summary>
    internal void TickProjectilesAlone()
    {
        // Impacts are cleared first so Impacts lists only this tick's hits. TickFrame uses this
        // path while control is taken, so shots already fired keep flying.
        _shots.ClearImpacts();
        _shots.TickProjectiles();
    }

    /// <summary>
    /// These projectile and round switches and runs forward straight to the shot resolver; the
    /// camera keeps no state of its own for them.
    /// </summary>
    public bool ProjectilesRunByLevel { get => _shots.ProjectilesRunByLevel; set => _shots.ProjectilesRunByLevel = value; }

    public bool RunDeferredProjectiles() => _shots.RunDeferredProjectiles();

    public bool RunProjectilesByLevel() => _shots.RunProjectilesByLevel();

    public bool RoundsRunByLevel { get => _shots.RoundsRunByLevel; set => _shots.RoundsRunByLevel = value; }

    public bool PendingRoundsAtTail => _shots.PendingRoundsAtTail;

    public void RunDeferredRounds() => _shots.RunDeferredRounds();

    /// <summary>The whole-body mode animation; -1 for none.</summary>
    public int ModeAnimation { get; private set; } = -1;

    private readonly PlayerBody _body = new();
    /// <summary>
    /// Holds the accepted frame and the one before it; IsRisingEdge compares the two, so a key
    /// reads as pressed only on the tick it goes down.
    /// </summary>
    private readonly PlayerInputState _input = new();
    /// <summary>
    /// Seeded with a fixed value and shared by shots, interactions, weapon actions, view kicks and
    /// pickup throws. The order in which those parts draw from it decides which numbers each one
    /// gets.
    /// </summary>
    private readonly IgiRandom _random = new(1u);
    private readonly PlayerOptics _optics = new();

    public ShotTally Shots { get; } = new();

    /// <summary>
    /// Starts true so the first draw builds a pose; AcknowledgePose clears it, and every tick that
    /// moves anything sets it again.
    /// </summary>
    public bool PoseChanged { get; private set; } = true;

    public PredictionErrorSmoothing ViewError { get; } = new();

    /// <summary>
    /// Reused by WheelChoices on every call instead of allocating a new list.
    /// </summary>
    private readonly List<string> _wheelChoices = new();
    /// <summary>
    /// The weapon id queued from the wheel for the next tick; -1 means none is queued.
    /// </summary>
    private int _wheelChoice = -1;

    public WeaponWheel Wheel { get; } = new();

    public PlayerCamera(IFentaTecLogger? logger = null)
    {
        // A null logger falls back to NullLogger.Instance, so the wall-block log always has a
        // logger.
        var diagnostics = logger ?? NullLogger.Instance;
        _wallBlocks = new PlayerWallBlockLog(diagnostics, _body);
        _firstPerson = new PlayerFirstPersonView(_body);
        _pickups = new PlayerPickups(_body);
        _shots = new PlayerShotResolver(_body, _random);
        // The interaction driver gets this camera as its host and calls back through the explicit
        // IPlayerInteractionHost members near the end of the class.
        _interaction = new PlayerInteractionDriver(this, _body, _input, _random, _shots);
        _ladder = new PlayerLadderController(_body);
        _footsteps = new PlayerFootsteps(_body);
        _weaponActions = new PlayerWeaponActions(_random);
        _locomotion = new PlayerLocomotion(_body);
    }

    /// <summary>Whether the camera would log a wall block this tick — the cost guard
    ///     for the per-move world probe (see <see cref="PlayerWallBlockLog"/>).</summary>
    internal bool WallBlockDiagnosticsEnabled => _wallBlocks.IsEnabled;

    public PlayerBody Body => _body;

    public PlayerInputFrame LastFrame => _input.Current;

    /// <summary>
    /// FrameYaw, FramePitch and FrameAim are captured at the start of TickFrame, before anything
    /// moves, so they hold the look the tick began from.
    /// </summary>
    public float FrameYaw { get; private set; }
    public float FramePitch { get; private set; }
    /// <summary>
    /// The position part is relative to the eye at the start of the tick, not absolute.
    /// </summary>
    public (Vector3d Position, Vector3f Forward)? FrameAim { get; private set; }

    public void UseHealth(HumanHealth health) => _body.UseHealth(health);

    public HumanView? View => _firstPerson.Rig;

    public PlayerWeapons? Weapons => _weapons;

    public IReadOnlyList<GunImpact> Impacts => _shots.Impacts;

    public Func<bool>? CanJump { get; set; }

    public BulletMarks Marks => _shots.Marks;

    public bool IsSniperScoped => _optics.IsSniperScoped;

    public bool IsBinocularsOpen => _optics.Binoculars.IsOpen;

    public bool BinocularsOpenedThisTick => _optics.Binoculars.OpenedThisTick;

    public bool BinocularsClosedThisTick => _optics.Binoculars.ClosedThisTick;

    public bool BinocularZoomSteppingThisTick => _optics.Binoculars.ZoomSteppingThisTick;

    public float BinocularZoomInFraction(float currentTanX) => _optics.Binoculars.ZoomInFraction(currentTanX);

    /// <summary>Closes the binoculars and clears any sight zoom.</summary>
    public void ResetOptics()
    {
        _optics.Reset();
        _firstPerson.ResetZoom();
    }
    public GrenadeSimulation Grenades => _shots.Grenades;

    public MissileSimulation Missiles => _shots.Missiles;

    public M203Simulation M203 => _shots.M203;

    public WorldRayCast? GrenadeWalls
    {
        get => _shots.GrenadeWalls;
        set => _shots.GrenadeWalls = value;
    }

    public WorldTraceCast? GrenadeTrace
    {
        get => _shots.GrenadeTrace; set => _shots.GrenadeTrace = value;
    }
    public Func<WorldTraceHit, bool>? MineSurfaceRefused { get => _shots.MineSurfaceRefused; set => _shots.MineSurfaceRefused = value; }

    public Func<string, (float Radius, Vector3f Centre)>? MineModel { get => _shots.MineModel; set => _shots.MineModel = value; }
    public WorldRayCast? MissileWalls
    {
        get => _shots.MissileWalls;
        set => _shots.MissileWalls = value;
    }

    public WorldTraceCast? MissileTrace
    {
        get => _shots.MissileTrace;
        set => _shots.MissileTrace = value;
    }

    /// <summary>The terrain-only trace; also handed to the body as its terrain wall query.</summary>
    public WorldTraceCast? TerrainTrace
    {
        get => _shots.TerrainTrace;
        // One value feeds both the shot resolver and the body's terrain walls. The body gets a ray
        // cast limited to WorldTraceMask.World, and setting null clears both.
        set { _shots.TerrainTrace = value; _body.TerrainWalls = value is null ? null : WorldTrace.AsRayCast(value, WorldTraceMask.World); }
    }

    public HumanShot? Humans
    {
        get => _shots.Humans;
        set => _shots.Humans = value;
    }

    public Func<IEnumerable<Vector3d>>? OtherHumans { get => _body.OtherHumans; set => _body.OtherHumans = value; }

    public HumanRayCast? HumanProbes
    {
        get => _shots.HumanProbes;
        set => _shots.HumanProbes = value;
    }

    public HumanProximityCast? HumanProximityTargets
    {
        get => _shots.HumanProximityTargets;
        set => _shots.HumanProximityTargets = value;
    }

    public Action<Vector3d>? GroundImpact
    {
        get => _shots.GroundImpact;
        set => _shots.GroundImpact = value;
    }

    /// <summary>Raised for the noises the AI can hear; null while nothing listens.</summary>
    public Action<AiEvent>? AiNoise { get; set; }

    public int HumanHits => _shots.HumanHits;

    public int LastHumanZone => _shots.LastHumanZone;

    /// <summary>Attach the level's material catalogue to the shots and the footsteps.</summary>
    public void UseMaterials(GameMaterialRegistry materials)
    {
        ArgumentNullException.ThrowIfNull(materials);
        _shots.Materials = materials;
        _footsteps.Materials = materials;
    }

    public int? TerrainGameMaterialIndex { get => _footsteps.TerrainGameMaterialIndex; set => _footsteps.TerrainGameMaterialIndex = value; }

    /// <summary>
    /// Body pitch plus the weapon's recoil pitch; for example, pitch 0.10 with recoil 0.02 aims at
    /// 0.12. Without weapons the recoil is 0.
    /// </summary>
    public float AimPitch => _body.Pitch + (_weapons?.RecoilPitch ?? 0f);

    // Whether a shot left the drawn gun this body tick.
    public bool FiredThisTick
    {
        get
        {
            // A mounted stationary gun reports its own shots.
            if (MountedStationaryGun is { } gun) return gun.FiredThisTick;
            return _weapons?.FiredThisTick ?? false;
        }
    }

    /// <summary>
    /// True while this tick's M203 shot list has any entry.
    /// </summary>
    public bool M203LaunchedThisTick => _weapons is not null && _weapons.M203Shots.Count > 0;

    public bool IsChargingThrow => _weapons?.IsChargingThrow ?? false;

    public int ShotSequence => _weapons?.ShotSequence ?? 0;

    /// <summary>
    /// A mounted gun takes precedence over whatever is in hand.
    /// </summary>
    public WeaponType? HeldWeaponType => _interaction.MountedGun?.Weapon
        ?? _weapons?.InHand?.Weapon;

    public AiStationaryGun? MountedStationaryGun => _interaction.MountedStationaryGun;

    public bool IsMountedStationaryGun => MountedStationaryGun is not null;

    /// <summary>
    /// Reference comparison. It is true after the first weapon is drawn because _drawnWeapon starts
    /// null, and false when both are null, until AcknowledgeWeaponChange stores the current one.
    /// </summary>
    public bool WeaponChanged => !ReferenceEquals(_drawnWeapon, HeldWeaponType);

    public void AcknowledgeWeaponChange() => _drawnWeapon = HeldWeaponType;

    public void UseWeaponCycle(IReadOnlyList<int> weaponCycle)
    {
        ArgumentNullException.ThrowIfNull(weaponCycle);
        // Builds a new weapon set, so an earlier PlayerWeapons and whatever it carried is no
        // longer used by this camera.
        _weapons = new PlayerWeapons(weaponCycle, _random);
    }

    public void ApplyCheats(PlayerCheatOptions cheats)
    {
        _body.ApplyCheats(cheats);
        // The body always takes the cheats; the weapons take them only once a weapon cycle is set.
        _weapons?.ApplyCheats(cheats);
    }

    public void UseViewRig(BoneAnimationSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        // Optics and input are reset before the new rig goes in, so no zoom or held key carries
        // over onto it; SyncView then poses the rig at the current aim.
        ResetOptics();
        _input.Reset();
        _firstPerson.UseRig(set);
        PoseChanged = true;
        SyncView();
    }

    public bool Carry(WeaponType weapon, AmmoType? ammo = null) => PlayerArsenal.Carry(_weapons, weapon, ammo);

    public int EnsureAllWeapons(IReadOnlyList<WeaponType> roster, AmmoTypeRegistry ammunition) => PlayerArsenal.EnsureAllWeapons(_weapons, roster, ammunition);

    public bool PlayWeaponAction(WeaponType weapon, WeaponAction action, int fireVariant = 0)
    {
        // A refused action leaves PoseChanged untouched.
        if (!_weaponActions.Play(_firstPerson.Rig, weapon, action, fireVariant)) return false;
        PoseChanged = true;
        return true;
    }

    public BoneAttachment? HeldWeapon => _firstPerson.HeldWeapon;

    public BoneAttachment? HeldWeaponSecondary => _firstPerson.HeldWeaponSecondary;

    public BoneAttachment? HeldWeaponTertiary => _firstPerson.HeldWeaponTertiary;

    public void AcknowledgePose() => PoseChanged = false;

    private void SyncView() => _firstPerson.Sync(AimPitch, _weapons);

    public bool IsCapturingMouse => _firstPerson.IsCapturingMouse;

    public bool HeldStill { get; set; }

    public bool ControlTaken { get; set; }

    /// <summary>
    /// Moves the body without settling it on terrain. Dropping the view tick pair means the next
    /// draw has no earlier tick to blend from across the jump.
    /// </summary>
    public void StandAt(Vector3d feet, float yaw, float pitch = 0f)
    {
        _firstPerson.Pair.HasPair = false;
        _firstPerson.ResetKicks();
        _body.Position = feet;
        _body.Yaw = yaw;
        _body.Pitch = pitch;
    }

    /// <summary>
    /// Before standing at the new spot it leaves any ladder, ends an active interaction without
    /// completing it, closes the optics, clears missiles, M203 rounds and bullet marks, and stops
    /// the body.
    /// </summary>
    public void StandAfresh(Vector3d feet, float yaw, float pitch)
    {
        _ladder.Release();
        if (_interaction.Active is not null) _interaction.End(false, null);
        ResetOptics();
        _shots.Missiles.Clear();
        _shots.M203.Clear();
        _shots.Marks.Clear();
        _body.ComeToRest();
        StandAt(feet, yaw, pitch);
    }

    public MouseLookSettings LookSettings
    {
        get => _firstPerson.LookSettings;
        set => _firstPerson.LookSettings = value;
    }

    public PlayerProfile? InputProfile { get; set; }

    public bool IsActionDown(InputState input, PlayerAction action)
        => PlayerProfileInputBindings.IsDown(InputProfile, input, PlayerInputBindings.ConfigName(action));

    public bool WasActionPressed(InputState input, PlayerAction action)
        => PlayerProfileInputBindings.WasPressed(InputProfile, input, PlayerInputBindings.ConfigName(action));

    public bool IsMapComputerOpen => _mapComputerOpen;

    /// <summary>
    /// A call that does not change the state returns at once, so repeated calls cost nothing and
    /// replay nothing.
    /// </summary>
    public void SetMapComputerOpen(bool open)
    {
        if (_mapComputerOpen == open) return;
        if (open) ResetOptics();
        _mapComputerOpen = open;
        _weapons?.SetMapComputerOpen(open);
        if (!open)
        {
            // On closing, the map key is written as held into the current frame. The next sampled
            // frame, with the key still down, then shows no rising edge, so the closing press
            // cannot reopen the map.
            var frame = _input.Current;
            frame[(int)PlayerInputSlot.MapComputer] = 1f;
            _input.Accept(frame);
        }

        // The locomotion animator is put in state 45 while open and state 0 after closing.
        _locomotion.Animator?.Enter(open ? 45 : 0);
        // Opening the map gives the held weapon the None action on the first-person rig.
        if (open && _weapons?.InHand is { } inHand) PlayWeaponAction(inHand.Weapon, WeaponAction.None);
        PoseChanged = true;
    }

    public void HoldStill() => _firstPerson.HoldStill();

    public void ReleaseLook() => _firstPerson.ReleaseLook();

    /// <summary>
    /// A new camera is built on every read from the current aim pitch and any mounted gun.
    /// </summary>
    public Camera3D Camera => _firstPerson.Camera(AimPitch, MountedStationaryGun);

    public HumanLandingViewKick LandingKick => _firstPerson.LandingKick;

    public HumanViewShake ViewShake => _firstPerson.ViewShake;

    public void InstallViewShake(float positionUnits, float angleRadians, int ticks) => _firstPerson.InstallViewShake(positionUnits, angleRadians, ticks);

    public void InstallLandingViewKick(float amplitudeUnits) => _firstPerson.InstallLandingViewKick(amplitudeUnits);

    /// <summary>
    /// The same feet as PositionUnits, converted by WorldScene.ToMetres.
    /// </summary>
    public Vector3d Position => WorldScene.ToMetres(_body.Position);

    public Vector3d PositionUnits => _body.Position;

    public Vector3d EyeUnits => _body.Eye;

    public float Yaw => _body.Yaw;

    public float Pitch => _body.Pitch;

    public bool IsGrounded => _body.IsGrounded;

    public Footstep? TakeFootstep() => _footsteps.TakeFootstep(_locomotion.Animator);

    public (string Sound, Vector3d Position)? TakeLandingSound() => _footsteps.TakeLandingSound();

    public bool IsCrouched => _body.IsCrouched;

    public bool TouchedWall => _body.TouchedWall;

    /// <summary>
    /// Drops the interpolation pair and the view kicks before settling the body on the terrain; the
    /// placement's result is returned as given.
    /// </summary>
    public bool Place(IGroundHeightField terrain, Vector3d at, float yaw)
    {
        _firstPerson.Pair.HasPair = false;
        _firstPerson.ResetKicks();
        return PlayerPlacement.Place(_body, terrain, at, yaw);
    }

    public void UseAnimations(BoneAnimationSet set)
    {
        BodyAnimations = set;
        _locomotion.Use(set);
    }

    public BoneAnimationSet? BodyAnimations { get; private set; }

    public WorldRayCast? MarkProbe => _shots.MarkProbe;

    /// <summary>
    /// One index feeds the shots, the footsteps, the body's collision caster and the bullet marks'
    /// pose lookup, so all of them test against the same walls.
    /// </summary>
    public void UseWalls(ObjectCollisionIndex walls)
    {
        ArgumentNullException.ThrowIfNull(walls);
        _walls = walls;
        _shots.Walls = walls;
        _footsteps.Walls = walls;
        _body.Walls = walls.PlayerCaster();
        Marks.Poses = walls.TryGetPose;
    }

    public void UseParameters(HumanPlayerParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        _body.Parameters = parameters;
    }

    public int LocomotionState => _locomotion.State;

    public int LocomotionAnimation => _locomotion.Animation;

    public bool LocomotionAnimationLoops => _locomotion.AnimationLoops;

    public void UseLadders(IReadOnlyList<LadderPlacement> ladders)
    {
        ArgumentNullException.ThrowIfNull(ladders);
        _ladder.Use(ladders);
    }

    public void UseInteractions(WorldInteractionRegistry interactions)
    {
        ArgumentNullException.ThrowIfNull(interactions);
        _interactions = interactions;
    }

    public void UseGunPickups(GunPickupRegistry pickups)
    {
        ArgumentNullException.ThrowIfNull(pickups);
        _pickups.UseGuns(pickups);
    }

    public void UseGenericPickups(GenericPickupRegistry pickups)
    {
        ArgumentNullException.ThrowIfNull(pickups);
        _pickups.UseGeneric(pickups);
    }

    public void TakePickup(GunPickup pickup) => _pickups.Take(pickup, _weapons);

    public void TakePickup(GenericPickup pickup) => _pickups.Take(pickup);

    public event Action<GunPickup>? GunPickedUp
    {
        add => _pickups.GunPickedUp += value;
        remove => _pickups.GunPickedUp -= value;
    }

    public event Action<GenericPickup>? GenericPickedUp
    {
        add => _pickups.GenericPickedUp += value;
        remove => _pickups.GenericPickedUp -= value;
    }

    public event Action<int>? TaskActivated;

    public event Action<AiStationaryGun>? UnarmedStationaryGun;

    public event Action<WorldInteraction>? ElectrifiedFenceTouched;

    public bool IsInWorldInteraction => _interaction.Active is not null;

    public int InteractionLocomotionState => _interaction.LocomotionState;

    public Vector3d InteractionFeet => _body.Position;

    public float InteractionFacing => _interaction.Facing;

    public void ApplyInteractionRootMotion(Vector3d rootDelta, bool clipEnded = false, float? stepEventTime = null)
        => _interaction.ApplyRootMotion(rootDelta, clipEnded, stepEventTime);

    public bool IsOnLevelWire => _interaction.IsOnLevelWire;

    public int WireDragDirection => _interaction.WireDragDirection;

    public string? TakeWireDragSound() => _interaction.TakeWireDragSound();

    public int TakeCompletedActionState() => _interaction.TakeCompletedActionState();

    public bool InteractionAnimationLoops => _interaction.AnimationLoops;

    public float? InteractionProgress => _interaction.Progress;

    public int InteractionAnimation => _interaction.Animation;

    public string? ActionSprite => _interaction.ActionSprite(_ladder);

    public InteractionPromptTarget? InteractionPrompt(float tickBlend) => _interaction.Prompt(_body.Eye, tickBlend, _ladder);

    public bool IsOnLadder => _ladder.IsOnLadder;

    public Vector3d LadderFeet => _body.Position;

    public float LadderFacing => _ladder.Facing;

    public LadderTraversalPhase LadderPhase => _ladder.Phase;

    public int LadderDirection => _ladder.Direction;

    public static int LadderClimbAnimation => PlayerLadderController.ClimbAnimation;

    public static int LadderSlideAnimation => PlayerLadderController.SlideAnimation;

    public static int LadderTopAnimation => PlayerLadderController.TopAnimation;

    public bool ShowLadderAction => _ladder.ShowAction;

    /// <summary>
    /// Like Place, but it also lets go of any ladder and places from a spawn point, optionally on
    /// registration ground.
    /// </summary>
    public bool PlaceAt(IGroundHeightField terrain, PlayerSpawnPoint spawn, WorldRayCast? registrationGround = null)
    {
        _ladder.Release();
        _firstPerson.Pair.HasPair = false;
        _firstPerson.ResetKicks();
        return PlayerPlacement.PlaceAt(_body, terrain, spawn, registrationGround);
    }

    /// <summary>
    /// Only the mouse deltas are used; the seconds argument plays no part in the turn.
    /// </summary>
    public void Look(InputState input, float seconds)
    {
        ArgumentNullException.ThrowIfNull(input);
        Look(input.Mouse.DeltaX, input.Mouse.DeltaY);
    }

    public void Look(float deltaX, float deltaY)
    {
        // While control is taken the view does not turn. A turn that returns a mounted gun also
        // turns the interaction to face along that gun.
        if (!ControlTaken && _firstPerson.Turn(deltaX, deltaY, MountedStationaryGun) is { } gun)
        {
            _interaction.FaceAlongGun(gun);
        }

        // Runs even when the turn was skipped, so the rig always matches the current aim pitch.
        SyncView();
    }

    /// <summary>One tick while the map computer is open; returns whether its key was freshly pressed.</summary>
    public bool TickMapComputer(InputState? input = null)
    {
        // Does nothing and reports no press while the map computer is closed.
        if (!_mapComputerOpen) return false;
        ApplyCheats(PlayerCheatOptions.Current);
        // Without input an empty default frame is accepted, so no slot is held and no press is
        // reported.
        _input.Accept(input is not null ? PlayerInputSampler.SampleFrame(input, InputProfile) : default);
        var togglePressed = input is not null && _input.IsRisingEdge(PlayerInputSlot.MapComputer);
        // The animator is held in state 45 every tick the map is open. Weapons, rig, sway and
        // kicks still advance, but the body does not move and nothing is fired.
        _locomotion.Animator?.Enter(45);
        TickWeapons();
        _firstPerson.Rig?.Tick();
        _weapons?.Sway.Advance();
        _firstPerson.AdvanceKicks(_random.NextDouble);
        PoseChanged = true;
        SyncView();
        CaptureViewTickState();
        return togglePressed;
    }

    public void ReviveWeapons() => _weapons?.Revive();

    public void StopWeaponsForDeath()
    {
        // Only a stationary-gun interaction is ended, without completing it; other interactions
        // are left running.
        if (_interaction.Active?.Type == InteractionActivateType.StationaryGun) _interaction.End(false, null);
        _weapons?.StopForDeath();
    }

    public int UpperBodyAnimation => _weaponActions.UpperBodyAnimation;

    public bool UpperBodyAnimationLoops => _weaponActions.UpperBodyAnimationLoops;

    public float UpperBodyBlendSeconds => _weaponActions.UpperBodyBlendSeconds;

    public int UpperBodySequence => _weaponActions.UpperBodySequence;

    public bool HasViewTickPair => _firstPerson.Pair.HasPair;

    /// <summary>
    /// Any non-zero landing offset or shake offset counts, so a shake with only its angle set does
    /// not register here.
    /// </summary>
    public bool IsViewDisplaced => LandingKick.OffsetUnits != 0f || ViewShake.RightUnits != 0f || ViewShake.UpUnits != 0f;

    /// <summary>
    /// Stores the end-of-tick view state the Smoothed* members blend toward.
    /// </summary>
    private void CaptureViewTickState() => _firstPerson.Capture(_weapons);

    /// <summary>The view rotation a draw at blend <paramref name="alpha"/> shows.</summary>
    public Matrix3f SmoothedLookRotation(float alpha)
        => _firstPerson.SmoothedLookRotation(AimPitch, alpha);

    /// <summary>The eye position a draw at blend <paramref name="alpha"/> shows, in metres.</summary>
    public Vector3d SmoothedEyeMetres(float alpha)
        => _firstPerson.SmoothedEyeMetres(alpha);

    /// <summary>The look a draw eases from to the current one; null pins the current look.</summary>
    public void ShowLook((float Yaw, float Pitch)? look) => _firstPerson.ShownLook = look;

    /// <summary>
    /// Eye and rotation come from the same alpha, so position and look stay in step.
    /// </summary>
    public Camera3D SmoothedCamera(float alpha) => new(SmoothedEyeMetres(alpha), SmoothedLookRotation(alpha));

    public (Vector3d Position, Vector3f Forward)? AimConvergenceRay
    {
        get => _shots.AimConvergenceRay;
        set => _shots.AimConvergenceRay = value;
    }

    public SightZoomFrame SmoothedSightZoom(float alpha)
        => _firstPerson.SmoothedSightZoom(alpha);

    /// <summary>The first-person rig a draw at blend <paramref name="alpha"/> shows: eye, rotation and the held weapons' attachments.</summary>
    public (Vector3d Eye, Matrix3f Rotation, BoneAttachment? MainWeapon, BoneAttachment? SecondaryWeapon, BoneAttachment? TertiaryWeapon) SmoothedRig(float alpha)
        => _firstPerson.SmoothedRig(AimPitch, alpha);

    /// <summary>One ladder traversal step, decided from the held keys and the rungs beside the player.</summary>
    public LadderStepResult DecideLadderStep(bool up, bool down, bool slide) => _ladder.DecideStep(up, down, slide);

    public void MoveLadder(Vector3d rootDelta) => _ladder.Move(rootDelta);

    public void MoveLadderEntryFrame(Vector3d rootDelta) => _ladder.MoveEntryFrame(rootDelta);

    public void Shift(Vector3d delta) => _ladder.Shift(delta);

    /// <summary>
    /// On a ladder, each shove step is also applied through the ladder's Shift and passed back
    /// unchanged; off a ladder no hook is given.
    /// </summary>
    public List<Vector3d> CatchUpHitShove(Vector3f push, int ticks) => Body.CatchUpHitShove(push, ticks, _ladder.IsOnLadder ? d => { _ladder.Shift(d); return d; } : null);

    public void ReleaseLadder() => _ladder.Release();

    public void CompleteLadderStep() => _ladder.CompleteStep();

    public bool AcceptLadderRungEvent(float time) => _ladder.AcceptRungEvent(time);

    public string? TakeLadderStep() => _ladder.TakeStep(AiNoise);

    public void CompleteLadderTopTransition() => _ladder.CompleteTopTransition();

    public bool TickLadderSlide(Vector3d rootDelta, IGroundHeightField? terrain, bool entering = false) => _ladder.TickSlide(rootDelta, terrain, entering);

    /// <summary>
    /// Clears last tick's impacts, handles any queued view reset, ticks the optics and then fires.
    /// Firing needs both a weapon set and a rig.
    /// </summary>
    private void ResolveFire()
    {
        _shots.ClearImpacts();
        if (_weapons?.ConsumeViewReset() == true)
        {
            // A queued binocular close is consumed here so it does not toggle the binoculars again
            // after the reset.
            if (_weapons.BinocularCloseQueued) _weapons.ConsumeBinocularToggle();
            ResetOptics();
        }

        var fp = _firstPerson.Rig;
        // Optics tick even without a weapon set as long as a rig exists.
        if (fp is not null) _optics.Tick(_weapons, fp, _input);

        if (_weapons is null || fp is null) return;
        // The scoped flag comes from the optics after their tick above, so firing sees this tick's
        // scope state.
        _shots.Fire(_weapons, fp, _optics.IsSniperScoped);
    }

    public static Vector3d KnifeBladeDirection(Vector3f forward, Vector3f right, float angle) => PlayerShotResolver.KnifeBladeDirection(forward, right, angle);

    public Action<Vector3d>? Deflected { get => _shots.Deflected; set => _shots.Deflected = value; }

    PlayerWeapons? IPlayerInteractionHost.Weapons => _weapons;

    void IPlayerInteractionHost.SyncView() => SyncView();

    void IPlayerInteractionHost.MarkPoseChanged() => PoseChanged = true;

    void IPlayerInteractionHost.DropViewTickPair() => _firstPerson.Pair.HasPair = false;

    /// <summary>
    /// Built from the current walls and terrain trace at each call, so later UseWalls or
    /// TerrainTrace changes are picked up.
    /// </summary>
    WorldTraceCast IPlayerInteractionHost.PlantTrace() => PlayerWorldTraces.Plant(_walls, TerrainTrace);

    void IPlayerInteractionHost.OnTaskActivated(int taskId) => TaskActivated?.Invoke(taskId);

    void IPlayerInteractionHost.OnUnarmedStationaryGun(AiStationaryGun gun) => UnarmedStationaryGun?.Invoke(gun);

    void IPlayerInteractionHost.OnElectrifiedFenceTouched(WorldInteraction fence) => ElectrifiedFenceTouched?.Invoke(fence);

    void IPlayerInteractionHost.OnAiNoise(AiEvent noise) => AiNoise?.Invoke(noise);

    public bool CanDropWeapons { get; set; }

    /// <summary>Whether a bomb drop was asked for since the last call; clears the request.</summary>
    public bool TakeBombDrop()
    {
        var asked = _bombDropAsked;
        _bombDropAsked = false;
        return asked;
    }

    /// <summary>
    /// Only pistols and guns count; a null weapon gives false.
    /// </summary>
    public static bool IsDroppable(WeaponType? weapon)
        => weapon?.Category is WeaponCategory.Pistol or WeaponCategory.Gun;

    private void TickDrop()
    {
        // Clears a stale bomb-drop request once the bomb is no longer in hand.
        if (_weapons?.InHand is not { } inHand || inHand.Weapon.Category != WeaponCategory.Bomb) _bombDropAsked = false;
        // Dropping needs CanDropWeapons, a weapon in hand and a fresh press of the drop key, not
        // just a held key.
        if (!CanDropWeapons || _weapons?.InHand is not { } held || !_input.IsRisingEdge(PlayerInputSlot.DropWeapon)) return;
        if (held.Weapon.Category == WeaponCategory.Bomb)
        {
            // A bomb is not thrown here; the request waits for TakeBombDrop.
            _bombDropAsked = true;
            return;
        }

        if (IsDroppable(held.Weapon)) ThrowAway(held);
    }

    /// <summary>Drop a carried weapon; with a local gun pickup registry it is thrown ahead as a pickup with its clip's rounds.</summary>
    public void ThrowAway(CarriedWeapon carried)
    {
        // Without a weapon set there is nothing to drop.
        if (_weapons is null) return;
        var guns = _pickups.Guns;
        // With no gun pickup registry, or a mirrored one, no pickup is thrown, but the weapon is
        // still removed from the arsenal below.
        if (guns is not null && !guns.Mirrored)
        {
            var heading = PickupThrow.Heading(_body.Yaw, true, _random.NextDouble());
            var origin = _body.Origin;
            // The throw starts 0.3 m above the body origin: 0.3 × 4096 = 1228.8 units.
            var from = new Vector3d(origin.X, origin.Y, origin.Z + 0.3f * UnitsPerMetre);
            var velocity = PickupThrow.Velocity(heading, true);
            // A negative clip count is passed as null rather than as a round count.
            var rounds = carried.Gun.State.RoundsInClip;
            // The pickup is turned about Z by the negated heading, the same sign the body clip
            // uses for yaw.
            guns.Throw(from, Matrix3f.RotationZ(-(float)heading), carried.Weapon, velocity, rounds < 0 ? null : (int?)rounds, _weapons);
        }

        _weapons.Drop(carried.Weapon.WeaponId);
        PoseChanged = true;
    }

    public void Tick(InputState input, IGroundHeightField? terrain)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Samples the live input through the player's profile, then runs the same tick as the
        // action-based overload.
        var frame = PlayerInputSampler.SampleFrame(input, InputProfile);
        TickFrame(in frame, terrain);
    }

    public void Tick(PlayerAction held, IGroundHeightField? terrain)
    {
        // Builds a frame from a set of held actions instead of live input.
        var frame = PlayerInputSampler.FromActions(held);
        TickFrame(in frame, terrain);
    }

    /// <summary>
    /// The frame a held-still player ticks from, as in a round's buy window: he may look about and
    /// open the buy menu and the scoreboard, but every move, shot and use is dropped.
    /// </summary>
    private static PlayerInputFrame Held(in PlayerInputFrame frame)
    {
        // Starts from an empty frame and copies only the look, scoreboard and buy menu slots;
        // every other slot reads as released.
        var held = default(PlayerInputFrame);
        foreach (PlayerInputSlot slot in (ReadOnlySpan<PlayerInputSlot>)[PlayerInputSlot.LookX, PlayerInputSlot.LookY, PlayerInputSlot.Scoreboard, PlayerInputSlot.BuyMenu])
            held[(int)slot] = frame[(int)slot];
        return held;
    }

    /// <summary>One fixed simulation tick of the player from a sampled input frame.</summary>
    public void TickFrame(in PlayerInputFrame frame, IGroundHeightField? terrain)
    {
        // Cheats are reapplied each tick, so changes to PlayerCheatOptions.Current take effect on
        // the next tick.
        ApplyCheats(PlayerCheatOptions.Current);
        FrameYaw = _body.Yaw;
        FramePitch = _body.Pitch;
        // The convergence point is stored relative to the eye before the body moves this tick.
        FrameAim = _shots.AimConvergenceRay is { } ray ? (ray.Item1 - _body.Eye, ray.Item2) : null;

        var sampled = HeldStill ? Held(in frame) : frame;
        // A queued wheel choice is written after the held-still filtering, so it still reaches the
        // weapons. It goes in as id plus one (id 3 is written as 4) and is then cleared.
        if (_wheelChoice >= 0)
        {
            sampled[(int)PlayerInputSlot.SelectedWeaponScratch] = _wheelChoice + 1;
            _wheelChoice = -1;
        }

        _input.Accept(sampled);
        // With control taken only the world interactions and projectiles in flight advance; the
        // body, weapons and view stay still.
        if (ControlTaken)
        {
            _interactions?.Tick();
            TickProjectilesAlone();
            return;
        }

        // The locomotion toggle is taken before the ladder check, so a toggle press is not lost
        // while on a ladder.
        _locomotion.TakeToggle(_input);
        _interactions?.Tick();
        // On a ladder this tick does nothing more; the body moves only through the ladder members.
        if (_ladder.IsOnLadder) return;

        var interactionEnded = false;
        if (_interaction.Active is { } active)
        {
            var type = active.Type;
            _interaction.Tick(terrain);
            // An interaction still running ends the tick. So does one that ended unless it was a
            // wire or a fence; those fall through to normal movement on the same tick.
            if (_interaction.Active is not null || (type != InteractionActivateType.Wire && type != InteractionActivateType.Fence)) return;
            interactionEnded = true;
        }

        // Right after a wire or fence ends, no new interaction is offered on the same tick. An
        // interaction that activates takes over this tick.
        if (!interactionEnded && _interaction.OfferAndActivate(_ladder, _interactions, terrain)) return;

        var command = PlayerInputSampler.Command(_input, _locomotion.Running, CanJump);
        // The position before moving lets fence touching check the whole path walked this tick.
        var before = _body.Position;
        // Weapons and drops are handled before movement, so a weapon change or throw uses the pose
        // from the start of the tick.
        TickWeapons();
        TickDrop();
        _locomotion.Move(command, terrain);
        _interaction.TouchFences(_interactions, before);
        _wallBlocks.LogIfAny(_walls, _interactions, command.Forward, command.Strafe);
        _pickups.Collect(_weapons);
        _firstPerson.Rig?.Tick();
        // The view is synced after the rig tick so the wall pullback below tests the current pose.
        SyncView();
        _firstPerson.Rig?.TickWallPullback(PlayerWorldTraces.ViewModel(_walls, TerrainTrace));
        _weapons?.Sway.Advance();
        _firstPerson.AdvanceKicks(_random.NextDouble);
        PoseChanged = true;
        // Synced again after sway and kicks, so firing below uses the final aim of the tick.
        SyncView();
        ResolveFire();
        _shots.TickProjectiles();
        // Captured last, after all movement and firing, as the end of the interpolation pair.
        CaptureViewTickState();
        ViewError.Tick();
    }

    /// <summary>The weapon wheel's choices — the weapon ids of the carried guns, in cycle order — and which one is in
    ///     hand, -1 when none is.</summary>
    public (IReadOnlyList<string> Choices, int Current) WheelChoices()
    {
        // The returned list is the reused field, so the next call overwrites what an earlier
        // caller holds. For example, carrying ids 3 and 7 with 7 in hand gives ("3", "7") and 1.
        _wheelChoices.Clear();
        var current = -1;
        if (_weapons is { } weapons)
        {
            var inHandId = weapons.InHand?.Weapon.WeaponId ?? -1;
            foreach (var carried in weapons.Carried)
            {
                // A carried weapon matches only if something is in hand, since -1 stands for no
                // weapon in hand.
                if (carried.Weapon.WeaponId == inHandId) current = _wheelChoices.Count;
                _wheelChoices.Add(carried.Weapon.WeaponId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        return (_wheelChoices, current);
    }

    /// <summary>Queue a wheel choice; the next tick feeds it in as a weapon selection.</summary>
    public void ChooseFromWheel(string choice)
    {
        // Ignored without a weapon set or when the text does not parse. A parsed id below zero
        // queues nothing, because TickFrame only feeds in values of zero or more.
        if (_weapons is not null && int.TryParse(choice, System.Globalization.CultureInfo.InvariantCulture, out var id)) _wheelChoice = id;
    }

    /// <summary>
    /// Holds the same array object as the shot resolver, so a change to its elements through either
    /// name shows in both.
    /// </summary>
    public static readonly float[] KnifeFanRadians = PlayerShotResolver.KnifeFanRadians;
}
