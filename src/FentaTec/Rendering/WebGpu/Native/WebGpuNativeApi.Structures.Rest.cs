using System;
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.WebGpu.Native;

// The structures and enums of the native interface that WebGpuNativeApi.Structures.Common.cs does
// not hold, in the same order and numbering as the C header (webgpu.h, and wgpu.h for the
// wgpu-native additions).

[StructLayout(LayoutKind.Sequential)]
public struct WGPUBindGroupEntry
{
    public unsafe WGPUChainedStruct* nextInChain;
    public uint binding;
    /// <summary>
    /// Exactly one of buffer, sampler and textureView is set; the other two stay null handles.
    /// </summary>
    public WGPUBuffer buffer;
    public ulong offset;
    /// <summary>
    /// The native "whole size" value (ulong.MaxValue) binds the buffer from offset to its end.
    /// </summary>
    public ulong size;
    public WGPUSampler sampler;
    public WGPUTextureView textureView;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUBindGroupLayoutEntry
{
    public unsafe WGPUChainedStruct* nextInChain;
    public uint binding;
    public WGPUShaderStage visibility;
    /// <summary>
    /// Zero for a single binding rather than an array of them.
    /// </summary>
    public uint bindingArraySize;
    /// <summary>
    /// Exactly one of the four layouts below describes the binding; the others keep their zero
    /// BindingNotUsed type.
    /// </summary>
    public WGPUBufferBindingLayout buffer;
    public WGPUSamplerBindingLayout sampler;
    public WGPUTextureBindingLayout texture;
    public WGPUStorageTextureBindingLayout storageTexture;
}

public enum WGPUBlendFactor
{
    Undefined = 0,
    Zero = 1,
    One = 2,
    Src = 3,
    OneMinusSrc = 4,
    SrcAlpha = 5,
    OneMinusSrcAlpha = 6,
    Dst = 7,
    OneMinusDst = 8,
    DstAlpha = 9,
    OneMinusDstAlpha = 10,
    SrcAlphaSaturated = 11,
    Constant = 12,
    OneMinusConstant = 13,
    Src1 = 14,
    OneMinusSrc1 = 15,
    Src1Alpha = 16,
    OneMinusSrc1Alpha = 17,
}

public enum WGPUCompareFunction
{
    /// <summary>
    /// Undefined is zero; on a sampler it means no comparison at all.
    /// </summary>
    Undefined = 0,
    Never = 1,
    Less = 2,
    Equal = 3,
    LessEqual = 4,
    Greater = 5,
    NotEqual = 6,
    GreaterEqual = 7,
    Always = 8,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUDepthStencilState
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUTextureFormat format;
    public WGPUOptionalBool depthWriteEnabled;
    public WGPUCompareFunction depthCompare;
    public WGPUStencilFaceState stencilFront;
    public WGPUStencilFaceState stencilBack;
    public uint stencilReadMask;
    public uint stencilWriteMask;
    public int depthBias;
    public float depthBiasSlopeScale;
    public float depthBiasClamp;
}

public enum WGPUFeatureName
{
    CoreFeaturesAndLimits = 0x00000001,
    DepthClipControl = 0x00000002,
    Depth32FloatStencil8 = 0x00000003,
    TextureCompressionBC = 0x00000004,
    TextureCompressionBCSliced3D = 0x00000005,
    TextureCompressionETC2 = 0x00000006,
    TextureCompressionASTC = 0x00000007,
    TextureCompressionASTCSliced3D = 0x00000008,
    TimestampQuery = 0x00000009,
    IndirectFirstInstance = 0x0000000A,
    ShaderF16 = 0x0000000B,
    RG11B10UfloatRenderable = 0x0000000C,
    BGRA8UnormStorage = 0x0000000D,
    Float32Filterable = 0x0000000E,
    Float32Blendable = 0x0000000F,
    ClipDistances = 0x00000010,
    DualSourceBlending = 0x00000011,
    Subgroups = 0x00000012,
    TextureFormatsTier1 = 0x00000013,
    TextureFormatsTier2 = 0x00000014,
    PrimitiveIndex = 0x00000015,

    /// <summary>
    /// The Float32Blendable feature, under the name the backend asks for it by.
    /// </summary>
    Float32BlendableStorage = Float32Blendable,
    /// <summary>
    /// Ray queries in shaders. The standard header has no number for it yet, so it is asked for
    /// under the number wgpu-native gives its own feature (<see cref="WGPUNativeFeature.RayQuery"/>).
    /// </summary>
    StandardizedExtRayQuery = (int)WGPUNativeFeature.RayQuery,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUHubReport
{
    public WGPURegistryReport adapters;
    public WGPURegistryReport devices;
    public WGPURegistryReport queues;
    public WGPURegistryReport pipelineLayouts;
    public WGPURegistryReport shaderModules;
    public WGPURegistryReport bindGroupLayouts;
    public WGPURegistryReport bindGroups;
    public WGPURegistryReport commandBuffers;
    public WGPURegistryReport renderBundles;
    public WGPURegistryReport renderPipelines;
    public WGPURegistryReport computePipelines;
    public WGPURegistryReport pipelineCaches;
    public WGPURegistryReport querySets;
    public WGPURegistryReport buffers;
    public WGPURegistryReport textures;
    public WGPURegistryReport textureViews;
    public WGPURegistryReport samplers;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPULimits
{
    public unsafe WGPUChainedStruct* nextInChain;
    public uint maxTextureDimension1D;
    public uint maxTextureDimension2D;
    public uint maxTextureDimension3D;
    public uint maxTextureArrayLayers;
    public uint maxBindGroups;
    public uint maxBindGroupsPlusVertexBuffers;
    public uint maxBindingsPerBindGroup;
    public uint maxDynamicUniformBuffersPerPipelineLayout;
    public uint maxDynamicStorageBuffersPerPipelineLayout;
    public uint maxSampledTexturesPerShaderStage;
    public uint maxSamplersPerShaderStage;
    public uint maxStorageBuffersPerShaderStage;
    public uint maxStorageTexturesPerShaderStage;
    public uint maxUniformBuffersPerShaderStage;
    /// <summary>
    /// The two binding sizes and maxBufferSize are 64-bit, so the fields after each are aligned
    /// to 8 bytes.
    /// </summary>
    public ulong maxUniformBufferBindingSize;
    public ulong maxStorageBufferBindingSize;
    public uint minUniformBufferOffsetAlignment;
    public uint minStorageBufferOffsetAlignment;
    public uint maxVertexBuffers;
    public ulong maxBufferSize;
    public uint maxVertexAttributes;
    public uint maxVertexBufferArrayStride;
    public uint maxInterStageShaderVariables;
    public uint maxColorAttachments;
    public uint maxColorAttachmentBytesPerSample;
    public uint maxComputeWorkgroupStorageSize;
    public uint maxComputeInvocationsPerWorkgroup;
    public uint maxComputeWorkgroupSizeX;
    public uint maxComputeWorkgroupSizeY;
    public uint maxComputeWorkgroupSizeZ;
    public uint maxComputeWorkgroupsPerDimension;
    public uint maxImmediateSize;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPURenderPassDepthStencilAttachment
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUTextureView view;
    public WGPULoadOp depthLoadOp;
    public WGPUStoreOp depthStoreOp;
    public float depthClearValue;
    public uint depthReadOnly;
    /// <summary>
    /// A format without stencil leaves the stencil operations Undefined.
    /// </summary>
    public WGPULoadOp stencilLoadOp;
    public WGPUStoreOp stencilStoreOp;
    public uint stencilClearValue;
    public uint stencilReadOnly;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPURenderPipelineDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
    public WGPUPipelineLayout layout;
    public WGPUVertexState vertex;
    public WGPUPrimitiveState primitive;
    /// <summary>
    /// Null for a pipeline without a depth attachment, as fragment is null for one without a
    /// fragment stage.
    /// </summary>
    public unsafe WGPUDepthStencilState* depthStencil;
    public WGPUMultisampleState multisample;
    public unsafe WGPUFragmentState* fragment;
}

public enum WGPURequestDeviceStatus
{
    Success = 1,
    CallbackCancelled = 2,
    Error = 3,
}

public enum WGPUSType
{
    ShaderSourceSPIRV = 0x00000001,
    ShaderSourceWGSL = 0x00000002,
    RenderPassMaxDrawCount = 0x00000003,
    SurfaceSourceMetalLayer = 0x00000004,
    SurfaceSourceWindowsHWND = 0x00000005,
    SurfaceSourceXlibWindow = 0x00000006,
    SurfaceSourceWaylandSurface = 0x00000007,
    SurfaceSourceAndroidNativeWindow = 0x00000008,
    SurfaceSourceXCBWindow = 0x00000009,
    SurfaceColorManagement = 0x0000000A,
    RequestAdapterWebXROptions = 0x0000000B,
    TextureComponentSwizzleDescriptor = 0x0000000C,
    ExternalTextureBindingLayout = 0x0000000D,
    ExternalTextureBindingEntry = 0x0000000E,
    CompatibilityModeLimits = 0x0000000F,
    TextureBindingViewDimension = 0x00000010,
}

public enum WGPUSamplerBindingType
{
    BindingNotUsed = 0,
    Undefined = 1,
    Filtering = 2,
    NonFiltering = 3,
    Comparison = 4,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUSamplerBindingLayout
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUSamplerBindingType type;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUSamplerDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
    public WGPUAddressMode addressModeU;
    public WGPUAddressMode addressModeV;
    public WGPUAddressMode addressModeW;
    public WGPUFilterMode magFilter;
    public WGPUFilterMode minFilter;
    public WGPUMipmapFilterMode mipmapFilter;
    public float lodMinClamp;
    public float lodMaxClamp;
    public WGPUCompareFunction compare;
    /// <summary>
    /// A 16-bit field in the native struct; 1 turns anisotropic filtering off.
    /// </summary>
    public ushort maxAnisotropy;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUShaderModuleDescriptor
{
    /// <summary>
    /// The source is not a field: it is chained here, as a WGPUShaderSourceWGSL or SPIR-V source.
    /// </summary>
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
}

/// <summary>
/// wgpu-native's descriptor for passing SPIR-V words straight through, without translation.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUShaderModuleDescriptorSpirV
{
    public WGPUStringView label;
    /// <summary>
    /// The number of 32-bit words that source points to, not a byte count.
    /// </summary>
    public uint sourceSize;
    public unsafe uint* source;
}

/// <summary>
/// The checks a trusted shader module keeps compiled in; None drops them all.
/// </summary>
[Flags]
public enum WGPUShaderRuntimeChecks : ulong
{
    None = 0,
    BoundsChecks = 1 << 0,
    ForceLoopBounding = 1 << 1,
    RayQueryInitializationTracking = 1 << 2,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUShaderSourceWGSL
{
    public WGPUChainedStruct chain;
    public WGPUStringView code;
}

[Flags]
public enum WGPUShaderStage : ulong
{
    None = 0,
    Vertex = 0x1,
    Fragment = 0x2,
    Compute = 0x4,
}

public enum WGPUStatus
{
    Success = 1,
    Error = 2,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUStencilFaceState
{
    public WGPUCompareFunction compare;
    public WGPUStencilOperation failOp;
    public WGPUStencilOperation depthFailOp;
    public WGPUStencilOperation passOp;
}

public enum WGPUStencilOperation
{
    Undefined = 0,
    Keep = 1,
    Zero = 2,
    Replace = 3,
    Invert = 4,
    IncrementClamp = 5,
    DecrementClamp = 6,
    IncrementWrap = 7,
    DecrementWrap = 8,
}

public enum WGPUStorageTextureAccess
{
    BindingNotUsed = 0,
    Undefined = 1,
    WriteOnly = 2,
    ReadOnly = 3,
    ReadWrite = 4,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUStorageTextureBindingLayout
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStorageTextureAccess access;
    public WGPUTextureFormat format;
    public WGPUTextureViewDimension viewDimension;
}

public enum WGPUStoreOp
{
    Undefined = 0,
    Store = 1,
    Discard = 2,
}

/// <summary>
/// A UTF-8 string passed by pointer and byte length; it need not end in a zero byte.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUStringView
{
    /// <summary>
    /// A null pointer with length zero is the empty string; with the native "string length"
    /// value (nuint.MaxValue) a non-null pointer is read up to its zero byte instead.
    /// </summary>
    public unsafe byte* data;
    public nuint length;
}

/// <summary>
/// The feature list is allocated natively; free it with wgpuSupportedFeaturesFreeMembers.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUSupportedFeatures
{
    public nuint featureCount;
    public unsafe WGPUFeatureName* features;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUSupportedInstanceFeatures
{
    public nuint featureCount;
    public unsafe WGPUInstanceFeatureName* features;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUSupportedWGSLLanguageFeatures
{
    public nuint featureCount;
    public unsafe WGPUWGSLLanguageFeatureName* features;
}

/// <summary>
/// The three arrays are allocated natively; free them with wgpuSurfaceCapabilitiesFreeMembers.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUSurfaceCapabilities
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUTextureUsage usages;
    public nuint formatCount;
    public unsafe WGPUTextureFormat* formats;
    public nuint presentModeCount;
    public unsafe WGPUPresentMode* presentModes;
    public nuint alphaModeCount;
    public unsafe WGPUCompositeAlphaMode* alphaModes;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUSurfaceConfiguration
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUDevice device;
    public WGPUTextureFormat format;
    public WGPUTextureUsage usage;
    public uint width;
    public uint height;
    public nuint viewFormatCount;
    public unsafe WGPUTextureFormat* viewFormats;
    public WGPUCompositeAlphaMode alphaMode;
    public WGPUPresentMode presentMode;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUSurfaceDescriptor
{
    /// <summary>
    /// The window is not a field: it is chained here, as one of the WGPUSurfaceSource structs.
    /// </summary>
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
}

public enum WGPUSurfaceGetCurrentTextureStatus
{
    SuccessOptimal = 1,
    SuccessSuboptimal = 2,
    Timeout = 3,
    Outdated = 4,
    Lost = 5,
    Error = 6,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUSurfaceSourceMetalLayer
{
    public WGPUChainedStruct chain;
    public unsafe void* layer;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUSurfaceSourceWaylandSurface
{
    public WGPUChainedStruct chain;
    public unsafe void* display;
    public unsafe void* surface;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUSurfaceSourceWindowsHWND
{
    public WGPUChainedStruct chain;
    public unsafe void* hinstance;
    public unsafe void* hwnd;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUSurfaceSourceXlibWindow
{
    public WGPUChainedStruct chain;
    public unsafe void* display;
    /// <summary>
    /// An X11 Window is an integer id, not a pointer, so it is carried as 64 bits.
    /// </summary>
    public ulong window;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUSurfaceTexture
{
    public unsafe WGPUChainedStruct* nextInChain;
    /// <summary>
    /// Set only for the two success statuses; the caller releases it.
    /// </summary>
    public WGPUTexture texture;
    public WGPUSurfaceGetCurrentTextureStatus status;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUTexelCopyBufferInfo
{
    public WGPUTexelCopyBufferLayout layout;
    public WGPUBuffer buffer;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUTexelCopyBufferLayout
{
    public ulong offset;
    /// <summary>
    /// A multiple of 256 for buffer copies; uint.MaxValue leaves a stride undefined, which only a
    /// single row or image may do.
    /// </summary>
    public uint bytesPerRow;
    public uint rowsPerImage;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUTexelCopyTextureInfo
{
    public WGPUTexture texture;
    public uint mipLevel;
    public WGPUOrigin3D origin;
    public WGPUTextureAspect aspect;
}

public enum WGPUTextureAspect
{
    Undefined = 0,
    All = 1,
    StencilOnly = 2,
    DepthOnly = 3,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUTextureBindingLayout
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUTextureSampleType sampleType;
    public WGPUTextureViewDimension viewDimension;
    public uint multisampled;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUTextureDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
    public WGPUTextureUsage usage;
    public WGPUTextureDimension dimension;
    public WGPUExtent3D size;
    public WGPUTextureFormat format;
    public uint mipLevelCount;
    public uint sampleCount;
    public nuint viewFormatCount;
    public unsafe WGPUTextureFormat* viewFormats;
}

/// <summary>
/// The C names start with a digit (WGPUTextureDimension_2D), so the members carry a D before it.
/// </summary>
public enum WGPUTextureDimension
{
    Undefined = 0,
    D1 = 1,
    D2 = 2,
    D3 = 3,
}

public enum WGPUTextureFormat
{
    Undefined = 0x00,
    R8Unorm = 0x01,
    R8Snorm = 0x02,
    R8Uint = 0x03,
    R8Sint = 0x04,
    R16Unorm = 0x05,
    R16Snorm = 0x06,
    R16Uint = 0x07,
    R16Sint = 0x08,
    R16Float = 0x09,
    RG8Unorm = 0x0A,
    RG8Snorm = 0x0B,
    RG8Uint = 0x0C,
    RG8Sint = 0x0D,
    R32Float = 0x0E,
    R32Uint = 0x0F,
    R32Sint = 0x10,
    RG16Unorm = 0x11,
    RG16Snorm = 0x12,
    RG16Uint = 0x13,
    RG16Sint = 0x14,
    RG16Float = 0x15,
    RGBA8Unorm = 0x16,
    RGBA8UnormSrgb = 0x17,
    RGBA8Snorm = 0x18,
    RGBA8Uint = 0x19,
    RGBA8Sint = 0x1A,
    BGRA8Unorm = 0x1B,
    BGRA8UnormSrgb = 0x1C,
    RGB10A2Uint = 0x1D,
    RGB10A2Unorm = 0x1E,
    RG11B10Ufloat = 0x1F,
    RGB9E5Ufloat = 0x20,
    RG32Float = 0x21,
    RG32Uint = 0x22,
    RG32Sint = 0x23,
    RGBA16Unorm = 0x24,
    RGBA16Snorm = 0x25,
    RGBA16Uint = 0x26,
    RGBA16Sint = 0x27,
    RGBA16Float = 0x28,
    RGBA32Float = 0x29,
    RGBA32Uint = 0x2A,
    RGBA32Sint = 0x2B,
    Stencil8 = 0x2C,
    Depth16Unorm = 0x2D,
    Depth24Plus = 0x2E,
    Depth24PlusStencil8 = 0x2F,
    Depth32Float = 0x30,
    Depth32FloatStencil8 = 0x31,
    BC1RGBAUnorm = 0x32,
    BC1RGBAUnormSrgb = 0x33,
    BC2RGBAUnorm = 0x34,
    BC2RGBAUnormSrgb = 0x35,
    BC3RGBAUnorm = 0x36,
    BC3RGBAUnormSrgb = 0x37,
    BC4RUnorm = 0x38,
    BC4RSnorm = 0x39,
    BC5RGUnorm = 0x3A,
    BC5RGSnorm = 0x3B,
    BC6HRGBUfloat = 0x3C,
    BC6HRGBFloat = 0x3D,
    BC7RGBAUnorm = 0x3E,
    BC7RGBAUnormSrgb = 0x3F,
    ETC2RGB8Unorm = 0x40,
    ETC2RGB8UnormSrgb = 0x41,
    ETC2RGB8A1Unorm = 0x42,
    ETC2RGB8A1UnormSrgb = 0x43,
    ETC2RGBA8Unorm = 0x44,
    ETC2RGBA8UnormSrgb = 0x45,
    EACR11Unorm = 0x46,
    EACR11Snorm = 0x47,
    EACRG11Unorm = 0x48,
    EACRG11Snorm = 0x49,
    ASTC4x4Unorm = 0x4A,
    ASTC4x4UnormSrgb = 0x4B,
    ASTC5x4Unorm = 0x4C,
    ASTC5x4UnormSrgb = 0x4D,
    ASTC5x5Unorm = 0x4E,
    ASTC5x5UnormSrgb = 0x4F,
    ASTC6x5Unorm = 0x50,
    ASTC6x5UnormSrgb = 0x51,
    ASTC6x6Unorm = 0x52,
    ASTC6x6UnormSrgb = 0x53,
    ASTC8x5Unorm = 0x54,
    ASTC8x5UnormSrgb = 0x55,
    ASTC8x6Unorm = 0x56,
    ASTC8x6UnormSrgb = 0x57,
    ASTC8x8Unorm = 0x58,
    ASTC8x8UnormSrgb = 0x59,
    ASTC10x5Unorm = 0x5A,
    ASTC10x5UnormSrgb = 0x5B,
    ASTC10x6Unorm = 0x5C,
    ASTC10x6UnormSrgb = 0x5D,
    ASTC10x8Unorm = 0x5E,
    ASTC10x8UnormSrgb = 0x5F,
    ASTC10x10Unorm = 0x60,
    ASTC10x10UnormSrgb = 0x61,
    ASTC12x10Unorm = 0x62,
    ASTC12x10UnormSrgb = 0x63,
    ASTC12x12Unorm = 0x64,
    ASTC12x12UnormSrgb = 0x65,
}

public enum WGPUTextureSampleType
{
    BindingNotUsed = 0,
    Undefined = 1,
    Float = 2,
    UnfilterableFloat = 3,
    Depth = 4,
    Sint = 5,
    Uint = 6,
}

[Flags]
public enum WGPUTextureUsage : ulong
{
    None = 0,
    CopySrc = 0x01,
    CopyDst = 0x02,
    TextureBinding = 0x04,
    StorageBinding = 0x08,
    RenderAttachment = 0x10,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUTextureViewDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
    public WGPUTextureFormat format;
    public WGPUTextureViewDimension dimension;
    public uint baseMipLevel;
    public uint mipLevelCount;
    public uint baseArrayLayer;
    public uint arrayLayerCount;
    public WGPUTextureAspect aspect;
    /// <summary>
    /// None takes the usage of the texture the view is made from.
    /// </summary>
    public WGPUTextureUsage usage;
}

/// <summary>
/// As with WGPUTextureDimension, the members carry a D before the C name's leading digit.
/// </summary>
public enum WGPUTextureViewDimension
{
    Undefined = 0,
    D1 = 1,
    D2 = 2,
    D2Array = 3,
    Cube = 4,
    CubeArray = 5,
    D3 = 6,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUUncapturedErrorCallbackInfo
{
    public unsafe WGPUChainedStruct* nextInChain;
    /// <summary>
    /// The device argument is a pointer to the handle, as in the device-lost callback.
    /// </summary>
    public unsafe delegate* unmanaged[Cdecl]<WGPUDevice*, WGPUErrorType, WGPUStringView, void*, void*, void> callback;
    public unsafe void* userdata1;
    public unsafe void* userdata2;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUVertexAttribute
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUVertexFormat format;
    public ulong offset;
    public uint shaderLocation;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUVertexBufferLayout
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUVertexStepMode stepMode;
    public ulong arrayStride;
    public nuint attributeCount;
    public unsafe WGPUVertexAttribute* attributes;
}

public enum WGPUVertexFormat
{
    Uint8 = 0x01,
    Uint8x2 = 0x02,
    Uint8x4 = 0x03,
    Sint8 = 0x04,
    Sint8x2 = 0x05,
    Sint8x4 = 0x06,
    Unorm8 = 0x07,
    Unorm8x2 = 0x08,
    Unorm8x4 = 0x09,
    Snorm8 = 0x0A,
    Snorm8x2 = 0x0B,
    Snorm8x4 = 0x0C,
    Uint16 = 0x0D,
    Uint16x2 = 0x0E,
    Uint16x4 = 0x0F,
    Sint16 = 0x10,
    Sint16x2 = 0x11,
    Sint16x4 = 0x12,
    Unorm16 = 0x13,
    Unorm16x2 = 0x14,
    Unorm16x4 = 0x15,
    Snorm16 = 0x16,
    Snorm16x2 = 0x17,
    Snorm16x4 = 0x18,
    Float16 = 0x19,
    Float16x2 = 0x1A,
    Float16x4 = 0x1B,
    Float32 = 0x1C,
    Float32x2 = 0x1D,
    Float32x3 = 0x1E,
    Float32x4 = 0x1F,
    Uint32 = 0x20,
    Uint32x2 = 0x21,
    Uint32x3 = 0x22,
    Uint32x4 = 0x23,
    Sint32 = 0x24,
    Sint32x2 = 0x25,
    Sint32x3 = 0x26,
    Sint32x4 = 0x27,
    Unorm10_10_10_2 = 0x28,
    Unorm8x4BGRA = 0x29,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUVertexState
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUShaderModule module;
    public WGPUStringView entryPoint;
    public nuint constantCount;
    public unsafe WGPUConstantEntry* constants;
    public nuint bufferCount;
    public unsafe WGPUVertexBufferLayout* buffers;
}

public enum WGPUVertexStepMode
{
    Undefined = 0,
    Vertex = 1,
    Instance = 2,
}

public enum WGPUWaitStatus
{
    Success = 1,
    TimedOut = 2,
    Error = 3,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUWaylandDisplayHandle
{
    public unsafe void* display;
}

public enum WGPUWGSLLanguageFeatureName
{
    ReadonlyAndReadwriteStorageTextures = 1,
    Packed4x8IntegerDotProduct = 2,
    UnrestrictedPointerParameters = 3,
    PointerCompositeAccess = 4,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUXcbDisplayHandle
{
    public unsafe void* connection;
    public int screen;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUXlibDisplayHandle
{
    public unsafe void* display;
    public int screen;
}
