namespace GarnoVik.Platform.Desktop;

/// <summary>
/// Identifies which app icon to apply to the window.
/// </summary>
public enum WindowIconKind
{
    /// <summary>
    /// First member is zero, so default(WindowIconKind) selects the game icon.
    /// </summary>
    Game,
    Launcher,
}
