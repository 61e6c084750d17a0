/*
 * Records one compute pass into the command buffer its encoder opened. A pipeline has to be set
 * first, because binding groups and pushing data both use that pipeline's layout. Each dispatch
 * after the first is preceded by a barrier, so it sees the shader writes of the one before,
 * including indirect arguments. EndPass, or Dispose if the pass was not ended, closes the
 * timestamps and debug label that BeginComputePass opened.
 */
using FentaTec.Rendering.Rhi;
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Rhi;

internal sealed class VulkanRhiComputePassEncoder : IRhiComputePassEncoder
{
	private readonly VulkanRhiDevice _device;
	private readonly Vk _vk;
	private readonly CommandBuffer _command;
	private readonly RhiTimestampWrites? _timestamps;
	/// <summary>
	/// Taken from the last SetPipeline; while it is null, Layout throws on any bind or push.
	/// </summary>
	private VulkanRhiPipelineLayout? _layout;
	// Whether an earlier dispatch in the pass has run, so the next needs a barrier of its own.
	private bool _dispatched;
	private bool _ended;
	private bool _disposed;

	public VulkanRhiComputePassEncoder(VulkanRhiDevice device, Vk vk, CommandBuffer command, RhiTimestampWrites? timestamps = null)
	{
		_device = device;
		_vk = vk;
		_command = command;
		_timestamps = timestamps;
	}

	public void SetPipeline(IRhiComputePipeline pipeline)
	{
		ArgumentNullException.ThrowIfNull(pipeline);
		ThrowIfEnded();
		VulkanRhiComputePipeline p = (VulkanRhiComputePipeline)pipeline;
		_layout = (VulkanRhiPipelineLayout)p.Layout;
		_vk.CmdBindPipeline(_command, PipelineBindPoint.Compute, p.Handle);
	}

	/// <summary>
	/// Binds a group's set at <paramref name="index"/>. Its textures are moved to the general layout
	/// first, the layout its descriptors name, which a compute pass can still record.
	/// </summary>
	public unsafe void SetBindGroup(int index, IRhiBindGroup group, ReadOnlySpan<uint> dynamicOffsets = default)
	{
		ArgumentNullException.ThrowIfNull(group);
		ThrowIfEnded();
		VulkanRhiPipelineLayout layout = Layout();
		VulkanRhiBindGroup bound = (VulkanRhiBindGroup)group;
		// The layout changes are recorded before the bind, outside any dispatch. Each texture is
		// transitioned even if it is already in General.
		foreach ((VulkanRhiTexture texture, _) in bound.Textures)
		{
			_device.Transition(_command, texture, ImageLayout.General);
		}
		DescriptorSet set = bound.Set;
		// An empty span pins to a null pointer, which goes out with a count of 0.
		fixed (uint* offsets = dynamicOffsets)
		{
			_vk.CmdBindDescriptorSets(_command, PipelineBindPoint.Compute, layout.Handle, (uint)index, 1, &set,
				(uint)dynamicOffsets.Length, offsets);
		}
	}

	public unsafe void SetPushData(ReadOnlySpan<byte> data, int offset = 0)
	{
		ThrowIfEnded();
		VulkanRhiPipelineLayout layout = Layout();
		fixed (byte* source = &data.GetPinnableReference())
		{
			// The offset and length are in bytes within the layout's push range, visible to the
			// stages given by PushDataVisibility.
			_vk.CmdPushConstants(_command, layout.Handle, layout.PushDataVisibility,
				(uint)offset, (uint)data.Length, source);
		}
	}

	public void Dispatch(int x, int y = 1, int z = 1)
	{
		ThrowIfEnded();
		// The first dispatch relies on the full barrier the command encoder recorded when the pass
		// began.
		Chain();
		_vk.CmdDispatch(_command, (uint)x, (uint)y, (uint)z);
	}

	public void DispatchIndirect(IRhiBuffer arguments, ulong offset)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		ThrowIfEnded();
		Chain();
		_vk.CmdDispatchIndirect(_command, ((VulkanRhiBuffer)arguments).Buffer.Handle, offset);
	}

	public void PushDebugGroup(string label)
	{
		// These labels do not check whether the pass has ended.
		VulkanPassLabels.Begin(_device.PassLabels, _command, label);
	}

	public void PopDebugGroup()
	{
		VulkanPassLabels.End(_device.PassLabels, _command);
	}

	public void EndPass()
	{
		ThrowIfEnded();
		// Set before the end calls, so a Dispose that follows does not end the pass a second time.
		_ended = true;
		VulkanRhiTimestamps.End(_vk, _command, _timestamps);
		VulkanPassLabels.End(_device.PassLabels, _command);
	}

	public void Dispose()
	{
		// A second Dispose returns early. An unended pass is ended once here, so its timestamps
		// and label are still closed.
		if (_disposed)
		{
			return;
		}
		if (!_ended)
		{
			EndPass();
		}
		_disposed = true;
	}

	/// <summary>
	/// A memory barrier before every dispatch but the first, so each reads what the one before
	/// it wrote.
	/// </summary>
	private unsafe void Chain()
	{
		if (!_dispatched)
		{
			_dispatched = true;
			return;
		}
		// Shader writes become visible to later shader reads and writes and to indirect-argument
		// reads, so one dispatch can produce the arguments for the next DispatchIndirect.
		MemoryBarrier barrier = new()
		{
			SType = StructureType.MemoryBarrier,
			SrcAccessMask = AccessFlags.AccessShaderWriteBit,
			DstAccessMask = AccessFlags.AccessShaderReadBit | AccessFlags.AccessShaderWriteBit | AccessFlags.AccessIndirectCommandReadBit,
		};
		_vk.CmdPipelineBarrier(_command, PipelineStageFlags.ComputeShaderBit,
			PipelineStageFlags.ComputeShaderBit | PipelineStageFlags.DrawIndirectBit,
			0, 1, &barrier, 0, null, 0, null);
	}

	private VulkanRhiPipelineLayout Layout() =>
		_layout ?? throw new GraphicsDeviceException("No pipeline is bound, so there is no layout to bind against.");

	/// <summary>
	/// Disposed is checked first, so a disposed pass throws ObjectDisposedException rather than the
	/// ended error.
	/// </summary>
	private void ThrowIfEnded()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_ended)
		{
			throw new GraphicsDeviceException("The compute pass has already ended.");
		}
	}
}
