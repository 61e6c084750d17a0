/*
 * Logs the window's mode, size, refresh rate and vsync, then the display's origin, desktop mode
 * and work area. It warns at most once about a refresh rate below the monitor's maximum. The
 * windowed check runs first and returns, so a windowed session capped by the desktop gets only the
 * compositor warning.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Host.Configuration;
using FentaTec.Platform;
using FentaTec.Platform.Desktop;

namespace FentaTec.Desktop;

/// <summary>What the display is and what the window ended up doing with it.</summary>
internal static class DisplayReport
{
    /// <summary>Logs what was opened against, and warns when the desktop is below what the monitor supports.</summary>
    public static void Report(SilkGameWindow window, HostOptions options, IFentaTecLogger logger)
    {
        DesktopDisplay display = window.Display;

        // A rate of zero or less is logged as unreported rather than as 0 Hz.
        string rate = window.RefreshRate > 0 ? $"{window.RefreshRate} Hz" : "an unreported refresh rate";
        logger.Information("Desktop",
            $"{window.Mode} at {window.Width}x{window.Height} @ {rate}"
            + (display.MaxRefreshRate > 0 ? $" (monitor tops out at {display.MaxRefreshRate} Hz here)" : string.Empty)
            + (options.VSync ? ", vsync on." : ", vsync off."));

        logger.Information("Desktop",
            $"Backend reports {window.BackendState}; monitor origin ({display.Origin.X},{display.Origin.Y}), "
            + $"desktop {display.DesktopSize.X}x{display.DesktopSize.Y} @ {display.DesktopRefreshRate} Hz, "
            + $"work area {display.WorkArea.Size.X}x{display.WorkArea.Size.Y}.");

        // Fires only in windowed mode with both rates known, e.g. a 60 Hz desktop on a 144 Hz
        // monitor.
        if (window.Mode == WindowMode.Windowed && display.MaxRefreshRate > 0 && display.DesktopRefreshRate > 0
            && display.DesktopRefreshRate < display.MaxRefreshRate)
        {
            logger.Warning("Desktop",
                $"The monitor supports {display.MaxRefreshRate} Hz at {display.DesktopSize.X}x{display.DesktopSize.Y} "
                + $"but the desktop is set to {display.DesktopRefreshRate} Hz. A borderless window presents "
                + "through the compositor and cannot exceed that -- raise it in Windows display settings, or run "
                + "with -fullscreen to have the display mode set for you.");
            // Returning keeps the general warning below from repeating the same shortfall.
            return;
        }

        // Reached only when the windowed check above did not fire, such as in fullscreen or with
        // an unknown rate.
        if (display.IsBelowMaxRefreshRate)
            logger.Warning("Desktop",
                $"Opened at {display.RefreshRate} Hz although the monitor reports {display.MaxRefreshRate} Hz "
                + $"at {display.Size.X}x{display.Size.Y}.");
    }
}
