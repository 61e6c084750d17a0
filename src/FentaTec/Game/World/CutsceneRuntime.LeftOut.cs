namespace FentaTec.Game.World;

using FentaTec.Core.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Animation;
using FentaTec.Engine.Tasks;
using FentaTec.FileSystem;
using FentaTec.Formats.World;
using FentaTec.Game.Characters;
using FentaTec.Game.Movies;
using FentaTec.Game.Physics;
using FentaTec.Game.Ai;
using FentaTec.Game.Weapons;
using FentaTec.Formats.Ai;
using FentaTec.Input;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

/// <summary>
/// Runs the level's native {@code *CutSceneTask} containers in the Player's
/// 30 Hz order and converts each active scene's independently animated
/// camera, target and lens channels into one view frame.
/// </summary>
public sealed class CutsceneRuntime
{
    // AnimData curves use a 30 Hz clock as independent of the render frame.
    public const int Frequency = 30;

    public const string AirframePathLogCategory = "Airframe.Path";

    private readonly CutsceneContext _context;
    private readonly ScriptVarRegistry _variables;
    private readonly Func<string, ScriptArguments, QvmValue?>? _hostNative;
    private readonly Action<CutsceneSoundEvent>? _soundChanged;
    private readonly LevelUpdateWalker _walker;
    private readonly CutsceneAttachments _attachments;
    private readonly CutsceneGroundSupport _ground;
    private readonly CutsceneVehicleBodies _bodies;
    private readonly CutsceneTransformCapture _capture;
    private readonly CutsceneAnimationPackets _packets;
    private readonly CutsceneVehicleArmament _armament;
    private readonly CutsceneVehicleParts _parts;
    private readonly CutsceneCarAi _carAi;
    private readonly CutsceneVehicleDraw _draw;
    private readonly CutsceneCameraFrames _camera;

    /// <summary>The walk's static collision geometry (set after construction).</summary>
    public ObjectCollisionIndex? CollisionIndex
    {
        get { return _context.CollisionIndex; }
        set { _context.CollisionIndex = value; }
    }

    /// <summary>Obstacles that run-over projectiles may break (set after construction).</summary>
    public DestructibleObjectRegistry? Destructibles
    {
        get { return _context.Destructibles; }
        set { _context.Destructibles = value; }
    }

    public Func<Vector3d?>? VehicleCombatTarget
    {
        get { return _armament.VehicleCombatTarget; }
        set { _armament.VehicleCombatTarget = value; }
    }

    public Func<Vector3d?>? VehicleSightTarget
    {
        get { return _armament.VehicleSightTarget; }
        set { _armament.VehicleSightTarget = value; }
    }

    public Func<GameTask, Vector3d, Vector3d, bool>? VehicleCombatLineOfSight
    {
        get { return _armament.VehicleCombatLineOfSight; }
        set { _armament.VehicleCombatLineOfSight = value; }
    }

    public Action<VehicleCombatShot>? VehicleCombatShotFired
    {
        get { return _armament.VehicleCombatShotFired; }
        set { _armament.VehicleCombatShotFired = value; }
    }

    public void ConfigureVehicleCombat(GameTask vehicle, WeaponType weapon)
    {
        _armament.ConfigureVehicleCombat(vehicle, weapon);
    }

    /// <summary>Declares a vehicle's weapon turrets from its 3DS mounts.</summary>
    public void ConfigureVehicleGuns(GameTask vehicle, IReadOnlyList<VehicleGun> guns)
    {
        _armament.ConfigureVehicleGuns(vehicle, guns);
    }

    // +++ === THE SOUND ENGINE'S QUESTION ============================ +++

    /// <summary>
    /// Where a vehicle's engine sound plays, and whether it is on: the running
    /// active vehicle awaiting {@code END_CUT_SCENE}, and a helicopter parked in a trigger
    /// zone awaiting the crew that boards it, its blades still turning (retail
    /// {@code SE_Death_Heli_Engine_Intro}).
    /// </summary>
    public IEnumerable<VehicleSoundSource> VehicleSoundSources()
    {
        return _bodies.VehicleSoundSources();
    }

    /// <summary>
    /// Where a gun's own sounds play, and whether they may: a level-placed
    /// weapon scanned into a holder's list (retail level 16, task 1000,
    /// {@code Fire_Gatling_Zoom} at task 9156), playing in its settled world
    /// pose and idling on the level's sound. A carried weapon's sounds are the
    /// holder's own and travel with it in <see cref="VehicleSoundSources"/>, so
    /// each gun of a vehicle is named exactly once.
    /// </summary>
    public IEnumerable<VehicleGunSound> VehicleGunSounds()
    {
        return _armament.VehicleGunSounds();
    }

    /// <summary>
    /// Declares the level's <c>DeathZone</c> instances: a patrolling vehicle
    /// overlapping one explodes, unscripted, on entering it.
    /// </summary>
    public void ConfigureDeathZones(GameTask vehicle, IReadOnlyList<VehicleDeathZone> zones)
    {
        _armament.ConfigureDeathZones(vehicle, zones);
    }

    // +++ === HUMANS CRUSHED UNDERFOOT =============================== +++

    /// <summary>
    /// Whether any patrolling vehicle's hull covers the human's feet: retail
    /// {@code Car::run_over_human}, called from {@code Human::run}, kills
    /// the human when its feet stand on the car's wheels (the wheels are
    /// registered with {@code m_bCollide = true}) or within its oriented
    /// footprint, {@code IsPointInside(..., 0.5)}. A downed or dying crew member
    /// lets the car roll over it afterwards (L13, task 4232 —
    /// {@code M_Cop2Yeux_ToCar_CreuserTrou_ActGestionUse_FlowGestionUse_T_Flow_Gestion_Use_2_LIGHT_ZONE_116_T_Test_Percu_Sol.CutSceneTask} runs
    /// {@code Kill_Collision_Car(2075)} then {@code Kill_With_Car()}).
    /// </summary>
    public bool TryRunOver(Vector3d humanOrigin, out GameTask? vehicle)
    {
        return _armament.TryRunOver(humanOrigin, out vehicle);
    }

    /// <summary>
    /// One of the vehicle's gun turrets, by index.
    /// </summary>
    public VehicleGunTurret? GunTurret(GameTask vehicle, int index)
    {
        return _armament.GunTurret(vehicle, index);
    }


    /// <summary>
    /// Sits each collision-built helicopter on the ground its mission data
    /// names, rotors included (see <see cref="CutsceneGroundSupport.RestCollisionHelisOnSupport"/>).
    /// </summary>
    public void RestHelicoptersOnSupport()
    {
        _ground.RestCollisionHelisOnSupport();
    }

    private readonly List<ConditionalContainerTask> _containers = new();
    private readonly List<CutsceneSceneState> _scenes = new();
    private readonly List<CutsceneTimerState> _timers = new();
    private readonly List<CutsceneAnimationState> _animations = new();
    private readonly List<CutsceneSoundState> _sounds = new();
    private readonly List<CarAiState> _carAis = new();
    private readonly List<DeclaredTask> _binocularOverlayHolders = new();
    /// <summary>
    /// Maps each vehicle to the last simulation tick on which TickCar ran for it.
    /// </summary>
    private readonly Dictionary<GameTask, int> _lastVehicleTick = new();
    private bool _breakRequested;
    private const string BreakKeyNative = "LevelFlow_GetBreakCutSceneKey";
    private readonly List<(GameTask Reader, string Script)> _breakReaders = new();

    public CutsceneRuntime(
        GameTask levelRoot,
        ScriptVarRegistry variables,
        Func<string, ScriptArguments, QvmValue?>? native = null,
        Action<CutsceneSoundEvent>? soundChanged = null,
        Func<string, float>? modelLength = null,
        Func<string, float>? modelPivot = null,
        VehiclePhysicsRegistry? vehiclePhysics = null,
        Func<GameTask, Vector3d, Vector3d, (GameTask Task, WorldRayHit Hit, string Reason)?>? vehicleObstacleHit = null,
        Func<GameTask, bool>? vehicleObstacleReleased = null,
        TerrainData? terrain = null,
        IFentaTecLogger? logger = null,
        LevelUpdateWalker? walker = null)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(variables);
        // A caller-supplied walk must be rooted at this same level. The Bind calls below would
        // otherwise attach updates to a different tree.
        if (walker != null && !ReferenceEquals(walker.Root, levelRoot))
        {
            throw new ArgumentException("The walk must be over the same level.", nameof(walker));
        }
        _walker = walker ?? new LevelUpdateWalker(levelRoot);
        _variables = variables;
        _hostNative = native;
        _soundChanged = soundChanged;
        // Natives are routed through InvokeNative, so the break key is answered here before the
        // host callback ever sees it.
        _context = new CutsceneContext(
            levelRoot,
            new LevelExpressionRuntime(variables, InvokeNative),
            vehiclePhysics,
            terrain,
            logger ?? NullLogger.Instance);
        _attachments = new CutsceneAttachments(_context);
        _ground = new CutsceneGroundSupport(_context);
        _bodies = new CutsceneVehicleBodies(_context, _ground, vehicleObstacleHit, vehicleObstacleReleased);
        _capture = new CutsceneTransformCapture(_context, _attachments, modelLength, modelPivot);
        // The armament receives the same list objects that this class later fills with car AIs and
        // animations, so it sees every entry added during the scan.
        _armament = new CutsceneVehicleArmament(_context, _carAis, _animations);
        _gunHolders = new CutsceneGunHolders(_context, _armament);
        _parts = new CutsceneVehicleParts(_context, _armament);
        _packets = new CutsceneAnimationPackets(_context, _bodies, _ground, _parts);
        _carAi = new CutsceneCarAi(_context, _walker, _bodies, _armament, _carAis);
        _draw = new CutsceneVehicleDraw(_context, _attachments, _bodies, _armament, _parts);
        _camera = new CutsceneCameraFrames(_context, _attachments);
        var sceneTasks = new List<CutSceneTask>();
        var (visionPhases, visionCount) = AiVisionPhases.Assign(levelRoot);
        _armament.StartVisionCounter(visionCount);
        int order = 0;
        foreach (var task in levelRoot.Descendants())
        {
            // Every descendant gets a running index in walk order, whatever its type. Animations
            // keep this index as their Order when they apply packets, so the index must be
            // assigned before the type checks below.
            int taskOrder = order++;
            _context.TaskOrder[task] = taskOrder;
            if (task.Type.Name is "Car" or "Heli")
            {
                _armament.RegisterVision(task, visionPhases);
            }
            // Only containers that settle outside the tick are kept. RefreshContainers and
            // CanBreak look at nothing else.
            if (task is ConditionalContainerTask container && container.SettlesOutsideTheTick)
            {
                _containers.Add(container);
            }
            foreach (var parameter in task.Type.Parameters)
            {
                // Any parameter whose script text names the break native makes its task a break
                // reader, so one task can be added once for each such parameter.
                if (task.TryGetScriptValue(parameter.Name, out var raw)
                    && raw is string expression
                    && expression.Contains(BreakKeyNative, StringComparison.Ordinal))
                {
                    _breakReaders.Add((task, expression));
                }
            }
            if (task is CutSceneTask scene)
            {
                scene.IsRun = scene.InitialRun;
                scene.IsFinished = false;
                // The start offset is in seconds and is converted to 30 Hz ticks, truncated. A
                // StartTime of 1.5 gives 45 ticks, and a negative StartTime clamps to 0.
                scene.Ticks = Math.Max(0, (int)(scene.StartTime * Frequency));
                sceneTasks.Add(scene);
            }
            _capture.Capture(task);
            if (task is DeclaredTask declared)
            {
                if (string.Equals(task.Type.Name, "LevelTimer", StringComparison.Ordinal))
                {
                    var timer = new CutsceneTimerState(declared,
                        DeclaredTaskValues.TextOrEmpty(declared, "On"),
                        DeclaredTaskValues.TextOrEmpty(declared, "Reset"),
                        DeclaredTaskValues.BoolStrict(declared, "Initial run"));
                    _timers.Add(timer);
                    // These bindings let level scripts read and write the timer's run flag and
                    // tick directly. Script writes land in the timer state.
                    variables.BindBool(declared, "isRun", () => timer.IsRun, value => timer.IsRun = value);
                    variables.BindInt(declared, "nTick", () => timer.Tick, value => timer.Tick = value);
                }
                else if (string.Equals(task.Type.Name, "AnimTask", StringComparison.Ordinal)
                         && declared.TryGetValue("AnimData", out var rawAnim)
                         && rawAnim is IReadOnlyList<AnimDataEntry> table)
                {
                    // The key "TargetID" is read first, then "Target ID", and -1 is used when
                    // neither is present.
                    int targetId = DeclaredTaskValues.IntStrict(declared, "TargetID", DeclaredTaskValues.IntStrict(declared, "Target ID", -1));
                    var animation = new CutsceneAnimationState(
                        declared,
                        targetId,
                        taskOrder,
                        DeclaredTaskValues.TextOrEmpty(declared, "Run"),
                    DeclaredTaskValues.BoolStrict(declared, "Initial run"),
                        new AnimDataProgram(table));
                    _animations.Add(animation);
                    variables.BindInt(declared, "nTick", () => animation.Tick, value => animation.Tick = value);
                    variables.BindBool(declared, "isRun", () => animation.IsRun, value => animation.IsRun = value);
                }
                else if (string.Equals(task.Type.Name, "ConditionalSound", StringComparison.Ordinal))
                {
                    _sounds.Add(new CutsceneSoundState(
                        declared,
                        DeclaredTaskValues.FirstTextNamed(declared, "condition"),
                        DeclaredTaskValues.FirstTextNamed(declared, "sound"),
                        DeclaredTaskValues.Vector(declared, "Position", default),
                        DeclaredTaskValues.BoolStrict(declared, "Simple"),
                        DeclaredTaskValues.BoolStrict(declared, "OneShot"),
                    DeclaredTaskValues.BoolStrict(declared, "Relative to microphone")));
                }
                else if (string.Equals(task.Type.Name, "BinocularOverlayHolder", StringComparison.Ordinal))
                {
                    _binocularOverlayHolders.Add(declared);
                }
            }
        }
        // Updates are bound only after the whole scan, so every timer, animation and sound state
        // already exists when the walk first reaches it.
        foreach (var timer in _timers)
        {
            _walker.Bind(timer.Task, _ => TickTimer(timer));
        }
        foreach (var animation in _animations)
        {
            _walker.Bind(animation.Task, _ => TickAnimation(animation));
        }
        foreach (var sound in _sounds)
        {
            _walker.Bind(sound.Task, _ => TickSound(sound));
            // When the walk deactivates a sound task, the sound is forced off, which sends a stop
            // event if one is due.
            _walker.RegisterDeactivation(sound.Task, _ => SetSoundRun(sound, false));
        }
        BindVehicleUpdates(levelRoot, visionPhases);
        _walker.ContainerScript = (container, script) => _context.Expressions.Execute(script, container);
        _walker.HoldContainer = RetainsLevelFourOutro;
        // Helicopters are rested before any scene start expression runs below, so those scripts
        // see the rested poses.
        _ground.RestCollisionHelisOnSupport();
        foreach (var scene in sceneTasks)
        {
            var state = new CutsceneSceneState(scene, _camera.ReadShots(scene));
            _scenes.Add(state);
            _walker.Bind(scene, _ => TickScene(state));
            _walker.RegisterDeactivation(scene, _ => DeactivateScene(state));
        }
        // Containers are refreshed first because the IsTaskActive checks that follow depend on
        // container activity.
        RefreshContainers(executeTransitions: true);
        foreach (var state in _scenes)
        {
            if (ConditionalContainerGate.IsTaskActive(state.Task))
            {
                // A scene with no Run expression starts from InitialRun. Otherwise the expression
                // decides, with InitialRun as its default.
                bool run = string.IsNullOrWhiteSpace(state.Task.Run)
                    ? state.Task.InitialRun
                    : _context.Expressions.EvaluateCondition(state.Task.Run, state.Task.InitialRun, state.Task);
                state.Task.IsRun = run;
                if (run)
                {
                    // Start expressions run only for scenes that are active and running at
                    // construction. There is no wasRun comparison here.
                    ExecuteSceneExpression(state.Task, state.Task.StartExpression);
                }
            }
        }
        foreach (var animation in _animations)
        {
            // A level can air-spawn the same animation behind the camera and
            // activate the authored spawn later (level 8 task 9363). The packet
            // must already exist there, or activation gets a one-tick blank actor.
            if (ConditionalContainerGate.IsTaskActive(animation.Task))
            {
                animation.Program.SeekTo(0);
                _packets.Apply(animation.TargetId, animation.Order, animation.Program);
            }
        }
        // A frame is built right away, so Frame is valid before the first Tick.
        UpdateFrame();
    }

    /// <summary>The level's Player 30 Hz scenario tick.</summary>
    public int SimulationTick => _context.SimulationTick;

    /// <summary>Native cutscene actions that remain outside the video stream.</summary>
    public IReadOnlyList<string> Diagnostics => _context.Diagnostics;
    public bool IsPlaying => ActiveScene is not null;
    public CutsceneFrame? Frame { get; private set; }
    /// <summary>Sets the resolver for one bound target's current pose.</summary>
    public void SetTargetPoseResolver(Func<int, CutsceneTargetPose?>? resolver)
    {
        _camera.TargetPoseResolver = resolver;
    }
    public void ConfigureRetailCars(IRetailCarWorld world, Func<string, MefModel?> models, Func<string, MagicObjectDefinition?>? magic = null)
    {
        _bodies.ConfigureRetailCars(world, models, magic);
    }
    public void ConfigureCarAi(IReadOnlyDictionary<int, GraphFile> graphs)
    {
        _carAi.ConfigureCarAi(graphs);
    }

    /// <summary>
    /// The node a patrolling car is driving to, for overlaying patrols in a
    /// static render.
    /// </summary>
    public int? CarAiTargetNode(GameTask car)
    {
        return _carAi.CarAiTargetNode(car);
    }

    /// <summary>
    /// Every living human aboard a patrolling vehicle, displaced by its own
    /// displacement (<see cref="CutsceneVehicleBodies.VehicleOccupants"/>).
    /// </summary>
    public IReadOnlyList<VehicleOccupant> VehicleOccupants()
    {
        return _bodies.VehicleOccupants();
    }
    public void EnableTerminalTerrainLanding(GameTask task)
    {
        // TerminalLandingState throws unless the task is a captured Heli.
        TerminalLandingState(task).TerminalLandingOnTerrain = true;
    }

    public void EnableTerminalTerrainLanding(GameTask task, GameTask authoredTouchdown)
    {
        var innerShip = TerminalLandingState(task);
        ArgumentNullException.ThrowIfNull(authoredTouchdown);
        // The touchdown task must have a captured transform, and its origin becomes the landing
        // target.
        if (!_context.TaskTransforms.TryGetValue(authoredTouchdown, out var touchdown))
        {
            throw new ArgumentException("Terminal terrain landing requires a captured touchdown task.", nameof(authoredTouchdown));
        }
        innerShip.TerminalLandingOnTerrain = true;
        innerShip.TerminalLandingTarget = touchdown.OriginPosition;
    }

    private CutsceneTransformState TerminalLandingState(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (!_context.TaskTransforms.TryGetValue(task, out var state)
            || !string.Equals(task.Type?.Name, "Heli", StringComparison.Ordinal))
        {
            throw new ArgumentException("Terminal terrain landing requires a captured Heli task.", nameof(task));
        }
        return state;
    }

    public bool Mirrored { get; set; }

    private readonly CutsceneGunHolders _gunHolders;

    private bool _held;

    /// <summary>
    /// Whether the runtime should hold still while waiting for an outside party
    /// to deliver the scene's continuation. Entering the hold silences the cutscene's sounds once, at the
    /// instant the hold begins, exactly where {@code performSceneCut}'s {@code stopAll}
    /// fell; later holds start from silence and stop nothing more (4.8.76).
    /// </summary>
    public bool Held
    {
        get => _held;
        set
        {
            // SoundsHeld fires only on a false-to-true change. Setting Held to true again, or to
            // false, raises nothing.
            if (value && !_held)
            {
                _held = true;
                SoundsHeld?.Invoke();
            }
            else
            {
                _held = value;
            }
        }
    }

    /// <summary>
    /// Raised when the scene enters its hold, once, and then silences every
    /// cutscene sound (4.8.76; <see cref="Held"/>).
    /// </summary>
    public event Action? SoundsHeld;

    /// <summary>
    /// Writes the body this runtime reports to its mirror: every scene's two
    /// flags, which are the whole of what a derived runtime's <c>OnRefresh</c>
    /// sends. The scene's clock and its animated variables stay with the peer
    /// that owns them.
    /// </summary>
    public void WriteRuns(FentaTec.Net.BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The format is a count followed by two bools per scene, in _scenes order. The reader
        // relies on that order matching on both peers.
        writer.WriteVarUInt((uint)_scenes.Count);
        foreach (var state in _scenes)
        {
            writer.WriteBool(state.Task.IsRun);
            writer.WriteBool(state.Task.IsFinished);
        }
    }

    public void ReadRuns(ref FentaTec.Net.BitReader reader)
    {
        // Entries past the local scene count are read and discarded so the stream stays aligned.
        // Missing entries stay false. Reading stops once the reader overflows.
        int count = (int)reader.ReadVarUInt();
        var runs = new bool[_scenes.Count];
        var finished = new bool[_scenes.Count];
        for (int i = 0; i < count && !reader.IsOverflowed; i++)
        {
            bool run = reader.ReadBool();
            bool done = reader.ReadBool();
            if (i < runs.Length)
            {
                runs[i] = run;
                finished[i] = done;
            }
        }
        // Both arrays are replaced as a whole, so TickScene always sees one consistent message.
        _mirroredRuns = runs;
        _mirroredFinished = finished;
    }

    private bool[]? _mirroredRuns;
    private bool[]? _mirroredFinished;

    /// <summary>
    /// The scene currently executing, or null when no container is in CutScene
    /// mode.
    /// </summary>
    public CutSceneTask? ActiveScene => _scenes
        .LastOrDefault(state => state.Task.IsRun && ConditionalContainerGate.IsTaskActive(state.Task))
        ?.Task;

    /// <summary>
    /// Arms the native break game key for the scene executing after this
    /// request (<c>UserControlPlayerVirtual.click.game</c> when present).
    /// The level script reads the key until the tick ends.
    /// </summary>
    public void RequestBreak()
    {
        // A mirrored runtime follows its host's runs, so it never arms the key.
        _breakRequested = !Mirrored;
    }

    /// <summary>
    /// Whether pressing the break key would accept the scene this instant (the
    /// movie player's retail gate).
    /// </summary>
    public bool CanBreak
    {
        get
        {
            if (Mirrored || !IsPlaying)
            {
                return false;
            }
            // Level 4's guard container is already running; the outro it drives
            // is native and settles after the level tick.
            if (_containers.Any(RetainsLevelFourOutro))
            {
                return true;
            }
            // A break-native check (retail's AI_Test_Cinematic_Print) declines
            // while its scene is in progress. Game_Is_In_CutScene already
            // answers true through this gate, so the probe must differ only in
            // naming the key: saying no would let the next break consume a
            // request meant for the next scene.
            bool saved = _breakRequested;
            // The flag is forced true only for the probe. The finally block restores it even if an
            // expression throws.
            _breakRequested = true;
            try
            {
                return _breakReaders.Any(reader =>
                    ConditionalContainerGate.IsTaskActive(reader.Reader)
                    && _context.Expressions.EvaluateCondition(reader.Script, false, reader.Reader));
            }
            finally
            {
                _breakRequested = saved;
            }
        }
    }

    /// <summary>
    /// Executes one deterministic 30 Hz tick and updates <see cref="Frame"/>.
    /// The shared <see cref="LevelUpdateWalker"/> performs the Player's
    /// parent-before-children update walk: native behaviours save the walk's
    /// task state around their own update so a cutscene running inside another
    /// task cannot destroy the category the surrounding level driver was selecting.
    /// </summary>
    public void Tick()
    {
        // The tick number is advanced before the walk, so TickCar's once-per-tick check compares
        // against the new value.
        _context.SimulationTick++;
        // Only animations that actually step during this walk are marked true again.
        foreach (var animation in _animations) animation.RanThisTick = false;
        // One script-host Update(): every registered updatable's own work runs
        // in the category named by its native type info,records the walk's state around each task and then
        // runs the deferred behaviors. A nested walk (the cutscene's outro
        // scripts starting further scripts inside this one) swaps the recorded
        // state underneath itself, so saving it here is what isolates them,
        // and a script can only switch category while its own update is
        // being walked (StartScript).
        _walker.Tick();
        UpdateFrame();
    }

    public LevelUpdateWalker Walker => _walker;

    private void TickTimer(CutsceneTimerState timer)
    {
        _walker.RunChildren(timer.Task);
        // Reset is checked after the children have run. A timer reset while running ends this tick
        // at 1, not 0.
        if (_context.Expressions.EvaluateCondition(timer.Reset, false, timer.Task))
        {
            timer.Tick = 0;
        }

        // With no Run expression, the timer runs whenever InitialRun is true.
        timer.IsRun = string.IsNullOrWhiteSpace(timer.Run)
            ? timer.InitialRun
            : _context.Expressions.EvaluateCondition(timer.Run, timer.InitialRun, timer.Task);
        if (timer.IsRun)
        {
            timer.Tick++;
        }
    }

    private void TickAnimation(CutsceneAnimationState animation)
    {
        if (!string.IsNullOrWhiteSpace(animation.Run))
        {
            // A true run wins its own tick before the parent can finish its scene.
            animation.IsRun = _context.Expressions.EvaluateCondition(animation.Run, animation.IsRun, animation.Task);
        }
        bool runThisTick = animation.IsRun;
        animation.RanThisTick = runThisTick;
        if (!runThisTick) return;
        animation.Tick++;
        // A negative program tick means the clip has not started. Pose 0 is applied first so the
        // step below lands on the first frame after it.
        if (animation.Program.Tick < 0)
        {
            animation.Program.SeekTo(0);
            _packets.Apply(animation.TargetId, animation.Order, animation.Program);
        }

        animation.Program.Step();
        _packets.Apply(animation.TargetId, animation.Order, animation.Program);
        // The tick is counted after the pose is applied, so Apply sees the frame that was just
        // stepped.
        animation.Program.CountTick();
    }

    private void TickScene(CutsceneSceneState state)
    {
        var scene = state.Task;
        _walker.RunChildren(scene);

        // The run state is captured before reset and refresh, so the start and stop transitions
        // below compare against the previous tick.
        bool wasRun = scene.IsRun;
        // The real `CheckReset`: zeroes the clock and clears IsFinished, and does
        // nothing else to the run state.
        if (_context.Expressions.EvaluateCondition(scene.Reset, false, scene))
        {
            scene.Ticks = 0;
            scene.IsFinished = false;
        }
        // IndexOf gives -1 when the runtime is not mirrored, which selects the local evaluation
        // branch.
        int mirroredIndex = Mirrored ? _scenes.IndexOf(state) : -1;
        if (mirroredIndex >= 0)
        {
            // A peer hosts this scene and sends its two flags; its condition runs
            // cannot be evaluated here, because the state they read (area contents,
            // event flags) is not replicated and does not agree between machines.
            scene.IsRun = _mirroredRuns is { } runs && mirroredIndex < runs.Length && runs[mirroredIndex];
            // IsFinished is a latch, and its owner is the host: the peer's own
            // `RefreshCondition(false)` hold writes it to false every change it
            // accepts (4.8.75; CutSceneTask.cpp:157-163), his per-object copy never
            // notices the finish, and the next change carries `IsFinished = 0`
            // back. The host sent it because it finished, so it stands until the
            // next flags arrive and say otherwise (4.8.73).
            if (_mirroredFinished is { } finishedFlags && mirroredIndex < finishedFlags.Length && finishedFlags[mirroredIndex])
            {
                scene.IsFinished = true;
            }
        }
        else
        {
            bool refreshed = string.IsNullOrWhiteSpace(scene.Run)
                ? scene.InitialRun && !scene.IsFinished
                : _context.Expressions.EvaluateCondition(scene.Run, false, scene);
            // Under the hold, a scene that was or would be running is latched as finished and
            // forced off. Its stop expression then runs below.
            if (Held && (refreshed || wasRun))
            {
                scene.IsFinished = true;
            }
            scene.IsRun = !Held && refreshed;
        }

        if (!wasRun && scene.IsRun)
        {
            ExecuteSceneExpression(scene, scene.StartExpression);
        }

        if (scene.IsRun)
        {
            double duration = state.TotalTime(scene.TimeScale);
            // The clock is clamped to the scene's total time. With a total of 2 s, tick 61 gives
            // about 2.03 s, which exceeds 2, so Ticks becomes 60 and the scene is marked finished.
            // It still counts as running for the rest of this tick.
            if (scene.Ticks / (double)Frequency > duration)
            {
                scene.Ticks = Math.Max(0, (int)(Frequency * duration));
                scene.IsFinished = true;
            }
            // The frame is drawn at the time before this tick's advance.
            state.FrameTicks = scene.Ticks;
            int delta = string.IsNullOrWhiteSpace(scene.TimeDelta)
                ? 1
                : (int)(_context.Expressions.EvaluateSingle(scene.TimeDelta, 0f, scene) * Frequency);
            scene.Ticks = Math.Max(0, scene.Ticks + delta);
        }

        // Stop runs on a true-to-false change only, and it covers both a clamped finish and a
        // hold.
        if (wasRun && !scene.IsRun)
        {
            ExecuteSceneExpression(scene, scene.StopExpression);
        }
    }

    private void DeactivateScene(CutsceneSceneState state)
    {
        // The stop expression runs only for a scene that was running, so deactivating an idle
        // scene does nothing.
        if (state.Task.IsRun)
        {
            state.Task.IsRun = false;
            ExecuteSceneExpression(state.Task, state.Task.StopExpression);
        }
    }

    private void TickSound(CutsceneSoundState sound)
    {
                // The condition is evaluated, and the sound started or stopped, before its
                // children run.
                bool run = _context.Expressions.EvaluateCondition(sound.Condition, false, sound.Task);
        SetSoundRun(sound, run);
        _walker.RunChildren(sound.Task);
    }

    /// <summary>
    /// Whether the script can touch the sound as the cutscene's own (retail
    /// 4.8.73; <c>SoundTask.cpp:228-234</c>): its condition names a cutscene,
    /// or it is simple with an unconditional condition. Only such a sound is
    /// silenced at the hold, and only the host's instance is silenced.
    /// </summary>
    private static bool IsSceneSound(CutsceneSoundState sound)
    {
        // The condition is trimmed first, so surrounding whitespace does not hide "1" or "true".
        // The match on "CutScene" ignores case.
        var condition = sound.Condition.Trim();
        return condition.Contains("CutScene", StringComparison.OrdinalIgnoreCase)
            || (sound.Simple && (condition == "1" || condition == "TRUE" || condition == "true"));
    }

    private void SetSoundRun(CutsceneSoundState sound, bool run)
    {
        // Unchanged states return early, so each start or stop event is sent once per transition.
        if (run == sound.IsRun)
        {
            return;
        }
        sound.IsRun = run;
        if (run)
        {
            // A re-check under the hold would start the sound the hold
            // silenced, and nothing would ever silence it again (4.8.74).
            if (_held && IsSceneSound(sound))
            {
                // The sound is recorded as played without sounding, so a OneShot sound will not
                // start after the hold either.
                sound.HasPlayed = true;
                return;
            }
            // A non-OneShot sound restarts on every false-to-true change. A OneShot sound plays
            // only the first time.
            if (!sound.OneShot || !sound.HasPlayed)
            {
                sound.HasPlayed = true;
                _soundChanged?.Invoke(new CutsceneSoundEvent(
                    sound.Task,
                    sound.Sound,
                    sound.Simple || sound.RelativeToMicrophone ? null : sound.Position,
                    true,
                    sound.Simple));
            }
        }
        else if (!sound.Simple && sound.HasPlayed)
        {
            _soundChanged?.Invoke(new CutsceneSoundEvent(
                sound.Task,
                sound.Sound,
                sound.RelativeToMicrophone ? null : sound.Position,
                false,
                false));
        }
    }

    private void TickCar(GameTask car)
    {
        // A car reached more than once in one walk runs its update only the first time.
        if (_lastVehicleTick.TryGetValue(car, out int last) && last == _context.SimulationTick)
        {
            return;
        }
        _lastVehicleTick[car] = _context.SimulationTick;
        _armament.TickVehicleVision(car);
        _walker.RunChildren(car);
        _armament.TickVehicleCombat(car);
        _armament.TickDeathZones(car);
    }

    private void TickHeli(GameTask heli)
    {
        _parts.TickDoor(heli);
        _armament.TickVehicleVision(heli);
        // A placed helicopter has no native update, so the script children were
        // never reached at all (L6, task 3908).
        _walker.RunChildren(heli);
        _armament.TickVehicleCombat(heli);
        _armament.TickDeathZones(heli);
    }

    public QvmValue? TryInvokeNative(string name, ScriptArguments arguments) => InvokeNative(name, arguments);

    /// <summary>
    /// Evaluates the cutscene camera of one authored scene at a local time.
    /// Used by the tool's per-cutscene proof path.
    /// </summary>
    internal CutsceneFrame? EvaluateSceneFrame(CutSceneTask scene, double time)
    {
        var state = _scenes.FirstOrDefault(item => item.Task == scene);
        return state is null ? null : _camera.BuildFrame(state, time);
    }

    /// <summary>
    /// Ends the native cutscene-break key sample. Retail clears
    /// <c>m_CutSceneBreakRequested</c> before the NEXT object's
    /// <c>LevelScriptTask::Update</c>, and every <i>other</i> runtime's bookkeeping
    /// types name their own cutscenes in their scripts and ask nothing (3.7.277).
    /// </summary>
    public void FinishExpressionTick()
    {
        _breakRequested = false;
    }

    public bool TryGetDrawTransform(GameTask task, out Vector3d position, out Matrix3f orientation)
        => _draw.TryGetDrawTransform(task, out position, out orientation);

    /// <summary>
    /// Reports whether a native-Update dynamic actor's native velocity vector was
    ///  solved this frame (3.7.476). The outro narrator's aircraft
    /// follows a glide-slope path, so recovering a nonzero horizontal velocity
    /// here is what proves the §7.5 pursuit is the real physical solution.
    /// </summary>
    public bool TryGetDynamicVelocity(GameTask task, out Vector3d velocity)
        => _draw.TryGetDynamicVelocity(task, out velocity);

    /// <summary>
    /// Lets bound cutscene vehicles push surrounding pedestrians aside with
    /// their own. The walk alone stops against them (<c>CheckDynamic</c>)
    /// — a patrol that meets them only waits — but retail lets a car along its
    /// route clear them, by <c>Car::update</c>'s
    /// <c>CheckDynamic(nRadiusDynamicStop)</c> call, which
    /// <c>Movable::Move</c> reroutes through this same shove for a car just as
    /// it does for a human. Only cutscene vehicles are bound, and only while one
    /// is running: a pedestrian meeting a patrol cutscene's own vehicle is the
    /// behaviour the world was shaped around, before any opening borough patrol
    /// bound the rule (§7.6) — and an agent caught by the shove's edge turns on
    /// the spot for the rest of its life.
    /// </summary>
    /// <param name="scene">Builds the shove's scene from every pedestrian's own row, its height and its sphere.</param>
    public void BindVehicleWheels(WorldScene scene, Func<string, float>? modelRadius = null)
    {
        _bodies.BindVehicleWheels(scene, modelRadius);
    }

    public bool TryGetPlacementDrawTransform(GameTask task, Vector3d placementPosition, Matrix3f placementOrientation, out Vector3d position, out Matrix3f orientation)
        => _draw.TryGetPlacementDrawTransform(task, placementPosition, placementOrientation, out position, out orientation);

    /// <summary>
    /// Re-anchors a world-placed dynamic object at its cutscene-owned pose, in place of its
    /// input-driven physics.
    /// </summary>
    public bool TryGetPlacementDrawTransform(WorldPlacement placement, out Vector3d position, out Matrix3f orientation)
        => _draw.TryGetPlacementDrawTransform(placement, out position, out orientation);

    /// <summary>
    /// Publishes a named part's cutscene-owned 3DS ball-socket translation
    /// point and the radii retail read from the model (task 7260's
    /// thruster's start by its exhaust vent, a door's turn about its hinge).
    /// </summary>
    public void ConfigureVehicleParts(WorldScene scene, Func<string, MagicObjectDefinition?>? magic, Func<MagicObjectDefinition, string> taskTypeName)
    {
        _parts.Configure(scene, magic, taskTypeName);
    }

    /// <summary>
    /// Carries a vehicle subtask's behaviour state onto its live dynamic body:
    /// the going-down thruster's child pitch and its bind to the VolumeTask
    /// above it (retail rounds 7260/7261, and 4.8.12 for the bind), and the
    /// air-tested roll with the group's recoil on a weapon mount or its mortar
    /// tube.
    /// </summary>
    public void VehiclePartMade(WorldPlacement placement)
    {
        _parts.Made(placement);
    }

    /// <summary>
    /// The level's random stream, shared by the vehicle parts and the vehicle
    /// armament.
    /// </summary>
    public IgiRandom VehicleRandom
    {
        get => _parts.Random;
        // Parts and armament share one stream, so setting it here keeps both in step.
        set { _parts.Random = value; _armament.Random = value; }
    }

    /// <summary>
    /// Hands the scene the pose each vehicle's cutscene-owned gun mount sits at.
    /// </summary>
    public void BindVehicleGunPlacements(WorldScene scene)
    {
        _armament.BindVehicleGunPlacements(scene);
    }

    /// <summary>
    /// Each weapon a vehicle's ball sockets name, at the pose kept for
    /// it (<see cref="CutsceneVehicleArmament.VehicleGunVisuals"/>).
    /// </summary>
    public IEnumerable<VehicleGunVisual> VehicleGunVisuals() => _armament.VehicleGunVisuals();

    public bool TryGetWheelDraw(WorldPlacement placement, out Matrix3f rotation)
        => _draw.TryGetWheelDraw(placement, out rotation);

    public bool Claims(WorldPlacement placement) => _draw.Claims(placement);
    public bool TryGetRotorDrawState(WorldPlacement placement, out RotorDrawState draw)
        => _draw.TryGetRotorDrawState(placement, out draw);

    public bool TryGetAttachedDrawTransform(GameTask task, out Vector3d position, out Matrix3f orientation)
        => _attachments.TryGetAttachedDrawTransform(task, out position, out orientation);

    /// <summary>
    /// Moves a live actor to its cutscene vehicle socket (retail
    /// <c>GetBallSocket3DSsWorldPosRot</c> + <c>Entity::displace</c>: the
    /// model-inverse sandwich is folded out). The actor's own collider was
    /// built around where it stood (<c>Movable::SetPosition</c> keeps it in
    /// step with the body); the caller rebuilds it at the new pose and answers
    /// whether one exists to keep.
    /// </summary>
    public bool TryAttachActorToTask(GameTask task, GameTask parent, Vector3d position, Matrix3f orientation)
        => _attachments.TryAttachActorToTask(task, parent, position, orientation);

    /// <summary>
    /// Carries one attached collider with its moving owner: a
    /// thruster, door or moving platform is written back into its body before
    /// its own resting places are sampled.
    /// </summary>
    public void SetPlatformPose(GameTask platform, Vector3d position, Matrix3f orientation)
    {
        _attachments.SetPlatformPose(platform, position, orientation);
    }

    /// <summary>
    /// The subject a cutscene-owned rider or placement is carried by, or none if
    /// it stands its own ground (4.8.80). A carried one must not be mistaken
    /// for a support: a carried level draws no collider of its own and reads as
    /// footing, so a rider standing on it would ride a chain of pivots — the
    /// observatory crew climbing weightlessly onto edges they had walked past.
    /// </summary>
    public bool TryGetAttachmentParent(GameTask task, out GameTask? parent)
        => _attachments.TryGetAttachmentParent(task, out parent);

    /// <summary>
    /// Clears a cutscene-owned link once its scene and script animation no longer
    /// own the placement: retail's owner-release contract. Returns true when the
    /// object was attached and the caller must rebuild its detached collider.
    /// </summary>
    public bool TryDetachInactiveAttachment(GameTask task)
    {
        return _attachments.TryDetachInactiveAttachment(task);
    }

    /// <summary>Moves an attached rider by the carrier-local displacement its
    /// own active graph sample produced this frame.</summary>
    public bool AdvanceAttachedActor(GameTask task, Vector3f rootMotion)
    {
        return _attachments.AdvanceAttachedActor(task, rootMotion);
    }

    public IReadOnlyList<RetailRayModel> RetailVehicleModels() => _bodies.RetailVehicleModels();

    private void RefreshContainers(bool executeTransitions)
    {
        foreach (var container in _containers)
        {
            // The retained container is not refreshed, so it keeps running regardless of its
            // condition.
            if (RetainsLevelFourOutro(container))
            {
                continue;
            }
            bool changed = container.Refresh(out bool started);
            // A container's activity follows its run flag after each refresh.
            container.IsActive = container.IsRun;
            if (changed && executeTransitions)
            {
                // Transition scripts run only on a change, and only when transitions were
                // requested.
                _context.Expressions.Execute(started ? container.RunAtStart : container.RunAtStop, container);
            }
        }
    }

    private bool RetainsLevelFourOutro(ConditionalContainerTask container)
    {
        // This applies only to the container with Id 3902 and that exact condition text, while it
        // runs, no break is pending and the player is alive. A requested break releases it.
        if (_breakRequested
            || !container.IsRun
            || container.Id != 3902
            || !string.Equals(container.Condition.Trim(), "AreaActivate_156.nActive && !HumanPlayer_0.isDead", StringComparison.Ordinal)
            || !_context.Expressions.EvaluateCondition("!HumanPlayer_0.isDead", defaultValue: true))
        {
            return false;
        }
        foreach (var state in _scenes)
        {
            if (state.Task.Id != 2222 || !state.Task.IsRun)
            {
                continue;
            }
            // The container is retained only while scene 2222 runs somewhere beneath it.
            for (var parent = state.Task.Parent; parent is not null; parent = parent.Parent)
            {
                if (ReferenceEquals(parent, container))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private void ExecuteSceneExpression(CutSceneTask scene, string? expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            return;
        }
        _context.Expressions.Execute(expression, scene);
    }

    private QvmValue? InvokeNative(string name, ScriptArguments arguments)
    {
        // The break key is answered before the host callback, so the host cannot override it.
        if (string.Equals(name, BreakKeyNative, StringComparison.Ordinal))
        {
            return QvmValue.FromInt32(_breakRequested ? 1 : 0);
        }
        // The host's answer takes precedence over the fallbacks below.
        if (_hostNative?.Invoke(name, arguments) is { } value)
        {
            return value;
        }
        // These natives are acknowledged with 1 when the host does not handle them. Any other
        // unhandled name yields null.
        return name switch
        {
            "Game_CutsceneDelete" or "MenuManager_SetEnabled"
                or "Game_DisableMusic" or "Game_EnableMusic" => QvmValue.FromInt32(1),
            _ => null
        };
    }

    private void UpdateFrame()
    {
        CutsceneSceneState? state = _scenes.LastOrDefault(item => item.Task.IsRun && ConditionalContainerGate.IsTaskActive(item.Task));
        // A scene without camera shots produces no frame, even while it runs.
        if (state is null || state.Shots.Count == 0)
        {
            Frame = null;
            return;
        }
        // FrameTicks is the clock before the last advance. Until the scene has ticked once, its
        // current Ticks are used.
        var frame = _camera.BuildFrame(state, (state.FrameTicks ?? state.Task.Ticks) / (double)Frequency);
        Frame = frame is null ? null : frame with { BinocularOverlayVisible = IsBinocularOverlayVisible() };
    }

    private bool IsBinocularOverlayVisible()
    {
        foreach (var holder in _binocularOverlayHolders)
        {
            if (!ConditionalContainerGate.IsTaskActive(holder))
            {
                continue;
            }
            string expression = DeclaredTaskValues.TextOrEmpty(holder, "Visible expression");
            // The overlay shows as soon as any active holder's expression is true. An empty
            // expression falls back to false.
            if (_context.Expressions.EvaluateCondition(expression, false, holder))
            {
                return true;
            }
        }
        return false;
    }

    internal IReadOnlyList<CutsceneAnimationState> AnimationsForTesting => _animations;
    internal IReadOnlyDictionary<int, CutsceneTransformState> TransformsForTesting => _context.Transforms;
    internal IReadOnlyDictionary<GameTask, CutsceneTransformState> TaskTransformsForTesting => _context.TaskTransforms;
    internal IReadOnlyDictionary<GameTask, CutsceneAttachmentState> AttachmentsForTesting => _attachments.All;
    internal IReadOnlyList<CarAiState> CarAisForTesting => _carAis;

    /// <summary>
    /// Proof-only: run every authored animation continuously from task start.
    /// This intentionally bypasses the native scene/volume gates and is used
    /// only to make authored clips visible in still contact sheets.
    /// </summary>
    internal void RunEveryAnimationForTesting()
    {
        foreach (var animation in _animations)
        {
            // The Run expression is cleared so TickAnimation leaves the forced IsRun as it is.
            animation.Run = string.Empty;
            animation.InitialRun = true;
            animation.IsRun = true;
        }
    }

    public Func<IReadOnlyList<AiDetectable>>? GunHolderSubjects
    {
        get => _gunHolders.Subjects;
        set => _gunHolders.Subjects = value;
    }

    public IEnumerable<GameTask> GunHolders => _gunHolders.Holders;

    /// <summary>
    /// A sentry's current slot and whether its subject is in sight.
    /// </summary>
    public (int Slot, bool InSight)? GunHolderState(GameTask holder) => _gunHolders.StateOf(holder);

    /// <summary>
    /// The sentry's own vision record.
    /// </summary>
    public AiDetectionRecord GunHolderRecord(GameTask holder) => _gunHolders.RecordOf(holder);

    /// <summary>
    /// Walks the level's tasks and binds each car, helicopter and stationary
    /// gun holder to its own update in the walk.
    /// </summary>
    private void BindVehicleUpdates(GameTask levelRoot, IReadOnlyDictionary<GameTask, int> visionPhases)
    {
        foreach (var task in levelRoot.Descendants())
        {
            switch (task.Type.Name)
            {
                case "Car":
                    _walker.Bind(task, TickCar);
                    break;
                case "Heli":
                    _walker.Bind(task, TickHeli);
                    break;
                case "AIStationaryGunHolder":
                    // Holders that received no phase in the vision assignment take the next one
                    // from the armament.
                    int phase = visionPhases.TryGetValue(task, out int scheduled) ? scheduled : _armament.NextVisionPhase();
                    _gunHolders.Register(task, phase);
                    // The holder's own tick decides when its children run by invoking the supplied
                    // callback.
                    _walker.Bind(task, holder => _gunHolders.Tick(holder, () => _walker.RunChildren(holder)));
                    break;
            }
        }
    }
}
