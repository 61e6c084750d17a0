/*
 * Builds the mission list from the title's mission scripts. Register binds the script native
 * DefineMission to Define, and Scan clears all state and runs each mission.qvm under
 * LOCAL:missions, so each DefineMission call creates one descriptor. Descriptors are kept in
 * definition order in _missions and by id in _byId, and the two stay in step, even when an earlier
 * campaign mission's NextMissionId is rewritten. Define is only reached once Register has bound it
 * in the registry that Scan runs with. Campaign and the ordering methods select missions whose
 * four-letter mode equals SNGL.
 */
using FentaTec.Core;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Game.World;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The title's mission catalogue, filled by the <c>DefineMission</c> calls of its
/// <c>missions/</c> scripts.
/// </summary>
public sealed class Igi2MissionCatalogue : IMissionCatalogue<MissionDescriptor>
{
    public const string LogCategory = "igi2.missions";
    /// <summary>
    /// Define reads the arguments at indexes 0 to 13.
    /// </summary>
    public const int ArgumentCount = 14;

    /// <summary>
    /// ModeOf builds the codes compared against these constants.
    /// </summary>
    public const string SinglePlayerMode = "SNGL";
    public const string MultiplayerMode = "MULT";

    public static readonly PackReference GlobalCommonPack = new("LOCAL:common/", "common");
    public static readonly PackReference GlobalNewPack = new("LOCAL:common/", "new");

    private readonly IFentaTecLogger _logger;
    private readonly List<MissionDescriptor> _missions = [];
    /// <summary>
    /// Holds the same descriptor instances as _missions, so any replacement must go into both.
    /// </summary>
    private readonly Dictionary<int, MissionDescriptor> _byId = [];

    public Igi2MissionCatalogue(IFentaTecLogger? logger = null) => _logger = logger ?? NullLogger.Instance;

    public IReadOnlyList<MissionDescriptor> Missions => _missions;

    public int Count => _missions.Count;

    /// <summary>Only the campaign's own missions — the ones the game runs in order.</summary>
    public IEnumerable<MissionDescriptor> Campaign => _missions.Where(m => string.Equals(m.GameMode, SinglePlayerMode, StringComparison.Ordinal));

    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        natives.RegisterFunction("DefineMission", Define, ArgumentCount, QvmValueKind.None);
    }

    /// <summary>Runs every mission script under <c>LOCAL:missions</c> and registers what it defines.</summary>
    public int Scan(VirtualFileSystem fileSystem, ResourceRegistry resources, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);

        // Clearing lets Scan rebuild from scratch; a second scan without it would throw in Define
        // on the first id already seen.
        _missions.Clear();
        _byId.Clear();
        var scripts = ScriptTableLoader.WalkAndRun(
            fileSystem, resources, natives, "LOCAL:missions", "mission.qvm", _logger, 8);

        _logger.Information(LogCategory, $"Registered {Count} mission(s) from {scripts} script(s); {Campaign.Count()} in the campaign.");
        return Count;
    }

    /// <summary>The campaign's own missions, then the rest, each in id order.</summary>
    public IEnumerable<MissionDescriptor> InCampaignOrder()
    {
        foreach (var mission in Campaign.OrderBy(m => m.Id))
        {
            yield return mission;
        }

        // Any mission whose mode is not exactly SNGL lands here, including modes shorter than four
        // letters.
        foreach (var mission in _missions.Where(m => !string.Equals(m.GameMode, SinglePlayerMode, StringComparison.Ordinal)).OrderBy(m => m.Id))
        {
            yield return mission;
        }
    }

    /// <summary>The campaign's own missions alone, in id order — what the game runs in sequence.</summary>
    public IEnumerable<MissionDescriptor> InProgressionOrder() => Campaign.OrderBy(m => m.Id);

    public bool TryGet(int id, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out MissionDescriptor? descriptor) => _byId.TryGetValue(id, out descriptor);

    public override string ToString() => $"I.G.I. 2 missions, {Count} registered";

    /// <summary>The game's own mode indicator: each one's first letter, concatenated.</summary>
    public static string ModeOf(string a, string b, string c, string d) => First(a) + First(b) + First(c) + First(d);

    /// <summary>
    /// An empty part adds nothing, so ModeOf("Single", "N", "", "Level") gives "SNL", which matches
    /// neither constant.
    /// </summary>
    private static string First(string value) => value.Length > 0 ? value[..1] : string.Empty;

    private QvmValue Define(QvmCallContext call)
    {
        // Argument layout: 0 is the id, 1 to 4 are the mode parts, 5 to 7 are the name,
        // description and tag, 8 to 10 are directories, 11 and 12 are pack names, and 13 is the
        // briefing sprite. The level directory also serves as the mission directory.
        var commonDirectory = ResourcePath.NormalizeDirectory(call.GetString(8));
        var newDirectory = ResourcePath.NormalizeDirectory(call.GetString(9));
        var levelDirectory = ResourcePath.NormalizeDirectory(call.GetString(10));
        var forestDirectory = call.GetString(11);
        var statusLine = call.GetString(12);

        var descriptor = new MissionDescriptor(
            Id: call.GetInt32(0),
            Name: call.GetString(5),
            Description: call.GetString(6),
            Tag: call.GetString(7),
            NextMissionId: -1,
            MissionDirectory: levelDirectory,
            CommonPackDirectory: commonDirectory,
            LevelPackDirectory: levelDirectory,
            CommonPackName: forestDirectory,
            LevelPackName: statusLine,
            BriefingSprite: call.GetString(13))
        {
            GameMode = ModeOf(call.GetString(1), call.GetString(2), call.GetString(3), call.GetString(4)),
            Packs =
            [
                GlobalCommonPack,
                GlobalNewPack,
                new PackReference($"LOCAL:{newDirectory}/", forestDirectory),
                new PackReference($"LOCAL:{levelDirectory}/", statusLine)
            ]
        };

        // A duplicate id throws before _missions is touched, so the list keeps only unique ids.
        if (!_byId.TryAdd(descriptor.Id, descriptor))
        {
            throw new EngineFatalException($"Mission ID {descriptor.Id} not unique");
        }

        // Each campaign mission's successor is the next campaign mission defined.
        int previous = _missions.FindLastIndex(m => string.Equals(m.GameMode, SinglePlayerMode, StringComparison.Ordinal));
        // The search runs before the new mission is added, so it finds the latest earlier campaign
        // mission. If campaign ids 3 and then 7 are defined, mission 3 gets NextMissionId 7. The
        // last campaign mission keeps -1, and non-campaign definitions link nothing.
        if (previous >= 0 && string.Equals(descriptor.GameMode, SinglePlayerMode, StringComparison.Ordinal))
        {
            // The record is replaced through a with-copy, so the copy must go into both
            // collections, or TryGet would still return NextMissionId -1.
            var linked = _missions[previous] with { NextMissionId = descriptor.Id };
            _missions[previous] = linked;
            _byId[linked.Id] = linked;
        }

        _missions.Add(descriptor);
        // The script receives 1 for each accepted definition.
        return QvmValue.FromInt32(1);
    }
}
