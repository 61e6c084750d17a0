/*
 * Exposes an owned Vulkan acceleration structure through the RHI interface. It forwards the
 * handle, size and device address from the wrapped object, and it disposes that object once.
 */
using Silk.NET.Vulkan;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Vulkan.RayTracing;

namespace FentaTec.Rendering.Vulkan.Rhi;

/// <summary>
/// A built bottom- or top-level acceleration structure, wrapping the owned Vulkan resource rather than
/// duplicating it.
/// </summary>
internal sealed class VulkanRhiAccelerationStructure : IRhiAccelerationStructure
{
    private bool _disposed;

    public VulkanRhiAccelerationStructure(VulkanAccelerationStructure structure, RhiAccelerationStructureKind kind, string label)
    {
        Structure = structure;
        Kind = kind;
        Label = label;
    }

    public VulkanAccelerationStructure Structure { get; }

    public AccelerationStructureKHR Handle => Structure.Handle;

    public RhiAccelerationStructureKind Kind { get; }

    public ulong Size => Structure.Size;

    /// <summary>
    /// In Vulkan, a top-level instance refers to a bottom-level structure by its device address.
    /// </summary>
    public ulong InstanceReference => Structure.DeviceAddress;

    public string Label { get; }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so any repeated Dispose returns early and the wrapped structure
        // is released only once.
        _disposed = true;
        Structure.Dispose();
    }
}
