namespace FentaTec.Formats.Sprites;

/// <summary>
/// One frame's geometry in a sprite: a rectangle within a texture, placement offsets, the
/// horizontal advance to the next character, and the texture coordinates the record carries.
/// </summary>
public readonly record struct SpriteFrame(
    int TextureIndex,
    int Width,
    int Height,
    int OffsetX,
    int OffsetY,
    int Advance,
    uint Flags = 0,
    float U0 = 0f,
    float V0 = 0f,
    float U1 = 0f,
    float V1 = 0f)
{
    /// <summary>True when the frame has no width or no height.</summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;
}
