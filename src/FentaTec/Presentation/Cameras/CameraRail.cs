using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Cameras;

/// <summary>
/// A camera's path as a continuous function of <i>distance travelled</i> along it.
/// <para>
/// A Catmull-Rom spline threaded through the waypoints, sampled into short chords. Distance-based
/// parameterisation is what makes a cruise smooth: a spline parameterised by knot index accelerates
/// across a long span and crawls across a short one. Sampling keeps the map a plain lookup - no
/// curve fitting each query.
/// </para>
/// </summary>
public sealed class CameraRail
{
    /// <summary>How fast the camera travels, in world units per second.</summary>
    public const double DefaultSpeed = 2.2;

    // Sub-steps per span.
    private const int StepsPerSpan = 24;

    /// <summary>
    /// The control points are copied, so later changes to the caller's list do not move the rail.
    /// </summary>
    private readonly Vector3d[] _points;
    /// <summary>
    /// _lengths[0] stays 0 and the array only ever rises, which is what lets At binary-search it.
    /// </summary>
    private readonly double[] _lengths;    // cumulative arc length at each sample
    private readonly Vector3d[] _samples;

    public CameraRail(IReadOnlyList<Vector3d> waypoints, double speed = DefaultSpeed)
    {
        ArgumentNullException.ThrowIfNull(waypoints);

        // One waypoint is a stand, not a journey.
        if (waypoints.Count < 2) throw new ArgumentException("A rail needs at least two waypoints.", nameof(waypoints));

        // Speed is not used for sampling; a zero or negative speed falls back to DefaultSpeed.
        _points = [.. waypoints];
        Speed = speed > 0 ? speed : DefaultSpeed;

        int spans = _points.Length - 1;
        // Each span gives StepsPerSpan samples plus one shared endpoint: three waypoints give 2 *
        // 24 + 1 = 49 samples.
        _samples = new Vector3d[spans * StepsPerSpan + 1];
        _lengths = new double[_samples.Length];
        for (int span = 0; span < spans; span++)
            for (int step = 0; step < StepsPerSpan; step++)
                _samples[span * StepsPerSpan + step] = Evaluate(span, step / (double)StepsPerSpan);
        // The final sample is the last waypoint itself, so the rail ends exactly on it rather than
        // at a spline evaluation.
        _samples[^1] = _points[^1];

        // Arc length as the running sum of the chords.
        for (int i = 1; i < _samples.Length; i++)
            _lengths[i] = _lengths[i - 1] + (_samples[i] - _samples[i - 1]).Length;
    }

    /// <summary>The waypoints, in travel order.</summary>
    public IReadOnlyList<Vector3d> Waypoints => _points;

    /// <summary>Travel speed, in world units per second.</summary>
    public double Speed { get; }

    /// <summary>Total arc length of the rail, in world units.</summary>
    public double Length => _lengths[^1];

    /// <summary>Where the camera is after travelling <paramref name="distance"/> along the rail.</summary>
    public Vector3d At(double distance)
    {
        // Distances outside [0, Length] clamp to the two ends, so overshooting a cruise parks the
        // camera at the last waypoint.
        if (distance <= 0) return _samples[0];
        if (distance >= Length) return _samples[^1];
        int index = Array.BinarySearch(_lengths, distance);
        // An exact hit on a stored length returns that sample with no blending.
        if (index >= 0) return _samples[index];

        // A miss gives the complement of the first larger length; the range checks above keep both
        // neighbours inside the array.
        int upper = ~index, lower = upper - 1;
        double span = _lengths[upper] - _lengths[lower];
        // Two samples in the same place give a zero-length chord, and u = 0 avoids dividing by it.
        double u = span > 1e-9 ? (distance - _lengths[lower]) / span : 0.0;
        Vector3d a = _samples[lower], b = _samples[upper];
        return new(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u, a.Z + (b.Z - a.Z) * u);
    }

    /// <summary>
    /// One point on the spline between waypoints <paramref name="span"/> and <paramref name="span"/> + 1.
    /// <para>
    /// Centripetal Catmull-Rom (alpha = 0.5): the uniform parameterisation overshoots - and sometimes
    /// loops - through waypoints whose spacing varies.
    /// </para>
    /// </summary>
    private Vector3d Evaluate(int span, double t)
    {
        Vector3d p1 = _points[span], p2 = _points[span + 1];
        // At the open ends there is no neighbour, so a phantom point is mirrored through the end
        // waypoint to keep the tangent along the first or last span.
        Vector3d p0 = span > 0 ? _points[span - 1] : p1 + (p1 - p2);
        Vector3d p3 = span + 2 < _points.Length ? _points[span + 2] : p2 + (p2 - p1);

        // Centripetal knots: the square root of the chord length, floored so a duplicated waypoint never divides by zero.
        double Knot(Vector3d a, Vector3d b) => Math.Max(1e-4, Math.Sqrt((b - a).Length));
        double t0 = 0.0;
        double t1 = t0 + Knot(p0, p1);
        double t2 = t1 + Knot(p1, p2);
        double t3 = t2 + Knot(p2, p3);
        // t in [0, 1] maps onto the middle knot interval [t1, t2], the only part that passes
        // through p1 and p2.
        double u = t1 + (t2 - t1) * t;

        static Vector3d Lerp(Vector3d a, Vector3d b, double ta, double tb, double u)
        {
            double f = (u - ta) / (tb - ta);
            return new(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, a.Z + (b.Z - a.Z) * f);
        }

        // Barry-Goldman pyramid: three linear blends, then two, then one, each over its own knot
        // interval.
        Vector3d a1 = Lerp(p0, p1, t0, t1, u), a2 = Lerp(p1, p2, t1, t2, u), a3 = Lerp(p2, p3, t2, t3, u);
        Vector3d b1 = Lerp(a1, a2, t0, t2, u), b2 = Lerp(a2, a3, t1, t3, u);
        return Lerp(b1, b2, t1, t2, u);
    }
}
