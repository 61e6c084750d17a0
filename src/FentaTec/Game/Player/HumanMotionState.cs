/*
 * Motion bits for a human. Only bits 2, 4 to 8, 13 and 16 to 18 are named in this enum.
 */
using FentaTec.Formats.Ai;

namespace FentaTec.Game.Player;

[Flags]
public enum HumanMotionState : uint
{
    None = 0,
    OnGround = 1 << 2,
    UnderRoof = 1 << 4,
    MoveLeft = 1 << 5,
    MoveRight = 1 << 6,
    MoveForward = 1 << 7,
    MoveBackward = 1 << 8,
    Crouch = 1 << 13,
    Death46 = 1 << 16,
    Death47 = 1 << 17,
    Walking = 1 << 18
}
