using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// The dynamic instance-buffer allocator for the indirect path: a chain of buffers,
/// each carrying one <see cref="WebGpuInstance"/> block per slot and exposed through
/// its own single-slot group at the instance dynamic-offset slot. The counterpart of
/// <see cref="WebGpuPushRing"/>, carrying no tables, fragments, or viewport, so one
/// block form serves all pipeline flavours.
/// </summary>
public sealed class WebGpuInstancePushRing : IDisposable
{
  /// <summary>
  /// Every device call goes through this device: chunk buffers, their groups and each upload.
  /// </summary>
  private readonly WebGpuRhiDevice _device;
  private readonly int _stride;
  private readonly List<Chunk> _chunks = [];
  private int _next;
  private bool _disposed;

  /// <summary>
  /// Creates a ring of <paramref name="blockBytes"/>-byte blocks: each chunk is one
  /// buffer of <paramref name="slots"/> blocks exposed through its own single-slot
  /// group, and a full chunk triggers allocation of the next, so no fixed ceiling is
  /// imposed on the instance count per frame.
  /// </summary>
  public WebGpuInstancePushRing(WebGpuRhiDevice device, int blockBytes, int slots = 16384)
  {
    ArgumentNullException.ThrowIfNull(device);
    ArgumentOutOfRangeException.ThrowIfNegativeOrZero(blockBytes);
    ArgumentOutOfRangeException.ThrowIfNegativeOrZero(slots);

    _device = device;
    // Blocks are placed on a 16-byte stride.
    _stride = Align(blockBytes, 16);
    Slots = slots;
    // The first chunk is allocated eagerly: a test-built pipeline may record its
    // static children without ever encoding.
    _chunks.Add(MakeChunk(0));
  }

  /// <summary>
  /// The byte stride between instance blocks: the block size rounded up to 16 bytes.
  /// </summary>
  public int Stride => _stride;

  /// <summary>
  /// The fixed slot count of every chunk.
  /// </summary>
  public int Slots { get; }

  /// <summary>
  /// The number of chunks currently allocated.
  /// </summary>
  public int Chunks => _chunks.Count;

  /// <summary>
  /// Writes a block into the next free slot and returns its dynamic-offset handle. The
  /// bytes must fit <see cref="Stride"/>; a shorter block is zero-padded.
  /// </summary>
  public WebGpuInstancePush Write(ReadOnlySpan<byte> data)
  {
    ObjectDisposedException.ThrowIf(_disposed, this);

    // Writing more than the stride would spill into the next slot, so oversize data is rejected
    // before the cursor advances.
    if (data.Length > _stride)
    {
      throw new InvalidOperationException(
        $"A push of {data.Length} bytes does not fit the ring's {_stride}-byte stride.");
    }

    // The ordinal counts every write since the last Reset across all chunks; with 16384 slots,
    // ordinal 16385 falls in chunk 1, slot 1.
    var ordinal = _next++;
    var chunkIndex = ordinal / Slots;

    // Ordinals rise by one, so a write can only reach an existing chunk or the very next one,
    // never skip past it.
    if (chunkIndex == _chunks.Count)
    {
      // The previous chunk's slots are in flight until the next submit, so the
      // current contents are never overwritten; the new chunk is uploaded on its
      // next flush.
      _chunks.Add(MakeChunk(chunkIndex));
    }

    var chunk = _chunks[chunkIndex];
    var inChunk = ordinal % Slots;
    var offset = inChunk * _stride;
    // With a 72-byte block the stride is 80, so slot 3 starts at byte 240 and covers 240 to 319.
    var block = chunk.Shadow.AsSpan(offset, _stride);
    data.CopyTo(block);

    // Zero the block tail the data did not reach.
    block[data.Length..].Clear();

    chunk.MarkWritten(offset, _stride);
    // The handle carries the slot, not the byte offset; the bound offset is Slot times Stride.
    return new WebGpuInstancePush(chunk.Group, (uint)inChunk);
  }

  /// <summary>
  /// Uploads the dirty span of each chunk's shadow into its storage buffer. Call
  /// immediately before submitting the commands that bind the groups.
  /// </summary>
  public void Flush()
  {
    ObjectDisposedException.ThrowIf(_disposed, this);

    foreach (var chunk in _chunks)
    {
      // A chunk untouched since the last flush has no dirty range and is skipped, so idle chunks
      // cost no upload.
      if (chunk.TakeWritten() is not ({ } offset, { } length) || length <= 0)
      {
        continue;
      }

      _device.WriteBuffer(chunk.Buffer, (ulong)offset,
        chunk.Shadow.AsSpan(offset, length));
    }
  }

  /// <summary>
  /// Rewinds to the first chunk's first slot. Call once at the start of each frame,
  /// after the previous frame's commands have executed.
  /// </summary>
  public void Reset()
  {
    ObjectDisposedException.ThrowIf(_disposed, this);
    // Chunks are kept across frames, so a frame that once needed three chunks reuses them instead
    // of allocating again.
    _next = 0;
  }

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

  /// <summary>
  /// Rounds up to a multiple: Align(72, 16) is 80 and Align(80, 16) is 80.
  /// </summary>
  private static int Align(int value, int alignment) =>
    (value + alignment - 1) / alignment * alignment;

  private Chunk MakeChunk(int index)
  {
    var device = _device;
    var size = _stride * Slots;
    var usage = RhiBufferUsage.Storage | RhiBufferUsage.CopyDestination;
    var label = index == 0 ? "push.instances" : $"push.instances.{index}";
    var descriptor = new RhiBufferDescriptor((ulong)size, usage, label);
    var buffer = device.CreateBuffer(descriptor);

    // The shadow matches the buffer size exactly, so any dirty range within it is a valid upload
    // range.
    return new Chunk(buffer, _device.CreateInstancePushGroup(buffer),
      new byte[_stride * Slots]);
  }

  /// <summary>
  /// One chunk of instance blocks with its shadow range and dirty range.
  /// </summary>
  private sealed class Chunk(IRhiBuffer buffer, IRhiBindGroup group, byte[] shadow)
  {
    /// <summary>
    /// Start at int.MaxValue and end at 0 mark an empty range, so the first MarkWritten sets both
    /// bounds.
    /// </summary>
    private int _start = int.MaxValue;
    private int _end;

    public IRhiBuffer Buffer { get; } = buffer;
    public IRhiBindGroup Group { get; } = group;
    public byte[] Shadow { get; } = shadow;

    /// <summary>
    /// The range only widens, so two far-apart writes upload everything between them as one span.
    /// </summary>
    public void MarkWritten(int offset, int length)
    {
      _start = Math.Min(_start, offset);
      _end = Math.Max(_end, offset + length);
    }

    public (int Offset, int Length)? TakeWritten()
    {
      if (_start >= _end)
      {
        return null;
      }

      var range = (_start, _end - _start);
      // Taking the range clears it, so each written block is uploaded once per flush.
      _start = int.MaxValue;
      _end = 0;

      return range;
    }
  }
}
