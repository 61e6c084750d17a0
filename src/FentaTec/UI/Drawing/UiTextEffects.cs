using FentaTec.Core.Graphics;

namespace FentaTec.UI.Drawing;

/// <summary>
/// Logical-pixel raster decoration applied around text glyphs: outline, glow and dissolve.
/// </summary>
/// <param name="OutlineColor">Outline colour.</param>
/// <param name="OutlineWidth">Outline radius in logical pixels. Zero disables the outline.</param>
/// <param name="GlowColor">Glow colour.</param>
/// <param name="GlowWidth">Glow radius in logical pixels. Zero disables the glow.</param>
/// <param name="GlowIntensity">
/// Multiplier applied to the glow colour, normally in the [0,1] range.
/// </param>
/// <param name="Dissolve">
/// Transition progress in [0,1]: 0 is fully drawn and 1 is fully hidden.
/// </param>
/// <param name="DissolveSeed">Grain seed for the dissolve pattern.</param>
public readonly record struct UiTextEffects(
    Bgra32 OutlineColor,
    float OutlineWidth,
    Bgra32 GlowColor,
    float GlowWidth,
    float GlowIntensity,
    float Dissolve = 0f,
    float DissolveSeed = 0f)
{
    /// <summary>Identity effect used by ordinary text and normal control states.</summary>
    public static UiTextEffects Plain => default;

    /// <summary>True when no outline, glow or dissolve is active.</summary>
    public bool IsPlain =>
        OutlineWidth <= 0 && GlowWidth <= 0 && GlowIntensity <= 0 && Dissolve <= 0;

    /// <summary>
    /// Only the outline fields change; glow and dissolve settings are kept.
    /// </summary>
    public UiTextEffects WithOutline(Bgra32 color, float width) =>
        this with { OutlineColor = color, OutlineWidth = width };

    /// <summary>
    /// Intensity above zero alone makes the effect non-plain even when the width is zero.
    /// </summary>
    public UiTextEffects WithGlow(Bgra32 color, float width, float intensity) =>
        this with { GlowColor = color, GlowWidth = width, GlowIntensity = intensity };

    /// <summary>
    /// The seed resets to zero unless passed, so reapplying a dissolve without one changes the
    /// grain pattern.
    /// </summary>
    public UiTextEffects WithDissolve(float amount, float seed = 0f) =>
        this with { Dissolve = amount, DissolveSeed = seed };
}
