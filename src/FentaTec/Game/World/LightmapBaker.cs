using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Engine.Resources;
using FentaTec.Formats.Textures;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// The lightmap bake. Direct shadows and the sky term run here, spread in texel blocks over the work scheduler,
/// consulting the same ray-cast world the walking view uses so the two never shadow differently.
/// </summary>
public static class LightmapBaker
{
    /// <summary>
    /// Lifts a texel's ray origin off the surface it was baked for, along the surface normal, in world units.
    /// </summary>
    internal const double RayBiasUnits = 96.0;

    /// <summary>
    /// Sun and sky rays reach this far from the texel; geometry beyond it never occludes.
    /// </summary>
    internal const float RayReachMetres = 60f;

    public static IReadOnlyList<LightmapTarget> EnumerateTargets(WorldScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        var targets = new List<LightmapTarget>();

        for (var placementIndex = 0; placementIndex < scene.Placements.Count; placementIndex++)
        {
            var placement = scene.Placements[placementIndex];
            var model = placement.Model;

            // A model with no packed lightmap, or one this placement declined at load, has nothing to
            // rasterise into.
            if (model.LightmapPages.Count == 0 || placement.LightmapIndex < 0)
            {
                continue;
            }

            var vertices = model.Vertices;
            for (var recordIndex = 0; recordIndex < model.DrawRecords.Count; recordIndex++)
            {
                var record = model.DrawRecords[recordIndex];
                // A record whose page index is out of range for the model, or whose page is empty,
                // is skipped rather than rasterised, so every target has a real page size.
                if (record.LightmapPage < 0 ||
                    record.LightmapPage >= model.LightmapPages.Count)
                {
                    continue;
                }

                var page = model.LightmapPages[record.LightmapPage];
                if (page.Width <= 0 || page.Height <= 0)
                {
                    continue;
                }

                var target = new LightmapTarget(placementIndex, recordIndex, record.LightmapPage, page.Width, page.Height);
                LightmapRasteriser.RasteriseRecord(placement, vertices, record, target);
                targets.Add(target);
            }
        }

        return targets;
    }

    /// <summary>
    /// Fills each target's direct and sky channels. The work is split into texel blocks across all targets,
    /// so one step covers one block.
    /// </summary>
    public static IEnumerable<bool> BakeDirectAndSky(
        IReadOnlyList<LightmapTarget> targets,
        WorldRayCast cast,
        Vector3f sunDirection,
        Vector3f sunColour,
        Vector3f skyColour,
        int hemisphereRays,
        IWorkScheduler work,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(cast);
        ArgumentNullException.ThrowIfNull(work);

        // At least one ray is always cast, so a zero or negative count cannot divide the open
        // fraction by zero.
        var hemisphere = CosineHemisphere(Math.Max(hemisphereRays, 1));
        // A near-zero sun vector means no sun: the direct term stays zero and only the sky lights
        // the texel.
        var hasSun = sunDirection.X * sunDirection.X + sunDirection.Y * sunDirection.Y + sunDirection.Z * sunDirection.Z > 1e-6f;
        var blocks = LightmapTexelBlock.Of(targets);

        return Stepping.Range(
            work,
            blocks.Length,
            Parallelism,
            block =>
            {
                // Called at the start of every block because blocks can land on any worker thread.
                LowerPriority(work);

                var unit = blocks[block];
                var target = targets[unit.Target];
                for (var t = unit.From; t < unit.To; t++)
                {
                    // Checked per texel so a cancel stops a long block promptly, leaving the rest
                    // of its texels unwritten.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    var texel = target.Texels[t];
                    if (!texel.IsCovered)
                    {
                        continue;
                    }

                    var (direct, radiance) = ShadeTexel(
                        texel,
                        cast,
                        hasSun,
                        sunDirection,
                        sunColour,
                        skyColour,
                        hemisphere);
                    target.Direct[t] = direct;
                    target.Radiance[t] = radiance;
                }
            },
            cancellationToken);
    }

    /// <summary>All cores but one, leaving one to the frame.</summary>
    internal static int Parallelism => Math.Max(1, Environment.ProcessorCount - 1);

    /// <summary>
    /// Lets a worker-backed bake yield the cores to the frame while it runs, and does nothing for the
    /// synchronous scheduler, which is the path that already has them.
    /// </summary>
    internal static void LowerPriority(IWorkScheduler work)
    {
        // Only a thread still at Normal is lowered, so a thread already set to another priority is
        // left as it is.
        if (work.IsConcurrent &&
            System.Threading.Thread.CurrentThread.Priority == System.Threading.ThreadPriority.Normal)
        {
            System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
        }
    }

    private static (Vector3f Direct, Vector3f Radiance) ShadeTexel(
        LightmapTexel texel,
        WorldRayCast cast,
        bool hasSun,
        Vector3f sunDirection,
        Vector3f sunColour,
        Vector3f skyColour,
        Vector3f[] hemisphere)
    {
        // Step off the surface along its own normal before casting, so a ray does not start inside the
        // geometry it is supposed to lift off.
        var origin = new Vector3d(
            texel.WorldPosition.X * 4096.0 + texel.Normal.X * RayBiasUnits,
            texel.WorldPosition.Y * 4096.0 + texel.Normal.Y * RayBiasUnits,
            texel.WorldPosition.Z * 4096.0 + texel.Normal.Z * RayBiasUnits);
        // 60 m times 4096 gives 245760 world units of reach.
        const double reach = RayReachMetres * 4096.0;

        var direct = default(Vector3f);
        if (hasSun)
        {
            var facing = texel.Normal.X * sunDirection.X + texel.Normal.Y * sunDirection.Y + texel.Normal.Z * sunDirection.Z;
            // Only surfaces facing the sun get direct light, scaled by the cosine; back faces skip
            // the shadow ray entirely.
            if (facing > 0f)
            {
                var towardSun = new Vector3d(
                    origin.X + sunDirection.X * reach,
                    origin.Y + sunDirection.Y * reach,
                    origin.Z + sunDirection.Z * reach);
                if (!cast(origin, towardSun, out _))
                {
                    direct = new Vector3f(
                        sunColour.X * facing,
                        sunColour.Y * facing,
                        sunColour.Z * facing);
                }
            }
        }

        // A fixed hemisphere aligned to the texel rather than a random one per texel: the sample pattern is the
        // same on every texel and every run, so there is nothing to flicker and the result is reproducible.
        var (tangent, binormal) = TangentFrame(texel.Normal);
        var open = 0;
        for (var sample = 0; sample < hemisphere.Length; sample++)
        {
            var local = hemisphere[sample];
            var direction = new Vector3f(
                tangent.X * local.X + binormal.X * local.Y + texel.Normal.X * local.Z,
                tangent.Y * local.X + binormal.Y * local.Y + texel.Normal.Y * local.Z,
                tangent.Z * local.X + binormal.Z * local.Y + texel.Normal.Z * local.Z);
            var towards = new Vector3d(
                origin.X + direction.X * reach,
                origin.Y + direction.Y * reach,
                origin.Z + direction.Z * reach);
            if (!cast(origin, towards, out _))
            {
                open++;
            }
        }

        // Fraction of hemisphere rays that escaped, e.g. 48 open of 64 gives 0.75 of the sky
        // colour added on top of the direct term.
        var unoccluded = (float)open / hemisphere.Length;
        var radiance = new Vector3f(
            direct.X + skyColour.X * unoccluded,
            direct.Y + skyColour.Y * unoccluded,
            direct.Z + skyColour.Z * unoccluded);
        return (direct, radiance);
    }

    internal static (Vector3f Tangent, Vector3f Binormal) TangentFrame(Vector3f normal)
    {
        // The helper axis is switched when the normal is close to Z, so the cross product never
        // collapses towards zero length.
        var helper = MathF.Abs(normal.Z) < 0.9f ? new Vector3f(0f, 0f, 1f) : new Vector3f(1f, 0f, 0f);
        var tangent = Vector3f.Cross(helper, normal).NormalizedOr(Vector3f.UnitZ);
        return (tangent, Vector3f.Cross(normal, tangent));
    }

    /// <summary>
    /// Cosine-weighted hemisphere samples around +Z via Fibonacci spiral, so the average approximates
    /// irradiance rather than radiance.
    /// </summary>
    internal static Vector3f[] CosineHemisphere(int count)
    {
        var samples = new Vector3f[count];
        var golden = MathF.PI * (3f - MathF.Sqrt(5f));
        for (var i = 0; i < count; i++)
        {
            // Heights sit at slot centres, e.g. with 4 samples z runs 0.125, 0.375, 0.625, 0.875;
            // the radius is sqrt(z) and the third component sqrt(1 - z), so the vector is unit
            // length.
            var z = (i + 0.5f) / count;
            var radius = MathF.Sqrt(z);
            var theta = golden * i;
            // Clamped at zero so float rounding near z = 1 cannot take the square root of a
            // negative.
            var sinTheta = MathF.Sqrt(MathF.Max(1f - z, 0f));
            samples[i] = new Vector3f(
                MathF.Cos(theta) * radius,
                MathF.Sin(theta) * radius,
                sinTheta);
        }

        return samples;
    }

    /// <summary>
    /// Walks each record built the same way the rasteriser walks it, so a world-space ray from the scene can be
    /// traced against exactly what the bake treats as occluding.
    /// </summary>
    public static LightmapTriangle[] BuildTriangles(
        WorldScene scene,
        IReadOnlyList<LightmapTarget> targets,
        ResourceRegistry? resources = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(targets);

        var triangles = new List<LightmapTriangle>();
        var cache = new Dictionary<string, Vector3f>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < targets.Count; i++)
        {
            var target = targets[i];
            var placement = scene.Placements[target.PlacementIndex];
            var model = placement.Model;
            var record = model.DrawRecords[target.RecordIndex];
            var vertices = model.Vertices;
            var indices = record.Indices.Span;
            var albedo = ResolveAlbedo(placement, record, resources, cache);

            // Reads whole triangles only; one or two trailing indices that do not make a full
            // triangle are ignored.
            for (var t = 0; t + 2 < indices.Length; t += 3)
            {
                var a = LightmapRasteriser.ResolveVertex(vertices, record, indices[t]);
                var b = LightmapRasteriser.ResolveVertex(vertices, record, indices[t + 1]);
                var c = LightmapRasteriser.ResolveVertex(vertices, record, indices[t + 2]);

                triangles.Add(new LightmapTriangle(
                    LightmapRasteriser.ToWorldMetres(placement, a.Position),
                    LightmapRasteriser.ToWorldMetres(placement, b.Position),
                    LightmapRasteriser.ToWorldMetres(placement, c.Position),
                    i,
                    a.LightmapU,
                    a.LightmapV,
                    b.LightmapU,
                    b.LightmapV,
                    c.LightmapU,
                    c.LightmapV,
                    albedo));
            }
        }

        return triangles.ToArray();
    }

    private static readonly Vector3f DefaultAlbedo = new(0.5f, 0.5f, 0.5f);

    private static Vector3f ResolveAlbedo(
        WorldPlacement placement,
        MefDrawRecord record,
        ResourceRegistry? resources,
        Dictionary<string, Vector3f> cache)
    {
        // Without resources, without a material slot, or with no texture name, a surface is mid
        // grey.
        if (resources is null ||
            record.MaterialSlot == ushort.MaxValue ||
            !placement.Pack.TryGetTextureName(placement.Instance, record.MaterialSlot, out var name))
        {
            return DefaultAlbedo;
        }

        if (cache.TryGetValue(name, out var cached))
        {
            return cached;
        }

        var colour = DefaultAlbedo;
        ReadOnlyMemory<byte> bytes = default;
        try
        {
            var path = LoadedPack.TextureResourceName(name);
            if (resources.TryLoad(path, out bytes) && bytes.Length >= 4 && TexFile.IsTexture(bytes.Span))
            {
                colour = MeanColour(TexFile.LoadLevelZero(bytes.Span));
            }
        }
        catch (Exception exception) when (
            exception is System.IO.IOException
                or System.IO.InvalidDataException
                or ArgumentException)
        {
            // A texture that will not read is left as the grey default; it must not fail the bake.
        }

        // Failures are cached too, so a texture that will not read is tried only once per build.
        cache[name] = colour;
        return colour;
    }

    private static Vector3f MeanColour(TextureImage image)
    {
        var pixels = image.Pixels;
        var (width, height) = image.GetLevelSize(0);
        // Bounded by both the level size and the pixel buffer, so a mismatched image cannot read
        // past its pixels.
        var count = Math.Min(width * height, pixels.Length);
        if (count <= 0)
        {
            return DefaultAlbedo;
        }

        double r = 0, g = 0, b = 0;
        for (var i = 0; i < count; i++)
        {
            var pixel = pixels[i];
            // Averaged in linear light, not in sRGB, so the mean matches the energy the surface
            // reflects.
            r += SrgbCurve.ToLinear(pixel.R);
            g += SrgbCurve.ToLinear(pixel.G);
            b += SrgbCurve.ToLinear(pixel.B);
        }

        return new Vector3f((float)(r / count), (float)(g / count), (float)(b / count));
    }

    /// <summary>
    /// Adds the light shining back off the surfaces that already carry the sun, for <paramref name="passes"/>
    /// bounces, traced against the triangle BVH.
    /// </summary>
    public static IEnumerable<bool> BakeBounces(
        IReadOnlyList<LightmapTarget> targets,
        LightmapTriangle[] triangles,
        LightmapBvh bvh,
        Vector3f skyColour,
        int passes,
        int hemisphereRays,
        IWorkScheduler work,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(triangles);
        ArgumentNullException.ThrowIfNull(bvh);
        ArgumentNullException.ThrowIfNull(work);

        return LightmapBounceBaker.BounceSlices(
            targets,
            triangles,
            bvh,
            skyColour,
            passes,
            hemisphereRays,
            work,
            cancellationToken);
    }

    /// <summary>
    /// Smooths each target's baked lighting, weighting neighbouring texels by their distance and by how alike
    /// their normals are. Run just before the maps are composed.
    /// </summary>
    public static IEnumerable<bool> Denoise(
        IReadOnlyList<LightmapTarget> targets,
        IWorkScheduler work,
        int iterations = 4,
        float positionSigmaMetres = 0.35f,
        float normalPower = 48f,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(work);

        // One unit per target; targets are independent of each other.
        return Stepping.Range(
            work,
            iterations > 0 ? targets.Count : 0,
            Parallelism,
            t => LightmapDenoiser.DenoiseTarget(targets[t], iterations, positionSigmaMetres, normalPower),
            cancellationToken);
    }

    /// <summary>
    /// A bake target's surface normals as a BGRA tile, each component remapped from [-1, 1] to [0, 1], with
    /// uncovered texels black. This is the target's CPU buffer, not a GPU readback, so it exercises the bake
    /// independently of the GPU upload.
    /// </summary>
    public static void DumpTargetNormals(LightmapTarget target, Span<Bgra32> destination)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (destination.Length < target.Texels.Length)
        {
            throw new ArgumentException(
                $"A {target.Width}x{target.Height} page needs {target.Texels.Length} pixels, got {destination.Length}.",
                nameof(destination));
        }

        for (var t = 0; t < target.Texels.Length; t++)
        {
            var texel = target.Texels[t];
            // Components are written B, G, R to suit the BGRA layout, so X lands in the red
            // channel.
            destination[t] = texel.IsCovered
                ? new Bgra32(Quantise(texel.Normal.Z * 0.5f + 0.5f),
                             Quantise(texel.Normal.Y * 0.5f + 0.5f),
                             Quantise(texel.Normal.X * 0.5f + 0.5f),
                             255)
                : new Bgra32(0, 0, 0, 255);
        }
    }

    /// <summary>
    /// A bake target's lighting, direct sun plus sky and bounced light, as BGRA scaled by
    /// <paramref name="exposure"/> and clipped. Reads straight off <see cref="LightmapTarget.Radiance"/>, so
    /// the dump exercises the bake rather than the GPU binding.
    /// </summary>
    public static void DumpTargetRadiance(LightmapTarget target, Span<Bgra32> destination, float exposure = 1f)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (destination.Length < target.Radiance.Length)
        {
            throw new ArgumentException(
                $"A {target.Width}x{target.Height} page needs {target.Radiance.Length} pixels, got {destination.Length}.",
                nameof(destination));
        }

        for (var t = 0; t < target.Radiance.Length; t++)
        {
            var radiance = target.Radiance[t];
            destination[t] = new Bgra32(
                Quantise(radiance.Z * exposure),
                Quantise(radiance.Y * exposure),
                Quantise(radiance.X * exposure),
                255);
        }
    }

    /// <summary>
    /// Rounds to nearest and clamps, so values above 1 saturate at 255 and negatives at 0; e.g. 0.5
    /// becomes 128.
    /// </summary>
    private static byte Quantise(float value)
        => (byte)Math.Clamp((int)MathF.Round(value * 255f), 0, 255);
}
