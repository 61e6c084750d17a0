namespace FentaTec.Platform;

/// <summary>
/// Window mode mirroring the legacy <c>OS_WndMode</c> enum
/// (<c>WIN/OSWindow.h:42</c>). FIRSTOPENED is still skipped as a public mode.
/// </summary>
public enum WindowMode
{
    /// <summary>Resizable windowed mode (legacy: <c>OS_WND_WINDOWED</c>).</summary>
    Windowed = 0,

    /// <summary>Borderless windowed-fullscreen (legacy: <c>OS_WND_WINDOWED_FULLSCREEN</c>).</summary>
    BorderlessFullscreen = 1,

    /// <summary>True exclusive fullscreen (legacy: <c>OS_WND_FULLSCREEN</c>).</summary>
    ExclusiveFullscreen = 2,
}
