namespace FentaTec.Rendering;

/// <summary>Resolving <see cref="RendererBackend.Auto"/> into a real choice.</summary>
public static class RendererBackends
{
    /// <summary>Direct3D 12 on Windows, Vulkan elsewhere.</summary>
    public static RendererBackend Default =>
        OperatingSystem.IsWindows() ? RendererBackend.D3D12 : RendererBackend.Vulkan;

    /// <summary>
    /// The backend a choice means: <c>Default</c> is decided here, and Direct3D is Windows-only —
    /// choosing it elsewhere silently yields Vulkan.
    /// </summary>
    public static RendererBackend Resolve(RendererBackend choice)
    {
        // Default is resolved before the platform check, so its result is checked the same way as
        // an explicit choice.
        var resolved = choice == RendererBackend.Auto ? Default : choice;
        // Choosing D3D12 off Windows gives Vulkan.
        return resolved == RendererBackend.D3D12 && !OperatingSystem.IsWindows() ? Default : resolved;
    }
}
