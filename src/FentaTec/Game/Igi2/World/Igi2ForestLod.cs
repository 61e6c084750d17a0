namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The level of detail the game draws a forest tree at.
/// </summary>
/// <remarks>
/// <para>
/// A tree's level is chosen by its distance from the camera against a list of thresholds, one per
/// level, scaled by the instance scale. Within half a step below a threshold the level is blended
/// toward the next one; the last threshold is the cut-off past which the tree is not drawn.
/// </para>
/// <para>
/// The bias shortens or lengthens the distance tested against the cut-off through
/// <see cref="BiasInverseOf"/>.
/// </para>
/// </remarks>
public static class Igi2ForestLod
{
    /// <summary>The sentinel the selection returns to mean "too far: draw nothing".</summary>
    public const int NotDrawn = -1;

    /// <summary>The fraction of a threshold step one morph spans.</summary>
    public const float MorphStep = 0.5f;

    /// <summary>
    /// The factor the distance is multiplied by before the cut-off test:
    /// <c>1 / ((LODBias * 16) + 1)</c>.
    /// </summary>
    public static float BiasInverseOf(float bias) => 1.0f / ((bias * 16.0f) + 1.0f);

    /// <summary>
    /// The square of the bias condition:
    /// <c>((LODBias * 16) + 1) ^ 2</c>.
    /// </summary>
    public static float BiasSquaredOf(float bias)
    {
        var condition = (bias * 16.0f) + 1.0f;
        return condition * condition;
    }

    /// <summary>
    /// Selects the level one model draws at for a distance, its scale, and the model's thresholds.
    /// </summary>
    /// <param name="distance">The camera's distance to the model's origin, in world units.</param>
    /// <param name="scale">The instance scale the thresholds are multiplied by.</param>
    /// <param name="thresholds">The model's thresholds, one per level; the last is the cut-off.</param>
    /// <param name="levels">The model's real level count; the entries past it are not read.</param>
    /// <param name="biasInverse"><see cref="BiasInverseOf"/>'s value for the current bias.</param>
    /// <remarks>
    /// The walk goes from the nearest level outwards: the first threshold the distance is closer
    /// than selects its level, blended toward the next one within half a head step below it. Past
    /// every threshold but the last, the biased distance is tested against the cut-off.
    /// </remarks>
    public static Igi2ForestLodChoice Select(
        float distance,
        float scale,
        ReadOnlySpan<float> thresholds,
        int levels,
        float biasInverse)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(levels);
        if (thresholds.Length < levels)
        {
            throw new ArgumentException(
                $"A {levels}-level model needs {levels} distances and the last of them is the cut-off; " +
                $"only {thresholds.Length} were given.",
                nameof(thresholds));
        }

        // The morph's width below each threshold: half the first threshold, scaled.
        var headWidth = levels <= 1 ? 0.0f : scale * thresholds[0] * 0.5f;

        // The last threshold is left out here; it is the cut-off, tested afterwards against the
        // biased distance.
        for (var lod = 0; lod < levels - 1; lod++)
        {
            var threshold = scale * thresholds[lod];

            // Not closer than this threshold: try the next level.
            if (distance >= threshold)
            {
                continue;
            }

            var morphNear = threshold - headWidth;
            if (distance < morphNear)
            {
                return new Igi2ForestLodChoice(lod, MorphLevel: -1, MorphFactor: 0.0f);
            }

            // The factor goes from 0 at threshold - headWidth to nearly 1 at the threshold itself,
            // where the next level takes over.
            return new Igi2ForestLodChoice(lod, lod + 1, (distance - morphNear) / headWidth);
        }

        var cutoff = scale * thresholds[levels - 1];

        // The cut-off's half step: half its threshold's distance from its predecessor, scaled.
        var distanceMul = levels <= 1 ? 0.0f : scale * (thresholds[levels - 1] - thresholds[levels - 2]) * 0.5f;

        // A positive bias makes this smaller than the distance, so the cut-off is reached further
        // out; a bias of 0 leaves it unchanged.
        var byDistance = biasInverse * distance;
        if (byDistance >= cutoff)
        {
            return new Igi2ForestLodChoice(NotDrawn, MorphLevel: -1, MorphFactor: 0.0f);
        }

        var morph = cutoff - distanceMul;
        // The distanceMul test also guards the division below when the last two thresholds are
        // equal or in descending order.
        if (byDistance < morph || distanceMul <= 0.0f)
        {
            return new Igi2ForestLodChoice(levels - 1, MorphLevel: -1, MorphFactor: 0.0f);
        }

        // The cut-off morph fades the last level out with no level to morph toward, so MorphLevel
        // stays -1.
        return new Igi2ForestLodChoice(levels - 1, MorphLevel: -1, MorphFactor: (byDistance - morph) / distanceMul);
    }
}

/// <summary>A model's level of detail selection: the level drawn and the overlaid morph toward the next one.</summary>
/// <param name="Level">The level drawn from, or <see cref="Igi2ForestLod.NotDrawn"/>.</param>
/// <param name="MorphLevel">The level whose mesh the morph overlays, or -1 for none.</param>
/// <param name="MorphFactor">How far the morph has gone, from <c>0</c> (none) to <c>1</c> (fully).</param>
public readonly record struct Igi2ForestLodChoice(int Level, int MorphLevel, float MorphFactor);
