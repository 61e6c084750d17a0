using FentaTec.Rendering.Vulkan;
using Silk.NET.Core;
using Silk.NET.Core.Contexts;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;

namespace FentaTec.Desktop;

/// <summary>
/// Adapts a window's surface contract to the provider the Vulkan device asks at creation.
/// </summary>
/// <remarks>
/// The device deliberately does not reference the window contract, so the desktop client is the seam
/// where the two meet.
/// </remarks>
internal sealed class VulkanSurfaceProvider : IVulkanSurfaceProvider
{
    private readonly IVkSurface _surface;

    public VulkanSurfaceProvider(IVkSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        _surface = surface;
    }

    public IReadOnlyList<string> GetRequiredInstanceExtensions()
    {
        unsafe
        {
            // The native array and its strings belong to the windowing library, so each name is
            // copied into a managed string before returning.
            var extensions = _surface.GetRequiredExtensions(out var count);
            var names = new List<string>((int)count);
            for (uint i = 0; i < count; i++)
            {
                // A null name becomes an empty string, so the list keeps exactly count entries.
                names.Add(System.Runtime.InteropServices.Marshal.PtrToStringAnsi((nint)extensions[i]) ?? string.Empty);
            }

            return names;
        }
    }

    public unsafe SurfaceKHR CreateSurface(Vk vk, Instance instance, KhrSurface khrSurface)
    {
        // The surface is made on the window's own terms; the Vulkan and surface-extension objects
        // are not used here.
        return new SurfaceKHR(_surface.Create<nint>(instance.ToHandle(), allocator: null).Handle);
    }
}
