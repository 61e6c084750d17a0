/*
 * Carries one hit zone's damage multiplier with its limb and reaction animation numbers.
 */
namespace FentaTec.Game.Player;

public readonly record struct HumanHitZone(
    float Multiplier,
    int LimbAnimation,
    int ReactionA,
    int ReactionB);
