using System;
using System.Collections.Generic;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Rendering.Streamline;
using GarnoVik.Rendering.Vulkan.Memory;
using GarnoVik.Rendering.Vulkan.Streamline;

namespace GarnoVik.Rendering.Vulkan.Rhi;

/// <summary>
/// The Vulkan bring-up handle: owns the instance, device, allocator, command machinery and
/// <see cref="VulkanRhiDevice"/>. Construct an off-screen one for the RHI conformance checks
/// (no window) or a <em>surface</em> one for play; both expose a working
/// <see cref="IRhiDevice"/>.
/// </summary>
public sealed class VulkanRhi : System.IDisposable
{
    /// <summary>
    /// These are the Streamline features requested when a runtime is created for a surface device.
    /// </summary>
    private static readonly uint[] StreamlineFeatures = [(uint)SlFeature.DLSS, (uint)SlFeature.DLSS_RR, (uint)SlFeature.DLSS_G, (uint)SlFeature.Reflex, (uint)SlFeature.PCL];

    private VulkanRhi(VulkanInstance instance, VulkanDevice device, VulkanAllocator allocator,
                      VulkanCommands commands, VulkanRhiDevice rhi, VulkanSwapchain? swapchain = null,
                      StreamlineRuntime? streamlineRuntime = null, StreamlineSession? streamline = null)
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

    private readonly VulkanInstance _instance;
    private readonly VulkanDevice _device;
    private readonly VulkanAllocator _allocator;
    private readonly VulkanCommands _commands;
    private readonly VulkanRhiDevice _rhi;
    private readonly VulkanSwapchain? _swapchain;            // surface-backed only
    private readonly StreamlineRuntime? _streamlineRuntime;  // Streamline-enabled only, then its session
    private readonly StreamlineSession? _streamline;
    private bool _disposed;

    /// <summary>The engine RHI seam (a thin adapter over this handle).</summary>
    public IRhiDevice Device => _rhi;

    /// <summary>The GPU's timestamp period (see <see cref="VulkanRhiDevice.TimestampPeriodNanoseconds"/>).</summary>
    public double TimestampPeriodNanoseconds => _rhi.TimestampPeriodNanoseconds;

    /// <summary>
    /// An off-screen (headless) RHI handle: <paramref name="width"/>×<paramref name="height"/> attachments of
    /// <paramref name="format"/>. No window or surface is needed—a surface-free instance provider is used.
    /// </summary>
    /// <exception cref="VulkanUnavailableException">No Vulkan runtime/loader on this machine.</exception>
    /// <exception cref="VulkanSetupException">No usable GPU, or a device/resource error.</exception>
    public static VulkanRhi CreateOffscreen(int width, int height, RhiTextureFormat format,
                                            IGarnoVikLogger? logger = null, bool enableValidation = false)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        IGarnoVikLogger log = logger ?? NullLogger.Instance;
        // The instance is created outside the try block, so when a later step fails, disposing it
        // is the only cleanup done. Objects built after it inside the try are not disposed
        // individually.
        var instance = new VulkanInstance(new NoSurface(), enableValidation, log);
        try
        {
            PhysicalDeviceSelection selection = new PhysicalDeviceSelector(instance, log).Select();
            var device = new VulkanDevice(instance, selection, log);
            var allocator = new VulkanAllocator(device);
            var commands = new VulkanCommands(instance.Vk, device);
            var rhi = new VulkanRhiDevice(instance.Vk, device, allocator, commands, log, instance);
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
    /// A <i>surface</i> RHI handle: the device must support <paramref name="surface"/> so a presentable swapchain
    /// (<paramref name="width"/>×<paramref name="height"/>) is owned alongside the off-screen ones; <c>AcquireNextImage</c>
    /// then targets the acquired image, and <c>Present</c> submits and presents it.
    /// </summary>
    /// <exception cref="VulkanUnavailableException">No Vulkan runtime/loader.</exception>
    /// <exception cref="VulkanSetupException">No usable GPU, or device/swapchain creation failed.</exception>
    public static VulkanRhi CreateForSurface(IVulkanSurfaceProvider surface, int width, int height, bool vsync,
                                             IGarnoVikLogger? logger = null, bool enableValidation = false,
                                             StreamlineOptions? streamline = null)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        IGarnoVikLogger log = logger ?? NullLogger.Instance;
        // TryCreate may return null. The device is then brought up exactly as without Streamline
        // options, with no interposer and no Streamline-specific device selection.
        StreamlineRuntime? streamlineRuntime = streamline is null ? null
            : StreamlineRuntime.TryCreate(streamline, StreamlineFeatures, log, SlRenderApi.Vulkan);
        VulkanInstance instance;
        try
        {
            // When Streamline is active, the instance is built through the interposer's loader. A
            // failure here must still release the runtime, because the instance's own cleanup
            // can't do it.
            instance = new VulkanInstance(surface, enableValidation, log,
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
            // The true flag lets the selector apply Streamline's requirements. These were logged
            // just above.
            PhysicalDeviceSelection selection = new PhysicalDeviceSelector(instance, log, streamlineRuntime is not null).Select();
            var device = new VulkanDevice(instance, selection, log);
            var allocator = new VulkanAllocator(device);
            var commands = new VulkanCommands(instance.Vk, device);
            if (streamlineRuntime is not null && streamline is not null && !streamline.FrameGeneration)
            {
                // Frame generation is off: where the GPU supports it, the frame-generation feature is not loaded.
                StreamlineRuntime runtime = streamlineRuntime;
                uint feature = (uint)SlFeature.DLSS_G;
                var adapter = SlAdapterInfo.ForVulkan(selection.Device.Handle);
                // The feature is only unloaded when the adapter reports it supported; on any other
                // result, no call is made.
                if (runtime.IsFeatureSupported(feature, ref adapter) == SlResult.Ok)
                {
                    runtime.SetFeatureLoaded((uint)SlFeature.DLSS_G, false);
                }
            }

            var swapchain = new VulkanSwapchain(instance, device, width, height, vsync);
            var rhi = new VulkanRhiDevice(instance.Vk, device, allocator, commands, log, instance);
            // The swapchain is attached before Streamline, because the Streamline adapter is built
            // from this RHI device.
            rhi.AttachSwapchain(swapchain);
            StreamlineSession? session = null;
            if (streamlineRuntime is not null)
            {
                var adapter = new VulkanStreamlineAdapter(rhi, selection.Device);
                session = new StreamlineSession(streamlineRuntime, adapter, log);
                rhi.AttachStreamline(session, adapter);
            }

            return new VulkanRhi(instance, device, allocator, commands, rhi, swapchain, streamlineRuntime, session);
        }
        catch
        {
            streamlineRuntime?.Dispose();
            instance.Dispose();
            throw;
        }
    }

    /// <summary>The <paramref name="index"/>th off-screen (non-swapchain) target, e.g. for a conformance
    /// test to read back.</summary>
    public IRhiTexture OffscreenTarget(int index) => _rhi.OffscreenTarget(index);

    /// <summary>Tears everything down, the instance last. Idempotent.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Streamline is detached and its session disposed before the RHI device, so the session no
        // longer refers to a torn-down device. The runtime is released only after the swapchain,
        // and the device and instance come last.
        _rhi.DetachStreamline();
        _streamline?.Dispose();
        _rhi.Dispose();
        _swapchain?.Dispose();
        _streamlineRuntime?.Dispose();
        _commands.Dispose();
        _allocator.Dispose();
        _device.Dispose();
        _instance.Dispose();
    }

    /// <summary>A surface-free instance provider (the conformance / off-screen tests have no window).</summary>
    private sealed class NoSurface : IVulkanSurfaceProvider
    {
        /// <summary>
        /// VK_KHR_surface is still listed even without a window, and CreateSurface returns a null
        /// handle, so the instance is set up the same way as a windowed one.
        /// </summary>
        public IReadOnlyList<string> GetRequiredInstanceExtensions() => ["VK_KHR_surface"];

        public Silk.NET.Vulkan.SurfaceKHR CreateSurface(Silk.NET.Vulkan.Vk vk, Silk.NET.Vulkan.Instance instance,
                                                        Silk.NET.Vulkan.Extensions.KHR.KhrSurface khrSurface) => default;
    }
}
