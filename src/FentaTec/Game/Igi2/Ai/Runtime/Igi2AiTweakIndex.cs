/*
 * Fixes the slot numbers of the AI tweak values and fills a float array with them in that order.
 * The named constants cover slots 0 to 37 of the 54 in Count. Fill writes only the scalar slots 0
 * to 36 from an Igi2AiTweaks instance, so slot 37 and every later slot keep whatever the caller's
 * array already held.
 */
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// The 54-entry AI tweak index order: the index a mission script's AiSetVariableTweak names, mapped from
/// the editable <see cref="Igi2AiTweaks"/> fields (Igi2AiTweakValue_Init).
/// </summary>
public static class Igi2AiTweakIndex
{
    /// <summary>
    /// Total slot count; no constant here names slots 38 to 53.
    /// </summary>
    public const int Count = 54;
    /// <summary>
    /// Each constant equals the position of its field in Fill's array, so adding or moving one
    /// means changing both places together.
    /// </summary>
    public const int DangerTimeout = 0;
    public const int InquireTimeout = 1;
    public const int DetectionTimeDistanceFactor = 2;
    public const int PercentageFiredPerBurst = 3;
    public const int EvasiveActionProb = 4;
    public const int MinRangeAccuracy = 5;
    public const int MedRangeAccuracy = 6;
    public const int MaxRangeAccuracy = 7;
    public const int AccuracyMedRange = 8;
    public const int AccuracyMaxRange = 9;
    public const int MedRangeAccuracyFactor = 10;
    public const int MaxRangeAccuracyFactor = 11;
    public const int MinDelayBetweenFiring = 12;
    public const int TrackingTimeout = 13;
    public const int TrackingMaxDistance = 14;
    public const int GrenadeThrowProb = 15;
    public const int GrenadeDetonationTimer = 16;
    public const int GrenadeLandingReactionProb = 17;
    public const int CloseCombatDamage = 18;
    public const int HitPoints = 19;
    public const int HitRecoilThreshold = 20;
    public const int CombatViewCone1Alpha = 21;
    public const int CombatViewCone1Length = 22;
    public const int CombatViewCone2Alpha = 23;
    public const int CombatViewCone2Length = 24;
    public const int IdleViewCone1Alpha = 25;
    public const int IdleViewCone1Length = 26;
    public const int IdleViewCone2Alpha = 27;
    public const int IdleViewCone2Length = 28;
    public const int IdleAnimationFrequency = 29;
    public const int InvestigateViewCone1Alpha = 30;
    public const int InvestigateViewCone1Length = 31;
    public const int InvestigateViewCone2Alpha = 32;
    public const int InvestigateViewCone2Length = 33;
    public const int InvestigateShoutFrequency = 34;
    public const int AnimSpeedFactor = 35;
    public const int DetectionToAttackTime = 36;
    /// <summary>
    /// Fill never writes this slot; it lies just past the 37 scalars it copies.
    /// </summary>
    public const int DamageMultipliers = 37;

    /// <summary>Copies the scalar values of <paramref name="t"/> (indices 0-36) into <paramref name="values"/> in this index order.</summary>
    public static void Fill(float[] values, Igi2AiTweaks t)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(t);
        // Built in slot order, so all[i] is the value for the constant equal to i; for example,
        // all[19] is t.HitPoints and all[36] is t.DetectionToAttackTime.
        float[] all = new[]
        {
            t.DangerTimeout, t.InquireTimeout, t.DetectionTimeDistanceFactor, t.PercentageFiredPerBurst,
            t.EvasiveActionProb, t.MinRangeAccuracy, t.MedRangeAccuracy, t.MaxRangeAccuracy, t.AccuracyMedRange,
            t.AccuracyMaxRange, t.MedRangeAccuracyFactor, t.MaxRangeAccuracyFactor, t.MinDelayBetweenFiring,
            t.TrackingTimeout, t.TrackingMaxDistance, t.GrenadeThrowProb, t.GrenadeDetonationTimer,
            t.GrenadeLandingReactionProb, t.CloseCombatDamage, t.HitPoints, t.HitRecoilThreshold,
            t.CombatViewCone1Alpha, t.CombatViewCone1Length, t.CombatViewCone2Alpha, t.CombatViewCone2Length,
            t.IdleViewCone1Alpha, t.IdleViewCone1Length, t.IdleViewCone2Alpha, t.IdleViewCone2Length,
            t.IdleAnimationFrequency, t.InvestigateViewCone1Alpha, t.InvestigateViewCone1Length,
            t.InvestigateViewCone2Alpha, t.InvestigateViewCone2Length, t.InvestigateShoutFrequency,
            t.AnimSpeedFactor, t.DetectionToAttackTime,
        };
        // Copies 37 values to the start of values; an array shorter than 37 makes CopyTo throw,
        // and entries from index 37 on are left untouched.
        all.CopyTo(values, 0);
    }
}
