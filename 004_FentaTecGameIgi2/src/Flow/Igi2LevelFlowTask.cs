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
