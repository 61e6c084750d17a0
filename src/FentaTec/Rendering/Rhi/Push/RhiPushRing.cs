/*
 * Packs small blocks of bytes into fixed-size, aligned slices of uniform buffers. Each buffer
 * keeps a CPU shadow copy, and Flush uploads only the byte range touched since the previous flush.
 * Each Write takes the next slice in sequence. When a buffer's slices run out, a new chunk is
 * created from a buffer plus a bind group made by the caller's factory, so the ring grows and
 * never shrinks. Callers bind the returned group and offset; data reaches the buffers only on
 * Flush, and Reset starts reusing slices from the first one.
 */
using System;
using System.Collections.Generic;
namespace FentaTec.Rendering.Rhi.Push;

public sealed class RhiPushRing : IDisposable
{
    private readonly IRhiDevice _device;
    /// <summary>
    /// Called once per chunk with the new buffer and the slice size; the ring disposes the group it
    /// returns.
    /// </summary>
    private readonly Func<IRhiBuffer, int, IRhiBindGroup> _makeGroup;
    private readonly List<RhiRingChunk> _chunks = new();
    /// <summary>
    /// Bytes per slice: a multiple of the alignment, and at least the largest block when that is
    /// positive.
    /// </summary>
    private readonly int _slice;
    /// <summary>
    /// Writes since construction or the last Reset; it is split into a chunk index and a slice
    /// index.
    /// </summary>
    private int _next;
    private bool _disposed;

    public RhiPushRing(
        IRhiDevice device,
        Func<IRhiBuffer, int, IRhiBindGroup> makeGroup,
        int largestBlock,
        int slices = 4096,
        int alignment = 256)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(makeGroup);

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(slices);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(alignment);

        _device = device;
        _makeGroup = makeGroup;

        // Rounds the largest block (at least 1) up to the alignment. With alignment 256,
        // largestBlock 300 gives Align(300, 256) = 512, and largestBlock 0 gives 256.
        _slice = Math.Max(
            alignment,
            RhiRingChunk.Align(
                Math.Max(largestBlock, 1),
                alignment));

        Slices = slices;

        // Chunk 0 is created up front so that Buffer has a buffer to return before any Write.
        _chunks.Add(MakeChunk(0));
    }

    /// <summary>
    /// Only the first chunk's buffer; slices in later chunks live in other buffers, reached through
    /// the group each Write returns.
    /// </summary>
    public IRhiBuffer Buffer => _chunks[0].Buffer;

    public int SliceBytes => _slice;

    public int Slices { get; }

    public int Chunks => _chunks.Count;

    public RhiPushSlice Write(ReadOnlySpan<byte> data)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Refusing larger blocks keeps every write inside one slice; shorter blocks are
        // zero-padded to the full slice.
        if (data.Length > _slice)
        {
            throw new InvalidOperationException(
                $"A push of {data.Length} bytes does not fit the ring's {_slice}-byte slice.");
        }

        // Example with Slices 4096: the 5000th write has total 4999, so it lands in chunk 1, slice
        // 903, at offset 903 × _slice.
        var total = _next++;
        var chunkIndex = total / Slices;

        // Writes advance one slice per call, so a missing chunk is always the next index; after
        // Reset, existing chunks are reused instead.
        if (chunkIndex == _chunks.Count)
        {
            _chunks.Add(MakeChunk(chunkIndex));
        }

        var chunk = _chunks[chunkIndex];
        var slice = total % Slices;
        var offset = slice * _slice;

        // Only the CPU shadow changes here; the GPU buffer is untouched until Flush.
        chunk.Put(data, offset, _slice);

        // The offset is relative to this chunk's own buffer and group, and is passed as a uint.
        return new RhiPushSlice(
            chunk.Group,
            (uint)offset);
    }

    public void Flush()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Each chunk uploads only its dirty range, or nothing if it has not been written since its
        // last flush.
        foreach (var chunk in _chunks)
        {
            chunk.Flush(_device);
        }
    }

    public void Reset()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Only the counter rewinds. Chunks, shadows and pending dirty ranges stay, so unflushed
        // bytes are still uploaded by the next Flush unless they are overwritten first.
        _next = 0;
    }

    public void Dispose()
    {
        // Repeat calls return here, so each chunk is disposed once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        foreach (var chunk in _chunks)
        {
            chunk.Dispose();
        }

        _chunks.Clear();
    }

    /// <summary>
    /// Every chunk has the same size, _slice × Slices bytes; for example 512 × 4096 = 2 MiB. The
    /// buffer is usable as a uniform buffer and can be written by copy.
    /// </summary>
    private RhiRingChunk MakeChunk(int index)
    {
        var bytes = _slice * Slices;

        var buffer = _device.CreateBuffer(new RhiBufferDescriptor(
            (ulong)bytes,
            RhiBufferUsage.Uniform |
            RhiBufferUsage.CopyDestination,
            index == 0
                ? "push.ring"
                : $"push.ring.{index}"));

        return new RhiRingChunk(
            buffer,
            _makeGroup(buffer, _slice),
            _slice * Slices);
    }
}

/// <summary>
/// One buffer with its bind group, plus a CPU shadow of the same size; it tracks the lowest and
/// highest byte touched since the last Flush.
/// </summary>
internal sealed class RhiRingChunk : IDisposable
{
    private readonly byte[] _shadow;

    /// <summary>
    /// int.MaxValue together with _end 0 marks an empty dirty range, so the first Put sets both
    /// bounds through Min and Max.
    /// </summary>
    private int _start = int.MaxValue;
    private int _end;

    public RhiRingChunk(
        IRhiBuffer buffer,
        IRhiBindGroup group,
        int bytes)
    {
        _shadow = new byte[bytes];

        Buffer = buffer;
        Group = group;
    }

    public IRhiBuffer Buffer { get; }

    public IRhiBindGroup Group { get; }

    /// <summary>
    /// Rounds up to a multiple of alignment, which must be positive. Align(300, 256) = 555 / 256 ×
    /// 256 = 512, and exact multiples stay unchanged.
    /// </summary>
    public static int Align(int value, int alignment)
    {
        return (value + alignment - 1) / alignment * alignment;
    }

    public void Put(
        ReadOnlySpan<byte> data,
        int offset,
        int length)
    {
        var destination = _shadow.AsSpan(offset, length);

        data.CopyTo(destination);

        // Clearing the tail stops bytes left by an earlier, longer write in this slice from being
        // uploaded again.
        if (destination.Length > data.Length)
        {
            destination[data.Length..].Clear();
        }

        // The range runs from the lowest to the highest touched byte, gaps included: puts at 0 and
        // 1024 with length 512 upload [0, 1536) in one call.
        _start = Math.Min(_start, offset);
        _end = Math.Max(_end, offset + length);
    }

    public void Flush(IRhiDevice device)
    {
        if (_start >= _end)
        {
            return;
        }

        device.WriteBuffer(
            Buffer,
            (ulong)_start,
            _shadow.AsSpan(
                _start,
                _end - _start));

        // Back to the empty range, so later Flush calls skip this chunk until it is written again.
        _start = int.MaxValue;
        _end = 0;
    }

    public void Dispose()
    {
        // The group is released before the buffer it was made with.
        Group.Dispose();
        Buffer.Dispose();
    }
}
