/*
 * Sizing and creation of acceleration structures. Bottom-level sizes come from a span of triangle
 * geometries and top-level sizes from an instance count, both shaped by build flags; Create then
 * takes a descriptor.
 */
using System;
namespace FentaTec.Rendering.Rhi;

public interface IRhiAccelerationStructures
{
    ulong ScratchAlignment { get; }

    int MaxInstances { get; }

    RhiAccelerationStructureSizes BottomLevelSizes(
        ReadOnlySpan<RhiTriangleGeometry> geometries,
        RhiAccelerationBuildOptions flags);

    RhiAccelerationStructureSizes TopLevelSizes(
        int instanceCount,
        RhiAccelerationBuildOptions flags);

    IRhiAccelerationStructure Create(
        in RhiAccelerationStructureDescriptor descriptor);
}
