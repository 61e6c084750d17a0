namespace FentaTec.Rendering.Vulkan;

/// <summary>
/// Provides the platform surface for a Vulkan renderer. The host implements this for its
/// window platform.
/// </summary>
public interface IVulkanSurfaceProvider
{
    /// <summary>Instance extensions the platform window system requires.</summary>
    IReadOnlyList<string> GetRequiredInstanceExtensions();

    /// <summary>Creates the platform surface for <paramref name="instance"/>.</summary>
    Silk.NET.Vulkan.SurfaceKHR CreateSurface(
        Silk.NET.Vulkan.Vk vk,
        Silk.NET.Vulkan.Instance instance,
        Silk.NET.Vulkan.Extensions.KHR.KhrSurface khrSurface);
}
