/*
 * Records each resource's uses within one encoder and turns them into D3D12 enhanced barriers.
 * UseTexture and UseBuffer map a D3D12Use to sync, access and layout and compare it with the
 * resource's State. A barrier is queued only on a layout change or a hazard. Flush records the
 * whole queue in one Barrier call; when a global barrier is part of it, every state is relaxed
 * through Covered. HandOffs exposes each texture's starting and final layout. Trackers and their
 * State objects are pooled.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Silk.NET.Direct3D12;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.D3D12.Sync;

internal sealed class D3D12BarrierTracker
{
    /// <summary>
    /// Only this pool is concurrent; each tracker's own collections are unsynchronised.
    /// </summary>
    private static readonly ConcurrentBag<D3D12BarrierTracker> Pool = new();
    /// <summary>
    /// Before-accesses of the global barrier. Render-target and depth-stencil writes are absent,
    /// which is why CoveredByGlobal keeps them pending.
    /// </summary>
    private const BarrierAccess WriteAccesses = BarrierAccess.UnorderedAccess | BarrierAccess.CopyDest |
                                                BarrierAccess.ResolveDest |
                                                BarrierAccess.RaytracingAccelerationStructureWrite;
    /// <summary>
    /// After-accesses of the global barrier; render-target and depth accesses are absent here too.
    /// </summary>
    private const BarrierAccess AllAccesses = BarrierAccess.VertexBuffer | BarrierAccess.ConstantBuffer |
                                              BarrierAccess.IndexBuffer | BarrierAccess.UnorderedAccess |
                                              BarrierAccess.ShaderResource | BarrierAccess.IndirectArgument |
                                              BarrierAccess.CopyDest | BarrierAccess.CopySource |
                                              BarrierAccess.ResolveDest | BarrierAccess.ResolveSource |
                                              BarrierAccess.RaytracingAccelerationStructureRead |
                                              BarrierAccess.RaytracingAccelerationStructureWrite;
    /// <summary>
    /// Keys compare by reference, so two distinct objects never share a state even if they are
    /// equal by value.
    /// </summary>
    private readonly Dictionary<object, State> _states = new(ReferenceEqualityComparer.Instance);
    private readonly Stack<State> _free = new();
    private readonly List<TextureBarrier> _textures = new();
    private readonly List<BufferBarrier> _buffers = new();
    private readonly List<D3D12LayoutHandOff> _handOffs = new();
    /// <summary>
    /// Set by RequireFull; makes the next Flush prepend a global barrier.
    /// </summary>
    private bool _flushAll;

    /// <summary>
    /// Diagnostic switch, enabled when the FENTATEC_D3D12_BARRIERS environment
    /// variable is set to "full".
    /// </summary>
    public static bool Full { get; set; } =
        string.Equals(Environment.GetEnvironmentVariable("FENTATEC_D3D12_BARRIERS"),
            "full", StringComparison.OrdinalIgnoreCase);

    public static D3D12BarrierTracker Rent() => Pool.TryTake(out var tracker) ? tracker : new();

    /// <summary>
    /// Clearing first moves the tracker's State objects onto its free stack instead of dropping
    /// them.
    /// </summary>
    public static void Return(D3D12BarrierTracker tracker)
    {
        ArgumentNullException.ThrowIfNull(tracker);
        tracker.Clear();
        Pool.Add(tracker);
    }

    internal IReadOnlyList<TextureBarrier> QueuedTextureBarriers => _textures;
    internal IReadOnlyList<BufferBarrier> QueuedBufferBarriers => _buffers;
    /// <summary>
    /// Drops queued barriers without recording them; per-resource state keeps what the uses set.
    /// </summary>
    internal void Discard()
    {
        _textures.Clear();
        _buffers.Clear();
    }

    public unsafe void UseTexture(object key, nint resource, D3D12Use use)
    {
        var info = Describe(use);
        // First use of a texture queues no barrier. The requested layout becomes both the current
        // layout and First, with its sync and access, so HandOffs reports the state this encoder's
        // work starts from.
        if (!_states.TryGetValue(key, out var state))
        {
            var firstLayout = info.Layout;
            state = NewState(resource, true);
            state.Layout = firstLayout;
            state.First = firstLayout;
            state.FirstSync = info.Sync;
            state.FirstAccess = info.Access;
            _states[key] = state;
            Remember(state, info);
            return;
        }

        // Ordered writes and the Common and DirectQueueGenericRead layouts need an exact layout
        // match; other uses keep the current layout if it permits the access. Example: a texture
        // in Common used as Sampled needs ShaderResource, which Allows accepts for Common, so it
        // stays in Common with no transition.
        if ((info.Ordered || info.Layout is BarrierLayout.Common or BarrierLayout.DirectQueueGenericRead
            ? state.Layout != info.Layout : !Allows(state.Layout, info.Access)))
        {
            // The transition waits on every pending write and read; a first mip level of
            // uint.MaxValue selects all subresources.
            _textures.Add(new TextureBarrier
            {
                SyncBefore = state.Pending(out var before), AccessBefore = before,
                SyncAfter = info.Sync, AccessAfter = info.Access,
                LayoutBefore = state.Layout, LayoutAfter = info.Layout,
                PResource = (ID3D12Resource*)resource,
                Subresources = new() { IndexOrFirstMipLevel = uint.MaxValue },
            });
            state.Layout = info.Layout;
            // The transition orders all earlier work, so the hazard history restarts before this
            // use is recorded.
            state.Reset();
            Remember(state, info);
            return;
        }

        // Same layout but a hazard: this barrier keeps the layout and only orders access.
        if (state.Hazard(info))
        {
            _textures.Add(new TextureBarrier
            {
                SyncBefore = state.Pending(out var before), AccessBefore = before,
                SyncAfter = info.Sync, AccessAfter = info.Access,
                LayoutBefore = state.Layout, LayoutAfter = state.Layout,
                PResource = (ID3D12Resource*)resource,
                Subresources = new() { IndexOrFirstMipLevel = uint.MaxValue },
            });
            state.Synchronised(info);
        }

        Remember(state, info);
    }

    public unsafe void UseBuffer(object key, nint resource, D3D12Use use)
    {
        var info = Describe(use);
        // Buffers have no layout, so only the first-use and hazard paths apply.
        if (!_states.TryGetValue(key, out var state))
        {
            state = NewState(resource, false);
            _states[key] = state;
            Remember(state, info);
            return;
        }

        if (state.Hazard(info))
        {
            _buffers.Add(new BufferBarrier
            {
                SyncBefore = state.Pending(out var before), AccessBefore = before,
                SyncAfter = info.Sync, AccessAfter = info.Access,
                PResource = (ID3D12Resource*)resource, Offset = 0, Size = ulong.MaxValue
            });
            state.Synchronised(info);
        }

        Remember(state, info);
    }

    /// <summary>
    /// Each tracked state drops what a global barrier has synchronised.
    /// </summary>
    public void Covered()
    {
        foreach (var state in _states.Values) state.CoveredByGlobal();
    }

    public void RequireFull()
    {
        _flushAll = true;
    }

    /// <summary>
    /// One entry per texture, buffers skipped. The returned copy stays unchanged when a later call
    /// refills the reused list.
    /// </summary>
    public List<D3D12LayoutHandOff> HandOffs()
    {
        _handOffs.Clear();
        foreach (var (key, state) in _states)
            if (state.IsTexture)
                _handOffs.Add(new D3D12LayoutHandOff(state.Resource, key, state.First, state.FirstSync,
                    state.FirstAccess, state.Layout));
        return _handOffs.ToList();
    }

    /// <summary>
    /// Records the queued barriers on <paramref name="list"/> in one call: a global barrier first
    /// where one is required (or every flush, under <see cref="Full"/>), then the texture and buffer
    /// barriers.
    /// </summary>
    public unsafe void Flush(ID3D12GraphicsCommandList7* list)
    {
        // Under Full a global barrier is emitted even when nothing is queued.
        var global = _flushAll || Full;
        if (!global && _textures.Count == 0 && _buffers.Count == 0)
        {
            return;
        }

        var all = new GlobalBarrier
        {
            SyncBefore = BarrierSync.All, AccessBefore = WriteAccesses,
            SyncAfter = BarrierSync.All, AccessAfter = AllAccesses,
        };
        var groups = stackalloc BarrierGroup[3];
        uint count = 0;
        // Pins the list storage; the lists must not grow before Barrier returns, and the pointers
        // are valid only inside this block.
        fixed (TextureBarrier* textures = CollectionsMarshal.AsSpan(_textures))
        fixed (BufferBarrier* buffers = CollectionsMarshal.AsSpan(_buffers))
        {
            if (global)
            {
                groups[count++] = new BarrierGroup { Type = BarrierType.Global, NumBarriers = 1, PGlobalBarriers = &all };
            }
            if (_textures.Count > 0)
            {
                groups[count++] = new BarrierGroup
                {
                    Type = BarrierType.Texture, NumBarriers = (uint)_textures.Count, PTextureBarriers = textures,
                };
            }
            if (_buffers.Count > 0)
            {
                groups[count++] = new BarrierGroup
                {
                    Type = BarrierType.Buffer, NumBarriers = (uint)_buffers.Count, PBufferBarriers = buffers,
                };
            }
            list->Barrier(count, groups);
        }

        // After a global barrier the flag resets and states are relaxed through Covered.
        _textures.Clear();
        _buffers.Clear();
        if (global)
        {
            _flushAll = false;
            Covered();
        }
    }

    public static bool Allows(BarrierLayout layout, BarrierAccess access)
    {
        // Access bits each layout permits; unlisted layouts permit only NoAccess.
        var allowed = layout switch
        {
            BarrierLayout.Common => BarrierAccess.ShaderResource | BarrierAccess.CopyDest
                | BarrierAccess.CopySource,
            BarrierLayout.DirectQueueCommon => BarrierAccess.UnorderedAccess | BarrierAccess.ShaderResource
                | BarrierAccess.CopyDest | BarrierAccess.CopySource,
            BarrierLayout.DirectQueueGenericRead => BarrierAccess.DepthStencilRead
                | BarrierAccess.ShaderResource | BarrierAccess.CopySource | BarrierAccess.ResolveSource,
            BarrierLayout.GenericRead => BarrierAccess.ShaderResource | BarrierAccess.CopySource,
            BarrierLayout.RenderTarget => BarrierAccess.RenderTarget,
            BarrierLayout.DepthStencilWrite => BarrierAccess.DepthStencilWrite
                | BarrierAccess.DepthStencilRead,
            BarrierLayout.DepthStencilRead => BarrierAccess.DepthStencilRead,
            BarrierLayout.ShaderResource or BarrierLayout.DirectQueueShaderResource => BarrierAccess.ShaderResource,
            BarrierLayout.UnorderedAccess or BarrierLayout.DirectQueueUnorderedAccess => BarrierAccess.UnorderedAccess,
            BarrierLayout.CopySource or BarrierLayout.DirectQueueCopySource => BarrierAccess.CopySource,
            BarrierLayout.CopyDest or BarrierLayout.DirectQueueCopyDest => BarrierAccess.CopyDest,
            BarrierLayout.ResolveSource => BarrierAccess.ResolveSource,
            BarrierLayout.ResolveDest => BarrierAccess.ResolveDest,
            _ => BarrierAccess.NoAccess,
        };
        // Zero access (Common) never passes, and every requested bit must be permitted. Example:
        // DirectQueueCommon with UnorderedAccess | ShaderResource passes; RenderTarget with
        // ShaderResource fails.
        return access != 0 && (access & ~allowed) == 0;
    }

    /// <summary>
    /// Write marks uses that must wait on earlier reads and writes. Ordered marks render-target and
    /// depth writes, which Hazard lets follow each other without a barrier. StorageRead shares the
    /// UAV layout but is not a write. Present has NoAccess, so Remember records nothing for it.
    /// Buffer-only uses carry Undefined, which UseBuffer never reads.
    /// </summary>
    public static Info Describe(D3D12Use use) => use switch
    {
        D3D12Use.RenderTarget => new(BarrierSync.RenderTarget,
            BarrierAccess.RenderTarget, BarrierLayout.RenderTarget, true, true),
        D3D12Use.DepthWrite => new(BarrierSync.DepthStencil,
            BarrierAccess.DepthStencilWrite | BarrierAccess.DepthStencilRead,
            BarrierLayout.DepthStencilWrite, true, true),
        D3D12Use.DepthRead => new(BarrierSync.DepthStencil,
            BarrierAccess.DepthStencilRead,
            BarrierLayout.DirectQueueGenericRead),
        D3D12Use.Sampled => new(BarrierSync.AllShading,
            BarrierAccess.ShaderResource,
            BarrierLayout.DirectQueueShaderResource),
        D3D12Use.StorageRead or D3D12Use.StorageWrite => new(BarrierSync.AllShading,
            BarrierAccess.UnorderedAccess, BarrierLayout.DirectQueueUnorderedAccess,
            use is D3D12Use.StorageWrite),
        D3D12Use.Constant => new(BarrierSync.AllShading, BarrierAccess.ConstantBuffer, BarrierLayout.Undefined),
        D3D12Use.Vertex => new(BarrierSync.VertexShading, BarrierAccess.VertexBuffer, BarrierLayout.Undefined),
        D3D12Use.Index => new(BarrierSync.IndexInput, BarrierAccess.IndexBuffer, BarrierLayout.Undefined),
        D3D12Use.Indirect => new(BarrierSync.ExecuteIndirect, BarrierAccess.IndirectArgument, BarrierLayout.Undefined),
        D3D12Use.CopySource => new(BarrierSync.Copy, BarrierAccess.CopySource, BarrierLayout.DirectQueueCopySource),
        D3D12Use.CopyDest => new(BarrierSync.Copy, BarrierAccess.CopyDest, BarrierLayout.DirectQueueCopyDest, true),
        D3D12Use.ResolveSource => new(BarrierSync.Resolve, BarrierAccess.ResolveSource, BarrierLayout.ResolveSource),
        D3D12Use.ResolveDest => new(BarrierSync.Resolve, BarrierAccess.ResolveDest,
            BarrierLayout.ResolveDest, true),
        D3D12Use.Present => new(BarrierSync.None, BarrierAccess.NoAccess, BarrierLayout.Present),
        D3D12Use.External => new(BarrierSync.All, BarrierAccess.Common, BarrierLayout.Common),
        _ => throw new ArgumentOutOfRangeException(nameof(use), use, null),
    };

    /// <summary>
    /// A write clears visibility, which described earlier writes.
    /// </summary>
    private static void Remember(State state, Info info)
    {
        if (info.Write)
        {
            state.WriteSync |= info.Sync;
            state.WriteAccess |= info.Access;
            // Set for an ordered write when the state was already ordered or had no pending reads;
            // any other use clears it.
            state.Ordered = info.Ordered && (state.Ordered || state.ReadSync == BarrierSync.None);
            state.VisibleSync = 0;
            state.VisibleAccess = BarrierAccess.NoAccess;
        }
        else if (info.Access != BarrierAccess.NoAccess)
        {
            state.ReadSync |= info.Sync;
            state.ReadAccess |= info.Access;
        }
    }

    /// <summary>
    /// Pooled states are fully reinitialised. Buffers keep these First defaults, which HandOffs
    /// never reads for them.
    /// </summary>
    private State NewState(nint resource, bool isTexture)
    {
        var state = _free.TryPop(out var pooled) ? pooled : new();
        state.Resource = resource;
        state.IsTexture = isTexture;
        state.First = BarrierLayout.Common;
        state.FirstSync = BarrierSync.None;
        state.FirstAccess = BarrierAccess.Common;
        state.Layout = BarrierLayout.Common;
        state.Reset();
        return state;
    }

    /// <summary>
    /// Empties all per-encoder data so the next Rent starts fresh.
    /// </summary>
    private void Clear()
    {
        foreach (var state in _states.Values) _free.Push(state);
        _states.Clear();
        _textures.Clear();
        _buffers.Clear();
        _handOffs.Clear();
        _flushAll = false;
    }

    internal readonly record struct Info(BarrierSync Sync, BarrierAccess Access, BarrierLayout Layout,
        bool Write = false, bool Ordered = false);

    /// <summary>
    /// Holds a resource's pending writes and reads since its last barrier and the sync and access
    /// already made visible after the last write. It also keeps the current layout and the first
    /// layout with its sync and access.
    /// </summary>
    private sealed class State
    {
        public nint Resource { get; set; }
        public bool IsTexture { get; set; }
        public BarrierLayout First { get; set; }
        public BarrierSync FirstSync { get; set; }
        public BarrierAccess FirstAccess { get; set; }
        public BarrierLayout Layout { get; set; }

        public BarrierSync WriteSync { get; set; }
        public BarrierAccess WriteAccess { get; set; }
        public BarrierSync ReadSync { get; set; }
        public BarrierAccess ReadAccess { get; set; }
        public BarrierSync VisibleSync { get; set; }
        public BarrierAccess VisibleAccess { get; set; }
        public bool Ordered { get; set; }

        /// <summary>
        /// Write-after-write and write-after-read always need a barrier, except back-to-back
        /// ordered writes with no read between. A read needs one only after a write whose result
        /// isn't yet visible to that stage or access. Example: StorageWrite then Constant on a
        /// buffer queues a barrier, since ConstantBuffer isn't visible; a second Constant read
        /// finds it visible and queues none.
        /// </summary>
        public bool Hazard(Info info)
        {
            var previousWrite = WriteSync != BarrierSync.None;
            if (info.Write)
            {
                if (info.Ordered && Ordered && ReadSync == BarrierSync.None) return false;
                return previousWrite || ReadSync != BarrierSync.None;
            }

            return previousWrite && ((info.Sync & ~VisibleSync) != 0
                || (info.Access & ~VisibleAccess) != 0);
        }

        /// <summary>
        /// Everything pending becomes the barrier's before side. With no pending sync the access is
        /// NoAccess instead of a zero (Common) value.
        /// </summary>
        public BarrierSync Pending(out BarrierAccess access)
        {
            var sync = WriteSync | ReadSync;
            access = WriteAccess | ReadAccess;
            if (sync == BarrierSync.None)
            {
                access = BarrierAccess.NoAccess;
                return BarrierSync.None;
            }

            return sync;
        }

        /// <summary>
        /// A barrier before a write orders all earlier work, so everything resets. Before a read,
        /// the write stays pending, the read's stage and access become visible, and reads already
        /// waited on are dropped.
        /// </summary>
        public void Synchronised(Info info)
        {
            if (info.Write)
            {
                Reset();
                return;
            }

            VisibleSync |= info.Sync;
            VisibleAccess |= info.Access;
            ReadSync = BarrierSync.None;
            ReadAccess = 0;
        }

        /// <summary>
        /// Those writes survive because the global barrier's before-accesses exclude them;
        /// everything else counts as synchronised, and Layout is untouched.
        /// </summary>
        public void CoveredByGlobal()
        {
            // Render-target and depth writes are kept after a global barrier.
            var renderAccess = WriteAccess & (BarrierAccess.RenderTarget | BarrierAccess.DepthStencilWrite
                | BarrierAccess.DepthStencilRead);
            // Only RenderTarget and DepthStencil stages stay pending, and none if no such write
            // remains.
            var renderSync = renderAccess == 0 ? BarrierSync.None
                : WriteSync & (BarrierSync.RenderTarget | BarrierSync.DepthStencil);
            var wasOrdered = Ordered;
            Reset();
            WriteAccess = renderAccess;
            WriteSync = renderSync;
            // Ordering survives only together with the render writes it described.
            Ordered = renderAccess != 0 && wasOrdered;
        }

        /// <summary>
        /// Leaves Layout and the First values untouched.
        /// </summary>
        public void Reset()
        {
            WriteSync = ReadSync = VisibleSync = BarrierSync.None;
            WriteAccess = ReadAccess = VisibleAccess = 0;
            Ordered = false;
        }
    }
}
