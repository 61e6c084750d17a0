/*
 * Keeps CPU copies of terrain vertices, a per-vertex owning slot, per-bucket index arrays and
 * per-frame records, and writes only their changed ranges into GPU buffers. Add gives a chunk a
 * slot, a power-of-two vertex block and index segments rebased onto that block. Remove zeroes
 * those segments and frees the slot and block for reuse. Each frame, Begin resets the records,
 * Place writes one record per visible slot, and Upload writes the dirty ranges, replaces buffers
 * that are too small and rebuilds the bind group when a storage buffer changes. TryBucket then
 * hands out each bucket's index buffer and count.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FentaTec.Core.Graphics;
using FentaTec.Rendering;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>
/// A shared append-only geometry arena for adaptive terrain. Each chunk owns a power-of-two vertex block and
/// persistent index segments in shared render-mode buckets. A frame record carries only the changed origin/cull
/// floats, so vertices and indices are not retransmitted merely because the camera crossed a cell.
/// </summary>
internal sealed class TerrainArena : IDisposable
{
    /// <summary>
    /// Marks a slot with no record this frame; every record-of entry starts as this value.
    /// </summary>
    public const uint NoRecord = uint.MaxValue;
    /// <summary>
    /// Place reads floats 0-15, 20-22 and 24-26 of the caller's block, so that block needs at least
    /// 27 floats.
    /// </summary>
    public const int RecordFloats = 24; // 16 transform + 3 origin + pad, 3 cull + pad.

    /// <summary>
    /// Blocks hold at least 2^6 = 64 vertices, so a 10-vertex chunk still takes 64.
    /// </summary>
    private const int MinimumBlockBits = 6;
    /// <summary>
    /// Buckets holding 4096 indices or fewer are never compacted, however many holes they have.
    /// </summary>
    private const int CompactionFloor = 4096;

    private readonly IRhiDevice _device;
    private readonly IRhiBindGroupLayout _layout;
    private readonly RetiredResources _retired;

    /// <summary>
    /// Parallel arrays: _chunkOf[i] is the slot owning vertex i. TakeBlock resizes both together.
    /// </summary>
    private Vertex3D[] _vertices = new Vertex3D[65536];
    private uint[] _chunkOf = new uint[65536];
    /// <summary>
    /// Free block starts, indexed by size class, which is the log2 of the block size.
    /// </summary>
    private readonly List<int>[] _freeBlocks = new List<int>[32];
    /// <summary>
    /// _vertexTop ends the bump-allocated region. The dirty range is empty while start is greater
    /// than end.
    /// </summary>
    private int _vertexTop, _dirtyVertexStart = int.MaxValue, _dirtyVertexEnd;

    private Slot[] _slots = new Slot[256];
    /// <summary>
    /// For each slot, the index of its record this frame, or NoRecord. It is resized with _slots.
    /// </summary>
    private uint[] _recordOf = new uint[256];
    private readonly Stack<int> _freeSlots = new();

    private float[] _records = new float[RecordFloats * 1024];
    private readonly List<int> _placed = new();
    private readonly Dictionary<int, Bucket> _buckets = new();
    private readonly List<Bucket> _bucketList = new();

    private IRhiBuffer? _vertexBuffer, _chunkBuffer, _recordOfBuffer, _recordBuffer;
    private IRhiBindGroup? _group;
    private int _slotTop, _recordCount;
    private ulong _frame = ulong.MaxValue;
    private bool _uploaded, _disposed;

    public TerrainArena(IRhiDevice device, IRhiBindGroupLayout layout, RetiredResources retired)
    {
        _device = device;
        _layout = layout;
        _retired = retired;
        // Slots never placed must read NoRecord on the GPU.
        Array.Fill(_recordOf, NoRecord);
    }

    public IRhiBuffer? VertexBuffer => _vertexBuffer;
    public IRhiBuffer? ChunkBuffer => _chunkBuffer;
    public IRhiBindGroup? Group => _group;

    public int ChunkCount => _slotTop - _freeSlots.Count;
    public int PlacedCount => _placed.Count;

    public static IRhiBindGroupLayout CreateLayout(IRhiDevice device) => device.CreateBindGroupLayout(
        new RhiBindGroupLayoutDescriptor(
        [
            new RhiBindGroupLayoutEntry(0, RhiBindingType.ReadOnlyStorageBuffer, RhiShaderStages.Vertex),
            new RhiBindGroupLayoutEntry(1, RhiBindingType.ReadOnlyStorageBuffer, RhiShaderStages.Vertex),
        ], "terrain-arena"));

    /// <summary>
    /// Returns -1 without changing anything if vertices or parts is empty or any part lies outside
    /// indices. Parts hold chunk-local ushort indices, which Append rebases onto the vertex block's
    /// start.
    /// </summary>
    public int Add(ReadOnlySpan<Vertex3D> vertices, ReadOnlySpan<ushort> indices, ReadOnlySpan<TerrainArenaPart> parts)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (vertices.IsEmpty || parts.IsEmpty) return -1;
        foreach (var part in parts)
            if (part.IndexOffset < 0 || part.IndexCount < 0 || part.IndexOffset + part.IndexCount > indices.Length)
                return -1;

        // Freed slots are reused before _slotTop grows.
        int slot = _freeSlots.Count > 0 ? _freeSlots.Pop() : _slotTop++;
        // _slotTop grows by one per call, so a single doubling always covers the new slot.
        if (slot >= _slots.Length)
        {
            int capacity = _slots.Length * 2;
            Array.Resize(ref _slots, capacity);
            int old = _recordOf.Length;
            Array.Resize(ref _recordOf, capacity);
            Array.Fill(_recordOf, NoRecord, old, capacity - old);
        }

        // For example, 100 vertices round up to 128, so bits is 7 and the block holds 128
        // vertices.
        int bits = Math.Max(MinimumBlockBits, BitOperations.Log2(BitOperations.RoundUpToPowerOf2((uint)vertices.Length)));
        int start = TakeBlock(bits);
        vertices.CopyTo(_vertices.AsSpan(start));
        // Only the written prefix is tagged and marked dirty. The rest of the block keeps its old
        // contents.
        _chunkOf.AsSpan(start, vertices.Length).Fill((uint)slot);
        MarkVertices(start, vertices.Length);

        var segments = new Segment[parts.Length];
        for (int i = 0; i < parts.Length; ++i)
        {
            var part = parts[i];
            var bucket = BucketFor(part.Bucket);
            int segmentStart = bucket.Append(indices.Slice(part.IndexOffset, part.IndexCount), (uint)start);
            segments[i] = new Segment(bucket, segmentStart, part.IndexCount);
        }
        _slots[slot] = new Slot(start, bits, segments);
        // A reused slot index starts the current frame unplaced.
        _recordOf[slot] = NoRecord;
        return slot;
    }

    /// <summary>
    /// Out-of-range or already-removed slots are ignored, so a second Remove does nothing. The
    /// vertex data stays in the block until a later Add overwrites it.
    /// </summary>
    public void Remove(int slot)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if ((uint)slot >= (uint)_slotTop || _slots[slot].Segments is not { } segments) return;
        foreach (var segment in segments) segment.Bucket.Erase(segment.Start, segment.Count);
        (_freeBlocks[_slots[slot].SizeClass] ??= new()).Add(_slots[slot].Start);
        _slots[slot] = default;
        _recordOf[slot] = NoRecord;
        _freeSlots.Push(slot);

        // For example, a bucket with Count 10000 and Holes 5001 is compacted. Compaction resets
        // Holes to 0, so a second segment in the same bucket does not trigger it again.
        foreach (var segment in segments)
            if (segment.Bucket.Holes * 2 > segment.Bucket.Count && segment.Bucket.Count > CompactionFloor)
                Compact(segment.Bucket);
    }

    /// <summary>
    /// Returns false if this frame was already uploaded, so a repeated call does not discard its
    /// records. Otherwise it reopens Place for the new frame.
    /// </summary>
    public bool Begin(ulong frame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (frame == _frame && _uploaded) return false;
        // Only slots placed last frame are reset, so the cost follows the number of visible
        // chunks, not the number of slots.
        foreach (int slot in _placed) _recordOf[slot] = NoRecord;
        _placed.Clear();
        _recordCount = 0;
        _frame = frame;
        _uploaded = false;
        return true;
    }

    /// <summary>
    /// Invalid or removed slots are ignored, and so is any call after Upload. Placing a slot twice
    /// appends a second record and points the slot at the newer one.
    /// </summary>
    public void Place(int slot, ReadOnlySpan<float> block)
    {
        if ((uint)slot >= (uint)_slotTop || _slots[slot].Segments is null || _uploaded) return;
        if (_recordOf[slot] == NoRecord) _placed.Add(slot);
        int record = _recordCount++;
        // Records are added one at a time, so one doubling is always enough.
        if ((record + 1) * RecordFloats > _records.Length) Array.Resize(ref _records, _records.Length * 2);
        var output = _records.AsSpan(record * RecordFloats, RecordFloats);
        block.Slice(0, 16).CopyTo(output);
        block.Slice(20, 3).CopyTo(output[16..]);
        // Output floats 16-18 hold the origin and 20-22 the cull values. Floats 19 and 23 are
        // zeroed padding, so each vec3 fills a 16-byte slot.
        output[19] = 0;
        block.Slice(RecordFloats, 3).CopyTo(output[20..]);
        output[23] = 0;
        _recordOf[slot] = (uint)record;
    }

    /// <summary>
    /// Returns false for an unknown key, a bucket not yet uploaded, or an empty bucket. Count
    /// includes erased indices, which are zeros.
    /// </summary>
    public bool TryBucket(int key, out IRhiBuffer buffer, out int count)
    {
        if (_buckets.TryGetValue(key, out var bucket) && bucket.Buffer is { } value && bucket.Count > 0)
        {
            buffer = value;
            count = bucket.Count;
            return true;
        }
        buffer = null!;
        count = 0;
        return false;
    }

    public void Upload()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Upload runs at most once between Begin calls, and Place is refused once it has run.
        if (_uploaded) return;
        _uploaded = true;
        bool groupDirty = _group is null;

        // Sized to the whole CPU capacity, not to _vertexTop, so the buffers are replaced only
        // after the arrays grow.
        ulong vertexBytes = (ulong)_vertices.Length * (uint)Unsafe.SizeOf<Vertex3D>();
        if (_vertexBuffer is null || _vertexBuffer.SizeInBytes < vertexBytes)
        {
            Retire(_vertexBuffer);
            Retire(_chunkBuffer);
            _vertexBuffer = _device.CreateBuffer(new RhiBufferDescriptor(
                vertexBytes, RhiBufferUsage.Vertex | RhiBufferUsage.CopyDestination, "terrain-arena.vertices"));
            _chunkBuffer = _device.CreateBuffer(new RhiBufferDescriptor(
                (ulong)_chunkOf.Length * sizeof(uint), RhiBufferUsage.Vertex | RhiBufferUsage.CopyDestination,
                "terrain-arena.chunks"));
            // New buffers start empty, so the whole used range is written to them.
            _dirtyVertexStart = 0;
            _dirtyVertexEnd = _vertexTop;
        }
        // The dirty range is the union of all marks. Blocks written at 0 (64 vertices) and 128
        // (128 vertices) produce one write of vertices 0 to 256.
        if (_dirtyVertexEnd > _dirtyVertexStart)
        {
            int start = _dirtyVertexStart, count = _dirtyVertexEnd - start;
            _device.WriteBuffer(_vertexBuffer!, (ulong)start * (uint)Unsafe.SizeOf<Vertex3D>(),
                MemoryMarshal.AsBytes(_vertices.AsSpan(start, count)));
            _device.WriteBuffer(_chunkBuffer!, (ulong)start * sizeof(uint),
                MemoryMarshal.AsBytes(_chunkOf.AsSpan(start, count)));
        }
        _dirtyVertexStart = int.MaxValue;
        _dirtyVertexEnd = 0;

        ulong recordOfBytes = (ulong)_recordOf.Length * sizeof(uint);
        if (_recordOfBuffer is null || _recordOfBuffer.SizeInBytes < recordOfBytes)
        {
            Retire(_recordOfBuffer);
            _recordOfBuffer = _device.CreateBuffer(new RhiBufferDescriptor(
                recordOfBytes, RhiBufferUsage.Storage | RhiBufferUsage.CopyDestination, "terrain-arena.record-of"));
            groupDirty = true;
        }
        ulong recordBytes = (ulong)_records.Length * sizeof(float);
        if (_recordBuffer is null || _recordBuffer.SizeInBytes < recordBytes)
        {
            Retire(_recordBuffer);
            _recordBuffer = _device.CreateBuffer(new RhiBufferDescriptor(
                recordBytes, RhiBufferUsage.Storage | RhiBufferUsage.CopyDestination, "terrain-arena.records"));
            groupDirty = true;
        }
        // The record-of entry for every slot is written on each upload. Max with 1 keeps the write
        // non-empty before any slot exists.
        _device.WriteBuffer(_recordOfBuffer!, 0, MemoryMarshal.AsBytes(_recordOf.AsSpan(0, Math.Max(_slotTop, 1))));
        if (_recordCount > 0) _device.WriteBuffer(_recordBuffer!, 0, MemoryMarshal.AsBytes(_records.AsSpan(0, _recordCount * RecordFloats)));

        // Each bucket writes only its own dirty range.
        foreach (var bucket in _bucketList) bucket.Upload(_device, _retired);
        // The group refers only to the two storage buffers. It is rebuilt on the first upload or
        // after either buffer is replaced.
        if (groupDirty)
        {
            Retire(_group);
            _group = _device.CreateBindGroup(new RhiBindGroupDescriptor(_layout,
            [
                RhiBindGroupEntry.Of(0, _recordOfBuffer!, 0, _recordOfBuffer!.SizeInBytes),
                RhiBindGroupEntry.Of(1, _recordBuffer!, 0, _recordBuffer!.SizeInBytes),
            ], "terrain-arena"));
        }
    }

    /// <summary>
    /// Disposes buffers directly instead of passing them to the retirement list.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _group?.Dispose();
        _vertexBuffer?.Dispose();
        _chunkBuffer?.Dispose();
        _recordOfBuffer?.Dispose();
        _recordBuffer?.Dispose();
        foreach (var bucket in _bucketList) bucket.Buffer?.Dispose();
    }

    /// <summary>
    /// Hands the resource to the retirement list if one was supplied, and otherwise disposes it at
    /// once.
    /// </summary>
    private void Retire(IDisposable? resource)
    {
        if (resource is null) return;
        if (_retired is not null) _retired.Retire(resource);
        else resource.Dispose();
    }

    /// <summary>
    /// Reuses the most recently freed block of exactly this size class. Blocks are never split or
    /// merged. Otherwise the block is bump-allocated at _vertexTop.
    /// </summary>
    private int TakeBlock(int sizeClass)
    {
        var free = _freeBlocks[sizeClass];
        if (free is { Count: > 0 })
        {
            int block = free[^1];
            free.RemoveAt(free.Count - 1);
            return block;
        }
        int size = 1 << sizeClass, start = _vertexTop;
        _vertexTop += size;
        if (_vertexTop > _vertices.Length)
        {
            // Max covers a block larger than the doubled capacity.
            int capacity = Math.Max(_vertices.Length * 2, _vertexTop);
            Array.Resize(ref _vertices, capacity);
            Array.Resize(ref _chunkOf, capacity);
        }
        return start;
    }

    private void MarkVertices(int start, int count)
    {
        _dirtyVertexStart = Math.Min(_dirtyVertexStart, start);
        _dirtyVertexEnd = Math.Max(_dirtyVertexEnd, start + count);
    }

    private Bucket BucketFor(int key)
    {
        if (!_buckets.TryGetValue(key, out var bucket))
        {
            bucket = new Bucket(key);
            _buckets[key] = bucket;
            _bucketList.Add(bucket);
        }
        return bucket;
    }

    /// <summary>
    /// Collects every live segment in this bucket and sorts them by old start to keep their order.
    /// It then packs them into a new array and updates each segment's start. For example, segments
    /// at 0 and 12, each 6 long, with 6-12 erased, move to 0 and 6, giving Count 12.
    /// </summary>
    private void Compact(Bucket bucket)
    {
        var segments = new List<(int Slot, int Index, int Old)>();
        for (int slot = 0; slot < _slotTop; ++slot)
        {
            if (_slots[slot].Segments is not { } owned) continue;
            for (int i = 0; i < owned.Length; ++i)
                if (ReferenceEquals(owned[i].Bucket, bucket)) segments.Add((slot, i, owned[i].Start));
        }
        segments.Sort((left, right) => left.Old.CompareTo(right.Old));
        // The new array starts at half the old capacity, at least 64 entries, and grows if the
        // live indices need more.
        var compacted = new uint[Math.Max(bucket.Indices.Length / 2, 64)];
        int cursor = 0;
        foreach (var (slot, index, old) in segments)
        {
            var segment = _slots[slot].Segments![index];
            if (cursor + segment.Count > compacted.Length) Array.Resize(ref compacted, Math.Max(compacted.Length * 2, cursor + segment.Count));
            bucket.Indices.AsSpan(old, segment.Count).CopyTo(compacted.AsSpan(cursor));
            _slots[slot].Segments![index] = segment with { Start = cursor };
            cursor += segment.Count;
        }
        bucket.Replace(compacted, cursor);
    }

    /// <summary>
    /// A default Slot, whose Segments is null, marks a free slot.
    /// </summary>
    private record struct Slot(int Start, int SizeClass, Segment[]? Segments);
    private readonly record struct Segment(Bucket Bucket, int Start, int Count);

    /// <summary>
    /// Index array for one bucket key, holding absolute vertex indices. Erase zeroes entries in
    /// place, so Count only shrinks through Replace.
    /// </summary>
    private sealed class Bucket
    {
        private int _dirtyStart = int.MaxValue, _dirtyEnd;

        public Bucket(int key)
        {
            Key = key;
            Indices = new uint[1024];
        }

        public int Key { get; }
        public uint[] Indices { get; private set; }
        public int Count { get; private set; }
        public int Holes { get; private set; }
        public IRhiBuffer? Buffer { get; private set; }

        /// <summary>
        /// Adds vertexBase to each index; local index 5 in a block at 128 becomes 133.
        /// </summary>
        public int Append(ReadOnlySpan<ushort> indices, uint vertexBase)
        {
            int start = Count;
            if (start + indices.Length > Indices.Length)
            {
                var resized = Indices;
                Array.Resize(ref resized, Math.Max(Indices.Length * 2, start + indices.Length));
                Indices = resized;
            }
            var output = Indices.AsSpan(start, indices.Length);
            for (int i = 0; i < indices.Length; ++i) output[i] = indices[i] + vertexBase;
            Count += indices.Length;
            Mark(start, indices.Length);
            return start;
        }

        public void Erase(int start, int count)
        {
            Indices.AsSpan(start, count).Clear();
            Holes += count;
            Mark(start, count);
        }

        /// <summary>
        /// Marks the whole packed range dirty. The GPU buffer is kept if it is still large enough.
        /// </summary>
        public void Replace(uint[] indices, int count)
        {
            Indices = indices;
            Count = count;
            Holes = 0;
            _dirtyStart = 0;
            _dirtyEnd = count;
        }

        public void Upload(IRhiDevice device, RetiredResources? retired)
        {
            // Sized by array capacity, like the vertex buffer, so it is recreated only after
            // Indices grows.
            ulong bytes = (ulong)Indices.Length * sizeof(uint);
            if (Buffer is null || Buffer.SizeInBytes < bytes)
            {
                if (Buffer is not null)
                {
                    if (retired is not null) retired.Retire(Buffer);
                    else Buffer.Dispose();
                }
                Buffer = device.CreateBuffer(new RhiBufferDescriptor(
                    bytes, RhiBufferUsage.Index | RhiBufferUsage.CopyDestination, $"terrain-arena.bucket-{Key}"));
                _dirtyStart = 0;
                _dirtyEnd = Count;
            }
            if (_dirtyEnd > _dirtyStart)
                device.WriteBuffer(Buffer, (ulong)_dirtyStart * sizeof(uint),
                    MemoryMarshal.AsBytes(Indices.AsSpan(_dirtyStart, _dirtyEnd - _dirtyStart)));
            _dirtyStart = int.MaxValue;
            _dirtyEnd = 0;
        }

        private void Mark(int start, int count)
        {
            _dirtyStart = Math.Min(_dirtyStart, start);
            _dirtyEnd = Math.Max(_dirtyEnd, start + count);
        }
    }
}
