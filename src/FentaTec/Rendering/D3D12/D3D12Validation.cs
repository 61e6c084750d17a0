namespace FentaTec.Rendering.D3D12;

/// <summary>How much D3D12 validation the device is created with.</summary>
public enum D3D12Validation
{
    /// <summary>
    /// Each level is a distinct mode, not a flag, so values must not be combined.
    /// </summary>
    None = 0,
    DebugLayer = 1,
    GpuBased = 2,
}
