namespace FentaTec.Rendering;

/// <summary>How a primitive combines with the existing framebuffer contents.</summary>
public enum BlendMode
{
    /// <summary>
    /// Opaque writes over the framebuffer; every other mode blends with depth writes off.
    /// </summary>
    Opaque = 0,
    AlphaBlend = 1,
    Additive = 2,
    Modulate2X = 3,
    SourcePlusAttenuatedDestination = 4,
    Modulate = 5,
    Darken = 6,
    AddColour = 7,
}
