using System;

namespace FentaTec.Rendering.Sky;

/// <summary>
/// The sky block: 24 floats holding the target size and its reciprocal, the sun's direction and
/// illuminance, the view height, the sky's light, the airglow, the cloud cover and the moon's
/// direction, scattering and illuminance.
/// </summary>
public static class SkyParameters
{
    /// <summary>
    /// 24 floats are six four-float groups, so each vector starts on a four-float boundary.
    /// </summary>
    public const int Floats = 24;
    /// <summary>
    /// Four bytes per float: 96 bytes.
    /// </summary>
    public const int Bytes = Floats * 4;

    public static void Write(Span<float> block, int width, int height, in SkyConditions conditions)
    {
        // Only an exact length is accepted; a longer span is rejected as well as a shorter one.
        if (block.Length != Floats) throw new ArgumentException($"The sky block is {Floats} floats, not {block.Length}.", nameof(block));

        block[0] = width; block[1] = height;
        // A zero width or height gives an infinite reciprocal rather than an exception.
        block[2] = 1f / width; block[3] = 1f / height;
        // Slots 7, 11 and 23 are cleared padding after a three-float vector.
        block[4] = conditions.SunDirection.X; block[5] = conditions.SunDirection.Y; block[6] = conditions.SunDirection.Z; block[7] = 0f;
        block[8] = conditions.SunIlluminance.X; block[9] = conditions.SunIlluminance.Y; block[10] = conditions.SunIlluminance.Z; block[11] = 0f;
        block[12] = conditions.ViewHeightKm; block[13] = conditions.SkyLightIntensity; block[14] = conditions.Airglow; block[15] = conditions.CloudCover;
        // The moon's scattering fills the fourth slot of the moon-direction group instead of
        // padding.
        block[16] = conditions.MoonDirection.X; block[17] = conditions.MoonDirection.Y; block[18] = conditions.MoonDirection.Z; block[19] = conditions.MoonScattering;
        block[20] = conditions.MoonIlluminance.X; block[21] = conditions.MoonIlluminance.Y; block[22] = conditions.MoonIlluminance.Z; block[23] = 0f;
    }
}
