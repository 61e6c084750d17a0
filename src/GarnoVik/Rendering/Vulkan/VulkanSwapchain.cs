/*
 * Owns the Vulkan swapchain for the instance's surface. The constructor and each Recreate query
 * the surface capabilities and formats, then pick a format, present mode, transform, extent and
 * image count, create the swapchain, and fetch its image handles. Recreate waits for the device to
 * go idle, destroys the old swapchain and its image array, runs an optional callback, then builds
 * a new one with OldSwapchain left default. Image handles taken before a rebuild therefore must
 * not be used after it. Dispose and Recreate share DestroySwapchain, which resets the handle so a
 * repeated destroy does nothing.
 */
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;
using GarnoVik.Rendering.Vulkan.Interop;
using GarnoVik.Rendering.Vulkan.Queues;

namespace GarnoVik.Rendering.Vulkan;

/// <summary>
/// The Vulkan swapchain: picks a format constrained by the surface support table (never
/// invents one), sizes it from the current extent, and hands the images back through an
/// accessor.
///
/// Every resize destroys and recreates the swapchain.
/// </summary>
internal sealed partial class VulkanSwapchain : IDisposable
{
    /// <summary>
    /// The Vk object, device, extension objects and surface all come from the constructor's
    /// instance and device; Dispose destroys only the swapchain handle, not these.
    /// </summary>
    private readonly Vk _vk;
    private readonly VulkanDevice _device;
    private readonly KhrSurface _khrSurface;
    private readonly KhrSwapchain _khrSwapchain;
    private readonly SurfaceKHR _surface;
    /// <summary>
    /// A default handle means no live swapchain, which is how DestroySwapchain knows to skip the
    /// destroy call.
    /// </summary>
    private SwapchainKHR _handle;
    /// <summary>
    /// Empty before the first AcquireImages and after each destroy, so Images and ImageAt see
    /// nothing between teardown and rebuild.
    /// </summary>
    private Image[] _images = Array.Empty<Image>();
    private ulong _lastPresentId;
    private bool _disposed;

    /// <summary>
    /// Builds the first swapchain right away, so the instance's surface and the device's swapchain
    /// extension must already exist.
    /// </summary>
    public VulkanSwapchain(
        VulkanInstance instance, VulkanDevice device, int width, int height, bool vsync)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(device);

        _vk = instance.Vk;
        _device = device;
        _khrSurface = instance.KhrSurface;
        _khrSwapchain = device.Swapchain;
        _surface = instance.Surface;

        Create(width, height, vsync);
    }

    /// <summary>The swapchain handle.</summary>
    public SwapchainKHR Handle => _handle;

    /// <summary>The surface format the swapchain commits to.</summary>
    public Format Format { get; private set; }

    /// <summary>The extent commanded by the current surface.</summary>
    public Extent2D Extent { get; private set; }

    /// <summary>The swapchain images. Valid until the next <see cref="Recreate"/>.</summary>
    public ReadOnlySpan<Image> Images => _images;

    /// <summary>Gets the image at <paramref name="index"/>.</summary>
    public Image ImageAt(uint index) => _images[(int)index];

    /// <summary>
    /// Destroys the swapchain and rebuilds it for the new size. The device is idle while
    /// this runs, so no in-flight frame can still be holding the old images.
    /// </summary>
    public void Recreate(int width, int height, bool vsync) => Recreate(width, height, vsync, null);

    /// <summary>
    /// Destroys the swapchain, runs <paramref name="between"/> while the device is idle and
    /// no image is acquired, then rebuilds.
    /// </summary>
    public void Recreate(int width, int height, bool vsync, Action? between)
    {
        // Waiting first ensures no queued GPU work still uses the old images when they are
        // destroyed.
        _device.WaitIdle();
        DestroySwapchain();

        // The callback runs while no swapchain exists; if it throws, Create is skipped and Handle
        // stays default.
        between?.Invoke();

        Create(width, height, vsync);
    }

    /// <summary>Whether vertical sync was requested for the current swapchain.</summary>
    public bool VSync { get; private set; }

    public void Dispose()
    {
        // A second Dispose returns here, so the swapchain is destroyed at most once through this
        // path.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        DestroySwapchain();
    }

    private unsafe void Create(int width, int height, bool vsync)
    {
        // Set before any call that can throw, so after a failed Create it still holds the
        // requested value.
        VSync = vsync;

        // vkguide: query the surface support table, then pick formats and present modes
        // constrained by it — never invent a value the table did not advertise.
        VkCheck.Ok(
            _khrSurface.GetPhysicalDeviceSurfaceCapabilities(
                _device.PhysicalDevice, _surface, out SurfaceCapabilitiesKHR capabilities),
            "vkGetPhysicalDeviceSurfaceCapabilitiesKHR");

        SurfaceFormatKHR surfaceFormat = ChooseFormat();
        PresentModeKHR presentMode = ChoosePresentMode(vsync);

        // Identity is preferred whenever the surface supports it, so images are not pre-rotated;
        // otherwise the current transform is kept and ChooseExtent takes its non-identity branch.
        SurfaceTransformFlagsKHR preTransform = capabilities.CurrentTransform;
        if ((capabilities.SupportedTransforms & SurfaceTransformFlagsKHR.IdentityBitKhr) != 0)
        {
            preTransform = SurfaceTransformFlagsKHR.IdentityBitKhr;
        }

        Extent2D extent = ChooseExtent(in capabilities, width, height, preTransform);
        // One image above the minimum, capped by the maximum, where a maximum of zero means no
        // cap. For example, min 2 and max 3 gives 3, while min 3 and max 3 gives 4, which is
        // capped back to 3.
        uint imageCount = capabilities.MinImageCount + 1;
        if (capabilities.MaxImageCount > 0 && imageCount > capabilities.MaxImageCount)
        {
            imageCount = capabilities.MaxImageCount;
        }

        // The transfer source and destination usages let copies read from and write to the
        // swapchain images as well as rendering into them.
        SwapchainCreateInfoKHR createInfo = new()
        {
            SType = StructureType.SwapchainCreateInfoKhr,
            Surface = _surface,
            MinImageCount = imageCount,
            ImageFormat = surfaceFormat.Format,
            ImageColorSpace = surfaceFormat.ColorSpace,
            ImageExtent = extent,
            ImageArrayLayers = 1,
            ImageUsage = ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.TransferSrcBit | ImageUsageFlags.TransferDstBit,
            PreTransform = preTransform,
            CompositeAlpha = CompositeAlphaFlagsKHR.OpaqueBitKhr,
            PresentMode = presentMode,
            Clipped = true,
            OldSwapchain = default
        };

        VulkanQueuePlan queues = _device.Selection.Queues;
        // The stack array lives until Create returns, so the pointer stored in createInfo stays
        // valid for CreateSwapchain.
        uint* indices = stackalloc uint[2] { queues.Graphics.Family, queues.Present.Family };
        // When one family does both graphics and present, exclusive sharing is enough; with two
        // families, concurrent sharing across both avoids queue ownership transfers.
        if (queues.GraphicsAndPresentUnified)
        {
            createInfo.ImageSharingMode = SharingMode.Exclusive;
        }
        else
        {
            createInfo.ImageSharingMode = SharingMode.Concurrent;
            createInfo.QueueFamilyIndexCount = 2;
            createInfo.PQueueFamilyIndices = indices;
        }

        VkCheck.Ok(
            _khrSwapchain.CreateSwapchain(_device.Device, in createInfo, null, out SwapchainKHR swapchain),
            "vkCreateSwapchainKHR");

        // State is assigned only after creation succeeds.
        _handle = swapchain;
        Format = surfaceFormat.Format;
        Extent = extent;

        AcquireImages();
    }

    private unsafe SurfaceFormatKHR ChooseFormat()
    {
        uint count = 0;
        VkCheck.Ok(
            _khrSurface.GetPhysicalDeviceSurfaceFormats(_device.PhysicalDevice, _surface, &count, null),
            "vkGetPhysicalDeviceSurfaceFormatsKHR");
        // The first call only counts the formats; a zero count is an error because the format
        // choice below needs at least one candidate.
        if (count == 0)
        {
            throw new GraphicsDeviceException("The surface reports no formats.");
        }

        SurfaceFormatKHR[] formats = new SurfaceFormatKHR[count];
        fixed (SurfaceFormatKHR* pFormats = formats)
        {
            VkCheck.Ok(
                _khrSurface.GetPhysicalDeviceSurfaceFormats(
                    _device.PhysicalDevice, _surface, &count, pFormats),
                "vkGetPhysicalDeviceSurfaceFormatsKHR");
        }

        // Prefers BGRA8 unorm with the sRGB nonlinear color space and otherwise falls back to the
        // first reported format.
        foreach (SurfaceFormatKHR candidate in formats)
        {
            if (candidate.Format == Format.B8G8R8A8Unorm
                && candidate.ColorSpace == ColorSpaceKHR.SpaceSrgbNonlinearKhr)
            {
                return candidate;
            }
        }

        return formats[0];
    }

    private static Extent2D ChooseExtent(
        in SurfaceCapabilitiesKHR capabilities, int width, int height,
        SurfaceTransformFlagsKHR preTransform)
    {
        // The requested size is raised to at least 1. When the request is landscape but the
        // reported size is portrait, width and height are swapped: a 1920x1080 request with a
        // current extent of 1080x1920 returns 1920x1080.
        if (preTransform == SurfaceTransformFlagsKHR.IdentityBitKhr)
        {
            uint landscapeWidth = (uint)Math.Max(width, 1);
            uint landscapeHeight = (uint)Math.Max(height, 1);
            if (width > height && landscapeWidth < landscapeHeight)
            {
                (landscapeWidth, landscapeHeight) = (landscapeHeight, landscapeWidth);
            }

            // A current width of uint.MaxValue means the surface lets the swapchain choose its
            // size; any other value is used, with each side at least 1.
            if (capabilities.CurrentExtent.Width != uint.MaxValue)
            {
                uint currentWidth = capabilities.CurrentExtent.Width;
                uint currentHeight = capabilities.CurrentExtent.Height;
                if (width > height && currentWidth < currentHeight)
                {
                    (currentWidth, currentHeight) = (currentHeight, currentWidth);
                }

                return new Extent2D(Math.Max(currentWidth, 1u), Math.Max(currentHeight, 1u));
            }

            uint minWidth = capabilities.MinImageExtent.Width;
            uint maxWidth = capabilities.MaxImageExtent.Width;
            uint minHeight = capabilities.MinImageExtent.Height;
            uint maxHeight = capabilities.MaxImageExtent.Height;
            // The limits are swapped the same way for a landscape request against portrait limits:
            // 1280x720 with max 1080x1920 clamps against 1920x1080 and stays 1280x720. Math.Clamp
            // throws if a minimum exceeds its maximum.
            if (width > height && maxWidth < maxHeight)
            {
                (minWidth, minHeight) = (minHeight, minWidth);
                (maxWidth, maxHeight) = (maxHeight, maxWidth);
            }

            uint clampedWidth = System.Math.Clamp(landscapeWidth, minWidth, maxWidth);
            uint clampedHeight = System.Math.Clamp(landscapeHeight, minHeight, maxHeight);
            return new Extent2D(clampedWidth, clampedHeight);
        }

        // Without identity, the current extent is used exactly as reported, with no orientation
        // swap.
        if (capabilities.CurrentExtent.Width != uint.MaxValue)
        {
            return new Extent2D(
                Math.Max(capabilities.CurrentExtent.Width, 1u),
                Math.Max(capabilities.CurrentExtent.Height, 1u));
        }

        // Otherwise the requested size is clamped to the surface's minimum and maximum image
        // extents.
        uint clampedCurrentWidth = System.Math.Clamp(
            (uint)Math.Max(width, 1),
            capabilities.MinImageExtent.Width,
            capabilities.MaxImageExtent.Width);
        uint clampedCurrentHeight = System.Math.Clamp(
            (uint)Math.Max(height, 1),
            capabilities.MinImageExtent.Height,
            capabilities.MaxImageExtent.Height);
        return new Extent2D(clampedCurrentWidth, clampedCurrentHeight);
    }

    private unsafe void AcquireImages()
    {
        uint count = 0;
        VkCheck.Ok(
            _khrSwapchain.GetSwapchainImages(_device.Device, _handle, &count, null),
            "vkGetSwapchainImagesKHR");

        // The array is sized from the count returned by the first call, and the second call fills
        // it.
        _images = new Image[count];
        fixed (Image* pImages = _images)
        {
            VkCheck.Ok(
                _khrSwapchain.GetSwapchainImages(_device.Device, _handle, &count, pImages),
                "vkGetSwapchainImagesKHR");
        }
    }

    private unsafe void DestroySwapchain()
    {
        // Skipped when no swapchain exists, such as after Dispose or a failed rebuild.
        if (_handle.Handle != 0)
        {
            _khrSwapchain.DestroySwapchain(_device.Device, _handle, null);
            _handle = default;
        }

        // Clears the array even when there was no handle, so stale images never outlive their
        // swapchain.
        _images = Array.Empty<Image>();
    }
}
