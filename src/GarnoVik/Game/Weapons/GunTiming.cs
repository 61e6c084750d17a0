using GarnoVik.Core.Numerics;

namespace GarnoVik.Game.Weapons;

/// <summary>
/// The firing path's timing constants and formulas: rates of fire converted at 60 seconds a
/// minute and 30 ticks a second, the trigger ramp, the recoil phase decay and the sway counters.
/// </summary>
public static class GunTiming
{
    /// <summary>Seconds in the minute used for RPM conversions.</summary>
    public const double SecondsPerMinute = 60d;

    /// <summary>The fixed tick rate.</summary>
    public const double TicksPerSecond = 30d;

    /// <summary>The trigger ramp's per-tick step.</summary>
    public const float TriggerRampPerTick = 0.022222223f;

    /// <summary>60.0f — the recoil phase's reset on each fired round.</summary>
    public const float RecoilPhaseOnFire = 60f;

    /// <summary>The first sway counter's period divisor.</summary>
    public const int FirstSubCounterDivisor = 3;

    /// <summary>The second sway counter's period divisor.</summary>
    public const int SecondSubCounterDivisor = 10;

    /// <summary>
    /// Start value for the first sway counter; it counts up to zero in FirstSubCounterPeriod-tick
    /// steps.
    /// </summary>
    public const int FirstSubCounterStart = -2;

    /// <summary>
    /// Start value for the second sway counter; it counts up to zero in SecondSubCounterPeriod-tick
    /// steps.
    /// </summary>
    public const int SecondSubCounterStart = -9;

    /// <summary>The magazine's "never loaded" value.</summary>
    public const int UnloadedClipSentinel = -2;

    /// <summary>
    /// Ticks between rounds at a rate of fire: <c>60 / rpm × 30</c>, truncated.
    /// </summary>
    public static int TicksPerRound(int roundsPerMinute)
        => SytanixMath.TruncToInt32(SecondsPerMinute / roundsPerMinute * TicksPerSecond);

    /// <summary>
    /// The recoil phase's per-tick decay: 60 over the (untruncated) ticks per round.
    /// </summary>
    public static float RecoilPhaseStep(int roundsPerMinute)
        => (float)(SecondsPerMinute / (SecondsPerMinute / roundsPerMinute * TicksPerSecond));

    /// <summary>The first sway counter's timer period.</summary>
    public static int FirstSubCounterPeriod(int roundsPerMinute)
        => TicksPerRound(roundsPerMinute) / FirstSubCounterDivisor;

    /// <summary>The second sway counter's timer period.</summary>
    public static int SecondSubCounterPeriod(int roundsPerMinute)
        => TicksPerRound(roundsPerMinute) / SecondSubCounterDivisor;

    /// <summary>
    /// The trigger-ramp step: while held the ramp climbs by <see cref="TriggerRampPerTick"/> and
    /// caps at 1.0; the instant the trigger stops being held the ramp resets to 0.
    /// </summary>
    public static float AdvanceTriggerRamp(float current, bool triggerHeld)
    {
        if (!triggerHeld)
        {
            return 0f;
        }

        // The step is 1/45, so the ramp reaches 1 after 45 held ticks, which is 1.5 seconds.
        float next = current + TriggerRampPerTick;
        return next > 1f ? 1f : next;
    }

    /// <summary>
    /// The recoil phase decay: one step toward zero from either side, never overshooting it.
    /// </summary>
    public static float AdvanceRecoilPhase(float current, int roundsPerMinute)
    {
        float step = RecoilPhaseStep(roundsPerMinute);
        if (current < 0f)
        {
            float next = current + step;
            return next > 0f ? 0f : next;
        }

        // Reached only at exactly zero (or NaN), which is returned unchanged.
        if (current <= 0f)
        {
            return current;
        }

        float decayed = current - step;
        return decayed < 0f ? 0f : decayed;
    }
}
