using FentaTec.Rendering.D3D12.Interop;
using FentaTec.Rendering.Rhi;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// DXR acceleration structures.
/// </summary>
/// <remarks>
/// A structure has to be done being built, or being refit, before anything reads it. The builds
/// recorded here are ordered with barriers; a caller recording builds of its own is responsible
/// for the same.
/// </remarks>
internal sealed partial class D3D12RhiAccelerationStructures : IRhiAccelerationStructures
{
    // Driver offsets and buffer addresses have to be aligned; the buffer is padded to match.
    private const ulong Alignment = 256;
    /// <summary>
    /// The raw value of the resource flag that marks a buffer as acceleration structure storage.
    /// </summary>
    private const ResourceFlags AccelerationStructureFlag = (ResourceFlags)256;

    private readonly D3D12RhiDevice _device;

    public unsafe D3D12RhiAccelerationStructures(D3D12RhiDevice device)
    {
        _device = device;
    }

    /// <inheritdoc/>
    public ulong ScratchAlignment => Alignment;

    /// <inheritdoc/>
    public int MaxInstances => 1 << 24;

    /// <inheritdoc/>
    public unsafe RhiAccelerationStructureSizes TopLevelSizes(int instanceCount, RhiAccelerationBuildOptions flags)
    {
        BuildRaytracingAccelerationStructureInputs inputs = new()
        {
            Type = RaytracingAccelerationStructureType.TopLevel,
            Flags = BuildFlags(flags, update: false),
            NumDescs = (uint)Math.Max(1, instanceCount),
            DescsLayout = ElementsLayout.Array,
        };

        // The three sizes come back rounded up to 256, e.g. a 1000-byte result reports 1024.
        return Sizes(&inputs);
    }

    /// <inheritdoc/>
    public unsafe IRhiAccelerationStructure Create(in RhiAccelerationStructureDescriptor descriptor)
    {
        // Never below one alignment unit and always a multiple of it: a 0 or 10-byte request gets
        // 256 bytes, a 300-byte one 512.
        ulong size = Align(Math.Max(descriptor.Size, Alignment));

        ResourceDesc1 desc = new()
        {
            Dimension = ResourceDimension.Buffer,
            Width = size,
            Height = 1,
            DepthOrArraySize = 1,
            MipLevels = 1,
            Format = Silk.NET.DXGI.Format.FormatUnknown,
            SampleDesc = new Silk.NET.DXGI.SampleDesc(count: 1, quality: 0),
            Layout = TextureLayout.LayoutRowMajor,
            Flags = ResourceFlags.AllowUnorderedAccess | AccelerationStructureFlag,
        };

        HeapProperties heap = new() { Type = HeapType.Default };

        // Created with no initial contents and an undefined layout; a build writes it before
        // anything reads it.
        ID3D12Resource* resource = null;
        Guid guid = ID3D12Resource.Guid;
        D3D12Check.Ok(
            _device.Native->CreateCommittedResource3(&heap, HeapFlags.CreateNotZeroed, &desc, BarrierLayout.Undefined, null, null, 0, null, &guid, (void**)&resource),
            $"CreateCommittedResource3 (acceleration structure '{descriptor.Label}', {size} bytes)");

        D3D12Names.Set((ID3D12Object*)resource, descriptor.Label);

        // Needed wherever a recorded dispatch reads the structure: the path tracer's traversal and
        // Streamline's bind each name in their barrier sets. Creation residency is best-effort and
        // an unmade request changes nothing, so leaving the two paths to agree would be fragile.
        D3D12Residency.High(_device.Native, resource);

        // The GPU address is read once in the constructor and stays fixed for the life of the
        // structure.
        return new D3D12RhiAccelerationStructure(_device, resource, descriptor.Kind, size, descriptor.Label);
    }

    /// <summary>
    /// Build structures that were created with their scratch buffers.
    /// </summary>
    /// <remarks>
    /// Bottom levels come first, and a barrier lets the top level read them settled.
    /// </remarks>
    public static void RecordBuilds(D3D12RhiCommandEncoder encoder, ReadOnlySpan<RhiBottomLevelBuild> bottomLevel, RhiTopLevelBuild? topLevel)
    {
        // Bottom-level builds are recorded with no barrier between them, so no bottom level may
        // depend on another in the same call.
        foreach (RhiBottomLevelBuild bottom in bottomLevel)
        {
            RecordBottomLevel(encoder, in bottom);
        }

        if (topLevel is { } top)
        {
            // Only the top level reads other structures, so this barrier is recorded only when a
            // top level is built.
            Barrier(
                encoder,
                BarrierSync.BuildRaytracingAccelerationStructure,
                BarrierAccess.RaytracingAccelerationStructureWrite,
                BarrierSync.BuildRaytracingAccelerationStructure,
                BarrierAccess.RaytracingAccelerationStructureRead);

            RecordTopLevel(encoder, in top);
        }

        // Built inside this command list, so every later stage waits for the builds before
        // reading the structures.
        Barrier(
            encoder,
            BarrierSync.BuildRaytracingAccelerationStructure,
            BarrierAccess.RaytracingAccelerationStructureWrite,
            BarrierSync.All,
            BarrierAccess.RaytracingAccelerationStructureRead);
    }

    /// <summary>
    /// Prebuild sizes depend on the inputs only, not on an existing structure.
    /// </summary>
    private unsafe RhiAccelerationStructureSizes Sizes(BuildRaytracingAccelerationStructureInputs* inputs)
    {
        RaytracingAccelerationStructurePrebuildInfo info = default;
        _device.Native->GetRaytracingAccelerationStructurePrebuildInfo(inputs, &info);

        return new RhiAccelerationStructureSizes(
            Align(info.ResultDataMaxSizeInBytes),
            Align(info.ScratchDataSizeInBytes),
            Align(info.UpdateScratchDataSizeInBytes));
    }

    private static RaytracingAccelerationStructureBuildFlags BuildFlags(RhiAccelerationBuildOptions flags, bool update)
    {
        RaytracingAccelerationStructureBuildFlags result = RaytracingAccelerationStructureBuildFlags.None;
        // The option and update flags combine freely; PerformUpdate is set only for a refit,
        // whatever options were asked for.
        if (flags.HasFlag(RhiAccelerationBuildOptions.PreferFastTrace))
        {
            result |= RaytracingAccelerationStructureBuildFlags.PreferFastTrace;
        }

        if (flags.HasFlag(RhiAccelerationBuildOptions.AllowUpdate))
        {
            result |= RaytracingAccelerationStructureBuildFlags.AllowUpdate;
        }

        if (update)
        {
            result |= RaytracingAccelerationStructureBuildFlags.PerformUpdate;
        }

        return result;
    }

    /// <summary>
    /// Throws on any buffer that is not a D3D12 buffer from this RHI.
    /// </summary>
    private static ulong Address(IRhiBuffer buffer) => ((D3D12RhiBuffer)buffer).GpuAddress;

    /// <summary>
    /// Rounds up to the next multiple of 256: 1 gives 256, 256 stays 256, 257 gives 512. Values
    /// within 255 of ulong.MaxValue wrap.
    /// </summary>
    private static ulong Align(ulong value) => (value + Alignment - 1) & ~(Alignment - 1);
}

/// <summary>
/// An acceleration structure.
/// </summary>
internal sealed class D3D12RhiAccelerationStructure : IRhiAccelerationStructure, ID3D12AccelerationStructureView
{
    private readonly D3D12RhiDevice _device;
    private unsafe Silk.NET.Direct3D12.ID3D12Resource* _resource;

    public unsafe D3D12RhiAccelerationStructure(
        D3D12RhiDevice device,
        Silk.NET.Direct3D12.ID3D12Resource* resource,
        RhiAccelerationStructureKind kind,
        ulong size,
        string label)
    {
        _device = device;
        _resource = resource;
        Kind = kind;
        Size = size;
        Label = label;
        GpuAddress = resource->GetGPUVirtualAddress();
    }

    public ulong GpuAddress { get; }

    public RhiAccelerationStructureKind Kind { get; }

    public ulong Size { get; }

    /// <summary>
    /// What an instance stores as its reference: a pointer to the bottom-level structure, not a
    /// handle to this.
    /// </summary>
    public ulong InstanceReference => GpuAddress;

    public string Label { get; }

    public unsafe void Dispose()
    {
        // The field is cleared before release is queued, so a second Dispose finds null and queues
        // nothing.
        ID3D12Resource* resource = _resource;
        _resource = null;

        if (resource is null)
        {
            return;
        }

        // Released through the retire queue, not at once, since frames in flight may still trace
        // against it.
        _device.Retire(() => resource->Release());
    }
}
