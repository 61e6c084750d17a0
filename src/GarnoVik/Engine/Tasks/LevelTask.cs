namespace GarnoVik.Engine.Tasks;

/// <summary>
/// The tree's level task; forwards updates to its children and owns the level clock it drives.
/// </summary>
/// <remarks>
/// Each unpaused update forwards to the children, then advances the elapsed time by one tick's
/// milliseconds and counts the tick — a clock private to the task, so level ticks count per task
/// rather than globally.
/// </remarks>
public class LevelTask : GameTask
{
    public int TickRate { get; private set; }

    public int MillisecondsPerTick { get; private set; }

    /// <summary>The maintained elapsed time, in milliseconds of the level clock.</summary>
    public int ElapsedMilliseconds { get; private set; }

    /// <summary>The tick counter.</summary>
    public int TickCount { get; private set; }

    /// <summary>
    /// The pause toggle: while set, updates neither reach the children nor advance the clock.
    /// </summary>
    public bool IsPaused { get; set; }

    /// <summary>Re-seeds the level clock for a new tick rate.</summary>
    public void ResetClock(int tickRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);
        ElapsedMilliseconds = 0;
        TickCount = 0;

        TickRate = tickRate;
        // Integer division: at 30 ticks per second each tick adds 33, so 30 ticks count 990
        // elapsed milliseconds.
        MillisecondsPerTick = 1000 / tickRate;
    }

    protected override void OnUpdate()
    {
        // While paused, TickCount and ElapsedMilliseconds stay frozen and the children get no
        // Update.
        if (IsPaused)
        {
            return;
        }

        ForwardToChildren(TaskMessage.Update);
        // The clock advances after the children update, so they see the time as it was before this
        // tick.
        ElapsedMilliseconds += MillisecondsPerTick;
        TickCount++;
    }
}
