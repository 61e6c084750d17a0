using FentaTec.Core.Numerics;

namespace FentaTec.Game.Weapons;

/// <summary>
/// Per-step flight constants for impact rounds.
/// </summary>
public static class ImpactRoundFlight
{
    public const float Gravity = 35.68071f;
    /// <summary>
    /// Speed is multiplied by this each step, so after 100 steps about 61% is left.
    /// </summary>
    public const float Drag = 0.995f;
}
