/*
 * Supplies the desktop backend: it checks window settings before building a SilkGameWindow, and it
 * hands out a new DesktopFramePacer on each request.
 */
namespace FentaTec.Platform.Desktop;

public sealed class DesktopPlatformHost : IPlatformHost
{
    public string Name => "Desktop (Silk.NET)";

    IGameWindow IPlatformHost.CreateWindow(in WindowSettings settings) => CreateWindow(settings);

    public IGameWindow CreateWindow(in WindowSettings settings)
    {
        // Only negative sizes are rejected, and a zero width or height passes through unchanged.
        if (settings.Width < 0 || settings.Height < 0)
        {
            throw new PlatformException($"Window size {settings.Width}x{settings.Height} is negative.");
        }

        return new SilkGameWindow(settings);
    }

    public IFramePacer CreateFramePacer() => new DesktopFramePacer();
}
