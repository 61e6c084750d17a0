/*
 * Holds the missions that mission scripts define. Register exposes the DefineMission native, and
 * Scan empties the registry and hands the scripts under MissionRoot to ScriptTableLoader, so each
 * script call lands in Define. Missions are kept both in definition order and by ID. Chain follows
 * NextMissionId links from the first mission, and progression order is that chain alone.
 */
using System.Diagnostics.CodeAnalysis;
using GarnoVik.Core;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Titles;
using GarnoVik.Engine.Vfs;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.World;

public sealed class MissionRegistry : IMissionCatalogue<MissionDescriptor>
{
    private const string LogCategory = "Mission";

    public const string DefineMissionNative = "DefineMission";

    public const string MissionRoot = "LOCAL:missions";

    public const string MissionScriptName = "mission.qvm";

    public const int FirstMissionId = 1;

    private readonly IGarnoVikLogger _logger;

    private readonly List<MissionDescriptor> _missions = new();

    private readonly Dictionary<int, MissionDescriptor> _byId = new();

    public MissionRegistry(IGarnoVikLogger? logger = null) => _logger = logger ?? NullLogger.Instance;

    public IReadOnlyList<MissionDescriptor> Missions => _missions;

    public int Count => _missions.Count;

    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        // Scripts call this native once per mission, and Define reads its eleven arguments by
        // index.
        natives.RegisterFunction(DefineMissionNative, Define, 0, returns: QvmValueKind.Void);
        // Scripts use this value as a mission's next ID to end the chain; Chain and UnlockNext
        // both stop on -1.
        natives.RegisterConstant("MISSION_NEXT_MISSION_UNDEFINED",
            -1);
    }

    public bool TryGet(int id, [NotNullWhen(true)] out MissionDescriptor? descriptor) => _byId.TryGetValue(id, out descriptor);

    /// <summary>
    /// Unlike TryGet, an unknown ID here is fatal.
    /// </summary>
    public MissionDescriptor Require(int id) =>
        TryGet(id, out MissionDescriptor? mission) ? mission : throw new EngineFatalException($"The mission ID {id} does not exist.");

    public IEnumerable<MissionDescriptor> Chain(int firstId = FirstMissionId)
    {
        var seen = new HashSet<int>();
        int id = firstId;
        // The seen set stops the walk at the first repeated ID, so a cycle 1→2→1 yields 1 and 2
        // once each.
        while (id != -1 && seen.Add(id))
        {
            // A next ID with no descriptor ends the chain.
            if (!TryGet(id, out MissionDescriptor? mission))
                yield break;
            yield return mission;
            id = mission.NextMissionId;
        }
    }

    public IEnumerable<MissionDescriptor> InCampaignOrder()
    {
        var chained = new HashSet<int>();
        foreach (MissionDescriptor mission in Chain())
        {
            chained.Add(mission.Id);
            yield return mission;
        }
        // Missions the chain does not reach follow, sorted by ID, so each registered mission
        // appears once.
        foreach (MissionDescriptor mission in _missions.Where(m => !chained.Contains(m.Id)).OrderBy(m => m.Id))
            yield return mission;
    }

    /// <summary>
    /// Only chained missions count for progression, so MissionProgression rates the others Locked.
    /// </summary>
    public IEnumerable<MissionDescriptor> InProgressionOrder() => Chain();

    public void Clear()
    {
        _missions.Clear();
        _byId.Clear();
    }

    public int Scan(VirtualFileSystem fileSystem, ResourceRegistry resources, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        // Rescanning starts empty, so IDs from an earlier scan cannot clash in Define.
        Clear();
        int scripts = ScriptTableLoader.WalkAndRun(fileSystem, resources, natives, MissionRoot, MissionScriptName, _logger);
        _logger.Information(LogCategory, $"Registered {Count} mission(s) from {scripts} script(s).");
        return Count;
    }

    private QvmValue Define(QvmCallContext call)
    {
        // Arguments 5 to 7 are stored as normalised directory paths; the rest are kept as given.
        var mission = new MissionDescriptor(
            call.GetInt32(0),
            call.GetString(1),
            call.GetString(2),
            call.GetString(3),
            call.GetInt32(4),
            ResourcePath.NormalizeDirectory(call.GetString(5)),
            ResourcePath.NormalizeDirectory(call.GetString(6)),
            ResourcePath.NormalizeDirectory(call.GetString(7)),
            call.GetString(8),
            call.GetString(9),
            call.GetString(10));
        // The duplicate check runs before the list add, which keeps _missions and _byId in step.
        if (!_byId.TryAdd(mission.Id, mission))
            throw new EngineFatalException($"Mission ID {mission.Id} not unique");
        _missions.Add(mission);
        return QvmValue.FromInt32(1);
    }
}
