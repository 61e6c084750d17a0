/*
 * Scalar kinds a constant can take: float, signed int, unsigned int or bool.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiConstantKind
{
    Float,
    Int,
    UInt,
    Bool
}
