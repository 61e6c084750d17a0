using System.Runtime.InteropServices;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>
/// Indirect draw records, double-buffered by frame index.
///
/// <c>drawIndexedIndirect</c> reads its arguments when the queue executes it, so the records a frame bound wholesale
/// must outlive the command list that borrowed them — rewriting slot 0 while the previous frame's list still reads
/// it draws garbage. Writing into a slot no executing list can reach replaces a per-frame device wait with no wait
/// at all.
///
/// <para>
/// A slot that is too small grows to at least twice its capacity at once; the buffer it outgrew is kept until the
/// slot comes round again.
/// </para>
/// </summary>
internal sealed class IndirectDrawRing : IDisposable
{
    private const int InitialRecords = 8192;

    private readonly IRhiDevice _device;
    private readonly Slot[] _slots;
    private Slot _current;
    private bool _disposed;

    public IndirectDrawRing(IRhiDevice device, int framesInFlight)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;

        // One spare slot, so the slot a new frame takes is never the one a frame still in flight reads.
        _slots = new Slot[Math.Max(1, framesInFlight) + 1];
        for (var i = 0; i < _slots.Length; i++)
        {
            _slots[i] = new Slot();
        }
        _current = _slots[0];
    }

    /// <summary>Entered once per frame, after the frame's fence has signalled.</summary>
    public void BeginFrame(ulong frame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The modulo cycles frames through the slots, so a slot is reused only after every other
        // slot has taken a frame.
        _current = _slots[(int)(frame % (ulong)_slots.Length)];

        // The frame that last used this slot has finished: its outgrown buffers are dead.
        foreach (var retired in _current.Retired)
        {
            retired.Dispose();
        }
        _current.Retired.Clear();
        // Used is reset while the buffer and its capacity are kept, so later frames reuse the
        // grown buffer.
        _current.Used = 0;
    }

    /// <summary>
    /// Appends records to this frame's buffer and returns what the indirect draw reads.
    ///
    /// <para>
    /// The write cannot race the execution that reads it: the slot is only written again after
    /// <see cref="BeginFrame"/> has selected it for a later frame.
    /// </para>
    /// </summary>
    public (IRhiBuffer Buffer, ulong Offset) Write(ReadOnlySpan<RhiDrawIndexedArguments> draws)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var slot = _current;

        // A grow fits this batch, at no less than twice the old capacity — so a level whose scene pushes past the
        // high-water mark pays once rather than per frame, and the old buffer waits out the frame already in
        // flight rather than being destroyed under it.
        if (slot.Buffer is null || slot.Used + draws.Length > slot.Capacity)
        {
            // The outgrown buffer may still be read by an earlier draw this frame, so it is
            // retired rather than disposed.
            if (slot.Buffer is { } old)
            {
                slot.Retired.Add(old);
            }
            // For example capacity 8192 with a batch of 20000 grows to 20000, and a later overflow
            // grows it to 40000; the first grow is never below 8192.
            slot.Capacity = Math.Max(Math.Max(InitialRecords, slot.Capacity * 2), draws.Length);
            slot.Buffer = _device.CreateBuffer(new RhiBufferDescriptor(
                (ulong)slot.Capacity * RhiDrawIndexedArguments.Size,
                RhiBufferUsage.Indirect | RhiBufferUsage.CopyDestination,
                "indirect draw arguments"));
            // Writing restarts at offset zero in the new buffer; records already written to the
            // old one stay there for the draws that reference it.
            slot.Used = 0;
        }

        // Offsets are in bytes: the 100th record starts at 100 times the record size.
        var offset = (ulong)slot.Used * RhiDrawIndexedArguments.Size;

        _device.WriteBuffer(slot.Buffer, offset, MemoryMarshal.AsBytes(draws));
        slot.Used += draws.Length;

        return (slot.Buffer, offset);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        foreach (var slot in _slots)
        {
            slot.Buffer?.Dispose();
            foreach (var retired in slot.Retired)
            {
                retired.Dispose();
            }
            slot.Retired.Clear();
        }
    }

    /// <summary>One frame's records and the buffers it has outgrown.</summary>
    private sealed class Slot
    {
        public IRhiBuffer? Buffer { get; set; }
        public int Capacity { get; set; }
        public int Used { get; set; }
        public List<IRhiBuffer> Retired { get; } = [];
    }
}
