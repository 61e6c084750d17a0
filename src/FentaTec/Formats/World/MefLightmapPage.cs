namespace FentaTec.Formats.World;

/// <summary>
///     One lightmap atlas page and its pixel dimensions.
/// </summary>
public readonly record struct MefLightmapPage(int Width, int Height)
{
    /// <summary>The byte size of one page descriptor.</summary>
    public const int Stride = 8;

    /// <summary>Texels in the page.</summary>
    public int TexelCount => this.Width * this.Height;

    /// <inheritdoc />
    public override string ToString() => $"{this.Width}x{this.Height}";
}
