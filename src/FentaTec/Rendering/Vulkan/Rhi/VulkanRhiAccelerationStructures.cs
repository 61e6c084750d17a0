/*
 * Records Vulkan ray-tracing acceleration structure builds and answers size queries for them, on
 * behalf of the renderer's hardware interface. Size queries and top-level builds share
 * InstancesGeometry and BuildFlags, so a query and its later build describe instances the same
 * way. RecordBuilds brackets all bottom-level builds, then the optional top-level build, with
 * flushed barriers from a single batcher. The class holds no per-build state besides that batcher,
 * so each call gets its inputs from the build records and RHI buffers it is given.
 */
using System;
using Silk.NET.Vulkan;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Vulkan.Memory;
using FentaTec.Rendering.Vulkan.RayTracing;
using FentaTec.Rendering.Vulkan.Sync;

namespace FentaTec.Rendering.Vulkan.Rhi;

internal sealed partial class VulkanRhiAccelerationStructures : IRhiAccelerationStructures, IDisposable
{
    private readonly Vk _vk;
    private readonly VulkanRayTracingApi _api;
    private readonly VulkanDevice _device;
    private readonly VulkanAllocator _allocator;
    /// <summary>
    /// Created by this class and reused by every RecordBuilds call, so each Flush must leave it
    /// empty for the next group of barriers.
    /// </summary>
    private readonly VulkanBarrierBatcher _barriers;

    public VulkanRhiAccelerationStructures(Vk vk, VulkanRayTracingApi api, VulkanDevice device, VulkanAllocator allocator)
    {
        _vk = vk;
        _api = api;
        _device = device;
        _allocator = allocator;
        _barriers = new VulkanBarrierBatcher(vk);
    }

    public ulong ScratchAlignment => _api.ScratchAlignment;

    /// <summary>
    /// Caps the device limit to fit an int; a device reporting more than 2147483647 instances is
    /// reported as exactly that.
    /// </summary>
    public int MaxInstances => (int)Math.Min(_api.MaxInstanceCount, int.MaxValue);

    /// <summary>
    /// Builds the same single-geometry top-level description that RecordTopLevel uses, so the sizes
    /// match a later build with the same flags.
    /// </summary>
    public unsafe RhiAccelerationStructureSizes TopLevelSizes(int instanceCount, RhiAccelerationBuildOptions flags)
    {
        // Address 0 is enough here because Vulkan's build-size query ignores device addresses and
        // reads only the counts and flags.
        var gm = InstancesGeometry(0);
        var info = new AccelerationStructureBuildGeometryInfoKHR
        {
            SType = StructureType.AccelerationStructureBuildGeometryInfoKhr,
            Type = AccelerationStructureTypeKHR.TopLevelKhr,
            Flags = BuildFlags(flags),
            Mode = BuildAccelerationStructureModeKHR.BuildKhr,
            GeometryCount = 1,
            PGeometries = &gm
        };
        // A count of zero or less is queried as one instance, so the returned sizes are never
        // computed for an empty build.
        var count = (uint)Math.Max(1, instanceCount);
        return Sizes(&info, &count);
    }

    IRhiAccelerationStructure IRhiAccelerationStructures.Create(in RhiAccelerationStructureDescriptor descriptor) => Create(in descriptor);

    public IRhiAccelerationStructure Create(in RhiAccelerationStructureDescriptor descriptor)
    {
        // Any kind other than BottomLevel becomes a top-level structure.
        var kind = descriptor.Kind == RhiAccelerationStructureKind.BottomLevel ? AccelerationStructureTypeKHR.BottomLevelKhr : AccelerationStructureTypeKHR.TopLevelKhr;
        var structure = VulkanAccelerationStructure.Create(_vk, _api, _device, _allocator, kind, descriptor.Size);
        return new VulkanRhiAccelerationStructure(structure, descriptor.Kind, descriptor.Label);
    }

    /// <summary>
    /// Bottom-level builds are recorded one after another with no barrier between them, then a
    /// build barrier precedes the top-level build, and a final build barrier follows everything.
    /// </summary>
    public unsafe void RecordBuilds(CommandBuffer commandBuffer, ReadOnlySpan<RhiBottomLevelBuild> bottomLevel, RhiTopLevelBuild? topLevel)
    {
        // These barriers are flushed before the first build so earlier reads of the structures and
        // earlier geometry writes are ordered ahead of it.
        _barriers.AddAccelerationStructureReadToBuild();
        _barriers.AddGeometryWriteToBuild();
        _barriers.Flush(commandBuffer);
        foreach (var build in bottomLevel)
        {
            RecordBottomLevel(commandBuffer, build);
        }
        if (topLevel is { } tlas)
        {
            // Orders the bottom-level builds ahead of the top-level build that references them.
            _barriers.AddAccelerationStructureBuild();
            _barriers.Flush(commandBuffer);
            RecordTopLevel(commandBuffer, tlas);
        }
        _barriers.AddAccelerationStructureBuild();
        _barriers.Flush(commandBuffer);
    }

    private unsafe void RecordTopLevel(CommandBuffer commandBuffer, in RhiTopLevelBuild build)
    {
        // The instance array starts InstanceOffset bytes into the buffer, added to its device
        // address.
        var gm = InstancesGeometry(Address(build.Instances) + build.InstanceOffset);
        var ranges = new AccelerationStructureBuildRangeInfoKHR
        {
            PrimitiveCount = (uint)build.InstanceCount,
            PrimitiveOffset = 0,
            FirstVertex = 0,
            TransformOffset = 0
        };
        // Destination must be a VulkanRhiAccelerationStructure; any other implementation throws
        // InvalidCastException here. The mode is always a full build, never an update.
        var info = new AccelerationStructureBuildGeometryInfoKHR
        {
            SType = StructureType.AccelerationStructureBuildGeometryInfoKhr,
            Type = AccelerationStructureTypeKHR.TopLevelKhr,
            Flags = BuildFlags(build.Flags),
            Mode = BuildAccelerationStructureModeKHR.BuildKhr,
            DstAccelerationStructure = ((VulkanRhiAccelerationStructure)build.Destination).Handle,
            GeometryCount = 1,
            PGeometries = &gm,
            ScratchData = new DeviceOrHostAddressKHR { DeviceAddress = Address(build.Scratch) + build.ScratchOffset }
        };
        // Vulkan takes one pointer to a range array per geometry info, so a single info needs a
        // pointer to this one range.
        var range = &ranges;
        _api.Structures.CmdBuildAccelerationStructures(commandBuffer, 1, &info, &range);
    }

    /// <summary>
    /// Only the two scratch sizes go through Align with the scratch alignment; the structure size
    /// is returned as the driver reports it.
    /// </summary>
    private unsafe RhiAccelerationStructureSizes Sizes(AccelerationStructureBuildGeometryInfoKHR* info, uint* counts)
    {
        var sizeInfo = new AccelerationStructureBuildSizesInfoKHR { SType = StructureType.AccelerationStructureBuildSizesInfoKhr };
        _api.Structures.GetAccelerationStructureBuildSizes(_device.Device, AccelerationStructureBuildTypeKHR.DeviceKhr, info, counts, &sizeInfo);
        return new RhiAccelerationStructureSizes(
            sizeInfo.AccelerationStructureSize,
            VulkanRayTracingApi.Align(sizeInfo.BuildScratchSize, _api.ScratchAlignment),
            VulkanRayTracingApi.Align(sizeInfo.UpdateScratchSize, _api.ScratchAlignment));
    }

    private BuildAccelerationStructureFlagsKHR BuildFlags(RhiAccelerationBuildOptions flags)
    {
        BuildAccelerationStructureFlagsKHR result = 0;
        if (flags.HasFlag(RhiAccelerationBuildOptions.PreferFastTrace)) result |= BuildAccelerationStructureFlagsKHR.PreferFastTraceBitKhr;
        if (flags.HasFlag(RhiAccelerationBuildOptions.AllowUpdate)) result |= BuildAccelerationStructureFlagsKHR.AllowUpdateBitKhr;
        // Added whenever the API reports position fetch, whatever options the caller passed.
        if (_api.PositionFetch) result |= BuildAccelerationStructureFlagsKHR.AllowDataAccessKhr;
        return result;
    }

    /// <summary>
    /// Throws InvalidCastException for buffers that are not VulkanRhiBuffer.
    /// </summary>
    private static ulong Address(IRhiBuffer buffer) => ((VulkanRhiBuffer)buffer).Buffer.DeviceAddress;

    private static AccelerationStructureGeometryKHR InstancesGeometry(ulong address)
        => new()
        {
            SType = StructureType.AccelerationStructureGeometryKhr,
            GeometryType = GeometryTypeKHR.InstancesKhr,
            Flags = GeometryFlagsKHR.OpaqueBitKhr,
            Geometry =
            {
                Instances = new AccelerationStructureGeometryInstancesDataKHR
                {
                    SType = StructureType.AccelerationStructureGeometryInstancesDataKhr,
                    ArrayOfPointers = false,
                    Data = new DeviceOrHostAddressConstKHR { DeviceAddress = address }
                }
            }
        };

    /// <summary>
    /// Vertex positions are fixed at three 32-bit floats and no transform is applied. When indices
    /// are present they are read as 16-bit values.
    /// </summary>
    private static (AccelerationStructureGeometryKHR Geometry, AccelerationStructureBuildRangeInfoKHR Range) Describe(in RhiTriangleGeometry source)
    {
        var indexed = source.Indices is not null;
        var triangles = new AccelerationStructureGeometryTrianglesDataKHR
        {
            SType = StructureType.AccelerationStructureGeometryTrianglesDataKhr,
            VertexFormat = Format.R32G32B32Sfloat,
            VertexData = new DeviceOrHostAddressConstKHR { DeviceAddress = Address(source.Vertices) },
            VertexStride = source.VertexStride,
            MaxVertex = source.VertexCount == 0 ? 0 : source.VertexCount - 1,
            IndexType = indexed ? IndexType.Uint16 : IndexType.NoneKhr,
            IndexData = new DeviceOrHostAddressConstKHR { DeviceAddress = indexed ? Address(source.Indices!) : 0 },
            TransformData = new DeviceOrHostAddressConstKHR { DeviceAddress = 0 }
        };
        var geometry = new AccelerationStructureGeometryKHR
        {
            SType = StructureType.AccelerationStructureGeometryKhr,
            GeometryType = GeometryTypeKHR.TrianglesKhr,
            Geometry = { Triangles = triangles },
            Flags = source.Opaque ? GeometryFlagsKHR.OpaqueBitKhr : GeometryFlagsKHR.NoDuplicateAnyHitInvocationBitKhr
        };
        var range = new AccelerationStructureBuildRangeInfoKHR
        {
            PrimitiveCount = source.PrimitiveCount,
            PrimitiveOffset = indexed ? source.FirstIndex * 2u : source.FirstIndex * source.VertexStride,
            FirstVertex = 0,
            TransformOffset = 0
        };
        return (geometry, range);
    }

    public void Dispose() => _api.Dispose();
}
