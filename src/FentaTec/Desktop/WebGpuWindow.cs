using FentaTec.Core.Threading;
using FentaTec.Platform;
using FentaTec.Platform.Desktop;
using FentaTec.Rendering.WebGpu;
using Silk.NET.Core.Contexts;

namespace FentaTec.Desktop;

/** Handing a WebGPU device the window's surface. */
internal static class WebGpuWindow
{
    /** Makes the device from the window's native handles; on macOS a Metal layer is attached to the
     * window first and handed over in its place. */
    public static WebGpuRhiDevice Create(SilkGameWindow window, int width, int height, bool vsync)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Checked first, because without native handles no backend branch below can make a
        // surface.
        if (window.NativeHandles is not { } h)
        {
            throw new PlatformException("This window system gives no native handles WebGPU can make a surface from; run with the Vulkan renderer instead.");
        }

        var handles = h.System switch
        {
            DesktopWindowSystem.Windows => new WebGpuWindowHandles(WebGpuWindowSystem.Win32, h.Display, h.Window),
            DesktopWindowSystem.X11 => new WebGpuWindowHandles(WebGpuWindowSystem.Xlib, h.Display, h.Window),
            DesktopWindowSystem.Wayland => new WebGpuWindowHandles(WebGpuWindowSystem.Wayland, h.Display, h.Window),
            DesktopWindowSystem.Cocoa when OperatingSystem.IsMacOS() =>
                new WebGpuWindowHandles(WebGpuWindowSystem.Metal, 0, CocoaMetalLayer.Attach(h.Window)),
            _ => throw new PlatformException($"WebGPU has no surface for a {h.System} window."),
        };
        // Work goes to the shared thread-pool scheduler, and the swap chain is told it cannot flip
        // Y on copy.
        return WebGpuRhiDevice.CreateForWindow(handles, width, height, vsync, lowPower: false, finishing: ThreadPoolWorkScheduler.Instance);
    }
}
