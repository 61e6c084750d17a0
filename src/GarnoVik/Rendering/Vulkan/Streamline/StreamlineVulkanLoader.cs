using System.Runtime.InteropServices;
using Silk.NET.Core;
using Silk.NET.Core.Contexts;
using Silk.NET.Vulkan;

namespace GarnoVik.Rendering.Vulkan.Streamline;

/// <summary>
/// Builds the Vulkan API loader for Streamline's interposer. Symbols resolve from the
/// interposer library first, then through the device- and instance-level proc-address chain.
/// </summary>
internal static class StreamlineVulkanLoader
{
    /// <summary>
    /// Produces a <see cref="Vk"/> whose entry points load from the interposer, falling back
    /// to <c>vkGetDeviceProcAddr</c> and then <c>vkGetInstanceProcAddr</c>.
    /// </summary>
    public static Vk CreateApi(string interposerPath)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            && !RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            throw new PlatformNotSupportedException(
                "Streamline Vulkan loader selection is only supported on Windows and Linux.");
        }

        // The platform check comes before argument validation, so unsupported platforms report
        // that regardless of the path.
        ArgumentException.ThrowIfNullOrWhiteSpace(interposerPath);

        MultiNativeContext context = new(
            new DefaultNativeContext(interposerPath),
            null!);
        Vk vk = new(context);
        context.Contexts[1] = new LamdaNativeContext(name =>
        {
            // The proc-address entry points themselves resolve only through the interposer.
            if (name.EndsWith("ProcAddr", StringComparison.Ordinal))
            {
                return nint.Zero;
            }

            // Device-level lookup comes first for device entry points; without a current device it
            // is skipped and yields zero, which falls through to the instance-level lookup.
            nint procedure = vk.CurrentDevice.HasValue
                ? (nint)vk.GetDeviceProcAddr(vk.CurrentDevice.Value, name)
                : nint.Zero;
            return procedure == nint.Zero
                ? (nint)vk.GetInstanceProcAddr(vk.CurrentInstance ?? default, name)
                : procedure;
        });
        return vk;
    }
}
