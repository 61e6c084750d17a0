using System;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Rhi.Push;

namespace FentaTec.Rendering.OpenGL;

/// <summary>
/// What a render and a compute pass both are. The two own different sets of operations, and the
/// push and the end are the same everywhere.
/// </summary>
internal abstract class GlPassEncoder : IRhiPassEncoder
{
    // Kept as well as sent, because switching the instance ring mid-pass means sending it again.
    private readonly byte[] _lastPush = new byte[256];
    /// <summary>
    /// -1 means nothing is held to resend: no push yet, or the last one was larger than the
    /// 256-byte copy.
    /// </summary>
    private int _lastPushLength = -1;

    protected GlPassEncoder(GlCommandEncoder encoder)
    {
        Encoder = encoder;
        // No draw may read a slot until a push lands; InstanceFor throws while this is still -1.
        InstanceSlot = -1;
    }

    protected GlCommandEncoder Encoder { get; }
    protected bool Ended { get; private set; }

    /// <summary>
    /// The ring this pass draws instances from, or <c>null</c> when its pipeline has none.
    /// Switching rings resends the last push.
    /// </summary>
    protected RhiInstancePushRing? InstanceRing { get; private set; }

    /// <summary>
    /// Which instance in <see cref="InstanceRing"/> the next draw is; <c>-1</c> until one is pushed.
    /// </summary>
    protected long InstanceSlot { get; private set; }

    public void SetBindGroup(int index, IRhiBindGroup group, ReadOnlySpan<uint> dynamicOffsets = default)
    {
        ArgumentNullException.ThrowIfNull(group);
        var command = new GlCommand
        {
            Op = GlOp.SetBindGroup,
            I0 = index,
            A = (GlBindGroup)group,
            I1 = dynamicOffsets.Length,
        };
        // The first offset travels inline so the usual single-offset case allocates nothing.
        if (dynamicOffsets.Length > 0) command.I2 = dynamicOffsets[0];
        // One dynamic offset travels in the command; more than one takes a copy, and that is the
        // exception, the push ring's offset being the common case and always the only one.
        if (dynamicOffsets.Length > 1) command.B = dynamicOffsets.ToArray();
        Encoder.Add(command);
    }

    public void SetPushData(ReadOnlySpan<byte> data, int offset = 0)
    {
        // A partial copy is not something this could do: the block is a uniform binding, and a
        // binding is written whole.
        if (offset != 0)
            throw new NotSupportedException("A partial push is not something this backend can do: the " +
                "block is a uniform binding here, and a binding is written whole. Set the whole block.");

        // A block larger than the kept copy is still sent, but it cannot be resent when the ring
        // changes.
        if (data.Length <= _lastPush.Length)
        {
            // A span over _lastPush itself, as UseInstanceRing passes in, already holds these
            // bytes, so the copy is skipped.
            if (!data.Overlaps(_lastPush)) data.CopyTo(_lastPush);
            _lastPushLength = data.Length;
        }
        else
        {
            _lastPushLength = -1;
        }
        // Pushing before the pipeline is set goes to the shared ring; setting a pipeline with an
        // instance ring then resends it there.
        Push(data);
    }

    public void PushDebugGroup(string label) => Encoder.Add(new GlCommand { Op = GlOp.PushDebugGroup, A = label });
    public void PopDebugGroup() => Encoder.Add(new GlCommand { Op = GlOp.PopDebugGroup });

    public abstract void EndPass();
    /// <summary>
    /// Disposing an open pass still records its end, so a using block always closes the pass in the
    /// list.
    /// </summary>
    public void Dispose() { if (!Ended) EndPass(); }

    protected void MarkEnded() => Ended = true;

    protected void UseInstanceRing(RhiInstancePushRing? ring)
    {
        // Setting the same pipeline twice keeps the slot and sends nothing again.
        if (ReferenceEquals(ring, InstanceRing)) return;

        InstanceRing = ring;
        // The old slot belongs to the old ring; it is cleared before the resend, which sets the
        // new slot.
        InstanceSlot = -1;
        // The last push was bound for the former ring; the pipeline that uses this one needs it
        // sent again.
        if (_lastPushLength >= 0) Push(_lastPush.AsSpan(0, _lastPushLength));
    }

    private void Push(ReadOnlySpan<byte> data)
    {
        // Both paths bind the push block at the device's push group index, replacing whatever
        // group was there.
        var group = Encoder.Device.PushGroup;
        var ring = InstanceRing;
        if (ring is not null)
        {
            // With an instance ring the block becomes a slot, and draws select it through their
            // first instance rather than a dynamic offset.
            var push = ring.Write(data);
            SetBindGroup(group, push.Group);
            InstanceSlot = push.Slot;
            return;
        }

        var slice = Encoder.Device.PushRing.Write(data);
        SetBindGroup(group, slice.Group, [slice.Offset]);
    }
}

internal sealed class GlRenderPassEncoder(GlCommandEncoder encoder, RhiRenderPassDescriptor descriptor)
    : GlPassEncoder(encoder), IRhiRenderPassEncoder
{
    public void SetPipeline(IRhiRenderPipeline pipeline)
    {
        var gl = (GlRenderPipeline)pipeline;
        Encoder.Add(new GlCommand { Op = GlOp.SetRenderPipeline, A = gl });
        // The pipeline command goes in first so a resent push is bound after it, for the new
        // pipeline.
        UseInstanceRing(gl.InstanceRing);
    }

    public void SetVertexBuffer(int slot, IRhiBuffer buffer, ulong offset = 0) =>
        Encoder.Add(new GlCommand { Op = GlOp.SetVertexBuffer, I0 = slot, A = (GlBuffer)buffer, I1 = (long)offset });

    public void SetIndexBuffer(IRhiBuffer buffer, RhiIndexFormat format, ulong offset = 0) =>
        Encoder.Add(new GlCommand { Op = GlOp.SetIndexBuffer, A = (GlBuffer)buffer, I0 = (int)format, I1 = (long)offset });

    public void SetViewport(float x, float y, float width, float height, float minDepth = 0f, float maxDepth = 1f) =>
        Encoder.Add(new GlCommand
        {
            Op = GlOp.SetViewport, F0 = x, F1 = y, F2 = width, F3 = height, F4 = minDepth, F5 = maxDepth,
        });

    public void SetScissor(int x, int y, int width, int height) =>
        Encoder.Add(new GlCommand { Op = GlOp.SetScissor, I0 = x, I1 = y, I2 = width, I3 = height });

    public void SetBlendConstant(in RhiClearColor color) =>
        Encoder.Add(new GlCommand { Op = GlOp.SetBlendConstant, F0 = color.R, F1 = color.G, F2 = color.B, F3 = color.A });

    public void Draw(int vertexCount, int instanceCount = 1, int firstVertex = 0, int firstInstance = 0) =>
        Encoder.Add(new GlCommand { Op = GlOp.Draw, I0 = vertexCount, I1 = instanceCount, I2 = firstVertex,
            I3 = InstanceFor(instanceCount, firstInstance) });

    public void DrawIndexed(int indexCount, int instanceCount = 1, int firstIndex = 0, int baseVertex = 0,
        int firstInstance = 0) =>
        Encoder.Add(new GlCommand { Op = GlOp.DrawIndexed, I0 = indexCount, I1 = instanceCount,
            I2 = firstIndex, I3 = baseVertex, I4 = InstanceFor(instanceCount, firstInstance) });

    public void DrawIndirect(IRhiBuffer arguments, ulong offset) => Indirect(GlOp.DrawIndirect, arguments, offset, 1);

    public void DrawIndexedIndirect(IRhiBuffer arguments, ulong offset) =>
        Indirect(GlOp.DrawIndexedIndirect, arguments, offset, 1);

    public void DrawIndexedIndirect(IRhiBuffer arguments, ulong offset, int drawCount) =>
        Indirect(GlOp.DrawIndexedIndirect, arguments, offset, drawCount);

    public void BeginOcclusionQuery(int queryIndex) =>
        Encoder.Add(new GlCommand { Op = GlOp.BeginOcclusion, A = descriptor.OcclusionQuerySet, I0 = queryIndex });

    public void EndOcclusionQuery() => Encoder.Add(new GlCommand { Op = GlOp.EndOcclusion });

    public override void EndPass()
    {
        if (Ended) return;
        MarkEnded();
        // The descriptor travels with the end command so whatever replays the list can finish the
        // attachments it began with.
        Encoder.Add(new GlCommand { Op = GlOp.EndRenderPass, A = descriptor });
    }

    private void Indirect(GlOp op, IRhiBuffer arguments, ulong offset, int drawCount) =>
        Encoder.Add(new GlCommand
        {
            Op = op,
            A = (GlBuffer)arguments,
            I0 = (long)offset,
            I1 = drawCount,
            I2 = InstanceRing is null ? -1 : InstanceFor(1, 0),
            I3 = InstanceRing?.Stride ?? 0,
        });

    /// <summary>
    /// The instance a draw reads: its own first instance without an instance ring, the pushed slot
    /// with one.
    /// </summary>
    private long InstanceFor(int instanceCount, int firstInstance)
    {
        if (InstanceRing is null) return firstInstance;
        // With an instance ring a draw is one instance from zero; the slot says where it landed.
        if (instanceCount != 1 || firstInstance != 0)
            throw new NotSupportedException("A pipeline that reads its push block per instance draws one " +
                "instance from zero; its first instance is where the block landed.");
        // A ring switch clears the slot, so a draw straight after changing to a ring pipeline
        // throws unless a push came after it.
        if (InstanceSlot < 0)
            throw new InvalidOperationException("A pipeline that reads push data drew before any was pushed.");
        return InstanceSlot;
    }
}

internal sealed class GlComputePassEncoder(GlCommandEncoder encoder, RhiTimestampWrites? timestamps)
    : GlPassEncoder(encoder), IRhiComputePassEncoder
{
    public void SetPipeline(IRhiComputePipeline pipeline) =>
        Encoder.Add(new GlCommand { Op = GlOp.SetComputePipeline, A = (GlComputePipeline)pipeline });

    public void Dispatch(int x, int y = 1, int z = 1) =>
        Encoder.Add(new GlCommand { Op = GlOp.Dispatch, I0 = x, I1 = y, I2 = z });

    public void DispatchIndirect(IRhiBuffer arguments, ulong offset) =>
        Encoder.Add(new GlCommand { Op = GlOp.DispatchIndirect, A = (GlBuffer)arguments, I0 = (long)offset });

    public override void EndPass()
    {
        if (Ended) return;
        MarkEnded();
        Encoder.Add(new GlCommand
        {
            Op = GlOp.EndComputePass,
            A = timestamps?.QuerySet,
            I0 = timestamps?.EndIndex ?? -1,
        });
    }
}
