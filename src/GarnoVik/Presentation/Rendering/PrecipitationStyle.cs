namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// Selects which retail weather effect to simulate and draw.
/// </summary>
public enum PrecipitationStyle
{
    /// <summary>
    /// IGI 1: metal-textured rain streaks with ground splashes
    /// (<c>Textures\Rain.tga</c>).
    /// </summary>
    Igi1,

    /// <summary>
    /// IGI 2: coarse particle snow falling from overhead plates
    /// (<c>Textures\Snow.tga</c>).
    /// </summary>
    Igi2,
}
