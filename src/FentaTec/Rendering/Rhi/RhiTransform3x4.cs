/*
 * Twelve floats stored inline in one value through InlineArray(12), indexable like a span without
 * a separate array.
 */
namespace FentaTec.Rendering.Rhi;

[System.Runtime.CompilerServices.InlineArray(12)]
public struct RhiTransform3x4
{
    private float _element;
}
