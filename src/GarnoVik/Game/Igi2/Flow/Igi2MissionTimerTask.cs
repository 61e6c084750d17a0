/*
 * Counts down a level time limit shown on the HUD, moving from Waiting to Running to Finished.
 * OnParsed turns TimeInSeconds into TicksLeft. While waiting, each Run evaluates the start
 * expression. While running, each Run evaluates the pause expression and decrements TicksLeft on
 * every unpaused tick. TicksLeft and Status form the saved state, and DisplayText formats the
 * remaining ticks while IsShown is true.
 */
using System.Globalization;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Igi2.Saves;
using GarnoVik.Scripting.Expressions;

namespace GarnoVik.Game.Igi2.Flow;

/// <summary>Countdown shown by the HUD after a level clock is started by script.</summary>
public sealed class Igi2MissionTimerTask : Igi2Task, IIgi2Serialized
{
    public const string TypeName = "MissionTimer";
    public const string Font = "LOCAL:common/fonts/font3.fnt";
    public const float DisplayX = .5f;
    public const float DisplayY = .9f;

    private LevelExpression? _start;
    private LevelExpression? _pause;

    public void WriteState(Igi2StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // ReadState reads these back in the same order; Status is stored as its integer value.
        writer.Int(TicksLeft);
        writer.Int((int)Status);
    }

    public void ReadState(Igi2StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        TicksLeft = reader.Int();
        Status = (Igi2MissionTimerStatus)reader.Int();
    }
    [ScriptParam(ScriptParamType.Expression, "Start Timer Expression")]
    public string StartExpression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Expression, "Pause Timer Expression")]
    public string PauseExpression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "Time In Seconds")]
    public float TimeInSeconds { get; set; }

    public Igi2MissionTimerStatus Status { get; private set; }
    public int TicksLeft { get; private set; }
    /// <summary>
    /// Only a running timer is shown. DisplayText uses 1800 ticks per minute and 30 per second, so
    /// 2745 ticks display as "01 : 31".
    /// </summary>
    public bool IsShown => Status == Igi2MissionTimerStatus.Running;

    /// <summary>Formats the remaining ticks as minutes and seconds.</summary>
    public string DisplayText =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{TicksLeft / 1800:00} : {TicksLeft % 1800 / 30:00}");

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        switch (Status)
        {
            // With an empty start expression the timer stays waiting for good; the tick on which
            // it starts does not count down.
            case Igi2MissionTimerStatus.Waiting:
                // Compiled on first use and cached, so later edits to StartExpression have no
                // effect.
                _start ??= Igi2LevelExpressions.Create(StartExpression, Name, level.Natives);
                if (!_start.IsEmpty && level.Evaluate(_start) != 0)
                    Status = Igi2MissionTimerStatus.Running;
                break;
            case Igi2MissionTimerStatus.Running:
                _pause ??= Igi2LevelExpressions.Create(PauseExpression, Name, level.Natives);
                // An empty pause expression, or one evaluating to zero, lets the countdown
                // proceed.
                if (_pause.IsEmpty || level.Evaluate(_pause) == 0)
                {
                    // Reaching zero takes one more tick to finish, so Finished arrives after
                    // TicksLeft + 1 unpaused running ticks; e.g. 2 ticks left finishes on the
                    // third.
                    if (TicksLeft != 0)
                        TicksLeft--;
                    else
                        Status = Igi2MissionTimerStatus.Finished;
                }
                break;
        }
    }

    /// <summary>Converts the parsed time limit to ticks.</summary>
    public void Prepare() =>
        TicksLeft = X87Single.ToInt32((X87Single)TimeInSeconds * (X87Single)30d);
    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[]
    {
        new("Start Timer Expression", ScriptParamType.Expression),
        new("Pause Timer Expression", ScriptParamType.Expression),
        new("Time In Seconds", ScriptParamType.Real32),
    };

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Reads are positional and follow the order of GeneratedScriptParameters.
        StartExpression = reader.ReadString();
        PauseExpression = reader.ReadString();
        TimeInSeconds = reader.ReadReal32();
    }

    /// <summary>
    /// Recomputes TicksLeft from TimeInSeconds, e.g. 90.5 seconds times 30 gives 2715 ticks; a
    /// later ReadState overwrites it.
    /// </summary>
    protected override void OnParsed() => Prepare();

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
            // A value of the wrong type returns false without falling through to the base class.
            case "Start Timer Expression": if (value is string v) { StartExpression = v; return true; } return false;
            case "Pause Timer Expression": if (value is string v2) { PauseExpression = v2; return true; } return false;
            case "Time In Seconds": if (value is float v3) { TimeInSeconds = v3; return true; } return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
