using System;

namespace FentaTec.Game.Ai;

/// <summary>
/// The phase a record sweeps on together with the intervals its entries were built with, so one
/// object computes both the sweep gate and the outcome of a sweep.
/// <para>
/// Tasks: IgICharacterController::SearchForEnemiesInView.</para>
/// </summary>
public sealed class AiDetectionSchedule
{
    /// <summary>
    /// The number of phases in the sweep cycle.
    /// </summary>
    public const int PhaseCount = 4;

    public AiDetectionSchedule(int phase, int coneInterval, int rayInterval)
    {
        // Phase must lie in 0 to PhaseCount - 1, since SweepsOn compares it against tick modulo
        // PhaseCount.
        ArgumentOutOfRangeException.ThrowIfNegative(phase);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(phase, PhaseCount);
        ArgumentOutOfRangeException.ThrowIfNegative(coneInterval);
        ArgumentOutOfRangeException.ThrowIfNegative(rayInterval);

        Phase = phase;
        ConeInterval = coneInterval;
        RayInterval = rayInterval;
    }

    public int Phase { get; }

    /// <summary>
    /// The number of sweeps between cone tests.
    /// </summary>
    public int ConeInterval { get; }

    /// <summary>
    /// The number of sweeps between ray tests.
    /// </summary>
    public int RayInterval { get; }

    /// <summary>
    /// Whether a sweep runs on <paramref name="tick"/>: its phase is the live cycle.
    /// </summary>
    public bool SweepsOn(int tick) => Phase == tick % PhaseCount;

    /// <summary>
    /// One position's sweep. Returns whether the ray test ran.
    /// <para>
    /// <paramref name="coneTest"/> is the cone test; <paramref name="rayTest"/> runs only while the
    /// position is in the cone.</para>
    /// <para>
    /// <paramref name="distance"/> is recorded for every position.
    /// </para>
    /// </summary>
    public bool Sweep(AiDetectionSlot slot, Func<bool> coneTest, Func<bool> rayTest, double distance)
    {
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentNullException.ThrowIfNull(coneTest);
        ArgumentNullException.ThrowIfNull(rayTest);

        var ranRay = false;

        // A cooldown of 0 runs the test now; it is set to interval + 1 and then decremented at the
        // end, so interval 2 runs the test every third sweep.
        if (slot.ConeCooldown == 0)
        {
            slot.IsInCone = coneTest();
            if (!slot.IsInCone)
            {
                // Leaving the cone clears visibility at once, without waiting for the ray
                // cooldown.
                slot.IsVisible = false;
            }

            slot.ConeCooldown = ConeInterval + 1;
        }

        if (slot.IsInCone)
        {
            if (slot.RayCooldown == 0)
            {
                slot.IsVisible = rayTest();
                slot.RayCooldown = RayInterval + 1;
                ranRay = true;
            }

            // The ray cooldown counts down only while in the cone, so time spent outside the cone
            // does not bring the next ray test sooner.
            slot.RayCooldown--;
        }

        slot.ConeCooldown--;
        slot.Distance = distance;
        return ranRay;
    }
}
