using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

/// <summary>
/// A bind-group layout carries no GPU object of its own - it is pure metadata a bind group is built against.
/// </summary>
internal sealed partial class GlBindGroupLayout : GlObject, IRhiBindGroupLayout
{
    public GlBindGroupLayout(GlRhiDevice device, RhiBindGroupLayoutDescriptor descriptor) : base(device, descriptor.Label) =>
        Entries = descriptor.Entries;

    public IReadOnlyList<RhiBindGroupLayoutEntry> Entries { get; }

    /// <summary>
    /// Nothing to free, since the layout never created a GL name.
    /// </summary>
    protected override void Release(Silk.NET.OpenGL.GL gl)
    {
    }
}
