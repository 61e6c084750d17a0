namespace FentaTec.Game.Igi2.Scripting;

/// <summary>
/// The argument frame a game script function declares to the machine, as the argument count it
/// registers with.
/// </summary>
/// <remarks>
/// The machine hands a native the count its call site marshalled, whatever was declared, so a
/// function that reads every argument it is given declares none.
/// </remarks>
public static class Igi2Frame
{
    /// <summary>No fixed arguments: the function reads as many as each call passes.</summary>
    public const int None = 0;
}
