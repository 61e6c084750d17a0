using GarnoVik.Rendering.Rhi;
using GarnoVik.Shaders;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>
/// Translates the shaders' own statements about their resources into the bind group layout the
/// device builds them against.
/// </summary>
public static class ShaderBindingLayout
{
    /// <summary>
    /// The layout entry one reflected binding needs, visible to the stages that declare it.
    /// </summary>
    /// <remarks>
    /// The stages are a parameter and not derived, because a resource can be reachable from more
    /// than one stage — a push texture, a storage buffer, a camera block read by both the vertex
    /// and the fragment shader — and only the caller knows which of those it means.
    /// </remarks>
    public static RhiBindGroupLayoutEntry EntryFor(ShaderBinding binding, RhiShaderStages stages)
    {
        ArgumentNullException.ThrowIfNull(binding);

        // Each arm sets every field, and the ones a kind does not use are left at default. A kind
        // not listed throws rather than getting a guessed entry.
        return binding.Kind switch
        {
            ShaderBindingKind.SampledImage => new RhiBindGroupLayoutEntry(
                binding.Binding, RhiBindingType.Texture, stages,
                StorageAccess: default, StorageFormat: default, Dimension(binding),
                Multisampled: false, Unclipped: false, SampleType(binding), BufferStride: 0),

            ShaderBindingKind.Sampler => new RhiBindGroupLayoutEntry(
                binding.Binding,
                binding.Comparison ? RhiBindingType.SamplerComparison : RhiBindingType.Sampler,
                stages,
                StorageAccess: default, StorageFormat: default, Dimension: default,
                Multisampled: false, Unclipped: false, SampleType: default, BufferStride: 0),

            ShaderBindingKind.StorageImage => new RhiBindGroupLayoutEntry(
                binding.Binding, RhiBindingType.StorageTexture, stages,
                Access(binding), StorageFormat(binding), Dimension(binding),
                Multisampled: false, Unclipped: false, SampleType: default, BufferStride: 0),

            ShaderBindingKind.UniformBuffer => new RhiBindGroupLayoutEntry(
                binding.Binding, RhiBindingType.UniformBuffer, stages,
                StorageAccess: default, StorageFormat: default, Dimension: default,
                Multisampled: false, Unclipped: false, SampleType: default, BufferStride: 0),

            ShaderBindingKind.StorageBuffer => new RhiBindGroupLayoutEntry(
                binding.Binding,
                binding.StorageAccess == ShaderStorageAccess.ReadOnly
                    ? RhiBindingType.StorageBufferReadOnly
                    : RhiBindingType.StorageBufferReadWrite,
                stages,
                StorageAccess: default, StorageFormat: default, Dimension: default,
                Multisampled: false, Unclipped: false, SampleType: default,
                // WebGPU requires this to agree with what the shader declared, so it is read from
                // the producer's statement of the element rather than restated here by hand.
                BufferStride: binding.Hlsl?.Stride ?? 0),

            ShaderBindingKind.ExternalTexture => new RhiBindGroupLayoutEntry(
                binding.Binding, RhiBindingType.ExternalTexture, stages,
                StorageAccess: default, StorageFormat: default, Dimension: default,
                Multisampled: false, Unclipped: false, SampleType: default, BufferStride: 0),

            _ => throw new NotSupportedException(
                $"A pass cannot bind '{binding.Name}', which is a {binding.Kind}."),
        };
    }

    /// <summary>
    /// The entries a reflected shader needs in one group, in the order the shader declared them.
    /// </summary>
    /// <remarks>
    /// The push-constant block is excluded: it has no entry in the group's layout.
    /// </remarks>
    public static List<RhiBindGroupLayoutEntry> EntriesFor(ShaderReflection reflection, RhiShaderStages stages, int group = 0)
    {
        ArgumentNullException.ThrowIfNull(reflection);

        var entries = new List<RhiBindGroupLayoutEntry>();
        foreach (var binding in reflection.Bindings)
        {
            // Bindings from other groups are skipped, so a multi-group shader needs one call per
            // group.
            if (binding.Group != group) continue;
            // The push block is tested per binding, so a shader without one loses nothing.
            if (IsPushBlock(reflection, binding)) continue;

            // Entries keep the reflection's order, one per binding.
            entries.Add(EntryFor(binding, stages));
        }

        return entries;
    }

    /// <summary>
    /// Whether <paramref name="binding"/> is the push-constant block the shader declares.
    /// </summary>
    public static bool IsPushBlock(ShaderReflection reflection, ShaderBinding binding)
    {
        ArgumentNullException.ThrowIfNull(reflection);
        ArgumentNullException.ThrowIfNull(binding);

        var push = reflection.PushBlock;
        // The match is by group and binding number only, never by name.
        return push is not null && binding.Group == push.Group && binding.Binding == push.Binding;
    }

    /// <summary>
    /// A sample type with no case here falls back to Float.
    /// </summary>
    private static RhiTextureSampleType SampleType(ShaderBinding binding) => binding.SampleType switch
    {
        ShaderSampleType.Float => RhiTextureSampleType.Float,
        ShaderSampleType.Signed => RhiTextureSampleType.Signed,
        ShaderSampleType.Unsigned => RhiTextureSampleType.Unsigned,
        ShaderSampleType.UnfilterableFloat => RhiTextureSampleType.UnfilterableFloat,
        _ => RhiTextureSampleType.Float,
    };

    /// <summary>
    /// The WGSL access wins when it is stated, and the general access is used otherwise. Only Write
    /// maps to WriteOnly; every other access becomes ReadOnly. For example, an unspecified WGSL
    /// access with a general Write gives WriteOnly.
    /// </summary>
    private static RhiStorageAccess Access(ShaderBinding binding) =>
        (binding.WgslStorageAccess == ShaderStorageAccess.Unspecified
            ? binding.StorageAccess
            : binding.WgslStorageAccess) == ShaderStorageAccess.Write
            ? RhiStorageAccess.WriteOnly
            : RhiStorageAccess.ReadOnly;

    /// <summary>
    /// Two dimensions and arrayed give Array2D. Three gives ThreeD whether arrayed or not, and any
    /// other count, including one, gives TwoD.
    /// </summary>
    private static RhiTextureViewDimension Dimension(ShaderBinding binding) => binding.Dimensions switch
    {
        2 when binding.Arrayed => RhiTextureViewDimension.Array2D,
        3 => RhiTextureViewDimension.ThreeD,
        _ => RhiTextureViewDimension.TwoD,
    };

    /// <summary>
    /// The storage format the shader named, read from its statement rather than restated.
    /// </summary>
    /// <remarks>
    /// An unknown name throws, and that is deliberate: WGSL validates a storage binding's declared
    /// format against the layout, so a guessed value would not merely look wrong, it would fail to
    /// bind anything at all.
    /// </remarks>
    private static RhiTextureFormat StorageFormat(ShaderBinding binding) => binding.StorageFormat switch
    {
        ShaderStorageFormat.Rgba8Unorm => RhiTextureFormat.Rgba8Unorm,
        ShaderStorageFormat.Rgba16Float => RhiTextureFormat.Rgba16Float,
        ShaderStorageFormat.R16Uint => RhiTextureFormat.R16Uint,
        ShaderStorageFormat.R32Uint => RhiTextureFormat.R32Uint,
        ShaderStorageFormat.R32Sint => RhiTextureFormat.R32Sint,
        ShaderStorageFormat.Rgba32Float => RhiTextureFormat.Rgba32Float,
        ShaderStorageFormat.Bgra8Unorm => RhiTextureFormat.Bgra8Unorm,
        _ => throw new NotSupportedException(
            $"The storage binding '{binding.Name}' declares the format {binding.StorageFormat}, which has " +
            $"no counterpart here. A storage format is what a bind group layout is validated against, so a guess would bind nothing."),
    };
}
