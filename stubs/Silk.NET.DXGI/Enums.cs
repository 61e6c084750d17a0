// Stand-in for the Silk.NET.DXGI package: the enumerations the Direct3D 12 backend (FentaTec.Rendering.D3D12) names,
// with the values of the DXGI headers.

namespace Silk.NET.DXGI;

/// <summary>DXGI_FORMAT.</summary>
public enum Format : uint
{
    /// <summary>
    /// Only the formats the backend names are declared here. Any other DXGI_FORMAT value, such as 1
    /// for R32G32B32A32_TYPELESS, exists in this stub only as a cast.
    /// </summary>
    FormatUnknown = 0,
    FormatR32G32B32A32Float = 2,
    FormatR32G32B32Float = 6,
    FormatR16G16B16A16Float = 10,
    FormatR32G32Float = 16,
    FormatR10G10B10A2Unorm = 24,
    FormatR11G11B10Float = 26,
    FormatR8G8B8A8Typeless = 27,
    FormatR8G8B8A8Unorm = 28,
    FormatR8G8B8A8UnormSrgb = 29,
    FormatR8G8B8A8Uint = 30,
    FormatR16G16Float = 34,
    FormatR32Typeless = 39,
    FormatD32Float = 40,
    FormatR32Float = 41,
    FormatR32Uint = 42,
    FormatR24G8Typeless = 44,
    FormatD24UnormS8Uint = 45,
    FormatR24UnormX8Typeless = 46,
    FormatR8G8Unorm = 49,
    FormatR16Typeless = 53,
    FormatR16Float = 54,
    FormatD16Unorm = 55,
    FormatR16Unorm = 56,
    FormatR16Uint = 57,
    FormatR8Unorm = 61,
    FormatBC1Typeless = 70,
    FormatBC1Unorm = 71,
    FormatBC1UnormSrgb = 72,
    FormatB8G8R8A8Unorm = 87,
    FormatB8G8R8A8Typeless = 90,
    FormatB8G8R8A8UnormSrgb = 91,
    FormatBC7Typeless = 97,
    FormatBC7Unorm = 98,
    FormatBC7UnormSrgb = 99,
}

/// <summary>DXGI_GPU_PREFERENCE.</summary>
public enum GpuPreference
{
    HighPerformance = 2,
}

/// <summary>DXGI_SWAP_EFFECT.</summary>
public enum SwapEffect
{
    FlipDiscard = 4,
}

/// <summary>DXGI_SCALING.</summary>
public enum Scaling
{
    Stretch = 0,
}

/// <summary>DXGI_MEMORY_SEGMENT_GROUP.</summary>
public enum MemorySegmentGroup
{
    Local = 0,
}
