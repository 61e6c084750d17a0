using System.Runtime.InteropServices;
using FentaTec.Rendering.Diagnostics;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Diagnostics;

/// <summary>
/// Records GPU timestamps around the frame's render passes and folds them into a
/// <see cref="StageTimingLedger"/>. The app registers one pass-group stamp per stage; the ledger's
/// per-pass labels are this profiler's pass labels verbatim.
/// </summary>
/// <remarks>
/// Thread affinity (FentaTec.md §8.7): render thread only. The one CPU↔GPU seam per frame is reading
/// back the *resolved* timestamp buffer a frame after it was recorded — raw query slots are never
/// mapped, so a slow query can only ever cost a missing sample, never a stall.
/// Disabling the profiler never leaks a query stamp into the recorder: <see cref="Time"/> hands back
/// nothing, so the pass is simply left unstamped.
/// Graceful degrade on adapters without the timestamp feature.
/// </remarks>
public sealed class StageProfiler : IDisposable
{
    /// <summary>Query slots reserved per frame: a begin/end stamp pair per stage-group pass.</summary>
    public const int SlotCapacity = 512;

    private readonly IRhiDevice _device;
    private readonly IRhiQuerySet? _queries;
    private readonly IRhiBuffer? _resolved;
    private readonly IRhiBuffer[] _readback;
    private readonly IRhiReadback?[] _pending;
    private readonly double _periodMilliseconds;

    private readonly int _slots;
    private readonly List<TimedPass>[] _slotPasses;
    private readonly int[] _slotNext;
    private readonly List<TimedPass>[] _copiedPasses;
    private readonly int[] _copiedCount;
    private readonly ulong[] _results;
    private int _slot;
    private bool _disposed;

    public StageProfiler(IRhiDevice device, int framesInFlight)
    {
        ArgumentNullException.ThrowIfNull(device);
        // One slot per frame in flight; frame indices are reduced modulo this count.
        ArgumentOutOfRangeException.ThrowIfLessThan(framesInFlight, 1);
        _device = device;
        _slots = framesInFlight;
        // Converts the adapter's tick length to milliseconds per tick; with a period of 1 ns, a
        // delta of 2,000,000 ticks is 2 ms.
        _periodMilliseconds = device.TimestampPeriodNanoseconds / 1_000_000.0;

        _slotPasses = new List<TimedPass>[framesInFlight];
        _slotNext = new int[framesInFlight];
        _copiedPasses = new List<TimedPass>[framesInFlight];
        _copiedCount = new int[framesInFlight];
        _results = new ulong[SlotCapacity];
        _readback = Array.Empty<IRhiBuffer>();
        _pending = new IRhiReadback?[framesInFlight];
        for (int i = 0; i < framesInFlight; i++)
        {
            _slotPasses[i] = new List<TimedPass>();
            _copiedPasses[i] = new List<TimedPass>();
        }

        // Timestamps are optional, and the seam must say so rather than fault: without the
        // adapter feature the profiler is a permanent no-op.
        if (device.Features.TimestampQuery)
        {
            // Each frame slot owns SlotCapacity consecutive queries, so slot 2 of 3 starts at
            // query 1024.
            int capacity = SlotCapacity * framesInFlight;
            RhiQuerySetDescriptor queryDescriptor = new(RhiQueryType.Timestamp, capacity, "stages");
            _queries = device.CreateQuerySet(in queryDescriptor);
            RhiBufferDescriptor resolvedDescriptor = new(
                (ulong)capacity * sizeof(ulong),
                RhiBufferUsage.QueryResolve | RhiBufferUsage.CopySource,
                "stages.resolved");
            _resolved = device.CreateBuffer(in resolvedDescriptor);

            // Readback buffers exist only when timestamps are supported; elsewhere an empty array
            // marks the profiler as inactive.
            _readback = new IRhiBuffer[framesInFlight];
            for (int i = 0; i < framesInFlight; i++)
            {
                RhiBufferDescriptor readbackDescriptor = new(
                    (ulong)SlotCapacity * sizeof(ulong),
                    RhiBufferUsage.CopyDestination | RhiBufferUsage.MapRead,
                    $"stages.readback.{i}");
                _readback[i] = device.CreateBuffer(in readbackDescriptor);
            }

            Available = true;
        }
    }

    /// <summary>
    /// Whether the adapter supports timestamp queries. The panel renders its documented
    /// unavailable state when this is false.
    /// </summary>
    public bool Available { get; }

    /// <summary>
    /// Whether passes are stamped. Toggling invalidates the rolling ledger so the next window
    /// describes stage attribution from the moment the overlay opened.
    /// </summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value)
            {
                return;
            }

            _enabled = value;
            // Samples taken before the toggle would mix two regimes, so the ledger starts over.
            Ledger.Reset();
        }
    }

    private bool _enabled;

    /// <summary>The ledger this profiler feeds — shared with capture, CSV, and the HUD panel.</summary>
    public StageTimingLedger Ledger { get; } = new(600, 120);

    /// <summary>
    /// Opens the frame's query range so every stamp written from here lands in that frame's slot range.
    /// </summary>
    public void BeginFrame(int frameInFlight)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A new frame reuses its slot, so the previous frame's pass list and query cursor are
        // discarded. Passes already copied for readback are kept apart.
        _slot = frameInFlight % _slots;
        _slotNext[_slot] = 0;
        _slotPasses[_slot].Clear();
    }

    /// <summary>
    /// Stamp writes for one stage-group pass, or <c>null</c> once the frame's slot budget is
    /// spent (the pass is then simply unstamped rather than faulting the frame).
    /// </summary>
    public RhiTimestampWrites? Time(RenderStage stage, string? label = null)
    {
        if (_disposed || !Enabled || _queries is null)
        {
            return null;
        }

        int local = _slotNext[_slot];
        // Each pass takes two queries, begin and end, so a slot holds at most 256 stamped passes.
        if (local + 2 > SlotCapacity)
        {
            return null;
        }

        // The query set is addressed absolutely, but TimedPass stores slot-relative indices
        // because readback copies only this slot's range, starting at 0.
        int absolute = (_slot * SlotCapacity) + local;
        _slotNext[_slot] = local + 2;
        _slotPasses[_slot].Add(new TimedPass(stage, local, local + 1, label));
        return new RhiTimestampWrites(_queries, absolute, absolute + 1);
    }

    /// <summary>
    /// Resolves this frame's timestamps into the resolved buffer and stages them for readback.
    /// Runs inside the frame's own command buffer; a no-op until a query was recorded this frame.
    /// </summary>
    public void ResolveFrame(IRhiCommandEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        if (_disposed || _queries is null || _resolved is null || _readback.Length == 0)
        {
            return;
        }

        // Number of queries written this frame. It is always even, since Time reserves them in
        // pairs.
        int slotQueries = _slotNext[_slot];
        if (slotQueries <= 0)
        {
            return;
        }

        // If the slot's previous readback is still in flight, skip this frame's samples rather
        // than stall a frame to harvest them.
        if (_pending[_slot] is { IsComplete: false })
        {
            return;
        }

        if (_pending[_slot] is not null)
        {
            ReadCompletedFrame(_slot);
        }

        _pending[_slot]?.Dispose();
        _pending[_slot] = null;

        int first = _slot * SlotCapacity;
        ulong resolveOffset = (ulong)first * sizeof(ulong);
        // The resolve lands at the slot's own offset in the shared buffer, and only that range is
        // copied to the slot's readback buffer.
        encoder.ResolveQuerySet(_queries, first, slotQueries, _resolved, resolveOffset);
        encoder.CopyBufferToBuffer(_resolved, resolveOffset, _readback[_slot], 0, (ulong)slotQueries * sizeof(ulong));

        // The pass list is snapshotted so BeginFrame can clear the live list while this copy is
        // still being read back.
        _copiedPasses[_slot].Clear();
        _copiedPasses[_slot].AddRange(_slotPasses[_slot]);
        _copiedCount[_slot] = slotQueries;
    }

    /// <summary>
    /// Issues the slot's asynchronous map once its resolved copy is on the queue — the map yields
    /// to the render thread until the GPU reaches that copy, so the next poll finds the frame done.
    /// </summary>
    public void RequestReadback(int frameInFlight)
    {
        if (_disposed || !Enabled || _readback.Length == 0)
        {
            return;
        }

        int slot = frameInFlight % _slots;
        // Skips slots with nothing copied, and slots whose map was already requested.
        if (_copiedCount[slot] > 0 && _pending[slot] is null)
        {
            _pending[slot] = _device.ReadBuffer(_readback[slot], 0, (ulong)_copiedCount[slot] * sizeof(ulong));
        }
    }

    /// <summary>
    /// Folds a completed frame's timestamps into the ledger. Returns true when readback was
    /// harvested; false for a frame still in flight or a slot that never recorded any query —
    /// never a stall.
    /// </summary>
    public bool ReadCompletedFrame(int frameInFlight)
    {
        if (_disposed || !Enabled || _readback.Length == 0)
        {
            return false;
        }

        int slot = frameInFlight % _slots;
        var passes = _copiedPasses[slot];
        int count = _copiedCount[slot];
        if (passes.Count == 0 || count <= 0)
        {
            return false;
        }

        // If RequestReadback was never called for this slot, the map is started here and reported
        // as not ready.
        IRhiReadback read = _pending[slot] ?? (_pending[slot] = _device.ReadBuffer(_readback[slot], 0, (ulong)count * sizeof(ulong)));
        if (!read.Wait(TimeSpan.Zero) && !read.IsComplete)
        {
            return false; // not ready yet; the map resolves on a later poll
        }

        ReadOnlySpan<ulong> stamps = MemoryMarshal.Cast<byte, ulong>(read.GetData());
        // A mapping shorter than the recorded query count is dropped rather than read out of
        // bounds.
        if (stamps.Length < count)
        {
            return false;
        }

        stamps[..count].CopyTo(_results);
        foreach (TimedPass pass in passes)
        {
            // Unsigned subtraction: an end stamp below its begin stamp wraps to a huge value
            // instead of going negative.
            double milliseconds = (_results[pass.End] - _results[pass.Start]) * _periodMilliseconds;
            Ledger.Observe(pass.Stage, milliseconds);
            if (pass.Label is not null)
            {
                Ledger.ObservePass(pass.Label, pass.Stage, milliseconds);
            }
        }

        // Stage totals come from the per-pass observations above, so a frame time of 0 is reported
        // here.
        Ledger.CompleteFrame(0);
        passes.Clear();
        // Clearing the count keeps RequestReadback from mapping this slot again until a new
        // resolve.
        _copiedCount[slot] = 0;
        read.Dispose();
        _pending[slot] = null;
        return true;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (IRhiReadback? read in _pending)
        {
            read?.Dispose();
        }

        foreach (IRhiBuffer buffer in _readback)
        {
            buffer.Dispose();
        }

        _resolved?.Dispose();
        _queries?.Dispose();
    }

    private readonly record struct TimedPass(RenderStage Stage, int Start, int End, string? Label);
}
