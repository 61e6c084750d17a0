namespace FentaTec.Rendering;

/// <summary>The shape of a local fog volume.</summary>
public enum FogVolumeShape
{
    /// <summary>
    /// Volume bounds shape used by local fog volumes.
    /// </summary>
    Box = 0,
    Sphere = 1,
}
