namespace FentaTec.Editor.Core.Missions;

using FentaTec.Scripting.Vocabulary;

/// <summary>
/// The text roles of task expression parameters: a condition unless the parameter is listed
/// with another role.
/// </summary>
public static class TaskPinRoles
{
    /// <summary>
    /// Ordinal tuple keys: the task class and parameter label must match exactly for a role other
    /// than condition to apply.
    /// </summary>
    private static readonly Dictionary<(string TypeName, string Parameter), TextRole> Exceptions = new()
    {
        [("ConditionalContainer", "Run at start")] = TextRole.Action,
        [("ConditionalContainer", "Run at stop")] = TextRole.Action,
        [("HumanPlayer", "Weapon")] = TextRole.Action,
        [("HumanSoldier", "Weapon")] = TextRole.Action,
        [("SequenceCommand", "Run Expression")] = TextRole.Action,
        [("SequenceCommand", "Next Expression")] = TextRole.Action,
        [("AIStationaryGunHolder", "Team expression")] = TextRole.Number,
        [("Smoke", "Generate factor")] = TextRole.Number,
        [("Water", "Environmental map index")] = TextRole.Number,
        [("StatusMessage", "Text")] = TextRole.TextResource,
        [("AreaActivate", "Criteria")] = TextRole.Criteria,
        [("EditBoneObj", "Animation list")] = TextRole.Word,
        [("EditBoneObj", "WeaponModel Expression")] = TextRole.Word,
    };

    /// <summary>
    /// Any parameter not listed, on any task class, is treated as a condition.
    /// </summary>
    public static TextRole RoleOf(string taskType, string parameter)
    {
        ArgumentNullException.ThrowIfNull(taskType);
        ArgumentNullException.ThrowIfNull(parameter);
        // Not checked against the parameter's type, so a caller can ask for the role of a
        // non-expression parameter and get Condition.
        return Exceptions.TryGetValue((taskType, parameter), out TextRole role) ? role : TextRole.Condition;
    }

    /// <summary>Whether a parameter of this role holds an expression a wire can drive.</summary>
    public static bool IsExpression(TextRole role) =>
        role is TextRole.Condition
            or TextRole.Action
            or TextRole.Number;
}
