/*
 * Tracks an alarm's triggered and on state once per tick and turns it into an AI event: Alert
 * while the alarm is on, and AlarmOff on the first update after it goes off. Each update copies
 * IsOn into WasOn before anything else, so PendingEvent compares this tick with the one before.
 * Exchange moves the four values in a fixed order.
 */
using FentaTec.Game.Ai;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi1.Ai;

public sealed class AiAlarmControlState : IExchangedState, ISavedState
{
    public const int Size = 848;

    public bool IsOn { get; private set; }
    public bool WasOn { get; private set; }
    public bool IsTriggered { get; private set; }
    public int LastTriggeredTick { get; private set; }

    public AiEvent? PendingEvent
    {
        get
        {
            if (IsOn)
            {
                return AiEvent.Alert;
            }

            return WasOn ? AiEvent.AlarmOff : null;
        }
    }

    public bool ForcesAlert => IsOn;

    public void Update(
        int tick,
        bool disabled,
        bool enabled,
        bool? triggerCondition,
        bool? onCondition)
    {
        UpdateWithAlarmExpression(tick, disabled, enabled, triggerCondition, () => onCondition);
    }

    public void UpdateWithAlarmExpression(
        int tick,
        bool disabled,
        bool enabled,
        bool? triggerCondition,
        Func<bool?> onCondition)
    {
        ArgumentNullException.ThrowIfNull(onCondition);

        // This is copied before the early return so that disabling the alarm still records the
        // previous state, and PendingEvent then yields AlarmOff exactly once.
        WasOn = IsOn;
        if (disabled || !enabled)
        {
            IsTriggered = false;
            IsOn = false;
            return;
        }

        // A null trigger keeps the last triggered state, so LastTriggeredTick keeps advancing on
        // every tick while the alarm stays triggered.
        if (triggerCondition.HasValue)
        {
            IsTriggered = triggerCondition.GetValueOrDefault();
        }

        if (IsTriggered)
        {
            LastTriggeredTick = tick;
        }

        // The delegate runs only when the alarm is enabled, and a null result leaves IsOn
        // unchanged.
        if (onCondition() is { } on)
        {
            IsOn = on;
        }
    }

    void IExchangedState.Exchange(StateExchange exchange)
    {
        // The fields are read and written in this order, so reordering these lines shifts every
        // value in existing exchanged state.
        IsTriggered = exchange.Bool(IsTriggered);
        IsOn = exchange.Bool(IsOn);
        WasOn = exchange.Bool(WasOn);
        LastTriggeredTick = exchange.Int(LastTriggeredTick);
    }
}
