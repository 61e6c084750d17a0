/*
 * Bit flags for the render APIs and system settings a Streamline feature requires; values combine
 * with bitwise OR.
 */
using System.Runtime.CompilerServices;

namespace FentaTec.Rendering.Streamline;

[Flags]
internal enum SlFeatureRequirementFlags : uint
{
    None = 0,
    D3D11Supported = 1u << 0,
    D3D12Supported = 1u << 1,
    VulkanSupported = 1u << 2,
    VSyncOffRequired = 1u << 3,
    HardwareSchedulingRequired = 1u << 4,
}
