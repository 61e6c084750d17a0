/*
 * Wraps one native compute pass handle and forwards pipeline, bind-group, dispatch and debug-group
 * calls to wgpu-native, each after ThrowIfEnded. Push data is written into the shared push ring
 * and bound as a dynamic offset on the push bind-group index. The pass is closed once, by EndPass
 * or by Dispose, and Dispose then releases the handle.
 */
using System;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Rhi.Push;
using WebGpuRhi = FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// Records dispatches for one compute pass and ends it.
/// </summary>
public sealed class WebGpuComputePassEncoder : IRhiComputePassEncoder
{
    /// <summary>
    /// The ring is shared through the device; _pushGroup is the bind-group index each push slice is
    /// bound at.
    /// </summary>
    private readonly RhiPushRing _pushes;
    private readonly int _pushGroup;
    private WGPUComputePassEncoder _handle;
    private bool _ended;
    private bool _disposed;

    public WebGpuComputePassEncoder (WGPUComputePassEncoder handle, RhiPushRing pushes, int pushGroup,
        WebGpuRhiDevice device)
    {
        _handle = handle;
        _pushes = pushes;
        _pushGroup = pushGroup;
    }

    public int PushGroup => _pushGroup;

    /// <summary>Byte offset of the last slice written through this encoder.</summary>
    public uint LastPushOffset
    {
        get;
        private set;
    }

    public void SetPipeline (IRhiComputePipeline pipeline)
    {
        ArgumentNullException.ThrowIfNull(pipeline);

        ThrowIfEnded();

        WebGpuHotCalls.wgpuComputePassEncoderSetPipeline(_handle.Handle,
            ((WebGpuComputePipeline) pipeline).Handle.Handle);
    }

    public unsafe void SetBindGroup (int index, IRhiBindGroup group,
        ReadOnlySpan<uint> dynamicOffsets = default)
    {
        ArgumentNullException.ThrowIfNull(group);

        ThrowIfEnded();

        // For an empty span the pinned pointer is null and the count is zero, so no dynamic
        // offsets are sent.
        fixed (uint* offsets = &dynamicOffsets.GetPinnableReference())
        {
            WebGpuHotCalls.wgpuComputePassEncoderSetBindGroup(_handle.Handle, unchecked((uint) index),
                ((WebGpuBindGroup) group).Handle.Handle, (nuint) dynamicOffsets.Length, offsets);
        }
    }

    public void SetPushData (ReadOnlySpan<byte> data, int offset = 0)
    {
        ThrowIfEnded();

        // WebGPU has no per-draw constants a push could travel through: a push is a
        // dynamic offset into a uniform-buffer array, pinned at bind time. The contract
        // for this backend is therefore that the caller sets the whole block.
        if (offset != 0)
        {
            throw new NotSupportedException(
                "A partial push is not something this backend can do: the block is a uniform " +
                "binding here, and a binding is written whole. Set the whole block.");
        }

        // The ring returns a slice holding the bind group to bind and the offset of the data
        // within it.
        RhiPushSlice slice = _pushes.Write(data);

        LastPushOffset = slice.Offset;

        uint offsets = slice.Offset;

        // The single offset becomes a one-element span, so each push rebinds the push group with
        // its own dynamic offset.
        SetBindGroup(_pushGroup, slice.Group, new ReadOnlySpan<uint>(in offsets));
    }

    public void Dispatch (int x, int y = 1, int z = 1)
    {
        ThrowIfEnded();

        // Workgroup counts go through unchecked casts; y and z default to 1.
        WebGpuHotCalls.wgpuComputePassEncoderDispatchWorkgroups(_handle.Handle,
            unchecked((uint) x), unchecked((uint) y), unchecked((uint) z));
    }

    public void DispatchIndirect (IRhiBuffer arguments, ulong offset)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        ThrowIfEnded();

        Native.WebGpu.wgpuComputePassEncoderDispatchWorkgroupsIndirect(_handle,
            ((WebGpuBuffer) arguments).Handle, offset);
    }

    public void PushDebugGroup (string label)
    {
        ThrowIfEnded();

        using WebGpuString name = new(label);

        Native.WebGpu.wgpuComputePassEncoderPushDebugGroup(_handle, name.View);
    }

    public void PopDebugGroup()
    {
        ThrowIfEnded();

        Native.WebGpu.wgpuComputePassEncoderPopDebugGroup(_handle);
    }

    public void EndPass()
    {
        ThrowIfEnded();

        // _ended is set only after the native end call returns.
        Native.WebGpu.wgpuComputePassEncoderEnd(_handle);

        _ended = true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // A pass disposed without EndPass is ended first, so the command encoder is not left with
        // an open pass.
        if (!_ended && _handle.IsValid)
        {
            Native.WebGpu.wgpuComputePassEncoderEnd(_handle);
            _ended = true;
        }

        if (_handle.IsValid)
        {
            Native.WebGpu.wgpuComputePassEncoderRelease(_handle);
            _handle = default;
        }
    }

    private void ThrowIfEnded()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_ended)
        {
            throw new InvalidOperationException("The compute pass has already ended.");
        }
    }
}
