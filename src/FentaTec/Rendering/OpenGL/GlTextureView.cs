using Silk.NET.OpenGL;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

internal sealed partial class GlTextureView : GlObject, IRhiTextureView
{
    readonly GlTexture _texture;
    bool _released;

    /// <summary>
    /// Zero mip and layer counts mean the rest of the texture, and an undefined format the texture's own. A view that
    /// covers the whole texture as it was made shares the texture's name; any other gets a name of its own through
    /// <c>glTextureView</c>.
    /// </summary>
    public GlTextureView(GlRhiDevice device, GlTexture texture, in RhiTextureViewDescriptor descriptor)
        : base(device, string.IsNullOrEmpty(descriptor.Label) ? texture.Label : descriptor.Label)
    {
        _texture = texture;
        Format = descriptor.Format == RhiTextureFormat.Undefined ? texture.Format : descriptor.Format;
        Gl = Format == texture.Format ? texture.Gl : GlTranslation.Format(Format);
        BaseMip = descriptor.BaseMipLevel;
        Levels = descriptor.MipLevelCount > 0 ? descriptor.MipLevelCount : texture.MipLevelCount - BaseMip;
        BaseLayer = descriptor.BaseArrayLayer;
        Layers = descriptor.ArrayLayerCount > 0 ? descriptor.ArrayLayerCount : texture.DepthOrArrayLayers - BaseLayer;
        // The same order of arms as the texture's own target, so a whole-texture view lands on the texture's target.
        Target = descriptor.Dimension switch
        {
            RhiTextureViewDimension.Texture3D => GLEnum.Texture3D,
            _ when texture.SampleCount > 1 => GLEnum.Texture2DMultisample,
            RhiTextureViewDimension.Cube => GLEnum.TextureCubeMap,
            RhiTextureViewDimension.Texture2DArray => GLEnum.Texture2DArray,
            _ when Layers > 1 => GLEnum.Texture2DArray,
            _ => GLEnum.Texture2D
        };
        Layered = Target is GLEnum.Texture2DArray or GLEnum.Texture3D or GLEnum.TextureCubeMap;
        Owned = Target != texture.Target || Format != texture.Format || BaseMip != 0 ||
                Levels != texture.MipLevelCount || BaseLayer != 0 || Layers != texture.DepthOrArrayLayers;
        device.Thread.Run(() =>
        {
            GL gl = device.Gl;
            if (!Owned)
            {
                Name = texture.Name;
                return;
            }

            // A view's name must never have been bound before glTextureView gives it its storage.
            Name = gl.GenTexture();
            // A 3D texture has no layers to choose from: its view takes the one "layer" GL counts it as.
            gl.TextureView(Name, Target, texture.Name, Gl.Internal, (uint)BaseMip, (uint)Levels,
                Target == GLEnum.Texture3D ? 0u : (uint)BaseLayer, Target == GLEnum.Texture3D ? 1u : (uint)Layers);
            if (Target != GLEnum.Texture2DMultisample)
            {
                device.BindForEdit(Target, Name);
                NearestByDefault(gl, Target);
            }

            device.Label(GLEnum.Texture, Name, Label);
        });
    }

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
