using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Memory;

/// <param name="Slab">
///     The shared block this is a slot in, or null for a whole allocation of its own.
/// </param>
internal readonly record struct VulkanAllocation(
    DeviceMemory Memory,
    ulong Offset,
    VulkanAllocator.Slab? Slab,
    int Slot);
