namespace FentaTec.Rendering.D3D12;

/// <summary>What the device can do, named by the limits that gate it.</summary>
/// <param name="ShaderModel">The highest shader model the device compiles, as <c>(major &lt;&lt; 4) | minor</c>.</param>
/// <param name="RaytracingTier">The DXR tier the device supports.</param>
/// <param name="GpuUploadHeap">Whether the device offers the GPU-upload heap.</param>
/// <param name="TimestampFrequency">Ticks per second on the command queue's timestamp counter.</param>
internal readonly record struct D3D12Capabilities(
    int ShaderModel, int RaytracingTier, bool GpuUploadHeap,
    ulong TimestampFrequency);
