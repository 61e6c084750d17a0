/*
 * Stages that GPU time is attributed to; StageTimingLedger sizes its per-stage arrays by the
 * member count and indexes them by value, so the values must stay contiguous from zero.
 */
namespace FentaTec.Rendering;

/// <summary>The stages a frame's GPU time is attributed to.</summary>
public enum RenderStage
{
    Setup = 0,
    AccelerationStructure = 1,
    Shadows = 2,
    GlobalIllumination = 3,
    Geometry = 4,
    GeometryResolve = 5,
    AmbientOcclusionSearch = 6,
    AmbientOcclusionReconstruct = 7,
    Lighting = 8,
    Reflections = 9,
    FogIntegrate = 10,
    FogComposite = 11,
    Forward = 12,
    TemporalResolve = 13,
    CameraEffects = 14,
    Bloom = 15,
    Exposure = 16,
    ToneMapGrade = 17,
    SpatialAntiAliasing = 18,
    UserInterface = 19,
    DebugRendering = 20,
}
