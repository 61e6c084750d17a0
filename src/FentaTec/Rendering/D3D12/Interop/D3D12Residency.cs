using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Interop;

/// <summary>
/// Residency priority for long-lived resources.
/// </summary>
internal static unsafe class D3D12Residency
{
    /// <summary>
    /// Sets the resource's residency priority just above High, so memory pressure pages
    /// ordinary high-priority allocations out before it.
    /// </summary>
    public static void High(ID3D12Device10* device, ID3D12Resource* resource)
    {
        ID3D12Pageable* pageable = (ID3D12Pageable*)resource;
        // A higher value means a higher priority; 0x10000 above High stays within the High band.
        ResidencyPriority priority = (ResidencyPriority)((int)ResidencyPriority.High + 0x10000);
        // The result is ignored: residency priority is only a hint, and failing to set it does not
        // stop the resource being used.
        _ = device->SetResidencyPriority(1, &pageable, &priority);
    }
}
