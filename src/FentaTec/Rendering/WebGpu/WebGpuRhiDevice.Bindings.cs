/*
 * Creates WebGPU bind group layouts, bind groups, pipeline layouts and render pipelines from the
 * shared RHI descriptors through native wgpu calls. Each method converts the entries into native
 * structs and pins them, along with label strings, for a single create call. An invalid returned
 * handle is turned into an InvalidOperationException. Bind groups look up each entry's kind in the
 * descriptor their layout keeps. Pipeline layouts may add padding layouts and a push-data layout
 * that they own and release on failure. Render pipelines allow a missing fragment stage and pack
 * all vertex attributes into one shared array.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// Bind group layouts, bind groups, pipeline layouts and render pipelines.
/// </summary>
public sealed partial class WebGpuRhiDevice
{
    public unsafe IRhiBindGroupLayout CreateBindGroupLayout(RhiBindGroupLayoutDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();

        // An empty entry list yields an empty layout, which CreatePipelineLayout relies on for its
        // padding groups.
        var entries = new WGPUBindGroupLayoutEntry[descriptor.Entries.Count];
        for (var i = 0; i < entries.Length; i++)
        {
            entries[i] = Translate(descriptor.Entries[i]);
        }

        // The label's native view is released only when the method returns, after the create call
        // has read it.
        using var labelView = new WebGpuString(descriptor.Label);
        WGPUBindGroupLayout handle;
        fixed (WGPUBindGroupLayoutEntry* pEntries = entries)
        {
            var native = new WGPUBindGroupLayoutDescriptor
            {
                label = labelView.View,
                entryCount = (nuint)entries.Length,
                entries = pEntries,
            };
            handle = Native.WebGpu.wgpuDeviceCreateBindGroupLayout(_context.Device, &native);
        }

        if (!handle.IsValid)
        {
            throw new InvalidOperationException($"The bind group layout '{descriptor.Label}' could not be created.");
        }

        // The wrapper keeps the descriptor because CreateBindGroup later reads its Entries to
        // learn what each binding holds.
        return new WebGpuBindGroupLayout(handle, descriptor);
    }

    public unsafe IRhiBindGroup CreateBindGroup(RhiBindGroupDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();

        // The layout must be this backend's WebGpuBindGroupLayout, or the cast throws.
        var layout = (WebGpuBindGroupLayout)descriptor.Layout;
        var entries = new WGPUBindGroupEntry[descriptor.Entries.Count];
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = descriptor.Entries[i];
            // FirstOrDefault takes the first entry with a matching number, so in a layout with
            // repeated binding numbers the earliest entry decides. A number the layout lacks
            // throws.
            var native = new WGPUBindGroupEntry { binding = (uint)entry.Binding };
            // The layout's slot decides what is bound, since an entry may carry a texture and its
            // sampler together and a binding here holds only one of them.
            var slot = layout.Entries.FirstOrDefault(e => e.Binding == entry.Binding)
                ?? throw new InvalidOperationException(
                    $"'{descriptor.Label}' binds {entry.Binding}, which its layout '{layout.Label}' has no entry for.");
            switch (slot.Type)
            {
                // Both sampler kinds fill only the sampler field, and a missing sampler on the
                // entry throws.
                case RhiBindingType.Sampler or RhiBindingType.ComparisonSampler:
                    native.sampler = ((WebGpuSampler)(entry.Sampler ?? throw new InvalidOperationException(
                        $"'{descriptor.Label}' binding {entry.Binding} wants a sampler."))).Handle;
                    break;
                case RhiBindingType.SampledTexture or RhiBindingType.StorageTexture:
                    // A texture bound without a view of its own is bound through its whole view.
                    var view = entry.TextureView ?? entry.Texture?.View ?? throw new InvalidOperationException(
                        $"'{descriptor.Label}' binding {entry.Binding} wants a texture.");
                    native.textureView = ((WebGpuTextureView)view).Handle;
                    break;
                // Every binding type not matched above is treated as a buffer binding, and a
                // missing buffer throws.
                default:
                    var buffer = entry.Buffer ?? throw new InvalidOperationException(
                        $"'{descriptor.Label}' binding {entry.Binding} wants a buffer.");
                    native.buffer = ((WebGpuBuffer)buffer).Handle;
                    // The offset passes through unchanged. For example, offset 256 with size 0
                    // binds from byte 256 to the end of the buffer.
                    native.offset = entry.Offset;
                    // A size of zero binds the rest of the buffer, which the native side reads as
                    // its whole-size value.
                    native.size = entry.Size == 0 ? ulong.MaxValue : entry.Size;
                    break;
            }

            entries[i] = native;
        }

        using var labelView = new WebGpuString(descriptor.Label);
        WGPUBindGroup handle;
        fixed (WGPUBindGroupEntry* pEntries = entries)
        {
            var native = new WGPUBindGroupDescriptor
            {
                label = labelView.View,
                layout = layout.Handle,
                entryCount = (nuint)entries.Length,
                entries = pEntries,
            };
            handle = Native.WebGpu.wgpuDeviceCreateBindGroup(_context.Device, &native);
        }

        if (!handle.IsValid)
        {
            throw new InvalidOperationException($"The bind group '{descriptor.Label}' could not be created.");
        }

        // The bind group keeps only its handle and label, not the resources it binds.
        return new WebGpuBindGroup(handle, descriptor.Label);
    }

    /// <summary>
    /// A layout with push data gets the push group after its own groups, at
    /// <see cref="WebGpuPushBlocks.Group"/>: a uniform block, or a storage buffer read per instance.
    /// Groups between are left empty. The layouts made here belong to the pipeline layout.
    /// </summary>
    public unsafe IRhiPipelineLayout CreatePipelineLayout(RhiPipelineLayoutDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        // The push-data size is checked before anything is created, so this error leaves nothing
        // to release.
        if (descriptor.PushDataBytes > Limits.MaxPushDataBytes)
        {
            throw new InvalidOperationException(
                $"The layout '{descriptor.Label}' wants {descriptor.PushDataBytes} bytes of push data and this backend " +
                $"offers {Limits.MaxPushDataBytes}.");
        }

        // Group indices follow the descriptor's own order, and the extra groups are appended after
        // them.
        var groups = new List<WGPUBindGroupLayout>();
        foreach (var layout in descriptor.BindGroupLayouts)
        {
            groups.Add(((WebGpuBindGroupLayout)layout).Handle);
        }

        var owned = new List<WebGpuBindGroupLayout>();
        // Without push data, no padding or push layout is made, and owned stays empty.
        if (descriptor.PushDataBytes > 0)
        {
            var pushGroup = WebGpuPushBlocks.Group;
            // Having exactly as many groups as the push group index is allowed, since the push
            // layout is appended at that index. One more group than that would take its place, so
            // this throws.
            if (groups.Count > pushGroup)
            {
                throw new InvalidOperationException(
                    $"The layout '{descriptor.Label}' has {groups.Count} groups of its own, and this backend reads push " +
                    $"data from group {pushGroup}.");
            }

            // Padding fills the gap up to the push group. For example, if Group were 3 and the
            // layout had one group, empty layouts would fill groups 1 and 2 and push data would
            // land in 3.
            while (groups.Count < pushGroup)
            {
                // The padding layouts are recorded in owned so that they live and die with this
                // pipeline layout.
                var empty = (WebGpuBindGroupLayout)CreateBindGroupLayout(
                    new RhiBindGroupLayoutDescriptor(Array.Empty<RhiBindGroupLayoutEntry>(), "empty"));
                owned.Add(empty);
                groups.Add(empty.Handle);
            }

            var push = (WebGpuBindGroupLayout)(descriptor.PushDataPerInstance
                ? InstancePushGroupLayout()
                : PushGroupLayout());
            // The chosen push layout is added last, so its index equals the push group, and it is
            // owned as well.
            owned.Add(push);
            groups.Add(push.Handle);
        }

        using var labelView = new WebGpuString(descriptor.Label);
        var handles = groups.ToArray();
        WGPUPipelineLayout handle;
        fixed (WGPUBindGroupLayout* pGroups = handles)
        {
            var native = new WGPUPipelineLayoutDescriptor
            {
                label = labelView.View,
                bindGroupLayoutCount = (nuint)handles.Length,
                bindGroupLayouts = pGroups,
            };
            handle = Native.WebGpu.wgpuDeviceCreatePipelineLayout(_context.Device, &native);
        }

        if (!handle.IsValid)
        {
            // If creation fails, only the layouts made here are disposed; the caller's own bind
            // group layouts are left alone.
            foreach (var layout in owned)
            {
                layout.Dispose();
            }

            throw new InvalidOperationException($"The pipeline layout '{descriptor.Label}' could not be created.");
        }

        // The new wrapper takes over the owned list.
        return new WebGpuPipelineLayout(handle, descriptor, owned);
    }

    public unsafe IRhiRenderPipeline CreateRenderPipeline(RhiRenderPipelineDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();

        using var labelView = new WebGpuString(descriptor.Label);
        using var vertexEntry = new WebGpuString(descriptor.Vertex.EntryPoint);
        using var vertexConstants = new WebGpuConstants(descriptor.Vertex);
        // A pipeline without a fragment stage (depth only) carries a null fragment state.
        var fragmentStage = descriptor.Fragment;
        // Without a fragment stage an empty entry name is made, but it is never read, because the
        // fragment state is built only when a stage exists.
        using var fragmentEntry = new WebGpuString(fragmentStage?.EntryPoint ?? string.Empty);
        using var fragmentConstants = new WebGpuConstants(fragmentStage);

        // Every buffer's attributes sit in one array, each buffer pointing at its own run of it.
        var attributeCount = 0;
        foreach (var layout in descriptor.VertexBuffers)
        {
            attributeCount += layout.Attributes.Count;
        }

        // attributes holds every buffer's attributes in buffer order, so its length is the total
        // counted above.
        var attributes = new WGPUVertexAttribute[attributeCount];
        var buffers = new WGPUVertexBufferLayout[descriptor.VertexBuffers.Count];
        var targets = new WGPUColorTargetState[descriptor.ColorTargets.Count];
        var blends = new WGPUBlendState[descriptor.ColorTargets.Count];

        WGPURenderPipeline handle;
        // All four arrays stay pinned until the create call returns, because the native structs
        // store pointers into them.
        fixed (WGPUVertexAttribute* pAttributes = attributes)
        fixed (WGPUVertexBufferLayout* pBuffers = buffers)
        fixed (WGPUColorTargetState* pTargets = targets)
        fixed (WGPUBlendState* pBlends = blends)
        {
            // next is the running start of each buffer's run. For example, with 2 and 3
            // attributes, buffer 0 points at index 0, buffer 1 points at index 2, and indices 0 to
            // 4 are filled.
            var next = 0;
            for (var i = 0; i < buffers.Length; i++)
            {
                var layout = descriptor.VertexBuffers[i];
                // The buffer's pointer is set before its attributes are written, which is fine
                // because native code reads it only at the create call.
                pBuffers[i] = new WGPUVertexBufferLayout
                {
                    stepMode = WebGpuTranslation.StepMode(layout.StepMode),
                    arrayStride = (ulong)layout.Stride,
                    attributeCount = (nuint)layout.Attributes.Count,
                    attributes = pAttributes + next,
                };
                foreach (var element in layout.Attributes)
                {
                    pAttributes[next++] = new WGPUVertexAttribute
                    {
                        format = WebGpuTranslation.VertexFormat(element.Format),
                        offset = (ulong)element.Offset,
                        shaderLocation = (uint)element.Location,
                    };
                }
            }

            // blends has one slot per target, so each target's blend pointer refers to its own
            // storage inside the pinned array.
            for (var i = 0; i < targets.Length; i++)
            {
                var target = descriptor.ColorTargets[i];
                pTargets[i] = new WGPUColorTargetState
                {
                    format = WebGpuTranslation.Format(target.Format),
                    writeMask = WebGpuTranslation.ColorWrite(target.Write),
                };
                // A target without a blend state writes its color unblended.
                if (target.Blend is { } blend)
                {
                    // pBlends[i] is filled only for targets that blend; any other target keeps a
                    // null blend pointer.
                    pBlends[i] = new WGPUBlendState { color = Component(blend.Color), alpha = Component(blend.Alpha) };
                    pTargets[i].blend = pBlends + i;
                }
            }

            // The multisample mask of all ones keeps every sample, and a count below 1 becomes 1.
            var native = new WGPURenderPipelineDescriptor
            {
                label = labelView.View,
                layout = ((WebGpuPipelineLayout)descriptor.Layout).Handle,
                vertex = new WGPUVertexState
                {
                    module = ((WebGpuShaderModule)descriptor.Vertex.Module).Handle,
                    entryPoint = vertexEntry.View,
                    constantCount = vertexConstants.Count,
                    constants = vertexConstants.Entries,
                    bufferCount = (nuint)buffers.Length,
                    buffers = pBuffers,
                },
                primitive = new WGPUPrimitiveState
                {
                    topology = WebGpuTranslation.Topology(descriptor.Primitive.Topology),
                    // Only a strip names an index format; a list leaves it undefined.
                    stripIndexFormat = descriptor.Primitive.StripIndexFormat is { } strip
                        && descriptor.Primitive.Topology is RhiPrimitiveTopology.LineStrip or RhiPrimitiveTopology.TriangleStrip
                            ? WebGpuTranslation.IndexFormat(strip)
                            : WGPUIndexFormat.Undefined,
                    frontFace = WebGpuTranslation.FrontFace(descriptor.Primitive.FrontFace),
                    cullMode = WebGpuTranslation.CullMode(descriptor.Primitive.CullMode),
                },
                multisample = new WGPUMultisampleState
                {
                    count = (uint)Math.Max(1, descriptor.SampleCount),
                    mask = uint.MaxValue,
                },
            };

            // Both states live on this frame: the descriptor only points at them.
            WGPUDepthStencilState depthStencil;
            // Without a depth state, native.depthStencil stays null.
            if (descriptor.DepthStencil is { } depth)
            {
                // The constant bias is truncated to an integer, so 2.9 becomes 2, while the slope
                // scale stays a float.
                depthStencil = new WGPUDepthStencilState
                {
                    format = WebGpuTranslation.Format(depth.Format),
                    depthWriteEnabled = depth.DepthWrite ? WGPUOptionalBool.True : WGPUOptionalBool.False,
                    depthCompare = WebGpuTranslation.Compare(depth.DepthCompare),
                    // The RHI has no stencil test, so both faces keep what is there.
                    stencilFront = Keep(),
                    stencilBack = Keep(),
                    stencilReadMask = uint.MaxValue,
                    stencilWriteMask = uint.MaxValue,
                    depthBias = (int)depth.DepthBiasConstant,
                    depthBiasSlopeScale = depth.DepthBiasSlopeScale,
                };
                native.depthStencil = &depthStencil;
            }

            // fragment is declared outside the if so that the pointer stored in native is still
            // valid at the create call.
            WGPUFragmentState fragment;
            if (fragmentStage is not null)
            {
                fragment = new WGPUFragmentState
                {
                    module = ((WebGpuShaderModule)fragmentStage.Module).Handle,
                    entryPoint = fragmentEntry.View,
                    constantCount = fragmentConstants.Count,
                    constants = fragmentConstants.Entries,
                    targetCount = (nuint)targets.Length,
                    targets = pTargets,
                };
                native.fragment = &fragment;
            }

            // The create call runs inside the fixed block so that every pointer in native still
            // refers to pinned memory.
            handle = Native.WebGpu.wgpuDeviceCreateRenderPipeline(_context.Device, &native);
        }

        if (!handle.IsValid)
        {
            throw new InvalidOperationException($"The render pipeline '{descriptor.Label}' did not build.");
        }

        // The pipeline keeps the RHI layout object along with its handle and label.
        return new WebGpuRenderPipeline(handle, descriptor.Layout, descriptor.Label);
    }
}
