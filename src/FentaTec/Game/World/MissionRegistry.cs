using FentaTec.Core;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// The set of missions the game knows about, assembled while the mission
/// scripts are read.
/// </summary>
public sealed class MissionRegistry : FentaTec.Engine.Titles.IMissionCatalogue<MissionDescriptor>
{
	private const string LogCategory = "Mission";

	/// <summary>The native a mission script declares a mission with.</summary>
	public const string DefineMissionNative = "DefineMission";

	/// <summary>Where the per-level mission scripts live.</summary>
	public const string MissionRoot = "LOCAL:missions";

	/// <summary>The script read from each mission directory.</summary>
	public const string MissionScriptName = "mission.qvm";

	/// <summary>The mission the chain of play starts at.</summary>
	public const int FirstMissionId = 1;

	/// <summary>
	/// Logs the summary of each scan under the "Mission" category.
	/// </summary>
	private readonly IFentaTecLogger _logger;
	/// <summary>
	/// Holds the missions in the order the scripts declared them, which sets the ID order used for
	/// the unchained missions.
	/// </summary>
	private readonly List<MissionDescriptor> _missions = new();
	/// <summary>
	/// Kept in step with _missions: Define adds to both, Clear empties both, so a descriptor is in
	/// one exactly when it is in the other.
	/// </summary>
	private readonly Dictionary<int, MissionDescriptor> _byId = new();

	public MissionRegistry(IFentaTecLogger? logger = null)
	{
		_logger = logger ?? NullLogger.Instance;
	}

	public IReadOnlyList<MissionDescriptor> Missions => _missions;
	public int Count => _missions.Count;

	/// <summary>
	/// Wires the declaration into a game's script host.
	/// </summary>
	public void Register(NativeRegistry natives)
	{
		ArgumentNullException.ThrowIfNull(natives);

		// The native takes no fixed parameters and returns nothing to the host; Define reads its
		// eleven arguments by position.
		natives.RegisterFunction(DefineMissionNative,
			(QvmCallContext call) => Define(call), 0, QvmValueKind.None, null);

		// A mission whose next ID is this value ends the chain of play, since Chain stops at -1.
		natives.RegisterConstant("MISSION_NEXT_MISSION_UNDEFINED", -1);
	}

	public bool TryGet(int id, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out MissionDescriptor? descriptor) =>
		_byId.TryGetValue(id, out descriptor);

	public MissionDescriptor Require(int id) =>
		TryGet(id, out MissionDescriptor? descriptor)
			? descriptor
			: throw new EngineFatalException($"The mission ID {id} does not exist.");

	/// <summary>
	/// The chain of play through <paramref name="firstId"/>'s
	/// <see cref="MissionDescriptor.NextMissionId"/>: the order a player
	/// beats them in.
	/// </summary>
	public IEnumerable<MissionDescriptor> Chain(int firstId = FirstMissionId)
	{
		HashSet<int> seen = new();
		int id = firstId;

		// The seen set ends a chain that loops back on itself, so 1 -> 2 -> 1 yields missions 1
		// and 2 and stops.
		while (id != -1 && seen.Add(id))
		{
			// A next ID that names no registered mission ends the chain there, and no exception is
			// thrown.
			if (!TryGet(id, out MissionDescriptor? mission))
			{
				yield break;
			}

			yield return mission;
			id = mission.NextMissionId;
		}
	}

	/// <summary>
	/// The campaign's order, for listing it: the chain of play from the
	/// first mission, then the rest in ID order.
	/// </summary>
	public IEnumerable<MissionDescriptor> InCampaignOrder()
	{
		HashSet<int> chained = new();

		foreach (MissionDescriptor mission in Chain())
		{
			chained.Add(mission.Id);
			yield return mission;
		}

		// Missions not reachable from the first one are listed after the chain, so every
		// registered mission appears exactly once.
		foreach (MissionDescriptor mission in _missions
			.Where(m => !chained.Contains(m.Id)).OrderBy(m => m.Id))
		{
			yield return mission;
		}
	}

	/// <summary>
	/// The order the missions are played in: the chain from the first mission.
	/// </summary>
	public IEnumerable<MissionDescriptor> InProgressionOrder() => Chain();

	public void Clear()
	{
		_missions.Clear();
		_byId.Clear();
	}

	/// <summary>
	/// Reads every mission script off <c>LOCAL:missions</c> and returns the
	/// number of missions registered.
	/// </summary>
	public int Scan(VirtualFileSystem fileSystem, ResourceRegistry resources, NativeRegistry natives)
	{
		ArgumentNullException.ThrowIfNull(fileSystem);
		ArgumentNullException.ThrowIfNull(resources);
		ArgumentNullException.ThrowIfNull(natives);

		// Clear the last scan's missions before reading them again.
		Clear();

		// Walks at most eight directory levels under the mission root and runs each mission
		// script, whose DefineMission calls fill the registry.
		int scriptCount = ScriptTableLoader.WalkAndRun(fileSystem, resources, natives,
			MissionRoot, MissionScriptName, _logger, maxDepth: 8);

		_logger.Information(LogCategory,
			$"Registered {Count} mission(s) from {scriptCount} script(s).");

		return Count;
	}

	private QvmValue Define(QvmCallContext call)
	{
		MissionDescriptor descriptor = new(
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

		// A repeated ID stops the scan as fatal before the descriptor reaches the list, so the
		// list and the map never disagree.
		if (!_byId.TryAdd(descriptor.Id, descriptor))
		{
			throw new EngineFatalException(
				$"Mission ID {descriptor.Id} not unique");
		}

		_missions.Add(descriptor);
		// One is returned to the script as the declaration's result.
		return QvmValue.FromInt32(1);
	}
}
