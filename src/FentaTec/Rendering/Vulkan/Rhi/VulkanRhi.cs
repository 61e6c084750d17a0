using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Streamline;
using FentaTec.Rendering.Vulkan.Memory;
using FentaTec.Rendering.Vulkan.Streamline;

namespace FentaTec.Rendering.Vulkan.Rhi;

/// <summary>
/// One Vulkan graphics host: opens the instance, creates the logical device, selects the physical device and
/// its queues, and owns the swapchain and its timeline (Lesson 0.11).
/// </summary>
public sealed class VulkanRhi : IDisposable
{
    private readonly VulkanInstance _instance;
    private readonly VulkanDevice _device;
    private readonly VulkanAllocator _allocator;
    private readonly VulkanCommands _commands;
    private readonly VulkanRhiDevice _rhi;
    private readonly VulkanSwapchain? _swapchain;
    private readonly StreamlineRuntime? _streamlineRuntime;
    private readonly StreamlineSession? _streamline;

    private bool _disposed;

    private VulkanRhi(
        VulkanInstance instance,
        VulkanDevice device,
        VulkanAllocator allocator,
        VulkanCommands commands,
        VulkanRhiDevice rhi,
        VulkanSwapchain? swapchain = null,
        StreamlineRuntime? streamlineRuntime = null,
        StreamlineSession? streamline = null)
    {
        _instance = instance;
        _device = device;
        _allocator = allocator;
        _commands = commands;
        _rhi = rhi;
        _swapchain = swapchain;
        _streamlineRuntime = streamlineRuntime;
        _streamline = streamline;
    }

    public IRhiDevice Device => _rhi;

    public double TimestampPeriodNanoseconds => _rhi.TimestampPeriodNanoseconds;

    /// <summary>The Streamline feature identifiers requested when Streamline is enabled.</summary>
    private static readonly uint[] StreamlineFeatures =
    {
        0u, 1001u, 3u, 4u,
    };

    /// <summary>
    /// A headless host: no window, no surface, and no swapchain — only offscreen targets.
    /// </summary>
    /// <param name="width">Requested offscreen target width.</param>
    /// <param name="height">Requested offscreen target height.</param>
    /// <param name="format">The offscreen targets' color format.</param>
    /// <param name="logger">Diagnostics sink, or null for silence.</param>
    /// <param name="enableValidation">Whether khronos_validation is requested for the instance.</param>
    public static VulkanRhi CreateOffscreen(int width, int height, RhiTextureFormat format, IFentaTecLogger? logger = null, bool enableValidation = false)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        IFentaTecLogger sink = logger ?? NullLogger.Instance;

        // No window: the instance gets a surface provider that creates no surface, and no Streamline.
        VulkanInstance instance = new(new NoSurface(), enableValidation, sink);

        try
        {
            // false here means the device is selected without Streamline requirements.
            PhysicalDeviceSelection selection = new PhysicalDeviceSelector(instance, sink, false).Select();
            VulkanDevice device = new(instance, selection, sink);

            VulkanAllocator allocator = new(device);
            VulkanCommands commands = new(instance.Vk, device);
            VulkanRhiDevice rhi = new(instance.Vk, device, allocator, commands, sink, instance);

            rhi.AttachOffscreen(width, height, format);

            return new VulkanRhi(instance, device, allocator, commands, rhi);
        }
        catch
        {
            instance.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The windowed host: a surface, a live swapchain and, when options are given, Streamline.
    /// </summary>
    public static VulkanRhi CreateForSurface(
        IVulkanSurfaceProvider surface,
        int width,
        int height,
        bool vsync,
        IFentaTecLogger? logger = null,
        bool enableValidation = false,
        StreamlineOptions? streamline = null)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        IFentaTecLogger sink = logger ?? NullLogger.Instance;

        // The runtime loads before the instance: the instance's API table is routed through its interposer.
        StreamlineRuntime? streamlineRuntime = streamline is null
            ? null
            : StreamlineRuntime.TryCreate(streamline, StreamlineFeatures, sink, SlRenderApi.Vulkan);

        VulkanInstance instance;
        try
        {
            instance = new VulkanInstance(surface, enableValidation, sink,
                streamlineRuntime is null ? null : StreamlineVulkanLoader.CreateApi(streamlineRuntime.InterposerPath));
        }
        catch
        {
            streamlineRuntime?.Dispose();
            throw;
        }

        try
        {
            streamlineRuntime?.LogFeatureRequirements();

            // The selector is told whether Streamline is active so it can apply the feature
            // requirements logged above.
            PhysicalDeviceSelection selection = new PhysicalDeviceSelector(instance, sink, streamlineRuntime is not null).Select();
            VulkanDevice device = new(instance, selection, sink);
            VulkanAllocator allocator = new(device);
            VulkanCommands commands = new(instance.Vk, device);
            VulkanSwapchain swapchain = new(instance, device, width, height, vsync);
            VulkanRhiDevice rhi = new(instance.Vk, device, allocator, commands, sink, instance);
            // The swapchain is attached before Streamline, because the adapter's rebuild and
            // tagging go through the RHI device.
            rhi.AttachSwapchain(swapchain);

            StreamlineSession? streamlineSession = null;
            if (streamlineRuntime is not null)
            {
                VulkanStreamlineAdapter adapter = new(rhi, selection.Device);
                streamlineSession = new StreamlineSession(streamlineRuntime, adapter, sink);
                rhi.AttachStreamline(streamlineSession, adapter);
            }

            return new VulkanRhi(instance, device, allocator, commands, rhi, swapchain, streamlineRuntime, streamlineSession);
        }
        catch
        {
            // On failure the runtime is disposed before the instance, the same order Dispose uses.
            streamlineRuntime?.Dispose();
            instance.Dispose();
            throw;
        }
    }

    /// <summary>The offscreen target at <paramref name="index"/>.</summary>
    public IRhiTexture OffscreenTarget(int index) => _rhi.OffscreenTarget(index);

    private sealed class NoSurface : IVulkanSurfaceProvider
    {
        public IReadOnlyList<string> GetRequiredInstanceExtensions() => new[] { "VK_KHR_surface" };

        public Silk.NET.Vulkan.SurfaceKHR CreateSurface(Silk.NET.Vulkan.Vk vk, Silk.NET.Vulkan.Instance instance, Silk.NET.Vulkan.Extensions.KHR.KhrSurface khrSurface)
            => default;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Tags and plugin state reference resources that are about to go; release them first.
        _rhi.DetachStreamline();
        _streamline?.Dispose();

        // Teardown runs roughly in reverse order of creation: RHI objects, then the swapchain, the
        // runtime, commands, allocator, device and finally the instance.
        _rhi.Dispose();
        _swapchain?.Dispose();
        _streamlineRuntime?.Dispose();
        _commands.Dispose();
        _allocator.Dispose();
        _device.Dispose();
        _instance.Dispose();
    }
}
