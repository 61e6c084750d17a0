namespace FentaTec.UI.Kit;

/// <summary>
/// Chooses the backdrop look for the menu or the launcher screen.
/// </summary>
public enum VignetteStyle
{
    Menu,
    Launcher
}
