using FentaTec.Rendering.Vulkan.Interop;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;

namespace FentaTec.Rendering.Vulkan.RayTracing;

/// <summary>
/// The device's <c>VK_KHR_acceleration_structure</c> entry points, with the limits every build
/// is placed and sized by. Loaded once, for a device created with the extension enabled.
/// </summary>
internal sealed class VulkanRayTracingApi : IDisposable
{
    private bool _disposed;

    public VulkanRayTracingApi(VulkanInstance instance, VulkanDevice device)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(device);

        // The device was created with an explicit extension list, so the lookup that checks that
        // list is the one used; a device without the extension has no entry points to load.
        if (!device.Capabilities.EnabledExtensions.Contains("VK_KHR_acceleration_structure") ||
            !instance.Vk.TryGetDeviceExtension(instance.Instance, device.Device, out KhrAccelerationStructure structures))
        {
            throw new GraphicsDeviceException("VK_KHR_acceleration_structure is not available on the created device.");
        }

        Structures = structures;
        PhysicalDeviceAccelerationStructurePropertiesKHR limits = device.Capabilities.AccelerationStructureLimits;
        ScratchAlignment = Math.Max(1u, limits.MinAccelerationStructureScratchOffsetAlignment);
        MaxInstanceCount = limits.MaxInstanceCount;
        PositionFetch = device.Capabilities.RayTracingPositionFetch;
    }

    /// <summary>The acceleration-structure commands.</summary>
    public KhrAccelerationStructure Structures { get; }

    /// <summary>The alignment a build's scratch address must have.</summary>
    public ulong ScratchAlignment { get; }

    /// <summary>The most instances one top-level structure may hold.</summary>
    public ulong MaxInstanceCount { get; }

    /// <summary>Whether hit shaders may fetch vertex positions, which every build then allows.</summary>
    public bool PositionFetch { get; }

    /// <summary>Rounds <paramref name="value"/> up to <paramref name="alignment"/>, a power of two.</summary>
    public static ulong Align(ulong value, ulong alignment) => VulkanAlign.Up(value, alignment);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Structures.Dispose();
    }
}
