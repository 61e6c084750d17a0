using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// What one volumetric fog frame lights and fills, API-neutral: the settings, the local media and
/// lamps, the sun and sky terms, the flashlight and the sun-trace and lamp-field inputs.
/// <see cref="VolumetricFogParameters.Write"/> turns it into the block the fog shaders share.
/// </summary>
/// <param name="LampCount">How many of <paramref name="Lamps"/> are live this frame.</param>
/// <param name="SkyValid">Whether the sun and ambient terms come from a lit scene.</param>
/// <param name="BaseHeight">The fog's base height relative to the camera.</param>
/// <param name="SunTraced">Whether the sun's shadow is traced against the world rather than the cascades.</param>
/// <param name="HitRecords">The traced world's hit-record handle, or zero when the sun is not traced.</param>
/// <param name="Field">The lamps' occlusion distance field, or null when there is none.</param>
/// <param name="Seconds">The time source for the fog's moving terms.</param>
public readonly record struct VolumetricFogFrame(
    VolumetricFogSettings Settings,
    ReadOnlyMemory<LocalFogVolume> Volumes,
    ReadOnlyMemory<DeferredLocalLight> Lamps,
    int LampCount,
    Vector3f SunDirection,
    Vector3f SunColour,
    Vector3f Ambient,
    bool SkyValid,
    float BaseHeight,
    FlashlightLight Flashlight,
    bool SunTraced,
    ulong HitRecords,
    LampOcclusionField? Field,
    float Seconds,
    float BackScatter,
    float BackScatterWeight,
    float Noise);
