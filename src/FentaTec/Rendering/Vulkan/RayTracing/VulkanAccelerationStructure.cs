using FentaTec.Rendering.Vulkan.Interop;
using FentaTec.Rendering.Vulkan.Memory;
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.RayTracing;

/// <summary>
/// One acceleration structure and the device-local buffer that holds it. Disposing destroys the
/// structure, then its storage.
/// </summary>
internal sealed class VulkanAccelerationStructure : IDisposable
{
    private readonly VulkanRayTracingApi _api;
    private readonly Device _device;
    private readonly VulkanBuffer _storage;
    private bool _disposed;

    private VulkanAccelerationStructure(VulkanRayTracingApi api, Device device, VulkanBuffer storage,
        AccelerationStructureKHR handle, ulong deviceAddress)
    {
        _api = api;
        _device = device;
        _storage = storage;
        Handle = handle;
        DeviceAddress = deviceAddress;
    }

    public AccelerationStructureKHR Handle { get; }

    /// <summary>The bytes the structure occupies in its storage buffer.</summary>
    public ulong Size => _storage.Size;

    /// <summary>The structure's address, by which top-level instance records refer to it.</summary>
    public ulong DeviceAddress { get; }

    /// <summary>
    /// Creates a structure of <paramref name="type"/> over a new buffer of
    /// <paramref name="size"/> bytes, as a size query reported it.
    /// </summary>
    public static unsafe VulkanAccelerationStructure Create(Vk vk, VulkanRayTracingApi api, VulkanDevice device,
        VulkanAllocator allocator, AccelerationStructureTypeKHR type, ulong size)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(device);

        var storage = new VulkanBuffer(vk, device, allocator, size,
            BufferUsageFlags.AccelerationStructureStorageBitKhr | BufferUsageFlags.ShaderDeviceAddressBit,
            MemoryPropertyFlags.DeviceLocalBit);
        try
        {
            var create = new AccelerationStructureCreateInfoKHR
            {
                SType = StructureType.AccelerationStructureCreateInfoKhr,
                Buffer = storage.Handle,
                Offset = 0,
                Size = size,
                Type = type,
            };
            AccelerationStructureKHR handle;
            VkCheck.Ok(api.Structures.CreateAccelerationStructure(device.Device, &create, null, &handle),
                "vkCreateAccelerationStructureKHR");
            var address = new AccelerationStructureDeviceAddressInfoKHR
            {
                SType = StructureType.AccelerationStructureDeviceAddressInfoKhr,
                AccelerationStructure = handle,
            };
            ulong deviceAddress = api.Structures.GetAccelerationStructureDeviceAddress(device.Device, &address);
            return new VulkanAccelerationStructure(api, device.Device, storage, handle, deviceAddress);
        }
        catch
        {
            storage.Dispose();
            throw;
        }
    }

    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The structure lives in the buffer, so it goes first.
        _api.Structures.DestroyAccelerationStructure(_device, Handle, null);
        _storage.Dispose();
    }
}
