namespace FentaTec.Engine.Flow;

/// <summary>
/// The flow task's view of the things that can hold a frame's simulation tick back: the pause
/// screen, a blocking map load, and a playing cutscene.
/// </summary>
/// <remarks>
/// The pause menu, the cutscene player, and the mission loader are tasks the flow task will parent
/// and manage; until they are, their suspension is set here, where the engine's wiring can still
/// reach it. Each property's default is the cleared state the original reaches the instant
/// nothing holds it there, so an engine that never records anyone suspending runs unsuspended.
/// </remarks>
public sealed class FrameSuspensionState : IFrameSuspension
{
    /// <summary>
    /// Gets or sets a value indicating whether the pause screen holds the world still.
    /// </summary>
    public bool IsPaused { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether a requested map load has yet to commit.
    /// </summary>
    public bool IsLoading { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether a skippable cutscene is playing.
    /// </summary>
    public bool IsCutscenePlaying { get; set; }

    /// <inheritdoc />
    public bool IsSuspended
        => IsPaused || IsLoading || IsCutscenePlaying;

    /// <summary>
    /// A suspension state with nothing set: an engine run that never pauses, loads, or cuts.
    /// </summary>
    public static FrameSuspensionState None { get; } = new();
}
