using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>
/// The locomotion state vocabulary: one binding per state naming the track it plays
/// and how that track loops.
/// </summary>
public static class HumanLocomotionStates
{
    /// <summary>
    /// The number of locomotion states.
    /// </summary>
    public const int Count = 49;

    /// <summary>The number the binding names for a state that plays no track.</summary>
    public const int NoAnimation = 0;

    /// <summary>
    /// The cross-blend length, in seconds, between locomotion tracks.
    /// </summary>
    public const float BlendSeconds = 0.15f;

    /// <summary>The index of the state the developer movement uses.</summary>
    public const int DeveloperState = 48;

    /// <summary>The index of the rest state.</summary>
    public const int Idle = 0;

    /// <summary>The index of the falling state.</summary>
    public const int Falling = 29;

    /// <summary>Added to a direction state's index to get its walking variant.</summary>
    public const int WalkingOffset = 8;

    /// <summary>The index of the crouched rest state.</summary>
    public const int CrouchingIdle = 19;

    /// <summary>Added to a direction state's index to get its crouched variant.</summary>
    public const int CrouchingOffset = CrouchingIdle;

    /// <summary>One binding per state, indexable by the state value itself.</summary>
    public static IReadOnlyList<HumanLocomotionState> Bindings => Table;

    /// <summary>
    /// The binding for a state.
    /// </summary>
    public static HumanLocomotionState For(int state)
    {
        // Same bounds as the graph, so every state accepted here has a binding.
        ArgumentOutOfRangeException.ThrowIfNegative(state);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(state, Count);
        return Table[state];
    }

    /// <summary>
    /// The state selected from the motion flags.
    /// </summary>
    /// <remarks>
    /// Off the ground the figure falls; the death flags come next. Otherwise forward and
    /// backward select 1–3 and 4–6 with their strafes, a lone strafe 7 or 8, and rest
    /// 0; opposite strafes cancel. Walking adds <see cref="WalkingOffset"/>.
    /// </remarks>
    public static int ForDirection(HumanMotionState flags)
    {
        // Being off the ground overrides every other flag, including death.
        if ((flags & HumanMotionState.OnGround) == 0) return Falling;
        if ((flags & HumanMotionState.Death46) != 0) return 46;
        if ((flags & HumanMotionState.Death47) != 0) return 47;

        bool f = (flags & HumanMotionState.MoveForward) != 0;
        bool b = (flags & HumanMotionState.MoveBackward) != 0;
        bool r = (flags & HumanMotionState.MoveRight) != 0;
        bool l = (flags & HumanMotionState.MoveLeft) != 0;

        // Forward wins over backward when both are held. Pressing both strafes cancels them:
        // forward stays 1, backward stays 4, and a lone double strafe gives rest.
        int direction;
        if (f)
            direction = r         ? (l ? 1 : 2)
                      : l         ? 3
                      : 1;
        else if (b)
            direction = r         ? (l ? 4 : 5)
                      : l         ? 6
                      : 4;
        else if (r)
            direction = l ? 0 : 7;
        else if (l)
            direction = 8;
        else
            direction = 0;

        // Rest never takes the walking offset, because walking at rest is still state 0.
        if (direction == 0) return 0;
        // Walking adds 8, moving states 1–8 onto 9–16.
        return (flags & HumanMotionState.Walking) == 0 ? direction : direction + WalkingOffset;
    }

    /// <summary>
    /// The state for a direction while crouched: 19 for rest, 20–27 otherwise.
    /// </summary>
    public static int CrouchingForDirection(HumanMotionState flags)
    {
        // The walking flag is cleared first, so the result stays in 0–8 and the crouch offset maps
        // it onto 19–27. Falling and death states pass through unchanged.
        int state = ForDirection(flags & ~HumanMotionState.Walking);
        return state switch
        {
            >= 1 and <= 8 => state + CrouchingOffset,
            0 => CrouchingIdle,
            _ => state,
        };
    }

    /// <summary>
    /// Whether a state plays no track of its own.
    /// </summary>
    public static bool DrivesItself(int state) => For(state).AnimationId == 0;

    /// <summary>
    /// The row order is the state index and there must be exactly Count entries. Rows 30–36 and
    /// 46–47 have no track, so they count as self-driving.
    /// </summary>
    private static readonly HumanLocomotionState[] Table =
    [
        new( 2, 1), new( 4, 1), new(37, 1), new(35, 1), new(64, 1), new(70, 1), new(68, 1),
        new(11, 1), new(10, 1), new(57, 1), new(74, 1), new(72, 1), new(75, 1), new(77, 1),
        new(76, 1), new(81, 1), new(80, 1),
        new(14, 0), new(15, 0), new(19, 1), new(17, 1), new(41, 1), new(39, 1), new(27, 1),
        new(49, 1), new(47, 1), new(29, 1), new(28, 1), new(25, 1), new( 2, 1),
        new( 0, 0), new( 0, 0), new( 0, 0), new( 0, 0), new( 0, 0), new( 0, 0), new( 0, 0),
        new(168, 1), new(170, 2), new(170, 0), new(169, 1), new(171, 0), new(172, 1),
        new(173, 1), new(2, 1),
        new( 19, 1), new( 0, 0), new( 0, 0), new( 2, 1)];
}

/// <summary>
/// One row of the binding table: which track a state plays, and how it loops.
/// </summary>
/// <remarks>
/// A <c>Mode</c> of 1 makes the track loop.
/// </remarks>
public readonly record struct HumanLocomotionState(int AnimationId, int Mode);
