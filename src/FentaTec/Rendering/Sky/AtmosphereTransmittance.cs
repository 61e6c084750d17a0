using FentaTec.Core.Numerics;

namespace FentaTec.Rendering.Sky;

/// <summary>
/// Atmospheric extinction constants for the transmittance computation.
/// </summary>
public static class AtmosphereTransmittance
{
    // Earth-like atmosphere constants
    private const float BottomRadiusKm = 6360.0f;
    /// <summary>
    /// The atmosphere shell is 60 km thick, from 6360 km to 6420 km.
    /// </summary>
    private const float TopRadiusKm = 6420.0f;
    private const float ViewHeightKm = 0.002f;

    /// <summary>
    /// Density falls off as exp(h * scale), which gives scale heights of 8 km for Rayleigh and 1.2
    /// km for Mie.
    /// </summary>
    private const float RayleighDensityExpScale = -1f / 8f;
    private static readonly Vector3f RayleighScattering = new(0.005802f, 0.013558f, 0.0331f);
    private static readonly Vector3f AbsorptionExtinction = new(0.00065f, 0.001881f, 0.000085f);

    private const float MieExtinction = 0.00444f;
    private const float MieDensityExpScale = -1f / 1.2f;

    /// <summary>
    /// This is the number of integration steps along each transmittance ray.
    /// </summary>
    private const int Steps = 48;

    /// <summary>
    /// The share of light that reaches the viewer through the whole atmosphere from a direction
    /// whose elevation has the given sine (1 straight up, 0 on the horizon), per colour channel.
    /// The extinction of Rayleigh and Mie scattering and of ozone absorption is integrated along
    /// the ray from the view height to the top of the shell, in <see cref="Steps"/> midpoint steps.
    /// </summary>
    public static Vector3f At(float sunSine)
    {
        float mu = Math.Clamp(sunSine, -1f, 1f);
        float r = BottomRadiusKm + ViewHeightKm;
        // The distance along the ray to the top of the shell, in km.
        float discriminant = (r * r * ((mu * mu) - 1f)) + (TopRadiusKm * TopRadiusKm);
        float length = MathF.Max(0f, (-r * mu) + MathF.Sqrt(MathF.Max(0f, discriminant)));
        float step = length / Steps;

        float x = 0f, y = 0f, z = 0f;
        for (int i = 0; i < Steps; i++)
        {
            float t = (i + 0.5f) * step;
            float height = MathF.Sqrt((t * t) + (2f * r * mu * t) + (r * r)) - BottomRadiusKm;
            float rayleigh = MathF.Exp(height * RayleighDensityExpScale);
            float mie = MieExtinction * MathF.Exp(height * MieDensityExpScale);
            // Ozone sits in a layer peaking at 25 km and fading to nothing 15 km either side.
            float ozone = MathF.Max(0f, 1f - (MathF.Abs(height - 25f) / 15f));
            x += (RayleighScattering.X * rayleigh) + mie + (AbsorptionExtinction.X * ozone);
            y += (RayleighScattering.Y * rayleigh) + mie + (AbsorptionExtinction.Y * ozone);
            z += (RayleighScattering.Z * rayleigh) + mie + (AbsorptionExtinction.Z * ozone);
        }

        return new Vector3f(MathF.Exp(-x * step), MathF.Exp(-y * step), MathF.Exp(-z * step));
    }
}
