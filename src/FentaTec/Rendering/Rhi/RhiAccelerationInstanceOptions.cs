/*
 * Per-instance flags stored in one byte; four bits are used, so every combination stays below 16.
 */
using System;
namespace FentaTec.Rendering.Rhi;

[Flags]
public enum RhiAccelerationInstanceOptions : byte
{
    None = 0,

    TriangleCullDisable = 1 << 0,

    TriangleFrontCounterClockwise = 1 << 1,

    ForceOpaque = 1 << 2,

    ForceNonOpaque = 1 << 3
}
