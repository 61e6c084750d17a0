using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Formats;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Systems;

/// <summary>
/// The guest-level content a Project 1: I.G.I.-1 scene is built from —
/// the booted <see cref="GuestTitle"/>, the loaded weapon and material
/// tables, and one consulted mission pack straight from the install,
/// looked up by the model names the scene asks for anyway and never
/// copied out of it.
/// </summary>
public sealed class Igi1GuestContent
{
    /// <summary>The data root every path below is relative to.</summary>
    public const string Location = "location0";

    /// <summary>The folder the title's sound banks live in.</summary>
    public const string SoundDirectory = "LOCAL:common/sounds";

    private Igi1GuestContent(
        string dataRoot,
        IFentaTecLogger? logger,
        GuestTitle guest,
        LoadedMission mission,
        Igi1Arsenal arsenal,
        SoundDefinitionRegistry sounds)
    {
        _dataRoot = dataRoot;
        _logger = logger;
        Guest = guest;
        Mission = mission;
        Arsenal = arsenal;
        SoundDefinitions = sounds;
    }

    /// <summary>The title the local scene reads its actors' content from.</summary>
    public GuestTitle Guest { get; }

    /// <summary>
    /// The mission the scene's models are consulted out of — a synthetic
    /// pack directly on the install that holds no mission of its own, so
    /// its <see cref="MissionDescriptor.Location"/> is empty and every
    /// path is relative to the data root.
    /// </summary>
    public LoadedMission Mission { get; }

    /// <summary>The weapon and material tables the scene shares.</summary>
    public Igi1Arsenal Arsenal { get; }

    private Igi1PlayerAnimations? _playerAnimations;

    /// <summary>
    /// The player's animation samples, read the first time something asks
    /// and shared after — every host reads the same files.
    /// </summary>
    public Igi1PlayerAnimations PlayerAnimations =>
        _playerAnimations ??= Igi1PlayerAnimations.Read(_dataRoot, _logger);

    /// <summary>The script VFS device every live scene shares.</summary>
    public AiScriptDevice Scripts { get; } = new();

    /// <summary>The sound bank folders the scene's sounds are read from.</summary>
    public IReadOnlyList<string> SoundBanks { get; } = [SoundDirectory];

    /// <summary>
    /// The sounds the loaded scripts identify by id, keyed as the
    /// soldier's sound player names them. Empty until a scene loads a
    /// script.
    /// </summary>
    public SoundDefinitionRegistry SoundDefinitions { get; }

    private readonly string _dataRoot;
    private readonly IFentaTecLogger? _logger;

    /// <summary>
    /// Loads the guest-level content of an install: the booted guest title,
    /// the weapon and material tables, and the mission pack the scene's
    /// models come from. The models are read straight from the packs' .mef
    /// headers in index order until every wanted name is found, so nothing
    /// is copied out of the install.
    /// </summary>
    public static Igi1GuestContent Load(string dataRoot, IEnumerable<string> models, IFentaTecLogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataRoot);
        ArgumentNullException.ThrowIfNull(models);
        // The fallback logger means the warnings below never need a null check.
        logger ??= NullLogger.Instance;

        var guest = GuestTitle.Start(new Igi1Runtime(), dataRoot, logger);
        var arsenal = Igi1Arsenal.Load(guest.Loop, guest.FileSystem, guest.Resources, logger);

        // This path has no LOCAL: prefix or trailing slash, because it is reused unchanged as the
        // common location in the descriptor.
        string location = $"missions/{Location}/common";
        var packs = new List<LoadedPack> { LoadedPack.Open(
            $"LOCAL:{location}/",
            Location,
            guest.Resources,
            logger,
            AssetFormatProfile.Igi1) };

        // The common pack first, then the level that renders against it:
        // the material tables in the .mtp index the common files, and the
        // textures the materials name live in the level.
        var wanted = new HashSet<string>(models, StringComparer.OrdinalIgnoreCase);
        // Models the common pack already holds are removed first, so level packs are opened only
        // for the names still missing.
        wanted.RemoveWhere(model => packs[0].TryGetModel(model, out _));
        string commonLocation = location;
        string levelLocation = Location;
        // Levels is lazy and reads wanted on each step, so the removals below decide whether later
        // levels are scanned at all. Each opened level overwrites the locations, so the descriptor
        // names the last level opened.
        foreach ((string levelLocationPath, string levelName) in Levels(dataRoot, wanted))
        {
            packs.Add(LoadedPack.Open(
                $"LOCAL:{levelLocationPath}/",
                levelName,
                guest.Resources,
                logger,
                AssetFormatProfile.Igi1));
            wanted.RemoveWhere(model => packs[^1].TryGetModel(model, out _));
            commonLocation = levelLocationPath;
            levelLocation = levelName;
        }

        // With no level folder at all, packs holds only the common pack, so packs[^1] below is the
        // common pack and every unresolved name is reported here.
        if (wanted.Count > 0)
            logger.Warning("Guest", $"No pack of Project I.G.I.'s holds {string.Join(", ", wanted.Order(StringComparer.Ordinal))}.");

        // The data root itself — every location in these packs is relative
        // to it, so no pack location is prepended.
        var descriptor = new MissionDescriptor(0, "guest", "", "", -1, commonLocation, location, commonLocation, Location, levelLocation, "");
        // The common pack comes first and the last opened pack is the level; with no level opened,
        // both are the same pack.
        var mission = new LoadedMission(descriptor, packs[0], packs[^1], [], null, packs);
        var sounds = new SoundDefinitionRegistry(logger);
        sounds.Register(guest.Loop.Natives);
        sounds.Load(guest.Resources, guest.Loop.Natives, $"{SoundDirectory}/sounds.qvm");
        var content = new Igi1GuestContent(dataRoot, logger, guest, mission, arsenal, sounds);
        // The script device is registered only after the content exists, because the device is one
        // of its properties.
        guest.FileSystem.RegisterDevice(content.Scripts);
        return content;
    }

    /// <summary>
    /// Every level pack whose .mtp index names a wanted model, in folder then
    /// name order — the level's folder name stopped agreeing with its pack
    /// files once the title data grew a level0a, and a model can live in a
    /// later level than the one it shares a name with.
    /// </summary>
    private static IEnumerable<(string Location, string Name)> Levels(string dataRoot, HashSet<string> wanted)
    {
        string locationDirectory = Path.Combine(dataRoot, "missions", Location);
        if (!Directory.Exists(locationDirectory))
            yield break;

        // Folders are sorted by the number after "level". A name with no number, such as level0a,
        // sorts last at int.MaxValue, and ties keep the enumeration order.
        var levels = Directory.EnumerateDirectories(locationDirectory, "level*");
        foreach (string directory in levels.OrderBy(directory =>
            int.TryParse(Path.GetFileName(directory).AsSpan("level".Length), out int number) ? number : int.MaxValue))
        {
            // The check runs before each folder, so scanning stops once the caller has resolved
            // every model.
            if (wanted.Count == 0)
                yield break;

            string levelName = Path.GetFileName(directory).ToLowerInvariant();
            string tablePath = Path.Combine(directory, $"{levelName}.mtp");
            // The .mtp file is read as Latin-1 text and searched for each name as a
            // case-insensitive substring. A name that appears inside a longer one also matches,
            // which can open a pack that holds nothing wanted.
            if (File.Exists(tablePath)
                && System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(tablePath)) is { } names
                && wanted.Any(model => names.Contains(model, StringComparison.OrdinalIgnoreCase)))
            {
                // The pack name is the lower-cased folder name, and the .mtp path above was built
                // from it.
                yield return ($"missions/{Location}/{levelName}", levelName);
            }
        }
    }
}
