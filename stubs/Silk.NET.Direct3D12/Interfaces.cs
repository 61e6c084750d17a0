// Stand-in for the Silk.NET.Direct3D12 package: the COM interfaces the Direct3D 12 backend (FentaTec.Rendering.D3D12)
// calls. No instance of any of them can be had here (the entry points fail), so each member throws.

using System;
using Silk.NET.Core;
using Silk.NET.Core.Native;
using Silk.NET.DXGI;
using Silk.NET.Maths;

namespace Silk.NET.Direct3D12;

/// <summary>ID3D12SDKConfiguration1.</summary>
public unsafe struct ID3D12SDKConfiguration1
{
    public static readonly Guid Guid = new("8aaf9303-ad25-48b9-9a57-d9c37e009d9f");

    public void** LpVtbl;

    public int CreateDeviceFactory(uint sdkVersion, byte* sdkPath, Guid* riid, void** ppvFactory)
        => throw Unavailable.Interface(nameof(ID3D12SDKConfiguration1));
}

/// <summary>ID3D12DeviceFactory.</summary>
public unsafe struct ID3D12DeviceFactory
{
    public static readonly Guid Guid = new("61f307d3-d34e-4e7c-8374-3ba4de23cccb");

    public void** LpVtbl;

    public int GetConfigurationInterface(Guid* clsid, Guid* iid, void** ppv)
        => throw Unavailable.Interface(nameof(ID3D12DeviceFactory));

    public int CreateDevice(IUnknown* adapter, D3DFeatureLevel featureLevel, Guid* riid, void** ppvDevice)
        => throw Unavailable.Interface(nameof(ID3D12DeviceFactory));
}

/// <summary>ID3D12Debug1.</summary>
public unsafe struct ID3D12Debug1
{
    public static readonly Guid Guid = new("affaa4ca-63fe-4d8e-b8ad-159000af4304");

    public void** LpVtbl;

    public void EnableDebugLayer() => throw Unavailable.Interface(nameof(ID3D12Debug1));

    public void SetEnableGPUBasedValidation(Bool32 enable) => throw Unavailable.Interface(nameof(ID3D12Debug1));
}

/// <summary>ID3D12DeviceRemovedExtendedDataSettings1.</summary>
public unsafe struct ID3D12DeviceRemovedExtendedDataSettings1
{
    public static readonly Guid Guid = new("dbd5ae51-3317-4f0a-adf9-1d7cedcaae0b");

    public void** LpVtbl;

    public void SetAutoBreadcrumbsEnablement(DredEnablement enablement)
        => throw Unavailable.Interface(nameof(ID3D12DeviceRemovedExtendedDataSettings1));

    public void SetPageFaultEnablement(DredEnablement enablement)
        => throw Unavailable.Interface(nameof(ID3D12DeviceRemovedExtendedDataSettings1));
}

/// <summary>ID3D12DeviceRemovedExtendedData1.</summary>
public unsafe struct ID3D12DeviceRemovedExtendedData1
{
    public static readonly Guid Guid = new("9727a022-cf1d-4dda-9eba-effa653fc506");

    public void** LpVtbl;

    public uint Release() => throw Unavailable.Interface(nameof(ID3D12DeviceRemovedExtendedData1));

    public int GetAutoBreadcrumbsOutput1(DredAutoBreadcrumbsOutput1* pOutput)
        => throw Unavailable.Interface(nameof(ID3D12DeviceRemovedExtendedData1));

    public int GetPageFaultAllocationOutput1(DredPageFaultOutput1* pOutput)
        => throw Unavailable.Interface(nameof(ID3D12DeviceRemovedExtendedData1));
}

/// <summary>ID3D12InfoQueue1.</summary>
public unsafe struct ID3D12InfoQueue1
{
    public static readonly Guid Guid = new("2852dd88-b484-4c0c-b6b1-67168500e600");

    public void** LpVtbl;

    public int RegisterMessageCallback(
        delegate* unmanaged[Cdecl]<MessageCategory, MessageSeverity, MessageID, byte*, void*, void> callbackFunc,
        MessageCallbackFlags callbackFilterFlags, void* pContext, uint* pCallbackCookie)
        => throw Unavailable.Interface(nameof(ID3D12InfoQueue1));

    public int UnregisterMessageCallback(uint callbackCookie) => throw Unavailable.Interface(nameof(ID3D12InfoQueue1));
}

/// <summary>ID3D12Object.</summary>
public unsafe struct ID3D12Object
{
    public void** LpVtbl;

    public int SetName(char* name) => throw Unavailable.Interface(nameof(ID3D12Object));
}

/// <summary>ID3D12Pageable.</summary>
public unsafe struct ID3D12Pageable
{
    public void** LpVtbl;
}

/// <summary>ID3D12Device10.</summary>
public unsafe struct ID3D12Device10
{
    public static readonly Guid Guid = new("517f8718-aa66-49f9-b02b-a7ab89c06031");

    public void** LpVtbl;

    public int QueryInterface(Guid* riid, void** ppvObject) => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int GetDeviceRemovedReason() => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int CheckFeatureSupport(Feature feature, void* pFeatureSupportData, uint featureSupportDataSize)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int CreateCommandQueue(CommandQueueDesc* pDesc, Guid* riid, void** ppCommandQueue)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int CreateFence(ulong initialValue, FenceFlags flags, Guid* riid, void** ppFence)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int CreateCommandAllocator(CommandListType type, Guid* riid, void** ppCommandAllocator)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int CreateCommandList1(uint nodeMask, CommandListType type, CommandListFlags flags, Guid* riid, void** ppCommandList)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int CreateCommandSignature(CommandSignatureDesc* pDesc, ID3D12RootSignature* pRootSignature, Guid* riid,
        void** ppvCommandSignature)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int CreateDescriptorHeap(DescriptorHeapDesc* pDescriptorHeapDesc, Guid* riid, void** ppvHeap)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public uint GetDescriptorHandleIncrementSize(DescriptorHeapType descriptorHeapType)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int CreateQueryHeap(QueryHeapDesc* pDesc, Guid* riid, void** ppvHeap)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int CreateCommittedResource3(HeapProperties* pHeapProperties, HeapFlags heapFlags, ResourceDesc1* pDesc,
        BarrierLayout initialLayout, void* pOptimizedClearValue, void* pProtectedSession, uint numCastableFormats,
        Format* pCastableFormats, Guid* riidResource, void** ppvResource)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int SetResidencyPriority(uint numObjects, ID3D12Pageable** ppObjects, ResidencyPriority* pPriorities)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public void CreateSampler(SamplerDesc* pDesc, CpuDescriptorHandle destDescriptor)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public void CreateConstantBufferView(ConstantBufferViewDesc* pDesc, CpuDescriptorHandle destDescriptor)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public void CreateShaderResourceView(ID3D12Resource* pResource, ShaderResourceViewDesc* pDesc,
        CpuDescriptorHandle destDescriptor)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public void CreateUnorderedAccessView(ID3D12Resource* pResource, ID3D12Resource* pCounterResource,
        UnorderedAccessViewDesc* pDesc, CpuDescriptorHandle destDescriptor)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public void CreateRenderTargetView(ID3D12Resource* pResource, RenderTargetViewDesc* pDesc,
        CpuDescriptorHandle destDescriptor)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public void CreateDepthStencilView(ID3D12Resource* pResource, DepthStencilViewDesc* pDesc,
        CpuDescriptorHandle destDescriptor)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int CreateRootSignature(uint nodeMask, void* pBlobWithRootSignature, nuint blobLengthInBytes, Guid* riid,
        void** ppvRootSignature)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int CreateGraphicsPipelineState(GraphicsPipelineStateDesc* pDesc, Guid* riid, void** ppPipelineState)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int CreateComputePipelineState(ComputePipelineStateDesc* pDesc, Guid* riid, void** ppPipelineState)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public int CreatePipelineLibrary(void* pLibraryBlob, nuint blobLength, Guid* riid, void** ppPipelineLibrary)
        => throw Unavailable.Interface(nameof(ID3D12Device10));

    public void GetRaytracingAccelerationStructurePrebuildInfo(BuildRaytracingAccelerationStructureInputs* pDesc,
        RaytracingAccelerationStructurePrebuildInfo* pInfo)
        => throw Unavailable.Interface(nameof(ID3D12Device10));
}

/// <summary>ID3D12CommandQueue.</summary>
public unsafe struct ID3D12CommandQueue
{
    public static readonly Guid Guid = new("0ec870a6-5d7e-4c22-8cfc-5baae07616ed");

    public void** LpVtbl;

    public int GetTimestampFrequency(ulong* pFrequency) => throw Unavailable.Interface(nameof(ID3D12CommandQueue));

    public int Signal(ID3D12Fence* pFence, ulong value) => throw Unavailable.Interface(nameof(ID3D12CommandQueue));

    public int Wait(ID3D12Fence* pFence, ulong value) => throw Unavailable.Interface(nameof(ID3D12CommandQueue));

    public void ExecuteCommandLists(uint numCommandLists, ID3D12CommandList** ppCommandLists)
        => throw Unavailable.Interface(nameof(ID3D12CommandQueue));
}

/// <summary>ID3D12Fence.</summary>
public unsafe struct ID3D12Fence
{
    public static readonly Guid Guid = new("0a753dcf-c4d8-4b91-adf6-be5a60d95a76");

    public void** LpVtbl;

    public ulong GetCompletedValue() => throw Unavailable.Interface(nameof(ID3D12Fence));

    public int SetEventOnCompletion(ulong value, void* hEvent) => throw Unavailable.Interface(nameof(ID3D12Fence));
}

/// <summary>ID3D12Resource.</summary>
public unsafe struct ID3D12Resource
{
    public static readonly Guid Guid = new("696442be-a72e-4059-bc79-5b5c98040fad");

    public void** LpVtbl;

    public uint Release() => throw Unavailable.Interface(nameof(ID3D12Resource));

    public int Map(uint subresource, Range* pReadRange, void** ppData) => throw Unavailable.Interface(nameof(ID3D12Resource));

    public ulong GetGPUVirtualAddress() => throw Unavailable.Interface(nameof(ID3D12Resource));
}

/// <summary>ID3D12DescriptorHeap.</summary>
public unsafe struct ID3D12DescriptorHeap
{
    public static readonly Guid Guid = new("8efb471d-616c-4f49-90f7-127bb763fa51");

    public void** LpVtbl;

    public CpuDescriptorHandle GetCPUDescriptorHandleForHeapStart() => throw Unavailable.Interface(nameof(ID3D12DescriptorHeap));

    public GpuDescriptorHandle GetGPUDescriptorHandleForHeapStart() => throw Unavailable.Interface(nameof(ID3D12DescriptorHeap));
}

/// <summary>ID3D12CommandAllocator.</summary>
public unsafe struct ID3D12CommandAllocator
{
    public static readonly Guid Guid = new("6102dee4-af59-4b09-b999-b44d73f09b24");

    public void** LpVtbl;

    public int Reset() => throw Unavailable.Interface(nameof(ID3D12CommandAllocator));
}

/// <summary>ID3D12CommandList.</summary>
public unsafe struct ID3D12CommandList
{
    public void** LpVtbl;
}

/// <summary>ID3D12CommandSignature.</summary>
public unsafe struct ID3D12CommandSignature
{
    public static readonly Guid Guid = new("c36a797c-ec80-4f0a-8985-a7b2475082d1");

    public void** LpVtbl;
}

/// <summary>ID3D12QueryHeap.</summary>
public unsafe struct ID3D12QueryHeap
{
    public static readonly Guid Guid = new("0d9658ae-ed45-469e-a61d-970ec583cab4");

    public void** LpVtbl;
}

/// <summary>ID3D12RootSignature.</summary>
public unsafe struct ID3D12RootSignature
{
    public static readonly Guid Guid = new("c54a6b66-72df-4ee8-8be5-a946a1429214");

    public void** LpVtbl;
}

/// <summary>ID3D12PipelineState.</summary>
public unsafe struct ID3D12PipelineState
{
    public static readonly Guid Guid = new("765a30f3-f624-4c6f-a828-ace948622445");

    public void** LpVtbl;
}

/// <summary>ID3D12PipelineLibrary1.</summary>
public unsafe struct ID3D12PipelineLibrary1
{
    public static readonly Guid Guid = new("80eabf42-2568-4e5e-bd82-c37f86961dc3");

    public void** LpVtbl;

    public uint Release() => throw Unavailable.Interface(nameof(ID3D12PipelineLibrary1));

    public int StorePipeline(char* pName, ID3D12PipelineState* pPipeline) => throw Unavailable.Interface(nameof(ID3D12PipelineLibrary1));

    public int LoadGraphicsPipeline(char* pName, GraphicsPipelineStateDesc* pDesc, Guid* riid, void** ppPipelineState)
        => throw Unavailable.Interface(nameof(ID3D12PipelineLibrary1));

    public int LoadComputePipeline(char* pName, ComputePipelineStateDesc* pDesc, Guid* riid, void** ppPipelineState)
        => throw Unavailable.Interface(nameof(ID3D12PipelineLibrary1));

    public nuint GetSerializedSize() => throw Unavailable.Interface(nameof(ID3D12PipelineLibrary1));

    public int Serialize(void* pData, nuint dataSizeInBytes) => throw Unavailable.Interface(nameof(ID3D12PipelineLibrary1));
}

/// <summary>ID3D12GraphicsCommandList7.</summary>
public unsafe struct ID3D12GraphicsCommandList7
{
    public static readonly Guid Guid = new("dd171223-8b61-4769-90e3-160ccde4e2c1");

    public void** LpVtbl;

    private static PlatformNotSupportedException Unavailable() => Silk.NET.Direct3D12.Unavailable.Interface(nameof(ID3D12GraphicsCommandList7));

    public int Close() => throw Unavailable();

    public int Reset(ID3D12CommandAllocator* pAllocator, ID3D12PipelineState* pInitialState) => throw Unavailable();

    public void Barrier(uint numBarrierGroups, BarrierGroup* pBarrierGroups) => throw Unavailable();

    public void SetDescriptorHeaps(uint numDescriptorHeaps, ID3D12DescriptorHeap** ppDescriptorHeaps) => throw Unavailable();

    public void CopyBufferRegion(ID3D12Resource* pDstBuffer, ulong dstOffset, ID3D12Resource* pSrcBuffer, ulong srcOffset,
        ulong numBytes) => throw Unavailable();

    public void CopyTextureRegion(TextureCopyLocation* pDst, uint dstX, uint dstY, uint dstZ, TextureCopyLocation* pSrc,
        Box* pSrcBox) => throw Unavailable();

    public void ResolveSubresource(ID3D12Resource* pDstResource, uint dstSubresource, ID3D12Resource* pSrcResource,
        uint srcSubresource, Format format) => throw Unavailable();

    public void BeginQuery(ID3D12QueryHeap* pQueryHeap, QueryType type, uint index) => throw Unavailable();

    public void EndQuery(ID3D12QueryHeap* pQueryHeap, QueryType type, uint index) => throw Unavailable();

    public void ResolveQueryData(ID3D12QueryHeap* pQueryHeap, QueryType type, uint startIndex, uint numQueries,
        ID3D12Resource* pDestinationBuffer, ulong alignedDestinationBufferOffset) => throw Unavailable();

    public void BeginEvent(uint metadata, void* pData, uint size) => throw Unavailable();

    public void EndEvent() => throw Unavailable();

    public void SetPipelineState(ID3D12PipelineState* pPipelineState) => throw Unavailable();

    public void SetGraphicsRootSignature(ID3D12RootSignature* pRootSignature) => throw Unavailable();

    public void SetComputeRootSignature(ID3D12RootSignature* pRootSignature) => throw Unavailable();

    public void SetGraphicsRootDescriptorTable(uint rootParameterIndex, GpuDescriptorHandle baseDescriptor) => throw Unavailable();

    public void SetComputeRootDescriptorTable(uint rootParameterIndex, GpuDescriptorHandle baseDescriptor) => throw Unavailable();

    public void SetGraphicsRoot32BitConstants(uint rootParameterIndex, uint num32BitValuesToSet, void* pSrcData,
        uint destOffsetIn32BitValues) => throw Unavailable();

    public void SetComputeRoot32BitConstants(uint rootParameterIndex, uint num32BitValuesToSet, void* pSrcData,
        uint destOffsetIn32BitValues) => throw Unavailable();

    public void SetGraphicsRootConstantBufferView(uint rootParameterIndex, ulong bufferLocation) => throw Unavailable();

    public void SetComputeRootConstantBufferView(uint rootParameterIndex, ulong bufferLocation) => throw Unavailable();

    public void SetGraphicsRootShaderResourceView(uint rootParameterIndex, ulong bufferLocation) => throw Unavailable();

    public void SetComputeRootShaderResourceView(uint rootParameterIndex, ulong bufferLocation) => throw Unavailable();

    public void SetGraphicsRootUnorderedAccessView(uint rootParameterIndex, ulong bufferLocation) => throw Unavailable();

    public void SetComputeRootUnorderedAccessView(uint rootParameterIndex, ulong bufferLocation) => throw Unavailable();

    public void IASetPrimitiveTopology(D3DPrimitiveTopology primitiveTopology) => throw Unavailable();

    public void IASetIndexBuffer(IndexBufferView* pView) => throw Unavailable();

    public void IASetVertexBuffers(uint startSlot, uint numViews, VertexBufferView* pViews) => throw Unavailable();

    public void RSSetViewports(uint numViewports, Viewport* pViewports) => throw Unavailable();

    public void RSSetScissorRects(uint numRects, Box2D<int>* pRects) => throw Unavailable();

    public void OMSetBlendFactor(float* blendFactor) => throw Unavailable();

    public void OMSetRenderTargets(uint numRenderTargetDescriptors, CpuDescriptorHandle* pRenderTargetDescriptors,
        Bool32 rtsSingleHandleToDescriptorRange, CpuDescriptorHandle* pDepthStencilDescriptor) => throw Unavailable();

    public void ClearRenderTargetView(CpuDescriptorHandle renderTargetView, float* colorRGBA, uint numRects,
        Box2D<int>* pRects) => throw Unavailable();

    public void ClearDepthStencilView(CpuDescriptorHandle depthStencilView, ClearFlags clearFlags, float depth,
        byte stencil, uint numRects, Box2D<int>* pRects) => throw Unavailable();

    public void DrawInstanced(uint vertexCountPerInstance, uint instanceCount, uint startVertexLocation,
        uint startInstanceLocation) => throw Unavailable();

    public void DrawIndexedInstanced(uint indexCountPerInstance, uint instanceCount, uint startIndexLocation,
        int baseVertexLocation, uint startInstanceLocation) => throw Unavailable();

    public void Dispatch(uint threadGroupCountX, uint threadGroupCountY, uint threadGroupCountZ) => throw Unavailable();

    public void ExecuteIndirect(ID3D12CommandSignature* pCommandSignature, uint maxCommandCount,
        ID3D12Resource* pArgumentBuffer, ulong argumentBufferOffset, ID3D12Resource* pCountBuffer,
        ulong countBufferOffset) => throw Unavailable();

    public void BuildRaytracingAccelerationStructure(BuildRaytracingAccelerationStructureDesc* pDesc,
        uint numPostbuildInfoDescs, void* pPostbuildInfoDescs) => throw Unavailable();
}
