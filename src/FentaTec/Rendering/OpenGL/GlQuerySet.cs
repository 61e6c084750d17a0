/*
 * Holds a fixed number of GL query names, generated on the render thread and deleted on release.
 * It also keeps one flag per query.
 */
using Silk.NET.OpenGL;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

internal sealed class GlQuerySet : GlObject, IRhiQuerySet
{
    bool[] _written;

    public GlQuerySet(GlRhiDevice device, in RhiQuerySetDescriptor descriptor) : base(device, descriptor.Label)
    {
        Type = descriptor.Type;
        Count = descriptor.Count;
        Names = new uint[descriptor.Count];
        device.Thread.Run(() => device.Gl.GenQueries(Names));
    }

    public RhiQueryType Type { get; }
    public int Count { get; }
    public uint[] Names { get; }
    /// <summary>
    /// The flag array is created on first read, with one false flag per query.
    /// </summary>
    public bool[] Written => _written ??= new bool[Count];

    protected override void Release(GL gl) => gl.DeleteQueries(Names);
}
