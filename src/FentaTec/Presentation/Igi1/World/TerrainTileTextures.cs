using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Formats.Textures;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// The ground tiles of a map's texture atlas, uploaded once.
/// Each is one page, filtered and wrapping so the world's texture-scale factor repeats it across the ground.
/// </summary>
internal sealed class TerrainTileTextures
{
    private const string LogCategory = "Terrain";

    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly MaterialDetailPack _detailMaps;
    private TextureHandle[] _tiles;

    /// <summary>
    /// Upload the atlas and attach each tile's detail page, the supplied one where there is one,
    /// otherwise one derived from the tile.
    /// </summary>
    public TerrainTileTextures(IGraphicsDevice device, IFentaTecLogger logger, MaterialDetailPack detailMaps, TexAtlasFile tiles, IReadOnlyList<Bgra32[]> derivedDetail)
    {
        _device = device;
        _logger = logger;
        _detailMaps = detailMaps;
        _tiles = UploadTiles(tiles, derivedDetail);
    }

    /// <summary>How many tiles uploaded ; zero means the terrain draws untextured.</summary>
    public int Count => _tiles.Length;

    /// <summary>One tile's page, where the index is the terrain cell's.</summary>
    public TextureHandle this[int index] => (uint)index < _tiles.Length ? _tiles[index] : TextureHandle.None;

    private TextureHandle[] UploadTiles(TexAtlasFile tiles, IReadOnlyList<Bgra32[]> derivedDetail)
    {
        // Null or an empty atlas gives no tiles; the indexer then returns None for every cell.
        if (tiles is not { Tiles.Count: > 0 })
        {
            _logger.Warning(LogCategory, "The level ships no ground texture atlas; the terrain draws untextured.");
            return [];
        }

        var handles = new TextureHandle[tiles.Tiles.Count];
        var width = tiles.TileWidth;
        var height = tiles.TileHeight;
        // A tile that fails to upload leaves its handle at the default, and the rest still load.
        for (var i = 0; i < handles.Length; i++)
        {
            var tile = tiles.Tiles[i].WithMipChain();
            // These end at the last tile's size, which the log compares with the atlas's declared
            // size.
            width = tile.Width;
            height = tile.Height;
            try
            {
                // Wrap + linear with mips.
                handles[i] = _device.CreateTexture(
                    new TextureDescription(tile.Width, tile.Height, tile.MipLevels, TextureFilter.Linear, TextureAddressMode.Repeat),
                    tile.Pixels);
                // The detail layer rides this same upload : the supplied packed page where there is one,
                // otherwise one derived from the tile's base level.
                if (derivedDetail is not null && i < derivedDetail.Count && derivedDetail[i].Length > 0)
                    _detailMaps?.AttachPacked(handles[i], derivedDetail[i], tile.Width, tile.Height);
                else
                    _detailMaps?.AttachDerived(handles[i], tile.GetLevel(0), tile.Width, tile.Height);
            }
            catch (Exception error) when (error is ArgumentException or GraphicsDeviceException)
            {
                _logger.Warning(LogCategory, $"Ground tile {i} did not upload: {error.Message}");
            }
        }

        _logger.Information(LogCategory, $"Ground tiles: {handles.Length} of {width}x{height}"
            + (width != tiles.TileWidth ? $" (atlas declares {tiles.TileWidth}x{tiles.TileHeight})." : "."));
        return handles;
    }

    /// <summary>Swap in a different atlas.</summary>
    public void Reload(TexAtlasFile tiles)
    {
        // Only valid handles are released here, since tiles that failed to upload hold defaults.
        foreach (var tile in _tiles)
            if (tile.IsValid)
            {
                _detailMaps?.Release(tile);
                _device.DestroyTexture(tile);
            }
        // No supplied detail pages on reload, so every tile derives its own.
        _tiles = UploadTiles(tiles, null);
    }

    public void Destroy()
    {
        foreach (var tile in _tiles)
        {
            _detailMaps?.Release(tile);
            _device.DestroyTexture(tile);
        }
    }
}
