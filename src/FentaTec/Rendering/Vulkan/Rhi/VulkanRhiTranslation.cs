using FentaTec.Rendering.Rhi;
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Rhi;

/// <summary>
/// Maps the IGI RHI types onto the equivalent Vulkan ones. The class holds no data of its own:
/// a translation is a <c>switch</c>, and the device fills the structs with the result.
///
/// A few mappings are not one-to-one, and they are noted where they occur rather than hidden:
/// storage buffers are simply buffers in Vulkan, which consults <c>DESCRIPTOR_TYPE_STORAGE_BUFFER</c>
/// only when the bind group is created; and a comparison sampler is an ordinary sampler started
/// with a compare operation.
/// </summary>
public static class VulkanRhiTranslation
{
    /// <summary>Maps a texture format.</summary>
    /// <param name="format">The IGI format.</param>
    /// <returns>The Vulkan format.</returns>
    public static Format TextureFormat(RhiTextureFormat format) => format switch
    {
        RhiTextureFormat.R8Unorm          => Format.R8Unorm,
        RhiTextureFormat.Rg8Unorm         => Format.R8G8Unorm,
        RhiTextureFormat.Rgba8Unorm       => Format.R8G8B8A8Unorm,
        RhiTextureFormat.Rgba8UnormSrgb   => Format.R8G8B8A8Srgb,
        RhiTextureFormat.Bgra8Unorm       => Format.B8G8R8A8Unorm,
        RhiTextureFormat.Bgra8UnormSrgb   => Format.B8G8R8A8Srgb,
        RhiTextureFormat.R16Float         => Format.R16Sfloat,
        RhiTextureFormat.Rg16Float        => Format.R16G16Sfloat,
        RhiTextureFormat.Rgba16Float      => Format.R16G16B16A16Sfloat,
        RhiTextureFormat.R32Float         => Format.R32Sfloat,
        RhiTextureFormat.Rg32Float        => Format.R32G32Sfloat,
        RhiTextureFormat.Rgba32Float      => Format.R32G32B32A32Sfloat,
        RhiTextureFormat.R32Uint          => Format.R32Uint,
        RhiTextureFormat.Rgb10A2Unorm     => Format.A2B10G10R10UnormPack32,
        RhiTextureFormat.Rg11B10Ufloat     => Format.B10G11R11UfloatPack32,
        RhiTextureFormat.Depth32Float     => Format.D32Sfloat,
        RhiTextureFormat.Depth24PlusStencil8  => Format.D24UnormS8Uint,
        RhiTextureFormat.Depth16Unorm     => Format.D16Unorm,
        RhiTextureFormat.Bc1RgbaUnorm     => Format.BC1RgbaUnormBlock,
        RhiTextureFormat.Bc1RgbaUnormSrgb => Format.BC1RgbaSrgbBlock,
        RhiTextureFormat.Bc7RgbaUnorm     => Format.BC7UnormBlock,
        RhiTextureFormat.Bc7RgbaUnormSrgb => Format.BC7SrgbBlock,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Not a texture format."),
    };

    /// <summary>Maps a Vulkan texture format back.</summary>
    /// <param name="format">The Vulkan format.</param>
    /// <returns>The IGI format.</returns>
    public static RhiTextureFormat TextureFormat(Format format) => format switch
    {
        Format.R8Unorm                => RhiTextureFormat.R8Unorm,
        Format.R8G8Unorm              => RhiTextureFormat.Rg8Unorm,
        Format.R8G8B8A8Unorm          => RhiTextureFormat.Rgba8Unorm,
        Format.R8G8B8A8Srgb           => RhiTextureFormat.Rgba8UnormSrgb,
        Format.B8G8R8A8Unorm          => RhiTextureFormat.Bgra8Unorm,
        Format.B8G8R8A8Srgb           => RhiTextureFormat.Bgra8UnormSrgb,
        Format.R16Sfloat              => RhiTextureFormat.R16Float,
        Format.R16G16Sfloat           => RhiTextureFormat.Rg16Float,
        Format.R16G16B16A16Sfloat     => RhiTextureFormat.Rgba16Float,
        Format.R32Sfloat              => RhiTextureFormat.R32Float,
        Format.R32G32Sfloat           => RhiTextureFormat.Rg32Float,
        Format.R32G32B32A32Sfloat     => RhiTextureFormat.Rgba32Float,
        Format.R32Uint                => RhiTextureFormat.R32Uint,
        Format.A2B10G10R10UnormPack32 => RhiTextureFormat.Rgb10A2Unorm,
        Format.B10G11R11UfloatPack32  => RhiTextureFormat.Rg11B10Ufloat,
        Format.D32Sfloat              => RhiTextureFormat.Depth32Float,
        Format.D24UnormS8Uint         => RhiTextureFormat.Depth24PlusStencil8,
        Format.D16Unorm               => RhiTextureFormat.Depth16Unorm,
        Format.BC1RgbaUnormBlock      => RhiTextureFormat.Bc1RgbaUnorm,
        Format.BC1RgbaSrgbBlock       => RhiTextureFormat.Bc1RgbaUnormSrgb,
        Format.BC7UnormBlock          => RhiTextureFormat.Bc7RgbaUnorm,
        Format.BC7SrgbBlock           => RhiTextureFormat.Bc7RgbaUnormSrgb,
        _ => RhiTextureFormat.Undefined,
    };

    /// <summary>Maps a vertex-attribute format.</summary>
    /// <param name="format">The IGI format.</param>
    /// <returns>The Vulkan format.</returns>
    public static Format VertexFormat(RhiVertexFormat format) => format switch
    {
        RhiVertexFormat.Float32    => Format.R32Sfloat,
        RhiVertexFormat.Float32x2  => Format.R32G32Sfloat,
        RhiVertexFormat.Float32x3  => Format.R32G32B32Sfloat,
        RhiVertexFormat.Float32x4  => Format.R32G32B32A32Sfloat,
        RhiVertexFormat.Unorm8x4   => Format.R8G8B8A8Unorm,
        RhiVertexFormat.Uint8x4    => Format.R8G8B8A8Uint,
        RhiVertexFormat.Uint32     => Format.R32Uint,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Not a vertex format."),
    };

    /// <summary>Maps an index format.</summary>
    /// <param name="format">The IGI format.</param>
    /// <returns>The Vulkan index type.</returns>
    public static IndexType IndexFormat(RhiIndexFormat format) =>
        format == RhiIndexFormat.Uint16 ? IndexType.Uint16 : IndexType.Uint32;

    /// <summary>Maps buffer usage. <see cref="RhiBufferUsage.MapRead"/> has no Vulkan bit -- a
    /// destination is a destination -- but it demands host-visible memory, which
    /// <see cref="NeedsHostVisibleMemory"/> reports instead.</summary>
    /// <param name="usage">The IGI usage.</param>
    /// <returns>The Vulkan usage flags.</returns>
    public static BufferUsageFlags BufferUsage(RhiBufferUsage usage)
    {
        // Usage flags combine: each IGI bit adds its Vulkan bits independently, so a buffer marked
        // Vertex and CopyDestination gets VertexBufferBit and TransferDstBit. An empty usage gives
        // zero flags, and Vulkan rejects zero usage when the buffer is created.
        BufferUsageFlags flags = 0;
        // MapWrite and Readback add no bit here; they only affect which memory is chosen, through
        // NeedsHostVisibleMemory.
        if (usage.HasFlag(RhiBufferUsage.CopySource))  flags |= BufferUsageFlags.TransferSrcBit;
        // A query resolve writes results into the buffer by a copy, so it needs the same
        // transfer-destination bit as an ordinary copy target.
        if (usage.HasFlag(RhiBufferUsage.CopyDestination) ||
            usage.HasFlag(RhiBufferUsage.QueryResolve)) flags |= BufferUsageFlags.TransferDstBit;
        if (usage.HasFlag(RhiBufferUsage.Vertex))      flags |= BufferUsageFlags.VertexBufferBit;
        if (usage.HasFlag(RhiBufferUsage.Index))       flags |= BufferUsageFlags.IndexBufferBit;
        if (usage.HasFlag(RhiBufferUsage.Uniform))     flags |= BufferUsageFlags.UniformBufferBit;
        // Storage and ReadOnlyStorage bindings both become storage-buffer descriptors, so this one
        // bit serves both.
        if (usage.HasFlag(RhiBufferUsage.Storage))     flags |= BufferUsageFlags.StorageBufferBit;
        if (usage.HasFlag(RhiBufferUsage.Indirect))    flags |= BufferUsageFlags.IndirectBufferBit;
        // An acceleration-structure input: device-addressable, like the build scratch.
        if (usage.HasFlag(RhiBufferUsage.RayTracingInput))
            flags |= BufferUsageFlags.StorageBufferBit
                   | BufferUsageFlags.ShaderDeviceAddressBit
                   | BufferUsageFlags.AccelerationStructureBuildInputReadOnlyBitKhr;
        // Scratch memory is written by the build and located by device address, so it gets storage
        // and address bits but not the build-input bit.
        if (usage.HasFlag(RhiBufferUsage.AccelerationStructureScratch))
            flags |= BufferUsageFlags.StorageBufferBit | BufferUsageFlags.ShaderDeviceAddressBit;
        // Flags set by more than one IGI bit, such as StorageBufferBit from Storage and
        // AccelerationStructure, are ORed, so duplicates are harmless.
        return flags;
    }

    /// <summary>Whether a buffer of this usage needs host-visible memory.</summary>
    /// <param name="usage">The usage.</param>
    /// <returns>Whether the buffer's memory must be host-visible.</returns>
    public static bool NeedsHostVisibleMemory(RhiBufferUsage usage) =>
        usage.HasFlag(RhiBufferUsage.MapWrite) || usage.HasFlag(RhiBufferUsage.MapRead);

    /// <summary>Maps texture usage.</summary>
    /// <param name="usage">The IGI usage.</param>
    /// <param name="depth">Whether the texture is a depth/stencil format, which Vulkan calls by a
    /// different usage bit.</param>
    /// <returns>The Vulkan usage flags.</returns>
    public static ImageUsageFlags TextureUsage(RhiTextureUsage usage, bool depth)
    {
        // An empty usage gives zero flags, which Vulkan rejects when the image is created.
        ImageUsageFlags flags = 0;
        if (usage.HasFlag(RhiTextureUsage.CopySource))            flags |= ImageUsageFlags.TransferSrcBit;
        if (usage.HasFlag(RhiTextureUsage.CopyDestination))       flags |= ImageUsageFlags.TransferDstBit;
        if (usage.HasFlag(RhiTextureUsage.Sampled))               flags |= ImageUsageFlags.SampledBit;
        if (usage.HasFlag(RhiTextureUsage.Storage))               flags |= ImageUsageFlags.StorageBit;
        // RenderTarget maps to one attachment bit chosen by the caller's depth flag, so a depth
        // format passed with depth false would ask for a colour attachment.
        if (usage.HasFlag(RhiTextureUsage.RenderTarget))
            flags |= depth ? ImageUsageFlags.DepthStencilAttachmentBit : ImageUsageFlags.ColorAttachmentBit;
        return flags;
    }

    /// <summary>Maps the shader stages of a binding.</summary>
    /// <param name="stages">The IGI stages.</param>
    /// <returns>The Vulkan stages.</returns>
    public static ShaderStageFlags ShaderStages(RhiShaderStages stages)
    {
        // Stages outside Vertex, Fragment and Compute are dropped, and an empty selection gives
        // zero, a binding visible to no stage.
        ShaderStageFlags flags = 0;
        if (stages.HasFlag(RhiShaderStages.Vertex))   flags |= ShaderStageFlags.VertexBit;
        if (stages.HasFlag(RhiShaderStages.Fragment)) flags |= ShaderStageFlags.FragmentBit;
        if (stages.HasFlag(RhiShaderStages.Compute))  flags |= ShaderStageFlags.ComputeBit;
        return flags;
    }

    /// <summary>Maps a binding type.</summary>
    /// <param name="type">The IGI type.</param>
    /// <returns>The Vulkan descriptor type.</returns>
    public static DescriptorType BindingType(RhiBindingType type) => type switch
    {
        RhiBindingType.UniformBuffer              => DescriptorType.UniformBuffer,
        RhiBindingType.StorageBuffer or
        RhiBindingType.ReadOnlyStorageBuffer            => DescriptorType.StorageBuffer,
        RhiBindingType.SampledTexture             => DescriptorType.SampledImage,
        RhiBindingType.StorageTexture             => DescriptorType.StorageImage,
        RhiBindingType.Sampler or
        RhiBindingType.ComparisonSampler          => DescriptorType.Sampler,
        RhiBindingType.AccelerationStructure      => DescriptorType.AccelerationStructureKhr,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Not a binding type."),
    };

    /// <summary>Maps a binding type, in its dynamic form for a buffer.</summary>
    /// <param name="type">The IGI type.</param>
    /// <param name="dynamic">Whether the buffer's offset is supplied at bind time.</param>
    /// <returns>The Vulkan descriptor type.</returns>
    public static DescriptorType BindingType(RhiBindingType type, bool dynamic)
    {
        // The static form is only used when no dynamic offset is requested, so the static mapping
        // stays the single source for the other types.
        if (!dynamic) return BindingType(type);

        // Vulkan has dynamic descriptor types only for uniform and storage buffers, so textures,
        // samplers and acceleration structures throw here.
        return type switch
        {
            RhiBindingType.UniformBuffer => DescriptorType.UniformBufferDynamic,
            RhiBindingType.StorageBuffer or
            RhiBindingType.ReadOnlyStorageBuffer => DescriptorType.StorageBufferDynamic,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type,
                     "Only a buffer binding may have a dynamic offset."),
        };
    }

    /// <summary>Maps a comparison.</summary>
    /// <param name="compare">The IGI comparison.</param>
    /// <returns>The Vulkan operator.</returns>
    public static CompareOp Compare(RhiCompare compare) => compare switch
    {
        RhiCompare.Never          => CompareOp.Never,
        RhiCompare.Less           => CompareOp.Less,
        RhiCompare.Equal          => CompareOp.Equal,
        RhiCompare.LessEqual    => CompareOp.LessOrEqual,
        RhiCompare.Greater        => CompareOp.Greater,
        RhiCompare.NotEqual       => CompareOp.NotEqual,
        RhiCompare.GreaterEqual => CompareOp.GreaterOrEqual,
        RhiCompare.Always         => CompareOp.Always,
        _ => throw new ArgumentOutOfRangeException(nameof(compare), compare, "Not a comparison."),
    };

    /// <summary>Maps a blend factor.</summary>
    /// <param name="factor">The IGI factor.</param>
    /// <returns>The Vulkan factor.</returns>
    public static BlendFactor BlendFactor(RhiBlendFactor factor) => factor switch
    {
        RhiBlendFactor.Zero             => Silk.NET.Vulkan.BlendFactor.Zero,
        RhiBlendFactor.One              => Silk.NET.Vulkan.BlendFactor.One,
        RhiBlendFactor.Source              => Silk.NET.Vulkan.BlendFactor.SrcColor,
        RhiBlendFactor.OneMinusSource      => Silk.NET.Vulkan.BlendFactor.OneMinusSrcColor,
        RhiBlendFactor.SourceAlpha         => Silk.NET.Vulkan.BlendFactor.SrcAlpha,
        RhiBlendFactor.OneMinusSourceAlpha => Silk.NET.Vulkan.BlendFactor.OneMinusSrcAlpha,
        RhiBlendFactor.Destination              => Silk.NET.Vulkan.BlendFactor.DstColor,
        RhiBlendFactor.OneMinusDestination      => Silk.NET.Vulkan.BlendFactor.OneMinusDstColor,
        RhiBlendFactor.DestinationAlpha         => Silk.NET.Vulkan.BlendFactor.DstAlpha,
        RhiBlendFactor.OneMinusDestinationAlpha => Silk.NET.Vulkan.BlendFactor.OneMinusDstAlpha,
        _ => throw new ArgumentOutOfRangeException(nameof(factor), factor, "Not a blend factor."),
    };

    /// <summary>Maps a blend operation.</summary>
    /// <param name="operation">The IGI operation.</param>
    /// <returns>The Vulkan operation.</returns>
    public static BlendOp BlendOperation(RhiBlendOperation operation) => operation switch
    {
        RhiBlendOperation.Add             => BlendOp.Add,
        RhiBlendOperation.Subtract        => BlendOp.Subtract,
        RhiBlendOperation.ReverseSubtract => BlendOp.ReverseSubtract,
        RhiBlendOperation.Min             => BlendOp.Min,
        RhiBlendOperation.Max             => BlendOp.Max,
        _ => throw new ArgumentOutOfRangeException(nameof(operation), operation, "Not a blend operation."),
    };

    /// <summary>Maps a colour-write selection.</summary>
    /// <param name="write">The IGI selection.</param>
    /// <returns>The Vulkan channel mask.</returns>
    public static ColorComponentFlags ColorWrite(RhiColorWrite write)
    {
        // Each channel is tested separately, so any subset maps directly: Red with Alpha gives
        // RBit|ABit, and an empty selection writes no channel.
        ColorComponentFlags flags = 0;
        if (write.HasFlag(RhiColorWrite.Red))   flags |= ColorComponentFlags.RBit;
        if (write.HasFlag(RhiColorWrite.Green)) flags |= ColorComponentFlags.GBit;
        if (write.HasFlag(RhiColorWrite.Blue))  flags |= ColorComponentFlags.BBit;
        if (write.HasFlag(RhiColorWrite.Alpha)) flags |= ColorComponentFlags.ABit;
        return flags;
    }

    /// <summary>Maps a primitive topology.</summary>
    /// <param name="topology">The IGI topology.</param>
    /// <returns>The Vulkan topology.</returns>
    public static PrimitiveTopology Topology(RhiPrimitiveTopology topology) => topology switch
    {
        RhiPrimitiveTopology.PointList     => Silk.NET.Vulkan.PrimitiveTopology.PointList,
        RhiPrimitiveTopology.LineList      => Silk.NET.Vulkan.PrimitiveTopology.LineList,
        RhiPrimitiveTopology.LineStrip     => Silk.NET.Vulkan.PrimitiveTopology.LineStrip,
        RhiPrimitiveTopology.TriangleList  => Silk.NET.Vulkan.PrimitiveTopology.TriangleList,
        RhiPrimitiveTopology.TriangleStrip => Silk.NET.Vulkan.PrimitiveTopology.TriangleStrip,
        _ => throw new ArgumentOutOfRangeException(nameof(topology), topology, "Not a topology."),
    };

    /// <summary>Maps a cull mode.</summary>
    /// <param name="mode">The IGI mode.</param>
    /// <returns>The Vulkan mode.</returns>
    public static CullModeFlags CullMode(RhiCullMode mode) => mode switch
    {
        RhiCullMode.None  => CullModeFlags.None,
        RhiCullMode.Front => CullModeFlags.FrontBit,
        RhiCullMode.Back  => CullModeFlags.BackBit,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Not a cull mode."),
    };

    /// <summary>Maps a front-face winding.</summary>
    /// <param name="face">The IGI winding.</param>
    /// <returns>The Vulkan winding.</returns>
    public static FrontFace FrontFace(RhiFrontFace face) =>
        face == RhiFrontFace.Clockwise ? Silk.NET.Vulkan.FrontFace.Clockwise
                                       : Silk.NET.Vulkan.FrontFace.CounterClockwise;

    /// <summary>Maps a vertex step mode.</summary>
    /// <param name="mode">The IGI mode.</param>
    /// <returns>The Vulkan rate.</returns>
    public static VertexInputRate StepMode(RhiVertexStepMode mode) =>
        mode == RhiVertexStepMode.Instance ? VertexInputRate.Instance : VertexInputRate.Vertex;

    /// <summary>Maps a filter.</summary>
    /// <param name="filter">The IGI filter.</param>
    /// <returns>The Vulkan filter.</returns>
    public static Filter Filter(RhiFilter filter) =>
        filter == RhiFilter.Linear ? Silk.NET.Vulkan.Filter.Linear : Silk.NET.Vulkan.Filter.Nearest;

    /// <summary>Maps a mip filter, which Vulkan keeps on the sampler rather than the image view.
    /// </summary>
    /// <param name="filter">The IGI filter.</param>
    /// <returns>The Vulkan mipmap mode.</returns>
    public static SamplerMipmapMode MipmapFilter(RhiFilter filter) =>
        filter == RhiFilter.Linear ? SamplerMipmapMode.Linear : SamplerMipmapMode.Nearest;

    /// <summary>Maps an address mode.</summary>
    /// <param name="mode">The IGI mode.</param>
    /// <returns>The Vulkan mode.</returns>
    public static SamplerAddressMode AddressMode(RhiAddressMode mode) => mode switch
    {
        RhiAddressMode.ClampToEdge => SamplerAddressMode.ClampToEdge,
        RhiAddressMode.Repeat      => SamplerAddressMode.Repeat,
        RhiAddressMode.MirrorRepeat => SamplerAddressMode.MirroredRepeat,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Not an address mode."),
    };

    /// <summary>Maps a view dimension.</summary>
    /// <param name="dimension">The IGI dimension.</param>
    /// <returns>The Vulkan dimension.</returns>
    public static ImageViewType ViewDimension(RhiTextureViewDimension dimension) => dimension switch
    {
        RhiTextureViewDimension.Texture2D      => ImageViewType.Type2D,
        RhiTextureViewDimension.Texture2DArray     => ImageViewType.Type2DArray,
        RhiTextureViewDimension.Cube      => ImageViewType.TypeCube,
        RhiTextureViewDimension.Texture3D    => ImageViewType.Type3D,
        _ => throw new ArgumentOutOfRangeException(nameof(dimension), dimension, "Not a view dimension."),
    };

    /// <summary>Maps a texture dimension.</summary>
    /// <param name="dimension">The IGI dimension.</param>
    /// <returns>The Vulkan image type.</returns>
    public static ImageType TextureDimension(RhiTextureViewDimension dimension) =>
        dimension == RhiTextureViewDimension.Texture3D ? ImageType.Type3D : ImageType.Type2D;

    /// <summary>Maps a load operation.</summary>
    /// <param name="op">The IGI operation.</param>
    /// <returns>The Vulkan operation.</returns>
    public static AttachmentLoadOp LoadOp(RhiLoadOp op) =>
        op == RhiLoadOp.Load ? AttachmentLoadOp.Load : AttachmentLoadOp.Clear;

    /// <summary>Maps a store operation.</summary>
    /// <param name="op">The IGI operation.</param>
    /// <returns>The Vulkan operation.</returns>
    public static AttachmentStoreOp StoreOp(RhiStoreOp op) =>
        op == RhiStoreOp.Discard ? AttachmentStoreOp.DontCare : AttachmentStoreOp.Store;

    /// <summary>Maps a query type.</summary>
    /// <param name="type">The IGI type.</param>
    /// <returns>The Vulkan type.</returns>
    public static QueryType QueryType(RhiQueryType type) =>
        type == RhiQueryType.Occlusion ? Silk.NET.Vulkan.QueryType.Occlusion
                                       : Silk.NET.Vulkan.QueryType.Timestamp;

    /// <summary>The aspects of a texture view of this format. A depth/stencil format is the one
    /// case where the two differ, and a view must name which it samples.</summary>
    /// <param name="format">The format.</param>
    /// <returns>The Vulkan aspect flags.</returns>
    public static ImageAspectFlags Aspects(RhiTextureFormat format)
    {
        // A colour format always gets only the colour aspect, and IsDepth is checked first so
        // HasStencil is only asked of depth formats.
        if (!format.IsDepth()) return ImageAspectFlags.ColorBit;
        // Depth24Stencil8 gives depth and stencil together; Depth32Float and Depth16Unorm give
        // depth alone.
        return format.HasStencil()
             ? ImageAspectFlags.DepthBit | ImageAspectFlags.StencilBit
             : ImageAspectFlags.DepthBit;
    }
}
