/*
 * Wraps a recorded command list that can be taken out only once. The buffer holds no GL object, so
 * releasing it does nothing.
 */
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

internal sealed class GlCommandBuffer : GlObject, IRhiCommandBuffer
{
    GlCommandList? _commands;

    public GlCommandBuffer(GlRhiDevice device, GlCommandList commands, string label) : base(device, label) =>
        _commands = commands;

    /// <summary>
    /// Hands over the list and clears it, so a second call throws.
    /// </summary>
    public GlCommandList Take()
    {
        GlCommandList? commands = _commands;
        if (commands is null)
            throw new InvalidOperationException($"The command buffer '{Label}' was already submitted.");
        _commands = null;
        return commands;
    }

    protected override void Release(Silk.NET.OpenGL.GL gl)
    {
    }
}
