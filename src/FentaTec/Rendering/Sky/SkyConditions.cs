using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering.Sky;

/// <summary>
/// Everything the sky pass needs to light a scene: the sun's direction and illuminance, the view
/// height above the planet centre in kilometres, the sky's own light, the airglow, the cloud cover
/// and the moon's direction, illuminance and scattering.
/// </summary>
public readonly record struct SkyConditions(
    Vector3f SunDirection,
    Vector3f SunIlluminance,
    float ViewHeightKm,
    float SkyLightIntensity,
    float Airglow = 0f,
    float CloudCover = 0f,
    Vector3f MoonDirection = default,
    Vector3f MoonIlluminance = default,
    float MoonScattering = 1f)
{
    /// <summary>The view height in kilometres above the planet centre for an altitude in metres, never below half a metre.</summary>
    public static float ViewHeightFor(float altitudeMetres) => 6360f + MathF.Max(0.0005f, altitudeMetres * 0.001f);

    /// <summary>
    /// The conditions a scene is rendered under: the sun's and the moon's colours scaled by the
    /// lighting's scale, the view height for the altitude (<see cref="ViewHeightFor"/>), the sky's
    /// own light (<see cref="SceneLighting.SkyLightIntensity"/>) and the night sky's airglow, cloud
    /// cover and moon.
    /// </summary>
    public static SkyConditions ForScene(in SceneLighting lighting, in Matrix3f viewToWorld, float altitudeMetres)
    {
        // The atmosphere's own sun colour wins when set; otherwise the scene's sun colour is used,
        // and either is scaled by the lighting's scale below.
        Vector3f sun = lighting.AtmosphereSunColour ?? lighting.SunColour;
        // The moon has no fallback colour, so a default moon colour packs as zero illuminance.
        Vector3f moon = lighting.AtmosphereMoonColour;
        // Negative sky light, airglow and moon scattering clamp to zero and cloud cover to 0..1,
        // so out-of-range lighting never reaches the sky block.
        return new SkyConditions(
            lighting.AtmosphereSunDirection ?? lighting.WorldSunDirection(in viewToWorld),
            new Vector3f(sun.X * lighting.Scale, sun.Y * lighting.Scale, sun.Z * lighting.Scale),
            ViewHeightFor(altitudeMetres),
            MathF.Max(0f, lighting.SkyLightIntensity),
            Airglow: MathF.Max(0f, lighting.Night.Airglow) * lighting.Scale,
            CloudCover: Math.Clamp(lighting.Night.CloudCover, 0f, 1f),
            MoonDirection: lighting.Night.MoonDirection,
            MoonIlluminance: new Vector3f(moon.X * lighting.Scale, moon.Y * lighting.Scale, moon.Z * lighting.Scale),
            MoonScattering: MathF.Max(0f, lighting.AtmosphereMoonScattering));
    }

    /// <summary>
    /// Whether two conditions describe the same sky to the renderer: the comparison allows a small
    /// tolerance per field rather than being float-exact.
    /// </summary>
    public bool LooksLike(in SkyConditions other) =>
        Near(SunDirection, other.SunDirection) && Near(SunIlluminance, other.SunIlluminance)
        && MathF.Abs(ViewHeightKm - other.ViewHeightKm) <= 1e-3f
        && MathF.Abs(SkyLightIntensity - other.SkyLightIntensity) <= 1e-4f
        && MathF.Abs(Airglow - other.Airglow) <= 1e-7f
        && MathF.Abs(CloudCover - other.CloudCover) <= 1e-4f
        && Near(MoonDirection, other.MoonDirection) && Near(MoonIlluminance, other.MoonIlluminance)
        && MathF.Abs(MoonScattering - other.MoonScattering) <= 1e-5f;

    /// <summary>
    /// Each component may differ by at most 1e-5; the direction and illuminance vectors all share
    /// this tolerance.
    /// </summary>
    private static bool Near(Vector3f left, Vector3f right) =>
        MathF.Abs(left.X - right.X) <= 1e-5f && MathF.Abs(left.Y - right.Y) <= 1e-5f && MathF.Abs(left.Z - right.Z) <= 1e-5f;
}
