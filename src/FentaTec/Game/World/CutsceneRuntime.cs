/*
 * Drives a level's cutscene state on a fixed 30-ticks-per-second clock. The constructor walks
 * every task under the level root once, recording creation order and collecting settling
 * containers, scenes, timers, animations, sounds, overlay holders and tasks whose script text
 * reads the break-key native; it then wires them to the update walker through adoption and
 * deactivation callbacks. Each Tick advances the simulation counter, clears per-tick animation
 * flags, ticks the walker and rebuilds the camera frame, while the internal Run entry points do
 * the per-task work. A single break flag links RequestBreak, the break native, CanBreak and the
 * outro hold until FinishExpressionTick clears it.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Flow;
using FentaTec.Formats.Sound;
using FentaTec.Game.Hosting;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;
using FentaTec.Net;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;
using FentaTec.Game.Ai;

namespace FentaTec.Game.World;

public sealed class CutsceneRuntime : IMissionCutscenes, ISavedStateSource
{
    /// <summary>
    /// Ticks per second. Scene seconds convert to ticks by multiplying by 30, so a StartTime of 1.5
    /// starts a scene at tick 45, and ticks convert back to seconds by dividing by 30.
    /// </summary>
    public const int Frequency = 30;

    public const string AirframePathLogCategory = "Airframe.Path";
    /// <summary>
    /// Shared with the attachment, vehicle, capture, packet and camera helpers, so a collision
    /// index or destructible registry set through the properties below is seen by every helper.
    /// </summary>
    private readonly LevelMotionContext _context;
    public ObjectCollisionIndex? CollisionIndex { get => _context.CollisionIndex; set => _context.CollisionIndex = value; }
    public DestructibleObjectRegistry? Destructibles { get => _context.Destructibles; set => _context.Destructibles = value; }
    public LevelExpressionRuntime Expressions => _context.Expressions;
    public LevelVehicles Vehicles { get; }
    /// <summary>
    /// Holds only containers that report SettlesOutsideTheTick; these are refreshed at
    /// construction, checked for the outro hold and saved.
    /// </summary>
    private readonly List<ConditionalContainerTask> _containers = [];
    /// <summary>
    /// Kept in level descendant order. A scene's index here is its slot in WriteRuns, ReadRuns and
    /// the mirrored path of TickScene, and the last running, active entry is the active scene.
    /// </summary>
    private readonly List<CutsceneSceneState> _scenes = [];
    private readonly List<LevelTimerTask> _timers = [];
    private readonly List<CutsceneAnimationState> _animations = [];
    private readonly List<CutsceneSoundState> _sounds = [];
    private readonly List<DeclaredTask> _binocularOverlayHolders = [];
    /// <summary>
    /// One entry per parameter text that names the break-key native, so a task with two such
    /// parameters appears twice. CanBreak evaluates these texts with the break flag forced on.
    /// </summary>
    private readonly List<(GameTask Reader, string Expression)> _breakReaders = [];
    private readonly Func<string, ScriptArguments, QvmValue?>? _hostNative;
    private readonly Action<CutsceneSoundEvent>? _soundChanged;
    private bool _held;
    private readonly LevelUpdateWalker _walker;
    private readonly CutsceneAttachments _attachments;
    private readonly CutsceneTransformCapture _capture;
    private readonly CutsceneAnimationPackets _packets;
    private readonly CutsceneCameraFrames _camera;
    /// <summary>
    /// Set by RequestBreak (never on a mirror), read by the break native and by
    /// RetainsLevelFourOutro, and cleared by FinishExpressionTick.
    /// </summary>
    private bool _breakRequested;
    private const string BreakKeyNative = "LevelFlow_GetBreakCutSceneKey";

    public CutsceneRuntime(GameTask levelRoot, ScriptVarRegistry variables, Func<string, ScriptArguments, QvmValue?>? native = null, Action<CutsceneSoundEvent>? soundChanged = null, Func<string, float>? modelLength = null, Func<string, float>? modelPivot = null, VehiclePhysicsRegistry? vehiclePhysics = null, Func<GameTask, Vector3d, Vector3d, ValueTuple<GameTask, WorldRayHit, string>?>? vehicleObstacleHit = null, Func<GameTask, bool>? vehicleObstacleReleased = null, TerrainData? terrain = null, IFentaTecLogger? logger = null, LevelUpdateWalker? walker = null)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(variables);
        // A supplied walker must cover the same root, because task order, adoption and
        // deactivation callbacks are all keyed to tasks found under levelRoot.
        if (walker is not null && walker.Root != levelRoot)
        {
            throw new ArgumentException("The walk must be over the same level.", nameof(walker));
        }
        _walker = walker ?? new LevelUpdateWalker(levelRoot);
        _hostNative = native;
        _soundChanged = soundChanged;
        // The expression runtime is given InvokeNative, so the break-key native is answered from
        // local state before any host callback is consulted.
        _context = new LevelMotionContext(levelRoot, new LevelExpressionRuntime(variables, InvokeNative), vehiclePhysics, terrain, logger ?? NullLogger.Instance);
        _attachments = new CutsceneAttachments(_context);
        // Order matters here: the vehicles need the attachments and the shared animation list, and
        // the packet helper takes the vehicles' bodies, ground and parts, so Vehicles must be
        // built before _packets.
        Vehicles = new LevelVehicles(_context, _attachments, _animations, _walker, vehicleObstacleHit, vehicleObstacleReleased);
        _capture = new CutsceneTransformCapture(_context, _attachments, modelLength, modelPivot);
        _packets = new CutsceneAnimationPackets(_context, Vehicles.Bodies, Vehicles.Ground, Vehicles.Parts);
        _camera = new CutsceneCameraFrames(_context, _attachments);

        var sceneTasks = new List<CutSceneTask>();
        // Vision phases are assigned over the whole level before the walk, so each car or heli met
        // during the walk can register against them.
        var (visionPhases, visionPhaseCount) = AiVisionPhases.Assign(levelRoot);
        Vehicles.Armament.StartVisionCounter(visionPhaseCount);
        var nextOrder = 0;
        foreach (var task in levelRoot.Descendants())
        {
            // Zero-based position in the descendant walk: the third task visited gets 2. It is
            // stored for every task and also passed to each animation's packet writes.
            var order = nextOrder++;
            _context.TaskOrder[task] = order;
            if (task is CarTask or HeliTask)
            {
                Vehicles.Armament.RegisterVision(task, visionPhases);
            }
            if (task is ConditionalContainerTask container && container.SettlesOutsideTheTick)
            {
                _containers.Add(container);
            }
            foreach (var parameter in task.Type.Parameters)
            {
                // Only string script values are scanned, and the native's name must appear with
                // its exact case.
                if (task.TryGetScriptValue(parameter.Name, out var value)
                    && value is string text
                    && text.Contains(BreakKeyNative, StringComparison.Ordinal))
                {
                    _breakReaders.Add((task, text));
                }
            }
            if (task is CutSceneTask sceneTask)
            {
                // Flags are reset from authored values. Ticks start at StartTime × 30, truncated
                // and clamped at 0: a StartTime of 0.05 gives tick 1, and a negative StartTime
                // gives 0.
                sceneTask.IsRun = sceneTask.InitialRun;
                sceneTask.IsFinished = false;
                sceneTask.Ticks = Math.Max(0, (int)(sceneTask.StartTime * Frequency));
                sceneTasks.Add(sceneTask);
            }
            // Every task's transform is captured, including timers and undeclared tasks, before
            // the checks below skip them.
            _capture.Capture(task);
            if (task is LevelTimerTask timer)
            {
                _timers.Add(timer);
                continue;
            }
            if (task is not DeclaredTask declared)
            {
                continue;
            }
            if (declared is AnimTaskTask animTask && animTask.AnimData is { } animData)
            {
                // Only anim tasks that carry AnimData get runtime state. The bound nTick and isRun
                // variables read and write this state object directly, so a script write to either
                // changes the running animation.
                var animation = new CutsceneAnimationState(declared, animTask.TargetId, order, animTask.RunExpression, animTask.InitialRun, new AnimDataProgram(animData));
                _animations.Add(animation);
                variables.BindInt(declared, "nTick", () => animation.Tick, value => animation.Tick = value, 4);
                variables.BindBool(declared, "isRun", () => animation.IsRun, value => animation.IsRun = value);
                continue;
            }
            if (declared is ConditionalSoundTask soundTask)
            {
                _sounds.Add(new CutsceneSoundState(declared, soundTask.Condition, soundTask.Sound, soundTask.Position, soundTask.IsSimple, soundTask.IsOneShot, soundTask.IsRelativeToMicrophone));
            }
            else if (string.Equals(task.Type.Name, "BinocularOverlayHolder", StringComparison.Ordinal))
            {
                // Overlay holders are recognised by their exact type name, not by their class.
                _binocularOverlayHolders.Add(declared);
            }
        }

        // The walker's runtime is filled in only when it has none, so a supplied walker that
        // already has one keeps it.
        _walker.Expressions ??= _context.Expressions;
        foreach (var animation in _animations)
        {
            // Adoption fails when the walker cannot view the task as a CutsceneRuntimeTask. Such
            // tasks stay in the lists, but their task gets no Playing link.
            if (Adopt(animation.Task) is AnimTaskTask adopted)
            {
                adopted.Playing = animation;
            }
        }
        foreach (var sound in _sounds)
        {
            if (Adopt(sound.Task) is ConditionalSoundTask adopted)
            {
                adopted.Playing = sound;
            }
            // When the walker deactivates the sound's task, its run is forced off, which sends a
            // stop event if a non-simple sound had played.
            _walker.RegisterDeactivation(sound.Task, _ => SetSoundRun(sound, false));
        }
        Vehicles.Adopt(levelRoot, visionPhases);
        // Container scripts run through the same expression runtime, with the container as their
        // context.
        _walker.ContainerScript = (container, script) => _context.Expressions.Execute(script, container);
        _walker.HoldContainer = RetainsLevelFourOutro;
        Vehicles.Ground.RestCollisionHelisOnSupport();
        foreach (var sceneTask in sceneTasks)
        {
            // Scene state is built only after the walk, once every transform is captured, so the
            // camera helper can read each scene's shots.
            var scene = new CutsceneSceneState(sceneTask, _camera.ReadShots(sceneTask));
            _scenes.Add(scene);
            sceneTask.Cutscenes = this;
            sceneTask.Playing = scene;
            // Deactivating a running scene through the walker runs its stop expression once;
            // IsFinished and Ticks are not touched.
            _walker.RegisterDeactivation(sceneTask, _ => DeactivateScene(scene));
        }
        // Containers settle first, with their start and stop scripts executed, so the activity
        // checks below see the settled gates.
        RefreshContainers(true);
        foreach (var state in _scenes)
        {
            if (!ConditionalContainerGate.IsTaskActive(state.Task))
            {
                continue;
            }
            // Without a Run expression the authored InitialRun applies; otherwise the expression
            // is evaluated with InitialRun as its fallback. The start expression is fired here
            // because TickScene fires it only on a false-to-true change.
            var run = string.IsNullOrWhiteSpace(state.Task.Run)
                ? state.Task.InitialRun
                : _context.Expressions.EvaluateCondition(state.Task.Run, state.Task.InitialRun, state.Task);
            state.Task.IsRun = run;
            if (run)
            {
                ExecuteSceneExpression(state.Task, state.Task.StartExpression);
            }
        }
        foreach (var animation in _animations)
        {
            if (!ConditionalContainerGate.IsTaskActive(animation.Task))
            {
                continue;
            }
            // Each active animation is posed at its first packet, running or not, so the opening
            // frame already shows the initial pose.
            animation.Program.SeekTo(0);
            _packets.Apply(animation.TargetId, animation.Order, animation.Program);
        }
        // Fills Frame before the first Tick.
        UpdateFrame();
    }

    public int SimulationTick => _context.SimulationTick;
    public IReadOnlyList<string> Diagnostics => _context.Diagnostics;
    public void SetTargetPoseResolver(Func<int, CutsceneTargetPose?>? resolver) => _camera.TargetPoseResolver = resolver;
    public bool IsPlaying => ActiveScene is not null;

    // Probing the break key must not leave a latched break affecting an
    // unrelated native read.
    public bool CanBreak
    {
        get
        {
            // A mirror never breaks, and nothing breaks without a running scene.
            if (Mirrored || !IsPlaying)
            {
                return false;
            }
            // A held outro container is always breakable, because the hold itself gives way once a
            // break is requested.
            if (_containers.Any(RetainsLevelFourOutro))
            {
                return true;
            }
            bool requested = _breakRequested;
            _breakRequested = true;
            try
            {
                // True when any reader on an active task evaluates truthy while the flag is on. An
                // expression that cannot be evaluated falls back to false.
                return _breakReaders.Any(reader => ConditionalContainerGate.IsTaskActive(reader.Reader)
                    && _context.Expressions.EvaluateCondition(reader.Expression, false, reader.Reader));
            }
            finally
            {
                _breakRequested = requested;
            }
        }
    }
    public CutsceneFrame? Frame { get; private set; }

    public void EnableTerminalTerrainLanding(GameTask task)
        => TerminalLandingState(task).TerminalLandingOnTerrain = true;

    public void EnableTerminalTerrainLanding(GameTask task, GameTask authoredTouchdown)
    {
        // The task is validated before the touchdown argument, so a bad heli task is reported
        // first.
        var state = TerminalLandingState(task);
        ArgumentNullException.ThrowIfNull(authoredTouchdown);
        if (!_context.TaskTransforms.TryGetValue(authoredTouchdown, out var touchdown))
        {
            throw new ArgumentException("Terminal terrain landing requires a captured touchdown task.", nameof(authoredTouchdown));
        }
        state.TerminalLandingOnTerrain = true;
        // The target is the touchdown task's captured origin position, not its current pose.
        state.TerminalLandingTarget = touchdown.OriginPosition;
    }

    private TaskTransformState TerminalLandingState(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // Requires both a captured transform and a type named exactly "Heli"; a null Type fails
        // the name check.
        if (!_context.TaskTransforms.TryGetValue(task, out var state) || !string.Equals(task.Type?.Name, "Heli", StringComparison.Ordinal))
        {
            throw new ArgumentException("Terminal terrain landing requires a captured Heli task.", nameof(task));
        }
        return state;
    }
    /// <summary>
    /// Whether this simulation is an authoritative server's replica of a
    /// client's. A mirror still evaluates its scene graph, but cannot run
    /// requested breaks or gate outcome -- the client did that already and
    /// ships the result.
    /// </summary>
    public bool Mirrored { get; set; }

    /// <summary>Pauses conditional runs and held-sound reevaluation.</summary>
    public bool Held
    {
        get => _held;
        set
        {
            // Only a false-to-true change raises SoundsHeld. Setting true while already held, or
            // releasing the hold, just stores the value.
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
    /// <summary>Raised once when pause mode begins holding current cutscene audio.</summary>
    public event Action? SoundsHeld;

    /// <summary>Writes each scene's run and finished flags in the level's
    /// scene-graph creation order -- which both sides derive identically
    /// from the same level.</summary>
    public void WriteRuns(BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Layout: a variable-length scene count, then a run bool and a finished bool per scene in
        // _scenes order.
        writer.WriteVarUInt((uint)_scenes.Count);
        foreach (var scene in _scenes)
        {
            writer.WriteBool(scene.Task.IsRun);
            writer.WriteBool(scene.Task.IsFinished);
        }
    }

    /// <summary>Reads runs written by <see cref="WriteRuns"/>; a mismatched
    /// scene count leaves the unread scenes alone.</summary>
    public void ReadRuns(ref BitReader reader)
    {
        // Every written pair is read so the stream stays aligned even past the local count. With 3
        // local scenes and 5 written, pairs 3 and 4 are read and discarded. Reading stops once the
        // reader overflows.
        var count = (int)reader.ReadVarUInt();
        // Both arrays are sized to the local scene count and start all false. They replace any
        // earlier arrays wholesale.
        var runs = new bool[_scenes.Count];
        var finished = new bool[_scenes.Count];
        for (var index = 0; index < count && !reader.IsOverflowed; index++)
        {
            var run = reader.ReadBool();
            var done = reader.ReadBool();
            if (index < runs.Length)
            {
                runs[index] = run;
                finished[index] = done;
            }
        }
        // These arrays are consulted only by TickScene, and only while Mirrored is set.
        _mirroredRuns = runs;
        _mirroredFinished = finished;
    }
    private bool[]? _mirroredRuns;
    private bool[]? _mirroredFinished;

    /// <summary>
    /// With two running active scenes, the one later in level order wins. UpdateFrame picks its
    /// scene by the same rule.
    /// </summary>
    public CutSceneTask? ActiveScene => _scenes.LastOrDefault(state => state.Task.IsRun && ConditionalContainerGate.IsTaskActive(state.Task))?.Task;
    GameTask? IMissionCutscenes.ActiveScene => ActiveScene;
    public int ActiveSceneTicks => ActiveScene?.Ticks ?? 0;
    /// <summary>
    /// On a mirror this clears any pending request instead of setting one.
    /// </summary>
    public void RequestBreak() => _breakRequested = !Mirrored;

    public void Tick()
    {
        // This counter is persisted by SaveSection.
        _context.SimulationTick++;
        // Forget that any animation ran this tick.
        foreach (var animation in _animations) animation.RanThisTick = false;
        // RanThisTick is set only in TickAnimation, so an animation not run during this walk keeps
        // the false set above.
        _walker.Tick();
        UpdateFrame();
    }

    public LevelUpdateWalker Walker => _walker;
    /// <summary>
    /// Reference comparison: true only for this instance's own walker.
    /// </summary>
    internal bool RunsIn(LevelRun level) => level == _walker;
    internal void RunAnimation(CutsceneAnimationState animation) => TickAnimation(animation);
    internal void RunSound(CutsceneSoundState sound) => TickSound(sound);
    internal void RunScene(CutsceneSceneState scene) => TickScene(scene);

    private CutsceneRuntimeTask? Adopt(GameTask task)
    {
        // On success the adopted view is pointed back at this runtime, so the task can reach its
        // state.
        if (!LevelTaskClass.TryAs<CutsceneRuntimeTask>(task, _walker, out var adopted))
        {
            return null;
        }
        adopted.Cutscenes = this;
        return adopted;
    }

    private void TickAnimation(CutsceneAnimationState animation)
    {
        // Without a Run expression the flag keeps its current value, which a script write through
        // isRun can change. With one, the current flag is the fallback.
        if (!string.IsNullOrWhiteSpace(animation.Run))
        {
            animation.IsRun = _context.Expressions.EvaluateCondition(animation.Run, animation.IsRun, animation.Task);
        }
        animation.RanThisTick = animation.IsRun;
        if (!animation.IsRun)
        {
            // A bone with no programmed output retains its current local transform.
            return;
        }
        animation.Tick++;
        // A negative program tick sends the program back to packet 0 and applies that pose first.
        // Every running tick then steps, applies and counts one packet, so the first tick after a
        // reset applies packet 0 and then the stepped packet.
        if (animation.Program.Tick < 0)
        {
            // Only a fresh activation returns to AnimData's first packet.
            animation.Program.SeekTo(0);
            _packets.Apply(animation.TargetId, animation.Order, animation.Program);
        }
        animation.Program.Step();
        _packets.Apply(animation.TargetId, animation.Order, animation.Program);
        animation.Program.CountTick();
    }

    private void TickScene(CutsceneSceneState state)
    {
        var task = state.Task;
        // The task's children run before its own run flag is updated.
        _walker.RunChildren(task);
        // Captured after the children run but before reset and run evaluation. Comparing it with
        // the new flag decides the start and stop expressions below.
        var wasRunning = task.IsRun;
        // A true reset zeroes Ticks and unlatches IsFinished. An empty or false reset expression
        // changes nothing.
        if (_context.Expressions.EvaluateCondition(task.Reset, false, task))
        {
            task.Ticks = 0;
            task.IsFinished = false;
        }
        // On a mirror, the scene's index in _scenes is its slot in the received arrays. Off a
        // mirror, -1 selects the local path.
        var frame = Mirrored ? _scenes.IndexOf(state) : -1;
        if (frame >= 0)
        {
            // The client decided and ships it instead of re-deriving.
            task.IsRun = _mirroredRuns is { } runs && frame < runs.Length && runs[frame];
            // A slot past the received arrays, or a read before any ReadRuns, means not running.
            // This path can set IsFinished but never clears it.
            if (_mirroredFinished is { } finished && frame < finished.Length && finished[frame])
            {
                task.IsFinished = true;
            }
        }
        else
        {
            // A scene with no explicit run expression is stoppable exactly
            // once from its initial flag. Finishing remains latched until the
            // reset expression occurs, so a naturally ended scene cannot
            // instantly restart merely because its run flag is true.
            var shouldRun = string.IsNullOrWhiteSpace(task.Run) ? task.InitialRun && !task.IsFinished : _context.Expressions.EvaluateCondition(task.Run, false, task);
            // Holding finishes a scene that runs or would run.
            if (Held && (shouldRun || wasRunning)) task.IsFinished = true;
            // A held scene never runs, so a scene running when the hold began stops and gets its
            // stop expression below.
            task.IsRun = !Held && shouldRun;
        }
        // The start expression fires only on a false-to-true change, including one caused by
        // mirrored data.
        if (!wasRunning && task.IsRun)
        {
            ExecuteSceneExpression(task, task.StartExpression);
        }
        if (task.IsRun)
        {
            // The total length comes from the scene's shots, scaled by the task's TimeScale.
            var totalSeconds = state.TotalTime(task.TimeScale);
            // Natural ending is a task-local completion, not a quit: the
            // run flag remains true; only IsFinished stops the scene.
            if (task.Ticks / (double)Frequency > totalSeconds)
            {
                // With a total of 2.0 seconds the cap is tick 60. At tick 61 (about 2.033 s) Ticks
                // clamps to 60 and IsFinished latches; a time exactly equal to the total does not
                // finish.
                task.Ticks = Math.Max(0, (int)(Frequency * totalSeconds));
                task.IsFinished = true;
            }
            // Records the tick this frame is drawn at, before the advance below.
            state.FrameTicks = task.Ticks;
            // An empty TimeDelta steps one tick. Otherwise the seconds are multiplied by 30 and
            // truncated toward zero: 0.05 steps 1, 0.02 steps 0 (frozen), and a negative delta
            // rewinds down to the clamp at 0.
            var deltaTicks = string.IsNullOrWhiteSpace(task.TimeDelta)
                ? 1
                : (int)(_context.Expressions.EvaluateSingle(task.TimeDelta, 0f, task) * Frequency);
            task.Ticks = Math.Max(0, task.Ticks + deltaTicks);
        }
        // Fires for any running-to-stopped change, whether it came from the run expression, the
        // hold or mirrored data.
        if (wasRunning && !task.IsRun)
        {
            ExecuteSceneExpression(task, task.StopExpression);
        }
    }

    private void DeactivateScene(CutsceneSceneState state)
    {
        // Only a running scene is stopped, so a second deactivation does nothing.
        if (!state.Task.IsRun) return;
        state.Task.IsRun = false;
        ExecuteSceneExpression(state.Task, state.Task.StopExpression);
    }

    private void TickSound(CutsceneSoundState sound)
    {
        // A condition that cannot be evaluated counts as not running. Children run after the
        // sound's state has changed.
        var run = _context.Expressions.EvaluateCondition(sound.Condition, false, sound.Task);
        SetSoundRun(sound, run);
        _walker.RunChildren(sound.Task);
    }

    // A sound whose run condition names the cutscene (`CutScene_156.isRun...`)
    // or is a simple sound with a truthy literal is scene dialogue: held
    // output silences it. Any other sound keeps playing through a held cutscene.
    private static bool IsSceneSound(CutsceneSoundState sound)
    {
        // The "CutScene" test ignores case, so "cutscene_3.isRun" counts. The literal test is
        // exact after trimming, so "True" does not.
        var text = sound.Condition.Trim();
        return text.Contains("CutScene", StringComparison.OrdinalIgnoreCase)
            || sound.Simple && (text == "1" || text == "TRUE" || text == "true");
    }

    private void SetSoundRun(CutsceneSoundState sound, bool run)
    {
        // Only changes act, so repeated calls with the same value send no events.
        if (run == sound.IsRun) return;
        sound.IsRun = run;
        if (run)
        {
            // A held cutscene does not restart its dialogue lines.
            if (_held && IsSceneSound(sound))
            {
                // The sound is marked played without starting, so a held one-shot dialogue line
                // will not play later.
                sound.HasPlayed = true;
                return;
            }
            // One-shot sounds start at most once; other sounds start on every false-to-true
            // change.
            if (!sound.OneShot || !sound.HasPlayed)
            {
                sound.HasPlayed = true;
                // Simple and microphone-relative sounds carry no position. The last argument flags
                // simple sounds.
                _soundChanged?.Invoke(new CutsceneSoundEvent(sound.Task, sound.Sound, sound.Simple || sound.RelativeToMicrophone ? null : sound.Position, true, sound.Simple));
            }
        }
        else if (!sound.Simple && sound.HasPlayed)
        {
            // Stop events go only to non-simple sounds that have played, so a simple sound is
            // never stopped here.
            _soundChanged?.Invoke(new CutsceneSoundEvent(sound.Task, sound.Sound, sound.RelativeToMicrophone ? null : sound.Position, false, false));
        }
    }
    // Level four's outro container (AreaActivate_156.nActive &&
    // !HumanPlayer_0.isDead) is held while its end brief plays, unless a
    // break was requested.
    private bool RetainsLevelFourOutro(ConditionalContainerTask container)
    {
        // Every test must pass: no pending break, a running container with this id and this exact
        // trimmed condition, and the player-alive expression true. That expression is evaluated
        // with no task context and a fallback of true.
        if (_breakRequested || !container.IsRun || container.Id != 3902
            || !string.Equals(container.Condition.Trim(), "AreaActivate_156.nActive && !HumanPlayer_0.isDead", StringComparison.Ordinal)
            || !_context.Expressions.EvaluateCondition("!HumanPlayer_0.isDead", true, null))
        {
            return false;
        }
        // Only the LevelFourEndBrief scene retains the outro -- not other level-four cutscenes.
        foreach (var task in _scenes)
        {
            // Only a running scene with this id counts, and the container may be its ancestor at
            // any depth.
            if (task.Task.Id != 2222 || !task.Task.IsRun)
            {
                continue;
            }
            for (var owner = task.Task.Parent; owner is not null; owner = owner.Parent)
            {
                if (owner == container)
                {
                    return true;
                }
            }
        }
        return false;
    }

    // A cutscene state expression may both update its latch and invoke a
    // script native (for instance CutSceneEndState). Those natives belong to
    // this scene, not to a separately evaluated script last in its branch.
    private void ExecuteSceneExpression(CutSceneTask scene, string expression)
    {
        // Empty expressions are skipped. The scene is the evaluation context, so any native the
        // expression invokes runs against it.
        if (string.IsNullOrWhiteSpace(expression)) return;
        _context.Expressions.Execute(expression, scene);
    }
    private QvmValue? InvokeNative(string name, ScriptArguments arguments)
    {
        // Answered from the local flag and never from the host: 1 while a break is requested,
        // otherwise 0.
        if (string.Equals(name, BreakKeyNative, StringComparison.Ordinal))
        {
            return QvmValue.FromInt32(_breakRequested ? 1 : 0);
        }
        var value = _hostNative?.Invoke(name, arguments);
        // When there is no host or it returns null, these four natives report 1 and any other
        // native returns null.
        return value ?? (name is "Game_CutsceneDelete" or "MenuManager_SetEnabled"
            or "Game_DisableMusic" or "Game_EnableMusic" ? QvmValue.FromInt32(1) : null);
    }
    private void UpdateFrame()
    {
        var state = _scenes.LastOrDefault(item => item.Task.IsRun && ConditionalContainerGate.IsTaskActive(item.Task));
        // A running scene without shots produces no frame.
        if (state is null || state.Shots.Count == 0)
        {
            Frame = null;
            return;
        }
        // Time uses FrameTicks when set, else the current Ticks; FrameTicks 45 gives 1.5 seconds.
        // The overlay flag is copied onto the built frame with a with-expression.
        Frame = _camera.BuildFrame(state, (state.FrameTicks ?? state.Task.Ticks) / (double)Frequency) is { } frame
            ? frame with { BinocularOverlayVisible = IsBinocularOverlayVisible() }
            : null;
    }

    private bool IsBinocularOverlayVisible()
    {
        foreach (var task in _binocularOverlayHolders)
        {
            // Any active holder whose Visible expression is true shows the overlay. Missing text
            // is read as empty and evaluates with a false fallback.
            if (ConditionalContainerGate.IsTaskActive(task)
                && _context.Expressions.EvaluateCondition(DeclaredTaskValues.TextOrEmpty(task, "Visible expression"), false, task))
                return true;
        }
        return false;
    }

    internal IReadOnlyList<CutsceneAnimationState> AnimationsForTesting => _animations;
    internal IReadOnlyDictionary<int, TaskTransformState> TransformsForTesting => _context.Transforms;
    internal IReadOnlyDictionary<GameTask, TaskTransformState> TaskTransformsForTesting => _context.TaskTransforms;
    internal IReadOnlyDictionary<GameTask, CutsceneAttachmentState> AttachmentsForTesting => _attachments.All;
    internal void RunEveryAnimationForTesting()
    {
        foreach (var animation in _animations)
        {
            // An empty Run makes TickAnimation keep the forced true flag on every tick.
            animation.Run = string.Empty;
            animation.InitialRun = true;
            animation.IsRun = true;
        }
    }

    /// <summary>
    /// Entries come in a fixed order: containers, scenes, timers, animations, sounds, then every
    /// captured transform. Containers, timers and transform states save themselves; the others use
    /// closures that serve both saving and loading.
    /// </summary>
    public IEnumerable<KeyValuePair<GameTask, ISavedState>> SavedStates(ObjectCollisionIndex solids)
    {
        foreach (var state in _containers)
        {
            yield return new KeyValuePair<GameTask, ISavedState>(state, state);
        }
        foreach (var scene in _scenes)
        {
            yield return new KeyValuePair<GameTask, ISavedState>(scene.Task, new ExchangedState(exchange =>
            {
                // Each field passes through the exchange and takes back what it returns, so one
                // closure covers both directions.
                scene.Task.IsRun = exchange.Bool(scene.Task.IsRun);
                scene.Task.IsFinished = exchange.Bool(scene.Task.IsFinished);
                scene.Task.Ticks = exchange.Int(scene.Task.Ticks);
                scene.LastShotIndex = exchange.Int(scene.LastShotIndex);
                scene.FrameTicks = exchange.Int(scene.FrameTicks);
            }));
        }
        foreach (var timer in _timers)
        {
            yield return new KeyValuePair<GameTask, ISavedState>(timer, timer);
        }
        foreach (var animation in _animations)
        {
            yield return new KeyValuePair<GameTask, ISavedState>(animation.Task, new ExchangedState(exchange =>
            {
                animation.Run = exchange.Text(animation.Run);
                animation.InitialRun = exchange.Bool(animation.InitialRun);
                animation.IsRun = exchange.Bool(animation.IsRun);
                animation.RanThisTick = exchange.Bool(animation.RanThisTick);
                animation.Tick = exchange.Int(animation.Tick);
                // The program tick and channel values always pass through the exchange but are
                // applied only when reading. At most the first 34 channels are written back, and
                // extra saved channels are ignored.
                var completedPackets = exchange.Int(animation.Program.Tick);
                var channels = exchange.Run(animation.Program.Channels.ToArray(), (exchange, value) => exchange.Real(value));
                if (exchange.IsReading)
                {
                    animation.Program.RestoreTick(completedPackets);
                    for (var index = 0; index < channels.Length && index < 34; index++)
                    {
                        animation.Program.WriteChannel(index, channels[index]);
                    }
                }
            }));
        }
        foreach (var sound in _sounds)
        {
            yield return new KeyValuePair<GameTask, ISavedState>(sound.Task, new ExchangedState(exchange =>
            {
                // The old values let loading emit the matching audio. A played running sound that
                // loads stopped gets a stop event. A stopped sound that loads running and played
                // gets a start event unless it is held scene dialogue. Simple sounds get neither.
                var oldRun = sound.IsRun;
                var oldPlayed = sound.HasPlayed;
                var run = exchange.Bool(sound.IsRun);
                var played = exchange.Bool(sound.HasPlayed);
                if (!exchange.IsReading) return;
                sound.IsRun = run;
                sound.HasPlayed = played;
                if (sound.Simple) return;
                if (oldRun && oldPlayed && !run)
                {
                    _soundChanged?.Invoke(new CutsceneSoundEvent(sound.Task, sound.Sound, sound.RelativeToMicrophone ? null : sound.Position, false, false));
                }
                else if (!oldRun && run && played && (!_held || !IsSceneSound(sound)))
                {
                    _soundChanged?.Invoke(new CutsceneSoundEvent(sound.Task, sound.Sound, sound.RelativeToMicrophone ? null : sound.Position, true, false));
                }
            }));
        }
        // Transform states of every captured task are saved last, keyed by their task.
        foreach (var item in _context.TaskTransforms)
        {
            yield return new KeyValuePair<GameTask, ISavedState>(item.Key, item.Value);
        }
    }
    public ISaveSection SaveSection => new ExchangedSection("Igi1LevelWalk", exchange =>
    {
        // Only the simulation tick counter lives in this section.
        _context.SimulationTick = exchange.Int(_context.SimulationTick);
    });
    public QvmValue? TryInvokeNative(string name, ScriptArguments arguments) => InvokeNative(name, arguments);
    internal CutsceneFrame? EvaluateSceneFrame(CutSceneTask scene, double time)
        => _scenes.FirstOrDefault(item => item.Task == scene) is { } state ? _camera.BuildFrame(state, time) : null;
    /// <summary>
    /// Ends the break request, so each request is visible to at most one round of expression
    /// evaluation.
    /// </summary>
    public void FinishExpressionTick() => _breakRequested = false;
    public bool TryGetDrawTransform(GameTask task, out Vector3d position, out Matrix3f orientation) => Vehicles.Draw.TryGetDrawTransform(task, out position, out orientation);
    public bool TryGetDynamicVelocity(GameTask task, out Vector3d velocity) => Vehicles.Draw.TryGetDynamicVelocity(task, out velocity);
    public bool TryGetPlacementDrawTransform(GameTask task, Vector3d placementPosition, Matrix3f placementOrientation, out Vector3d position, out Matrix3f orientation) => Vehicles.Draw.TryGetPlacementDrawTransform(task, placementPosition, placementOrientation, out position, out orientation);
    public bool TryGetPlacementDrawTransform(WorldPlacement placement, out Vector3d position, out Matrix3f orientation) => Vehicles.Draw.TryGetPlacementDrawTransform(placement, out position, out orientation);
    public bool Claims(WorldPlacement placement) => Vehicles.Draw.Claims(placement);
    public bool TryGetRotorDrawState(WorldPlacement placement, out RotorDrawState draw) => Vehicles.Draw.TryGetRotorDrawState(placement, out draw);
    public bool TryGetAttachedDrawTransform(GameTask task, out Vector3d position, out Matrix3f orientation) => _attachments.TryGetAttachedDrawTransform(task, out position, out orientation);
    public bool TryAttachActorToTask(GameTask task, GameTask parent, Vector3d position, Matrix3f orientation) => _attachments.TryAttachActorToTask(task, parent, position, orientation);
    public void SetPlatformPose(GameTask platform, Vector3d position, Matrix3f orientation) => _attachments.SetPlatformPose(platform, position, orientation);
    public bool TryGetAttachmentParent(GameTask task, out GameTask parent) => _attachments.TryGetAttachmentParent(task, out parent);
    public bool TryDetachInactiveAttachment(GameTask task) => _attachments.TryDetachInactiveAttachment(task);
    public bool AdvanceAttachedActor(GameTask task, Vector3f rootMotion) => _attachments.AdvanceAttachedActor(task, rootMotion);

    private void RefreshContainers(bool executeTransitions)
    {
        // Declared outside the loop and overwritten by each Refresh; only the current container's
        // value is used.
        var shouldRun = false;
        foreach (var container in _containers)
        {
            // The retained outro container's expression is not evaluated.
            if (RetainsLevelFourOutro(container)) continue;
            // Refresh reports whether the container's run state changed, and IsActive then mirrors
            // IsRun. When transitions are enabled, a change executes RunAtStart or RunAtStop with
            // the container as context.
            var changed = container.Refresh(out shouldRun);
            container.IsActive = container.IsRun;
            if (changed && executeTransitions)
            {
                _context.Expressions.Execute(shouldRun ? container.RunAtStart : container.RunAtStop, container);
            }
        }
    }
}
