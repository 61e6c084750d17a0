/*
 * Steps through a list of startup lines on a per-call tick count. Start resets the sequence, and
 * each Run adds one tick. When a step's tick limit is passed, Run invokes that step's optional
 * callback and moves to the next line. After the last line it stops and marks itself done.
 */
using System;
using System.Collections.Generic;

namespace FentaTec.Game.Igi1.Computer;

public sealed class ComputerStartup
{
    private readonly float[] _ticks;
    /// <summary>
    /// One optional callback slot per line; SetCallback's step must be below Lines.Count.
    /// </summary>
    private readonly Action<int>?[] _done;

    public ComputerStartup( string[] lines, float[] ticks, (float R, float G, float B) textColor, (float R, float G, float B) barColor )
    {
        ArgumentNullException.ThrowIfNull( lines );
        ArgumentNullException.ThrowIfNull( ticks );

        Lines = lines;
        _ticks = ticks;
        _done = new Action<int>[lines.Length];

        TextColor = textColor;
        BarColor = barColor;
    }

    public IReadOnlyList<string> Lines { get; }
    public (float R, float G, float B) TextColor { get; }
    public (float R, float G, float B) BarColor { get; }

    public int Step { get; private set; }
    public float Timer { get; private set; }
    public bool IsRunning { get; private set; }
    public bool IsDone { get; private set; }

    /// <summary>
    /// Fraction of the current step's ticks used; ticks must have at least as many entries as there
    /// are lines.
    /// </summary>
    public float Progress => Timer / _ticks[Step];

    public void SetCallback( int step, Action<int> done ) => _done[step] = done;

    public void Start()
    {
        IsDone = false;
        IsRunning = true;
        Step = 0;
        Timer = 0;
    }

    public void Run()
    {
        if (!IsRunning) return;

        Timer += 1;

        var step = Step;

        // The comparison is strict: with ticks[step]=3, the callback fires on the fourth Run, when
        // Timer is 4.
        if (!(Timer > _ticks[step])) return;

        _done[step]?.Invoke( step );

        // The last step keeps its Timer, so Progress stays above 1 once done.
        if (Step < Lines.Count - 1)
        {
            Timer = 0;
            Step++;
            return;
        }

        IsRunning = false;
        IsDone = true;
    }
}
