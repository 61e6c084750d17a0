using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Flow;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>
/// The IGI-2 level flow: on top of the base flow's tick it counts a time-of-day
/// tick while it runs, at <see cref="Frequency"/> ticks a second, saves it with
/// the level and exports it to the scripts.
/// </summary>
public sealed class Igi2LevelFlowTask : LevelFlowTask
{
    /// <summary>Level ticks per second.</summary>
    public const int Frequency = 30;

    /// <summary>
    /// The IGI-2 level flow's parameters: the base flow's, with the orientation and the start time
    /// after the position.
    /// </summary>
    private static readonly TaskParameter[] Igi2ScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x3),
        new("Start time", ScriptParamType.Real32),
        new("Complete", ScriptParamType.LevelExpression),
        new("Failed", ScriptParamType.LevelExpression),
        new("Interface timer enabled", ScriptParamType.Bool8),
        new("Max level play time", ScriptParamType.Real32),
    ];

    /// <summary>The flow's orientation, as the level stores it.</summary>
    [ScriptParam(ScriptParamType.Real32x3, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>The time of day the level starts at, in hours.</summary>
    [ScriptParam(ScriptParamType.Real32, "Start time")]
    public float StartTime { get; set; }

    /// <summary>Whether the mission is complete.</summary>
    public bool IsComplete => Complete != 0;

    /// <summary>Whether the mission has failed.</summary>
    public bool IsFailed => Failed != 0;

    /// <summary>
    /// The time of day in <see cref="Frequency"/> ticks.
    /// </summary>
    public int TimeOfDayTick { get; private set; }

    /// <summary>The time of day in hours plus the start time, the cameras' time seed.</summary>
    public float CameraTime =>
        ((X87Single)(float)TimeOfDayTick / (X87Single)(Frequency * 60.0 * 60.0) + (X87Single)StartTime).F;

    /// <summary>
    /// The camera time of the level flow under <paramref name="levelRoot"/>, or 0
    /// when the level has none.
    /// </summary>
    public static float StartingCameraTime(GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        // The first flow found depth-first wins.
        return Find(levelRoot)?.CameraTime ?? 0f;
    }

    /// <summary>
    /// Hours become ticks at 108000 per hour; 1.5 h gives 162000.
    /// </summary>
    public void SetTimeOfDay(double hours) =>
        TimeOfDayTick = X87Single.ToInt32((X87Single)hours * (X87Single)(Frequency * 60.0 * 60.0));

    public override void Exchange(StateExchange exchange)
    {
        ArgumentNullException.ThrowIfNull(exchange);
        // Tick and time of day share one exchange, so reading and writing keep the same order.
        Tick = exchange.Int(Tick);
        TimeOfDayTick = exchange.Int(TimeOfDayTick);
    }

    /// <summary>
    /// Advances the time of day with each tick the flow counts.
    /// </summary>
    protected override void OnTickCounted() => TimeOfDayTick++;

    /// <summary>
    /// Exports <c>nTimeOfDayTick</c> besides the base flow's variables.
    /// </summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        base.OnExportVars(variables);
        variables.BindInt(this, "nTimeOfDayTick",
            () => TimeOfDayTick,
            value => TimeOfDayTick = value, sizeof(int));
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => Igi2ScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Read in the order of Igi2ScriptParameters.
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x3();
        StartTime = reader.ReadReal32();
        CompleteExpression = reader.ReadString();
        FailedExpression = reader.ReadString();
        InterfaceTimerEnabled = reader.ReadBool8();
        MaxPlayTime = reader.ReadReal32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Orientation":
                value = Orientation;
                return true;
            case "Start time":
                value = StartTime;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Orientation" when value is Vector3f orientation:
                Orientation = orientation;
                return true;
            case "Start time" when value is float hours:
                StartTime = hours;
                return true;
            case "Orientation" or "Start time":
                // A value of the wrong type is refused and the property stays unchanged.
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>The level flow under <paramref name="task"/>.</summary>
    internal static Igi2LevelFlowTask? Find(GameTask task)
    {
        // Depth-first, the task itself before its children.
        if (task is Igi2LevelFlowTask flow) return flow;
        foreach (var child in task.Children)
            if (Find(child) is { } found) return found;
        return null;
    }
}
