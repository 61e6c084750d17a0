using System.Runtime.InteropServices;
using FentaTec.Rendering.D3D12.Interop;
using FentaTec.Rendering.Rhi;
using Silk.NET.Direct3D12;
using Silk.NET.DXGI;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>Textures, texture uploads and the views the shader heap holds.</summary>
internal sealed unsafe partial class D3D12RhiDevice
{
    /// <summary>D3D12_DEFAULT_SHADER_4_COMPONENT_MAPPING: each channel reads as itself.</summary>
    private const uint DefaultComponentMapping = 0x1688;

    /// <summary>D3D12_TEXTURE_DATA_PITCH_ALIGNMENT: a copied row starts on this boundary.</summary>
    private const int RowPitchAlignment = 256;

    /// <summary>D3D12_TEXTURE_DATA_PLACEMENT_ALIGNMENT: a copied image starts on this boundary.</summary>
    private const ulong PlacementAlignment = 512;

    public IRhiTexture CreateTexture(in RhiTextureDescriptor descriptor)
    {
        ThrowIfDisposed();
        var threeD = descriptor.Dimension == RhiTextureViewDimension.Texture3D;
        var desc = new ResourceDesc1
        {
            Dimension = threeD ? ResourceDimension.Texture3D : ResourceDimension.Texture2D,
            Width = (ulong)descriptor.Width,
            Height = (uint)descriptor.Height,
            DepthOrArraySize = (ushort)descriptor.DepthOrArrayLayers,
            MipLevels = (ushort)descriptor.MipLevelCount,
            Format = D3D12Translation.ResourceFormat(descriptor.Format),
            SampleDesc = new SampleDesc((uint)Math.Max(1, descriptor.SampleCount), 0),
            Layout = TextureLayout.LayoutUnknown,
            Flags = D3D12Translation.TextureFlags(descriptor.Usage, descriptor.Format.IsDepth()),
        };
        var heap = new HeapProperties { Type = HeapType.Default };
        ID3D12Resource* resource = null;
        var iid = ID3D12Resource.Guid;
        D3D12Check.Ok(Native->CreateCommittedResource3(
            &heap, HeapFlags.None, &desc, BarrierLayout.Common, null,
            null, 0, null, &iid, (void**)&resource),
            $"CreateCommittedResource3 (texture '{descriptor.Label}', {descriptor.Width}x{descriptor.Height})");
        D3D12Names.Set((ID3D12Object*)resource, descriptor.Label);
        return new D3D12RhiTexture(this, resource, descriptor, BarrierLayout.Common, retire: true);
    }

    /// <summary>
    /// Stages <paramref name="data"/> — rows <paramref name="bytesPerRow"/> apart, layer after layer
    /// — at the row pitch copies need, and records the copy into the upload list.
    /// </summary>
    public void WriteTexture<T>(in RhiTextureRegion destination, ReadOnlySpan<T> data, int bytesPerRow,
        in RhiExtent3D size) where T : unmanaged
    {
        ThrowIfDisposed();
        var texture = (D3D12RhiTexture)destination.Texture;
        var bytes = MemoryMarshal.AsBytes(data);
        if (bytes.IsEmpty)
        {
            return;
        }

        var (rowBytes, rows) = D3D12Translation.RowLayout(texture.Format, size.Width, size.Height);
        var pitch = (rowBytes + RowPitchAlignment - 1) & ~(RowPitchAlignment - 1);
        var total = (ulong)pitch * (ulong)rows * (ulong)size.DepthOrArrayLayers;
        var (staging, staged) = Stage(total, PlacementAlignment);
        for (var row = 0; row < rows * size.DepthOrArrayLayers; row++)
        {
            bytes.Slice(row * bytesPerRow, rowBytes)
                .CopyTo(new Span<byte>(staging.Mapped + staged + (ulong)row * (ulong)pitch, rowBytes));
        }
        OpenUpload().CopyBufferToTexture(new RhiBufferTextureCopy(staging, staged, pitch, rows), in destination, in size);
        Uploaded(total);
    }

    /// <summary>
    /// Takes the shader heap's first slot for a null view, so an index a shader reads for a resource
    /// nobody bound lands on a view that reads zeroes.
    /// </summary>
    private void WriteNullView()
    {
        var slot = ShaderHeap.Allocate(1);
        var desc = new ShaderResourceViewDesc
        {
            Format = Format.FormatR8G8B8A8Unorm,
            ViewDimension = SrvDimension.Texture2D,
            Shader4ComponentMapping = DefaultComponentMapping,
            Texture2D = new Tex2DSrv { MipLevels = 1 },
        };
        Native->CreateShaderResourceView(null, &desc, ShaderHeap.Cpu(slot));
    }

    /// <summary>
    /// A raw view of <paramref name="size"/> bytes of <paramref name="buffer"/> from
    /// <paramref name="offset"/>: writable where the buffer allows unordered access, read-only
    /// otherwise.
    /// </summary>
    private void WriteRawView(D3D12RhiBuffer buffer, ulong offset, ulong size, CpuDescriptorHandle destination)
    {
        if (buffer.Usage.HasFlag(RhiBufferUsage.Storage) && buffer.Heap is HeapType.Default or GpuUploadHeap)
        {
            WriteRawUnorderedAccess(buffer, offset, size, destination);
        }
        else
        {
            WriteRawShaderResource(buffer, offset, size, destination);
        }
    }

    /// <summary>The view a bind group's buffer entry reads or writes through.</summary>
    private void WriteBufferView(RhiBindGroupLayoutEntry entry, D3D12RhiBuffer buffer, ulong offset, ulong size,
        CpuDescriptorHandle destination)
    {
        switch (entry.Type)
        {
            case RhiBindingType.UniformBuffer:
                // Constant buffer views cover whole 256-byte units.
                var desc = new ConstantBufferViewDesc
                {
                    BufferLocation = buffer.GpuAddress + offset,
                    SizeInBytes = (uint)((size + 255) & ~255ul),
                };
                Native->CreateConstantBufferView(&desc, destination);
                break;
            case RhiBindingType.StorageBuffer:
                WriteRawUnorderedAccess(buffer, offset, size, destination);
                break;
            default:
                WriteRawShaderResource(buffer, offset, size, destination);
                break;
        }
    }

    private void WriteRawShaderResource(D3D12RhiBuffer buffer, ulong offset, ulong size, CpuDescriptorHandle destination)
    {
        // Raw views count 32-bit words from the start of the resource the buffer lies in.
        var desc = new ShaderResourceViewDesc
        {
            Format = Format.FormatR32Typeless,
            ViewDimension = SrvDimension.Buffer,
            Shader4ComponentMapping = DefaultComponentMapping,
            Buffer = new BufferSrv
            {
                FirstElement = (buffer.Offset + offset) / 4,
                NumElements = (uint)(size / 4),
                Flags = BufferSrvFlags.Raw,
            },
        };
        Native->CreateShaderResourceView(buffer.Resource, &desc, destination);
    }

    private void WriteRawUnorderedAccess(D3D12RhiBuffer buffer, ulong offset, ulong size, CpuDescriptorHandle destination)
    {
        var desc = new UnorderedAccessViewDesc
        {
            Format = Format.FormatR32Typeless,
            ViewDimension = UavDimension.Buffer,
            Buffer = new BufferUav
            {
                FirstElement = (buffer.Offset + offset) / 4,
                NumElements = (uint)(size / 4),
                Flags = BufferUavFlags.Raw,
            },
        };
        Native->CreateUnorderedAccessView(buffer.Resource, null, &desc, destination);
    }

    /// <summary>The view ray queries traverse an acceleration structure through.</summary>
    private void WriteAccelerationStructureView(IRhiAccelerationStructure structure, CpuDescriptorHandle destination)
    {
        var desc = new ShaderResourceViewDesc
        {
            Format = Format.FormatUnknown,
            ViewDimension = SrvDimension.RaytracingAccelerationStructure,
            Shader4ComponentMapping = DefaultComponentMapping,
            RaytracingAccelerationStructure = new RaytracingAccelerationStructureSrv
            {
                Location = ((ID3D12AccelerationStructureView)structure).GpuAddress,
            },
        };
        // The structure is named by its address alone; the view takes no resource.
        Native->CreateShaderResourceView(null, &desc, destination);
    }
}
