namespace FentaTec.Rendering;

/// <summary>
/// The exponential depth distribution that concentrates the 3D fog
/// grid slices near the camera.
/// </summary>
/// <param name="B">The growth base.</param>
/// <param name="O">The origin offset.</param>
/// <param name="Scale">Multiplies depth.</param>
/// <param name="InverseSlices">1 / slice count, for normalising.</param>
public readonly record struct FogSliceDistribution(
    float B, float O, float Scale, float InverseSlices)
{
    /// <summary>
    /// All four terms are zero, so None means there is no distribution to apply.
    /// </summary>
    public static FogSliceDistribution None => default;
}
