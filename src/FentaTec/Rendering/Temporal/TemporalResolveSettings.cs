using System;
using FentaTec.Core.Configuration;

namespace FentaTec.Rendering.Temporal;

/// <summary>
/// Feature controls for the temporal resolve.
/// </summary>
public readonly record struct TemporalResolveSettings(
    bool Enabled,
    float MaxSamples,
    float Sharpen,
    float Exposure,
    float ShadingBlend,
    float ThinRelaxation,
    int HistoryScale,
    float DebugView)
{
    private const float MaxOutputHistorySamples = 16f;

    /// <summary>Default resolve settings.</summary>
    public static TemporalResolveSettings Default => new(
        Enabled: true,
        MaxSamples: 32f,
        Sharpen: 0f,
        Exposure: 1f,
        ShadingBlend: 1f,
        ThinRelaxation: 1f,
        HistoryScale: 2,
        DebugView: 0f);

    /// <summary>The default settings with accumulation disabled.</summary>
    public static TemporalResolveSettings Off
        => Default with { Enabled = false };

    /// <summary>
    /// History dimensions as an integer multiplier of the render resolution, never
    /// below 1.
    /// </summary>
    public int EffectiveHistoryScale => Math.Max(1, HistoryScale);

    /// <summary>
    /// The configured history scale; otherwise 2 when upscaling and 1 when not.
    /// </summary>
    public static int HistoryScaleFor(int renderWidth, int presentWidth)
    {
        // Only 1 and 2 are honoured as configured values; any other value falls back to the
        // automatic choice.
        int configured = ReconstructionCVars.UpscaleHistory.Value;

        // The automatic choice compares widths only, so a present height taller than the render
        // height alone does not give a scale of 2.
        return configured switch
        {
            1 => 1,
            2 => 2,
            _ => presentWidth > renderWidth ? 2 : 1,
        };
    }

    /// <summary>Builds the resolver's settings from one frame's TAA settings.</summary>
    public static TemporalResolveSettings ForFrame(in TemporalAaSettings taa, int renderWidth, int presentWidth, DebugView view)
    {
        // Scale is render width over present width; for example, 960 over 1920 gives 0.5.
        var scale = (float)renderWidth / Math.Max(1, presentWidth);
        // With scale 0.5, this is 1 / (1 + 16 / 0.25) = 1 / 65, about 0.015. The 1e-6 floor keeps
        // a zero render width from dividing by zero.
        var shadingBlend = 1f / (1f + MaxOutputHistorySamples / MathF.Max(scale * scale, 1e-6f));

        // These codes must match the values the resolve shader tests; any other view maps to 0.
        var debugView = view switch
        {
            FentaTec.Rendering.DebugView.Motion => 1f,
            FentaTec.Rendering.DebugView.UpscaleParallax => 2f,
            FentaTec.Rendering.DebugView.UpscaleShading => 3f,
            FentaTec.Rendering.DebugView.UpscaleHistory => 4f,
            _ => 0f,
        };

        // HistoryScale, Exposure and the other unset fields keep their Default values (2 and 1),
        // so this method never applies HistoryScaleFor.
        var settings = Default with
        {
            Enabled = taa.Accumulates,
            MaxSamples = ReconstructionCVars.TemporalHistorySamples.Value,
            Sharpen = taa.MotionSharpening,
            ShadingBlend = shadingBlend,
            ThinRelaxation = ReconstructionCVars.ThinGeometry.Value,
            DebugView = debugView,
        };

        return settings;
    }
}
