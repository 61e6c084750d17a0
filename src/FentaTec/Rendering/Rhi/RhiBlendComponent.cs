/*
 * Immutable blend settings, each pairing a source factor and a destination factor with an
 * operation, plus three presets. Being a record struct, two components with equal fields compare
 * equal.
 */
namespace FentaTec.Rendering.Rhi;

public readonly record struct RhiBlendComponent(
    RhiBlendFactor Source,
    RhiBlendFactor Destination,
    RhiBlendOperation Operation
)
{
    /// <summary>
    /// Each preset builds a new value on every access; factor One on the source and Zero on the
    /// destination keep only the source term.
    /// </summary>
    public static RhiBlendComponent Replace => new(
        RhiBlendFactor.One,
        RhiBlendFactor.Zero,
        RhiBlendOperation.Add
    );

    public static RhiBlendComponent AlphaBlend => new(
        RhiBlendFactor.SourceAlpha,
        RhiBlendFactor.OneMinusSourceAlpha,
        RhiBlendOperation.Add
    );

    public static RhiBlendComponent Additive => new(
        RhiBlendFactor.One,
        RhiBlendFactor.One,
        RhiBlendOperation.Add
    );
}
