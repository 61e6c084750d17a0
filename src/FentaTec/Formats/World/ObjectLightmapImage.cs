namespace FentaTec.Formats.World;

/// <summary>One image inside an object lightmap.</summary>
/// <remarks>
/// The width and height are read per image from the end of its descriptor rather than assumed.
/// </remarks>
/// <param name="Width">The image width in pixels.</param>
/// <param name="Height">The image height in pixels.</param>
/// <param name="Pixels"><c>Width * Height</c> pixels of four bytes each.</param>
public readonly record struct ObjectLightmapImage(int Width, int Height, ReadOnlyMemory<byte> Pixels)
{
    /// <inheritdoc />
    public override string ToString() => $"{Width}x{Height}";
}
