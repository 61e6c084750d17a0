using FentaTec.Rendering;

namespace FentaTec.Desktop;

/// <summary>
/// The runtime renderer-switch rotation, a pure function table so it tests without a window and names
/// the honest target set: Direct3D 12, Vulkan and WebGPU on Windows, Vulkan and WebGPU elsewhere.
/// </summary>
/// <remarks>
/// Direct3D 12 is Windows-only. The host refuses the request anywhere else, and this rotation agrees
/// with that refusal rather than cycling through a choice that could only fail.
/// </remarks>
internal static class RendererSwitchOrder
{
    /// <summary>The backend the desktop client starts with, chosen per platform.</summary>
    public static RendererBackend Default => RendererBackends.Default;

    /// <summary>
    /// Reads the display's renderer argument. An unknown or empty value is the platform default, so a
    /// mistyped <c>--renderer</c> falls back rather than refusing to start; <c>auto</c> names that
    /// fallback explicitly to overrule a persisted preference.
    /// </summary>
    public static RendererBackend Parse(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        "WEBGPU" => RendererBackend.WebGpu,
        "DX12" or "D3D12" or "DIRECT3D12" => RendererBackends.Resolve(RendererBackend.D3D12),
        "VULKAN" or "RHI" => RendererBackend.Vulkan,
        "OPENGL" or "GL" => RendererBackend.OpenGL,
        _ => Default,
    };

    /// <summary>
    /// Whether a display argument names something <see cref="Parse"/> decides, rather than falling back
    /// over; the host uses this to reject a typo instead of starting in the default.
    /// </summary>
    public static bool IsKnown(string? value) =>
        !string.IsNullOrEmpty(value) && value.Trim().ToUpperInvariant() is "AUTO" or "DX12" or "VULKAN" or "WEBGPU" or "OPENGL" or "RHI" or "D3D12" or "DIRECT3D12" or "GL";

    /// <summary>The backend the switch moves to next.</summary>
    public static RendererBackend Next(RendererBackend current) => Next(current, OperatingSystem.IsWindows());

    /// <summary>
    /// The rotation: Direct3D 12 to Vulkan to WebGPU and back to Direct3D 12, or back to Vulkan
    /// where Direct3D 12 is not available.
    /// </summary>
    public static RendererBackend Next(RendererBackend current, bool hasD3D12) => current switch
    {
        RendererBackend.D3D12 => RendererBackend.Vulkan,
        RendererBackend.Vulkan => RendererBackend.WebGpu,
        _ => hasD3D12 ? RendererBackend.D3D12 : RendererBackend.Vulkan,
    };

    /// <summary>The human name of a backend, for the switch's confirmation in the log.</summary>
    public static string Describe(RendererBackend backend) => backend switch
    {
        RendererBackend.WebGpu => "WebGPU",
        RendererBackend.OpenGL => "OpenGL",
        RendererBackend.D3D12 => "Direct3D 12",
        RendererBackend.Vulkan => "Vulkan",
        _ => Describe(Default),
    };
}
