/*
 * Translates the renderer's backend-neutral enums and flag sets into the WebGPU native types, and
 * maps texture formats back from WebGPU. Every method is a pure static function with no shared
 * state, so calls may come in any order and from any thread. Three kinds of mapping appear: switch
 * expressions that throw ArgumentOutOfRangeException for unlisted values, two-way conditionals
 * that turn every value other than the tested one into the other case, and flag translations that
 * OR native bits together one source flag at a time. SampleType is the one method that infers a
 * result from more than one input.
 */
using System;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

public static class WebGpuTranslation
{
    /// <summary>
    /// Texture formats are matched one to one by name. Any value not listed, including an integer
    /// cast to the enum, throws rather than reaching WebGPU as an invalid format. Keep this list
    /// and the reverse overload below in step, so that translating a listed format there and back
    /// returns the format it started from.
    /// </summary>
    public static WGPUTextureFormat Format(RhiTextureFormat format) => format switch
    {
        RhiTextureFormat.R8Unorm => WGPUTextureFormat.R8Unorm,
        RhiTextureFormat.Rg8Unorm => WGPUTextureFormat.RG8Unorm,
        RhiTextureFormat.Rgba8Unorm => WGPUTextureFormat.RGBA8Unorm,
        RhiTextureFormat.Rgba8UnormSrgb => WGPUTextureFormat.RGBA8UnormSrgb,
        RhiTextureFormat.Bgra8Unorm => WGPUTextureFormat.BGRA8Unorm,
        RhiTextureFormat.Bgra8UnormSrgb => WGPUTextureFormat.BGRA8UnormSrgb,
        RhiTextureFormat.R16Float => WGPUTextureFormat.R16Float,
        RhiTextureFormat.Rg16Float => WGPUTextureFormat.RG16Float,
        RhiTextureFormat.Rgba16Float => WGPUTextureFormat.RGBA16Float,
        RhiTextureFormat.R32Float => WGPUTextureFormat.R32Float,
        RhiTextureFormat.Rg32Float => WGPUTextureFormat.RG32Float,
        RhiTextureFormat.Rgba32Float => WGPUTextureFormat.RGBA32Float,
        RhiTextureFormat.R32Uint => WGPUTextureFormat.R32Uint,
        RhiTextureFormat.Rgb10A2Unorm => WGPUTextureFormat.RGB10A2Unorm,
        RhiTextureFormat.Rg11B10Ufloat => WGPUTextureFormat.RG11B10Ufloat,
        RhiTextureFormat.Rgba8Snorm => WGPUTextureFormat.RGBA8Snorm,
        RhiTextureFormat.Rgba8Uint => WGPUTextureFormat.RGBA8Uint,
        RhiTextureFormat.Rgba8Sint => WGPUTextureFormat.RGBA8Sint,
        RhiTextureFormat.Rgba16Uint => WGPUTextureFormat.RGBA16Uint,
        RhiTextureFormat.Rgba16Sint => WGPUTextureFormat.RGBA16Sint,
        RhiTextureFormat.Rg32Uint => WGPUTextureFormat.RG32Uint,
        RhiTextureFormat.Rgba32Uint => WGPUTextureFormat.RGBA32Uint,
        RhiTextureFormat.Depth32Float => WGPUTextureFormat.Depth32Float,
        RhiTextureFormat.Depth24PlusStencil8 => WGPUTextureFormat.Depth24PlusStencil8,
        RhiTextureFormat.Depth16Unorm => WGPUTextureFormat.Depth16Unorm,
        RhiTextureFormat.Bc1RgbaUnorm => WGPUTextureFormat.BC1RGBAUnorm,
        RhiTextureFormat.Bc1RgbaUnormSrgb => WGPUTextureFormat.BC1RGBAUnormSrgb,
        RhiTextureFormat.Bc7RgbaUnorm => WGPUTextureFormat.BC7RGBAUnorm,
        RhiTextureFormat.Bc7RgbaUnormSrgb => WGPUTextureFormat.BC7RGBAUnormSrgb,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Not a texture format.")
    };

    /// <summary>
    /// Reverse lookup by an equality chain. Unlike the forward switch it does not throw: any native
    /// format without an engine counterpart yields RhiTextureFormat.Undefined, which callers must
    /// test for. Every format added to the forward switch needs a matching line here, or the round
    /// trip will come back as Undefined.
    /// </summary>
    public static RhiTextureFormat Format(WGPUTextureFormat format)
    {
        if (format == WGPUTextureFormat.R8Unorm) return RhiTextureFormat.R8Unorm;
        if (format == WGPUTextureFormat.RG8Unorm) return RhiTextureFormat.Rg8Unorm;
        if (format == WGPUTextureFormat.RGBA8Unorm) return RhiTextureFormat.Rgba8Unorm;
        if (format == WGPUTextureFormat.RGBA8UnormSrgb) return RhiTextureFormat.Rgba8UnormSrgb;
        if (format == WGPUTextureFormat.BGRA8Unorm) return RhiTextureFormat.Bgra8Unorm;
        if (format == WGPUTextureFormat.BGRA8UnormSrgb) return RhiTextureFormat.Bgra8UnormSrgb;
        if (format == WGPUTextureFormat.R16Float) return RhiTextureFormat.R16Float;
        if (format == WGPUTextureFormat.RG16Float) return RhiTextureFormat.Rg16Float;
        if (format == WGPUTextureFormat.RGBA16Float) return RhiTextureFormat.Rgba16Float;
        if (format == WGPUTextureFormat.R32Float) return RhiTextureFormat.R32Float;
        if (format == WGPUTextureFormat.RG32Float) return RhiTextureFormat.Rg32Float;
        if (format == WGPUTextureFormat.RGBA32Float) return RhiTextureFormat.Rgba32Float;
        if (format == WGPUTextureFormat.R32Uint) return RhiTextureFormat.R32Uint;
        if (format == WGPUTextureFormat.RGB10A2Unorm) return RhiTextureFormat.Rgb10A2Unorm;
        if (format == WGPUTextureFormat.RG11B10Ufloat) return RhiTextureFormat.Rg11B10Ufloat;
        if (format == WGPUTextureFormat.RGBA8Snorm) return RhiTextureFormat.Rgba8Snorm;
        if (format == WGPUTextureFormat.RGBA8Uint) return RhiTextureFormat.Rgba8Uint;
        if (format == WGPUTextureFormat.RGBA8Sint) return RhiTextureFormat.Rgba8Sint;
        if (format == WGPUTextureFormat.RGBA16Uint) return RhiTextureFormat.Rgba16Uint;
        if (format == WGPUTextureFormat.RGBA16Sint) return RhiTextureFormat.Rgba16Sint;
        if (format == WGPUTextureFormat.RG32Uint) return RhiTextureFormat.Rg32Uint;
        if (format == WGPUTextureFormat.RGBA32Uint) return RhiTextureFormat.Rgba32Uint;
        if (format == WGPUTextureFormat.Depth32Float) return RhiTextureFormat.Depth32Float;
        if (format == WGPUTextureFormat.Depth24PlusStencil8) return RhiTextureFormat.Depth24PlusStencil8;
        if (format == WGPUTextureFormat.Depth16Unorm) return RhiTextureFormat.Depth16Unorm;
        if (format == WGPUTextureFormat.BC1RGBAUnorm) return RhiTextureFormat.Bc1RgbaUnorm;
        if (format == WGPUTextureFormat.BC1RGBAUnormSrgb) return RhiTextureFormat.Bc1RgbaUnormSrgb;
        if (format == WGPUTextureFormat.BC7RGBAUnorm) return RhiTextureFormat.Bc7RgbaUnorm;
        if (format == WGPUTextureFormat.BC7RGBAUnormSrgb) return RhiTextureFormat.Bc7RgbaUnormSrgb;
        return RhiTextureFormat.Undefined;
    }

    /// <summary>
    /// Only the listed vertex attribute formats are supported. Any other value throws.
    /// </summary>
    public static WGPUVertexFormat VertexFormat(RhiVertexFormat format) => format switch
    {
        RhiVertexFormat.Float32 => WGPUVertexFormat.Float32,
        RhiVertexFormat.Float32x2 => WGPUVertexFormat.Float32x2,
        RhiVertexFormat.Float32x3 => WGPUVertexFormat.Float32x3,
        RhiVertexFormat.Float32x4 => WGPUVertexFormat.Float32x4,
        RhiVertexFormat.Uint8x4 => WGPUVertexFormat.Uint8x4,
        RhiVertexFormat.Uint32 => WGPUVertexFormat.Uint32,
        RhiVertexFormat.Unorm8x4 => WGPUVertexFormat.Unorm8x4,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Not a vertex format.")
    };

    /// <summary>
    /// Two-way mapping: Uint16 selects 16-bit indices, and every other value, including unexpected
    /// ones, falls through to Uint32.
    /// </summary>
    public static WGPUIndexFormat IndexFormat(RhiIndexFormat format) =>
        format == RhiIndexFormat.Uint16 ? WGPUIndexFormat.Uint16 : WGPUIndexFormat.Uint32;

    /// <summary>
    /// Builds the native mask one flag at a time, so source bits with no line here are dropped
    /// silently. For example, Vertex | CopyDestination gives Vertex | CopyDst. A usage with none of
    /// the listed flags gives None.
    /// </summary>
    public static WGPUBufferUsage BufferUsage(RhiBufferUsage usage)
    {
        var u = WGPUBufferUsage.None;
        if (usage.HasFlag(RhiBufferUsage.CopySource)) u |= WGPUBufferUsage.CopySrc;
        if (usage.HasFlag(RhiBufferUsage.CopyDestination)) u |= WGPUBufferUsage.CopyDst;
        if (usage.HasFlag(RhiBufferUsage.Index)) u |= WGPUBufferUsage.Index;
        if (usage.HasFlag(RhiBufferUsage.Vertex)) u |= WGPUBufferUsage.Vertex;
        if (usage.HasFlag(RhiBufferUsage.Uniform)) u |= WGPUBufferUsage.Uniform;
        if (usage.HasFlag(RhiBufferUsage.Storage)) u |= WGPUBufferUsage.Storage;
        if (usage.HasFlag(RhiBufferUsage.Indirect)) u |= WGPUBufferUsage.Indirect;
        if (usage.HasFlag(RhiBufferUsage.MapRead)) u |= WGPUBufferUsage.MapRead;
        if (usage.HasFlag(RhiBufferUsage.MapWrite)) u |= WGPUBufferUsage.MapWrite;
        if (usage.HasFlag(RhiBufferUsage.QueryResolve)) u |= WGPUBufferUsage.QueryResolve;
        return u;
    }

    /// <summary>
    /// Same bit-by-bit scheme as BufferUsage, but two names change on the way: Sampled becomes
    /// TextureBinding and RenderTarget becomes RenderAttachment. Source flags not tested here add
    /// nothing to the result.
    /// </summary>
    public static WGPUTextureUsage TextureUsage(RhiTextureUsage usage)
    {
        var u = WGPUTextureUsage.None;
        if (usage.HasFlag(RhiTextureUsage.CopySource)) u |= WGPUTextureUsage.CopySrc;
        if (usage.HasFlag(RhiTextureUsage.CopyDestination)) u |= WGPUTextureUsage.CopyDst;
        if (usage.HasFlag(RhiTextureUsage.Sampled)) u |= WGPUTextureUsage.TextureBinding;
        if (usage.HasFlag(RhiTextureUsage.Storage)) u |= WGPUTextureUsage.StorageBinding;
        if (usage.HasFlag(RhiTextureUsage.RenderTarget)) u |= WGPUTextureUsage.RenderAttachment;
        return u;
    }

    /// <summary>
    /// Builds a stage visibility mask. For example, Vertex | Fragment gives the native Vertex |
    /// Fragment. An empty set gives None.
    /// </summary>
    public static WGPUShaderStage ShaderStages(RhiShaderStages stages)
    {
        var s = WGPUShaderStage.None;
        if (stages.HasFlag(RhiShaderStages.Vertex)) s |= WGPUShaderStage.Vertex;
        if (stages.HasFlag(RhiShaderStages.Fragment)) s |= WGPUShaderStage.Fragment;
        if (stages.HasFlag(RhiShaderStages.Compute)) s |= WGPUShaderStage.Compute;
        return s;
    }

    /// <summary>
    /// One-to-one comparison-function mapping. Values outside the eight listed throw.
    /// </summary>
    public static WGPUCompareFunction Compare(RhiCompare compare) => compare switch
    {
        RhiCompare.Never => WGPUCompareFunction.Never,
        RhiCompare.Less => WGPUCompareFunction.Less,
        RhiCompare.Equal => WGPUCompareFunction.Equal,
        RhiCompare.LessEqual => WGPUCompareFunction.LessEqual,
        RhiCompare.Greater => WGPUCompareFunction.Greater,
        RhiCompare.NotEqual => WGPUCompareFunction.NotEqual,
        RhiCompare.GreaterEqual => WGPUCompareFunction.GreaterEqual,
        RhiCompare.Always => WGPUCompareFunction.Always,
        _ => throw new ArgumentOutOfRangeException(nameof(compare), compare, "Not a comparison.")
    };

    /// <summary>
    /// Engine names spell out Source and Destination where the native names use Src and Dst.
    /// Factors not listed here throw.
    /// </summary>
    public static WGPUBlendFactor BlendFactor(RhiBlendFactor factor) => factor switch
    {
        RhiBlendFactor.Zero => WGPUBlendFactor.Zero,
        RhiBlendFactor.One => WGPUBlendFactor.One,
        RhiBlendFactor.Source => WGPUBlendFactor.Src,
        RhiBlendFactor.OneMinusSource => WGPUBlendFactor.OneMinusSrc,
        RhiBlendFactor.Destination => WGPUBlendFactor.Dst,
        RhiBlendFactor.OneMinusDestination => WGPUBlendFactor.OneMinusDst,
        RhiBlendFactor.SourceAlpha => WGPUBlendFactor.SrcAlpha,
        RhiBlendFactor.OneMinusSourceAlpha => WGPUBlendFactor.OneMinusSrcAlpha,
        RhiBlendFactor.DestinationAlpha => WGPUBlendFactor.DstAlpha,
        RhiBlendFactor.OneMinusDestinationAlpha => WGPUBlendFactor.OneMinusDstAlpha,
        _ => throw new ArgumentOutOfRangeException(nameof(factor), factor, "Not a blend factor.")
    };

    /// <summary>
    /// One-to-one blend-operation mapping. Any other value throws.
    /// </summary>
    public static WGPUBlendOperation BlendOperation(RhiBlendOperation operation) => operation switch
    {
        RhiBlendOperation.Add => WGPUBlendOperation.Add,
        RhiBlendOperation.Subtract => WGPUBlendOperation.Subtract,
        RhiBlendOperation.ReverseSubtract => WGPUBlendOperation.ReverseSubtract,
        RhiBlendOperation.Min => WGPUBlendOperation.Min,
        RhiBlendOperation.Max => WGPUBlendOperation.Max,
        _ => throw new ArgumentOutOfRangeException(nameof(operation), operation, "Not a blend operation.")
    };

    /// <summary>
    /// Channel mask built per flag. For example, Red | Alpha gives a mask writing only red and
    /// alpha. An empty input gives None, so no colour channel is written.
    /// </summary>
    public static WGPUColorWriteMask ColorWrite(RhiColorWrite write)
    {
        var m = WGPUColorWriteMask.None;
        if (write.HasFlag(RhiColorWrite.Red)) m |= WGPUColorWriteMask.Red;
        if (write.HasFlag(RhiColorWrite.Green)) m |= WGPUColorWriteMask.Green;
        if (write.HasFlag(RhiColorWrite.Blue)) m |= WGPUColorWriteMask.Blue;
        if (write.HasFlag(RhiColorWrite.Alpha)) m |= WGPUColorWriteMask.Alpha;
        return m;
    }

    /// <summary>
    /// One-to-one topology mapping. Any other value throws.
    /// </summary>
    public static WGPUPrimitiveTopology Topology(RhiPrimitiveTopology topology) => topology switch
    {
        RhiPrimitiveTopology.PointList => WGPUPrimitiveTopology.PointList,
        RhiPrimitiveTopology.LineList => WGPUPrimitiveTopology.LineList,
        RhiPrimitiveTopology.LineStrip => WGPUPrimitiveTopology.LineStrip,
        RhiPrimitiveTopology.TriangleList => WGPUPrimitiveTopology.TriangleList,
        RhiPrimitiveTopology.TriangleStrip => WGPUPrimitiveTopology.TriangleStrip,
        _ => throw new ArgumentOutOfRangeException(nameof(topology), topology, "Not a topology.")
    };

    /// <summary>
    /// One-to-one cull-mode mapping. Any other value throws.
    /// </summary>
    public static WGPUCullMode CullMode(RhiCullMode mode) => mode switch
    {
        RhiCullMode.None => WGPUCullMode.None,
        RhiCullMode.Front => WGPUCullMode.Front,
        RhiCullMode.Back => WGPUCullMode.Back,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Not a cull mode.")
    };

    /// <summary>
    /// Clockwise gives CW. Every other value gives counter-clockwise.
    /// </summary>
    public static WGPUFrontFace FrontFace(RhiFrontFace face) =>
        face == RhiFrontFace.Clockwise ? WGPUFrontFace.CW : WGPUFrontFace.CCW;

    /// <summary>
    /// Instance gives per-instance stepping. Every other value steps per vertex.
    /// </summary>
    public static WGPUVertexStepMode StepMode(RhiVertexStepMode mode) =>
        mode == RhiVertexStepMode.Instance ? WGPUVertexStepMode.Instance : WGPUVertexStepMode.Vertex;

    /// <summary>
    /// Nearest gives nearest filtering. Every other value gives Linear.
    /// </summary>
    public static WGPUFilterMode Filter(RhiFilter filter) =>
        filter == RhiFilter.Nearest ? WGPUFilterMode.Nearest : WGPUFilterMode.Linear;

    /// <summary>
    /// Same rule as Filter, but WebGPU uses a separate enum type for mipmap filtering, so the same
    /// engine value needs its own translation here.
    /// </summary>
    public static WGPUMipmapFilterMode MipmapFilter(RhiFilter filter) => filter == RhiFilter.Nearest
        ? WGPUMipmapFilterMode.Nearest
        : WGPUMipmapFilterMode.Linear;

    /// <summary>
    /// One-to-one address-mode mapping. Any other value throws.
    /// </summary>
    public static WGPUAddressMode AddressMode(RhiAddressMode mode) => mode switch
    {
        RhiAddressMode.Repeat => WGPUAddressMode.Repeat,
        RhiAddressMode.MirrorRepeat => WGPUAddressMode.MirrorRepeat,
        RhiAddressMode.ClampToEdge => WGPUAddressMode.ClampToEdge,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Not an address mode.")
    };

    /// <summary>
    /// Maps a view dimension to the native view dimension. Only the four listed dimensions are
    /// accepted, and every other value throws.
    /// </summary>
    public static WGPUTextureViewDimension ViewDimension(RhiTextureViewDimension dimension) => dimension switch
    {
        RhiTextureViewDimension.Texture2D => WGPUTextureViewDimension.D2,
        RhiTextureViewDimension.Texture2DArray => WGPUTextureViewDimension.D2Array,
        RhiTextureViewDimension.Cube => WGPUTextureViewDimension.Cube,
        RhiTextureViewDimension.Texture3D => WGPUTextureViewDimension.D3,
        _ => throw new ArgumentOutOfRangeException(nameof(dimension), dimension, "Not a view dimension.")
    };

    /// <summary>
    /// Derives the dimension of the texture itself from the view dimension. Only Texture3D gives a
    /// 3D texture. Cube and Texture2DArray both give D2, because in WebGPU cube maps and arrays are
    /// 2D textures with several layers.
    /// </summary>
    public static WGPUTextureDimension TextureDimension(RhiTextureViewDimension dimension) =>
        dimension == RhiTextureViewDimension.Texture3D ? WGPUTextureDimension.D3 : WGPUTextureDimension.D2;

    /// <summary>
    /// Load keeps the attachment's existing contents. Every other value clears it.
    /// </summary>
    public static WGPULoadOp LoadOp(RhiLoadOp op) =>
        op == RhiLoadOp.Load ? WGPULoadOp.Load : WGPULoadOp.Clear;

    /// <summary>
    /// Discard drops the results after the pass. Every other value stores them.
    /// </summary>
    public static WGPUStoreOp StoreOp(RhiStoreOp op) =>
        op == RhiStoreOp.Discard ? WGPUStoreOp.Discard : WGPUStoreOp.Store;

    /// <summary>
    /// Occlusion gives occlusion queries. Every other value gives Timestamp.
    /// </summary>
    public static WGPUQueryType QueryType(RhiQueryType type) =>
        type == RhiQueryType.Occlusion ? WGPUQueryType.Occlusion : WGPUQueryType.Timestamp;

    /// <summary>
    /// One-to-one storage-access mapping. Any other value throws.
    /// </summary>
    public static WGPUStorageTextureAccess StorageAccess(RhiStorageAccess access) => access switch
    {
        RhiStorageAccess.ReadOnly => WGPUStorageTextureAccess.ReadOnly,
        RhiStorageAccess.WriteOnly => WGPUStorageTextureAccess.WriteOnly,
        RhiStorageAccess.ReadWrite => WGPUStorageTextureAccess.ReadWrite,
        _ => throw new ArgumentOutOfRangeException(nameof(access), access, "Not a storage access.")
    };

    /// <summary>
    /// An explicit Depth, Uint or Sint declaration is used as given. Any other declaration falls
    /// through to inference from the format: depth formats become Depth, and R32Uint becomes Uint.
    /// The three 32-bit float formats become UnfilterableFloat unless the Float32Filterable feature
    /// is on, and everything else becomes Float. Because `is` binds tighter than `&amp;&amp;`, the
    /// feature test applies to all three float formats together. For example, a Float declaration
    /// with Rgba32Float and the feature off gives UnfilterableFloat, and with the feature on gives
    /// Float.
    /// </summary>
    public static WGPUTextureSampleType SampleType(RhiTextureSampleType declared, RhiTextureFormat format,
        RhiFeatures features) => declared switch
        {
            RhiTextureSampleType.Depth => WGPUTextureSampleType.Depth,
            RhiTextureSampleType.Uint => WGPUTextureSampleType.Uint,
            RhiTextureSampleType.Sint => WGPUTextureSampleType.Sint,
            _ when format.IsDepth() => WGPUTextureSampleType.Depth,
            _ when format == RhiTextureFormat.R32Uint => WGPUTextureSampleType.Uint,
            _ when format is RhiTextureFormat.R32Float or RhiTextureFormat.Rg32Float or RhiTextureFormat.Rgba32Float &&
                   !features.Float32Filterable => WGPUTextureSampleType.UnfilterableFloat,
            _ => WGPUTextureSampleType.Float
        };
}
