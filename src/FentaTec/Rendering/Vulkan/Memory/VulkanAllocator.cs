using System.Globalization;
using System.Numerics;
using System.Text;
using Silk.NET.Vulkan;
using FentaTec.Rendering;

namespace FentaTec.Rendering.Vulkan.Memory;

/// <summary>
///     The single owner of every Vulkan memory object this renderer creates.
///     <para />
///     <b>Memory is a reusable resource.</b> A retired block is shelved under the exact shape it
///     was allocated with, and the next allocation of that shape takes the shelved object instead
///     of going back to the driver.
///     <para />
///     <b>Small resources share their memory.</b> Small device memory requests are carved out of
///     shared blocks in equal slots, so resources of like shape land in the same block. Large or
///     host-visible resources each get their own allocation.
///     <para />
///     <b>The pool is capped.</b> Pooled device-local memory is held to a per-card cap and pooled
///     host-visible memory to a fixed one. A block that would exceed its cap is given back to the
///     driver instead, and a standing reserve can be trimmed back to the driver on request.
/// </summary>
internal sealed partial class VulkanAllocator : IDisposable
{
    /// <summary>
    ///     The most device-local memory the pool may hold, whatever the size of the card's heap.
    /// </summary>
    private const long MaxPooledBytesCeiling = 768L * 1024 * 1024;

    private const double MaxPooledHeapShare = 0.10;
    private const long MaxPooledHostBytes = 64 * 1024 * 1024L;

    /// <summary>
    ///     The cap on pooled device-local memory for this card.
    /// </summary>
    private readonly long _maxPooledBytes;

    private readonly Vk _vk;
    private readonly Device _device;
    private readonly PhysicalDeviceMemoryProperties _memoryProperties;
    private long _pooledDeviceBytes;
    private long _pooledHostBytes;
    private bool _disposed;

    private long _poolHits;
    private long _poolMisses;
    private long _driverFrees;

    /// <summary>Small memory the renderer is using right now, across all blocks.</summary>
    private long _slabSlotsUsed;
    private long _slabBytesUsed;

    private readonly Lock _gate = new();
    private readonly Dictionary<PoolKey, Stack<DeviceMemory>> _free = new();

    /// <summary>
    ///     The shape each pooled block was allocated with.
    ///     <para />
    ///     Keyed by the handle the driver handed back, which is the only thing a block is known by.
    /// </summary>
    private readonly Dictionary<ulong, PoolKey> _shapes = new();

    /// <summary>What the heaps hold right now, by memory type and summed over the whole allocator.</summary>
    private readonly long[] _allocatedBytes;
    private readonly int[] _allocatedCount;
    private readonly long[] _pooledBytesByType;
    private readonly int[] _pooledCountByType;

    /// <summary>Whether the device offered buffer device addresses when it was opened.</summary>
    public bool SupportsDeviceAddress { get; }

    /// <summary>
    ///     Whether the card exposes a memory type that is both device-local and CPU-visible well
    ///     beyond the classic 256 MiB aperture, which currently implies Resizable BAR.
    /// </summary>
    public bool ResizableBar { get; }

    /// <summary>
    ///     An existing shared block of this shape with room left, else a fresh one.
    ///     <para />
    ///     Host-visible requests and requests larger than <see cref="MaxSubAllocation" /> get an
    ///     allocation of their own. Others are given a power-of-two slot, so every block under a
    ///     shape is carved into slots of one size.
    /// </summary>
    public VulkanAllocation AllocateResource(
        in MemoryRequirements requirements,
        MemoryPropertyFlags properties,
        VulkanResourceKind kind,
        bool deviceAddressable = false)
    {
        bool small = (properties & MemoryPropertyFlags.HostVisibleBit) == 0
                     && requirements.Size <= MaxSubAllocation
                     && requirements.Alignment <= MaxSubAllocation;
        if (!small)
            return new VulkanAllocation(
                Allocate(requirements, properties, deviceAddressable), 0, null, 0);

        // Shared blocks are never CPU-visible, so the memory type is fixed by the requirements.
        uint type = FindMemoryType(requirements.MemoryTypeBits, properties);
        bool addressable = deviceAddressable && SupportsDeviceAddress;
        // The slot is the larger of the rounded size and the rounded alignment, never below
        // MinSlot. A 3,000-byte request aligned to 256 gets a 4,096-byte slot; a 100-byte one gets
        // 1,024. Because every slot is a power of two no larger than SlabBytes, slot offsets are
        // multiples of the slot and so meet the requested alignment.
        ulong slot = Math.Max(MinSlot,
            Math.Max(BitOperations.RoundUpToPowerOf2(requirements.Size),
                     BitOperations.RoundUpToPowerOf2(Math.Max(1, requirements.Alignment))));
        var key = new SlabKey(type, addressable, kind, slot);

        lock (_gate)
        {
            if (!_slabs.TryGetValue(key, out var blocks))
            {
                blocks = [];
                _slabs[key] = blocks;
            }

            // A block's slots are all one size, so every block here fits this shape exactly.
            foreach (var block in blocks)
                if (block.Free.Count > 0)
                    return TakeSlot(block);
        }

        // The backing block is aligned to the slot size so that slot offsets within it stay
        // aligned, and its type mask names only the type already chosen, so the block's memory
        // type always matches the key.
        var memory = new MemoryRequirements
        {
            Size = SlabBytes,
            Alignment = slot,
            MemoryTypeBits = 1u << (int)type
        };
        var backing = Allocate(memory, properties, addressable);
        // A 4 MiB block with 4 KiB slots yields 1,024 slots; the largest slot, 256 KiB, still
        // yields 16.
        var slab = new Slab(key, backing, (int)(SlabBytes / slot));
        // The lock was released while the driver allocated, so another thread may have added a
        // block for this key meanwhile; both are kept, and the list entry created above is still
        // present because only Dispose clears the map.
        lock (_gate)
        {
            _slabs[key].Add(slab);
            return TakeSlot(slab);
        }
    }

    /// <summary>
    ///     Returns an allocation obtained from <see cref="AllocateResource" />: its slot goes back to
    ///     its block for reuse.
    ///     <para />
    ///     A block holding nothing is released while a sibling still has room: otherwise a profile
    ///     that stops creating one shape would leave its block mapped forever. A shape nothing
    ///     shares keeps its block.
    /// </summary>
    public void Free(in VulkanAllocation allocation)
    {
        var slab = allocation.Slab;
        if (slab == null)
        {
            Free(allocation.Memory);
            return;
        }

        DeviceMemory? drained = null;
        lock (_gate)
        {
            slab.Free.Push(allocation.Slot);
            slab.Used--;
            _slabSlotsUsed--;
            _slabBytesUsed -= (long)slab.Key.Slot;

            // After Dispose the blocks were already handed back and the map cleared, so an empty
            // block is neither removed nor freed a second time.
            if (slab.Used == 0 && !_disposed && _slabs.TryGetValue(slab.Key, out var blocks)
                && blocks.Exists(other => !ReferenceEquals(other, slab) && other.Free.Count > 0))
            {
                // The drained memory is freed outside the lock, through the pooling path, so it
                // may be shelved instead of going straight to the driver.
                blocks.Remove(slab);
                drained = slab.Memory;
            }
        }

        if (drained.HasValue)
            Free(drained.Value);
    }

    /// <summary>
    ///     Releases memory. A block of a known shape is shelved in the per-shape pool while the pool
    ///     has room for it, so a later allocation of the same shape can reuse it; anything else is
    ///     returned to the driver.
    /// </summary>
    public unsafe void Free(DeviceMemory memory)
    {
        if (memory.Handle == 0)
        {
            return;
        }

        lock (_gate)
        {
            // Only memory whose shape was recorded can be pooled; a handle with no recorded shape
            // goes straight to the driver and touches no counters.
            bool known = _shapes.TryGetValue(memory.Handle, out var key);
            // After Dispose nothing is shelved, since the shelves have already been emptied and
            // would never be drained again.
            if (!_disposed && known && HasRoomFor(key))
            {
                if (!_free.TryGetValue(key, out var shelf))
                {
                    shelf = [];
                    _free[key] = shelf;
                }

                shelf.Push(memory);
                Pool(key);
                return;
            }

            if (known)
                ForgetShape(memory, key);
        }

        // The driver call happens outside the lock so that a slow free does not stall other
        // threads allocating or releasing.
        _vk.FreeMemory(_device, memory, null);
    }

    /// <summary>
    ///     Returns pooled device-local blocks to the driver, newest first within each shape, until
    ///     the pooled device memory falls to <paramref name="keepBytes" /> or nothing is left.
    /// </summary>
    /// <returns>The bytes released to the driver.</returns>
    public unsafe long TrimDeviceLocal(long keepBytes)
    {
        var doomed = new List<DeviceMemory>();
        long released = 0;

        lock (_gate)
        {
            foreach (var (key, shelf) in _free)
            {
                // Host-visible shelves are left alone here; TrimHostVisible drains those
                // separately.
                if (IsHostVisible(key.TypeIndex)) continue;

                // The budget check runs per block, so the loop may stop partway through a shelf; a
                // keepBytes of zero or below empties every device-local shelf.
                while (shelf.Count > 0 && _pooledDeviceBytes > keepBytes)
                {
                    var memory = shelf.Pop();
                    Unpool(key);
                    // The handle is dropped from the shape map before it is freed, so a recycled
                    // handle value cannot inherit a stale shape.
                    ForgetShape(memory, key);
                    doomed.Add(memory);
                    released += (long)key.Size;
                }
            }
        }

        // Frees are issued after the lock is released; the blocks are already off every shelf, so
        // no other thread can take them.
        foreach (var memory in doomed)
            _vk.FreeMemory(_device, memory, null);

        return released;
    }

    /// <summary>
    ///     Returns every pooled host-visible block to the driver.
    /// </summary>
    /// <returns>The bytes released to the driver.</returns>
    public unsafe long TrimHostVisible()
    {
        var doomed = new List<DeviceMemory>();
        long released = 0;

        lock (_gate)
        {
            foreach (var (key, shelf) in _free)
            {
                if (!IsHostVisible(key.TypeIndex)) continue;

                while (shelf.Count > 0)
                {
                    var memory = shelf.Pop();
                    Unpool(key);
                    ForgetShape(memory, key);
                    doomed.Add(memory);
                    released += (long)key.Size;
                }
            }
        }

        foreach (var memory in doomed)
            _vk.FreeMemory(_device, memory, null);

        return released;
    }

    /// <summary>
    ///     An account of what the heaps hold, for the application log.
    /// </summary>
    public string Describe()
    {
        var builder = new StringBuilder();
        lock (_gate)
        {
            var memory = _memoryProperties;
            for (int t = 0; t < (int)memory.MemoryTypeCount; t++)
            {
                // Types with no live allocations are left out of the summary.
                if (_allocatedCount[t] == 0) continue;
                var flags = memory.MemoryTypes[t].PropertyFlags;
                builder.Append(CultureInfo.InvariantCulture,
                    $"  type {t} (heap {memory.MemoryTypes[t].HeapIndex}, {Describe(flags)}): " +
                    $"{Mib(_allocatedBytes[t])} in {_allocatedCount[t]} block(s), " +
                    $"{Mib(_pooledBytesByType[t])} of it pooled in {_pooledCountByType[t]}\n");
            }

            int blocks = 0;
            foreach (var all in _slabs.Values)
                blocks += all.Count;
            builder.Append(CultureInfo.InvariantCulture,
                $"  shared blocks: {blocks} of {Mib((long)SlabBytes)}, " +
                $"{_slabSlotsUsed} small resource(s) in {Mib(_slabBytesUsed)} of them\n");

            builder.Append(CultureInfo.InvariantCulture,
                $"  pool: {Mib(_pooledDeviceBytes)} device-local (cap {Mib(_maxPooledBytes)}), " +
                $"{Mib(_pooledHostBytes)} host-visible (cap {Mib(MaxPooledHostBytes)}); " +
                $"{_poolHits} hit(s), {_poolMisses} miss(es), {_driverFrees} freed to the driver");
        }

        return builder.ToString();
    }

    public unsafe void Dispose()
    {
        // This check runs outside the lock, so two racing callers may both enter; the flag set
        // inside the lock keeps Free from shelving anything after that.
        if (_disposed) return;
        lock (_gate)
        {
            _disposed = true;
            // Freeing happens under the lock here, unlike the trim paths, so no concurrent Free
            // can shelve a block while the shelves are being emptied.
            foreach (var stack in _free.Values)
                while (stack.Count > 0) _vk.FreeMemory(_device, stack.Pop(), null);
            _free.Clear();
            // Shared blocks are freed even if slots are still in use; any allocation still holding
            // a slot then refers to memory that has been released.
            foreach (var blocks in _slabs.Values)
                foreach (var block in blocks)
                    _vk.FreeMemory(_device, block.Memory, null);
            _slabs.Clear();
            _shapes.Clear();
            _pooledDeviceBytes = 0;
            _pooledHostBytes = 0;
        }
    }

    internal readonly record struct SlabKey(uint TypeIndex, bool Addressable, VulkanResourceKind Kind, ulong Slot);

    private readonly record struct PoolKey(uint TypeIndex, ulong Size, bool Addressable);

    /// <summary>
    ///     One shared block: a single device allocation carved into equal slots, each handed to
    ///     one resource and given back when that resource is released.
    /// </summary>
    internal sealed class Slab
    {
        public Slab(SlabKey key, DeviceMemory memory, int slots)
        {
            Key = key;
            Memory = memory;
            // Slots are pushed in reverse so the first Pop returns slot 0 and blocks fill from the
            // start.
            for (int slot = slots - 1; slot >= 0; slot--)
                Free.Push(slot);
        }

        public SlabKey Key { get; }
        public DeviceMemory Memory { get; }
        public Stack<int> Free { get; } = new();
        public int Used { get; set; }
    }

    private bool IsHostVisible(uint typeIndex)
    {
        var types = _memoryProperties.MemoryTypes;
        return (types[(int)typeIndex].PropertyFlags & MemoryPropertyFlags.HostVisibleBit) != 0;
    }

    private bool HasRoomFor(in PoolKey key)
    {
        if (!IsHostVisible(key.TypeIndex))
            return _pooledDeviceBytes + (long)key.Size <= _maxPooledBytes;
        return _pooledHostBytes + (long)key.Size <= MaxPooledHostBytes;
    }

    private void Pool(in PoolKey key)
    {
        if (IsHostVisible(key.TypeIndex)) _pooledHostBytes += (long)key.Size;
        else _pooledDeviceBytes += (long)key.Size;

        // The per-type figures shadow the two totals so Describe can break the pool down by memory
        // type; Pool and Unpool must always be paired.
        _pooledBytesByType[key.TypeIndex] += (long)key.Size;
        _pooledCountByType[key.TypeIndex]++;
    }

    private void Unpool(in PoolKey key)
    {
        if (IsHostVisible(key.TypeIndex)) _pooledHostBytes -= (long)key.Size;
        else _pooledDeviceBytes -= (long)key.Size;

        _pooledBytesByType[key.TypeIndex] -= (long)key.Size;
        _pooledCountByType[key.TypeIndex]--;
    }

    private void ForgetShape(DeviceMemory memory, in PoolKey key)
    {
        _shapes.Remove(memory.Handle);
        // Forgetting a shape also removes the block from the allocated totals, so it must run
        // exactly once for each block that leaves the allocator.
        _allocatedBytes[key.TypeIndex] -= (long)key.Size;
        _allocatedCount[key.TypeIndex]--;
        _driverFrees++;
    }

    private static string Mib(long bytes) =>
        string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024.0):F1} MiB");

    private static string Describe(MemoryPropertyFlags flags)
    {
        var parts = new List<string>();
        if ((flags & MemoryPropertyFlags.DeviceLocalBit) != 0) parts.Add("device-local");
        if ((flags & MemoryPropertyFlags.HostVisibleBit) != 0) parts.Add("host-visible");
        if ((flags & MemoryPropertyFlags.HostCachedBit) != 0) parts.Add("cached");
        return parts.Count == 0 ? "none" : string.Join('+', parts);
    }

    /// <summary>
    ///     Selects a memory type index matching the requirements and preferred flags.
    /// </summary>
    public uint FindMemoryType(uint typeBits, MemoryPropertyFlags properties)
    {
        var memoryProperties = _memoryProperties;
        for (uint i = 0; i < memoryProperties.MemoryTypeCount; i++)
        {
            bool isSupported = (typeBits & (1u << (int)i)) != 0;
            // All of the requested flags must be present, but extra flags are allowed; the lowest
            // matching index wins, following the order the driver reports types in.
            bool hasProperties = (memoryProperties.MemoryTypes[(int)i].PropertyFlags & properties) == properties;
            if (isSupported && hasProperties)
                return i;
        }

        throw new GraphicsDeviceException(
            $"No memory type satisfies requirements 0x{typeBits:X} with properties {properties}.");
    }

    /// <summary>
    ///     What every resource the CPU writes into should be allocated as: host-visible and
    ///     coherent, and device-local as well where Resizable BAR is present, so writing straight
    ///     at the card needs no staging copy.
    /// </summary>
    public MemoryPropertyFlags UploadMemoryProperties()
    {
        var properties = MemoryPropertyFlags.HostVisibleBit |
                         MemoryPropertyFlags.HostCoherentBit;
        return ResizableBar ? properties | MemoryPropertyFlags.DeviceLocalBit : properties;
    }

    /// <summary>
    ///     The smallest bucket <see cref="BucketSize" /> produces: any size at or below it rounds
    ///     up to exactly this.
    /// </summary>
    private const ulong SizeGrain = 64 * 1024;

    /// <summary>
    ///     The bits kept below the leading one when a size is bucketed: every bucket costs no more
    ///     than 1/8 more than it asks.
    /// </summary>
    private const int SizeMantissaBits = 3;

    /// <summary>
    ///     Requests larger than this are not sub-allocated: at that size a block holds one resource
    ///     anyway, and large per-resource allocations are the ones resize recreates.
    /// </summary>
    private const ulong MaxSubAllocation = 256 * 1024;

    /// <summary>The smallest slot a block is carved into.</summary>
    private const ulong MinSlot = 1024;

    /// <summary>
    ///     How much device memory each shared block claims at a time.
    /// </summary>
    private const ulong SlabBytes = 4 * 1024 * 1024;

    private long LargestHeapBytes()
    {
        var heaps = _memoryProperties;
        ulong largest = 0;
        for (int i = 0; i < (int)heaps.MemoryHeapCount; i++)
            largest = Math.Max(largest, heaps.MemoryHeaps[i].Size);
        // A card that reports no heaps falls back to the ceiling, so the share applied to it
        // cannot yield zero.
        return largest == 0 ? MaxPooledBytesCeiling : (long)largest;
    }

    /// <summary>
    ///     Rounds a requested size up to a bucket, so differently sized resources share shapes.
    ///     <para />
    ///     Four significant bits, a roughly 12% worst-case waste against the nearest power of two's
    ///     50%. Sizes at or below <see cref="SizeGrain" /> all share the smallest bucket.
    /// </summary>
    internal static ulong BucketSize(ulong size)
    {
        if (size <= SizeGrain)
            return SizeGrain;

        // Four significant bits: the bucket the size rounds into keeps its leading one plus
        // SizeMantissaBits below it.
        int leading = 63 - BitOperations.LeadingZeroCount(size);
        // Sizes at or below SizeGrain have returned already, so the leading bit is at least 16 and
        // the shift is at least 13.
        int shift = Math.Max(0, leading - SizeMantissaBits);
        ulong unit = 1UL << shift;
        // This rounds up to a multiple of the unit. Worked through, 100,000 bytes has its leading
        // bit at 16, so the unit is 8,192 and the result is 106,496, about 6.5% over. 70,000
        // rounds to 73,728.
        return (size + unit - 1) & ~(unit - 1);
    }

    private readonly Dictionary<SlabKey, List<Slab>> _slabs = new();

    private VulkanAllocation TakeSlot(Slab from)
    {
        // Callers ensure the block has a free slot; Pop on an empty stack throws.
        int slot = from.Free.Pop();
        from.Used++;
        _slabSlotsUsed++;
        _slabBytesUsed += (long)from.Key.Slot;
        // The offset is the slot index times the slot size: slot 3 of a 4 KiB shape starts at byte
        // 12,288.
        return new VulkanAllocation(from.Memory, (ulong)slot * from.Key.Slot, from, slot);
    }

    /// <returns>
    ///     The first memory type that is device-local, host-visible and coherent on a heap larger
    ///     than the classic aperture, or null if the card has none.
    /// </returns>
    private uint? FindResizableBarType()
    {
        const MemoryPropertyFlags required = MemoryPropertyFlags.DeviceLocalBit |
                                             MemoryPropertyFlags.HostVisibleBit |
                                             MemoryPropertyFlags.HostCoherentBit;

        var memoryProperties = _memoryProperties;
        for (uint i = 0; i < memoryProperties.MemoryTypeCount; i++)
        {
            var memoryType = memoryProperties.MemoryTypes[(int)i];
            if ((memoryType.PropertyFlags & required) != required)
                continue;

            const ulong classicAperture = 256UL * 1024 * 1024;
            var heap = memoryProperties.MemoryHeaps[(int)memoryType.HeapIndex];
            // A heap of 256 MiB or less is treated as the classic aperture even if its type
            // carries all three flags, so it does not count as Resizable BAR.
            if (heap.Size <= classicAperture)
                continue;

            return i;
        }

        return null;
    }
}
