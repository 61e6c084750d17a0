namespace FentaTec.Game.Igi2.Computer;

/// <summary>The colours a mark takes.</summary>
public enum Igi2ComputerMarkerColour
{
    /// <summary>
    /// None is -1, so it never collides with a real colour index.
    /// </summary>
    None = -1,
    Red = 0,
    Yellow = 1,
    Green = 2,
    BrightGreen = 3,
    Blue = 4,
    BrightBlue = 5,
}
