/*
 * Bit flags passed to the acceleration structure size queries; values combine with |.
 */
using System;
namespace FentaTec.Rendering.Rhi;

[Flags]
public enum RhiAccelerationBuildOptions
{
    None = 0,

    PreferFastTrace = 1 << 0,
    AllowUpdate = 1 << 1
}
