using System.Globalization;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Sprites;
using FentaTec.Formats.Textures;

namespace FentaTec.Editor.Panels;

/// <summary>
/// Turns an asset's raw bytes into a displayable picture, shared by the
/// Content browser's thumbnails and its Picture viewer tab so a <c>.tex</c>
/// in either is the same picture. A pure decode with no GPU and no I/O -
/// the bytes in, the caller's pixels out - so it serves a grid tile as well
/// as the full canvas, and stays unit-testable on its own.
/// </summary>
internal static class ContentPictures
{
    /// <summary>
    /// The extensions with a picture to show, lower-cased and dotted - the
    /// single list the grid and the viewer both gate on, so a new format is
    /// one line here.
    /// </summary>
    public static readonly HashSet<string> Extensions = new(StringComparer.Ordinal)
    {
        ".tex", ".tga", ".jpg", ".jpeg", ".spr", ".pic", ".fnt", ".bmp", ".png",
    };

    /// <summary>Containers that hold frames of pixels - a sprite, a pic, a font.</summary>
    private static readonly HashSet<string> Sprites = new(StringComparer.Ordinal)
    {
        ".spr", ".pic", ".fnt",
    };

    /// <summary>
    /// Decodes <paramref name="bytes"/> into a picture, plus a one-line <paramref name="facts"/>
    /// to say what it is (a frame count, a font's glyphs) - the detail under
    /// the title. Returns false, with <paramref name="picture"/> null, where the bytes are not a
    /// picture or will not decode, so the caller can say so rather than show a void.
    /// </summary>
    public static bool TryDecode(string extension, ReadOnlyMemory<byte> bytes, out TextureImage? picture, out string facts)
    {
        var data = bytes.Span;
        facts = string.Empty;
        picture = null;

        // A .spr/.pic/.fnt is handed to the sprite reader outright; an ILFF
        // that turned out to be a font is likewise one. Anything else that is
        // an ILFF (a sound, a world part) is no picture, so it falls through
        // to say "no preview" rather than fail.
        if (Sprites.Contains(extension)
            || (IlffContainer.IsIlff(data) && IlffContainer.Read(bytes).FormType == IlffTags.Font))
        {
            // The extension is passed on, so the reader can tell a font from a sprite where the
            // container alone would not.
            var sprite = SpriteLoader.Load(bytes, extension);
            picture = SpriteSheet.Compose(sprite);

            // Say what the file actually is - a font by its glyphs, a sprite
            // by its frames and textures.
            facts = sprite.IsFont
                ? string.Create(CultureInfo.InvariantCulture, $"font, {SpriteSheet.GlyphCount(sprite)} glyphs, {sprite.DefaultHeight} px high")
                : string.Create(CultureInfo.InvariantCulture, $"sprite, {sprite.Frames.Count} frame(s), {sprite.Textures.Count} texture(s)");
            // A sprite with nothing to compose yields no picture, so the result follows the
            // composed picture rather than being true outright.
            return picture is not null;
        }

        // A .bmp, known by its "BM" signature.
        if (data.Length > 2 && data[0] == 0x42 && data[1] == 0x4D)
        {
            // The length test guards only the two signature bytes; a truncated header is left for
            // the reader to reject.
            var bitmap = BitmapImage.Read(data);
            // The spread copies the bitmap's pixels into a fresh array for the picture to own.
            picture = TextureImage.FromPixels(bitmap.Width, bitmap.Height, [.. bitmap.Pixels]);
            facts = "bitmap";
            return true;
        }

        // Only the extension-free formats reach here, sniffed by content, so a picture with the
        // wrong extension still decodes.
        if (!ImageSniffer.TryDecode(data, out picture))
            return false;

        // Facts stays empty here, so the title shows no detail line for a plain image.
        return picture is not null;
    }
}
