using GarnoVik.Rendering.Rhi;
using GarnoVik.Rendering.Vulkan.RayTracing;
using Silk.NET.Vulkan;

namespace GarnoVik.Rendering.Vulkan.Rhi;

/// <summary>An RHI acceleration structure, a bookkeeping shell over a <see cref="VulkanAccelerationStructure"/>—the handle
/// and the device address are exposed for the RT pipeline and the TLAS instance buffer respectively.</summary>
internal sealed class VulkanRhiAccelerationStructure : IRhiAccelerationStructure
{
    public VulkanRhiAccelerationStructure(VulkanAccelerationStructure structure, RhiAccelerationStructureKind kind, string label)
    {
        // The shell takes over the structure, and disposing the shell disposes it. Kind and label
        // are only stored here and never checked against the structure.
        Structure = structure; Kind = kind; Label = label;
    }

    /// <summary>The owning native structure (the command side builds with it).</summary>
    public VulkanAccelerationStructure Structure { get; }

    /// <summary>The opaque handle.</summary>
    public AccelerationStructureKHR Handle => Structure.Handle;

    public RhiAccelerationStructureKind Kind { get; }

    public ulong Size => Structure.Size;

    /// <summary>A mesh BLAS's <see cref="AccelerationStructureKHR"/> device address—a TLAS instance's handle for it.</summary>
    public ulong InstanceReference => Structure.DeviceAddress;

    public string Label { get; }

    private bool _disposed;
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before disposing the structure, so a second call returns early even if
        // Structure.Dispose throws.
        _disposed = true;
        Structure.Dispose();
    }
}
