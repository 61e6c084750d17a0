using FentaTec.Rendering.D3D12.Sync;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// Table holds the slot index for samplers and table views and is -1 for dynamic buffers; Dynamic
/// is the reverse.
/// </summary>
internal readonly record struct D3D12BindingSlot(
    RhiBindGroupLayoutEntry Entry,
    int Table,
    int Dynamic);

internal sealed class D3D12RhiBindGroupLayout : IRhiBindGroupLayout
{
    public D3D12RhiBindGroupLayout(RhiBindGroupLayoutDescriptor descriptor)
    {
        Label = descriptor.Label;

        int tables = 0;
        int samplers = 0;
        int dynamics = 0;
        List<D3D12BindingSlot> slots = [];

        // Sorted by binding number, so slot indices follow binding order whatever order the
        // entries were given in; duplicate numbers are kept, and Find returns the first.
        foreach (RhiBindGroupLayoutEntry entry in descriptor.Entries.OrderBy(entry => entry.Binding))
        {
            if (entry.Type is RhiBindingType.Sampler or RhiBindingType.ComparisonSampler)
            {
                // Samplers are counted apart from the views because they live in a separate heap.
                slots.Add(new(entry, samplers++, -1));
            }
            else if (entry.HasDynamicOffset)
            {
                // Dynamically offset buffers take no table slot; their addresses are bound
                // directly.
                slots.Add(new(entry, -1, dynamics++));
            }
            else
            {
                slots.Add(new(entry, tables++, -1));
            }
        }

        Slots = slots;
        TableCount = tables;
        SamplerCount = samplers;
        DynamicCount = dynamics;
    }

    public IReadOnlyList<D3D12BindingSlot> Slots { get; }

    public int TableCount { get; }

    public int SamplerCount { get; }

    public int DynamicCount { get; }

    public D3D12BindingSlot? Find(int binding)
    {
        foreach (D3D12BindingSlot slot in Slots)
        {
            if (slot.Entry.Binding == binding)
            {
                return slot;
            }
        }

        return null;
    }

    public string Label { get; }

    /// <summary>
    /// The layout holds no native object of its own.
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>
/// A populated binding set: the heap range its views sit in, and the resources the GPU will read
/// through them.
/// </summary>
/// <remarks>
/// The range is freed only through <see cref="D3D12RhiDevice.Retire"/>, because a frame earlier in
/// the ring may still be sampling it. The recorded use of the resources is kept so it can be
/// declared again in every pass that records with this set.
/// </remarks>
internal sealed class D3D12RhiBindGroup : IRhiBindGroup
{
    private readonly D3D12RhiDevice _device;
    private bool _disposed;

    public D3D12RhiBindGroup(
        D3D12RhiDevice device,
        D3D12RhiBindGroupLayout layout,
        int table,
        D3D12SamplerTable? samplers,
        ulong[] dynamic,
        (object Owner, D3D12Use Use)[] uses,
        string label)
    {
        _device = device;
        Uses = uses;
        Layout = layout;
        Table = table;
        Samplers = samplers;
        DynamicAddresses = dynamic;
        Label = label;
    }

    public D3D12RhiBindGroupLayout Layout { get; }

    /// <summary>
    /// The first descriptor of the shader-visible range. The views are contiguous in layout order.
    /// </summary>
    public int Table { get; }

    /// <summary>
    /// The sampler range when the set has samplers; samplers live in their own shader-visible heap.
    /// </summary>
    public D3D12SamplerTable? Samplers { get; }

    /// <summary>
    /// The use of every resource the set reads, so it can be re-declared in another pass.
    /// </summary>
    public (object Owner, D3D12Use Use)[] Uses { get; }

    /// <summary>
    /// GPU addresses of the dynamically offset buffers, in layout order.
    /// </summary>
    public ulong[] DynamicAddresses { get; }

    public string Label { get; }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Copied into locals so the queued callback holds the values, not this object.
        int table = Table;
        int count = Layout.TableCount;
        D3D12SamplerTable? samplers = Samplers;

        // GPU work earlier in the ring may still be reading these descriptors; the shader-visible
        // ranges behind them are shared, so the slots come back only once that work is retired.
        _device.Retire(() =>
        {
            // A negative table means the set has no range in the shader heap to free.
            if (table >= 0)
            {
                _device.ShaderHeap.Free(table, count);
            }

            samplers?.Release();
        });
    }
}

/// <summary>
/// A reference-counted span of the sampler heap, shared by the bind groups that use the same set
/// of samplers.
/// </summary>
internal sealed class D3D12SamplerTable(D3D12RhiDevice device, string key, int start, int count)
{
    private readonly D3D12RhiDevice _device = device;
    private int _references;

    public string Key { get; } = key;

    public int Start { get; } = start;

    public int Count { get; } = count;

    /// <summary>
    /// Counts are plain increments and decrements with no locking.
    /// </summary>
    public void Acquire() => _references++;

    /// <summary>
    /// Drops one reference and, on the last, hands the span back to the device.
    /// </summary>
    public void Release()
    {
        // Only the call that brings the count to exactly zero hands the span back.
        if (--_references == 0)
        {
            _device.ForgetSamplerTable(this);
        }
    }
}

/// <summary>
/// The layout of a set of bind groups.
/// </summary>
internal sealed class D3D12RhiPipelineLayout : IRhiPipelineLayout
{
    /// <summary>
    /// Shared by every layout; Interlocked keeps the identities distinct across threads.
    /// </summary>
    private static int _next;

    public D3D12RhiPipelineLayout(RhiPipelineLayoutDescriptor descriptor)
    {
        List<D3D12RhiBindGroupLayout> groups = [];
        // Throws if any bind group layout is not one from this RHI.
        groups.AddRange(descriptor.BindGroupLayouts.Select(layout => (D3D12RhiBindGroupLayout)layout));
        Groups = groups;
        PushDataBytes = descriptor.PushDataBytes;

        // Every layout gets an identity of its own, even two of the same shape.
        Identity = Interlocked.Increment(ref _next);
        Label = descriptor.Label;
    }

    public IReadOnlyList<D3D12RhiBindGroupLayout> Groups { get; }

    public int PushDataBytes { get; }

    public int Identity { get; }

    public string Label { get; }

    /// <summary>
    /// The layout holds no native object of its own.
    /// </summary>
    public void Dispose()
    {
    }
}
