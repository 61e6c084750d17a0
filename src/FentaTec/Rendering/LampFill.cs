using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// The eye-fill stand-in for an unshadowed local lamp (see
/// <c>IDeferredLightingDevice.SetLighting</c>). Both graphics devices share
/// it: the profile shape and its eye point are easy to change apart. The
/// default is <c>I * (1 - (d/r)^4)^2 / (d^2 + 1)</c>, with <c>d</c> measured
/// from a point half a metre along view Z, applied with no scale — the shared
/// falloff supplies the distance attenuation — so a pixel near the camera gets
/// the falloff value itself.
/// </summary>
public static class LampFill
{
    /// <summary>The summed eye fill of a frame's unshadowed lamps, in physical HDR linear RGB with luminance glow.</summary>
    public static Vector3f AtEye(ReadOnlySpan<DeferredLocalLight> lamps)
    {
        // Accumulates each lamp's colour times intensity, weighted by its falloff at the eye
        // point. With no lamps the result is zero.
        var sum = Vector3f.Zero;
        foreach (var lamp in lamps)
        {
            // The offsets are measured from (0, 0, 0.5) in view space, the point half a metre
            // along view Z.
            var dx = lamp.ViewPosition.X;
            var dy = lamp.ViewPosition.Y;
            var dz = lamp.ViewPosition.Z - 0.5f;
            // Squared distance, so no square root is needed; the radius test compares squares too.
            var sq = dx * dx + dy * dy + dz * dz;
            // A zero or negative radius is skipped, which also keeps the ratio below from dividing
            // by zero.
            var radius = lamp.Radius;
            // A lamp whose reach stops short of the eye point contributes nothing.
            if (radius <= 0f || sq >= radius * radius)
                continue;

            // Equals (d/r)^2, so ratio * ratio below is (d/r)^4.
            var ratio = sq / (radius * radius);
            // The clamp keeps the falloff in [0, 1] against rounding; because of the early exit,
            // ratio is already below 1.
            var falloff = Math.Clamp(1f - ratio * ratio, 0f, 1f);
            // Adding 1 keeps the denominator at 1 or above, so a lamp right at the eye point gives
            // exactly the falloff. For example, d = 1 and r = 2: ratio 0.25, falloff 1 - 0.0625 =
            // 0.9375, scale 0.8789 / 2 ≈ 0.44.
            var scale = falloff * falloff / (sq + 1f);
            // Vector3f is rebuilt for each component, not changed in place.
            sum = new Vector3f(
                sum.X + (lamp.Colour.X * lamp.Intensity) * scale,
                sum.Y + (lamp.Colour.Y * lamp.Intensity) * scale,
                sum.Z + (lamp.Colour.Z * lamp.Intensity) * scale);
        }
        // Unclamped HDR sum, so it can exceed 1 when several lamps overlap.
        return sum;
    }
}
