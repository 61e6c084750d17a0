using Silk.NET.Vulkan;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Streamline;
using FentaTec.Rendering.Vulkan.Rhi;

namespace FentaTec.Rendering.Vulkan.Streamline;

/// <summary>
/// Supplies Streamline with its Vulkan input state: the adapter identity, the command buffer for the
/// current frame, and descriptions of the tagged textures.
/// </summary>
internal sealed class VulkanStreamlineAdapter : IStreamlineGraphicsAdapter
{
    private readonly VulkanRhiDevice _device;

    public VulkanStreamlineAdapter(VulkanRhiDevice device, PhysicalDevice physicalDevice)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        Adapter = SlAdapterInfo.ForVulkan(physicalDevice.Handle);
    }

    /// <inheritdoc />
    public SlAdapterInfo Adapter { get; }

    /// <inheritdoc />
    public nint CommandList(IRhiCommandEncoder encoder)
        => ((VulkanRhiCommandEncoder)encoder).Command.Handle;

    /// <inheritdoc />
    public SlResource PrepareTag(IRhiTexture texture, IRhiCommandEncoder encoder)
    {
        VulkanRhiTexture vk = (VulkanRhiTexture)texture;

        // The tagged image is put in the general layout before it is described.
        _device.Transition(((VulkanRhiCommandEncoder)encoder).Command, vk, ImageLayout.General);

        return Describe(vk);
    }

    /// <inheritdoc />
    public void ExternalBarrier(IRhiCommandEncoder encoder, string label)
        => ((VulkanRhiCommandEncoder)encoder).ExternalBarrier(label);

    /// <inheritdoc />
    public void RebuildSwapchain(Action between)
        => _device.RebuildSwapchain(between);

    /// <summary>Registers a fence value the frame waits on.</summary>
    public void AddFrameWait(nint fence, ulong value)
    {
        _device.AddFrameWait(fence, value);
    }

    /// <inheritdoc />
    public void WaitIdle()
        => _device.WaitIdle();

    /// <summary>Returns the texture to the general layout.</summary>
    internal void RestoreForPresent(CommandBuffer command, IRhiTexture texture)
        => _device.Transition(command, (VulkanRhiTexture)texture, ImageLayout.General);

    private static SlResource Describe(VulkanRhiTexture texture)
    {
        // The description carries the image's real native format and usage.
        SlResource resource = SlResource.Image2D(
            (nint)texture.Image.Handle,
            (nint)((VulkanRhiTextureView)texture.View).Handle.Handle,
            layout: (uint)ImageLayout.General,
            format: (uint)VulkanRhiTranslation.TextureFormat(texture.Format),
            width: (uint)texture.Width,
            height: (uint)texture.Height,
            usage: (uint)VulkanRhiTranslation.TextureUsage(texture.Usage, texture.Format.IsDepth()));

        resource.MipLevels = (uint)texture.MipLevelCount;
        resource.ArrayLayers = (uint)texture.Layers;
        return resource;
    }
}
