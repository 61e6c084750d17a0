/*
 * Builds numbered death and hit sound names from a prefix plus a random variant, and draws the
 * wait before a human's next hit sound, all from the caller's IgiRandom.
 */
using GarnoVik.Core.Numerics;

namespace GarnoVik.Game.Igi1.World;

// Names of the numbered death and hit sounds of humans: a prefix and a variant number.
public static class HumanVariantSound
{
    public const string PlayerDeathPrefix = "player_death_";
    public const string AiDeathPrefix = "ai_death_";
    public const int AiDeathVariants = 4;
    public const string AiHitPrefix = "ai_hit_";
    public const int AiHitVariants = 3;
    public const string AiExplosionHitPrefix = "ai_xplhit_";
    public const int AiExplosionHitVariants = 3;
    public const string PlayerHitPrefix = "player_hit_";
    public const int PlayerHitVariants = 4;

    // After a hit sound, the next one waits 30 to 59 ticks.
    public const int HitCooldownMinimumTicks = 30;
    public const int HitCooldownSpanTicks = 30;

    public static string ChooseHit(string prefix, int count, IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        // NextBounded gives 0 to count - 1, so the suffix runs from 1 to count: prefix ai_hit_
        // with 3 variants yields ai_hit_1 to ai_hit_3.
        return prefix + (random.NextBounded((uint)count) + 1).ToString();
    }

    public static int HitCooldownTicks(IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // Truncating the scaled NextDouble adds 0 to 29 ticks.
        return HitCooldownMinimumTicks + (int)(random.NextDouble() * HitCooldownSpanTicks);
    }

    public static string Choose(string prefix, int count, IgiRandom random, bool faithful)
    {
        ArgumentNullException.ThrowIfNull(random);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        uint raw = random.NextBounded((uint)count);
        // When faithful is true, the suffix stays zero-based, from 0 to count - 1; otherwise it
        // runs from 1 to count, as in ChooseHit.
        return prefix + (faithful ? raw : raw + 1).ToString();
    }
}
