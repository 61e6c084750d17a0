using FentaTec.Rendering.Rhi;
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.Pipeline.Compute;

/// <summary>A ring of constant buffers for a single compute pass.</summary>
/// <remarks>
/// Every frame in flight owns its copy of the parameters, so staging one frame's block
/// never lands in the middle of another frame that is still executing.
/// </remarks>
public sealed class ComputeParameters : IDisposable
{
    private readonly IRhiDevice _device;
    private readonly IRhiBuffer[] _buffers;
    private bool _disposed;

    public ComputeParameters(IRhiDevice device, int sizeInBytes, int framesInFlight, string label)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Both must be at least 1; a zero frame count would make the modulo in the indexer divide
        // by zero.
        ArgumentOutOfRangeException.ThrowIfLessThan(sizeInBytes, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(framesInFlight, 1);

        _device = device;
        _buffers = new IRhiBuffer[framesInFlight];
        for (var i = 0; i < framesInFlight; i++)
            _buffers[i] = device.CreateBuffer(new RhiBufferDescriptor(
                (ulong)sizeInBytes, RhiBufferUsage.Uniform | RhiBufferUsage.CopyDestination, $"{label}.params{i}"));
    }

    /// <summary>
    /// Wraps the index, so a running counter can be passed: with 3 buffers, frame 7 uses buffer 1.
    /// </summary>
    public IRhiBuffer this[int frameInFlight] => _buffers[frameInFlight % _buffers.Length];

    /// <summary>
    /// Stages a frame's copy of the block and returns the buffer it was staged in.
    /// </summary>
    public IRhiBuffer Write<T>(int frameInFlight, ReadOnlySpan<T> data)
        where T : unmanaged
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var buffer = this[frameInFlight];
        var size = (ulong)MemoryMarshal.AsBytes(data).Length;
        // Blocks smaller than the buffer are allowed and fill only its start; larger ones throw
        // before any write.
        if (size > buffer.SizeInBytes)
            throw new ArgumentException(
                $"The block is larger than the {buffer.SizeInBytes} bytes '{buffer.Label}' was made for.",
                nameof(data));

        // Writes at offset 0 into this frame's own buffer, leaving the other frames' copies
        // untouched while they execute.
        RhiDeviceWrites.WriteBuffer(_device, buffer, 0, data);
        return buffer;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        foreach (var buffer in _buffers)
            buffer.Dispose();
    }
}
