/*
 * Where the cascades are centred, how the cone is cut into slices, and the light-space
 * matrix each slice renders and samples with.
 *
 * Each cascade's bounds come from all eight corners of its slice, and its centre is snapped
 * to a whole light-space texel so a moving camera does not walk the cascade by fractions of
 * a texel. The split blends a logarithmic and a linear ramp.
 */

using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// One shadow cascade: the orthographic frame a light-space depth pass and its receivers
/// both use, centred on the camera at a fixed texel scale so it does not crawl.
/// </summary>
/// <remarks>
/// Every matrix and point here is camera-relative, with the camera at the origin the
/// vertex shader expects; <see cref="ToLightClip"/> carries it the rest of the way.
/// </remarks>
public readonly record struct ShadowCascade(
    Matrix3f LightRotation,
    Matrix4f Projection,
    Vector3f Centre,
    float Radius,
    float SplitDistance,
    float TexelSize)
{
    /// <summary>The camera-relative point in light clip space.</summary>
    /// <remarks>
    /// This is the transform a depth-pass vertex shader performs, rotating by the transpose
    /// of <see cref="LightRotation"/> and then projecting.
    /// </remarks>
    public Vector3f ToLightClip(Vector3f cameraRelativePosition)
    {
        // The rotation's rows are the light axes, so its transpose maps a camera-relative point
        // into light space before the orthographic projection.
        var x = LightRotation.Transposed().Transform(cameraRelativePosition);
        return Projection.TransformPoint(x);
    }
}

/// <summary>
/// Fits and splits the cascades. A class of static methods: the inputs are a camera, the
/// sun and the shadow settings, and there is no state in between.
/// </summary>
public static class ShadowCascades
{
    /// <summary>
    /// How far in front of a cascade's near face a caster outside the frustum is still rendered.
    /// </summary>
    public const float CasterReach = 250f;

    /// <summary>
    /// Fits the cascades described by <paramref name="settings"/> into <paramref name="cascades"/>.
    /// Returns the count (0 when there are no cascades or shadows are off, in which case nothing
    /// is rendered).
    /// </summary>
    /// <param name="cascades">
    /// At least the effective cascade count, <b>nearest first</b>: slot 0 covers the first band.
    /// </param>
    public static int Fit(
        in Camera3D camera,
        Vector3f sunDirection,
        in ShadowSettings settings,
        float verticalFieldOfView,
        float aspectRatio,
        float near,
        Span<ShadowCascade> cascades)
    {
        var count = settings.EffectiveCascades;
        // With no cascades or shadows off, the span is never read or written.
        if (count == 0 || !settings.Enabled)
        {
            return 0;
        }

        // The span may be longer than the count; slots past the count are left untouched.
        if (cascades.Length < count)
        {
            throw new ArgumentException(
                $"Fitting {count} cascade(s) needs room for {count}.", nameof(cascades));
        }

        var lightRotation = LightRotationFor(sunDirection);
        var tanY = MathF.Tan(verticalFieldOfView * 0.5f);
        var tanX = tanY * aspectRatio;
        // The first slice's near is floored at 0.01 so the logarithmic split never divides by zero
        // or raises a zero base.
        var cameraNear = MathF.Max(near, 0.01f);
        var currentNear = cameraNear;

        for (var index = 0; index < count; index++)
        {
            var currentFar = SplitDistance(index + 1, count, cameraNear, settings.Distance, settings.SplitBlend);
            cascades[index] = FitSlice(camera, lightRotation, tanX, tanY, currentNear, currentFar, settings.Resolution);
            // Each slice starts where the previous one ended, so the bands tile the range with no
            // gap or overlap.
            currentNear = currentFar;
        }

        return count;
    }

    /// <summary>
    /// Where slice <paramref name="index"/>'s far edge sits, 1-based, blending the logarithmic
    /// split by <paramref name="blend"/> with the linear one.
    /// </summary>
    public static float SplitDistance(int index, int count, float near, float far, float blend)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        // With count 4 and index 1, the ratio is 0.25. With near 1 and far 1000 this gives
        // logarithmic 1000^0.25 ≈ 5.6 and linear ≈ 250.8.
        var ratio = (float)index / count;
        var logarithmic = near * MathF.Pow(far / near, ratio);
        var linear = near + ((far - near) * ratio);
        // A blend of 1 is fully logarithmic and 0 fully linear; values outside 0..1 are clamped.
        var weight = Math.Clamp(blend, 0f, 1f);
        return (logarithmic * weight) + (linear * (1f - weight));
    }

    /// <summary>
    /// Rows are the light's right, up and direction-to-light in the shared camera-relative frame.
    /// </summary>
    public static Matrix3f LightRotationFor(Vector3f sunDirection)
    {
        // A near-zero sun direction falls back to the light pointing along -Z rather than
        // normalising a zero vector.
        var toLight = sunDirection.LengthSquared > 1e-08f
            ? new Vector3f(-sunDirection.X, -sunDirection.Y, -sunDirection.Z).Normalized()
            : new Vector3f(0f, 0f, -1f);
        // When the light is within about 11 degrees of the Z axis, Y is used as the helper so the
        // cross product does not collapse to zero.
        var helper = MathF.Abs(toLight.Z) > 0.98f
            ? new Vector3f(0f, 1f, 0f)
            : new Vector3f(0f, 0f, 1f);
        var right = Vector3f.Cross(helper, toLight).Normalized();
        var up = Vector3f.Cross(toLight, right).Normalized();
        return Matrix3f.FromRows(right, up, toLight);
    }

    /// <summary>
    /// The cascade's centre minus the camera along one axis, snapped to a whole texel of the
    /// world's texel lattice, which passes through the world origin.
    /// </summary>
    private static float Snap(double cameraAxis, float centreAxis, float texel)
    {
        // The calculation runs in double with the full camera coordinate, so large world positions
        // keep whole-texel registration; floor snaps toward negative infinity.
        return (float)((Math.Floor((cameraAxis + centreAxis) / texel) * texel) - cameraAxis);
    }

    private static ShadowCascade FitSlice(
        in Camera3D camera,
        Matrix3f lightRotation,
        float tanX,
        float tanY,
        float sliceNear,
        float sliceFar,
        int resolution)
    {
        // All eight corners: 0..3 on the near plane, 4..7 on the far plane.
        Span<Vector3f> corners = stackalloc Vector3f[8];
        var index = 0;
        foreach (var depth in stackalloc[] { sliceNear, sliceFar })
        {
            var halfX = tanX * depth;
            var halfY = tanY * depth;
            // These are view-space corners at the given depth, rotated by the camera orientation
            // only, so they stay relative to the camera.
            corners[index++] = camera.Orientation.Transform(new Vector3f(-halfX, -halfY, depth));
            corners[index++] = camera.Orientation.Transform(new Vector3f(halfX, -halfY, depth));
            corners[index++] = camera.Orientation.Transform(new Vector3f(-halfX, halfY, depth));
            corners[index++] = camera.Orientation.Transform(new Vector3f(halfX, halfY, depth));
        }

        var centre = default(Vector3f);
        foreach (var corner in corners)
        {
            centre = new Vector3f(centre.X + corner.X, centre.Y + corner.Y, centre.Z + corner.Z);
        }
        // The centroid of the eight corners is the cascade's centre before snapping.
        centre = new Vector3f(centre.X / 8f, centre.Y / 8f, centre.Z / 8f);

        // The radius is read straight off the corners and rounded up to a 16th of a unit, so the
        // radius, and so the texel size, moves in coarse steps rather than with every corner.
        var radius = 0f;
        foreach (var corner in corners)
        {
            var offset = new Vector3f(corner.X - centre.X, corner.Y - centre.Y, corner.Z - centre.Z);
            radius = MathF.Max(radius, offset.Length);
        }
        // For example, a radius of 10.01 becomes 10.0625.
        radius = MathF.Ceiling(radius * 16f) / 16f;

        // Since the radius is quantised, the texel size changes only when the radius crosses a
        // 16th step. A resolution below 1 is treated as 1.
        var texelSize = (2f * radius) / MathF.Max(1f, resolution);

        // Snap the centre in light space against the world's texel lattice, using the camera's
        // full-precision position, so the cascade keeps its texel registration in world space.
        var lightSpaceCamera = lightRotation.Transposed().Transform(camera.Position);
        // Depth (Z) is not snapped, because only X and Y fall on the shadow map's texel grid.
        var snappedCentre = lightRotation.Transposed().Transform(centre);
        snappedCentre = new Vector3f(
            Snap(lightSpaceCamera.X, snappedCentre.X, texelSize),
            Snap(lightSpaceCamera.Y, snappedCentre.Y, texelSize),
            snappedCentre.Z);

        // The near face is pushed CasterReach farther back, so casters between the slice and the
        // light still write depth.
        var projection = Matrix4f.CreateOrthographic(
            snappedCentre.X - radius, snappedCentre.X + radius,
            snappedCentre.Y - radius, snappedCentre.Y + radius,
            snappedCentre.Z - radius - CasterReach, snappedCentre.Z + radius);

        // The stored centre is the unsnapped camera-relative centroid; only the projection uses
        // the snapped one.
        return new ShadowCascade(lightRotation, projection, centre, radius, sliceFar, texelSize);
    }
}
