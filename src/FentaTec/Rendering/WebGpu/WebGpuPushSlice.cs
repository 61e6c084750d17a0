using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// A written push block inside the host's dynamic push ring: the bind group whose
/// single slot views the owning buffer, and the block's byte offset within
/// that buffer. The executor binds the group with this offset as the dynamic offset
/// of slot 0, so the shader's block starts exactly at the slice. The address is
/// host-owned; it is not a table reference.
/// </summary>
/// <param name="Group">The bind group exposing the slice's buffer.</param>
/// <param name="Offset">The slice's byte offset within the buffer.</param>
public readonly record struct WebGpuPushSlice(IRhiBindGroup Group, uint Offset);
