using FentaTec.Core.Graphics;
using FentaTec.Formats.Textures;

namespace FentaTec.Formats.Sprites;

// A sprite is rarely one picture: a font is a row of glyph cells, an animation a strip of frames. SpriteSheet lays
// the frames of an asset out in one image — a font in character-map order, an asset with a tile grid in that grid,
// anything else in a grid of its own frame images.
//
// Frames pack by pixel rectangle, each drawn at the size its record declares, each sampled over the UV window it names.
// That keeps a font substitute and a tile sheet faithful to their own geometry. A frame without a U/V window samples
// its whole image.
public static class SpriteSheet
{
    const int Gap = 2;           // Empty border around every placed frame, so a filter never bleeds one frame into another.
    const int GlyphColumns = 16;
    const int MaximumEdge = 2048;
    const int MaximumFrames = 400;

    // Pangram plus a digit run, so a font sheet can be checked at a glance.
    public const string SampleText = "The quick brown fox jumps over the lazy dog 0123456789";

    public static TextureImage? Compose(SpriteAsset sprite)
    {
        ArgumentNullException.ThrowIfNull(sprite);
        if (sprite.IsFont)
            return ComposeFont(sprite);
        return sprite.TileLayout is { } tiles ? ComposeTiles(sprite, tiles) : ComposeFrames(sprite);
    }

    // Character codes that point at a frame that exists.
    public static int GlyphCount(SpriteAsset sprite)
    {
        ArgumentNullException.ThrowIfNull(sprite);
        int count = 0;
        ReadOnlySpan<byte> map = sprite.CharacterMap;
        foreach (byte glyphIndex in map)
        {
            if (glyphIndex > 0 && glyphIndex <= sprite.Frames.Count)
                count++;
        }
        return count;
    }

    static TextureImage? ComposeTiles(SpriteAsset sprite, SpriteTileLayout tiles)
    {
        // A zero default size is raised to 1 so the canvas and cell positions stay non-zero.
        int cellWidth = Math.Max(1, sprite.DefaultWidth);
        int cellHeight = Math.Max(1, sprite.DefaultHeight);
        var canvas = new Canvas(Math.Min(MaximumEdge, tiles.Columns * cellWidth), Math.Min(MaximumEdge, tiles.Rows * cellHeight));

        bool anyPlaced = false;
        for (int row = 0; row < tiles.Rows; row++)
        for (int column = 0; column < tiles.Columns; column++)
        {
            int cellIndex = tiles.GetFrameIndex(column, row);
            // Cells naming a missing frame, including frame numbers equal to the frame count, are
            // left empty.
            if (cellIndex < 0 || cellIndex >= sprite.Frames.Count)
                continue;
            (int width, int height) = Size(sprite, sprite.Frames[cellIndex]);
            if (width <= 0 || height <= 0)
                continue;
            canvas.Blit(sprite, sprite.Frames[cellIndex], column * cellWidth, row * cellHeight);
            anyPlaced = true;
        }

        return anyPlaced ? canvas.ToImage() : null;
    }

    static TextureImage? ComposeFrames(SpriteAsset sprite)
    {
        // Frames with no drawable size are dropped before the cap, so up to 400 visible frames are
        // placed.
        List<SpriteFrame> placed = sprite.Frames.Where(f => Size(sprite, f) is var (w, h) && w > 0 && h > 0).Take(MaximumFrames).ToList();
        if (placed.Count == 0)
            return null;

        int cellWidth = placed.Max(f => Size(sprite, f).Width);
        int cellHeight = placed.Max(f => Size(sprite, f).Height);
        // A near-square grid: 10 frames give 4 columns and 3 rows.
        int columns = Math.Max(1, Math.Min(placed.Count, (int)Math.Ceiling(Math.Sqrt(placed.Count))));
        // Clamp after reducing to fit: a cell wider than the sheet is drawn short and unavailable beyond MaximumEdge.
        columns = Math.Max(1, Math.Min(columns, MaximumEdge / (cellWidth + Gap)));
        int rows = (placed.Count + columns - 1) / columns;
        // The trailing gap after the last column and row is subtracted, and both edges are capped
        // at 2048.
        var canvas = new Canvas(Math.Min(MaximumEdge, columns * (cellWidth + Gap) - Gap),
            Math.Min(MaximumEdge, rows * (cellHeight + Gap) - Gap));

        for (int i = 0; i < placed.Count; i++)
            canvas.Blit(sprite, placed[i], (i % columns) * (cellWidth + Gap), (i / columns) * (cellHeight + Gap));
        return canvas.ToImage();
    }

    static TextureImage? ComposeFont(SpriteAsset sprite)
    {
        // Glyph rows: printable, and pointing at a frame that exists and has a size.
        List<(char Char, SpriteFrame Frame)> printable = [];
        // Codes below 0x20 are control characters and get no glyph cell.
        for (int code = 0x20; code < 0x100; code++)
        {
            // Map values are 1-based; 0 means no glyph, so the frame is at glyphIndex - 1.
            int glyphIndex = sprite.CharacterMap[code];
            if (glyphIndex > 0 && glyphIndex <= sprite.Frames.Count)
            {
                (int width, int height) = Size(sprite, sprite.Frames[glyphIndex - 1]);
                if (width > 0 && height > 0)
                    printable.Add(((char)code, sprite.Frames[glyphIndex - 1]));
            }
        }

        if (printable.Count == 0)
            return null;

        int cellWidth = printable.Max(g => Size(sprite, g.Frame).Width) + Gap * 2; // Glyph columns
        // The sample row height covers glyphs hanging below their offset as well as the asset's
        // declared height.
        int glyphHeight = Math.Max(sprite.DefaultHeight, printable.Max(g => g.Frame.OffsetY + Size(sprite, g.Frame).Height));
        int cellHeight = printable.Max(g => Size(sprite, g.Frame).Height) + Gap * 2; // Glyph rows

        // Sample row: SampleText laid out by the advance each glyph declares.
        // Unlike the glyph rows below, every character occurrence reserves space, so the game's kerning is legible.
        int sample = SampleText.Sum(c => Advance(sprite, c));
        // The sheet is at least as wide as 16 glyph cells, so the glyph rows always fit beside a
        // short sample.
        int sampleWidth = Math.Min(MaximumEdge, Math.Max(sample, GlyphColumns * cellWidth));
        int sampleRows = (printable.Count + GlyphColumns - 1) / GlyphColumns;
        int glyphTop = glyphHeight + Gap * 6; // Line breathing room between the two rows
        var canvas = new Canvas(sampleWidth, Math.Min(MaximumEdge, glyphTop + sampleRows * cellHeight));

        int pen = 0;
        foreach (char c in SampleText)
        {
            SpriteFrame glyph = sprite.GetGlyph(c);
            if (c != ' ' && Size(sprite, glyph).Width > 0) // A space is not drawn, only advanced over.
                canvas.Blit(sprite, glyph, pen + glyph.OffsetX, glyph.OffsetY);
            pen += Advance(sprite, c);
        }

        for (int i = 0; i < printable.Count; i++)
            canvas.Blit(sprite, printable[i].Frame,
                (i % GlyphColumns) * cellWidth + Gap,
                glyphTop + (i / GlyphColumns) * cellHeight + Gap);
        return canvas.ToImage();
    }

    // The pen advance for one character: the glyph's own advance, else the asset's default advance, else the width
    // drawn for the glyph; never less than 1.
    static int Advance(SpriteAsset sprite, char c)
    {
        SpriteFrame glyph = sprite.GetGlyph(c);
        return Math.Max(1, glyph.Advance > 0 ? glyph.Advance :
            sprite.DefaultAdvance > 0 ? sprite.DefaultAdvance :
            Size(sprite, glyph).Width);
    }

    // The drawn size of one frame: its declared size, or the size of the image it samples.
    static (int Width, int Height) Size(SpriteAsset sprite, SpriteFrame frame)
    {
        if (frame.TextureIndex < 0 || frame.TextureIndex >= sprite.Textures.Count)
            return (0, 0);
        // A declared size wins over the UV window; both edges are capped at 2048.
        if (frame.Width > 0 && frame.Height > 0)
            return (Math.Min(frame.Width, MaximumEdge), Math.Min(frame.Height, MaximumEdge));
        TextureImage texture = sprite.Textures[frame.TextureIndex];
        // A window with zero width or height counts as none, so the whole image's size is used.
        if (frame.U1 == frame.U0 || frame.V1 == frame.V0)
            return (texture.Width, texture.Height);
        // The size is the UV window's span scaled to the texture: 0.25 of a 256-pixel texture is
        // 64.
        return ((int)Math.Round(Math.Abs(frame.U1 - frame.U0) * texture.Width),
            (int)Math.Round(Math.Abs(frame.V1 - frame.V0) * texture.Height));
    }

    sealed class Canvas
    {
        // Tiny atlas glyphs are point samples, not a scaling blend: interpolation moves border texels.
        private readonly int _width, _height;
        private readonly Bgra32[] _pixels;

        public Canvas(int width, int height)
        {
            _width = width;
            _height = height;
            _pixels = new Bgra32[Math.Max(1, _width) * Math.Max(1, _height)];
        }

        public void Blit(SpriteAsset sprite, SpriteFrame frame, int left, int top)
        {
            (int width, int height) = Size(sprite, frame);
            TextureImage texture = sprite.Textures[frame.TextureIndex];
            ReadOnlySpan<Bgra32> source = texture.Pixels;
            // A window with zero width or height counts as none and the whole image is sampled.
            bool window = frame.U1 != frame.U0 && frame.V1 != frame.V0;
            for (int y = 0; y < height; y++)
            {
                int destinationY = top + y;
                if (destinationY < 0 || destinationY >= _height)
                    continue;
                // Samples are taken at pixel centres and clamped, so a window reaching to 1.0
                // never reads past the last row.
                int sourceY = Math.Clamp(
                    (int)(((window ? frame.V0 + (frame.V1 - frame.V0) * ((y + 0.5f) / height) : (y + 0.5f) / height) * texture.Height)),
                    0,
                    texture.Height - 1);
                for (int x = 0; x < width; x++)
                {
                    int destinationX = left + x;
                    if (destinationX < 0 || destinationX >= _width)
                        continue;
                    int sourceX = Math.Clamp(
                        (int)(((window ? frame.U0 + (frame.U1 - frame.U0) * ((x + 0.5f) / width) : (x + 0.5f) / width) * texture.Width)),
                        0,
                        texture.Width - 1);
                    Bgra32 colour = source[(sourceY * texture.Width) + sourceX];
                    // Fully transparent texels are skipped, so overlapping frames keep what was
                    // drawn beneath them.
                    if (colour.A > 0)
                        _pixels[(destinationY * _width) + destinationX] = colour;
                }
            }
        }

        public TextureImage ToImage() => TextureImage.FromPixels(Math.Max(1, _width), Math.Max(1, _height), _pixels);
    }
}
