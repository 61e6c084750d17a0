using Silk.NET.Core.Contexts;
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Streamline;

/// <summary>
/// Creates the <see cref="Vk"/> API table whose native context routes Vulkan entry points
/// through sl.interposer rather than through the platform loader.
/// </summary>
/// <remarks>
/// Silk.NET resolves every Vulkan function by name through the API's native context. This context asks
/// sl.interposer's exports first; a function it does not export is resolved through the API's own
/// vkGetDeviceProcAddr, then vkGetInstanceProcAddr.
/// </remarks>
internal static class StreamlineVulkanLoader
{
    /// <summary>
    /// Builds a <see cref="Vk"/> whose native context resolves every function through
    /// <paramref name="interposerPath"/> first, falling back to vkGetDeviceProcAddr and vkGetInstanceProcAddr.
    /// </summary>
    /// <param name="interposerPath">Full path to sl.interposer.dll.</param>
    public static Vk CreateApi(string interposerPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(interposerPath);

        // The fallback slot is filled once the API exists, since the fallback queries through it.
        MultiNativeContext context = new(new INativeContext[2] { new DefaultNativeContext(interposerPath), null! });

        Vk vk = new(context);

        // The closure captures vk, so a lookup uses whichever device and instance are current when
        // it runs.
        context.Contexts[1] = new LamdaNativeContext(name =>
        {
            // The proc-address getters themselves are never resolved through this fallback, which would recurse.
            if (name.EndsWith("ProcAddr", StringComparison.Ordinal))
            {
                // Returning zero lets the caller treat these functions as not found from this
                // source, rather than looking them up through themselves.
                return IntPtr.Zero;
            }

            // With no current device the device lookup is skipped; with no current instance the default
            // handle is passed, so the lookup still resolves global functions before either exists.
            IntPtr extension = vk.CurrentDevice.HasValue ? (IntPtr)vk.GetDeviceProcAddr(vk.CurrentDevice.Value, name) : IntPtr.Zero;
            return extension != IntPtr.Zero ? extension : (IntPtr)vk.GetInstanceProcAddr(vk.CurrentInstance ?? default, name);
        });

        return vk;
    }
}
