using System;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// Hitscan lag compensation: a shot traces against the shooter's view of the
/// world, <see cref="InterpolationDelay"/> behind the server's present capped
/// at <see cref="MaxUnlag"/>.
/// </summary>
public sealed class LagCompensation
{
    /// <summary>
    /// Traces against <paramref name="history"/> at <paramref name="tickRate"/> ticks a second,
    /// a tenth of a second behind (the clients' own interpolation delay) and never more than a
    /// second back.
    /// </summary>
    public LagCompensation(SnapshotInterpolator history, int tickRate)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentOutOfRangeException.ThrowIfLessThan(tickRate, 1);
        History = history;
        TickRate = tickRate;
        InterpolationDelay = 0.1;
        MaxUnlag = 1.0;
    }

    public SnapshotInterpolator History { get; }

    public int TickRate { get; }

    public double InterpolationDelay { get; set; }

    public double MaxUnlag { get; set; }

    /// <summary>The time a command at <paramref name="commandTick"/> is traced against, server ticks.</summary>
    public double AimedAt(long commandTick) =>
        commandTick - Math.Clamp(InterpolationDelay, 0, MaxUnlag) * TickRate;

    public bool TargetAt(long commandTick, int target, out ReplicatedHuman human)
        => History.Sample(AimedAt(commandTick), target, out human);

    /// <summary>
    /// The time a command is traced against, in the clock of the snapshot its
    /// owner was watching when they pressed it. The fraction is
    /// how far into that tick the frame was.
    /// The cap still applies behind it.
    /// A shot whose owner has not watched a snapshot traces on the tick the default setting aims at.
    /// </summary>
    public double AimedAt(long commandTick, long viewTick, float fraction)
    {
        // long.MinValue marks an owner who has never watched a snapshot, so the default delay
        // applies instead.
        if (viewTick == long.MinValue) return AimedAt(commandTick);
        // The fraction is kept within one tick. The result never lies after the command tick or
        // more than MaxUnlag seconds before it. For example, at 60 ticks with a 0.2 s cap, command
        // 1000 and view 900 gives 988.
        return Math.Clamp(viewTick + Math.Clamp((double)fraction, 0d, 1d), commandTick - MaxUnlag * TickRate, commandTick);
    }

    /// <summary>
    /// A fraction of zero traces on the start of the watched tick.
    /// </summary>
    public double AimedAt(long commandTick, long viewTick) => AimedAt(commandTick, viewTick, 0);

    public bool TargetAt(long commandTick, long viewTick, int target, out ReplicatedHuman human)
        => History.Sample(AimedAt(commandTick, viewTick), target, out human);
}
