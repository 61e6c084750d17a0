/*
 * Holds one produced AI action whose positional arguments are read through accessors that return
 * defaults instead of throwing.
 */
namespace FentaTec.Game.Igi1.Ai;

public readonly record struct AiProducedAction(string Name, IReadOnlyList<int> Arguments, int Slot, IReadOnlyList<float>? Reals = null, IReadOnlyList<string>? Strings = null)
{
    public int Argument(int index)
        => index < 0 || index >= Arguments.Count ? 0 : Arguments[index];
    public float Real(int index)
        => Reals is null || index < 0 || index >= Reals.Count ? Argument(index) : Reals[index];
    public string Text(int index)
        => Strings is null || index < 0 || index >= Strings.Count ? string.Empty : Strings[index];
}
