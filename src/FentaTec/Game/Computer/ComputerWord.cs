using FentaTec.Core.Numerics;

namespace FentaTec.Game.Computer;

/// <summary>A word a computer screen has laid out in a proportional font, ready to draw at its position.</summary>
/// <seealso cref="ComputerTextWrap"/>
public readonly record struct ComputerWord(string Text, int X, int Y);
