using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// A region of the level that carries extra fog on top of the level's own fog settings.
/// </summary>
public readonly record struct LocalFogVolume(
    Vector3f Centre,
    Vector3f Extent,
    float DensityScale,
    FogVolumeShape Shape = FogVolumeShape.Box)
{
    /// <summary>
    /// The most fog regions one level can define.
    /// </summary>
    public const int MaxPerLevel = 8;

    /// <summary>
    /// How far past a volume's surface its fog has gone, as a fraction of the extent it is
    /// applied over.
    /// </summary>
    public const float EdgeSoftness = 0.7f;

    /// <summary>True when the volume would change anything if it were uploaded.</summary>
    /// <remarks>
    /// A volume with no extent, or no density beyond the level's own (the neutral 1),
    /// covers space and adds nothing.
    /// </remarks>
    public bool IsMeaningful =>
        DensityScale != 1f && Extent.X > 0f;
}
