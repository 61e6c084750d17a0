/*
 * A task that keeps a tick clock: each unpaused Update forwards Update to its children, then adds
 * one tick's milliseconds and counts the tick. ResetClock zeroes the clock and sets the rate.
 */
namespace FentaTec.Engine.Tasks;

public class LevelTask : GameTask
{
    public int TickRate { get; private set; }
    public int MillisecondsPerTick { get; private set; }
    public int ElapsedMilliseconds { get; private set; }
    public int TickCount { get; private set; }
    public bool IsPaused { get; set; }

    public void ResetClock(int tickRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);

        ElapsedMilliseconds = 0;
        TickCount = 0;
        TickRate = tickRate;
        // Integer division truncates: a rate of 60 gives 16 ms, so 60 ticks add 960 ms.
        MillisecondsPerTick = 1000 / tickRate;
    }

    protected override void OnUpdate()
    {
        if (IsPaused)
        {
            return;
        }

        ForwardToChildren(TaskMessage.Update);

        ElapsedMilliseconds += MillisecondsPerTick;
        TickCount++;
    }
}
