namespace FentaTec.Rendering.Rhi.Push;

/// <summary>
/// A pass's handle on its per-draw push data: one group's chunk and a byte offset within it.
/// </summary>
/// <param name="Group">The bind group carrying the push data.</param>
/// <param name="Offset">Byte offset of the push data's first byte within the group's chunk.</param>
public readonly record struct RhiPushSlice(IRhiBindGroup Group, uint Offset);
