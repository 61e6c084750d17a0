namespace FentaTec.Rendering;

/// <summary>
/// Chooses a frame's resolution from the reconstruction plan — the one place
/// that answers "what is this frame rendered at", given
/// <see cref="FentaTec.Rendering.ReconstructionPlan"/> and the temporal flag.
/// Resolution, jitter cadence and the mip bias fall out of that one answer;
/// none of the three are chosen on their own.
/// </summary>
public static class RenderResolutionPolicy
{
    /// <summary>Jitter cadence for the engine's own renders. Power of two.</summary>
    public const int EnginePhases = 16;

    /// <summary>Jitter cadence for an external reconstructor at equal render and output
    /// size; it grows with the area ratio between the two.</summary>
    public const int DlssBasePhases = 8;

    /// <summary>The least jitter cadence used under ray reconstruction.</summary>
    public const int RayReconstructionMinimumPhases = 32;

    /// <summary>The upper bound on the jitter cadence.</summary>
    public const int MaximumPhases = 72;

    /// <param name="windowWidth">The window, not the scene's authored output size.</param>
    /// <param name="temporal">Whether the frame uses temporal reconstruction at all.</param>
    /// <remarks>
    /// <para>
    /// With an external reconstructor active and temporal on, the render size comes
    /// from the plan, never above the window, and the jitter cadence scales with the
    /// area ratio between output and render.
    /// </para>
    /// <para>
    /// Otherwise the window is scaled by <paramref name="renderScale"/>; an output size
    /// is only given when that render is upscaled temporally.
    /// </para>
    /// </remarks>
    public static RenderResolution Choose(
        int windowWidth, int windowHeight, float renderScale, bool temporal,
        in ReconstructionPlan plan)
    {
        // Clamped to one so an empty or minimised window cannot divide by zero in the ratio below.
        int ww = Math.Max(1, windowWidth), wh = Math.Max(1, windowHeight);

        if (temporal && plan.Active is not ReconstructionKind.Engine
            && plan.RenderWidth > 0 && plan.RenderHeight > 0)
        {
            // Never above the window: the plan's renderer may have chosen above it,
            // but nothing here exists that large. The ratio is recomputed, not taken
            // from the plan, so the phase count and the bias still describe the size
            // that will actually be drawn.
            int rw = Math.Min(plan.RenderWidth, ww), rh = Math.Min(plan.RenderHeight, wh);
            // Width alone stands for the scale; the cadence assumes both axes shrink by the same
            // factor.
            float ratio = (float)ww / rw;
            // The cadence grows with area: at half width on each axis the ratio is 2, giving 8*2*2
            // = 32 phases, and the clamp holds it between 8 and 72.
            int phases = Math.Clamp(
                (int)MathF.Ceiling(DlssBasePhases * ratio * ratio),
                DlssBasePhases, MaximumPhases);

            // Applied after the clamp, so ray reconstruction gets at least 32 even at equal render
            // and output size.
            if (plan.Active == ReconstructionKind.RayReconstruction)
                phases = Math.Max(phases, RayReconstructionMinimumPhases);

            return new RenderResolution(rw, rh, ww, wh, phases,
                DlssMipBias(rw, ww));
        }

        // Truncation can drop a pixel, so the render size is floored at one for tiny windows or
        // scales near zero.
        int renderW = Math.Max(1, (int)(ww * renderScale)), renderH = Math.Max(1, (int)(wh * renderScale));
        // An output size of zero marks a frame that is not upscaled; a scale of one or more never
        // counts as upscaled.
        bool upscaled = temporal && renderScale < 1f;
        return new RenderResolution(renderW, renderH, upscaled ? ww : 0, upscaled ? wh : 0,
            EnginePhases, TextureLodBias.FromSettings());
    }

    /// <summary>How far to sample below the output's mip selection at
    /// <paramref name="renderWidth"/>.</summary>
    public static float DlssMipBias(int renderWidth, int outputWidth) =>
        MathF.Log2((float)Math.Max(1, renderWidth) / Math.Max(1, outputWidth)) - 1f;
}
