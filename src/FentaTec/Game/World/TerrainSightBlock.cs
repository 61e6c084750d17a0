using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// The terrain's half of line of sight. A ray between two positions is blocked when the terrain
/// rises above it at any sampled point along the way. The ground is the surface that
/// <see cref="TerrainHeightQuery"/> resolves at each sample.
/// </summary>
public static class TerrainSightBlock
{
    /// <summary>World units between samples along the ray.</summary>
    public const double StepInUnits = 8192;

    /// <summary>Probe height above each sampled point of the ray.</summary>
    public const double ProbeAboveInUnits = 65536;

    /// <summary>
    /// Tests the ray strictly between the two endpoints. When the ray is blocked, the hit is
    /// returned on <paramref name="hit"/>, with the ground's own point and normal.
    /// </summary>
    public static bool TryBlock(TerrainData terrain, Vector3d from, Vector3d to, out WorldRayHit hit)
    {
        // Only the sampled points between the ends are tested, so the ends themselves never block.
        ArgumentNullException.ThrowIfNull(terrain);
        hit = default;

        double dx = to.X - from.X, dy = to.Y - from.Y, dz = to.Z - from.Z;
        double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // Rays of 16384 units or less are never blocked; they would get at most one sample
        // interval anyway.
        if (length <= 16384)
        {
            return false;
        }

        // The count truncates, so a 20000-unit ray gives 2 steps and only its midpoint is sampled.
        int steps = (int)(length / StepInUnits);
        for (int i = 1; i < steps; i++)
        {
            double fraction = i / (double)steps;
            double x = from.X + dx * fraction, y = from.Y + dy * fraction, z = from.Z + dz * fraction;
            // The ground is searched from well above the ray's point so that terrain rising over
            // the ray is still found beneath the probe.
            if (TerrainHeightQuery.TryGetGround(terrain, x, y, z + ProbeAboveInUnits, out TerrainGround ground)
                && ground.Height > z)
            {
                // The reported point is on the ground under the sample, not on the ray.
                hit = new WorldRayHit(
                    new Vector3d(x, y, ground.Height),
                    new Vector3f((float)ground.NormalX, (float)ground.NormalY, (float)ground.NormalZ),
                    length * fraction,
                    Material: 0);
                return true;
            }
        }
        return false;
    }
}
