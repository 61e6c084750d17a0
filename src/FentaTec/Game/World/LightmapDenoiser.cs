using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// Edge-preserving à-trous denoise of a lightmap target's radiance.
///
/// Each iteration applies a five-tap B3 kernel in both directions, and the stride doubles
/// with each iteration. A neighbour's weight falls off with its world-space distance from the
/// centre texel and with how far its normal diverges from the centre's. A neighbour that
/// faces away from the centre is left out.
/// </summary>
internal static class LightmapDenoiser
{
    // 1-4-6-4-1 over the five taps, the B3 spline
    private static readonly float[] AtrousKernel = { 1f / 16, 4f / 16, 6f / 16, 4f / 16, 1f / 16 };

    /// <summary>
    /// Denoises <paramref name="target"/>'s radiance in place. The position weight is a
    /// Gaussian of world distance with sigma <paramref name="positionSigmaMetres"/>. The normal
    /// weight is the normals' dot product raised to <paramref name="normalPower"/>.
    /// </summary>
    internal static void DenoiseTarget(LightmapTarget target, int iterations, float positionSigmaMetres, float normalPower)
    {
        int width = target.Width, height = target.Height;
        // A sigma of zero makes this infinite. Every neighbour but the centre itself then weighs
        // nothing.
        float positionInverse = 1f / (2 * positionSigmaMetres * positionSigmaMetres);

        var input = target.Radiance;
        var output = new Vector3f[input.Length];

        for (int iteration = 0; iteration < iterations; iteration++)
        {
            int stride = 1 << iteration;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    // Uncovered texels are copied unchanged and are never used as a neighbour.
                    if (!target.Texels[index].IsCovered) { output[index] = input[index]; continue; }

                    var centre = target.Texels[index].WorldPosition;
                    var centreNormal = target.Texels[index].Normal;
                    var sum = default(Vector3f);
                    float weightSum = 0;

                    for (int ky = 0; ky < 5; ky++)
                    {
                        int sy = y + (ky - 2) * stride;
                        if (sy < 0 || sy >= height) continue;           // taps outside the chart are skipped
                        for (int kx = 0; kx < 5; kx++)
                        {
                            // At iteration 2 the stride is 4, so the taps sit at offsets of −8,
                            // −4, 0, 4 and 8.
                            int sx = x + (kx - 2) * stride;
                            if (sx < 0 || sx >= width) continue;
                            int neighbour = sy * width + sx;
                            if (!target.Texels[neighbour].IsCovered) continue;

                            var p = target.Texels[neighbour].WorldPosition;
                            double ddx = p.X - centre.X, ddy = p.Y - centre.Y, ddz = p.Z - centre.Z;
                            float weightPosition = MathF.Exp(-(float)(ddx * ddx + ddy * ddy + ddz * ddz) * positionInverse);
                            var nn = target.Texels[neighbour].Normal;
                            float weightNormal = centreNormal.X * nn.X + centreNormal.Y * nn.Y + centreNormal.Z * nn.Z;
                            // This check must come before the Pow, since a fractional power of a
                            // negative base is NaN.
                            if (weightNormal <= 0) continue;            // facing away — a crease, not the same surface
                            weightNormal = MathF.Pow(weightNormal, normalPower);
                            float weight = AtrousKernel[kx] * AtrousKernel[ky] * weightPosition * weightNormal;

                            var value = input[neighbour];
                            sum = new Vector3f(sum.X + value.X * weight, sum.Y + value.Y * weight, sum.Z + value.Z * weight);
                            weightSum += weight;
                        }
                    }

                    // When no neighbour carries weight, the texel keeps its input value instead of
                    // dividing by nearly zero.
                    output[index] = weightSum > 1e-6f
                        ? new Vector3f(sum.X / weightSum, sum.Y / weightSum, sum.Z / weightSum)
                        : input[index];
                }

            // the next iteration reads what this one wrote
            (input, output) = (output, input);
        }

        // an odd iteration count leaves the result in the scratch buffer
        if (!ReferenceEquals(input, target.Radiance)) Array.Copy(input, target.Radiance, input.Length);
    }
}
