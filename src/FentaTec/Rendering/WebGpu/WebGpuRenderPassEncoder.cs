using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Rhi.Push;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// The encoder of a render pass.
///
/// A push block is a uniform binding here, written to a ring and bound at the offset it landed at.
/// A pipeline whose <see cref="WebGpuPipelineLayout.PushDataPerInstance"/> is set has its push data
/// drawn from an instance ring instead, and reaches it through the draw's first instance.
/// </summary>
public sealed class WebGpuRenderPassEncoder : IRhiRenderPassEncoder
{
    private const int MaxGroups = 4;
    private const int MaxVertexBuffers = 8;

    private readonly WebGpuRhiDevice _device;
    private readonly RhiPushRing _pushes;
    private readonly int _pushGroup;
    private WGPURenderPassEncoder _handle;
    private WGPURenderPipeline _pipeline;
    private RhiPushSlice _lastSlice;
    private RhiInstancePushRing? _instanceRing;

    // A run of indexed draws held back so that it can be sent as one.
    private bool _held;
    private uint _heldIndexCount;
    private uint _heldFirstIndex;
    private int _heldBaseVertex;
    private uint _heldFirstSlot;
    private uint _heldInstances;

    private WGPUBuffer _indexBuffer;
    private WGPUIndexFormat _indexFormat;
    private ulong _indexOffset;
    private bool _ended;
    private bool _disposed;

    // State already bound is not set again: each call compares against what was last asked of
    // this encoder.
    private readonly WGPUBindGroup[] _groups = new WGPUBindGroup[MaxGroups];
    private readonly uint[] _groupOffsets = new uint[MaxGroups];
    private readonly bool[] _groupHasOffset = new bool[MaxGroups];
    private readonly WGPUBuffer[] _vertexBuffers = new WGPUBuffer[MaxVertexBuffers];
    private readonly ulong[] _vertexOffsets = new ulong[MaxVertexBuffers];
    /// <summary>
    /// 256 bytes is the largest block remembered; a longer push is not cached, and its length is
    /// stored as -1 so it never matches.
    /// </summary>
    private readonly byte[] _lastPush = new byte[256];
    private int _lastPushLength = -1;
    /// <summary>
    /// -1 means nothing has been pushed to the instance ring since the ring was last chosen.
    /// </summary>
    private long _instanceSlot = -1;

    public WebGpuRenderPassEncoder(WGPURenderPassEncoder handle, RhiPushRing pushes, int pushGroup, WebGpuRhiDevice device)
    {
        _handle = handle;
        _pushes = pushes;
        _pushGroup = pushGroup;
        _device = device;
    }

    public int PushGroup => _pushGroup;

    public void SetPipeline(IRhiRenderPipeline pipeline)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ThrowIfEnded();

        // A pipeline from another backend fails this cast.
        var wgpu = ((WebGpuRenderPipeline)pipeline).Handle;
        if (wgpu == _pipeline)
        {
            // Already bound; what is held stays held.
            return;
        }

        // A held run must be sent under the pipeline it was recorded with, before the switch.
        SendHeld();
        _pipeline = wgpu;
        WebGpuHotCalls.wgpuRenderPassEncoderSetPipeline(_handle.Handle, wgpu.Handle);

        // The pipeline decides where its block comes from, so the ring is the pipeline's. Switching
        // re-pushes what was last pushed: a block written in the other ring would not be where the
        // new pipeline reads from.
        var instanceRing = (pipeline.Layout as WebGpuPipelineLayout)?.PushDataPerInstance == true
            ? ((WebGpuPipelineLayout)pipeline.Layout!).InstanceRing
                ?? (((WebGpuPipelineLayout)pipeline.Layout!).InstanceRing = _device.InstancePushRing(((WebGpuPipelineLayout)pipeline.Layout!).PushDataBytes))
            : null;

        if (instanceRing != _instanceRing)
        {
            _instanceRing = instanceRing;
            // A slot in the previous ring means nothing in the new one.
            _instanceSlot = -1;
            if (_lastPushLength >= 0)
            {
                Push(_lastPush.AsSpan(0, _lastPushLength));
            }
        }
    }

    public unsafe void SetBindGroup(int index, IRhiBindGroup group, ReadOnlySpan<uint> dynamicOffsets = default)
    {
        ArgumentNullException.ThrowIfNull(group);
        ThrowIfEnded();

        var wgpu = ((WebGpuBindGroup)group).Handle;

        // Only a group with at most one dynamic offset is tracked; any other is bound every time.
        if ((uint)index < MaxGroups && dynamicOffsets.Length <= 1)
        {
            // A group bound without offsets is recorded with offset 0 and no offset flag, so it
            // never matches a bound that had one.
            var hasOffset = dynamicOffsets.Length == 1;
            var offset = hasOffset ? dynamicOffsets[0] : 0u;
            if (_groups[index] == wgpu && _groupHasOffset[index] == hasOffset && _groupOffsets[index] == offset)
            {
                // Nothing at this slot changed, so what is held stays held.
                return;
            }

            SendHeld();
            _groups[index] = wgpu;
            _groupHasOffset[index] = hasOffset;
            _groupOffsets[index] = offset;
        }
        else
        {
            // An untracked bind still ends the held run, since a later draw could differ from it.
            SendHeld();
        }

        // An empty span pins to null, which WebGPU takes as having no dynamic offsets.
        fixed (uint* offsets = &dynamicOffsets.GetPinnableReference())
        {
            WebGpuHotCalls.wgpuRenderPassEncoderSetBindGroup(
                _handle.Handle, (uint)index, wgpu.Handle, (nuint)dynamicOffsets.Length, offsets);
        }
    }

    /// <summary>Binds the push group at the given offset, such as <see cref="LastPushOffset"/>.</summary>
    public void SetPushGroup(IRhiBindGroup group, uint offset)
        => SetBindGroup(_pushGroup, group, new ReadOnlySpan<uint>(in offset));

    public void SetPushData(ReadOnlySpan<byte> data, int offset = 0)
    {
        ThrowIfEnded();

        // The block is a uniform binding, and it is written whole.
        if (offset != 0)
        {
            throw new NotSupportedException(
                "A partial push is not something this backend can do: the block is a uniform binding " +
                "here, and a binding is written whole. Set the whole block.");
        }

        if (IsBound(data))
        {
            return;
        }

        Push(data);
    }

    private void Push(ReadOnlySpan<byte> data)
    {
        if (_instanceRing is { } ring)
        {
            var push = ring.Write(data);
            // Bound without an offset; IsBound relies on that to tell an instance-ring binding
            // apart from a slice binding.
            SetBindGroup(_pushGroup, push.Group, default);
            _instanceSlot = push.Slot;
            // A default slice is stored because an instance-ring push has no slice offset to
            // compare.
            RememberLastPush(data, default);
            return;
        }

        var slice = _pushes.Write(data);
        LastPushOffset = slice.Offset;
        SetPushGroup(slice.Group, slice.Offset);
        RememberLastPush(data, slice);
    }

    private void RememberLastPush(ReadOnlySpan<byte> data, RhiPushSlice landed)
    {
        if (data.Length <= _lastPush.Length)
        {
            // A re-push from SetPipeline passes _lastPush itself, and that copy would be
            // pointless.
            if (!data.Overlaps(_lastPush))
            {
                data.CopyTo(_lastPush);
            }

            _lastPushLength = data.Length;
            _lastSlice = landed;
        }
        else
        {
            _lastPushLength = -1;
        }
    }

    /// <summary>
    /// The offset the block last pushed to the ring landed at, which is what
    /// <see cref="SetPushGroup"/> takes. A push to the instance ring does not change it, since
    /// such a block is reached through the draw's first instance instead.
    /// </summary>
    public uint LastPushOffset { get; private set; }

    public void SetVertexBuffer(int slot, IRhiBuffer buffer, ulong offset = 0)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ThrowIfEnded();

        var wgpu = ((WebGpuBuffer)buffer).Handle;
        if ((uint)slot < MaxVertexBuffers)
        {
            // Slots beyond eight are never cached and are set on every call.
            if (_vertexBuffers[slot] == wgpu && _vertexOffsets[slot] == offset)
            {
                return;
            }

            _vertexBuffers[slot] = wgpu;
            _vertexOffsets[slot] = offset;
        }

        SendHeld();
        WebGpuHotCalls.wgpuRenderPassEncoderSetVertexBuffer(
            _handle.Handle, (uint)slot, wgpu.Handle, offset, buffer.SizeInBytes - offset);
    }

    public void SetIndexBuffer(IRhiBuffer buffer, RhiIndexFormat format, ulong offset = 0)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ThrowIfEnded();

        var wgpu = ((WebGpuBuffer)buffer).Handle;
        var fmt = WebGpuTranslation.IndexFormat(format);
        // The tracked index state starts as default, so the first call always binds.
        if (wgpu == _indexBuffer && fmt == _indexFormat && offset == _indexOffset)
        {
            return;
        }

        SendHeld();
        _indexBuffer = wgpu;
        _indexFormat = fmt;
        _indexOffset = offset;
        WebGpuHotCalls.wgpuRenderPassEncoderSetIndexBuffer(
            _handle.Handle, wgpu.Handle, (uint)fmt, offset, buffer.SizeInBytes - offset);
    }

    public void SetViewport(float x, float y, float width, float height, float minDepth = 0, float maxDepth = 1)
    {
        ThrowIfEnded();
        SendHeld();
        Native.WebGpu.wgpuRenderPassEncoderSetViewport(_handle, x, y, width, height, minDepth, maxDepth);
    }

    public void SetScissor(int x, int y, int width, int height)
    {
        ThrowIfEnded();
        SendHeld();
        Native.WebGpu.wgpuRenderPassEncoderSetScissorRect(_handle, (uint)x, (uint)y, (uint)width, (uint)height);
    }

    public unsafe void SetBlendConstant(in RhiClearColor color)
    {
        ThrowIfEnded();
        SendHeld();
        var c = new WGPUColor { r = color.R, g = color.G, b = color.B, a = color.A };
        Native.WebGpu.wgpuRenderPassEncoderSetBlendConstant(_handle, &c);
    }

    public void Draw(int vertexCount, int instanceCount = 1, int firstVertex = 0, int firstInstance = 0)
    {
        ThrowIfEnded();
        SendHeld();
        // A plain draw is never folded; it only sends what is held first.
        WebGpuHotCalls.wgpuRenderPassEncoderDraw(
            _handle.Handle, (uint)vertexCount, (uint)instanceCount, (uint)firstVertex, InstanceFor(instanceCount, firstInstance));
    }

    public void DrawIndexed(int indexCount, int instanceCount = 1, int firstIndex = 0, int baseVertex = 0, int firstInstance = 0)
    {
        ThrowIfEnded();

        // No per-instance block, no synthetic instance, and nothing to fold.
        if (_instanceRing is null)
        {
            WebGpuHotCalls.wgpuRenderPassEncoderDrawIndexed(
                _handle.Handle, (uint)indexCount, (uint)instanceCount, (uint)firstIndex, baseVertex, (uint)firstInstance);
            return;
        }

        // Throws unless this is one instance from zero and a block has been pushed.
        var slot = InstanceFor(instanceCount, firstInstance);

        // A draw folds into the held run when it has the same geometry and its instance follows
        // right after the held ones.
        if (_held && (int)_heldIndexCount == indexCount && _heldFirstIndex == (uint)firstIndex
            && _heldBaseVertex == baseVertex && _heldFirstSlot + _heldInstances == slot)
        {
            _heldInstances++;
            return;
        }

        SendHeld();
        _held = true;
        _heldIndexCount = (uint)indexCount;
        _heldFirstIndex = (uint)firstIndex;
        _heldBaseVertex = baseVertex;
        _heldFirstSlot = slot;
        _heldInstances = 1;
    }

    /// <summary>Draw calls saved by folding runs of instances into one, since this encoder began.</summary>
    public int FoldedDraws { get; private set; }

    private uint InstanceFor(int instanceCount, int firstInstance)
    {
        if (_instanceRing is null)
        {
            return (uint)firstInstance;
        }

        if (instanceCount != 1 || firstInstance != 0)
        {
            throw new NotSupportedException(
                "A pipeline that reads its push block per instance draws one instance from zero; its first " +
                "instance is where the block landed.");
        }

        if (_instanceSlot < 0)
        {
            throw new InvalidOperationException("A pipeline that reads push data drew before any was pushed.");
        }

        return (uint)_instanceSlot;
    }

    private void SendHeld()
    {
        if (!_held)
        {
            return;
        }

        _held = false;
        // A run of n instances replaces n draws with one, which saves n - 1 draw calls.
        FoldedDraws += (int)_heldInstances - 1;
        WebGpuHotCalls.wgpuRenderPassEncoderDrawIndexed(
            _handle.Handle, _heldIndexCount, _heldInstances, _heldFirstIndex, _heldBaseVertex, _heldFirstSlot);
    }

    public void DrawIndirect(IRhiBuffer arguments, ulong offset)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        ThrowIfEnded();
        SendHeld();
        Native.WebGpu.wgpuRenderPassEncoderDrawIndirect(_handle, ((WebGpuBuffer)arguments).Handle, offset);
    }

    public void DrawIndexedIndirect(IRhiBuffer arguments, ulong offset)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        ThrowIfEnded();
        SendHeld();
        Native.WebGpu.wgpuRenderPassEncoderDrawIndexedIndirect(_handle, ((WebGpuBuffer)arguments).Handle, offset);
    }

    public void BeginOcclusionQuery(int queryIndex)
    {
        ThrowIfEnded();
        SendHeld();
        Native.WebGpu.wgpuRenderPassEncoderBeginOcclusionQuery(_handle, (uint)queryIndex);
    }

    public void EndOcclusionQuery()
    {
        ThrowIfEnded();
        SendHeld();
        Native.WebGpu.wgpuRenderPassEncoderEndOcclusionQuery(_handle);
    }

    public void PushDebugGroup(string label)
    {
        ThrowIfEnded();
        SendHeld();
        using var str = new WebGpuString(label);
        Native.WebGpu.wgpuRenderPassEncoderPushDebugGroup(_handle, str.View);
    }

    public void PopDebugGroup()
    {
        ThrowIfEnded();
        SendHeld();
        Native.WebGpu.wgpuRenderPassEncoderPopDebugGroup(_handle);
    }

    public void EndPass()
    {
        ThrowIfEnded();
        // A held run must be recorded before the pass ends, or it is lost.
        SendHeld();
        Native.WebGpu.wgpuRenderPassEncoderEnd(_handle);
        _ended = true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // A pass that was begun must also be ended before its release, or it stays an open
        // pass until the command buffer is submitted or dropped.
        if (!_ended && _handle.IsValid)
        {
            SendHeld();
            Native.WebGpu.wgpuRenderPassEncoderEnd(_handle);
            _ended = true;
        }

        if (_handle.IsValid)
        {
            Native.WebGpu.wgpuRenderPassEncoderRelease(_handle);
            _handle = default;
        }
    }

    /// <summary>Whether the data is what was last pushed and the push group still points at it.</summary>
    private bool IsBound(ReadOnlySpan<byte> data)
    {
        // A push group index outside the tracked slots cannot be checked, so the data is pushed
        // again.
        if (_lastPushLength != data.Length || (uint)_pushGroup >= MaxGroups)
        {
            return false;
        }

        bool bound;
        if (_instanceRing is null)
        {
            // The push group must still be bound at the slice the last push landed in.
            bound = _lastSlice.Group is WebGpuBindGroup group
                && _groups[_pushGroup] == group.Handle
                && _groupHasOffset[_pushGroup]
                && _groupOffsets[_pushGroup] == _lastSlice.Offset;
        }
        else
        {
            // Where the block is carried by an instance, a block must have been pushed and the
            // push group must not have been rebound at an offset since.
            bound = _instanceSlot >= 0 && !_groupHasOffset[_pushGroup];
        }

        // The bytes are compared last, after the cheaper binding checks.
        return bound && data.SequenceEqual(_lastPush.AsSpan(0, _lastPushLength));
    }

    private void ThrowIfEnded()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_ended)
        {
            throw new InvalidOperationException("The render pass has already ended.");
        }
    }
}
