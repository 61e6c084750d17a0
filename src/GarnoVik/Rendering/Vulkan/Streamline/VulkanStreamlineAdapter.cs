using System.Runtime.CompilerServices;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Rendering.Streamline;
using GarnoVik.Rendering.Vulkan.Rhi;
using Silk.NET.Vulkan;

namespace GarnoVik.Rendering.Vulkan.Streamline;

/// <summary>
/// Provides the backend-specific handles Streamline receives. Recording, swapchain rebuilds
/// and synchronization are delegated to the Vulkan RHI device.
/// </summary>
internal sealed class VulkanStreamlineAdapter : IStreamlineGraphicsAdapter
{
    private readonly VulkanRhiDevice _device;

    /// <summary>
    /// Captures the RHI device and the adapter description of <paramref name="physicalDevice"/>.
    /// It does not own either and must not outlive its RHI device.
    /// </summary>
    public VulkanStreamlineAdapter(VulkanRhiDevice device, PhysicalDevice physicalDevice)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        Adapter = SlAdapterInfo.ForVulkan(physicalDevice.Handle);
    }

    /// <summary>The native API's selected adapter.</summary>
    public SlAdapterInfo Adapter { get; }

    /// <summary>
    /// The native command buffer handle of the given RHI encoder.
    /// </summary>
    public nint CommandList(IRhiCommandEncoder encoder) => ((VulkanRhiCommandEncoder)encoder).Command.Handle;

    /// <summary>
    /// Transitions the texture to the general layout on the encoder's command buffer, then
    /// returns its Streamline description.
    /// </summary>
    public SlResource PrepareTag(IRhiTexture texture, IRhiCommandEncoder encoder)
    {
        // The casts throw InvalidCastException if a texture or encoder from another backend is
        // passed.
        VulkanRhiTexture vulkan = (VulkanRhiTexture)texture;
        // The transition is recorded before the description is returned, so the plug-in sees the
        // image already in the general layout when the command buffer runs.
        _device.Transition(
            ((VulkanRhiCommandEncoder)encoder).Command,
            vulkan,
            ImageLayout.General);
        return Describe(vulkan);
    }

    /// <summary>
    /// Records an external barrier on the encoder, labelled with <paramref name="label"/>.
    /// </summary>
    public void ExternalBarrier(IRhiCommandEncoder encoder, string label)
        => ((VulkanRhiCommandEncoder)encoder).ExternalBarrier(label);

    /// <summary>
    /// Rebuilds the swapchain through the RHI device, running <paramref name="between"/> while
    /// it is torn down.
    /// </summary>
    public void RebuildSwapchain(Action between) => _device.RebuildSwapchain(between);

    /// <summary>Forwards a timeline wait value to the RHI's per-frame wait set.</summary>
    public void AddFrameWait(nint fence, ulong value) => _device.AddFrameWait(fence, value);

    /// <summary>Waits until the RHI device is idle.</summary>
    public void WaitIdle() => _device.WaitIdle();

    /// <summary>
    /// Transitions back to General, the same layout PrepareTag uses, on a raw command buffer rather
    /// than an encoder.
    /// </summary>
    internal void RestoreForPresent(CommandBuffer command, IRhiTexture texture)
        => _device.Transition(command, (VulkanRhiTexture)texture, ImageLayout.General);

    private static SlResource Describe(VulkanRhiTexture texture)
    {
        SlResource result = SlResource.Image2D(
            (nint)texture.Image.Handle,
            (nint)((VulkanRhiTextureView)texture.View).Handle.Handle,
            1,
            (uint)VulkanRhiTranslation.TextureFormat(texture.Format),
            (uint)texture.Width,
            (uint)texture.Height,
            (uint)VulkanRhiTranslation.TextureUsage(texture.Usage, texture.Format.IsDepth()));
        result.MipLevels = (uint)texture.MipLevelCount;
        result.ArrayLayers = (uint)texture.Layers;
        return result;
    }
}
