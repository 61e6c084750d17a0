namespace FentaTec.UI.Drawing;

/// <summary>
/// How a drawn shape combines with what is already on the target. Several parts of the program
/// name the same mode differently; those names are kept as aliases of the one mode they mean.
/// </summary>
public enum UiBlend
{
    /// <summary>Straight-alpha "over": the source covers the target by its alpha.</summary>
    AlphaBlend,

    /// <summary>The source is added to the target, weighted by its alpha; for glows and light.</summary>
    Additive,

    /// <summary>The target is multiplied by the source colour; for shading.</summary>
    Multiply,

    /// <summary>"Over" for a source whose colour is already multiplied by its alpha.</summary>
    Premultiplied,

    /// <summary>The source replaces the target; the source's alpha is not used to mix.</summary>
    Opaque,

    /// <summary>Same as <see cref="AlphaBlend"/>.</summary>
    Alpha = AlphaBlend,

    /// <summary>Same as <see cref="AlphaBlend"/>.</summary>
    Over = AlphaBlend,

    /// <summary>Same as <see cref="AlphaBlend"/>.</summary>
    SourceOver = AlphaBlend,

    /// <summary>Same as <see cref="AlphaBlend"/>.</summary>
    AlphaOver = AlphaBlend,

    /// <summary>Same as <see cref="AlphaBlend"/>.</summary>
    Normal = AlphaBlend,

    /// <summary>Same as <see cref="AlphaBlend"/>.</summary>
    Blend = AlphaBlend,

    /// <summary>The device's fixed-function alpha blending: same as <see cref="AlphaBlend"/>.</summary>
    Hardware = AlphaBlend,

    /// <summary>Same as <see cref="Opaque"/>.</summary>
    Copy = Opaque,

    /// <summary>Same as <see cref="Opaque"/>.</summary>
    Solid = Opaque,
}
