/*
 * Steps an animation program one tick at a time and hands each step's state to a target task.
 * Begin resolves the target, builds the program from AnimData, rewinds it and runs step zero. Each
 * Run then evaluates the optional run expression into the run flag and, while the flag is set,
 * advances one tick through SetIdealTime. SetIdealTime steps forward from the current tick, or
 * rewinds and replays from zero when asked for an earlier tick or for tick zero. Saved state is
 * the tick plus the program's channel values.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Igi2.Saves;
using GarnoVik.Scripting.Expressions;

namespace GarnoVik.Game.Igi2.Flow;

/// <summary>
/// IGI 2 animation timeline.
/// </summary>
public sealed partial class Igi2AnimTask : Igi2Task, IIgi2Serialized
{
    public const string TypeName = "AnimTask";
    /// <summary>
    /// Target ids are accepted only in 0..4095 (1 &lt;&lt; 12 = 4096); any other id leaves Target
    /// null, and steps then update nothing.
    /// </summary>
    private const int LevelIds = 1 << 12;
    /// <summary>
    /// Sets the size of the zeroed channel array saved when there is no program, and caps how many
    /// channels are restored.
    /// </summary>
    private const int ChannelCount = 34;
    /// <summary>
    /// Nonzero means the timeline advances each Run; it starts at 1.
    /// </summary>
    private byte _isRun = 1;
    /// <summary>
    /// Stays -1 until Begin sets it to 0.
    /// </summary>
    private int _tick = -1;
    private AnimDataProgram? _program;
    private LevelExpression? _run;
    private int _flowTick;

    [ScriptParam(ScriptParamType.Real64x3, "Position")] public Vector3d Position { get; set; }
    [ScriptParam(ScriptParamType.Real32x9, "Orientation")] public Vector3f Orientation { get; set; }
    [ScriptParam(ScriptParamType.Integer, "TargetID")] public int TargetId { get; set; } = -1;
    [ScriptParam(ScriptParamType.String, "Run")] public string RunExpression { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.Bool8, "Initial run")] public bool InitialRun { get => _isRun != 0; set => _isRun = value ? (byte)1 : (byte)0; }
    [ScriptParam(ScriptParamType.AnimData, "AnimData")] public AnimDataEntry[] AnimData { get; set; } = [];
    public bool IsRun => _isRun != 0;
    public int Tick => _tick;
    public AnimDataProgram? Program => _program;
    public IIgi2AnimTarget? Target { get; private set; }

    public void Begin()
    {
        var id = TargetId;
        Target = id >= 0 && id < LevelIds ? Tree.FromId(TargetId) as IIgi2AnimTarget : null;
        _program = new AnimDataProgram(AnimData);
        _program.Rewind();
        _tick = 0;
        // Runs step zero immediately, so the target has tick-0 data before the first Run.
        RunCommand();
    }

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        if (_program is null) return;
        // Captured here so that RunCommand can pass it to the target; it is 0 when the level has
        // no flow.
        _flowTick = level.LevelFlow?.Tick ?? 0;
        // Compiled lazily on the first Run and then cached.
        _run ??= Igi2LevelExpressions.Create(RunExpression, Name, level.Natives);
        // With an empty expression the flag keeps whatever Initial run or a restored isRun
        // variable set.
        if (!_run.IsEmpty) _isRun = (byte)LevelExpression.Truncate(level.Evaluate(_run));
        if (_isRun != 0) SetIdealTime(_tick + 1);
    }

    public void SetIdealTime(int tick)
    {
        if (_program is null) return;
        // Forward example: with _tick 5, a call for 6 does one step and leaves _tick at 6. A call
        // for 3 rewinds and replays ticks 0..3 (four steps). A call for 0 always rewinds, even
        // when _tick is already 0.
        if (tick != 0 && tick >= _tick)
        {
            while (tick > _tick) { RunCommand(); _tick++; }
            return;
        }
        _program.Rewind();
        _tick = 0;
        for (int i = 0; i <= tick; i++) { _tick = i; RunCommand(); }
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        variables.BindInt(this, "isRun", () => _isRun, value => _isRun = (byte)value, 1);
        variables.BindInt(this, "nTick", () => _tick, value => _tick = value);
    }

    private void RunCommand()
    {
        // Assumes a program exists; every caller checks for it or has just created it.
        _program!.Step();
        Target?.UpdateAnimData(new Igi2AnimUpdate(_program, _tick, _flowTick));
    }

    public void WriteState(Igi2StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Int(_tick);
        var program = _program;
        // With no program, 34 zeros are written so the saved layout keeps the same shape.
        writer.Array(program is not null ? program.Channels : new float[ChannelCount]);
    }

    public void ReadState(Igi2StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _tick = reader.Int();
        var channels = reader.FloatArray();
        // The tick is restored even without a program; saved channels past the saved length or
        // past 34 are ignored.
        if (_program is null) return;
        for (int i = 0; i < channels.Length && i < ChannelCount; i++)
            _program.WriteChannel(i, channels[i]);
    }
}
