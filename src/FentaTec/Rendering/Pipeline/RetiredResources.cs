namespace FentaTec.Rendering.Pipeline;

/// <summary>Objects an edit replaces while the previous image may still be in
/// flight. Each retires with the frame that ended using it, and is disposed once
/// the number of frames in flight have completed since, none of which uses it.</summary>
public sealed class RetiredResources : IDisposable
{
    /// <summary>
    /// At least 1. A resource is held until this many frames have begun after the one that retired
    /// it.
    /// </summary>
    private readonly int _framesInFlight;
    private bool _disposed;
    private readonly List<(ulong Frame, IDisposable Resource)> _pending = new();

    public RetiredResources(int framesInFlight)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(framesInFlight, 1);
        _framesInFlight = framesInFlight;
    }

    /// <summary>The frame the owner is about to end, over those already ended.</summary>
    public ulong Frame { get; set; }

    public int Pending => _pending.Count;

    /// <summary>Retires an object a completed frame no longer uses.</summary>
    public void Retire(IDisposable resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        // Once disposed, nothing is queued any more, so late retirements are disposed at once.
        if (_disposed)
        {
            resource.Dispose();
            return;
        }
        // Tagged with the current Frame, so the owner must set Frame before retiring.
        _pending.Add((Frame, resource));
    }

    /// <summary>Releases what frames ended at or before <paramref name="beginning"/> less
    /// the count in flight left in use.</summary>
    public void ReleaseBefore(ulong beginning)
    {
        // Before framesInFlight frames have begun, no retired frame can be old enough. This also
        // keeps the unsigned subtraction below from wrapping.
        if (_disposed || _pending.Count == 0 || beginning < (ulong)_framesInFlight)
        {
            return;
        }

        // For example, with beginning 10 and 2 in flight, the threshold is 8: frames up to 8 are
        // freed and 9 stays.
        var threshold = beginning - (ulong)_framesInFlight;
        var kept = 0;
        // Compacts in place, keeping survivors in order, without allocating.
        for (var i = 0; i < _pending.Count; i++)
        {
            var (frame, resource) = _pending[i];
            if (frame <= threshold)
            {
                resource.Dispose();
                continue;
            }

            _pending[kept++] = _pending[i];
        }
        // Drops the tail left over after the survivors were moved forward.
        _pending.RemoveRange(kept, _pending.Count - kept);
    }

    /// <summary>The backend has settled: every retired object is disposed, once only.</summary>
    public void ReleaseAll()
    {
        // Ignores frame tags, so this is only valid once the GPU has finished all submitted work.
        foreach (var (_, resource) in _pending)
        {
            resource.Dispose();
        }
        _pending.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Release comes before setting _disposed, so ReleaseAll runs on the live list. Later calls
        // return early.
        ReleaseAll();
        _disposed = true;
    }
}
