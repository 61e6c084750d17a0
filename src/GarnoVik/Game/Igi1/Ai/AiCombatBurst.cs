/*
 * Works out how many rounds an AI shooter fires in one session and how likely each round is to
 * hit. It uses the weapon category, clip and burst sizes, target distance and a random value,
 * computing the round count and the hit chance independently.
 */
using GarnoVik.Game.Weapons;

namespace GarnoVik.Game.Igi1.Ai;

/// <summary>
/// Fire-session result: <paramref name="Rounds"/> is the number of rounds to fire (0 = not firing) and
/// <paramref name="HitProbability"/> the chance of each round hitting.
/// </summary>
public readonly record struct AiCombatBurst(int Rounds, float HitProbability)
{
    public static AiCombatBurst Begin(
        AiCombatParameters parameters,
        WeaponCategory category,
        int clipSize,
        int burstSize,
        double distanceToTargetInUnits,
        double primaryViewLengthInUnits,
        double random,
        bool halveAccuracy = false)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // For example, random 0.5 with RandomClipFraction 0.4 and MinimumClipFraction 0.2 gives
        // 0.4, so a 30-round clip yields 12 rounds before the per-sequence cap.
        var clipFraction = (float)(random * parameters.RandomClipFraction + parameters.MinimumClipFraction);
        if (category == WeaponCategory.SpecialGrenade)
        {
            return new AiCombatBurst(1, 1f);
        }

        // Categories other than pistol, SMG and assault rifle get zero rounds, which means no
        // firing.
        if (!FiresInBursts(category))
        {
            return new AiCombatBurst(0, 0f);
        }

        int rounds;
        // A burst size that differs from the clip size and is above one wins. Otherwise the clip
        // fraction decides the count, with a minimum of one round.
        if (burstSize != clipSize && burstSize > 1)
        {
            rounds = burstSize;
        }
        else
        {
            rounds = (int)((double)clipSize * clipFraction);
            rounds = rounds >= 1
                ? Math.Min(rounds, parameters.MaximumRoundsPerSequence)
                : 1;
        }

        if (rounds == 0)
        {
            rounds = 1;
        }

        float hitProbability;
        // Hit chance moves linearly from the minimum-range value to the maximum-range value as
        // distance grows, with distance clamped to the view length. For example, a minimum of 0.9,
        // a maximum of 0.3 and a distance of 50 out of 100 give 0.6. Distances under 0.01 or a
        // non-positive view length use the minimum-range value.
        var clampedDistance = Math.Min(distanceToTargetInUnits, primaryViewLengthInUnits);
        if (clampedDistance < 0 || clampedDistance < 0.01 || primaryViewLengthInUnits <= 0)
        {
            hitProbability = parameters.HitProbabilityAtMinimumRange;
        }
        else
        {
            hitProbability = (float)((parameters.HitProbabilityAtMaximumRange
                - parameters.HitProbabilityAtMinimumRange) * (clampedDistance / primaryViewLengthInUnits)
                + parameters.HitProbabilityAtMinimumRange);
        }

        if (halveAccuracy)
        {
            hitProbability *= 0.5f;
        }

        return new AiCombatBurst(rounds, hitProbability);
    }

    /// <summary>Only pistol, SMG and assault-rifle shooters fire in bursts.</summary>
    public static bool FiresInBursts(WeaponCategory category) => category switch
    {
        WeaponCategory.Pistol or WeaponCategory.SMG or WeaponCategory.AssaultRifle => true,
        _ => false,
    };
}
