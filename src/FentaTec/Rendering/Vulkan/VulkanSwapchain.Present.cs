using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;
using FentaTec.Rendering.Vulkan.Capabilities;
using FentaTec.Rendering.Vulkan.Interop;
using Semaphore = Silk.NET.Vulkan.Semaphore;

namespace FentaTec.Rendering.Vulkan;

internal sealed partial class VulkanSwapchain
{
    /// <summary>
    /// Takes the next presentable image, signalling <paramref name="acquired"/> once it may be
    /// written. Out-of-date and suboptimal answers are returned for the caller to act on; any
    /// other failure throws.
    /// </summary>
    public Result AcquireNextImage(Semaphore acquired, out uint imageIndex)
    {
        uint index = 0;
        var result = _khrSwapchain.AcquireNextImage(_device.Device, _handle, ulong.MaxValue, acquired, default, ref index);
        imageIndex = index;
        return VkCheck.Allow(result, "vkAcquireNextImageKHR", Result.SuboptimalKhr, Result.ErrorOutOfDateKhr);
    }

    /// <summary>
    /// Presents <paramref name="imageIndex"/> on <paramref name="queue"/> once
    /// <paramref name="renderFinished"/> is signalled. With VK_KHR_present_id enabled each
    /// present carries the next id, so it can be paced and measured by that id.
    /// </summary>
    public unsafe Result Present(Queue queue, Semaphore renderFinished, uint imageIndex)
    {
        var swapchain = _handle;
        var wait = renderFinished;
        var index = imageIndex;
        var presentInfo = new PresentInfoKHR
        {
            SType = StructureType.PresentInfoKhr,
            WaitSemaphoreCount = 1,
            PWaitSemaphores = &wait,
            SwapchainCount = 1,
            PSwapchains = &swapchain,
            PImageIndices = &index,
        };

        ulong presentId = _lastPresentId + 1;
        var id = new PresentIdKHR
        {
            SType = (StructureType)VulkanExtensionNames.PresentIdStructureType,
            SwapchainCount = 1,
            PPresentIds = &presentId,
        };
        if (_device.Capabilities.PresentId)
        {
            presentInfo.PNext = &id;
            _lastPresentId = presentId;
        }

        var result = _khrSwapchain.QueuePresent(queue, &presentInfo);
        return VkCheck.Allow(result, "vkQueuePresentKHR", Result.SuboptimalKhr, Result.ErrorOutOfDateKhr);
    }

    /// <summary>
    /// FIFO with vsync, which every implementation has. Without it, mailbox where offered (no
    /// tearing, no wait), then immediate, then FIFO again.
    /// </summary>
    private unsafe PresentModeKHR ChoosePresentMode(bool vsync)
    {
        if (vsync)
        {
            return PresentModeKHR.FifoKhr;
        }

        uint count = 0;
        VkCheck.Ok(_khrSurface.GetPhysicalDeviceSurfacePresentModes(_device.PhysicalDevice, _surface, ref count, null),
            "vkGetPhysicalDeviceSurfacePresentModesKHR");
        var modes = new PresentModeKHR[count];
        fixed (PresentModeKHR* buffer = modes)
        {
            VkCheck.Ok(_khrSurface.GetPhysicalDeviceSurfacePresentModes(_device.PhysicalDevice, _surface, ref count, buffer),
                "vkGetPhysicalDeviceSurfacePresentModesKHR");
        }

        if (modes.Contains(PresentModeKHR.MailboxKhr))
        {
            return PresentModeKHR.MailboxKhr;
        }

        return modes.Contains(PresentModeKHR.ImmediateKhr) ? PresentModeKHR.ImmediateKhr : PresentModeKHR.FifoKhr;
    }
}
