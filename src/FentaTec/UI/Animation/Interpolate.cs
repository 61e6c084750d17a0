using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;

namespace FentaTec.UI.Animation;

/// <summary>Straight-line blends between two values.</summary>
public static class Interpolate
{
    /// <summary><paramref name="from"/> at 0, <paramref name="to"/> at 1, and in proportion between (and beyond).</summary>
    public static float Lerp(float from, float to, float t) => from + ((to - from) * t);

    /// <summary>
    /// Each channel, alpha included, blended in proportion; <paramref name="t"/> is clamped to 0..1
    /// so a channel never leaves its byte.
    /// </summary>
    public static Bgra32 Lerp(Bgra32 from, Bgra32 to, float t) => UiGeometry.Lerp(from, to, t);
}
