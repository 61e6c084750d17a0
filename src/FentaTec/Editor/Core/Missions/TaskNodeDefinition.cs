namespace FentaTec.Editor.Core.Missions;

/// <summary>
/// The pins a task contributes to a graph: its declared parameters on the left and, where
/// the vocabulary lists them, its field outputs on the right. Addresses its task by
/// <see cref="TypeName"/>; a task without fields simply has no outputs and can still be
/// wired by its inputs.
/// </summary>
public sealed record TaskNodeDefinition(
    string TypeName,
    IReadOnlyList<TaskPin> Inputs,
    IReadOnlyList<TaskPin> Outputs)
{
    /// <summary>
    /// Whether the task takes part in the logic graph: it has outputs or at least one
    /// linkable input.
    /// </summary>
    public bool IsLogic => Outputs.Count > 0 || Inputs.Any(p => p.IsLinkable);

    /// <summary>Whether the task is a container.</summary>
    public bool IsContainer { get; init; }
}
