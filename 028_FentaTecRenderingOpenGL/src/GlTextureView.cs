using Silk.NET.OpenGL;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

internal sealed partial class GlTextureView : GlObject, IRhiTextureView
{
    readonly GlTexture _texture;
    bool _released;

    /// <summary>Sets nearest filtering in place of the default NEAREST_MIPMAP_LINEAR.</summary>
    internal static void NearestByDefault(GL gl, GLEnum target)
    {
        gl.TexParameter(target, GLEnum.TextureMinFilter, (int)GLEnum.Nearest);
        gl.TexParameter(target, GLEnum.TextureMagFilter, (int)GLEnum.Nearest);
    }

    public uint Name { get; private set; }
    public bool Owned { get; }
    public GLEnum Target { get; }
    public GlFormat Gl { get; }
    public bool Layered { get; }
    public int BaseMip { get; }
    public int Levels { get; }
    public int BaseLayer { get; }
    public int Layers { get; }
    public GlTexture GlTexture => _texture;
    public IRhiTexture Texture => _texture;
    public RhiTextureFormat Format { get; }
    public (int Width, int Height) Size
        => (Math.Max(1, _texture.Width >> BaseMip), Math.Max(1, _texture.Height >> BaseMip));

    /// <summary>
    /// Safe to call twice: the texture's Release and the view's own Release both reach here, and
    /// only the first pass acts.
    /// </summary>
    public void ReleaseWith(GL gl)
    {
        if (_released)
            return;
        _released = true;
        // Cached framebuffers using this view are dropped before any texture name is deleted.
        Device.Framebuffers.Forget(this);
        // Only a view with its own GL name deletes it; otherwise the name belongs to the parent
        // texture.
        if (Owned)
        {
            Device.State.ForgetTexture(Name);
            gl.DeleteTexture(Name);
        }
    }

    protected override void Release(GL gl) => ReleaseWith(gl);
}
