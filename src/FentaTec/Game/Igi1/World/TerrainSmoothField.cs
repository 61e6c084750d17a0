using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>A continuous read of the ground's height at one octree depth.</summary>
/// <remarks>
///     <para>
///         Ground heights are dropped at the points of a lattice whose spacing follows the depth and
///         cached; a lattice point with no ground takes the mean of its grounded neighbours.
///     </para>
///     <para>
///         <see cref="Displace" /> turns a mesh height into the smoothed surface's: the warp is
///         saturated at <see cref="LimitUnits" />, blended out where it grows past the cap, and
///         reported with the smoothed surface's normal.
///     </para>
/// </remarks>
public sealed partial class TerrainSmoothField
{
    /// <summary>The finest octree depth a field samples at.</summary>
    public const int FinestExponent = 16;

    /// <summary>The most subdivisions per lattice cell.</summary>
    public const int MaximumSubdivisions = 8;

    /// <summary>How far above the reference height a ground drop starts, less a small margin.</summary>
    private const double SearchUnits = 196_608;

    /// <summary>The most lattice points cached of each kind before the cache is cleared.</summary>
    private const int SampleCapacity = 1 << 18;

    /// <summary>The focused sample window, in lattice points a side.</summary>
    private const int WindowSide = 6;

    private readonly TerrainData _terrain;

    /// <summary>Ground heights dropped at lattice points, NaN where none was found.</summary>
    private readonly Dictionary<(long X, long Y), float> _samples = [];

    /// <summary>Lattice points with no ground, filled from their grounded neighbours.</summary>
    private readonly Dictionary<(long X, long Y), float> _filled = [];

    private readonly double[] _window = new double[WindowSide * WindowSide];

    /// <summary>The lattice corner of the focused window, or <see cref="long.MinValue" /> when none is.</summary>
    private long _windowX = long.MinValue;

    private long _windowY = long.MinValue;

    /// <summary>Creates the field for one octree depth, at most <see cref="FinestExponent" />.</summary>
    /// <param name="terrain">The map's terrain, whose ground the field samples.</param>
    /// <param name="subdivisions">Subdivisions per lattice cell (2..8).</param>
    /// <param name="relax">The probe's relax factor for the radius-shaped displacement.</param>
    /// <param name="limitUnits">The displacement's magnitude cap in db units.</param>
    /// <param name="exponent">The octree depth whose lattice the field samples.</param>
    public TerrainSmoothField(TerrainData terrain, int subdivisions, double relax, double limitUnits,
        int exponent = FinestExponent)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        _terrain = terrain;
        Exponent = Math.Clamp(exponent, 7, FinestExponent);
        LatticeShift = 30 - Exponent;
        Subdivisions = Math.Clamp(subdivisions, 2, MaximumSubdivisions);
        Relax = Math.Clamp(relax, 0, 1);
        LimitUnits = Math.Max(0, limitUnits);
    }

    /// <summary>The octree depth whose lattice the samples fall on.</summary>
    public int Exponent { get; }

    /// <summary>The log2 of the lattice spacing in db units.</summary>
    public int LatticeShift { get; }

    /// <summary>Subdivisions per lattice cell.</summary>
    public int Subdivisions { get; }

    /// <summary>The probe's relax factor, in [0, 1].</summary>
    public double Relax { get; }

    /// <summary>The displacement's magnitude cap, in db units.</summary>
    public double LimitUnits { get; }

    /// <summary>The dropped lattice points currently cached.</summary>
    public int SampleCount => _samples.Count;

    /// <summary>Forgets the lattice points a world-space bounds' neighbourhood covered.</summary>
    /// <remarks>
    ///     Both kinds of sample are forgotten; when the range covers more points than are cached,
    ///     every sample is cleared instead. The focused window is dropped as well.
    /// </remarks>
    public void Forget(double minX, double minY, double maxX, double maxY)
    {
        double size = 1L << LatticeShift;
        // Dropping from a point reaches up to SearchUnits, and Focus spans a window of points.
        // Widening by both clears every sample that might have read the changed ground.
        var pad = (long)(WindowSide + Math.Ceiling(SearchUnits / size));
        long i0 = (long)Math.Floor(minX / size) - pad;
        long i1 = (long)Math.Ceiling(maxX / size) + pad;
        long j0 = (long)Math.Floor(minY / size) - pad;
        long j1 = (long)Math.Ceiling(maxY / size) + pad;

        // When the padded range holds more points than the cache, clearing everything costs less
        // than one Remove per point.
        if ((i1 - i0 + 1) * (j1 - j0 + 1) > _samples.Count + _filled.Count)
        {
            _samples.Clear();
            _filled.Clear();
        }
        else
        {
            for (long j = j0; j <= j1; j++)
            {
                for (long i = i0; i <= i1; i++)
                {
                    _samples.Remove((i, j));
                    _filled.Remove((i, j));
                }
            }
        }

        // The focused window may hold values from the forgotten samples, so it must be sampled
        // again before Displace reads it.
        _windowX = long.MinValue;
        _windowY = long.MinValue;
    }

    /// <summary>
    ///     Samples the lattice window around a centre point from the given reference height, so
    ///     <see cref="Displace" /> can read it.
    /// </summary>
    public void Focus(double centreX, double centreY, double referenceZ)
    {
        double size = 1L << LatticeShift;
        // The window starts two points below the centre's cell, which puts the centre cell third
        // of six on each axis.
        long windowX = (long)Math.Floor(centreX / size) - 2;
        long windowY = (long)Math.Floor(centreY / size) - 2;

        for (var j = 0; j < WindowSide; j++)
        {
            for (var i = 0; i < WindowSide; i++)
            {
                _window[(j * WindowSide) + i] = Sample(windowX + i, windowY + j, referenceZ);
            }
        }

        _windowX = windowX;
        _windowY = windowY;
    }

    /// <summary>
    ///     The displacement that turns the mesh's height at <c>(<paramref name="x" />,
    ///     <paramref name="y" />)</c> into the smoothed surface's, and the surface's normal there.
    /// </summary>
    /// <param name="meshZ">The mesh's height here.</param>
    /// <param name="referenceZ">The height ground drops are taken from.</param>
    /// <param name="normal">The smoothed surface's upward normal at that point.</param>
    /// <returns>
    ///     The displacement, saturated at <see cref="LimitUnits" />, and how strongly it applies, in
    ///     [0, 1]: fully up to the cap, not at all past three caps.
    /// </returns>
    public (double Displacement, double Blend) Displace(
        double x,
        double y,
        double meshZ,
        double referenceZ,
        out (double X, double Y, double Z) normal)
    {
        normal = (0, 0, 1);

        double limit = LimitUnits;
        // A zero cap would divide by zero in the tanh and the smoothstep, so it means no
        // displacement at all.
        if (limit <= 0 || !TryEvaluate(x, y, referenceZ, out double smooth, out double slopeX,
            out double slopeY))
        {
            return (0, 0);
        }

        double delta = smooth - meshZ;
        double magnitude = Math.Abs(delta);

        // Full blend up to the cap, none past three caps, a smoothstep between.
        double blend;

        if (magnitude <= limit)
        {
            blend = 1;
        }
        else if (magnitude >= limit * 3)
        {
            blend = 0;
        }
        else
        {
            // s runs from 0 at the cap to 1 at three caps. For example, with a cap of 100 and a
            // gap of 200, s = 0.5 and the blend is 0.5.
            double s = (magnitude - limit) / (limit * 2);
            blend = 1 - (s * s * (3 - 2 * s));
        }

        // n = normalise(-∂z/∂x, -∂z/∂y, 1): the gradient of smooth - z.
        double scale = Math.Sqrt((slopeX * slopeX) + (slopeY * slopeY) + 1);
        normal = (-slopeX / scale, -slopeY / scale, 1 / scale);

        // Saturate the warp at the cap rather than cutting it off.
        return (limit * Math.Tanh(delta / limit), blend);
    }

    /// <summary>
    ///     The smoothed surface's height at <c>(<paramref name="x" />, <paramref name="y" />)</c> and
    ///     its slopes, from the four-by-four lattice points around the point's cell: the monotone
    ///     bicubic through them, relaxed by <see cref="Relax" /> toward the cubic B-spline over them.
    ///     The window is focused afresh when it does not hold those points; false when one of them
    ///     has no ground, even filled.
    /// </summary>
    private bool TryEvaluate(double x, double y, double referenceZ, out double smooth, out double slopeX,
        out double slopeY)
    {
        smooth = 0;
        slopeX = 0;
        slopeY = 0;

        double size = 1L << LatticeShift;
        double u = x / size;
        double v = y / size;
        long cellX = (long)Math.Floor(u);
        long cellY = (long)Math.Floor(v);
        if (_windowX == long.MinValue
            || cellX - 1 < _windowX || cellX + 2 >= _windowX + WindowSide
            || cellY - 1 < _windowY || cellY + 2 >= _windowY + WindowSide)
        {
            Focus(x, y, referenceZ);
        }

        var originX = (int)(cellX - 1 - _windowX);
        var originY = (int)(cellY - 1 - _windowY);
        Span<double> points = stackalloc double[16];
        for (var row = 0; row < 4; row++)
        {
            for (var column = 0; column < 4; column++)
            {
                double point = _window[((originY + row) * WindowSide) + originX + column];
                if (double.IsNaN(point))
                {
                    return false;
                }

                points[(row * 4) + column] = point;
            }
        }

        double tx = u - cellX;
        double ty = v - cellY;

        // The monotone bicubic: each row along X, then the rows along Y; the X slope is the rows'
        // slopes carried along Y the same way, without the limiter.
        Span<double> rows = stackalloc double[4];
        Span<double> rowSlopes = stackalloc double[4];
        for (var row = 0; row < 4; row++)
        {
            (rows[row], rowSlopes[row]) = Monotone(points[row * 4], points[(row * 4) + 1],
                points[(row * 4) + 2], points[(row * 4) + 3], tx);
        }

        (double monotone, double monotoneY) = Monotone(rows[0], rows[1], rows[2], rows[3], ty);
        (double monotoneX, _) = Monotone(rowSlopes[0], rowSlopes[1], rowSlopes[2], rowSlopes[3], ty,
            limited: false);

        // The cubic B-spline over the same points, which smooths rather than interpolates.
        Span<double> weightsX = stackalloc double[4];
        Span<double> slopesX = stackalloc double[4];
        Span<double> weightsY = stackalloc double[4];
        Span<double> slopesY = stackalloc double[4];
        BSplineWeights(tx, weightsX, slopesX);
        BSplineWeights(ty, weightsY, slopesY);
        double spline = 0;
        double splineX = 0;
        double splineY = 0;
        for (var row = 0; row < 4; row++)
        {
            for (var column = 0; column < 4; column++)
            {
                double point = points[(row * 4) + column];
                spline += weightsY[row] * weightsX[column] * point;
                splineX += weightsY[row] * slopesX[column] * point;
                splineY += slopesY[row] * weightsX[column] * point;
            }
        }

        double relax = Relax;
        smooth = monotone + (relax * (spline - monotone));
        // The slopes come per lattice cell; one cell spans size units.
        slopeX = (monotoneX + (relax * (splineX - monotoneX))) / size;
        slopeY = (monotoneY + (relax * (splineY - monotoneY))) / size;
        return true;
    }

    private double Sample(long i, long j, double referenceZ)
    {
        double ground = Ground(i, j, referenceZ);
        if (!double.IsNaN(ground))
        {
            return ground;
        }

        if (_filled.TryGetValue((i, j), out float filled))
        {
            return filled;
        }

        // A lattice point with no ground takes the mean of its grounded neighbours.
        if (_filled.Count >= SampleCapacity)
        {
            _filled.Clear();
        }

        double heights = 0;
        var count = 0;
        for (long dj = -1; dj <= 1; dj++)
        {
            for (long di = -1; di <= 1; di++)
            {
                if (di == 0 && dj == 0)
                {
                    continue;
                }

                double neighbour = Ground(i + di, j + dj, referenceZ);
                if (!double.IsNaN(neighbour))
                {
                    heights += neighbour;
                    count++;
                }
            }
        }

        // Where no neighbour has ground, NaN is cached too, so the eight drops are not repeated.
        float result = count > 0 ? (float)(heights / count) : float.NaN;
        _filled[(i, j)] = result;
        return result;
    }

    private double Ground(long i, long j, double referenceZ)
    {
        if (_samples.TryGetValue((i, j), out float cached))
        {
            return cached;
        }

        // Clearing ground samples also clears the filled values that were averaged from them.
        if (_samples.Count >= SampleCapacity)
        {
            _samples.Clear();
            _filled.Clear();
        }

        double size = 1L << LatticeShift;

        // Drop from just under SearchUnits above the reference, searching twice that far down.
        float value = _terrain.TryDrop(i * size, j * size, referenceZ + SearchUnits - 16_385,
            393_216, false, out TerrainGround hit)
            ? (float)hit.Height
            : float.NaN;

        // A miss is cached as NaN, so a point with no ground is dropped only once until forgotten.
        _samples[(i, j)] = value;
        return value;
    }

    /// <summary>
    ///     A cubic Hermite between <paramref name="p1" /> and <paramref name="p2" />, with its value and slope.
    /// </summary>
    /// <remarks>
    ///     When <paramref name="limited" />, a tangent is zero where the differences beside its sample
    ///     change sign and their harmonic mean elsewhere, so the curve does not overshoot its samples;
    ///     otherwise it is their plain mean.
    /// </remarks>
    private static (double Value, double Slope) Monotone(double p0, double p1, double p2, double p3,
        double t, bool limited = true)
    {
        // A harmonic mean of the two differences stays between them and goes to zero as either one
        // does, which keeps the curve monotone between samples.
        static double Tangent(double before, double after) =>
            before * after <= 0 ? 0 : 2 * before * after / (before + after);

        double d0 = p1 - p0;
        double d1 = p2 - p1;
        double d2 = p3 - p2;

        double tangent1 = limited ? Tangent(d0, d1) : 0.5 * (d0 + d1);
        double tangent2 = limited ? Tangent(d1, d2) : 0.5 * (d1 + d2);

        double t2 = t * t;
        double t3 = t2 * t;
        double value = ((2 * t3 - (3 * t2) + 1) * p1) + ((t3 - (2 * t2) + t) * tangent1) +
                       ((-2 * t3 + (3 * t2)) * p2) + ((t3 - t2) * tangent2);
        double slope = (((6 * t2) - (6 * t)) * p1) + (((3 * t2) - (4 * t) + 1) * tangent1) +
                       (((-6 * t2) + (6 * t)) * p2) + (((3 * t2) - (2 * t)) * tangent2);
        return (value, slope);
    }

    private static void BSplineWeights(
        double t,
        Span<double> weights,
        Span<double> derivatives)
    {
        double t2 = t * t;
        double t3 = t2 * t;
        double s = 1 - t;
        // These are uniform cubic B-spline basis weights. They sum to 1 for any t, and their
        // derivatives sum to 0.
        weights[0] = s * s * s / 6;
        weights[1] = ((3 * t3) - (6 * t2) + 4) / 6;
        weights[2] = ((-3 * t3) + (3 * t2) + (3 * t) + 1) / 6;
        weights[3] = t3 / 6;
        derivatives[0] = -0.5 * s * s;
        derivatives[1] = ((9 * t2) - (12 * t)) / 6;
        derivatives[2] = ((-9 * t2) + (6 * t) + 3) / 6;
        derivatives[3] = 0.5 * t2;
    }
}
