using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// How much of the sky an ear can still see, measured as the fraction of a sphere of rays
/// around it that find a clear way out. Each ray is tested against the shelter height field,
/// cut short where a world ray cast hits geometry first. On a level whose shelter map is
/// empty every ray escapes, so that level is never muffled.
/// </summary>
public sealed class SkyExposureProbe
{
    /// <summary>
    /// Sixty-four rays with the default quarter per update give a full sweep every four updates.
    /// </summary>
    public const int DefaultRayCount = 64;

    /// <summary>
    /// The reach of each ray: a ray that meets nothing within this distance is tested at its end.
    /// </summary>
    public const double DefaultReachMetres = 30.0;

    /// <summary>
    /// The height above the ear at which an overhead surface no longer counts toward
    /// <see cref="RoofNearness"/>.
    /// </summary>
    public const double RoofFadeMetres = 25.0;

    /// <summary>
    /// The height above the ear up to which an overhead surface counts fully as a roof;
    /// above it the count fades out toward <see cref="RoofFadeMetres"/>.
    /// </summary>
    public const double RoofNearMetres = 3.0;

    /// <summary>
    /// How far toward the ear a hit is pulled before the escape test, so the test does not
    /// read from inside the surface that was hit.
    /// </summary>
    public const double PullbackMetres = 0.5;

    /// <summary>
    /// The tolerance the shelter test is given, so a point standing on a surface is not read
    /// as sheltered by it.
    /// </summary>
    public const double SurfaceEpsilonMetres = 0.1;

    /// <summary>
    /// The six axes directional exposure is reported on: +X, -X, +Y, -Y, +Z, -Z.
    /// </summary>
    static readonly Vector3f[] AxisDirections =
    [
        new(1f, 0f, 0f), new(-1f, 0f, 0f),
        new(0f, 1f, 0f), new(0f, -1f, 0f),
        new(0f, 0f, 1f), new(0f, 0f, -1f)
    ];

    readonly Vector3f[] _rays;

    /// <summary>
    /// For each ray, how much of each axis its direction carries, squared and zeroed
    /// where it points away, laid rays times axes.
    /// </summary>
    readonly float[] _spread;

    /// <summary>
    /// How much of each axis all rays together carry, the measure every axis's open share
    /// is taken against.
    /// </summary>
    readonly float[] _rayTotal;

    /// <summary>
    /// The last result of each ray, kept between updates so a partial sweep still reports on the
    /// whole sphere.
    /// </summary>
    readonly bool[] _escaped;
    readonly float[] _open;
    readonly float[] _directional;
    readonly double _reachMetres;

    /// <summary>
    /// The next ray to cast; it wraps so every ray is refreshed in turn.
    /// </summary>
    int _cursor;
    /// <summary>
    /// The fractional rays owed by SweepSeconds, carried over so slow sweeps still advance.
    /// </summary>
    float _sweepCredit;
    float _roofNearness;

    /// <summary>0.35, which settles in about a second.</summary>
    public float SmoothingSeconds { get; set; } = 0.35f;

    public SkyExposureProbe(int rayCount = DefaultRayCount, double reachMetres = DefaultReachMetres)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rayCount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(reachMetres);
        _reachMetres = reachMetres;
        _rays = BuildRayDirections(rayCount);
        _escaped = new bool[rayCount];
        _open = new float[AxisDirections.Length];
        _directional = new float[AxisDirections.Length];
        _rayTotal = new float[AxisDirections.Length];
        _spread = new float[rayCount * AxisDirections.Length];
        for (int ray = 0; ray < rayCount; ray++)
        {
            for (int axis = 0; axis < AxisDirections.Length; axis++)
            {
                float dot = Vector3f.Dot(_rays[ray], AxisDirections[axis]);
                // Only the hemisphere facing an axis counts toward it, weighted by the squared
                // cosine, so a ray along +X adds 1 to +X and nothing to -X.
                float spread = dot > 0f ? dot * dot : 0f;
                _spread[ray * AxisDirections.Length + axis] = spread;
                _rayTotal[axis] += spread;
            }
        }

        // A quarter of the rays per update by default, at least one: 64 rays give 16.
        RaysPerUpdate = Math.Max(1, rayCount / 4);
    }

    /// <summary>The six axes, in the order of <see cref="DirectionalExposure"/>.</summary>
    public static ReadOnlySpan<Vector3f> Directions => AxisDirections;

    /// <summary>
    /// How many rays the next <see cref="Update"/> may cast. Larger values cost more
    /// and settle the probe sooner.
    /// </summary>
    public int RaysPerUpdate { get; set; }

    /// <summary>
    /// How long a full pass over the rays is spread across, <c>0f</c> to cast up to
    /// <see cref="RaysPerUpdate"/> rays on every update.
    /// </summary>
    public float SweepSeconds { get; set; }

    /// <summary>
    /// The fraction of the rays with a clear way out, 0 under a cover and 1 in the
    /// open. This is the answer the player can act on: move and it changes.
    /// </summary>
    public float Exposure { get; private set; }

    /// <summary>
    /// How much of the open sky lies toward each axis, in <see cref="Directions"/>' order,
    /// from 0 where nothing is open that way to 1 where everything is.
    /// </summary>
    public ReadOnlySpan<float> DirectionalExposure => _directional;

    /// <summary>
    /// How close the surfaces overhead are, from 0 in the open to 1 under a roof within
    /// <see cref="RoofNearMetres"/>, fading out toward <see cref="RoofFadeMetres"/>.
    /// </summary>
    public float RoofNearness => _roofNearness;

    public void Reset()
    {
        Array.Clear(_escaped);
        Array.Clear(_open);
        Array.Clear(_directional);
        _cursor = 0;
        _sweepCredit = 0f;
        Exposure = 0f;
        _roofNearness = 0f;
    }

    /// <summary>
    /// Measures the next few rays of the sphere and eases <see cref="Exposure"/>,
    /// <see cref="DirectionalExposure"/> and <see cref="RoofNearness"/> toward what the rays
    /// measured so far show. An empty shelter map eases everything toward the open sky.
    /// </summary>
    public void Update(Vector3d earMetres, ShelterHeightField shelter, WorldRayCast cast, double unitsPerMetre, float deltaSeconds)
    {
        ArgumentNullException.ThrowIfNull(shelter);
        // Exponential easing that gives the same result at any frame rate; a zero or negative
        // smoothing time or frame time snaps straight to the target.
        float blend = SmoothingSeconds <= 0f || deltaSeconds <= 0f
            ? 1f
            : 1f - MathF.Exp(-deltaSeconds / SmoothingSeconds);
        if (shelter.IsEmpty)
        {
            // Marking every ray open means a later switch to a non-empty map starts from the open
            // sky rather than from stale hits.
            Array.Fill(_escaped, true);
            Approach(1f, blend);
            _roofNearness += (0f - _roofNearness) * blend;
            return;
        }

        // Clamped so one update never casts a ray twice.
        int budget = Math.Clamp(RaysPerUpdate, 1, _rays.Length);
        if (SweepSeconds > 0f && deltaSeconds > 0f)
        {
            // With 64 rays, a 2 second sweep and 1/60 s frames this adds about 0.53, so one ray is
            // cast about every other frame.
            _sweepCredit += _rays.Length * deltaSeconds / SweepSeconds;
            var rays = (int)_sweepCredit;
            _sweepCredit -= rays;
            budget = Math.Min(budget, rays);
        }

        for (int i = 0; i < budget; i++)
        {
            int ray = _cursor;
            // Wraps back to 0 after the last ray.
            _cursor = (_cursor + 1) % _rays.Length;
            _escaped[ray] = Escapes(earMetres, _rays[ray], shelter, cast, unitsPerMetre);
        }

        // Uses every ray's stored result, including those cast in earlier updates.
        Accumulate(blend);

        _roofNearness += (MeasureRoofNearness(earMetres, shelter) - _roofNearness) * blend;
    }

    void Accumulate(float blend)
    {
        Array.Clear(_open);
        int escaped = 0;
        for (int ray = 0; ray < _escaped.Length; ray++)
        {
            if (!_escaped[ray])
            {
                continue;
            }

            escaped++;
            int row = ray * AxisDirections.Length;
            for (int axis = 0; axis < AxisDirections.Length; axis++)
            {
                _open[axis] += _spread[row + axis];
            }
        }

        for (int axis = 0; axis < AxisDirections.Length; axis++)
        {
            // Guards an axis no ray points along, which can happen with very few rays.
            float target = _rayTotal[axis] > 0f ? _open[axis] / _rayTotal[axis] : 0f;
            _directional[axis] += (target - _directional[axis]) * blend;
        }

        // Exposure counts every escaping ray once, regardless of direction.
        Exposure += (escaped / (float)_escaped.Length - Exposure) * blend;
    }

    void Approach(float target, float blend)
    {
        for (int axis = 0; axis < AxisDirections.Length; axis++)
        {
            _directional[axis] += (target - _directional[axis]) * blend;
        }

        Exposure += (target - Exposure) * blend;
    }

    bool Escapes(Vector3d earMetres, Vector3f direction, ShelterHeightField shelter, WorldRayCast cast, double unitsPerMetre)
    {
        var directionMetres = new Vector3d(direction.X, direction.Y, direction.Z);
        Vector3d reachPoint = earMetres + (directionMetres * _reachMetres);
        Vector3d endMetres = reachPoint;

        // A ray that hits world geometry within its reach is tested just short of the hit;
        // one that hits nothing is tested at its full reach.
        if (cast is not null && unitsPerMetre > 0.0
            && cast(earMetres * unitsPerMetre, reachPoint * unitsPerMetre, out WorldRayHit hit))
        {
            Vector3d hitMetres = hit.Position / unitsPerMetre;
            double travelled = (hitMetres - earMetres).Length;
            // Capping the pullback at half the distance travelled keeps the test point in front of
            // the ear: a hit 0.4 m away is pulled back 0.2 m, not 0.5.
            endMetres = hitMetres - (directionMetres * Math.Min(PullbackMetres, travelled * 0.5));
        }

        return !shelter.IsSheltered(endMetres.X, endMetres.Y, endMetres.Z, SurfaceEpsilonMetres);
    }

    /// <summary>
    /// How near the surfaces over the ear and over four points a metre around it are, averaged,
    /// from 0 to 1.
    /// </summary>
    static float MeasureRoofNearness(Vector3d earMetres, ShelterHeightField shelter)
    {
        // A surface no more than half a metre above the ear is not read as overhead.
        const double minimumDrop = 0.5;
        // The ear and four points a metre away along X and Y.
        ReadOnlySpan<(double DX, double DY)> offsets = [(0.0, 0.0), (-1.0, 0.0), (1.0, 0.0), (0.0, -1.0), (0.0, 1.0)];
        float nearness = 0f;
        foreach ((double dx, double dy) in offsets)
        {
            float surface = shelter.SurfaceOver(earMetres.X + dx, earMetres.Y + dy);
            // Negative infinity means no surface there; that point adds nothing but still counts
            // in the average.
            if (float.IsNegativeInfinity(surface))
            {
                continue;
            }

            double drop = surface - earMetres.Z;
            if (drop <= minimumDrop || drop >= 100.0)
            {
                // Too close to count as overhead, or too far above to matter.
                continue;
            }

            // Between 3 and 25 metres the weight falls linearly: a drop of 14 m gives (25 - 14) /
            // 22 = 0.5.
            nearness += drop <= RoofNearMetres
                ? 1f
                : (float)Math.Clamp((RoofFadeMetres - drop) / (RoofFadeMetres - RoofNearMetres), 0.0, 1.0);
        }

        // Always divided by five, so a roof over the ear alone reads 0.2.
        return nearness / offsets.Length;
    }

    // A Fibonacci sphere: directions spread evenly over the whole sphere.
    static Vector3f[] BuildRayDirections(int count)
    {
        var rays = new Vector3f[count];
        // The golden angle, about 2.4 radians, so consecutive rays never line up.
        double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
        for (int index = 0; index < count; index++)
        {
            // Heights step evenly from just under 1 to just over -1: four rays give 0.75, 0.25,
            // -0.25, -0.75. This height becomes the Z component.
            double y = 1.0 - (((2.0 * index) + 1.0) / count);
            double radius = Math.Sqrt(Math.Max(0.0, 1.0 - (y * y)));
            double theta = golden * index;
            rays[index] = new Vector3f(
                (float)(Math.Cos(theta) * radius),
                (float)(Math.Sin(theta) * radius),
                (float)y);
        }

        return rays;
    }
}
