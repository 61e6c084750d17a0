/*
 * Connects the Streamline layer to the D3D12 backend by casting the generic RHI encoder and
 * texture objects to their D3D12 types. A texture about to be tagged is moved to the External use
 * (Common layout, all sync) and flushed, so the native list handed out by CommandList holds it in
 * a known state. The adapter LUID is copied into unmanaged memory whose pointer goes into
 * SlAdapterInfo. Swapchain rebuilds and waits pass straight to the device.
 */
using System.Runtime.InteropServices;
using Silk.NET.Core.Native;
using FentaTec.Rendering.D3D12.Rhi;
using FentaTec.Rendering.D3D12.Sync;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Streamline;

namespace FentaTec.Rendering.D3D12.Streamline;

internal sealed class D3D12StreamlineAdapter : IStreamlineGraphicsAdapter
{
    private const uint CommonState = 0; // D3D12_RESOURCE_STATE_COMMON
    private readonly D3D12RhiDevice _device;
    private nint _luid;

    public unsafe D3D12StreamlineAdapter(D3D12RhiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        // Eight bytes hold the LUID. SlAdapterInfo receives the pointer, so the block stays
        // allocated until Dispose frees it.
        _luid = Marshal.AllocHGlobal(8);
        *(Luid*)_luid = device.Context.AdapterLuid;
        Adapter = SlAdapterInfo.ForLuid(_luid);
    }

    public SlAdapterInfo Adapter { get; }

    /// <summary>
    /// A non-D3D12 encoder or texture makes these casts throw InvalidCastException.
    /// </summary>
    public unsafe nint CommandList(IRhiCommandEncoder encoder) =>
        (nint)((D3D12RhiCommandEncoder)encoder).LendList();

    public SlResource PrepareTag(IRhiTexture texture, IRhiCommandEncoder encoder)
    {
        var native = (D3D12RhiTexture)texture;
        var enc = (D3D12RhiCommandEncoder)encoder;
        enc.Use(native, D3D12Use.External);
        enc.FlushBarriers();
        return Describe(native);
    }

    public void ExternalBarrier(IRhiCommandEncoder encoder, string label) =>
        ((D3D12RhiCommandEncoder)encoder).GlobalBarrier();

    public void RebuildSwapchain(Action between) => _device.RebuildSwapchain(between);

    public void AddFrameWait(nint fence, ulong value) => _device.AddFrameWait(fence, value);

    public void WaitIdle() => _device.WaitIdle();

    internal static void RestoreForPresent(D3D12RhiCommandEncoder encoder,
        IRhiTexture texture)
    {
        encoder.Use((D3D12RhiTexture)texture, D3D12Use.External);
        encoder.FlushBarriers();
    }

    public void Dispose()
    {
        // Zeroing the pointer makes a second Dispose a no-op.
        if (_luid != 0) { Marshal.FreeHGlobal(_luid); _luid = 0; }
    }

    private static unsafe SlResource Describe(D3D12RhiTexture texture)
    {
        var resource = SlResource.Image2D((nint)texture.Resource, 0, 0U,
            (uint)D3D12Translation.ResourceFormat(texture.Format), (uint)texture.Width,
            (uint)texture.Height, 0);
        resource.MipLevels = (uint)texture.MipLevelCount;
        resource.ArrayLayers = (uint)texture.ArraySlices;
        return resource;
    }
}
