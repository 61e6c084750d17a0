using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Saves;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;
using VarValue = FentaTec.Scripting.Runtime.QvmValue;

namespace FentaTec.Game.Ai;

/// <summary>
/// Binds IGI's security-camera tasks to their live state: <c>isDetection</c>, <c>isLastDetection</c>, <c>nDetectionTime</c> and
/// <c>isExploded</c>. Each camera owns an independent <see cref="SecurityCamera"/> sensor, with the coupling points that sensor needs
/// (power, soldiers, the player) closed over here, and the script's destructors destroy a camera through <see cref="Destroy"/>.
/// </summary>
public sealed class SecurityCameraRegistry : ILevelReset, ISavedStateSource
{
    // The host's camera states for the current tick, used in place of simulating while mirrored.
    private ReplicatedCamera[]? _mirror;
    /// <summary>
    /// Set by AttachTo; until then the walk-driven paths do nothing and the task bodies fall back
    /// to running their children.
    /// </summary>
    private Func<SecurityCameraScan>? _scan;
    private Action<SecurityCamera>? _ticked;

    // Evaluates a camera's "On"/"Detection" computed expressions against the live variable tree; the sensor doesn't own one.
    private readonly LevelExpressionRuntime _expressions;

    /// <summary>
    /// Null when the level has no line-of-sight core, and every camera then sees without obstacles.
    /// </summary>
    private readonly WorldTraceCast? _sight;

    private readonly List<SecurityCamera> _cameras = new();
    private readonly Dictionary<GameTask, SecurityCamera> _byTask = new();

    // Position in _cameras, which is the camera's index in the replicated states.
    private readonly Dictionary<SecurityCamera, int> _order = new();
    /// <summary>
    /// Detection panels in script order, index-aligned with _controlsAtStart.
    /// </summary>
    private readonly List<ControlState> _controls = new();

    // What the detection panels were when the level start was marked, for the reset.
    private bool[] _controlsAtStart = Array.Empty<bool>();

    /// <summary>
    /// One list reused on every tick, so a tick's subject list is only valid until the next
    /// BuildSubjects call.
    /// </summary>
    private readonly List<SecurityCameraSubject> _subjects = new();

    /// <summary>The key the player subject is listed under.</summary>
    public static readonly object PlayerKey = new();

    private SecurityCameraRegistry(LevelExpressionRuntime expressions, WorldTraceCast? sight)
    {
        _expressions = expressions;
        _sight = sight;
    }

    public IReadOnlyList<SecurityCamera> Cameras => _cameras;

    /// <summary>How many security-camera controls the level declares.</summary>
    public int ControlCount => _controls.Count;

    /// <summary>
    /// <c>true</c> while the cameras are presented from a host's states rather than simulated: <see cref="Tick"/> then applies
    /// what <see cref="Mirror"/> last supplied through <see cref="SecurityCamera.TickMirrored"/> and leaves power alone.
    /// </summary>
    public bool Mirrored { get; set; }

    /// <summary>Every camera is <see cref="SecurityCamera.IsPowered">de-powered</see> while this is set.</summary>
    public bool SwitchedOff { get; set; }

    /// <summary>The host's camera states this tick, in <see cref="Cameras"/> order, or <see langword="null"/> when the level has none.</summary>
    public ReplicatedCamera[]? Replicate()
    {
        // Gives null rather than an empty array, so a client sees no camera states at all for a
        // level without cameras.
        if (_cameras.Count == 0)
            return null;

        // No more than 128 cameras are replicated.
        var states = new ReplicatedCamera[Math.Min(_cameras.Count, 128)];
        // Cameras past the 128th are not sent, and a mirrored tick leaves them untouched because
        // their order is past the states' length.
        for (var index = 0; index < states.Length; index++)
            states[index] = _cameras[index].Replicate();
        return states;
    }

    /// <summary>Sets the host's camera states that a <see cref="Mirrored"/> tick applies.</summary>
    public void Mirror(ReplicatedCamera[]? states)
        => _mirror = states;

    /// <summary>Marks each camera's current state as the level start, for <see cref="ResetToLevelStart"/>.</summary>
    public void MarkLevelStart()
    {
        foreach (var camera in _cameras)
            camera.MarkLevelStart();
        // Snapshots only IsDetection, because a panel's exploded flag is read live from the
        // variables and is not kept here.
        _controlsAtStart = _controls.Select(c => c.IsDetection).ToArray();
    }

    /// <summary>
    /// <see cref="SecurityCamera.ResetToLevelStart">Resets each camera</see>, puts each detection panel back as it was marked and
    /// drops the mirrored states.
    /// </summary>
    public void ResetToLevelStart(ObjectCollisionIndex solids)
    {
        foreach (var camera in _cameras)
            camera.ResetToLevelStart();
        // Bounded by both lengths, so panels with no marked value keep their current state when
        // the reset runs before any MarkLevelStart.
        for (var index = 0; index < _controls.Count && index < _controlsAtStart.Length; index++)
            _controls[index].IsDetection = _controlsAtStart[index];
        // Cleared so that a mirrored tick after the reset applies nothing until the host supplies
        // fresh states.
        _mirror = null;
    }

    public IEnumerable<KeyValuePair<GameTask, ISavedState>> SavedStates(ObjectCollisionIndex solids)
        => _cameras.Select(c => new KeyValuePair<GameTask, ISavedState>(c.Task, c))
            .Concat(_controls.Select(c => new KeyValuePair<GameTask, ISavedState>(c.Task, c)));

    /// <summary>
    /// Builds the camera set under <paramref name="root"/> — the level script's authored <c>SCamera</c>/<c>SCameraControl</c> tasks —
    /// and binds each variable to the live sensor. Build once at level start, before the script runs.
    /// </summary>
    /// <param name="sight">
    /// The level's line-of-sight core. <see langword="null"/> gives every camera an obstacle-free view.
    /// </param>
    public static SecurityCameraRegistry Build(GameTask root, ScriptVarRegistry variables, WorldTraceCast? sight = null,
        LevelExpressionRuntime? expressions = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(variables);

        // A caller-supplied runtime lets the level share one expression evaluator; otherwise a
        // private one reads the same variable tree.
        var registry = new SecurityCameraRegistry(expressions ?? new LevelExpressionRuntime(variables), sight);
        registry.Collect(root, variables);
        return registry;
    }

    /// <summary>Binds each camera to the placement of its head model.</summary>
    public void BindScene(IEnumerable<WorldPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(placements);

        foreach (var placement in placements)
        {
            // A camera task can own several placements; only the one whose instance name matches
            // the head model (case-insensitively) turns with the lens.
            if (_byTask.TryGetValue(placement.Owner, out var camera) &&
                string.Equals(placement.Instance.Name, camera.HeadModelName, StringComparison.OrdinalIgnoreCase))
                camera.Bind(placement);
        }
    }

    /// <summary>
    /// Wires the cameras' and controls' tasks to this registry so their bodies tick them when the level run walks them, with
    /// <paramref name="scan"/> taking the <i>current</i> gameplay state each tick.
    /// </summary>
    public void AttachTo(LevelUpdateWalker walker, Func<SecurityCameraScan> scan, Action<SecurityCamera>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(walker);
        ArgumentNullException.ThrowIfNull(scan);

        foreach (var camera in _cameras)
        {
            // Cameras whose task cannot be resolved as a SecurityCameraTask through the walker
            // stay unwired and are never ticked by the walk.
            if (LevelTaskClass.TryAs<SecurityCameraTask>(camera.Task, walker, out var task))
            {
                task.Cameras = this;
                task.Camera = camera;
            }
        }
        foreach (var control in _controls)
        {
            if (LevelTaskClass.TryAs<SecurityCameraControlTask>(control.Task, walker, out var task))
            {
                task.Cameras = this;
                task.Control = control;
            }
        }

        _scan = scan;
        _ticked = ticked;
    }

    internal bool RunFromWalk(SecurityCamera camera, SecurityCameraTask task, LevelRun level)
    {
        if (_scan == null)
            return false;

        // Order matters here: the lens senses first, then the children run and can read this
        // tick's detection, and power is updated last so an "On" expression sees their effects.
        TickLens(camera, BuildSubjects(_scan()));
        level.RunChildren(task);
        UpdatePower(camera);
        _ticked?.Invoke(camera);
        return true;
    }

    internal void UpdateDetectionFromWalk(ControlState control)
    {
        if (_scan != null)
            UpdateDetection(control);
    }

    /// <summary>One game tick that senses only the player.</summary>
    public void Tick(Vector3d targetFeet, bool targetCrouching, bool targetAlive)
        => Tick(targetFeet, targetCrouching, targetAlive, playerOnCamerasSide: false, Array.Empty<SecurityCameraSubject>());

    /// <summary>
    /// One game tick (the cameras plus the control tasks that mirror them into the level variables).
    /// </summary>
    /// <param name="targetFeet">The player's feet.</param>
    /// <param name="targetCrouching">The player's crouch state.</param>
    /// <param name="targetAlive">Whether the player is still alive.</param>
    /// <param name="soldiers">Every live soldier that is still in use, in use order.</param>
    public void Tick(Vector3d targetFeet, bool targetCrouching, bool targetAlive, bool playerOnCamerasSide,
        IReadOnlyList<SecurityCameraSubject> soldiers)
    {
        ArgumentNullException.ThrowIfNull(soldiers);

        Tick(new SecurityCameraScan(targetFeet, targetCrouching, targetAlive, playerOnCamerasSide, soldiers));
    }

    /// <summary>One game tick: each camera's lens and power, then each detection panel.</summary>
    public void Tick(SecurityCameraScan scan)
    {
        // Guards the struct-supplied overload too, because BuildSubjects adds Soldiers without a
        // null check.
        ArgumentNullException.ThrowIfNull(scan.Soldiers);

        // Built once per tick and shared by every camera.
        var wide = BuildSubjects(scan);

        foreach (var camera in _cameras)
        {
            TickLens(camera, wide);
            UpdatePower(camera);
        }

        foreach (var control in _controls)
            UpdateDetection(control);
    }

    // The camera alone unless mirrored, in which case the host's state for it is applied, if there is one.
    private void TickLens(SecurityCamera camera, IReadOnlyList<SecurityCameraSubject>? subjects)
    {
        if (!Mirrored)
        {
            // The camera is ticked with its power from the last UpdatePower, so a change of power
            // takes effect one tick later.
            camera.Tick(camera.IsPowered, subjects, _sight);
            return;
        }

        var order = _order[camera];
        // No states, or none for this camera, leaves the camera as it was on the previous tick.
        if (_mirror is not { } states || order >= states.Length)
            return;

        var state = states[order];
        // Raised only on the first tick that reports the destruction, because IsExploded then
        // stays set.
        if ((state.Flags & ReplicatedCameraCondition.Exploded) != 0 && !camera.IsExploded)
            MirroredDestruction?.Invoke(camera);

        camera.TickMirrored(ref state);
    }

    /// <remarks>Does nothing on a mirrored tick.</remarks>
    private void UpdatePower(SecurityCamera camera)
    {
        if (Mirrored)
            return;

        // A camera with no On expression keeps whatever power it already had; exploding or
        // switching off always overrides the expression.
        if (camera.IsExploded || SwitchedOff)
            camera.IsPowered = false;
        else if (!string.IsNullOrWhiteSpace(camera.OnExpression))
            camera.IsPowered = _expressions.EvaluateCondition(camera.OnExpression, false, camera.Task);
    }

    /// <remarks>
    /// The panel reads its exploded flag's current value each time, and is off while exploded or while the cameras are switched off.
    /// </remarks>
    private void UpdateDetection(ControlState control)
    {
        // A panel with an empty expression keeps its last value, which the script may also set
        // through its isDetection binding.
        if (control.IsExploded() || SwitchedOff)
            control.IsDetection = false;
        else if (!string.IsNullOrWhiteSpace(control.Expression))
            control.IsDetection = _expressions.EvaluateCondition(control.Expression, false, control.Task);
    }

    // Rebuilt in place each time: the player, any partners, the soldiers and every camera.
    private List<SecurityCameraSubject> BuildSubjects(SecurityCameraScan scan)
    {
        _subjects.Clear();
        _subjects.Add(SecurityCameraScan.PlayerSubject(PlayerKey, scan.TargetFeet,
            scan.TargetCrouching, scan.PlayerOnCamerasSide, scan.TargetAlive));
        if (scan.Partners is { } partners)
            _subjects.AddRange(partners);
        _subjects.AddRange(scan.Soldiers);
        foreach (var camera in _cameras)
        {
            // Every camera is listed as a subject, so cameras can see one another; one that has
            // exploded stays present but is no longer tangible.
            _subjects.Add(new SecurityCameraSubject(camera, camera.HolderPositionUnits, CamerasSide: true, Alive: !camera.IsExploded, camera.Task));
        }

        return _subjects;
    }

    /// <summary>What the destructors run when the player shoots a camera.</summary>
    public bool Destroy(GameTask task)
    {
        // Returns false for an unknown task or a camera already destroyed, so a repeated
        // destructor call has no further effect.
        if (!_byTask.TryGetValue(task, out var camera) || camera.IsExploded)
            return false;

        camera.Destroy();
        return true;
    }

    /// <summary>
    /// Fires when a mirrored tick reports a camera destroyed that has not exploded here yet.
    /// </summary>
    public Action<SecurityCamera>? MirroredDestruction { get; set; }

    public bool TryGetCamera(GameTask task, out SecurityCamera? camera)
    {
        ArgumentNullException.ThrowIfNull(task);
        return _byTask.TryGetValue(task, out camera);
    }

    /// <summary>The lens's current orientation, if <paramref name="placement"/> is a camera's head — how the view swings a camera's head.</summary>
    public bool TryGetHeadOrientation(WorldPlacement placement, float tickFraction, bool smooth, out Matrix3f orientation)
    {
        if (_byTask.TryGetValue(placement.Owner, out var camera) &&
            string.Equals(placement.Instance.Name, camera.HeadModelName, StringComparison.OrdinalIgnoreCase))
        {
            orientation = camera.PresentedOrientation(tickFraction, smooth);
            return true;
        }

        orientation = default;
        return false;
    }

    private void Collect(GameTask task, ScriptVarRegistry variables)
    {
        if (task is SecurityCameraTask camera)
        {
            // The task is both the declaration and the owner handed to the sensor.
            var sensor = new SecurityCamera(camera, camera);
            _order[sensor] = _cameras.Count;
            _cameras.Add(sensor);
            _byTask[task] = sensor;
            variables.BindBool(task, "isDetection", () => sensor.IsDetection, v => sensor.IsDetection = v);
            variables.BindBool(task, "isLastDetection", () => sensor.IsLastDetection, v => sensor.IsLastDetection = v);
            // The trailing 4 is passed through to BindInt as it stands.
            variables.BindInt(task, "nDetectionTime", () => sensor.DetectionTime, v => sensor.DetectionTime = v, 4);
            variables.BindBool(task, "isExploded", () => sensor.IsExploded, v =>
            {
                // Writing false is ignored: a script can destroy a camera through this variable
                // but never restore it.
                if (v)
                    sensor.Destroy();
            });
        }
        else if (task is SecurityCameraControlTask control)
        {
            // The panel's exploded state is looked up by symbol on every read, and a missing
            // variable counts as not exploded.
            var explodedSymbol = control.Name + ".isExploded";
            var state = new ControlState(control, control.DetectionExpression, () =>
            {
                return variables.TryRead(explodedSymbol, out VarValue value) && value.ToInt32() != 0;
            });
            _controls.Add(state);
            variables.BindBool(task, "isDetection", () => state.IsDetection, v => state.IsDetection = v);
        }

        foreach (var child in task.Children)
            Collect(child, variables);
    }

    /// <summary>
    /// Saved and exchanged as IsDetection alone; the task, expression and exploded lookup are
    /// rebuilt from the script.
    /// </summary>
    internal sealed class ControlState : IExchangedState, ISavedState
    {
        public ControlState(DeclaredTask task, string expression, Func<bool> isExploded)
        {
            Task = task;
            Expression = expression;
            IsExploded = isExploded;
        }

        public DeclaredTask Task { get; }
        public string Expression { get; }
        public Func<bool> IsExploded { get; }
        public bool IsDetection { get; set; }

        public void Exchange(StateExchange exchange) => IsDetection = exchange.Bool(IsDetection);
    }
}
