/*
 * Picks the next numeric locomotion state from motion flags by fixed priority: airborne, the two
 * death flags, then direction bits, then jump, then crouch, else stay. ForDirection repeats the
 * direction mapping for one bit.
 */
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// Idle follow-up selection: picks the next locomotion state from the current motion flags. A jump
/// edge is only taken when no movement bit is set.
/// </summary>
public static class HumanIdleTransitions
{
    public const int Falling = 29;
    public const int Jump = 28;
    public const int CrouchingIdle = 19;
    public const int Stay = 0;

    public static int Next(HumanMotionState flags, bool jumpEdge)
    {
        // Ground comes first, so an airborne body falls even with death or movement flags set.
        if ((flags & HumanMotionState.OnGround) == 0) return Falling;
        if ((flags & HumanMotionState.Death46) != 0) return 46;
        if ((flags & HumanMotionState.Death47) != 0) return 47;
        bool walking = (flags & HumanMotionState.Walking) != 0;
        // Forward beats backward, right and left; for example MoveForward|MoveLeft with Walking
        // gives 9.
        if ((flags & HumanMotionState.MoveForward) != 0) return walking ? 9 : 1;
        if ((flags & HumanMotionState.MoveBackward) != 0) return walking ? 12 : 4;
        if ((flags & HumanMotionState.MoveRight) != 0) return walking ? 15 : 7;
        if ((flags & HumanMotionState.MoveLeft) != 0) return walking ? 16 : 8;
        if (jumpEdge) return Jump;
        if ((flags & HumanMotionState.Crouch) != 0) return CrouchingIdle;
        return Stay;
    }

    /// <summary>
    /// Only a single exact bit matches; a combined value such as MoveForward|MoveLeft throws.
    /// </summary>
    public static int ForDirection(HumanMotionState direction, bool walking) => direction switch
    {
        HumanMotionState.MoveForward => walking ? 9 : 1,
        HumanMotionState.MoveBackward => walking ? 12 : 4,
        HumanMotionState.MoveRight => walking ? 15 : 7,
        HumanMotionState.MoveLeft => walking ? 16 : 8,
        _ => throw new ArgumentOutOfRangeException(nameof(direction), direction,
            "Not a movement bit.")
    };
}
