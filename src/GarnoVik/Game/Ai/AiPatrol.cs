namespace GarnoVik.Game.Ai;

/// <summary>
/// Whether a command belongs to the part of the patrol language a map maker's tool writes.
/// The game never reads the difference; it is a description of the data.
/// </summary>
public static class AiPatrolCommandKindExtensions
{
    /// <summary>
    /// Whether the command belongs to the patrol path a mission maker's tool edits by hand.
    /// A path with any of the rest in it is a <i>task sequence</i>: the AI walks it as written,
    /// and it can make no decisions and look at nothing.
    /// </summary>
    /// <remarks>
    /// <para>The five commands the tool's dialog offers (<c>doc/analysis/SCRIPTED_AI.md</c> §17.7): Walk To,
    /// Run To, Delay, <i>Close Door</i> (a CommandTask <i>Animation</i> aimed at a door) and
    /// <b>Animation</b>. End and Crouch are not among them; the tool writes neither.</para>
    /// <para>A path outside that set is a task sequence. It walks as written: its Delay and
    /// Animation run as in any other, so what separates the two is the command set alone.</para>
    /// </remarks>
    public static bool IsExecutableByAHuman(this AiPatrolCommandKind kind) => kind switch
    {
        >= 0 and <= AiPatrolCommandKind.Delay => true,
        AiPatrolCommandKind.Animation => true,
        AiPatrolCommandKind.Quit => true,
        _ => false,
    };

    /// <summary>
    /// Whether the AI walks to the command's target rather than passing it.
    /// </summary>
    public static bool IsMovement(this AiPatrolCommandKind kind) =>
        kind is AiPatrolCommandKind.WalkTo or AiPatrolCommandKind.RunTo;
}

/// <param name="Kind">
/// The command, as the tool wrote it as an int · see
/// <see cref="AiPatrolCommandKind"/> and <c>doc/analysis/SCRIPTED_AI.md</c> §17.1 for the three
/// discrepancies between that wire form and the enum's declaration order.
/// </param>
/// <param name="Operand">
/// What the command means: a <see cref="AiPatrolCommandKind.Delay"/>'s milliseconds, a
/// <see cref="AiPatrolCommandKind.WalkTo"/> or <see cref="AiPatrolCommandKind.RunTo"/>'s step number, the
/// <c>QuitStatus</c> an <see cref="AiPatrolCommandKind.Quit"/> gives. Independent of
/// <paramref name="Kind"/> and always present on the wire: the tool writes the §17.7 defaults rather
/// than omitting the member.
/// </param>
public readonly record struct AiPatrolCommand(AiPatrolCommandKind Kind, int Operand)
{
    /// <summary>The declared parameter a command task keeps its kind under.</summary>
    public const string KindParameter = "Command";

    /// <summary>The declared parameter a command task keeps its operand under.</summary>
    public const string OperandParameter = "Command Parameter";
}
