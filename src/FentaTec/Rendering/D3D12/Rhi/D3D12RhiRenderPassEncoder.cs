/*
 * Records a render pass onto the owning command encoder's list and tracks the bound pipeline,
 * vertex slots, index buffer and open occlusion query. Index views are recorded as soon as they
 * are set. Vertex views are held until a draw, because their strides come from the pipeline.
 * Before each draw, BeforeDraw marks the bind groups used, marks the vertex and index buffers used
 * once after they change, marks any indirect argument buffer, flushes barriers, and then records
 * any stale vertex views. EndPass resolves multisampled color attachments before handing the pass
 * back to the owner.
 */
using System;
using Silk.NET.Direct3D12;
using Silk.NET.Maths;
using FentaTec.Rendering.D3D12.Sync;
using FentaTec.Rendering.Rhi;



namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// A render pass: bindings and draws are recorded on the command list.
/// Resource states are settled as each bind group, vertex, index or indirect
/// buffer is used.
/// </summary>
internal sealed class D3D12RhiRenderPassEncoder : D3D12PassState, IRhiRenderPassEncoder
{
	private readonly RhiRenderPassDescriptor _descriptor;
	/// <summary>
	/// There are eight vertex slots, each holding a buffer and its byte offset; a null buffer means
	/// the slot is unbound.
	/// </summary>
	private readonly (D3D12RhiBuffer?, ulong)[] _vertexBuffers = new (D3D12RhiBuffer?, ulong)[8];

	private D3D12RhiRenderPipeline? _pipeline;
	private D3D12RhiBuffer? _indexBuffer;
	private ulong _indexOffset;
	private RhiIndexFormat _indexFormat;
	/// <summary>Whether the vertex views must be recorded again before the next draw.</summary>
	private bool _vertexBuffersDirty;
	/// <summary>Whether the vertex and index buffers have been marked used.</summary>
	private bool _inputsUsed;
	private bool _ended;
	/// <summary>
	/// A value of -1 means no occlusion query is open; EndOcclusionQuery acts only when this is
	/// zero or more.
	/// </summary>
	private int _occlusionQuery = -1;

	public D3D12RhiRenderPassEncoder(D3D12RhiCommandEncoder owner, RhiRenderPassDescriptor descriptor)
		: base(owner, graphics: true)
	{
		_descriptor = descriptor;
	}

	public unsafe void SetPipeline(IRhiRenderPipeline pipeline)
	{
		ArgumentNullException.ThrowIfNull(pipeline);
		var dx = (D3D12RhiRenderPipeline)pipeline;
		if (ReferenceEquals(dx, _pipeline))
			return;
		BindRoot(dx);
		List->SetPipelineState(dx.Native);
		List->IASetPrimitiveTopology(dx.Topology);
		// The new pipeline may have different strides, so the vertex views are rebuilt at the next
		// draw.
		_vertexBuffersDirty = true;
		_pipeline = dx;
	}

	public void SetBindGroup(int index, IRhiBindGroup group, ReadOnlySpan<uint> dynamicOffsets = default) =>
		BindGroup(index, group, dynamicOffsets);
	public void SetPushData(ReadOnlySpan<byte> data, int offset = 0) => Push(data, offset);

	public void SetVertexBuffer(int slot, IRhiBuffer buffer, ulong offset = 0)
	{
		ArgumentNullException.ThrowIfNull(buffer);
		var dx = (D3D12RhiBuffer)buffer;
		// Setting the same buffer and offset again changes nothing and skips the barrier work at
		// the next draw.
		if (ReferenceEquals(_vertexBuffers[slot].Item1, dx) && _vertexBuffers[slot].Item2 == offset)
			return;
		_vertexBuffers[slot] = (dx, offset);
		_vertexBuffersDirty = true;
		// Clearing this flag makes the next draw mark every input buffer used again, including the
		// new one.
		_inputsUsed = false;
	}

	public unsafe void SetIndexBuffer(IRhiBuffer buffer, RhiIndexFormat format, ulong offset = 0)
	{
		ArgumentNullException.ThrowIfNull(buffer);
		var dx = (D3D12RhiBuffer)buffer;
		if (ReferenceEquals(dx, _indexBuffer) && offset == _indexOffset && format == _indexFormat)
			return;
		_indexBuffer = dx;
		_indexOffset = offset;
		_indexFormat = format;
		_inputsUsed = false;
		// The view runs from the offset to the end of the buffer; for example, a 1024-byte buffer
		// at offset 256 gives a 768-byte view.
		var view = new IndexBufferView
		{
			BufferLocation = dx.GpuAddress + offset,
			SizeInBytes = (uint)(dx.SizeInBytes - offset),
			Format = D3D12Translation.IndexFormat(format),
		};
		List->IASetIndexBuffer(&view);
	}

	public unsafe void SetViewport(float x, float y, float width, float height, float minDepth = 0, float maxDepth = 1)
	{
		var viewport = new Viewport(x, y, width, height, minDepth, maxDepth);
		List->RSSetViewports(1, &viewport);
	}

	public unsafe void SetScissor(int x, int y, int width, int height)
	{
		// The scissor rectangle is stored as left, top, right and bottom edges; for example, x 10
		// with width 100 gives a right edge of 110.
		var rect = new Box2D<int>(x, y, x + width, y + height);
		List->RSSetScissorRects(1, &rect);
	}

	void IRhiRenderPassEncoder.SetBlendConstant(in RhiClearColor color) => SetBlendConstant(in color);

	public unsafe void SetBlendConstant(in RhiClearColor color)
	{
		var factor = stackalloc float[4];
		factor[0] = color.R;
		factor[1] = color.G;
		factor[2] = color.B;
		factor[3] = color.A;
		List->OMSetBlendFactor(factor);
	}

	public unsafe void Draw(int vertexCount, int instanceCount = 1, int firstVertex = 0, int firstInstance = 0)
	{
		BeforeDraw(null);
		List->DrawInstanced((uint)vertexCount, (uint)instanceCount, (uint)firstVertex, (uint)firstInstance);
	}

	public unsafe void DrawIndexed(int indexCount, int instanceCount = 1, int firstIndex = 0, int baseVertex = 0,
		int firstInstance = 0)
	{
		BeforeDraw(null);
		List->DrawIndexedInstanced(
			(uint)indexCount, (uint)instanceCount, (uint)firstIndex, baseVertex, (uint)firstInstance);
	}

	public unsafe void DrawIndirect(IRhiBuffer arguments, ulong offset)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		var dx = (D3D12RhiBuffer)arguments;
		BeforeDraw(dx);
		List->ExecuteIndirect(Owner.Device.DrawSignature, 1, dx.Resource, dx.Offset + offset, null, 0);
	}

	public unsafe void DrawIndexedIndirect(IRhiBuffer arguments, ulong offset)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		var dx = (D3D12RhiBuffer)arguments;
		BeforeDraw(dx);
		List->ExecuteIndirect(
			Owner.Device.DrawIndexedSignature, 1, dx.Resource, dx.Offset + offset, null, 0);
	}

	public unsafe void DrawIndexedIndirect(IRhiBuffer arguments, ulong offset, int drawCount)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		// A draw count of zero or less records nothing, not even a barrier flush.
		if (drawCount <= 0)
			return;
		var dx = (D3D12RhiBuffer)arguments;
		BeforeDraw(dx);
		List->ExecuteIndirect(
			Owner.Device.DrawIndexedSignature, (uint)drawCount, dx.Resource, dx.Offset + offset, null, 0);
	}

	public unsafe void BeginOcclusionQuery(int queryIndex)
	{
		var sets = _descriptor.OcclusionQuerySet as D3D12RhiQuerySet;
		if (sets is null)
			throw new InvalidOperationException("The pass was begun with no occlusion query set.");
		_occlusionQuery = queryIndex;
		List->BeginQuery(sets.Heap, QueryType.Occlusion, (uint)queryIndex);
	}

	public unsafe void EndOcclusionQuery()
	{
		var sets = _descriptor.OcclusionQuerySet as D3D12RhiQuerySet;
		// Ending a query when none is open, or when the pass has no query set, does nothing.
		if (sets is not null && _occlusionQuery >= 0)
		{
			List->EndQuery(sets.Heap, QueryType.Occlusion, (uint)_occlusionQuery);
			_occlusionQuery = -1;
		}
	}

	public void PushDebugGroup(string label) => Owner.BeginEvent(label);
	public void PopDebugGroup() => Owner.EndEvent();

	/// <summary>Ends the pass, resolving any multisampled color attachments.</summary>
	public unsafe void EndPass()
	{
		// The guard lets Dispose follow an explicit EndPass without resolving or ending the pass
		// twice.
		if (_ended)
			return;
		_ended = true;
		foreach (var attachment in _descriptor.ColorAttachments)
		{
			var source = ((D3D12RhiTextureView)attachment.View).Owner;
			// Only attachments with a D3D12 resolve target are resolved. The source and target
			// move to their resolve states, and the barriers are flushed before ResolveSubresource
			// copies subresource 0 into subresource 0.
			if (attachment.ResolveTarget is D3D12RhiTextureView target)
			{
				Owner.Use(source, D3D12Use.ResolveSource);
				Owner.Use(target.Owner, D3D12Use.ResolveDest);
				Owner.FlushBarriers();
				List->ResolveSubresource(
					target.Owner.Resource, 0, source.Resource, 0, D3D12Translation.ViewFormat(target.Format));
			}
		}
		// The owner's EndPass runs only after every resolve has been recorded.
		Owner.EndPass(_descriptor.Timestamps);
	}

	public void Dispose() => EndPass();

	private void BeforeDraw(D3D12RhiBuffer? arguments)
	{
		UseGroups(false);
		if (!_inputsUsed)
		{
			// All eight slots are checked, not just the ones the pipeline reads, so every bound
			// buffer is moved to the vertex state.
			foreach (var (buffer, _) in _vertexBuffers)
				if (buffer is not null)
					Owner.Use(buffer, D3D12Use.Vertex);
			if (_indexBuffer is not null)
				Owner.Use(_indexBuffer, D3D12Use.Index);
			_inputsUsed = true;
		}
		if (arguments is not null)
			Owner.Use(arguments, D3D12Use.Indirect);
		// Barriers are flushed before the vertex views and the draw are recorded, so the buffers
		// are already in their required states when the GPU reads them.
		Owner.FlushBarriers();
		FlushVertexBuffers();
	}

	/// <summary>
	/// Records any changed vertex views. Deferred until a draw, because the
	/// strides come from the pipeline and the slots may not have been bound in
	/// order.
	/// </summary>
	private unsafe void FlushVertexBuffers()
	{
		// Without a pipeline there are no strides, so the dirty flag stays set and the views are
		// recorded at the first draw after a pipeline is bound.
		if (!_vertexBuffersDirty || _pipeline is null)
			return;
		_vertexBuffersDirty = false;
		var strides = _pipeline.Strides;
		// Only as many slots as the pipeline has strides are recorded, capped at eight; for
		// example, a pipeline with three strides records slots 0 to 2.
		var count = Math.Min(strides.Length, _vertexBuffers.Length);
		if (count == 0)
			return;
		var views = stackalloc VertexBufferView[count];
		for (var i = 0; i < count; i++)
		{
			var (buffer, offset) = _vertexBuffers[i];
			// An unbound slot within the recorded range gets an empty default view.
			views[i] = buffer is null
				? default
				: new VertexBufferView
				{
					BufferLocation = buffer.GpuAddress + offset,
					SizeInBytes = (uint)(buffer.SizeInBytes - offset),
					StrideInBytes = (uint)strides[i],
				};
		}
		List->IASetVertexBuffers(0, (uint)count, views);
	}
}
