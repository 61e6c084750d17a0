namespace FentaTec.Rendering;

/// <summary>Texel format of a volume (3D texture) resource.</summary>
public enum VolumeFormat
{
    /// <summary>
    /// Single-channel 8-bit, four-channel 8-bit, and four-channel half float.
    /// </summary>
    R8 = 0,
    Rgba8 = 1,
    Rgba16F = 2,
}
