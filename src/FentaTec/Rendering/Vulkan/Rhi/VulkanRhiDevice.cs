using System.Globalization;
using System.Runtime.InteropServices;
using Silk.NET.Vulkan;
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Vulkan.Interop;
using FentaTec.Rendering.Vulkan.Memory;
using FentaTec.Rendering.Vulkan.RayTracing;
using FentaTec.Rendering.Vulkan.Streamline;
using FentaTec.Rendering.Streamline;
using FentaTec.Shaders;
using Silk.NET.Vulkan.Extensions.EXT;
using Buffer = Silk.NET.Vulkan.Buffer;
using Semaphore = Silk.NET.Vulkan.Semaphore;

namespace FentaTec.Rendering.Vulkan.Rhi;

/// <summary>
/// The device seen through the shared interface: the whole of one Vulkan device, with
/// its queue, its memory arena, and its recorder tied together.
/// </summary>
/// <remarks>
/// This path renders through dynamic rendering rather than through render pass objects.
/// That is a deliberate choice, taken once, for the port: dynamic rendering describes the
/// attachments the frame graph already knows, so it needs no pass objects, no framebuffers
/// built to a geometry, and no second way for a picture to differ between the two backends.
/// It needs Vulkan 1.3 or the dynamic-rendering extension, and a device without either is
/// refused, loudly, rather than served by a slower, hand-maintained path.
/// <para>
/// Resource lifetimes are counted against the retire-and-collect discipline of the graph:
/// anything the device has touched is not freed while the GPU may still be reading it. Where
/// the device has the timeline feature, work is counted on one timeline semaphore; without it,
/// released descriptor sets are held until a full drain.
/// </para>
/// </remarks>
internal sealed partial class VulkanRhiDevice : IRhiDevice
{
    /// <summary>Sets, and descriptors of each type, that one descriptor pool holds.</summary>
    private const int PoolCapacity = 1024;

    /// <summary>Empty pools kept rather than destroyed, so a pool just emptied is not recreated at once.</summary>
    private const int SparePools = 1;

    /// <summary>Device-local memory the trim leaves pooled.</summary>
    private const long TrimmedDevicePoolBytes = 64L * 1024 * 1024;

    private readonly Silk.NET.Vulkan.Vk _vk;
    private readonly VulkanDevice _device;
    private readonly VulkanAllocator _allocator;
    private readonly VulkanCommands _commands;

    /// <summary>
    /// The descriptor pool new sets are allocated from. Sets are freed back to the pool
    /// they came from, and a pool's capacity is finite, so further pools are opened as needed.
    /// </summary>
    private DescriptorPoolState _pool;
    private bool _disposed;
    private readonly VulkanRhiAccelerationStructures? _accelerationStructures;
    private readonly List<(DescriptorPoolState Pool, DescriptorSet Set, ulong Signal)> _setFrees = [];

    /// <summary>
    /// Every live pool, so a set is freed back to its own pool and an empty pool can be
    /// destroyed once none of its sets are still in use.
    /// </summary>
    private readonly List<DescriptorPoolState> _pools = [];

    private VulkanSwapchain? _swapchain;
    private uint _imageIndex;
    private int _frameSlot;
    private bool _inFrame;
    private bool _acquireWaited;
    private readonly List<CommandBuffer> _pending = [];

    // Per frame slot: the offscreen targets, the acquire semaphores and the in-flight fences.
    private VulkanRhiTexture[] _offscreen = [];
    private Semaphore[] _acquired = [];
    private Semaphore[] _presentable = [];
    private Fence[] _inFlight = [];
    private VulkanRhiTexture[] _frameTextures = [];

    private StreamlineSession? _streamline;
    private VulkanStreamlineAdapter? _streamlineAdapter;
    private Semaphore _frameWait;
    private ulong _frameWaitValue;

    public unsafe IRhiBindGroup CreateBindGroup(RhiBindGroupDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        var layout = (VulkanRhiBindGroupLayout)descriptor.Layout;
        var set = Allocate(layout.Handle);

        // Everything the set refers to, kept alive until the set itself is released: a
        // bind group holds these references for exactly that long, no longer.
        var textures = new List<(VulkanRhiTexture, bool StorageImage)>();
        var buffers = new List<VulkanRhiBuffer>();
        var writes = new WriteDescriptorSet[descriptor.Entries.Count];
        var bufferInfos = new DescriptorBufferInfo[descriptor.Entries.Count];
        var imageInfos = new DescriptorImageInfo[descriptor.Entries.Count];
        var accelerationHandles = new Silk.NET.Vulkan.AccelerationStructureKHR[descriptor.Entries.Count];
        var accelerationWrites = new WriteDescriptorSetAccelerationStructureKHR[descriptor.Entries.Count];
        // The info arrays are pinned for the whole loop and the update, because each write stores
        // a raw pointer into them that vkUpdateDescriptorSets reads later.
        fixed (DescriptorBufferInfo* bufferInfosPtr = bufferInfos)
        fixed (DescriptorImageInfo* imageInfosPtr = imageInfos)
        fixed (Silk.NET.Vulkan.AccelerationStructureKHR* accelPtr = accelerationHandles)
        fixed (WriteDescriptorSetAccelerationStructureKHR* accelWritePtr = accelerationWrites)
        {
            for (var i = 0; i < writes.Length; i++)
            {
                var entry = descriptor.Entries[i];
                var slot = Declared(layout, entry.Binding);
                writes[i] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = set,
                    DstBinding = (uint)entry.Binding,
                    DescriptorCount = 1,
                    DescriptorType = VulkanRhiTranslation.BindingType(slot.Type, slot.HasDynamicOffset),
                };

                if (entry.Buffer is VulkanRhiBuffer buffer)
                {
                    buffers.Add(buffer);
                    bufferInfos[i] = new DescriptorBufferInfo
                    {
                        Buffer = buffer.Buffer.Handle,
                        Offset = slot.HasDynamicOffset ? 0u : entry.Offset,
                        Range = entry.Size > 0 ? entry.Size : buffer.SizeInBytes - entry.Offset,
                    };
                    writes[i].PBufferInfo = bufferInfosPtr + i;
                }
                else if (entry.TextureView is VulkanRhiTextureView view)
                {
                    // Only write-only storage views are flagged here. The flag travels with the
                    // texture reference into the bind group.
                    var storage = slot is { Type: RhiBindingType.StorageTexture, StorageAccess: RhiStorageAccess.WriteOnly };
                    textures.Add((view.Owner, storage));
                    imageInfos[i] = new DescriptorImageInfo
                    {
                        ImageView = view.Handle,
                        // One transition in a frame: storage images live in GENERAL the
                        // whole time, recorded once when the encoder opens.
                        ImageLayout = ImageLayout.General,
                    };
                    writes[i].PImageInfo = imageInfosPtr + i;
                }
                else if (entry.Sampler is VulkanRhiSampler sampler)
                {
                    // A sampler-only entry leaves the image view and layout at their defaults.
                    imageInfos[i] = new DescriptorImageInfo { Sampler = sampler.Handle };
                    writes[i].PImageInfo = imageInfosPtr + i;
                }
                else if (entry.AccelerationStructure is VulkanRhiAccelerationStructure acceleration)
                {
                    accelerationHandles[i] = acceleration.Handle;
                    accelerationWrites[i] = new WriteDescriptorSetAccelerationStructureKHR
                    {
                        SType = StructureType.WriteDescriptorSetAccelerationStructureKhr,
                        AccelerationStructureCount = 1,
                        PAccelerationStructures = accelPtr + i,
                    };
                    // An acceleration-structure write carries its handle in the pNext chain, not
                    // in a buffer or image info, so only PNext is set on this write.
                    writes[i].PNext = accelWritePtr + i;
                }
                else
                {
                    // Thrown after the set has been allocated from the pool, and that set is not
                    // handed back on this path.
                    throw new GraphicsDeviceException(
                        $"The bind group '{descriptor.Label}' has nothing to bind at binding {entry.Binding}.");
                }
            }

            fixed (WriteDescriptorSet* writesPtr = writes)
            {
                _vk.UpdateDescriptorSets(_device.Device, (uint)writes.Length, writesPtr, 0, null);
            }
        }

        // The bind group records the current pool, which is the pool Allocate used, so that its
        // release frees the set back to the pool it came from.
        return new VulkanRhiBindGroup(set, descriptor.Label, textures, buffers, this, _pool);
    }

    public unsafe IRhiCommandEncoder CreateCommandEncoder(string label = "")
    {
        ThrowIfDisposed();
        var cmd = _commands.AllocatePrimary(1)[0];
        var begin = new CommandBufferBeginInfo
        {
            SType = StructureType.CommandBufferBeginInfo,
            Flags = CommandBufferUsageFlags.OneTimeSubmitBit,
        };
        VkCheck.Ok(_vk.BeginCommandBuffer(cmd, &begin), "vkBeginCommandBuffer");
        _device.Checkpoint(cmd, VulkanCheckpointMarkers.Label($"start of '{label}'"));
        return new VulkanRhiCommandEncoder(this, _vk, cmd, label);
    }

    public void Submit(ReadOnlySpan<IRhiCommandBuffer> commands)
    {
        ThrowIfDisposed();
        if (commands.Length == 0)
        {
            return;
        }

        // The ticket this submission will signal, named before it goes out: everything
        // downstream waits for a number, and the writer is recorded now.
        var ticket = _signalled + 1;
        var handles = new CommandBuffer[commands.Length];
        for (var i = 0; i < commands.Length; i++)
        {
            var buffer = (VulkanRhiCommandBuffer)commands[i];
            handles[i] = buffer.Handle;
            // Each buffer this work writes is stamped with the ticket, so a readback or wait can
            // gate on exactly the submission that wrote it.
            foreach (var written in buffer.Written)
            {
                written.WriteTicket = ticket;
            }
        }
        SubmitOrHold(handles);
    }

    public IRhiReadback ReadBuffer(IRhiBuffer buffer, ulong offset = 0, ulong sizeInBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ThrowIfDisposed();
        var vulkan = (VulkanRhiBuffer)buffer;
        // A size of zero means from the offset to the end of the buffer.
        var size = sizeInBytes > 0 ? sizeInBytes : buffer.SizeInBytes - offset;

        // Queued but unsubmitted uploads into this buffer are drained first, so a
        // readback enqueued right after them sees the data.
        FlushUploads();
        // Outside a frame, the flush just before this has already submitted the pending upload, so
        // the write ticket it took is the one the readback waits for.
        return new VulkanRhiReadback(this, vulkan, offset, size, vulkan.WriteTicket);
    }

    /// <summary>
    /// Copies a finished submission's buffer onto the host, after the callback-driven
    /// wait has already established that its fence signalled.
    /// </summary>
    internal static byte[] ReadFinished(VulkanRhiBuffer buffer, ulong offset, ulong size)
    {
        var bytes = new byte[size];
        ReadHostVisible(buffer.Buffer, offset, bytes);
        return bytes;
    }

    /// <summary>
    /// Synchronous readback: drains every retained submission first, because it must
    /// return bytes, not a promise of them. Reserved for work nothing else is waiting
    /// on; the statistics path takes <see cref="ReadBuffer"/> instead.
    /// </summary>
    internal unsafe byte[] ReadBack(VulkanRhiBuffer buffer, ulong offset, ulong size)
    {
        FlushUploads();
        // The wait result is not checked. ReleaseFinishedLoose then reclaims every loose
        // submission whose fence has now signalled.
        _vk.DeviceWaitIdle(_device.Device);   // every retained upload has now been written to the buffer
        ReleaseFinishedLoose();
        var bytes = new byte[size];
        if (buffer.Buffer.HostVisible)
        {
            ReadHostVisible(buffer.Buffer, offset, bytes);
            return bytes;
        }

        // A device-local buffer cannot be mapped, so it is copied into a temporary host-coherent
        // buffer through one blocking single-time submission. The using releases that buffer once
        // the bytes are read.
        using var staging = new VulkanBuffer(_vk, _device, _allocator, size, BufferUsageFlags.TransferDstBit,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit, false);
        var source = buffer.Buffer.Handle;
        var destination = staging.Handle;
        _commands.SingleTime(cmd =>
        {
            var region = new BufferCopy { SrcOffset = offset, DstOffset = 0, Size = size };
            _vk.CmdCopyBuffer(cmd, source, destination, 1, &region);
        });
        ReadHostVisible(staging, 0, bytes);
        return bytes;
    }

    /// <summary>
    /// Copies bytes out of a host-visible buffer, reading its persistent mapping directly
    /// where the allocation has one.
    /// </summary>
    private static unsafe void ReadHostVisible(VulkanBuffer buffer, ulong offset, Span<byte> destination)
    {
        if (buffer.PersistentlyMapped)
        {
            // The persistent mapping is read in place at the given offset. The caller must keep
            // offset plus length within the buffer.
            new ReadOnlySpan<byte>((byte*)buffer.MappedPointer + offset, destination.Length).CopyTo(destination);
            return;
        }

        buffer.Read<byte>(destination);
    }

    private static RhiBindGroupLayoutEntry Declared(VulkanRhiBindGroupLayout layout, int binding)
    {
        foreach (var entry in layout.Entries)
        {
            if (entry.Binding == binding)
            {
                return entry;
            }
        }

        throw new GraphicsDeviceException(
            $"The layout '{layout.Label}' has no binding {binding}, so nothing can be bound there.");
    }

    private DescriptorSet Allocate(DescriptorSetLayout layout)
    {
        // Reclaiming finished frees first lowers the Live counts that the room checks below rely
        // on.
        ReleaseFinishedSets();
        // The Live counter is the device's own count of sets handed out from this pool. It is
        // compared with MaxSets, which CreatePool sets to PoolCapacity.
        if (_pool is null || _pool.Live >= PoolCapacity)
        {
            UsePoolWithRoom();
        }

        // A fragmented pool can refuse even when the counter says there is room; a fresh
        // pool retries once, then the failure is real and loud.
        var result = TryAllocate(_pool, layout, out var set);
        // Only these two results are retried, and only once, on a new pool. Any other failure, or
        // a second failure, reaches VkCheck.
        if (result is Result.ErrorOutOfPoolMemory or Result.ErrorFragmentedPool)
        {
            OpenPool();
            result = TryAllocate(_pool, layout, out set);
        }

        VkCheck.Ok(result, "vkAllocateDescriptorSets");
        // Counted only after a successful allocation. VkCheck throws on failure, so a refused set
        // never raises Live.
        _pool.Live++;
        return set;
    }

    private unsafe Result TryAllocate(DescriptorPoolState pool, DescriptorSetLayout layout, out DescriptorSet set)
    {
        var layouts = layout;
        var allocate = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = pool.Handle,
            DescriptorSetCount = 1,
            PSetLayouts = &layouts,
        };
        DescriptorSet allocated;
        var result = _vk.AllocateDescriptorSets(_device.Device, &allocate, &allocated);
        set = allocated;
        return result;
    }

    /// <summary>
    /// The least-used pool that is less than half full, or a new one when there is none.
    /// </summary>
    private void UsePoolWithRoom()
    {
        DescriptorPoolState? best = null;
        foreach (var candidate in _pools)
        {
            // A pool counts as having room only below 512 live sets (1024 − 512). Fuller pools are
            // skipped, so a reused pool has at least half its capacity free.
            if (candidate.Live >= PoolCapacity - 512)
            {
                continue;
            }

            // Among the pools with room, the one with the fewest live sets is chosen, which lets
            // the fuller ones drain toward empty and be destroyed.
            if (best is null || candidate.Live < best.Live)
            {
                best = candidate;
            }
        }

        if (best is null)
        {
            OpenPool();
            return;
        }

        _pool = best;
    }

    /// <summary>
    /// A new pool, for when every pool the device has is out of room. The old one stays
    /// listed: its sets are still referenced by recorded, unfinished command buffers, and
    /// it is destroyed only once all of them are free.
    /// </summary>
    private void OpenPool()
    {
        _pool = new DescriptorPoolState(CreatePool());
        _pools.Add(_pool);
    }

    /// <summary>
    /// Releases one bind group's set. Its handle may still appear in a recorded, not
    /// finished command buffer, so the free is held until the GPU is done rather than
    /// taken out of a pool a running frame still names.
    /// </summary>
    internal void ReleaseSet(DescriptorPoolState pool, DescriptorSet set)
    {
        // After disposal the free list has been cleared and the pools destroyed, so a late release
        // is dropped rather than queued against a destroyed pool.
        if (_disposed)
        {
            return;   // the pool is destroyed with the device, which frees its sets
        }

        // Tagged with the ticket of the next submission, because any command buffer recorded so
        // far that may still use the set goes out no earlier than that submission.
        _setFrees.Add((pool, set, _signalled + 1));
    }

    /// <summary>
    /// Frees the sets the GPU has finished with, or every held set when
    /// <paramref name="all"/> is set, then destroys pools left empty beyond the spare.
    /// </summary>
    private unsafe void ReleaseFinishedSets(bool all = false)
    {
        if (_setFrees.Count == 0)
        {
            return;
        }

        // With all set, every signal counts as reached. Otherwise only tickets the timeline has
        // passed are freed.
        var reached = all ? ulong.MaxValue : CompletedValue;
        var kept = 0;
        for (var i = 0; i < _setFrees.Count; i++)
        {
            var (pool, set, signal) = _setFrees[i];
            // Without the timeline the signal cannot be read, so a free waits for a full drain.
            if (signal > reached || (!HasTimeline && !all))
            {
                _setFrees[kept++] = _setFrees[i];
                continue;
            }

            // A destroyed pool already took its sets with it, so freeing into it would name a dead
            // handle. The Live count of such a pool no longer matters.
            if (!pool.Destroyed)
            {
                var s = set;
                _vk.FreeDescriptorSets(_device.Device, pool.Handle, 1, &s);
                pool.Live--;
            }
        }
        _setFrees.RemoveRange(kept, _setFrees.Count - kept);

        DestroySparePools();
    }

    /// <summary>
    /// Destroys pools whose sets are all free, keeping one spare so a
    /// just-emptied pool is not thrown away the instant the current one fills.
    /// </summary>
    private unsafe void DestroySparePools()
    {
        var kept = 0;
        // Walks from the end so that RemoveAt does not shift the pools still to be visited.
        for (var i = _pools.Count - 1; i >= 0; i--)
        {
            var pool = _pools[i];
            if (pool.Live > 0)
            {
                continue;
            }

            // The current pool is never destroyed, even when empty, because it is still where the
            // next set is allocated from. It also counts toward the one spare.
            if (kept < SparePools || ReferenceEquals(pool, _pool))
            {
                kept++;
                continue;
            }

            _vk.DestroyDescriptorPool(_device.Device, pool.Handle, null);
            pool.Destroyed = true;
            _pools.RemoveAt(i);
        }
    }

    private unsafe DescriptorPool CreatePool()
    {
        // Acceleration structures get a share of their own where the device has them;
        // elsewhere the slot goes to samplers.
        const uint rtBudget = 1024;

        Span<DescriptorPoolSize> sizes =
        [
            new(DescriptorType.UniformBuffer, PoolCapacity),
            new(DescriptorType.UniformBufferDynamic, PoolCapacity),
            new(DescriptorType.StorageBuffer, PoolCapacity),
            new(DescriptorType.StorageBufferDynamic, PoolCapacity),
            new(DescriptorType.SampledImage, PoolCapacity),
            new(DescriptorType.StorageImage, PoolCapacity),
            new(DescriptorType.Sampler, PoolCapacity),
            new(_device.Capabilities.AccelerationStructure
                ? DescriptorType.AccelerationStructureKhr
                : DescriptorType.Sampler, rtBudget),
        ];

        fixed (DescriptorPoolSize* sizesPtr = sizes)
        {
            var create = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                // Sets are freed one at a time, as the bind groups holding them are released.
                Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
                PoolSizeCount = (uint)sizes.Length,
                PPoolSizes = sizesPtr,
                MaxSets = PoolCapacity,
            };
            VkCheck.Ok(_vk.CreateDescriptorPool(_device.Device, &create, null, out var pool), "vkCreateDescriptorPool");
            return pool;
        }
    }

    /// <summary>What the device can do, for the shared pipelines to ask before going further.</summary>
    private static RhiFeatures ReadFeatures(VulkanDevice device) => new(
        RayQuery: device.Capabilities.RayQuery,
        TimestampQuery: device.Selection.Properties.Limits.TimestampComputeAndGraphics,
        // Linear filtering of 32-bit float textures is a format property; depth clamp and a first
        // instance in indirect draws are features this device is not created with.
        Float32Filterable: device.Vk.GetPhysicalDeviceFormatProperties(device.PhysicalDevice, Format.R32Sfloat)
            .OptimalTilingFeatures.HasFlag(FormatFeatureFlags.SampledImageFilterLinearBit),
        DepthClamp: false,
        IndirectFirstInstance: false,
        TextureCompressionBc: device.Capabilities.TextureCompressionBc,
        MultiDrawIndirect: device.Capabilities.MultiDrawIndirect);

    /// <summary>The highest sample count among <paramref name="flags"/>, up to eight.</summary>
    private static int SampleCount(SampleCountFlags flags)
    {
        if (flags.HasFlag(SampleCountFlags.Count8Bit))
        {
            return 8;
        }

        if (flags.HasFlag(SampleCountFlags.Count4Bit))
        {
            return 4;
        }

        return flags.HasFlag(SampleCountFlags.Count2Bit) ? 2 : 1;
    }

    public RhiLimits Limits { get; }

    public string AdapterName { get; }
    public string ApiName => "Vulkan";
    public double TimestampPeriodNanoseconds => _device.Selection.Properties.Limits.TimestampPeriod;
    public RhiFeatures Features { get; }

    // Shaders are built as SPIR-V for this device.
    public ShaderTarget ShaderTarget => ShaderTarget.Spirv;

    public IRhiAccelerationStructures? AccelerationStructures => _accelerationStructures;

    internal VulkanRhiAccelerationStructures? VulkanAccelerationStructures => _accelerationStructures;

    // Staging chunks are 4 MiB and shared by many uploads, not allocated per upload. Spare
    // chunks are recycled rather than freed, and their pool is capped; pending uploads are
    // submitted once they reach 64 MiB.
    private const ulong StagingChunkBytes = 4u * 1024u * 1024u;
    private const ulong MaxPendingUploadBytes = 64ul * 1024u * 1024u;
    private const int MaxFreeStagingChunks = 8;
    private CommandBuffer _upload;
    private ulong _uploadChunkUsed;
    private ulong _uploadBytes;
    private readonly List<VulkanBuffer> _freeStaging = [];
    private readonly List<VulkanBuffer> _uploadChunks = [];
    private readonly HashSet<ulong> _uploadTargets = [];
    private readonly HashSet<ulong> _uploadBuffers = [];
    private readonly HashSet<ulong> _uploadImages = [];
    private readonly List<IDisposable> _uploadDeferred = [];
    private readonly List<IDisposable> _pendingDeferred = [];
    private List<IDisposable>[] _slotDeferred = [];
    private readonly List<VulkanBuffer> _pendingStaging = [];
    private List<CommandBuffer>[] _slotCommands = [];
    private List<VulkanBuffer>[] _slotStaging = [];

    private Semaphore _timeline;
    private ulong _signalled;

    /// <summary>
    /// Submissions made outside a frame slot, oldest first. Their command buffers, staging
    /// chunks and deferred destructions are reclaimed only once their fence has signalled,
    /// because a recorded command may still refer to them until then.
    /// </summary>
    private readonly List<LooseSubmission> _loose = [];

    /// <summary>A submission made outside a frame, or a drained upload, awaiting its fence.</summary>
    private sealed record LooseSubmission(
        Fence Fence, List<CommandBuffer> Commands, List<VulkanBuffer> Staging, List<IDisposable> Deferred);

    public VulkanRhiDevice(Vk vk, VulkanDevice device, VulkanAllocator allocator, VulkanCommands commands, IFentaTecLogger logger, VulkanInstance? instance = null)
    {
        ArgumentNullException.ThrowIfNull(vk);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(allocator);
        ArgumentNullException.ThrowIfNull(commands);
        ArgumentNullException.ThrowIfNull(logger);
        _vk = vk;
        _device = device;
        _allocator = allocator;
        _commands = commands;
        // Pending uploads go out before any one-off submission, so its work sees them.
        _commands.BeforeOneOffSubmit = SubmitPendingUploads;
        Features = ReadFeatures(device);
        Limits = ReadLimits(device);
        AdapterName = device.Selection.Name;
        // The timeline is created before the ray-tracing check below, which requires HasTimeline.
        CreateTimeline();

        PassLabels = instance?.PassLabels;
        // Acceleration structures are offered only with an instance, a timeline, ray query and the
        // acceleration-structure capability all present; otherwise the property stays null.
        if (instance is not null && HasTimeline && device.Capabilities.RayQuery && device.Capabilities.AccelerationStructure)
        {
            _accelerationStructures = new VulkanRhiAccelerationStructures(vk, new VulkanRayTracingApi(instance, device), device, allocator);
        }
    }

    public ulong LastSubmittedValue => _signalled;

    public unsafe ulong CompletedValue
    {
        get
        {
            // Without a timeline, everything submitted is reported as completed.
            // ReleaseFinishedSets compensates by holding frees until a full drain.
            if (!HasTimeline)
            {
                return _signalled;
            }

            ulong value = 0;
            _vk.GetSemaphoreCounterValue(_device.Device, _timeline, &value);
            return value;
        }
    }

    public VulkanDevice Device => _device;

    /// <summary>Pass labels for capture tools, when validation-free labelling is available.</summary>
    public ExtDebugUtils? PassLabels { get; }

    public IRhiBuffer CreateBuffer(in RhiBufferDescriptor descriptor)
    {
        ThrowIfDisposed();
        // The acceleration-structure usage bit is dropped on devices without the feature, so a
        // buffer requesting it is still created there.
        var usage = _device.Capabilities.AccelerationStructure
                                 ? descriptor.Usage
                                 : descriptor.Usage & ~RhiBufferUsage.RayTracingInput;
        // Memory type: device-local when no host access is needed; the allocator's upload memory
        // for vertex-only buffers; host-visible coherent memory otherwise.
        var properties = !VulkanRhiTranslation.NeedsHostVisibleMemory(usage)
                             ? MemoryPropertyFlags.DeviceLocalBit
                             : usage.HasFlag(RhiBufferUsage.Vertex) && !usage.HasFlag(RhiBufferUsage.Storage)
                                 ? _allocator.UploadMemoryProperties()
                                 : MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit;
        // A storage buffer's shader handle is its device address, so it is created addressable
        // where the device offers buffer device addresses.
        var addressed = usage.HasFlag(RhiBufferUsage.Storage) && _device.Capabilities.BufferDeviceAddress;
        var buffer = new VulkanBuffer(_vk, _device, _allocator, descriptor.SizeInBytes,
            VulkanRhiTranslation.BufferUsage(usage) | (addressed ? BufferUsageFlags.ShaderDeviceAddressBit : 0), properties,
            VulkanRhiTranslation.NeedsHostVisibleMemory(descriptor.Usage));
        return new VulkanRhiBuffer(buffer, in descriptor)
        {
            Owner = this,
            ShaderHandle = addressed ? buffer.DeviceAddress : 0,
        };
    }

    public unsafe IRhiTexture CreateTexture(in RhiTextureDescriptor descriptor)
    {
        ThrowIfDisposed();
        var depth = descriptor.Format.IsDepth();
        // A 3D texture puts DepthOrArrayLayers into the extent depth with one layer; any other
        // dimension uses it as the layer count with depth 1. Every size is clamped to at least 1.
        var volume = descriptor.Dimension == RhiTextureViewDimension.Texture3D;
        var create = new ImageCreateInfo
        {
            SType = StructureType.ImageCreateInfo,
            ImageType = VulkanRhiTranslation.TextureDimension(descriptor.Dimension),
            Format = VulkanRhiTranslation.TextureFormat(descriptor.Format),
            Extent = new Extent3D((uint)Math.Max(1, descriptor.Width), (uint)Math.Max(1, descriptor.Height),
                volume ? (uint)Math.Max(1, descriptor.DepthOrArrayLayers) : 1),
            MipLevels = (uint)Math.Max(1, descriptor.MipLevelCount),
            ArrayLayers = volume ? 1u : (uint)Math.Max(1, descriptor.DepthOrArrayLayers),
            Samples = (SampleCountFlags)Math.Max(1, descriptor.SampleCount),
            Tiling = ImageTiling.Optimal,
            Usage = VulkanRhiTranslation.TextureUsage(descriptor.Usage, depth),
            SharingMode = SharingMode.Exclusive,
            InitialLayout = ImageLayout.Undefined,
        };
        if (descriptor.Dimension == RhiTextureViewDimension.Cube)
        {
            create.Flags = ImageCreateFlags.CreateCubeCompatibleBit;
        }

        VkCheck.Ok(_vk.CreateImage(_device.Device, &create, null, out var image), "vkCreateImage");
        _vk.GetImageMemoryRequirements(_device.Device, image, out var requirements);
        var allocation = _allocator.AllocateResource(in requirements, MemoryPropertyFlags.DeviceLocalBit,
            FentaTec.Rendering.Vulkan.Memory.VulkanResourceKind.Image);
        VkCheck.Ok(_vk.BindImageMemory(_device.Device, image, allocation.Memory, allocation.Offset),
            "vkBindImageMemory");

        var texture = new VulkanRhiTexture(_vk, _device.Device, _allocator, image, allocation, in descriptor, owned: true)
        {
            Owner = this,
        };
        // The transition is recorded into the pending upload, so the texture reaches the general
        // layout only when that upload is submitted.
        QueueInitialTransition(texture);
        return texture;
    }

    public unsafe IRhiShaderModule CreateShaderModule(in RhiShaderModuleDescriptor descriptor)
    {
        ThrowIfDisposed();
        // A variant with an empty name falls back to the default variant.
        var variant = string.IsNullOrEmpty(descriptor.Variant.Name)
            ? ShaderVariant.Default
            : descriptor.Variant;
        var spirv = FentaTec.Shaders.ShaderCatalog.GetSpirv(descriptor.Module, variant);
        var bytes = spirv.Span;
        fixed (byte* code = bytes)
        {
            var create = new ShaderModuleCreateInfo
            {
                SType = StructureType.ShaderModuleCreateInfo,
                CodeSize = (nuint)bytes.Length,
                PCode = (uint*)code,
            };
            VkCheck.Ok(_vk.CreateShaderModule(_device.Device, &create, null, out var module), "vkCreateShaderModule");
            return new VulkanRhiShaderModule(_vk, _device.Device, module,
                descriptor.Label.Length > 0 ? descriptor.Label : descriptor.Module.ToString());
        }
    }

    public unsafe IRhiComputePipeline CreateComputePipeline(RhiComputePipelineDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        using var entry = new Utf8String(descriptor.Compute.EntryPoint);
        using var specialization = new VulkanSpecialization(descriptor.Compute.Constants);
        // The info struct lives on the stack of this method, so the pointer Describe returns stays
        // valid through the vkCreateComputePipelines call below.
        SpecializationInfo info;
        var create = new ComputePipelineCreateInfo
        {
            SType = StructureType.ComputePipelineCreateInfo,
            Layout = ((VulkanRhiPipelineLayout)descriptor.Layout).Handle,
            Stage = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.ComputeBit,
                Module = ((VulkanRhiShaderModule)descriptor.Compute.Module).Handle,
                PName = entry.Pointer,
                PSpecializationInfo = specialization.Describe(&info),
            },
        };
        VkCheck.Ok(_vk.CreateComputePipelines(_device.Device, _device.PipelineCache, 1, &create, null, out var pipeline),
            "vkCreateComputePipelines");
        return new VulkanRhiComputePipeline(_vk, _device.Device, pipeline, descriptor.Layout, descriptor.Label);
    }

    /// <summary>
    /// A query pool. A timestamp pool is refused on a device that cannot time stages,
    /// with an answer that says so rather than Vulkan's less specific one.
    /// </summary>
    public unsafe IRhiQuerySet CreateQuerySet(in RhiQuerySetDescriptor descriptor)
    {
        ThrowIfDisposed();
        if (descriptor.Type == RhiQueryType.Timestamp && !Features.TimestampQuery)
        {
            throw new GraphicsDeviceException(
                "This device does not offer timestamp queries, so a stage cannot be timed on it.");
        }

        var create = new QueryPoolCreateInfo
        {
            SType = StructureType.QueryPoolCreateInfo,
            QueryType = VulkanRhiTranslation.QueryType(descriptor.Type),
            QueryCount = (uint)descriptor.Count,
        };
        VkCheck.Ok(_vk.CreateQueryPool(_device.Device, &create, null, out var pool), "vkCreateQueryPool");
        return new VulkanRhiQuerySet(_vk, _device.Device, pool, in descriptor);
    }

    /// <summary>
    /// Writes a host-visible buffer directly; any other buffer is uploaded through a
    /// staging buffer and a copy, because device-local memory is not host-visible.
    /// </summary>
    public void WriteBuffer(IRhiBuffer buffer, ulong offset, ReadOnlySpan<byte> data)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ThrowIfDisposed();
        var vulkan = (VulkanRhiBuffer)buffer;
        if (vulkan.Buffer.HostVisible)
        {
            vulkan.Buffer.WriteAt(offset, data);
            return;
        }

        QueueUpload(vulkan.Buffer.Handle, offset, data);
    }

    /// <summary>
    /// Uploads through a staging buffer and a copy, which is what a device-local image
    /// needs: host access to its memory is not how anything gets there.
    /// </summary>
    public void WriteTexture<T>(in RhiTextureRegion destination, ReadOnlySpan<T> data, int bytesPerRow, in RhiExtent3D size)
        where T : unmanaged
    {
        ThrowIfDisposed();
        var vulkan = (VulkanRhiTexture)destination.Texture;
        var region = destination;
        var copy = new BufferImageCopy
        {
            ImageSubresource = new ImageSubresourceLayers
            {
                AspectMask = vulkan.Aspects,
                MipLevel = (uint)region.MipLevel,
                BaseArrayLayer = (uint)region.Origin.Z,
                LayerCount = vulkan.Dimension == RhiTextureViewDimension.Texture3D ? 1 : (uint)size.DepthOrArrayLayers,
            },
            ImageOffset = new Offset3D(region.Origin.X, region.Origin.Y, 0),
            ImageExtent = new Extent3D((uint)size.Width, (uint)size.Height,
                (uint)(vulkan.Dimension == RhiTextureViewDimension.Texture3D ? size.DepthOrArrayLayers : 1)),
        };

        QueueTextureUpload(vulkan, MemoryMarshal.AsBytes(data), copy, bytesPerRow);
    }

    public void WaitIdle()
    {
        ThrowIfDisposed();
        FlushUploads();
        _vk.DeviceWaitIdle(_device.Device);
        ReleaseFinishedLoose();
        // Inside a frame the held frees are left for the timeline, because command buffers held
        // for the frame have not been submitted yet.
        ReleaseFinishedSets(all: !_inFrame);
    }

    /// <summary>
    /// The device's memory, as one text block: the device's heaps, the allocator's
    /// breakdown, then the descriptor pools and the upload staging.
    /// </summary>
    public string DescribeMemory() =>
        string.Join('\n',
            "Vulkan heaps:", _device.DescribeMemoryBudget(),
            "Vulkan allocations:", _allocator.Describe(),
            string.Create(CultureInfo.InvariantCulture,
                $"  descriptor pools: {_pools.Count}, {_pools.Sum(pool => pool.Live)} live set(s), {_setFrees.Count} waiting to be freed"),
            string.Create(CultureInfo.InvariantCulture,
                $"  upload staging: {_freeStaging.Count} spare chunk(s), {_loose.Count} loose submission(s) in flight"));

    public void TrimMemory()
    {
        ThrowIfDisposed();
        // Only spare chunks are disposed here. Chunks held by slots or loose submissions may still
        // be in use and are left alone.
        foreach (var buffer in _freeStaging)
        {
            buffer.Dispose();
        }
        _freeStaging.Clear();
        ReleaseFinishedSets();

        _allocator.TrimHostVisible();
        // Device-local memory is trimmed down to a budget rather than released outright.
        _allocator.TrimDeviceLocal(TrimmedDevicePoolBytes);
    }

    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The wait comes before any destruction, so nothing still executing refers to the objects
        // freed below. Its result is not checked.
        _vk.DeviceWaitIdle(_device.Device);
        _accelerationStructures?.Dispose();
        DestroySubmissionState();
        DestroyFrameSync();
        foreach (var pool in _pools)
        {
            _vk.DestroyDescriptorPool(_device.Device, pool.Handle, null);
        }
        _pools.Clear();
        _setFrees.Clear();
    }

    /// <summary>
    /// Transitions an image into <paramref name="layout"/> on a recording command
    /// buffer. The tracked layout is what every later barrier names as its old one.
    /// </summary>
    internal unsafe void Transition(CommandBuffer cmd, VulkanRhiTexture texture, ImageLayout layout)
    {
        // The layout the device tracks is the one every barrier names as old, so an equal layout
        // records nothing. The tracked layout must match the image's real layout.
        if (texture.Layout == layout)
        {
            return;
        }

        var barrier = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = texture.Layout,
            NewLayout = layout,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = texture.Image,
            SubresourceRange = new ImageSubresourceRange
            {
                AspectMask = texture.Aspects,
                BaseMipLevel = 0,
                LevelCount = (uint)texture.MipLevelCount,
                BaseArrayLayer = 0,
                LayerCount = (uint)texture.Layers,
            },
            SrcAccessMask = AccessFlags.MemoryWriteBit,
            DstAccessMask = AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit,
        };
        // All-commands to all-commands with full memory access is a coarse but complete
        // dependency, and it covers every mip and layer.
        _vk.CmdPipelineBarrier(cmd, PipelineStageFlags.AllCommandsBit, PipelineStageFlags.AllCommandsBit, 0,
            0, null, 0, null, 1, &barrier);
        texture.Layout = layout;
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Attaches the swapchain this device presents to, and builds the per-frame
    /// synchronisation around it.
    /// </summary>
    public void AttachSwapchain(VulkanSwapchain swapchain)
    {
        ArgumentNullException.ThrowIfNull(swapchain);
        ThrowIfDisposed();
        _swapchain = swapchain;
        CreateFrameSync();
    }

    /// <summary>
    /// The present-source format of whatever this device is rendering to: the swapchain's,
    /// or an offscreen target's once one is attached.
    /// </summary>
    public RhiTextureFormat SurfaceFormat =>
        _offscreen.Length == 0
            ? _swapchain is { } swapchain
                ? VulkanRhiTranslation.TextureFormat(swapchain.Format)
                : RhiTextureFormat.Bgra8Unorm
            : _offscreen[0].Format;

    /// <summary>
    /// Attaches an offscreen target set instead of a swapchain, one target per frame slot.
    /// </summary>
    public void AttachOffscreen(int width, int height, RhiTextureFormat format)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        ReleaseOffscreen();
        CreateFrameSync();
        _offscreen = new VulkanRhiTexture[_inFlight.Length];
        for (var i = 0; i < _offscreen.Length; i++)
        {
            _offscreen[i] = (VulkanRhiTexture)CreateTexture(new RhiTextureDescriptor(
                width, height, format,
                RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled | RhiTextureUsage.CopySource,
                Label: $"offscreen-{i}"));
        }
    }

    /// <summary>The offscreen image at a slot, for copying back once no frame is in flight.</summary>
    public IRhiTexture OffscreenTarget(int index) => _offscreen[index % _offscreen.Length];

    /// <summary>
    /// Takes the next swapchain image, or refuses and says so: an out-of-date answer
    /// means the swapchain must be reconfigured before anything is drawn into it.
    /// </summary>
    public unsafe bool BeginFrame(out RhiFrame frame)
    {
        ThrowIfDisposed();
        frame = default;
        if (_offscreen.Length != 0)
        {
            return BeginOffscreenFrame(out frame);
        }
        // The offscreen path is chosen before the swapchain check, so an offscreen device needs no
        // swapchain.
        var swapchain = _swapchain ?? throw new GraphicsDeviceException("This device has no swapchain, so it presents no frames.");
        if (_inFrame)
        {
            throw new GraphicsDeviceException("A frame is already begun; end it before beginning another.");
        }

        var fence = _inFlight[_frameSlot];
        // The slot's fence proves its previous frame has finished, which is the precondition
        // ReleaseSlot states.
        Checked(_vk.WaitForFences(_device.Device, 1, &fence, true, ulong.MaxValue), "vkWaitForFences");
        // A slot's previous wrapper is released only now: as a frame still alive in the caller
        // it would be a disposed wrapper over an image the swapchain recreated.
        RetireFrameTexture(_frameSlot);
        ReleaseSlot(_frameSlot);

        var acquire = swapchain.AcquireNextImage(_acquired[_frameSlot], out _imageIndex);
        // On an out-of-date result the fence is not reset and no frame opens, so the next
        // BeginFrame waits on the fence that is still signalled and returns immediately.
        if (acquire == Result.ErrorOutOfDateKhr)
        {
            NeedsReconfigure = true;
            return false;
        }
        if (acquire != Result.Success && acquire != Result.SuboptimalKhr)
        {
            VkCheck.Ok(acquire, "vkAcquireNextImageKHR");
        }
        // A suboptimal image is still drawn and presented, but the flag asks for reconfiguration
        // afterwards.
        NeedsReconfigure = acquire == Result.SuboptimalKhr;

        // The fence is reset only once an image is certain; resetting it before a failed acquire
        // would leave it unsignalled, and the next wait on it would never return.
        VkCheck.Ok(_vk.ResetFences(_device.Device, 1, &fence), "vkResetFences");
        var texture = WrapSwapchainImage(swapchain, _imageIndex);
        _frameTextures[_frameSlot] = texture;
        _inFrame = true;
        _acquireWaited = false;   // nothing has written the image yet this frame
        frame = new RhiFrame(texture.View, (int)_imageIndex, _frameSlot);
        return true;
    }

    /// <summary>
    /// Recreates what the frame path depends on: the swapchain first, then the
    /// presentable semaphores its image count decides.
    /// </summary>
    public void ConfigureSurface(int width, int height, bool vsync)
    {
        ThrowIfDisposed();
        if (_offscreen.Length != 0)
        {
            // An offscreen target has no surface; resizing it means rebuilding its
            // targets once nothing in flight still uses the old ones.
            var format = _offscreen[0].Format;
            _vk.DeviceWaitIdle(_device.Device);
            AttachOffscreen(width, height, format);
            return;
        }

        var swapchain = _swapchain ?? throw new GraphicsDeviceException("This device has no swapchain to configure.");
        // Nothing in flight may still use the images; their wrappers are released with them.
        _vk.DeviceWaitIdle(_device.Device);
        for (var i = 0; i < _frameTextures.Length; i++)
        {
            RetireFrameTexture(i);
        }
        swapchain.Recreate(width, height, vsync);
        CreatePresentSemaphores(swapchain.Images.Length);
        NeedsReconfigure = false;
    }

    /// <summary>True once the surface is stale and needs <see cref="ConfigureSurface"/>.</summary>
    public bool NeedsReconfigure { get; private set; }

    /// <summary>
    /// Queues while an encoder holds a frame open, submits otherwise. The held commands
    /// are drained first, in recording order, when the encoder ends the frame.
    /// </summary>
    private void SubmitOrHold(CommandBuffer[] buffers)
    {
        if (_inFrame)
        {
            var upload = TakeUpload(_pendingStaging, _pendingDeferred);
            // A zero handle means no upload was open.
            if (upload.Handle != 0)
            {
                // The held upload is queued ahead of the frame's buffers, so its copies reach the
                // GPU before work that reads them.
                _pending.Add(upload);
            }
            _pending.AddRange(buffers);
            return;
        }

        // Uploads drain with the first submission after them, so queue order is also the
        // order the GPU sees uploads in.
        SubmitLoose(buffers, true);
    }

    /// <summary>
    /// Wraps one swapchain image as a texture. No memory of its own: the image belongs
    /// to the swapchain, which releases it.
    /// </summary>
    private VulkanRhiTexture WrapSwapchainImage(VulkanSwapchain swapchain, uint index)
    {
        var descriptor = new RhiTextureDescriptor(
            (int)swapchain.Extent.Width, (int)swapchain.Extent.Height,
            VulkanRhiTranslation.TextureFormat(swapchain.Format),
            RhiTextureUsage.RenderTarget | RhiTextureUsage.CopyDestination | RhiTextureUsage.CopySource, Label: "swapchain");
        return new VulkanRhiTexture(_vk, _device.Device, _allocator, swapchain.ImageAt(index),
            default, in descriptor, owned: false);
    }

    /// <summary>
    /// Disposes a slot's wrapper of the present image it no longer occupies; needs no device
    /// wait, since its fence gates reuse and it holds no memory.
    /// </summary>
    private void RetireFrameTexture(int slot)
    {
        if (slot < _frameTextures.Length && _frameTextures[slot] is { } texture)
        {
            texture.Dispose();
            _frameTextures[slot] = null!;
        }
    }

    private unsafe void CreateFrameSync()
    {
        // Two frames may be in flight; every per-slot array is sized from this.
        const int InFlight = 2;
        if (_inFlight.Length != 0)
        {
            // The earlier set is released once nothing in flight still uses it.
            _vk.DeviceWaitIdle(_device.Device);
            for (var i = 0; i < _slotCommands.Length; i++)
            {
                ReleaseSlot(i);
            }
            DestroyFrameSync();
        }
        _acquired = new Semaphore[InFlight];
        _inFlight = new Fence[InFlight];
        // Per-frame targets, declared before anything takes one.
        _frameTextures = new VulkanRhiTexture[InFlight];
        CreateSubmissionState(InFlight);
        var semaphore = new SemaphoreCreateInfo { SType = StructureType.SemaphoreCreateInfo };
        // Fences start signalled, so the first wait on each slot returns at once.
        var fence = new FenceCreateInfo { SType = StructureType.FenceCreateInfo, Flags = FenceCreateFlags.SignaledBit };
        for (var i = 0; i < InFlight; i++)
        {
            VkCheck.Ok(_vk.CreateSemaphore(_device.Device, &semaphore, null, out var acquired), "vkCreateSemaphore");
            VkCheck.Ok(_vk.CreateFence(_device.Device, &fence, null, out var inFlight), "vkCreateFence");
            _acquired[i] = acquired;
            _inFlight[i] = inFlight;
        }

        // With no swapchain there are no present semaphores, which suits the offscreen path.
        CreatePresentSemaphores(_swapchain?.Images.Length ?? 0);
    }

    private unsafe void CreatePresentSemaphores(int images)
    {
        // The old semaphores are destroyed before replacement; callers wait for the device to go
        // idle first, so none are pending.
        foreach (var semaphore in _presentable)
        {
            _vk.DestroySemaphore(_device.Device, semaphore, null);
        }

        _presentable = new Semaphore[images];
        var create = new SemaphoreCreateInfo { SType = StructureType.SemaphoreCreateInfo };
        for (var i = 0; i < images; i++)
        {
            VkCheck.Ok(_vk.CreateSemaphore(_device.Device, &create, null, out var semaphore), "vkCreateSemaphore");
            _presentable[i] = semaphore;
        }
    }

    private unsafe bool BeginOffscreenFrame(out RhiFrame frame)
    {
        if (_inFrame)
        {
            throw new GraphicsDeviceException("A frame is already begun; end it before beginning another.");
        }
        var fence = _inFlight[_frameSlot];
        // Offscreen frames reset the fence right away, since no acquire can fail here.
        Checked(_vk.WaitForFences(_device.Device, 1, &fence, true, ulong.MaxValue), "vkWaitForFences");
        VkCheck.Ok(_vk.ResetFences(_device.Device, 1, &fence), "vkResetFences");

        ReleaseSlot(_frameSlot);

        _inFrame = true;
        // With no swapchain image index, the slot number stands in for both indices.
        frame = new RhiFrame(_offscreen[_frameSlot].View, _frameSlot, _frameSlot);
        return true;
    }

    private void ReleaseOffscreen()
    {
        foreach (var target in _offscreen)
        {
            target.Dispose();
        }
        _offscreen = [];
    }

    private unsafe void DestroyFrameSync()
    {
        for (var i = 0; i < _inFlight.Length; i++)
        {
            RetireFrameTexture(i);
            _vk.DestroySemaphore(_device.Device, _acquired[i], null);
            _vk.DestroyFence(_device.Device, _inFlight[i], null);
        }
        foreach (var semaphore in _presentable)
        {
            _vk.DestroySemaphore(_device.Device, semaphore, null);
        }
        ReleaseOffscreen();
        _acquired = [];
        _presentable = [];
        _inFlight = [];
        _frameTextures = [];
    }

    /// <remarks>
    /// Dynamic rendering is the one way this path draws, stated where the requirement is
    /// known rather than only where the failure would happen, in whichever draw first
    /// records it.
    /// </remarks>
    internal void RequireDynamicRendering()
    {
        if (!_device.Capabilities.DynamicRendering)
        {
            throw new GraphicsDeviceException(
                "This device has no dynamic rendering, which the shared render path is built on. It needs Vulkan 1.3 or the extension; a second path through render pass objects would be a second way for the picture to differ.");
        }
    }

    public IRhiStreamline? Streamline => _streamline;

    /// <summary>
    /// Why no DLSS path is available, or empty when one is attached.
    /// </summary>
    public string StreamlineUnavailableReason =>
        _streamline is not null ? string.Empty : "the NVIDIA DLSS runtime is not installed";

    /// <summary>Attached once Streamline has been initialised on a supporting device.</summary>
    internal void AttachStreamline(StreamlineSession streamline, VulkanStreamlineAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(streamline);
        ArgumentNullException.ThrowIfNull(adapter);
        _streamline = streamline;
        _streamlineAdapter = adapter;
    }

    internal void DetachStreamline()
    {
        _streamline = null;
        _streamlineAdapter = null;
    }

    /// <summary>
    /// Rebuilds the swapchain at its current size and vsync, running
    /// <paramref name="between"/> while it is down.
    /// </summary>
    internal unsafe void RebuildSwapchain(Action between)
    {
        ArgumentNullException.ThrowIfNull(between);

        var swapchain = _swapchain ?? throw new GraphicsDeviceException("This device has no swapchain to rebuild.");
        if (_inFrame)
        {
            throw new GraphicsDeviceException("The swapchain cannot be rebuilt in the middle of a frame.");
        }

        _vk.DeviceWaitIdle(_device.Device);
        for (var i = 0; i < _frameTextures.Length; i++)
        {
            RetireFrameTexture(i);
        }
        swapchain.Recreate((int)swapchain.Extent.Width, (int)swapchain.Extent.Height, swapchain.VSync, between);
        CreatePresentSemaphores(swapchain.Images.Length);
        NeedsReconfigure = false;
    }

    /// <summary>
    /// Records that the next submission must wait, on the GPU, for work some other
    /// component queued on this device. Called by the integration once per frame it
    /// has DLSS work scheduled for; cleared when that submission happens.
    /// </summary>
    internal void AddFrameWait(nint semaphore, ulong value)
    {
        // A null handle or a device without a timeline leaves any earlier wait in place and
        // records nothing.
        if (semaphore == 0 || !HasTimeline)
        {
            return;   // without the timeline there is nothing to wait on that chains
        }
        _frameWait = new Semaphore((ulong)semaphore);
        _frameWaitValue = value;
    }

    /// <summary>The pending cross-device wait, applied to the next submission then cleared.</summary>
    private bool TakeFrameWait(out Semaphore semaphore, out ulong value)
    {
        semaphore = _frameWait;
        value = _frameWaitValue;
        _frameWait = default;
        _frameWaitValue = 0;
        // A pending wait exists only when the semaphore handle is nonzero. Both fields are cleared
        // either way, so the wait applies to one submission.
        return semaphore.Handle != 0;
    }

    internal bool HasTimeline => _timeline.Handle != 0;

    /// <summary>
    /// Blocks until this device's timeline has passed <paramref name="ticket"/>.
    /// </summary>
    /// <remarks>
    /// Waits only for the work up to that ticket, not for the whole queue. <c>False</c> means
    /// the ticket was never submitted, this device has no timeline, or the wait timed out.
    /// </remarks>
    internal unsafe bool WaitForTicket(ulong ticket, TimeSpan timeout)
    {
        if (ticket == 0)
        {
            return true;   // nothing was written or read; there is no use to gate on
        }

        // A ticket that was never submitted would wait for ever, so it returns false immediately.
        if (ticket > _signalled || !HasTimeline)
        {
            return false;
        }

        var semaphore = _timeline;
        var value = ticket;
        var info = new SemaphoreWaitInfo
        {
            SType = StructureType.SemaphoreWaitInfo,
            SemaphoreCount = 1,
            PSemaphores = &semaphore,
            PValues = &value,
        };
        // TimeSpan ticks are 100 ns, so one second, 10,000,000 ticks, becomes 1,000,000,000 ns.
        // Negative timeouts clamp to zero, which makes this a non-blocking poll.
        ulong nanoseconds = timeout == Timeout.InfiniteTimeSpan
            ? ulong.MaxValue
            : (ulong)Math.Max(0L, timeout.Ticks) * 100UL;
        var result = _vk.WaitSemaphores(_device.Device, &info, nanoseconds);
        if (result == Result.ErrorDeviceLost)
        {
            // Only device loss throws, after it is reported. A timeout or any other result returns
            // false.
            Checked(result, "vkWaitSemaphores");
        }
        return result == Result.Success;
    }

    /// <summary>Reports a device loss as the device-lost state the shared seam defines, then throws.</summary>
    private void Checked(Result result, string call)
    {
        if (result == Result.ErrorDeviceLost)
        {
            // The fault is reported before VkCheck throws, so the device-lost state is recorded
            // even if the exception is caught.
            _device.ReportDeviceFault();
        }

        VkCheck.Ok(result, call);
    }

    /// <summary>
    /// Pre-increment: the first submission signals 1, so 0 always means nothing was submitted.
    /// </summary>
    private ulong NextSignal() => ++_signalled;

    /// <summary>
    /// Uploads accumulate into one command buffer instead of submitting each one, so
    /// many small writes become one submission rather than many.
    /// </summary>
    private unsafe void QueueUpload(Buffer destination, ulong offset, ReadOnlySpan<byte> bytes)
    {
        var size = (ulong)bytes.Length;
        if (size == 0)
        {
            return;
        }

        var staging = StagingFor(size);
        staging.WriteAt(_uploadChunkUsed, bytes);
        OpenUpload();
        // Kept separately from _uploadTargets, which is cleared at each barrier. This set covers
        // the whole recording, so DeferWhileQueued can tell that a buffer still has a pending
        // copy.
        _uploadBuffers.Add(destination.Handle);
        // Add returns false when this destination was already copied to since the last barrier.
        // Only then is a transfer-to-transfer barrier recorded, and the set restarts with just
        // this destination, so later copies are ordered only against what followed the barrier.
        if (!_uploadTargets.Add(destination.Handle))
        {
            // A destination already written in this recording needs a barrier before the
            // next transfer writes it; otherwise the later copy can land before the earlier one.
            var barrier = new MemoryBarrier
            {
                SType = StructureType.MemoryBarrier,
                SrcAccessMask = AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.TransferWriteBit,
            };
            _vk.CmdPipelineBarrier(_upload, PipelineStageFlags.TransferBit, PipelineStageFlags.TransferBit, 0,
                1, &barrier, 0, null, 0, null);
            // Every earlier copy is now ordered behind the barrier, so the tracking restarts
            // rather than raising a barrier for each later repeat.
            _uploadTargets.Clear();
            _uploadTargets.Add(destination.Handle);
        }
        var copy = new BufferCopy { SrcOffset = _uploadChunkUsed, DstOffset = offset, Size = size };
        _vk.CmdCopyBuffer(_upload, staging.Handle, destination, 1, &copy);
        // Advances the chunk cursor past this copy and rounds up to the next 16-byte boundary, so
        // each upload's source offset stays 16-byte aligned. The & binds looser than +, so this is
        // (used + size + 15) & ~15; for example 100 used plus 30 bytes gives 145, rounded down to
        // 144.
        _uploadChunkUsed = _uploadChunkUsed + size + 15 & ~(ulong)15;
        _uploadBytes += size;

        // Pending copies are submitted once they pass the cap rather than growing without bound.
        if (_uploadBytes >= MaxPendingUploadBytes)
        {
            SubmitPendingUploads();
        }
    }

    /// <summary>
    /// An image upload, copied into the active upload command buffer between layout
    /// transitions, and left ready for shader reads.
    /// </summary>
    private unsafe void QueueTextureUpload(VulkanRhiTexture texture, ReadOnlySpan<byte> bytes,
        BufferImageCopy copy, int bytesPerRow)
    {
        var size = (ulong)bytes.Length;
        if (size == 0)
        {
            return;
        }

        var staging = StagingFor(size);
        staging.WriteAt(_uploadChunkUsed, bytes);
        OpenUpload();
        _uploadImages.Add(texture.Image.Handle);
        var bytesPerTexel = texture.Format.BytesPerTexel();
        copy.BufferOffset = _uploadChunkUsed;
        // A row length of zero tells Vulkan the rows are tightly packed. A pitch in texels is
        // given only when the caller's row pitch differs from width times bytes per texel. For
        // example, a 100-texel-wide RGBA8 region with a 512-byte pitch gets a row length of 128.
        // Formats reporting zero bytes per texel always take the packed form.
        copy.BufferRowLength = bytesPerTexel > 0 && bytesPerRow != copy.ImageExtent.Width * bytesPerTexel
            ? (uint)(bytesPerRow / bytesPerTexel)
            : 0;
        copy.BufferImageHeight = 0;
        Transition(_upload, texture, ImageLayout.TransferDstOptimal);
        _vk.CmdCopyBufferToImage(_upload, staging.Handle, texture.Image,
            ImageLayout.TransferDstOptimal, 1, &copy);
        Transition(_upload, texture, ImageLayout.General);
        // Same 16-byte rounding as the buffer path: (used + size + 15) & ~15, so 0 used plus 10
        // bytes leaves the cursor at 16.
        _uploadChunkUsed = _uploadChunkUsed + size + 15 & ~(ulong)15;
        _uploadBytes += size;
        if (_uploadBytes >= MaxPendingUploadBytes)
        {
            SubmitPendingUploads();
        }
    }

    /// <summary>
    /// A new texture starts in the general image layout, the one its descriptors name, so the
    /// first sample does not meet an undefined layout.
    /// </summary>
    private void QueueInitialTransition(VulkanRhiTexture texture)
    {
        OpenUpload();
        _uploadImages.Add(texture.Image.Handle);
        Transition(_upload, texture, ImageLayout.General);
    }

    /// <summary>
    /// Keeps a resource alive, past its own disposal, while the open upload command buffer
    /// holds work against it; the destruction runs once that upload has finished.
    /// </summary>
    internal bool DeferWhileQueued(ulong handle, bool isImage, IDisposable destroy)
    {
        // The destroy is deferred only while the open upload still names the handle. Otherwise the
        // caller must destroy it now.
        if (_disposed || _upload.Handle == 0 || !(isImage ? _uploadImages : _uploadBuffers).Contains(handle))
        {
            return false;
        }

        _uploadDeferred.Add(destroy);
        return true;
    }

    private unsafe void OpenUpload()
    {
        if (_upload.Handle != 0)
        {
            return;
        }

        _upload = _commands.AllocatePrimary(1)[0];
        var begin = new CommandBufferBeginInfo
        {
            SType = StructureType.CommandBufferBeginInfo,
            Flags = CommandBufferUsageFlags.OneTimeSubmitBit,
        };
        VkCheck.Ok(_vk.BeginCommandBuffer(_upload, &begin), "vkBeginCommandBuffer");
        _device.Checkpoint(_upload, VulkanCheckpointMarkers.Label("uploads"));
    }

    /// <summary>
    /// Submits the open upload, if there is one, as a submission of its own.
    /// </summary>
    private void SubmitPendingUploads()
    {
        if (_upload.Handle == 0)
        {
            return;
        }

        // Inside a frame the second argument is false; the open upload is submitted alone, and
        // submissions made after it see its copies.
        SubmitLoose([], !_inFrame);
    }

    /// <summary>
    /// A staging chunk with room for <paramref name="size"/> bytes, which are written at
    /// the chunk's current offset: one chunk holds many uploads. A spare chunk is reused
    /// where one fits; otherwise a new one is made.
    /// </summary>
    private VulkanBuffer StagingFor(ulong size)
    {
        // The newest chunk is reused while the copy fits after its cursor. Older chunks are never
        // written again in this recording, even if they have room left.
        if (_uploadChunks.Count > 0 && _uploadChunkUsed + size <= _uploadChunks[^1].Size)
        {
            return _uploadChunks[^1];
        }

        VulkanBuffer? chunk = null;
        // Only requests up to a chunk's size look for a spare chunk. Larger ones always get a
        // dedicated buffer of exactly their size, which Recycle later disposes because its size is
        // not StagingChunkBytes.
        if (size <= StagingChunkBytes)
        {
            var index = _freeStaging.FindIndex(buffer => buffer.Size >= size);
            if (index >= 0)
            {
                chunk = _freeStaging[index];
                _freeStaging.RemoveAt(index);
            }
        }

        // A chunk is at least 4 MiB, so a 10 KiB upload still opens a 4 MiB chunk that later
        // uploads share.
        chunk ??= new VulkanBuffer(_vk, _device, _allocator,
            Math.Max(size, StagingChunkBytes), BufferUsageFlags.TransferSrcBit,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit, false);
        _uploadChunks.Add(chunk);
        // A new chunk starts at offset zero. The caller writes at _uploadChunkUsed after this
        // returns, so the reset must happen here.
        _uploadChunkUsed = 0;
        return chunk;
    }

    /// <summary>
    /// Ends the current upload and hands its chunks and deferred destructions over.
    /// </summary>
    private unsafe CommandBuffer TakeUpload(List<VulkanBuffer> chunks, List<IDisposable> deferred)
    {
        // Batched one-off work goes out before the upload is taken.
        _commands.FlushBatched();
        if (_upload.Handle == 0)
        {
            return default;
        }

        var barrier = new MemoryBarrier
        {
            SType = StructureType.MemoryBarrier,
            SrcAccessMask = AccessFlags.TransferWriteBit,
            DstAccessMask = AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit,
        };
        // Transfer writes are made visible to every later stage and access, because the GPU reads
        // the uploaded data in later submissions.
        _vk.CmdPipelineBarrier(_upload, PipelineStageFlags.TransferBit, PipelineStageFlags.AllCommandsBit,
            0, 1, &barrier, 0, null, 0, null);

        VkCheck.Ok(_vk.EndCommandBuffer(_upload), "vkEndCommandBuffer");
        var submitted = _upload;
        _upload = default;
        chunks.AddRange(_uploadChunks);
        _uploadChunks.Clear();
        _uploadChunkUsed = 0;
        _uploadBytes = 0;
        _uploadTargets.Clear();
        _uploadBuffers.Clear();
        _uploadImages.Clear();
        deferred.AddRange(_uploadDeferred);
        _uploadDeferred.Clear();
        return submitted;
    }

    private void FlushUploads()
    {
        if (_inFrame || _upload.Handle == 0)
        {
            return;
        }

        // A loose submission with no command buffers of its own carries just the pending upload.
        SubmitLoose([], true);
    }

    private void HoldForSlot(int slot, IEnumerable<CommandBuffer> buffers)
    {
        // Ownership moves to the slot, and the pending lists are emptied so a later hold cannot
        // reclaim them twice.
        _slotCommands[slot].AddRange(buffers);
        _slotStaging[slot].AddRange(_pendingStaging);
        _pendingStaging.Clear();
        _slotDeferred[slot].AddRange(_pendingDeferred);
        _pendingDeferred.Clear();
    }

    /// <summary>
    /// Returns a slot's command buffers and recycles its staging chunks. Safe only once
    /// that slot's fence has signalled.
    /// </summary>
    private void ReleaseSlot(int slot)
    {
        _commands.Free(_slotCommands[slot]);
        _slotCommands[slot].Clear();
        Recycle(_slotStaging[slot]);
        _slotStaging[slot].Clear();
        // Destroyed only once the GPU is done with the submission above, never while it
        // may still be reading what they freed.
        foreach (var disposable in _slotDeferred[slot])
        {
            disposable.Dispose();
        }
        _slotDeferred[slot].Clear();
        // Finished loose submissions and descriptor sets are reclaimed here too, once per slot.
        ReleaseFinishedLoose();
        ReleaseFinishedSets();
    }

    private void Recycle(List<VulkanBuffer> chunks)
    {
        foreach (var chunk in chunks)
        {
            // Only standard-sized chunks go back to the spare list, and at most eight are kept.
            // Oversized chunks and any overflow are disposed.
            if (chunk.Size == StagingChunkBytes && _freeStaging.Count < MaxFreeStagingChunks)
            {
                _freeStaging.Add(chunk);
            }
            else
            {
                chunk.Dispose();
            }
        }
    }

    private unsafe void ReleaseFinishedLoose(bool wait = false)
    {
        // The loop walks backwards so RemoveAt does not skip entries. Submissions that have not
        // finished stay listed.
        for (var i = _loose.Count - 1; i >= 0; i--)
        {
            var (fence, commands, staging, deferred) = _loose[i];
            var fenceHandle = fence;
            if (wait)
            {
                Checked(_vk.WaitForFences(_device.Device, 1, &fenceHandle, true, ulong.MaxValue), "vkWaitForFences");
            }
            else if (_vk.GetFenceStatus(_device.Device, fenceHandle) != Result.Success)
            {
                continue;
            }

            _vk.DestroyFence(_device.Device, fenceHandle, null);
            // The command buffers, staging chunks and deferred objects are released only after the
            // fence has signalled. The fence is destroyed first because nothing waits on it after
            // this.
            _commands.Free(commands);
            Recycle(staging);
            foreach (var disposable in deferred)
            {
                disposable.Dispose();
            }
            _loose.RemoveAt(i);
        }
    }

    /// <summary>
    /// The device's one timeline semaphore, before anything that signals or waits on
    /// it. Created with the device, and only where the device offers the feature.
    /// </summary>
    private unsafe void CreateTimeline()
    {
        // Created at most once, and only when the device offers timeline semaphores. Everywhere
        // else HasTimeline stays false.
        if (_timeline.Handle != 0 || !_device.Capabilities.TimelineSemaphore)
        {
            return;
        }

        var type = new SemaphoreTypeCreateInfo
        {
            SType = StructureType.SemaphoreTypeCreateInfo,
            SemaphoreType = SemaphoreType.Timeline,
            InitialValue = 0,
        };
        var create = new SemaphoreCreateInfo { SType = StructureType.SemaphoreCreateInfo, PNext = &type };
        VkCheck.Ok(_vk.CreateSemaphore(_device.Device, &create, null, out _timeline), "vkCreateSemaphore");
    }

    private void CreateSubmissionState(int frames)
    {
        _slotCommands = new List<CommandBuffer>[frames];
        _slotStaging = new List<VulkanBuffer>[frames];
        _slotDeferred = new List<IDisposable>[frames];
        for (var i = 0; i < frames; i++)
        {
            _slotCommands[i] = [];
            _slotStaging[i] = [];
            _slotDeferred[i] = [];
        }
    }

    private unsafe void DestroySubmissionState()
    {
        // Off a finished fence only: an unfinished submission may still be executing,
        // and its staging buffers are not to be freed while it might read them.
        ReleaseFinishedLoose(wait: true);
        for (var i = 0; i < _slotCommands.Length; i++)
        {
            ReleaseSlot(i);
        }
        var unsubmitted = new List<VulkanBuffer>();
        var unsubmittedDeferred = new List<IDisposable>();
        // The open upload was never submitted, so its command buffer is freed and its chunks
        // disposed without any wait.
        var upload = TakeUpload(unsubmitted, unsubmittedDeferred);
        if (upload.Handle != 0)
        {
            _commands.Free([upload]);
        }
        // Disposes chunks never submitted and spare chunks. Chunks held in slots were recycled
        // above, into the spare list this loop also disposes.
        foreach (var buffer in unsubmitted.Concat(_pendingStaging).Concat(_freeStaging))
        {
            buffer.Dispose();
        }
        foreach (var disposable in unsubmittedDeferred.Concat(_pendingDeferred))
        {
            disposable.Dispose();
        }
        _pendingDeferred.Clear();
        _pendingStaging.Clear();
        _freeStaging.Clear();
        if (_timeline.Handle != 0)
        {
            _vk.DestroySemaphore(_device.Device, _timeline, null);
            _timeline = default;
        }
    }

    public IRhiWorkMarker MarkSubmittedWork()
    {
        ThrowIfDisposed();
        // Without a timeline the marker holds 0, which WaitForTicket treats as nothing to wait
        // for.
        return new VulkanRhiWorkMarker(this, HasTimeline ? _signalled : 0UL);
    }
}
