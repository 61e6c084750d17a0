/*
 * Declares the blittable structs and integer-valued enums that the WebGPU native bindings pass to
 * and receive from the C API, so each struct's field order and width have to match the C
 * declaration for native code to read it correctly. Descriptors are filled in managed code and
 * passed by pointer, with optional extensions linked through nextInChain as a list of
 * WGPUChainedStruct headers. The extension structs embed that header as their first field, so
 * their address can serve as a chain pointer. Asynchronous requests take a callback-info struct
 * holding a Cdecl function pointer and two opaque userdata pointers, which come back as the
 * callback's last two arguments.
 */
using System;
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.WebGpu.Native;

/// <summary>
/// Extension for a bind group entry. Because chain is embedded by value as the first field, a
/// pointer to this struct can be stored in a descriptor's nextInChain. Here each pointer comes
/// before its count, the reverse of most descriptors in this file, and reordering them would shift
/// every later field.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUBindGroupEntryExtras
{
    public WGPUChainedStruct chain;
    /// <summary>
    /// Each pointer/count pair describes one unmanaged array: the pointer must address at least
    /// count elements and stay valid and unmoved until the native call that reads it returns.
    /// </summary>
    public unsafe WGPUBuffer* buffers;
    public nuint bufferCount;
    public unsafe WGPUSampler* samplers;
    public nuint samplerCount;
    public unsafe WGPUTextureView* textureViews;
    public nuint textureViewCount;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUBindGroupLayoutDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
    /// <summary>
    /// nuint matches C size_t, so this field is 8 bytes in a 64-bit process and 4 in a 32-bit one.
    /// entries must point to that many layout entries.
    /// </summary>
    public nuint entryCount;
    public unsafe WGPUBindGroupLayoutEntry* entries;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUBindGroupLayoutEntryExtras
{
    public WGPUChainedStruct chain;
    public uint count;
}

/// <summary>
/// The three fields are int-sized enums laid out sequentially, so the struct is 12 bytes with no
/// padding.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUBlendComponent
{
    public WGPUBlendOperation operation;
    public WGPUBlendFactor srcFactor;
    public WGPUBlendFactor dstFactor;
}

/// <summary>
/// Undefined is 0, so a zero-filled WGPUBlendComponent carries operation Undefined rather than Add.
/// </summary>
public enum WGPUBlendOperation
{
    Undefined = 0,
    Add = 1,
    Subtract = 2,
    ReverseSubtract = 3,
    Min = 4,
    Max = 5,
}

/// <summary>
/// Holds separate components for color and alpha, embedded by value: 2 × 12 = 24 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUBlendState
{
    public WGPUBlendComponent color;
    public WGPUBlendComponent alpha;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUBufferBindingLayout
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUBufferBindingType type;
    /// <summary>
    /// uint stands in for the C 32-bit boolean: 0 is false and any nonzero value is true.
    /// </summary>
    public uint hasDynamicOffset;
    public ulong minBindingSize;
}

/// <summary>
/// Zero is BindingNotUsed and Undefined is 1, so a zero-filled WGPUBufferBindingLayout marks the
/// buffer slot as unused rather than undefined.
/// </summary>
public enum WGPUBufferBindingType
{
    BindingNotUsed = 0,
    Undefined = 1,
    Uniform = 2,
    Storage = 3,
    ReadOnlyStorage = 4,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUBufferDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
    public WGPUBufferUsage usage;
    public ulong size;
    /// <summary>
    /// A uint used as a boolean, as with hasDynamicOffset.
    /// </summary>
    public uint mappedAtCreation;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUBufferMapCallbackInfo
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUCallbackMode mode;
    /// <summary>
    /// The callback receives the status, a message view, then userdata1 and userdata2 unchanged. A
    /// managed target has to be a static method marked UnmanagedCallersOnly with the Cdecl
    /// convention before its address can be taken as this function pointer.
    /// </summary>
    public unsafe delegate* unmanaged[Cdecl]<WGPUMapAsyncStatus, WGPUStringView, void*, void*, void> callback;
    public unsafe void* userdata1;
    public unsafe void* userdata2;
}

/// <summary>
/// Members start at 1, so default(WGPUBufferMapState) is 0, which no member names.
/// </summary>
public enum WGPUBufferMapState
{
    Unmapped = 1,
    Pending = 2,
    Mapped = 3,
}

/// <summary>
/// The ulong underlying type makes the field 8 bytes, matching 64-bit C flag words. Flags combine
/// with |; for example, MapRead | CopyDst is 0x9.
/// </summary>
[Flags]
public enum WGPUBufferUsage : ulong
{
    None = 0,
    MapRead = 0x00000001,
    MapWrite = 0x00000002,
    CopySrc = 0x00000004,
    CopyDst = 0x00000008,
    Index = 0x00000010,
    Vertex = 0x00000020,
    Uniform = 0x00000040,
    Storage = 0x00000080,
    Indirect = 0x00000100,
    QueryResolve = 0x00000200,
}

/// <summary>
/// No member is 0, so a zero-filled callback-info struct leaves mode at a value that names no mode.
/// </summary>
public enum WGPUCallbackMode
{
    WaitAnyOnly = 1,
    AllowProcessEvents = 2,
    AllowSpontaneous = 3,
}

/// <summary>
/// Forms a singly linked list through next, ended by a null pointer. sType tells the reader which
/// larger struct begins with this header, so it must agree with the struct actually pointed to.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUChainedStruct
{
    public unsafe WGPUChainedStruct* next;
    public WGPUSType sType;
}

/// <summary>
/// Four doubles make 32 bytes, embedded by value as clearValue in WGPURenderPassColorAttachment.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUColor
{
    public double r;
    public double g;
    public double b;
    public double a;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUColorTargetState
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUTextureFormat format;
    /// <summary>
    /// Held as a pointer rather than by value, so a null pointer is how the C side expresses "no
    /// blend state".
    /// </summary>
    public unsafe WGPUBlendState* blend;
    public WGPUColorWriteMask writeMask;
}

/// <summary>
/// All is 0xF, which equals Red | Green | Blue | Alpha (1 + 2 + 4 + 8).
/// </summary>
[Flags]
public enum WGPUColorWriteMask : ulong
{
    None = 0,
    Red = 0x1,
    Green = 0x2,
    Blue = 0x4,
    Alpha = 0x8,
    All = 0xF,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUCommandBufferDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUCommandEncoderDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUCompatibilityModeLimits
{
    public WGPUChainedStruct chain;
    public uint maxStorageBuffersInVertexStage;
    public uint maxStorageTexturesInVertexStage;
    public uint maxStorageBuffersInFragmentStage;
    public uint maxStorageTexturesInFragmentStage;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUCompilationInfo
{
    public unsafe WGPUChainedStruct* nextInChain;
    public nuint messageCount;
    /// <summary>
    /// messageCount entries are read from messages; the count comes first, so the pair is in the
    /// opposite order from WGPUBindGroupEntryExtras.
    /// </summary>
    public unsafe WGPUCompilationMessage* messages;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUCompilationInfoCallbackInfo
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUCallbackMode mode;
    /// <summary>
    /// Unlike the other callbacks here, this one gets its payload as a pointer to
    /// WGPUCompilationInfo rather than by value.
    /// </summary>
    public unsafe delegate* unmanaged[Cdecl]<WGPUCompilationInfoRequestStatus, WGPUCompilationInfo*, void*, void*, void> callback;
    public unsafe void* userdata1;
    public unsafe void* userdata2;
}

public enum WGPUCompilationInfoRequestStatus
{
    Success = 1,
    CallbackCancelled = 2,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUCompilationMessage
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView message;
    public WGPUCompilationMessageType type;
    /// <summary>
    /// The four positions are ulong, so each is 8 bytes and the struct's layout depends on all four
    /// staying that width.
    /// </summary>
    public ulong lineNum;
    public ulong linePos;
    public ulong offset;
    public ulong length;
}

public enum WGPUCompilationMessageType
{
    Error = 1,
    Warning = 2,
    Info = 3,
}

/// <summary>
/// Auto is 0, so a zero-filled field selects Auto.
/// </summary>
public enum WGPUCompositeAlphaMode
{
    Auto = 0,
    Opaque = 1,
    Premultiplied = 2,
    Unpremultiplied = 3,
    Inherit = 4,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUComputePassDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
    /// <summary>
    /// A pointer, so passes without timestamp writes can leave it null.
    /// </summary>
    public unsafe WGPUPassTimestampWrites* timestampWrites;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUComputePipelineDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
    public WGPUPipelineLayout layout;
    public WGPUComputeState compute;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUComputeState
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUShaderModule module;
    public WGPUStringView entryPoint;
    /// <summary>
    /// constantCount entries are read from constants, in the same pairing used by
    /// WGPUFragmentState.
    /// </summary>
    public nuint constantCount;
    public unsafe WGPUConstantEntry* constants;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUConstantEntry
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView key;
    public double value;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUCreateComputePipelineAsyncCallbackInfo
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUCallbackMode mode;
    /// <summary>
    /// The callback receives the status, the created pipeline handle, a message view, and the two
    /// userdata pointers.
    /// </summary>
    public unsafe delegate* unmanaged[Cdecl]<WGPUCreatePipelineAsyncStatus, WGPUComputePipeline, WGPUStringView, void*, void*, void> callback;
    public unsafe void* userdata1;
    public unsafe void* userdata2;
}

public enum WGPUCreatePipelineAsyncStatus
{
    Success = 1,
    CallbackCancelled = 2,
    ValidationError = 3,
    InternalError = 4,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUCreateRenderPipelineAsyncCallbackInfo
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUCallbackMode mode;
    public unsafe delegate* unmanaged[Cdecl]<WGPUCreatePipelineAsyncStatus, WGPURenderPipeline, WGPUStringView, void*, void*, void> callback;
    public unsafe void* userdata1;
    public unsafe void* userdata2;
}

/// <summary>
/// Undefined (0) differs from None (1): a zero-filled WGPUPrimitiveState has cullMode Undefined,
/// not None.
/// </summary>
public enum WGPUCullMode
{
    Undefined = 0,
    None = 1,
    Front = 2,
    Back = 3,
}

/// <summary>
/// The queue descriptor and both callback-info structs are embedded by value, so their fields lie
/// inline and changing any of them changes this struct's size and offsets.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUDeviceDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
    public nuint requiredFeatureCount;
    public unsafe WGPUFeatureName* requiredFeatures;
    /// <summary>
    /// A pointer, so it can be null when no limits are requested.
    /// </summary>
    public unsafe WGPULimits* requiredLimits;
    public WGPUQueueDescriptor defaultQueue;
    public WGPUDeviceLostCallbackInfo deviceLostCallbackInfo;
    public WGPUUncapturedErrorCallbackInfo uncapturedErrorCallbackInfo;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUDeviceExtras
{
    public WGPUChainedStruct chain;
    public WGPUStringView tracePath;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUDeviceLostCallbackInfo
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUCallbackMode mode;
    /// <summary>
    /// Unlike the other callbacks here, the device argument is WGPUDevice*, a pointer to the handle
    /// rather than the handle itself.
    /// </summary>
    public unsafe delegate* unmanaged[Cdecl]<WGPUDevice*, WGPUDeviceLostReason, WGPUStringView, void*, void*, void> callback;
    public unsafe void* userdata1;
    public unsafe void* userdata2;
}

public enum WGPUDeviceLostReason
{
    Unknown = 1,
    Destroyed = 2,
    CallbackCancelled = 3,
    FailedCreation = 4,
}

public enum WGPUDx12Compiler
{
    Undefined = 0,
    Fxc = 1,
    Dxc = 2,
}

public enum WGPUDx12SwapchainKind
{
    Undefined = 0,
    DxgiFromHwnd = 1,
    DxgiFromVisual = 2,
}

/// <summary>
/// V6_0 is 0, so a zero-filled WGPUInstanceExtras selects 6.0. Each member V6_N has the value N.
/// </summary>
public enum WGPUDxcMaxShaderModel
{
    V6_0 = 0,
    V6_1 = 1,
    V6_2 = 2,
    V6_3 = 3,
    V6_4 = 4,
    V6_5 = 5,
    V6_6 = 6,
    V6_7 = 7,
}

/// <summary>
/// The numbering is offset from WGPUErrorType: Validation is 1 here but 2 there, so a value cannot
/// be cast between the two enums without remapping.
/// </summary>
public enum WGPUErrorFilter
{
    Validation = 1,
    OutOfMemory = 2,
    Internal = 3,
}

public enum WGPUErrorType
{
    NoError = 1,
    Validation = 2,
    OutOfMemory = 3,
    Internal = 4,
    Unknown = 5,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUExtent3D
{
    public uint width;
    public uint height;
    public uint depthOrArrayLayers;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUExternalTextureBindingEntry
{
    public WGPUChainedStruct chain;
    public WGPUExternalTexture externalTexture;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUExternalTextureBindingLayout
{
    public WGPUChainedStruct chain;
}

public enum WGPUFeatureLevel
{
    Undefined = 0,
    Compatibility = 1,
    Core = 2,
}

public enum WGPUFilterMode
{
    Undefined = 0,
    Nearest = 1,
    Linear = 2,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUFragmentState
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUShaderModule module;
    public WGPUStringView entryPoint;
    public nuint constantCount;
    public unsafe WGPUConstantEntry* constants;
    public nuint targetCount;
    public unsafe WGPUColorTargetState* targets;
}

public enum WGPUFrontFace
{
    Undefined = 0,
    CCW = 1,
    CW = 2,
}

/// <summary>
/// Wraps a 64-bit id in a struct so it passes with the same layout as its C counterpart.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUFuture
{
    public ulong id;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUFutureWaitInfo
{
    public WGPUFuture future;
    /// <summary>
    /// A uint used as a boolean, separate from the id in future.
    /// </summary>
    public uint completed;
}

public enum WGPUGLFenceBehaviour
{
    Normal = 0,
    AutoFinish = 1,
}

/// <summary>
/// Automatic is 0 and VersionN has the value N + 1; for example, Version2 is 3.
/// </summary>
public enum WGPUGles3MinorVersion
{
    Automatic = 0,
    Version0 = 1,
    Version1 = 2,
    Version2 = 3,
}

/// <summary>
/// Both reports are embedded by value, so this struct's layout follows theirs.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUGlobalReport
{
    public WGPURegistryReport surfaces;
    public WGPUHubReport hub;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUImageSubresourceRange
{
    public WGPUTextureAspect aspect;
    public uint baseMipLevel;
    public uint mipLevelCount;
    public uint baseArrayLayer;
    public uint arrayLayerCount;
}

public enum WGPUIndexFormat
{
    Undefined = 0,
    Uint16 = 1,
    Uint32 = 2,
}

/// <summary>
/// All is 0, so an empty mask means every backend. Primary is 1 | 4 | 8 | 32 = 45 (0x2D), and
/// Secondary is GL alone, 2.
/// </summary>
[Flags]
public enum WGPUInstanceBackend : ulong
{
    All = 0,
    Vulkan = 1 << 0,
    GL = 1 << 1,
    Metal = 1 << 2,
    DX12 = 1 << 3,
    BrowserWebGPU = 1 << 5,
    Primary = Vulkan | Metal | DX12 | BrowserWebGPU,
    Secondary = GL,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUInstanceDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public nuint requiredFeatureCount;
    public unsafe WGPUInstanceFeatureName* requiredFeatures;
    public unsafe WGPUInstanceLimits* requiredLimits;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUInstanceEnumerateAdapterOptions
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUInstanceBackend backends;
}

/// <summary>
/// displayHandle embeds its tagged union by value, so this struct's size includes the largest
/// display-handle member.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUInstanceExtras
{
    public WGPUChainedStruct chain;
    public WGPUInstanceBackend backends;
    public WGPUInstanceFlag flags;
    public WGPUDx12Compiler dx12ShaderCompiler;
    public WGPUGles3MinorVersion gles3MinorVersion;
    public WGPUGLFenceBehaviour glFenceBehaviour;
    public WGPUStringView dxcPath;
    public WGPUDxcMaxShaderModel dxcMaxShaderModel;
    public WGPUDx12SwapchainKind dx12PresentationSystem;
    /// <summary>
    /// Two raw byte pointers, kept as pointers so that each can be left null.
    /// </summary>
    public unsafe byte* budgetForDeviceCreation;
    public unsafe byte* budgetForDeviceLoss;
    public WGPUNativeDisplayHandle displayHandle;
}

public enum WGPUInstanceFeatureName
{
    TimedWaitAny = 1,
    ShaderSourceSPIRV = 2,
    MultipleDevicesPerAdapter = 3,
}

/// <summary>
/// Empty is 0, while Default is its own bit (1 &lt;&lt; 24 = 0x1000000), so passing Empty is not
/// the same as passing Default.
/// </summary>
[Flags]
public enum WGPUInstanceFlag : ulong
{
    Empty = 0,
    Debug = 1 << 0,
    Validation = 1 << 1,
    DiscardHalLabels = 1 << 2,
    AllowUnderlyingNoncompliantAdapter = 1 << 3,
    GPUBasedValidation = 1 << 4,
    ValidationIndirectCall = 1 << 5,
    AutomaticTimestampNormalization = 1 << 6,
    Default = 1 << 24,
    Debugging = 1 << 25,
    AdvancedDebugging = 1 << 26,
    WithEnv = 1 << 27,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUInstanceLimits
{
    public unsafe WGPUChainedStruct* nextInChain;
    /// <summary>
    /// A size_t-width count, like the other nuint counts in this file.
    /// </summary>
    public nuint timedWaitAnyMaxCount;
}

public enum WGPULoadOp
{
    Undefined = 0,
    Load = 1,
    Clear = 2,
}

public enum WGPULogLevel
{
    Off = 0,
    Error = 1,
    Warn = 2,
    Info = 3,
    Debug = 4,
    Trace = 5,
}

public enum WGPUMapAsyncStatus
{
    Success = 1,
    CallbackCancelled = 2,
    Error = 3,
    Aborted = 4,
}

/// <summary>
/// Read | Write gives 3.
/// </summary>
[Flags]
public enum WGPUMapMode : ulong
{
    None = 0,
    Read = 0x0000000000000001,
    Write = 0x0000000000000002,
}

public enum WGPUMipmapFilterMode
{
    Undefined = 0,
    Nearest = 1,
    Linear = 2,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUMultisampleState
{
    public unsafe WGPUChainedStruct* nextInChain;
    public uint count;
    public uint mask;
    /// <summary>
    /// A uint used as a boolean; count and mask are plain integers with no zero default implied
    /// here.
    /// </summary>
    public uint alphaToCoverageEnabled;
}

public enum WGPUNativeAddressMode
{
    ClampToBorder = 4,
}

/// <summary>
/// A tagged union: type says which member of data holds meaningful values.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WGPUNativeDisplayHandle
{
    public WGPUNativeDisplayHandleType type;
    public WGPUNativeDisplayHandleData data;
}

/// <summary>
/// All three members start at offset 0 and overlap, so the struct is as large as its largest member
/// and writing one member overwrites the others.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct WGPUNativeDisplayHandleData
{
    [FieldOffset(0)]
    public WGPUXlibDisplayHandle xlib;
    [FieldOffset(0)]
    public WGPUXcbDisplayHandle xcb;
    [FieldOffset(0)]
    public WGPUWaylandDisplayHandle wayland;
}

/// <summary>
/// None is 0, so a zero-filled WGPUNativeDisplayHandle carries no display handle.
/// </summary>
public enum WGPUNativeDisplayHandleType
{
    None = 0,
    Xlib = 1,
    Xcb = 2,
    Wayland = 3,
}

/// <summary>
/// The values sit in a 0x0003xxxx block apart from the members of the standard enums. Passing one
/// through WGPUDeviceDescriptor.requiredFeatures, which is typed WGPUFeatureName*, needs an
/// explicit cast.
/// </summary>
public enum WGPUNativeFeature
{
    Immediates = 0x00030001,
    TextureAdapterSpecificFormatFeatures = 0x00030002,
    MultiDrawIndirectCount = 0x00030004,
    VertexWritableStorage = 0x00030005,
    TextureBindingArray = 0x00030006,
    SampledTextureAndStorageBufferArrayNonUniformIndexing = 0x00030007,
    PipelineStatisticsQuery = 0x00030008,
    StorageResourceBindingArray = 0x00030009,
    PartiallyBoundBindingArray = 0x0003000A,
    TextureFormat16bitNorm = 0x0003000B,
    TextureCompressionAstcHdr = 0x0003000C,

    MappablePrimaryBuffers = 0x0003000E,
    BufferBindingArray = 0x0003000F,
    StorageTextureArrayNonUniformIndexing = 0x00030010,
    AddressModeClampToZero = 0x00030011,
    AddressModeClampToBorder = 0x00030012,
    PolygonModeLine = 0x00030013,
    PolygonModePoint = 0x00030014,
    ConservativeRasterization = 0x00030015,
    ClearTexture = 0x00030016,
    Multiview = 0x00030018,
    VertexAttribute64bit = 0x00030019,
    TextureFormatNv12 = 0x0003001A,
    RayQuery = 0x0003001C,
    ShaderF64 = 0x0003001D,
    ShaderI16 = 0x0003001E,

    ShaderEarlyDepthTest = 0x00030020,
    Subgroup = 0x00030021,
    SubgroupVertex = 0x00030022,
    SubgroupBarrier = 0x00030023,
    TimestampQueryInsideEncoders = 0x00030024,
    TimestampQueryInsidePasses = 0x00030025,
    ShaderInt64 = 0x00030026,
    ShaderFloat32Atomic = 0x00030027,
    TextureAtomic = 0x00030028,
    TextureFormatP010 = 0x00030029,
    PipelineCache = 0x0003002B,
    ShaderInt64AtomicMinMax = 0x0003002C,
    ShaderInt64AtomicAllOps = 0x0003002D,
    TextureInt64Atomic = 0x00030030,
    ShaderBarycentrics = 0x00030037,
    SelectiveMultiview = 0x00030038,
    MultisampleArray = 0x0003003A,
    CooperativeMatrix = 0x0003003B,
    ShaderPerVertex = 0x0003003C,
    ShaderDrawIndex = 0x0003003D,
    AccelerationStructureBindingArray = 0x0003003E,
    MemoryDecorationCoherent = 0x0003003F,
    MemoryDecorationVolatile = 0x00030040,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUNativeLimits
{
    public WGPUChainedStruct chain;
    public uint maxNonSamplerBindings;
    public uint maxBindingArrayElementsPerShaderStage;
    public uint maxBindingArraySamplerElementsPerShaderStage;
    public uint maxMultiviewViewCount;
}

public enum WGPUNativeQueryType
{
    PipelineStatistics = 0x00030000,
}

/// <summary>
/// These values identify the extension structs in this file when written to their chain.sType.
/// Since that field is typed WGPUSType, each assignment needs a cast.
/// </summary>
public enum WGPUNativeSType
{
    WGPUSType_DeviceExtras = 0x00030001,
    WGPUSType_NativeLimits = 0x00030002,
    WGPUSType_ShaderSourceGLSL = 0x00030003,
    WGPUSType_InstanceExtras = 0x00030004,
    WGPUSType_BindGroupEntryExtras = 0x00030005,
    WGPUSType_BindGroupLayoutEntryExtras = 0x00030006,
    WGPUSType_QuerySetDescriptorExtras = 0x00030007,
    WGPUSType_SurfaceConfigurationExtras = 0x00030008,
    WGPUSType_SurfaceSourceSwapChainPanel = 0x00030009,
    WGPUSType_PrimitiveStateExtras = 0x0003000A,
    WGPUSType_SamplerDescriptorExtras = 0x0003000B,
}

public enum WGPUNativeSurfaceGetCurrentTextureStatus
{
    WGPUSurfaceGetCurrentTextureStatus_Occluded = 0x00030001,
}

/// <summary>
/// Separate from WGPUTextureFormat, so using these values in a format field typed WGPUTextureFormat
/// needs a cast.
/// </summary>
public enum WGPUNativeTextureFormat
{
    NV12 = 0x00030007,
    P010 = 0x00030008,
}

/// <summary>
/// False is 0 and Undefined is 2, so default(WGPUOptionalBool) is False, not Undefined.
/// </summary>
public enum WGPUOptionalBool
{
    False = 0,
    True = 1,
    Undefined = 2,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUOrigin3D
{
    public uint x;
    public uint y;
    public uint z;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUPassTimestampWrites
{
    /// <summary>
    /// Both indices refer to slots in querySet: one written when the pass begins and one when it
    /// ends.
    /// </summary>
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUQuerySet querySet;
    public uint beginningOfPassWriteIndex;
    public uint endOfPassWriteIndex;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUPipelineLayoutDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
    public nuint bindGroupLayoutCount;
    public unsafe WGPUBindGroupLayout* bindGroupLayouts;
    /// <summary>
    /// immediateSize follows the count/pointer pair as a 32-bit value.
    /// </summary>
    public uint immediateSize;
}

public enum WGPUPipelineStatisticName
{
    VertexShaderInvocations = 0,
    ClipperInvocations = 1,
    ClipperPrimitivesOut = 2,
    FragmentShaderInvocations = 3,
    ComputeShaderInvocations = 4,
}

/// <summary>
/// Fill is 0, so a zero-filled WGPUPrimitiveStateExtras selects Fill.
/// </summary>
public enum WGPUPolygonMode
{
    Fill = 0,
    Line = 1,
    Point = 2,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUPopErrorScopeCallbackInfo
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUCallbackMode mode;
    /// <summary>
    /// The callback receives the status, the error type that was popped, a message view, and the
    /// two userdata pointers.
    /// </summary>
    public unsafe delegate* unmanaged[Cdecl]<WGPUPopErrorScopeStatus, WGPUErrorType, WGPUStringView, void*, void*, void> callback;
    public unsafe void* userdata1;
    public unsafe void* userdata2;
}

public enum WGPUPopErrorScopeStatus
{
    Success = 1,
    CallbackCancelled = 2,
    Error = 3,
}

public enum WGPUPowerPreference
{
    Undefined = 0,
    LowPower = 1,
    HighPerformance = 2,
}

public enum WGPUPredefinedColorSpace
{
    SRGB = 1,
    DisplayP3 = 2,
}

public enum WGPUPresentMode
{
    Undefined = 0,
    Fifo = 1,
    FifoRelaxed = 2,
    Immediate = 3,
    Mailbox = 4,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUPrimitiveState
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUPrimitiveTopology topology;
    public WGPUIndexFormat stripIndexFormat;
    public WGPUFrontFace frontFace;
    public WGPUCullMode cullMode;
    /// <summary>
    /// A uint used as a boolean; stripIndexFormat uses WGPUIndexFormat, where 0 is Undefined.
    /// </summary>
    public uint unclippedDepth;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUPrimitiveStateExtras
{
    public WGPUChainedStruct chain;
    public WGPUPolygonMode polygonMode;
    /// <summary>
    /// A uint used as a boolean.
    /// </summary>
    public uint conservative;
}

public enum WGPUPrimitiveTopology
{
    Undefined = 0,
    PointList = 1,
    LineList = 2,
    LineStrip = 3,
    TriangleList = 4,
    TriangleStrip = 5,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUQuerySetDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
    public WGPUQueryType type;
    public uint count;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUQuerySetDescriptorExtras
{
    public WGPUChainedStruct chain;
    /// <summary>
    /// The pointer comes before its count here, as in WGPUBindGroupEntryExtras.
    /// </summary>
    public unsafe WGPUPipelineStatisticName* pipelineStatistics;
    public nuint pipelineStatisticCount;
}

public enum WGPUQueryType
{
    Occlusion = 1,
    Timestamp = 2,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUQueueDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPUQueueWorkDoneCallbackInfo
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUCallbackMode mode;
    public unsafe delegate* unmanaged[Cdecl]<WGPUQueueWorkDoneStatus, WGPUStringView, void*, void*, void> callback;
    public unsafe void* userdata1;
    public unsafe void* userdata2;
}

public enum WGPUQueueWorkDoneStatus
{
    Success = 1,
    CallbackCancelled = 2,
    Error = 3,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPURegistryReport
{
    /// <summary>
    /// Four size_t-width counters, so the struct is 32 bytes in a 64-bit process and 16 in a 32-bit
    /// one.
    /// </summary>
    public nuint numAllocated;
    public nuint numKeptFromUser;
    public nuint numReleasedFromUser;
    public nuint elementSize;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPURenderBundleDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPURenderBundleEncoderDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
    public nuint colorFormatCount;
    public unsafe WGPUTextureFormat* colorFormats;
    public WGPUTextureFormat depthStencilFormat;
    public uint sampleCount;
    /// <summary>
    /// depthReadOnly and stencilReadOnly are uint booleans; colorFormats holds colorFormatCount
    /// entries.
    /// </summary>
    public uint depthReadOnly;
    public uint stencilReadOnly;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPURenderPassColorAttachment
{
    public unsafe WGPUChainedStruct* nextInChain;
    /// <summary>
    /// view and resolveTarget are handles held by value; clearValue is embedded as 32 bytes at the
    /// end of the struct.
    /// </summary>
    public WGPUTextureView view;
    public uint depthSlice;
    public WGPUTextureView resolveTarget;
    public WGPULoadOp loadOp;
    public WGPUStoreOp storeOp;
    public WGPUColor clearValue;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPURenderPassDescriptor
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUStringView label;
    public nuint colorAttachmentCount;
    public unsafe WGPURenderPassColorAttachment* colorAttachments;
    /// <summary>
    /// Unlike the color attachments, the depth/stencil attachment is a single pointer, so it can be
    /// null.
    /// </summary>
    public unsafe WGPURenderPassDepthStencilAttachment* depthStencilAttachment;
    public WGPUQuerySet occlusionQuerySet;
    public unsafe WGPUPassTimestampWrites* timestampWrites;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPURenderPassMaxDrawCount
{
    public WGPUChainedStruct chain;
    /// <summary>
    /// A chained extension whose single payload is a 64-bit count.
    /// </summary>
    public ulong maxDrawCount;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPURequestAdapterCallbackInfo
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUCallbackMode mode;
    /// <summary>
    /// The callback receives the status, the adapter handle, a message view, and the two userdata
    /// pointers.
    /// </summary>
    public unsafe delegate* unmanaged[Cdecl]<WGPURequestAdapterStatus, WGPUAdapter, WGPUStringView, void*, void*, void> callback;
    public unsafe void* userdata1;
    public unsafe void* userdata2;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPURequestAdapterOptions
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUFeatureLevel featureLevel;
    public WGPUPowerPreference powerPreference;
    /// <summary>
    /// A uint used as a boolean. compatibleSurface is a handle held by value.
    /// </summary>
    public uint forceFallbackAdapter;
    public WGPUBackendType backendType;
    public WGPUSurface compatibleSurface;
}

public enum WGPURequestAdapterStatus
{
    Success = 1,
    CallbackCancelled = 2,
    Unavailable = 3,
    Error = 4,
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPURequestAdapterWebXROptions
{
    public WGPUChainedStruct chain;
    /// <summary>
    /// A uint used as a boolean, in a chained extension.
    /// </summary>
    public uint xrCompatible;
}

[StructLayout(LayoutKind.Sequential)]
public struct WGPURequestDeviceCallbackInfo
{
    public unsafe WGPUChainedStruct* nextInChain;
    public WGPUCallbackMode mode;
    /// <summary>
    /// The same shape as the adapter callback, with a WGPUDevice handle in place of the adapter.
    /// </summary>
    public unsafe delegate* unmanaged[Cdecl]<WGPURequestDeviceStatus, WGPUDevice, WGPUStringView, void*, void*, void> callback;
    public unsafe void* userdata1;
    public unsafe void* userdata2;
}
