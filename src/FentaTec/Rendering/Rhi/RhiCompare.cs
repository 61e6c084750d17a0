/*
 * Comparison functions, Never through Always, numbered in declaration order from 0.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiCompare
{
    Never,
    Less,
    Equal,
    LessEqual,
    Greater,
    NotEqual,
    GreaterEqual,
    Always
}
