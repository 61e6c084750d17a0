/*
 * Describes a set of blurred backdrop textures, each paired with its blur sigma in pixels,
 * together with the width and height they share.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

public readonly record struct BackdropLevel(TextureHandle Texture, float SigmaPx)
{
    public TextureHandle Texture { get; init; } = Texture;

    public float SigmaPx { get; init; } = SigmaPx;
}

public sealed record BackdropBlur(
    IReadOnlyList<BackdropLevel> Levels,
    int Width,
    int Height)
{
    /// <summary>
    /// Has no levels and zero size, so IsEmpty is true.
    /// </summary>
    public static BackdropBlur None { get; } = new(Array.Empty<BackdropLevel>(), 0, 0);

    public IReadOnlyList<BackdropLevel> Levels { get; init; } = Levels;

    public int Width { get; init; } = Width;

    public int Height { get; init; } = Height;

    /// <summary>
    /// Levels with a zero or negative width or height still count as empty.
    /// </summary>
    public bool IsEmpty => Levels.Count == 0 || Width <= 0 || Height <= 0;
}
