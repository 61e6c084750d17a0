/*
 * Shader stage bits; Graphics is 1 | 2 = 3 and All is 3 | 4 = 7.
 */
using System;
namespace FentaTec.Rendering.Rhi;

[Flags]
public enum RhiShaderStages
{
    None = 0,

    Vertex = 1 << 0,
    Fragment = 1 << 1,
    Compute = 1 << 2,

    Graphics = Vertex | Fragment,

    All = Vertex | Fragment | Compute
}
