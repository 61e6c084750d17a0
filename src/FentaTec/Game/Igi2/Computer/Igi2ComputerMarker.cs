namespace FentaTec.Game.Igi2.Computer;

/// <summary>The shape a mark takes on its panel.</summary>
public enum Igi2ComputerMarker
{
    /// <summary>
    /// None is -1, so it never collides with a real shape index.
    /// </summary>
    None = -1,
    Box = 0,
    Triangle = 1,
    LargeTriangle = 2,
    Diamond = 3,
}
