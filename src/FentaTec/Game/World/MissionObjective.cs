using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// One mission objective as the script wrote it: the text block shown in the mission briefing,
/// the task it is linked to, its briefing position and its render state.
/// </summary>
/// <remarks>
/// An objective has no lifecycle of its own. The mission script owns it: it fills the objective
/// with <c>OBJTASKFILL</c>, links it to mission tasks with <c>LINKOBJECT</c>, and marks it
/// complete with <c>OBJ_COMPLETE</c> or failed with <c>OBJ_FAIL</c>. This record is what the
/// briefing renders.
/// </remarks>
public sealed record MissionObjective(
    string TextResource,
    int LinkTaskId,
    Vector3d? Position,
    MissionObjectiveState State)
{
    /// <summary>The raw text-block resource id of the objective message (<c>OBJTASKFILL</c> resource).</summary>
    public string TextResource { get; init; } = TextResource;

    /// <summary>The task linked to this objective.</summary>
    public int LinkTaskId { get; init; } = LinkTaskId;

    /// <summary>
    /// The briefing position the script set with <c>OBJTASKPOS</c>. Null when the script never
    /// placed the objective.
    /// </summary>
    public Vector3d? Position { get; init; } = Position;

    /// <summary>
    /// The objective's render state, owned by the script's <c>OBJ_COMPLETE</c> and
    /// <c>OBJ_FAIL</c> writes.
    /// </summary>
    public MissionObjectiveState State { get; init; } = State;

    /// <summary>The fully resolved objective text, or empty when no text-block resolver is wired in.</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>The briefing window's slot the objective is shown in.</summary>
    public int Slot { get; init; }
}
