namespace FentaTec.Game.Igi2.Computer;

/// <summary>What a mark on the panels is: a marker, a sprite or text.</summary>
public enum Igi2ComputerMarkKind
{
    /// <summary>
    /// The kind decides which of marker, sprite or text a mark carries, and it starts at 0.
    /// </summary>
    Marker = 0,
    Sprite = 1,
    Text = 2,
}
