using Silk.NET.Vulkan;

namespace GarnoVik.Rendering.Vulkan.Sync;

/// <summary>
/// Accumulates Vulkan 1.3 <c>VkMemoryBarrier2</c> declarations so a pass can record
/// several transitions before a single <c>vkCmdPipelineBarrier2</c>.
/// </summary>
internal sealed class VulkanBarrierBatcher
{
    /// <summary>
    /// Stored so Flush can record through the same loaded entry points.
    /// </summary>
    private readonly Vk _vk;

    private MemoryBarrier2 _memoryBarrier;
    private bool _hasMemoryBarrier;

    /// <summary>Creates a batcher.</summary>
    public VulkanBarrierBatcher(Vk vk)
    {
        ArgumentNullException.ThrowIfNull(vk);
        _vk = vk;
    }

    /// <summary>Whether no declaration has been recorded.</summary>
    public bool IsEmpty => !_hasMemoryBarrier;

    /// <summary>
    /// Records a global memory declaration. Repeated entries merge their stage and access
    /// masks into the pending barrier.
    /// </summary>
    public void AddMemory(
        PipelineStageFlags2 srcStages,
        AccessFlags2 srcAccess,
        PipelineStageFlags2 dstStages,
        AccessFlags2 dstAccess)
    {
        // Only one global barrier is kept; later declarations widen it by OR-ing masks, so the
        // flushed barrier covers the union of every source and destination. Over-synchronizing is
        // the cost of batching.
        if (_hasMemoryBarrier)
        {
            _memoryBarrier.SrcStageMask |= srcStages;
            _memoryBarrier.SrcAccessMask |= srcAccess;
            _memoryBarrier.DstStageMask |= dstStages;
            _memoryBarrier.DstAccessMask |= dstAccess;
            return;
        }

        // StructureType must be set here because default(MemoryBarrier2) after Reset carries no
        // valid sType.
        _memoryBarrier = new MemoryBarrier2
        {
            SType = StructureType.MemoryBarrier2,
            SrcStageMask = srcStages,
            SrcAccessMask = srcAccess,
            DstStageMask = dstStages,
            DstAccessMask = dstAccess
        };
        _hasMemoryBarrier = true;
    }

    /// <summary>
    /// Orders prior acceleration-structure reads before a later
    /// <c>BUILD_ACCELERATION_STRUCTURE</c> that writes the same storage.
    /// </summary>
    public void AddAccelerationStructureReadToBuild()
    {
        AddMemory(
            PipelineStageFlags2.AccelerationStructureBuildBitKhr | PipelineStageFlags2.ComputeShaderBit,
            AccessFlags2.AccelerationStructureReadBitKhr,
            PipelineStageFlags2.AccelerationStructureBuildBitKhr,
            AccessFlags2.AccelerationStructureWriteBitKhr);
    }

    /// <summary>
    /// Makes prior compute or transfer writes of geometry visible to a later
    /// acceleration-structure build.
    /// </summary>
    public void AddGeometryWriteToBuild()
    {
        AddMemory(
            PipelineStageFlags2.ComputeShaderBit | PipelineStageFlags2.TransferBit | PipelineStageFlags2.CopyBit,
            AccessFlags2.ShaderWriteBit | AccessFlags2.TransferWriteBit,
            PipelineStageFlags2.AccelerationStructureBuildBitKhr,
            AccessFlags2.ShaderReadBit);
    }

    /// <summary>
    /// Makes a prior acceleration-structure write visible to a later build or compute pass
    /// that reads or writes it.
    /// </summary>
    public void AddAccelerationStructureBuild()
    {
        AddMemory(
            PipelineStageFlags2.AccelerationStructureBuildBitKhr | PipelineStageFlags2.ComputeShaderBit,
            AccessFlags2.AccelerationStructureWriteBitKhr,
            PipelineStageFlags2.AccelerationStructureBuildBitKhr | PipelineStageFlags2.ComputeShaderBit,
            AccessFlags2.AccelerationStructureWriteBitKhr
                | AccessFlags2.AccelerationStructureReadBitKhr);
    }

    /// <summary>
    /// Emits one pipeline barrier for any accumulated state changes, then clears them.
    /// </summary>
    public unsafe void Flush(CommandBuffer commandBuffer)
    {
        // An empty batch records nothing, so calling Flush unconditionally after every pass is
        // acceptable.
        if (IsEmpty)
        {
            return;
        }

        // Copied to a local so its address stays fixed for the call; a field of a class instance
        // could move under the GC.
        MemoryBarrier2 memoryBarrier = _memoryBarrier;
        DependencyInfo dependencyInfo = new()
        {
            SType = StructureType.DependencyInfo,
            MemoryBarrierCount = 1,
            PMemoryBarriers = &memoryBarrier
        };

        _vk.CmdPipelineBarrier2(commandBuffer, &dependencyInfo);

        // Clearing after emission keeps one pass's declarations from leaking into the next
        // barrier.
        Reset();
    }

    /// <summary>
    /// Drops all accumulated state without emitting a barrier.
    /// </summary>
    public void Reset()
    {
        _hasMemoryBarrier = false;
        _memoryBarrier = default;
    }
}
