/*
 * Runs a mission countdown measured in game ticks at 30 per second. Prepare, called after parsing,
 * turns the configured seconds into a tick count. Each Run call advances a Waiting, Running,
 * Finished state machine, building the start and pause expressions lazily the first time each
 * state needs one. WriteState and ReadState persist the remaining ticks and then the status, as
 * two ints in that order. DisplayText renders the remaining ticks as minutes and seconds, so 2715
 * ticks shows "01 : 30".
 */
using System.Globalization;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>
/// Mission countdown timer: counts in game ticks between optional
/// expression-controlled start and pause gates, finishes when it hits zero, and
/// saves its count/status. Only the countdown itself is modelled here.
/// </summary>
public sealed class Igi2MissionTimerTask : Igi2Task, ISavedState
{
    public const string TypeName = "MissionTimer";

    /// <summary>Countdown font (bundled with the content).</summary>
    public const string Font = "LOCAL:common/fonts/font3.fnt";

    /// <summary>Display position.</summary>
    public const float DisplayX = 0.5f;

    public const float DisplayY = 0.9f;

    /// <summary>
    /// Order follows the positional reads in BindScriptParameters (both expressions, then the
    /// time), not the order the properties are declared in.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Start Timer Expression", ScriptParamType.VarString),
        new("Pause Timer Expression", ScriptParamType.VarString),
        new("Time In Seconds", ScriptParamType.Real32),
    ];

    /// <summary>
    /// Built from the expression strings on first use and cached, so changing StartExpression or
    /// PauseExpression afterwards has no effect on a timer that already built them.
    /// </summary>
    private LevelExpression? _start;
    private LevelExpression? _pause;

    [ScriptParam(ScriptParamType.Real32, "Time In Seconds")]
    public float TimeInSeconds { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Start Timer Expression")]
    public string StartExpression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Pause Timer Expression")]
    public string PauseExpression { get; set; } = string.Empty;

    public Igi2MissionTimerStatus Status { get; private set; }

    public int TicksLeft { get; private set; }

    /// <summary>The countdown shows while running.</summary>
    public bool IsShown => Status == Igi2MissionTimerStatus.Running;

    /// <summary>mm : ss display text, invariant-format.</summary>
    public string DisplayText =>
        string.Create(CultureInfo.InvariantCulture, $"{TicksLeft / 1800:00} : {TicksLeft % 1800 / 30:00}");

    /// <summary>
    /// Advances the timer one game tick: starts once the start expression holds
    /// (then honours the pause expression) and finishes on reaching zero.
    /// </summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        switch (Status)
        {
            case Igi2MissionTimerStatus.Waiting:
                // An empty start expression never evaluates true here, so such a timer stays in
                // Waiting indefinitely.
                _start ??= Igi2LevelExpressions.Create(StartExpression, Name, level.Natives);
                if (!_start.IsEmpty && level.Evaluate(_start) != 0d)
                {
                    Status = Igi2MissionTimerStatus.Running;
                }

                break;

            case Igi2MissionTimerStatus.Running:
                _pause ??= Igi2LevelExpressions.Create(PauseExpression, Name, level.Natives);
                // An empty pause expression means never paused; otherwise a result of 0 counts as
                // not paused.
                if (_pause.IsEmpty || level.Evaluate(_pause) == 0d)
                {
                    // The call that finds zero switches to Finished, so with TicksLeft at 2 the
                    // third unpaused call finishes the timer.
                    if (TicksLeft != 0)
                    {
                        TicksLeft--;
                    }
                    else
                    {
                        Status = Igi2MissionTimerStatus.Finished;
                    }
                }

                break;
        }
    }

    /// <summary>Re-arms the countdown from the time in seconds (level load).</summary>
    public void Prepare()
    {
        // 30 ticks per second, computed in x87 single arithmetic: 90.5 s gives 2715 ticks. Status
        // is not reset here.
        TicksLeft = X87Single.ToInt32((X87Single)TimeInSeconds * (X87Single)30d);
    }

    /// <summary>
    /// Re-arms the countdown as soon as the parameters are bound.
    /// </summary>
    protected override void OnParsed() => Prepare();

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        StartExpression = reader.ReadString();
        PauseExpression = reader.ReadString();
        TimeInSeconds = reader.ReadReal32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Start Timer Expression": value = StartExpression; return true;
            case "Pause Timer Expression": value = PauseExpression; return true;
            case "Time In Seconds": value = TimeInSeconds; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Start Timer Expression":
                if (value is string start) { StartExpression = start; return true; }
                return false;
            case "Pause Timer Expression":
                if (value is string pause) { PauseExpression = pause; return true; }
                return false;
            case "Time In Seconds":
                if (value is float seconds) { TimeInSeconds = seconds; return true; }
                return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }

    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Int(TicksLeft);
        // ReadState reads these two ints back in the same order, ticks first, so both methods must
        // change together.
        writer.Int((int)Status);
    }

    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        TicksLeft = reader.Int();
        Status = (Igi2MissionTimerStatus)reader.Int();
    }
}
