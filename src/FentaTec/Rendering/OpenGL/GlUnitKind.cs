/*
 * Names five binding-unit kinds: uniform and storage buffers, images, textures and samplers.
 */
using FentaTec.Rendering.Rhi;
using Silk.NET.OpenGL;

namespace FentaTec.Rendering.OpenGL;

internal enum GlUnitKind
{
    UniformBuffer,
    StorageBuffer,
    Image,
    Texture,
    Sampler,
}
