/*
 * Maps the engine's RHI enums and descriptors onto the Direct3D 12 values that pipeline, sampler,
 * resource and copy setup need, one static method per concept. Most methods are exhaustive
 * switches that throw ArgumentOutOfRangeException on an unmapped value; IndexFormat and
 * TopologyType instead fall through to a default and never throw. Format handling comes in layers:
 * ViewFormat is the base table, and ResourceFormat, ShaderReadFormat and SwapchainFormat override
 * a few cases and defer to it otherwise. The last three methods work out packed values and copy
 * sizes: the sampler filter bit pattern, a texture's footprint extent and its row layout, where
 * block formats count in 4×4 blocks.
 */
using System;
using Silk.NET.Direct3D12;
using Silk.NET.DXGI;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.D3D12;

/// <summary>
/// Translates the RHI's vocabulary into Direct3D 12's: texture, swapchain,
/// vertex and index formats, compare functions, blend state, culling,
/// topology, address modes and resource flags.
///
/// Depth-flagged and view-cast *resources* take the typeless sibling of a
/// format rather than the format itself; `ViewFormat` returns the view format,
/// `ResourceFormat` the resource format, and `ShaderReadFormat` the
/// single-plane format a depth stencil is read back as in a shader.
/// </summary>
internal static class D3D12Translation
{
    /// <summary>
    /// The base table that the other texture-format methods fall back on, so any RhiTextureFormat
    /// missing here also makes ResourceFormat and ShaderReadFormat throw.
    /// </summary>
    public static Format ViewFormat(RhiTextureFormat format)
    {
        return format switch
        {
            RhiTextureFormat.R8Unorm => Format.FormatR8Unorm,
            RhiTextureFormat.Rg8Unorm => Format.FormatR8G8Unorm,
            RhiTextureFormat.Rgba8Unorm => Format.FormatR8G8B8A8Unorm,
            RhiTextureFormat.Rgba8UnormSrgb => Format.FormatR8G8B8A8UnormSrgb,
            RhiTextureFormat.Bgra8Unorm => Format.FormatB8G8R8A8Unorm,
            RhiTextureFormat.Bgra8UnormSrgb => Format.FormatB8G8R8A8UnormSrgb,
            RhiTextureFormat.R16Float => Format.FormatR16Float,
            RhiTextureFormat.Rg16Float => Format.FormatR16G16Float,
            RhiTextureFormat.Rgba16Float => Format.FormatR16G16B16A16Float,
            RhiTextureFormat.R32Float => Format.FormatR32Float,
            RhiTextureFormat.Rg32Float => Format.FormatR32G32Float,
            RhiTextureFormat.Rgba32Float => Format.FormatR32G32B32A32Float,
            RhiTextureFormat.R32Uint => Format.FormatR32Uint,
            RhiTextureFormat.Rgb10A2Unorm => Format.FormatR10G10B10A2Unorm,
            RhiTextureFormat.Rg11B10Ufloat => Format.FormatR11G11B10Float,
            RhiTextureFormat.Depth32Float => Format.FormatD32Float,
            RhiTextureFormat.Depth24PlusStencil8 => Format.FormatD24UnormS8Uint,
            RhiTextureFormat.Depth16Unorm => Format.FormatD16Unorm,
            RhiTextureFormat.Bc1RgbaUnorm => Format.FormatBC1Unorm,
            RhiTextureFormat.Bc1RgbaUnormSrgb => Format.FormatBC1UnormSrgb,
            RhiTextureFormat.Bc7RgbaUnorm => Format.FormatBC7Unorm,
            RhiTextureFormat.Bc7RgbaUnormSrgb => Format.FormatBC7UnormSrgb,
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "No Direct3D 12 format stands for it."),
        };
    }

    public static Format ResourceFormat(RhiTextureFormat format)
    {
        // Unorm and sRGB pairs share one typeless format, so a resource can be viewed either way;
        // depth formats go typeless so one resource can take both a depth stencil view and a
        // shader read view. Any other format, such as R16Float, comes back as its ViewFormat
        // unchanged.
        return format switch
        {
            RhiTextureFormat.Rgba8Unorm or RhiTextureFormat.Rgba8UnormSrgb => Format.FormatR8G8B8A8Typeless,
            RhiTextureFormat.Bgra8Unorm or RhiTextureFormat.Bgra8UnormSrgb => Format.FormatB8G8R8A8Typeless,
            RhiTextureFormat.Depth32Float => Format.FormatR32Typeless,
            RhiTextureFormat.Depth24PlusStencil8 => Format.FormatR24G8Typeless,
            RhiTextureFormat.Depth16Unorm => Format.FormatR16Typeless,
            RhiTextureFormat.Bc1RgbaUnorm or RhiTextureFormat.Bc1RgbaUnormSrgb => Format.FormatBC1Typeless,
            RhiTextureFormat.Bc7RgbaUnorm or RhiTextureFormat.Bc7RgbaUnormSrgb => Format.FormatBC7Typeless,
            _ => ViewFormat(format),
        };
    }

    /// <summary>The format a texture of this format is read in by a shader —
    /// a depth stencil's shader resource view names one plane only.</summary>
    public static Format ShaderReadFormat(RhiTextureFormat format)
    {
        // Depth24PlusStencil8 reads as R24UnormX8Typeless, which exposes the depth plane and
        // leaves the stencil bits out; non-depth formats fall back to ViewFormat.
        return format switch
        {
            RhiTextureFormat.Depth32Float => Format.FormatR32Float,
            RhiTextureFormat.Depth24PlusStencil8 => Format.FormatR24UnormX8Typeless,
            RhiTextureFormat.Depth16Unorm => Format.FormatR16Unorm,
            _ => ViewFormat(format),
        };
    }

    public static Format SwapchainFormat(RhiTextureFormat format)
    {
        // Both sRGB variants collapse to their linear counterparts, so an sRGB choice has to be
        // carried by the views onto the buffers, not by the swapchain format itself; formats
        // missing from this short list throw.
        return format switch
        {
            RhiTextureFormat.Bgra8Unorm or RhiTextureFormat.Bgra8UnormSrgb => Format.FormatB8G8R8A8Unorm,
            RhiTextureFormat.Rgba8Unorm or RhiTextureFormat.Rgba8UnormSrgb => Format.FormatR8G8B8A8Unorm,
            RhiTextureFormat.Rgba16Float => Format.FormatR16G16B16A16Float,
            RhiTextureFormat.Rgb10A2Unorm => Format.FormatR10G10B10A2Unorm,
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "A swapchain cannot be created in it."),
        };
    }

    public static Format VertexFormat(RhiVertexFormat format)
    {
        // Only the seven listed vertex formats translate; any other RhiVertexFormat throws.
        return format switch
        {
            RhiVertexFormat.Float32 => Format.FormatR32Float,
            RhiVertexFormat.Float32x2 => Format.FormatR32G32Float,
            RhiVertexFormat.Float32x3 => Format.FormatR32G32B32Float,
            RhiVertexFormat.Float32x4 => Format.FormatR32G32B32A32Float,
            RhiVertexFormat.Unorm8x4 => Format.FormatR8G8B8A8Unorm,
            RhiVertexFormat.Uint8x4 => Format.FormatR8G8B8A8Uint,
            RhiVertexFormat.Uint32 => Format.FormatR32Uint,
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "No Direct3D 12 format stands for it."),
        };
    }

    public static Format IndexFormat(RhiIndexFormat format)
    {
        // Any value other than Uint32, including an undefined enum value, becomes 16-bit indices;
        // nothing is thrown.
        return format == RhiIndexFormat.Uint32 ? Format.FormatR32Uint : Format.FormatR16Uint;
    }

    public static ComparisonFunc Compare(RhiCompare compare)
    {
        return compare switch
        {
            RhiCompare.Never => ComparisonFunc.Never,
            RhiCompare.Less => ComparisonFunc.Less,
            RhiCompare.Equal => ComparisonFunc.Equal,
            RhiCompare.LessEqual => ComparisonFunc.LessEqual,
            RhiCompare.Greater => ComparisonFunc.Greater,
            RhiCompare.NotEqual => ComparisonFunc.NotEqual,
            RhiCompare.GreaterEqual => ComparisonFunc.GreaterEqual,
            RhiCompare.Always => ComparisonFunc.Always,
            _ => throw new ArgumentOutOfRangeException(nameof(compare), compare, null),
        };
    }

    /// <summary>
    /// The alpha flag picks which variant the colour-generic factors take, so Source gives SrcColor
    /// for the colour blend and SrcAlpha for the alpha blend; the explicitly alpha factors map the
    /// same either way.
    /// </summary>
    public static Blend BlendFactor(RhiBlendFactor factor, bool alpha)
    {
        return factor switch
        {
            RhiBlendFactor.Zero => Blend.Zero,
            RhiBlendFactor.One => Blend.One,
            RhiBlendFactor.Source => alpha ? Blend.SrcAlpha : Blend.SrcColor,
            RhiBlendFactor.OneMinusSource => alpha ? Blend.InvSrcAlpha : Blend.InvSrcColor,
            RhiBlendFactor.SourceAlpha => Blend.SrcAlpha,
            RhiBlendFactor.OneMinusSourceAlpha => Blend.InvSrcAlpha,
            RhiBlendFactor.Destination => alpha ? Blend.DestAlpha : Blend.DestColor,
            RhiBlendFactor.OneMinusDestination => alpha ? Blend.InvDestAlpha : Blend.InvDestColor,
            RhiBlendFactor.DestinationAlpha => Blend.DestAlpha,
            RhiBlendFactor.OneMinusDestinationAlpha => Blend.InvDestAlpha,
            _ => throw new ArgumentOutOfRangeException(nameof(factor), factor, null),
        };
    }

    public static BlendOp BlendOperation(RhiBlendOperation operation)
    {
        return operation switch
        {
            RhiBlendOperation.Add => BlendOp.Add,
            RhiBlendOperation.Subtract => BlendOp.Subtract,
            RhiBlendOperation.ReverseSubtract => BlendOp.RevSubtract,
            RhiBlendOperation.Min => BlendOp.Min,
            RhiBlendOperation.Max => BlendOp.Max,
            _ => throw new ArgumentOutOfRangeException(nameof(operation), operation, null),
        };
    }

    public static Silk.NET.Direct3D12.CullMode CullMode(RhiCullMode mode)
    {
        return mode switch
        {
            RhiCullMode.None => Silk.NET.Direct3D12.CullMode.None,
            RhiCullMode.Front => Silk.NET.Direct3D12.CullMode.Front,
            RhiCullMode.Back => Silk.NET.Direct3D12.CullMode.Back,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
        };
    }

    public static PrimitiveTopologyType TopologyType(RhiPrimitiveTopology topology)
    {
        // Point and line topologies are named; every other value, including an unknown one, falls
        // to Triangle without throwing, whereas Topology below throws on unknown values.
        return topology switch
        {
            RhiPrimitiveTopology.PointList => PrimitiveTopologyType.Point,
            RhiPrimitiveTopology.LineList or RhiPrimitiveTopology.LineStrip => PrimitiveTopologyType.Line,
            _ => PrimitiveTopologyType.Triangle,
        };
    }

    public static Silk.NET.Core.Native.D3DPrimitiveTopology Topology(RhiPrimitiveTopology topology)
    {
        return topology switch
        {
            RhiPrimitiveTopology.PointList => Silk.NET.Core.Native.D3DPrimitiveTopology.D3DPrimitiveTopologyPointlist,
            RhiPrimitiveTopology.LineList => Silk.NET.Core.Native.D3DPrimitiveTopology.D3DPrimitiveTopologyLinelist,
            RhiPrimitiveTopology.LineStrip => Silk.NET.Core.Native.D3DPrimitiveTopology.D3DPrimitiveTopologyLinestrip,
            RhiPrimitiveTopology.TriangleList => Silk.NET.Core.Native.D3DPrimitiveTopology.D3DPrimitiveTopologyTrianglelist,
            RhiPrimitiveTopology.TriangleStrip => Silk.NET.Core.Native.D3DPrimitiveTopology.D3DPrimitiveTopologyTrianglestrip,
            _ => throw new ArgumentOutOfRangeException(nameof(topology), topology, null),
        };
    }

    public static Silk.NET.Direct3D12.TextureAddressMode AddressMode(RhiAddressMode mode)
    {
        return mode switch
        {
            RhiAddressMode.Repeat => Silk.NET.Direct3D12.TextureAddressMode.Wrap,
            RhiAddressMode.MirrorRepeat => Silk.NET.Direct3D12.TextureAddressMode.Mirror,
            RhiAddressMode.ClampToEdge => Silk.NET.Direct3D12.TextureAddressMode.Clamp,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
        };
    }

    /// <summary>
    /// The filter of a sampler, composed as the headers encode it: minification, magnification and
    /// mip filter in two bits each, anisotropy above them, and the comparison reduction at bit 7.
    /// </summary>
    public static Filter SamplerFilter(in RhiSamplerDescriptor descriptor)
    {
        // A linear filter contributes 1 and any other RhiFilter 0 to its two-bit field.
        int Bits(RhiFilter filter) => filter == RhiFilter.Linear ? 1 : 0;
        // Anisotropy above 1 replaces the three separate filters with 0x55 and ignores them.
        // Otherwise, for example, linear min, linear mag and point mip give (1<<4)|(1<<2)|0 =
        // 0x14.
        var filter = descriptor.MaxAnisotropy > 1
            ? 0x55
            : (Bits(descriptor.MinFilter) << 4) | (Bits(descriptor.MagFilter) << 2) | Bits(descriptor.MipFilter);
        // Setting any compare function, whatever its value, adds 0x80, so 0x14 becomes 0x94 and
        // anisotropic 0x55 becomes 0xD5; the compare function itself is translated elsewhere.
        return (Filter)(descriptor.Compare is null ? filter : filter | 0x80);
    }

    public static ResourceFlags TextureFlags(RhiTextureUsage usage, bool depth)
    {
        var flags = ResourceFlags.None;
        // With an empty usage no branch runs and the result is ResourceFlags.None.
        if (usage.HasFlag(RhiTextureUsage.RenderTarget))
        {
            // Render-target usage on a depth texture asks for depth-stencil permission instead of
            // render-target permission, never both.
            flags |= depth ? ResourceFlags.AllowDepthStencil : ResourceFlags.AllowRenderTarget;
        }
        if (usage.HasFlag(RhiTextureUsage.Storage))
        {
            // Storage usage adds unordered access on top of any render-target flag, so the two can
            // combine.
            flags |= ResourceFlags.AllowUnorderedAccess;
        }
        return flags;
    }

    public static uint ConstantBits(RhiConstant constant)
    {
        // A Bool constant is narrowed to 0 or 1, so raw bits of 0xFFFFFFFF give 1; every other
        // kind passes its raw bits through unchanged.
        return constant.Kind == RhiConstantKind.Bool
            ? constant.Bits != 0 ? 1u : 0u
            : constant.Bits;
    }

    /// <summary>The footprint extent a level whose extent is this has: a block
    /// format's footprints are whole blocks.</summary>
    public static int FootprintExtent(RhiTextureFormat format, int texels)
    {
        // Block formats round up to a multiple of 4: 5 becomes 8, 4 stays 4 and 0 stays 0; other
        // formats keep the extent as given.
        return format.IsBlockCompressed() ? (texels + 3) & ~3 : texels;
    }

    /// <summary>The bytes a row of this many texels cuts into, and the rows a
    /// level of this extent has — for a block format, whole blocks.</summary>
    public static (int RowBytes, int Rows) RowLayout(RhiTextureFormat format, int width, int height)
    {
        if (!format.IsBlockCompressed())
        {
            // Uncompressed rows are width times BytesPerTexel, with one row per texel row.
            return (width * format.BytesPerTexel(), height);
        }

        // Widths and heights round up to whole 4×4 blocks. If BlockBytes returns 16, a 10×6 level
        // gives (10+3)/4 = 3 blocks, which is 48 bytes per row, and (6+3)/4 = 2 rows.
        return ((width + 3) / 4 * format.BlockBytes(), (height + 3) / 4);
    }
}
