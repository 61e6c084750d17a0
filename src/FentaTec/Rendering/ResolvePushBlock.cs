using FentaTec.Shaders;

namespace FentaTec.Rendering;

/// <summary>
/// The resolve's push block, as data.
/// </summary>
/// <remarks>
/// <para>
/// <b>0.618034</b>, the grain step, is the golden ratio.
/// </para>
/// <para>
/// ### Why the mask view zeros most of this
/// The grade LUT keys on real colour and the grain is a pattern laid over it;
/// either would be read as part of what the channel reported. The mask view is
/// a measurement instrument, so grading, grain and dithering are left out there.
/// </para>
/// </remarks>
public static class ResolvePushBlock
{
    public const int Floats = 20;

    /// <summary>Golden-ratio irrational stride between grain frames.</summary>
    public const float GrainStep = 0.618034f;

    /// <summary>Grain cycle in frames; large enough that the recurrence reads as noise.</summary>
    public const int GrainCycle = 1024;

    /// <summary>One 8-bit quantisation step, 1/255.</summary>
    public const float QuantizationDither = 1f / 255f;

    public static void Write(
        Span<float> block,
        in PostProcessSettings post,
        in ResolveFrameState state)
    {
        // A wrong length throws before anything is written, so every index below is in range.
        if (block.Length != Floats)
            throw new ArgumentException($"The resolve block is {Floats} floats, not {block.Length}.", nameof(block));

        // Cleared first so no value from an earlier frame survives in a slot left untouched.
        block.Clear();
        bool mask = state.MaskView;

        block[0] = post.Exposure * state.AdaptedExposure;
        block[1] = (int)post.ToneMap;
        block[2] = post.WhitePoint;
        // The shader reads this slot as the mask-view flag, which is why the grading slots after
        // it hold neutral values there.
        block[3] = mask ? 1f : 0f;
        block[4] = mask ? 0 : post.Vignette;
        block[5] = state.Aspect;
        block[6] = state.BloomRan ? 1f : 0f;
        block[7] = mask ? 0 : QuantizationDither;
        block[8] = mask ? 0 : Math.Clamp(post.Grain, 0f, 1f);
        block[9] = state.GrainPhase;
        // The lookup strength is zero when no grade LUT is bound, so the shader never blends
        // towards an empty table.
        block[10] = state.GradeSize > 0f && !mask ? Math.Clamp(post.ColourLookup, 0f, 1f) : 0;
        block[11] = mask ? 0 : state.GradeSize;
        block[12] = mask ? 0 : MathF.Max(post.ChromaticAberration, 0f);
        block[13] = mask ? 0 : MathF.Max(post.Sharpen, 0f);
        block[14] = 1f / Math.Max(1, state.PresentWidth);
        block[15] = 1f / Math.Max(1, state.PresentHeight);
        // Contrast and saturation go to one rather than zero in the mask view, since one leaves
        // colour unchanged.
        block[16] = mask ? 1f : post.Contrast;
        block[17] = mask ? 1f : post.Saturation;
        block[18] = !mask && post.GreenPhosphor ? 1f : 0f;
        // Night shift is forced off in the mask view, like the grade above.
        block[19] = mask ? 0 : Math.Clamp(post.NightShift, 0f, 1f);
    }
}
