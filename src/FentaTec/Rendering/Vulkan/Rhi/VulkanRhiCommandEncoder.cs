/*
 * Records copies, clears, query resolves, acceleration-structure builds and the opening of render
 * and compute passes into one Vulkan command buffer, then hands it off as a finished command
 * buffer. Before each copy, clear, resolve or pass, a full memory barrier is recorded so the new
 * work sees what earlier work wrote. Texture work moves images through the device's Transition
 * into the layout the command needs and back to General afterwards. The pass encoders it returns
 * record into the same command buffer. Buffers filled by copies and query resolves are collected
 * and handed to the finished command buffer. After Finish or Dispose, each recording method and
 * Finish itself throw.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Vulkan.Interop;
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Rhi;

internal sealed class VulkanRhiCommandEncoder : IRhiCommandEncoder
{
	private readonly VulkanRhiDevice _device;
	private readonly Vk _vk;
	private readonly CommandBuffer _command;
	/// <summary>
	/// Buffers written by CopyBufferToBuffer, CopyTextureToBuffer and ResolveQuerySet; duplicates
	/// are kept. ClearBuffer does not add here.
	/// </summary>
	private readonly List<VulkanRhiBuffer> _written = [];
	/// <summary>
	/// Set by Finish and checked, together with _disposed, by ThrowIfFinished.
	/// </summary>
	private bool _finished;
	private bool _disposed;

	/// <summary>
	/// The command buffer must already be recording: nothing here begins it, and Finish ends it
	/// with vkEndCommandBuffer.
	/// </summary>
	public VulkanRhiCommandEncoder(VulkanRhiDevice device, Vk vk, CommandBuffer command, string label)
	{
		_device = device;
		_vk = vk;
		_command = command;
		Label = label;
	}

	public string Label { get; }

	/// <summary>
	/// The recorded command buffer, for an <see cref="IRhiExternalEncoder"/> that records into it
	/// between this class's own work.
	/// </summary>
	internal CommandBuffer Command => _command;

	/// <summary>
	/// Opens dynamic rendering over the descriptor's attachments, each moved into its attachment
	/// layout first, with the viewport and scissor covering the whole target.
	/// </summary>
	public unsafe IRhiRenderPassEncoder BeginRenderPass(RhiRenderPassDescriptor descriptor)
	{
		ArgumentNullException.ThrowIfNull(descriptor);
		ThrowIfFinished();
		// The pass is opened with CmdBeginRendering, the dynamic-rendering entry point, so this
		// check comes before anything is recorded.
		_device.RequireDynamicRendering();
		// Orders the pass after earlier copies and clears in this command buffer, so its
		// attachments and inputs hold their results.
		Barrier();
		_device.Device.Checkpoint(_command, VulkanCheckpointMarkers.Label(descriptor.Label));
		// The debug label and the timestamps begun here are closed by the pass encoder's EndPass.
		VulkanPassLabels.Begin(_device.PassLabels, _command, descriptor.Label);
		VulkanRhiTimestamps.Begin(_vk, _command, descriptor.Timestamps);

		// Queries are reset outside rendering, before the pass that begins them.
		VulkanRhiQuerySet? occlusion = (VulkanRhiQuerySet?)descriptor.OcclusionQuerySet;
		if (occlusion is { NeedsReset: true })
		{
			// The reset covers the whole pool, queries 0 through Count - 1, and must be recorded
			// here because CmdResetQueryPool is not allowed inside rendering.
			_vk.CmdResetQueryPool(_command, occlusion.Handle, 0, (uint)occlusion.Count);
			occlusion.NeedsReset = false;
		}

		// Every texture transitioned for the pass goes in this list, so the pass encoder's EndPass
		// can move each back to General.
		List<VulkanRhiTexture> attachments = [];
		RenderingAttachmentInfo[] colors = new RenderingAttachmentInfo[descriptor.ColorAttachments.Count];
		// Both start at int.MaxValue and shrink to the smallest attachment, so the render area
		// fits every one. For example, a 1920x1080 color target with a 1280x720 depth target gives
		// 1280x720. Resolve targets are not counted.
		int width = int.MaxValue;
		int height = int.MaxValue;
		for (int i = 0; i < colors.Length; i++)
		{
			RhiColorAttachment color = descriptor.ColorAttachments[i];
			VulkanRhiTextureView view = (VulkanRhiTextureView)color.View;
			_device.Transition(_command, view.Owner, ImageLayout.ColorAttachmentOptimal);
			attachments.Add(view.Owner);
			width = Math.Min(width, view.Owner.Width);
			height = Math.Min(height, view.Owner.Height);
			colors[i] = new RenderingAttachmentInfo
			{
				SType = StructureType.RenderingAttachmentInfo,
				ImageView = view.Handle,
				ImageLayout = ImageLayout.ColorAttachmentOptimal,
				LoadOp = VulkanRhiTranslation.LoadOp(color.Load),
				StoreOp = VulkanRhiTranslation.StoreOp(color.Store),
				ClearValue = new ClearValue(new ClearColorValue(color.ClearValue.R, color.ClearValue.G,
					color.ClearValue.B, color.ClearValue.A)),
			};
			// A multisampled color attachment is averaged into the resolve target when rendering
			// ends; the resolve target is transitioned and listed like any other attachment.
			if (color.ResolveTarget is VulkanRhiTextureView resolve)
			{
				_device.Transition(_command, resolve.Owner, ImageLayout.ColorAttachmentOptimal);
				attachments.Add(resolve.Owner);
				colors[i].ResolveMode = ResolveModeFlags.AverageBit;
				colors[i].ResolveImageView = resolve.Handle;
				colors[i].ResolveImageLayout = ImageLayout.ColorAttachmentOptimal;
			}
		}

		RenderingAttachmentInfo depth = default;
		bool hasDepth = descriptor.DepthAttachment is not null;
		bool hasStencil = false;
		if (descriptor.DepthAttachment is { } depthAttachment)
		{
			VulkanRhiTextureView view = (VulkanRhiTextureView)depthAttachment.View;
			// For a format with a stencil part, the same attachment info is passed as the stencil
			// attachment too, so stencil shares the depth load and store ops and clears to 0.
			hasStencil = view.Owner.Format.HasStencil();
			// A read-only depth attachment is bound in the read-only layout, so it can also be
			// sampled in the same pass.
			ImageLayout layout = depthAttachment.DepthReadOnly
				? ImageLayout.DepthStencilReadOnlyOptimal
				: ImageLayout.DepthStencilAttachmentOptimal;
			_device.Transition(_command, view.Owner, layout);
			attachments.Add(view.Owner);
			width = Math.Min(width, view.Owner.Width);
			height = Math.Min(height, view.Owner.Height);
			depth = new RenderingAttachmentInfo
			{
				SType = StructureType.RenderingAttachmentInfo,
				ImageView = view.Handle,
				ImageLayout = layout,
				LoadOp = VulkanRhiTranslation.LoadOp(depthAttachment.DepthLoad),
				StoreOp = VulkanRhiTranslation.StoreOp(depthAttachment.DepthStore),
				ClearValue = new ClearValue(depthStencil: new ClearDepthStencilValue(depthAttachment.DepthClearValue, 0)),
			};
		}

		// A pass with no attachment at all has no area to render.
		if (width == int.MaxValue)
		{
			// CmdBeginRendering then gets a 0x0 area, and the viewport and scissor set below are
			// empty too.
			width = 0;
			height = 0;
		}

		// Pins the color array while CmdBeginRendering reads it through the pointer; depth is a
		// local, so its address is fixed already.
		fixed (RenderingAttachmentInfo* colorsPtr = colors)
		{
			RenderingInfo rendering = new()
			{
				SType = StructureType.RenderingInfo,
				RenderArea = new Rect2D(new Offset2D(0, 0), new Extent2D((uint)width, (uint)height)),
				LayerCount = 1,
				ColorAttachmentCount = (uint)colors.Length,
				PColorAttachments = colorsPtr,
				PDepthAttachment = hasDepth ? &depth : null,
				PStencilAttachment = hasStencil ? &depth : null,
			};
			_vk.CmdBeginRendering(_command, &rendering);
		}

		// The pass encoder gets the attachment list and occlusion set; its SetViewport records a
		// negative-height viewport, flipping Y over the full area.
		VulkanRhiRenderPassEncoder pass = new(_device, _vk, _command, attachments, occlusion, descriptor.Timestamps);
		pass.SetViewport(0, 0, width, height);
		pass.SetScissor(0, 0, width, height);
		return pass;
	}

	/// <summary>
	/// No transitions happen here: a compute pass moves the textures of each bind group to General
	/// when that group is bound.
	/// </summary>
	public IRhiComputePassEncoder BeginComputePass(in RhiComputePassDescriptor descriptor = default)
	{
		ThrowIfFinished();
		Barrier();
		_device.Device.Checkpoint(_command, VulkanCheckpointMarkers.Label(descriptor.Label));
		VulkanPassLabels.Begin(_device.PassLabels, _command, descriptor.Label);
		VulkanRhiTimestamps.Begin(_vk, _command, descriptor.Timestamps);
		return new VulkanRhiComputePassEncoder(_device, _vk, _command, descriptor.Timestamps);
	}

	public unsafe void CopyBufferToBuffer(IRhiBuffer source, ulong sourceOffset, IRhiBuffer destination,
		ulong destinationOffset, ulong sizeInBytes)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(destination);
		ThrowIfFinished();
		Barrier();
		// The cast throws InvalidCastException for a buffer that is not a VulkanRhiBuffer, before
		// any copy is recorded.
		_written.Add((VulkanRhiBuffer)destination);
		BufferCopy region = new() { SrcOffset = sourceOffset, DstOffset = destinationOffset, Size = sizeInBytes };
		_vk.CmdCopyBuffer(_command, ((VulkanRhiBuffer)source).Buffer.Handle,
			((VulkanRhiBuffer)destination).Buffer.Handle, 1, &region);
	}

	public unsafe void CopyBufferToTexture(in RhiBufferTextureCopy source, in RhiTextureRegion destination,
		in RhiExtent3D size)
	{
		ThrowIfFinished();
		Barrier();
		VulkanRhiTexture texture = (VulkanRhiTexture)destination.Texture;
		// The texture ends in General, so later work needs no knowledge of the copy's temporary
		// layout.
		_device.Transition(_command, texture, ImageLayout.TransferDstOptimal);
		BufferImageCopy region = Copy(in source, in destination, in size, texture);
		_vk.CmdCopyBufferToImage(_command, ((VulkanRhiBuffer)source.Buffer).Buffer.Handle, texture.Image,
			ImageLayout.TransferDstOptimal, 1, &region);
		_device.Transition(_command, texture, ImageLayout.General);
	}

	public unsafe void CopyTextureToBuffer(in RhiTextureRegion source, in RhiBufferTextureCopy destination,
		in RhiExtent3D size)
	{
		ThrowIfFinished();
		Barrier();
		_written.Add((VulkanRhiBuffer)destination.Buffer);
		VulkanRhiTexture texture = (VulkanRhiTexture)source.Texture;
		_device.Transition(_command, texture, ImageLayout.TransferSrcOptimal);
		// Copy takes the buffer side first and the texture region second, so the arguments here
		// come in the reverse order of this method's own parameters.
		BufferImageCopy region = Copy(in destination, in source, in size, texture);
		_vk.CmdCopyImageToBuffer(_command, texture.Image, ImageLayout.TransferSrcOptimal,
			((VulkanRhiBuffer)destination.Buffer).Buffer.Handle, 1, &region);
		_device.Transition(_command, texture, ImageLayout.General);
	}

	public unsafe void CopyTextureToTexture(in RhiTextureRegion source, in RhiTextureRegion destination,
		in RhiExtent3D size)
	{
		ThrowIfFinished();
		Barrier();
		VulkanRhiTexture sourceTexture = (VulkanRhiTexture)source.Texture;
		VulkanRhiTexture destinationTexture = (VulkanRhiTexture)destination.Texture;
		// Both transitions come before the copy; with the same texture on both sides it uses the
		// general layout for both.
		bool same = ReferenceEquals(sourceTexture, destinationTexture);
		// Transition works on the whole texture, so one texture cannot be both a transfer source
		// and a transfer destination; General is allowed for both roles.
		ImageLayout sourceLayout = same ? ImageLayout.General : ImageLayout.TransferSrcOptimal;
		ImageLayout destinationLayout = same ? ImageLayout.General : ImageLayout.TransferDstOptimal;
		_device.Transition(_command, sourceTexture, sourceLayout);
		_device.Transition(_command, destinationTexture, destinationLayout);
		// Only a 3D texture on either side copies DepthOrArrayLayers slices of depth; otherwise
		// depth is 1, and the layer count comes from Layers.
		ImageCopy region = new()
		{
			SrcSubresource = Layers(sourceTexture, in source, in size),
			SrcOffset = new Offset3D(source.Origin.X, source.Origin.Y, 0),
			DstSubresource = Layers(destinationTexture, in destination, in size),
			DstOffset = new Offset3D(destination.Origin.X, destination.Origin.Y, 0),
			Extent = new Extent3D((uint)size.Width, (uint)size.Height,
				(uint)(sourceTexture.Dimension == RhiTextureViewDimension.Texture3D
					|| destinationTexture.Dimension == RhiTextureViewDimension.Texture3D
					? size.DepthOrArrayLayers
					: 1)),
		};
		_vk.CmdCopyImage(_command, sourceTexture.Image, sourceLayout,
			destinationTexture.Image, destinationLayout, 1, &region);
		// Both textures return to General; when they are the same texture the second transition
		// finds it already there.
		_device.Transition(_command, sourceTexture, ImageLayout.General);
		_device.Transition(_command, destinationTexture, ImageLayout.General);
	}

	public void ClearBuffer(IRhiBuffer buffer, ulong offset = 0UL, ulong sizeInBytes = 0UL)
	{
		ArgumentNullException.ThrowIfNull(buffer);
		ThrowIfFinished();
		Barrier();
		// A size of zero clears from the offset to the end of the buffer.
		ulong size = sizeInBytes > 0 ? sizeInBytes : buffer.SizeInBytes - offset;
		_vk.CmdFillBuffer(_command, ((VulkanRhiBuffer)buffer).Buffer.Handle, offset, size, 0);
	}

	public void ResolveQuerySet(IRhiQuerySet querySet, int firstQuery, int queryCount,
		IRhiBuffer destination, ulong destinationOffset)
	{
		ArgumentNullException.ThrowIfNull(querySet);
		ArgumentNullException.ThrowIfNull(destination);
		ThrowIfFinished();
		Barrier();
		_written.Add((VulkanRhiBuffer)destination);
		// Each result is written as one 64-bit value with an 8-byte stride, so query firstQuery +
		// k lands at destinationOffset + 8k.
		_vk.CmdCopyQueryPoolResults(_command, ((VulkanRhiQuerySet)querySet).Handle,
			(uint)firstQuery, (uint)queryCount, ((VulkanRhiBuffer)destination).Buffer.Handle,
			destinationOffset, 8, QueryResultFlags.Result64Bit);

		// A timestamp query has to be reset before it is used again; Vulkan leaves that to the
		// application.
		if (querySet is VulkanRhiQuerySet pool && pool.Type == RhiQueryType.Timestamp)
		{
			pool.NeedsReset = true;
		}
	}

	public IRhiCommandBuffer Finish(string label = "")
	{
		ThrowIfFinished();
		VkCheck.Ok(_vk.EndCommandBuffer(_command), "vkEndCommandBuffer");
		// The command buffer keeps its own copy of the buffers written.
		_finished = true;
		// An empty label falls back to the encoder's own Label. The list is copied, so the command
		// buffer's record does not change if this encoder's list does.
		return new VulkanRhiCommandBuffer(_command, label.Length > 0 ? label : Label, [.. _written]);
	}

	public void Dispose()
	{
		// Only marks the encoder, so later calls throw; the command buffer is neither ended nor
		// freed here.
		_disposed = true;
	}

	public unsafe void BuildAccelerationStructures(ReadOnlySpan<RhiBottomLevelBuild> bottomLevel,
		RhiTopLevelBuild? topLevel, RhiTimestampWrites? timestamps = null)
	{
		ThrowIfFinished();
		// A device with no acceleration-structure support makes this throw before anything is
		// recorded.
		VulkanRhiAccelerationStructures structures = _device.VulkanAccelerationStructures
			?? throw new NotSupportedException("This device builds no acceleration structures.");
		_device.Device.Checkpoint(_command, VulkanCheckpointMarkers.Label(
			topLevel is null ? "acceleration structure builds" : "acceleration structure builds, top level"));
		// The timestamps wrap only the builds that RecordBuilds records between them.
		VulkanRhiTimestamps.Begin(_vk, _command, timestamps);
		structures.RecordBuilds(_command, bottomLevel, topLevel);
		VulkanRhiTimestamps.End(_vk, _command, timestamps);
	}

	/// <summary>
	/// Records a barrier, so the work an <see cref="IRhiExternalEncoder"/> records over the raw
	/// command buffer sees what this class wrote.
	/// </summary>
	internal void ExternalBarrier(string label)
	{
		// The checkpoint follows the barrier, so its label marks where the external work begins.
		ThrowIfFinished();
		Barrier();
		_device.Device.Checkpoint(_command, VulkanCheckpointMarkers.Label(label));
	}

	/// <summary>
	/// A full memory barrier between the commands recorded here, which Vulkan otherwise lets overlap.
	/// </summary>
	private unsafe void Barrier()
	{
		// Every write by any earlier command is made visible to every read and write by any later
		// one, across all pipeline stages.
		MemoryBarrier barrier = new()
		{
			SType = StructureType.MemoryBarrier,
			SrcAccessMask = AccessFlags.AccessMemoryWriteBit,
			DstAccessMask = AccessFlags.AccessMemoryReadBit | AccessFlags.AccessMemoryWriteBit,
		};
		_vk.CmdPipelineBarrier(_command, PipelineStageFlags.AllCommandsBit, PipelineStageFlags.AllCommandsBit,
			0, 1, &barrier, 0, null, 0, null);
	}

	private static BufferImageCopy Copy(in RhiBufferTextureCopy buffer, in RhiTextureRegion region,
		in RhiExtent3D size, VulkanRhiTexture texture)
	{
		// BufferRowLength is in texels, and 0 means rows are packed tightly. For example, with
		// 4-byte texels, a width of 100 and 512 bytes per row, 512 is not 400, so rowLength is
		// 128. A format with no per-texel size is treated as tightly packed.
		int texel = texture.Format.BytesPerTexel();
		uint rowLength = texel > 0 && buffer.BytesPerRow != size.Width * texel
			? (uint)(buffer.BytesPerRow / texel)
			: 0; // tightly packed — the buffer's rows are as wide as the region
		return new BufferImageCopy
		{
			BufferOffset = buffer.Offset,
			BufferRowLength = rowLength,
			BufferImageHeight = 0, // tightly packed along depth too
			ImageSubresource = Layers(texture, in region, in size),
			ImageOffset = new Offset3D(region.Origin.X, region.Origin.Y, 0),
			ImageExtent = new Extent3D((uint)size.Width, (uint)size.Height,
				(uint)(texture.Dimension == RhiTextureViewDimension.Texture3D
					? size.DepthOrArrayLayers
					: 1)),
		};
	}

	/// <summary>
	/// Covers one layer at the region's mip. The array layer comes from Origin.Z except on a 3D
	/// texture.
	/// </summary>
	private static ImageSubresourceLayers Layers(VulkanRhiTexture texture, in RhiTextureRegion region) => new()
	{
		AspectMask = texture.Aspects,
		MipLevel = (uint)region.MipLevel,
		BaseArrayLayer = texture.Dimension == RhiTextureViewDimension.Texture3D
			? 0 // a 3D texture's depth is its extent, not a layer
			: (uint)region.Origin.Z,
		LayerCount = 1,
	};

	/// <summary>
	/// On a non-3D texture DepthOrArrayLayers is a layer count: origin Z 2 with 3 layers copies
	/// layers 2, 3 and 4. A 3D texture keeps one layer and takes its depth in the extent.
	/// </summary>
	private static ImageSubresourceLayers Layers(VulkanRhiTexture texture, in RhiTextureRegion region,
		in RhiExtent3D size)
	{
		ImageSubresourceLayers layers = Layers(texture, in region);
		if (texture.Dimension != RhiTextureViewDimension.Texture3D)
		{
			layers.LayerCount = (uint)size.DepthOrArrayLayers;
		}
		return layers;
	}

	/// <summary>
	/// The disposed check comes first, so an encoder that was both finished and disposed throws
	/// ObjectDisposedException.
	/// </summary>
	private void ThrowIfFinished()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_finished)
		{
			throw new GraphicsDeviceException($"The encoder '{Label}' has already been finished.");
		}
	}

	/// <summary>
	/// The explicit interface members forward to the public methods, which carry the default
	/// arguments.
	/// </summary>
	IRhiComputePassEncoder IRhiCommandEncoder.BeginComputePass(in RhiComputePassDescriptor descriptor)
		=> BeginComputePass(in descriptor);

	void IRhiCommandEncoder.CopyBufferToTexture(in RhiBufferTextureCopy source,
		in RhiTextureRegion destination, in RhiExtent3D size)
		=> CopyBufferToTexture(in source, in destination, in size);

	void IRhiCommandEncoder.CopyTextureToBuffer(in RhiTextureRegion source,
		in RhiBufferTextureCopy destination, in RhiExtent3D size)
		=> CopyTextureToBuffer(in source, in destination, in size);

	void IRhiCommandEncoder.CopyTextureToTexture(in RhiTextureRegion source,
		in RhiTextureRegion destination, in RhiExtent3D size)
		=> CopyTextureToTexture(in source, in destination, in size);
}
