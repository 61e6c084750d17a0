using FentaTec.Core.Graphics;

namespace FentaTec.UI.Drawing;

/// <summary>
/// Creates and frees the full-colour images the UI draws from (font atlases, the generated
/// surfaces). The renderer implements it, so an image lives wherever the renderer keeps textures.
/// </summary>
public interface IUiImageFactory
{
    /// <summary>Creates an image of <paramref name="width"/> by <paramref name="height"/> from row-major pixels.</summary>
    UiImage CreateImage(int width, int height, ReadOnlySpan<Bgra32> pixels);

    /// <summary>Replaces every pixel of an image made by <see cref="CreateImage"/>.</summary>
    void UpdateImage(UiImage image, ReadOnlySpan<Bgra32> pixels);

    /// <summary>Frees an image; the handle is not valid afterwards.</summary>
    void DestroyImage(UiImage image);
}
