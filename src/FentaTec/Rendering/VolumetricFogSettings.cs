/*
 * Per-frame volumetric fog tuning as an immutable record, with defaults, an off preset, and
 * derived properties for whether fog runs and which albedo is used.
 */
using System.Numerics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Temporal;
namespace FentaTec.Rendering;

public readonly record struct VolumetricFogSettings(
    float Density = 0.014f,
    float HeightFalloff = 24f,
    float BaseHeight = 0f,
    Vector3f Albedo = default,
    float Anisotropy = 0.7f,
    float Distance = 500f,
    int Steps = 32,
    float MultipleScattering = 0.35f,
    float UniformFraction = 0.12f,
    float SunIntensity = 1f,
    float AmbientIntensity = 1f,
    float Dust = 0f,
    float DustIndoor = 0f)
{
    /// <summary>
    /// Matches the defaults except Density 0 and Steps 0, so Enabled is false.
    /// </summary>
    public static VolumetricFogSettings Off { get; } = new(
        0f, 24f, 0f, default, 0.7f, 500f, 0, 0.35f, 0.12f, 1f, 1f, 0f, 0f);

    /// <summary>
    /// Any positive medium counts, so Density 0 with Dust 0.2, 32 steps and 500 m still enables
    /// fog.
    /// </summary>
    public bool Enabled => (Density > 0f || Dust > 0f || DustIndoor > 0f) && Steps > 0 && Distance > 0f;
    /// <summary>
    /// A zero Albedo, the default, falls back to (0.92, 0.94, 0.97).
    /// </summary>
    public Vector3f ScatteringAlbedo => Albedo.LengthSquared > 0f ? Albedo : new Vector3f(0.92f, 0.94f, 0.97f);
}
