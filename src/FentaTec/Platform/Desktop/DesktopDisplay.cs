using Silk.NET.Maths;
using Silk.NET.Windowing;

namespace FentaTec.Platform.Desktop;

/// <summary>
/// A monitor and the mode a window on it must request from the driver.
/// </summary>
/// <param name="Origin">The monitor's desktop origin.</param>
/// <param name="WorkArea">The monitor's bounds.</param>
/// <param name="DesktopSize">The monitor's native resolution.</param>
/// <param name="DesktopRefreshRate">The refresh rate of the monitor's current mode.</param>
/// <param name="Size">The matched video-mode resolution.</param>
/// <param name="RefreshRate">The matched video-mode refresh rate.</param>
/// <param name="MaxRefreshRate">The fastest refresh rate supported at the matched resolution.</param>
public readonly record struct DesktopDisplay(
    Vector2D<int> Origin,
    Rectangle<int> WorkArea,
    Vector2D<int> DesktopSize,
    int DesktopRefreshRate,
    Vector2D<int> Size,
    int RefreshRate,
    int MaxRefreshRate)
{
    /// <summary>
    /// Resolves a host window onto the monitor that will actually present it.
    /// </summary>
    /// <remarks>
    /// The desktop size comes from the monitor's current mode, falling back to its bounds and then to
    /// 640x480.  Outside desktop mode the configured size and refresh rate are used where given,
    /// otherwise the desktop size and the fastest refresh rate available at the requested size.
    /// </remarks>
    public static DesktopDisplay Resolve(IMonitor monitor, in WindowSettings settings)
    {
        ArgumentNullException.ThrowIfNull(monitor);

        var desktopRefreshRate = monitor.VideoMode.RefreshRate ?? 0;

        // A null current mode falls back to the monitor bounds, which can still be empty and is
        // caught below.
        var desktopSize = monitor.VideoMode.Resolution ?? monitor.Bounds.Size;

        if (desktopSize.X <= 0 || desktopSize.Y <= 0)
        {
            // A monitor reporting no usable size would otherwise produce a 0x0 window.
            desktopSize = new(640, 480);
        }

        // Desktop mode ignores the configured size; otherwise a size is used only when both sides
        // are positive, so 1280x0 falls back to the desktop size.
        var requestedSize = settings.Mode == WindowMode.BorderlessFullscreen
            ? desktopSize
            : settings.Width > 0 && settings.Height > 0
                ? new Vector2D<int>(settings.Width, settings.Height)
                : desktopSize;

        var maxRefreshRate = HighestRefreshRateAt(monitor, requestedSize);

        // The order is desktop rate in desktop mode, then a positive configured rate, then the
        // fastest mode at the requested size, then the desktop rate, which may itself be 0.
        var refreshRate = settings.Mode == WindowMode.BorderlessFullscreen
            ? desktopRefreshRate
            : settings.RefreshRate > 0
                ? settings.RefreshRate
                : maxRefreshRate > 0
                    ? maxRefreshRate
                    : desktopRefreshRate;

        return new DesktopDisplay(
            monitor.Bounds.Origin,
            monitor.Bounds,
            desktopSize,
            desktopRefreshRate,
            requestedSize,
            refreshRate,
            settings.Mode == WindowMode.BorderlessFullscreen
                ? HighestRefreshRateAt(monitor, desktopSize)
                : maxRefreshRate);
    }

    private static int HighestRefreshRateAt(IMonitor monitor, Vector2D<int> size)
    {
        var highest = 0;

        foreach (var mode in monitor.GetAllVideoModes())
        {
            // Modes without a resolution or refresh rate are skipped; 0 is returned when no mode
            // matches the size exactly.
            if (mode.Resolution is { } resolution
                && resolution == size
                && mode.RefreshRate is { } refreshRate
                && refreshRate > highest)
            {
                highest = refreshRate;
            }
        }

        return highest;
    }

    /// <summary>
    /// Whether the monitor is running below its fastest supported refresh rate.
    /// </summary>
    public bool IsBelowMaxRefreshRate => MaxRefreshRate > 0 && RefreshRate > 0 && RefreshRate < MaxRefreshRate;
}
