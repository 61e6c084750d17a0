namespace FentaTec.Game.Igi2.Animation;

/// <summary>
///     The IGI2 morph (face) weight ordinal contract:
///     ordinal 0 = mouth, ordinal 1 = eyelids.
/// </summary>
public static class Igi2MorphWeights
{
    /// <summary>Mouth morph weight ordinal.</summary>
    public const int Mouth = 0;

    /// <summary>Eyelid morph weight ordinal.</summary>
    public const int Eyelids = 1;

    /// <summary>
    ///     Copy a morph weight array for built-pose draw binding
    ///     only when at least one weight is non-zero. Returns
    ///     <see langword="null" /> when the array has no non-zero
    ///     weight.
    /// </summary>
    public static float[]? Drawn(float[] weights)
    {
        ArgumentNullException.ThrowIfNull(weights);

        // An all-zero array, and an empty one, both count as having no weight, so no copy is made.
        if (!Array.Exists(weights, w => w != 0f))
        {
            return null;
        }

        // A fresh copy is returned, so later edits to the caller's array do not change the drawn
        // weights.
        return [.. weights];
    }
}
