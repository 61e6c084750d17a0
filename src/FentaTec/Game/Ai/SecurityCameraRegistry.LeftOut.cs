using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.World;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Ai;

/// <summary>
/// The level's security cameras: the <c>SCamera</c> tasks that watch a beam, and
/// the <c>SCameraControl</c> switches that decide whether their detection holds.
/// </summary>
public sealed class SecurityCameraRegistry : ILevelReset
{
    /// <summary>A detection switch, and the expression its task publishes of it.</summary>
    private sealed record Control(
        DeclaredTask Task, string Expression, Func<bool> IsExploded)
    {
        /// <summary>The task's published <c>isDetection</c>.</summary>
        public bool IsDetection { get; set; }
    }

    private readonly List<SecurityCamera> _cameras = new();
    private readonly Dictionary<GameTask, SecurityCamera> _byTask = new();
    /// <summary>
    /// Index in _cameras at collect time; it also picks the slot in the replicated array, so host
    /// and client must collect in the same order.
    /// </summary>
    private readonly Dictionary<SecurityCamera, int> _order = new();
    private ReplicatedCamera[]? _mirror;
    private readonly List<Control> _controls = new();
    private readonly LevelExpressionRuntime _expressions;
    private readonly WorldTraceCast? _sight;
    private readonly List<SecurityCameraSubject> _subjects = new();
    /// <summary>
    /// Empty until MarkLevelStart runs, so a reset before it restores no switches.
    /// </summary>
    private bool[] _controlsAtStart = Array.Empty<bool>();

    /// <summary>The key the player's subject carries in a pass's list.</summary>
    public static readonly object PlayerKey = new();

    private SecurityCameraRegistry(LevelExpressionRuntime expressions, WorldTraceCast? sight)
    {
        _expressions = expressions;
        _sight = sight;
    }

    /// <summary>The level's cameras.</summary>
    public IReadOnlyList<SecurityCamera> Cameras => _cameras;

    /// <summary>The number of detection switches.</summary>
    public int ControlCount => _controls.Count;

    /// <summary>
    /// Whether the cameras follow a host's replicated state instead of measuring
    /// their own.
    /// </summary>
    public bool Mirrored { get; set; }

    /// <summary>Whether every camera and switch is held off.</summary>
    public bool SwitchedOff { get; set; }

    /// <summary>Destroys a mirrored camera the host reports exploded.</summary>
    public Action<SecurityCamera>? MirroredDestruction { get; set; }

    /// <summary>
    /// The cameras' states for the wire, at most 128 of them, or
    /// <see langword="null"/> where the level has none.
    /// </summary>
    public ReplicatedCamera[]? Replicate()
    {
        if (_cameras.Count == 0)
        {
            return null;
        }

        // Capped at 128; cameras past that are never sent, and a mirrored client leaves them
        // unticked.
        ReplicatedCamera[] states = new ReplicatedCamera[Math.Min(_cameras.Count, 128)];
        for (int index = 0; index < states.Length; index++)
        {
            states[index] = _cameras[index].Replicate();
        }

        return states;
    }

    /// <summary>Takes the host's camera states for the mirrored cameras to follow.</summary>
    public void Mirror(ReplicatedCamera[]? states)
    {
        _mirror = states;
    }

    /// <summary>
    /// Implements <see cref="ILevelReset"/>.
    /// </summary>
    public void MarkLevelStart()
    {
        foreach (SecurityCamera camera in _cameras)
        {
            camera.MarkLevelStart();
        }

        // Taken by position, which matches because _controls never changes after Build.
        _controlsAtStart = _controls.Select(c => c.IsDetection).ToArray();
    }

    /// <summary>
    /// Implements <see cref="ILevelReset.ResetToLevelStart"/>.
    /// </summary>
    public void ResetToLevelStart(ObjectCollisionIndex solids)
    {
        foreach (SecurityCamera camera in _cameras)
        {
            camera.ResetToLevelStart();
        }

        // Bounded by both lengths in case the reset comes before a snapshot has been taken.
        for (int index = 0; index < _controls.Count && index < _controlsAtStart.Length; index++)
        {
            _controls[index].IsDetection = _controlsAtStart[index];
        }

        // A stale host snapshot is dropped so mirrored cameras wait for fresh state after a reset.
        _mirror = null;
    }

    /// <summary>
    /// Builds the registry from the engine's variable store.
    /// </summary>
    /// <param name="root">The declared task tree.</param>
    /// <param name="variables">The script-variable store to bind the outputs to.</param>
    /// <param name="sight">
    /// The level's collision traces, handed to each camera's sighting. Omitted,
    /// nothing blocks sight.
    /// </param>
    public static SecurityCameraRegistry Build(
        GameTask root, ScriptVarRegistry variables, WorldTraceCast? sight = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(variables);

        SecurityCameraRegistry registry = new(new LevelExpressionRuntime(variables, null), sight);
        registry.Collect(root, variables);
        return registry;
    }

    /// <summary>
    /// Reads each camera's placement: the housing and the head are separate
    /// model instances of one task, and the head is the one whose orientation
    /// track turns, so the bind is made against its file.
    /// </summary>
    /// <param name="placements">The level scene triplet's placements.</param>
    public void BindScene(IEnumerable<WorldPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(placements);
        foreach (WorldPlacement placement in placements)
        {
            // The housing shares the task, so only the instance named as the head is bound.
            if (_byTask.TryGetValue(placement.Owner, out SecurityCamera? camera)
                && string.Equals(placement.Instance.Name, camera.HeadModelName,
                    StringComparison.OrdinalIgnoreCase))
            {
                camera.Bind(placement);
            }
        }
    }

    /// <summary>
    /// Binds each camera's task to the walker: the camera looks over the frame's
    /// subjects, its children run, and its power is read back from its condition.
    /// Each switch's task runs what was bound to it before, or its children, and
    /// then updates its detection.
    /// </summary>
    /// <param name="walker">The level's behaviour-tree walker.</param>
    /// <param name="scan">
    /// The frame's subject scan: the player and the level's actors as they stand
    /// when the tree runs. Consulted once per camera.
    /// </param>
    /// <param name="ticked">Notified once per camera, after the tree and after power.</param>
    public void AttachTo(LevelUpdateWalker walker, Func<SecurityCameraScan> scan,
        Action<SecurityCamera>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(walker);
        ArgumentNullException.ThrowIfNull(scan);
        foreach (SecurityCamera camera in _cameras)
        {
            walker.Bind(camera.Task, task =>
            {
                // The camera looks first, then its own task tree runs.
                TickLens(camera, BuildSubjects(scan()));
                walker.RunChildren(task);

                // Power arrives through the camera's on expression.
                UpdatePower(camera);
                ticked?.Invoke(camera);
            });
        }

        // A switch keeps whatever was already bound to its task and runs it in
        // place of its children.
        foreach (Control control in _controls)
        {
            // The existing binding is captured before it is replaced; calling AttachTo twice would
            // wrap the wrapper.
            Action<GameTask>? terminal = walker.TryGetBound(control.Task, out Action<GameTask>? bound)
                ? bound : null;
            walker.Bind(control.Task, task =>
            {
                if (terminal is not null)
                {
                    terminal(task);
                }
                else
                {
                    walker.RunChildren(task);
                }

                // Detection is updated after the switch's own work, so its children see the
                // previous value.
                UpdateDetection(control);
            });
        }
    }

    /// <summary>
    /// Runs one update of every camera that still has power, against the
    /// player and whichever subjects the caller has lined up as soldiers.
    /// </summary>
    /// <param name="targetFeet">The player's feet.</param>
    /// <param name="targetCrouching">Whether the player is crouching.</param>
    /// <param name="targetAlive">Whether the player is a live body the camera may sight.</param>
    public void Tick(Vector3d targetFeet, bool targetCrouching, bool targetAlive) =>
        Tick(targetFeet, targetCrouching, targetAlive, playerOnCamerasSide: false,
            Array.Empty<SecurityCameraSubject>());

    /// <summary>
    /// Runs one camera-tree pass inline, for a caller that runs level tasks
    /// directly rather than through the walker.
    /// </summary>
    public void Tick(SecurityCameraScan scan)
    {
        // Checked before anything is cleared or built, so a null soldier list throws up front.
        ArgumentNullException.ThrowIfNull(scan.Soldiers);
        IReadOnlyList<SecurityCameraSubject> subjects = BuildSubjects(scan);
        foreach (SecurityCamera camera in _cameras)
        {
            TickLens(camera, subjects);
            UpdatePower(camera);
        }

        foreach (Control control in _controls)
        {
            UpdateDetection(control);
        }
    }

    /// <summary>
    /// Runs one update of every camera that still has power, against the
    /// player and whichever subjects the caller has lined up as soldiers.
    /// </summary>
    /// <param name="targetFeet">The player's feet.</param>
    /// <param name="targetCrouching">Whether the player is crouching.</param>
    /// <param name="targetAlive">Whether the player is a live body the camera may sight.</param>
    /// <param name="playerOnCamerasSide">Whether the player belongs to the cameras' side.</param>
    /// <param name="soldiers">
    /// The subjects the camera sights besides the player: a soldier is watched
    /// where it stands.
    /// </param>
    public void Tick(
        Vector3d targetFeet, bool targetCrouching, bool targetAlive,
        bool playerOnCamerasSide, IReadOnlyList<SecurityCameraSubject> soldiers)
    {
        ArgumentNullException.ThrowIfNull(soldiers);
        Tick(new SecurityCameraScan(targetFeet, targetCrouching, targetAlive,
            playerOnCamerasSide, soldiers, null));
    }

    /// <summary>
    /// One camera, given this frame's condition: a mirrored client's camera is told
    /// the host's sighting instead of measuring its own, so the two agree.
    /// </summary>
    private void TickLens(SecurityCamera camera, IReadOnlyList<SecurityCameraSubject> subjects)
    {
        if (!Mirrored)
        {
            camera.Tick(camera.IsPowered, subjects, _sight);
            return;
        }

        // The indexer throws for a camera that is not in the order map; every collected camera is
        // in it.
        int order = _order[camera];
        ReplicatedCamera[]? mirror = _mirror;
        // With no snapshot, or too few entries, the camera is left as it was this tick.
        if (mirror is null || order >= mirror.Length)
        {
            return;
        }

        ReplicatedCamera state = mirror[order];
        // The destroy callback fires only on a change to exploded, so a copy already exploded is
        // not destroyed twice.
        if ((state.Flags & ReplicatedCameraCondition.Exploded) != 0 && !camera.IsExploded
            && MirroredDestruction is { } destroy)
        {
            // The host reports the camera exploded; the client destroys its own copy.
            destroy(camera);
        }

        camera.TickMirrored(in state);
    }

    /// <summary>
    /// Sets a camera's power from its on expression; an exploded camera, or a
    /// registry switched off, has none. A mirrored client's camera takes its
    /// power from the host's wire instead, its own flag untouched.
    /// </summary>
    private void UpdatePower(SecurityCamera camera)
    {
        if (Mirrored)
        {
            return;
        }

        if (camera.IsExploded || SwitchedOff)
        {
            camera.IsPowered = false;
            return;
        }

        // A blank expression leaves power where it was rather than turning it off.
        if (!string.IsNullOrWhiteSpace(camera.OnExpression))
        {
            camera.IsPowered = _expressions.EvaluateCondition(camera.OnExpression, fallback: false,
                context: camera.Task);
        }
    }

    /// <summary>
    /// Sets a switch's published detection flag from its expression; an exploded
    /// switch, or a registry switched off, detects nothing.
    /// </summary>
    private void UpdateDetection(Control control)
    {
        if (control.IsExploded() || SwitchedOff)
        {
            control.IsDetection = false;
            return;
        }

        // A blank detection expression likewise leaves the flag unchanged.
        if (!string.IsNullOrWhiteSpace(control.Expression))
        {
            control.IsDetection = _expressions.EvaluateCondition(control.Expression, fallback: false,
                context: control.Task);
        }
    }

    /// <summary>
    /// The pass's subjects: the player first, then the scan's partners and
    /// soldiers, then every camera, live until it is exploded.
    /// </summary>
    private List<SecurityCameraSubject> BuildSubjects(SecurityCameraScan scan)
    {
        // The list is reused each pass, so the one returned is only good until the next pass
        // builds it again.
        _subjects.Clear();
        _subjects.Add(SecurityCameraScan.PlayerSubject(
            PlayerKey, scan.TargetFeet, scan.TargetCrouching, scan.PlayerOnCamerasSide,
            scan.TargetAlive));
        IReadOnlyList<SecurityCameraSubject>? partners = scan.Partners;
        if (partners is not null)
        {
            _subjects.AddRange(partners);
        }

        _subjects.AddRange(scan.Soldiers);
        foreach (SecurityCamera other in _cameras)
        {
            // Every camera, including the one that is looking, is added with its own task; each
            // stays live until it explodes.
            _subjects.Add(new SecurityCameraSubject(
                other, other.HolderPositionUnits, true, !other.IsExploded,
                other.Task, null));
        }

        return _subjects;
    }

    /// <summary>
    /// Destroys the camera, as a bullet that strikes its housing is meant to.
    /// </summary>
    /// <param name="task">The camera's task.</param>
    /// <returns>
    /// Whether this call destroyed the camera: a camera already exploded is
    /// not destroyed again.
    /// </returns>
    public bool Destroy(GameTask task)
    {
        if (!_byTask.TryGetValue(task, out SecurityCamera? camera) || camera.IsExploded)
        {
            return false;
        }

        camera.Destroy();
        return true;
    }

    /// <summary>
    /// The camera bound to a task, for a consumer that reads its published
    /// state.
    /// </summary>
    public bool TryGetCamera(GameTask task, out SecurityCamera camera)
    {
        ArgumentNullException.ThrowIfNull(task);
        return _byTask.TryGetValue(task, out camera!);
    }

    /// <summary>
    /// The presented orientation of a placement that is a camera's head,
    /// where it is one.
    /// </summary>
    /// <param name="placement">The instance.</param>
    /// <param name="tickFraction">The render fraction.</param>
    /// <param name="smooth">Whether the turn is smoothed.</param>
    /// <param name="orientation">The head's orientation, or the default.</param>
    public bool TryGetHeadOrientation(WorldPlacement placement, float tickFraction, bool smooth,
        out Matrix3f orientation)
    {
        if (_byTask.TryGetValue(placement.Owner, out SecurityCamera? camera)
            && string.Equals(placement.Instance.Name, camera.HeadModelName,
                StringComparison.OrdinalIgnoreCase))
        {
            orientation = camera.PresentedOrientation(tickFraction, smooth);
            return true;
        }

        orientation = default;
        return false;
    }

    private void Collect(GameTask task, ScriptVarRegistry variables)
    {
        if (task is DeclaredTask camera
            && string.Equals(task.Type.Name, "SCamera", StringComparison.Ordinal))
        {
            SecurityCamera bound = new(camera);
            // The order is the count before Add, so it equals this camera's index in _cameras.
            _order[bound] = _cameras.Count;
            _cameras.Add(bound);
            _byTask[task] = bound;

            variables.BindBool(task, "isDetection",
                () => bound.IsDetection, value => bound.IsDetection = value);
            variables.BindBool(task, "isLastDetection",
                () => bound.IsLastDetection, value => bound.IsLastDetection = value);
            variables.BindInt(task, "nDetectionTime",
                () => bound.DetectionTime, value => bound.DetectionTime = value, 4);

            // Setting the flag from script destroys the camera.
            variables.BindBool(task, "isExploded",
                () => bound.IsExploded, value =>
                {
                    // Writing false is ignored: script can explode a camera but cannot restore it.
                    if (value)
                    {
                        bound.Destroy();
                    }
                });
        }
        else if (task is DeclaredTask control
            && string.Equals(task.Type.Name, "SCameraControl", StringComparison.Ordinal))
        {
            // The switch reads its own exploded flag back through the variable store.
            string explodedSymbol = $"{control.Name}.isExploded";
            // The exploded flag is read through the store on each call rather than cached, so
            // script writes show up at once.
            Control detection = new(control, DeclaredTaskValues.TextTrimmed(control, "Detection Expression"),
                IsExploded: () => variables.TryRead(explodedSymbol, out QvmValue exploded)
                    && exploded.ToInt32() != 0);
            _controls.Add(detection);
            variables.BindBool(task, "isDetection",
                () => detection.IsDetection, value => detection.IsDetection = value);
        }

        foreach (GameTask child in task.Children)
        {
            Collect(child, variables);
        }
    }
}
