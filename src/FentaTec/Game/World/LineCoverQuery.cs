namespace FentaTec.Game.World;

using FentaTec.Core.Numerics;

/// <summary>
/// Segment line-cover queries.
/// Walks <see cref="WorldTraceCast"/> hits until they are exhausted or cross the
/// target segment.
/// </summary>
public static class LineCoverQuery
{
    /// <summary>Distance skipped past each hit before tracing on.</summary>
    public const double SightSkipEpsilonUnits = 64.0;

    /// <summary>Maximum number of hits walked past on the way to the target.</summary>
    public const int SightSkipLimit = 8;

    /// <summary>
    /// Walks the hits of a world trace from <paramref name="from"/> to
    /// <paramref name="to"/>, past at most <see cref="SightSkipLimit"/> sight-transparent
    /// or dynamic hits and <see cref="SightSkipEpsilonUnits"/> units past each of those.
    /// </summary>
    public static LineCover Between(WorldTraceCast trace, Vector3d from, Vector3d to)
    {
        ArgumentNullException.ThrowIfNull(trace);

        var direction = new Vector3d(to.X - from.X, to.Y - from.Y, to.Z - from.Z);
        double targetLength = System.Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
        var result = LineCover.Open;

        var origin = from;
        double distanceWalked = 0.0;
        // The walk allows SightSkipLimit + 1 traces in all; a zero-length segment skips the loop
        // and reports Open.
        for (int skips = 0; skips <= SightSkipLimit && targetLength > 0.0; skips++)
        {
            var request = new WorldTraceRequest(origin, to, WorldTraceMask.World);
            // When the trace hits nothing, the rest of the segment is clear, so any MovingObject
            // already recorded still stands.
            if (!trace(in request, out var hit))
            {
                return result;
            }

            // Only opaque level or common statics block sight; transparent statics are stepped
            // past like any other hit.
            if (hit.Kind is WorldTraceHitKind.StaticObject
                && !GameMaterial.IsSightTransparent(hit.Material))
            {
                return LineCover.Solid;
            }

            // Once a dynamic hit is seen, MovingObject stays the result unless a later solid hit
            // overrides it.
            if (hit.Kind == WorldTraceHitKind.DynamicObject)
            {
                result = LineCover.MovingObject;
            }

            // The hit distance is measured from the current origin, so the epsilon is added to
            // step past the surface and not hit it again.
            double skippedDistance = hit.Distance + SightSkipEpsilonUnits;
            // A hit within epsilon of the end counts as reaching the target, so no further trace
            // is made.
            if (skippedDistance >= targetLength - distanceWalked)
            {
                return result;
            }

            distanceWalked += skippedDistance;
            // The new origin is placed by its fraction of the whole segment from the original
            // start, which keeps it on the line.
            double skippedFraction = distanceWalked / targetLength;
            origin = new Vector3d(
                from.X + direction.X * skippedFraction,
                from.Y + direction.Y * skippedFraction,
                from.Z + direction.Z * skippedFraction);
        }

        return result;
    }
}
