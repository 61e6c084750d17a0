/*
 * Lists the player's interaction actions, the results one ladder step can report, and the phases
 * of a ladder traversal. Each enum gives zero to its none, idle or inactive state.
 */
namespace GarnoVik.Game.Igi1.Player;

public enum InteractionAction
{
    None = 0,
    ClimbLadder = 1,
    OpenDoor = 2,
    PickLock = 3,
    ClimbFence = 4,
    PressSwitch = 5,
    MountWire = 6,
    EnterState = 7,
}

public enum LadderStepResult
{
    Idle = 0,
    SteppingUp = 1,
    SteppingDown = 2,
    ReachedTop = 3,
    Dismounted = 4,
    Sliding = 5,
}

public enum LadderTraversalPhase
{
    Inactive = 0,
    Climbing = 1,
    GettingOnTop = 2,
    GettingOffTop = 3,
    SlidingDown = 4,
}
