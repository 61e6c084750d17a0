/*
 * Runs a keyframe program built from the AnimData entries and reports each step to a target found
 * by level id. Begin resolves the target, builds and rewinds the program and runs its first
 * command at tick 0. Each later Run re-evaluates the Run expression into the run flag and, while
 * it is set, advances one tick through SetIdealTime. SetIdealTime either steps forward or rewinds
 * and replays, so the program has stepped tick + 1 times whichever way a tick is reached. The
 * saved state holds only the tick and the channel values.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>Cursors one <c>Igi2AnimData</c> program against its target's channels.</summary>
public sealed class Igi2AnimTask : Igi2Task, ISavedState
{
    /// <summary>The task's type name in flow data.</summary>
    public const string TypeName = "AnimTask";

    /// <summary>
    /// Target ids outside 0..4095 are not looked up, which leaves Target null.
    /// </summary>
    private const int LevelIds = 4096;

    /// <summary>
    /// The order here matches the order in which BindScriptParameters reads the arguments.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x9),
        new("TargetID", ScriptParamType.Int32),
        new("Run", ScriptParamType.VarString),
        new("Initial run", ScriptParamType.Bool8),
        new("AnimData", ScriptParamType.AnimData),
    ];

    /// <summary>
    /// Null until Begin runs, and Run and SetIdealTime do nothing while it is null.
    /// </summary>
    private FentaTec.Engine.Tasks.AnimDataProgram? _program;
    private LevelExpression? _run;
    /// <summary>
    /// Starts at 1, so the program runs unless the initial flag or the Run expression clears it;
    /// any non-zero value counts as running.
    /// </summary>
    private byte _isRun = 1;
    /// <summary>
    /// Stays at -1 until Begin sets it to 0.
    /// </summary>
    private int _tick = -1;
    /// <summary>
    /// Set from the level flow on each Run and passed with every update, so Begin's first update
    /// carries 0.
    /// </summary>
    private int _flowTick;

    /// <summary>Gets the translation channels.</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>Gets the orientation channels.</summary>
    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>Gets the target's level id, or <c>-1</c>.</summary>
    [ScriptParam(ScriptParamType.Int32, "TargetID")]
    public int TargetId { get; set; } = -1;

    /// <summary>Gets the condition re-evaluated each tick.</summary>
    [ScriptParam(ScriptParamType.VarString, "Run")]
    public string RunExpression { get; set; } = string.Empty;

    /// <summary>Gets the initial run flag.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Initial run")]
    public bool InitialRun
    {
        // InitialRun shares its storage with IsRun, so setting it after Begin starts or stops the
        // program directly.
        get => _isRun != 0;
        set => _isRun = (byte)(value ? 1 : 0);
    }

    /// <summary>Gets the captured keyframe program.</summary>
    [ScriptParam(ScriptParamType.AnimData, "AnimData")]
    public AnimDataEntry[] AnimData { get; set; } = System.Array.Empty<AnimDataEntry>();

    /// <summary>Gets a value indicating whether the program is advancing.</summary>
    public bool IsRun => _isRun != 0;

    /// <summary>Gets the programme counter, -1 when stopped.</summary>
    public int Tick => _tick;

    /// <summary>Gets the cursor.</summary>
    public FentaTec.Engine.Tasks.AnimDataProgram? Program => _program;

    /// <summary>Gets the resolved target.</summary>
    public IIgi2AnimTarget? Target { get; private set; }

    /// <inheritdoc/>
    protected override System.Collections.Generic.IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>Resolves the target and starts the program at its first command.</summary>
    public void Begin()
    {
        // The `as` cast yields null for an object that is not an anim target; the program then
        // still steps but reports to nothing.
        Target = TargetId is >= 0 and < LevelIds
            ? Tree.FromId(TargetId) as IIgi2AnimTarget
            : null;
        _program = new FentaTec.Engine.Tasks.AnimDataProgram(AnimData);
        _program.Rewind();
        _tick = 0;
        // This first step reports tick 0, so the program has stepped once at tick 0.
        RunCommand();
    }

    /// <inheritdoc/>
    public override void Run(Igi2LevelRun level)
    {
        System.ArgumentNullException.ThrowIfNull(level);
        if (_program is null)
        {
            return;
        }

        // Read before advancing so that this run's updates carry the current flow tick, or 0 when
        // the level has no flow.
        _flowTick = level.LevelFlow?.Tick ?? 0;
        // Compiled on the first Run and reused afterwards.
        _run ??= Igi2LevelExpressions.Create(RunExpression, Name, level.Natives);
        if (!_run.IsEmpty)
        {
            // An empty expression leaves the flag as it is, so the initial run flag decides.
            _isRun = (byte)LevelExpression.Truncate(level.Evaluate(_run));
        }

        // A stopped program holds its channels, so the task keeps ticking only while it runs.
        if (_isRun != 0)
        {
            // Advances by exactly one command: from tick 5 this runs one command that reports tick
            // 5, then sets the tick to 6.
            SetIdealTime(_tick + 1);
        }
    }

    /// <summary>Steps the cursor to <paramref name="tick"/>.</summary>
    /// <remarks>
    /// Advancing runs the commands up to the tick; going back, or to tick 0, replays from the start.
    /// </remarks>
    /// <param name="tick">The programme counter to reach.</param>
    public void SetIdealTime(int tick)
    {
        if (_program is null)
        {
            return;
        }

        // Example: from _tick 3 to tick 5 runs two commands that report ticks 3 and 4, then ends
        // at 5; an equal tick runs nothing.
        if (tick != 0 && tick >= _tick)
        {
            while (tick > _tick)
            {
                RunCommand();
                _tick++;
            }

            return;
        }

        // Tick 0, a backward tick and a negative tick all rewind; a negative tick steps nothing
        // and leaves _tick negative.
        _program.Rewind();
        _tick = 0;
        // Replays tick + 1 commands: tick 2 runs the commands for ticks 0, 1 and 2, matching
        // Begin's step plus one per tick.
        for (var replay = 0; replay <= tick; replay++)
        {
            // Each replayed command reports its own tick to the target.
            _tick = replay;
            RunCommand();
        }

        _tick = tick;
    }

    /// <inheritdoc/>
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Orientation":
                value = Orientation;
                return true;
            case "TargetID":
                value = TargetId;
                return true;
            case "Run":
                value = RunExpression;
                return true;
            case "Initial run":
                value = InitialRun;
                return true;
            case "AnimData":
                value = AnimData;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc/>
    public override bool TrySetScriptValue(string name, object value)
    {
        // A value of the wrong type returns false and leaves the property unchanged.
        switch (name)
        {
            case "Position":
                if (value is Vector3d position)
                {
                    Position = position;
                    return true;
                }

                return false;
            case "Orientation":
                if (value is Vector3f orientation)
                {
                    Orientation = orientation;
                    return true;
                }

                return false;
            case "TargetID":
                if (value is int targetId)
                {
                    TargetId = targetId;
                    return true;
                }

                return false;
            case "Run":
                if (value is string runExpression)
                {
                    RunExpression = runExpression;
                    return true;
                }

                return false;
            case "Initial run":
                if (value is bool initialRun)
                {
                    InitialRun = initialRun;
                    return true;
                }

                return false;
            case "AnimData":
                if (value is AnimDataEntry[] animData)
                {
                    AnimData = animData;
                    return true;
                }

                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <inheritdoc/>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        System.ArgumentNullException.ThrowIfNull(reader);
        // Each read consumes the next argument, so this order must follow the parameter table.
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        TargetId = reader.ReadInt32();
        RunExpression = reader.ReadString();
        InitialRun = reader.ReadBool8();
        AnimData = reader.ReadAnimData();
    }

    /// <inheritdoc/>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        System.ArgumentNullException.ThrowIfNull(variables);
        // These setters write the fields directly, so setting nTick moves the counter without
        // stepping or replaying the program.
        variables.BindInt(this, "isRun", () => _isRun, value => _isRun = (byte)value, 1);
        variables.BindInt(this, "nTick", () => _tick, value => _tick = value, 4);
    }

    private void RunCommand()
    {
        // Both callers reach this only after _program is set, and the step comes before the update
        // so the target sees the stepped state.
        _program!.Step();
        Target?.UpdateAnimData(new Igi2AnimUpdate(_program, _tick, _flowTick));
    }

    public void WriteState(StateWriter writer)
    {
        System.ArgumentNullException.ThrowIfNull(writer);
        writer.Int(_tick);
        // With no program, 34 zero floats are written so the record still carries a channel array.
        writer.Array(_program is not null ? _program.Channels : new float[34]);
    }

    public void ReadState(StateReader reader)
    {
        System.ArgumentNullException.ThrowIfNull(reader);
        // The tick is restored even with no program; the program is not replayed, and its channels
        // are written back directly.
        _tick = reader.Int();
        var channels = reader.FloatArray();
        if (_program is not null)
        {
            // At most 34 values are copied; extra saved values are ignored, and a shorter array
            // leaves the remaining channels as they were.
            for (var index = 0; index < channels.Length && index < 34; index++)
            {
                _program.WriteChannel(index, channels[index]);
            }
        }
    }
}
