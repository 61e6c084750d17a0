using FentaTec.Core.Graphics;

namespace FentaTec.Rendering;

/// <summary>
/// Per-object template parameters for an SDF-mode text visual. The default for any field is
/// its neutral value (no outline, no glow, no dissolve), so a plain SDF draw uses
/// <see cref="Plain"/>.
/// </summary>
/// <param name="PxRange">The SDF distance range in texels, present on every distance text.</param>
/// <param name="OutlineColor">Outline band color; alpha 0 is off.</param>
/// <param name="OutlineWidth">Outline band width in texels; 0 is off.</param>
/// <param name="GlowColor">Outside-core glow color; alpha 0 is off.</param>
/// <param name="GlowWidth">Glow band width in texels; 0 is off.</param>
/// <param name="GlowIntensity">Glow intensity.</param>
/// <param name="Dissolve">Blue-noise alpha-discard strength in 0..1; 0 is off.</param>
/// <param name="DissolveSeed">Phase for the blue-noise dissolve so adjacent labels do not correlate.</param>
public readonly record struct SdfTextParams(
    float PxRange,
    Bgra32 OutlineColor,
    float OutlineWidth,
    Bgra32 GlowColor,
    float GlowWidth,
    float GlowIntensity,
    float Dissolve = 0f,
    float DissolveSeed = 0f)
{
    /// <summary>Classic single-channel SDF with anti-aliased edges; no outline, glow, or dissolve.</summary>
    public static SdfTextParams Plain(float pxRange) =>
        new(pxRange, default, 0f, default, 0f, 0f);

    /// <summary>The same distance field with a silhouette band recoloured; alpha 0 leaves it off.</summary>
    public SdfTextParams WithOutline(Bgra32 color, float width) => this with
    {
        OutlineColor = color,
        OutlineWidth = width,
    };

    /// <summary>The same distance field with a soft falloff added outside its core; width 0 leaves it off.</summary>
    public SdfTextParams WithGlow(Bgra32 color, float width, float intensity) => this with
    {
        GlowColor = color,
        GlowWidth = width,
        GlowIntensity = intensity,
    };

    /// <summary>
    /// The same field thinned by blue-noise alpha discard. Amount 0 leaves it intact.
    /// The seed tells adjacent labels apart.
    /// </summary>
    public SdfTextParams WithDissolve(float amount, float seed = 0f) => this with
    {
        Dissolve = amount,
        DissolveSeed = seed,
    };
}
