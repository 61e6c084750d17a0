namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>Runs one item of a bot's action list.</summary>
public delegate void Igi2AiActionCallback(Igi2HumanAi ai, Igi2AiActionItem item);

/// <summary>Asks one item of a bot's action list about its child.</summary>
public delegate bool Igi2AiChildCallback(Igi2HumanAi ai, Igi2AiActionItem item);

/// <summary>Where a bot's search for cover stands.</summary>
public enum Igi2AiCoverSearchState
{
    /// <summary>
    /// The states are numbered in search order: idle, then looking for a node, then holding a found
    /// one.
    /// </summary>
    Idle = 0,
    FindNode = 1,
    NodeFound = 2,
}

/// <summary>What a squad as a whole is doing.</summary>
public enum Igi2AiSquadActionKind
{
    /// <summary>
    /// Every value is explicit, so reordering the members does not change their numbers.
    /// </summary>
    Idle = 0,
    HoldArea = 1,
    Inquire = 2,
    SearchArea = 3,
    Move = 4,
    Leapfrog = 5,
    Patrol = 6,
    MoveSearchInDirection = 7,
    LookSearchInDirection = 8,
    Danger = 9,
}

/// <summary>The orders a squad hands its members.</summary>
public enum Igi2AiSquadOrderKind
{
    /// <summary>
    /// None is 0, the default of an unset field, so a new order reads as no order.
    /// </summary>
    None = 0,
    LookAtPosition = 1,
    LookAtEvent = 2,
    LookInApproxDirection = 3,
    MoveToNode = 4,
    Fire = 5,
    Formation = 6,
    Inquire = 7,
    WaitForLeapfrog = 8,
    Activate = 9,
    Patrol = 10,
    ThrowGrenade = 11,
    TakeCover = 12,
    VisualSweep = 13,
}
