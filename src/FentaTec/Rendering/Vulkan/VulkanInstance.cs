using System.Runtime.InteropServices;
using Silk.NET.Core;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Vulkan.Interop;

namespace FentaTec.Rendering.Vulkan;

internal sealed unsafe partial class VulkanInstance : IDisposable
{
    const string ValidationLayerName = "VK_LAYER_KHRONOS_validation";

    /// <summary>
    /// Held in a static field so the delegate behind the native function pointer is never collected
    /// while a messenger can call it.
    /// </summary>
    static readonly DebugUtilsMessengerCallbackFunctionEXT DebugCallback = OnDebugMessage;
    readonly IFentaTecLogger _logger;
    GCHandle _self;
    readonly ExtDebugUtils? _debugUtils;
    readonly DebugUtilsMessengerEXT _debugMessenger;
    bool _disposed;

    public VulkanInstance(
        IVulkanSurfaceProvider surfaceProvider,
        bool enableValidation,
        IFentaTecLogger? logger,
        Vk? vk = null)
    {
        ArgumentNullException.ThrowIfNull(surfaceProvider);
        _logger = logger ?? NullLogger.Instance;
        // A caller may bring its own Silk.NET Vk (e.g. one with extensions
        // already marked enabled by its loader).
        Vk = vk ?? Vk.GetApi();

        var extensions = surfaceProvider.GetRequiredInstanceExtensions().ToList();
        // Validation needs debug-utils to carry the callback; the callback
        // logs only when a layer asks.
        var validate = enableValidation && ValidationLayerAvailable();
        // Added only when not already requested, so the name is never listed twice.
        if (validate && !extensions.Contains("VK_EXT_debug_utils"))
        {
            extensions.Add("VK_EXT_debug_utils");
        }
        // Stream-ordered pass markers need object naming and cmd-buffer labels;
        // a caller-supplied Vk also gets debug-utils when the loader offers it.
        var markersRequested = RhiPassMarkers.Requested;
        // Non-short-circuit | evaluates both sides; either a caller-supplied Vk or requested
        // markers is enough, and only if the loader offers the extension.
        if ((vk is not null | markersRequested) && !extensions.Contains("VK_EXT_debug_utils") &&
            InstanceExtensionAvailable("VK_EXT_debug_utils"))
        {
            extensions.Add("VK_EXT_debug_utils");
        }
        // Portability enumeration (MoltenVK: macOS/iOS) must be requested
        // explicitly; harmless where absent.
        var portability = InstanceExtensionAvailable("VK_KHR_portability_enumeration");
        if (portability && !extensions.Contains("VK_KHR_portability_enumeration"))
        {
            extensions.Add("VK_KHR_portability_enumeration");
        }

        Instance = CreateInstance(extensions, validate, portability);

        // The messenger is created only when validation is on; debug-utils added just for markers
        // gets no callback.
        if (validate && Vk.TryGetInstanceExtension(Instance, out ExtDebugUtils? debugUtils))
        {
            _debugUtils = debugUtils;
            _debugMessenger = CreateDebugMessenger(debugUtils!);
        }
        // Pass markers ride on the same debug-utils API.
        if (markersRequested && extensions.Contains("VK_EXT_debug_utils") &&
            Vk.TryGetInstanceExtension(Instance, out ExtDebugUtils? passLabels))
        {
            PassLabels = passLabels;
        }
        if (!Vk.TryGetInstanceExtension(Instance, out KhrSurface? khrSurface))
        {
            throw new GraphicsDeviceException(
                "VK_KHR_surface is not available on this instance.");
        }
        KhrSurface = khrSurface!;
        // Created last, after KHR_surface is confirmed, so a missing surface extension throws
        // before any surface exists.
        Surface = surfaceProvider.CreateSurface(Vk, Instance, KhrSurface);
    }

    public Vk Vk { get; }

    public Instance Instance { get; }

    public KhrSurface KhrSurface { get; }

    public SurfaceKHR Surface { get; }

    /// <summary>VK_EXT_debug_utils, loaded only when stream-ordered pass
    /// markers were requested: named queues, object names and cmd-buffer
    /// labels.</summary>
    public ExtDebugUtils? PassLabels { get; }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // The surface and messenger are destroyed before the instance they were created from.
        KhrSurface.DestroySurface(Instance, Surface, null);
        if (_debugUtils is not null)
        {
            _debugUtils.DestroyDebugUtilsMessenger(Instance, _debugMessenger, null);
            _debugUtils.Dispose();
        }
        PassLabels?.Dispose();
        // Freed only if a messenger was made; afterwards the callback could no longer resolve this
        // instance.
        if (_self.IsAllocated)
        {
            _self.Free();
        }
        KhrSurface.Dispose();
        Vk.DestroyInstance(Instance, null);
        Vk.Dispose();
    }

    DebugUtilsMessengerEXT CreateDebugMessenger(ExtDebugUtils debugUtils)
    {
        var createInfo = new DebugUtilsMessengerCreateInfoEXT
        {
            SType = StructureType.DebugUtilsMessengerCreateInfoExt,
            MessageSeverity = DebugUtilsMessageSeverityFlagsEXT.WarningBitExt |
                DebugUtilsMessageSeverityFlagsEXT.ErrorBitExt,
            MessageType = DebugUtilsMessageTypeFlagsEXT.GeneralBitExt |
                DebugUtilsMessageTypeFlagsEXT.ValidationBitExt |
                DebugUtilsMessageTypeFlagsEXT.PerformanceBitExt,
            PfnUserCallback = DebugCallback,
        };
        // GC handle, not AllocHGlobal: the callback resolves its instance
        // via GCHandle.FromIntPtr.
        _self = GCHandle.Alloc(this);
        createInfo.PUserData = (void*)GCHandle.ToIntPtr(_self);
        VkCheck.Ok(
            debugUtils.CreateDebugUtilsMessenger(Instance, &createInfo, null, out var messenger),
            "vkCreateDebugUtilsMessengerEXT");
        return messenger;
    }

    static uint OnDebugMessage(
        DebugUtilsMessageSeverityFlagsEXT severity,
        DebugUtilsMessageTypeFlagsEXT types,
        DebugUtilsMessengerCallbackDataEXT* data,
        void* userData)
    {
        var message = data is not null && data->PMessage is not null
            ? Marshal.PtrToStringAnsi((nint)data->PMessage) ?? "(no message)"
            : "(no message)";
        // A null or freed user pointer falls back to the null logger instead of failing inside a
        // native callback.
        var logger = userData is not null && GCHandle.FromIntPtr((nint)userData).Target is
            VulkanInstance owner
                ? owner._logger
                : NullLogger.Instance;
        logger.Log(
            severity.HasFlag(DebugUtilsMessageSeverityFlagsEXT.ErrorBitExt)
                ? LogLevel.Error
                : LogLevel.Warning,
            "Vulkan.Validation", message);
        // Returning VK_FALSE keeps the calling layer running; VK_TRUE would
        // abort the offending call (reserved for layer development).
        return Vk.False;
    }
}
