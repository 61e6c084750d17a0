/*
 * Holds a source location as a line, a column and an offset.
 */
namespace FentaTec.Scripting.Qsc;

public readonly record struct QscSourcePosition(int Line, int Column, int Offset)
{
    /// <summary>
    /// Omits Offset, so two different positions can print the same text.
    /// </summary>
    public override string ToString() => $"{Line}:{Column}";
}
