/*
 * Works out one shooting sequence: how many rounds a creature fires and the chance each round
 * hits. It uses the class parameters, the weapon, the range and a random draw. Shotguns fire one
 * round that always hits, pistols and guns fire bursts, and every other category fires nothing.
 */
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// A planned shooting sequence.
/// </summary>
public readonly record struct AiCombatBurst(
    int Rounds,
    float HitProbability)
{
    /// <summary>
    /// The burst against a target. Burst weapons fire a share of their clip;
    /// a projectile weapon fires a single sure round, any other category
    /// none.
    /// </summary>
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

        // For example, a draw of 0.5 with RandomClipFraction 0.4 and MinimumClipFraction 0.2 gives
        // a fraction of 0.4.
        float clipFraction = (float)(random * parameters.RandomClipFraction + parameters.MinimumClipFraction);
        if (category is WeaponCategory.Shotgun)
        {
            return new AiCombatBurst(1, 1);
        }

        if (!FiresInBursts(category))
        {
            return new AiCombatBurst(0, 0);
        }

        int rounds;
        // A weapon whose own burst is larger than one and differs from its clip fires exactly that
        // burst. Otherwise the clip share is used: a clip of 30 at 0.4 gives 12, which a cap of 8
        // cuts to 8, and a share that truncates to 0 becomes 1.
        if (burstSize != clipSize && burstSize > 1)
        {
            rounds = burstSize;
        }
        else
        {
            rounds = (int)(clipSize * (double)clipFraction);
            rounds = rounds >= 1 ? Math.Min(rounds, parameters.MaximumRoundsPerSequence) : 1;
        }

        if (rounds == 0)
        {
            rounds = 1;
        }

        float hitProbability;
        // The hit chance is linear in distance over the view length. With 0.8 at minimum range and
        // 0.2 at maximum range, 50 of 100 units gives 0.5. Any distance beyond the view length
        // gets the maximum-range value.
        double distance = Math.Min(distanceToTargetInUnits, primaryViewLengthInUnits);
        // Near-zero or negative distances, or a view length that isn't positive, take the
        // minimum-range value. This also avoids dividing by zero.
        if (distance < 0 || distance < 0.01 || primaryViewLengthInUnits <= 0)
        {
            hitProbability = parameters.HitProbabilityAtMinimumRange;
        }
        else
        {
            hitProbability = (float)(((parameters.HitProbabilityAtMaximumRange - parameters.HitProbabilityAtMinimumRange) *
                (distance / primaryViewLengthInUnits)) + parameters.HitProbabilityAtMinimumRange);
        }

        if (halveAccuracy)
        {
            hitProbability *= 0.5f;
        }

        return new AiCombatBurst(rounds, hitProbability);
    }

    /// <summary>
    /// Whether a weapon category is a burst weapon.
    /// </summary>
    public static bool FiresInBursts(WeaponCategory category)
    {
        return category is WeaponCategory.Pistol or WeaponCategory.Gun;
    }
}
