/*
 * Wraps a Vulkan graphics pipeline handle together with its layout and label. Dispose destroys the
 * pipeline exactly once; the layout is not disposed here.
 */
using FentaTec.Rendering.Rhi;
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Rhi;

internal sealed class VulkanRhiRenderPipeline : IRhiRenderPipeline
{
	private readonly Vk _vk;
	private readonly Device _device;
	private bool _disposed;

	public VulkanRhiRenderPipeline(Vk vk, Device device, Silk.NET.Vulkan.Pipeline handle, IRhiPipelineLayout layout, string label)
	{
		_vk = vk;
		_device = device;
		Handle = handle;
		Layout = layout;
		Label = label;
	}

	public Silk.NET.Vulkan.Pipeline Handle { get; }
	public IRhiPipelineLayout Layout { get; }
	public string Label { get; }

	public unsafe void Dispose()
	{
		if (_disposed)
		{
			return;
		}
		// The flag is set before the destroy call, so a second Dispose returns early.
		_disposed = true;
		_vk.DestroyPipeline(_device, Handle, null);
	}
}
