/*
 * Per-channel write mask bits; All is 1 | 2 | 4 | 8 = 15.
 */
using System;
namespace FentaTec.Rendering.Rhi;

[Flags]
public enum RhiColorWrite
{
    None = 0,

    Red = 1 << 0,
    Green = 1 << 1,
    Blue = 1 << 2,
    Alpha = 1 << 3,

    All =
        Red | Green | Blue | Alpha
}
