using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Vulkan.Interop;
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Rhi;

/// <summary>
/// Owns neither the attachments nor the query set; it records into the parent's command buffer and
/// skips rebinding what it has already bound.
/// </summary>
internal sealed class VulkanRhiRenderPassEncoder : IRhiRenderPassEncoder
{
	private readonly VulkanRhiDevice _device;
	private readonly RhiTimestampWrites? _timestamps;
	private readonly Vk _vk;
	private readonly CommandBuffer _command;
	private readonly List<VulkanRhiTexture> _attachments;
	private readonly VulkanRhiQuerySet? _occlusion;
	// What is bound, to turn away a rebind of the same thing: a pipeline, or a buffer at an
	// offset.
	private Silk.NET.Vulkan.Pipeline _boundPipeline;
	/// <summary>
	/// Only slots 0 to 7 are remembered; a higher slot is bound every time.
	/// </summary>
	private readonly (Silk.NET.Vulkan.Buffer Buffer, ulong Offset)[] _boundVertices = new (Silk.NET.Vulkan.Buffer, ulong)[8];
	private (Silk.NET.Vulkan.Buffer Buffer, ulong Offset, IndexType Format) _boundIndices;
	// What is bound at each descriptor set slot.
	private readonly Silk.NET.Vulkan.DescriptorSet[] _boundSets = new Silk.NET.Vulkan.DescriptorSet[8];
	private VulkanRhiPipelineLayout? _layout;
	private bool _ended;
	private bool _disposed;
	// The occlusion query begun last, which EndOcclusionQuery ends.
	private int _activeQuery;

	public VulkanRhiRenderPassEncoder(VulkanRhiDevice device, Vk vk, CommandBuffer command,
		List<VulkanRhiTexture> attachments, VulkanRhiQuerySet? occlusion, RhiTimestampWrites? timestamps = null)
	{
		_timestamps = timestamps;
		_device = device;
		_vk = vk;
		_command = command;
		_attachments = attachments;
		_occlusion = occlusion;
	}

	public void SetPipeline(IRhiRenderPipeline pipeline)
	{
		ArgumentNullException.ThrowIfNull(pipeline);
		ThrowIfEnded();
		VulkanRhiRenderPipeline p = (VulkanRhiRenderPipeline)pipeline;
		VulkanRhiPipelineLayout layout = (VulkanRhiPipelineLayout)p.Layout;
		// A new layout orphans what was bound against the other one, so every slot is rebound.
		if (!ReferenceEquals(layout, _layout))
		{
			// Cleared even when the pipeline itself is unchanged, since only the layout decides.
			Array.Clear(_boundSets);
		}
		_layout = layout;
		// A pipeline already bound is not bound again.
		if (p.Handle.Handle == _boundPipeline.Handle)
		{
			return;
		}
		_boundPipeline = p.Handle;
		_vk.CmdBindPipeline(_command, PipelineBindPoint.Graphics, p.Handle);
	}

	/// <summary>
	/// Binds a group's set at <paramref name="index"/>; a set already bound there is not bound
	/// again unless dynamic offsets come with it.
	/// </summary>
	public unsafe void SetBindGroup(int index, IRhiBindGroup group, ReadOnlySpan<uint> dynamicOffsets = default)
	{
		ArgumentNullException.ThrowIfNull(group);
		ThrowIfEnded();
		VulkanRhiPipelineLayout layout = Layout();
		DescriptorSet set = ((VulkanRhiBindGroup)group).Set;
		bool remembered = (uint)index < (uint)_boundSets.Length;
		if (remembered && dynamicOffsets.IsEmpty && _boundSets[index].Handle == set.Handle)
		{
			return;
		}
		if (remembered)
		{
			// A set bound with dynamic offsets is not remembered, so the next bind always goes out.
			_boundSets[index] = dynamicOffsets.IsEmpty ? set : default;
		}
		fixed (uint* offsets = dynamicOffsets)
		{
			_vk.CmdBindDescriptorSets(_command, PipelineBindPoint.Graphics, layout.Handle, (uint)index, 1, &set,
				(uint)dynamicOffsets.Length, offsets);
		}
	}

	public unsafe void SetPushData(ReadOnlySpan<byte> data, int offset = 0)
	{
		ThrowIfEnded();
		VulkanRhiPipelineLayout layout = Layout();
		fixed (byte* source = &data.GetPinnableReference())
		{
			_vk.CmdPushConstants(_command, layout.Handle, layout.PushDataVisibility,
				(uint)offset, (uint)data.Length, source);
		}
	}

	public unsafe void SetVertexBuffer(int slot, IRhiBuffer buffer, ulong offset = 0)
	{
		ArgumentNullException.ThrowIfNull(buffer);
		ThrowIfEnded();
		Silk.NET.Vulkan.Buffer handle = ((VulkanRhiBuffer)buffer).Buffer.Handle;
		ulong bindOffset = offset;
		// The unsigned cast also sends a negative slot down the uncached path.
		if ((uint)slot < (uint)_boundVertices.Length)
		{
			if (_boundVertices[slot].Buffer.Handle == handle.Handle && _boundVertices[slot].Offset == bindOffset)
			{
				return;
			}
			_boundVertices[slot] = (handle, bindOffset);
		}
		_vk.CmdBindVertexBuffers(_command, (uint)slot, 1, &handle, &bindOffset);
	}

	public void SetIndexBuffer(IRhiBuffer buffer, RhiIndexFormat format, ulong offset = 0)
	{
		ArgumentNullException.ThrowIfNull(buffer);
		ThrowIfEnded();
		Silk.NET.Vulkan.Buffer handle = ((VulkanRhiBuffer)buffer).Buffer.Handle;
		IndexType type = VulkanRhiTranslation.IndexFormat(format);
		if (_boundIndices.Buffer.Handle == handle.Handle && _boundIndices.Offset == offset
			&& _boundIndices.Format == type)
		{
			return;
		}
		_boundIndices = (handle, offset, type);
		_vk.CmdBindIndexBuffer(_command, handle, offset, type);
	}

	public unsafe void SetViewport(float x, float y, float width, float height, float minDepth = 0f, float maxDepth = 1f)
	{
		ThrowIfEnded();
		// Y is flipped — the negative height the rest of the stack leans on.
		Viewport viewport = new() { X = x, Y = y + height, Width = width, Height = -height, MinDepth = minDepth, MaxDepth = maxDepth };
		_vk.CmdSetViewport(_command, 0, 1, &viewport);
	}

	public unsafe void SetScissor(int x, int y, int width, int height)
	{
		ThrowIfEnded();
		Rect2D scissor = new() { Offset = new Offset2D(x, y), Extent = new Extent2D((uint)width, (uint)height) };
		_vk.CmdSetScissor(_command, 0, 1, &scissor);
	}

	public unsafe void SetBlendConstant(in RhiClearColor color)
	{
		ThrowIfEnded();
		float* constants = stackalloc float[4] { color.R, color.G, color.B, color.A };
		_vk.CmdSetBlendConstants(_command, constants);
	}

	public void Draw(int vertexCount, int instanceCount = 1, int firstVertex = 0, int firstInstance = 0)
	{
		ThrowIfEnded();
		_vk.CmdDraw(_command, (uint)vertexCount, (uint)instanceCount, (uint)firstVertex, (uint)firstInstance);
	}

	public void DrawIndexed(int indexCount, int instanceCount = 1, int firstIndex = 0, int baseVertex = 0, int firstInstance = 0)
	{
		ThrowIfEnded();
		_vk.CmdDrawIndexed(_command, (uint)indexCount, (uint)instanceCount, (uint)firstIndex, baseVertex, (uint)firstInstance);
	}

	public void DrawIndirect(IRhiBuffer arguments, ulong offset)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		ThrowIfEnded();
		_vk.CmdDrawIndirect(_command, ((VulkanRhiBuffer)arguments).Buffer.Handle, offset, 1, 0);
	}

	public void DrawIndexedIndirect(IRhiBuffer arguments, ulong offset)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		ThrowIfEnded();
		_vk.CmdDrawIndexedIndirect(_command, ((VulkanRhiBuffer)arguments).Buffer.Handle, offset, 1, 0);
	}

	public void DrawIndexedIndirect(IRhiBuffer arguments, ulong offset, int drawCount)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		ThrowIfEnded();
		if (drawCount <= 0)
		{
			return;
		}
		// One call over the run, the draws spaced by the 20 bytes of one indexed indirect record.
		_vk.CmdDrawIndexedIndirect(_command, ((VulkanRhiBuffer)arguments).Buffer.Handle,
			offset, (uint)drawCount, 20);
	}

	public void BeginOcclusionQuery(int queryIndex)
	{
		ThrowIfEnded();
		VulkanRhiQuerySet set = _occlusion ?? throw new GraphicsDeviceException(
			"This pass was begun with no occlusion query set.");
		// Not precise: a yes/no answer is what a visibility test wants, and an exact sample
		// count needs a feature not all hardware has.
		_vk.CmdBeginQuery(_command, set.Handle, (uint)queryIndex, QueryControlFlags.None);
		// Only one query is tracked; beginning a second before ending the first loses the first
		// index.
		_activeQuery = queryIndex;
	}

	public void EndOcclusionQuery()
	{
		ThrowIfEnded();
		VulkanRhiQuerySet set = _occlusion ?? throw new GraphicsDeviceException(
			"This pass was begun with no occlusion query set.");
		_vk.CmdEndQuery(_command, set.Handle, (uint)_activeQuery);
	}

	public void PushDebugGroup(string label)
	{
		VulkanPassLabels.Begin(_device.PassLabels, _command, label);
	}

	public void PopDebugGroup()
	{
		VulkanPassLabels.End(_device.PassLabels, _command);
	}

	public void EndPass()
	{
		ThrowIfEnded();
		// Rendering ends before the end timestamp and the transitions, since layout transitions
		// are not recorded inside dynamic rendering.
		_vk.CmdEndRendering(_command);
		_ended = true;
		VulkanRhiTimestamps.End(_vk, _command, _timestamps);
		// Every attachment ends the pass in the general layout, usable by whatever comes next.
		foreach (VulkanRhiTexture attachment in _attachments)
		{
			_device.Transition(_command, attachment, ImageLayout.General);
		}
		VulkanPassLabels.End(_device.PassLabels, _command);
	}

	public void Dispose()
	{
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

	private VulkanRhiPipelineLayout Layout() =>
		_layout ?? throw new GraphicsDeviceException("No pipeline is bound, so there is no layout to bind against.");

	private void ThrowIfEnded()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_ended)
		{
			throw new GraphicsDeviceException("The render pass has already ended.");
		}
	}

	void IRhiRenderPassEncoder.SetBlendConstant(in RhiClearColor color)
		=> SetBlendConstant(in color);
}
