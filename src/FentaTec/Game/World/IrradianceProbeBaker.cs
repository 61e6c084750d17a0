using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;

namespace FentaTec.Game.World;

/// <summary>
/// Bakes a level's sun lighting into a level-wide <see cref="IrradianceVolume"/>.
/// </summary>
/// <remarks>
/// <para>
/// The probes form a regular grid over the level's footprint. From each probe
/// the bake casts <see cref="RaysPerProbe"/> rays across the full sphere, reads
/// what each one hits, and projects the result onto the first two spherical
/// harmonic bands of the <see cref="IrradianceVolume"/>.
/// </para>
/// <para>
/// A ray that hits nothing within <see cref="MaxTraceMetres"/> contributes
/// white. A ray that hits something contributes the ground albedo times an
/// occluder term that fades with distance. That term is boosted by
/// <see cref="SunlitBounce"/> when the hit point sees the sun. From the second
/// pass on, the previous pass's irradiance at the hit point is added.
/// </para>
/// </remarks>
public static class IrradianceProbeBaker
{
    private const string LogCategory = "GI";

    /// <summary>The number of rays cast from each probe.</summary>
    public const int RaysPerProbe = 64;

    /// <summary>
    /// The number of bake passes; every pass after the first feeds the previous
    /// pass's irradiance back in at the hit points.
    /// </summary>
    public const int Bounces = 5;

    /// <summary>The farthest a probe looks, in metres.</summary>
    public const float MaxTraceMetres = 30f;

    /// <summary>
    /// The most probes one volume will hold; a bound, not a target.
    /// </summary>
    /// <remarks>
    /// Where a level's footprint would need more, the spacing is doubled until
    /// the grid fits.
    /// </remarks>
    public const int MaxProbes = 150_000;

    /// <summary>
    /// How far above <see cref="WorldScene.GroundHeight"/> the probe grid reaches, in metres.
    /// </summary>
    public const double VerticalReachMetres = 40.0;

    /// <summary>
    /// The factor a hit's occluder term is multiplied by when the hit point sees the sun.
    /// </summary>
    private const float SunlitBounce = 3.5f;

    /// <summary>
    /// The band-0 spherical harmonic constant; also the scale on the previous
    /// pass's irradiance fed back at a hit.
    /// </summary>
    private const float IndirectFeedbackScale = 0.282095f;

    /// <summary>Roughly how many snapshots each bounce pass publishes while it runs.</summary>
    private const int PublishesPerPass = 24;

    /// <summary>The sun ray's origin bias along the hit normal, in fixed-point units (1/64 m).</summary>
    private const double SunBiasInUnits = 1.0 * 64.0;

    /// <summary>
    /// Bakes a level's probe volume, yielding between work slices and passing the
    /// result to <paramref name="done"/> on the slice that finishes it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="done"/> receives null when the level has no placements,
    /// when <paramref name="spacing"/> is not positive, or when the level's
    /// bounds give no room for a probe volume.
    /// </para>
    /// <para>
    /// <paramref name="onBouncePass"/> receives copies of the volume while a
    /// pass runs and once each pass has finished.
    /// </para>
    /// <para>
    /// <paramref name="logger"/> receives the level's measured footprint
    /// ("N probes (XxYxZ) at N.N m spacing") and a line when the bake completes.
    /// </para>
    /// </remarks>
    public static IEnumerable<bool> Bake(
        WorldScene scene,
        WorldRayCast cast,
        Vector3f sunDirection,
        float spacing,
        Vector3f groundAlbedo,
        IFentaTecLogger? logger,
        Action<IrradianceVolume>? onBouncePass,
        IWorkScheduler work,
        Action<IrradianceVolume?> done,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(cast);
        ArgumentNullException.ThrowIfNull(work);
        ArgumentNullException.ThrowIfNull(done);

        return BakeSlices(scene, cast, sunDirection, spacing, groundAlbedo,
            logger ?? NullLogger.Instance, onBouncePass, work, done,
            cancellationToken);
    }

    private static IEnumerable<bool> BakeSlices(
        WorldScene scene,
        WorldRayCast cast,
        Vector3f sunDirection,
        float spacing,
        Vector3f groundAlbedo,
        IFentaTecLogger log,
        Action<IrradianceVolume>? onBouncePass,
        IWorkScheduler work,
        Action<IrradianceVolume?> done,
        CancellationToken cancellationToken)
    {
        // One batch shared by every pass; each pass resets its own state on it
        // before the rows are traced.
        var batch = new BakeBatch
        {
            Work = work, Cast = cast, SunDirection = sunDirection,
            GroundAlbedo = groundAlbedo, OnBouncePass = onBouncePass,
        };

        // A zero or negative spacing would make the grid counts in TryMeasure meaningless, so it
        // is rejected before measuring.
        if (scene.Placements.Count == 0 || spacing <= 0f)
        {
            done(null);
            yield break;
        }

        if (!TryMeasure(scene, ref spacing, out var origin, out batch.CountX,
                out batch.CountY, out var countZ))
        {
            log.Warning(LogCategory,
                "The level's bounds gave no room for a probe volume.");
            done(null);
            yield break;
        }

        batch.Volume = new IrradianceVolume(origin, spacing, batch.CountX,
            batch.CountY, countZ);
        batch.Directions = FibonacciSphere(RaysPerProbe);
        log.Information(LogCategory, $"Baking {batch.Volume.ProbeCount} probes " +
            $"({batch.CountX}x{batch.CountY}x{countZ}) at {spacing:0.#} m spacing.");

        // Leave one core for the render thread and the OS.
        var workers = Math.Max(1, Environment.ProcessorCount - 1);

        for (var bounce = 0; bounce < Math.Max(Bounces, 1); bounce++)
        {
            // Every pass after the first reads a snapshot of the volume as the
            // previous pass left it.
            batch.Previous = bounce != 0 ? batch.Volume.Clone() : null;
            // RowsDone is reset each pass so the publish cadence restarts with every bounce.
            batch.RowsDone = 0;
            // With 240 rows this publishes every 10 rows, about 24 times per pass; fewer than 24
            // rows still publishes every row.
            batch.PublishEvery = Math.Max(1,
                batch.CountY * countZ / PublishesPerPass);

            // One work item is one row along X; there are CountY * countZ rows, and each row index
            // maps back to a (Y, Z) pair in TraceRow.
            foreach (var step in Stepping.Range(work, batch.CountY * countZ,
                workers, batch.TraceRow, cancellationToken))
            {
                // Each step is yielded to the caller so the bake can be spread across frames
                // between slices.
                yield return step;
            }

            // A snapshot of the finished pass.
            batch.OnBouncePass?.Invoke(batch.Volume.Clone());
        }

        log.Information(LogCategory, $"Probe bake complete ({Bounces} bounce(s)).");
        done(batch.Volume);
    }

    /// <summary>
    /// Sizes the probe grid over the level's geometry, doubling the spacing until it
    /// fits <see cref="MaxProbes"/>.
    /// </summary>
    private static bool TryMeasure(
        WorldScene scene,
        ref float spacing,
        out Vector3f origin,
        out int countX,
        out int countY,
        out int countZ)
    {
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;

        // The horizontal bounds come from where the placements stand.
        foreach (var placement in scene.Placements)
        {
            minX = Math.Min(minX, placement.Position.X);
            minY = Math.Min(minY, placement.Position.Y);
            maxX = Math.Max(maxX, placement.Position.X);
            maxY = Math.Max(maxY, placement.Position.Y);
        }

        var groundZ = (double)scene.GroundHeight;
        // The grid starts two spacings below the ground so that probes near the surface have
        // neighbours beneath it to interpolate with.
        var minZ = groundZ - spacing * 2.0;
        var maxZ = groundZ + VerticalReachMetres;

        // The +1 puts a probe on both edges; placements spanning 0..10 m at 2 m spacing give
        // ceil(5) + 1 = 6 probes along X.
        countX = (int)Math.Ceiling((maxX - minX) / spacing) + 1;
        countY = (int)Math.Ceiling((maxY - minY) / spacing) + 1;
        countZ = (int)Math.Ceiling((maxZ - minZ) / spacing) + 1;

        // The product is taken in long so that a huge footprint cannot overflow int before it is
        // compared with MaxProbes.
        while ((long)countX * countY * countZ > MaxProbes)
        {
            // Doubling roughly halves each count, so the probe total falls about eightfold per
            // step; e.g. 200x200x10 at 1 m becomes 100x100x5 at 2 m.
            spacing *= 2f;
            countX = (int)Math.Ceiling((maxX - minX) / spacing) + 1;
            countY = (int)Math.Ceiling((maxY - minY) / spacing) + 1;
            countZ = (int)Math.Ceiling((maxZ - minZ) / spacing) + 1;
        }

        origin = new Vector3f((float)minX, (float)minY, (float)minZ);
        // With at least one placement every count is at least one, so failure here only comes from
        // non-finite bounds or spacing.
        return countX >= 1 && countY >= 1 && countZ >= 1;
    }

    /// <summary>
    /// Integrates one probe: traces every direction, projects the hits, scales for
    /// the quadrature weight.
    /// </summary>
    private static void TraceProbe(
        IrradianceVolume volume,
        Vector3f position,
        Vector3f[] directions,
        WorldRayCast cast,
        Vector3f sunDirection,
        Vector3f groundAlbedo,
        int probe,
        Span<float> coefficients,
        IrradianceVolume? previous)
    {
        coefficients.Clear();

        // Positions are in metres and the ray cast works in fixed-point units, so 1 m becomes 4096
        // units; hit distances and positions are divided back by PointStride below.
        var origin = new Vector3d(position.X * PointStride, position.Y * PointStride,
            position.Z * PointStride);
        const double traceMetres = MaxTraceMetres * PointStride;
        var distanceSum = 0f;
        var distanceSquaredSum = 0f;
        // A zero-length sun direction gives no sun boost, and the second cast per hit is skipped
        // entirely.
        var sunBounce = sunDirection.LengthSquared > 1e-6f ? SunlitBounce : 0f;

        foreach (var direction in directions)
        {
            // The full sphere, out to the trace distance.
            var end = new Vector3d(origin.X + direction.X * traceMetres,
                origin.Y + direction.Y * traceMetres,
                origin.Z + direction.Z * traceMetres);

            Vector3f value;
            float travelled;
            if (cast(origin, end, out var hit))
            {
                // With 30 m of reach, a hit at 12 m gives an occluder term of 1 - 12/30 = 0.6, and
                // a hit at the trace limit gives 0.
                travelled = (float)(hit.Distance / PointStride);
                var occluder = 1f - travelled / MaxTraceMetres;

                if (sunBounce > 0f)
                {
                    // Starting the sun ray at the hit point itself could report the surface it
                    // started on; the bias moves the origin one unit of 1/64 m (64 fixed-point
                    // units) off the surface along the normal.
                    var biased = new Vector3d(
                        hit.Position.X + hit.Normal.X * SunBiasInUnits,
                        hit.Position.Y + hit.Normal.Y * SunBiasInUnits,
                        hit.Position.Z + hit.Normal.Z * SunBiasInUnits);
                    var toSun = new Vector3d(biased.X + sunDirection.X * traceMetres,
                        biased.Y + sunDirection.Y * traceMetres,
                        biased.Z + sunDirection.Z * traceMetres);
                    // Anything between the hit and the sun withholds the boost.
                    if (!cast(biased, toSun, out _))
                    {
                        occluder *= sunBounce;
                    }
                }

                // The previous pass's irradiance at the hit, sampled just off
                // the surface along its normal.
                var indirect = default(Vector3f);
                if (previous is not null)
                {
                    // The lift is in metres, the same 1/64 m as the sun bias, so the sample point
                    // sits just in front of the surface rather than inside it.
                    const float lift = 1f / 64f;
                    var lifted = new Vector3f(
                        (float)(hit.Position.X / PointStride) + hit.Normal.X * lift,
                        (float)(hit.Position.Y / PointStride) + hit.Normal.Y * lift,
                        (float)(hit.Position.Z / PointStride) + hit.Normal.Z * lift);
                    indirect = previous.SampleIrradiance(lifted, hit.Normal)
                        * IndirectFeedbackScale;
                }

                value = new Vector3f(
                    groundAlbedo.X * (occluder + indirect.X),
                    groundAlbedo.Y * (occluder + indirect.Y),
                    groundAlbedo.Z * (occluder + indirect.Z));
            }
            else
            {
                travelled = MaxTraceMetres;
                value = new Vector3f(1f, 1f, 1f);
            }

            distanceSum += travelled;
            distanceSquaredSum += travelled * travelled;

            Project(coefficients, direction, value);
        }

        // A single-term monte-carlo estimate: weight each direction by the sphere's
        // area over the count, and the integral is the mean.
        var weight = 4f * MathF.PI / directions.Length;
        for (var i = 0; i < coefficients.Length; i++)
        {
            coefficients[i] *= weight;
        }

        // Mean hit distance and mean squared distance are stored alongside the coefficients; a
        // miss counts as the full 30 m.
        volume.SetProbe(probe, coefficients, distanceSum / directions.Length,
            distanceSquaredSum / directions.Length);
    }

    /// <summary>
    /// Projects one directional sample onto the first two bands, for each colour
    /// channel.
    /// </summary>
    private static void Project(
        Span<float> coefficients,
        Vector3f direction,
        Vector3f value)
    {
        // Y0 and the three Y1 lobes.
        ReadOnlySpan<float> basis =
        [
            IndirectFeedbackScale,
            0.488603f * direction.X,
            0.488603f * direction.Y,
            0.488603f * direction.Z,
        ];

        for (var channel = 0; channel < 3; channel++)
        {
            var sample = channel switch
            {
                0 => value.X,
                1 => value.Y,
                _ => value.Z,
            };

            for (var term = 0; term < basis.Length; term++)
            {
                // Coefficients are laid out as four terms per channel, R at 0..3, G at 4..7 and B
                // at 8..11, which is why each row allocates twelve floats.
                coefficients[channel * 4 + term] += basis[term] * sample;
            }
        }
    }

    /// <summary>
    /// <paramref name="count"/> directions spread evenly over the sphere, by the
    /// Fibonacci lattice.
    /// </summary>
    /// <remarks>
    /// Deterministic and independent of the level.
    /// </remarks>
    public static Vector3f[] FibonacciSphere(int count)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);

        var points = new Vector3f[count];
        // This is the golden angle in radians, about 2.39995, which keeps successive points from
        // lining up.
        var golden = MathF.PI * (3f - MathF.Sqrt(5f));

        for (var i = 0; i < count; i++)
        {
            // Offsetting by a half step keeps z strictly inside (-1, 1), so no direction sits
            // exactly on a pole; with count = 1 the single direction is z = 0.
            var z = 1f - (2f * i + 1f) / count;
            // Clamping at zero keeps rounding on 1 - z² from handing Sqrt a tiny negative number.
            var radius = MathF.Sqrt(MathF.Max(1f - z * z, 0f));
            var angle = golden * i;

            points[i] = new Vector3f(MathF.Cos(angle) * radius,
                MathF.Sin(angle) * radius, z);
        }

        return points;
    }

    /// <summary>One metre, in fixed-point units.</summary>
    private const double PointStride = 4096.0;

    /// <summary>
    /// One bake batch: the slice enumeration's whole working context, shared by
    /// every bounce pass.
    /// </summary>
    private sealed class BakeBatch
    {
        public IWorkScheduler Work = null!;
        public WorldRayCast Cast = null!;
        public IrradianceVolume Volume = null!;

        public Vector3f SunDirection;
        public Vector3f GroundAlbedo;
        public Vector3f[] Directions = null!;
        public int CountX, CountY;
        public Action<IrradianceVolume>? OnBouncePass;

        /// <summary>The previous pass's finished volume, read by every worker.</summary>
        public IrradianceVolume? Previous;

        public int RowsDone;
        public int PublishEvery;

        /// <summary>
        /// Traces one row of probes along X and publishes a snapshot every
        /// <see cref="PublishEvery"/> finished rows.
        /// </summary>
        public void TraceRow(int row)
        {
            // Concurrent workers run below normal priority.
            if (Work.IsConcurrent
                && Thread.CurrentThread.Priority == ThreadPriority.Normal)
            {
                // Priority stays lowered on the worker thread after the row ends; the check avoids
                // resetting a thread that already runs at another priority.
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            }

            // Rows are ordered Y-fastest: with CountY = 8, row 19 is Z = 2, Y = 3.
            var probeZ = row / CountY;
            var probeY = row % CountY;
            // Each row gets its own scratch buffer, since rows run concurrently on different
            // workers.
            var coefficients = new float[12];
            for (var probeX = 0; probeX < CountX; probeX++)
            {
                TraceProbe(Volume, Volume.PositionOf(probeX, probeY, probeZ),
                    Directions, Cast, SunDirection, GroundAlbedo,
                    Volume.IndexOf(probeX, probeY, probeZ), coefficients,
                    Previous);
            }

            // The counter is incremented atomically because rows finish on several workers at
            // once, and exactly one worker sees each multiple of PublishEvery.
            if (OnBouncePass != null
                && Interlocked.Increment(ref RowsDone) % PublishEvery == 0)
            {
                OnBouncePass(Volume.Clone());
            }
        }
    }
}
