/*
 * Builds one set of AI tweak values by combining a background config item with a spawned one. For
 * most fields the two values are multiplied together and by a unit constant through X87Single,
 * then narrowed to float. Operand order is kept per field, because floating-point multiplication
 * is not associative and reordering can change the rounded result. A few fields are clamped or
 * floored first, and the two accuracy factors are derived from those already-converted accuracies
 * and ranges, so they must be computed after them.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai;

/// <summary>
/// Fields are positional and filled in this exact order by From, so inserting or reordering a
/// parameter silently shifts every later value in that constructor call.
/// </summary>
public sealed record Igi2AiTweaks(
    float DangerTimeout,
    float InquireTimeout,
    float DetectionTimeDistanceFactor,
    float PercentageFiredPerBurst,
    float EvasiveActionProb,
    float MinRangeAccuracy,
    float MedRangeAccuracy,
    float MaxRangeAccuracy,
    float AccuracyMedRange,
    float AccuracyMaxRange,
    float MedRangeAccuracyFactor,
    float MaxRangeAccuracyFactor,
    float MinDelayBetweenFiring,
    float TrackingTimeout,
    float TrackingMaxDistance,
    float GrenadeThrowProb,
    float GrenadeDetonationTimer,
    float GrenadeLandingReactionProb,
    float CloseCombatDamage,
    float HitPoints,
    float HitRecoilThreshold,
    float CombatViewCone1Alpha,
    float CombatViewCone1Length,
    float CombatViewCone2Alpha,
    float CombatViewCone2Length,
    float IdleViewCone1Alpha,
    float IdleViewCone1Length,
    float IdleViewCone2Alpha,
    float IdleViewCone2Length,
    float IdleAnimationFrequency,
    float InvestigateViewCone1Alpha,
    float InvestigateViewCone1Length,
    float InvestigateViewCone2Alpha,
    float InvestigateViewCone2Length,
    float InvestigateShoutFrequency,
    float AnimSpeedFactor,
    float DetectionToAttackTime)
{
    /// <summary>
    /// Unit multipliers: Percent turns percentages into fractions, Metre scales every distance and
    /// range field, Ticks scales every time and frequency field, and Degree turns angles into
    /// radians.
    /// </summary>
    private const float Percent = 0.01F;
    private const float Metre = 4096F;
    private const float Ticks = 30F;
    private const float Degree = 0.017453292f; // π/180
    
    /// <summary>
    /// Unit-converts the tweak.
    /// </summary>
    /// <param name="b">The background AI.</param>
    /// <param name="s">The spawned AI.</param>
    /// <returns>The converted tweaks.</returns>
    /// <exception cref="ArgumentNullException"/>
    public static Igi2AiTweaks From(Igi2HumanAiConfigItemTask b, Igi2HumanAiConfigItemTask s)
    {
        // Both items are read for nearly every field, so a null for either is rejected before any
        // arithmetic.
        ArgumentNullException.ThrowIfNull(b);
        ArgumentNullException.ThrowIfNull(s);
        
        // Returns the narrowed value only when it is strictly greater than floor; an equal,
        // smaller or NaN value yields floor itself.
        float Floor(X87Single value, float floor)
        {
            return value.Value > floor ? value.F : floor;
        }

        // The `not >= 0.0` arm catches negatives and NaN alike and maps both to 0, while anything
        // above 1 becomes 1.
        X87Single f1 = (X87Single)s.DetectionTimeDistanceFactor * (X87Single)b.DetectionTimeDistanceFactor;
        var detectionTimeDistanceFactor = f1.Value switch
        {
            not >= 0.0 => 0F,
            > 1.0 => 1F,
            _ => f1.F
        };
        // Min and medium accuracies are floored at Percent (0.01) so they can serve as divisors in
        // the factor formulas below; the maximum accuracy is only kept above zero or set to zero.
        // Example: s = 1 and b = 80 give 1 × 80 × 0.01 = 0.8.
        float minRangeAccuracy = Floor((X87Single)s.MinRangeAccuracy * (X87Single)b.MinRangeAccuracy * (X87Single)Percent, Percent);
        float medRangeAccuracy = Floor((X87Single)s.MedRangeAccuracy * (X87Single)b.MedRangeAccuracy * (X87Single)Percent, Percent);
        float maxRangeAccuracy = Floor((X87Single)s.MaxRangeAccuracy * (X87Single)b.MaxRangeAccuracy * (X87Single)Percent, 0F);
        // Range thresholds are floored at 1 so that the exponent 1/accuracyMedRange below stays
        // finite.
        float accuracyMedRange = Floor((X87Single)s.AccuracyMedRange * (X87Single)b.AccuracyMedRange * (X87Single)Metre, 1F);
        float accuracyMaxRange = Floor((X87Single)s.AccuracyMaxRange * (X87Single)b.AccuracyMaxRange * (X87Single)Metre, 1F);
        // Chosen so that minRangeAccuracy × factor^accuracyMedRange = medRangeAccuracy, a per-unit
        // multiplier that moves accuracy across the first range. Example: min 0.8, med 0.5 and
        // range 40960 give 0.625^(1/40960), just under 1.
        float medRangeAccuracyFactor =
            (float)Math.Pow(((X87Single)medRangeAccuracy / (X87Single)minRangeAccuracy).Value, ((X87Single)1F / (X87Single)accuracyMedRange).Value);
        // Same construction for the second span: medRangeAccuracy × factor^(accuracyMaxRange −
        // accuracyMedRange) = maxRangeAccuracy.
        float maxRangeAccuracyFactor =
            (float)Math.Pow(((X87Single)maxRangeAccuracy / (X87Single)medRangeAccuracy).Value, ((X87Single)1F / ((X87Single)accuracyMaxRange - (X87Single)accuracyMedRange)).Value);
        // The double literals are the exact double values of 0.8f and 1.2f, so the bounds match
        // the float constants. Values below 0.8, including NaN, become 0.8, and values above 1.2
        // become 1.2.
        X87Single f2 = (X87Single)s.AnimSpeedFactor * (X87Single)b.AnimSpeedFactor;
        var animSpeedFactor = f2.Value switch
        {
            not >= 0.800000011920929 => 0.8F,
            > 1.2000000476837158 => 1.2F,
            _ => f2.F
        };

        // Fields not handled above are plain scaled products with no clamp or floor.
        // GrenadeDetonationTimer is taken from the background item alone and does not read s.
        return new Igi2AiTweaks(
            ((X87Single)s.DangerTimeout * (X87Single)b.DangerTimeout).F,
            ((X87Single)s.InquireTimeout * (X87Single)b.InquireTimeout).F,
            detectionTimeDistanceFactor,
            ((X87Single)b.PercentageFiredPerBurst * (X87Single)Percent * (X87Single)s.PercentageFiredPerBurst).F,
            ((X87Single)b.EvasiveActionProb * (X87Single)Percent * (X87Single)s.EvasiveActionProb).F,
            minRangeAccuracy,
            medRangeAccuracy,
            maxRangeAccuracy,
            accuracyMedRange,
            accuracyMaxRange,
            medRangeAccuracyFactor,
            maxRangeAccuracyFactor,
            ((X87Single)s.MinDelayBetweenFiring * (X87Single)b.MinDelayBetweenFiring * (X87Single)Ticks).F,
            ((X87Single)s.TrackingTimeout * (X87Single)b.TrackingTimeout * (X87Single)Ticks).F,
            ((X87Single)s.TrackingMaxDistance * (X87Single)b.TrackingMaxDistance * (X87Single)Metre).F,
            ((X87Single)b.GrenadeThrowProb * (X87Single)Percent * (X87Single)s.GrenadeThrowProb).F,
            ((X87Single)b.GrenadeDetonationTimer * (X87Single)Ticks).F,
            ((X87Single)b.GrenadeLandingReactionProb * (X87Single)Percent * (X87Single)s.GrenadeLandingReactionProb).F,
            ((X87Single)s.CloseCombatDamage * (X87Single)b.CloseCombatDamage).F,
            ((X87Single)b.HitPoints * (X87Single)Percent * (X87Single)s.HitPoints).F,
            ((X87Single)b.HitRecoilThreshold * (X87Single)Percent * (X87Single)s.HitRecoilThreshold).F,
            ((X87Single)b.CombatViewCone1Alpha * (X87Single)Degree * (X87Single)s.CombatViewCone1Alpha).F,
            ((X87Single)s.CombatViewCone1Length * (X87Single)b.CombatViewCone1Length * (X87Single)Metre).F,
            ((X87Single)b.CombatViewCone2Alpha * (X87Single)Degree * (X87Single)s.CombatViewCone2Alpha).F,
            ((X87Single)s.CombatViewCone2Length * (X87Single)b.CombatViewCone2Length * (X87Single)Metre).F,
            ((X87Single)b.IdleViewCone1Alpha * (X87Single)Degree * (X87Single)s.IdleViewCone1Alpha).F,
            ((X87Single)s.IdleViewCone1Length * (X87Single)b.IdleViewCone1Length * (X87Single)Metre).F,
            ((X87Single)b.IdleViewCone2Alpha * (X87Single)Degree * (X87Single)s.IdleViewCone2Alpha).F,
            ((X87Single)s.IdleViewCone2Length * (X87Single)b.IdleViewCone2Length * (X87Single)Metre).F,
            ((X87Single)b.IdleAnimationFrequency * (X87Single)Ticks * (X87Single)s.IdleAnimationFrequency).F,
            ((X87Single)b.InvestigateViewCone1Alpha * (X87Single)Degree * (X87Single)s.InvestigateViewCone1Alpha).F,
            ((X87Single)s.InvestigateViewCone1Length * (X87Single)b.InvestigateViewCone1Length * (X87Single)Metre).F,
            ((X87Single)b.InvestigateViewCone2Alpha * (X87Single)Degree * (X87Single)s.InvestigateViewCone2Alpha).F,
            ((X87Single)s.InvestigateViewCone2Length * (X87Single)b.InvestigateViewCone2Length * (X87Single)Metre).F,
            ((X87Single)s.InvestigateShoutFrequency * (X87Single)b.InvestigateShoutFrequency * (X87Single)Ticks).F,
            animSpeedFactor,
            ((X87Single)s.DetectionToAttackTime * (X87Single)b.DetectionToAttackTime * (X87Single)Ticks).F
        );
    }
}
