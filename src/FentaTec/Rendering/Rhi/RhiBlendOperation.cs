/*
 * Ways of combining the factored source and destination terms; Add is the 0 default.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiBlendOperation
{
    Add,
    Subtract,
    ReverseSubtract,
    Min,
    Max
}
