namespace FentaTec.Game.World;

/// <summary>
/// One entry of the Mission Computer's log of intelligence acquired during a mission: an
/// informational element unlocked while playing. The mission script fills the log through the
/// <c>LOGFILL</c> instruction, and the player later consults it from the Mission Computer page.
/// </summary>
public sealed record MissionComputerLogEntry(string TextResource)
{
    /// <summary>The raw text-block resource id of the entry's message (the <c>LOGFILL</c> resource).</summary>
    public string TextResource { get; init; } = TextResource;

    /// <summary>The fully resolved message text, or empty when no catalogue resolver is wired in.</summary>
    public string Text { get; init; } = string.Empty;
}
