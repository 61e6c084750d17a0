/*
 * Sizes and records bottom-level ray-tracing acceleration structures made from triangle geometry.
 * Both methods turn each RHI geometry into a Vulkan geometry and build range through Describe, so
 * a size query and a later build of the same geometries agree on layout and primitive counts.
 * BottomLevelSizes only asks how large the structure and its scratch space must be.
 * RecordBottomLevel writes a full build or an in-place refit into a command buffer that the caller
 * submits.
 */
using FentaTec.Rendering.Rhi;
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Rhi;

internal sealed partial class VulkanRhiAccelerationStructures
{
    public unsafe RhiAccelerationStructureSizes BottomLevelSizes(ReadOnlySpan<RhiTriangleGeometry> geometries, RhiAccelerationBuildOptions flags)
    {
        // One geometry and one primitive count per triangle list; the query reads the layout and
        // counts only, so the buffer addresses Describe puts in are not dereferenced.
        var described = new AccelerationStructureGeometryKHR[geometries.Length];
        // counts[i] pairs with described[i] in the same order as PGeometries. For example, two
        // lists of 100 and 12 triangles give counts {100, 12}.
        var counts = new uint[geometries.Length];
        for (var i = 0; i < geometries.Length; i++)
        {
            (described[i], var range) = Describe(in geometries[i]);
            counts[i] = range.PrimitiveCount;
        }

        fixed (AccelerationStructureGeometryKHR* geometryPtr = described)
        fixed (uint* countPtr = counts)
        {
            // The query sets only the type, flags, mode and geometries; no source or destination
            // structure is needed to get sizes.
            var info = new AccelerationStructureBuildGeometryInfoKHR
            {
                SType = StructureType.AccelerationStructureBuildGeometryInfoKhr,
                Type = AccelerationStructureTypeKHR.BottomLevelKhr,
                Flags = BuildFlags(flags),
                Mode = BuildAccelerationStructureModeKHR.BuildKhr,
                GeometryCount = (uint)described.Length,
                PGeometries = geometryPtr
            };
            // Sizes is called inside the fixed block because info and countPtr point into pinned
            // arrays that can move once the block ends.
            return Sizes(&info, countPtr);
        }
    }

    /// <summary>
    /// The build is recorded, not executed: it runs when the command buffer does, so the geometry
    /// and scratch buffers must stay alive until then.
    /// </summary>
    private unsafe void RecordBottomLevel(CommandBuffer commandBuffer, in RhiBottomLevelBuild build)
    {
        var source = build.Geometries.Span;
        var geometries = new AccelerationStructureGeometryKHR[source.Length];
        // geometries and ranges are parallel, with one range per geometry at the same index.
        var ranges = new AccelerationStructureBuildRangeInfoKHR[source.Length];
        for (var i = 0; i < source.Length; i++)
        {
            (geometries[i], ranges[i]) = Describe(in source[i]);
        }

        // Destination must be this backend's acceleration structure; any other implementation
        // makes the cast throw InvalidCastException.
        var destination = ((VulkanRhiAccelerationStructure)build.Destination).Handle;
        // Scratch is addressed as the buffer's device address plus ScratchOffset. For example, an
        // address of 0x10000 with an offset of 256 gives 0x10100.
        fixed (AccelerationStructureGeometryKHR* geometryPtr = geometries)
        fixed (AccelerationStructureBuildRangeInfoKHR* rangePtr = ranges)
        {
            // An update refits the structure in place: it is both the source and the destination.
            var info = new AccelerationStructureBuildGeometryInfoKHR
            {
                SType = StructureType.AccelerationStructureBuildGeometryInfoKhr,
                Type = AccelerationStructureTypeKHR.BottomLevelKhr,
                Flags = BuildFlags(build.Flags),
                Mode = build.Update ? BuildAccelerationStructureModeKHR.UpdateKhr : BuildAccelerationStructureModeKHR.BuildKhr,
                SrcAccelerationStructure = build.Update ? destination : default,
                DstAccelerationStructure = destination,
                GeometryCount = (uint)geometries.Length,
                PGeometries = geometryPtr,
                ScratchData = new DeviceOrHostAddressKHR { DeviceAddress = Address(build.Scratch) + build.ScratchOffset }
            };
            // The command takes one pointer to a range array for each build info. With a single
            // info, range is that one pointer, and it points at all the ranges for its geometries.
            var range = rangePtr;
            // A count of 1 records exactly one build per call.
            _api.Structures.CmdBuildAccelerationStructures(commandBuffer, 1, &info, &range);
        }
    }
}
