using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// Answers ground searches at a position, optionally starting a given
/// distance above it.
/// </summary>
public interface IGroundHeightField
{
    bool TryGetGround(double x, double y, double z, double aboveUnits,
        out TerrainGround ground);

    /// <summary>
    /// Traces the supplied line of motion through the mission grids.
    /// </summary>
    bool TryTraceDescent(Vector3d from, Vector3d target, out TerrainGround ground);

    bool TryGetGround(double x, double y, double z, out TerrainGround ground)
        => TryGetGround(x, y, z, 0, out ground);

    /// <summary>
    /// Searches for ground within <paramref name="range"/> above
    /// (<paramref name="upward"/>) or below the point.  <paramref
    /// name="range"/> is treated as non-negative.
    /// </summary>
    bool TryDrop(double x, double y, double z, double range, bool upward,
        out TerrainGround ground)
    {
        range = Math.Abs(range);
        if (upward)
        {
            // Upward search starts 16385 below z and spans range + 16385 above that. A hit is
            // accepted only if it is no higher than z + range.
            return TryGetGround(x, y, z - 16385, range + 16385, out ground) &&
                   ground.Height <= z + range;
        }

        // Downward search probes in 16385-unit slabs. The first probe also looks 16385 above z.
        // The first ground found ends the search and is rejected if it lies below z - range. A
        // range of 0 still makes one probe.
        for (double value = z; value > z - range - 16385; value -= 16385)
        {
            double above = value == z ? 16385 : 0;
            if (TryGetGround(x, y, value, above, out ground))
                return ground.Height >= z - range;
        }
        ground = default;
        return false;
    }
}

/// <summary>
/// Listing and pose surface for the animation clips of one model.  Clips are
/// chosen by ordinal.
/// </summary>
public interface IModelAnimator
{
    IReadOnlyList<string> Clips { get; }

    /// <summary>
    /// The default of -1 selects the neutral pose, as the Pose parameter states.
    /// </summary>
    int StandClip => -1;

    float Seconds(int clip);

    /// <param name="clip">Clip ordinal, or -1 for the neutral pose.</param>
    int Pose(int clip, float seconds, Span<FentaTec.Core.Graphics.Vertex3D> destination);
}

/// <summary>
/// A MEF model opened together with its animator and the clip to show first.
/// </summary>
public sealed record AnimationFilePreview(MefModel Body, string BodyName,
    IModelAnimator Animator, int OpenClip, string Facts);
