using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi2.Detection;

/// <summary>The shared human AI event types (<see cref="AiEvent"/>) the title's detection reads by kind.</summary>
public static class HumanAiEventType
{
    /// <summary>
    /// A shot: beyond the silenced range it is seen as well as heard (a muzzle flash), the event the
    /// AI also takes as a visual gunshot.
    /// </summary>
    public const int OpticalInteraction = (int)AiEvent.Gunshot;
}
