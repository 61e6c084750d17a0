/*
 * Maps backend-neutral Rhi enums to OpenGL values: texture and vertex formats, depth compare,
 * blending, topology, sampler address and filter modes, index width and storage-image access.
 * Every method is a stateless switch, so callers may use them in any order and from anywhere. Only
 * Format and Vertex throw ArgumentOutOfRangeException on an unlisted value. The other mappings end
 * in a discard arm, so an unlisted input silently gets that arm's GL value rather than an error.
 */
using FentaTec.Rendering.Rhi;
using Silk.NET.OpenGL;

namespace FentaTec.Rendering.OpenGL;

internal static class GlTranslation
{
    /// <summary>
    /// Each entry gives the internal storage format plus the client pixel format and type used by
    /// uploads. Bgra entries keep the same internal format as their Rgba twins and change only the
    /// client channel order. Srgb entries differ only in the internal format. Depth24PlusStencil8
    /// uses the packed UnsignedInt248 type. Compressed entries leave format and type at default and
    /// set Compressed, because the compressed upload path in GlUpload.Write passes only the
    /// internal format.
    /// </summary>
    public static GlFormat Format(RhiTextureFormat format) => format switch
    {
        RhiTextureFormat.R8Unorm => new GlFormat(GLEnum.R8, GLEnum.Red, GLEnum.UnsignedByte),
        RhiTextureFormat.Rg8Unorm => new GlFormat(GLEnum.RG8, GLEnum.RG, GLEnum.UnsignedByte),
        RhiTextureFormat.Rgba8Unorm => new GlFormat(GLEnum.Rgba8, GLEnum.Rgba, GLEnum.UnsignedByte),
        RhiTextureFormat.Rgba8UnormSrgb => new GlFormat(GLEnum.Srgb8Alpha8, GLEnum.Rgba, GLEnum.UnsignedByte),
        RhiTextureFormat.Bgra8Unorm => new GlFormat(GLEnum.Rgba8, GLEnum.Bgra, GLEnum.UnsignedByte),
        RhiTextureFormat.Bgra8UnormSrgb => new GlFormat(GLEnum.Srgb8Alpha8, GLEnum.Bgra, GLEnum.UnsignedByte),

        RhiTextureFormat.R16Float => new GlFormat(GLEnum.R16f, GLEnum.Red, GLEnum.HalfFloat),
        RhiTextureFormat.Rg16Float => new GlFormat(GLEnum.RG16f, GLEnum.RG, GLEnum.HalfFloat),
        RhiTextureFormat.Rgba16Float => new GlFormat(GLEnum.Rgba16f, GLEnum.Rgba, GLEnum.HalfFloat),

        RhiTextureFormat.R32Float => new GlFormat(GLEnum.R32f, GLEnum.Red, GLEnum.Float),
        RhiTextureFormat.Rg32Float => new GlFormat(GLEnum.RG32f, GLEnum.RG, GLEnum.Float),
        RhiTextureFormat.Rgba32Float => new GlFormat(GLEnum.Rgba32f, GLEnum.Rgba, GLEnum.Float),
        RhiTextureFormat.R32Uint => new GlFormat(GLEnum.R32ui, GLEnum.RedInteger, GLEnum.UnsignedInt),
        RhiTextureFormat.Rgb10A2Unorm => new GlFormat(GLEnum.Rgb10A2, GLEnum.Rgba, GLEnum.UnsignedInt2101010Rev),
        RhiTextureFormat.Rg11B10Ufloat => new GlFormat(GLEnum.R11fG11fB10f, GLEnum.Rgb, GLEnum.UnsignedInt10f11f11fRev),

        RhiTextureFormat.Depth32Float => new GlFormat(GLEnum.DepthComponent32f, GLEnum.DepthComponent, GLEnum.Float),
        RhiTextureFormat.Depth24PlusStencil8 => new GlFormat(GLEnum.Depth24Stencil8, GLEnum.DepthStencil, GLEnum.UnsignedInt248),
        RhiTextureFormat.Depth16Unorm => new GlFormat(GLEnum.DepthComponent16, GLEnum.DepthComponent, GLEnum.UnsignedShort),

        RhiTextureFormat.Bc1RgbaUnorm => new GlFormat((GLEnum)InternalFormat.CompressedRgbaS3TCDxt1Ext, default, default, Compressed: true),
        RhiTextureFormat.Bc1RgbaUnormSrgb => new GlFormat((GLEnum)InternalFormat.CompressedSrgbAlphaS3TCDxt1Ext, default, default, Compressed: true),
        RhiTextureFormat.Bc7RgbaUnorm => new GlFormat(GLEnum.CompressedRgbaBptcUnorm, default, default, Compressed: true),
        RhiTextureFormat.Bc7RgbaUnormSrgb => new GlFormat(GLEnum.CompressedSrgbAlphaBptcUnorm, default, default, Compressed: true),
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Not a texture format."),
    };

    // The normalised flag is what lets 8-bit data arrive in the shader as a fraction.
    public static GlVertexFormat Vertex(RhiVertexFormat format) => format switch
    {
        RhiVertexFormat.Float32 => new GlVertexFormat(1, GLEnum.Float, false, false),
        RhiVertexFormat.Float32x2 => new GlVertexFormat(2, GLEnum.Float, false, false),
        RhiVertexFormat.Float32x3 => new GlVertexFormat(3, GLEnum.Float, false, false),
        RhiVertexFormat.Float32x4 => new GlVertexFormat(4, GLEnum.Float, false, false),
        RhiVertexFormat.Unorm8x4 => new GlVertexFormat(4, GLEnum.UnsignedByte, true, false),
        RhiVertexFormat.Uint8x4 => new GlVertexFormat(4, GLEnum.UnsignedByte, false, true),
        RhiVertexFormat.Uint32 => new GlVertexFormat(1, GLEnum.UnsignedInt, false, true),
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Not a vertex format."),
    };

    /// <summary>
    /// Always and any value not listed fall into the discard arm and become GL Always, so an
    /// unrecognised compare passes every test.
    /// </summary>
    public static GLEnum Compare(RhiCompare compare) => compare switch
    {
        RhiCompare.Never => GLEnum.Never,
        RhiCompare.Less => GLEnum.Less,
        RhiCompare.Equal => GLEnum.Equal,
        RhiCompare.LessEqual => GLEnum.Lequal,
        RhiCompare.Greater => GLEnum.Greater,
        RhiCompare.NotEqual => GLEnum.Notequal,
        RhiCompare.GreaterEqual => GLEnum.Gequal,
        _ => GLEnum.Always,
    };

    /// <summary>
    /// The discard arm covers OneMinusDestinationAlpha and also any unlisted factor, which
    /// therefore maps to GL OneMinusDstAlpha without error.
    /// </summary>
    public static GLEnum BlendFactor(RhiBlendFactor factor) => factor switch
    {
        RhiBlendFactor.Zero => GLEnum.Zero,
        RhiBlendFactor.One => GLEnum.One,
        RhiBlendFactor.Source => GLEnum.SrcColor,
        RhiBlendFactor.OneMinusSource => GLEnum.OneMinusSrcColor,
        RhiBlendFactor.SourceAlpha => GLEnum.SrcAlpha,
        RhiBlendFactor.OneMinusSourceAlpha => GLEnum.OneMinusSrcAlpha,
        RhiBlendFactor.Destination => GLEnum.DstColor,
        RhiBlendFactor.OneMinusDestination => GLEnum.OneMinusDstColor,
        RhiBlendFactor.DestinationAlpha => GLEnum.DstAlpha,
        _ => GLEnum.OneMinusDstAlpha,
    };

    /// <summary>
    /// Max and any unlisted operation share the discard arm.
    /// </summary>
    public static GLEnum BlendOperation(RhiBlendOperation operation) => operation switch
    {
        RhiBlendOperation.Add => GLEnum.FuncAdd,
        RhiBlendOperation.Subtract => GLEnum.FuncSubtract,
        RhiBlendOperation.ReverseSubtract => GLEnum.FuncReverseSubtract,
        RhiBlendOperation.Min => GLEnum.Min,
        _ => GLEnum.Max,
    };

    /// <summary>
    /// TriangleList and any unlisted topology become GL Triangles.
    /// </summary>
    public static GLEnum Topology(RhiPrimitiveTopology topology) => topology switch
    {
        RhiPrimitiveTopology.PointList => GLEnum.Points,
        RhiPrimitiveTopology.LineList => GLEnum.Lines,
        RhiPrimitiveTopology.LineStrip => GLEnum.LineStrip,
        RhiPrimitiveTopology.TriangleStrip => GLEnum.TriangleStrip,
        _ => GLEnum.Triangles,
    };

    /// <summary>
    /// Every mode other than Repeat and MirrorRepeat clamps to the edge.
    /// </summary>
    public static GLEnum Address(RhiAddressMode mode) => mode switch
    {
        RhiAddressMode.Repeat => GLEnum.Repeat,
        RhiAddressMode.MirrorRepeat => GLEnum.MirroredRepeat,
        _ => GLEnum.ClampToEdge,
    };

    // Mipmap selection lives inside the min filter here, because OpenGL samplers have no separate
    // mip filter field.
    public static GLEnum MinFilter(RhiFilter texel, RhiFilter mip) => (texel, mip) switch
    {
        (RhiFilter.Nearest, RhiFilter.Nearest) => GLEnum.NearestMipmapNearest,
        (RhiFilter.Nearest, RhiFilter.Linear) => GLEnum.NearestMipmapLinear,
        (RhiFilter.Linear, RhiFilter.Nearest) => GLEnum.LinearMipmapNearest,
        _ => GLEnum.LinearMipmapLinear,
    };

    /// <summary>
    /// Magnification has no mip component, and any value other than Nearest gives Linear.
    /// </summary>
    public static GLEnum MagFilter(RhiFilter filter) => filter == RhiFilter.Nearest
        ? GLEnum.Nearest : GLEnum.Linear;

    /// <summary>
    /// Returns the GL index type together with its byte width, which turns an index count into
    /// bytes. For example, 100 Uint16 indices span 200 bytes. Any format other than Uint16 is
    /// treated as 32-bit.
    /// </summary>
    public static (GLEnum Type, int Size) Index(RhiIndexFormat format) => format switch
    {
        RhiIndexFormat.Uint16 => (GLEnum.UnsignedShort, 2),
        _ => (GLEnum.UnsignedInt, 4),
    };

    /// <summary>
    /// Any access other than WriteOnly or ReadOnly becomes ReadWrite.
    /// </summary>
    public static GLEnum ImageAccess(RhiStorageAccess access) => access switch
    {
        RhiStorageAccess.WriteOnly => GLEnum.WriteOnly,
        RhiStorageAccess.ReadOnly => GLEnum.ReadOnly,
        _ => GLEnum.ReadWrite,
    };
}
