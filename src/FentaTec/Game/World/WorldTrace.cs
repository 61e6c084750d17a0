/*
 * Builds and chains trace delegates. FromRayCast wraps a plain ray cast so it only answers
 * requests whose mask includes its hit kind. Nearest runs one request through several casts and
 * keeps the closest hit. AsRayCast turns a trace cast back into a plain ray cast with a fixed mask
 * and portal flag. Each returns a closure over its arguments, so FromRayCast results can feed
 * Nearest.
 */
namespace FentaTec.Game.World;

public static class WorldTrace
{
   public static WorldTraceCast FromRayCast(WorldRayCast cast, WorldTraceHitKind kind = WorldTraceHitKind.StaticObject)
    {
        ArgumentNullException.ThrowIfNull(cast);

        return (in WorldTraceRequest request, out WorldTraceHit hit) =>
        {
            hit = default;

            // The mask check runs first, so the wrapped cast is skipped entirely when the request
            // excludes this kind; a kind with no mapping gets None and never hits.
            if ((request.Mask & MaskFor(kind)) == 0 ||
                !cast(request.Origin, request.End, out var rayHit))
                return false;

            hit = WorldTraceHit.FromRayHit(in request, in rayHit, kind);
            return true;
        };
    }

    /// <summary>
    /// Combines already-adapted trace casts and retains the nearest hit.
    /// </summary>
    public static WorldTraceCast Nearest(params WorldTraceCast[] casts)
    {
        ArgumentNullException.ThrowIfNull(casts);

        return (in WorldTraceRequest request, out WorldTraceHit hit) =>
        {
            hit = default;
            var found = false;
            var nearest = double.PositiveInfinity;

            foreach (var cast in casts)
            {
                // Skips null casts, misses, and NaN, infinite or negative distances; because of
                // the >= test, the earlier cast in the array keeps the hit on a tie, and an empty
                // array returns false.
                if (cast is null ||
                    !cast(in request, out var candidate) ||
                    !double.IsFinite(candidate.Distance) ||
                    candidate.Distance < 0 ||
                    candidate.Distance >= nearest)
                {
                    continue;
                }

                nearest = candidate.Distance;
                hit = candidate;
                found = true;
            }

            return found;
        };
    }

    /// <summary>
    /// Adapts a trace cast into a plain ray cast that traces with a fixed mask.
    /// </summary>
    public static WorldRayCast AsRayCast(
        WorldTraceCast cast,
        WorldTraceMask mask = WorldTraceMask.World,
        bool tracePortals = false)
    {
        ArgumentNullException.ThrowIfNull(cast);

        return (origin, end, out hit) =>
        {
            var request = new WorldTraceRequest(
                origin,
                end,
                mask,
                TracePortals: tracePortals);
            var found = cast(in request, out var traceHit);
            // On a miss the ray hit is reset to default rather than taken from the trace hit.
            hit = found ? traceHit.RayHit : default;
            return found;
        };
    }

    private static WorldTraceMask MaskFor(WorldTraceHitKind kind) =>
        kind switch
        {
            WorldTraceHitKind.Terrain => WorldTraceMask.Terrain,
            WorldTraceHitKind.StaticObject => WorldTraceMask.StaticObjects,
            WorldTraceHitKind.DynamicObject => WorldTraceMask.DynamicObjects,
            WorldTraceHitKind.Human => WorldTraceMask.Humans,
            _ => WorldTraceMask.None
        };
}
