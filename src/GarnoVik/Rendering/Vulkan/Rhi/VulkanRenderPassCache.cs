using System;
using System.Collections.Generic;
using GarnoVik.Rendering.Vulkan.Interop;
using Silk.NET.Vulkan;

namespace GarnoVik.Rendering.Vulkan.Rhi;

/// <summary>
/// Render passes and framebuffers built on demand in place of dynamic rendering. Render passes are cached by
/// attachment formats, stencil format, sample count and load/store ops, and live until <see cref="Dispose"/>.
/// Framebuffers are cached for the current frame by the pass and the attachment views, and are destroyed when
/// their ring slot comes round again in <see cref="BeginFrame"/>.
/// </summary>
internal sealed partial class VulkanRenderPassCache : System.IDisposable
{
    private readonly Vk _vk;
    private readonly Device _device;
    private readonly Dictionary<RenderPassKey, RenderPass> _passes = new();
    /// <summary>The framebuffers built or reused in the current frame, per (pass × attachment views).</summary>
    private readonly Dictionary<FramebufferKey, Framebuffer> _frame = new();
    /// <summary>Framebuffers grouped by ring-slot, so a framebuffer built while slot N was current is only
    /// destroyed when slot N begins again.</summary>
    private readonly Dictionary<int, List<Framebuffer>> _bySlot = new();
    /// <summary>The ring slot current between <see cref="BeginFrame"/> calls.</summary>
    private int _slot = -1;
    private bool _disposed;

    public VulkanRenderPassCache(Vk vk, Device device)
    {
        _vk = vk; _device = device;
    }

    /// <summary>Distinct render passes built.</summary>
    public int PassCount => _passes.Count;

    /// <summary>Framebuffers cached for the current frame.</summary>
    public int FramebufferCount => _frame.Count;

    /// <summary>The ring slot active from here until the next call: framebuffers built from then until the next
    /// call are keyed to this slot, and the framebuffers previously built for this slot are destroyed.</summary>
    public unsafe void BeginFrame(int slot)
    {
        // Removing the slot's list before destroying its framebuffers means a repeated call for
        // the same slot destroys nothing twice. The caller must make sure the GPU has finished the
        // frame that last used this slot.
        if (_bySlot.Remove(slot, out var list))
        {
            foreach (Framebuffer fb in list)
            {
                _vk.DestroyFramebuffer(_device, fb, null);
            }
        }

        _slot = slot;
        // Only the lookup is cleared here. The handles stay in _bySlot until their slot comes
        // round again, so a framebuffer from an earlier frame is never found and reused by a later
        // one.
        _frame.Clear();   // the key holds view handles; the views may be gone next frame (swapchain, ring image)
    }

    /// <summary>A render pass compatible (for pipeline creation) with the given attachment layout. The load/store
    /// ops are <b>not</b> part of the compatibility class, so the value here is arbitrary—only the formats count.</summary>
    public RenderPass PipelineCompatible(ReadOnlySpan<Format> colourFormats, Format depthFormat, Format stencilFormat,
                                         uint samples)
    {
        // With zero colour formats the key has empty arrays, and only the depth/stencil format and
        // sample count set it apart from others.
        int n = colourFormats.Length;
        var loads = new AttachmentLoadOp[n];
        var stores = new AttachmentStoreOp[n];
        // Clear/Store are fixed so that every caller asking for the same formats lands on one
        // cached pass. A pass from Begin with other ops is a different key, even though it is just
        // as compatible.
        loads.AsSpan().Fill(AttachmentLoadOp.Clear); stores.AsSpan().Fill(AttachmentStoreOp.Store);
        // Without depth, the depth ops and layout are pinned to DontCare/Undefined so the key
        // matches the one Begin builds for the same layout.
        bool hasDepth = depthFormat != Format.Undefined;
        var key = new RenderPassKey(colourFormats.ToArray(), depthFormat, stencilFormat, samples, loads, stores,
                                    hasDepth ? AttachmentLoadOp.Clear : AttachmentLoadOp.DontCare,
                                    hasDepth ? AttachmentStoreOp.Store : AttachmentStoreOp.DontCare,
                                    hasDepth ? ImageLayout.DepthStencilAttachmentOptimal : ImageLayout.Undefined);
        return GetOrCreatePass(in key);
    }

    /// <summary>
    /// The render pass + framebuffer for a dynamic-rendering-style begin (colour attachments and an optional depth/
    /// stencil one, each with loads/stores, a size and a sample count).
    /// </summary>
    public (RenderPass Pass, Framebuffer Framebuffer) Begin(
        ReadOnlySpan<Format> colourFormats, ReadOnlySpan<AttachmentLoadOp> colourLoads,
        ReadOnlySpan<AttachmentStoreOp> colourStores, ReadOnlySpan<ImageView> colourViews,
        Format depthFormat, Format stencilFormat, AttachmentLoadOp depthLoad, AttachmentStoreOp depthStore,
        ImageLayout depthLayout, ImageView depthView,
        uint samples, uint width, uint height, string label)
    {
        bool hasDepth = depthFormat != Format.Undefined;
        // The spans are copied into arrays because the key outlives the call as a dictionary key.
        // Depth fields are normalised when there is no depth so that unused depth arguments don't
        // split the cache.
        var key = new RenderPassKey(
            colourFormats.ToArray(), depthFormat, stencilFormat, samples,
            colourLoads.ToArray(), colourStores.ToArray(),
            hasDepth ? depthLoad : AttachmentLoadOp.DontCare,
            hasDepth ? depthStore : AttachmentStoreOp.DontCare,
            hasDepth ? depthLayout : ImageLayout.Undefined);
        RenderPass pass = GetOrCreatePass(in key);

        // The views the framebuffer is built from (colour followed by depth).
        var views = new ImageView[colourViews.Length + (hasDepth ? 1 : 0)];
        colourViews.CopyTo(views);
        // The depth view goes last, so the attachment order matches the pass: colour 0..n-1, then
        // depth. For example, two colour views plus depth gives three views with depth at index 2.
        if (hasDepth) { views[^1] = depthView; }
        // Width, height and label are not in the key. Within one frame, the same pass and views at
        // a different size return the first framebuffer built.
        var fbKey = new FramebufferKey(pass, views);
        if (!_frame.TryGetValue(fbKey, out Framebuffer framebuffer))
        {
            unsafe
            {
                fixed (ImageView* pv = views)
                {
                    var info = new FramebufferCreateInfo
                    {
                        SType = StructureType.FramebufferCreateInfo, RenderPass = pass,
                        AttachmentCount = (uint)views.Length, PAttachments = pv,
                        Width = width, Height = height, Layers = 1,
                    };
                    // If creation throws, nothing has been recorded yet, so neither dictionary
                    // holds a handle for this key.
                    VkCheck.Ok(_vk.CreateFramebuffer(_device, &info, null, &framebuffer), $"vkCreateFramebuffer for the pass '{label}'");
                }
            }
            _frame[fbKey] = framebuffer;
            // Before the first BeginFrame, _slot is -1, so framebuffers built then sit under slot
            // -1. Only a BeginFrame(-1) or InvalidateFramebuffers destroys them.
            if (!_bySlot.TryGetValue(_slot, out var onSlot))
            {
                onSlot = new List<Framebuffer>();
                _bySlot[_slot] = onSlot;
            }
            onSlot.Add(framebuffer);
        }

        return (pass, framebuffer);
    }

    /// <summary>Destroys every framebuffer of every slot (the caller must make sure the GPU no longer uses them).
    /// The render passes, which are independent of the attachment views, are kept.</summary>
    public unsafe void InvalidateFramebuffers()
    {
        foreach (var list in _bySlot.Values)
        {
            foreach (Framebuffer fb in list)
            {
                _vk.DestroyFramebuffer(_device, fb, null);
            }
        }

        // Both maps are cleared together, so no destroyed handle can still be returned from
        // _frame.
        _bySlot.Clear();
        _frame.Clear();
    }

    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Framebuffers are destroyed before the render passes they were created against.
        InvalidateFramebuffers();
        foreach (RenderPass pass in _passes.Values)
        {
            _vk.DestroyRenderPass(_device, pass, null);
        }

        _passes.Clear();
    }

    /// <summary>A render-pass cache key: everything a built pass depends on (attachment formats, sample count, the
    /// colour and depth load/store ops and the depth layout).</summary>
    private readonly struct RenderPassKey : System.IEquatable<RenderPassKey>
    {
        private readonly int _hash;

        public RenderPassKey(Format[] colours, Format depth, Format stencil, uint samples,
                             AttachmentLoadOp[] loads, AttachmentStoreOp[] stores,
                             AttachmentLoadOp depthLoad, AttachmentStoreOp depthStore, ImageLayout depthLayout)
        {
            Colours = colours; Depth = depth; Stencil = stencil; Samples = samples;
            Loads = loads; Stores = stores; DepthLoad = depthLoad; DepthStore = depthStore; DepthLayout = depthLayout;
            // The hash covers every field compared in Equals, so equal keys always hash alike.
            var h = new HashCode();
            foreach (Format c in colours) { h.Add(c); }
            foreach (AttachmentLoadOp l in loads) { h.Add(l); }
            foreach (AttachmentStoreOp s in stores) { h.Add(s); }
            h.Add(depth); h.Add(stencil); h.Add(samples); h.Add(depthLoad); h.Add(depthStore); h.Add(depthLayout);
            _hash = h.ToHashCode();
        }

        public Format[] Colours { get; }
        public Format Depth { get; }
        public Format Stencil { get; }
        public uint Samples { get; }
        public AttachmentLoadOp[] Loads { get; }
        public AttachmentStoreOp[] Stores { get; }
        public AttachmentLoadOp DepthLoad { get; }
        public AttachmentStoreOp DepthStore { get; }
        public ImageLayout DepthLayout { get; }

        /// <summary>
        /// The cached hash is compared first as a cheap reject before the array contents are
        /// checked.
        /// </summary>
        public bool Equals(RenderPassKey other) =>
            _hash == other._hash && Samples == other.Samples && Depth == other.Depth && Stencil == other.Stencil
            && DepthLoad == other.DepthLoad && DepthStore == other.DepthStore && DepthLayout == other.DepthLayout
            && Colours.AsSpan().SequenceEqual(other.Colours) && Loads.AsSpan().SequenceEqual(other.Loads)
            && Stores.AsSpan().SequenceEqual(other.Stores);

        public override bool Equals(object? obj) => obj is RenderPassKey k && Equals(k);
        public override int GetHashCode() => _hash;
    }

    /// <summary>A framebuffer identity: the render pass and the view handles it was built from. Frame-local — the
    /// views may not exist at the next frame, so the cache is cleared each frame.</summary>
    private readonly struct FramebufferKey : System.IEquatable<FramebufferKey>
    {
        private readonly int _hash;

        public FramebufferKey(RenderPass pass, ImageView[] views)
        {
            Pass = pass; Views = views;
            var h = new HashCode();
            // Hashing goes by raw handle values. A handle that is freed and then reused by the
            // driver for a new view would match an old key, which is why the key lives only for
            // one frame.
            h.Add(pass.Handle);
            foreach (ImageView v in views) { h.Add(v.Handle); }
            _hash = h.ToHashCode();
        }

        public RenderPass Pass { get; }
        public ImageView[] Views { get; }

        public bool Equals(FramebufferKey other) =>
            _hash == other._hash && Pass.Handle == other.Pass.Handle && Views.AsSpan().SequenceEqual(other.Views);

        public override bool Equals(object? obj) => obj is FramebufferKey k && Equals(k);
        public override int GetHashCode() => _hash;
    }
}
