/*
 * Texture usage bits combined with |; for example Sampled | RenderTarget = 4 + 16 = 20.
 */
using System;
namespace FentaTec.Rendering.Rhi;

[Flags]
public enum RhiTextureUsage
{
    None = 0,

    CopySource = 1 << 0,
    CopyDestination = 1 << 1,

    Sampled = 1 << 2,
    Storage = 1 << 3,
    RenderTarget = 1 << 4
}
