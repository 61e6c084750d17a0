/*
 * Blend factors; each factor scales a color term before the blend operation combines the terms.
 * Zero is the 0 default.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiBlendFactor
{
    Zero,
    One,

    Source,
    OneMinusSource,

    SourceAlpha,
    OneMinusSourceAlpha,

    Destination,
    OneMinusDestination,

    DestinationAlpha,
    OneMinusDestinationAlpha
}
