/*
 * Enumerations used by the human AI code. AiEventFilter and AiRollSpace are flag sets whose values
 * are powers of two, so they combine with bitwise OR. AiAimMode and AiEvasiveAction use -1 for
 * None, which leaves zero as a real value.
 */
namespace FentaTec.Game.Igi1.Ai;

using System;

public enum AiAimMode
{
    None = -1,
    Aiming = 0,
    Reloading = 1,
    Crowded = 2,
}

public enum AiCombatArm
{
    None = 0,
    Guard = 1,
    Patrol = 2,
    Rpg = 3,
    Gunner = 4,
    NamedCharacter = 5,
}

public enum AiCombatChannel
{
    Stand = 0,
    Kneel = 1,
    LieDown = 2,
    PlayAnimation = 3,
    PlayAnimationAlternate = 4,
    Run = 5,
    Fire = 6,
    Unread7 = 7,
    ThrowGrenade = 8,
    CloseCombat = 9,
}

public enum AiCombatPhase
{
    Stand = 0,
    Fire = 1,
    Reload = 2,
    Ended = 3,
}

public enum AiEvasiveAction
{
    None = -1,
    LieDown = 0,
    RollLeft = 1,
    RollRight = 2,
}

/// <summary>
/// Bits combine: InView | InRange | OtherSide is 67. None (0) sets no bit.
/// </summary>
[Flags]
public enum AiEventFilter
{
    None = 0,
    InView = 1,
    InRange = 2,
    SubjectIsHuman = 4,
    SubjectAlive = 8,
    SubjectDead = 16,
    SameSide = 32,
    OtherSide = 64,
}

public enum AiMovementOutcome
{
    WaypointReached = 0,
    Travelling = 1,
    Arrived = 2,
}

public enum AiPatrolAction
{
    Reload = 0,
    ThrowGrenade = 1,
    Fire = 2,
    CloseCombat = 3,
    RePosition = 4,
    Follow = 5,
    LookForTarget = 6,
    End = 7,
}

/// <summary>
/// Left | Right is 3, meaning both sides at once; None is 0.
/// </summary>
[Flags]
public enum AiRollSpace
{
    None = 0,
    Left = 1,
    Right = 2,
}

public enum AiSoldierActivity
{
    Idle = 0,
    Patrolling = 1,
    Engaging = 2,
    FiringAtTask = 3,
    Panicking = 4,
    FallenFlat = 5,
    Stunned = 6,
    Dead = 7,
    /// <summary>Climbing a ladder: the body owns its state for the climb.</summary>
    Ascending = 8,
    /// <summary>Getting off a ladder or a mount: the body owns its state until it stands.</summary>
    Dismounting = 9,
}

public enum AiStanceChannel
{
    Standing = 0,
    Kneeling = 1,
    Prone = 2,
    AnimationPlaying = 3,
    Mounted = 4,
}

public enum GuardStimulusKind
{
    Gunshot = 0,
    Noise = 1,
    RoundMissed = 2,
    RoundPassed = 3,
    Damage = 4,
    Alert = 5,
    FallenFriend = 6,
}
