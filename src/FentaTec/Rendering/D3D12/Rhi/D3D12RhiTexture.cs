using FentaTec.Rendering.D3D12.Interop;
using FentaTec.Rendering.Rhi;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// A texture and the layout its last submitted use left it in, which the next submission that
/// uses it starts from.
/// </summary>
internal sealed unsafe class D3D12RhiTexture : IRhiTexture
{
    private readonly D3D12RhiDevice _device;
    private readonly bool _retire;
    private ID3D12Resource* _resource;
    private D3D12RhiTextureView? _view;

    /// <param name="layout">The layout the resource is in now.</param>
    /// <param name="retire">
    /// Whether Dispose waits for the GPU through the retire queue. A swapchain buffer does not: the
    /// GPU is idle when it goes, and resizing the swapchain needs its reference gone at once.
    /// </param>
    public D3D12RhiTexture(D3D12RhiDevice device, ID3D12Resource* resource, in RhiTextureDescriptor descriptor,
        BarrierLayout layout, bool retire)
    {
        _device = device;
        _resource = resource;
        _retire = retire;
        Descriptor = descriptor;
        Layout = layout;
    }

    public D3D12RhiDevice Device => _device;

    public RhiTextureDescriptor Descriptor { get; }

    public ID3D12Resource* Resource => _resource;

    /// <summary>The layout the last submitted use left the texture in.</summary>
    public BarrierLayout Layout { get; set; }

    public string Label => Descriptor.Label;

    public int Width => Descriptor.Width;

    public int Height => Descriptor.Height;

    public int DepthOrArrayLayers => Descriptor.DepthOrArrayLayers;

    /// <summary>The array slices the resource's subresources count: a 3D texture has one.</summary>
    public int ArraySlices => Descriptor.Dimension == RhiTextureViewDimension.Texture3D ? 1 : Descriptor.DepthOrArrayLayers;

    public int MipLevelCount => Descriptor.MipLevelCount;

    public int SampleCount => Descriptor.SampleCount;

    public RhiTextureFormat Format => Descriptor.Format;

    public RhiTextureUsage Usage => Descriptor.Usage;

    /// <summary>The view of every mip and layer, made on first use.</summary>
    public D3D12RhiTextureView View => _view ??= new D3D12RhiTextureView(this,
        new RhiTextureViewDescriptor(Dimension: Descriptor.Dimension, Label: Descriptor.Label));

    IRhiTextureView IRhiTexture.View => View;

    public IRhiTextureView CreateView(in RhiTextureViewDescriptor descriptor) => new D3D12RhiTextureView(this, descriptor);

    public void Dispose()
    {
        if (_resource == null)
        {
            return;
        }
        _view?.Dispose();
        _view = null;
        nint resource = (nint)_resource;
        _resource = null;
        if (!_retire)
        {
            ID3D12Resource* owned = (ID3D12Resource*)resource;
            D3D12Check.Release(ref owned);
            return;
        }
        _device.Retire(() =>
        {
            ID3D12Resource* owned = (ID3D12Resource*)resource;
            D3D12Check.Release(ref owned);
        });
    }
}

/// <summary>
/// A range of a texture's mips and layers seen in one format. Shader views are written where a bind
/// group asks; the render target and depth views are written on first use and kept.
/// </summary>
internal sealed unsafe class D3D12RhiTextureView : IRhiTextureView
{
    /// <summary>D3D12_DEFAULT_SHADER_4_COMPONENT_MAPPING: each channel reads as itself.</summary>
    private const uint DefaultComponentMapping = 0x1688;

    private int _renderTarget = -1;
    private int _depthStencil = -1;
    private int _readOnlyDepthStencil = -1;

    public D3D12RhiTextureView(D3D12RhiTexture owner, in RhiTextureViewDescriptor descriptor)
    {
        Owner = owner;
        Format = descriptor.Format == RhiTextureFormat.Undefined ? owner.Format : descriptor.Format;
        BaseMipLevel = descriptor.BaseMipLevel;
        // Zero counts mean everything from the base on.
        MipLevelCount = descriptor.MipLevelCount == 0 ? owner.MipLevelCount - descriptor.BaseMipLevel : descriptor.MipLevelCount;
        BaseArrayLayer = descriptor.BaseArrayLayer;
        ArrayLayerCount = descriptor.ArrayLayerCount == 0 ? owner.ArraySlices - descriptor.BaseArrayLayer : descriptor.ArrayLayerCount;
        Dimension = descriptor.Dimension;
        Label = descriptor.Label;
    }

    public D3D12RhiTexture Owner { get; }

    public IRhiTexture Texture => Owner;

    public RhiTextureFormat Format { get; }

    public int BaseMipLevel { get; }

    public int MipLevelCount { get; }

    public int BaseArrayLayer { get; }

    public int ArrayLayerCount { get; }

    public RhiTextureViewDimension Dimension { get; }

    public string Label { get; }

    /// <summary>Writes a shader resource view of this range, shaped as <paramref name="dimension"/>.</summary>
    public void WriteShaderResource(CpuDescriptorHandle destination, RhiTextureViewDimension dimension)
    {
        ShaderResourceViewDesc desc = new()
        {
            Format = D3D12Translation.ShaderReadFormat(Format),
            Shader4ComponentMapping = DefaultComponentMapping,
        };
        if (Owner.SampleCount > 1)
        {
            desc.ViewDimension = SrvDimension.Texture2DMS;
        }
        else
        {
            switch (dimension)
            {
                case RhiTextureViewDimension.Texture2DArray:
                    desc.ViewDimension = SrvDimension.Texture2DArray;
                    desc.Texture2DArray = new()
                    {
                        MostDetailedMip = (uint)BaseMipLevel, MipLevels = (uint)MipLevelCount,
                        FirstArraySlice = (uint)BaseArrayLayer, ArraySize = (uint)ArrayLayerCount,
                    };
                    break;
                case RhiTextureViewDimension.Cube:
                    desc.ViewDimension = SrvDimension.Texturecube;
                    desc.TextureCube = new() { MostDetailedMip = (uint)BaseMipLevel, MipLevels = (uint)MipLevelCount };
                    break;
                case RhiTextureViewDimension.Texture3D:
                    desc.ViewDimension = SrvDimension.Texture3D;
                    desc.Texture3D = new() { MostDetailedMip = (uint)BaseMipLevel, MipLevels = (uint)MipLevelCount };
                    break;
                default:
                    desc.ViewDimension = SrvDimension.Texture2D;
                    desc.Texture2D = new() { MostDetailedMip = (uint)BaseMipLevel, MipLevels = (uint)MipLevelCount };
                    break;
            }
        }
        Owner.Device.Native->CreateShaderResourceView(Owner.Resource, &desc, destination);
    }

    /// <summary>
    /// Writes an unordered access view of this range's first mip, in <paramref name="storageFormat"/>
    /// (the view's own format when undefined).
    /// </summary>
    public void WriteUnorderedAccess(CpuDescriptorHandle destination, RhiTextureViewDimension dimension,
        RhiTextureFormat storageFormat)
    {
        UnorderedAccessViewDesc desc = new()
        {
            Format = D3D12Translation.ViewFormat(storageFormat == RhiTextureFormat.Undefined ? Format : storageFormat),
        };
        switch (dimension)
        {
            case RhiTextureViewDimension.Texture3D:
                desc.ViewDimension = UavDimension.Texture3D;
                // A WSize of all ones covers every depth slice of the mip.
                desc.Texture3D = new() { MipSlice = (uint)BaseMipLevel, FirstWSlice = 0, WSize = uint.MaxValue };
                break;
            case RhiTextureViewDimension.Texture2DArray or RhiTextureViewDimension.Cube:
                // Unordered access has no cube shape: a cube is written as its six slices.
                desc.ViewDimension = UavDimension.Texture2DArray;
                desc.Texture2DArray = new()
                {
                    MipSlice = (uint)BaseMipLevel, FirstArraySlice = (uint)BaseArrayLayer, ArraySize = (uint)ArrayLayerCount,
                };
                break;
            default:
                desc.ViewDimension = UavDimension.Texture2D;
                desc.Texture2D = new() { MipSlice = (uint)BaseMipLevel };
                break;
        }
        Owner.Device.Native->CreateUnorderedAccessView(Owner.Resource, null, &desc, destination);
    }

    /// <summary>The render target view of this range's first mip, written on first use.</summary>
    public CpuDescriptorHandle RenderTarget
    {
        get
        {
            D3D12RhiDevice device = Owner.Device;
            if (_renderTarget < 0)
            {
                _renderTarget = device.RtvHeap.Allocate();
                RenderTargetViewDesc desc = new() { Format = D3D12Translation.ViewFormat(Format) };
                if (Owner.SampleCount > 1)
                {
                    desc.ViewDimension = RtvDimension.Texture2DMS;
                }
                else if (ArrayLayerCount > 1 || Dimension != RhiTextureViewDimension.Texture2D)
                {
                    desc.ViewDimension = RtvDimension.Texture2DArray;
                    desc.Texture2DArray = new()
                    {
                        MipSlice = (uint)BaseMipLevel, FirstArraySlice = (uint)BaseArrayLayer, ArraySize = (uint)ArrayLayerCount,
                    };
                }
                else
                {
                    desc.ViewDimension = RtvDimension.Texture2D;
                    desc.Texture2D = new() { MipSlice = (uint)BaseMipLevel };
                }
                device.Native->CreateRenderTargetView(Owner.Resource, &desc, device.RtvHeap.Cpu(_renderTarget));
            }
            return device.RtvHeap.Cpu(_renderTarget);
        }
    }

    /// <summary>The depth stencil view of this range's first mip, written on first use; a read-only
    /// view lets a pass test against depth that shaders sample at the same time.</summary>
    public CpuDescriptorHandle DepthStencil(bool readOnly)
    {
        D3D12RhiDevice device = Owner.Device;
        ref int slot = ref readOnly ? ref _readOnlyDepthStencil : ref _depthStencil;
        if (slot < 0)
        {
            slot = device.DsvHeap.Allocate();
            DepthStencilViewDesc desc = new()
            {
                Format = D3D12Translation.ViewFormat(Format),
                Flags = !readOnly ? DsvFlags.None
                    : Format.HasStencil() ? DsvFlags.ReadOnlyDepth | DsvFlags.ReadOnlyStencil : DsvFlags.ReadOnlyDepth,
            };
            if (Owner.SampleCount > 1)
            {
                desc.ViewDimension = DsvDimension.Texture2DMS;
            }
            else if (ArrayLayerCount > 1 || Dimension != RhiTextureViewDimension.Texture2D)
            {
                desc.ViewDimension = DsvDimension.Texture2DArray;
                desc.Texture2DArray = new()
                {
                    MipSlice = (uint)BaseMipLevel, FirstArraySlice = (uint)BaseArrayLayer, ArraySize = (uint)ArrayLayerCount,
                };
            }
            else
            {
                desc.ViewDimension = DsvDimension.Texture2D;
                desc.Texture2D = new() { MipSlice = (uint)BaseMipLevel };
            }
            device.Native->CreateDepthStencilView(Owner.Resource, &desc, device.DsvHeap.Cpu(slot));
        }
        return device.DsvHeap.Cpu(slot);
    }

    public void Dispose()
    {
        // The attachment views go back once the GPU has left the passes that drew through them.
        int renderTarget = _renderTarget, depthStencil = _depthStencil, readOnly = _readOnlyDepthStencil;
        _renderTarget = _depthStencil = _readOnlyDepthStencil = -1;
        if (renderTarget < 0 && depthStencil < 0 && readOnly < 0)
        {
            return;
        }
        D3D12RhiDevice device = Owner.Device;
        device.Retire(() =>
        {
            if (renderTarget >= 0)
            {
                device.RtvHeap.Free(renderTarget);
            }
            if (depthStencil >= 0)
            {
                device.DsvHeap.Free(depthStencil);
            }
            if (readOnly >= 0)
            {
                device.DsvHeap.Free(readOnly);
            }
        });
    }
}
