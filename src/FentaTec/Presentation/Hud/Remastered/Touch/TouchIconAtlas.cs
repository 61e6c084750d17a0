using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using FentaTec.Core.Graphics;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;

#nullable enable
namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>The action buttons' raster icons: <c>touch-icons.bin</c>, embedded in the
/// binary as one coverage atlas — each button's icon a square tile of it, named after its button.
/// A button with an icon draws the atlas tile instead of its painted glyph; one without keeps the
/// glyph — the miss is silent. A small draw uses the half-resolution atlas, whose texels hold each
/// 4-texel block's average — the mipmaps the shipped icons never carried.</summary>
public sealed class TouchIconAtlas : IDisposable
{
    private const string Resource = "FentaTec.Presentation.touch-icons.bin";
    private readonly RhiImageFactory _images;
    private UiImage _full, _half;
    private int _tile, _columns, _rows;
    private bool _loaded;
    private readonly Dictionary<TouchButton, int> _tiles = [];

    public TouchIconAtlas(IGraphicsDevice device)
    {
        _images = new RhiImageFactory(device ?? throw new ArgumentNullException(nameof(device)));
    }

    /// <summary>Draws <paramref name="button"/>'s icon centred on <paramref name="centre"/>, filling a
    /// <paramref name="side"/>-sized square in <paramref name="ink"/> — false when the button has no
    /// icon (the button keeps its painted glyph).</summary>
    public bool TryDraw(UiPainter painter, TouchButton button, UiVec2 centre, float side, Bgra32 ink)
    {
        ArgumentNullException.ThrowIfNull(painter);
        Load();
        if (!_tiles.TryGetValue(button, out var index) || !_full.IsValid)
            return false;
        // Big draws sample the full-resolution atlas; small draws use the half atlas, whose
        // texels are each 4-texel block's average.
        bool small = side <= _tile * 0.6f && _half.IsValid;
        // The inset trims one texel of whichever atlas is sampled (2 in full-size units on the
        // half atlas) so filtering does not bleed in the neighbouring tile.
        float inset = small ? 2f : 1f; // one texel of the atlas in use
        float sheetWidth = _columns * _tile, sheetHeight = _rows * _tile;
        // Tiles are laid out row-major, matching Tiles; index 5 with 3 columns sits at column 2,
        // row 1.
        float x = index % _columns * _tile, y = index / _columns * _tile;
        var sheet = new UiRect((x + inset) / sheetWidth, (y + inset) / sheetHeight,
            (_tile - inset * 2f) / sheetWidth, (_tile - inset * 2f) / sheetHeight);
        painter.DrawSprite(small ? _half : _full,
            new UiRect(centre.X - side * 0.5f, centre.Y - side * 0.5f, side, side),
            sheet, ink, UiBlend.Hardware);
        return true;
    }

    public void Dispose()
    {
        // Clearing _loaded lets the next TryDraw load the atlas again from the resource.
        _images.DestroyImage(_full);
        _images.DestroyImage(_half);
        _full = default;
        _half = default;
        _tiles.Clear();
        _loaded = false;
    }

    private void Load()
    {
        if (_loaded)
            return;
        // Set before reading, so a missing or bad resource is tried only once and the painted
        // glyphs stay in use.
        _loaded = true;
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource);
        if (resource is null)
            return; // a build without the atlas just keeps the painted glyphs
        using var reader = new BinaryReader(resource, Encoding.UTF8);
        if (!reader.ReadBytes(4).AsSpan().SequenceEqual("OITI"u8))
            return;
        _tile = reader.ReadUInt16();
        int count = reader.ReadUInt16();
        for (int i = 0; i < count; i++)
        {
            // Names that do not parse to a button are skipped but keep their index, so the tile
            // order still matches the file.
            if (Enum.TryParse<TouchButton>(reader.ReadString(), out var button))
                _tiles[button] = i;
        }
        // A near-square grid: 10 tiles give 4 columns and 3 rows.
        _columns = (int)MathF.Ceiling(MathF.Sqrt(count));
        _rows = (count + _columns - 1) / _columns;
        int width = _columns * _tile, height = _rows * _tile;
        var coverage = reader.ReadBytes(count * _tile * _tile);
        // A truncated coverage block leaves no tiles, so every button falls back to its glyph.
        if (coverage.Length != count * _tile * _tile)
        {
            _tiles.Clear(); // a short atlas: place nothing
            return;
        }
        var pixels = Tiles(coverage, count, _tile, _columns, width, height);
        _full = _images.CreateImage(width, height, pixels);
        // Integer halving drops a final odd row or column of texels.
        _half = _images.CreateImage(width / 2, height / 2, Halved(pixels, width, height));
    }

    private static Bgra32[] Tiles(byte[] coverage, int count, int tile, int columns, int width, int height)
    {
        var pixels = new Bgra32[width * height];
        for (int i = 0; i < count; i++)
        {
            int ox = i % columns * tile, oy = i / columns * tile;
            for (int y = 0; y < tile; y++)
            {
                for (int x = 0; x < tile; x++)
                    pixels[(oy + y) * width + ox + x] = Bgra32.FromRgba(255, 255, 255, coverage[(i * tile + y) * tile + x]);
            }
        }
        return pixels;
    }

    /// <summary>Each block average is rounded to nearest (never down) so a solid run stays solid
    /// at this scale — a corner that floored to zero would paint a phantom notch into the
    /// icon.</summary>
    private static Bgra32[] Halved(Bgra32[] pixels, int width, int height)
    {
        int half_width = width / 2, half_height = height / 2;
        var result = new Bgra32[half_width * half_height];
        for (int y = 0; y < half_height; y++)
        {
            for (int x = 0; x < half_width; x++)
            {
                int i = y * 2 * width + x * 2;
                int sum = pixels[i].A + pixels[i + 1].A + pixels[i + width].A + pixels[i + width + 1].A;
                // Adding 2 before dividing by 4 rounds to nearest: alphas 255, 255, 255, 254 sum
                // to 1019 and give 255, not 254.
                result[y * half_width + x] = Bgra32.FromRgba(255, 255, 255, (byte)((sum + 2) / 4));
            }
        }
        return result;
    }
}
