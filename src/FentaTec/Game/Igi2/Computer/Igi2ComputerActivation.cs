namespace FentaTec.Game.Igi2.Computer;


/// <summary>
/// One delivery of the computer menu's activation system: the menu item currently selected
/// (zero for none), the cursor position, the buttons held and the buttons newly pressed.
/// </summary>
/// <param name="MenuItem">The active menu item identifier, 0 for none.</param>
/// <param name="MouseX">The cursor's X position.</param>
/// <param name="MouseY">The cursor's Y position.</param>
/// <param name="CurrentButtons">The buttons held this frame.</param>
/// <param name="EdgeButtons">The buttons pressed since the previous frame.</param>
public readonly record struct Igi2ComputerActivation(
    int MenuItem,
    int MouseX = 0,
    int MouseY = 0,
    Igi2ComputerButtons CurrentButtons = Igi2ComputerButtons.None,
    Igi2ComputerButtons EdgeButtons = Igi2ComputerButtons.None);
