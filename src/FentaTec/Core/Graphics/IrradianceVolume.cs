using System;
using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;

namespace FentaTec.Core.Graphics
{
    /// <summary>
    /// A regular 3D grid of irradiance probes that lit geometry blends between.
    /// Each probe stores a linear projection per colour channel and two
    /// distance moments.
    /// </summary>
    public sealed class IrradianceVolume
    {
        /// <summary>Four linear coefficients (value, x, y, z) per colour channel.</summary>
        public const int CoefficientsPerProbe = 12;

        /// <summary>
        /// Laid out probe by probe in IndexOf order, twelve floats each: channel 0 in slots 0-3,
        /// channel 1 in 4-7, channel 2 in 8-11, each as value then x, y, z.
        /// </summary>
        private readonly float[] _coefficients;
        /// <summary>
        /// Two floats per probe in the same order: mean distance at probe*2, mean squared distance
        /// at probe*2+1.
        /// </summary>
        private readonly float[] _distances;

        public IrradianceVolume(Vector3f origin, float spacing, int countX, int countY, int countZ)
        {
            // At least one probe per axis, so CountX - 1 and the like are never negative when
            // sampling clamps indices.
            ArgumentOutOfRangeException.ThrowIfLessThan(countX, 1);
            ArgumentOutOfRangeException.ThrowIfLessThan(countY, 1);
            ArgumentOutOfRangeException.ThrowIfLessThan(countZ, 1);
            // Spacing divides world offsets in SampleIrradiance, so zero or negative would give
            // infinities or a flipped grid.
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(spacing, 0f);
            Origin = origin;
            Spacing = spacing;
            CountX = countX;
            CountY = countY;
            CountZ = countZ;
            // The product is not checked for overflow; very large counts wrap before the
            // allocation.
            _coefficients = new float[countX * countY * countZ * CoefficientsPerProbe];
            _distances = new float[countX * countY * countZ * 2];
        }

        /// <summary>World position of probe 0; probes extend along +X, +Y, +Z.</summary>
        public Vector3f Origin { get; }

        public float Spacing { get; }
        public int CountX { get; }
        public int CountY { get; }
        public int CountZ { get; }
        public int ProbeCount => CountX * CountY * CountZ;

        /// <summary>Flat buffer of <c>ProbeCount × 12</c> floats.</summary>
        public ReadOnlySpan<float> Coefficients => _coefficients;

        /// <summary>Flat buffer of <c>ProbeCount × 2</c> floats (mean and mean square distance).</summary>
        public ReadOnlySpan<float> Distances => _distances;

        /// <summary>The flat index of a probe: x varies fastest, y next, z slowest.</summary>
        public int IndexOf(int x, int y, int z) => x + (CountX * (y + (CountY * z)));

        /// <summary>
        /// Probe (0,0,0) sits exactly at Origin; with spacing 2, probe (3,1,0) is at Origin + (6,
        /// 2, 0).
        /// </summary>
        public Vector3f PositionOf(int x, int y, int z) => new(
            Origin.X + (x * Spacing),
            Origin.Y + (y * Spacing),
            Origin.Z + (z * Spacing));

        /// <summary>
        /// Pull this volume's coefficients toward <paramref name="target"/> by
        /// factor t (clamped to [0, 1]), in place. Returns the largest
        /// per-coefficient step taken, so a caller with a tolerance can stop early.
        /// </summary>
        public float BlendToward(IrradianceVolume target, float t)
        {
            ArgumentNullException.ThrowIfNull(target);
            // Only the buffer lengths are compared, so a target with the same probe count but a
            // different shape or origin is accepted.
            if (target._coefficients.Length != _coefficients.Length)
            {
                throw new ArgumentException("The target volume has a different probe layout.", nameof(target));
            }
            // t = 0 leaves the volume unchanged and t = 1 copies the target; with t = 0.25 a
            // coefficient at 4 moving toward 8 steps by 1 to 5.
            float blend = Math.Clamp(t, 0f, 1f);
            float largest = 0f;
            for (int i = 0; i < _coefficients.Length; i++)
            {
                // Distances are not blended; only the coefficients move toward the target.
                float step = (target._coefficients[i] - _coefficients[i]) * blend;
                _coefficients[i] += step;
                largest = MathF.Max(largest, MathF.Abs(step));
            }
            return largest;
        }

        public IrradianceVolume Clone()
        {
            var copy = new IrradianceVolume(Origin, Spacing, CountX, CountY, CountZ);
            // The constructor already sized both buffers to match, so these copies always fit.
            _coefficients.CopyTo(copy._coefficients.AsSpan());
            _distances.CopyTo(copy._distances.AsSpan());
            return copy;
        }

        /// <summary>Store one probe's projection and distance moments.</summary>
        public void SetProbe(int probe, ReadOnlySpan<float> coefficients, float meanDistance, float meanSquaredDistance)
        {
            // The probe index is not checked here; an out-of-range probe makes AsSpan or the
            // indexer throw.
            if (coefficients.Length != CoefficientsPerProbe)
            {
                throw new ArgumentException($"A probe takes {CoefficientsPerProbe} coefficients, not {coefficients.Length}.", nameof(coefficients));
            }
            coefficients.CopyTo(_coefficients.AsSpan(probe * CoefficientsPerProbe, CoefficientsPerProbe));
            _distances[probe * 2] = meanDistance;
            _distances[(probe * 2) + 1] = meanSquaredDistance;
        }

        /// <summary>One colour channel's linear projection evaluated in a direction, clamped at zero.</summary>
        public static float Evaluate(ReadOnlySpan<float> coefficients, Vector3f direction) =>
            MathF.Max(
                coefficients[0] + (coefficients[1] * direction.X) + (coefficients[2] * direction.Y) + (coefficients[3] * direction.Z),
                0f);

        /// <summary>
        /// The trilinearly blended diffuse irradiance at a point for a surface normal.
        /// </summary>
        public Vector3f SampleIrradiance(Vector3f worldPosition, Vector3f normal)
        {
            // Fractional grid coordinates: with Origin.X 0 and Spacing 2, world x = 5 gives fx =
            // 2.5.
            float fx = (worldPosition.X - Origin.X) / Spacing;
            float fy = (worldPosition.Y - Origin.Y) / Spacing;
            float fz = (worldPosition.Z - Origin.Z) / Spacing;
            // Points outside the grid clamp to the border probes, so sampling never reads out of
            // bounds.
            int x0 = Math.Clamp((int)MathF.Floor(fx), 0, CountX - 1);
            int y0 = Math.Clamp((int)MathF.Floor(fy), 0, CountY - 1);
            int z0 = Math.Clamp((int)MathF.Floor(fz), 0, CountZ - 1);
            // On the last probe of an axis x1 equals x0 and both corners read the same probe.
            int x1 = Math.Min(x0 + 1, CountX - 1);
            int y1 = Math.Min(y0 + 1, CountY - 1);
            int z1 = Math.Min(z0 + 1, CountZ - 1);
            // The clamp keeps weights in [0, 1] for points beyond either edge: fx = -1 gives x0 =
            // 0 and u = 0, so only the lower probes count.
            float u = Math.Clamp(fx - x0, 0f, 1f);
            float v = Math.Clamp(fy - y0, 0f, 1f);
            float w = Math.Clamp(fz - z0, 0f, 1f);

            var result = new Vector3f();
            // Bits 0, 1 and 2 of the corner pick the upper probe on x, y and z; the eight weights
            // sum to 1.
            for (int corner = 0; corner < 8; corner++)
            {
                int x = (corner & 1) == 0 ? x0 : x1;
                int y = (corner & 2) == 0 ? y0 : y1;
                int z = (corner & 4) == 0 ? z0 : z1;
                float weight =
                    ((corner & 1) == 0 ? 1f - u : u) *
                    ((corner & 2) == 0 ? 1f - v : v) *
                    ((corner & 4) == 0 ? 1f - w : w);
                // Skipping zero weights saves three evaluations at most corners of an axis-aligned
                // or clamped sample.
                if (weight <= 0f)
                {
                    continue;
                }
                // The slices below are the three colour channels, four coefficients each.
                var probe = _coefficients.AsSpan(IndexOf(x, y, z) * CoefficientsPerProbe, CoefficientsPerProbe);
                result = new Vector3f(
                    result.X + (weight * Evaluate(probe[..4], normal)),
                    result.Y + (weight * Evaluate(probe[4..8], normal)),
                    result.Z + (weight * Evaluate(probe[8..], normal)));
            }
            return result;
        }

        /// <summary>
        /// Chebyshev visibility weight from a probe's stored distance moments:
        /// one when the point is no farther than the mean distance, otherwise
        /// the cube of the one-tailed bound.
        /// </summary>
        public static float ChebyshevWeight(float distanceToProbe, float meanDistance, float meanSquaredDistance)
        {
            if (distanceToProbe <= meanDistance)
            {
                return 1f;
            }
            // The variance floor keeps the ratio finite when both moments agree exactly, as with a
            // probe that has never been set.
            float variance = MathF.Max(meanSquaredDistance - (meanDistance * meanDistance), 0.0001f);
            float error = distanceToProbe - meanDistance;
            // With variance 1 and a point 2 past the mean, probability is 1 / 5 and the weight
            // 0.008; cubing makes probes behind geometry drop off sharply.
            float probability = variance / (variance + (error * error));
            return probability * probability * probability;
        }
    }
}
