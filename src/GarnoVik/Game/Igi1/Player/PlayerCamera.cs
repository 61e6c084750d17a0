using System;
using System.Collections.Generic;
using GarnoVik.Audio.Igi1;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Animation;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Config;
using GarnoVik.Game.Igi1.Weapons;
using GarnoVik.Game.Igi1.World;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.Weapons.Ballistics;
using GarnoVik.Game.World;
using GarnoVik.Input;
namespace GarnoVik.Game.Igi1.Player;

/// <summary>The human player as seen through their own eyes: a body moving through the liveliest terrain mesh, a first-person camera, and the viewmodel arm rendered over the scene.
/// <para>The body is the IGI 1 <c>BBPlayer</c> physics model — a first-order integrator whose forward speed is <c>170 u</c> per 20 ms tick walking and <c>430 u</c> running, applied <i>unscaled by the frame time</i>. So a metre is <c>4096 u</c>, the formula the binary's own strings give its metre constant, and a 60 fps screen is three physics ticks per frame; an arithmetic-progression check in the binary (<c>8/12/16 u</c> for <c>Tw = 20/30/40 ms</c>) pins the integrator as per-tick, not per-second. Gravity bites per tick like the rest: <c>g/8</c>, the step the binary's freefall works out to.</para>
/// <para>Jump is <c>sub_6CE9B0</c> — <c>Vz += 4.25 u/tick</c> when grounded and jump isn't held (edge-triggered, not hold-to-sustain). Crouch halves the capsule (<c>100 u</c> tall walking, <c>50 u</c> crouched), halves walking speed, and raises the feet a uniform <c>50 u</c> (<c>-=450</c> then <c>+=400</c> <c>add_random</c>) to hold the bounding-bottom against the ground through <c>sub_6CE530</c>; crouch caps at <c>24 u</c> under a ceiling before refusing. The capsule keeps its <b>radius</b> when crouched (the other half of the <c>50 u</c> difference between the 210X and 210B bounding boxes is vertical). The walk-off-an-edge ramp in <c>sub_6CE530</c> isn't implemented — it needs the per-room geometry the binary reads off the scene.</para></summary>
public sealed class PlayerCamera : IHostedPlayer, IPlayerInteractionHost, IWeaponWheelPlayer
{
    /// <summary>
    /// Per-tick deltas applied without scaling by frame time. At the 20 ms tick the summary gives,
    /// walking is 170 × 50 = 8500 u/s, about 2.08 m/s at 4096 u/m, and running is 430 × 50 = 21500
    /// u/s, about 5.25 m/s. A higher tick rate makes the body faster, not smoother.
    /// </summary>
    public const float WalkDeltaPerTick = 170f;
    public const float RunDeltaPerTick = 430f;

    /// <summary>Game units per metre. A fixed constant of the IGI scene format, not a renderer choice: the binary's scene loader writes <c>16*1024 / 4.0f</c> into the map at <c>0x99FAD1</c> (the <c>4.0f</c> is the literal . In the .data segment) — 4096 units per four world metres, so a unit is a quarter-centimetre and the whole per-tick speed/gravity/jump scale above is this constant.</summary>
    public const double UnitsPerMetre = 16384.0 / 4.0;

    /// <summary>
    /// Expressed in game units. 1.2288e6 / 4096 puts the aim-convergence reach at 300 m.
    /// </summary>
    public const double AimConvergenceReachInUnits = 1.2288e+06;
    /// <summary>
    /// 8192 / 4096 gives the knife a 2 m reach.
    /// </summary>
    public const double KnifeReachInUnits = 8192d;

    /// <summary>
    /// The one body instance is handed to every helper built in the constructor, so they all read
    /// and write the same physics state. Replacing it would leave those helpers on the old one.
    /// </summary>
    private readonly PlayerBody _body = new();
    private readonly PlayerFirstPersonView _firstPerson;
    private readonly PlayerPickups _pickups;
    private readonly PlayerShotResolver _shots;
    private readonly PlayerInteractionDriver _interaction;
    private readonly PlayerLadderController _ladder;
    private readonly PlayerFootsteps _footsteps;
    private readonly PlayerWallBlockLog _wallBlocks;
    private readonly PlayerInputState _input = new();
    private readonly PlayerWeaponActions _weaponActions;
    private readonly PlayerLocomotion _locomotion;
    /// <summary>
    /// One random stream is shared by the shot resolver, the interaction driver, the weapon
    /// actions, the carried weapons and the per-tick view kicks. Each consumer gets whatever value
    /// comes next in the stream, so reordering calls in Tick or TickMapComputer changes what every
    /// later consumer draws.
    /// </summary>
    private readonly IgiRandom _random = new(1);
    private readonly PlayerOptics _optics = new();
    private ObjectCollisionIndex? _walls;
    private PlayerWeapons? _weapons;
    private WeaponType? _drawnWeapon;
    private WorldInteractionRegistry? _interactions;
    private bool _mapComputerOpen;

    /// <summary>The player's ballistic game statistics. Persists for the whole run.</summary>
    public ShotTally Shots { get; } = new();

    /// <summary>The first-person view changed in a way the rendered rig must reload.</summary>
    public bool PoseChanged { get; private set; } = true;
    /// <summary>
    /// This list is reused and cleared by every WheelChoices call. The list a caller got back is
    /// overwritten by the next call, so callers must copy it if they keep it.
    /// </summary>
    private readonly List<string> _wheelChoices = new();
    public WeaponWheel Wheel { get; } = new();

    /// <summary>Whole-run diagnostics for blocked player movement steps. Disabled by default and enabled by
    /// constrained movement traces. Retail physics has no analogous log.</summary>
    public PlayerCamera(IGarnoVikLogger? logger = null)
    {
        // A null logger becomes the no-op logger, so the wall-block log never has to null-check
        // its sink.
        var wallLogger = logger ?? NullLogger.Instance;
        // The helpers are built only after `_body` exists, and several take the same `_random` and
        // `_input`. `_interaction` also needs `_shots`, so `_shots` has to be constructed first.
        _wallBlocks = new PlayerWallBlockLog(wallLogger, _body);
        _firstPerson = new PlayerFirstPersonView(_body);
        _pickups = new PlayerPickups(_body);
        _shots = new PlayerShotResolver(_body, _random);
        // Passing `this` before the constructor finishes is only sound while the driver does not
        // call back into the host during its own construction. `_weapons` is still null at this
        // point.
        _interaction = new PlayerInteractionDriver(this, _body, _input, _random, _shots);
        _ladder = new PlayerLadderController(_body);
        _footsteps = new PlayerFootsteps(_body);
        _weaponActions = new PlayerWeaponActions(_random);
        _locomotion = new PlayerLocomotion(_body);
    }

    internal bool WallBlockDiagnosticsEnabled => _wallBlocks.IsEnabled;

    /// <summary>The body: physics state, the movement tunables, the view rotation, and the intra-tick render pair.</summary>
    public PlayerBody Body => _body;

    /// <summary>Adopts this level's character record for locomotion. A record without retail positions keeps
    /// release-only behavior that says which physical contacts it checked.</summary>
    public void UseHealth(HumanHealth health) => _body.UseHealth(health);
    public HumanView? View => _firstPerson.Rig;
    public PlayerWeapons? Weapons => _weapons;
    public IReadOnlyList<GunImpact> Impacts => _shots.Impacts;
    public Func<bool>? CanJump { get; set; }
    public BulletMarks Marks => _shots.Marks;

    /// <summary>Bullets in flight — turned off (<see cref="RealisticBallistics"/>) leaves <see cref="BallisticSimulation.Bullets"/> empty and the fire instant, as before.</summary>
    public BallisticSimulation Ballistics => _shots.Ballistics;
    public bool IsSniperScoped => _optics.IsSniperScoped;

    /// <summary>Hold is command state owned by the optics sequence; open/close and zoom step edges are command facts.</summary>
    public bool IsBinocularsOpen => _optics.Binoculars.IsOpen;
    public bool BinocularsOpenedThisTick => _optics.Binoculars.OpenedThisTick;
    public bool BinocularsClosedThisTick => _optics.Binoculars.ClosedThisTick;
    public bool BinocularZoomSteppingThisTick => _optics.Binoculars.ZoomSteppingThisTick;

    /// <summary>Continues the retail close descent from the presentation value Release left behind.</summary>
    public float BinocularZoomInFraction(float currentTanX) => _optics.Binoculars.ZoomInFraction(currentTanX);

    /// <summary>Closes both optical presentations when a level begins or an operation abandons its old contract.</summary>
    public void ResetOptics()
    {
        // Optics close first, then the view's zoom returns to normal, so no scope or binocular
        // zoom survives into the next level or operation.
        _optics.Reset();
        _firstPerson.ResetZoom();
    }
    public GrenadeSimulation Grenades => _shots.Grenades;
    public MissileSimulation Missiles => _shots.Missiles;
    public M203Simulation M203 => _shots.M203;

    /// <summary>The world the grenade throw is tested against. <c>null</c> for a tabletop/test world — the grenade then has no wall to stop at, which is what every unit test of a throw. <i>Not</i> a blast test, no Particle launcher — relies on.</summary>
    public WorldRayCast? GrenadeWalls
    {
        get => _shots.GrenadeWalls;
        set => _shots.GrenadeWalls = value;
    }

    /// <summary>The projectile-trace world. <c>null</c> before any level is loaded — a tabletop test.</summary>
    public WorldTraceCast? GrenadeTrace
    {
        get => _shots.GrenadeTrace;
        set => _shots.GrenadeTrace = value;
    }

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

    /// <summary>The loaded level's terrain, as the line traces the fire weapons test a ray against see it — a bullet, the M203/HE/heat round, the Ultra's burst, the Vulcan's per-bullet ray, the Light Machine Gun's shot 2..4. <c>null</c> with no level loaded, where a bullet flew into the terrain instead of stopping on it. Terrain occlusion is the retail ray shot (<c>levelmgr@CastRay</c>), and it is tested <em>first</em>, the way the binary gets its first solid (<c>sub_45ABB0</c>) — unlike bullets, whose sphere contact the retail object-trace classifier tests first.</summary>
    public WorldTraceCast? TerrainTrace
    {
        get => _shots.TerrainTrace;
        set
        {
            _shots.TerrainTrace = value;
            // The body's terrain walls are derived from the same trace with the bullet-fallback
            // mask. Setting the trace to null also clears the body's walls, so the two never point
            // at different levels.
            _body.TerrainWalls = value is null
                ? null
                : WorldTrace.AsRayCast(value, WorldTraceMask.BulletFallback);
        }
    }

    /// <summary>The enemies a fired bullet can hit (<c>Ai.HumanShot</c>) — set by the level set up when nobody is assigned its settings , the enemy still standing behind a dead one is struck through it (<c>botai@80a680</c>).</summary>
    public HumanShot? Humans
    {
        get => _shots.Humans;
        set => _shots.Humans = value;
    }

    /// <summary>The nearer-human ray the binary gets its solids from — <see cref="Humans"/> without the damage an enemy takes, so one bullet is one shot's worth whoever stands between it and the target. <c>null</c> outside a level .</summary>
    public HumanRayCast? HumanProbes
    {
        get => _shots.HumanProbes;
        set => _shots.HumanProbes = value;
    }

    /// <summary>The humans a throw's path is swept against by their bound box (<c>aiplayer@AABBoxIntersect</c>) — a grenade is one ball and a rocket is one box, the grenade stops at whoever stands across it , never bullets, because a rocket flies the bullet path .</summary>
    public HumanProximityCast? HumanProximityTargets
    {
        get => _shots.HumanProximityTargets;
        set => _shots.HumanProximityTargets = value;
    }

    /// <summary>Where a completed ground impact of each round lands — see the property's own contract. <c>null</c> with no scene; Grenade HE damage reaches AI through the released engine's <c>aiperception</c>/<c>aihuman</c> noise rings; explosive throwables do not write a grenade asset <c>GotShot</c> response.</summary>
    public Action<Vector3d>? GroundImpact
    {
        get => _shots.GroundImpact;
        set => _shots.GroundImpact = value;
    }
    public Action<AiEvent>? AiNoise { get; set; }

    /// <summary>How many bodies were struck this session — a shooting benchmark scores this against the rounds it fired.</summary>
    public int HumanHits => _shots.HumanHits;

    /// <summary>The body part that stopped the last human round, with the count of each (<see cref="HumanZoneOf"/>, <see cref="HumanZone.None"/> before any hit). Tags the damage reaches — the body part a surface hit or a stabbed knife did not, a collider sphere's freedom.</summary>
    public int LastHumanZone => _shots.LastHumanZone;

    /// <summary>Sets the level's surface companion once, making both contact readers use the same classifier.</summary>
    public void UseMaterials(GameMaterialRegistry materials)
    {
        // Both footsteps and shots get the same registry, so a surface classifies the same way for
        // a footfall and for an impact.
        ArgumentNullException.ThrowIfNull(materials);
        _shots.Materials = materials;
        _footsteps.Materials = materials;
    }

    /// <summary>The footfall material window on terrain contact. A level assigns the selected 4R grid triangle
    /// companion through the same renderer/hierarchy window the visible mesh uses. 4C's 4A control cell is not
    /// this 4R-only window; <c>null</c> falls back to the global map's default.</summary>
    public int? TerrainGameMaterialIndex
    {
        get => _footsteps.TerrainGameMaterialIndex;
        set => _footsteps.TerrainGameMaterialIndex = value;
    }

    /// <summary>What the body plus the held weapon's recoil point at. <see cref="HeldGun.Tick"/> kicks the recoil up one step of <c>0.0043629354</c> radian on the shot and settles it back at <c>0.021816divction183</c> step, so the viewmodel climbs with each round and drifts down between them.</summary>
    public float AimPitch => _body.Pitch + (_weapons?.RecoilPitch ?? 0f);

    /// <summary>Whether the weapon fired this tick — drives the gunshot <c>Sound</c> emitter.</summary>
    public bool FiredThisTick => MountedStationaryGun?.FiredThisTick ?? _weapons?.FiredThisTick ?? false;
    /// <summary>
    /// Reports a launch whenever the weapons hold any M203 shots this tick, not only on a trigger
    /// edge.
    /// </summary>
    public bool M203LaunchedThisTick => _weapons is not null && _weapons.M203Shots.Count > 0;

    /// <summary>Whether the three-second throw charge is still held , run as the <c>player</c> entity's <c>WChrg</c> <c>Sound</c> component.</summary>
    public bool IsChargingThrow => _weapons?.IsChargingThrow ?? false;

    /// <summary>How many rounds have left the gun — keys the muzzle flash so one pull of the trigger lights once however long the frame takes.</summary>
    public int ShotSequence => _weapons?.ShotSequence ?? 0;

    /// <summary>The weapon in the player's hands: the mounted gun's while on one, otherwise the carried weapon in hand; <c>null</c> for none.</summary>
    public WeaponType? HeldWeaponType =>
        _interaction.MountedGun?.Weapon ??
        (_weapons?.InHand is { } held ? held.Weapon : null);

    /// <summary>The native stationary weapon retail <c>playerai@HandleUse</c> froze the player on. <c>null</c>
    /// while walking, holding a carried weapon, or using a point without a paired fixed-gun record.</summary>
    public AiStationaryGun? MountedStationaryGun => _interaction.MountedStationaryGun;
    public bool IsMountedStationaryGun => MountedStationaryGun is not null;
    /// <summary>
    /// Compares by reference, not by value, so a different WeaponType instance for the same weapon
    /// still counts as a change. Two nulls count as no change.
    /// </summary>
    public bool WeaponChanged => !ReferenceEquals(_drawnWeapon, HeldWeaponType);
    /// <summary>
    /// Records the current weapon so WeaponChanged is false until the held weapon changes again.
    /// </summary>
    public void AcknowledgeWeaponChange() => _drawnWeapon = HeldWeaponType;
    public void UseWeaponCycle(IReadOnlyList<int> weaponCycle)
    {
        ArgumentNullException.ThrowIfNull(weaponCycle);
        // Builds a fresh weapons set and discards the previous one, including everything carried
        // and any cheat state. Tick reapplies the current cheats on its next run.
        _weapons = new PlayerWeapons(weaponCycle, _random);
    }

    /// <summary>Applies the retail player cheat frames to reusable player services.</summary>
    public void ApplyCheats(PlayerCheatOptions cheats)
    {
        _body.ApplyCheats(cheats);
        // With no weapon cycle yet, only the body takes the cheats. Tick and TickMapComputer call
        // this every tick from the current options, so the weapons catch up then.
        _weapons?.ApplyCheats(cheats);
    }

    /// <summary>Takes the whole first-person rig for one level — the player's own animation library, and the drawn
    /// <em>and</em> aimed pose it evaluates (<see cref="HumanView.Pose"/> / <see cref="GarnoVik.Formats.Animation.PlayerRig.ApplyAiming"/> — the three keys the former own human a gun).</summary>
    public void UseViewRig(BoneAnimationSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        // Optics and input are reset before the new rig is taken, so no zoom or held key from the
        // previous level reaches the new rig. SyncView runs last so the new rig starts on the
        // current aim.
        ResetOptics();
        _input.Reset();
        _firstPerson.UseRig(set);
        PoseChanged = true;
        SyncView();
    }

    /// <summary>Hands a weapon and one ammo top-up to a carried slot. The retail scene spawns a given weapon with
    /// this ammo top-up for each map spawn point, the 2xScope class its own full supply.
    /// The gun and ammo records still come from the loaded level's own data.</summary>
    public bool Carry(WeaponType weapon, AmmoType? ammo = null) => PlayerArsenal.Carry(_weapons, weapon, ammo);

    /// <summary>Puts every known weapon in the player's pockets at a carry-out's final saved round counts .</summary>
    public int EnsureAllWeapons(IReadOnlyList<WeaponType> roster, AmmoTypeRegistry ammunition) => PlayerArsenal.EnsureAllWeapons(_weapons, roster, ammunition);

    /// <summary>Holstering to reload, reloading, shooting the last round out of the chamber, opening a throwable's pin — the weapon actions the world level plays on the player's rig .</summary>
    public bool PlayWeaponAction(WeaponType weapon, WeaponAction action, int fireVariant = 0)
    {
        // The weapon a captured raw retail rig failed to decode has no animation; the whole fleet — the
        // renamed pack and the unrenamed one both — answers.
        if(!_weaponActions.Play(_firstPerson.Rig, weapon, action, fireVariant)) return false;
        PoseChanged = true;
        return true;
    }

    /// <summary>Where the in-hand weapon hangs off the right hand for this level's rig, with magazine and window
    /// attachment bones retained separately, or nothing if no weapon is in hand / the rig has no right wrist.</summary>
    public BoneAttachment? HeldWeapon => _firstPerson.HeldWeapon;
    public BoneAttachment? HeldWeaponSecondary => _firstPerson.HeldWeaponSecondary;
    public BoneAttachment? HeldWeaponTertiary => _firstPerson.HeldWeaponTertiary;

    /// <summary>Marks the pose reloaded — what the world level does once it has uploaded it and bound the weapon models.</summary>
    public void AcknowledgePose() => PoseChanged = false;

    /// <summary>Mirrors the intra-frame body state into the rig and the camera: yaw/crouch on the cross section, pitch plus recoil on the spine, with the suit's own clamps. The clamps bind recoil too: aim and flinch share one ceiling so pointing can never exempt itself from the minimum .</summary>
    private void SyncView() => _firstPerson.Sync(AimPitch, _weapons);

    public bool IsCapturingMouse => _firstPerson.IsCapturingMouse;

    /// <summary>The user's mouse settings. The host computes the sensitivity gain (<c>CalculateMouseSpeed</c>) and
    /// applies <see cref="MouseLookSettings.InvertMouseY"/> as a sign on the vertical deltas
    /// (<c>MngInput.c@MouseVertLook</c>).</summary>
    public MouseLookSettings LookSettings
    {
        get => _firstPerson.LookSettings;
        set => _firstPerson.LookSettings = value;
    }
    /// <summary>Configured input bindings for actions such as checkpoint save/load.</summary>
    public PlayerProfile? InputProfile { get; set; }
    public bool IsActionDown(InputState input, PlayerAction action) => PlayerProfileInputBindings.IsDown(InputProfile, input, PlayerInputBindings.ConfigName(action));
    public bool WasActionPressed(InputState input, PlayerAction action) => PlayerProfileInputBindings.WasPressed(InputProfile, input, PlayerInputBindings.ConfigName(action));

    /// <summary>Whether the body is standing at its mission map computer . <c>player.bbo</c> is one animation, and the computer stands the same flag its walk and weapon states stand on.</summary>
    public bool IsMapComputerOpen => _mapComputerOpen;

    /// <summary>Opens (or closes) the map computer — what the game loop stands for using the <c>ai_comp</c> object (<c>animation_action.bbo</c>'s <c>BBC_COMP</c> arm). Walking is barred while it is on, the map computer's own listing keeps the keyboard after an action, and it puts the person's rig on the winning state's task.</summary>
    public void SetMapComputerOpen(bool open)
    {
        // Repeating the same state returns early, so the animator is not re-entered and the
        // holster is not replayed.
        if(_mapComputerOpen == open) return;
        // Only opening resets optics. Closing leaves them as they are.
        if(open) ResetOptics();
        _mapComputerOpen = open;
        _weapons?.SetMapComputerOpen(open);
        // `player.bbo` is one animation: the computer BBC_COMP takes the walk flag (empty_body's
        // ComputerWalkAnimation, 45) the way every armed action outranks the walk states. Standing is
        // walk aa, which shares the walk flag.
        _locomotion.Animator?.Enter(open ? 45 : 0);
        // The holster with it — the binary's closing frames (retail `player.bbo` animation 46,
        // `BB_Holster.bbl`) run when the computer closes too, not only when the body walks.
        if(open && _weapons?.InHand is { } held)
            PlayWeaponAction(held.Weapon, WeaponAction.Holster);
        // Marked changed on both open and close, because the animator state changed either way.
        PoseChanged = true;
    }

    /// <summary>A freshly loaded level's first camera comes up without carrying yesterday's turn — what a level handover does with its rig
    /// (<see cref="HumanView"/>'s own frame stamps, so a render frame drawn before the next <see cref="HumanView.Animate"/> reads this
    /// frame's pose).</summary>
    public void HoldStill() => _firstPerson.HoldStill();

    /// <summary>Lifts any movement hold a driven viewpoint left on this camera , so the game keeps the view the rig drew for it instead of yanking it back onto the body's yaw.</summary>
    public void ReleaseLook() => _firstPerson.ReleaseLook();

    /// <summary>The eye: the scene's eye (body origin + <c>Constants.eye</c>) without the terrain's travel Y, the full pitch-then-yaw rotation <c>player.dll@ChangeOrientation</c> applies (a fixed level-mount gun swivels by yaw alone), and the viewmodel recoil shove <c>player.dll@AddCameraShove</c> adds as a world-space <c>velocity·factor</c> — actual displacement rather than the displacement <em>rate</em> of a ground-distorting earthquake. The crouch offset is already in the body Y.</summary>
    public Camera3D Camera => _firstPerson.Camera(AimPitch, MountedStationaryGun);
    public HumanLandingViewKick LandingKick => _firstPerson.LandingKick;
    public HumanViewShake ViewShake => _firstPerson.ViewShake;

    public void InstallViewShake(float positionUnits, float angleRadians, int ticks) => _firstPerson.InstallViewShake(positionUnits, angleRadians, ticks);
    public void InstallLandingViewKick(float amplitudeUnits) => _firstPerson.InstallLandingViewKick(amplitudeUnits);

    /// <summary>The feet position in metres. Computed directly from the <c>4096 u/m</c> scale, <em>not</em> through <c>WorldScene.FromIgiUnits</c> — the two constants are the same today, but that method is the map-to-terrain mapping (it undoes the map's yaw) and has no business on a body that walks the scene itself.</summary>
    public Vector3d Position => WorldScene.ToMetres(_body.Position);

    /// <summary>The feet position in game units — the scale <see cref="PlayerFootsteps"/> tests footsteps against.</summary>
    public Vector3d PositionUnits => _body.Position;

    /// <summary>The eye in game units — the walk-cycle ratio <see cref="PlayerFootsteps.TakeFootstep"/> counts footsteps on.</summary>
    public Vector3d EyeUnits => _body.Eye;

    /// <summary>Body yaw in degrees.</summary>
    public float Yaw => _body.Yaw;
    public float Pitch => _body.Pitch;
    public bool IsGrounded => _body.IsGrounded;

    /// <summary>The footfall the player's own walk cycle passed this frame, or <c>null</c> while no foot crossed the ground plane, there is no locomotion animation, or nothing hears it. Reads the locomotion engine; trigger level sound also tests the same cadence. See <see cref="PlayerFootsteps"/>.</summary>
    public Footstep? TakeFootstep() => _footsteps.TakeFootstep(_locomotion.Animator);

    /// <summary>The landing footfall the body's own vertical integrator produced this tick — fall below <see cref="PlayerFootsteps.LandingImpactSpeed"/> adds nothing (the hook-derived threshold), below <see cref="PlayerFootsteps.TjustStepSpeed"/> is a soft step, more is a hard land; a crash regardless of speed. Retail's player has no per-land scope of its own (<see cref="PlayerFootsteps"/>).</summary>
    public (string Cue, Vector3d AtFeetUnits)? TakeLandingSound() => _footsteps.TakeLandingSound();

    public bool IsCrouched => _body.IsCrouched;

    /// <summary>What the human body's own <c>sub_6CE530</c> solver did with its non-terrain wall candidates this tick.
    /// Bit 0 is the player's in-body probe, bit 1 a face whose decoded normal dot product was nonnegative, and
    /// bit 2 the short axis-swept segment from the settled feet to the remaining desired step.</summary>
    public bool TouchedWall => _body.TouchedWall;

    /// <summary>Drops the body onto the terrain at its current footprint — the ground clamp, with no movement. What entering a level does, so the first frame draws a player standing on the ground instead of falling into it.</summary>
    public bool Place(IGroundHeightField terrain, Vector3d at, float yaw)
    {
        // The interpolation pair is dropped before the teleport, so the next rendered frame does
        // not blend from the old position to the new one.
        _firstPerson.Pair.HasPair = false;
        // View kicks are cleared with the pair, so a shake or landing kick does not carry over a
        // placement.
        _firstPerson.ResetKicks();
        return PlayerPlacement.Place(_body, terrain, at, yaw);
    }

    /// <summary>The body's movement envelopes — metres for humans, <c>1 u</c> per tick for aircraft, water and vehicle controllers .</summary>
    public void UseAnimations(BoneAnimationSet set) => _locomotion.Use(set);

    /// <summary>Where this level hangs <c>objdemolitioncharge</c>'s dynamic trace — the scene's single AttachPoint
    /// object whose 210B animation (<c>BB_Cantilever210B</c>) is the charge box . The world level validated
    /// the object (resolved model, clip, culler radius) and samples the probe at the rig's own <c>BL_Rect</c>
    /// pose (<see cref="CantileverProbeSampler"/>); <c>null</c> with no such object in the map.</summary>
    public WorldRayCast? MarkProbe => _shots.MarkProbe;

    /// <summary>The level's object colliders, plus the subset the player's horizontal move projection tests . <see cref="MarkProbe"/> is also taken off this index: the throw charge-box trace was shaped by the same walls.</summary>
    public void UseWalls(ObjectCollisionIndex walls)
    {
        ArgumentNullException.ThrowIfNull(walls);
        _walls = walls;
        _shots.Walls = walls;
        _footsteps.Walls = walls;
        // The body gets only the player-caster view of the index. Shots and footsteps get the full
        // index.
        _body.Walls = walls.PlayerCaster();
        // Bullet marks resolve poses through the same index, so marks on moving objects follow
        // them.
        Marks.Poses = new PlacementPose(walls.TryGetPose);
    }

    /// <summary>Applies a level's movement envelopes. Missing rows are already resolved to the executable defaults, and
    /// the parameters are immutable; values never cross levels through setup-order mutation.</summary>
    public void UseParameters(HumanPlayerParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        _body.Parameters = parameters;
    }

    /// <summary>One of <see cref="LocomotionState"/>'s values — <see cref="LocomotionState.Idle"/> with no level's locomotion animator wired. Jump is <em>not</em> a pose here: level <c>player.bbo</c> runs its own ~1.42 s jump clip across the flight, and the retail engine predicts the <em>touchdown instead</em> . The animator only cross-fades back to walk <em>ahead</em> of it, into the land blend .</summary>
    public int LocomotionState => _locomotion.State;

    /// <summary>The level animation the locomotion engine says should be playing, or <c>-1</c> with no animator — <see cref="LocomotionAnimator.Animation"/> . The world level reads it off its own <c>player.bbo</c> index (<see cref="HumanView.PlayLocomotionAnimation"/>); indexes a level's locomotion animation pack directly.</summary>
    public int LocomotionAnimation => _locomotion.Animation;

    /// <summary>Whether <see cref="LocomotionAnimation"/> is a walk-cycle clip on the retail gp_walk cycle .</summary>
    public bool LocomotionAnimationLoops => _locomotion.AnimationLoops;

    /// <summary>Levels <c>player</c>'s ladder objects are scanned from (the caller owns them, as for <see cref="UseWalls"/>); see <see cref="UseLadders"/>.</summary>
    public void UseLadders(IReadOnlyList<LadderPlacement> ladders)
    {
        ArgumentNullException.ThrowIfNull(ladders);
        _ladder.Use(ladders);
    }

    /// <summary>The level's text-trigger interactions, which the human body touches as it walks the scene .</summary>
    public void UseInteractions(WorldInteractionRegistry interactions)
    {
        ArgumentNullException.ThrowIfNull(interactions);
        _interactions = interactions;
    }

    /// <summary>What a level dropped on the floor — the WP_GenericObject pickups and the AttachPoint weapons . The walk-over uses are tested as the body moves (<see cref="Collect"/>); the E-key uses by <see cref="PlayerInteractionDriver"/>.</summary>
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

    /// <summary>Fires when a walk-over gun pickup is carried off the floor , so a pickup the player already carries a round for — nothing to do, and nothing taken — stays claimable .</summary>
    public event Action<GunPickup>? GunPickedUp
    {
        add => _pickups.GunPickedUp += value;
        remove => _pickups.GunPickedUp -= value;
    }

    /// <summary>Fires when a walk-over generic pickup is collected into the body record.</summary>
    public event Action<GenericPickup>? GenericPickedUp
    {
        add => _pickups.GenericPickedUp += value;
        remove => _pickups.GenericPickedUp -= value;
    }
    public event Action<int>? TaskActivated;

    /// <summary>Fires when an interaction leaves a stationary gun without its weapon — the host charges the gun .</summary>
    public event Action<AiStationaryGun>? UnarmedStationaryGun;
    public event Action<WorldInteraction>? ElectrifiedFenceTouched;

    /// <summary>True when a non-ladder interaction (terminal/briefcase/stationary gun/charge/crate) owns the body this
    /// tick . <c>false</c> the moment the activation point leaves it — the world level must not stand
    /// the retail walk flag on top of the interaction clip.</summary>
    public bool IsInWorldInteraction => _interaction.Active is not null;

    /// <summary>The level player's own animation index while an interaction owns the rig (0
    /// per-interaction clips); <c>0</c> while walking.</summary>
    public int InteractionLocomotionState => _interaction.LocomotionState;

    /// <summary>The feet position while an interaction engine owns the rig: the root motion moves it per
    /// (see <see cref="ApplyInteractionRootMotion"/>), so the camera and the avatar follow
    /// the animation instead of the body's own plant). Redundant with <see cref="Position"/>
    /// but named so the world level reads "interaction owns the feet" at one site.</summary>
    public Vector3d InteractionFeet => _body.Position;

    /// <summary>The body yaw in its own <c>player.bbo</c> yaw-degree orientation while an
    /// interaction owns the body — a sitting body keeps its pre-interaction yaw . The world
    /// level stands the per-interaction clips on this orientation, not a corrected yaw.</summary>
    public float InteractionFacing => _interaction.Facing;

    /// <summary>Applies one clip tick's root motion to the interaction's own space — every activation
    /// point's AnimationRootYaw bound <c>playerai@HandleRoot</c> to the body .
    /// <paramref name="clipEnded"/> marks the clip's last tick, where the binary's next <c>HandleRoot</c> runs
    /// with nothing to play : its WP_Crate openings run the remaining axis terms against
    /// the zeroed tracks — the lid slides out and settles 20 retail units (the person frame's
    /// Y) above the crate base on that one frame, the release pinned in the Crate Box level
    /// recording (<c>igi1-phase1c-crate-anim-root.md</c>), then the hold ends.
    /// <paramref name="stepEventTime"/> is the source time of the retail <c>&lt;put stuff on&gt;</c> that the clip's
    /// own timing track crossed this span — on the WP_AttachPoint weapon racks (Assault Course
    /// step 53) it fires the weapon's mesh swap (<c>playerai@80ac60</c>), the picked-up gun off
    /// the rack, one tick after the floor pickup and while the put-away clip is still playing.</summary>
    public void ApplyInteractionRootMotion(Vector3d rootDelta, bool clipEnded = false, float? stepEventTime = null) =>
        _interaction.ApplyRootMotion(rootDelta, clipEnded, stepEventTime);

    public bool IsOnLevelWire => _interaction.IsOnLevelWire;
    public int WireDragDirection => _interaction.WireDragDirection;
    public string? TakeWireDragSound() => _interaction.TakeWireDragSound();

    /// <summary>Whether the interaction's played animation is a gp_walk cycle — the Pickup crouched walk pair loops
    /// retail <c>gp_walk.bbl</c>; every other interaction clip and the jump family play once <c>false</c>.</summary>
    public bool InteractionAnimationLoops => _interaction.AnimationLoops;

    /// <summary>Normalised 0..1 progress of the interaction clip, computed against the retail clip
    /// duration (<c>action_manager_m_bool_animation_end</c> fires on the anim-end). While
    /// the very first clip tick plays (before the first <see cref="ApplyInteractionRootMotion"/>) this
    /// reports 0 so the action manager's one-frame skip matches.</summary>
    public float? InteractionProgress => _interaction.Progress;

    /// <summary>The level <c>player.bbo</c> clip index to stand this frame — the interaction's
    /// per-interaction animation while one runs, <see cref="LocomotionAnimation"/> otherwise.</summary>
    public int InteractionAnimation => _interaction.Animation;

    /// <summary>The action-button sprite the engine would draw right now: the open-ladder prompt while climbing and
    /// at both of a ladder's terminal handles (the climb/climbdown marching frames the rung), otherwise the nearest
    /// interaction's prompt , <c>null</c> for none. <c>WIDGET_ACTION_BUTTON</c> on <c>CTX_ONFOOT</c> only .</summary>
    public string? ActionSprite => _interaction.ActionSprite(_ladder);

    /// <summary>The nearest interaction whose prompt must react now , name + world position for the action-button key. <c>null</c> when none: a gun pickup sits in its own list and raises no prompt through this slot (<see cref="InteractionTypes.GunPickup"/>), exactly as in retail .</summary>
    public InteractionPromptTarget? InteractionPrompt(float tickBlend) =>
        _interaction.Prompt(_body.Eye, tickBlend, _ladder);

    /// <summary>Whether the body is climbing a ladder — the climb states replace the walk-cycle locomotion on the level's rig (<see cref="LocomotionState"/>, <c>playerai.dll@sub_69F5C0</c>).</summary>
    public bool IsOnLadder => _ladder.IsOnLadder;

    /// <summary>The feet position while climbing — the rung moves this every tick (<c>sub_69FB10</c> sets the clip root track), so the viewmodel follows the ladder instead of standing on the terrain. Redundant with <see cref="Position"/> but named so the world level keys off "the body is climbing" in one place.</summary>
    public Vector3d LadderFeet => _body.Position;

    /// <summary>The body yaw to stand the level <c>player</c> rig on while climbing — degrees in its own yaw-header orientation (<c>player.dll@@sub_18784320</c> feeds <c>-Yaw</c> into the rig; the world level applies its own −90° header yaw). Redundant with <see cref="Yaw"/> but named so the world level reads "the ladder owns the rig's orientation" at one site.</summary>
    public float LadderFacing => _ladder.Facing;
    public LadderTraversalPhase LadderPhase => _ladder.Phase;
    public int LadderDirection => _ladder.Direction;
    public static int LadderClimbAnimation => PlayerLadderController.ClimbAnimation;
    public static int LadderSlideAnimation => PlayerLadderController.SlideAnimation;
    public static int LadderTopAnimation => PlayerLadderController.TopAnimation;
    public bool ShowLadderAction => _ladder.ShowAction;

    /// <summary>Repositions the body at the level's object-03 player spawn.</summary>
    public bool PlaceAt(
        IGroundHeightField terrain,
        PlayerSpawnPoint spawn,
        WorldRayCast? registrationGround = null)
    {
        _firstPerson.Pair.HasPair = false;
        _firstPerson.ResetKicks();
        // Same reset as Place: drop the interpolation pair and the kicks before moving the body.
        return PlayerPlacement.PlaceAt(_body, terrain, spawn, registrationGround);
    }

    /// <summary>Turns the body and pitches the eye from <em>relative</em> mouse motion — what the game loop would accumulate from its own mouse reads. The gun moves with the eye (<see cref="SyncView"/>), which is the whole first-person feel.</summary>
    public void Look(InputState input, float seconds)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Retail: a stationary gun has no yaw of its own — Look turns the whole root, body and all
        // , and the gun swivels the instant the body does. The viewmodel their body follows: the
        // weapon slot IS the body (sub_18791AA0's Orientation write), and Look commits both.
        var stationaryGun = _firstPerson.Turn(input.Mouse, MountedStationaryGun);
        if(stationaryGun is not null)
        {
            _interaction.FaceAlongGun(stationaryGun);
            SyncView();
            return;
        }
        // Without a mounted gun, the view syncs to the new yaw and pitch only.
        SyncView();
    }

    /// <summary>Walks the body across the scene and sweeps, pings and fires its weapon.</summary>
    public void Tick(InputState input, IGroundHeightField terrain)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Cheats are reapplied every tick from the current options, so a change takes effect on
        // the next tick without any other call.
        ApplyCheats(PlayerCheatOptions.Current);
        // Input is sampled before anything reads `_input`. The locomotion toggle and every check
        // below see this tick's edges.
        _input.Accept(PlayerInputSampler.SampleFrame(input, InputProfile));
        _locomotion.TakeToggle(_input);
        // World interactions tick before the ladder and interaction early-outs, so triggers keep
        // running while climbing or inside an interaction.
        _interactions?.Tick();

        // A climb is its own motion: the rung drives the body at the ladder runtime's speeds, the terrain clamp and the unarmed-running drop don't, and the gun stays where it was .
        if(_ladder.IsOnLadder) return;

        // An interaction owns the body while its animation is playing : every test is blocked
        // while it runs , and it ends when the engine's activation point says the player left it —
        // the position test, or the engine's own animation-end for terminals .
        if(_interaction.Active is { } active)
        {
            // This is read before the interaction ticks, because that tick may clear Active.
            // Afterwards, the type could no longer be read.
            var engineEnds = active.Type == InteractionTypes.Terminal;
            _interaction.Tick(terrain);
            // The engine's own animation-end ends a terminal interaction while its trigger still
            // reports the player inside — fall through to the walking body once it ends.
            if(_interaction.Active is not null || !engineEnds) return;
        }

        // An activated text trigger raises its action button and a <keycode> command line selects
        // the next task , before the ladder/gun/charge contact
        // tests, and the negented keypress blocks the activation for that tick by itself.
        if(_interaction.OfferAndActivate(_ladder, _interactions, terrain))
            return;

        // One intent for the tick, so sustain and burst pacing evolve once regardless of what
        // happens below.
        // Held crouch keeps running after the 0.4 s window; taps release as many held actions as
        // ended since the previous check.
        var command = PlayerInputSampler.Command(_input, _locomotion.Running, CanJump);

        // Feet are captured before the move so the fence test can sweep from the start to the end
        // of this tick's step.
        var feetBefore = _body.Position;
        // Weapons tick before the body moves. Firing, though, is resolved at the end, from where
        // the body lands.
        TickWeapons();
        _locomotion.Move(command, terrain);

        // A level frame's spiked fence damages on touch — the trigger body overlapping the
        // player's capsule, every tick, not on contact edges (idle-0060).
        _interaction.TouchFences(_interactions, feetBefore);
        // This log uses the same forward and strafe intent the move used. It does nothing while
        // disabled.
        _wallBlocks.LogIfAny(_walls, _interactions, command.Forward, command.Strafe);

        // Walking over what the level dropped takes it : the frame's GIVEWEAP and '!'-action
        // notifications (WP_GenericObject / WP_AttachPoint), before the frame's own animation
        // tick so picking a gun up this frame shows it this frame.
        _pickups.Collect(_weapons);

        // The rig follows the body: the locomotion engine chose this frame's level animation and moves the body (the
        // viewmodel's own sway and drift are the renderer's business).
        _firstPerson.Rig?.Tick();
        SyncView();
        // The pullback traces against both the object walls and the terrain. Either may be null
        // before a level is set.
        _firstPerson.Rig?.TickWallPullback(PlayerWorldTraces.ViewModel(_walls, TerrainTrace));
        _weapons?.Sway.Advance();

        // player.dll's per-tick recoil is not active in the application path (both branches of the
        // <see cref="HumanView.ComputeRecoilRoll"/> are zero — retail roll is ±0.5): the view also
        // carries the suit's residual impulse (velocity divided by its 128-tick retention over 100 ticks,
        // capped at 0.5) plus a jitter drawn uniformly from ±limit every tick, directing the
        // pitch up or down with the horizontal displacement, and the HUD's full-screen shake suppresses it
        // , and both kicks decay separately — as does the cross section's own lean (<see cref="HumanView.ComputeAngles"/>).
        _firstPerson.AdvanceKicks(_random.NextDouble);
        PoseChanged = true;
        // The view syncs again after the kicks so the rig carries this tick's kick.
        SyncView();

        // Fire resolves after movement and view sync, so the shot ray starts from the settled body
        // and pose.
        ResolveFire();
        // Ballistics advance after this tick's fire, so a round fired now takes its first step in
        // the same tick.
        _shots.TickBallistics();
        // The capture comes last, so the interpolation sample includes the move, the kicks and the
        // fire.
        CaptureViewTickState();
    }

    /// <summary>Runs the at-computer loop for this active level-map session.</summary>
    public bool TickMapComputer(InputState? input = null)
    {
        // A closed computer returns false without consuming input or touching the weapons.
        if(!_mapComputerOpen) return false;
        ApplyCheats(PlayerCheatOptions.Current);
        // A null input is still accepted as an empty frame, so held-key state clears and no stale
        // edge survives into the next sample.
        _input.Accept(input is null ? default : PlayerInputSampler.SampleFrame(input, InputProfile));
        // Only the press that starts this frame reports Action as consumed, so a key still held from
        // opening the computer does not close it again.
        var consumedAction = input is not null && _input.IsRisingEdge(PlayerInputSlot.Action);
        // Standing at a computer is the retail BBC_COMP door entry (animation 45, empty_body 0x206DAC0):
        // the same one-shot enter the armed action cycle and the crouch stance use.
        _locomotion.Animator?.Enter(45);
        TickWeapons();
        _firstPerson.Rig?.Tick();
        _weapons?.Sway.Advance();
        _firstPerson.AdvanceKicks(_random.NextDouble);
        PoseChanged = true;
        SyncView();
        CaptureViewTickState();
        // Returns whether Action was pressed this frame. Closing the computer is left to the
        // caller.
        return consumedAction;
    }

    /// <summary>Cancels armed first-person fire state without changing body animation or inventory — retail
    /// <c>player.bbo</c> has no ActionFire death branch, and the player object/model stays visible after HP-zero.</summary>
    public void StopWeaponsForDeath()
    {
        // Starting the weapon-change animation on a user-supply interaction
        // cancels the interaction, before the holster.
        if(_interaction.Active?.Type == InteractionTypes.UserSupply) _interaction.End(false);
        _weapons?.StopForDeath();
    }

    /// <summary>The level's upper-body one-shot for this tick — one of the level's <c>player.bbo</c> indexes — or
    /// <c>-1</c> while none plays. The world level evaluates <see cref="UpperBodySequence"/>'s duplicate clip on
    /// <c>$RArm$</c> over walking or running, or over idle crouching only, and not over jumping, falling, dying,
    /// or climbing, and for a non-empty Walk tag while SPRINT FORWARD is held. Start ownership follows the
    /// target frame's live <see cref="InputPlayerView.IsRangedWeaponDrawn"/> state, not neighboring variable
    /// offsets or a blend-end counter.</summary>
    public int UpperBodyAnimation => _weaponActions.UpperBodyAnimation;

    /// <summary>Whether <see cref="UpperBodyAnimation"/> loops rather than plays once — the Double Bow's working pose holds for the shot.</summary>
    public bool UpperBodyAnimationLoops => _weaponActions.UpperBodyAnimationLoops;

    /// <summary>The upper-body one-shot's crossfade-in window in seconds;
    /// <see cref="_locomotion.Animator.Enter"/>'s retail <c>m_static_fade</c> strictly-greater
    /// comparison . 0 for Walk rows, which snap and play one tick
    /// behind.</summary>
    public float UpperBodyBlendSeconds => _weaponActions.UpperBodyBlendSeconds;

    /// <summary>The upper-body one-shot's sequence number — bumped as the walk-tag window
    /// opens, so a deferred start's still-pressed fire button can be
    /// told from one its key-up already released without an edge latch.</summary>
    public int UpperBodySequence => _weaponActions.UpperBodySequence;

    public bool HasViewTickPair => _firstPerson.Pair.HasPair;

    /// <summary>The level loop calls this after the last fixed physics tick for a rendered frame, including the
    /// first, so interpolation has real tick-start/end samples instead of rendering an identical synthetic pair.</summary>
    private void CaptureViewTickState() => _firstPerson.Capture(_weapons);

    /// <summary>The 60 Hz-style first-person camera for one rendered frame: the same rotation as <see cref="Camera"/>,
    /// with pitch and every first-person kick <is name="viewScale"/> of the latest physics tick. The eye composition
    /// is the scene's (body base + crouch + bob + accumulated earthquake displacement), so stabilized terrain is
    /// applied exactly once, and the bob and quake read the command state <see cref="HumanView.Animate"/> settled
    /// on this frame before the view could stabilize them.</summary>
    public Matrix3f SmoothedLookRotation(float alpha) =>
        _firstPerson.SmoothedLookRotation(AimPitch, alpha);
    public Vector3d SmoothedEyeMetres(float alpha) =>
        _firstPerson.SmoothedEyeMetres(alpha);

    public Camera3D SmoothedCamera(float alpha) =>
        new(SmoothedEyeMetres(alpha), SmoothedLookRotation(alpha));

    /// <summary>Optional target-marker ray for this rendered frame, in game units.</summary>
    public (Vector3d Eye, Vector3f Direction)? AimConvergenceRay
    {
        get => _shots.AimConvergenceRay;
        set => _shots.AimConvergenceRay = value;
    }

    /// <summary>The sniper scope variable frame this rendered frame should draw. The foreground zoom is the source tick
    /// value held through the first half of the physics step; only measured frames before that drawing window, or
    /// missing pairs like direct test moves, take the captured sample.</summary>
    public SightZoomFrame SmoothedSightZoom(float alpha) =>
        _firstPerson.SmoothedSightZoom(alpha);

    /// <summary>The first-person rig settled for the rendered frame: <c>player.bbo</c> frame <c>f20</c>'s full-body
    /// verticals (±50 retail units, <see cref="HumanView.ComputeBodyPitch"/> — the world root, the turned body,
    /// and the per-joint pitch keys with suit scrolling, each standing its retail blend factor "0.699999")
    /// plus the actor's combat-lean rotation (±90 degrees, <see cref="HumanView.ComputeCombatLean"/>, not scaled by the suit),
    /// a frozen yaw held through a
    /// launcher gun's forward-move window, and the mounted gun's <em>pitch alone</em> as its head's local rotation
    /// (<see cref="HumanView.LocalHeadPitchRotation"/>). The body posture shares the paired aim rotation, and a
    /// level set with no matching variables stands the capture tick's pair and this frame's head pitch, which
    /// are identical to the measured frame.</summary>
    public (Vector3d Feet, Matrix3f ModelToWorld, BoneAttachment? Attachment, BoneAttachment? SecondaryAttachment, BoneAttachment? TertiaryAttachment) SmoothedRig(float alpha) =>
        _firstPerson.SmoothedRig(AimPitch, alpha);

    /// <summary>What the body should do with its ladder next — <see cref="LadderPlacement.StepDecision"/>, the contact, the height band and the per-rung confirm . The world level performs the result through <see cref="BeginLadderStep"/>.</summary>
    public LadderStepResult DecideLadderStep(bool up, bool down, bool slide) =>
        _ladder.DecideStep(up, down, slide);

    /// <summary>Moves the body by a rung-animation tick's root-motion delta (m³ → game units) and faces it directly
    /// up or down the ladder (<see cref="LadderPlacement.BodySlotYaw"/>).</summary>
    /// <summary>Applies one rung-loop frame's root motion — the body direction the
    /// instance animator supplies, a ladder span and nothing checked .</summary>
    public void MoveLadder(Vector3d rootDelta) => _ladder.Move(rootDelta);
    /// <summary>Carries the first straight-rung frame along its original 180-degree doorway heading and reapplies the exact retail entry yaw on the final frame.</summary>
    public void MoveLadderEntryFrame(Vector3d rootDelta) => _ladder.MoveEntryFrame(rootDelta);
    /// <summary>Reaches the top/bottom handle after a rung clip has consumed its quantised vertical travel.</summary>
    public void CompleteLadderStep() => _ladder.CompleteStep();
    /// <summary>Admits exactly two retail rung-contact events in the climb/descent clip, composing their sideways
    /// placement offsets by their source-time difference.</summary>
    public bool AcceptLadderRungEvent(float time) => _ladder.AcceptRungEvent(time);

    /// <summary>Confirms the ladder-step cue the rung frame actually crossed — the one per-rung un-gapped surface sound (<see cref="LadderPlacement.StepWav"/>, <c>sub_69C730</c>'s <c>SND_PLAY_FIRST</c>). The world level routes the cue through the generic equipment sound path.</summary>
    public string? TakeLadderStep() => _ladder.TakeStep(AiNoise);

    /// <summary>Completes the top handle's fixed horizontal offset after its metreᵌ climb and extended rung clip.</summary>
    public void CompleteLadderTopTransition() => _ladder.CompleteTopTransition();

    /// <summary>Drops the body down while sliding and reports when the player reaches the ground — put away, recalled
    /// right away . Retail's slide only lowers the body (no sideways translation, any heading).</summary>
    public bool TickLadderSlide(Vector3d rootDelta, IGroundHeightField terrain) => _ladder.TickSlide(rootDelta, terrain);

    /// <summary>Runs one frame of the engine's <c>player-weapon</c> intent logic: draw/holster, fire, recoil spread,
    /// reload readiness, and the throwables' charge-then-release throw. The world level raises the HUD's press-and-release signals (<see cref="WeaponHud"/>)
    /// off this frame's notifications after ticking; callers without a HUD drain the events themselves, exactly as
    /// the tabletop harness does.</summary>
    private void TickWeapons()
    {
        // Without a weapon cycle there is nothing to tick, and the pose flag is left alone.
        if(_weapons is null) return;
        if(_weaponActions.Tick(_weapons, _input, _firstPerson.Rig, _body, LocomotionState))
            PoseChanged = true;
    }

    /// <summary>The per-frame <c>HandleFire</c>: the retail own-weapon gate (crouch, structural jump state, carried ammo,
    /// aiming/suppression) in front of the weapon, then whatever the shot's write notifications request — a ballistic impact
    /// into the impact queue, a grenade or M203 into the in-flight simulations, gun smoke per gun fired, casings ejected
    /// right of the weapon body no matter the gun. Level render puts this after the body's collide-and-slide tick: retail <c>player</c> computes its focus ray from the same
    /// resolved body, so the crosshair target is the one standing where the body lands.</summary>
    private void ResolveFire()
    {
        // Impacts are cleared even when nothing can fire, so Impacts never shows a previous tick's
        // hits.
        _shots.ClearImpacts();
        var firstPersonRig = _firstPerson.Rig;
        // Optics tick whenever a rig exists, even without weapons, so an open sight still advances
        // or closes.
        if(firstPersonRig is not null)
            // The sniper toggles its scope down and comes up through the scope animation (<see cref="HumanView.AimScope"/>, and the system's own <c>WP_20MM_ScopeSway</c>); re-drawing the same rifle is not a weapon change .
            _optics.Tick(_weapons, firstPersonRig, _input);

        // Firing needs both weapons and a rig. Without either, only the clearing above happens.
        if(_weapons is null || firstPersonRig is null) return;

        _shots.Fire(_weapons, firstPersonRig, IsSniperScoped);
    }

    /// <summary>The fan the knife's bladed swings sweep, in radians either side of centre — <i>endurin.imp</i>'s six spreads. Exposed so the mapping is testable without the trace queries.</summary>
    public static readonly float[] KnifeFanRadians = PlayerShotResolver.KnifeFanRadians;

    /// <summary>The blade direction of one knife swing: the gun's own forward axis turned sideways about its up axis by <paramref name="angle"/> (negative is retail-left). At zero it is the gun itself, which is what lets a knife hit or miss exactly like that gun's normal shot (<i>endurin.imp</i>: the bladed angle defaults to 0).</summary>
    public static Vector3d KnifeBladeDirection(Vector3f forward, Vector3f right, float angle) =>
        PlayerShotResolver.KnifeBladeDirection(forward, right, angle);

    /// <summary>A knife round's wall deflection — see <see cref="PlayerShotResolver.Deflected"/>. <see cref="GunImpact.Type"/> still says how a beaten round hit what it grazed, so the audio cue needs nothing of it; the world level uses it to break glass the way any other round would .</summary>
    public Action<Vector3d>? Deflected
    {
        get => _shots.Deflected;
        set => _shots.Deflected = value;
    }

    PlayerWeapons? IPlayerInteractionHost.Weapons => _weapons;
    void IPlayerInteractionHost.SyncView() => SyncView();
    void IPlayerInteractionHost.MarkPoseChanged() => PoseChanged = true;
    void IPlayerInteractionHost.DropViewTickPair() => _firstPerson.Pair.HasPair = false;
    WorldTraceCast? IPlayerInteractionHost.PlantTrace() => PlayerWorldTraces.Plant(_walls, TerrainTrace);
    void IPlayerInteractionHost.OnTaskActivated(int taskId) => TaskActivated?.Invoke(taskId);
    void IPlayerInteractionHost.OnUnarmedStationaryGun(AiStationaryGun gun) => UnarmedStationaryGun?.Invoke(gun);
    void IPlayerInteractionHost.OnElectrifiedFenceTouched(WorldInteraction fence) => ElectrifiedFenceTouched?.Invoke(fence);
    void IPlayerInteractionHost.OnAiNoise(AiEvent noise) => AiNoise?.Invoke(noise);

    /// <summary>The weapon wheel's options right now — carried weapon ids, ammo free included, with the index of the
    /// in-hand one .</summary>
    public (IReadOnlyList<string> Choices, int Current) WheelChoices()
    {
        // `current` stays -1 when there is no weapon cycle or no weapon in hand. If two carried
        // entries share the in-hand id, the last one's index wins.
        _wheelChoices.Clear();
        var current = -1;
        if(_weapons is { } weapons)
        {
            var inHand = weapons.InHand?.Weapon.WeaponId ?? -1;
            foreach(var carried in weapons.Carried)
            {
                if(carried.Weapon.WeaponId == inHand) current = _wheelChoices.Count;
                // Ids are written with the invariant culture so that ChooseFromWheel's invariant
                // parse reads them back exactly.
                _wheelChoices.Add(carried.Weapon.WeaponId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        return (_wheelChoices, current);
    }

    /// <summary>Hands the wheel's chosen weapon to the retail weapon-switch request — the draw is queued behind
    /// the holster exactly as from the action button or a weapon key .</summary>
    public void ChooseFromWheel(string choice)
    {
        // A choice that does not parse as an integer, or a call made before any weapon cycle, does
        // nothing. The request itself decides whether the id is carried.
        if(_weapons is { } weapons && int.TryParse(choice, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var weaponId))
            weapons.RequestWeapon(weaponId);
    }
}
