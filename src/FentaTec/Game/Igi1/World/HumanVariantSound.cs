using System;

using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.World;

/// <summary>Variant sound names for human deaths and hits: a prefix and a
/// drawn number.</summary>
public static class HumanVariantSound
{
    /// <summary>
    /// Player deaths have no count here; callers pass it to Choose.
    /// </summary>
    public const string PlayerDeathPrefix = "player_death_";
    public const string AiDeathPrefix = "ai_death_";
    public const int AiDeathVariants = 4;

    public const string AiHitPrefix = "ai_hit_";
    public const int AiHitVariants = 3;
    public const string AiExplosionHitPrefix = "ai_xplhit_";
    public const int AiExplosionHitVariants = 3;
    public const string PlayerHitPrefix = "player_hit_";
    public const int PlayerHitVariants = 4;
    /// The hit-speech cooldown: thirty ticks plus a uniform draw below thirty.
    public const int HitCooldownMinimumTicks = 30;
    /// <summary>
    /// The cooldown runs from 30 to 59 ticks.
    /// </summary>
    public const int HitCooldownSpanTicks = 30;

    // A hit sound: the prefix and a variant numbered from one.
    public static string ChooseHit(string prefix, int count, IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        // The variant runs from 1 to count. With count 3, this gives "ai_hit_1" through
        // "ai_hit_3".
        return prefix + (random.NextBounded((uint)count) + 1u);
    }

    public static int HitCooldownTicks(IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // The fraction is truncated toward zero when cast to int.
        return HitCooldownMinimumTicks + (int)(random.NextDouble() * HitCooldownSpanTicks);
    }

    /// <summary>
    /// One draw among the variants: numbered from zero when faithful, from one
    /// otherwise.
    /// </summary>
    public static string Choose(string prefix, int count, IgiRandom random, bool faithful)
    {
        ArgumentNullException.ThrowIfNull(random);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        // A count of zero or less has already thrown, so the bound is at least one.
        var variant = random.NextBounded((uint)count);
        // With count 4, faithful gives suffixes 0 to 3, and otherwise 1 to 4.
        return prefix + (faithful ? variant : variant + 1u);
    }
}
