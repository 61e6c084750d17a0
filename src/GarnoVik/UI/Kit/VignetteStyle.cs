/*
 * Declares a two-value enum naming the Menu and Launcher vignette styles.
 */
namespace GarnoVik.UI.Kit;

public enum VignetteStyle
{
    Menu,
    Launcher
}
