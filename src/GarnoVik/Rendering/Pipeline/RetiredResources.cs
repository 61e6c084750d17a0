using System;
using System.Collections.Generic;
using GarnoVik.Rendering.Rhi;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>
/// Resources a frame on the GPU can still be reading, held aside until it is safe to drop them.
/// </summary>
/// <remarks>
/// <para>
/// Destroying a resource the queue has yet to reach is the defect this exists for. A sparse tile
/// reused in place before the frames that sampled it had finished with it would rewrite pixels a
/// queued raster is about to read; a buffer destroyed the same frame it was last bound would fault
/// the queue. Both are GPU faults, not validation errors, and neither reproduces under ordinary use
/// — which is what makes the obvious fix, synchronising on the queue at the point of the change,
/// the wrong one: it would be correct and it would also erase the whole reason every other update
/// path here is deferred.
/// </para>
/// <para>
/// The holder keeps a frame index with each resource and releases once enough submitted frames have
/// completed. The caller supplies that index, because attaching one to the wgpu command buffer
/// would change the signature of every recorder for the sake of this.
/// </para>
/// </remarks>
public sealed class RetiredResources : IDisposable
{
    private readonly int _framesInFlight;
    private readonly List<(ulong Frame, IDisposable Resource)> _pending = new();
    private bool _disposed;

    /// <summary>One frame slot per frames-in-flight: a frame N+2 reuses N's memory.</summary>
    public RetiredResources(int framesInFlight)
    {
        // Zero frames in flight would make every retirement releasable at once.
        ArgumentOutOfRangeException.ThrowIfLessThan(framesInFlight, 1);
        _framesInFlight = framesInFlight;
    }

    /// <summary>The frame that retirements are stamped with.</summary>
    public ulong Frame { get; set; }

    /// <summary>How many retired resources are still held.</summary>
    public int Pending => _pending.Count;

    /// <summary>Hold <paramref name="resource"/> until the frames that might use it are done.</summary>
    public void Retire(IDisposable resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        // After disposal nothing releases the list again, so a late retirement is disposed at once
        // rather than held forever.
        if (_disposed)
        {
            resource.Dispose();
            return;
        }
        // Stamped with the current Frame, so the caller must advance Frame before retiring into a
        // new frame.
        _pending.Add((Frame, resource));
    }

    /// <summary>
    /// Drop everything retired before <paramref name="beginning"/> has cleared the queue.
    /// </summary>
    /// <remarks>
    /// A resource stamped at frame F is safe once the frame being recorded is F + N, because a
    /// command buffer recorded at F + N cannot have been submitted before its predecessor at
    /// F + N - 1, and submission order cannot precede recording.
    /// </remarks>
    public void ReleaseBefore(ulong beginning)
    {
        // Until beginning reaches the frames-in-flight count nothing is old enough, and returning
        // here keeps the unsigned subtraction below from wrapping.
        if (_disposed || _pending.Count == 0 || beginning < (ulong)_framesInFlight) return;
        // With two frames in flight and beginning at 10, protect is 8: frames up to 8 are disposed
        // and frame 9 is kept.
        ulong protect = beginning - (ulong)_framesInFlight;
        var kept = 0;
        // Survivors are compacted forward in their original order and the tail cut once, instead
        // of removing entries one by one.
        for (int i = 0; i < _pending.Count; i++)
        {
            var (frame, resource) = _pending[i];
            if (frame <= protect) resource.Dispose();
            else _pending[kept++] = _pending[i];
        }
        _pending.RemoveRange(kept, _pending.Count - kept);
    }

    /// <summary>
    /// Release all of it, after the queue has been drained.
    /// </summary>
    /// <remarks>
    /// Only safe once nothing can still be executing: the caller must have synchronised the queue
    /// first, which is why this is not offered as the normal path.
    /// </remarks>
    public void ReleaseAll()
    {
        foreach (var (_, resource) in _pending) resource.Dispose();
        _pending.Clear();
    }

    /// <summary>Release everything. A resource still in flight is the caller's to wait for first.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        ReleaseAll();
        _disposed = true;
    }
}
