/*
 * Holds a pending read of a buffer range and fills _data the first time a Wait succeeds. On a
 * device with a timeline and a host-visible buffer, it waits for _ticket and then reads the memory
 * directly. Otherwise it reads through the device's ReadBack. GetData returns the cached bytes.
 */
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Vulkan.Rhi;

internal sealed class VulkanRhiReadback : IRhiReadback
{
	private readonly VulkanRhiDevice _device;
	private readonly VulkanRhiBuffer _buffer;
	private readonly ulong _offset;
	private readonly ulong _ticket;
	private byte[]? _data;
	private bool _disposed;

	public VulkanRhiReadback(VulkanRhiDevice device, VulkanRhiBuffer buffer,
		ulong offset, ulong sizeInBytes, ulong ticket)
	{
		_device = device;
		_buffer = buffer;
		_offset = offset;
		_ticket = ticket;
		SizeInBytes = sizeInBytes;
	}

	/// <summary>
	/// Polls with a zero timeout. On the ReadBack path this performs the whole read right here.
	/// </summary>
	public bool IsComplete => _data is not null || Wait(TimeSpan.Zero);

	public ulong SizeInBytes { get; }

	public bool Wait(TimeSpan timeout)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_data is not null)
		{
			return true;
		}
		// A host-visible buffer is read directly once the work that filled it has completed;
		// any other buffer goes through the device's readback.
		if (_device.HasTimeline && _buffer.Buffer.HostVisible)
		{
			if (!_device.WaitForTicket(_ticket, timeout))
			{
				// _data stays null, so a later Wait or IsComplete tries again.
				return false;
			}
			_data = VulkanRhiDevice.ReadFinished(_buffer, _offset, SizeInBytes);
			return true;
		}
		// This path ignores the timeout and always returns true once ReadBack returns.
		_data = _device.ReadBack(_buffer, _offset, SizeInBytes);
		return true;
	}

	public ReadOnlySpan<byte> GetData()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		return _data ?? throw new InvalidOperationException("The readback has not completed.");
	}

	public void Dispose()
	{
		// Drops only the cached bytes; the buffer itself is left alone.
		_disposed = true;
		_data = null;
	}
}
