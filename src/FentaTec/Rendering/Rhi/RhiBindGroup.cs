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
    IRhiTextureArray? TextureArray = null,
    IRhiTextureView? TextureView = null,
    IRhiAccelerationStructure? AccelerationStructure = null)
{
    /// <summary>Byte offset of the bound buffer range; 0 without a <see cref="BufferBinding"/>.</summary>
    public ulong Offset => BufferBinding?.Offset ?? 0;

    /// <summary>Length of the bound buffer range; 0 means the rest of the buffer.</summary>
    public ulong Size => BufferBinding?.Size ?? 0;

    /// <summary>Binds a texture view.</summary>
    public static RhiBindGroupEntry Of(int binding, IRhiTextureView view) => new(binding, TextureView: view);

    /// <summary>Binds a sampler.</summary>
    public static RhiBindGroupEntry Of(int binding, IRhiSampler sampler) => new(binding, Sampler: sampler);

    /// <summary>Binds <paramref name="size"/> bytes of a buffer from <paramref name="offset"/>; a size of 0 binds
    /// the rest of the buffer.</summary>
    public static RhiBindGroupEntry Of(int binding, IRhiBuffer buffer, ulong offset = 0, ulong size = 0) =>
        new(binding, buffer, new RhiBufferBinding(buffer, offset, size));

    /// <summary>Binds an acceleration structure.</summary>
    public static RhiBindGroupEntry Of(int binding, IRhiAccelerationStructure structure) =>
        new(binding, AccelerationStructure: structure);
}

/// <summary>
/// A descriptor set handle. Allocated from the device's pool; freed when the device is disposed.
/// In WebGPU this maps directly to <c>WGPUBindGroup</c>.
/// </summary>
public interface IRhiBindGroup : IRhiResource
{
}

/// <summary>Specification for creating an <see cref="IRhiBindGroup"/>.</summary>
/// <param name="Layout">The layout that defines slot types and stage visibility.</param>
/// <param name="Entries">Resource entries; binding numbers must match the layout slots.</param>
public sealed record RhiBindGroupDescriptor(
    IRhiBindGroupLayout Layout,
    IReadOnlyList<RhiBindGroupEntry> Entries,
    string Label = "");
