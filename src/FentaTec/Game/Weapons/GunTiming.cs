using FentaTec.Core.Numerics;

namespace FentaTec.Game.Weapons;

/// <summary>
/// Gun-local fire-rate cadence, trigger spool and recoil easing, counted in 30 frames/s ticks.
/// </summary>
public static class GunTiming
{
    /// <summary>Real seconds per minute.</summary>
    public const double SecondsPerMinute = 60.0;

    /// <summary>Simulation ticks per second.</summary>
    public const double TicksPerSecond = 30.0;

    /// <summary>Per-tick trigger spool while held.</summary>
    public const float TriggerRampPerTick = 0.022222223f;

    /// <summary>Recoil phase set on each fire.</summary>
    public const float RecoilPhaseOnFire = 60.0f;

    /// <summary>Divisor of the fire wait owed before the first hand-body counter advances.</summary>
    public const int FirstSubCounterDivisor = 3;

    /// <summary>Divisor of the fire wait owed before the second hand-body counter advances.</summary>
    public const int SecondSubCounterDivisor = 10;

    /// <summary>Initial first hand-body counter.</summary>
    public const int FirstSubCounterStart = -2;

    /// <summary>Initial second hand-body counter.</summary>
    public const int SecondSubCounterStart = -9;

    /// <summary>Rounds in clip of a weapon not yet loaded.</summary>
    public const int UnloadedClipSentinel = -2;

    /// <summary>Fire-rate wait in ticks, <c>60 / rounds_per_minute * 30</c> truncated.</summary>
    public static int TicksPerRound(int roundsPerMinute) => IgiMath.TruncToInt32(
        SecondsPerMinute / roundsPerMinute * TicksPerSecond);

    /// <summary>
    /// This equals rounds per minute over 30: at 600 rounds per minute the phase falls by 20 a
    /// tick, so a 60 recoil clears in 3 ticks, the same as the fire wait.
    /// </summary>
    public static float RecoilPhaseStep(int roundsPerMinute) => (float)(
        SecondsPerMinute / (SecondsPerMinute / roundsPerMinute * TicksPerSecond));

    /// <summary>Ticks owed before the first hand-body counter advances.</summary>
    public static int FirstSubCounterPeriod(int roundsPerMinute) => TicksPerRound(roundsPerMinute) / FirstSubCounterDivisor;

    /// <summary>Ticks owed before the second hand-body counter advances.</summary>
    public static int SecondSubCounterPeriod(int roundsPerMinute) => TicksPerRound(roundsPerMinute) / SecondSubCounterDivisor;

    /// <summary>One trigger tick, <c>ramp + TriggerRampPerTick</c> capped at 1 while held, else 0.</summary>
    public static float AdvanceTriggerRamp(float current, bool triggerHeld)
    {
        if (!triggerHeld)
        {
            return 0.0f;
        }
        float advanced = current + TriggerRampPerTick;
        return advanced > 1.0f ? 1.0f : advanced;
    }

    /// <summary>One recoil tick, moving the phase one per-round step toward zero without passing it.</summary>
    public static float AdvanceRecoilPhase(float current, int roundsPerMinute)
    {
        // A negative phase rises to zero and a positive one falls to zero, clamped so it never
        // crosses.
        float step = RecoilPhaseStep(roundsPerMinute);
        if (current < 0.0f)
        {
            float raised = current + step;
            return raised > 0.0f ? 0.0f : raised;
        }
        if (current <= 0.0f)
        {
            return current;
        }
        float lowered = current - step;
        return lowered < 0.0f ? 0.0f : lowered;
    }
}
