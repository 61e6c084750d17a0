using System.Collections.Generic;

namespace FentaTec.Rendering.Rhi;

/// <summary>A resource bound to a Group 0 (per-frame) or Group 1 (per-material) slot.</summary>
/// <param name="Binding">Matches the <c>[vk::binding(n, 0)]</c> in the shader source.</param>
/// <param name="Buffer">Uniform or storage buffer to bind; mutually exclusive with Texture.</param>
/// <param name="Texture">Texture+sampler pair to bind; mutually exclusive with Buffer.</param>
public sealed record RhiBindGroupEntry(
    int Binding,
    IRhiBuffer? Buffer = null,
    RhiBufferBinding? BufferBinding = null,
    IRhiBufferArray? BufferArray = null,
    IRhiTexture? Texture = null,
    IRhiSampler? Sampler = null,
    IRhiTextureArray? TextureArray = null);

/// <summary>
/// A descriptor set handle. Allocated from the device's pool; freed when the device is disposed.
/// In WebGPU this maps directly to <c>WGPUBindGroup</c>.
/// </summary>
public interface IRhiBindGroup
{
}

/// <summary>Specification for creating an <see cref="IRhiBindGroup"/>.</summary>
/// <param name="Layout">The layout that defines slot types and stage visibility.</param>
/// <param name="Entries">Resource entries; binding numbers must match the layout slots.</param>
public sealed record RhiBindGroupDescriptor(
    IRhiBindGroupLayout Layout,
    IReadOnlyList<RhiBindGroupEntry> Entries,
    string Label = "");
