namespace FentaTec.Game.Igi2.Computer;

/// <summary>The menus the player switches between.</summary>
public enum Igi2ComputerMenu
{
    /// <summary>
    /// None is 0, the default, so an unset menu field means no menu.
    /// </summary>
    None = 0,
    Map = 1,
    Objectives = 2,
    Log = 3,
    Save = 4,
}
