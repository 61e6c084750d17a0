/*
 * Plain enumerations for the mission editor: blank ground, issue severity, change kinds, patrol
 * pauses, pin direction and text roles, none with behaviour.
 */
namespace FentaTec.Editor.Core.Missions;

public enum BlankGround
{
    Keep,
    Flat,
    Seeded,
}

public enum IssueSeverity
{
    Warning,
    Error,
}

public enum MissionChangeKind
{
    Parameter,
    Identity,
    Added,
    Removed,
    Moved,
}

public enum PatrolPause
{
    Wait,
    LookAt,
    Crouch,
    Animation,
    LoopMark,
    Stop,
}

public enum PinDirection
{
    Input,
    Output,
}

public enum TextRole
{
    Condition,
    Action,
    Number,
    TextResource,
    Criteria,
    Word,
}
