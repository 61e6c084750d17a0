namespace FentaTec.Rendering.OpenGL;

using System;

using Silk.NET.OpenGL;

/// <summary>The buffer a submission copies a buffer or texture into; its bytes are read once it completes.</summary>
/// <remarks>
/// GL copies into it, like the other backends - but the bytes live in a buffer the GPU
/// fills, not a memory the provider owns. So they are copied out once the fence behind
/// it has signalled, the GPU thread reading them back itself.
/// </remarks>
internal sealed class GlReadback(GlRhiDevice device, GlBuffer buffer, ulong offset, ulong size) : GlFence(device), Rhi.IRhiReadback
{
    // Set before the base constructor hands the fence to the GPU thread, which may signal it at once.
    private readonly GlBuffer _buffer = buffer;
    private readonly ulong _offset = offset;
    private byte[] _data = Array.Empty<byte>();

    /// <inheritdoc />
    public ulong SizeInBytes { get; } = size;

    private GlRhiDevice Device { get; } = device;

    /// <inheritdoc />
    public ReadOnlySpan<byte> GetData()
    {
        // On the GPU thread this check also polls, so the bytes may be copied in during this call.
        if (!IsComplete)
        {
            throw new InvalidOperationException("The readback has not completed; wait for it first.");
        }

        return _data;
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }

    /// <summary>
    /// Runs on the GPU thread before the fence is marked signalled, so GetData never sees the empty
    /// array once completion is reported.
    /// </summary>
    protected override unsafe void OnSignalled()
    {
        var gl = Device.Gl;
        var data = new byte[SizeInBytes];
        // The copy-read target is used so that no other buffer binding is disturbed.
        gl.BindBuffer(BufferTargetARB.CopyReadBuffer, _buffer.Name);
        var mapping = gl.MapBufferRange(BufferTargetARB.CopyReadBuffer, (nint)_offset, (nuint)SizeInBytes, MapBufferAccessMask.ReadBit);
        // A failed mapping leaves the array zero-filled at full size rather than throwing.
        if ((nint)mapping != 0)
        {
            new ReadOnlySpan<byte>(mapping, data.Length).CopyTo(data);
            gl.UnmapBuffer(BufferTargetARB.CopyReadBuffer);
        }

        _data = data;
    }
}
