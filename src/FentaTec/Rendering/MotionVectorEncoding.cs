using System;

namespace FentaTec.Rendering;

/// <summary>
/// What the motion buffer and motion blur agree on about a stored motion vector, so both
/// sides fail together rather than blurring by the wrong distance.
/// </summary>
public static class MotionVectorEncoding
{
    /// <summary>
    /// The value the buffer stores for a point that has no motion history, and which motion
    /// blur therefore does not smear.
    /// </summary>
    public const float NoHistorySentinel = 2f;

    /// <summary>
    /// Whether a stored motion vector is the sentinel rather than a speed.
    ///
    /// Motion vectors are stored as a screen fraction in [-1, 1], so any real motion is far
    /// inside that and anything outside it is the sentinel.
    /// </summary>
    public static bool IsNoHistory(float x, float y) => MathF.Abs(x) > 1 || MathF.Abs(y) > 1;
}
