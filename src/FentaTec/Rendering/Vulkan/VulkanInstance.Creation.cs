using Silk.NET.Core;
using Silk.NET.Core.Native;
using FentaTec.Core.Diagnostics;
using Silk.NET.Vulkan;
using FentaTec.Rendering.Vulkan.Interop;
using FentaTec.Rendering.Vulkan.Rhi;

namespace FentaTec.Rendering.Vulkan;

internal sealed unsafe partial class VulkanInstance
{
    /// <summary>
    /// The API version the instance asks for: 1.3, whose dynamic rendering and synchronisation 2
    /// the render path is built on, or what the loader offers when that is older.
    /// </summary>
    private static readonly uint RequestedApiVersion = Vk.Version13;

    Instance CreateInstance(IReadOnlyList<string> extensions, bool validate, bool portability)
    {
        // A 1.0 loader has no vkEnumerateInstanceVersion, and asking it for more than 1.0 fails
        // instance creation, so the request never exceeds what the loader reports.
        uint loaderVersion = Vk.Version10;
        if (Vk.EnumerateInstanceVersion(ref loaderVersion) != Result.Success)
        {
            loaderVersion = Vk.Version10;
        }

        using var application = new Utf8String("FentaTec");
        var appInfo = new ApplicationInfo
        {
            SType = StructureType.ApplicationInfo,
            PApplicationName = application.Pointer,
            ApplicationVersion = new Version32(1, 0, 0),
            PEngineName = application.Pointer,
            EngineVersion = new Version32(1, 0, 0),
            ApiVersion = Math.Min(loaderVersion, RequestedApiVersion),
        };

        string[] layers = validate ? [ValidationLayerName] : [];
        // Both native string arrays are freed in the finally block, whether creation succeeds or
        // throws.
        var extensionNames = SilkMarshal.StringArrayToPtr(extensions);
        var layerNames = SilkMarshal.StringArrayToPtr(layers);
        try
        {
            var createInfo = new InstanceCreateInfo
            {
                SType = StructureType.InstanceCreateInfo,
                // Portability enumeration also lists implementations that are not fully
                // conformant (MoltenVK), which must be asked for by this flag.
                Flags = portability ? InstanceCreateFlags.EnumeratePortabilityBitKhr : 0,
                PApplicationInfo = &appInfo,
                EnabledExtensionCount = (uint)extensions.Count,
                PpEnabledExtensionNames = (byte**)extensionNames,
                EnabledLayerCount = (uint)layers.Length,
                PpEnabledLayerNames = (byte**)layerNames,
            };
            var result = Vk.CreateInstance(&createInfo, null, out var instance);
            if (result == Result.ErrorIncompatibleDriver)
            {
                throw new GraphicsDeviceException("No Vulkan driver on this machine supports the requested instance.");
            }
            VkCheck.Ok(result, "vkCreateInstance");
            _logger.Information("Vulkan", $"Created instance with extensions: {string.Join(", ", extensions)}" +
                (validate ? "; validation on." : "."));
            return instance;
        }
        finally
        {
            SilkMarshal.Free(extensionNames);
            SilkMarshal.Free(layerNames);
        }
    }

    /// <summary>Whether the Khronos validation layer is installed.</summary>
    bool ValidationLayerAvailable()
    {
        uint count = 0;
        if (Vk.EnumerateInstanceLayerProperties(ref count, null) != Result.Success || count == 0)
        {
            _logger.Warning("Vulkan", "Validation was requested, but no Vulkan layers are installed.");
            return false;
        }

        var layers = new LayerProperties[count];
        fixed (LayerProperties* layersPtr = layers)
        {
            VkCheck.Allow(Vk.EnumerateInstanceLayerProperties(ref count, layersPtr),
                "vkEnumerateInstanceLayerProperties", Result.Incomplete);
            for (var i = 0; i < count; i++)
            {
                if (VkString.Read(layersPtr[i].LayerName) == ValidationLayerName)
                {
                    return true;
                }
            }
        }

        _logger.Warning("Vulkan", $"Validation was requested, but {ValidationLayerName} is not installed.");
        return false;
    }

    /// <summary>Whether the loader offers the instance extension <paramref name="name"/>.</summary>
    bool InstanceExtensionAvailable(string name)
    {
        uint count = 0;
        if (Vk.EnumerateInstanceExtensionProperties((byte*)null, ref count, null) != Result.Success || count == 0)
        {
            return false;
        }

        var properties = new ExtensionProperties[count];
        fixed (ExtensionProperties* propertiesPtr = properties)
        {
            VkCheck.Allow(Vk.EnumerateInstanceExtensionProperties((byte*)null, ref count, propertiesPtr),
                "vkEnumerateInstanceExtensionProperties", Result.Incomplete);
            for (var i = 0; i < count; i++)
            {
                if (VkString.Read(propertiesPtr[i].ExtensionName) == name)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
