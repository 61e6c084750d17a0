/*
 * Wraps a Vulkan buffer together with the memory it is bound to. The constructor creates the
 * buffer, asks the allocator for memory that fits its requirements, binds that memory, and can map
 * it once for the object's whole life. Host-visible buffers are then written or read either
 * through that lasting mapping or by mapping just the needed range around each copy. The device
 * address is queried on first use and cached. Dispose unmaps, destroys the buffer and returns the
 * allocation, in that order.
 */
using System.Runtime.CompilerServices;
using FentaTec.Rendering.Vulkan.Interop;
using Silk.NET.Vulkan;
using vk = Silk.NET.Vulkan.Vk;

namespace FentaTec.Rendering.Vulkan.Memory;

internal sealed class VulkanBuffer : IDisposable
{
    private readonly vk _vk;
    private readonly Silk.NET.Vulkan.Device _device;
    private readonly VulkanAllocator _allocator;
    private readonly VulkanAllocation _allocation;
    private readonly unsafe void* _persistentMapping;

    private ulong _deviceAddress;
    private bool _disposed;

    /// <summary>
    /// The buffer occupies this memory starting at _allocation.Offset, so every map call adds that
    /// offset.
    /// </summary>
    private DeviceMemory _memory => _allocation.Memory;

    public unsafe VulkanBuffer(
        vk vk,
        VulkanDevice device,
        VulkanAllocator allocator,
        ulong sizeInBytes,
        BufferUsageFlags usage,
        MemoryPropertyFlags memoryProperties,
        bool persistentlyMapped = false)
    {
        ArgumentNullException.ThrowIfNull(vk);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(allocator);

        // Vulkan requires a buffer size greater than zero, so zero is rejected before any handle
        // is created.
        if (sizeInBytes == 0)
        {
            throw new GraphicsDeviceException("A buffer must have a positive size.");
        }

        _vk = vk;
        _device = device.Device;
        _allocator = allocator;
        Size = sizeInBytes;
        Usage = usage;
        // This flag decides whether Write, WriteAt and Read are allowed, and whether a persistent
        // mapping is attempted.
        HostVisible = memoryProperties.HasFlag(MemoryPropertyFlags.HostVisibleBit);

        BufferCreateInfo createInfo = new()
        {
            SType = StructureType.BufferCreateInfo,
            Size = sizeInBytes,
            Usage = usage,
            SharingMode = SharingMode.Exclusive
        };

        Silk.NET.Vulkan.Buffer handle;
        VkCheck.Ok(_vk.CreateBuffer(_device, &createInfo, null, &handle), "vkCreateBuffer");
        Handle = handle;

        // Tells the allocator that this buffer will be used with a device address.
        bool deviceAddress = usage.HasFlag(BufferUsageFlags.ShaderDeviceAddressBit);

        MemoryRequirements requirements;
        _vk.GetBufferMemoryRequirements(_device, handle, out requirements);

        _allocation = _allocator.AllocateResource(
            in requirements,
            memoryProperties,
            VulkanResourceKind.Buffer,
            deviceAddress);

        // Memory must be bound before the buffer is mapped or used. The bind happens at the
        // allocation's offset, not at zero.
        VkCheck.Ok(
            _vk.BindBufferMemory(_device, handle, _allocation.Memory, _allocation.Offset),
            "vkBindBufferMemory");

        // A persistent mapping requested on memory that is not host-visible is ignored, and
        // PersistentlyMapped then reports false.
        if (persistentlyMapped && HostVisible)
        {
            void* mapping = null;
            VkCheck.Ok(
                _vk.MapMemory(_device, _memory, _allocation.Offset, Vk.WholeSize, 0, ref mapping),
                "vkMapMemory");
            _persistentMapping = mapping;
        }
    }

    public Silk.NET.Vulkan.Buffer Handle { get; }

    public ulong Size { get; }

    public BufferUsageFlags Usage { get; }

    public bool HostVisible { get; }

    public unsafe bool PersistentlyMapped => _persistentMapping is not null;

    public unsafe void* MappedPointer => _persistentMapping;

    public unsafe ulong DeviceAddress
    {
        get
        {
            // Zero marks "not yet queried", so the address is fetched at most once per buffer.
            if (_deviceAddress != 0)
            {
                return _deviceAddress;
            }

            // The check runs only on the first query, because later calls return the cached value.
            if (!Usage.HasFlag(BufferUsageFlags.ShaderDeviceAddressBit))
            {
                throw new GraphicsDeviceException(
                    "A buffer must be created with ShaderDeviceAddressBit before its address can be taken.");
            }

            BufferDeviceAddressInfo addressInfo = new()
            {
                SType = StructureType.BufferDeviceAddressInfo,
                Buffer = Handle
            };

            _deviceAddress = _vk.GetBufferDeviceAddress(_device, &addressInfo);
            return _deviceAddress;
        }
    }

    /// <summary>
    /// Writes from the start of the buffer.
    /// </summary>
    public void Write<T>(ReadOnlySpan<T> data)
        where T : unmanaged
    {
        WriteAt(0, data);
    }

    /// <summary>
    /// Writes at a byte offset, leaving the rest of the buffer untouched.
    /// </summary>
    public unsafe void WriteAt<T>(ulong byteOffset, ReadOnlySpan<T> data)
        where T : unmanaged
    {
        if (!HostVisible)
        {
            throw new GraphicsDeviceException(
                "A device-local buffer cannot be written directly; stage into it.");
        }

        // Empty data returns before the range check and before any mapping, whatever the offset.
        if (data.IsEmpty)
        {
            return;
        }

        // For example, writing 4 floats gives 4 × 4 = 16 bytes. At offset 8 in a 16-byte buffer, 8
        // + 16 = 24 > 16, so the write throws.
        ulong byteCount = (ulong)(data.Length * Unsafe.SizeOf<T>());
        if (byteOffset + byteCount > Size)
        {
            throw new GraphicsDeviceException(
                $"Writing {byteCount} bytes at {byteOffset} overflows a {Size}-byte buffer.");
        }

        if (_persistentMapping is not null)
        {
            // The persistent pointer addresses the buffer start, so adding byteOffset reaches the
            // target bytes.
            data.CopyTo(new Span<T>((void*)((nuint)_persistentMapping + (nuint)byteOffset), data.Length));
            return;
        }

        void* mapping = null;
        VkCheck.Ok(
            _vk.MapMemory(_device, _memory, _allocation.Offset + byteOffset, byteCount, 0, ref mapping),
            "vkMapMemory");

        try
        {
            data.CopyTo(new Span<T>(mapping, data.Length));
        }
        finally
        {
            // Unmapping in finally keeps the memory from staying mapped if the copy throws. Vulkan
            // does not allow mapping memory that is already mapped.
            _vk.UnmapMemory(_device, _memory);
        }
    }

    /// <summary>
    /// Reads the buffer back to the host. The buffer must be host-visible.
    /// </summary>
    public unsafe void Read<T>(Span<T> destination)
        where T : unmanaged
    {
        if (!HostVisible)
        {
            throw new GraphicsDeviceException("A device-local buffer cannot be read directly.");
        }

        if (_persistentMapping is not null)
        {
            // Reads always start at byte 0 of the buffer. The destination's length sets how many
            // elements are copied.
            new ReadOnlySpan<T>(_persistentMapping, destination.Length).CopyTo(destination);
            return;
        }

        // For example, reading 8 ints maps 8 × 4 = 32 bytes from the buffer start.
        ulong byteCount = (ulong)(destination.Length * Unsafe.SizeOf<T>());

        void* mapping = null;
        VkCheck.Ok(
            _vk.MapMemory(_device, _memory, _allocation.Offset, byteCount, 0, ref mapping),
            "vkMapMemory");

        try
        {
            new ReadOnlySpan<T>(mapping, destination.Length).CopyTo(destination);
        }
        finally
        {
            _vk.UnmapMemory(_device, _memory);
        }
    }

    public unsafe void Dispose()
    {
        // The flag makes Dispose safe to call repeatedly, so resources are released only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_persistentMapping is not null)
        {
            // The lasting mapping is released before the buffer and its memory go away.
            _vk.UnmapMemory(_device, _memory);
        }

        _vk.DestroyBuffer(_device, Handle, null);
        // The allocation is returned last, after the buffer bound to it has been destroyed.
        _allocator.Free(in _allocation);
    }
}
