/*
 * Separates bottom-level structures, sized from geometry, from top-level ones, sized from an
 * instance count.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiAccelerationStructureKind
{
    BottomLevel,

    TopLevel
}
