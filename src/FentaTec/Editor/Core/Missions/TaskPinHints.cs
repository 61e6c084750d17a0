namespace FentaTec.Editor.Core.Missions;

using FentaTec.Scripting.Vocabulary;

/// <summary>
/// The script types of task parameters that name other tasks, keyed by task class and
/// parameter, with name patterns for the parameters not listed.
/// </summary>
public static class TaskPinHints
{
    /// <summary>
    /// Keys are compared ordinally with case, so a parameter label must match exactly, spaces
    /// included.
    /// </summary>
    private static readonly Dictionary<(string TypeName, string Parameter), ScriptType> Hints =
        new()
        {
            [("AnimTask", "TargetID")] = ScriptType.TaskRef,
            [("EditCamera", "Link task ID")] = ScriptType.TaskRef,
            [("EditCamera", "Target task ID")] = ScriptType.TaskRef,
            [("PlaceExplosiveTBA", "Task ID to place")] = ScriptType.TaskRef,
            [("MineField", "Explode close to task ID")] = ScriptType.TaskRef,
            [("CarAI", "Car ID")] = ScriptType.TaskOf("Car"),
            [("CarAI", "Route ID")] = ScriptType.TaskOf("PatrolPath"),
            [("CarAI", "Graph ID")] = ScriptType.TaskOf("AIGraph"),
            [("HumanAI", "Graph ID")] = ScriptType.TaskOf("AIGraph"),
            [("PatrolPath", "Graph ID")] = ScriptType.TaskOf("AIGraph"),
            [("Elevator", "SplineObj taskid")] = ScriptType.TaskOf("SplineObj"),
            [("Train", "RailroadQTaskID")] = ScriptType.TaskOf("SplineObj"),
            [("AISquad", "AlarmControlID")] = ScriptType.TaskOf("AlarmControl"),
            [("AISquad", "AlarmTriggerID")] = ScriptType.TaskRef,
            [("AISquad", "StationaryGunID")] = ScriptType.TaskOf("StationaryGun"),
            [("Lensflare", "Dirlight QTask ID")] = ScriptType.TaskOf("Dirlight"),
            [("Lift", "Start floor task ID")] = ScriptType.TaskOf("Floor"),
            [("SplinePathGuideQTask", "Path ID")] = ScriptType.TaskOf("SplinePathDynCubeObj"),
            [("SplinePathGuideQTask", "RigidObject ID")] = ScriptType.TaskOf("EditRigidObj"),
            [("PatrolPathCommand", "eNodeId")] = ScriptType.NodeRef,
        };

    /// <summary>Numbered parameters of one task class that name a task: prefix, number, suffix.</summary>
    private static readonly (string TypeName, string Prefix, string Suffix)[] Numbered =
    [
        ("DefineComputerObjective", "Objective ", " Link To Position"),
    ];

    /// <summary>Every listed hint, keyed by task class and parameter.</summary>
    public static IReadOnlyDictionary<(string TypeName, string Parameter), ScriptType> All => Hints;

    /// <summary>
    /// The reference type of a parameter that names another task: a listed hint, else a plain
    /// task reference for a parameter whose name marks it as a task id, else one of the
    /// numbered parameters.
    /// </summary>
    public static bool TryGetReference(string taskType, string parameter, out ScriptType type)
    {
        ArgumentNullException.ThrowIfNull(taskType);
        ArgumentNullException.ThrowIfNull(parameter);

        // Listed hints are checked first, so they override the name patterns below, for example
        // giving CarAI "Car ID" a Car-typed reference rather than a plain one.
        if (Hints.TryGetValue((taskType, parameter), out type))
            return true;

        // The "task ID" and "taskid" suffixes ignore case, so "Link task ID" and "Target Task ID"
        // both match; the QTask suffixes need exact case.
        if (parameter is "TargetID" or "Target ID"
            || parameter.EndsWith("task ID", StringComparison.OrdinalIgnoreCase)
            || parameter.EndsWith("taskid", StringComparison.OrdinalIgnoreCase)
            || parameter.EndsWith("QTaskID", StringComparison.Ordinal)
            || parameter.EndsWith("QTask ID", StringComparison.Ordinal))
        {
            type = ScriptType.TaskRef;
            return true;
        }

        // Matches by prefix and suffix alone, so "Objective 3 Link To Position" matches whatever
        // sits between them, even nothing.
        foreach ((string typeName, string prefix, string suffix) in Numbered)
        {
            if (string.Equals(taskType, typeName, StringComparison.Ordinal)
                && parameter.StartsWith(prefix, StringComparison.Ordinal)
                && parameter.EndsWith(suffix, StringComparison.Ordinal))
            {
                type = ScriptType.TaskRef;
                return true;
            }
        }

        // The out value is default on failure and must not be read.
        type = default;
        return false;
    }
}
