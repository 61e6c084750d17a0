namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>An acceleration structure as seen by the D3D12 backend.</summary>
internal interface ID3D12AccelerationStructureView
{
    /// <summary>
    /// The GPU virtual address of the structure's buffer.
    /// </summary>
    ulong GpuAddress { get; }
}
