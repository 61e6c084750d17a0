using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

internal sealed partial class GlPipelineLayout : GlObject, IRhiPipelineLayout
{
    /// <summary>
    /// Metadata only; a pipeline layout allocates no GL object.
    /// </summary>
    public int PushDataBytes { get; }
    public bool PushDataPerInstance { get; }
    public IReadOnlyList<IRhiBindGroupLayout> Groups { get; }

    protected override void Release(Silk.NET.OpenGL.GL gl)
    {
    }
}
