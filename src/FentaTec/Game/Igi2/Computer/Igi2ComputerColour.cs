namespace FentaTec.Game.Igi2.Computer;

/// <summary>The colour indexes the clients use.</summary>
public enum Igi2ComputerColour
{
    /// <summary>
    /// The values are colour indexes, so they must stay 0 to 4 in this order.
    /// </summary>
    DarkRed = 0,
    Green = 1,
    LightGreen = 2,
    White = 3,
    LightGrey = 4,
}
