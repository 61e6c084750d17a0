using FentaTec.Core.Configuration;

namespace FentaTec.Rendering;

/// <summary>Presentation cvars (<c>r_renderer</c>, <c>r_window_mode</c>, <c>r_resolution</c>).</summary>
[CVarContainer]
public static class DisplayCVars
{
    /// <summary>Graphics API: auto, d3d12, vulkan, webgpu, opengl.</summary>
    public static readonly EnumCVar<RendererBackend> Renderer = CVar.Choice(
        "r_renderer", RendererBackend.Auto, CVarOptions.Archive,
        "Graphics API: auto (Direct3D 12 on Windows, Vulkan elsewhere), d3d12, vulkan, webgpu, or opengl (for older graphics cards)."
            + " Changing it rebuilds the renderer in place.");

    /// <summary>Windowed, borderless, fullscreen.</summary>
    public static readonly EnumCVar<DisplayWindowMode> Window = CVar.Choice(
        "r_window_mode", DisplayWindowMode.Borderless, CVarOptions.Archive,
        "Window mode: windowed, borderless (covers the desktop at its resolution), or fullscreen (switches the monitor).");

    /// <summary>The resolution as WIDTHxHEIGHT, or empty for the desktop's.</summary>
    public static readonly StringCVar Resolution = CVar.Text(
        "r_resolution", string.Empty, CVarOptions.Archive,
        "Resolution as WIDTHxHEIGHT, e.g. 1920x1080, or empty for the desktop's. Ignored while borderless.");
}
