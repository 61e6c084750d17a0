using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Formats.Textures;
using FentaTec.Formats.World;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// Loads one world's terrain from disk.
///
/// <para>
/// The <c>.ctr</c> tree and the <c>.cmd</c> geometry are required; without either nothing is
/// loaded. The companion streams are each optional:
///
/// <list type="bullet">
/// <item><c>.bit</c> — the visibility bitmaps.</item>
/// <item><c>.hmp</c>/<c>.lmp</c> — the height field and its lightmap pages.</item>
/// <item><c>.tex</c> — the ground tile atlas.</item>
/// <item><c>.qvm</c> — the script that defines the materials and tile maps. Without it the terrain
/// has neither.</item>
/// </list>
///
/// The script is executed with <see cref="MaterialNative"/> and <see cref="TileMapNative"/> bound to
/// natives that record what each call registers. A script that faults is reported; whatever it
/// registered before the fault is kept.
/// </para>
/// </summary>
public sealed partial class TerrainLoader
{
    public const string MaterialNative = "CreateTerrainMaterial";
    public const string TileMapNative = "CreateTerrainTileMap";

    private const string LogCategory = "Terrain";

    private readonly NativeRegistry _natives;
    private readonly ResourceRegistry _resources;
    private readonly IFentaTecLogger _logger;

    public TerrainLoader(ResourceRegistry resources, NativeRegistry natives, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);

        _resources = resources;
        _natives = natives;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Loads the terrain of the world at <paramref name="basePath"/>. <c>null</c> when the tree or
    /// the geometry is absent, or the tree is malformed.
    /// </summary>
    public TerrainData? Load(string basePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(basePath);

        if (!_resources.TryLoad(basePath + ".ctr", out ReadOnlyMemory<byte> octreeBytes))
        {
            _logger.Warning(LogCategory, $"'{basePath}.ctr' is absent; no chunked terrain is loaded from this path.");
            return null;
        }

        if (!_resources.TryLoad(basePath + ".cmd", out ReadOnlyMemory<byte> commandBytes))
        {
            _logger.Warning(LogCategory, $"'{basePath}.cmd' is absent; no chunked terrain is loaded from this path.");
            return null;
        }

        TerrainOctree octree;
        try
        {
            octree = TerrainOctree.Read(octreeBytes);
        }
        catch (PackFormatException ex)
        {
            _logger.Warning(LogCategory, $"'{basePath}.ctr' is malformed: {ex.Message}");
            return null;
        }

        // Unlike the tree, a geometry read that fails is not caught here.
        TerrainCommands commands = TerrainCommands.Read(commandBytes);

        // An absent .bit file is read as empty memory rather than skipped, so the terrain always
        // has a visibility object.
        TerrainVisibility visibility = TerrainVisibility.Read(
            _resources.TryLoad(basePath + ".bit", out ReadOnlyMemory<byte> visibilityBytes) ? visibilityBytes : default);

        TerrainHeightmap? heightmap = _resources.TryLoad(basePath + ".hmp", out ReadOnlyMemory<byte> heightmapBytes)
            ? TerrainHeightmap.Read(heightmapBytes)
            : null;

        TerrainLightmaps? lightmaps = _resources.TryLoad(basePath + ".lmp", out ReadOnlyMemory<byte> lightmapBytes)
            ? TerrainLightmaps.Read(lightmapBytes)
            : null;

        TexAtlasFile? tiles = ReadTiles(basePath + ".tex");

        var materials = new Dictionary<int, TerrainMaterial>();
        var tileMaps = new Dictionary<int, TerrainTileMap>();
        RunScript(basePath + ".qvm", materials, tileMaps);

        // Tree defects and block defects are gathered together, and the terrain is returned even
        // when it is not usable.
        List<string> defects = [.. octree.Defects];
        AddBlockDefects(octree, commands, defects);

        var terrain = new TerrainData(
            octree, commands, visibility, heightmap, lightmaps, tiles, materials, tileMaps, defects);

        _logger.Information(
            LogCategory,
            $"Loaded terrain from '{basePath}': {octree.Count} node(s), {commands.Length} byte(s) of geometry, {visibility.GridCount} bitmap(s), {heightmap?.GridCount ?? 0} heightmap(s), {lightmaps?.OccupiedCount ?? 0} lightmap page(s), " +
            $"{tiles?.Tiles.Count ?? 0} ground tile(s), {materials.Count} material(s), {tileMaps.Count} tile map(s).");

        if (!terrain.IsUsable)
        {
            _logger.Warning(LogCategory, $"The terrain is not drawable: {string.Join("; ", defects)}.");
        }

        return terrain;
    }

    /// <summary>
    /// The ground tiles. <c>null</c> when the file is absent or does not decode; the terrain then
    /// draws untextured.
    /// </summary>
    /// <summary>
    /// Adds the geometry's own problems to the tree's: every leaf of the tree (record 1 onward)
    /// must name a command block the geometry holds whole. Like the tree's, only the total is
    /// reported, in one line, and only when some leaf fails.
    /// </summary>
    private static void AddBlockDefects(TerrainOctree octree, TerrainCommands commands, List<string> defects)
    {
        int unreadable = 0;
        ReadOnlySpan<TerrainNode> nodes = octree.Nodes;
        for (int i = TerrainOctree.RootIndex; i < nodes.Length; i++)
        {
            if (nodes[i].IsLeaf && !commands.TryGetBlock(nodes[i].CommandOffset, out _))
            {
                unreadable++;
            }
        }

        if (unreadable > 0)
        {
            defects.Add($"{unreadable} leaf block(s) lie outside the geometry or are malformed");
        }
    }

    private TexAtlasFile? ReadTiles(string path)
    {
        if (!_resources.TryLoad(path, out ReadOnlyMemory<byte> bytes))
        {
            _logger.Warning(LogCategory, $"'{path}' is absent; the terrain draws untextured.");
            return null;
        }

        try
        {
            return TexAtlasFile.Read(bytes);
        }
        catch (TextureFormatException ex)
        {
            _logger.Warning(LogCategory, $"'{path}' did not decode: {ex.Message}");
            return null;
        }
    }

    private void RunScript(
        string path,
        Dictionary<int, TerrainMaterial> materials,
        Dictionary<int, TerrainTileMap> tileMaps)
    {
        if (!_resources.TryLoad(path, out ReadOnlyMemory<byte> bytes))
        {
            _logger.Warning(LogCategory, $"'{path}' is absent; the terrain has no materials or tile maps.");
            return;
        }

        // Both natives close over this call's dictionaries, so they are registered per load and
        // removed in the finally block; a later load never writes into an earlier terrain's maps.
        _natives.RegisterFunction(MaterialNative, call => ReadMaterial(call, materials), argumentCount: 226);
        _natives.RegisterFunction(TileMapNative, call => ReadTileMap(call, tileMaps), argumentCount: 65);

        try
        {
            // Reading the program sits inside the try so that a malformed script is logged like a
            // fault, and the natives are still unregistered.
            var interpreter = new QvmInterpreter(QvmProgram.Read(bytes), _natives);
            QvmError error = interpreter.Run();

            // A fault does not clear the dictionaries; materials and tile maps registered before
            // it stay in the terrain.
            if (error != QvmError.None)
            {
                _logger.Warning(LogCategory, $"'{path}' faulted with {error}: {interpreter.ErrorMessage}");
            }
        }
        catch (QvmFormatException ex)
        {
            _logger.Warning(LogCategory, $"'{path}' is malformed: {ex.Message}");
        }
        finally
        {
            _natives.Unregister(MaterialNative);
            _natives.Unregister(TileMapNative);
        }
    }

    // The material number and its tile map come first, then 32 bands of 7 operands each in the
    // order the script states them. The two distances are given at twice the renderer's units and
    // are halved here.
    private QvmValue ReadMaterial(QvmCallContext call, Dictionary<int, TerrainMaterial> materials)
    {
        // 226 operands are the material number, its tile map number and 32 bands of 7 (2 + 32 ×
        // 7). A shorter call registers nothing.
        if (call.ArgumentCount < 226)
        {
            _logger.Warning(LogCategory, $"{MaterialNative} was called with {call.ArgumentCount} arguments, expected {226}.");
            return QvmValue.Zero;
        }

        int material = call.GetInt32(0);
        int tileMap = call.GetInt32(1);

        var bands = new TerrainMaterialBand[32];

        for (int band = 0; band < bands.Length; band++)
        {
            // Band n starts at operand 2 + 7n, so band 0 uses operands 2 to 8 and band 31 ends at
            // operand 225.
            int at = 2 + (band * 7);

            bands[band] = new TerrainMaterialBand(
                Enabled: call.GetInt32(at),
                Unknown1: call.GetSingle(at + 1),
                Unknown2: call.GetSingle(at + 2),
                Scale0: call.GetSingle(at + 3) * 0.5f,
                TileMap0: call.GetInt32(at + 4),
                Scale1: call.GetSingle(at + 5) * 0.5f,
                TileMap1: call.GetInt32(at + 6));
        }

        // A later call with the same material number replaces the earlier entry.
        materials[material] = new TerrainMaterial(material, tileMap, bands);
        return QvmValue.Zero;
    }

    private QvmValue ReadTileMap(QvmCallContext call, Dictionary<int, TerrainTileMap> tileMaps)
    {
        // 65 operands are the tile map number and 64 cell indices.
        if (call.ArgumentCount < 65)
        {
            _logger.Warning(LogCategory, $"{TileMapNative} was called with {call.ArgumentCount} arguments, expected {65}.");
            return QvmValue.Zero;
        }

        int number = call.GetInt32(0);
        byte[] indices = new byte[64];

        for (int cell = 0; cell < indices.Length; cell++)
        {
            // The cast keeps only the low 8 bits, so a value of 300 is stored as 44.
            indices[cell] = (byte)call.GetInt32(1 + cell);
        }

        // A later call with the same number replaces the earlier tile map.
        tileMaps[number] = new TerrainTileMap(number, indices);
        return QvmValue.Zero;
    }
}
