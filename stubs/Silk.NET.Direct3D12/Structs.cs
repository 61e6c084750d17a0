// Stand-in for the Silk.NET.Direct3D12 package: the structures the Direct3D 12 backend (FentaTec.Rendering.D3D12) fills
// or reads, with the fields it names. Unions of the headers stand as one field per arm.

using System.Runtime.CompilerServices;
using Silk.NET.Core;
using Silk.NET.DXGI;

namespace Silk.NET.Direct3D12;

/// <summary>D3D12_FEATURE_DATA_SHADER_MODEL.</summary>
public struct FeatureDataShaderModel
{
    public D3DShaderModel HighestShaderModel;
}

/// <summary>D3D12_FEATURE_DATA_D3D12_OPTIONS (the fields the backend reads).</summary>
public struct FeatureDataD3D12Options
{
    /// <summary>
    /// The real D3D12_FEATURE_DATA_D3D12_OPTIONS has many more fields, with ResourceBindingTier not
    /// first. Its size and the offsets of these two fields differ from this struct.
    /// </summary>
    public ResourceBindingTier ResourceBindingTier;
    public Bool32 TypedUAVLoadAdditionalFormats;
}

/// <summary>D3D12_FEATURE_DATA_D3D12_OPTIONS5 (the field the backend reads).</summary>
public struct FeatureDataD3D12Options5
{
    public RaytracingTier RaytracingTier;
}

/// <summary>D3D12_FEATURE_DATA_D3D12_OPTIONS12 (the field the backend reads).</summary>
public struct FeatureDataD3D12Options12
{
    public Bool32 EnhancedBarriersSupported;
}

/// <summary>D3D12_FEATURE_DATA_D3D12_OPTIONS16 (the field the backend reads).</summary>
public struct FeatureDataD3D12Options16
{
    public Bool32 GPUUploadHeapSupported;
}

/// <summary>D3D12_COMMAND_QUEUE_DESC.</summary>
public struct CommandQueueDesc
{
    public CommandListType Type;
    /// <summary>
    /// The real descriptor also carries Flags and NodeMask after Priority, and they are absent
    /// here.
    /// </summary>
    public int Priority;
}

/// <summary>D3D12_CPU_DESCRIPTOR_HANDLE.</summary>
public struct CpuDescriptorHandle
{
    public nuint Ptr;
}

/// <summary>D3D12_GPU_DESCRIPTOR_HANDLE.</summary>
public struct GpuDescriptorHandle
{
    public ulong Ptr;
}

/// <summary>D3D12_DESCRIPTOR_HEAP_DESC.</summary>
public struct DescriptorHeapDesc
{
    public DescriptorHeapType Type;
    public uint NumDescriptors;
    public DescriptorHeapFlags Flags;
}

/// <summary>D3D12_RESOURCE_DESC1.</summary>
public struct ResourceDesc1
{
    /// <summary>
    /// The real D3D12_RESOURCE_DESC1 has an Alignment field after Dimension and a sampler-feedback
    /// mip region at its end, and this stub has neither.
    /// </summary>
    public ResourceDimension Dimension;
    public ulong Width;
    public uint Height;
    public ushort DepthOrArraySize;
    public ushort MipLevels;
    public Format Format;
    public SampleDesc SampleDesc;
    public TextureLayout Layout;
    public ResourceFlags Flags;
}

/// <summary>D3D12_HEAP_PROPERTIES.</summary>
public struct HeapProperties
{
    public HeapType Type;
}

/// <summary>D3D12_RANGE.</summary>
public struct Range
{
    public nuint Begin;
    public nuint End;
}

/// <summary>D3D12_BOX.</summary>
public struct Box
{
    public uint Left;
    public uint Top;
    public uint Front;
    public uint Right;
    public uint Bottom;
    public uint Back;
}

/// <summary>D3D12_VIEWPORT.</summary>
public struct Viewport
{
    public float TopLeftX;
    public float TopLeftY;
    public float Width;
    public float Height;
    public float MinDepth;
    public float MaxDepth;

    public Viewport(float topLeftX, float topLeftY, float width, float height, float minDepth, float maxDepth)
    {
        TopLeftX = topLeftX;
        TopLeftY = topLeftY;
        Width = width;
        Height = height;
        MinDepth = minDepth;
        MaxDepth = maxDepth;
    }
}

/// <summary>D3D12_SAMPLER_DESC.</summary>
public struct SamplerDesc
{
    public Filter Filter;
    public TextureAddressMode AddressU;
    public TextureAddressMode AddressV;
    public TextureAddressMode AddressW;
    public float MipLODBias;
    public uint MaxAnisotropy;
    /// <summary>
    /// The real sampler descriptor holds a four-float BorderColor between ComparisonFunc and
    /// MinLOD, and it is absent here.
    /// </summary>
    public ComparisonFunc ComparisonFunc;
    public float MinLOD;
    public float MaxLOD;
}

/// <summary>D3D12_INDIRECT_ARGUMENT_DESC.</summary>
public struct IndirectArgumentDesc
{
    public IndirectArgumentType Type;
}

/// <summary>D3D12_COMMAND_SIGNATURE_DESC.</summary>
public unsafe struct CommandSignatureDesc
{
    public uint ByteStride;
    public uint NumArgumentDescs;
    public IndirectArgumentDesc* PArgumentDescs;
}

/// <summary>D3D12_QUERY_HEAP_DESC.</summary>
public struct QueryHeapDesc
{
    public QueryHeapType Type;
    public uint Count;
}

/// <summary>D3D12_SUBRESOURCE_FOOTPRINT.</summary>
public struct SubresourceFootprint
{
    public Format Format;
    public uint Width;
    public uint Height;
    public uint Depth;
    public uint RowPitch;
}

/// <summary>D3D12_PLACED_SUBRESOURCE_FOOTPRINT.</summary>
public struct PlacedSubresourceFootprint
{
    public ulong Offset;
    public SubresourceFootprint Footprint;
}

/// <summary>D3D12_TEXTURE_COPY_LOCATION.</summary>
public unsafe struct TextureCopyLocation
{
    public ID3D12Resource* PResource;
    public TextureCopyType Type;
    public PlacedSubresourceFootprint PlacedFootprint;
    public uint SubresourceIndex;
}

/// <summary>D3D12_INDEX_BUFFER_VIEW.</summary>
public struct IndexBufferView
{
    public ulong BufferLocation;
    public uint SizeInBytes;
    public Format Format;
}

/// <summary>D3D12_VERTEX_BUFFER_VIEW.</summary>
public struct VertexBufferView
{
    public ulong BufferLocation;
    public uint SizeInBytes;
    public uint StrideInBytes;
}

/// <summary>D3D12_CONSTANT_BUFFER_VIEW_DESC.</summary>
public struct ConstantBufferViewDesc
{
    public ulong BufferLocation;
    public uint SizeInBytes;
}

/// <summary>D3D12_BUFFER_SRV.</summary>
public struct BufferSrv
{
    public ulong FirstElement;
    public uint NumElements;
    public BufferSrvFlags Flags;
}

/// <summary>D3D12_TEX2D_SRV.</summary>
public struct Tex2DSrv
{
    public uint MostDetailedMip;
    public uint MipLevels;
}

/// <summary>D3D12_TEX2D_ARRAY_SRV.</summary>
public struct Tex2DArraySrv
{
    public uint MostDetailedMip;
    public uint MipLevels;
    public uint FirstArraySlice;
    public uint ArraySize;
}

/// <summary>D3D12_TEXCUBE_SRV.</summary>
public struct TexcubeSrv
{
    public uint MostDetailedMip;
    public uint MipLevels;
}

/// <summary>D3D12_TEX3D_SRV.</summary>
public struct Tex3DSrv
{
    public uint MostDetailedMip;
    public uint MipLevels;
}

/// <summary>D3D12_RAYTRACING_ACCELERATION_STRUCTURE_SRV.</summary>
public struct RaytracingAccelerationStructureSrv
{
    public ulong Location;
}

/// <summary>D3D12_SHADER_RESOURCE_VIEW_DESC.</summary>
public struct ShaderResourceViewDesc
{
    public Format Format;
    public SrvDimension ViewDimension;
    public uint Shader4ComponentMapping;
    /// <summary>
    /// In the real struct these arms overlap as a union. Setting one overwrites the others, and
    /// only the arm matching ViewDimension has meaning. Here each arm keeps its own storage, so
    /// values written to other arms survive.
    /// </summary>
    public BufferSrv Buffer;
    public Tex2DSrv Texture2D;
    public Tex2DArraySrv Texture2DArray;
    public TexcubeSrv TextureCube;
    public Tex3DSrv Texture3D;
    public RaytracingAccelerationStructureSrv RaytracingAccelerationStructure;
}

/// <summary>D3D12_BUFFER_UAV.</summary>
public struct BufferUav
{
    public ulong FirstElement;
    public uint NumElements;
    public BufferUavFlags Flags;
}

/// <summary>D3D12_TEX2D_UAV.</summary>
public struct Tex2DUav
{
    public uint MipSlice;
}

/// <summary>D3D12_TEX2D_ARRAY_UAV.</summary>
public struct Tex2DArrayUav
{
    public uint MipSlice;
    public uint FirstArraySlice;
    public uint ArraySize;
}

/// <summary>D3D12_TEX3D_UAV.</summary>
public struct Tex3DUav
{
    public uint MipSlice;
    public uint FirstWSlice;
    public uint WSize;
}

/// <summary>D3D12_UNORDERED_ACCESS_VIEW_DESC.</summary>
public struct UnorderedAccessViewDesc
{
    public Format Format;
    public UavDimension ViewDimension;
    public BufferUav Buffer;
    public Tex2DUav Texture2D;
    public Tex2DArrayUav Texture2DArray;
    public Tex3DUav Texture3D;
}

/// <summary>D3D12_TEX2D_RTV.</summary>
public struct Tex2DRtv
{
    public uint MipSlice;
}

/// <summary>D3D12_TEX2D_ARRAY_RTV.</summary>
public struct Tex2DArrayRtv
{
    public uint MipSlice;
    public uint FirstArraySlice;
    public uint ArraySize;
}

/// <summary>D3D12_RENDER_TARGET_VIEW_DESC.</summary>
public struct RenderTargetViewDesc
{
    public Format Format;
    public RtvDimension ViewDimension;
    public Tex2DRtv Texture2D;
    public Tex2DArrayRtv Texture2DArray;
}

/// <summary>D3D12_TEX2D_DSV.</summary>
public struct Tex2DDsv
{
    public uint MipSlice;
}

/// <summary>D3D12_TEX2D_ARRAY_DSV.</summary>
public struct Tex2DArrayDsv
{
    public uint MipSlice;
    public uint FirstArraySlice;
    public uint ArraySize;
}

/// <summary>D3D12_DEPTH_STENCIL_VIEW_DESC.</summary>
public struct DepthStencilViewDesc
{
    public Format Format;
    public DsvDimension ViewDimension;
    public DsvFlags Flags;
    public Tex2DDsv Texture2D;
    public Tex2DArrayDsv Texture2DArray;
}

/// <summary>D3D12_BARRIER_SUBRESOURCE_RANGE.</summary>
public struct BarrierSubresourceRange
{
    /// <summary>
    /// The real range also has NumMipLevels, array-slice and plane fields. When NumMipLevels is
    /// zero, IndexOrFirstMipLevel is read as one subresource index, and 0xFFFFFFFF selects all
    /// subresources.
    /// </summary>
    public uint IndexOrFirstMipLevel;
}

/// <summary>D3D12_GLOBAL_BARRIER.</summary>
public struct GlobalBarrier
{
    public BarrierSync SyncBefore;
    public BarrierSync SyncAfter;
    public BarrierAccess AccessBefore;
    public BarrierAccess AccessAfter;
}

/// <summary>D3D12_TEXTURE_BARRIER.</summary>
public unsafe struct TextureBarrier
{
    public BarrierSync SyncBefore;
    public BarrierSync SyncAfter;
    public BarrierAccess AccessBefore;
    public BarrierAccess AccessAfter;
    public BarrierLayout LayoutBefore;
    public BarrierLayout LayoutAfter;
    public ID3D12Resource* PResource;
    public BarrierSubresourceRange Subresources;
}

/// <summary>D3D12_BUFFER_BARRIER.</summary>
public unsafe struct BufferBarrier
{
    public BarrierSync SyncBefore;
    public BarrierSync SyncAfter;
    public BarrierAccess AccessBefore;
    public BarrierAccess AccessAfter;
    public ID3D12Resource* PResource;
    public ulong Offset;
    public ulong Size;
}

/// <summary>D3D12_BARRIER_GROUP.</summary>
public unsafe struct BarrierGroup
{
    public BarrierType Type;
    public uint NumBarriers;
    public GlobalBarrier* PGlobalBarriers;
    public TextureBarrier* PTextureBarriers;
    public BufferBarrier* PBufferBarriers;
}

/// <summary>D3D12_ROOT_CONSTANTS.</summary>
public struct RootConstants
{
    public uint ShaderRegister;
    public uint RegisterSpace;
    public uint Num32BitValues;
}

/// <summary>D3D12_ROOT_DESCRIPTOR1.</summary>
public struct RootDescriptor1
{
    public uint ShaderRegister;
    public uint RegisterSpace;
    public RootDescriptorFlags Flags;
}

/// <summary>D3D12_DESCRIPTOR_RANGE1.</summary>
public struct DescriptorRange1
{
    public DescriptorRangeType RangeType;
    public uint NumDescriptors;
    public uint BaseShaderRegister;
    public uint RegisterSpace;
    public DescriptorRangeFlags Flags;
    public uint OffsetInDescriptorsFromTableStart;
}

/// <summary>D3D12_ROOT_DESCRIPTOR_TABLE1.</summary>
public unsafe struct RootDescriptorTable1
{
    public uint NumDescriptorRanges;
    public DescriptorRange1* PDescriptorRanges;
}

/// <summary>D3D12_ROOT_PARAMETER1.</summary>
public struct RootParameter1
{
    public RootParameterType ParameterType;
    /// <summary>
    /// DescriptorTable, Constants and Descriptor share one union in the real struct, and
    /// ParameterType picks which arm is read. Here all three are stored side by side.
    /// </summary>
    public RootDescriptorTable1 DescriptorTable;
    public RootConstants Constants;
    public RootDescriptor1 Descriptor;
    public ShaderVisibility ShaderVisibility;
}

/// <summary>D3D12_ROOT_SIGNATURE_DESC1.</summary>
public unsafe struct RootSignatureDesc1
{
    public uint NumParameters;
    public RootParameter1* PParameters;
    public RootSignatureFlags Flags;
}

/// <summary>D3D12_VERSIONED_ROOT_SIGNATURE_DESC.</summary>
public struct VersionedRootSignatureDesc
{
    public D3DRootSignatureVersion Version;
    public RootSignatureDesc1 Desc11;
}

/// <summary>D3D12_SHADER_BYTECODE.</summary>
public unsafe struct ShaderBytecode
{
    public void* PShaderBytecode;
    public nuint BytecodeLength;
}

/// <summary>D3D12_STREAM_OUTPUT_DESC; the backend streams nothing out.</summary>
public struct StreamOutputDesc
{
}

/// <summary>D3D12_CACHED_PIPELINE_STATE; the backend passes none.</summary>
public struct CachedPipelineState
{
}

/// <summary>D3D12_INPUT_ELEMENT_DESC.</summary>
public unsafe struct InputElementDesc
{
    public byte* SemanticName;
    public uint SemanticIndex;
    public Format Format;
    public uint InputSlot;
    public uint AlignedByteOffset;
    public InputClassification InputSlotClass;
    public uint InstanceDataStepRate;
}

/// <summary>D3D12_INPUT_LAYOUT_DESC.</summary>
public unsafe struct InputLayoutDesc
{
    public InputElementDesc* PInputElementDescs;
    public uint NumElements;
}

/// <summary>D3D12_RENDER_TARGET_BLEND_DESC.</summary>
public struct RenderTargetBlendDesc
{
    /// <summary>
    /// The real D3D12_RENDER_TARGET_BLEND_DESC also has LogicOpEnable after BlendEnable and LogicOp
    /// before RenderTargetWriteMask. This stub leaves both out.
    /// </summary>
    public Bool32 BlendEnable;
    public Blend SrcBlend;
    public Blend DestBlend;
    public BlendOp BlendOp;
    public Blend SrcBlendAlpha;
    public Blend DestBlendAlpha;
    public BlendOp BlendOpAlpha;
    public byte RenderTargetWriteMask;
}

/// <summary>The eight render target blends of a D3D12_BLEND_DESC.</summary>
[InlineArray(8)]
public struct BlendDescRenderTarget
{
    private RenderTargetBlendDesc _element0;
}

/// <summary>D3D12_BLEND_DESC.</summary>
public struct BlendDesc
{
    public Bool32 IndependentBlendEnable;
    public BlendDescRenderTarget RenderTarget;
}

/// <summary>D3D12_RASTERIZER_DESC.</summary>
public struct RasterizerDesc
{
    public FillMode FillMode;
    public CullMode CullMode;
    public Bool32 FrontCounterClockwise;
    /// <summary>
    /// The real rasterizer descriptor has DepthBiasClamp before SlopeScaledDepthBias. After
    /// DepthClipEnable it also has multisample, antialiased-line, forced-sample-count and
    /// conservative-raster fields, and none of these is here.
    /// </summary>
    public int DepthBias;
    public float SlopeScaledDepthBias;
    public Bool32 DepthClipEnable;
}

/// <summary>D3D12_DEPTH_STENCIL_DESC.</summary>
public struct DepthStencilDesc
{
    /// <summary>
    /// The real depth-stencil descriptor also carries StencilEnable, the stencil read and write
    /// masks, and front-face and back-face stencil operations.
    /// </summary>
    public Bool32 DepthEnable;
    public DepthWriteMask DepthWriteMask;
    public ComparisonFunc DepthFunc;
}

/// <summary>The eight render target formats of a D3D12_GRAPHICS_PIPELINE_STATE_DESC.</summary>
[InlineArray(8)]
public struct RTVFormatsBuffer
{
    private Format _element0;
}

/// <summary>D3D12_GRAPHICS_PIPELINE_STATE_DESC.</summary>
public unsafe struct GraphicsPipelineStateDesc
{
    public ID3D12RootSignature* PRootSignature;
    public ShaderBytecode VS;
    public ShaderBytecode PS;
    public ShaderBytecode DS;
    public ShaderBytecode HS;
    public ShaderBytecode GS;
    /// <summary>
    /// StreamOutputDesc and CachedPipelineState are empty structs in this stub, whereas the real
    /// ones hold pointers and sizes. The layout of this descriptor therefore differs from the
    /// native one.
    /// </summary>
    public StreamOutputDesc StreamOutput;
    public BlendDesc BlendState;
    public uint SampleMask;
    public RasterizerDesc RasterizerState;
    public DepthStencilDesc DepthStencilState;
    public InputLayoutDesc InputLayout;
    public IndexBufferStripCutValue IBStripCutValue;
    public PrimitiveTopologyType PrimitiveTopologyType;
    public uint NumRenderTargets;
    public RTVFormatsBuffer RTVFormats;
    public Format DSVFormat;
    public SampleDesc SampleDesc;
    public uint NodeMask;
    public CachedPipelineState CachedPSO;
    public PipelineStateFlags Flags;
}

/// <summary>D3D12_COMPUTE_PIPELINE_STATE_DESC.</summary>
public unsafe struct ComputePipelineStateDesc
{
    public ID3D12RootSignature* PRootSignature;
    public ShaderBytecode CS;
    public uint NodeMask;
    public CachedPipelineState CachedPSO;
    public PipelineStateFlags Flags;
}

/// <summary>D3D12_GPU_VIRTUAL_ADDRESS_AND_STRIDE.</summary>
public struct GpuVirtualAddressAndStride
{
    public ulong StartAddress;
    public ulong StrideInBytes;
}

/// <summary>D3D12_RAYTRACING_GEOMETRY_TRIANGLES_DESC.</summary>
public struct RaytracingGeometryTrianglesDesc
{
    /// <summary>
    /// The real triangle descriptor begins with a Transform3x4 address before IndexFormat, and this
    /// stub has no such field.
    /// </summary>
    public Format IndexFormat;
    public Format VertexFormat;
    public uint IndexCount;
    public uint VertexCount;
    public ulong IndexBuffer;
    public GpuVirtualAddressAndStride VertexBuffer;
}

/// <summary>D3D12_RAYTRACING_GEOMETRY_DESC.</summary>
public struct RaytracingGeometryDesc
{
    public RaytracingGeometryType Type;
    public RaytracingGeometryFlags Flags;
    public RaytracingGeometryTrianglesDesc Triangles;
}

/// <summary>D3D12_BUILD_RAYTRACING_ACCELERATION_STRUCTURE_INPUTS.</summary>
public unsafe struct BuildRaytracingAccelerationStructureInputs
{
    public RaytracingAccelerationStructureType Type;
    public RaytracingAccelerationStructureBuildFlags Flags;
    public uint NumDescs;
    public ElementsLayout DescsLayout;
    public ulong InstanceDescs;
    public RaytracingGeometryDesc* PGeometryDescs;
}

/// <summary>D3D12_BUILD_RAYTRACING_ACCELERATION_STRUCTURE_DESC.</summary>
public struct BuildRaytracingAccelerationStructureDesc
{
    public ulong DestAccelerationStructureData;
    public BuildRaytracingAccelerationStructureInputs Inputs;
    public ulong SourceAccelerationStructureData;
    public ulong ScratchAccelerationStructureData;
}

/// <summary>D3D12_RAYTRACING_ACCELERATION_STRUCTURE_PREBUILD_INFO.</summary>
public struct RaytracingAccelerationStructurePrebuildInfo
{
    public ulong ResultDataMaxSizeInBytes;
    public ulong ScratchDataSizeInBytes;
    public ulong UpdateScratchDataSizeInBytes;
}

/// <summary>D3D12_AUTO_BREADCRUMB_NODE1.</summary>
public unsafe struct AutoBreadcrumbNode1
{
    public char* PCommandListDebugNameW;
    public uint BreadcrumbCount;
    public uint* PLastBreadcrumbValue;
    public AutoBreadcrumbOp* PCommandHistory;
    public AutoBreadcrumbNode1* PNext;
}

/// <summary>D3D12_DRED_AUTO_BREADCRUMBS_OUTPUT1.</summary>
public unsafe struct DredAutoBreadcrumbsOutput1
{
    public AutoBreadcrumbNode1* PHeadAutoBreadcrumbNode;
}

/// <summary>D3D12_DRED_ALLOCATION_NODE1.</summary>
public unsafe struct DredAllocationNode1
{
    public byte* ObjectNameA;
    public char* ObjectNameW;
    public DredAllocationNode1* PNext;
}

/// <summary>D3D12_DRED_PAGE_FAULT_OUTPUT1.</summary>
public unsafe struct DredPageFaultOutput1
{
    public ulong PageFaultVA;
    public DredAllocationNode1* PHeadExistingAllocationNode;
    public DredAllocationNode1* PHeadRecentFreedAllocationNode;
}
