namespace FentaTec.Rendering;

/// <summary>
/// Which concrete <see cref="IRenderDevice"/> a frame is served by.
/// </summary>
public enum RendererBackend
{
    /// <summary>
    /// Auto leaves the choice of concrete backend to selection logic.
    /// </summary>
    Auto = 0,

    /// <summary>The sole native Windows renderer: GPU-resident indirect work, DXIL
    /// through DXC, a real descriptor and resource-barrier API.</summary>
    D3D12 = 1,

    Vulkan = 2,

    WebGpu = 3,

    OpenGL = 4,
}
