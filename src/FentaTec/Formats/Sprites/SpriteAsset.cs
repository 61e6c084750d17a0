using FentaTec.Core.Graphics;
using FentaTec.Formats.Textures;

namespace FentaTec.Formats.Sprites;

/// <summary>
/// A decoded cast member: glyph atlases plus the frames that index into them.
/// </summary>
public sealed class SpriteAsset
{
    private readonly TextureImage[] _textures;
    private readonly SpriteFrame[] _frames;
    private readonly byte[]? _characterMap;
    private readonly Bgra32[]? _palette;

    internal SpriteAsset(
        string name,
        SpriteKind kind,
        TextureImage[] textures,
        SpriteFrame[] frames,
        int defaultWidth,
        int defaultHeight,
        int defaultAdvance,
        uint flags,
        Bgra32[]? palette,
        byte[]? characterMap,
        SpriteTileLayout? tileLayout = null)
    {
        Name = name;
        Kind = kind;
        TileLayout = tileLayout;
        _textures = textures;
        _frames = frames;
        DefaultWidth = defaultWidth;
        DefaultHeight = defaultHeight;
        DefaultAdvance = defaultAdvance;
        Flags = flags;
        _palette = palette;
        _characterMap = characterMap;
        // Built once from the defaults: texture 0, no offsets and zero texture coordinates.
        DefaultFrame = new SpriteFrame(0, defaultWidth, defaultHeight, 0, 0, defaultAdvance, flags, 0f, 0f, 0f, 0f);
    }

    public string Name { get; }
    public SpriteKind Kind { get; }

    /// <summary>Fixed layout of this Tile cast member, or <see langword="null"/> for other kinds.</summary>
    public SpriteTileLayout? TileLayout { get; }
    /// <summary>
    /// The returned list wraps the asset's own array rather than a copy.
    /// </summary>
    public IReadOnlyList<TextureImage> Textures => _textures;
    public IReadOnlyList<SpriteFrame> Frames => _frames;

    /// <summary>Default extent of a frame.</summary>
    public int DefaultWidth { get; }

    public int DefaultHeight { get; }
    public int DefaultAdvance { get; }
    public uint Flags { get; }

    /// <summary>The frame built from the defaults, returned for characters the map does not cover.</summary>
    public SpriteFrame DefaultFrame { get; }

    public ReadOnlySpan<Bgra32> Palette => _palette;
    public ReadOnlySpan<byte> CharacterMap => _characterMap;
    public bool IsFont => _characterMap is not null;

    /// <summary>
    /// Looks up a character's frame through a font's map.
    /// </summary>
    /// <exception cref="InvalidOperationException">The sprite is not a font.</exception>
    /// <remarks>
    /// A character whose map entry is zero or names no frame returns <see cref="DefaultFrame"/>.
    /// </remarks>
    public SpriteFrame GetGlyph(char character)
    {
        if (_characterMap is null)
        {
            throw new InvalidOperationException($"Sprite '{Name}' is not a font and has no character map.");
        }

        // The map is indexed by the character's low byte, so characters above 255 alias lower
        // ones; its entries are one-based frame numbers, with 0 meaning none.
        int slot = _characterMap[(byte)character] - 1;
        // A slot past the end of the frame list falls back to the default frame instead of
        // failing.
        return slot < 0 || slot >= _frames.Length ? DefaultFrame : _frames[slot];
    }

    /// <summary>The texture a frame draws from.</summary>
    public TextureImage GetTexture(in SpriteFrame frame)
    {
        // A frame index from outside this asset is rejected rather than used to read another
        // texture.
        ArgumentOutOfRangeException.ThrowIfNegative(frame.TextureIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(frame.TextureIndex, _textures.Length);
        return _textures[frame.TextureIndex];
    }

    public override string ToString() =>
        $"{Kind} '{Name}' frames={_frames.Length} textures={_textures.Length}{(IsFont ? " font" : string.Empty)}";
}
