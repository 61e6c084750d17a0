using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Saves;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;
using System.Runtime.CompilerServices;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>IGI-2 wire task, the tensioned cable an agent slides along to descend.</summary>
public sealed class Igi2WireTask : Igi2Task, ISavedState, IIgi2PlacedTask, IIgi2Wire, IIgi2Activatable
{
    /// <summary>The registered level-file task type name.</summary>
    public const string TypeName = "Wire";

    /// <summary>The pitch beyond which the wire counts as sliding (two degrees, in radians).</summary>
    public const float SlideTilt = 0.034906585f;

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Start position", ScriptParamType.Real64x3),
        new("Stop position", ScriptParamType.Real64x3),
        new("Model", ScriptParamType.VarString),
        new("Useable expression", ScriptParamType.LevelExpression),
    ];

    private LevelExpression? _useable;
    private float[] _frame = EngineEuler.Rotation(0f, 0f, 0f);
    private WireTransform _transform;

    /// <summary>Whether an agent is coasting down the wire.</summary>
    private byte _isInUse;

    /// <summary><see cref="_isInUse" /> as of the previously bound tick, read by the engine probe.</summary>
    private byte _isLastInUse;

    /// <summary>
    /// Serialises the task's spawn transform and latched use state. The script parameters are
    /// load-time constants re-bound on rebuild, and the models and level service are injected
    /// again afterwards, so neither writes.
    /// </summary>
    /// <param name="writer">The state writer.</param>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The position is derived from _transform, which ReadState does not restore, so it is
        // written here but skipped on read.
        Igi2ModelObjState.Write(writer, Position, _frame, true);
        writer.Bool(_isInUse != 0);
        writer.Bool(_isLastInUse != 0);
    }


    /// <summary>
    /// Restores the override state written by <see cref="WriteState" />. The placement is not
    /// re-baked.
    /// </summary>
    /// <param name="reader">The state reader.</param>
    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The model state is consumed only to advance the reader; the stored position and frame
        // are discarded.
        Igi2ModelObjState.Read(reader);
        // Reads must stay in the order WriteState writes them: model state, then isInUse, then
        // isLastInUse.
        _isInUse = (byte)(reader.Bool() ? 1 : 0);
        _isLastInUse = (byte)(reader.Bool() ? 1 : 0);
    }

    /// <summary>The descent start point (units).</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Start position")]
    public Vector3d Start { get; set; }

    /// <summary>The descent stop point (units).</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Stop position")]
    public Vector3d Stop { get; set; }

    /// <summary>The wire model file name; its magic vertices give the endpoints.</summary>
    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    /// <summary>The script expression gating grabbing the wire.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Useable expression")]
    public string UseableExpression { get; set; } = string.Empty;

    /// <summary>Whether an agent is coasting down the wire.</summary>
    public bool IsInUse => _isInUse != 0;

    /// <inheritdoc />
    public bool IsLastInUse => _isLastInUse != 0;

    /// <summary>The wire origin, the midpoint between the chains (world units).</summary>
    public Vector3d Position => _transform.PositionUnits;

    /// <summary>The twelve-float d3d frame.</summary>
    public IReadOnlyList<float> Frame => _frame;

    /// <summary>The run's model resolver (set through <see cref="ITaskService" /> injection).</summary>
    [LevelService]
    public Func<string, MefModel?>? Models { get; set; }

    /// <summary>The active level run, sampled by the engine probe and supplying expressions.</summary>
    [LevelService]
    public Igi2LevelRun? Level { get; set; }

    /// <inheritdoc />
    public Vector3d Centre => Position;

    /// <inheritdoc />
    public float Radius
    {
        get
        {
            // Half the start-to-stop distance plus the model's marker bound; for example,
            // endpoints 10 units apart with a bound of 2 give a radius of 7.
            var half = (Stop - Start).Length * 0.5;
            var bound = Models?.Invoke(Model)?.NativeMarkerBound;
            return (float)(half + (bound ?? 0));
        }
    }

    /// <inheritdoc />
    public Igi2ActivateKind Kind => Igi2ActivateKind.Wire;

    /// <inheritdoc />
    public bool IsSliding => Igi2Pose.Angles(_frame).Y is var pitch && Math.Abs(pitch) > SlideTilt;

    /// <summary>
    /// Resolves the placement once the native geometry is loaded, orienting the frame
    /// along the descent, so an unresolved model leaves the identity pose.
    /// </summary>
    public void Prepare()
    {
        // On failure _transform keeps whatever TryCreate wrote and _frame keeps its current value,
        // which is identity only if Prepare has not succeeded before.
        if (!WireTransform.TryCreate(Start, Stop, Models?.Invoke(Model), out _transform))
        {
            return;
        }

        // The frame stores the basis row by row: indices 0-2 are row 1, 3-5 row 2 and 6-8 row 3,
        // which Local and World index directly.
        var basis = _transform.Orientation;
        _frame =
        [
            basis.M11, basis.M12, basis.M13,
            basis.M21, basis.M22, basis.M23,
            basis.M31, basis.M32, basis.M33,
        ];
    }

    /// <summary>
    /// The wire's local-space magic vertex, the endpoints along local Y, matching the engine's
    /// per-call vertex query.
    /// </summary>
    /// <param name="index">The magic vertex index (0 top, 1 bottom).</param>
    /// <returns>The local position, or the origin when the native model is absent.</returns>
    public Vector3f LocalMagicVertex(int index)
    {
        // Without a model or a magic vertex at this index the local point is the origin, which
        // collapses the clamp range to zero.
        var local = Models?.Invoke(Model)?.TryGetMagicVertex(index, out var vertex) == true
            ? vertex
            : default;
        // Only Y is scaled, because the wire stretches along its local Y axis between the
        // endpoints.
        return new(local.X, local.Y * _transform.ScaleY, local.Z);
    }

    /// <inheritdoc />
    public (double X, double Y, double Z) Local(Vector3d point)
    {
        var f = _frame;
        var p = Position;
        // Every step runs in X87Single so the result rounds like single-precision x87 arithmetic
        // rather than double.
        var x = (X87Single)point.X - (X87Single)p.X;
        var y = (X87Single)point.Y - (X87Single)p.Y;
        var z = (X87Single)point.Z - (X87Single)p.Z;
        // Local multiplies by the transpose (columns 0/3/6, 1/4/7, 2/5/8), the inverse of the
        // rotation that World applies by rows, so Local(World(v)) returns v up to rounding.
        return (
            ((X87Single)f[6] * z + (X87Single)f[3] * y + (X87Single)f[0] * x).Value,
            ((X87Single)f[7] * z + (X87Single)f[4] * y + (X87Single)f[1] * x).Value,
            ((X87Single)f[8] * z + (X87Single)f[5] * y + (X87Single)f[2] * x).Value);
    }

    /// <inheritdoc />
    public Vector3d World(Vector3d local)
    {
        var f = _frame;
        var p = Position;
        var x = (X87Single)local.X;
        var y = (X87Single)local.Y;
        var z = (X87Single)local.Z;
        // The position is added in single precision too, so large world coordinates lose precision
        // here.
        return new(
            ((X87Single)f[2] * z + (X87Single)f[0] * x + (X87Single)f[1] * y + (X87Single)p.X).Value,
            ((X87Single)f[5] * z + (X87Single)f[3] * x + (X87Single)f[4] * y + (X87Single)p.Y).Value,
            ((X87Single)f[8] * z + (X87Single)f[6] * x + (X87Single)f[7] * y + (X87Single)p.Z).Value);
    }

    /// <inheritdoc />
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        Level = level;
        // Latching happens at the start of the tick, so IsLastInUse lags IsInUse by exactly one
        // Run.
        _isLastInUse = _isInUse;
    }

    /// <summary>
    /// Resolves the slide point the agent-grab probe reports at the viewer: the
    /// native's grab-feet range (magic vertices 0/1) clamps the eye along the wire's length axis,
    /// and the result maps back to world space. A non-empty useable expression that evaluates to
    /// zero suppresses the grab. Run() stores the current level so the probe can sample expressions.
    /// </summary>
    /// <param name="context">The agent-grab probe context with the viewer position.</param>
    public void EvaluateActivate(Igi2EvaluateActivate context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var eyeAlong = Local(context.ViewPosition).Y;
        var top = LocalMagicVertex(0).Y;
        var bottom = LocalMagicVertex(1).Y;
        // A view point below the top vertex snaps to the top, one above the bottom snaps to the
        // bottom, and otherwise it passes through unchanged; this assumes top is not above bottom
        // along local Y.
        var clamped = top <= eyeAlong ? bottom >= eyeAlong ? eyeAlong : bottom : top;
        var slide = World(new(0, clamped, 0));
        // Without a level there is nothing to evaluate against, so the grab is reported ungated.
        if (UseableExpression.Length > 0 && Level is { } level)
        {
            // The expression is compiled on first use and then cached, so later edits to
            // UseableExpression do not reach it.
            _useable ??= Igi2LevelExpressions.Create(UseableExpression, Name, level.Natives);
            // An empty compiled expression never gates; only a value of exactly zero suppresses
            // the grab.
            if (!_useable.IsEmpty && level.Evaluate(_useable) == 0)
            {
                return;
            }
        }

        context.Resolve(slide, this);
    }

    /// <inheritdoc />
    public void Activate(int activateTime)
    {
        // The transition time is ignored.
        _isInUse = 1;
    }

    /// <inheritdoc />
    public void Release()
    {
        // Only clears the coasting state.
        _isInUse = 0;
    }

    /// <inheritdoc />
    public bool TryGetValue(string name, out object? value)
    {
        // The useable expression is not exposed here, unlike in TryGetScriptValue.
        value = name switch
        {
            "Start position" => (object?)Start,
            "Stop position" => Stop,
            "Model" => Model,
            _ => null,
        };

        return value is not null;
    }

    /// <summary>Exports the level variables scripts drive the coasting state through.</summary>
    /// <param name="variables">The level variable registry.</param>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // Script writes truncate to a byte, so any nonzero value whose low byte is zero reads back
        // as not in use.
        variables.BindInt(this, "isInUse", () => _isInUse, value => _isInUse = (byte)value, 1);
        variables.BindInt(this, "isLastInUse", () => _isLastInUse, value => _isLastInUse = (byte)value, 1);
    }

    /// <inheritdoc />
    protected override void OnParsed() => Prepare();

    /// <inheritdoc />
    protected override void BindLevelServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);
        base.BindLevelServices(services);
        if (services.TryGet<Func<string, MefModel?>>(out var models))
        {
            Models = models;
        }

        if (services.TryGet<Igi2LevelRun>(out var level))
        {
            Level = level;
        }
    }

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The read order must match the level-file parameter order in GeneratedScriptParameters.
        Start = reader.ReadReal64x3();
        Stop = reader.ReadReal64x3();
        Model = reader.ReadString();
        UseableExpression = reader.ReadString();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Start position":
                value = Start;
                return true;
            case "Stop position":
                value = Stop;
                return true;
            case "Model":
                value = Model;
                return true;
            case "Useable expression":
                value = UseableExpression;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Start position":
                if (value is Vector3d start)
                {
                    Start = start;
                    return true;
                }

                break;
            case "Stop position":
                if (value is Vector3d stop)
                {
                    Stop = stop;
                    return true;
                }

                break;
            case "Model":
                if (value is string model)
                {
                    Model = model;
                    return true;
                }

                break;
            case "Useable expression":
                if (value is string useableExpression)
                {
                    UseableExpression = useableExpression;
                    return true;
                }

                break;
            default:
                return base.TrySetScriptValue(name, value);
        }

        return false;
    }
}
