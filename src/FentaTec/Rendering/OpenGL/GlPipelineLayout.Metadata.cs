/*
 * Holds a pipeline layout's push-data size, its per-instance flag and its bind group layouts for
 * the OpenGL backend, taken unchanged from the descriptor.
 */
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

internal sealed partial class GlPipelineLayout : GlObject, IRhiPipelineLayout
{
    public GlPipelineLayout(GlRhiDevice device, RhiPipelineLayoutDescriptor descriptor) : base(device, descriptor.Label)
    {
        PushDataBytes = descriptor.PushDataBytes;
        PushDataPerInstance = descriptor.PushDataPerInstance;
        Groups = descriptor.BindGroupLayouts;
    }

    /// <summary>
    /// Metadata only; a pipeline layout allocates no GL object.
    /// </summary>
    public int PushDataBytes { get; }
    public bool PushDataPerInstance { get; }
    public IReadOnlyList<IRhiBindGroupLayout> Groups { get; }

    /// <summary>
    /// Nothing to release, since no GL object was created for the layout.
    /// </summary>
    protected override void Release(Silk.NET.OpenGL.GL gl)
    {
    }
}
