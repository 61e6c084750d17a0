using FentaTec.Core.Configuration;

namespace FentaTec.Rendering;

/// <summary>
/// The terrain sampler's texture level-of-detail bias from the reconstruction settings: the
/// base-2 logarithm of the render scale (clamped to [0.25, 1]), plus -0.3 while temporal
/// feedback is below 1, limited to no less than -2. Zero at full scale without accumulation.
/// </summary>
public static class TextureLodBias
{
    public static float FromSettings()
    {
        float scale = ReconstructionCVars.RenderScale.Value;
        // Clamping before Log2 keeps the term within [-2, 0]. Example: scale 0.5 gives -1.
        float supersampling = MathF.Log2(Math.Clamp(scale, 0.25f, 1f));

        float ratio = ReconstructionCVars.TemporalFeedback.Value;
        float accumulating = ratio < 1f ? -0.3f : 0f;

        // Example: scale 0.25 with feedback 0.1 is -2.3, raised to -2. The outer [-4, 4] clamp
        // therefore never changes the result here.
        return Math.Clamp(MathF.Max(supersampling + accumulating, -2f), -4f, 4f);
    }
}
