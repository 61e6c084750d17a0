using System;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// A GPU-written copy of a buffer. The bytes become available once the fence value the
/// readback was created with has been reached.
/// </summary>
internal sealed unsafe class D3D12RhiReadback : IRhiReadback
{
    private readonly D3D12RhiDevice _device;
    private readonly D3D12RhiBuffer _buffer;
    private readonly ulong _offset;
    private readonly ulong _ticket;

    public D3D12RhiReadback(D3D12RhiDevice device, D3D12RhiBuffer buffer, ulong offset, ulong size, ulong ticket)
    {
        _device = device;
        _buffer = buffer;
        _offset = offset;
        _ticket = ticket;
        SizeInBytes = size;
    }

    /// <summary>
    /// Complete once the context's last completed fence value has reached the ticket the readback
    /// was created with.
    /// </summary>
    public bool IsComplete => _device.Context.Completed >= _ticket;

    public ulong SizeInBytes { get; }

    public bool Wait(TimeSpan timeout) => _device.Context.WaitFor(_ticket, timeout);

    public ReadOnlySpan<byte> GetData()
    {
        if (!IsComplete)
        {
            throw new InvalidOperationException("The readback has not completed.");
        }

        // Reads straight from the buffer's persistent mapping at the recorded offset; the span
        // stays valid only while that mapping and buffer live.
        byte* source = _buffer.Mapped + _offset;
        // The cast to int limits a single readback to int.MaxValue bytes; a larger size would
        // overflow the length.
        return new ReadOnlySpan<byte>(source, (int)SizeInBytes);
    }

    public void Dispose()
    {
    }
}
