using FentaTec.Engine.Audio;
using FentaTec.Engine.Level;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Core.Diagnostics;
using FentaTec.Formats;

namespace FentaTec.Game.World;

/// <summary>
/// Brings a mission into the world: its scene and properties from the mission directory, the
/// terrain from <c>terrain/terrain*</c>, then the common sprites, textures and sounds every
/// mission reads.
/// </summary>
/// <remarks>
/// Shared content absent from the installation is recorded, not thrown: the mission loads
/// without it and the missing parts are reported as pending.
/// </remarks>
public sealed class MissionLoader
{
    /// <summary>
    /// This is the category every loader log line is written under.
    /// </summary>
    private const string LogCategory = "Mission";

    /// <summary>The common search directory every mission reads from.</summary>
    public const string CommonSearchDirectory = "LOCAL:common/";

    /// <summary>The common sprite archive entry every mission backdrop is built from.</summary>
    public const string CommonSpritesArchive = "LOCAL:common/sprites/sprites.res";

    /// <summary>The common texture pool archive.</summary>
    public const string CommonTexturesArchive = "LOCAL:common/textures/textures.res";

    /// <summary>The common directory holding the shared sound banks.</summary>
    public const string CommonSoundDirectory = "LOCAL:common/sounds";

    /// <summary>The mission directory's own sound bank.</summary>
    public const string MissionSoundDirectory = "MISSION:sounds";

    private readonly IMissionCatalogue<MissionDescriptor> _registry;
    private readonly AssetFormatProfile _formats;
    private readonly VirtualFileSystem _fileSystem;
    private readonly ResourceRegistry _resources;
    private readonly LevelLoader _levelLoader;
    private readonly TerrainLoader _terrainLoader;
    private readonly SoundBank _soundBank;
    private readonly IFentaTecLogger _logger;

    /// <param name="registry">The known missions.</param>
    /// <param name="fileSystem">The virtual filesystem the mission is read through.</param>
    /// <param name="resources">The resource registry shared content is loaded into.</param>
    /// <param name="levelLoader">Loads the mission scene and properties.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="terrainLoader">Loads the mission terrain.</param>
    /// <param name="soundBank">The sound bank the shared and mission directories mount into, or
    /// <see langword="null"/> to record sounds as a pending subsystem.</param>
    /// <param name="formats">The format profile applied when opening each mission pack, or
    /// <see langword="null"/> for the default profile.</param>
    public MissionLoader(
        IMissionCatalogue<MissionDescriptor> registry,
        VirtualFileSystem fileSystem,
        ResourceRegistry resources,
        LevelLoader levelLoader,
        IFentaTecLogger? logger = null,
        TerrainLoader? terrainLoader = null,
        SoundBank? soundBank = null,
        AssetFormatProfile? formats = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(levelLoader);
        _registry = registry;
        // The optional collaborators are stored as given, so null here means the default format
        // profile, a pending terrain or pending sounds respectively.
        _formats = formats!;
        _fileSystem = fileSystem;
        _resources = resources;
        _levelLoader = levelLoader;
        _terrainLoader = terrainLoader!;
        _soundBank = soundBank!;
        // Without a logger, output goes to the null logger so the calls below never need a null
        // check.
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Mounts and loads the named mission.</summary>
    /// <param name="missionId">A <see cref="MissionDescriptor.Id"/> the loader's registry knows.</param>
    /// <param name="tickRate">The world tick rate.</param>
    /// <returns>The loaded mission, its packs and its state.</returns>
    public LoadedMission Load(int missionId, int tickRate = 30)
    {
        // The tick rate reaches the level loader, so zero or negative values are rejected before
        // any alias or pack state changes.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);

        // An unknown id stops the load before the MISSION alias is repointed, so the previous
        // mission's alias is left as it was.
        if (!_registry.TryGet(missionId, out MissionDescriptor? descriptor))
        {
            throw new EngineFatalException($"The mission ID {missionId} does not exist.");
        }

        _logger.Information(LogCategory, $"Loading {descriptor}.");

        // MISSION points at this mission before anything under it is read.
        _fileSystem.SetAlias("MISSION:", descriptor.MissionAliasTarget);

        // This list collects the human-readable parts that failed to load; it is reported in the
        // log and returned with the mission instead of being thrown.
        var pending = new List<string>();

        TerrainData? terrain = null;
        if (_terrainLoader is null)
        {
            pending.Add($"terrain from '{descriptor.TerrainBasePath}'");
        }
        else
        {
            // Null from the terrain loader means the files are absent; a non-null but unusable
            // result carries defect texts, which are joined with "; " into the pending entry.
            terrain = _terrainLoader.Load(descriptor.TerrainBasePath);
            if (terrain is null)
            {
                pending.Add($"terrain from '{descriptor.TerrainBasePath}' (files absent)");
            }
            else if (!terrain.IsUsable)
            {
                pending.Add($"terrain from '{descriptor.TerrainBasePath}' ({string.Join("; ", terrain.Defects)})");
            }
        }

        // The packs are opened only once the alias is in place — the names they carry in their
        // contents tables are resolved under it.
        var packs = new List<LoadedPack>();
        // Packs open in PacksToOpen order, so with the built-in pair the common pack opens before
        // the level pack.
        foreach (PackReference reference in descriptor.PacksToOpen)
        {
            packs.Add(LoadedPack.Open(reference.Directory, reference.Name, _resources, _logger, _formats));
        }
        // PacksToOpen never yields an empty list, so both indexes are valid; with a single pack,
        // the common and level pack are the same object.
        LoadedPack commonPack = packs[0];
        LoadedPack levelPack = packs[^1];

        // Shared archives and sounds are mounted before the scene loads, so the level can resolve
        // sprites, textures and sounds from them.
        MountShared(pending);

        // The scene is read through the LOCAL: path of the mission directory, not through the
        // MISSION: alias.
        _levelLoader.LoadMission($"LOCAL:{descriptor.MissionDirectory}", tickRate);

        // Push the terrain onto the level once it exists.
        if (terrain is not null && terrain.IsUsable)
        {
            // Terrain is bound only after LoadMission, because it binds to the level root that
            // call produces; unusable terrain is never bound.
            TerrainDiscardBinding.Bind(terrain, _levelLoader.LevelRoot);
        }

        // Graphs are only enumerated here, not interpreted.
        IReadOnlyList<string> graphFiles = _fileSystem.EnumerateFiles(
            "MISSION:graphs", "graph*.dat");
        // An empty graphs folder is recorded as pending, not treated as fatal.
        if (graphFiles.Count == 0)
        {
            pending.Add("AI navigation graphs");
        }
        else
        {
            _logger.Information(LogCategory, $"{graphFiles.Count} AI navigation graph file(s) present.");
        }

        // One warning lists every pending part, comma-separated, and it is written only when
        // something is missing.
        if (pending.Count > 0)
        {
            _logger.Warning(
                LogCategory,
                $"Mission {descriptor.Id} loaded without: {string.Join(", ", pending)}.");
        }

        // The same pending list is handed to the caller, so callers can show what is missing
        // without reading the log.
        return new LoadedMission(descriptor, commonPack, levelPack, pending, terrain, packs);
    }

    /// <summary>
    /// Mounts the common sprites and textures and loads and mounts both sound directories. A
    /// missing entry is recorded as pending rather than thrown. Sound directories that hold no
    /// sound are likewise recorded as pending.
    /// </summary>
    private void MountShared(List<string> pending)
    {
        // One buffer is reused for both archives; only the success flag of each load is checked
        // here.
        ReadOnlyMemory<byte> bytes = default;
        foreach (string archive in new[] { CommonSpritesArchive, CommonTexturesArchive })
        {
            // A missing archive is both logged and added to pending, and the loop carries on to
            // the next archive.
            if (!_resources.TryLoad(archive, out bytes))
            {
                _logger.Warning(LogCategory, $"Shared archive '{archive}' is absent.");
                pending.Add(archive);
            }
        }

        // With no sound bank, both sound directories are recorded as a single pending entry and
        // nothing is mounted.
        if (_soundBank is null)
        {
            pending.Add($"sound banks ({CommonSoundDirectory}, {MissionSoundDirectory})");
            return;
        }

        // The shared banks first, then the mission's own.
        int mounted = _soundBank.MountDirectory(CommonSoundDirectory) + _soundBank.MountDirectory(MissionSoundDirectory);
        // A zero total means neither directory held a sound; if either one held sounds, nothing is
        // recorded as pending.
        if (mounted == 0)
        {
            pending.Add($"sound banks ({CommonSoundDirectory}, {MissionSoundDirectory}) held no sounds");
            return;
        }

        _logger.Information(LogCategory, $"{mounted} sound(s) mounted.");
    }
}
