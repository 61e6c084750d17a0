/*
 * Wraps raw Vulkan handles (buffers, images, views, samplers, shader modules, layouts, pipelines,
 * query pools, descriptor sets, command buffers) as RHI resource objects that keep the handle plus
 * metadata copied from their descriptors. Each Dispose is guarded by a flag so teardown happens at
 * most once. Buffers and owned textures first offer their teardown to the owning VulkanRhiDevice
 * through DeferWhileQueued and only destroy right away when that returns anything but true.
 * Texture views live in a per-texture cache and are destroyed with their texture. Bind groups
 * return their descriptor set to the device. A static helper records timestamp query resets and
 * writes.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Vulkan.Interop;
using FentaTec.Rendering.Vulkan.Memory;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace FentaTec.Rendering.Vulkan.Rhi;

/// <summary>
/// Pairs a VulkanBuffer with the label, size and usage copied from its descriptor; the wrapped
/// VulkanBuffer is disposed either here or by the owning device.
/// </summary>
internal sealed class VulkanRhiBuffer : IRhiBuffer
{
    /// <summary>
    /// Set before any teardown, so a second Dispose returns at once even when the first call handed
    /// the buffer to the device.
    /// </summary>
    private bool _disposed;

    /// <summary>The device whose deferred list this buffer waits on while queued.</summary>
    internal VulkanRhiDevice? Owner { get; init; }

    /// <summary>Ticket of this buffer's newest write.</summary>
    internal ulong WriteTicket { get; set; }

    public VulkanRhiBuffer(VulkanBuffer buffer, in RhiBufferDescriptor descriptor)
    {
        Buffer = buffer;
        Label = descriptor.Label;
        SizeInBytes = descriptor.SizeInBytes;
        Usage = descriptor.Usage;
    }

    public VulkanBuffer Buffer { get; }

    public string Label { get; }

    public ulong SizeInBytes { get; }

    public RhiBufferUsage Usage { get; }

    /// <summary>Handle by which shaders reference this buffer.</summary>
    public ulong ShaderHandle { get; init; }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // When Owner is set and DeferWhileQueued returns true, the VulkanBuffer itself has been
        // passed as the object to dispose later, keyed by the raw buffer handle, so it must not be
        // disposed here; a null Owner or a false result falls through to immediate disposal.
        if (Owner?.DeferWhileQueued(Buffer.Handle.Handle, isImage: false, Buffer) == true)
        {
            return;
        }

        Buffer.Dispose();
    }
}

/// <summary>
/// Wraps a Vulkan image with its memory allocation and a cache of image views; views are created
/// lazily through CreateView and destroyed only when the texture is torn down.
/// </summary>
internal sealed class VulkanRhiTexture : IRhiTexture
{
    private readonly Vk _vk;
    private readonly Device _device;
    private readonly VulkanAllocator _allocator;
    private readonly VulkanAllocation _memory;
    /// <summary>
    /// When false, the image and its memory are not released here: Dispose then skips deferral and
    /// Destroy removes only the cached views.
    /// </summary>
    private readonly bool _owned;
    /// <summary>
    /// Every view ever created, keyed by its descriptor; Destroy walks this to destroy the view
    /// handles, so no view destroys its own handle.
    /// </summary>
    private readonly Dictionary<RhiTextureViewDescriptor, VulkanRhiTextureView> _views = [];
    private VulkanRhiTextureView? _whole;
    private bool _disposed;

    public VulkanRhiTexture(
        Vk vk,
        Device device,
        VulkanAllocator allocator,
        Image image,
        VulkanAllocation memory,
        in RhiTextureDescriptor descriptor,
        bool owned = true)
    {
        _owned = owned;
        _vk = vk;
        _device = device;
        _allocator = allocator;
        _memory = memory;
        Image = image;
        Label = descriptor.Label;
        Width = descriptor.Width;
        Height = descriptor.Height;
        DepthOrArrayLayers = descriptor.DepthOrArrayLayers;
        // Zero or negative counts from the descriptor are clamped, e.g. MipLevelCount 0 becomes 1,
        // so the range maths in CreateView starts from at least one level and sample.
        MipLevelCount = Math.Max(1, descriptor.MipLevelCount);
        SampleCount = Math.Max(1, descriptor.SampleCount);
        Format = descriptor.Format;
        Usage = descriptor.Usage;
        Dimension = descriptor.Dimension;
        // Computed once from the format and used as the aspect mask of every view this texture
        // creates.
        Aspects = VulkanRhiTranslation.Aspects(descriptor.Format);
    }

    public Image Image { get; }

    /// <summary>Aspect mask derived from the texture format.</summary>
    public ImageAspectFlags Aspects { get; }

    /// <summary>Tracked image layout.</summary>
    public ImageLayout Layout { get; set; }

    public string Label { get; }

    public int Width { get; }

    public int Height { get; }

    public int DepthOrArrayLayers { get; }

    public int MipLevelCount { get; }

    public int SampleCount { get; }

    public RhiTextureFormat Format { get; }

    public RhiTextureUsage Usage { get; }

    public RhiTextureViewDimension Dimension { get; }

    /// <summary>Array layer count for per-layer views; 3D textures count as one view.</summary>
    public int Layers => Dimension == RhiTextureViewDimension.Texture3D ? 1 : DepthOrArrayLayers;

    /// <summary>The whole-texture view, created on first access.</summary>
    public IRhiTextureView View => _whole ??=
        (VulkanRhiTextureView)CreateView(new RhiTextureViewDescriptor { Dimension = Dimension, Label = Label });

    /// <summary>Creates (and caches) a view for the given range and format reinterpretation.</summary>
    public unsafe IRhiTextureView CreateView(in RhiTextureViewDescriptor descriptor)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A repeated descriptor yields the same view object, so callers share views; the
        // whole-texture view built by View lands in this cache too.
        if (_views.TryGetValue(descriptor, out var cached))
        {
            return cached;
        }

        // Undefined means no reinterpretation, so the view takes the texture's own format; the
        // chosen format is also stored on the view.
        var format = descriptor.Format == RhiTextureFormat.Undefined ? Format : descriptor.Format;
        // A count of zero or less means "to the end": for 10 mips with BaseMipLevel 3 and
        // MipLevelCount 0, LevelCount is 10 - 3 = 7; for a 6-layer array with BaseArrayLayer 2 and
        // ArrayLayerCount 0, LayerCount is 6 - 2 = 4, and a 3D texture counts as one layer through
        // Layers.
        var info = new ImageViewCreateInfo
        {
            SType = StructureType.ImageViewCreateInfo,
            Image = Image,
            ViewType = VulkanRhiTranslation.ViewDimension(descriptor.Dimension),
            Format = VulkanRhiTranslation.TextureFormat(format),
            SubresourceRange = new ImageSubresourceRange
            {
                AspectMask = Aspects,
                BaseMipLevel = (uint)descriptor.BaseMipLevel,
                LevelCount = (uint)(descriptor.MipLevelCount > 0 ? descriptor.MipLevelCount : MipLevelCount - descriptor.BaseMipLevel),
                BaseArrayLayer = (uint)descriptor.BaseArrayLayer,
                LayerCount = (uint)(descriptor.ArrayLayerCount > 0 ? descriptor.ArrayLayerCount : Layers - descriptor.BaseArrayLayer),
            },
        };
        VkCheck.Ok(_vk.CreateImageView(_device, &info, null, out var view), "vkCreateImageView");
        // An empty view label falls back to the texture's label.
        var created = new VulkanRhiTextureView(view, this, format, descriptor.Label.Length > 0 ? descriptor.Label : Label);
        _views[descriptor] = created;
        return created;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Only owned textures are offered for deferral, wrapped in a Deferred so Destroy runs
        // later and keyed by the raw image handle; a borrowed texture, a null Owner or a false
        // result runs Destroy now.
        if (_owned && Owner?.DeferWhileQueued(Image.Handle, isImage: true, new Deferred(Destroy)) == true)
        {
            return;
        }

        Destroy();
    }

    /// <summary>The device whose deferred list this texture waits on while queued.</summary>
    internal VulkanRhiDevice? Owner { get; init; }

    /// <summary>
    /// Views refer to the image, so they are destroyed before it, and the image before its memory
    /// is freed; clearing the cache and _whole drops every reference to the destroyed views.
    /// </summary>
    private unsafe void Destroy()
    {
        foreach (var view in _views.Values)
        {
            _vk.DestroyImageView(_device, view.Handle, null);
        }

        _views.Clear();
        _whole = null;
        if (_owned)
        {
            _vk.DestroyImage(_device, Image, null);
            _allocator.Free(in _memory);
        }
    }

    /// <summary>
    /// The interface method forwards to the public CreateView, so both paths share one cache.
    /// </summary>
    IRhiTextureView IRhiTexture.CreateView(in RhiTextureViewDescriptor descriptor) => CreateView(in descriptor);
}

/// <summary>
/// A view handle plus the format it was created with, which can differ from its texture's format
/// when CreateView reinterpreted it.
/// </summary>
internal sealed class VulkanRhiTextureView : IRhiTextureView
{
    public VulkanRhiTextureView(ImageView handle, VulkanRhiTexture texture, RhiTextureFormat format, string label)
    {
        Handle = handle;
        Owner = texture;
        Format = format;
        Label = label;
    }

    public ImageView Handle { get; }

    public VulkanRhiTexture Owner { get; }

    public IRhiTexture Texture => Owner;

    public RhiTextureFormat Format { get; }

    public string Label { get; }

    public void Dispose()
    {
        // Views are owned (and cached) by their texture.
    }
}

internal sealed class VulkanRhiSampler : IRhiSampler
{
    private readonly Vk _vk;
    private readonly Device _device;
    private bool _disposed;

    public VulkanRhiSampler(Vk vk, Device device, Sampler handle, string label)
    {
        _vk = vk;
        _device = device;
        Handle = handle;
        Label = label;
    }

    public Sampler Handle { get; }

    public string Label { get; }

    /// <summary>
    /// Destroys the sampler on the first call only; later calls return early.
    /// </summary>
    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _vk.DestroySampler(_device, Handle, null);
    }
}

internal sealed class VulkanRhiShaderModule : IRhiShaderModule
{
    private readonly Vk _vk;
    private readonly Device _device;
    private bool _disposed;

    public VulkanRhiShaderModule(Vk vk, Device device, ShaderModule handle, string label)
    {
        _vk = vk;
        _device = device;
        Handle = handle;
        Label = label;
    }

    public ShaderModule Handle { get; }

    public string Label { get; }

    /// <summary>
    /// Destroys the shader module on the first call only.
    /// </summary>
    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _vk.DestroyShaderModule(_device, Handle, null);
    }
}

/// <summary>
/// Keeps the descriptor set layout handle together with the entry list it was built from.
/// </summary>
internal sealed class VulkanRhiBindGroupLayout : IRhiBindGroupLayout
{
    private readonly Vk _vk;
    private readonly Device _device;
    private bool _disposed;

    public VulkanRhiBindGroupLayout(
        Vk vk,
        Device device,
        DescriptorSetLayout handle,
        RhiBindGroupLayoutDescriptor descriptor)
    {
        _vk = vk;
        _device = device;
        Handle = handle;
        Label = descriptor.Label;
        Entries = descriptor.Entries;
    }

    public DescriptorSetLayout Handle { get; }

    public IReadOnlyList<RhiBindGroupLayoutEntry> Entries { get; }

    public string Label { get; }

    /// <summary>
    /// Destroys the descriptor set layout on the first call only.
    /// </summary>
    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _vk.DestroyDescriptorSetLayout(_device, Handle, null);
    }
}

/// <summary>Per-pool bookkeeping: live set count and whether the pool was destroyed.</summary>
internal sealed class DescriptorPoolState(DescriptorPool handle)
{
    /// <summary>
    /// Fixed at construction; Live and Destroyed have no logic here and are changed only by code
    /// that holds this object.
    /// </summary>
    public DescriptorPool Handle { get; } = handle;

    public int Live { get; set; }

    public bool Destroyed { get; set; }
}

/// <summary>
/// A descriptor set plus the textures (each with its storage flag) and buffers it references, tied
/// to the pool state it was allocated from.
/// </summary>
internal sealed class VulkanRhiBindGroup : IRhiBindGroup
{
    private readonly VulkanRhiDevice _owner;
    private readonly DescriptorPoolState _pool;
    private bool _disposed;

    public VulkanRhiBindGroup(
        DescriptorSet set,
        string label,
        IReadOnlyList<(VulkanRhiTexture Texture, bool Storage)> textures,
        IReadOnlyList<VulkanRhiBuffer> buffers,
        VulkanRhiDevice owner,
        DescriptorPoolState pool)
    {
        Set = set;
        Label = label;
        Textures = textures;
        Buffers = buffers;
        _owner = owner;
        _pool = pool;
    }

    public DescriptorSet Set { get; }

    /// <summary>The bound textures, each with its storage flag.</summary>
    public IReadOnlyList<(VulkanRhiTexture Texture, bool Storage)> Textures { get; }

    /// <summary>The bound buffers.</summary>
    public IReadOnlyList<VulkanRhiBuffer> Buffers { get; }

    public string Label { get; }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Hands the set back to the device together with its pool state instead of freeing it
        // here; the flag keeps it from being released twice.
        _owner.ReleaseSet(_pool, Set);
    }
}

internal sealed class VulkanRhiPipelineLayout : IRhiPipelineLayout
{
    private readonly Vk _vk;
    private readonly Device _device;
    private bool _disposed;

    public VulkanRhiPipelineLayout(Vk vk, Device device, PipelineLayout handle, RhiPipelineLayoutDescriptor descriptor)
    {
        _vk = vk;
        _device = device;
        Handle = handle;
        Label = descriptor.Label;
        PushDataBytes = descriptor.PushDataBytes;
        // Visibility is translated once to Vulkan stage flags when the layout is built.
        PushDataVisibility = VulkanRhiTranslation.ShaderStages(descriptor.PushDataVisibility);
    }

    public PipelineLayout Handle { get; }

    public int PushDataBytes { get; }

    public ShaderStageFlags PushDataVisibility { get; }

    public string Label { get; }

    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Destroys the pipeline layout on the first call only.
        _vk.DestroyPipelineLayout(_device, Handle, null);
    }
}

internal sealed class VulkanRhiComputePipeline : IRhiComputePipeline
{
    private readonly Vk _vk;
    private readonly Device _device;
    private bool _disposed;

    public VulkanRhiComputePipeline(
        Vk vk,
        Device device,
        Silk.NET.Vulkan.Pipeline handle,
        IRhiPipelineLayout layout,
        string label)
    {
        _vk = vk;
        _device = device;
        Handle = handle;
        Layout = layout;
        Label = label;
    }

    public Silk.NET.Vulkan.Pipeline Handle { get; }

    public IRhiPipelineLayout Layout { get; }

    public string Label { get; }

    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Destroys the pipeline on the first call only; the stored Layout is not disposed with it.
        _vk.DestroyPipeline(_device, Handle, null);
    }
}

internal sealed class VulkanRhiQuerySet : IRhiQuerySet
{
    private readonly Vk _vk;
    private readonly Device _device;
    private bool _disposed;

    public VulkanRhiQuerySet(Vk vk, Device device, QueryPool handle, in RhiQuerySetDescriptor descriptor)
    {
        _vk = vk;
        _device = device;
        Handle = handle;
        Label = descriptor.Label;
        Type = descriptor.Type;
        Count = descriptor.Count;
    }

    public QueryPool Handle { get; }

    public RhiQueryType Type { get; }

    public int Count { get; }

    public string Label { get; }

    // vkCmdResetQueryPool must precede a pool's first use; tracked per set.
    public bool NeedsReset { get; set; } = true;

    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Destroys the query pool on the first call only.
        _vk.DestroyQueryPool(_device, Handle, null);
    }
}

internal sealed class VulkanRhiCommandBuffer : IRhiCommandBuffer
{
    public VulkanRhiCommandBuffer(CommandBuffer handle, string label, IReadOnlyList<VulkanRhiBuffer>? written = null)
    {
        Handle = handle;
        Label = label;
        // A null list becomes an empty one, so Written is never null.
        Written = written ?? [];
    }

    /// <summary>Storage buffers this command buffer writes.</summary>
    internal IReadOnlyList<VulkanRhiBuffer> Written { get; }

    public CommandBuffer Handle { get; }

    public string Label { get; }

    /// <summary>
    /// Releases nothing; the command buffer handle is not freed by this wrapper.
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>Deferred teardown action wrapped as an <see cref="IDisposable"/>; runs at most once.</summary>
internal sealed class Deferred(Action action) : IDisposable
{
    private Action? _action = action;

    public void Dispose()
    {
        // The action runs and is then cleared, so further calls do nothing; if the action throws,
        // the field is not cleared and a later call runs it again.
        _action?.Invoke();
        _action = null;
    }
}

/// <summary>Timestamp query-pool bookkeeping helpers.</summary>
internal static class VulkanRhiTimestamps
{
    /// <summary>Resets and writes the begin timestamp into <paramref name="command"/>.</summary>
    public static void Begin(Vk vk, CommandBuffer command, RhiTimestampWrites? writes)
    {
        // Null writes or a negative BeginIndex record nothing; the query set must be a
        // VulkanRhiQuerySet or the cast throws. The begin stamp uses the top-of-pipe stage.
        if (writes is { BeginIndex: >= 0 } w)
        {
            Write(vk, command, (VulkanRhiQuerySet)w.QuerySet, w.BeginIndex, PipelineStageFlags.TopOfPipeBit);
        }
    }

    /// <summary>Resets and writes the end timestamp into <paramref name="command"/>.</summary>
    public static void End(Vk vk, CommandBuffer command, RhiTimestampWrites? writes)
    {
        if (writes is { EndIndex: >= 0 } w)
        {
            // Uses the bottom-of-pipe stage so the stamp is taken after earlier work in the
            // command buffer.
            Write(vk, command, (VulkanRhiQuerySet)w.QuerySet, w.EndIndex, PipelineStageFlags.BottomOfPipeBit);
        }
    }

    private static void Write(Vk vk, CommandBuffer command, VulkanRhiQuerySet set, int index, PipelineStageFlags stage)
    {
        // Resets exactly one query right before writing it, so a slot can be written again in
        // later recordings without a separate reset.
        vk.CmdResetQueryPool(command, set.Handle, (uint)index, 1);
        vk.CmdWriteTimestamp(command, stage, set.Handle, (uint)index);
    }
}
