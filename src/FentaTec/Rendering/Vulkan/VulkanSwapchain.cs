using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;
using FentaTec.Rendering.Vulkan.Interop;
using FentaTec.Rendering.Vulkan.Queues;

namespace FentaTec.Rendering.Vulkan;

/// <summary>
/// The presentation swapchain. Recreation takes the surface extent — minimising the window reports a
/// zero extent, under which no valid presentation engine image exists, so the caller must drop the
/// swapchain, let the window be restored, and recreate (Lesson 0.11).
/// </summary>
internal sealed partial class VulkanSwapchain : IDisposable
{
    private readonly VulkanDevice _device;
    private readonly KhrSurface _khrSurface;
    private readonly KhrSwapchain _khrSwapchain;
    private readonly SurfaceKHR _surface;

    private SwapchainKHR _handle;
    private Image[] _images = Array.Empty<Image>();
    private ulong _lastPresentId;
    private bool _disposed;

    public VulkanSwapchain(VulkanInstance instance, VulkanDevice device, int width, int height, bool vsync)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(device);

        _device = device;
        _khrSurface = instance.KhrSurface;
        _khrSwapchain = device.Swapchain;
        _surface = instance.Surface;

        Create(width, height, vsync);
    }

    public SwapchainKHR Handle => _handle;

    public Format Format { get; private set; }

    public Extent2D Extent { get; private set; }

    public ReadOnlySpan<Image> Images => _images;

    public Image ImageAt(uint index) => _images[(int)index];

    /// <summary>
    /// Recreates the swapchain for a new extent. Waits for the queue to drain first, so the old swapchain and
    /// its image views are never torn down while the presentation engine may still hold them.
    /// </summary>
    public void Recreate(int width, int height, bool vsync)
        => Recreate(width, height, vsync, between: null);

    /// <summary>
    /// Recreates the swapchain, running <paramref name="between"/> once the old one is gone and before
    /// the new one exists. Streamline's resource lifecycle must hold its tagged resources across a
    /// swapchain rebuild (Lesson 1.8): the images are destroyed and recreated, so the tags must be
    /// released before and re-announced after — a tag made against a destroyed image is a dangling one.
    /// </summary>
    public void Recreate(int width, int height, bool vsync, Action? between)
    {
        // Draining the device first means the old swapchain images are no longer in use by any
        // submitted work when they are destroyed.
        _device.WaitIdle();
        DestroySwapchain();
        // The callback runs while no swapchain exists, so anything that refers to the old images
        // must be released here and rebuilt only after Create returns.
        between?.Invoke();
        Create(width, height, vsync);
    }

    public bool VSync { get; private set; }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        DestroySwapchain();
    }

    private unsafe void Create(int width, int height, bool vsync)
    {
        VSync = vsync;

        // Capabilities are queried again on every create, because the surface's current extent and
        // transform change when the window is resized.
        VkCheck.Ok(_khrSurface.GetPhysicalDeviceSurfaceCapabilities(_device.PhysicalDevice, _surface, out SurfaceCapabilitiesKHR capabilities),
            "vkGetPhysicalDeviceSurfaceCapabilitiesKHR");

        SurfaceFormatKHR surfaceFormat = ChooseFormat();
        PresentModeKHR presentMode = ChoosePresentMode(vsync);
        Extent2D extent = ChooseExtent(capabilities, width, height);

        // min + 1 image so one can be presented while the next is recorded; capped by the surface's maximum,
        // where 0 means "no maximum".
        uint imageCount = capabilities.MinImageCount + 1;
        if (capabilities.MaxImageCount > 0 && imageCount > capabilities.MaxImageCount)
        {
            imageCount = capabilities.MaxImageCount;
        }

        SwapchainCreateInfoKHR createInfo = new()
        {
            SType = StructureType.SwapchainCreateInfoKhr,
            Surface = _surface,
            MinImageCount = imageCount,
            ImageFormat = surfaceFormat.Format,
            ImageColorSpace = surfaceFormat.ColorSpace,
            ImageExtent = extent,
            ImageArrayLayers = 1,
            ImageUsage = ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.TransferDstBit | ImageUsageFlags.TransferSrcBit,
            PreTransform = capabilities.CurrentTransform,
            CompositeAlpha = CompositeAlphaFlagsKHR.OpaqueBitKhr,
            PresentMode = presentMode,
            Clipped = true,
            OldSwapchain = default,
        };

        VulkanQueuePlan plan = _device.Selection.Queues;
        // Both family indices are kept on the stack so the pointer stays valid until
        // CreateSwapchain returns; they are read only in concurrent mode.
        uint* indices = stackalloc uint[2] { plan.Graphics.Family, plan.Present.Family };

        // With one shared family no ownership transfer is needed, so exclusive mode is used;
        // separate families use concurrent sharing to avoid explicit queue-family transfers.
        if (plan.GraphicsAndPresentUnified)
        {
            createInfo.ImageSharingMode = SharingMode.Exclusive;
        }
        else
        {
            createInfo.ImageSharingMode = SharingMode.Concurrent;
            createInfo.QueueFamilyIndexCount = 2;
            createInfo.PQueueFamilyIndices = indices;
        }

        // OldSwapchain is left empty because Recreate has already destroyed the previous swapchain
        // before this call.
        VkCheck.Ok(_khrSwapchain.CreateSwapchain(_device.Device, createInfo, null, out SwapchainKHR swapchain), "vkCreateSwapchainKHR");

        _handle = swapchain;
        Format = surfaceFormat.Format;
        Extent = extent;

        // The image list is fetched again after every create, since its count can differ from the
        // requested minimum.
        AcquireImages();
    }

    private unsafe SurfaceFormatKHR ChooseFormat()
    {
        // Two-call enumeration: the first call reports the count, the second fills an array of
        // that size.
        uint count = 0;
        VkCheck.Ok(_khrSurface.GetPhysicalDeviceSurfaceFormats(_device.PhysicalDevice, _surface, ref count, null),
            "vkGetPhysicalDeviceSurfaceFormatsKHR");

        if (count == 0)
        {
            throw new GraphicsDeviceException("The surface reports no formats.");
        }

        SurfaceFormatKHR[] formats = new SurfaceFormatKHR[count];
        fixed (SurfaceFormatKHR* buffer = formats)
        {
            VkCheck.Ok(_khrSurface.GetPhysicalDeviceSurfaceFormats(_device.PhysicalDevice, _surface, ref count, buffer),
                "vkGetPhysicalDeviceSurfaceFormatsKHR");
        }

        // The first B8G8R8A8 UNORM entry with sRGB nonlinear colour space wins; if none matches,
        // the driver's first entry is used.
        foreach (SurfaceFormatKHR candidate in formats)
        {
            if (candidate.Format == Format.B8G8R8A8Unorm && candidate.ColorSpace == ColorSpaceKHR.SpaceSrgbNonlinearKhr)
            {
                return candidate;
            }
        }

        // Not optimal, but valid — and every implementation exposes at least one format.
        return formats[0];
    }

    private static Extent2D ChooseExtent(in SurfaceCapabilitiesKHR capabilities, int width, int height)
    {
        // uint.MaxValue is how Vulkan encodes -1 in currentExtent.
        if (capabilities.CurrentExtent.Width != uint.MaxValue)
        {
            // currentExtent is -1 in both dimensions when the surface size is determined by the swapchain; when it
            // is not, the surface is authoritative. A zero extent here means the window is minimised.
            return new Extent2D(Math.Max(capabilities.CurrentExtent.Width, 1u), Math.Max(capabilities.CurrentExtent.Height, 1u));
        }

        // Requested sizes below 1, including negative ones, become 1 before they are clamped into
        // the surface's min and max range; for example, 0 with a minimum of 1 gives 1.
        uint actualWidth = Math.Clamp((uint)Math.Max(width, 1), capabilities.MinImageExtent.Width, capabilities.MaxImageExtent.Width);
        uint actualHeight = Math.Clamp((uint)Math.Max(height, 1), capabilities.MinImageExtent.Height, capabilities.MaxImageExtent.Height);
        return new Extent2D(actualWidth, actualHeight);
    }

    private unsafe void AcquireImages()
    {
        uint count = 0;
        VkCheck.Ok(_khrSwapchain.GetSwapchainImages(_device.Device, _handle, ref count, null), "vkGetSwapchainImagesKHR");

        _images = new Image[count];
        fixed (Image* buffer = _images)
        {
            VkCheck.Ok(_khrSwapchain.GetSwapchainImages(_device.Device, _handle, ref count, buffer), "vkGetSwapchainImagesKHR");
        }
    }

    private unsafe void DestroySwapchain()
    {
        // A zero handle means nothing is currently held, so Dispose after Recreate, or a second
        // destroy, does nothing.
        if (_handle.Handle != 0)
        {
            _khrSwapchain.DestroySwapchain(_device.Device, _handle, null);
            _handle = default;
        }

        // The image array is cleared even when no swapchain existed, so ImageAt never returns an
        // image from a destroyed swapchain.
        _images = Array.Empty<Image>();
    }
}
