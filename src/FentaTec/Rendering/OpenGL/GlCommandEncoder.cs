/*
 * Records copy, clear, query-resolve and pass-begin commands as GlCommand entries in a list rented
 * from the device. Each method packs its arguments into the object slots A and B and the integer
 * slots I0 to I2 of one command and appends it through Add. Once Finish or Dispose has run, Add
 * refuses further entries. Finish hands the list to a GlCommandBuffer, while Dispose returns it to
 * the device only if Finish never ran, so the list always has exactly one owner.
 */
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

/// <summary>
///     Records a GL command list. No GL call is made until the returned buffer is submitted; destroying an
///     unfinished encoder releases only managed memory.
/// </summary>
internal sealed class GlCommandEncoder : IRhiCommandEncoder
{
    private readonly GlCommandList _commands;
    /// <summary>
    /// Set by Finish or Dispose; afterwards Add and Finish throw ObjectDisposedException and
    /// Dispose does nothing.
    /// </summary>
    private bool _finished;

    public GlCommandEncoder(GlRhiDevice device, string label)
    {
        // The rented list passes to the command buffer on Finish, or back to the device on an
        // unfinished Dispose.
        _commands = device.RentCommands();
        Label = label;
        Device = device;
    }

    public string Label { get; }
    internal GlRhiDevice Device { get; }

    internal void Add(in GlCommand command)
    {
        // Blocks recording into a list that has already been handed to a command buffer or
        // returned to the device.
        ObjectDisposedException.ThrowIf(_finished, this);
        _commands.Add(in command);
    }

    public IRhiRenderPassEncoder BeginRenderPass(RhiRenderPassDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        GlCommand command = new() { Op = GlOp.BeginRenderPass, A = descriptor };
        Add(in command);
        return new GlRenderPassEncoder(this, descriptor);
    }

    public IRhiComputePassEncoder BeginComputePass(in RhiComputePassDescriptor descriptor = default)
    {
        // Without timestamps, A is null and I0 becomes -1.
        GlCommand command = new()
        {
            Op = GlOp.BeginComputePass,
            A = descriptor.Timestamps?.QuerySet,
            I0 = descriptor.Timestamps?.BeginIndex ?? -1,
            B = descriptor.Label
        };
        Add(in command);

        return new GlComputePassEncoder(this, descriptor.Timestamps);
    }

    public void CopyBufferToBuffer(
        IRhiBuffer source,
        ulong sourceOffset,
        IRhiBuffer destination,
        ulong destinationOffset,
        ulong sizeInBytes)
    {
        // The casts throw InvalidCastException unless both buffers are GlBuffer instances, so only
        // GL resources can be recorded.
        GlCommand command = new()
        {
            Op = GlOp.CopyBufferToBuffer,
            A = (GlBuffer)source,
            I0 = (long)sourceOffset,
            B = (GlBuffer)destination,
            I1 = (long)destinationOffset,
            I2 = (long)sizeInBytes
        };
        Add(in command);
    }

    public void CopyBufferToTexture(
        in RhiBufferTextureCopy source,
        in RhiTextureRegion destination,
        in RhiExtent3D size)
    {
        // GlTextureCopy takes the buffer side, the texture source, the texture destination and the
        // size; the null slot marks which texture side is unused.
        GlCommand command = new()
        {
            Op = GlOp.CopyBufferToTexture,
            A = new GlTextureCopy(source, null, destination, size)
        };
        Add(in command);
    }

    public void CopyTextureToBuffer(
        in RhiTextureRegion source,
        in RhiBufferTextureCopy destination,
        in RhiExtent3D size)
    {
        // Here the buffer is the destination, so it fills the first slot and the region fills the
        // texture-source slot.
        GlCommand command = new()
        {
            Op = GlOp.CopyTextureToBuffer,
            A = new GlTextureCopy(destination, source, null, size)
        };
        Add(in command);
    }

    public void CopyTextureToTexture(
        in RhiTextureRegion source,
        in RhiTextureRegion destination,
        in RhiExtent3D size)
    {
        GlCommand command = new()
        {
            Op = GlOp.CopyTextureToTexture,
            A = new GlTextureCopy(null, source, destination, size)
        };
        Add(in command);
    }

    public void ClearBuffer(IRhiBuffer buffer, ulong offset = 0, ulong sizeInBytes = 0)
    {
        // A size of zero clears from offset to the buffer's end; for example, a 256-byte buffer
        // with offset 64 gets a size of 192.
        GlCommand command = new()
        {
            Op = GlOp.ClearBuffer,
            A = (GlBuffer)buffer,
            I0 = (long)offset,
            I1 = (long)(sizeInBytes > 0 ? sizeInBytes : buffer.SizeInBytes - offset)
        };
        Add(in command);
    }

    public void ResolveQuerySet(
        IRhiQuerySet querySet,
        int firstQuery,
        int queryCount,
        IRhiBuffer destination,
        ulong destinationOffset)
    {
        GlCommand command = new()
        {
            Op = GlOp.ResolveQuerySet,
            A = (GlQuerySet)querySet,
            I0 = firstQuery,
            I1 = queryCount,
            B = (GlBuffer)destination,
            I2 = (long)destinationOffset
        };
        Add(in command);
    }

    public IRhiCommandBuffer Finish(string label = "")
    {
        ObjectDisposedException.ThrowIf(_finished, this);
        _finished = true;
        // A null or empty label falls back to the encoder's own label.
        return new GlCommandBuffer(Device, _commands, string.IsNullOrEmpty(label) ? Label : label);
    }

    public void Dispose()
    {
        // After Finish the command buffer owns the list, so it must not be returned to the device
        // here.
        if (_finished) return;
        _finished = true;
        Device.ReturnCommands(_commands);
    }

    /// <summary>
    /// The explicit interface members forward to the public methods, so both call paths record
    /// identical commands.
    /// </summary>
    IRhiComputePassEncoder IRhiCommandEncoder.BeginComputePass(in RhiComputePassDescriptor descriptor) =>
        BeginComputePass(in descriptor);

    void IRhiCommandEncoder.CopyBufferToTexture(
        in RhiBufferTextureCopy source,
        in RhiTextureRegion destination,
        in RhiExtent3D size) =>
        CopyBufferToTexture(in source, in destination, in size);

    void IRhiCommandEncoder.CopyTextureToBuffer(
        in RhiTextureRegion source,
        in RhiBufferTextureCopy destination,
        in RhiExtent3D size) =>
        CopyTextureToBuffer(in source, in destination, in size);

    void IRhiCommandEncoder.CopyTextureToTexture(
        in RhiTextureRegion source,
        in RhiTextureRegion destination,
        in RhiExtent3D size) =>
        CopyTextureToTexture(in source, in destination, in size);
}
