/*
 * Carries one tick of movement and look intent: two axes, two look deltas and three button flags.
 */
namespace FentaTec.Game.Player;

public readonly record struct PlayerCommand(
    float Forward,
    float Strafe,
    float YawDelta,
    float PitchDelta,
    bool Run,
    bool Crouch,
    bool Jump);
