namespace FentaTec.UI.Kit;

/// <summary>
/// Chooses the backdrop look for the menu or the launcher screen.
/// </summary>
public enum VignetteStyle
{
    Menu,
    Launcher,
    /// <summary>Over the blurred still behind the shell's screens; drawn with the menu's stops.</summary>
    Backdrop
}
