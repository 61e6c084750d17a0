using Silk.NET.Vulkan;

using VkPipelineStageFlags = Silk.NET.Vulkan.PipelineStageFlags;

namespace FentaTec.Rendering.Vulkan.Interop;

/// <summary>
/// <c>VkCheckpointDataNV</c> (<c>VK_NV_device_diagnostic_checkpoints</c>) — one recorded
/// checkpoint, defined directly against the registry-defined layout.
/// </summary>
internal struct VkCheckpointDataNV
{
    /// <summary>
    /// Field order must match the native structure, because the driver writes arrays of these
    /// records.
    /// </summary>
    public StructureType SType;
    public unsafe void* PNext;
    public VkPipelineStageFlags Stage;
    public unsafe void* PCheckpointMarker;
}
