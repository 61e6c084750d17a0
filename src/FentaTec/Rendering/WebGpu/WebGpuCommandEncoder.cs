/*
 * Turns the backend-neutral copy, clear, query-resolve and pass calls into wgpu-native calls on
 * one native command encoder handle. Each public recording method, Finish included, first calls
 * ThrowIfFinished, casts its interface arguments to the WebGPU types to get native handles, and
 * builds native descriptors on the stack so their addresses can be passed. BeginComputePass and
 * BeginRenderPass return pass encoders that share the device's push ring. Finish hands the handle
 * off and leaves the encoder unusable, and Dispose releases the handle only if Finish never took
 * it.
 */
using System;
using FentaTec.Rendering.Rhi;
using WebGpuRhi = FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// Records copies between buffers and textures, opens compute passes, and is finished into
/// the one command buffer the queue accepts.
/// </summary>
public sealed class WebGpuCommandEncoder : IRhiCommandEncoder
{
    /// <summary>
    /// Supplies the push ring handed to each pass encoder and the finishing scheduler that Finish
    /// consults.
    /// </summary>
    private readonly WebGpuRhiDevice _device;
    /// <summary>
    /// The native encoder; Finish and Dispose reset it to default so the handle is released exactly
    /// once.
    /// </summary>
    private WGPUCommandEncoder _handle;
    /// <summary>
    /// Set by Finish; from then on ThrowIfFinished rejects every further call, a second Finish
    /// included.
    /// </summary>
    private bool _finished;
    private bool _disposed;

    public WebGpuCommandEncoder (WebGpuRhiDevice device, WGPUCommandEncoder handle, string label)
    {
        _device = device;
        _handle = handle;
        Label = label;
    }

    public string Label { get; }

    /// <summary>
    /// The label string stays alive through the using declaration until the method returns, after
    /// the native call has read it.
    /// </summary>
    public unsafe WebGpuRhi.IRhiComputePassEncoder BeginComputePass (in RhiComputePassDescriptor descriptor = default)
    {
        ThrowIfFinished();

        using WebGpuString label = new(descriptor.Label);

        var native = new WGPUComputePassDescriptor { label = label.View };

        // Declared outside the if so that its address, stored in native.timestampWrites, is still
        // valid when the native call runs.
        WGPUPassTimestampWrites timestampWrites = default;

        if (descriptor.Timestamps is { } writes)
        {
            timestampWrites = new WGPUPassTimestampWrites
            {
                querySet = ((WebGpuQuerySet) writes.QuerySet).Handle,
                // An index the caller did not ask for travels as the undefined index, not as zero.
                beginningOfPassWriteIndex = writes.BeginIndex < 0 ? uint.MaxValue : (uint) writes.BeginIndex,
                endOfPassWriteIndex = writes.EndIndex < 0 ? uint.MaxValue : (uint) writes.EndIndex
            };

            native.timestampWrites = &timestampWrites;
        }

        WGPUComputePassEncoder pass = Native.WebGpu.wgpuCommandEncoderBeginComputePass(_handle, &native);

        // An invalid pass handle means no pass was opened, so nothing is wrapped and the caller
        // gets an exception.
        if (!pass.IsValid)
        {
            throw new InvalidOperationException($"The compute pass '{descriptor.Label}' could not begin.");
        }

        // The pass encoder gets the device's push ring and the push bind-group index, so
        // SetPushData on the pass binds its slices at that index.
        return new WebGpuComputePassEncoder(pass, _device.PushRing, WebGpuPushBlocks.Group, _device);
    }

    /// <summary>
    /// Throws when the native call returns no pass; like a compute pass, the returned encoder has
    /// to be ended or disposed before this encoder is finished.
    /// </summary>
    public unsafe IRhiRenderPassEncoder BeginRenderPass (RhiRenderPassDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        ThrowIfFinished();

        using WebGpuString label = new(descriptor.Label);

        // One native attachment per RHI color attachment, in the same order; an empty list gives a
        // zero-length array and a count of zero.
        var colors = new WGPURenderPassColorAttachment[descriptor.ColorAttachments.Count];

        for (int i = 0; i < colors.Length; i++)
        {
            RhiColorAttachment attachment = descriptor.ColorAttachments[i];

            // Each view is cast to WebGpuTextureView for its handle; a resolve target that is
            // absent becomes the default handle, and load and store ops go through
            // WebGpuTranslation.
            colors[i] = new WGPURenderPassColorAttachment
            {
                view = ((WebGpuTextureView) attachment.View).Handle,
                // Not a 3D target: the slice stays the undefined index.
                depthSlice = uint.MaxValue,
                resolveTarget = attachment.ResolveTarget is WebGpuTextureView resolve ? resolve.Handle : default,
                loadOp = WebGpuTranslation.LoadOp(attachment.Load),
                storeOp = WebGpuTranslation.StoreOp(attachment.Store),
                clearValue = new WGPUColor
                {
                    r = attachment.ClearValue.R,
                    g = attachment.ClearValue.G,
                    b = attachment.ClearValue.B,
                    a = attachment.ClearValue.A
                }
            };
        }

        // Both live on this stack frame because the native descriptor only points at them.
        WGPURenderPassDepthStencilAttachment depth = default;
        WGPUPassTimestampWrites timestampWrites = default;

        WGPURenderPassEncoder pass;

        // The color array is pinned only while the descriptor is built and the native call runs,
        // so pColors must not be used after this block.
        fixed (WGPURenderPassColorAttachment* pColors = colors)
        {
            // A missing occlusion query set travels as the default handle.
            var native = new WGPURenderPassDescriptor
            {
                label = label.View,
                colorAttachmentCount = (nuint) colors.Length,
                colorAttachments = pColors,
                occlusionQuerySet = descriptor.OcclusionQuerySet is WebGpuQuerySet occlusion ? occlusion.Handle : default
            };

            if (descriptor.DepthAttachment is { } attachment)
            {
                var view = (WebGpuTextureView) attachment.View;

                // A read-only aspect takes no load or store operation at all.
                WGPULoadOp load = attachment.DepthReadOnly ? WGPULoadOp.Undefined : WebGpuTranslation.LoadOp(attachment.DepthLoad);
                // Example: with DepthReadOnly true, both ops are Undefined and depthReadOnly is 1;
                // with it false, the RHI ops are translated and the flag is 0.
                WGPUStoreOp store = attachment.DepthReadOnly ? WGPUStoreOp.Undefined : WebGpuTranslation.StoreOp(attachment.DepthStore);

                depth = new WGPURenderPassDepthStencilAttachment
                {
                    view = view.Handle,
                    depthLoadOp = load,
                    depthStoreOp = store,
                    depthClearValue = attachment.DepthClearValue,
                    depthReadOnly = attachment.DepthReadOnly ? 1u : 0u
                };

                // The stencil of a combined format is treated as the depth is.
                if (view.Format.HasStencil())
                {
                    depth.stencilLoadOp = load;
                    depth.stencilStoreOp = store;
                    // Copying the flag as well keeps depth and stencil either both read-only or
                    // both writable.
                    depth.stencilReadOnly = depth.depthReadOnly;
                }

                native.depthStencilAttachment = &depth;
            }

            if (descriptor.Timestamps is { } writes)
            {
                // Same mapping as the compute pass: a negative index such as -1 becomes
                // uint.MaxValue, while 3 stays 3.
                timestampWrites = new WGPUPassTimestampWrites
                {
                    querySet = ((WebGpuQuerySet) writes.QuerySet).Handle,
                    beginningOfPassWriteIndex = writes.BeginIndex < 0 ? uint.MaxValue : (uint) writes.BeginIndex,
                    endOfPassWriteIndex = writes.EndIndex < 0 ? uint.MaxValue : (uint) writes.EndIndex
                };

                native.timestampWrites = &timestampWrites;
            }

            pass = Native.WebGpu.wgpuCommandEncoderBeginRenderPass(_handle, &native);
        }

        if (!pass.IsValid)
        {
            throw new InvalidOperationException($"The render pass '{descriptor.Label}' could not begin.");
        }

        return new WebGpuRenderPassEncoder(pass, _device.PushRing, WebGpuPushBlocks.Group, _device);
    }

    public void CopyBufferToBuffer (IRhiBuffer source, ulong sourceOffset,
        IRhiBuffer destination, ulong destinationOffset, ulong sizeInBytes)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        ThrowIfFinished();

        // Offsets and size pass through unchanged; only the buffer handles are unwrapped.
        Native.WebGpu.wgpuCommandEncoderCopyBufferToBuffer(_handle,
            ((WebGpuBuffer) source).Handle, sourceOffset,
            ((WebGpuBuffer) destination).Handle, destinationOffset, sizeInBytes);
    }

    public unsafe void CopyBufferToTexture (in RhiBufferTextureCopy source,
        in RhiTextureRegion destination, in RhiExtent3D size)
    {
        ThrowIfFinished();

        // The helpers build the native structs on this stack frame, so their addresses stay valid
        // for the native call.
        WGPUTexelCopyBufferInfo buffer = BufferSide(source);
        WGPUTexelCopyTextureInfo texture = TextureSide(destination);
        WGPUExtent3D extent = Extent(size);

        Native.WebGpu.wgpuCommandEncoderCopyBufferToTexture(_handle, &buffer, &texture, &extent);
    }

    public unsafe void CopyTextureToBuffer (in RhiTextureRegion source,
        in RhiBufferTextureCopy destination, in RhiExtent3D size)
    {
        ThrowIfFinished();

        WGPUTexelCopyTextureInfo texture = TextureSide(source);
        WGPUTexelCopyBufferInfo buffer = BufferSide(destination);
        WGPUExtent3D extent = Extent(size);

        Native.WebGpu.wgpuCommandEncoderCopyTextureToBuffer(_handle, &texture, &buffer, &extent);
    }

    public unsafe void CopyTextureToTexture (in RhiTextureRegion source,
        in RhiTextureRegion destination, in RhiExtent3D size)
    {
        ThrowIfFinished();

        WGPUTexelCopyTextureInfo from = TextureSide(source);
        WGPUTexelCopyTextureInfo to = TextureSide(destination);
        WGPUExtent3D extent = Extent(size);

        Native.WebGpu.wgpuCommandEncoderCopyTextureToTexture(_handle, &from, &to, &extent);
    }

    /// <summary>Zeroes a buffer range; <paramref name="sizeInBytes"/> of zero clears to the end.</summary>
    public void ClearBuffer (IRhiBuffer buffer, ulong offset = 0, ulong sizeInBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        ThrowIfFinished();

        // Example: for a 256-byte buffer, offset 64 and sizeInBytes 0 give a size of 256 - 64 =
        // 192 bytes.
        ulong size = sizeInBytes > 0 ? sizeInBytes : buffer.SizeInBytes - offset;

        Native.WebGpu.wgpuCommandEncoderClearBuffer(_handle, ((WebGpuBuffer) buffer).Handle, offset, size);
    }

    /// <summary>Copies resolved timestamps from <paramref name="querySet"/> into a buffer.</summary>
    public void ResolveQuerySet (IRhiQuerySet querySet, int firstQuery, int queryCount,
        IRhiBuffer destination, ulong destinationOffset)
    {
        ArgumentNullException.ThrowIfNull(querySet);
        ArgumentNullException.ThrowIfNull(destination);

        ThrowIfFinished();

        // The query range is passed to the native call as an unsigned first index and count.
        Native.WebGpu.wgpuCommandEncoderResolveQuerySet(_handle, ((WebGpuQuerySet) querySet).Handle,
            (uint) firstQuery, (uint) queryCount, ((WebGpuBuffer) destination).Handle, destinationOffset);
    }

    /// <summary>Seals the encoder into the command buffer the queue accepts.</summary>
    public IRhiCommandBuffer Finish (string label = "")
    {
        ThrowIfFinished();

        // Set before any native call, so the encoder refuses further recording even if finishing
        // throws.
        _finished = true;

        // The handle is copied to a local and the field is cleared. FinishAndRelease releases the
        // encoder, so Dispose must not release it again, and a concurrent task needs the captured
        // value rather than the field.
        WGPUCommandEncoder encoder = _handle;
        _handle = default;

        if (_device.Finishing.IsConcurrent)
        {
            // The finish and release run inside a task on the device's finishing scheduler, and
            // the returned buffer wraps that task.
            System.Threading.Tasks.Task<WGPUCommandBuffer> task = _device.Finishing.Run(() => FinishAndRelease(encoder, label));

            return new WebGpuFinishingCommandBuffer(task, label);
        }

        WGPUCommandBuffer commands = FinishAndRelease(encoder, label);

        // On this synchronous path, an invalid command buffer becomes an exception that names this
        // encoder.
        if (!commands.IsValid)
        {
            throw new InvalidOperationException($"The encoder '{Label}' produced no commands.");
        }

        return new WebGpuCommandBuffer(commands, label);
    }

    /// <summary>
    /// The encoder is released in finally, whether the finish call returns or throws; the command
    /// buffer it returns is a separate native object.
    /// </summary>
    private static unsafe WGPUCommandBuffer FinishAndRelease (WGPUCommandEncoder encoder, string label)
    {
        try
        {
            using WebGpuString name = new(label);

            var native = new WGPUCommandBufferDescriptor { label = name.View };

            return Native.WebGpu.wgpuCommandEncoderFinish(encoder, &native);
        }
        finally
        {
            Native.WebGpu.wgpuCommandEncoderRelease(encoder);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // After Finish the handle is default, so this releases only an encoder that was never
        // finished.
        if (_handle.IsValid)
        {
            Native.WebGpu.wgpuCommandEncoderRelease(_handle);
            _handle = default;
        }
    }

    /// <summary>
    /// Converts the int dimensions to the native unsigned fields with plain casts.
    /// </summary>
    private static WGPUExtent3D Extent (in RhiExtent3D size) => new ()
    {
        width = (uint) size.Width,
        height = (uint) size.Height,
        depthOrArrayLayers = (uint) size.DepthOrArrayLayers
    };

    private static WGPUTexelCopyTextureInfo TextureSide (in RhiTextureRegion region) => new ()
    {
        texture = ((WebGpuTexture) region.Texture).Handle,
        mipLevel = (uint) region.MipLevel,
        origin = new WGPUOrigin3D
        {
            x = (uint) region.Origin.X,
            y = (uint) region.Origin.Y,
            z = (uint) region.Origin.Z
        },

        // Whole texture: the aspect decides which channels the copy moves.
        aspect = WGPUTextureAspect.All
    };

    /// <summary>
    /// Describes the buffer side of a texel copy: where the data starts and how its rows and images
    /// are laid out.
    /// </summary>
    private static WGPUTexelCopyBufferInfo BufferSide (in RhiBufferTextureCopy copy) => new ()
    {
        buffer = ((WebGpuBuffer) copy.Buffer).Handle,

        layout = new WGPUTexelCopyBufferLayout
        {
            offset = copy.Offset,
            bytesPerRow = (uint) copy.BytesPerRow,
            rowsPerImage = (uint) copy.RowsPerImage
        }
    };

    private void ThrowIfFinished()
    {
        // The disposed check comes first, so a disposed encoder reports ObjectDisposedException
        // even after Finish.
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_finished)
        {
            throw new InvalidOperationException($"The encoder '{Label}' has already been finished.");
        }
    }
}
