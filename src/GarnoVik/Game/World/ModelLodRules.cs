/*
 * Level-of-detail rules for drawing models: a bias pushes models to coarser levels unless they are
 * held.
 */
namespace GarnoVik.Game.World;

public readonly record struct ModelLodRules(bool RigidByDistance, float FieldOfViewCeiling, float Bias)
{
    public static ModelLodRules Igi1 { get; } = new(false, float.PositiveInfinity, 0f);

    /// <summary>
    /// A modelDetail of 1 gives zero bias.
    /// </summary>
    public static ModelLodRules Igi2(float modelDetail) => new(true, 1f, 1f - modelDetail);

    /// <summary>
    /// For example, Bias 0.5 gives (2+1)² = 9.
    /// </summary>
    public float BiasSquared => (Bias * 4f + 1f) * (Bias * 4f + 1f);

    public int Biased(int level, int count, bool held)
    {
        if (Bias == 0f || held)
            return level;
        // A Bias of 0.5 or more forces at least level 2, otherwise level 1, capped at the last
        // level: with count 2 it forces 1.
        int forced = Math.Min(Bias >= 0.5f ? 2 : 1, count - 1);
        return Math.Max(level, forced);
    }
}
