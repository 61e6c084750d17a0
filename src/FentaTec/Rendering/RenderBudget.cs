namespace FentaTec.Rendering;

/// <summary>The declared GPU budget of each pass, in milliseconds.</summary>
public static class RenderBudget
{
    /// <summary>The whole 60 fps frame.</summary>
    public const double FrameMilliseconds = 1000.0 / 60.0;

    /// <summary>The budget of <paramref name="stage"/>, or <c>null</c> for one without a declared budget.</summary>
    public static double? For(RenderStage stage)
    {
        // The declared budgets add up to 7.75 ms, under half of the 16.67 ms frame. Any stage not
        // listed, including ones added later, falls to null and so has no budget rather than a
        // zero budget.
        return stage switch
        {
            RenderStage.Shadows => 0.70,
            RenderStage.GlobalIllumination => 2.50,
            RenderStage.AmbientOcclusionSearch => 1.00,
            RenderStage.AmbientOcclusionReconstruct => 0.25,
            RenderStage.Lighting => 0.80,
            RenderStage.Reflections => 0.50,
            RenderStage.FogIntegrate => 0.80,
            RenderStage.FogComposite => 0.20,
            RenderStage.CameraEffects => 0.25,
            RenderStage.Bloom => 0.25,
            RenderStage.Exposure => 0.10,
            RenderStage.ToneMapGrade => 0.30,
            RenderStage.SpatialAntiAliasing => 0.10,
            _ => null,
        };
    }
}
