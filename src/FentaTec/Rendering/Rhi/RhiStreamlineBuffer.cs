/*
 * Roles a tagged resource can take: depth, motion vectors, scaling input and output color,
 * exposure, albedo and normal inputs, HUD-less color, and UI color.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiStreamlineBuffer
{
    Depth,
    LinearDepth,

    MotionVectors,

    ScalingInputColor,
    ScalingOutputColor,

    Exposure,
    BiasCurrentColorHint,

    DiffuseAlbedo,
    SpecularAlbedo,
    NormalRoughness,
    SpecularHitDistance,

    ColorBeforeTransparency,
    HudLessColor,
    UiColorAndAlpha
}
