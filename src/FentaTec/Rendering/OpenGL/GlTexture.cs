/*
 * Allocates immutable GL texture storage on the render thread, choosing the target from dimension,
 * sample count and layer count. It also creates a default view over the whole texture. Every view
 * made through it is kept in a list. Release frees those views before forgetting and deleting its
 * own name.
 */
using Silk.NET.OpenGL;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

internal sealed class GlTexture : GlObject, IRhiTexture
{
    readonly List<GlTextureView> _views = new();

    public GlTexture(GlRhiDevice device, in RhiTextureDescriptor descriptor) : base(device, descriptor.Label)
    {
        Width = descriptor.Width;
        Height = descriptor.Height;
        // Counts below 1 are raised to 1, so a descriptor with 0 mip levels gets one level.
        DepthOrArrayLayers = Math.Max(1, descriptor.DepthOrArrayLayers);
        MipLevelCount = Math.Max(1, descriptor.MipLevelCount);
        SampleCount = Math.Max(1, descriptor.SampleCount);
        Format = descriptor.Format;
        Usage = descriptor.Usage;
        Dimension = descriptor.Dimension;
        Gl = GlTranslation.Format(descriptor.Format);
        // Arms are checked in order: 3D beats multisample, and multisample beats array. So a cube
        // texture is stored as a 2D array of its layers, and a plain 2D texture with 6 layers also
        // becomes a 2D array.
        Target = descriptor.Dimension switch
        {
            RhiTextureViewDimension.Texture3D => GLEnum.Texture3D,
            _ when SampleCount > 1 => GLEnum.Texture2DMultisample,
            RhiTextureViewDimension.Texture2DArray or RhiTextureViewDimension.Cube => GLEnum.Texture2DArray,
            _ when DepthOrArrayLayers > 1 => GLEnum.Texture2DArray,
            _ => GLEnum.Texture2D
        };
        device.Thread.Run(() =>
        {
            // Storage is allocated by the render thread, immutable and sized once.
            GL gl = device.Gl;
            Name = gl.GenTexture();
            // The storage and parameter calls act on the bound target, so the new name is bound
            // first.
            device.BindForEdit(Target, Name);
            switch (Target)
            {
                case GLEnum.Texture3D or GLEnum.Texture2DArray:
                    gl.TexStorage3D(Target, (uint)MipLevelCount, Gl.Internal, (uint)Width, (uint)Height,
                        (uint)DepthOrArrayLayers);
                    break;
                case GLEnum.Texture2DMultisample:
                    gl.TexStorage2DMultisample(Target, (uint)SampleCount, Gl.Internal, (uint)Width, (uint)Height, true);
                    break;
                default:
                    gl.TexStorage2D(Target, (uint)MipLevelCount, Gl.Internal, (uint)Width, (uint)Height);
                    break;
            }

            if (Target != GLEnum.Texture2DMultisample)
            {
                // The max level is the last allocated mip, so 4 levels give 3. Multisample targets
                // have no mips and get no filter or level parameters.
                gl.TexParameter(Target, GLEnum.TextureMaxLevel, MipLevelCount - 1);
                GlTextureView.NearestByDefault(gl, Target);
            }

            device.Label(GLEnum.Texture, Name, Label);
        });
        // The default view has an undefined format and zero counts, which covers the whole
        // texture. It shares the texture's name unless the target differs. A cube texture is
        // stored as a 2D array but viewed as a cube map, so its view gets a name of its own.
        RhiTextureViewDescriptor viewDescriptor = new(default, 0, 0, 0, 0, Dimension, Label);
        View = CreateView(viewDescriptor);
    }

    public uint Name { get; private set; }
    public GLEnum Target { get; }
    public GlFormat Gl { get; }
    public RhiTextureViewDimension Dimension { get; }
    public int Width { get; }
    public int Height { get; }
    public int DepthOrArrayLayers { get; }
    public int MipLevelCount { get; }
    public int SampleCount { get; }
    public RhiTextureFormat Format { get; }
    public RhiTextureUsage Usage { get; }
    public IRhiTextureView View { get; }

    public IRhiTextureView CreateView(in RhiTextureViewDescriptor descriptor)
    {
        GlTextureView view = new(Device, this, in descriptor);
        _views.Add(view);
        return view;
    }

    protected override void Release(GL gl)
    {
        // Views go first. ReleaseWith skips a view already released on its own, so nothing is
        // deleted twice.
        foreach (GlTextureView view in _views)
            view.ReleaseWith(gl);
        _views.Clear();
        Device.State.ForgetTexture(Name);
        gl.DeleteTexture(Name);
    }

    IRhiTextureView IRhiTexture.CreateView(in RhiTextureViewDescriptor descriptor) => CreateView(descriptor);
}
