using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>
/// A surface's whole asset, decoded (games/igi/texture-bank.md §3.2): the color-key layer gives
/// the base colour at layer 0, and the detail layer of a two-texture surface at layer 1. A
/// compressed surface block carries the same split upstream of decode: the diffuse block at
/// layer 0 and its multi-layer continuation at layer 1. An asset whose layers decode to
/// compressed blocks keeps them
/// retail-verbatim in the tail fields (SRM.bme boot geometry): the block is the decoded surface,
/// and rebuilding a level from a decoded level 0 would correct the bank away from the original
/// game.
/// </summary>
public readonly record struct SurfaceAsset(
    TextureImage Diffuse,
    TextureImage? Detail,
    CompressedTextureImage? CompressedDiffuse = null,
    CompressedTextureImage? CompressedDetail = null);

/// <summary>
/// Decodes a surface's texture asset from bank bytes, in the representations the retail engine
/// actually reads. Replacement files are the exception (games/igi/mip-chain.md §3.4): this install
/// addresses them by asset name rather than by bank slot, so a filesystem replacement file keeps
/// the drop-in path.
/// </summary>
public static class SurfaceAssetReader
{
    /// <summary>The layer ordinal of a two-texture surface's detail image.</summary>
    public const int DetailLayer = 1;

    /// <summary>
    /// Decodes a replacement texture file in any of its accepted shapes: a version 12 pack, whose
    /// first frame's blocks are decoded; a loose bare <c>.tex</c> (the same layout the banks hold,
    /// so a mip chain the file carries survives); or a bare atlas / multi-layer <c>LOOP</c> bank
    /// (<see cref="TexAtlasFile"/>), whose layers read as the diffuse image and, where present,
    /// the detail image.
    /// </summary>
    public static SurfaceAsset Read(
        ReadOnlySpan<byte> data, ReadOnlySpan<Bgra32> palette = default)
    {
        if (PackPicture.Is(data))
        {
            PackPicture.Frame frame = PackPicture.ReadFirstFrame(data, buildMips: true);
            // A compressed diffuse is decoded and the detail block decoded with it, if there is
            // one.
            return frame.Compressed is { } diffuseBlock
                ? new(diffuseBlock.Decode(), frame.CompressedSurface?.Decode())
                : new(frame.Image, frame.Surface);
        }

        // An asset that is not an atlas goes to TexFile.Load, which throws on any version it does
        // not read.
        if (!TexAtlasFile.IsAtlas(data))
        {
            return new(TexFile.Load(data, palette), null);
        }

        // The span is copied because the atlas reader takes memory, not a span.
        TexAtlasFile atlas = TexAtlasFile.Read(data.ToArray());
        // A one-layer atlas gets no detail image; layer 1 is read only when a second layer exists.
        return atlas.Tiles.Count == 0
            ? throw new TextureFormatException("A replacement texture holds no layers.")
            : new(atlas.Tiles[0], atlas.Tiles.Count > 1 ? atlas.Tiles[DetailLayer] : null);
    }

    /// <summary>
    /// Decodes a replacement keeping compressed blocks compressed: an asset whose diffuse layer
    /// decodes to a block keeps it retail-verbatim, so the filter's border and mip regeneration
    /// (which must never synthesise over decoded compressed levels - SRM.bme boot geometry) cannot
    /// reach a replacement file's blocks either. A block-free replacement decodes
    /// exactly as <see cref="Read"/> would.
    /// </summary>
    public static SurfaceAsset ReadKeepingBlocks(
        ReadOnlyMemory<byte> data, ReadOnlySpan<Bgra32> palette = default)
    {
        if (!PackPicture.Is(data.Span))
        {
            return Read(data.Span, palette);
        }

        // Version 12 (games/igi/sources/mipmaps-www.md) carries its diffuse block and its optional
        // multi-layer continuation in one file: keep both kinds of block compressed, so the
        // filter's border and mip regeneration cannot reach a replacement file's blocks either
        // (SRM.bme boot geometry). A block-free version 12 file decodes exactly as Read would.
        PackPicture.Frame frame = PackPicture.ReadFirstFrame(data, buildMips: true);
        // A compressed frame keeps its blocks while also passing the frame's image as the diffuse,
        // and the plain surface detail is not kept.
        return frame.Compressed is { } diffuseBlock
            ? new(frame.Image, null, diffuseBlock, frame.CompressedSurface)
            : new(frame.Image, frame.Surface);
    }
}
