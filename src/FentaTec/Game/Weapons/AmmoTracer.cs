namespace FentaTec.Game.Weapons;

/// <summary>
/// The colour and brightness of a flying round's visible path.
/// </summary>
/// <remarks>
/// <para>
/// <b>No geometry is built here.</b> The caller upgrades its tracer with these values.
/// </para>
/// <para>
/// <b>Colour.</b> The near colour moves toward the far colour linearly along the fade, each channel clamped to
/// <c>[0,1]</c>. With equal endpoints the colour is constant at every distance.
/// </para>
/// <para>
/// <b>Intensity.</b> The base intensity falls off with range as <c>1 - range * DistanceScale * FadeStrength</c>,
/// the range clamped into <c>[0, MaximumDistance]</c>, and never drops below <see cref="MinimumIntensity"/>.
/// </para>
/// </remarks>
public static class AmmoTracer
{
    /// <summary>The range, in engine units, at which a tracer's intensity has run its full course.</summary>
    public const float MaximumDistance = 2.048e+06f;

    /// <summary>The factor that turns an engine-unit range into the fade's fraction over that range.</summary>
    public const float DistanceScale = 4.882813e-07f;

    /// <summary>The weight of that fraction against the builder's base intensity.</summary>
    public const float FadeStrength = 0.1f;

    /// <summary>The floor of a tracer's intensity.</summary>
    /// <remarks>An intensity at or below this value is raised to it.</remarks>
    public const float MinimumIntensity = 0.2f;

    /// <summary>The colour at <paramref name="t"/> of the way along the tracer's fade, each channel clamped to <c>[0,1]</c>.</summary>
    /// <remarks>
    /// Each channel starts at the near colour's fraction and moves by the difference of the far and near byte
    /// components, scaled to a fraction.
    /// </remarks>
    public static (float Red, float Green, float Blue) ColourAt(AmmoType ammunition, float t)
    {
        System.ArgumentNullException.ThrowIfNull(ammunition);
        var near = ammunition.NearColour;
        var far = ammunition.FarColour;
        // 0.003921569 is 1/255, turning a byte difference into a fraction; with red 255 near and 0
        // far, t = 0.5 gives 1 - 0.5 = 0.5.
        var red = near.RedFraction + t * ((far.Red - near.Red) * 0.003921569f);
        var green = near.GreenFraction + t * ((far.Green - near.Green) * 0.003921569f);
        var blue = near.BlueFraction + t * ((far.Blue - near.Blue) * 0.003921569f);
        // t itself is not clamped, so a value outside [0,1] can overshoot, and only the clamp
        // holds each channel in range.
        return (Clamp01(red), Clamp01(green), Clamp01(blue));
    }

    /// <summary>
    /// The intensity of a quad at <paramref name="distanceInUnits"/> of fade range of a round whose own base
    /// intensity is <paramref name="baseIntensity"/>.
    /// </summary>
    /// <remarks>
    /// The range is clamped into <c>[0, MaximumDistance]</c> at entry; the result never falls below
    /// <see cref="MinimumIntensity"/>.
    /// </remarks>
    public static float IntensityAt(float baseIntensity, float distanceInUnits)
    {
        var distance = distanceInUnits < 0f ? 0f : distanceInUnits > MaximumDistance ? MaximumDistance : distanceInUnits;
        // At MaximumDistance, 2.048e6 * 4.882813e-7 is about 1, so the drop is about 0.1 and a
        // base of 1 ends near 0.9.
        var intensity = (1f - distance * DistanceScale * FadeStrength) * baseIntensity;
        // A result of exactly the floor is also returned as the floor.
        return intensity <= MinimumIntensity ? MinimumIntensity : intensity;
    }

    private static float Clamp01(float value)
        => value < 0f ? 0f : value > 1f ? 1f : value;
}
