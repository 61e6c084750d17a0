/*
 * Enumerates the instance's physical devices with Vulkan's count-then-fill pattern, runs each one
 * through Evaluate, and keeps the best passing candidate as judged by IsPreferredOver. Devices
 * that fail are collected by name so the error thrown when none passes can list them.
 * ReadDeviceExtensions uses the same two-call pattern to turn a device's extension list into a set
 * of names that can be looked up exactly.
 */
using FentaTec.Rendering.Vulkan.Interop;
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan;

internal sealed partial class PhysicalDeviceSelector
{
    /// <summary>
    /// Evaluates every physical device the instance lists and returns the preferred one that
    /// passes the floor, after reporting it.
    /// </summary>
    /// <exception cref="GraphicsDeviceException">No device is present, or none passes.</exception>
    public unsafe PhysicalDeviceSelection Select()
    {
        uint count = 0;
        // The first call passes a null array, so it only writes the number of devices into count.
        VkCheck.Ok(_vk.EnumeratePhysicalDevices(_instance, ref count, null), "vkEnumeratePhysicalDevices");
        // A machine with no devices fails here, before any array is allocated or any device is
        // evaluated.
        if (count == 0)
        {
            throw new GraphicsDeviceException("No Vulkan device is present on this machine.");
        }

        var devices = new PhysicalDevice[count];
        fixed (PhysicalDevice* devicesPtr = devices)
        {
            // Incomplete is accepted because the number of devices can change between the two
            // calls. The call then rewrites count to the number of entries it actually filled, and
            // the loop below is bounded by count rather than by devices.Length.
            VkCheck.Allow(_vk.EnumeratePhysicalDevices(_instance, ref count, devicesPtr),
                "vkEnumeratePhysicalDevices", Result.Incomplete);
        }

        PhysicalDeviceSelection? selected = null;
        List<string> rejected = [];
        for (var i = 0; i < count; i++)
        {
            var candidate = Evaluate(devices[i]);
            if (candidate is null)
            {
                // A rejected device is reported only by name, so its properties are read here just
                // for that name.
                _vk.GetPhysicalDeviceProperties(devices[i], out var properties);
                rejected.Add(VkString.Read(properties.DeviceName));
                continue;
            }

            // The first passing device stands until a preferred one comes along.
            if (selected is null || IsPreferredOver(candidate, selected))
            {
                selected = candidate;
            }
        }

        // The message names the required extensions and asks for a presenting queue family only
        // when a surface exists. For example, with no surface it reads "a queue family that draws"
        // and then lists every rejected device.
        if (selected is null)
        {
            throw new GraphicsDeviceException(
                $"No Vulkan device meets the renderer's floor ({string.Join(", ", RequiredExtensions)} and a queue family " +
                $"that draws{(_surface.Handle is 0 ? "" : " and one that presents")}). Rejected: {string.Join(", ", rejected)}.");
        }

        Report(selected);
        return selected;
    }

    /// <summary>The device extensions <paramref name="device"/> offers, by name.</summary>
    private unsafe HashSet<string> ReadDeviceExtensions(PhysicalDevice device)
    {
        uint count = 0;
        // A null layer name asks for the extensions of the implementation and its implicitly
        // enabled layers; as above, this first call only fills count.
        VkCheck.Ok(_vk.EnumerateDeviceExtensionProperties(device, (byte*)null, ref count, null),
            "vkEnumerateDeviceExtensionProperties");
        var properties = new ExtensionProperties[count];
        fixed (ExtensionProperties* propertiesPtr = properties)
        {
            VkCheck.Allow(_vk.EnumerateDeviceExtensionProperties(device, (byte*)null, ref count, propertiesPtr),
                "vkEnumerateDeviceExtensionProperties", Result.Incomplete);
            // The names are compared ordinally, so an extension matches only when its spelling and
            // case are exact.
            HashSet<string> names = new(StringComparer.Ordinal);
            for (var i = 0; i < count; i++)
            {
                names.Add(VkString.Read(propertiesPtr[i].ExtensionName));
            }

            // The set holds managed strings, so it stays usable after the pin on the native array
            // ends.
            return names;
        }
    }
}
