/*
 * Reports whether submitted work has finished by comparing the device's CompletedValue with
 * _ticket. Once true, the result is kept.
 */
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Vulkan.Rhi;

internal sealed class VulkanRhiWorkMarker : IRhiWorkMarker
{
	private readonly VulkanRhiDevice _device;
	private readonly ulong _ticket;
	private bool _complete;

	public VulkanRhiWorkMarker(VulkanRhiDevice device, ulong ticket)
	{
		_device = device;
		_ticket = ticket;
		// A _ticket of 0 marks work that is complete from the start.
		_complete = ticket == 0;
	}

	public bool IsComplete
	{
		get
		{
			_complete = _complete || _device.CompletedValue >= _ticket;
			return _complete;
		}
	}
}
