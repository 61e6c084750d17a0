namespace FentaTec.Formats.World;

/// <summary>One row of a pack's material table, a binding from texture to palette.</summary>
/// <param name="Texture">The texture to draw.</param>
/// <param name="Palette">The palette to draw it with.</param>
public readonly record struct MtpMaterial(PackId Texture, PackId Palette)
{
    /// <summary>The size in bytes of one material record.</summary>
    public const int Size = 8;

    /// <inheritdoc />
    public override string ToString() => $"tex={Texture} pal={Palette}";
}
