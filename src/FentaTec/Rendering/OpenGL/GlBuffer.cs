using Silk.NET.OpenGL;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

/// <summary>One GL buffer object &#x2014; the single place a name is created, which binding names the buffer's target on.</summary>
/// <remarks>
/// <para>
/// The target is not the buffer's: it is named at the bind, because a buffer has no target until it is bound to one and
/// the state cache must record exactly that.
/// </para>
/// <para>
/// The initial size is padded to at least four bytes only to have something to create; the <i>logical</i> size is the
/// descriptor's.
/// </para>
/// </remarks>
internal sealed class GlBuffer : GlObject, IRhiBuffer
{
    public uint Name { get; private set; }
    public ulong SizeInBytes { get; }
    public RhiBufferUsage Usage { get; }

    public unsafe GlBuffer(GlRhiDevice device, in RhiBufferDescriptor descriptor) : base(device, descriptor.Label)
    {
        SizeInBytes = descriptor.SizeInBytes;
        Usage = descriptor.Usage;

        // Buffers mapped for reading get StreamRead and all others DynamicDraw; this is only a hint,
        // and usage is not restricted by it.
        var hint = (descriptor.Usage & RhiBufferUsage.MapRead) != 0 ? GLEnum.StreamRead : GLEnum.DynamicDraw;
        // Zero-sized descriptors still get a four-byte store, while SizeInBytes stays the
        // descriptor's value.
        var size = Math.Max(4ul, descriptor.SizeInBytes);
        device.Thread.Run(() =>
        {
            GL gl = device.Gl;
            Name = gl.GenBuffer();
            // The copy-write target is used only to allocate storage; the buffer has no fixed
            // target, and later binds say which one they use.
            gl.BindBuffer(GLEnum.CopyWriteBuffer, Name);
            gl.BufferData(GLEnum.CopyWriteBuffer, (nuint)size, null, hint);
            device.Label(GLEnum.Buffer, Name, Label);
        });
    }

    protected override void Release(GL gl)
    {
        // The cache forgets the name before deletion so a recycled buffer name is not taken as
        // already bound.
        Device.State.ForgetBuffer(Name);
        gl.DeleteBuffer(Name);
    }
}
