namespace FentaTec.Game.Igi2.Computer;

/// <summary>The buttons of the mission computer's control panel.</summary>
[Flags]
public enum Igi2ComputerButtons
{
    None = 0,
    Up = 1 << 0,
    Down = 1 << 1,
    Left = 1 << 2,
    Right = 1 << 3,
    Select = 1 << 4,
    Back = 1 << 5,
    /// <summary>
    /// Arrows is the four direction bits together. Test it as a mask, because a single press may
    /// set only one of them.
    /// </summary>
    Arrows = Up | Down | Left | Right,
}
