using System.Globalization;
using System.Runtime.InteropServices;
using Silk.NET.Direct3D12;
using Silk.NET.DXGI;
using Silk.NET.Maths;
using FentaTec.Rendering.D3D12.Descriptors;
using FentaTec.Rendering.D3D12.Interop;
using FentaTec.Rendering.D3D12.Memory;
using FentaTec.Rendering.D3D12.Pipelines;
using FentaTec.Rendering.D3D12.Streamline;
using FentaTec.Rendering.D3D12.Sync;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Streamline;
using FentaTec.Core.Diagnostics;
using FentaTec.Shaders;
using System.Linq;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// Direct3D 12 behind the backend-neutral RHI.
/// </summary>
internal sealed unsafe partial class D3D12RhiDevice : IRhiDevice
{
    /// <summary>The number of frames the CPU may record ahead of the GPU.</summary>
    public const int FramesInFlight = 2;

    /// <summary>Marks a release that no submission has dated yet.</summary>
    private const ulong Undated = ulong.MaxValue;

    /// <summary>
    /// Each entry pairs the submission ticket a release waits for with the release itself; Undated
    /// entries never run in ReleaseRetired, since no completed value reaches ulong.MaxValue.
    /// </summary>
    private readonly List<(ulong, Action)> _retired = [];

    private ID3D12CommandSignature* _draw;
    private readonly Dictionary<string, D3D12RootSignature> _rootSignatures = new(StringComparer.Ordinal);
    private readonly Dictionary<string, D3D12SamplerTable> _samplerTables = new(StringComparer.Ordinal);

    private readonly D3D12RhiAccelerationStructures? _accelerationStructures;

    private readonly D3D12BufferPool _defaultPool;
    private D3D12RhiBuffer? _zeroes;

    private readonly D3D12BufferPool _uploadPool;
    private readonly D3D12BufferPool? _gpuUploadPool;

    private int _openEncoders;

    private bool _disposed;
    private const int SwapchainBuffers = 3;

    private unsafe IDXGISwapChain3* _swapchain;
    private D3D12RhiTexture[] _backBuffers = [];
    private D3D12RhiTexture[] _offscreen = [];
    private RhiTextureFormat _surfaceFormat = RhiTextureFormat.Bgra8Unorm;

    /// <summary>The tick of the frame whose resources each slot owns.</summary>
    private readonly ulong[] _slotTickets = new ulong[FramesInFlight];

    private nint _latencyWaitable;
    private bool _tearing;
    private bool _vsync = true;

    private int _frameSlot;
    private bool _inFrame;
    private const uint PresentAllowTearing = 0x200;
    private const HeapType GpuUploadHeap = (HeapType)5;
    private D3D12RhiCommandEncoder? _upload;
    private ulong _uploadChunkUsed;
    private ulong _uploadBytes;
    private StreamlineSession? _streamline;
    private string _streamlineUnavailable = "the NVIDIA DLSS runtime is not installed";
    private nint _frameWait;
    private ulong _frameWaitValue;
    private nint _window;
    private readonly List<(ulong Done, nint Allocator)> _allocators = [];
    private readonly Stack<nint> _lists = new();
    private const ulong StagingChunkBytes = 4ul * 1024 * 1024;
    private const ulong MaxPendingUploadBytes = 64ul * 1024 * 1024;
    private const int MaxFreeStagingChunks = 8;
    private readonly List<D3D12RhiBuffer> _freeStaging = [];
    private readonly List<(ulong Done, D3D12RhiBuffer Resource)> _usedStaging = [];
    private readonly List<D3D12RhiBuffer> _uploadChunks = [];
    public unsafe D3D12RhiDevice(D3D12Context context, IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(logger);

        Context = context;
        Api = Silk.NET.Direct3D12.D3D12.GetApi();
        _defaultPool = new D3D12BufferPool(Native, HeapType.Default, "device buffers");
        _uploadPool = new D3D12BufferPool(Native, HeapType.Upload, "upload buffers");
        _gpuUploadPool = context.Capabilities.GpuUploadHeap
            ? new D3D12BufferPool(Native, GpuUploadHeap, "GPU upload buffers")
            : null;

        ShaderHeap = new D3D12DescriptorHeap(Native, DescriptorHeapType.CbvSrvUav, 1_000_000, true, "shader heap");
        SamplerHeap = new D3D12DescriptorHeap(Native, DescriptorHeapType.Sampler, 2048, true, "sampler heap");
        RtvHeap = new D3D12AttachmentDescriptors(Native, DescriptorHeapType.Rtv, 1024, "render targets");
        DsvHeap = new D3D12AttachmentDescriptors(Native, DescriptorHeapType.Dsv, 1024, "depth targets");

        _draw = CreateSignature(IndirectArgumentType.Draw, 16, "draw indirect");
        _drawIndexed = CreateSignature(IndirectArgumentType.DrawIndexed, RhiDrawIndexedArguments.Size, "draw indexed indirect");
        _dispatch = CreateSignature(IndirectArgumentType.Dispatch, 12, "dispatch indirect");

        Features = new RhiFeatures(
            Context.Capabilities.RaytracingTier >= D3D12RaytracingTier.Tier1_1,
            true, true, true, true, true, false, true);
        Limits = new RhiLimits(
            16_384, 2048,
            2048, 8,
            2048,
            1_000_000, 1_000_000,
            1_000_000,
            64ul * 1024,
            2ul << 30,
            128,
            32_768,
            1024,
            65_535,
            8, 8);

        CreateUploads();
        Pipelines = new D3D12PipelineCache(Native, context.AdapterName, logger);
        // Built last, once everything it borrows — the command signatures, the
        // queue — exists.
        _accelerationStructures = Features.RayQuery
            ? new D3D12RhiAccelerationStructures(this)
            : null;
    }

    public D3D12Context Context { get; }

    public Silk.NET.Direct3D12.D3D12 Api { get; }

    public ID3D12Device10* Native => Context.Device;

    /// <summary>The pool that suballocates buffers of a heap type, if there is one.</summary>
    public D3D12BufferPool? PoolFor(HeapType heap) => heap switch
    {
        HeapType.Default => _defaultPool,
        HeapType.Upload => _uploadPool,
        GpuUploadHeap => _gpuUploadPool,
        _ => null,
    };

    public D3D12PipelineCache Pipelines { get; }

    public D3D12DescriptorHeap ShaderHeap { get; }

    public D3D12DescriptorHeap SamplerHeap { get; }

    public D3D12AttachmentDescriptors RtvHeap { get; }

    public D3D12AttachmentDescriptors DsvHeap { get; }

    public ID3D12CommandSignature* DrawSignature => _draw;

    private ID3D12CommandSignature* _drawIndexed;

    public ID3D12CommandSignature* DrawIndexedSignature => _drawIndexed;

    private ID3D12CommandSignature* _dispatch;

    public ID3D12CommandSignature* DispatchSignature => _dispatch;

    public string AdapterName => Context.AdapterName;

    public string ApiName => "Direct3D 12";

    public double TimestampPeriodNanoseconds => 1_000_000_000.0 / Context.Capabilities.TimestampFrequency;

    public RhiFeatures Features { get; }

    public ShaderTarget ShaderTarget => ShaderTarget.Dxil;

    public RhiLimits Limits { get; }

    public IRhiAccelerationStructures? AccelerationStructures => _accelerationStructures;

    /// <summary>Defers a release until the GPU is known to have finished with what it
    /// names. Once the device is disposed the release runs at once.</summary>
    public void Retire(Action release)
    {
        ArgumentNullException.ThrowIfNull(release);
        if (_disposed)
        {
            // An object disposed with its device is never disposed by anything.
            release();
            return;
        }
        // Left undated here; the next Execute with no encoder open stamps it with that
        // submission's ticket, so the release waits for work recorded after it was named.
        _retired.Add((Undated, release));
    }

    internal void EncoderOpened() => _openEncoders++;
    internal void EncoderClosed() => _openEncoders--;

    /// <summary>A release named while an encoder is open may be encoded into it, so it is
    /// not dated until no encoder is open.</summary>
    private void DateReleases(ulong ticket)
    {
        // Undated entries stay pending until a submission finds every encoder closed, so a release
        // can lag several submissions behind while encoders stay open.
        if (_openEncoders > 0)
        {
            return;
        }
        for (var i = 0; i < _retired.Count; i++)
        {
            if (_retired[i].Item1 == Undated)
            {
                _retired[i] = (ticket, _retired[i].Item2);
            }
        }
    }

    public void ReleaseRetired()
    {
        if (_retired.Count == 0)
        {
            return;
        }
        var completed = Context.Completed;
        for (var i = 0; i < _retired.Count; i++)
        {
            // Entries are visited in insertion order and a completed one is removed in place, so
            // the index steps back one to look at the entry that slid into its slot.
            if (_retired[i].Item1 <= completed)
            {
                _retired[i].Item2();
                // Runs before removal; if the release throws, the entry stays queued and would run
                // again on the next pass.
                _retired.RemoveAt(i);
                i--;
            }
        }
    }

    /// <summary>A buffer of zeroes, created on first need and kept for the life of the
    /// device.</summary>
    public D3D12RhiBuffer Zeroes => _zeroes ??= CreateZeroes();

    private unsafe D3D12RhiBuffer CreateZeroes()
    {
        var desc = new ResourceDesc1
        {
            Dimension = ResourceDimension.Buffer,
            Width = StagingChunkBytes,
            Height = 1,
            DepthOrArraySize = 1,
            MipLevels = 1,
            SampleDesc = new SampleDesc(1, 0),
            Layout = TextureLayout.LayoutRowMajor,
        };
        var heap = new HeapProperties { Type = HeapType.Default };
        ID3D12Resource* resource = null;
        var iid = ID3D12Resource.Guid;
        D3D12Check.Ok(Native->CreateCommittedResource3(
            &heap, HeapFlags.None, &desc, BarrierLayout.Undefined, null,
            null, 0, null, &iid, (void**)&resource), "CreateCommittedResource3 (zeroes)");
        D3D12Names.Set((ID3D12Object*)resource, "zeroes");
        return new D3D12RhiBuffer(this, resource, new RhiBufferDescriptor(StagingChunkBytes, RhiBufferUsage.CopySource, "zeroes"),
            HeapType.Default, StagingChunkBytes);
    }

    public D3D12RootSignature RootSignatureFor(D3D12RhiPipelineLayout layout,
        IReadOnlyList<ShaderReflection> reflections, bool graphics, string label)
    {
        // The reflected modules and their variants decide the resource set, so they are
        // part of the identity along with the layout.
        var identity = $"{layout.Identity}|{graphics}|" +
            string.Join(",", reflections.Select(r => $"{r.Module}.{r.Variant}"));
        if (!_rootSignatures.TryGetValue(identity, out var root))
        {
            root = D3D12RootSignature.Build(this, layout, reflections, graphics, label);
            _rootSignatures[identity] = root;
        }
        return root;
    }

    /// <summary>Finds or writes the sampler table for a set of samplers and takes a
    /// reference on it.</summary>
    public D3D12SamplerTable SamplerTableFor(IReadOnlyList<D3D12RhiSampler> samplers)
    {
        // Everything in a descriptor is state but its label, which names nothing on the GPU.
        var key = string.Join("|", samplers.Select(sampler =>
        {
            var descriptor = sampler.Descriptor;
            // The descriptor is a copy, so clearing the label changes only the key; two samplers
            // differing only by label share one table.
            descriptor = descriptor with { Label = string.Empty };
            return descriptor.ToString();
        }));
        if (!_samplerTables.TryGetValue(key, out var table))
        {
            var start = SamplerHeap.Allocate(samplers.Count);
            for (var i = 0; i < samplers.Count; i++)
            {
                var descriptor = samplers[i].Descriptor;
                WriteSampler(in descriptor, SamplerHeap.Cpu(start + i));
            }
            table = new D3D12SamplerTable(this, key, start, samplers.Count);
            _samplerTables[key] = table;
        }
        // A reference is taken on both a found and a new table; ForgetSamplerTable frees the heap
        // range once nothing holds it.
        table.Acquire();
        return table;
    }

    /// <summary>Frees a sampler table that nothing references any more.</summary>
    public void ForgetSamplerTable(D3D12SamplerTable table)
    {
        _samplerTables.Remove(table.Key);
        SamplerHeap.Free(table.Start, table.Count);
    }

    /// <summary>Budget, committed memory, heap occupancy and queued releases.</summary>
    public string DescribeMemory()
    {
        var (budget, used) = Context.LocalMemory();
        return string.Join('\n',
            "Direct3D 12:",
            string.Create(CultureInfo.InvariantCulture, $"  local memory: {used / (1024 * 1024)} MiB of a {budget / (1024 * 1024)} MiB budget"),
            string.Create(CultureInfo.InvariantCulture, $"  shader heap: {ShaderHeap.InUse}/{ShaderHeap.Capacity}, samplers {SamplerHeap.InUse}/{SamplerHeap.Capacity}"),
            string.Create(CultureInfo.InvariantCulture, $"  render targets: {RtvHeap.InUse}, depth targets: {DsvHeap.InUse}"),
            string.Create(CultureInfo.InvariantCulture, $"  upload staging: {_freeStaging.Count} spare chunk(s), {_usedStaging.Count} in flight; {_retired.Count} release(s) waiting"));
    }

    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The GPU must be idle before anything below is freed, since submitted lists may still
        // reference it.
        Context.WaitIdle();

        ReleaseSwapchain();
        _zeroes?.Dispose();
        DisposeUploads();
        DisposeLists();
        // Set before the queued releases run, so any release that calls Retire runs at once
        // instead of adding to the list being iterated.
        _disposed = true;
        // Queued releases run now, before the pools and heaps they return to go.
        foreach (var (_, release) in _retired)
        {
            release();
        }
        _retired.Clear();
        // Pools and heaps go only after the releases that return memory and slots to them.
        _defaultPool.Dispose();
        _uploadPool.Dispose();
        _gpuUploadPool?.Dispose();
        foreach (var root in _rootSignatures.Values)
        {
            root.Dispose();
        }
        _rootSignatures.Clear();
        Pipelines.Dispose();
        D3D12Check.Release(ref _draw);
        D3D12Check.Release(ref _drawIndexed);
        D3D12Check.Release(ref _dispatch);
        ShaderHeap.Dispose();
        SamplerHeap.Dispose();
        RtvHeap.Dispose();
        DsvHeap.Dispose();
        // The context holds the device and queue, so it is released last.
        Context.Dispose();
    }

    /// <summary>Writes an RHI sampler into its table slot.</summary>
    private unsafe void WriteSampler(in RhiSamplerDescriptor descriptor, CpuDescriptorHandle destination)
    {
        var desc = new SamplerDesc
        {
            Filter = D3D12Translation.SamplerFilter(in descriptor),
            AddressU = D3D12Translation.AddressMode(descriptor.AddressU),
            AddressV = D3D12Translation.AddressMode(descriptor.AddressV),
            AddressW = D3D12Translation.AddressMode(descriptor.AddressW),
            MipLODBias = descriptor.MipLodBias,
            MaxAnisotropy = (uint)Math.Clamp(descriptor.MaxAnisotropy, 1, 16),
            ComparisonFunc = descriptor.Compare is { } compare
                ? D3D12Translation.Compare(compare) : ComparisonFunc.Never,
            MinLOD = descriptor.LodMin,
            MaxLOD = descriptor.LodMax,
        };
        Native->CreateSampler(&desc, destination);
    }

    private ID3D12CommandSignature* CreateSignature(IndirectArgumentType type, uint stride, string label)
    {
        var argument = new IndirectArgumentDesc { Type = type };
        var desc = new CommandSignatureDesc { ByteStride = stride, NumArgumentDescs = 1, PArgumentDescs = &argument };
        ID3D12CommandSignature* signature = null;
        var iid = ID3D12CommandSignature.Guid;
        D3D12Check.Ok(Native->CreateCommandSignature(&desc, null, &iid, (void**)&signature),
            $"CreateCommandSignature ({label})");
        return signature;
    }

    public RhiTextureFormat SurfaceFormat => _offscreen.Length > 0 ? _offscreen[0].Format : _surfaceFormat;

    public unsafe IDXGISwapChain3* Swapchain => _swapchain;

    /// <inheritdoc/>
    public void AttachOffscreen(int width, int height, RhiTextureFormat format)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        foreach (var target in _offscreen)
        {
            target.Dispose();
        }
        // One target per frame slot, so the frame being recorded never draws into the target the
        // previous frame may still be reading.
        _offscreen = new D3D12RhiTexture[FramesInFlight];
        for (var i = 0; i < _offscreen.Length; i++)
        {
            _offscreen[i] = (D3D12RhiTexture)CreateTexture(new RhiTextureDescriptor(
                width, height, format,
                RhiTextureUsage.RenderTarget | RhiTextureUsage.CopySource | RhiTextureUsage.Sampled,
                Label: "offscreen-" + i));
        }
    }

    public IRhiTexture OffscreenTarget(int index) => _offscreen[index % _offscreen.Length];

    public unsafe bool BeginFrame(out RhiFrame frame)
    {
        ThrowIfDisposed();
        frame = default;
        if (_inFrame)
        {
            throw new GraphicsDeviceException("A frame is already begun; end it before beginning another.");
        }
        if (_offscreen.Length == 0 && _swapchain == null)
        {
            throw new GraphicsDeviceException("This device has no swapchain, so it presents no frames.");
        }

        // The latency waitable is what bounds how far the CPU runs ahead; the fence wait
        // below then guarantees the slot's own previous frame is done before its
        // resources are overwritten.
        if (_latencyWaitable != 0)
        {
            // Waits at most a second, so a waitable that is never signalled stalls the frame but
            // does not hang it; the result is not checked.
            Kernel32.WaitForSingleObject(_latencyWaitable, 1000);
        }
        // Each of the two slots remembers the ticket of its last frame; with FramesInFlight = 2
        // this blocks until the frame two back has finished. A ticket of 0 on the first frames
        // returns at once.
        Context.WaitFor(_slotTickets[_frameSlot], System.Threading.Timeout.InfiniteTimeSpan);
        ReleaseRetired();
        ReleaseFinishedStaging();
        _inFrame = true; // claimed before GetCurrentBackBufferIndex can throw

        if (_offscreen.Length > 0)
        {
            // Offscreen targets are indexed by frame slot, so the frame's index and slot are
            // always the same here.
            frame = new RhiFrame(_offscreen[_frameSlot].View, Index: _frameSlot, FrameInFlight: _frameSlot);
            return true;
        }

        // The buffer index is read after the waits, so it names the buffer the swapchain will
        // present next.
        var backBuffer = (int)_swapchain->GetCurrentBackBufferIndex();
        // A missing wrapper means the back buffers were released, such as after a failed resize,
        // so they are wrapped again before use.
        if (backBuffer >= _backBuffers.Length || _backBuffers[backBuffer] is null)
        {
            // ResizeBuffers requires every reference to the old buffers gone.
            ReleaseBackBuffers();
            WrapBackBuffers();
            // Checked after rewrapping, because the count comes from the swapchain's own
            // description.
            if (backBuffer >= _backBuffers.Length)
            {
                // Released so a later BeginFrame is not refused as already in a frame.
                _inFrame = false; // EndFrame never runs for a frame that could not begin
                throw new GraphicsDeviceException(
                    $"The swapchain handed out buffer {backBuffer} and says it has {_backBuffers.Length}.");
            }
        }

        frame = new RhiFrame(_backBuffers[backBuffer].View, Index: backBuffer, FrameInFlight: _frameSlot);
        return true;
    }

    public unsafe bool EndFrame(in RhiFrame frame)
    {
        ThrowIfDisposed();
        if (!_inFrame)
        {
            throw new GraphicsDeviceException("No frame is begun, so there is none to end.");
        }
        _inFrame = false;
        // With offscreen targets attached the swapchain is never presented, even if one exists.
        var swapchain = _swapchain != null && _offscreen.Length == 0;
        if (swapchain)
        {
            // The transition to PRESENT is the last thing the frame does, so a pass that
            // rebound an attachment's state cannot leave the back buffer behind.
            using var present = (D3D12RhiCommandEncoder)CreateCommandEncoder("present");
            RestoreTagsForPresent(present);
            if (_backBuffers[frame.Index] is { } backBuffer)
            {
                present.Use(backBuffer, D3D12Use.Present);
                present.FlushBarriers();
            }
            IRhiCommandBuffer recorded = present.Finish("");
            Submit(new ReadOnlySpan<IRhiCommandBuffer>(in recorded));
        }
        else
        {
            // Still submits any pending uploads so the frame's ticket below covers them.
            Execute([]);
        }

        var hr = 0;
        if (swapchain)
        {
            // Tearing is only requested with vsync off and when the swapchain was created to allow
            // it; Present rejects the flag otherwise.
            var flags = (!_vsync && _tearing) ? PresentAllowTearing : 0u;
            _streamline?.BeforePresent();
            hr = _swapchain->Present(_vsync ? 1u : 0u, flags);
            _streamline?.AfterPresent();
        }

        // Taken after the present so the wait covers the copies and the transition too.
        _slotTickets[_frameSlot] = Context.Signal();
        // The slot advances even when Present failed, so the ticket just taken still protects the
        // slot it belongs to.
        _frameSlot = (_frameSlot + 1) % FramesInFlight;

        if (hr < 0)
        {
            // A device lost at present is a real condition to distinguish from other
            // faults, so the removal reason is said before the generic result.
            Context.CheckRemoved();
            D3D12Check.Ok(hr, "IDXGISwapChain::Present");
        }
        return true;
    }

    public unsafe void ConfigureSurface(int width, int height, bool vsync)
    {
        ThrowIfDisposed();
        // Nothing may still reference the old buffers, and any release queued against
        // them is safe to run once the wait completes.
        Context.WaitIdle();
        ReleaseRetired();
        if (_offscreen.Length > 0)
        {
            AttachOffscreen(width, height, _offscreen[0].Format);
            return;
        }
        if (_swapchain == null)
        {
            throw new GraphicsDeviceException("This device has no swapchain to configure.");
        }

        _vsync = vsync;
        ReleaseBackBuffers();
        // Buffer count 0 and FormatUnknown keep the existing count and format; the size is clamped
        // to at least 1 because a zero width or height resizes to the window's client area.
        D3D12Check.Ok(_swapchain->ResizeBuffers(0, (uint)Math.Max(1, width), (uint)Math.Max(1, height),
            Format.FormatUnknown, SwapchainFlags), "IDXGISwapChain::ResizeBuffers");
        WrapBackBuffers();
    }

    // DXGI_SWAP_CHAIN_FLAG_FRAME_LATENCY_WAITABLE_OBJECT, plus ALLOW_TEARING where supported.
    private uint SwapchainFlags
        => (uint)(0x40 | (_tearing ? 0x800 : 0));

    private unsafe void WrapBackBuffers()
    {
        SwapChainDesc1 desc;
        _swapchain->GetDesc1(&desc);
        _backBuffers = new D3D12RhiTexture[desc.BufferCount];
        for (uint i = 0; i < desc.BufferCount; i++)
        {
            ID3D12Resource* resource = null;
            var iid = ID3D12Resource.Guid;
            D3D12Check.Ok(_swapchain->GetBuffer(i, &iid, (void**)&resource), "IDXGISwapChain::GetBuffer");
            D3D12Names.Set((ID3D12Object*)resource, $"swapchain-{i}");
            var mutableDescriptor = new RhiTextureDescriptor(
                (int)desc.Width, (int)desc.Height, _surfaceFormat,
                RhiTextureUsage.RenderTarget | RhiTextureUsage.CopyDestination | RhiTextureUsage.CopySource, Label: "swapchain");
            // Wrapped in the Present layout, matching the state a buffer is in after Present hands
            // it back.
            _backBuffers[i] = new D3D12RhiTexture(this, resource, mutableDescriptor, BarrierLayout.Present, false);
        }
    }

    /// <summary>Releases the swapchain and offscreen targets once the GPU is idle.</summary>
    internal void ReleaseFrames()
    {
        if (_disposed)
        {
            return;
        }
        Context.WaitIdle();
        ReleaseRetired();
        ReleaseSwapchain();
    }

    private unsafe void ReleaseSwapchain()
    {
        ReleaseBackBuffers();
        foreach (var target in _offscreen)
        {
            target.Dispose();
        }
        _offscreen = [];
        if (_latencyWaitable != 0)
        {
            Kernel32.CloseHandle(_latencyWaitable);
            _latencyWaitable = 0;
        }
        D3D12Check.Release(ref _swapchain);
    }

    public IRhiBuffer CreateBuffer(in RhiBufferDescriptor descriptor)
    {
        ThrowIfDisposed();
        return CreateBufferCore(descriptor, pooled: true);
    }

    /// <summary>Materialises a buffer; a pooled one acquires its block instead.</summary>
    internal D3D12RhiBuffer CreateBufferCore(in RhiBufferDescriptor descriptor, bool pooled)
    {
        var usage = descriptor.Usage;
        // Readback buffers live in the readback heap and host-written ones in an upload
        // heap, in VRAM where the device offers a GPU upload heap and shaders address the
        // buffer; the rest live on the device.
        var heap = usage.HasFlag(RhiBufferUsage.MapRead)
            ? HeapType.Readback
            : !usage.HasFlag(RhiBufferUsage.MapWrite)
                ? HeapType.Default
                : Context.Capabilities.GpuUploadHeap
                  && usage.HasFlag(RhiBufferUsage.ShaderDeviceAddress)
                    ? GpuUploadHeap
                    : HeapType.Upload;
        // A zero-sized buffer is created as 4 bytes, since a committed resource needs a nonzero
        // width.
        var size = Math.Max(4ul, descriptor.SizeInBytes);

        // Constant buffers start on a 256-byte boundary, so a pool offset that is 256
        // aligned is a valid constant-buffer offset as well.
        size = usage.HasFlag(RhiBufferUsage.Uniform) ? (size + 255) & ~255ul : (size + 3) & ~3ul;
        // Only buffers of up to 16 MiB are suballocated; larger ones become committed resources.
        if (pooled && size <= 16ul * 1024 * 1024
            // Readback, storage and acceleration-structure buffers get a resource of their own.
            && (usage & (RhiBufferUsage.MapRead | RhiBufferUsage.Storage
                | RhiBufferUsage.AccelerationStructureStorage)) == 0
            && PoolFor(heap) is { } pool)
        {
            return Finish(new D3D12RhiBuffer(this, pool, pool.Allocate(size), descriptor, heap));
        }

        var resourceFlags = ResourceFlags.None;
        // Unordered access is only allowed on heaps the GPU can write; an upload heap buffer never
        // gets it even if marked Storage.
        if (usage.HasFlag(RhiBufferUsage.Storage) && (heap == HeapType.Default || heap == GpuUploadHeap))
        {
            resourceFlags |= ResourceFlags.AllowUnorderedAccess;
        }
        if (usage.HasFlag(RhiBufferUsage.AccelerationStructureStorage))
        {
            resourceFlags |= ResourceFlags.AllowUnorderedAccess;
        }
        var desc = new ResourceDesc1
        {
            Dimension = ResourceDimension.Buffer,
            Width = size,
            Height = 1,
            DepthOrArraySize = 1,
            MipLevels = 1,
            Format = Format.FormatUnknown,
            SampleDesc = new SampleDesc(1, 0),
            Layout = TextureLayout.LayoutRowMajor,
            Flags = resourceFlags,
        };
        var heapProperties = new HeapProperties { Type = heap };
        ID3D12Resource* resource = null;
        var iid = ID3D12Resource.Guid;
        D3D12Check.Ok(Native->CreateCommittedResource3(
            &heapProperties, HeapFlags.CreateNotZeroed, &desc, BarrierLayout.Undefined, null,
            null, 0, null, &iid, (void**)&resource), $"CreateCommittedResource3 (buffer '{descriptor.Label}', {size} bytes)");
        D3D12Names.Set((ID3D12Object*)resource, descriptor.Label);
        return Finish(new D3D12RhiBuffer(this, resource, descriptor, heap, size));
    }

    /// <summary>Gives a buffer that shaders address a raw view in the shader heap.</summary>
    private D3D12RhiBuffer Finish(D3D12RhiBuffer buffer)
    {
        if (buffer.Usage.HasFlag(RhiBufferUsage.ShaderDeviceAddress))
        {
            var slot = ShaderHeap.Allocate(1);
            // The view covers the whole allocation, which may be larger than the requested size
            // after rounding.
            WriteRawView(buffer, 0, buffer.AllocatedBytes, ShaderHeap.Cpu(slot));
            buffer.BindlessDescriptor = slot;
            // The shader handle is the heap slot index, not a GPU address.
            buffer.ShaderHandle = (ulong)slot;
        }
        return buffer;
    }

    public IRhiSampler CreateSampler(in RhiSamplerDescriptor descriptor)
    {
        ThrowIfDisposed();
        return new D3D12RhiSampler(descriptor);
    }

    public IRhiShaderModule CreateShaderModule(in RhiShaderModuleDescriptor descriptor)
    {
        ThrowIfDisposed();
        var variant = string.IsNullOrEmpty(descriptor.Variant.Name) ? ShaderVariant.Default : descriptor.Variant;
        return new D3D12RhiShaderModule(descriptor.Module, variant, descriptor.Label.Length > 0 ? descriptor.Label : descriptor.Module.ToString());
    }

    public IRhiBindGroupLayout CreateBindGroupLayout(RhiBindGroupLayoutDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        return new D3D12RhiBindGroupLayout(descriptor);
    }

    public IRhiBindGroup CreateBindGroup(RhiBindGroupDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();

        var layout = (D3D12RhiBindGroupLayout)descriptor.Layout;
        // -1 marks a group with no table; descriptors are written as start + slot.Table, so a
        // layout with no tables must never reach those writes.
        var start = layout.TableCount > 0 ? ShaderHeap.Allocate(layout.TableCount) : -1;
        var samplers = new D3D12RhiSampler[layout.SamplerCount];
        var address = new ulong[layout.DynamicCount];
        var references = new List<(object, D3D12Use)>();

        foreach (var entry in descriptor.Entries)
        {
            var slot = layout.Find(entry.Binding) ?? throw new GraphicsDeviceException(
                $"'{descriptor.Label}' binds {entry.Binding}, which its layout '{layout.Label}' has no entry for.");
            switch (slot.Entry.Type)
            {
                case RhiBindingType.Sampler or RhiBindingType.ComparisonSampler:
                    samplers[slot.Table] = (D3D12RhiSampler?)entry.Sampler
                        ?? throw new GraphicsDeviceException($"'{descriptor.Label}' binding {entry.Binding} wants a sampler.");
                    break;
                case RhiBindingType.UniformBuffer or RhiBindingType.ReadOnlyStorageBuffer or RhiBindingType.StorageBuffer:
                    var buffer = (D3D12RhiBuffer?)entry.Buffer
                        ?? throw new GraphicsDeviceException($"'{descriptor.Label}' binding {entry.Binding} wants a buffer.");
                    // A size of 0 binds from the offset to the end of the buffer.
                    var size = entry.Size == 0 ? buffer.SizeInBytes - entry.Offset : entry.Size;
                    references.Add((buffer, slot.Entry.Type switch
                    {
                        RhiBindingType.UniformBuffer => D3D12Use.Constant,
                        RhiBindingType.ReadOnlyStorageBuffer => D3D12Use.Sampled,
                        _ => D3D12Use.StorageWrite,
                    }));
                    if (slot.Dynamic >= 0)
                    {
                        // Written with each command's offset, not here.
                        address[slot.Dynamic] = buffer.GpuAddress + entry.Offset;
                    }
                    else
                    {
                        WriteBufferView(slot.Entry, buffer, entry.Offset, size,
                            ShaderHeap.Cpu(start + slot.Table));
                    }
                    break;
                case RhiBindingType.SampledTexture:
                    var srv = (D3D12RhiTextureView?)entry.TextureView
                        ?? throw new GraphicsDeviceException($"'{descriptor.Label}' binding {entry.Binding} wants a texture.");
                    srv.WriteShaderResource(ShaderHeap.Cpu(start + slot.Table), slot.Entry.ViewDimension);
                    references.Add((srv.Owner, D3D12Use.Sampled));
                    break;
                case RhiBindingType.StorageTexture:
                    var uav = (D3D12RhiTextureView?)entry.TextureView
                        ?? throw new GraphicsDeviceException($"'{descriptor.Label}' binding {entry.Binding} wants a texture.");
                    uav.WriteUnorderedAccess(ShaderHeap.Cpu(start + slot.Table), slot.Entry.ViewDimension, slot.Entry.StorageFormat);
                    references.Add((uav.Owner, slot.Entry.StorageAccess == RhiStorageAccess.ReadOnly ? D3D12Use.StorageRead : D3D12Use.StorageWrite));
                    break;
                case RhiBindingType.AccelerationStructure:
                    var accelerationStructure = entry.AccelerationStructure
                        ?? throw new GraphicsDeviceException($"'{descriptor.Label}' binding {entry.Binding} wants an acceleration structure.");
                    WriteAccelerationStructureView(accelerationStructure, ShaderHeap.Cpu(start + slot.Table));
                    break;
            }
        }
        // Samplers go into a shared, reference-counted table instead of this group's range of the
        // shader heap.
        var table = samplers.Length > 0 ? SamplerTableFor(samplers) : null;
        return new D3D12RhiBindGroup(this, layout, start, table, address, [.. references], descriptor.Label);
    }

    public IRhiPipelineLayout CreatePipelineLayout(RhiPipelineLayoutDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        if (descriptor.PushDataBytes > Limits.MaxPushDataBytes)
        {
            throw new GraphicsDeviceException(
                $"The layout '{descriptor.Label}' wants {descriptor.PushDataBytes} bytes of push data and " +
                $"this device offers {Limits.MaxPushDataBytes}.");
        }
        return new D3D12RhiPipelineLayout(descriptor);
    }

    public IRhiRenderPipeline CreateRenderPipeline(RhiRenderPipelineDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        return new D3D12RhiRenderPipeline(this, descriptor);
    }

    public IRhiComputePipeline CreateComputePipeline(RhiComputePipelineDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        return new D3D12RhiComputePipeline(this, descriptor);
    }

    public IRhiQuerySet CreateQuerySet(in RhiQuerySetDescriptor descriptor)
    {
        ThrowIfDisposed();
        var heapDesc = new QueryHeapDesc
        {
            Type = descriptor.Type == RhiQueryType.Timestamp ? QueryHeapType.Timestamp : QueryHeapType.Occlusion,
            Count = (uint)descriptor.Count,
        };
        ID3D12QueryHeap* heap = null;
        var iid = ID3D12QueryHeap.Guid;
        D3D12Check.Ok(Native->CreateQueryHeap(&heapDesc, &iid, (void**)&heap), $"CreateQueryHeap ({descriptor.Label})");
        D3D12Names.Set((ID3D12Object*)heap, descriptor.Label);
        return new D3D12RhiQuerySet(this, heap, descriptor);
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    public IRhiStreamline? Streamline => _streamline;

    public string StreamlineUnavailableReason => _streamline is null ? _streamlineUnavailable : string.Empty;

    /// <summary>Bound once the adapter has been queried and defaults to none — the backend
    /// without streamline builds this device too, and every call above must work without it.</summary>
    internal void AttachStreamline(StreamlineSession streamline)
    {
        ArgumentNullException.ThrowIfNull(streamline);
        _streamline = streamline;
    }

    /// <summary>Drops the session and records why it is unavailable.</summary>
    internal void DetachStreamline(string reason)
    {
        _streamline = null;
        _streamlineUnavailable = reason;
    }

    internal void AddFrameWait(nint fence, ulong value)
    {
        _frameWait = fence;
        _frameWaitValue = value;
    }

    /// <summary>Tears the swapchain down, runs <paramref name="between"/>, and attaches a
    /// new one of the same size to the same window.</summary>
    internal unsafe void RebuildSwapchain(Action between)
    {
        ArgumentNullException.ThrowIfNull(between);
        if (_swapchain == null)
        {
            throw new GraphicsDeviceException("This device has no swapchain to rebuild.");
        }
        if (_inFrame)
        {
            throw new GraphicsDeviceException("The swapchain cannot be rebuilt in the middle of a frame.");
        }

        SwapChainDesc1 desc;
        _swapchain->GetDesc1(&desc);
        Context.WaitIdle();

        // Releases run before the swapchain goes so none still refers to the old back buffers.
        ReleaseRetired();
        ReleaseSwapchain();
        between();
        // Rebuilt at the size read before the teardown; vsync and window are kept from the current
        // state.
        AttachSwapchain(_window, (int)desc.Width, (int)desc.Height, _vsync);
    }

    /// <summary>Holds the queue back until work another device submitted has finished,
    /// exactly once, so the encoders being built against this device may sample it.</summary>
    private unsafe void ApplyFrameWait()
    {
        if (_frameWait == 0)
        {
            return;
        }
        // Server-side: the queue waits on the GPU, not the CPU. Recording and
        // submission carry on, and only the queue holds back until the other
        // device's work has finished.
        D3D12Check.Ok(Context.Queue->Wait((ID3D12Fence*)_frameWait, _frameWaitValue),
            "ID3D12CommandQueue::Wait");
        // Cleared after one use, so only the next submission waits on the other device.
        _frameWait = 0;
        _frameWaitValue = 0;
    }

    /// <summary>Returns the resources tagged for the upscaler to the states the present
    /// expects.</summary>
    private void RestoreTagsForPresent(D3D12RhiCommandEncoder encoder)
        => _streamline?.PrepareForPresent(texture =>
            D3D12StreamlineAdapter.RestoreForPresent(encoder, texture));

    public unsafe IRhiCommandEncoder CreateCommandEncoder(string label = "")
    {
        ThrowIfDisposed();
        TakeList(out var allocator, out var list);
        EncoderOpened();
        return new D3D12RhiCommandEncoder(this, allocator, list, label, counted: true);
    }

    public void Submit(ReadOnlySpan<IRhiCommandBuffer> commands)
    {
        ThrowIfDisposed();
        var buffers = new D3D12RhiCommandBuffer[commands.Length];
        for (var i = 0; i < commands.Length; i++)
        {
            var buffer = (D3D12RhiCommandBuffer)commands[i];
            if (buffer.Submitted)
            {
                throw new GraphicsDeviceException($"'{buffer.Label}' has been submitted already.");
            }
            buffer.Submitted = true;
            buffers[i] = buffer;
        }
        Execute(buffers);
    }

    public void Flush()
    {
        ThrowIfDisposed();
        Execute([]);
        // The wait, not just the signal: a caller runs this to settle the GPU, and a flush
        // that merely queued the work read back results that were not there.
        Context.WaitFor(Context.Signalled, System.Threading.Timeout.InfiniteTimeSpan);
        ReleaseRetired();
    }

    public void WaitIdle()
    {
        ThrowIfDisposed();
        Execute([]);
        Context.WaitIdle();
        ReleaseRetired();
        ReleaseFinishedStaging();
    }

    public IRhiWorkMarker MarkSubmittedWork()
    {
        ThrowIfDisposed();
        // Marks the last ticket signalled; work still sitting in the upload encoder is not covered
        // until submitted.
        return new D3D12RhiWorkMarker(Context, Context.Signalled);
    }

    public unsafe void WriteBuffer(IRhiBuffer buffer, ulong offset, ReadOnlySpan<byte> data)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ThrowIfDisposed();
        var destination = (D3D12RhiBuffer)buffer;
        if (data.IsEmpty)
        {
            return;
        }

        // Host-visible buffers are written straight through their mapping; readback buffers are
        // excluded and go through a copy so the GPU does the writing.
        if (destination.Mapped != null && destination.Heap != HeapType.Readback)
        {
            data.CopyTo(new
            Span<byte>(destination.Mapped + offset, data.Length));
            return;
        }

        // Staged copies start on a 16-byte boundary within the chunk.
        var (staging, staged) = Stage((ulong)data.Length, 16);
        data.CopyTo(new
        Span<byte>(staging.Mapped + staged, data.Length));
        var encoder = OpenUpload();
        // The destination is moved to copy-dest within the upload list, ahead of every copy
        // recorded since the last submission.
        encoder.Use(destination, D3D12Use.CopyDest);
        encoder.FlushBarriers();
        encoder.List->CopyBufferRegion(destination.Resource, destination.Offset + offset,
            staging.Resource, staging.Offset + staged, (ulong)data.Length);
        Uploaded((ulong)data.Length);
    }

    public IRhiReadback ReadBuffer(IRhiBuffer buffer, ulong offset = 0, ulong sizeInBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ThrowIfDisposed();
        var source = (D3D12RhiBuffer)buffer;
        if (source.Heap != HeapType.Readback)
        {
            throw new GraphicsDeviceException($"'{source.Label}' was not created to be read back.");
        }

        // A size of 0 reads from the offset to the end of the buffer.
        var size = sizeInBytes == 0 ? source.SizeInBytes - offset : sizeInBytes;
        // The readback waits for the ticket of the last submission that wrote the buffer.
        return new D3D12RhiReadback(this, source, offset, size, source.WriteTicket);
    }

    // Each encoder takes its own command list; idle ones come back here, tagged with the
    // ticket of the submission that carried them.
    public unsafe void ReturnList(ID3D12CommandAllocator* allocator, ID3D12GraphicsCommandList7* list, ulong ticket)
    {
        _lists.Push((nint)list);
        _allocators.Add((ticket, (nint)allocator));
    }

    private unsafe ulong Execute(D3D12RhiCommandBuffer[] buffers)
    {
        // Pending uploads are always executed ahead of the caller's buffers, so data written
        // through WriteBuffer is in place before any command that reads it.
        var upload = TakeUpload();
        if (buffers.Length == 0 && upload is null)
        {
            // Nothing was recorded, so the last signalled ticket stands.
            return Context.Signalled;
        }

        // The wait belongs to the first submission that finds it pending.
        ApplyFrameWait();

        var executed = new List<(nint Allocator, nint List)>();
        if (upload is not null)
        {
            ExecuteOne(upload, executed);
        }
        foreach (var buffer in buffers)
        {
            ExecuteOne(buffer, executed);
        }
        // One signal covers the upload list and every buffer; the lists, staging chunks, written
        // buffers and dated releases all share this ticket.
        var ticket = Context.Signal();
        // Dated only after the signal, so a release waits for this submission, including anything
        // recorded into the lists just executed.
        DateReleases(ticket);
        foreach (var (allocator, list) in executed)
        {
            ReturnList((ID3D12CommandAllocator*)allocator, (ID3D12GraphicsCommandList7*)list, ticket);
        }

        if (upload is not null)
        {
            // The chunks the uploads read from are reused once the GPU has passed this ticket.
            ReturnList(upload.Allocator, upload.List, ticket);
            // Every chunk filled since the last submission is tagged with this ticket and cannot
            // be handed out again until the GPU has passed it.
            foreach (var chunk in _uploadChunks)
            {
                _usedStaging.Add((ticket, chunk));
            }
            _uploadChunks.Clear();
        }

        foreach (var buffer in buffers)
        {
            foreach (var written in buffer.Written)
            {
                // A readback of this buffer waits for this ticket before reading.
                written.WriteTicket = ticket;
            }
            ReturnList(buffer.Allocator, buffer.List, ticket);
        }

        ReleaseRetired();
        ReleaseFinishedStaging();
        return ticket;
    }

    /// <summary>The encoder transfers are recorded into, started on first need.
    /// Folded into the next submission so consecutive uploads land in one command list.</summary>
    private unsafe D3D12RhiCommandEncoder OpenUpload()
    {
        if (_upload is null)
        {
            TakeList(out var allocator, out var list);
            _upload = new D3D12RhiCommandEncoder(this, allocator, list, "uploads", counted: false);
            _upload.BeginEvent("uploads");
        }
        return _upload;
    }

    private D3D12RhiCommandBuffer? TakeUpload()
    {
        if (_upload is null)
        {
            return null;
        }
        // EndEvent before Finish, which requires that no debug label be open.
        _upload.EndEvent();
        var recorded = (D3D12RhiCommandBuffer)_upload.Finish("uploads");
        _upload = null;
        // A new upload batch starts with no chunk in use and no bytes counted.
        _uploadChunkUsed = 0;
        _uploadBytes = 0;
        return recorded;
    }

    private void Uploaded(ulong bytes)
    {
        _uploadBytes += bytes;
        // With 64 MiB pending the batch is submitted at once, which also resets the counter
        // through TakeUpload.
        if (_uploadBytes >= MaxPendingUploadBytes)
        {
            // Bounds the staging held alive and the copy recorded behind one wait.
            Execute([]);
        }
    }

    /// <summary>Reserves space in the staging chunk recorded transfers read from,
    /// starting a fresh chunk when it will not hold the request. A chunk cannot be
    /// written once submitted, since transfers between submissions are synchronised
    /// only through a wait — the free list is not consulted while one is still filling,
    /// which would hand out a chunk this frame's copies read.</summary>
    private (D3D12RhiBuffer Buffer, ulong Offset) Stage(ulong size, ulong alignment)
    {
        // Rounds up to a power-of-two alignment; with 37 bytes used and alignment 16 the next copy
        // starts at 48. The mask form assumes alignment is a power of two.
        var offset = (_uploadChunkUsed + alignment - 1) & ~(alignment - 1);
        if (_uploadChunks.Count > 0)
        {
            var end = offset + size;
            // Only the newest chunk is filled; older chunks in this batch are never revisited even
            // if they have room left.
            if (end <= _uploadChunks[^1].SizeInBytes)
            {
                _uploadChunkUsed = offset + size;
                return (_uploadChunks[^1], offset);
            }
        }

        D3D12RhiBuffer? chunk = null;
        // A request larger than a chunk never takes a spare one; it gets its own buffer of exactly
        // its size, which ReleaseFinishedStaging later disposes rather than keeping.
        if (size <= StagingChunkBytes && _freeStaging.Count > 0)
        {
            chunk = _freeStaging[^1];
            _freeStaging.RemoveAt(_freeStaging.Count - 1);
        }
        chunk ??= CreateBufferCore(
            new RhiBufferDescriptor(Math.Max(size, StagingChunkBytes), RhiBufferUsage.CopySource | RhiBufferUsage.MapWrite, "staging"),
            pooled: false);
        _uploadChunks.Add(chunk);
        // A fresh chunk is always filled from offset 0, so the alignment asked for holds
        // trivially.
        _uploadChunkUsed = size;
        return (chunk, 0);
    }

    /// <summary>Chunks that have carried their last copy come back to the free list.</summary>
    private void ReleaseFinishedStaging()
    {
        var completed = Context.Completed;
        // Walks backwards so RemoveAt does not shift entries not yet visited.
        for (var i = _usedStaging.Count - 1; i >= 0; i--)
        {
            var (ticket, chunk) = _usedStaging[i];
            if (ticket > completed)
            {
                continue;
            }
            _usedStaging.RemoveAt(i);
            // Only standard-sized chunks are kept, and at most 8 of them (32 MiB); oversized ones
            // and any beyond the cap are disposed.
            if (chunk.SizeInBytes == StagingChunkBytes && _freeStaging.Count < MaxFreeStagingChunks)
            {
                _freeStaging.Add(chunk);
            }
            else
            {
                chunk.Dispose();
            }
        }
    }

    /// <summary>Returns the spare upload chunks; otherwise they are held for the life of
    /// the device.</summary>
    public void TrimMemory()
    {
        foreach (var chunk in _freeStaging)
        {
            chunk.Dispose();
        }
        _freeStaging.Clear();
    }

    /// <summary>An idle list whose allocator the GPU has left, or a new one.</summary>
    private unsafe void TakeList(out ID3D12CommandAllocator* allocator, out ID3D12GraphicsCommandList7* list)
    {
        allocator = null;
        var completed = Context.Completed;
        // The first allocator whose ticket has completed is reused; Reset is only valid once the
        // GPU has finished with its commands.
        for (var i = 0; i < _allocators.Count; i++)
        {
            if (_allocators[i].Done <= completed)
            {
                allocator = (ID3D12CommandAllocator*)_allocators[i].Allocator;
                _allocators.RemoveAt(i);
                D3D12Check.Ok(allocator->Reset(), "ID3D12CommandAllocator::Reset");
                break;
            }
        }
        if (allocator == null)
        {
            ID3D12CommandAllocator* fresh = null;
            var allocatorId = ID3D12CommandAllocator.Guid;
            D3D12Check.Ok(Native->CreateCommandAllocator(CommandListType.Direct, &allocatorId, (void**)&fresh),
                "CreateCommandAllocator");
            allocator = fresh;
        }
        // Lists are not tied to allocators; a list can be reset against any allocator once it has
        // been closed, so idle lists and allocators are pooled apart.
        if (_lists.Count > 0)
        {
            list = (ID3D12GraphicsCommandList7*)_lists.Pop();
        }
        else
        {
            ID3D12GraphicsCommandList7* fresh = null;
            var listId = ID3D12GraphicsCommandList7.Guid;
            D3D12Check.Ok(Native->CreateCommandList1(
                0, CommandListType.Direct, CommandListFlags.None, &listId, (void**)&fresh),
                "CreateCommandList1");
            list = fresh;
        }
        // A reused allocator was only taken once its ticket had completed above.
        D3D12Check.Ok(list->Reset(allocator, null), "ID3D12GraphicsCommandList::Reset");
    }

    /// <summary>Writes the null view pipelines bind for missing resources.</summary>
    private void CreateUploads()
    {
        WriteNullView();
    }

    private unsafe void DisposeUploads()
    {
        var upload = TakeUpload();
        if (upload is not null)
        {
            // Ticket 0 makes the allocator count as finished at once; Dispose has already waited
            // for the GPU to go idle.
            ReturnList(upload.Allocator, upload.List, 0);
        }
        foreach (var (_, chunk) in _usedStaging)
        {
            chunk.Dispose();
        }
        foreach (var chunk in _uploadChunks.Concat(_freeStaging))
        {
            chunk.Dispose();
        }
        _usedStaging.Clear();
        _uploadChunks.Clear();
        _freeStaging.Clear();
    }

    IRhiBuffer IRhiDevice.CreateBuffer(in RhiBufferDescriptor descriptor) => CreateBuffer(descriptor);

    IRhiTexture IRhiDevice.CreateTexture(in RhiTextureDescriptor descriptor) => CreateTexture(descriptor);

    IRhiSampler IRhiDevice.CreateSampler(in RhiSamplerDescriptor descriptor) => CreateSampler(descriptor);

    IRhiShaderModule IRhiDevice.CreateShaderModule(in RhiShaderModuleDescriptor descriptor)
        => CreateShaderModule(descriptor);

    IRhiQuerySet IRhiDevice.CreateQuerySet(in RhiQuerySetDescriptor descriptor) => CreateQuerySet(descriptor);

    void IRhiDevice.WriteTexture<T>(
        in RhiTextureRegion destination,
        ReadOnlySpan<T> data, int bytesPerRow,
        in RhiExtent3D size
    )
        => this.WriteTexture(in destination, data, bytesPerRow, in size);

    bool IRhiDevice.EndFrame(in RhiFrame frame) => EndFrame(in frame);
}
