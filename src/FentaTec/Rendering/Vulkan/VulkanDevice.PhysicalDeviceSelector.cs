using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.Vulkan.Capabilities;
using FentaTec.Rendering.Vulkan.Interop;
using FentaTec.Rendering.Vulkan.Queues;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;

namespace FentaTec.Rendering.Vulkan;

/// <summary>
/// A physical device that passes the renderer's floor, together with what it turned out to be capable of.
/// </summary>
internal sealed class PhysicalDeviceSelection
{
    public PhysicalDeviceSelection(
        PhysicalDevice device,
        VulkanQueuePlan queues,
        PhysicalDeviceProperties properties,
        string name,
        VulkanDeviceCapabilities capabilities)
    {
        Device = device;
        Queues = queues;
        Properties = properties;
        Name = name;
        Capabilities = capabilities;
    }

    /// <summary>The physical device.</summary>
    public PhysicalDevice Device { get; }

    /// <summary>The queue roles this device offers.</summary>
    public VulkanQueuePlan Queues { get; }

    /// <summary>The physical device's properties, including its limits.</summary>
    public PhysicalDeviceProperties Properties { get; }

    /// <summary>The adapter's name, as the driver reports it.</summary>
    public string Name { get; }

    /// <summary>What calling code can rely on this adapter to do.</summary>
    public VulkanDeviceCapabilities Capabilities { get; }

    /// <summary>The Vulkan API version the adapter supports.</summary>
    public uint ApiVersion => Properties.ApiVersion;

    /// <summary>The device extensions the capabilities enable.</summary>
    public IReadOnlyList<string> DeviceExtensions => Capabilities.EnabledExtensions;
}

/// <summary>
/// Picks a Vulkan physical device the renderer can run on, and reports what was found.
/// </summary>
/// <remarks>
/// <c> FENTATEC_VK_DISABLE=optional </c> withdraws the extensions the floor does not name.
/// </remarks>
internal sealed partial class PhysicalDeviceSelector
{
    private readonly Vk _vk;
    private readonly Instance _instance;
    private readonly KhrSurface? _khrSurface;
    private readonly SurfaceKHR _surface;
    private readonly IFentaTecLogger _logger;
    private readonly bool _forStreamline;

    /// <summary>Extensions the renderer refuses to run without.</summary>
    private static readonly string[] RequiredExtensions = [
        "VK_KHR_swapchain",
    ];

    /// <summary>
    /// The <c> FENTATEC_VK_DISABLE </c> variable: <c> optional </c> withdraws every extension the floor does not name, anything else is a
    /// comma-separated list of extension names to withdraw.
    /// </summary>
    internal const string DisableEnvironmentVariable = "FENTATEC_VK_DISABLE";

    public PhysicalDeviceSelector(VulkanInstance instance, IFentaTecLogger logger, bool forStreamline = false)
    {
        ArgumentNullException.ThrowIfNull(instance);

        _vk = instance.Vk;
        _instance = instance.Instance;
        _khrSurface = instance.KhrSurface;
        _surface = instance.Surface;
        _logger = logger;
        _forStreamline = forStreamline;
    }

    /// <summary>
    /// A discrete GPU is preferred over any other device type: the loader makes no ordering guarantee, so a hybrid machine would otherwise
    /// pick the integrated part.
    /// </summary>
    private static bool IsPreferredOver(PhysicalDeviceSelection candidate, PhysicalDeviceSelection incumbent)
    {
        bool candidateDiscrete = candidate.Properties.DeviceType == PhysicalDeviceType.DiscreteGpu;
        bool incumbentDiscrete = incumbent.Properties.DeviceType == PhysicalDeviceType.DiscreteGpu;

        // Only discrete beating non-discrete counts. Ties keep the incumbent, so among devices of
        // equal standing the earlier one stays.
        return candidateDiscrete && !incumbentDiscrete;
    }

    /// <summary>
    /// Logs the selected adapter, its queues and capabilities, and names the optional features it lacks.
    /// </summary>
    private void Report(PhysicalDeviceSelection selection)
    {
        VulkanDeviceCapabilities caps = selection.Capabilities;
        // ApiVersion packs major, minor and patch into one uint, and Version32 splits them apart.
        Version32 version = (Version32)selection.ApiVersion;

        _logger.Information("Vulkan", $"Selected adapter '{selection.Name}' (Vulkan {version.Major}.{version.Minor}.{version.Patch}).");

        VulkanQueuePlan queues = selection.Queues;
        _logger.Information(
            "Vulkan",
            queues.GraphicsAndPresentUnified
                ? $"Queue: family {queues.Graphics.Family}, drawing and presenting."
                : $"Queues: graphics family {queues.Graphics.Family}, present family {queues.Present.Family}.");

        // The pipeline variant is only reported when hardware ray tracing is on.
        string rayTracing = caps.HardwareRayTracing
            ? caps.RayTracingPipeline ? "ray query and ray-tracing pipeline" : "ray query only"
            : "unavailable";

        _logger.Information(
            "Vulkan",
            $"Hardware ray tracing: {rayTracing}. Bindless descriptor buffer: {(caps.DescriptorBuffer ? "available" : "unavailable")}. " +
            $"Synchronisation 2: {(caps.Synchronization2 ? "available" : "unavailable")}. " +
            $"Timeline semaphores: {(caps.TimelineSemaphore ? "available" : "unavailable")}.");

        if (caps.PortabilitySubset)
        {
            _logger.Information(
                "Vulkan",
                "Adapter implements the Vulkan portability subset (Vulkan translated to another API, which on macOS is Metal through " +
                "MoltenVK). Sampler mip LOD bias: " + (caps.SamplerMipLodBias ? "available" : "unavailable, textures sample unbiased") + ".");
        }

        List<string> missing = [];

        if (!caps.ShaderInt64)
        {
            missing.Add("64-bit integers in shaders");
        }

        if (!caps.FragmentStoresAndAtomics)
        {
            missing.Add("fragment-stage stores and atomics");
        }

        if (!caps.VertexPipelineStoresAndAtomics)
        {
            missing.Add("vertex-stage stores and atomics");
        }

        if (!caps.StorageImageWriteWithoutFormat)
        {
            missing.Add("format-less storage image writes");
        }

        if (!caps.IndependentBlend)
        {
            missing.Add("per-attachment blend state");
        }

        if (!caps.ArrayDynamicIndexing)
        {
            missing.Add("dynamically indexed descriptor arrays");
        }

        // Nothing is logged when every listed feature is present.
        if (missing.Count > 0)
        {
            _logger.Warning(
                "Vulkan",
                $"Adapter does not offer: {string.Join(", ", missing)}. These are not enabled, and no pass depends on one today; a " +
                "pass added later that does must check the capability first.");
        }
    }

    /// <summary>Returns the evaluated device when <paramref name="device" /> passes; returns <c> null </c> when it does not.</summary>
    private unsafe PhysicalDeviceSelection? Evaluate(PhysicalDevice device)
    {
        // Extensions are withdrawn before the required check and before probing, so capabilities
        // reflect only what remains. Required names are never withdrawn, so the floor check sees
        // the same result either way.
        HashSet<string> available = this.WithdrawDisabled(this.ReadDeviceExtensions(device));

        if (this._logger.IsEnabled(LogLevel.Debug))
        {
            this._vk.GetPhysicalDeviceProperties(device, out PhysicalDeviceProperties identity);
            Version32 version = (Version32)identity.ApiVersion;

            this._logger.Information(
                "Vulkan",
                $"'{VkString.Read(identity.DeviceName)}' (Vulkan {version.Major}.{version.Minor}.{version.Patch}) offers {available.Count} " +
                "device extensions: " + string.Join(", ", available.Order(StringComparer.Ordinal)));
        }

        // A missing required extension rejects the device before properties are read, queues are
        // planned or capabilities are probed.
        foreach (string required in RequiredExtensions)
        {
            if (!available.Contains(required))
            {
                return null;
            }
        }

        this._vk.GetPhysicalDeviceProperties(device, out PhysicalDeviceProperties properties);

        if (!TryPlanQueues(device, out VulkanQueuePlan? queues))
        {
            return null;
        }

        VulkanDeviceCapabilities capabilities = VulkanCapabilityProbe.Probe(this._vk, device, available, properties.ApiVersion, this._forStreamline);

        string name = VkString.Read(properties.DeviceName);

        return new PhysicalDeviceSelection(device, queues, properties, name, capabilities);
    }

    /// <summary>
    /// Applies <see cref="DisableEnvironmentVariable" />, which lets the capability floor be exercised on a machine whose driver offers
    /// everything. Only optional extensions are ever withdrawn: the floor is the floor.
    /// </summary>
    private HashSet<string> WithdrawDisabled(HashSet<string> available)
    {
        string? disabled = Environment.GetEnvironmentVariable(DisableEnvironmentVariable);

        if (string.IsNullOrWhiteSpace(disabled))
        {
            return available;
        }

        HashSet<string> withdraw;

        // The keyword is matched after trimming and ignoring case, so " Optional " also withdraws
        // everything outside the floor.
        if (disabled.Trim().Equals("optional", StringComparison.OrdinalIgnoreCase))
        {
            withdraw = new(available.Except(RequiredExtensions));
        }
        else
        {
            // Empty entries are dropped. Names the adapter does not offer, and required names, are
            // discarded, so they neither appear in the warning nor count toward it.
            withdraw = new(
                disabled.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(name => available.Contains(name) && !RequiredExtensions.Contains(name)));
        }

        // If no name applies, the original set comes back unchanged and no warning is logged.
        if (withdraw.Count == 0)
        {
            return available;
        }

        this._logger.Warning("Vulkan", $"{DisableEnvironmentVariable} is withdrawing {withdraw.Count} extension(s) the adapter " +
            "does offer: " + string.Join(", ", withdraw.Order(StringComparer.Ordinal)) + ". The device is created as though this " +
            "adapter did not have them.");

        // A new set is returned, and the set passed in is left as it was.
        return new(available.Except(withdraw));
    }

    /// <summary>
    /// Picks one family that draws and one that presents. A single family with both is taken when there is one; when none offers both,
    /// the roles land on different families.
    /// </summary>
    private unsafe bool TryPlanQueues(PhysicalDevice device, [NotNullWhen(true)] out VulkanQueuePlan? plan)
    {
        plan = null;

        uint count = 0;

        _vk.GetPhysicalDeviceQueueFamilyProperties(device, &count, null);

        if (count == 0)
        {
            return false;
        }

        // The span lives on the stack and grows with the family count. The checked cast throws
        // rather than wrapping if the driver reports more than int.MaxValue families.
        Span<QueueFamilyProperties> families = stackalloc QueueFamilyProperties[checked((int)count)];

        fixed (QueueFamilyProperties* pFamilies = families)
        {
            // The second call fills the span and may lower count to the number actually written,
            // and the loop below reads that updated count.
            _vk.GetPhysicalDeviceQueueFamilyProperties(device, &count, pFamilies);
        }

        int graphics = -1;
        int present = -1;
        int unified = -1;

        // Each role keeps the lowest-numbered family that offers it, because only the first match
        // is recorded.
        for (uint family = 0; family < count; family++)
        {
            bool drawing = families[(int)family].QueueFlags.HasFlag(QueueFlags.GraphicsBit);
            bool presenting = this.PresentSupported(device, family);

            if (drawing && graphics < 0)
            {
                graphics = (int)family;
            }

            if (presenting && present < 0)
            {
                present = (int)family;
            }

            if (drawing && presenting && unified < 0)
            {
                unified = (int)family;
            }
        }

        // Both roles must be found somewhere, or the device is rejected.
        if (graphics < 0 || present < 0)
        {
            return false;
        }

        // A family that does both wins over separate picks. For example, with family 0 drawing
        // only, family 1 presenting only and family 2 doing both, graphics and present both become
        // 2.
        if (unified >= 0)
        {
            graphics = unified;
            present = unified;
        }

        // Each role uses queue index 0 of its family.
        plan = new VulkanQueuePlan(new VulkanQueueSlot((uint)graphics, 0), new VulkanQueueSlot((uint)present, 0));

        return true;
    }

    private unsafe bool PresentSupported(PhysicalDevice device, uint queueFamily)
    {
        // An offscreen instance has no surface to present to: every device qualifies.
        if (this._surface.Handle is 0)
        {
            return true;
        }

        Bool32 supported = false;
        // The non-null assertion relies on a non-zero surface handle coming with a KhrSurface.
        VkCheck.Ok(this._khrSurface!.GetPhysicalDeviceSurfaceSupport(device, queueFamily, this._surface, &supported), "vkGetPhysicalDeviceSurfaceSupportKHR");

        return supported;
    }
}
