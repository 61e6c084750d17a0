namespace FentaTec.Engine.Tasks;

/// <summary>
/// Freshness signal for placement geometry / availability inputs. Any consumer
/// caching placement-derived state must include this epoch in its cache key.
/// </summary>
public static class PlacementClaims
{
    /// <summary>
    /// Accessed only through Volatile.Read and Interlocked.Increment so concurrent changes are
    /// never lost; past int.MaxValue it wraps to int.MinValue.
    /// </summary>
    private static int _epoch;

    /// <summary>Monotonic epoch; advances on every recorded claim change.</summary>
    public static int Epoch => System.Threading.Volatile.Read(in _epoch);

    /// <summary>Record that the set of live claims changed.</summary>
    public static void Changed() => System.Threading.Interlocked.Increment(ref _epoch);
}
