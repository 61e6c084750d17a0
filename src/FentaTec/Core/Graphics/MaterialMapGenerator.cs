using System;
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;

namespace FentaTec.Core.Graphics
{
    /// <summary>
    /// Derives material maps (normals, roughness, occlusion) from a terrain
    /// elevation field, and packs derived or authored maps into textures.
    /// </summary>
    public static class MaterialMapGenerator
    {
        /// <summary>
        /// Tuning of the field derivation.
        /// </summary>
        public readonly record struct Options(
            float NormalStrength = 1f, float Relief = 0.12f, float DetailBalance = 0.6f,
            float RoughnessRange = 0.4f, float OcclusionStrength = 1f, int OcclusionDirections = 8)
        {
            public static Options Default { get; } = new Options(1f, 0.12f, 0.6f, 0.4f, 1f, 8);
        }

        /// <summary>The derived maps at the patch's resolution.</summary>
        public sealed record Maps(
            int Width, int Height, float[] Elevation, float[] NormalX,
            float[] NormalY, float[] Roughness, float[] Occlusion);

        /// <summary>A source map already loaded, one per texture slot.</summary>
        public readonly record struct SourceMap(ReadOnlyMemory<Bgra32> Pixels, int Width);

        /// <summary>
        /// Derives the maps of a diffuse texture: its luminance, recentred on 0.5 with a spread of
        /// <see cref="Options.Relief"/>, is read as the elevation field the normals, roughness and
        /// occlusion are derived from.
        /// </summary>
        public static Maps Generate(ReadOnlySpan<Bgra32> pixels, int width, int height)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
            int count = width * height;
            if (pixels.Length < count)
                throw new ArgumentException($"A {width}x{height} map needs {count} pixels, got {pixels.Length}.", nameof(pixels));

            Options options = Options.Default;
            var elevation = new float[count];
            for (int i = 0; i < count; i++)
            {
                Bgra32 pixel = pixels[i];
                elevation[i] = (0.2126f * pixel.R + 0.7152f * pixel.G + 0.0722f * pixel.B) / 255f;
            }

            // A flat image has no spread to scale; it stays flat at 0.5.
            float mean = ElevationFilters.Sum(elevation) / count;
            float deviation = MathF.Sqrt(ElevationFilters.SumOfSquaredDeviations(elevation, mean) / count);
            ElevationFilters.Recentre(elevation, mean, deviation > 1e-6f ? options.Relief / deviation : 0f);

            var (normalX, normalY) = NormalDerivation.DeriveNormal(elevation, width, height, options);
            float[] roughness = DeriveRoughness(elevation, width, height, options);
            float[] occlusion = OcclusionDerivation.DeriveOcclusion(elevation, width, height, options);
            return new Maps(width, height, elevation, normalX, normalY, roughness, occlusion);
        }

        /// <summary>
        /// Pack derived detail maps into the destination texture.
        /// </summary>
        public static void PackDetail(Maps maps, Span<Bgra32> destination) =>
            MaterialMapPacking.PackDetail(maps, destination);

        /// <summary>
        /// Pack detail from authored normal and metallic-roughness maps, scaled
        /// by <paramref name="metallicFactor"/> and <paramref name="roughnessFactor"/>.
        /// </summary>
        public static void PackAuthoredDetail(
            SourceMap normal, SourceMap metallicRoughness,
            float metallicFactor, float roughnessFactor,
            Span<Bgra32> destination, int width, int height) =>
            MaterialMapPacking.PackAuthoredDetail(normal, metallicRoughness, metallicFactor, roughnessFactor, destination, width, height);

        /// <summary>
        /// Pack occlusion, roughness and metalness, with metalness taken from
        /// <paramref name="metallic"/>.
        /// </summary>
        public static void PackOcclusionRoughnessMetallic(Maps maps, Span<Bgra32> destination, float metallic = 0f) =>
            MaterialMapPacking.PackOcclusionRoughnessMetallic(maps, destination, metallic);

        /// <summary>
        /// Pack a single greyscale channel.
        /// </summary>
        public static void PackGreyscale(ReadOnlySpan<float> values, Span<Bgra32> destination) =>
            MaterialMapPacking.PackGreyscale(values, destination);

        /// <summary>
        /// Pack the derived normal map.
        /// </summary>
        public static void PackNormal(Maps maps, Span<Bgra32> destination) =>
            MaterialMapPacking.PackNormal(maps, destination);

        /// <summary>
        /// Roughness from local relief: the local variance of elevation, taken
        /// from box-blurred first and second moments, maps to roughness within
        /// the configured range. The blur radius scales with the map size.
        /// </summary>
        private static float[] DeriveRoughness(float[] elevation, int width, int height, Options options)
        {
            int count = width * height;
            var roughness = new float[count];
            float range = Math.Clamp(options.RoughnessRange, 0f, 1f);
            // Radius is a twelfth of the shorter side, held between 2 and 8: a 64-texel side gives
            // 5, a 256-texel side gives 8.
            int radius = Math.Clamp(Math.Min(width, height) / 12, 2, 8);
            // Rented arrays may be longer than count, so every use is sliced to count.
            float[] squared = ArrayPool<float>.Shared.Rent(count);
            ElevationFilters.SquareInto(elevation, squared.AsSpan(0, count));
            float[] meanElevation = ArrayPool<float>.Shared.Rent(count);
            float[] meanSquares = ArrayPool<float>.Shared.Rent(count);
            ElevationFilters.Blur(elevation, width, height, radius, passes: 3, meanElevation.AsSpan(0, count));
            ElevationFilters.Blur(squared.AsSpan(0, count), width, height, radius, passes: 3, meanSquares.AsSpan(0, count));
            RoughnessFromVariance(meanElevation.AsSpan(0, count), meanSquares.AsSpan(0, count), range, roughness);
            // The arrays go back only on normal return; an exception in the filters leaves them
            // rented.
            ArrayPool<float>.Shared.Return(meanSquares);
            ArrayPool<float>.Shared.Return(meanElevation);
            ArrayPool<float>.Shared.Return(squared);
            return roughness;
        }

        private static void RoughnessFromVariance(
            ReadOnlySpan<float> localMean, ReadOnlySpan<float> localMeanOfSquares, float range, Span<float> roughness)
        {
            int i = 0;
            // The vector loop handles whole blocks of Vector<float>.Count; the scalar loop below
            // finishes the rest or does all of it without acceleration.
            if (Vector<float>.IsSupported && Vector.IsHardwareAccelerated)
            {
                var zero = Vector<float>.Zero;
                var one = Vector<float>.One;
                var slopeGain = new Vector<float>(5f);
                var roughGain = new Vector<float>(2f);
                var rangeVector = new Vector<float>(range);
                for (; i <= roughness.Length - Vector<float>.Count; i += Vector<float>.Count)
                {
                    var mean = Vector.Create(localMean[i..]);
                    // Variance is E[h²] - E[h]²; rounding can push it slightly negative, hence the
                    // Max with zero before the square root.
                    var variance = Vector.Create(localMeanOfSquares[i..]) - (mean * mean);
                    var slope = Vector.Min(Vector.SquareRoot(Vector.Max(variance, zero)) * slopeGain, one);
                    (one + (((slope * roughGain) - one) * rangeVector)).CopyTo(roughness[i..]);
                }
            }
            for (; i < roughness.Length; i++)
            {
                float mean = localMean[i];
                // The local standard deviation is scaled by 5 and capped at 1, so a deviation of
                // 0.2 or more counts as full slope.
                float slope = Math.Min(MathF.Sqrt(MathF.Max(localMeanOfSquares[i] - (mean * mean), 0f)) * 5f, 1f);
                // Roughness is 1 - range on flat ground and 1 + range at full slope; with the
                // default range of 0.4 it spans 0.6 to 1.4, because this does not clamp to 1.
                roughness[i] = 1f + ((slope * 2f) - 1f) * range;
            }
        }
    }
}
