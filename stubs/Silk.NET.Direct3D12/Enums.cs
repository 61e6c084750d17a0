// Stand-in for the Silk.NET.Direct3D12 package: the enumerations the Direct3D 12 backend (FentaTec.Rendering.D3D12)
// names, with the values of the Direct3D 12 headers.

using System;

namespace Silk.NET.Direct3D12;

/// <summary>D3D12_FEATURE.</summary>
public enum Feature
{
    /// <summary>
    /// Only five features are declared. D3D12_FEATURE defines many more, and in this stub those can
    /// be reached only by casting an int.
    /// </summary>
    D3D12Options = 0,
    ShaderModel = 7,
    D3D12Options5 = 27,
    D3D12Options12 = 41,
    D3D12Options16 = 46,
}

/// <summary>D3D_SHADER_MODEL.</summary>
public enum D3DShaderModel
{
}

/// <summary>D3D12_RESOURCE_BINDING_TIER.</summary>
public enum ResourceBindingTier
{
}

/// <summary>D3D12_RAYTRACING_TIER.</summary>
public enum RaytracingTier
{
}

/// <summary>D3D12_COMMAND_LIST_TYPE.</summary>
public enum CommandListType
{
    Direct = 0,
}

/// <summary>D3D12_COMMAND_QUEUE_PRIORITY.</summary>
public enum CommandQueuePriority
{
    High = 100,
}

/// <summary>D3D12_COMMAND_LIST_FLAGS.</summary>
[Flags]
public enum CommandListFlags
{
    None = 0,
}

/// <summary>D3D12_FENCE_FLAGS.</summary>
[Flags]
public enum FenceFlags
{
    None = 0,
}

/// <summary>D3D12_MESSAGE_CATEGORY.</summary>
public enum MessageCategory
{
}

/// <summary>D3D12_MESSAGE_SEVERITY.</summary>
public enum MessageSeverity
{
    /// <summary>
    /// D3D12_MESSAGE_SEVERITY also defines Info as 3 and Message as 4. Neither is declared here, so
    /// those severities show up as unnamed values of this enum.
    /// </summary>
    Corruption = 0,
    Error = 1,
    Warning = 2,
}

/// <summary>D3D12_MESSAGE_ID.</summary>
public enum MessageID
{
}

/// <summary>D3D12_MESSAGE_CALLBACK_FLAGS.</summary>
[Flags]
public enum MessageCallbackFlags
{
    None = 0,
}

/// <summary>D3D12_DRED_ENABLEMENT.</summary>
public enum DredEnablement
{
    ForcedOn = 2,
}

/// <summary>D3D12_AUTO_BREADCRUMB_OP.</summary>
public enum AutoBreadcrumbOp
{
}

/// <summary>D3D12_RESIDENCY_PRIORITY.</summary>
public enum ResidencyPriority
{
    High = unchecked((int)0xA0000000),
}

/// <summary>D3D12_COMPARISON_FUNC.</summary>
public enum ComparisonFunc
{
    Never = 1,
    Less = 2,
    Equal = 3,
    LessEqual = 4,
    Greater = 5,
    NotEqual = 6,
    GreaterEqual = 7,
    Always = 8,
}

/// <summary>D3D12_BLEND.</summary>
public enum Blend
{
    Zero = 1,
    One = 2,
    SrcColor = 3,
    InvSrcColor = 4,
    SrcAlpha = 5,
    InvSrcAlpha = 6,
    DestAlpha = 7,
    InvDestAlpha = 8,
    DestColor = 9,
    InvDestColor = 10,
}

/// <summary>D3D12_BLEND_OP.</summary>
public enum BlendOp
{
    Add = 1,
    Subtract = 2,
    RevSubtract = 3,
    Min = 4,
    Max = 5,
}

/// <summary>D3D12_CULL_MODE.</summary>
public enum CullMode
{
    None = 1,
    Front = 2,
    Back = 3,
}

/// <summary>D3D12_FILL_MODE.</summary>
public enum FillMode
{
    Solid = 3,
}

/// <summary>D3D12_DEPTH_WRITE_MASK.</summary>
public enum DepthWriteMask
{
    Zero = 0,
    All = 1,
}

/// <summary>D3D12_PRIMITIVE_TOPOLOGY_TYPE.</summary>
public enum PrimitiveTopologyType
{
    Point = 1,
    Line = 2,
    Triangle = 3,
}

/// <summary>D3D12_INDEX_BUFFER_STRIP_CUT_VALUE.</summary>
public enum IndexBufferStripCutValue
{
    ValueDisabled = 0,
    Value0xFfff = 1,
    Value0xFfffffff = 2,
}

/// <summary>D3D12_INPUT_CLASSIFICATION.</summary>
public enum InputClassification
{
    PerVertexData = 0,
    PerInstanceData = 1,
}

/// <summary>D3D12_FILTER. The backend composes it from the header's encoding.</summary>
public enum Filter
{
}

/// <summary>D3D12_TEXTURE_ADDRESS_MODE.</summary>
public enum TextureAddressMode
{
    Wrap = 1,
    Mirror = 2,
    Clamp = 3,
}

/// <summary>D3D12_RESOURCE_FLAGS.</summary>
[Flags]
public enum ResourceFlags
{
    None = 0,
    /// <summary>
    /// The header also defines DenyShaderResource as 0x8 and other flags such as 0x10 and 0x20.
    /// None of them is declared in this stub.
    /// </summary>
    AllowRenderTarget = 0x1,
    AllowDepthStencil = 0x2,
    AllowUnorderedAccess = 0x4,
}

/// <summary>D3D12_RESOURCE_DIMENSION.</summary>
public enum ResourceDimension
{
    Buffer = 1,
    Texture2D = 3,
    Texture3D = 4,
}

/// <summary>D3D12_TEXTURE_LAYOUT.</summary>
public enum TextureLayout
{
    LayoutUnknown = 0,
    LayoutRowMajor = 1,
}

/// <summary>D3D12_HEAP_TYPE.</summary>
public enum HeapType
{
    /// <summary>
    /// D3D12_HEAP_TYPE also has Custom as 4 and GpuUpload as 5, and neither is declared here. This
    /// holds even though FeatureDataD3D12Options16 reports upload-heap support.
    /// </summary>
    Default = 1,
    Upload = 2,
    Readback = 3,
}

/// <summary>D3D12_HEAP_FLAGS.</summary>
[Flags]
public enum HeapFlags
{
    None = 0,
    CreateNotZeroed = 0x1000,
}

/// <summary>D3D12_DESCRIPTOR_HEAP_TYPE.</summary>
public enum DescriptorHeapType
{
    CbvSrvUav = 0,
    Sampler = 1,
    Rtv = 2,
    Dsv = 3,
}

/// <summary>D3D12_DESCRIPTOR_HEAP_FLAGS.</summary>
[Flags]
public enum DescriptorHeapFlags
{
    None = 0,
    ShaderVisible = 0x1,
}

/// <summary>D3D12_INDIRECT_ARGUMENT_TYPE.</summary>
public enum IndirectArgumentType
{
    Draw = 0,
    DrawIndexed = 1,
    Dispatch = 2,
}

/// <summary>D3D12_QUERY_HEAP_TYPE.</summary>
public enum QueryHeapType
{
    Occlusion = 0,
    Timestamp = 1,
}

/// <summary>D3D12_QUERY_TYPE.</summary>
public enum QueryType
{
    Occlusion = 0,
    Timestamp = 2,
}

/// <summary>D3D12_TEXTURE_COPY_TYPE.</summary>
public enum TextureCopyType
{
    SubresourceIndex = 0,
    PlacedFootprint = 1,
}

/// <summary>D3D12_CLEAR_FLAGS.</summary>
[Flags]
public enum ClearFlags
{
    Depth = 0x1,
    Stencil = 0x2,
}

/// <summary>D3D12_ROOT_PARAMETER_TYPE.</summary>
public enum RootParameterType
{
    TypeDescriptorTable = 0,
    Type32BitConstants = 1,
    TypeCbv = 2,
    TypeSrv = 3,
    TypeUav = 4,
}

/// <summary>D3D12_SHADER_VISIBILITY.</summary>
public enum ShaderVisibility
{
    All = 0,
}

/// <summary>D3D12_DESCRIPTOR_RANGE_TYPE.</summary>
public enum DescriptorRangeType
{
    Srv = 0,
    Uav = 1,
    Cbv = 2,
    Sampler = 3,
}

/// <summary>D3D12_DESCRIPTOR_RANGE_FLAGS.</summary>
[Flags]
public enum DescriptorRangeFlags
{
    /// <summary>
    /// The header also defines None as 0 and DataStatic as 0x8, and neither is declared here. A
    /// zero value still means no flags.
    /// </summary>
    DescriptorsVolatile = 0x1,
    DataVolatile = 0x2,
    DataStaticWhileSetAtExecute = 0x4,
}

/// <summary>D3D12_ROOT_DESCRIPTOR_FLAGS.</summary>
[Flags]
public enum RootDescriptorFlags
{
    /// <summary>
    /// As with the range flags, the header's None (0) and DataStatic (0x8) are not declared in this
    /// stub.
    /// </summary>
    DataVolatile = 0x2,
    DataStaticWhileSetAtExecute = 0x4,
}

/// <summary>D3D12_ROOT_SIGNATURE_FLAGS.</summary>
[Flags]
public enum RootSignatureFlags
{
    None = 0,
    AllowInputAssemblerInputLayout = 0x1,
    CbvSrvUavHeapDirectlyIndexed = 0x400,
    SamplerHeapDirectlyIndexed = 0x800,
}

/// <summary>D3D_ROOT_SIGNATURE_VERSION.</summary>
public enum D3DRootSignatureVersion
{
    /// <summary>
    /// Only root signature version 1.1 is declared here. The header also defines 1.0 as 1 and 1.2
    /// as 3.
    /// </summary>
    Version11 = 2,
}

/// <summary>D3D12_PIPELINE_STATE_FLAGS.</summary>
[Flags]
public enum PipelineStateFlags
{
}

/// <summary>D3D12_SRV_DIMENSION.</summary>
public enum SrvDimension
{
    Buffer = 1,
    Texture2D = 4,
    Texture2DArray = 5,
    Texture2DMS = 6,
    Texture3D = 8,
    Texturecube = 9,
    RaytracingAccelerationStructure = 11,
}

/// <summary>D3D12_BUFFER_SRV_FLAGS.</summary>
[Flags]
public enum BufferSrvFlags
{
    Raw = 0x1,
}

/// <summary>D3D12_UAV_DIMENSION.</summary>
public enum UavDimension
{
    Buffer = 1,
    Texture2D = 4,
    Texture2DArray = 5,
    Texture3D = 8,
}

/// <summary>D3D12_BUFFER_UAV_FLAGS.</summary>
[Flags]
public enum BufferUavFlags
{
    Raw = 0x1,
}

/// <summary>D3D12_RTV_DIMENSION.</summary>
public enum RtvDimension
{
    Texture2D = 4,
    Texture2DArray = 5,
    Texture2DMS = 6,
}

/// <summary>D3D12_DSV_DIMENSION.</summary>
public enum DsvDimension
{
    Texture2D = 3,
    Texture2DArray = 4,
    Texture2DMS = 5,
}

/// <summary>D3D12_DSV_FLAGS.</summary>
[Flags]
public enum DsvFlags
{
    None = 0,
    ReadOnlyDepth = 0x1,
    ReadOnlyStencil = 0x2,
}

/// <summary>D3D12_RAYTRACING_ACCELERATION_STRUCTURE_TYPE.</summary>
public enum RaytracingAccelerationStructureType
{
    TopLevel = 0,
    BottomLevel = 1,
}

/// <summary>D3D12_RAYTRACING_ACCELERATION_STRUCTURE_BUILD_FLAGS.</summary>
[Flags]
public enum RaytracingAccelerationStructureBuildFlags
{
    None = 0,
    AllowUpdate = 0x1,
    PreferFastTrace = 0x4,
    PerformUpdate = 0x20,
}

/// <summary>D3D12_ELEMENTS_LAYOUT.</summary>
public enum ElementsLayout
{
    Array = 0,
}

/// <summary>D3D12_RAYTRACING_GEOMETRY_TYPE.</summary>
public enum RaytracingGeometryType
{
    Triangles = 0,
}

/// <summary>D3D12_RAYTRACING_GEOMETRY_FLAGS.</summary>
[Flags]
public enum RaytracingGeometryFlags
{
    None = 0,
    Opaque = 0x1,
}

/// <summary>D3D12_BARRIER_TYPE.</summary>
public enum BarrierType
{
    Global = 0,
    Texture = 1,
    Buffer = 2,
}

/// <summary>D3D12_BARRIER_LAYOUT.</summary>
public enum BarrierLayout : uint
{
    Undefined = 0xFFFFFFFF,
    Common = 0,
    Present = 0,
    GenericRead = 1,
    RenderTarget = 2,
    UnorderedAccess = 3,
    DepthStencilWrite = 4,
    DepthStencilRead = 5,
    ShaderResource = 6,
    CopySource = 7,
    CopyDest = 8,
    ResolveSource = 9,
    ResolveDest = 10,
    DirectQueueCommon = 18,
    DirectQueueGenericRead = 19,
    DirectQueueUnorderedAccess = 20,
    DirectQueueShaderResource = 21,
    DirectQueueCopySource = 22,
    DirectQueueCopyDest = 23,
}

/// <summary>D3D12_BARRIER_SYNC.</summary>
[Flags]
public enum BarrierSync : uint
{
    None = 0,
    All = 0x1,
    IndexInput = 0x4,
    VertexShading = 0x8,
    DepthStencil = 0x20,
    RenderTarget = 0x40,
    Copy = 0x200,
    Resolve = 0x400,
    ExecuteIndirect = 0x800,
    AllShading = 0x1000,
    BuildRaytracingAccelerationStructure = 0x800000,
}

/// <summary>D3D12_BARRIER_ACCESS.</summary>
[Flags]
public enum BarrierAccess : uint
{
    Common = 0,
    VertexBuffer = 0x1,
    ConstantBuffer = 0x2,
    IndexBuffer = 0x4,
    RenderTarget = 0x8,
    UnorderedAccess = 0x10,
    DepthStencilWrite = 0x20,
    DepthStencilRead = 0x40,
    ShaderResource = 0x80,
    IndirectArgument = 0x200,
    CopyDest = 0x400,
    CopySource = 0x800,
    ResolveDest = 0x1000,
    ResolveSource = 0x2000,
    RaytracingAccelerationStructureRead = 0x4000,
    RaytracingAccelerationStructureWrite = 0x8000,
    NoAccess = 0x80000000,
}
