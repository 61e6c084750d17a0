/*
 * Records a compute pass onto the owning command encoder's list. SetPipeline binds the root
 * signature and pipeline state, while bind groups and push data go through the shared pass-state
 * base. Before every Dispatch or DispatchIndirect, BeforeDispatch marks the bound groups as used,
 * marks any indirect argument buffer as indirect input, and flushes pending barriers, so the state
 * transitions are recorded ahead of the dispatch command.
 */
using System;
using Silk.NET.Direct3D12;
using FentaTec.Rendering.D3D12.Sync;
using FentaTec.Rendering.Rhi;



namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>A compute pass: bindings and dispatches recorded on the command list.</summary>
internal sealed partial class D3D12RhiComputePassEncoder : D3D12PassState, IRhiComputePassEncoder
{
	private readonly RhiComputePassDescriptor _descriptor;
	private D3D12RhiComputePipeline? _pipeline;
	private bool _ended;

	public D3D12RhiComputePassEncoder(D3D12RhiCommandEncoder owner, in RhiComputePassDescriptor descriptor)
		: base(owner, graphics: false)
	{
		_descriptor = descriptor;
	}

	public unsafe void SetPipeline(IRhiComputePipeline pipeline)
	{
		ArgumentNullException.ThrowIfNull(pipeline);
		var dx = (D3D12RhiComputePipeline)pipeline;
		// Binding the pipeline that is already current records nothing, so repeated calls add no
		// root-signature or pipeline-state commands.
		if (ReferenceEquals(dx, _pipeline))
			return;
		BindRoot(dx);
		List->SetPipelineState(dx.Native);
		_pipeline = dx;
	}

	public void SetBindGroup(int index, IRhiBindGroup group, ReadOnlySpan<uint> dynamicOffsets = default) =>
		BindGroup(index, group, dynamicOffsets);
	public void SetPushData(ReadOnlySpan<byte> data, int offset = 0) => Push(data, offset);

	public unsafe void Dispatch(int x, int y = 1, int z = 1)
	{
		BeforeDispatch(null);
		List->Dispatch((uint)x, (uint)y, (uint)z);
	}

	public unsafe void DispatchIndirect(IRhiBuffer arguments, ulong offset)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		var dx = (D3D12RhiBuffer)arguments;
		BeforeDispatch(dx);
		// The buffer's own Offset is added to the caller's offset; for example, a buffer at Offset
		// 256 with offset 16 reads its arguments from byte 272 of the resource.
		List->ExecuteIndirect(
			Owner.Device.DispatchSignature, 1, dx.Resource, dx.Offset + offset, null, 0);
	}

	public void PushDebugGroup(string label) => Owner.BeginEvent(label);
	public void PopDebugGroup() => Owner.EndEvent();

	public void Dispose() => EndPass();

	private void BeforeDispatch(D3D12RhiBuffer? arguments)
	{
		UseGroups(true);
		if (arguments is not null)
			Owner.Use(arguments, D3D12Use.Indirect);
		Owner.FlushBarriers();
	}
}
