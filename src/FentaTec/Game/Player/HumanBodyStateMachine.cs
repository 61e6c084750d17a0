namespace FentaTec.Game.Player;

/// <summary>
/// Picks the next motion state of a body from its current state and the
/// movement keys held this tick.
/// </summary>
public static class HumanBodyStateMachine
{
    /// <summary>
    /// The body at rest.
    /// </summary>
    public const int Stand = 0;

    /// <summary>
    /// Crouching in place.
    /// </summary>
    public const int Crouch = 19;

    /// <summary>In the air after a jump.</summary>
    public const int Jump = 28;

    /// <summary>Airborne without a jump.</summary>
    public const int Fall = 29;

    /// <summary>
    /// Playback speed of the jump clip.
    /// </summary>
    public const float JumpClipSpeed = 0.4f;

    /// <summary>
    /// Default blend time on entering a state.
    /// </summary>
    public const float BlendSeconds = 0.2f;

    /// <summary>Standing on the ground.</summary>
    private const HumanMotionState Ground = HumanMotionState.OnGround;

    /// <summary>Strafe to the right.</summary>
    private const HumanMotionState StrafeRight = HumanMotionState.MoveRight;

    /// <summary>Strafe to the left.</summary>
    private const HumanMotionState StrafeLeft = HumanMotionState.MoveLeft;

    /// <summary>The forward key.</summary>
    private const HumanMotionState Forward = HumanMotionState.MoveForward;

    /// <summary>The backward key.</summary>
    private const HumanMotionState Back = HumanMotionState.MoveBackward;

    /// <summary>The crouch key.</summary>
    private const HumanMotionState CrouchKey = HumanMotionState.Crouch;

    /// <summary>The walk key.</summary>
    private const HumanMotionState Walking = HumanMotionState.Walking;

    /// <summary>
    /// Either bit keeps a crouching body down.
    /// </summary>
    private const HumanMotionState StaysDown = HumanMotionState.UnderRoof | HumanMotionState.Crouch;

    /// <summary>
    /// The state the body enters on this tick.
    ///
    /// States 1-8 run, 9-16 walk, 20-27 move crouched; anything else is treated
    /// as standing.
    /// </summary>
    public static int Next(
        int state,
        HumanMotionState input,
        bool jumpPressed)
    {
        // A body off the ground falls, unless it is in the middle of a jump.
        if (!input.HasFlag(Ground) && state != Jump)
            return Fall;

        // Each running state n has its walking counterpart at n + 8, so 1-8 and 9-16 share one
        // handler that flips between them.
        if (state is >= 1 and <= 8)
            return Gait(state, input, jumpPressed, walking: false);
        if (state is >= 9 and <= 16)
            return Gait(state, input, jumpPressed, walking: true);
        // A strafe key wins over forward or back here, and leaving the crouch needs both the roof
        // and crouch bits clear, which stands the body up to 0.
        if (state == Crouch)
            return input.HasFlag(StrafeRight) ? 26
                : input.HasFlag(StrafeLeft) ? 27
                : (input & StaysDown) != 0
                    ? input.HasFlag(Forward) ? 20
                    : input.HasFlag(Back) ? 23 : Crouch
                    : 0;
        // The crouched moves 20-27 cannot step straight back to the gait states here; only
        // CrouchMove decides when the body may stand.
        if (state is >= 20 and <= 27)
            return CrouchMove(state, input);

        // A jump holds until ground contact returns; the airborne check above lets state 28
        // through so it is not turned into a fall.
        if (state == Jump)
            return input.HasFlag(Ground) ? Landing(input) : Jump;

        // A fall always lands in state 0, whatever keys are held, unlike a jump, which lands into
        // the held move.
        if (state == Fall)
            return 0;

        // Stand and any number outside the known ranges start from rest, so an unknown state never
        // throws.
        return FromStand(input, jumpPressed);
    }

    /// <summary>
    /// True for the crouch state and the crouched moves.
    /// </summary>
    public static bool Crouches(int state) =>
        state is >= Crouch and <= 27;

    /// <summary>
    /// How long a body stays blended on arrival. Jumping and falling do not
    /// blend, nor does a landing into a run or strafe.
    /// </summary>
    public static float BlendFor(int state, int previous) => state switch
    {
        1 or 4 or 7 or 8 when previous == Jump => 0f,
        Jump or Fall => 0f,
        _ => BlendSeconds,
    };

    /// <summary>
    /// True when the move from <paramref name="previous"/> to
    /// <paramref name="state"/> keeps the clip's phase.
    /// </summary>
    public static bool KeepsPhase(int state, int previous) => state switch
    {
        3 => previous is 1 or 11 or 22,
        4 => previous is 5 or 6 or 12 or 23,
        5 => previous is 4 or 13 or 24,
        6 => previous is 4 or 14 or 25,
        9 => previous is 1 or 10 or 11 or 20,
        10 => previous is 2 or 9 or 21,
        11 => previous is 3 or 9 or 22,
        12 => previous is 4 or 13 or 14 or 23,
        13 => previous is 5 or 12 or 24,
        14 => previous is 6 or 12 or 25,
        15 => previous == 26,
        16 => previous == 27,
        20 => previous == 1,
        21 => previous is 2 or 20 or 26,
        22 => previous is 3 or 20 or 27,
        23 => previous == 12,
        24 => previous is 5 or 13 or 23,
        25 => previous is 6 or 14 or 23,
        26 => previous == 7,
        27 => previous == 8,
        _ => false,
    };

    /// <summary>One tick from a standing state.</summary>
    private static int FromStand(HumanMotionState input, bool jumpPressed) =>
        input.HasFlag(Forward) ? input.HasFlag(Walking) ? 9 : 1
            : input.HasFlag(Back) ? input.HasFlag(Walking) ? 12 : 4
                : input.HasFlag(StrafeRight) ? input.HasFlag(Walking) ? 15 : 7
                    : input.HasFlag(StrafeLeft) ? input.HasFlag(Walking) ? 16 : 8
                        : jumpPressed ? Jump
                            : input.HasFlag(CrouchKey) ? Crouch : 0;

    /// <summary>
    /// One of the running or walking states.
    /// </summary>
    private static int Gait(int state, HumanMotionState input, bool jumpPressed, bool walking)
    {
        // Pressing or releasing the walk key switches between the running and
        // walking counterpart of the same move.
        if (input.HasFlag(Walking) != walking)
            return walking ? state - 8 : state + 8;

        // A jump beats any move.
        if (jumpPressed)
            return Jump;

        // In the walking branch the sideways exit 13 leads to the running strafe 7, and crouching
        // from 13 enters 23, not 24.
        return state switch
        {
            1 => input.HasFlag(StrafeRight) ? 2 : input.HasFlag(StrafeLeft) ? 3
                : input.HasFlag(Forward) ? input.HasFlag(CrouchKey) ? 20 : 1 : 0,
            2 => input.HasFlag(Forward) ? input.HasFlag(StrafeRight)
                    ? input.HasFlag(CrouchKey) ? 21 : 2 : 1 : 7,
            3 => input.HasFlag(Forward) ? input.HasFlag(StrafeLeft)
                    ? input.HasFlag(CrouchKey) ? 22 : 3 : 1 : 8,
            4 => input.HasFlag(StrafeRight) ? 5 : input.HasFlag(StrafeLeft) ? 6
                : input.HasFlag(Back) ? input.HasFlag(CrouchKey) ? 23 : 4 : 0,
            5 => input.HasFlag(Back) ? input.HasFlag(StrafeRight)
                    ? input.HasFlag(CrouchKey) ? 24 : 5 : 4 : 7,
            6 => input.HasFlag(Back) ? input.HasFlag(StrafeLeft)
                    ? input.HasFlag(CrouchKey) ? 25 : 6 : 4 : 8,
            // The forward bit is tested before the back one, which these loops do
            // not reach while it is set.
            7 => input.HasFlag(StrafeRight) ? input.HasFlag(Forward) ? 2
                    : input.HasFlag(Back) ? 5 : input.HasFlag(CrouchKey) ? 26 : 7 : 0,
            8 => input.HasFlag(StrafeLeft) ? input.HasFlag(Forward) ? 3
                    : input.HasFlag(Back) ? 6 : input.HasFlag(CrouchKey) ? 27 : 8 : 0,

            9 => input.HasFlag(StrafeRight) ? 2 : input.HasFlag(StrafeLeft) ? 3
                : input.HasFlag(Forward) ? input.HasFlag(CrouchKey) ? 20 : 9 : 0,
            10 => input.HasFlag(Forward) ? input.HasFlag(StrafeRight)
                    ? input.HasFlag(CrouchKey) ? 21 : 10 : 9 : 15,
            11 => input.HasFlag(Forward) ? input.HasFlag(StrafeLeft)
                    ? input.HasFlag(CrouchKey) ? 22 : 11 : 9 : 16,
            12 => input.HasFlag(StrafeRight) ? 13 : input.HasFlag(StrafeLeft) ? 14
                : input.HasFlag(Back) ? input.HasFlag(CrouchKey) ? 23 : 12 : 0,
            13 => input.HasFlag(Back) ? input.HasFlag(StrafeRight)
                    ? input.HasFlag(CrouchKey) ? 23 : 13 : 12 : 7,
            14 => input.HasFlag(Back) ? input.HasFlag(StrafeLeft)
                    ? input.HasFlag(CrouchKey) ? 25 : 14 : 12 : 16,
            15 => input.HasFlag(StrafeRight) ? input.HasFlag(Forward) ? 10
                    : input.HasFlag(Back) ? 13 : input.HasFlag(CrouchKey) ? 26 : 15 : 0,
            _ => input.HasFlag(StrafeLeft) ? input.HasFlag(Forward) ? 11
                    : input.HasFlag(Back) ? 14 : input.HasFlag(CrouchKey) ? 27 : 16 : 0,
        };
    }

    /// <summary>
    /// One of the eight crouch-walking states. A body that can stand up again
    /// goes to the running or walking counterpart of its move.
    /// </summary>
    private static int CrouchMove(int state, HumanMotionState input)
    {
        // While the roof or crouch bit is held the body stays in its crouched move; otherwise it
        // stands into running state run, or run + 8 when walking, e.g. up(4) gives 12 with the
        // walk key.
        int up(int run) => (input & StaysDown) != 0 ? state : input.HasFlag(Walking) ? run + 8 : run;

        // Dropping every move key returns to Crouch (19), not to stand, so the crouch posture
        // persists.
        return state switch
        {
            20 => input.HasFlag(StrafeRight) ? 21 : input.HasFlag(StrafeLeft) ? 22
                : input.HasFlag(Forward) ? up(1) : Crouch,
            21 => input.HasFlag(StrafeRight) ? input.HasFlag(Forward) ? up(2) : 26 : 20,
            22 => input.HasFlag(StrafeLeft) ? input.HasFlag(Forward) ? up(3) : 27 : 20,
            23 => input.HasFlag(StrafeRight) ? 24 : input.HasFlag(StrafeLeft) ? 25
                : input.HasFlag(Back) ? up(4) : Crouch,
            24 => input.HasFlag(Back) ? input.HasFlag(StrafeRight) ? up(5) : 23 : 26,
            25 => input.HasFlag(Back) ? input.HasFlag(StrafeLeft) ? up(6) : 23 : 27,
            26 => input.HasFlag(StrafeRight) ? input.HasFlag(Forward) ? 21
                : input.HasFlag(Back) ? 24 : up(7) : Crouch,
            _ => input.HasFlag(StrafeLeft) ? input.HasFlag(Forward) ? 22
                : input.HasFlag(Back) ? 25 : up(8) : Crouch,
        };
    }

    /// <summary>
    /// The state after touching the ground at the end of a jump.
    /// </summary>
    private static int Landing(HumanMotionState input) =>
        input.HasFlag(Forward) ? input.HasFlag(Walking) ? 9 : 1
            : input.HasFlag(Back) ? input.HasFlag(Walking) ? 12 : 4
                : input.HasFlag(StrafeRight) ? input.HasFlag(Walking) ? 15 : 7
                    : input.HasFlag(StrafeLeft) ? input.HasFlag(Walking) ? 16 : 8 : 0;
}
