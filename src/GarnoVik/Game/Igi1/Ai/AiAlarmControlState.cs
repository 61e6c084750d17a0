using GarnoVik.Game.Ai;
using GarnoVik.Game.Missions.AiControl;

namespace GarnoVik.Game.Igi1.Ai;

/// <summary>
/// Runtime state of one IGI-1 <c>AlarmControl</c> task.
/// </summary>
public sealed class AiAlarmControlState
{
    public const int Size = 848;

    public bool IsOn { get; private set; }
    public bool WasOn { get; private set; }
    public bool IsTriggered { get; private set; }
    public int LastTriggeredTick { get; private set; }

    /// <summary>
    /// AlarmStop is reported only on the first update after the alarm turns off, because WasOn
    /// holds the previous update's IsOn.
    /// </summary>
    public AiEvent? PendingEvent => IsOn ? AiEvent.AlarmAlert : WasOn ? AiEvent.AlarmStop : null;

    /// <summary>An active alarm forces patrolling enemies into alert/search behaviour.</summary>
    public bool ForcesAlert => IsOn;

    /// <summary>Updates the control from its evaluated trigger and on-state conditions.</summary>
    public void Update(int tick, bool disabled, bool enabled, bool? triggerCondition, bool? onCondition)
        => UpdateWithAlarmExpression(tick, disabled, enabled, triggerCondition, () => onCondition);

    /// <summary>
    /// Updates using an alarm condition evaluated only when the control is live and enabled.
    /// </summary>
    public void UpdateWithAlarmExpression(
        int tick, bool disabled, bool enabled, bool? triggerCondition, Func<bool?> onCondition)
    {
        ArgumentNullException.ThrowIfNull(onCondition);
        // WasOn is captured before any early return, so disabling a sounding alarm still produces
        // one AlarmStop.
        WasOn = IsOn;
        if (disabled || !enabled)
        {
            IsTriggered = false;
            IsOn = false;
            return;
        }

        // A null trigger condition keeps the trigger latched from earlier updates.
        if (triggerCondition is bool triggered)
        {
            IsTriggered = triggered;
        }

        // While triggered, the last-triggered tick advances every update, not just on the rising
        // edge.
        if (IsTriggered)
        {
            LastTriggeredTick = tick;
        }

        // A null alarm condition leaves IsOn unchanged, so the alarm holds its last value.
        if (onCondition() is { } alarmOn)
        {
            IsOn = alarmOn;
        }
    }
}
