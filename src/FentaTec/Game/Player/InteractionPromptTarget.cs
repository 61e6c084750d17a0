using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Player;

/// <summary>
/// One immutable diegetic interaction prompt.
/// </summary>
public readonly record struct InteractionPromptTarget(
    int Id,
    InteractionActivateType Type,
    string? ActionSprite,
    Vector3d AnchorUnits,
    int DurationTicks,
    bool Locked,
    bool DoorOpen,
    float? Progress
)
{
    /// <summary>Optional display label.</summary>
    public string? Title { get; init; }
}
