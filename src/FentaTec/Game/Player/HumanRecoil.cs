namespace FentaTec.Game.Player;

/// <summary>
/// The result of one absorbed hit.
/// </summary>
/// <param name="Reacted">
/// Whether the hit produced a reaction at all.
/// </param>
/// <param name="Flinches">
/// Whether the reaction includes a flinch.
/// </param>
public readonly record struct HumanRecoilOutcome(bool Reacted, bool Flinches);

/// <summary>
/// Decides whether a hit shakes a human, either on every hit or
/// once the damage taken since the last reaction passes a threshold.
/// </summary>
public sealed class HumanRecoil
{
    /// <summary>
    /// The damage that must be exceeded before a reaction fires.
    /// </summary>
    public const float DefaultThreshold = 0.33f;

    public HumanRecoil(HumanRecoilRule rule, float threshold = DefaultThreshold)
    {
        Rule = rule;
        Threshold = threshold;
    }

    public HumanRecoilRule Rule { get; }

    /// <summary>
    /// The accumulated damage a hit has to exceed to cause a reaction.
    /// </summary>
    public float Threshold { get; }

    /// <summary>
    /// How much damage has been taken since the last reaction. It is
    /// reset to zero whenever a reaction fires.
    /// </summary>
    public float Accumulated { get; private set; }

    /// <summary>
    /// Takes one weapon hit through the agent's recoil.
    /// </summary>
    public HumanRecoilOutcome Absorb(float damage)
    {
        // EveryHit returns before adding damage, so Accumulated never changes under that rule.
        if (Rule == HumanRecoilRule.EveryHit)
        {
            return new HumanRecoilOutcome(Reacted: true, Flinches: true);
        }

        Accumulated += damage;

        // The threshold must be strictly exceeded. A total equal to it still gives no reaction.
        // Negative damage lowers the total.
        if (Accumulated <= Threshold)
        {
            return default;
        }

        // Any excess over the threshold is discarded rather than carried into the next count.
        Accumulated = 0;

        // Only the Threshold rule flinches here. Any other accumulating rule reacts without a
        // flinch.
        return new HumanRecoilOutcome(
            Reacted: true,
            Flinches: Rule == HumanRecoilRule.Threshold);
    }
}
