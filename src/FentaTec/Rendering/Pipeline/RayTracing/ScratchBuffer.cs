using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.RayTracing;

/// <summary>
/// A pool of storage buffers over which acceleration-structure builds and refits
/// record their scratch, each new one at least twice the largest before it so a
/// busy scene does not reallocate every frame.
///
/// <para>
/// One buffer can only hold one recording, so the per-frame use indexes the pool:
/// <see cref="BeginBatch"/> selects one buffer for the whole recording and
/// <see cref="Allocate"/> hands out aligned, non-overlapping ranges within it.
/// The batch exists because a pool grown mid-recording would point earlier
/// builds' references at a buffer that is then disposed in their place.
/// </para>
///
/// <para>
/// A buffer cannot be reused while a recording that reads it is in flight, so
/// each carries the frame of its last use. <see cref="BeginBatch"/> only reuses
/// a buffer once the caller reports that frame completed.
/// </para>
/// </summary>
internal sealed class ScratchBuffer : IDisposable
{
    private readonly IRhiDevice _device;
    private readonly ulong _alignment;
    private readonly List<(IRhiBuffer Buffer, ulong LastUsed)> _pool = [];

    private IRhiBuffer? _buffer;
    private ulong _offset;
    private bool _disposed;

    public ScratchBuffer(IRhiDevice device, ulong alignment)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        // An alignment of 0 is treated as 1, meaning no alignment.
        _alignment = Math.Max(1, alignment);
    }

    public ulong Capacity => _buffer?.SizeInBytes ?? 0;

    /// <summary>Bytes the pool owns in total, across every buffer held for reuse.
    /// <see cref="Capacity"/> names only the one a batch is drawing from; once a
    /// second scratch buffer exists, the first is still alive and counts here.</summary>
    public ulong PooledBytes
    {
        get
        {
            ulong total = 0;
            foreach (var (buffer, _) in _pool)
                total += buffer.SizeInBytes;
            return total;
        }
    }

    /// <param name="completedFrame">The newest frame <em>every</em> GPU has
    /// finished, not the newest on any one of them.</param>
    public void BeginBatch(ulong requiredBytes, ulong frame, ulong completedFrame)
    {
        // Each batch starts at offset 0, so ranges handed out by earlier batches are never tracked
        // again.
        _offset = 0;

        for (var i = 0; i < _pool.Count; i++)
        {
            var (buffer, lastUsed) = _pool[i];
            // Takes the first buffer that is big enough and whose last use has completed, then
            // stamps it with this frame.
            if (buffer.SizeInBytes < requiredBytes || lastUsed > completedFrame)
                continue;

            _pool[i] = (buffer, frame);
            _buffer = buffer;
            return;
        }

        ulong largest = 0;
        foreach (var (buffer, _) in _pool)
            largest = Math.Max(largest, buffer.SizeInBytes);

        // Example: if the largest buffer is 100 KiB and 50 KiB is required, the new buffer is 200
        // KiB. An empty pool starts at 64 KiB unless more is required.
        var capacity = Math.Max(requiredBytes, Math.Max(64UL * 1024, largest * 2));
        var created = _device.CreateBuffer(new RhiBufferDescriptor(
            Align(capacity, _alignment),
            RhiBufferUsage.AccelerationStructureScratch,
            "traced world scratch"));

        // Buffers stay in the pool until Dispose, so the pool only grows.
        _pool.Add((created, frame));
        _buffer = created;
    }

    public (IRhiBuffer Buffer, ulong Offset) Allocate(ulong bytes)
    {
        if (_buffer == null)
            throw new InvalidOperationException("BeginBatch must be called before a range is allocated.");

        // Example: with alignment 256, an offset of 300 becomes 512.
        var offset = Align(_offset, _alignment);
        // Throws instead of handing out a range that overlaps the end of the buffer.
        if (offset + bytes > _buffer.SizeInBytes)
            throw new InvalidOperationException(
                $"A build asked for {bytes} scratch bytes at {offset}, past the {_buffer.SizeInBytes}-byte buffer.");

        _offset = offset + bytes;
        return (_buffer, offset);
    }

    public static ulong Align(ulong value, ulong alignment) =>
        alignment <= 1 ? value : (value + alignment - 1) / alignment * alignment;

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        foreach (var (buffer, _) in _pool)
            buffer.Dispose();
        _pool.Clear();
        _buffer = null;
    }
}
