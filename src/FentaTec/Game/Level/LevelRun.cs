/*
 * Base for running a level's task tree. Run passes a task to its own ILevelTicked.Run if it has
 * one, and otherwise to the subclass's RunUntyped. RunChildren walks a task's children in sibling
 * order. Subclasses call CountTick once per tick to advance the clock and run the work registered
 * with AddTickEnd, and they also supply expression compiling and evaluation.
 */
using System;
using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Flow;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Level;

public abstract class LevelRun
{
    /// <summary>
    /// At 30 ticks per second a tick lasts about 33.3 ms and is counted as 33, so 30 ticks add 990
    /// ms rather than 1000.
    /// </summary>
    public const int Frequency = 30;
    public const int MillisecondsPerTick = 33;
    /// <summary>
    /// Runs in registration order on every CountTick and is never removed here.
    /// </summary>
    readonly List<Action> _tickEnds = [];

    public AreaCriteria Areas { get; } = new();

    protected LevelRun(GameTask root)
    {
        Root = root ?? throw new ArgumentNullException(nameof(root));
    }

    public DefineComputerObjectiveTask? CurrentObjectives { get; set; }

    public GameTask Root { get; }

    public int Ticks { get; private set; }

    public long TimeMilliseconds { get; private set; }

    public bool IsReplica { get; set; }

    public virtual bool EvaluatesExpressions => true;

    public abstract LevelExpression Compile(string source, GameTask owner);

    public abstract double Evaluate(LevelExpression expression);

    public abstract double EvaluateLine(string source);

    public void AddTickEnd(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        _tickEnds.Add(work);
    }

    public void Run(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (task is ILevelTicked ticked)
        {
            ticked.Run(this);
            return;
        }

        RunUntyped(task);
    }

    /// <summary>
    /// Skips the task's own ILevelTicked handler and goes straight to RunUntyped.
    /// </summary>
    public void RunWithoutHandler(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        RunUntyped(task);
    }

    public void RunChildren(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        GameTask? next;
        for (GameTask? child = task.FirstChild; child is not null; child = next)
        {
            // The next sibling is read before the child runs, so a child that unlinks itself does
            // not cut the walk short. Deleted siblings are filtered out by Skips.
            next = child.NextSibling;
            if (!Skips(child))
            {
                Run(child);
            }
        }
    }

    /// <summary>
    /// The base skips only deleted tasks; a subclass can skip more.
    /// </summary>
    protected virtual bool Skips(GameTask child)
    {
        ArgumentNullException.ThrowIfNull(child);
        return child.IsDeleted;
    }

    protected abstract void RunUntyped(GameTask task);

    /// <summary>
    /// Adds a fixed 33 ms per call, so after three calls Ticks is 3 and TimeMilliseconds is 99.
    /// </summary>
    protected void CountTick()
    {
        TimeMilliseconds += MillisecondsPerTick;
        Ticks++;
        foreach (Action work in _tickEnds)
        {
            work();
        }
    }
}
