/*
 * Collects memory dependencies for acceleration-structure work into one pending MemoryBarrier2 and
 * records it with a single vkCmdPipelineBarrier2. Callers add dependencies through the Add methods
 * and then call Flush on a command buffer. Flush records the barrier and resets the batcher, so
 * later adds begin a new barrier.
 */
using Silk.NET.Vulkan;
using FentaTec.Rendering.Vulkan.Interop;

namespace FentaTec.Rendering.Vulkan.Sync;

/// <summary>
/// Accumulates barriers and submits them with a single <c>vkCmdPipelineBarrier2</c>.
/// </summary>
internal sealed class VulkanBarrierBatcher
{
    private readonly Vk _vk;

    private MemoryBarrier2 _memoryBarrier;
    /// <summary>
    /// Marks whether _memoryBarrier holds pending data. IsEmpty is derived from it.
    /// </summary>
    private bool _hasMemoryBarrier;

    public VulkanBarrierBatcher(Vk vk)
    {
        ArgumentNullException.ThrowIfNull(vk);
        _vk = vk;
    }

    public bool IsEmpty => !_hasMemoryBarrier;

    public void AddMemory(
        PipelineStageFlags2 srcStages,
        AccessFlags2 srcAccess,
        PipelineStageFlags2 dstStages,
        AccessFlags2 dstAccess)
    {
        // All memory barriers added before a flush are merged into one.
        if (_hasMemoryBarrier)
        {
            // Merging ORs the masks, so the single barrier waits on every added source and blocks
            // every added destination. For example, geometry-write followed by AS-read-to-build
            // yields source stages copy|transfer|compute|AS-build.
            _memoryBarrier.SrcStageMask |= srcStages;
            _memoryBarrier.SrcAccessMask |= srcAccess;
            _memoryBarrier.DstStageMask |= dstStages;
            _memoryBarrier.DstAccessMask |= dstAccess;
            return;
        }

        _memoryBarrier = new MemoryBarrier2
        {
            SType = StructureType.MemoryBarrier2,
            SrcStageMask = srcStages,
            SrcAccessMask = srcAccess,
            DstStageMask = dstStages,
            DstAccessMask = dstAccess,
        };

        _hasMemoryBarrier = true;
    }

    /// <summary>
    /// Orders an earlier build or compute read of a structure before a following build that writes
    /// it.
    /// </summary>
    public void AddAccelerationStructureReadToBuild()
        => AddMemory(
            PipelineStageFlags2.AccelerationStructureBuildBitKhr | PipelineStageFlags2.ComputeShaderBit,
            AccessFlags2.AccelerationStructureReadBitKhr,
            PipelineStageFlags2.AccelerationStructureBuildBitKhr,
            AccessFlags2.AccelerationStructureWriteBitKhr);

    /// <summary>
    /// Makes copied or shader-written geometry visible to the reads of a following build.
    /// </summary>
    public void AddGeometryWriteToBuild()
        => AddMemory(
            PipelineStageFlags2.CopyBit | PipelineStageFlags2.TransferBit | PipelineStageFlags2.ComputeShaderBit,
            AccessFlags2.TransferWriteBit | AccessFlags2.ShaderWriteBit,
            PipelineStageFlags2.AccelerationStructureBuildBitKhr,
            AccessFlags2.ShaderReadBit);

    /// <summary>
    /// Orders build writes before later builds or compute work that read or write the structure.
    /// </summary>
    public void AddAccelerationStructureBuild()
        => AddMemory(
            PipelineStageFlags2.AccelerationStructureBuildBitKhr | PipelineStageFlags2.ComputeShaderBit,
            AccessFlags2.AccelerationStructureWriteBitKhr,
            PipelineStageFlags2.AccelerationStructureBuildBitKhr | PipelineStageFlags2.ComputeShaderBit,
            AccessFlags2.AccelerationStructureWriteBitKhr | AccessFlags2.AccelerationStructureReadBitKhr);

    /// <summary>
    /// Emits the accumulated barriers into <paramref name="commandBuffer"/> and resets the batcher.
    /// </summary>
    public unsafe void Flush(CommandBuffer commandBuffer)
    {
        // With nothing pending, no command is recorded.
        if (IsEmpty)
        {
            return;
        }

        // The barrier is copied to a local so that a stable address can be passed to Vulkan
        // without pinning the class field.
        MemoryBarrier2 memoryBarrier = _memoryBarrier;

        DependencyInfo dependencyInfo = new()
        {
            SType = StructureType.DependencyInfo,
            MemoryBarrierCount = 1,
            PMemoryBarriers = &memoryBarrier,
        };

        _vk.CmdPipelineBarrier2(commandBuffer, &dependencyInfo);
        // Clearing here keeps a later Add from widening a barrier that has already been emitted.
        Reset();
    }

    public void Reset()
    {
        _hasMemoryBarrier = false;
        _memoryBarrier = default;
    }
}
