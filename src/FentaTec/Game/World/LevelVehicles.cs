using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Level;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Formats.Ai;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

// IGI-1 puts every vehicle entity in its own process whose tree is spliced
// straight under the level root, beside its human occupants: UNIT[1597] SOBIET
// QUAD, UNIT[1602] BMP SOBIET ("process ... Vehicles").  Each vehicle entity
// process is its own heartbeat-1 tick, running the entity's tasks in order —
// physics, camera drive, steering and gun before the movement that consumes
// them, then the weapon task last (entity-13 = ACTUAL ORDER: CAR TIME PHYSICS /
// CAR RESPONDER FRICTION / PSEUDO DELAY[17, PLAYER CAR] / TRACKED CONTROLS /
// TREADS WEAPON AI[571, 30?:70?] / IGI PSEUDO TRANSLATIONAL[2, TANK ROBOT
// BMP2]).
public sealed class LevelVehicles
{
    private readonly LevelMotionContext _context;
    private readonly LevelRun _walker;
    private readonly List<CarAiState> _carAis = new();
    private readonly Dictionary<GameTask, int> _lastCarTick = new();

    internal LevelVehicles(
        LevelMotionContext context,
        CutsceneAttachments attachments,
        List<CutsceneAnimationState> animations,
        LevelRun walker,
        Func<GameTask, Vector3d, Vector3d, (GameTask Target, WorldRayHit Ray, string Part)?> obstacleHit,
        Func<GameTask, bool> obstacleReleased)
    {
        _context = context;
        _walker = walker;
        // Construction order follows the dependencies: ground before bodies, armament before
        // holders and parts, and bodies and armament before the car AI and draw that consume them.
        Ground = new VehicleGroundSupport(context);
        Bodies = new VehicleBodies(context, Ground, obstacleHit, obstacleReleased);
        // The driver list is shared by reference with armament and the car AI drivers, so a driver
        // added by one is seen by the others and by CarAisForTesting.
        Armament = new VehicleArmaments(context, _carAis, animations);
        Holders = new StationaryGunHolders(context, Armament);
        Parts = new VehicleParts(context, Armament);
        CarAi = new CarAiDrivers(context, Bodies, Armament, _carAis);
        Draw = new VehicleDraw(context, attachments, Bodies, Armament, Parts);
    }

    // Support — body-supporting ground and helicopter rests.
    internal VehicleGroundSupport Ground { get; }

    // Bodies — simulation, run-over, contents visibility, occupants.
    internal VehicleBodies Bodies { get; }

    // Armament — vision, combat, vehicle gun views, gun sound, death zones.
    internal VehicleArmaments Armament { get; }

    // Stationary gun holders — placed gun-holder tasks and detection state.
    internal StationaryGunHolders Holders { get; }

    // Parts — wheel bindings per MEF model, placement pairing, heli doors.
    internal VehicleParts Parts { get; }

    // CarAi — retail AI driver graphs and traversal state.
    internal CarAiDrivers CarAi { get; }

    // Draw visibility — wheel draw.
    internal VehicleDraw Draw { get; }

    // testing: the live drivers.
    internal IReadOnlyList<CarAiState> CarAisForTesting => _carAis;

    // Combat target of controlled vehicle turrets (player gunship), IGI's &TARGET_ array [72]:
    // the pursued target's current body position for TRACK/LASER aiming, nil when none lives.
    public Func<Vector3d?>? VehicleCombatTarget
    {
        get => Armament.VehicleCombatTarget;
        set => Armament.VehicleCombatTarget = value;
    }

    // IGI's LOS arg of ACTOR.ATTACK_TARGET [572] (cp.14 IVAN('CheckSight')): turret geometry for a
    // target that is not detection-set.  Empty keeps the body-position line.
    public Func<Vector3d?>? VehicleSightTarget
    {
        get => Armament.VehicleSightTarget;
        set => Armament.VehicleSightTarget = value;
    }

    // IGI's vision-line test for a vehicle turret (IVAN('CheckSight') over the muzzle→target
    // BULLET predictor, cp.6): a blocked shot is held, a clear one fired.  Empty fires every shot.
    public Func<GameTask, Vector3d, Vector3d, bool>? VehicleCombatLineOfSight
    {
        get => Armament.VehicleCombatLineOfSight;
        set => Armament.VehicleCombatLineOfSight = value;
    }

    // Every detonated vehicle shot — <13→656> prewarm/noise stamp + <13→663> TREAT_NOISE.
    public Action<VehicleCombatShot>? VehicleCombatShotFired
    {
        get => Armament.VehicleCombatShotFired;
        set => Armament.VehicleCombatShotFired = value;
    }

    // IGI's seeded pool behind the vehicle firing cone: flat scatter for
    // turreted cannons, elevation spread for STATIONARY GUN HOLDER guns.
    public IgiRandom? VehicleRandom
    {
        get => Parts.Random;
        // The same random pool is handed to both parts and armament, but the getter reads only the
        // parts copy. Writing here is the only place both stay in step.
        set { Parts.Random = value; Armament.Random = value; }
    }

    // The LEVEL CONTROL process's guardable subject array.
    public Func<IReadOnlyList<AiDetectable>>? GunHolderSubjects
    {
        get => Holders.Subjects;
        set => Holders.Subjects = value;
    }

    public IEnumerable<GameTask> GunHolders => Holders.Holders;

    public (int State, bool Dormant)? GunHolderState(GameTask holder)
        => Holders.StateOf(holder);

    public AiDetectionRecord? GunHolderRecord(GameTask holder)
        => Holders.RecordOf(holder);

    // Level-script entry into IGI's vision-module VEHICLE ATTACK ACTION [692] on an indexed
    // vehicle (engine drivesim's &PLAYER_VEHICLE is 71): keep the named weapon available if
    // combat wiring begins later.
    public void ConfigureVehicleCombat(GameTask vehicle, WeaponType weapon)
        => Armament.ConfigureVehicleCombat(vehicle, weapon);

    public void ConfigureVehicleGuns(GameTask vehicle, IReadOnlyList<VehicleGun> guns)
        => Armament.ConfigureVehicleGuns(vehicle, guns);

    // IGI's PLAYER ENGINE task [U1625] ("Sobiet Vehicle Physics", entity-152): the named
    // driver vehicle's engine while level time runs.  The audio task's vehicle family plays it
    // through the listener-relative 3D contract — probed tasks have no voNum.
    public IEnumerable<VehicleSoundSource> VehicleSoundSources()
        => Bodies.VehicleSoundSources();

    public IEnumerable<VehicleGunSound> VehicleGunSounds()
        => Armament.VehicleGunSounds();

    public void ConfigureDeathZones(GameTask vehicle, IReadOnlyList<VehicleDeathZone> zones)
        => Armament.ConfigureDeathZones(vehicle, zones);

    // IGI's DAMAGE CHECKING process, scoped to humans
    // ("DAMAGE CHECKING - CHARACTERS ONLY"): mid-game humans overlapping a
    // life-structure task's volume take its "object health destruction" blast
    // as one SFX_DAMAGE_TYPE_VEHICLE exposure — 700, zero at the edge
    // (ig1.exe 0x482CE0, [U1619]; 650 = SAM exposure <15→26→4/0/3>).  A
    // vehicle is a human killer (ig1.exe 0x48FD86: a non-zero actor task's
    // +56 range result with SUPERCLASS == 2 "CHARACTER" resolves to its
    // attached vehicle, and "Process 1 - Tasks To Set Stack" stores the
    // damage type raw): the kill pays a run-over, not a vehicle explosion ("gunned by a
    // convoy vehicle"), and lands where the exposure blast would have.
    public bool TryRunOver(Vector3d humanOrigin, out GameTask vehicle)
        => Armament.TryRunOver(humanOrigin, out vehicle);

    // The placed turret task of vehicle gun <index>, once <15→9> done it has its model;
    // sleeping guns detect 0+60k.  Null until the gun's turret has spawned.
    public VehicleGunTurret GunTurret(GameTask vehicle, int index)
        => Armament.GunTurret(vehicle, index);

    // Land helicopters on body-supporting ground presented by movable retail task state, IGI's
    // snap of the dropped helicopter's body onto the ground model it
    // collided against.
    public void RestHelicoptersOnSupport()
        => Ground.RestCollisionHelisOnSupport();

    // IGI's vehicles carry their MEF locally and translate by it: retail
    // cars/tanks (car.mef's RAY ROOT, SOVIET TANK's) and retail helicopters
    // (heli.mef's RAY ROOT, 3 children with 12-px rotor pivots, extracted
    // frame-0 per model) build a ray-model body at the placement — the actor
    // draws at the spawn yaw with no columns of its own (block 0011) and the
    // collider citizens ignore it (block 0130: BodyVertices/StandingBounds
    // fabricate no per-wheel/per-rotor boundaries).
    //   models     the loaded .mef by the task's %s path (null = models
    //   absent → colliders default).
    public void ConfigureRetailCars(IRetailCarWorld world,
        Func<string, MefModel?> models, Func<string, MagicObjectDefinition?>? magic = null)
        => Bodies.ConfigureRetailCars(world, models, magic);

    // IGI's CarAiDriver per engine-carried vehicle: graph → traffic-light
    // gating (block 0115) and target-node drive (block 0067).
    public void ConfigureCarAi(IReadOnlyDictionary<int, GraphFile> graphs)
        => CarAi.ConfigureCarAi(graphs);

    // IGI's driver-on-target-node (block 0067): the car's current AI-node
    // target; null until the graph stage opens.
    public int? CarAiTargetNode(GameTask car)
        => CarAi.CarAiTargetNode(car);

    public IReadOnlyList<VehicleOccupant> VehicleOccupants()
        => Bodies.VehicleOccupants();

    // Bind each seeded retail-wheel task to its model's MEF <3> per-wheel rest
    // angle + <8> ROLL INVERTED (world spin reverses; body hier uses IGI rest yaw +90°).
    public void BindVehicleWheels(WorldScene scene, Func<string, float>? modelRadius = null)
        => Bodies.BindVehicleWheels(scene, modelRadius);

    // IGI's retail player-car tasks (Process 14): bind the seeded turret/door
    // spawns to the person's car on the process tick (engine PLAYER CAR REACT
    // Magic 758/<15→11,758>, the driver gunship Magic 759/<15→35,759>,
    // the player-gunship unit 756 (TANK ROBOT BMP2, <15→7>: car-type 2 → MATERIAL STATE; 3 → NORMAL),
    // STUPID object Magic 124 / TARGET.SET 786 over the detection set); the wheel
    // slip capsules are the mission-vocabulary spawns the loader does not decode,
    // bound here to the seeded hooks by pairing spawn order with the MEFs'
    // root-placement order (block 0065).
    //   magic      a Magic object's code definition by its %%... name (null = the loader
    //   has none); scene.Effects the factory's spawn log.
    //   taskTypeName a vehicle part's own IGI class name (the loader's taskTypeTokens).
    public void ConfigureVehicleParts(WorldScene scene,
        Func<string, MagicObjectDefinition?> magic,
        Func<MagicObjectDefinition, string> taskTypeName)
        => Parts.Configure(scene, magic, taskTypeName);

    // Per-spawn callback for incremental binding (LevelFlow streaming).
    public void VehiclePartMade(WorldPlacement placement)
        => Parts.Made(placement);

    // Pre-bind IGI's fixed gun placements to the mission's per-model MEF
    // columns: the actor's body hier is inline (FLAT with an own RAY ROOT,
    // block 0131) and its gun slot points at the FIXED GUN's own panned RAY MODEL
    // (block 0132), so each columned accessory seeds a PanningGun whose model
    // and mount the mission-task stage applies when the turret <15→9>s the
    // placement.  A {MODELS\%MODEL} column resolves per-model; a literal
    // model name is already IGI's one, cached across models.
    public void BindVehicleGunPlacements(WorldScene scene)
        => Armament.BindVehicleGunPlacements(scene);

    public IEnumerable<VehicleGunVisual> VehicleGunVisuals()
        => Armament.VehicleGunVisuals();

    // The retail-wheel registry verdict (block 0108); the wheel <9> render pose
    // (0110/0111) — vehicle transform × dynamic steer × roll spin × MEF rest
    // angle × wheel.P SCALE 4 (block 0112).  The steer yaw is the reader's
    // turned TYRE (wheel0, block 0458): the front-wheel pair's shared tyre
    // yaw spins all four.
    public bool TryGetWheelDraw(WorldPlacement placement, out Matrix3f rotation)
        => Draw.TryGetWheelDraw(placement, out rotation);

    // testing: the bound car's MEF ray model (body + wheels) and the
    // flat samples resolved per owner — a helicopter's sweeping rotor
    // sample included (its actor has no own columns, block 0139).
    public IReadOnlyList<RetailRayModel> RetailVehicleModels()
        => Bodies.RetailVehicleModels();

    // IGI's level object-task tree: vehicles of the level object load arrive in the
    // SAME spliced tree instance as the human occupants, so they enter THIS
    // walk directly — descendants that are vehicle tasks, stationary gun holders
    // registered with their vision phase.  Idempotent per task; humans then
    // reach them through the mission-wired writer.
    internal void Adopt(GameTask levelRoot, IReadOnlyDictionary<GameTask, int> visionPhases)
    {
        foreach (GameTask gt in levelRoot.Descendants())
        {
            if (gt is VehicleTask v)
            {
                // A holder keeps its given vision phase; one missing from the map draws the next
                // free phase. The phase is drawn only when the lookup fails, so mapped holders
                // never consume one.
                if (v is StationaryGunHolderTask)
                    Holders.Register(gt, visionPhases.TryGetValue(gt, out int phase) ? phase : Armament.NextVisionPhase());
                // Set on every vehicle, holders included, so each one can reach this coordinator.
                // Repeating the walk only reassigns the same reference.
                v.Vehicles = this;
            }
        }
    }

    // Whether the driver vehicle runs in this level walk — IGI's process-per-group:
    // a vehicle's process ticks in the walk of the SCOPED level it was spawned
    // under, so a level change puts its process to sleep with the vehicle.
    internal bool RunsIn(LevelRun level) => ReferenceEquals(level, _walker);

    // A driven car's own process, once per simulation tick: vehicle vision,
    // the car's child tasks in IGI tick order, then combat and death zones,
    // so the turret acts on the settled placement.
    internal void RunCar(GameTask car)
    {
        // Guards against a second run in the same simulation tick: a car reached both from the
        // level walk and from another path still runs vision, children, combat and death zones
        // only once per tick. The key is the car task itself, so each car keeps its own last tick.
        if (_lastCarTick.TryGetValue(car, out int tick) && tick == _context.SimulationTick)
            return;
        // The tick is stamped before the work runs, so a re-entrant call made while the car's
        // children run returns at once instead of recursing.
        _lastCarTick[car] = _context.SimulationTick;
        Armament.TickVehicleVision(car);
        // Order matters: vision first so combat sees this tick's targets, then the children
        // (physics, steering, movement), then combat and death zones, so the turret and the zones
        // act on the placement the children just settled.
        _walker.RunChildren(car);
        Armament.TickVehicleCombat(car);
        Armament.TickDeathZones(car);
    }

    internal void RunHeli(GameTask heli)
    {
        // Unlike RunCar there is no per-tick guard here, so a helicopter reached twice in one tick
        // runs twice. The door is stepped before vision and the children, so they see this tick's
        // door state.
        Parts.TickDoor(heli);
        Armament.TickVehicleVision(heli);
        _walker.RunChildren(heli);
        Armament.TickVehicleCombat(heli);
        Armament.TickDeathZones(heli);
    }

    // A GunHolderTask (JOHN DOE CAR_TURRET1_R TURRET): IGI's whole heartbeat-1
    // tick, with the holder's child tasks handed to the holders' tick.
    internal void RunGunHolder(GameTask holder) => Holders.Tick(
        holder, () => _walker.RunChildren(holder));

    // A car AI driver stepped from the level walk.
    internal void RunCarAi(CarAiState driver) => CarAi.RunFromWalk(driver);
}
