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
}
