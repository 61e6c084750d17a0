namespace FentaTec.Platform;

/// <summary>
/// Initial window configuration. Used to construct an <see cref="IGameWindow"/>
/// before <see cref="IGameWindow.Show"/> is called.
/// </summary>
public readonly record struct WindowSettings(
    string Title,
    int Width,
    int Height,
    WindowMode Mode,
    bool CursorVisible,
    bool VSync,
    int RefreshRate = 0)
{
    /// <summary>
    /// Sensible 640×480 defaults matching the legacy
    /// <c>G_WINDOW_WIDTH=640, G_WINDOW_HEIGHT=480</c>.
    /// </summary>
    public static WindowSettings Default => new(
        Title: "GarnoVik",
        Width: 640,
        Height: 480,
        Mode: WindowMode.Windowed,
        CursorVisible: false,
        VSync: true);
}
