using System.Collections.Generic;

namespace FentaTec.Rendering.Rhi.Push;

/// <summary>
/// Writes the passes' per-draw instance blocks, one after another.
/// </summary>
/// <remarks>
/// <para>
/// A pass's instance data is for the draw being recorded only. Each block gets its own slot,
/// and the draw binds its chunk's group together with that slot.
/// </para>
/// <para>
/// Each chunk holds a fixed number of slots, with one group per chunk. When a chunk is full the
/// ring appends a new one, so writes never overflow.
/// </para>
/// </remarks>
public sealed class RhiInstancePushRing : System.IDisposable
{
    private readonly IRhiDevice _device;
    private readonly System.Func<IRhiBuffer, IRhiBindGroup> _makeGroup;
    private readonly List<RhiRingChunk> _chunks = new();
    private readonly int _stride;
    private int _next;
    private bool _disposed;

    /// <summary>Allocates a ring starting with one chunk, making one group per chunk.</summary>
    /// <param name="device">The device the chunks' buffers are created on and flushed to.</param>
    /// <param name="makeGroup">
    /// Makes the group binding a chunk into the pass's push block. The caller owns the layout.
    /// </param>
    /// <param name="blockBytes">The block the pass writes; one slice each, rounded up to 16 bytes.</param>
    /// <param name="slots">How many blocks each chunk holds.</param>
    public RhiInstancePushRing(
        IRhiDevice device,
        System.Func<IRhiBuffer, IRhiBindGroup> makeGroup,
        int blockBytes,
        int slots = 16384)
    {
        System.ArgumentNullException.ThrowIfNull(device);
        System.ArgumentNullException.ThrowIfNull(makeGroup);
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(blockBytes);
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(slots);

        _device = device;
        _makeGroup = makeGroup;
        // Every slice starts on a 16-byte boundary, so a 20-byte block gets a 32-byte stride and a
        // 16-byte block keeps 16.
        _stride = RhiRingChunk.Align(blockBytes, 16);
        Slots = slots;
        _chunks.Add(MakeChunk(index: 0));
    }

    /// <summary>Byte stride between blocks.</summary>
    public int Stride => _stride;

    /// <summary>Blocks a chunk holds.</summary>
    public int Slots { get; }

    /// <summary>How many chunks the ring has grown to.</summary>
    public int Chunks => _chunks.Count;

    /// <summary>Writes the next block, growing to a new chunk when full.</summary>
    /// <param name="data">The block. May not exceed the stride.</param>
    /// <returns>The slice for the draw binding the block.</returns>
    public RhiInstancePush Write(System.ReadOnlySpan<byte> data)
    {
        System.ObjectDisposedException.ThrowIf(_disposed, this);

        if (data.Length > _stride)
        {
            throw new System.InvalidOperationException(
                $"A push of {data.Length} bytes does not fit the ring's {_stride}-byte stride.");
        }

        // Indices run through the chunks in order: with 16384 slots, index 16385 lands in chunk 1,
        // slot 1.
        var index = _next++;
        var chunkIndex = index / Slots;

        // Indices grow by one, so a write needs at most one new chunk, which goes exactly at the
        // end. After a Reset, writes reuse existing chunks until they run past the last one.
        if (chunkIndex == _chunks.Count)
        {
            _chunks.Add(MakeChunk(chunkIndex));
        }

        var chunk = _chunks[chunkIndex];
        var blockInChunk = index % Slots;
        // The write always covers a whole stride, so a block shorter than the stride still takes a
        // full slot.
        chunk.Put(data, blockInChunk * _stride, _stride);

        // The slot is relative to its own chunk. The draw must bind this chunk's group, not the
        // first chunk's.
        return new RhiInstancePush(chunk.Group, (uint)blockInChunk);
    }

    /// <summary>Flushes every chunk to the device.</summary>
    public void Flush()
    {
        System.ObjectDisposedException.ThrowIf(_disposed, this);

        // All chunks are flushed, including ones the current frame has not reached since Reset.
        // Their contents are left over from an earlier frame.
        foreach (var chunk in _chunks)
        {
            chunk.Flush(_device);
        }
    }

    /// <summary>
    /// Starts the frame empty again. Instance data is per frame and rewritten wholly, so
    /// there is no cross frame bookkeeping to unwind.
    /// </summary>
    public void Reset()
    {
        System.ObjectDisposedException.ThrowIf(_disposed, this);

        // Chunks are kept for reuse, so the chunk count only grows over the ring's lifetime.
        _next = 0;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so a repeated Dispose returns early instead of disposing the
        // chunks twice.
        _disposed = true;

        foreach (var chunk in _chunks)
        {
            chunk.Dispose();
        }

        _chunks.Clear();
    }

    private RhiRingChunk MakeChunk(int index)
    {
        var buffer = _device.CreateBuffer(new RhiBufferDescriptor(
            (ulong)(_stride * Slots),
            RhiBufferUsage.Uniform | RhiBufferUsage.CopyDestination,
            index == 0 ? "push.instances" : $"push.instances.{index}"));

        return new RhiRingChunk(buffer, _makeGroup(buffer), _stride * Slots);
    }
}
