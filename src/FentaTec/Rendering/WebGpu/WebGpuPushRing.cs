using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// The dynamic push-constant allocator: a chain of buffers, each divided into fixed multi-KiB
/// slices exposed through its own bind group at the dynamic-offset slot. Blocks are written
/// into a CPU shadow in ring order; <see cref="Flush"/> uploads the written span just before
/// submission. A full chunk triggers allocation of the next, so no fixed slice ceiling is
/// imposed.
/// </summary>
public sealed class WebGpuPushRing : IDisposable
{
  private readonly WebGpuRhiDevice _device;
  /// <summary>
  /// Every slice has this same size, which is both the block limit and the dynamic-offset stride.
  /// </summary>
  private readonly int _slice;
  private readonly List<Chunk> _chunks = [];
  private int _next;
  private bool _disposed;

  /// <summary>
  /// Creates a ring of <paramref name="slices"/> slices; each slice is
  /// <see cref="WebGpuPushBlocks.LargestBlock"/> rounded up to <paramref name="alignment"/>.
  /// Each chunk is one buffer exposed through its own bind group; a full chunk triggers
  /// allocation of the next, so no fixed ceiling is imposed.
  /// </summary>
  public WebGpuPushRing(WebGpuRhiDevice device, int slices = 4096, int alignment = 256)
  {
    ArgumentNullException.ThrowIfNull(device);
    ArgumentOutOfRangeException.ThrowIfNegativeOrZero(slices);

    _device = device;
    // The slice is at least one alignment unit even if no block is larger; LargestBlock is floored
    // at 1 so the rounding never yields 0. With a 300-byte largest block and alignment 256, a
    // slice is 512 bytes.
    _slice = Math.Max(alignment, Align(Math.Max(WebGpuPushBlocks.LargestBlock, 1), alignment));
    Slices = slices;
    // The first chunk is allocated eagerly: a test-built pipeline may record its
    // static children without ever encoding.
    _chunks.Add(MakeChunk(0));
  }

  /// <summary>
  /// The first chunk's buffer. Every chunk has the same usages; callers bind
  /// <see cref="WebGpuPushSlice.Group"/> rather than this buffer.
  /// </summary>
  public IRhiBuffer Buffer => _chunks[0].Buffer;

  /// <summary>
  /// The slice stride in bytes.
  /// </summary>
  public int SliceBytes => _slice;

  /// <summary>
  /// The fixed slice count of every chunk.
  /// </summary>
  public int Slices { get; }

  /// <summary>
  /// The number of chunks currently allocated.
  /// </summary>
  public int Chunks => _chunks.Count;

  /// <summary>
  /// Writes a push block into the next slice in rotation and returns its handle: the
  /// owning chunk's group and the slice's byte offset. The block must fit the slice;
  /// the remaining bytes are zeroed so a short block never carries stale fields.
  /// </summary>
  public WebGpuPushSlice Write(ReadOnlySpan<byte> data)
  {
    ObjectDisposedException.ThrowIf(_disposed, this);

    // A block larger than the slice would run into the next one, so it throws before the cursor
    // moves.
    if (data.Length > _slice)
    {
      throw new InvalidOperationException(
        $"A push of {data.Length} bytes does not fit the ring's {_slice}-byte slice.");
    }

    // The ordinal spans all chunks since the last Reset; with 4096 slices, ordinal 4100 falls in
    // chunk 1, slice 4.
    var ordinal = _next++;
    var chunkIndex = ordinal / Slices;

    // Ordinals rise by one, so at most one new chunk is needed per write, and it is always the
    // next index.
    if (chunkIndex == _chunks.Count)
    {
      // The previous chunk's slices are in flight until the next submit, so the
      // current contents are never overwritten; the new chunk is uploaded on its
      // next flush.
      _chunks.Add(MakeChunk(chunkIndex));
    }

    var chunk = _chunks[chunkIndex];
    // With 512-byte slices, slice 4 sits at byte 2048; every offset is a multiple of the
    // alignment, as a dynamic offset must be.
    var offset = (uint)(ordinal % Slices * _slice);
    var slice = chunk.Shadow.AsSpan((int)offset, _slice);
    // Clearing first and then copying leaves every byte past the data zero, so a short block never
    // carries fields from an earlier frame.
    slice.Clear();
    data.CopyTo(slice);

    // The whole slice is marked, not just the data length, so the zeroed tail is uploaded too.
    chunk.MarkWritten((int)offset, _slice);
    return new WebGpuPushSlice(chunk.Group, offset);
  }

  /// <summary>
  /// Uploads the dirty span of each chunk's shadow into its buffer. Call
  /// immediately before submitting the commands that bind the groups.
  /// </summary>
  public void Flush()
  {
    ObjectDisposedException.ThrowIf(_disposed, this);

    foreach (var chunk in _chunks)
    {
      // Chunks with nothing written since the last flush are skipped, so idle chunks cost no
      // upload.
      if (chunk.TakeWritten() is not ({ } offset, { } length) || length <= 0)
      {
        continue;
      }

      // Only the span between the lowest and highest written slice is uploaded, once per chunk.
      RhiDeviceWrites.WriteBuffer<byte>(_device, chunk.Buffer, (ulong)offset,
        chunk.Shadow.AsSpan(offset, length));
    }
  }

  /// <summary>
  /// Rewinds to the first chunk's first slice. Call once at the start of each frame,
  /// after the previous frame's commands have executed.
  /// </summary>
  public void Reset()
  {
    ObjectDisposedException.ThrowIf(_disposed, this);
    // Chunks are kept across frames, so later frames reuse the buffers a busy frame allocated.
    _next = 0;
  }

  /// <summary>
  /// Releases all chunk groups and buffers.
  /// </summary>
  public void Dispose()
  {
    if (_disposed)
    {
      return;
    }

    _disposed = true;

    // Each group is released before its buffer, since the group views that buffer.
    foreach (var chunk in _chunks)
    {
      chunk.Group.Dispose();
      chunk.Buffer.Dispose();
    }

    _chunks.Clear();
  }

  private Chunk MakeChunk(int index)
  {
    var device = _device;
    var size = _slice * Slices;
    // One buffer carries shader reads plus host writes.
    var usage = RhiBufferUsage.Uniform | RhiBufferUsage.CopyDestination;
    var label = index == 0 ? "push.ring" : $"push.ring.{index}";
    var descriptor = new RhiBufferDescriptor((ulong)size, usage, label);
    var buffer = device.CreateBuffer(descriptor);

    // The group is given the slice size as its binding size, so each dynamic offset views exactly
    // one slice; the shadow matches the buffer size.
    return new Chunk(buffer, _device.CreatePushGroup(buffer, _slice), new byte[_slice * Slices]);
  }

  private static int Align(int value, int alignment) =>
    (value + alignment - 1) / alignment * alignment;

  /// <summary>
  /// One chunk of slices with its shadow range and dirty range.
  /// </summary>
  private sealed class Chunk(IRhiBuffer buffer, IRhiBindGroup group, byte[] shadow)
  {
    /// <summary>
    /// Start at int.MaxValue and end at 0 mark an empty range, so the first write sets both bounds.
    /// </summary>
    private int _start = int.MaxValue;
    private int _end;

    /// <summary>
    /// The chunk's buffer.
    /// </summary>
    public IRhiBuffer Buffer { get; } = buffer;

    /// <summary>
    /// The chunk's single-slot push group.
    /// </summary>
    public IRhiBindGroup Group { get; } = group;

    /// <summary>
    /// The chunk's CPU shadow, the source for every upload.
    /// </summary>
    public byte[] Shadow { get; } = shadow;

    /// <summary>
    /// Widens the dirty range to cover a written block.
    /// </summary>
    public void MarkWritten(int offset, int length)
    {
      _start = Math.Min(_start, offset);
      _end = Math.Max(_end, offset + length);
    }

    /// <summary>
    /// Takes the dirty range, or null when nothing was written since the last upload.
    /// </summary>
    public (int Offset, int Length)? TakeWritten()
    {
      if (_start >= _end)
      {
        return null;
      }

      var range = (_start, _end - _start);
      // Taking the range clears it, so a block is uploaded once per flush.
      _start = int.MaxValue;
      _end = 0;

      return range;
    }
  }
}
