/*
 * Uploads each tile of a ground texture atlas as its own mip-mapped GPU texture and attaches a
 * detail map to each, either precomputed per tile or derived from the tile's top level. Handles
 * sit at their atlas index, so a tile that fails to upload keeps its slot at the default handle,
 * and later tiles keep their numbers. Reload destroys the current tiles and their detail entries,
 * then uploads a new atlas without precomputed detail.
 */
using GarnoVik.Core.Configuration.Presets;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Formats.Textures;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Igi1.World;

/// <summary>
/// The level's ground tile textures, one GPU texture per atlas tile.
/// </summary>
/// <remarks>
/// Tiles wrap only at the Ultra preset; every other preset clamps them.
/// </remarks>
internal sealed class TerrainTileTextures
{
    private const string LogCategory = "Terrain";

    private readonly IGraphicsDevice _device;
    private readonly IGarnoVikLogger _logger;
    private readonly MaterialDetailPack? _detailMaps;
    /// <summary>
    /// Replaced wholesale by Reload. It is empty when no atlas was supplied.
    /// </summary>
    private TextureHandle[] _tiles;

    public TerrainTileTextures(
        IGraphicsDevice device, IGarnoVikLogger logger,
        MaterialDetailPack? detailMaps,
        TexAtlasFile? tiles, IReadOnlyList<Bgra32[]>? derivedDetail)
    {
        _device = device;
        _logger = logger;
        _detailMaps = detailMaps;
        _tiles = UploadTiles(tiles, derivedDetail);
    }

    /// <summary>The number of tiles the set holds.</summary>
    public int Count => _tiles.Length;

    /// <summary>One tile's GPU texture, or <see cref="TextureHandle.None" /> out of range.</summary>
    public TextureHandle this[int index] => (uint)index < (uint)_tiles.Length ? _tiles[index] : TextureHandle.None;

    /// <summary>
    /// A missing or empty atlas logs a warning and yields an empty array, so Count is 0 and the
    /// indexer returns None everywhere.
    /// </summary>
    private TextureHandle[] UploadTiles(TexAtlasFile? tiles, IReadOnlyList<Bgra32[]>? derivedDetail)
    {
        if (tiles is null || tiles.Tiles.Count == 0)
        {
            _logger.Warning(LogCategory, "The level ships no ground texture atlas; the terrain draws untextured.");
            return [];
        }

        TextureHandle[] handles = new TextureHandle[tiles.Tiles.Count];
        // These start at the atlas's declared size and take each uploaded tile's actual size, so
        // the log reports the last tile's. For example, 256x256 tiles in an atlas declaring
        // 128x128 log "of 256x256 (atlas declares 128x128)."
        int width = tiles.TileWidth;
        int height = tiles.TileHeight;
        for (int i = 0; i < handles.Length; i++)
        {
            TextureImage tile = tiles.Tiles[i].WithMipChain();
            width = tile.Width;
            height = tile.Height;
            try
            {
                // The address mode is read from the global preset at upload time, so a later
                // preset change applies only after Reload.
                handles[i] = _device.CreateTexture(new TextureDescription(
                    tile.Width, tile.Height, tile.MipLevels, TextureFilter.Linear,
                    GraphicsPresetRegistry.Default.Current == GraphicsPreset.Ultra ? TextureAddressMode.Repeat : TextureAddressMode.Clamp), tile.Pixels);
                // Precomputed detail is used when the level supplies it; otherwise
                // it is derived from the tile's top level.
                if (derivedDetail is not null && i < derivedDetail.Count && derivedDetail[i].Length > 0)
                    _detailMaps?.AttachPacked(handles[i], derivedDetail[i], tile.Width, tile.Height);
                else
                    _detailMaps?.AttachDerived(handles[i], tile.GetLevel(0), tile.Width, tile.Height);
            }
            catch (Exception ex) when (ex is ArgumentException or GraphicsDeviceException)
            {
                // A failed tile is logged and skipped; if only the detail attach throws, the
                // created handle stays in the array.
                _logger.Warning(LogCategory, $"Ground tile {i} did not upload: {ex.Message}");
            }
        }

        _logger.Information(LogCategory,
            $"Ground tiles: {handles.Length} of {width}x{height}" +
            (width != tiles.TileWidth ? $" (atlas declares {tiles.TileWidth}x{tiles.TileHeight})." : "."));
        return handles;
    }

    public void Reload(TexAtlasFile? tiles)
    {
        foreach (TextureHandle tile in _tiles)
        {
            // Invalid handles from failed uploads are skipped.
            if (tile.IsValid)
            {
                _detailMaps?.Release(tile);
                _device.DestroyTexture(tile);
            }
        }
        // With no precomputed detail, every tile derives its detail map from its own top level.
        _tiles = UploadTiles(tiles, derivedDetail: null);
    }

    public void Destroy()
    {
        foreach (TextureHandle tile in _tiles)
        {
            _detailMaps?.Release(tile);
            _device.DestroyTexture(tile);
        }
    }
}
