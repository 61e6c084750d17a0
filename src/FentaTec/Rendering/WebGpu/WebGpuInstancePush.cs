using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// A written instance block in the indirect path: the bind group that exposes its
/// chunk buffer at the instance dynamic-offset slot, and the block's slot within the
/// chunk. Offsetting that single-slot group by <c>Slot × stride</c> points the draw at
/// the block, so one group serves the whole chunk.
/// </summary>
/// <param name="Group">The chunk's bind group.</param>
/// <param name="Slot">The block's ordinal within the chunk.</param>
public readonly record struct WebGpuInstancePush(IRhiBindGroup Group, uint Slot);
