using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Memory;

/// <summary>
///     Opening the allocator over a device, and the one path by which memory blocks are taken:
///     from the shelf of their shape when one is pooled, from the driver otherwise.
/// </summary>
internal sealed partial class VulkanAllocator
{
    public VulkanAllocator(VulkanDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        _vk = device.Vk;
        _device = device.Device;
        _memoryProperties = device.MemoryProperties;
        // The driver allows at most this many memory types, so the per-type figures are sized once.
        _allocatedBytes = new long[Vk.MaxMemoryTypes];
        _allocatedCount = new int[Vk.MaxMemoryTypes];
        _pooledBytesByType = new long[Vk.MaxMemoryTypes];
        _pooledCountByType = new int[Vk.MaxMemoryTypes];
        SupportsDeviceAddress = device.Capabilities.BufferDeviceAddress;
        ResizableBar = FindResizableBarType() is not null;
        // A tenth of the largest heap, never more than the ceiling: a 8 GiB card pools up to
        // 768 MiB, a 2 GiB one about 205 MiB.
        _maxPooledBytes = Math.Min(MaxPooledBytesCeiling, (long)(LargestHeapBytes() * MaxPooledHeapShare));
    }

    /// <summary>
    ///     A block of memory of at least the requested size, of the first type that has
    ///     <paramref name="properties" />. The size is rounded up to its bucket, so a released
    ///     block can serve the next request of similar size; a shelved block of that shape is
    ///     taken before the driver is asked.
    /// </summary>
    private unsafe DeviceMemory Allocate(in MemoryRequirements requirements, MemoryPropertyFlags properties, bool deviceAddressable)
    {
        uint type = FindMemoryType(requirements.MemoryTypeBits, properties);
        bool addressable = deviceAddressable && SupportsDeviceAddress;
        var key = new PoolKey(type, BucketSize(requirements.Size), addressable);

        lock (_gate)
        {
            if (_free.TryGetValue(key, out var shelf) && shelf.Count > 0)
            {
                _poolHits++;
                Unpool(key);
                return shelf.Pop();
            }

            _poolMisses++;
        }

        // Memory behind a buffer whose address is taken must be allocated with the address flag.
        var flags = new MemoryAllocateFlagsInfo
        {
            SType = StructureType.MemoryAllocateFlagsInfo,
            Flags = MemoryAllocateFlags.DeviceAddressBit,
        };
        var info = new MemoryAllocateInfo
        {
            SType = StructureType.MemoryAllocateInfo,
            PNext = addressable ? &flags : null,
            AllocationSize = key.Size,
            MemoryTypeIndex = type,
        };
        DeviceMemory memory;
        var result = _vk.AllocateMemory(_device, &info, null, &memory);
        if (result is Result.ErrorOutOfDeviceMemory or Result.ErrorOutOfHostMemory)
        {
            // Pooled blocks of other shapes are handed back, and the driver is asked once more.
            TrimDeviceLocal(0);
            TrimHostVisible();
            result = _vk.AllocateMemory(_device, &info, null, &memory);
        }

        if (result != Result.Success)
        {
            throw new GraphicsDeviceException(
                $"vkAllocateMemory failed: {result}, asking for {Mib((long)key.Size)} of {Describe(properties)} memory.");
        }

        lock (_gate)
        {
            _shapes[memory.Handle] = key;
            _allocatedBytes[type] += (long)key.Size;
            _allocatedCount[type]++;
        }

        return memory;
    }
}
