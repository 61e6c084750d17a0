/*
 * Runs a scripted guide that moves a rider object along a spline path each tick while its running
 * bit is set. Script parameters name the path and rider ids, the loop and run-from-start switches,
 * and a normalized start distance. OnParsed clamps the start, places the guide and sets the
 * initial running state and speed. Each Run executes the child tasks with the
 * SplinePathGuide_SetRunning native bound to this guide, then advances the segment and in-segment
 * parameter through Advance and hands the rider the interpolated position and orientation. Saved
 * state keeps the ids, segment, flags and parameter, and rebuilds the combined path position on
 * load.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Paths;

/// <summary>
/// Scripted rail follower (SplinePathGuideQTask). It advances along a spline path and drives
/// the connected <see cref="IIgi2PathRider"/> each tick while its running flag is set.
/// </summary>
public sealed class Igi2SplinePathGuideTask : Igi2Task, ISavedState
{
    /// <summary>Script type name.</summary>
    public const string TypeName = "SplinePathGuideQTask";
    /// <summary>Script native name that sets or clears the running flag.</summary>
    public const string SetRunningNative = "SplinePathGuide_SetRunning";
    /// <summary>Path scripts advance in 30 Hz increments per scripted "second".</summary>
    public const float FlowFrequency = 30.0f;
    /// <summary>Running flag bit.</summary>
    public const int RunningFlag = 1 << 0;
    /// <summary>
    /// Exclusive upper bound for ids looked up in the level tree; Run, PlaceAtStart and Connect
    /// reject ids at or above it.
    /// </summary>
    private const int LevelIds = 4096;

    /// <summary>
    /// Order matches BindScriptParameters, which reads the arguments in exactly this sequence.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Path ID", ScriptParamType.Int32),
        new TaskParameter("RigidObject ID", ScriptParamType.Int32),
        new TaskParameter("Looping", ScriptParamType.Bool8),
        new TaskParameter("RunFromStart", ScriptParamType.Bool8),
        new TaskParameter("Startposition", ScriptParamType.Real32),
    ];

    /// <summary>Scripted loop flag (<c>Looping</c>).</summary>
    [ScriptParam(ScriptParamType.Bool8, "Looping")]
    public bool IsLooping { get; set; }
    /// <summary>Script-parameter <c>RunFromStart</c>.</summary>
    [ScriptParam(ScriptParamType.Bool8, "RunFromStart")]
    public bool IsRunFromStart { get; set; }
    /// <summary>Script <c>Startposition</c>, a normalized distance along the path.</summary>
    [ScriptParam(ScriptParamType.Real32, "Startposition")]
    public float StartPosition { get; set; }
    /// <summary>
    /// -1 means no path, so Run and PlaceAtStart return before touching the path.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Path ID")] public int PathId { get; set; } = -1;
    /// <summary>
    /// -1 makes Run stop at its rider check; Connect additionally requires an id of at least 1.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "RigidObject ID")] public int ModelId { get; set; } = -1;
    /// <summary>Configured path speed.</summary>
    public double Speed { get; set; } = 1.0;
    /// <summary>
    /// Float copy of Speed taken at the start of every Run; Advance multiplies the step by it.
    /// </summary>
    private float _speedScale = 1.0f;

    // Runtime state of the original task.
    private int _segment, _flags;
    /// <summary>
    /// Parameter within the current segment, kept in 0..1 after each Run.
    /// </summary>
    private float _t;
    /// <summary>
    /// Segment plus t, e.g. segment 2 at t 0.25 gives 2.25.
    /// </summary>
    private double _position;
    /// <summary>
    /// Zero after any Run that returns early.
    /// </summary>
    private Vector3f _velocity;

    /// <summary>Running flag, also set through <see cref="SetRunningNative"/>.</summary>
    public bool IsRunning => (_flags & RunningFlag) != 0;
    /// <summary>Current segment index.</summary>
    public int Segment => _segment;
    /// <summary>In-segment interpolation parameter.</summary>
    public float T => _t;
    // Segment index plus in-segment parameter; the scripted vPosition var reads the same value.
    public double PathPosition => _position;
    // Recomputed each tick as (guide pos - rider pos).
    public Vector3f Velocity => _velocity;

    /// <summary>
    /// Adds the SetRunning native, taking one argument, to the script function table.
    /// </summary>
    public static void Register(NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);

        functions.Register(natives, SetRunningNative, call =>
        {
            // The context is set only while a guide runs its children, so calls made at other
            // times do nothing.
            if (call.Context is Igi2SplinePathGuideTask guide)
            {
                // No argument turns the guide on; otherwise any nonzero integer turns it on and
                // zero turns it off.
                guide.SetRunning(call.Count <= 0 || call.GetInt32(0) != 0);
            }

            return QvmValue.Zero;
        }, 1);
    }

    /// <summary>
    /// Touches only the running bit, so any other bits in _flags are kept.
    /// </summary>
    public void SetRunning(bool running) => _flags = running ? _flags | RunningFlag : _flags & ~RunningFlag;

    /// <summary>
    /// Resolves the rider from the level tree by ModelId and connects it to this guide.
    /// </summary>
    public void Connect()
    {
        // Only ids from 1 to 4095 resolve, and the node found must be a rider.
        if (ModelId is > 0 and < LevelIds
            && Tree.FromId(ModelId) is IIgi2PathRider rider)
        {
            rider.Connect(this);
        }
    }

    /// <summary>
    /// Runs the children with the running native bound to this guide, then, while running,
    /// advances t by the interpolated node speed, rolls the segment on overflow (stopping, or
    /// looping, at the path end) and moves the rider to the interpolated position and orientation.
    /// </summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        // Speed is re-read every tick, so a script write to vSpeed applies from the next Run.
        _speedScale = ((X87Single)Speed).F;
        // Binding before the children run lets their SetRunning calls reach this guide; the
        // finally block unbinds it even if a child throws.
        level.Natives.SetSymbolContext(SetRunningNative, this);
        try
        {
            level.RunChildren(this);
        }
        finally
        {
            level.Natives.SetSymbolContext(SetRunningNative, null);
        }

        // Snapshot taken after the children ran, so a SetRunning call made by them already counts
        // this tick.
        int flags = _flags;
        // Cleared first so every early return leaves the velocity at zero.
        _velocity = default;
        if ((flags & RunningFlag) == 0
            || PathId is < 0 or >= LevelIds
            || Tree.FromId(PathId) is not Igi2SplinePathTask path
            || ModelId < 0
            || Tree.FromId(ModelId) is not IIgi2PathRider rider)
        {
            return;
        }

        var nodes = path.Nodes;
        int count = nodes.Count;
        // A path needs at least three nodes, and the current segment must have a following node.
        if (_segment < 0 || _segment + 1 >= count || count < 3)
        {
            return;
        }

        Advance(nodes, flags);
        // Values of 1 or more and NaN become 1, so t stays in range.
        float t = _t >= 1.0f || float.IsNaN(_t) ? 1.0f : _t;
        _position = ((X87Single)_segment + (X87Single)t).Value;
        _t = t;
        var orientation = path.Orientation(_segment, _t);
        var position = path.Position(_segment, _t);
        // Read before Ride moves the rider, so the velocity is this tick's displacement.
        var previous = rider.CurrentPosition;
        _velocity = new Vector3f(
            ((X87Single)position.X - (X87Single)previous.X).F,
            ((X87Single)position.Y - (X87Single)previous.Y).F,
            ((X87Single)position.Z - (X87Single)previous.Z).F);
        rider.Ride(position, orientation, level.Ticks);
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // A written vPosition changes only _position; the next Run that gets past its checks
        // overwrites it with segment plus t.
        variables.BindReal(this, "vPosition", () => _position, value => _position = value);
        variables.BindReal(this, "vSpeed", () => Speed, value => Speed = value);
    }

    /// <summary>Clamps the start position, places the guide and applies the initial running flag and speed.</summary>
    protected override void OnParsed()
    {
        float start = StartPosition;
        // Negative values and NaN both fail this test and fall through to 0.
        if (start > 0f || start == 0f)
        {
            StartPosition = start <= 1f ? start : 1f;
        }
        else
        {
            StartPosition = 0f;
        }

        // A start of 0 leaves segment 0 and t 0 as they are.
        if (StartPosition > 0f)
        {
            PlaceAtStart();
        }

        SetRunning(IsRunFromStart);
        // Unless Run has already copied Speed, _speedScale still holds 1, so Speed becomes 1; a
        // non-positive scale zeroes both.
        if (_speedScale <= 0f)
        {
            _speedScale = 0f;
            Speed = 0d;
            return;
        }

        Speed = _speedScale;
    }

    private void Advance(IReadOnlyList<Igi2SplinePathNodeTask> nodes, int flags)
    {
        // 4096000 / (30 × 3600) ≈ 37.93, the step scale applied when the path speed and speed
        // scale are both 1.
        X87Single pathStartingSpeedUnitsPerSecond = (X87Single)4096000.0
            / ((X87Single)FlowFrequency * (X87Single)3600.0);
        var from = nodes[_segment];
        var to = nodes[_segment + 1];
        float baseSpeed = from.Speed;
        // Node speed interpolated linearly by t: speeds 2 and 4 at t 0.5 give 3.
        X87Single pathSpeed = ((X87Single)to.Speed - (X87Single)baseSpeed) * (X87Single)_t + (X87Single)baseSpeed;
        // Step is the node's t-per-unit at the current t times the scaled speed, added to t.
        X87Single next = from.TPerUnit(_t)
            * (pathStartingSpeedUnitsPerSecond * pathSpeed * (X87Single)_speedScale)
            + (X87Single)_t;
        _t = next.F;
        // No overflow past 1, or NaN, keeps the segment; Run later clamps NaN to 1.
        if (!(next.Value > 1d) || double.IsNaN(next.Value))
        {
            return;
        }

        _t = (next - (X87Single)1f).F;
        _segment++;
        // The overshoot is rescaled by the ratio of segment lengths: 1.2 over lengths 10 then 20
        // gives 0.2 × 10 / 20 = 0.1 into the next segment.
        _t = ((X87Single)from.DistanceToNext * (X87Single)_t / (X87Single)to.DistanceToNext).F;
        if (_segment < nodes.Count - 1)
        {
            return;
        }

        // Past the last segment, looping restarts at node 0 with t 0 and drops the overshoot.
        if (IsLooping)
        {
            _t = 0f;
            _segment = 0;
        }
        else
        {
            _t = 1f;
            _segment = nodes.Count - 2;
            // Otherwise the guide parks at the end of the last segment and clears its running bit,
            // built from the flags snapshot Run took.
            _flags = flags & ~RunningFlag;
        }
    }

    /// <summary>Reposition to the configured normalized starting distance along the path.</summary>
    private void PlaceAtStart()
    {
        // Same id and three-node checks as Run.
        if (PathId is < 0 or >= LevelIds
            || Tree.FromId(PathId) is not Igi2SplinePathTask path || path.Nodes.Count < 3)
        {
            return;
        }

        var nodes = path.Nodes;
        X87Single total = (X87Single)0f;
        // Sums the lengths of all segments; the last node has no following segment.
        for (int i = 0; i < nodes.Count - 1; i++)
        {
            total += (X87Single)nodes[i].DistanceToNext;
        }

        X87Single remaining = total * (X87Single)StartPosition;
        // Walks the segments, subtracting each length until the remainder fits. Lengths 10 and 20
        // with start 0.5 give 15, then 5 into segment 1, so t is 0.25 and the position is 1.25. If
        // the remainder exceeds every segment, nothing is changed.
        for (int i = 0; i < nodes.Count - 1; i++)
        {
            float length = nodes[i].DistanceToNext;
            if (!(remaining.Value > length))
            {
                X87Single parameter = remaining / (X87Single)length;
                _segment = i;
                _t = parameter.F;
                _position = ((X87Single)i + parameter).Value;
                return;
            }

            remaining -= (X87Single)length;
        }
    }

    /// <summary>
    /// Writes path id, model id, segment, flags and t in that order; ReadState must read the same
    /// order.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.Int(PathId);
        writer.Int(ModelId);
        writer.Int(_segment);
        writer.Int(_flags);
        writer.Real(_t);
    }

    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        PathId = reader.Int();
        ModelId = reader.Int();
        _segment = reader.Int();
        _flags = reader.Int();
        _t = reader.Real();
        // The path position is not stored but rebuilt from the segment and t.
        _position = ((X87Single)_segment + (X87Single)_t).Value;
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters =>
        GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        PathId = reader.ReadInt32();
        ModelId = reader.ReadInt32();
        IsLooping = reader.ReadBool8();
        IsRunFromStart = reader.ReadBool8();
        StartPosition = reader.ReadReal32();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Path ID":
                value = PathId;
                return true;
            case "RigidObject ID":
                value = ModelId;
                return true;
            case "Looping":
                value = IsLooping;
                return true;
            case "RunFromStart":
                value = IsRunFromStart;
                return true;
            case "Startposition":
                value = StartPosition;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            // Each known name accepts only its own value type.
            case "Path ID" when value is int scalar:
                PathId = scalar;
                return true;
            case "RigidObject ID" when value is int scalar:
                ModelId = scalar;
                return true;
            case "Looping" when value is bool scalar:
                IsLooping = scalar;
                return true;
            case "RunFromStart" when value is bool scalar:
                IsRunFromStart = scalar;
                return true;
            case "Startposition" when value is float scalar:
                StartPosition = scalar;
                return true;
            // A known name with a value of the wrong type returns false instead of falling through
            // to the base class.
            case "Path ID":
            case "RigidObject ID":
            case "Looping":
            case "RunFromStart":
            case "Startposition":
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
