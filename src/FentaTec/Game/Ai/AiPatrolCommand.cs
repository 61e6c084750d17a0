namespace FentaTec.Game.Ai;

/// <summary>The command types a <c>PATROLPATH</c> row can carry.</summary>
public enum AiPatrolCommandKind
{
    LookAtObject,
    Pause,
    Walk,
    WalkBackwards,
    Wait,
    Jump,
    Teleport,
    Quit,
    /// <summary>
    /// End marks where a path stops and is not itself something a human carries out.
    /// </summary>
    End,
    /// <summary>Runs to the node the operand names: Walk at the run gait.</summary>
    Run,
    /// <summary>Goes down to the crouch for the commands after it; done at once.</summary>
    Crouch,
    /// <summary>Plays the body animation the operand names, done when the body stands again.</summary>
    Animation,
    /// <summary>Sets the speed, in km/h, a car driving the path keeps; done at once.</summary>
    SetSpeed,
}

/// <summary>One step of a patrol path as the engine reads it.</summary>
public readonly record struct AiPatrolCommand(AiPatrolCommandKind Kind, int Operand)
{
    public const string KindParameter = "Command";
    /// <summary>
    /// Parameter names as a declared command task spells them; the registry looks the values up by
    /// these exact strings.
    /// </summary>
    public const string OperandParameter = "Command Parameter";
}

/// <summary>Which commands a human can actually be made to carry out.</summary>
public static class AiPatrolCommandKindExtensions
{
    /// <summary>True where a human can be made to carry out the command.</summary>
    public static bool IsExecutableByAHuman(this AiPatrolCommandKind kind) => kind is
        AiPatrolCommandKind.LookAtObject or AiPatrolCommandKind.Pause or AiPatrolCommandKind.Walk
            or AiPatrolCommandKind.WalkBackwards or AiPatrolCommandKind.Wait or AiPatrolCommandKind.Jump
            or AiPatrolCommandKind.Quit;

    /// <summary>True where a human's own movement controller is given an instruction to follow.</summary>
    public static bool IsMovement(this AiPatrolCommandKind kind) => kind is
        AiPatrolCommandKind.Walk or AiPatrolCommandKind.WalkBackwards;
}
