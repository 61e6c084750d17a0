/*
 * Immutable value holding one objective line's text, font, position and colour.
 */
namespace FentaTec.Game.Igi2.Computer;

public readonly record struct Igi2ComputerObjectiveLine(
    string Text, string Font, int X, int Y, Igi2ComputerColour Colour);
